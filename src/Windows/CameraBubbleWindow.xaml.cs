using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using global::Windows.Graphics.Imaging;
using global::Windows.Media.Capture;
using global::Windows.Media.Capture.Frames;
using global::Windows.Media.MediaProperties;
using Talvovio.Native;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>
/// Durchklickbarer Webcam-Kreis. Jeder Kamera-Frame wird im Fenster angezeigt und
/// zusaetzlich als Overlay-BGRA an die Aufzeichnung geliefert. Position und Groesse
/// werden in physischen Pixeln gesetzt und weich zum Ziel nachgezogen.
/// </summary>
public partial class CameraBubbleWindow : Window
{
    private const double HeightRatio = 0.26;
    private const double MarginRatio = 0.03;

    // Daempfung in 1/s: Bewegung und Groesse kommen exponentiell beim Ziel an.
    private const double Speed = 14.0;
    private const double FrameMarginDip = 6.0;

    /// <summary>
    /// Interner Test: Solange die Umgebungsvariable gesetzt ist, kommen keine Kamera-Frames,
    /// sondern ein synthetisches Testbild.
    /// </summary>
    public const string TestCameraVariable = "TALVOVIO_TESTKAMERA";

    /// <summary>Das Overlay-BGRA wird hoechstens in diesem Abstand aus dem Frame gewonnen.</summary>
    private const int OverlayIntervalMs = 30;

    /// <summary>Das Overlay-BGRA des zuletzt gelieferten Frames im Webcam-Kreis.</summary>
    public event Action<MemoryStream, PxRect>? OverlayFrame;

    private readonly string deviceId;
    private readonly string shape;
    private readonly bool dodge;
    private readonly PxRect area;
    private string corner;

    private MediaCapture? capture;
    private MediaFrameReader? reader;
    private System.Threading.Timer? testFrames;
    private WriteableBitmap? bitmap;
    private byte[] buffer = Array.Empty<byte>();
    private readonly CameraShapeRenderer renderer = new();
    private int framePending;
    private long lastOverlay;

    // Ist-Position in physischen Pixeln; wird zeitbasiert zum Ziel nachgezogen.
    private double x, y, w, h;
    private bool placedOnce;

    // Am Fenster gemessener DPI-Rand in Pixeln.
    private int inset;

    // Zuletzt gesetztes Fenster; wird aus dem UI-Thread und aus dem Frame-Thread gelesen,
    // daher ueber placeGate synchronisiert.
    private PxRect lastPlaced;
    private readonly object placeGate = new();

    private TimeSpan lastRender;
    private long lastDodge;

