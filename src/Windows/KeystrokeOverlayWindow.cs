using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Talvovio.Native;

namespace Talvovio.Windows;

/// <summary>
/// Blendet gedrückte Tastenkürzel unten in der Mitte des sichtbaren Bildausschnitts ein; wird
/// mit aufgenommen, damit die Zuschauer die Tasten sehen. Klicks gehen hindurch.
/// </summary>
public sealed class KeystrokeOverlayWindow : Window
{
    private readonly PxRect area;
    private PxRect viewport;
    private readonly TextBlock text = new() { Foreground = Brushes.White, FontSize = 26, FontWeight = FontWeights.SemiBold };
    private readonly Border label;

    public KeystrokeOverlayWindow(PxRect area)
    {
        this.area = viewport = area;
        OverlayPlacement.Cover(this, area, "Tasten");
        FontFamily = new FontFamily("Segoe UI");
        label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(217, 28, 32, 36)), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 8, 18, 8), Child = text, Opacity = 0,
        };
        label.SizeChanged += (_, _) => Position();
        Content = new Canvas { Children = { label } };
    }

    /// <summary>Zeigt die Tasten etwa anderthalb Sekunden lang.</summary>
    public void ShowKeys(string keys)
    {
        text.Text = keys;
        Position();
        label.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5))),
                new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.8))),
            },
        });
    }

    /// <summary>Der gerade aufgenommene Ausschnitt beim Zoom; die Einblendung bleibt darin.</summary>
    public void SetViewport(PxRect vp)
    {
        viewport = vp;
        Position();
    }

    private void Position()
    {
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        Canvas.SetLeft(label, (viewport.CenterX - area.X) / dpi - label.ActualWidth / 2);
        Canvas.SetTop(label, (viewport.Bottom - area.Y) / dpi - label.ActualHeight - viewport.H / dpi * 0.08);
    }
}
