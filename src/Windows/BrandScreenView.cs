using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>Vor- oder Abspann in den Markenfarben: Logo, Titel und Untertitel bzw. Kontakt.</summary>
public sealed class BrandScreenView : UserControl
{
    private readonly Image logo = new() { Height = 110, Margin = new Thickness(0, 0, 0, 36) };
    private readonly TextBlock title = new() { FontSize = 64, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock subtitle = new() { FontSize = 30, Opacity = 0.85, Margin = new Thickness(0, 18, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel content;
    private readonly TranslateTransform shift = new();

    public BrandScreenView()
    {
        Width = 1280;
        Height = 720;
        FontFamily = new FontFamily("Segoe UI");
        content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 1080, RenderTransform = shift, Children = { logo, title, subtitle },
        };
        Content = content;
    }

    public void Show(BrandingProfile b, bool outro, string title)
    {
        Background = BrandingRenderer.Gradient(b);
        Foreground = new SolidColorBrush(BrandingRenderer.TextColor(b));
        logo.Source = BrandingRenderer.LoadLogo(b.LogoPath);
        logo.Visibility = logo.Source == null ? Visibility.Collapsed : Visibility.Visible;
        this.title.Text = outro ? (string.IsNullOrWhiteSpace(b.OutroTitle) ? "Vielen Dank!" : b.OutroTitle) : title;
        subtitle.Text = outro ? b.OutroContact : b.IntroSubtitle;
        subtitle.Visibility = string.IsNullOrWhiteSpace(subtitle.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Der Auftritt: einblenden und von unten hereingleiten.</summary>
    public void Animate()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        content.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = ease });
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease });
    }
}
