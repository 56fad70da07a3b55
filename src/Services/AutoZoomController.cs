using System.Diagnostics;
using Talvovio.Native;

namespace Talvovio.Services;

/// <summary>
/// Lebendiger Zoom für ein Schritt-Video: folgt dem Mauszeiger, zoomt beim Klick auf die Klickstelle
/// und hält beim Tippen das Bild still.
/// </summary>
public sealed class AutoZoomController : IDisposable
{
    /// <summary>Randanteil des Ausschnitts, ab dem er dem Mauszeiger nachgeführt wird.</summary>
    private double EdgeMargin => Calm switch { ZoomCalm.Calm => 0.0, ZoomCalm.Normal => 0.1, _ => 0.18 };
    /// <summary>Standzeit nach Klick, Fokus oder Tippen.</summary>
    private double HoldAfterAction => Calm switch { ZoomCalm.Calm => 5.0, ZoomCalm.Normal => 3.0, _ => 2.2 };
    /// <summary>Standzeit nach einem Maus-Verweilen.</summary>
    private const double HoldAfterHover = 1.3;
    /// <summary>Ruhezeit des Mauszeigers bis zum Dwell-Zoom.</summary>
    private const double DwellSeconds = 0.25;
    /// <summary>Mindest-Fahrstrecke bis zum Dwell-Zoom: Jitter an der Zieh-Schwelle löste sonst eine endlose Zoom-Kette aus.</summary>
    private const double MinTravelPx = 150;
    private const double SizeBudgetBytes = 128 * 1024 * 1024;
    private double ZoomInSeconds => Calm == ZoomCalm.Lively ? 0.25 : 0.35;
    private double PanSeconds => Calm switch { ZoomCalm.Calm => 0.55, ZoomCalm.Normal => 0.4, _ => 0.3 };
    private double ZoomOutSeconds => Calm == ZoomCalm.Lively ? 0.65 : 0.8;

    public double Factor { get; set; }
    public ZoomTrigger Trigger { get; set; }
    public ZoomCalm Calm { get; set; }

    /// <summary>Ob der Zoom gerade manuell gesteuert wird.</summary>
    public bool ManualActive { get; private set; }

    public event Action<PxRect>? ViewportChanged;

    private readonly PxRect area;
    private readonly object gate = new();
    private readonly int[] widths;                       // erlaubte Breiten (Zoomstufen), aufsteigend
    private readonly Action<PxRect> apply;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private readonly System.Threading.Timer timer;
    private VRect from, to;
    private double tweenStart, tweenDuration;
    private Func<double, double> ease = EaseOut;
    private bool disposed;
    private bool zoomed;
    private double holdUntil;
    private int lastX = int.MinValue, lastY;
    private double lastMove;
    private double travel;                               // gefahrene Strecke seit dem letzten Zoom/Ruhepunkt
    private PxRect lastApplied;
    private readonly object applyGate = new();           // serialisiert das Uebergeben an den Zoom-Renderer
    private int busy;

    public bool Enabled { get; set; } = true;

    public AutoZoomController(PxRect area, double factor, ZoomTrigger trigger, ZoomCalm calm, Action<PxRect> apply)
    {
        this.area = area;
        this.apply = apply;
        Factor = Math.Clamp(factor, 1.1, 4.0);
        Trigger = trigger;
        Calm = calm;
        from = to = Full;
        lastApplied = area;
        widths = BuildLadder(area, Factor);
        timer = new System.Threading.Timer(Tick, null, 0, 16);
    }

    /// <summary>
    /// Die erlaubten Breiten zwischen der engsten Stufe (Vollbild / Zoomfaktor) und der
    /// Vollbildbreite, an beiden Enden feiner gestuft.
    /// </summary>
    private static int[] BuildLadder(PxRect area, double factor)
    {
        double w = area.W;
        double target = Math.Round(w / factor);

        // Anzahl der Stufen nach Speicherbudget, zwischen 24 und 48
        double interleavedVideoBytes = w * area.H * 4.0 * (1 + 1 / factor + 1 / (factor * factor)) / 3.0;
        int steps = Math.Clamp((int)(SizeBudgetBytes / interleavedVideoBytes), 24, 48);

        // Kosinus-Verteilung der Breiten
        var ladder = new SortedSet<int>();
        for (int i = 0; i < steps; i++)
        {
            double t = (double)i / (steps - 1);
            double s = 0.5 - 0.5 * Math.Cos(Math.PI * t);
            ladder.Add((int)Math.Round(target + (w - target) * s));
        }
        ladder.Add(area.W);
        return ladder.ToArray();
    }

