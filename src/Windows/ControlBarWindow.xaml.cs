using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Talvovio.Services;
using Talvovio.Models;

namespace Talvovio.Windows;

/// Floating control bar shown during recording: pause, retake, chapter marker,
/// zoom, script, annotation tools with colour cycle, cursor halo and stop.
public partial class ControlBarWindow
{
    private readonly RecordingSession session;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DateTime toastUntil;
    private string baseStatus = "Startet …";
    private int steps;
    private bool paused;

    public ControlBarWindow(RecordingSession session)
    {
        InitializeComponent();
        this.session = session;
        OverlayPlacement.ExcludeFromCapture(this);
        // Clicking the bar (Stop, annotation tools …) must not steal focus from
        // the app being recorded — otherwise the very first stroke/arrow would
        // be eaten by the window activation instead of reaching the overlay.
        OverlayPlacement.MakeNoActivate(this);

        // Tooltip nennt zusätzlich den manuellen Zoom-Hotkey, sofern einer belegt ist.
        ZoomBtn.ToolTip = session.ZoomHotkeyLabel == "Aus"
            ? "Auto-Zoom an/aus (Strg+Umschalt+F8)"
            : $"Auto-Zoom an/aus (Strg+Umschalt+F8)\nManuell zoomen: {session.ZoomHotkeyLabel}";

        // ActualWidth is only known after layout, so centring waits for Loaded. It runs once;
        // later moves come from dragging.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + 6;
        };
        tick.Tick += (_, _) => Refresh();
        tick.Start();
        // A running DispatcherTimer stays referenced by the dispatcher, so it is stopped when the
        // window closes.
        Closed += (_, _) => tick.Stop();
    }

    private void Refresh()
    {
        TimeText.Text = TimeFormat.Short(session.Elapsed);
        // A toast stays visible until toastUntil. After that, the next 250 ms tick restores the
        // base status, so it lingers up to about 2.25 s.
        if (DateTime.Now > toastUntil) StatusText.Text = baseStatus;
    }

    public void SetPaused(bool paused)
    {
        this.paused = paused;
        PauseBtn.Content = paused ? "\uE768" : "\uE769";  // Play : Pause
        Dot.Fill = new SolidColorBrush(paused
            ? Color.FromRgb(255, 178, 36)    // amber = paused
            : Color.FromRgb(229, 72, 77));   // rec-pulse
        if (paused)
        {
            // Passing null removes the pulse animation, so opacity returns to its base value
            // instead of freezing mid-fade.
            Dot.BeginAnimation(OpacityProperty, null);
        }
        else
        {
            Dot.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation { From = 1, To = 0.25, Duration = TimeSpan.FromMilliseconds(800), AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }
        UpdateBase();
    }

    public void SetStepCount(int count)
    {
        steps = count;
        UpdateBase();
    }

    private void UpdateBase()
    {
        baseStatus = paused
            ? "Pausiert"
            : session.GuideEnabled
                ? (steps == 1 ? "1 Schritt erfasst" : $"{steps} Schritte erfasst")
                : "Aufnahme läuft";
        Refresh();
    }

    /// Kurzzeitige Meldung, die danach in den Aufnahme-/Schrittstatus zurückfällt.
    public void Toast(string text)
    {
        StatusText.Text = text;
        StatusText.ToolTip = text;   // voller Wortlaut, falls gekürzt
        // A new toast replaces the current one and restarts the two-second window.
        toastUntil = DateTime.Now.AddSeconds(2);
    }

    public void SetSaving()
    {
        // The timer is stopped so Refresh cannot replace the saving message with baseStatus once a
        // toast has expired.
        tick.Stop();
        Dot.BeginAnimation(OpacityProperty, null);
        StatusText.Text = "Wird gespeichert …";
        foreach (var b in new[] { PauseBtn, RetakeBtn, MarkerBtn, ZoomBtn, ScriptBtn,
                                  PointerBtn, PenBtn, HighlightBtn, ArrowBtn, RectBtn, EllipseBtn, ColorBtn, ClearBtn, HaloBtn, StopBtn })
        {
            b.IsEnabled = false;
        }
    }

    /// Zustand der Markieren-/Zoom-Knöpfe spiegeln — Shortcuts können sie auch
    /// verstellen, daher liest die Leiste den Zustand aus der Session.
    /// `tool == null` = Zeiger (kein Werkzeug aktiv).
    public void SetToggles(MarkTool? tool, bool zoom, bool script, bool halo, Color markColor)
    {
        PointerBtn.Background = ToggleBrush(tool == null);
        PenBtn.Background = ToggleBrush(tool == MarkTool.Pen);
        HighlightBtn.Background = ToggleBrush(tool == MarkTool.Highlighter);
        ArrowBtn.Background = ToggleBrush(tool == MarkTool.Arrow);
        RectBtn.Background = ToggleBrush(tool == MarkTool.Rectangle);
        EllipseBtn.Background = ToggleBrush(tool == MarkTool.Ellipse);
        ZoomBtn.Background = ToggleBrush(zoom);
        ScriptBtn.Background = ToggleBrush(script);
        HaloBtn.Background = ToggleBrush(halo);
        ColorDot.Fill = new SolidColorBrush(markColor);
    }

    // Active toggle = the accent colour at ~40 % opacity.
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromArgb(102, 139, 140, 240));
    internal static Brush ToggleBrush(bool on) { return on ? ActiveBrush : Brushes.Transparent; }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held down and throws otherwise, so the
        // press is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
            // Keep the bar within the virtual screen.
            double x0 = SystemParameters.VirtualScreenLeft, y0 = SystemParameters.VirtualScreenTop;
            // Math.Max keeps the upper bound at or above x0 when the bar is wider than the virtual
            // screen; Math.Clamp throws when min exceeds max.
            Left = Math.Clamp(Left, x0, Math.Max(x0, x0 + SystemParameters.VirtualScreenWidth - ActualWidth));
            Top = Math.Clamp(Top, y0, Math.Max(y0, y0 + SystemParameters.VirtualScreenHeight - ActualHeight));
        }
    }
    private void OnPause(object sender, RoutedEventArgs e) => session.TogglePause();
    private void OnRetake(object sender, RoutedEventArgs e) => session.Retake();
    private void OnMarker(object sender, RoutedEventArgs e) => session.AddChapter(null);
    private void OnPointer(object sender, RoutedEventArgs e) => session.SelectPointer();
    private void OnTool(object sender, RoutedEventArgs e)
        => session.SelectTool(Enum.Parse<MarkTool>((string)((FrameworkElement)sender).Tag));
    private void OnColor(object sender, RoutedEventArgs e) => session.NextMarkColor();
    private void OnClear(object sender, RoutedEventArgs e) => session.ClearMarks();
    private void OnHalo(object sender, RoutedEventArgs e) => session.ToggleHalo();
    private void OnZoom(object sender, RoutedEventArgs e) => session.ToggleZoom();
    private void OnScript(object sender, RoutedEventArgs e) => session.ToggleScript();
    private void OnStop(object sender, RoutedEventArgs e) => session.Stop();
}
