using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvovio.Models;

namespace Talvovio.Windows;

/// <summary>Die Quizfragen einer Aufnahme: Antworten mit der richtigen markiert, Erklärung, Entfernen.</summary>
public sealed class QuizWindow : Window
{
    private readonly List<QuizQuestion> questions;
    private readonly Action changed;
    private readonly StackPanel list = new() { Margin = new Thickness(16) };

    public QuizWindow(List<QuizQuestion> questions, Action changed)
    {
        this.questions = questions;
        this.changed = changed;
        Title = "Quizfragen";
        Width = 640;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
        Fill();
    }

    private void Fill()
    {
        list.Children.Clear();
        if (questions.Count == 0) list.Children.Add(new TextBlock { Text = "Keine Quizfragen mehr.", Foreground = Brushes.Gray });
        for (int i = 0; i < questions.Count; i++)
        {
            var q = questions[i];
            var card = new StackPanel();
            var remove = new Button { Content = "Entfernen", Padding = new Thickness(8, 2, 8, 2), Tag = q };
            remove.Click += OnRemove;
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(remove, Dock.Right);
            head.Children.Add(remove);
            head.Children.Add(new TextBlock { Text = $"{i + 1}. {q.Question}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            card.Children.Add(head);
            for (int o = 0; o < q.Options.Count; o++)
                card.Children.Add(new TextBlock
                {
                    Text = (o == q.Answer ? "✓ " : "   ") + q.Options[o], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 1, 0, 1),
                    Foreground = o == q.Answer ? new SolidColorBrush(Color.FromRgb(48, 164, 108)) : Brushes.Black,
                    FontWeight = o == q.Answer ? FontWeights.SemiBold : FontWeights.Normal,
                });
            if (!string.IsNullOrWhiteSpace(q.Explanation))
                card.Children.Add(new TextBlock { Text = q.Explanation, Foreground = Brushes.Gray, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 4, 0, 0) });
            list.Children.Add(new Border
            {
                Child = card, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221)), BorderThickness = new Thickness(1),
            });
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        questions.Remove((QuizQuestion)((Button)sender).Tag);
        changed();
        Fill();
    }
}
