using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvovio.Native;

namespace Talvovio.Windows;

/// <summary>
/// Legt graue Flächen mit Schloss über die Stellen mit geschützten Angaben. Das Fenster wird
/// mit aufgenommen, so sind die Stellen im Video geschwärzt; Klicks gehen hindurch.
/// </summary>
public sealed class PrivacyOverlayWindow : Window
{
    private static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(138, 143, 152));
    private readonly PxRect area;
    private readonly Canvas canvas = new();
    private IReadOnlyList<PxRect> regions = [];

    public PrivacyOverlayWindow(PxRect area)
    {
        this.area = area;
        OverlayPlacement.Cover(this, area, "Schwärzung");
        Content = canvas;
        DpiChanged += (_, _) => SetRegions(regions);   // die Stellen sind Bildschirmpixel, die Flächen DIP
    }

    /// <summary>Die zu schwärzenden Stellen in Bildschirmpixeln.</summary>
    public void SetRegions(IReadOnlyList<PxRect> regions)
    {
        this.regions = regions;
        canvas.Children.Clear();
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        foreach (var r in regions)
        {
            var box = new Border
            {
                Width = r.W / dpi, Height = r.H / dpi, Background = Grey, CornerRadius = new CornerRadius(3),
                Child = new TextBlock
                {
                    Text = "\uE72E", FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = Brushes.White,
                    FontSize = Math.Clamp(r.H / dpi * 0.55, 8, 28),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Canvas.SetLeft(box, (r.X - area.X) / dpi);
            Canvas.SetTop(box, (r.Y - area.Y) / dpi);
            canvas.Children.Add(box);
        }
    }
}
