using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Talvovio.Native;
using Talvovio.Services;

namespace Talvovio.Windows;

/// Cursor halo: a click-through circle that follows the real mouse position
/// every frame, so viewers can follow the pointer.
public sealed class CursorHaloWindow : Window
{
    private readonly double diameterDip;
    private readonly Ellipse circle;
    private readonly ScaleTransform scale = new(1, 1);
    private PxRect placed;
    private int hidden;

    public CursorHaloWindow(Color color, double diameterDip)
    {
        this.diameterDip = diameterDip;
        WindowStyle = WindowStyle.None;
        // Translucent, bezel-free window like the custom control bar — an
        // opaque Window would paint its grey frame around the circle fill.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = Height = diameterDip;
        Title = "Mauszeiger";

        circle = new Ellipse
        {
            Fill = FillFor(color),
            Stroke = StrokeFor(color),
            StrokeThickness = 2,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = scale,
        };
        Content = circle;
        OverlayPlacement.MakeClickThrough(this);
        Loaded += (_, _) => CompositionTarget.Rendering += Follow;
        Closed += (_, _) => CompositionTarget.Rendering -= Follow;
    }

    /// Resolves the configured style name to a colour; `brandingColor` carries
    /// the branding accent for the "Branding" style.
    public static Color ColorFor(string? name, string? brandingColor) => name switch
    {
        "Blue" => Color.FromRgb(76, 194, 255),
        "Red" => Color.FromRgb(229, 72, 77),
        "Green" => Color.FromRgb(48, 164, 108),
        "Branding" => BrandingRenderer.ParseColor(brandingColor ?? "#5B5BD6", Color.FromRgb(91, 91, 214)),
        _ => Color.FromRgb(255, 214, 10),   // Yellow (default)
    };

    /// Size name ("Small"/"Medium"/"Large") → diameter in DIPs.
    public static double SizeFor(string? name) => name switch
    {
        "Small" => 44,
        "Large" => 84,
        _ => 60,   // Medium
    };

    public static Brush FillFor(Color c) => new SolidColorBrush(Color.FromArgb(80, c.R, c.G, c.B));
    public static Brush StrokeFor(Color c) => new SolidColorBrush(Color.FromArgb(170, c.R, c.G, c.B));

    private void Follow(object? sender, EventArgs e)
    {
        if (!Win32.GetCursorPos(out var pt)) return;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        int px = (int)Math.Round(diameterDip * dpi);
        var rect = new PxRect(pt.X - px / 2, pt.Y - px / 2, px, px);
        if (rect == placed) return;
        placed = rect;
        Win32.PlaceWindow(OverlayPlacement.Handle(this), rect);
    }

    /// Hides the circle while a still frame is captured. Counted: paired with
    /// ShowAfterCapture.
    public void HideForCapture()
    {
        hidden++;
        circle.BeginAnimation(OpacityProperty, null);
        circle.Opacity = 0;
    }
    public void ShowAfterCapture()
    {
        if (--hidden > 0) return;
        hidden = 0;
        // Restore with a fade and a scale-up with slight overshoot.
        var pop = TimeSpan.FromMilliseconds(260);
        circle.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, pop));
        var p = new DoubleAnimation(0.6, 1.0, pop) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, p);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, p);
    }
}