    private int NearestWidth(double w)
    {
        int best = widths[0];
        foreach (int c in widths)
            if (Math.Abs(c - w) < Math.Abs(best - w))
                best = c;
        return best;
    }

    private VRect Full => new(area.X, area.Y, area.W, area.H);
    private double Now => clock.Elapsed.TotalSeconds;

    private record struct VRect(double X, double Y, double W, double H)
    {
        public double Right => X + W;
        public double Bottom => Y + H;
        public bool Contains(double x, double y) => x >= X && y >= Y && x < Right && y < Bottom;
        public VRect Inner(double margin) => new(X + W * margin, Y + H * margin, W * (1 - 2 * margin), H * (1 - 2 * margin));
        public static VRect Lerp(VRect a, VRect b, double t) => new(
            a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.W + (b.W - a.W) * t, a.H + (b.H - a.H) * t);
    }

    // ─── Ereignisse von außen ──────────────────────────────────────────────

    /// <summary>Linksklick an Bildschirmposition (z. B. Button anklicken): dorthin zentrieren und zoomen.</summary>
    public void OnClick(int x, int y) { lock (gate) if (Enabled || ManualActive) ZoomTo(x, y, HoldAfterAction); }

    /// <summary>Bedienelement hat den Fokus erhalten: Zoom auf dessen Bereich (Fokus-Zoom).</summary>
    public void OnFocusArea(PxRect r)
    {
        lock (gate)
            if (ManualActive || (Enabled && Trigger != ZoomTrigger.Clicks))
                ZoomTo(r.CenterX, r.CenterY, HoldAfterAction);
    }

    /// <summary>Tippen: einen schon offenen Zoom länger halten, sonst wirkt Tippen als Kamerarucken.</summary>
    public void OnTyping() { lock (gate) if (zoomed) holdUntil = Math.Max(holdUntil, Now + HoldAfterAction); }

    /// <summary>Schaltet den Manuell-Modus um. Liefert, ob der Zoom nun manuell läuft.</summary>
    public bool ToggleManual()
    {
        lock (gate)
        {
            if (ManualActive)
            {
                ManualActive = false;
                zoomed = false;
                Animate(Full, ZoomOutSeconds, EaseInOut, Now);
                return false;
            }
            var (cx, cy) = Win32.GetCursorPos(out var pt) && area.Contains(pt.X, pt.Y)
                ? (pt.X, pt.Y)
                : (area.CenterX, area.CenterY);
            ManualActive = true;
            zoomed = false;
            ZoomTo(cx, cy, 0);
            return true;
        }
    }

    private void ZoomTo(int x, int y, double hold)
    {
        if (!area.Contains(x, y)) return;

        double now = Now;
        holdUntil = Math.Max(holdUntil, now + hold);

        var (w, h) = ZoomedSize();

        if (zoomed)
        {
            // Liegt der Punkt schon in der Mitte des Ausschnitts, nicht nachführen – gleiche Bedien-
            // Elemente dicht nebeneinander ergeben sonst ein ruhelos schwenkendes Bild.
            if (to.Inner(0.20).Contains(x, y)) return;
        }

        Animate(Clamp(new VRect(x - w / 2, y - h / 2, w, h)),
                zoomed ? PanSeconds : ZoomInSeconds, EaseOut, now);
        zoomed = true;
    }

    private (double W, double H) ZoomedSize()
    {
        double w = widths[0];
        return (w, Math.Round(w * area.H / area.W));
    }

    private void Animate(VRect target, double duration, Func<double, double> easing, double now)
    {
        from = Current(now);
        to = target;
        tweenStart = now;
        tweenDuration = duration;
        ease = easing;
    }

