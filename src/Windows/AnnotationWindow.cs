using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Talvovio.Native;
using WpfPath = System.Windows.Shapes.Path;

namespace Talvovio.Windows;

/// <summary>
/// Zeichnen während der Aufnahme: Stift, Textmarker, Pfeil, Rechteck und Kreis über der
/// aufgenommenen Fläche. Solange kein Werkzeug gewählt ist, gehen Klicks hindurch.
/// Markierungen verblassen nach einigen Sekunden (0: sie bleiben).
/// </summary>
public sealed class AnnotationWindow : Window
{
    /// <summary>Die vier Farben, Tasten 1–4.</summary>
    public static readonly Color[] Palette =
        [Color.FromRgb(229, 72, 77), Color.FromRgb(255, 214, 10), Color.FromRgb(48, 164, 108), Color.FromRgb(0, 144, 255)];

    private static readonly Brush CatchMouse = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    private readonly double fadeSeconds;
    private readonly Canvas canvas = new();
    private MarkTool? tool;
    private int color;
    private Shape? drawing;
    private Point start;

    /// <summary>Esc: zurück zum Mauszeiger.</summary>
    public event Action? DeactivateRequested;
    public event Action<MarkTool>? MarkFinished;

    public AnnotationWindow(PxRect area, double fadeSeconds)
    {
        this.fadeSeconds = fadeSeconds;
        OverlayPlacement.Cover(this, area, "Markierungen");
        Content = canvas;
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DeactivateRequested?.Invoke(); };
    }

    public void Start(MarkTool tool, int color)
    {
        this.tool = tool;
        this.color = color;
        Background = CatchMouse;
        Cursor = Cursors.Cross;
        OverlayPlacement.MakeClickThrough(this, false);
    }

    public void Stop()
    {
        tool = null;
        drawing = null;
        Background = Brushes.Transparent;
        OverlayPlacement.MakeClickThrough(this);
    }

    public void SetColor(int index) => color = Math.Clamp(index, 0, Palette.Length - 1);

    public void ClearAll() => canvas.Children.Clear();

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (tool is not { } t) return;
        start = e.GetPosition(canvas);
        var brush = new SolidColorBrush(Palette[color]);
        drawing = t switch
        {
            MarkTool.Pen or MarkTool.Highlighter => new Polyline
            {
                Points = { start }, Stroke = brush, StrokeThickness = t == MarkTool.Pen ? 4 : 20, Opacity = t == MarkTool.Pen ? 1 : 0.4,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            },
            MarkTool.Arrow => new WpfPath { Stroke = brush, Fill = brush, StrokeThickness = 4, StrokeLineJoin = PenLineJoin.Round },
            MarkTool.Rectangle => new Rectangle { Stroke = brush, StrokeThickness = 4, RadiusX = 6, RadiusY = 6 },
            _ => new Ellipse { Stroke = brush, StrokeThickness = 4 },
        };
        canvas.Children.Add(drawing);
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (drawing == null) return;
        var p = e.GetPosition(canvas);
        switch (drawing)
        {
            case Polyline line:
                line.Points.Add(p);
                break;
            case WpfPath arrow:
                arrow.Data = Arrow(start, p);
                break;
            default:
                Canvas.SetLeft(drawing, Math.Min(start.X, p.X));
                Canvas.SetTop(drawing, Math.Min(start.Y, p.Y));
                drawing.Width = Math.Abs(p.X - start.X);
                drawing.Height = Math.Abs(p.Y - start.Y);
                break;
        }
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        if (drawing is not { } mark || tool is not { } t) return;
        drawing = null;
        if (fadeSeconds > 0)
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.6)) { BeginTime = TimeSpan.FromSeconds(fadeSeconds) };
            fade.Completed += (_, _) => canvas.Children.Remove(mark);
            mark.BeginAnimation(OpacityProperty, fade);
        }
        MarkFinished?.Invoke(t);
    }

    /// <summary>Linie mit gefüllter Spitze von a nach b.</summary>
    private static Geometry Arrow(Point a, Point b)
    {
        var v = b - a;
        if (v.Length < 1) return Geometry.Empty;
        v.Normalize();
        var n = new Vector(-v.Y, v.X);
        const double head = 18;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(a, false, false);
            ctx.LineTo(b - v * head * 0.8, true, true);
            ctx.BeginFigure(b, true, true);
            ctx.LineTo(b - v * head + n * head * 0.5, true, true);
            ctx.LineTo(b - v * head - n * head * 0.5, true, true);
        }
        g.Freeze();
        return g;
    }
}