    public CameraBubbleWindow(string deviceId, string shape, string corner, bool dodge, PxRect area)
    {
        InitializeComponent();
        this.deviceId = deviceId;
        this.shape = shape;
        this.corner = corner;
        this.dodge = dodge;
        this.area = area;
        OverlayPlacement.MakeClickThrough(this);
        OverlayPlacement.ExcludeFromCapture(this);

        Frame.SizeChanged += (_, _) => ApplyShape();
        SourceInitialized += (_, _) =>
        {
            // DPI is only known once the handle exists, and it must be read before PlaceNow.
            // Example: 6 DIP at 150 % gives 9 px.
            inset = (int)Math.Round(FrameMarginDip
                * VisualTreeHelper.GetDpi(this).DpiScaleX);
            PlaceNow();
        };
        Loaded += (_, _) => CompositionTarget.Rendering += OnRender;
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= OnRender;
            testFrames?.Dispose();
            _ = StopCameraAsync();
        };
    }

    /// <summary>Der Videobereich innerhalb des Fensters, relativ zum Aufnahmebereich.</summary>
    public PxRect VideoRect
    {
        get
        {
            // Example: a 300 px window with a 9 px inset yields a 282 px video area. Max(2) keeps
            // the size positive for tiny windows.
            lock (placeGate)
                return new PxRect(lastPlaced.X - area.X + inset, lastPlaced.Y - area.Y + inset, Math.Max(2, lastPlaced.W - 2 * inset), Math.Max(2, lastPlaced.H - 2 * inset));
        }
    }

    /// <summary>Kamera starten und Frames in den Kreis malen.</summary>
    public async System.Threading.Tasks.Task StartAsync()
    {
        // Testlauf speist statt der Kamera ein synthetisches Bild in denselben Pfad.
        if (Environment.GetEnvironmentVariable(TestCameraVariable) == "1")
        {
            testFrames = new System.Threading.Timer(_ => TestFrame(), null, 0, 33);
            return;
        }

        capture = new MediaCapture();
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = deviceId,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
        });
        if (capture is null) return;   // Fenster inzwischen geschlossen, die Kamera ist schon freigegeben

        // First() throws if the device has no color source.
        var frameSource = capture.FrameSources.Values
            .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            .OrderBy(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview ? 0 : 1)
            .First();

        // Aufloesung zwischen 360p und 720p, moeglichst nah an 720p, dann die hoechste Bildrate.
        var format = frameSource.SupportedFormats
            .Where(f => f.VideoFormat.Height >= 360 && f.VideoFormat.Height <= 720)
            .OrderBy(f => Math.Abs((int)f.VideoFormat.Height - 720))
            .ThenByDescending(f => f.FrameRate.Denominator == 0
                ? 0.0 : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
            .FirstOrDefault();
        if (format is not null)
        {
            // If setting the format fails, the reader runs in the device's current format.
            try { await frameSource.SetFormatAsync(format); }
            catch { }
        }

        reader = await capture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
        reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        reader.FrameArrived += OnFrame;
        await reader.StartAsync();
    }

    private async System.Threading.Tasks.Task StopCameraAsync()
    {
        try
        {
            if (reader is not null)
            {
                reader.FrameArrived -= OnFrame;
                await reader.StopAsync();
                reader.Dispose();
            }
        }
        catch { }
        // The capture is disposed even if stopping the reader failed.
        capture?.Dispose();
        reader = null;
        capture = null;
    }

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Solange der vorige Frame noch im UI-Thread gemalt wird, wird der neue verworfen.
        if (Interlocked.Exchange(ref framePending, 1) == 1)
            return;

        try
        {
            using var frameRef = sender.TryAcquireLatestFrame();
            var bitmap = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                // Every exit without a Deliver call must clear the gate, or no later frame would
                // ever be shown.
                framePending = 0;
                return;
            }

            // The reader already delivers Bgra8. This conversion ensures premultiplied alpha to
            // match the Pbgra32 bitmap.
            using var converted = SoftwareBitmap.Convert(
                bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            int fw = converted.PixelWidth;
            int fh = converted.PixelHeight;
            // The buffer is reallocated only when the frame size changes. Otherwise it is reused,
            // which relies on the gate above.
            if (buffer.Length != fw * fh * 4)
                buffer = new byte[fw * fh * 4];
            converted.CopyToBuffer(buffer.AsBuffer());
            Deliver(fw, fh);
        }
        catch
        {
            framePending = 0;
        }
    }

    /// <summary>
    /// Gemeinsamer Ausgabepfad fuer echten Kamera-Frame und Testbild: Das Overlay-BGRA wird hier
    /// aus dem Puffer gewonnen und der Frame per UI-Dispatch gemalt.
    /// </summary>
    private void Deliver(int fw, int fh)
    {
        long now = Environment.TickCount64;
        // Before the first placement, lastPlaced is empty and VideoRect would be meaningless.
        // lastOverlay is set before rendering, so a failed render also waits the full interval.
        if (OverlayFrame is not null && placedOnce && now - lastOverlay >= OverlayIntervalMs)
        {
            lastOverlay = now;
            try
            {
                var mask = VideoRect;
                OverlayFrame?.Invoke(renderer.Render(buffer, fw, fh,
                    mask.W, mask.H,
                    shape), mask);
            }
            catch { /* ein verlorenes Frame reicht; das naechste ist gleich da */ }
        }

        _ = Dispatcher.BeginInvoke(() =>
        {
            if (bitmap is null || bitmap.PixelWidth != fw || bitmap.PixelHeight != fh)
            {
                bitmap = new WriteableBitmap(fw, fh, 96, 96, PixelFormats.Pbgra32, null);
                Video.Source = bitmap;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, fw, fh), buffer, fw * 4, 0);
            // Release the gate only after WritePixels, because this is what lets the frame thread
            // write into the shared buffer again.
            framePending = 0;
        });
    }

    /// <summary>
    /// Synthetisches Testbild: vier farbige Quadranten mit Rauschen und ein laufender heller
    /// Streifen. Laeuft in dieselbe Ausgaberoutine wie die echte Kamera.
    /// </summary>
    private void TestFrame()
    {
        // Timer ticks every 33 ms can overlap a slow render or paint, so they use the same gate as
        // camera frames.
        if (Interlocked.Exchange(ref framePending, 1) == 1)
            return;

        const int fw = 1280, fh = 720;
        const int band = 16;
        if (buffer.Length != fw * fh * 4)
            buffer = new byte[fw * fh * 4];

        // The stripe moves 1 px every 8 ms, so it crosses the 1280 px frame in about 10.2 s.
        int runPos = (int)(Environment.TickCount64 / 8 % fw);
        // Forcing the low bit makes the seed nonzero, because xorshift stays at zero forever.
        uint seed = (uint)Environment.TickCount64 | 1;
        for (int py = 0; py < fh; py++)
        {
            for (int px = 0; px < fw; px++)
            {
                int i = (py * fw + px) * 4;
                bool left = px < fw / 2;
                bool top = py < fh / 2;
                int r, g, b;
                if (Math.Abs(px - runPos) < band)
                {
                    r = g = b = 255;
                }
                else if (left && top)
                {
                    r = 220; g = 40; b = 40;
                }
                else if (left)
                {
                    r = 40; g = 190; b = 70;
                }
                else if (top)
                {
                    r = 40; g = 80; b = 230;
                }
                else
                {
                    r = 240; g = 200; b = 30;
                }
                seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                // This produces noise from -20 to +20, which is clamped per channel below.
                int noise = (int)(seed % 41) - 20;
                // The byte order is B, G, R, A.
                buffer[i] = (byte)Math.Clamp(b + noise, 0, 255);
                buffer[i + 1] = (byte)Math.Clamp(g + noise, 0, 255);
                buffer[i + 2] = (byte)Math.Clamp(r + noise, 0, 255);
                buffer[i + 3] = 255;
            }
        }

        Deliver(fw, fh);
    }

    /// <summary>Schneidet Hintergrund und Video auf die gewaehlte Form zu und passt den Ring an.</summary>
    private void ApplyShape()
    {
        double w = Frame.ActualWidth, h = Frame.ActualHeight;
        if (w <= 0 || h <= 0)
            return;

        double radius = CameraShapeRenderer.CornerRadius(shape, w, h);

        var outer = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        // The inner rectangle is 1.5 DIP smaller on each side, and its radius shrinks by the same
        // amount so the curves stay concentric.
        var inner = new RectangleGeometry(new Rect(1.5, 1.5, w - 3, h - 3),
            Math.Max(0, radius - 1.5), Math.Max(0, radius - 1.5));

        Backdrop.Clip = outer;
        VideoHost.Clip = inner;

        Ring.CornerRadius = new CornerRadius(radius);
        Ring.BorderThickness = new Thickness(CameraShapeRenderer.RingThickness(h));
    }

    /// <summary>Zielrechteck in der aktuellen Ecke des Aufnahmebereichs.</summary>
    private PxRect Target()
    {
        // Example: area.H 1080 gives a height of 280 px, a 16:9 width of 499 px and a margin of
        // 32.4 px.
        double size = area.H * HeightRatio;
        double width = shape == "Rectangle" ? size * 16.0 / 9.0 : size;
        double margin = area.H * MarginRatio;

        // Any corner not ending in "Left" lands on the right, and any corner not starting with
        // "Top" lands at the bottom.
        double targetX = corner.EndsWith("Left") ? area.X + margin : area.Right - margin - width;
        double targetY = corner.StartsWith("Top") ? area.Y + margin : area.Bottom - margin - size;
        return new PxRect((int)targetX, (int)targetY, (int)width, (int)size);
    }

    /// <summary>Erste Position exakt am Ziel, ohne Einfliegen.</summary>
    private void PlaceNow()
    {
        var target = Target();
        // Setting the current values to the target keeps OnRender from animating in from 0,0.
        x = target.X; y = target.Y; w = target.W; h = target.H;
        Place(target);
        placedOnce = true;
    }

    private void Place(PxRect r)
    {
        lock (placeGate) lastPlaced = r;
        Win32.PlaceWindow(OverlayPlacement.Handle(this), r);
    }

    /// <summary>
    /// Pro Rendering-Frame: Position und Groesse werden zeitbasiert zum Ziel nachgezogen;
    /// das Fenster wird nur bei Aenderung neu gesetzt.
    /// </summary>
    private void OnRender(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire several times with the same time, which would give dt = 0.
        if (now == lastRender) return;
        // The cap limits the first call and any call after a stall to one step of about 75 % of
        // the distance, instead of a jump.
        double dt = Math.Min((now - lastRender).TotalSeconds, 0.1);
        lastRender = now;

        if (dodge) CheckDodge();

        var target = Target();
        double tx = target.X, ty = target.Y, tw = target.W, th = target.H;
        // Example: at 60 Hz, dt ≈ 0.0167 gives f ≈ 0.21, so 21 % of the remaining distance is
        // covered per frame, independent of frame rate.
        double f = 1 - Math.Exp(-dt * Speed);
        x += (tx - x) * f;
        y += (ty - y) * f;
        w += (tw - w) * f;
        h += (th - h) * f;

        var r = new PxRect((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(w), (int)Math.Round(h));
        if (r != lastPlaced)
            Place(r);
    }

    /// <summary>
    /// Kommt die Maus dem Kreis nahe, weicht er in die waagerecht gegenueberliegende Ecke aus.
    /// Schutzabstand 8 % der Hoehe, hoechstens ein Ausweichen alle 500 ms.
    /// </summary>
    private void CheckDodge()
    {
        if (Environment.TickCount64 - lastDodge < 500) return;
        if (lastPlaced.IsEmpty) return;
        if (!Win32.GetCursorPos(out var pt)) return;

        // Example: with H = 280, the mouse triggers within 22 px of the window.
        int pad = (int)(lastPlaced.H * 0.08);
        var grown = new PxRect(lastPlaced.X - pad, lastPlaced.Y - pad,
            lastPlaced.W + 2 * pad, lastPlaced.H + 2 * pad);
        if (!grown.Contains(pt.X, pt.Y)) return;

        // The dodge swaps only left and right; OnRender then glides to the new corner.
        corner = corner.EndsWith("Left")
            ? corner.Replace("Left", "Right")
            : corner.Replace("Right", "Left");
        lastDodge = Environment.TickCount64;
    }
}