    private VRect Current(double now)
    {
        double t = tweenDuration <= 0 ? 1 : Math.Clamp((now - tweenStart) / tweenDuration, 0, 1);
        return VRect.Lerp(from, to, ease(t));
    }

    private VRect Clamp(VRect r)
    {
        r.X = Math.Clamp(r.X, area.X, area.Right - r.W);
        r.Y = Math.Clamp(r.Y, area.Y, area.Bottom - r.H);
        return r;
    }

    /// <summary>Breite auf die nächste erlaubte Stufe einrasten, die Höhe ergibt sich aus dem Bildformat.</summary>
    private PxRect Snap(VRect r)
    {
        int stepWide = NearestWidth(r.W);
        int stepHigh = (int)Math.Round(stepWide * (double)area.H / area.W);
        if (stepWide >= area.W)
            return area;

        // Die Mitte des Sichtausschnitts halten
        double centerX = r.X + r.W / 2;
        double centerY = r.Y + r.H / 2;
        int x = (int)Math.Round(Math.Clamp(centerX - stepWide / 2.0, area.X, area.Right - stepWide));
        int y = (int)Math.Round(Math.Clamp(centerY - stepHigh / 2.0, area.Y, area.Bottom - stepHigh));
        return new PxRect(x, y, stepWide, stepHigh);
    }

    private void Tick(object? _)
    {
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            PxRect next;
            lock (gate)
            {
                double now = Now;
                TrackCursor(now);
                if (zoomed && !ManualActive)
                {
                    if (!Enabled || now > holdUntil)
                    {
                        zoomed = false;
                        Animate(Full, ZoomOutSeconds, EaseInOut, now);
                    }
                }
                next = Snap(Current(now));
            }
            if (next != lastApplied)
            {
                lock (applyGate)
                {
                    if (disposed) return;
                    lastApplied = next;
                    apply(next);
                }
                ViewportChanged?.Invoke(next);
            }
        }
        catch
        {
            // Fehler dürfen den Timer-Thread nicht beenden
        }
        finally { busy = 0; }
    }

    private void TrackCursor(double now)
    {
        if (!Win32.GetCursorPos(out var pt)) return;

        if (lastX == int.MinValue) { lastX = pt.X; lastY = pt.Y; lastMove = now; return; }
        double step = Math.Sqrt(Math.Pow(pt.X - lastX, 2) + Math.Pow(pt.Y - lastY, 2));
        if (step > 3) { travel += step; lastX = pt.X; lastY = pt.Y; lastMove = now; }
        double margin = EdgeMargin;

        // Verlässt der Cursor den inneren Bereich des Ausschnitts, wird der Ausschnitt ihm nachgeführt
        if (zoomed && area.Contains(pt.X, pt.Y))
        {
            VRect view = to.Inner(margin);
            if (!view.Contains(pt.X, pt.Y))
            {
                double pad = to.W * Math.Max(margin, 0.08), padY = to.H * Math.Max(margin, 0.08);
                double x = pt.X < to.X + pad ? pt.X - pad : pt.X > to.Right - pad ? pt.X - to.W + pad : to.X;
                double y = pt.Y < to.Y + padY ? pt.Y - padY : pt.Y > to.Bottom - padY ? pt.Y - to.H + padY : to.Y;
                VRect moved = to;
                moved.X = x;
                moved.Y = y;
                VRect follow = Clamp(moved);
                if (Math.Abs(follow.X - to.X) > 1 || Math.Abs(follow.Y - to.Y) > 1)
                    Animate(follow, PanSeconds, EaseOut, now);
            }
        }

        // Dwell-Zoom nur nach echter Fahrstrecke – sonst hüpft das Bild am Rand von selbst
        if (now - lastMove >= DwellSeconds)
        {
            if (Enabled && Trigger == ZoomTrigger.All && !ManualActive && travel >= MinTravelPx)
                ZoomTo(pt.X, pt.Y, HoldAfterHover);
            travel = 0;
        }
    }

    private static double EaseOut(double t) => 1 - Math.Pow(1 - t, 3);
    private static double EaseInOut(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    public void Dispose()
    {
        lock (applyGate) disposed = true;
        timer.Dispose();
    }
}
