/*
 * Runs one recording of a window, a screen region or a whole display, from the countdown to the
 * finished guide project. StartAsync works out the capture area, starts privacy blur and the
 * camera bubble, then builds the recorder options and starts recording. Recorder events are posted
 * to the UI dispatcher, and the first Recording status starts the helpers: input hook, step
 * recorder, zoom, overlays and drawing tools. Stop flushes steps, closes the helpers, optionally
 * records an outro and stops the recorder, whose completion runs CompleteAsync to cut retakes, add
 * branding, build chapters, save and export. Timer, hook and UI callbacks all change recorder
 * options at runtime, and they serialize those changes through recorderGate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ScreenRecorderLib;
using Talvovio.Models;
using Talvovio.Native;
using Talvovio.Windows;

namespace Talvovio.Services;

public sealed class RecordingSession
{
    /// <summary>
    /// Captured when the session is constructed; recorder events, hook callbacks and halo calls are
    /// posted through it so the windows are touched on the UI thread.
    /// </summary>
    private readonly Dispatcher ui = Application.Current.Dispatcher;
    /// <summary>
    /// Measures recorded time only. It starts on every Recording status and stops on Paused,
    /// Finishing and in Stop, so step times, chapter marks and retake cuts exclude pauses.
    /// </summary>
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Compared with the process behind clicked or focused windows, so input on the control bar and
    /// this app's other windows is ignored.
    /// </summary>
    private readonly uint ownPid = (uint)Environment.ProcessId;
    private readonly AppSettings settings;
    private readonly SourceSpec spec;
    private Recorder recorder;
    /// <summary>
    /// Set only for display and region sources in BuildOptions; CreateZoom and ResetZoom do nothing
    /// while it is null, so window recordings get no zoom.
    /// </summary>
    private DisplayRecordingSource displaySource;
    private InputHook hook;
    private StepRecorder steps;
    private AutoZoomController zoom;
    private ControlBarWindow bar;
    private KeystrokeOverlayWindow keys;
    private AnnotationWindow annotation;
    private TeleprompterWindow prompter;
    private CameraBubbleWindow camera;
    private PrivacyGuard privacy;
    private PrivacyOverlayWindow privacyOverlay;
    /// <summary>
    /// Set when the camera bubble fails to start, and shown as a toast in StartHelpers once the bar
    /// exists.
    /// </summary>
    private string cameraError;

    /// <summary>Abstand des Kameravideos vom Rand.</summary>
    private const int CamOffset = 24;
    /// <summary>
    /// Used only for window recordings, where the recorder reads the camera itself;
    /// DodgeCameraOverlay flips its anchor.
    /// </summary>
    private VideoCaptureOverlay camOverlay;
    private System.Threading.Timer camDodgeTimer;
    /// <summary>
    /// Overlay size computed in BuildOptions and reused by the dodge hit test.
    /// </summary>
    private int camWidth, camHeight;
    /// <summary>
    /// Used for display and region recordings: the bubble's PNG frames are written into this one
    /// overlay and re-applied each time.
    /// </summary>
    private ImageOverlay camImage;

    /// <summary>Schützt die dynamischen Optionen des Recorders vor gleichzeitigen Änderungen.</summary>
    private readonly object recorderGate = new();
    /// <summary>
    /// Times are clock times; AddChapter merges marks that are close together, and Retake removes
    /// or remaps them.
    /// </summary>
    private readonly List<ChapterMark> chapters = new();

    /// <summary>Das ausgewählte Branding.</summary>
    private readonly BrandingProfile branding;
    private MonitorInfo monitor = Monitors.Primary;
    /// <summary>
    /// area is in screen coordinates; canvas is the same rectangle relative to the monitor's
    /// top-left corner, which is what the display source's SourceRect expects.
    /// </summary>
    private PxRect area;
    private PxRect canvas;
    /// <summary>
    /// started is set on the first Recording status, stopping by Stop, and finished lets only one
    /// of CompleteAsync or Fail run.
    /// </summary>
    private bool started, stopping, finished;

    private MarkTool? activeTool;
    /// <summary>
    /// A volatile copy of whether activeTool is set, read by ToolKey from the input hook.
    /// </summary>
    private volatile bool toolActive;
    private int penColor;
    /// <summary>
    /// Palette indices kept separately for the highlighter and all other tools, so switching tools
    /// keeps each one's colour.
    /// </summary>
    private int markerColor = 1;
    /// <summary>
    /// Created on the first tool selection, then only started and stopped.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer keepBarOnTop;
    private CursorHaloWindow halo;

    /// <summary>
    /// Each retake discards at most the last 10 seconds; lastCutEnd stops a new cut from reaching
    /// back into an earlier one, and retaking blocks a second retake during the countdown.
    /// </summary>
    private static readonly TimeSpan RetakeLength = TimeSpan.FromSeconds(10);
    private readonly List<TimeRange> cuts = new();
    private TimeSpan lastCutEnd;
    private bool retaking;

    public RecordingProject Project { get; }
    public TimeSpan Elapsed => clock.Elapsed;
    public bool IsRecording => clock.IsRunning;
    public bool GuideEnabled => settings.StepGuide;
    public string ZoomHotkeyLabel => ZoomHotkeys.Label(settings.ZoomHotkey);

    /// <summary>
    /// Raised with the project after completion, or with null after a failure.
    /// </summary>
    public event Action<RecordingProject> Finished;

    /// <summary>
    /// Creates the output folder at once, named from local time. The title comes from the
    /// configured title, else "Anleitung: " plus the window title for window sources, else today's
    /// date.
    /// </summary>
    public RecordingSession(AppSettings settings, SourceSpec spec)
    {
        this.settings = settings;
        this.spec = spec;
        branding = settings.ActiveBranding;
        var folder = Path.Combine(settings.OutputFolder,
            $"Aufnahme {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
        Directory.CreateDirectory(folder);
        Project = new RecordingProject
        {
            Folder = folder,
            GuideEnabled = settings.StepGuide,
            // Titel aus den Einstellungen, sonst Fenstertitel oder Datum.
            Title = !string.IsNullOrWhiteSpace(settings.VideoTitle)
                ? settings.VideoTitle.Trim()
                : spec.Kind == SourceKind.Window && !string.IsNullOrWhiteSpace(spec.WindowTitle)
                    ? $"Anleitung: {spec.WindowTitle}"
                    : $"Anleitung vom {DateTime.Now:dd.MM.yyyy}",
        };
    }

    /// <summary>
    /// ResolveArea must run first because privacy, camera and options all read area, monitor and
    /// canvas. The camera bubble starts before the countdown and is awaited after it.
    /// </summary>
    public async Task StartAsync()
    {
        ResolveArea();

        // Die Kamera startet parallel zum Countdown.
        var cameraReady = StartCameraAsync();
        StartPrivacy();
        if (settings.CountdownSeconds > 0)
            await CountdownWindow.RunAsync(monitor.Bounds, settings.CountdownSeconds);
        await cameraReady;

        // Built only after the camera task finishes, because BuildOptions adds the PNG camera
        // overlay only if the bubble survived startup.
        recorder = Recorder.CreateRecorder(BuildOptions());
        recorder.OnStatusChanged += (_, e) => ui.BeginInvoke(() => OnStatus(e.Status));
        // Completion is posted to the UI thread and runs CompleteAsync there; the finished flag
        // keeps it from running after Fail.
        recorder.OnRecordingComplete += (_, _) => ui.BeginInvoke(new Action(async () => await CompleteAsync()));
        recorder.OnRecordingFailed += (_, e) => ui.BeginInvoke(() => Fail(e.Error));
        bar = new ControlBarWindow(this);
        bar.Show();
        // Startet die Aufnahme nicht, werden Leiste, Kamera und Schwärzung wieder geschlossen.
        try
        {
            // If Record throws, started stays false, no helpers exist yet, and only the objects
            // created so far are closed before rethrowing.
            recorder.Record(Project.VideoPath);
        }
        catch
        {
            bar.Close();
            camera?.Close();
            privacy?.Dispose();
            privacyOverlay?.Close();
            recorder.Dispose();
            throw;
        }
    }

    /// <summary>Startet die Schwärzung vertraulicher Inhalte.</summary>
    private void StartPrivacy()
    {
        // With blur off, privacy stays null and StepRecorder receives no rules and an empty region
        // list.
        if (!settings.PrivacyBlur) return;
        privacy = new PrivacyGuard(area, new PrivacyRules(settings.PrivacyTerms));
        // Window recordings get the guard but no on-screen overlay; the step recorder still reads
        // the guard's regions.
        if (spec.Kind != SourceKind.Window)
        {
            // Bei Bildschirm und Bereich zeigt ein Overlay die geschwärzten Stellen.
            privacyOverlay = new PrivacyOverlayWindow(area);
            privacyOverlay.Show();
            // RegionsChanged is posted to the UI thread; the null check covers an overlay that
            // CloseHelpers has already closed.
            privacy.RegionsChanged += rects => ui.BeginInvoke(() => privacyOverlay?.SetRegions(rects));
            // Seeds the overlay with regions found before the handler was attached.
            privacyOverlay.SetRegions(privacy.Current);   // was die erste Suche schon vorher fand
        }
    }

    /// <summary>
    /// Startet die Kamerablase bei Bildschirm und Bereich. Ist die Kamera nicht erlaubt
    /// oder nicht erreichbar, läuft die Aufnahme ohne sie weiter.
    /// </summary>
    private async Task StartCameraAsync()
    {
        // Window recordings skip the bubble; BuildOptions adds a VideoCaptureOverlay for them
        // instead.
        if (string.IsNullOrEmpty(settings.CameraDevice) || spec.Kind == SourceKind.Window)
            return;
        camera = new CameraBubbleWindow(settings.CameraDevice, settings.CameraShape,
            settings.CameraCorner, settings.CameraDodge, area);
        // Frames may arrive at once, but PushCameraFrame drops them until the recording has
        // started.
        camera.OverlayFrame += PushCameraFrame;
        camera.Show();
        try { await camera.StartAsync(); }
        catch (Exception ex)
        {
            // With camera null, BuildOptions adds no image overlay, and the message depends on
            // whether access was refused.
            camera.Close();
            camera = null;
            cameraError = ex is UnauthorizedAccessException
                ? "Kamera nicht erlaubt (Windows-Datenschutzeinstellungen)"
                : "Kamera nicht verfügbar";
        }
    }

    /// <summary>
    /// Runs on a thread-pool timer every 150 ms. It works out the overlay's screen rectangle from
    /// its anchor, CamOffset and the current window bounds. Example: with a.Right = 1100, camWidth
    /// 200 and a right anchor, cx = 1100 - 24 - 200 = 876.
    /// </summary>
    private void DodgeCameraOverlay(object _)
    {
        if (camOverlay == null || recorder == null || !clock.IsRunning)
            return;
        if (!Win32.GetCursorPos(out var p)) return;
        // Die Fenstergrenzen, nicht die Monitorecke.
        var a = CapturedArea();
        var anchor = camOverlay.AnchorPoint;
        bool left = anchor is Anchor.TopLeft or Anchor.BottomLeft;
        bool top = anchor is Anchor.TopLeft or Anchor.TopRight;
        int cx = left ? a.X + CamOffset : a.Right - CamOffset - camWidth;
        int cy = top ? a.Y + CamOffset : a.Bottom - CamOffset - camHeight;
        // +10 Luftpolster: nicht erst reagieren, wenn der Cursor schon im Bild steht.
        if (!new PxRect(cx - 10, cy - 10, camWidth + 20, camHeight + 20).Contains(p.X, p.Y))
            return;

        // Auf die gegenüberliegende Seite ausweichen.
        camOverlay.AnchorPoint = anchor switch
        {
            Anchor.BottomRight => Anchor.BottomLeft,
            Anchor.BottomLeft => Anchor.BottomRight,
            Anchor.TopRight => Anchor.TopLeft,
            _ => Anchor.TopRight,
        };
        // Zoom viewport changes and camera frames also apply dynamic options, so all such updates
        // share this lock.
        lock (recorderGate)
        {
            try { recorder.GetDynamicOptionsBuilder().SetUpdatedOverlay(camOverlay).Apply(); }
            catch { /* noch nicht bereit – der nächste Durchlauf versucht es erneut */ }
        }
    }

    /// <summary>Ein Kamerabild als PNG-Overlay ins Video übernehmen; verworfen, solange die Kamera ausgeblendet ist.</summary>
    private void PushCameraFrame(System.IO.MemoryStream png, PxRect rect)
    {
        // Local copies make the null checks and the later calls use the same references even if
        // the fields change on another thread.
        var rec = recorder;
        var img = camImage;
        if (rec == null || img == null || !started || stopping || camHidden) return;
        lock (recorderGate)
        {
            // Checked again under the lock, so a frame that passed the first check cannot replace
            // the empty image that SetCameraHidden writes while holding the lock.
            if (camHidden) return;
            // The same overlay object is updated in place and applied again; there is no new
            // overlay per frame.
            img.SourceStream = png;
            img.Offset = new ScreenSize(rect.X, rect.Y);
            img.Size = new ScreenSize(rect.W, rect.H);
            try { rec.GetDynamicOptionsBuilder().SetUpdatedOverlay(img).Apply(); }
            catch { /* noch nicht initialisiert – überspringen */ }
        }
    }

    /// <summary>
    /// Volatile because it is read from the bubble's frame callback and written on the UI thread.
    /// </summary>
    private volatile bool camHidden;
    /// <summary>Blendet das Kamerabild im Intro oder Outro aus.</summary>
    private void SetCameraHidden(bool hidden)
    {
        camHidden = hidden;
        // Unhiding only clears the flag, and the next frame restores the picture. Hiding also
        // pushes an empty PNG so the last frame does not stay visible in the video.
        if (!hidden || camImage == null || recorder == null) return;
        lock (recorderGate)
        {
            camImage.SourceStream = CameraShapeRenderer.EmptyPng();
            try { recorder.GetDynamicOptionsBuilder().SetUpdatedOverlay(camImage).Apply(); }
            catch { /* Aufnahme bereits vorbei */ }
        }
    }

    /// <summary>Ermittelt die aufzunehmende Fläche und den Monitor.</summary>
    private void ResolveArea()
    {
        // Window recordings use the window's visible rectangle, the monitor under its centre, and
        // a canvas starting at 0,0. A region is made relative to its monitor: with Bounds.X =
        // -1920 and region X = -1800, canvas X = 120. A Region spec without a rectangle falls
        // through to the whole display.
        switch (spec.Kind)
        {
            case SourceKind.Window:
                area = Win32.GetVisibleWindowRect(spec.WindowHandle);
                monitor = Monitors.FromPoint(area.CenterX, area.CenterY);
                canvas = new PxRect(0, 0, area.W, area.H);
                break;
            case SourceKind.Region when spec.Region is { } r:
                monitor = Monitors.FromDevice(spec.RegionDevice);
                area = r;
                canvas = new PxRect(r.X - monitor.Bounds.X, r.Y - monitor.Bounds.Y, r.W, r.H);
                break;
            default:
                monitor = Monitors.FromDevice(spec.DisplayDevice);
                area = monitor.Bounds;
                canvas = new PxRect(0, 0, area.W, area.H);
                break;
        }
    }

    /// <summary>
    /// Returns options for a window or display source with optional microphone, loopback audio and
    /// one camera overlay; for display sources it also stores the source in displaySource for zoom.
    /// </summary>
    private RecorderOptions BuildOptions()
    {
        RecordingSourceBase source;
        var output = new OutputOptions
        {
            RecorderMode = RecorderMode.Video,
            Stretch = StretchMode.Uniform,
        };
        if (spec.Kind == SourceKind.Window)
        {
            source = new WindowRecordingSource(spec.WindowHandle)
            {
                IsCursorCaptureEnabled = true,
                IsBorderRequired = false,
            };
        }
        else
        {
            var ds = new DisplayRecordingSource(monitor.DeviceName)
            {
                IsCursorCaptureEnabled = true,
            };
            // The source rectangle is in monitor coordinates, which is why canvas is used here
            // rather than area.
            ds.SourceRect = new ScreenRect(canvas.X, canvas.Y, canvas.W, canvas.H);
            displaySource = ds;
            source = displaySource;
            // Immer eine gerade Bildgröße, sonst bricht H.264 ab.
            output.OutputFrameSize = new ScreenSize(area.W & ~1, area.H & ~1);
        }

        var audio = new List<AudioSourceBase>();
        // A microphone is added only when a name is configured; if that device is gone, the
        // default device and then the first device are used instead.
        if (!string.IsNullOrEmpty(settings.MicrophoneDevice))
        {
            // Das gewählte Mikrofon, sonst das Standardgerät bzw. das erste vorhandene.
            var mics = Recorder.GetSystemAudioCaptureDevices();
            var mic = mics.FirstOrDefault(m => m.DeviceName == settings.MicrophoneDevice)
                ?? mics.FirstOrDefault(m => m.IsDefaultDevice)
                ?? mics.FirstOrDefault();
            if (mic != null) audio.Add(mic);
        }
        if (settings.RecordSystemAudio)
        {
            var loop = Recorder.GetSystemAudioLoopbackDevices();
            var dev = loop.FirstOrDefault(d => d.IsDefaultDevice) ?? loop.FirstOrDefault();
            if (dev != null) audio.Add(dev);
        }

        // Overlays für das Kamerabild.
        var overlays = new List<RecordingOverlayBase>();
        // Example: for a 1280×720 window, camHeight = (int)(720 × 0.24) = 172, and a rectangle
        // shape gives camWidth = 172 × 16 / 9 = 305 with integer division; other shapes stay
        // square. An unparsable corner falls back to BottomRight.
        if (!string.IsNullOrEmpty(settings.CameraDevice) && spec.Kind == SourceKind.Window)
        {
            // Bei Fensteraufnahmen nimmt der Recorder die Kamera direkt auf.
            camHeight = (int)(Math.Min(area.H, area.W) * 0.24);
            camWidth = settings.CameraShape == "Rectangle" ? (camHeight * 16) / 9 : camHeight;
            camOverlay = new VideoCaptureOverlay(settings.CameraDevice)
            {
                AnchorPoint = Enum.TryParse<Anchor>(settings.CameraCorner, out var a) ? a : Anchor.BottomRight,
                Offset = new ScreenSize(CamOffset, CamOffset),
                Size = new ScreenSize(camWidth, camHeight),
                Stretch = StretchMode.UniformToFill,
            };
            overlays.Add(camOverlay);
        }
        else if (camera != null)
        {
            // Sonst liefert die Kamerablase ihre Bilder als PNG.
            var rect = camera.VideoRect;
            // Starts as an empty PNG at the bubble's VideoRect, so nothing shows until
            // PushCameraFrame supplies a frame.
            camImage = new ImageOverlay
            {
                SourceStream = CameraShapeRenderer.EmptyPng(),
                AnchorPoint = Anchor.TopLeft,
                Offset = new ScreenSize(rect.X, rect.Y),
                Size = new ScreenSize(rect.W, rect.H),
                Stretch = StretchMode.Fill,
            };
            overlays.Add(camImage);
        }

        return new RecorderOptions
        {
            SourceOptions = new SourceOptions
            {
                RecordingSources = new List<RecordingSourceBase> { source },
            },
            OutputOptions = output,
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = audio.Count > 0,
                AudioSources = audio,
                Bitrate = AudioBitrate.bitrate_192kbps,
                Channels = AudioChannels.Stereo,
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                // H.264 High-Profil nach Qualität, Hardware-Encoding, wenn verfügbar.
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.Quality,
                    EncoderProfile = H264Profile.H264ProfileHigh,
                },
                Quality = settings.Quality,
                Framerate = settings.Framerate,
                IsFixedFramerate = true,
                IsHardwareEncodingEnabled = true,
                IsMp4FastStartEnabled = true,
                IsFragmentedMp4Enabled = false,
            },
            MouseOptions = new MouseOptions
            {
                // Cursor immer sichtbar; Klicks nach Einstellung hervorheben.
                IsMousePointerEnabled = true,
                IsMouseClicksDetected = settings.HighlightClicks,
                MouseLeftClickDetectionColor = "#FFD60A",
                MouseRightClickDetectionColor = "#4CC2FF",
                MouseClickDetectionRadius = 26,
                MouseClickDetectionDuration = 350,
                MouseClickDetectionMode = MouseDetectionMode.Hook,
            },
            OverlayOptions = new OverLayOptions { Overlays = overlays },
        };
    }

    /// <summary>
    /// Runs on the UI thread. Recording fires at the start and after every resume, so the clock
    /// restarts each time but the helpers start only once.
    /// </summary>
    private void OnStatus(RecorderStatus status)
    {
        switch (status)
        {
            case RecorderStatus.Recording:
                clock.Start();
                if (!started)
                {
                    // Helfer und Intro erst starten, wenn die Aufnahme wirklich läuft.
                    var intro = branding?.Intro == true;
                    // Set before started becomes true; PushCameraFrame needs started, so no camera
                    // frame reaches the video before the intro hides it.
                    if (intro) camHidden = true;  // noch vor der ersten Kameraüberlagerung
                    started = true;
                    StartHelpers();
                    // Not awaited, so helpers are already running while the intro plays.
                    if (intro) ShowIntroAsync();
                }
                bar?.SetPaused(false);
                break;
            case RecorderStatus.Paused:
                clock.Stop();
                bar?.SetPaused(true);
                break;
            case RecorderStatus.Finishing:
                clock.Stop();
                bar?.SetSaving();
                break;
        }
    }

    private async Task ShowIntroAsync()
    {
        try { await BrandScreenWindow.ShowForAsync(area, branding, outro: false, title: Project.Title); }
        finally { SetCameraHidden(false); }
    }

    /// <summary>
    /// StepRecorder gets the clock, the live capture area, privacy rules and regions, and the halo
    /// hide and show callbacks for clean step images. CreateZoom runs before the TypingFocus
    /// handler and the hook are attached, but both use zoom?. anyway.
    /// </summary>
    private void StartHelpers()
    {
        steps = new StepRecorder(Project.Folder, () => clock.Elapsed, CapturedArea,
            settings.StepGuide, settings.PrivacyBlur ? new PrivacyRules(settings.PrivacyTerms) : null,
            () => privacy?.Current ?? (IReadOnlyList<PxRect>)Array.Empty<PxRect>(),
            HideHaloForCaptureAsync, ShowHaloAfterCapture);
        steps.StepCountChanged += n => ui.BeginInvoke(() => bar?.SetStepCount(n));

        if (settings.ShowKeystrokes)
        {
            keys = new KeystrokeOverlayWindow(area);
            keys.Show();
        }

        CreateZoom();

        if (settings.CursorHalo) ToggleHalo();     // Cursorring von Anfang an.
        if (settings.ShowScript && !string.IsNullOrWhiteSpace(settings.Script)) ToggleScript();

        // Beim Tippen auf das Eingabefeld zoomen.
        steps.TypingFocus += r => zoom?.OnFocusArea(r);
        hook = new InputHook
        {
            KeyFilter = k => ZoomKey(k) || ToolKey(k),
        };
        hook.MouseDown += OnMouseDown;
        hook.KeyDown += OnKeyDown;

        // Das Kamerabild weicht dem Mauszeiger aus.
        if (camOverlay != null && settings.CameraDodge)
            camDodgeTimer = new(DodgeCameraOverlay, null, 0, 150);
        // Called after zoom, halo and prompter exist, so the bar shows their current state.
        UpdateToggles();
        // Einen Kamerafehler erst melden, wenn die Leiste steht.
        if (cameraError != null)
            bar?.Toast(cameraError);
    }

    /// <summary>Auto-Zoom über den Ausschnitt der Bildschirmquelle.</summary>
    private void CreateZoom()
    {
        // The zoom callback moves the display source's SourceRect within the canvas and applies it
        // to the running recorder.
        if (displaySource == null || recorder == null) return;   // nur bei Bildschirm/Bereich
        var rec = recorder;
        var source = displaySource;
        source.DeviceName = null;
        zoom = new AutoZoomController(area,
            settings.ZoomFactor,
            Enum.TryParse<ZoomTrigger>(settings.ZoomTrigger, out var trig) ? trig : ZoomTrigger.Clicks,
            Enum.TryParse<ZoomCalm>(settings.ZoomCalm, out var calm) ? calm : ZoomCalm.Calm,
            vp =>
            {
                // Turns the screen-space viewport into monitor coordinates. Example: area X =
                // 2000, canvas X = 80, vp X = 2100 gives 180.
                source.SourceRect = new ScreenRect(
                    vp.X - area.X + canvas.X, vp.Y - area.Y + canvas.Y, vp.W, vp.H);
                lock (recorderGate)
                {
                    rec.GetDynamicOptionsBuilder()
                       .SetUpdatedRecordingSource(source)
                       .Apply();
                }
            });
        zoom.Enabled = settings.AutoZoom;
        zoom.ViewportChanged += vp => ui.BeginInvoke(() => keys?.SetViewport(vp));
    }

    /// <summary>
    /// Restores the full canvas; CloseHelpers calls this after disposing the zoom, so the outro and
    /// the end of the video are not zoomed. Errors are ignored.
    /// </summary>
    private void ResetZoom()
    {
        if (displaySource == null || recorder == null) return;
        displaySource.SourceRect = new ScreenRect(
            canvas.X, canvas.Y, canvas.W, canvas.H);
        lock (recorderGate)
        {
            try
            {
                recorder.GetDynamicOptionsBuilder()
                       .SetUpdatedRecordingSource(displaySource)
                       .Apply();
            }
            catch
            {
                // Aufnahme bereits vorbei.
            }
        }
    }

    /// <summary>
    /// Runs inside the hook's key filter; the toggle itself is posted to the UI thread.
    /// </summary>
    private bool ZoomKey(KeyEvent k)
    {
        if (!ZoomHotkeys.Matches(settings.ZoomHotkey, k)) return false;
        ui.BeginInvoke(ToggleManualZoom);
        return true;
    }

    public void ToggleManualZoom()
    {
        if (!started || stopping) return;
        if (zoom == null) { bar?.Toast("Zoom nur bei Bildschirm/Bereich"); return; }
        // ToggleManual returns the new manual state, which picks the toast text.
        var on = zoom.ToggleManual();
        bar?.Toast(on
            ? "Zoom an · " + ZoomHotkeys.Label(settings.ZoomHotkey) + " = heraus"
            : "Zoom aus");
        UpdateToggles();
    }

    /// <summary>Die tatsächlich aufgenommene Fläche; bei Fenstern deren aktuelle Lage.</summary>
    private PxRect CapturedArea()
    {
        // For windows this is read again on each call, so moved windows are tracked for clicks,
        // steps, dodging and the preview.
        return spec.Kind == SourceKind.Window ? Win32.GetVisibleWindowRect(spec.WindowHandle) : area;
    }

    private void OnMouseDown(MouseBtn btn, int x, int y)
    {
        // Clicks are ignored before the clock runs, while paused and after Stop.
        if (!clock.IsRunning || stopping) return;
        var hwnd = Win32.RootWindowFromPoint(x, y);
        var pid = Win32.GetProcessId(hwnd);
        // The own-process check comes before the area check, so clicks on the bar over the
        // captured area are ignored too.
        if (pid == ownPid) return;                       // Klicks auf eigene Fenster ignorieren
        if (!CapturedArea().Contains(x, y)) return;
        if (prompter != null) ui.BeginInvoke(() => prompter?.NotifyActivity());
        zoom?.OnClick(x, y);
        steps?.OnClick(btn, x, y, hwnd, pid);
    }

    private void OnKeyDown(KeyEvent k)
    {
        if (!clock.IsRunning || stopping) return;
        // Virtual keys 0x75–0x7B are F6–F12; with Ctrl and Shift held these combinations never
        // reach the overlay, zoom or step recorder.
        if (k.Ctrl && k.Shift && k.Vk is >= 0x75 and <= 0x7B) return;  // Strg+Umschalt+F6–F12
        // Nur Tasten, die in einem aufgenommenen Fenster landen.
        var fg = Win32.GetForegroundWindow();
        // Keys count only when the focused window belongs to another process and appears in the
        // recording.
        if (Win32.GetProcessId(fg) == ownPid || !IsVisibleInRecording(fg)) return;
        if (prompter != null) ui.BeginInvoke(() => prompter?.NotifyActivity());
        if (keys != null && KeyNames.IsOverlayWorthy(k))
        {
            var label = KeyNames.Combo(k);
            ui.BeginInvoke(() => keys?.ShowKeys(label));
        }
        zoom?.OnTyping();
        steps?.OnKey(k);
    }

    /// <summary>Prüft, ob das Vordergrundfenster in der Aufnahme zu sehen ist.</summary>
    private bool IsVisibleInRecording(nint foreground)
    {
        // Window recordings compare the root ancestor with the recorded handle; other sources test
        // rectangle overlap.
        if (spec.Kind == SourceKind.Window)
            return Win32.GetAncestor(foreground, Win32.GA_ROOT) == spec.WindowHandle;
        var fg = Win32.GetVisibleWindowRect(foreground);
        // Überschneidet sich das Fenster mit der aufgenommenen Fläche?
        return fg.X < area.Right && fg.Right > area.X && fg.Y < area.Bottom && fg.Bottom > area.Y;
    }

    // — Bedienelemente aus der Leiste —

    public void TogglePause()
    {
        // Only Recording and Paused are toggled; the clock and bar follow through OnStatus.
        if (recorder == null || stopping) return;
        if (recorder.Status == RecorderStatus.Recording) recorder.Pause();
        else if (recorder.Status == RecorderStatus.Paused) recorder.Resume();
    }

    /// <summary>
    /// A mark within 1.5 s of an existing one is merged: a titled call renames it, an untitled call
    /// adds nothing. Example: a mark at 62.0 s and a heading at 63.0 s renames it; at 63.6 s a new
    /// mark is added. New marks without a title are numbered from the list size.
    /// </summary>
    public void AddChapter(string title)
    {
        if (!started || stopping) return;
        var at = clock.Elapsed;
        var twin = chapters.FirstOrDefault(c => Math.Abs((c.Time - at).TotalSeconds) < 1.5);
        if (twin != null)
        {
            if (title != null) twin.Title = title;   // eine Überschrift benennt die nahe Marke um
        }
        else
        {
            chapters.Add(new ChapterMark { Time = at, Title = title ?? $"Kapitel {chapters.Count + 1}" });
        }
        bar?.Toast(title != null ? $"Kapitel: {title}" : "Kapitelmarke gesetzt");
    }

    private int ColorFor(MarkTool tool) =>
        tool == MarkTool.Highlighter ? markerColor : penColor;

    public void ToggleDrawing() => SelectTool(MarkTool.Pen);

    /// <summary>
    /// Choosing the active tool again returns to the pointer. The annotation window is created once
    /// and reused; after a finished shape, auto-return ends the tool, except for the pen.
    /// </summary>
    public void SelectTool(MarkTool tool)
    {
        if (!started || stopping) return;
        if (activeTool == tool) { EndTool(); return; }    // Erneutes Wählen kehrt zum Mauszeiger zurück.
        if (annotation == null)
        {
            annotation = new AnnotationWindow(area, settings.MarkFadeSeconds);
            annotation.DeactivateRequested += EndTool;
            annotation.MarkFinished += t =>
            {
                // Nach einer Form auf Wunsch zurück zum Mauszeiger, nicht beim Stift.
                if (settings.ToolAutoReturn && t != MarkTool.Pen && activeTool != null) EndTool();
            };
            annotation.Show();
        }
        annotation.Start(tool, ColorFor(tool));
        activeTool = tool;
        toolActive = true;
        // Raised at once and then every second at background priority until EndTool stops the
        // timer.
        KeepOverlaysOnTop();
        // Regelmäßig wieder nach vorn holen, solange ein Werkzeug aktiv ist.
        keepBarOnTop ??= new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => KeepOverlaysOnTop(), ui);
        keepBarOnTop.Start();
        bar?.Toast(tool switch
        {
            MarkTool.Highlighter => "Textmarker · Esc = Mauszeiger",
            MarkTool.Arrow => "Pfeil · Esc = Mauszeiger",
            MarkTool.Rectangle => "Rechteck · Esc = Mauszeiger",
            MarkTool.Ellipse => "Kreis · Esc = Mauszeiger",
            _ => "Stift · Esc = Mauszeiger",
        });
        UpdateToggles();
    }

    /// <summary>Hält Leiste, Teleprompter und Cursorring vor dem Zeichenfenster.</summary>
    private void KeepOverlaysOnTop()
    {
        // The annotation window covers the capture area, so the bar, teleprompter and halo are
        // raised above it again.
        if (bar != null) Win32.BringToTop(OverlayPlacement.Handle(bar));
        if (prompter?.IsVisible == true) Win32.BringToTop(OverlayPlacement.Handle(prompter));
        if (halo != null) Win32.BringToTop(OverlayPlacement.Handle(halo));
    }

    /// <summary>Esc: zurück zum Mauszeiger statt die Aufnahme zu beenden.</summary>
    public void SelectPointer()
    {
        if (activeTool == null) return;
        EndTool();
    }

    private void EndTool()
    {
        // toolActive is cleared first so the hook stops routing tool keys at once; the annotation
        // window is stopped, not closed, and is reused.
        toolActive = false;
        keepBarOnTop?.Stop();
        annotation?.Stop();
        activeTool = null;
        UpdateToggles();
    }

    /// <summary>Tasten bei aktivem Werkzeug: 1–4 Farbe, Esc Mauszeiger, Entf oder C löschen.</summary>
    private bool ToolKey(KeyEvent k)
    {
        // Runs from the hook, so it reads the volatile toolActive. Keys with a command modifier or
        // Shift pass through.
        if (!toolActive || k.HasCommandModifier || k.Shift) return false;
        Action a = k.Vk switch
        {
            // Ziffern 1–4
            >= 0x31 and <= 0x34 => () => SetMarkColor(k.Vk - 0x31),
            // Ziffernblock 1–4
            >= 0x61 and <= 0x64 => () => SetMarkColor(k.Vk - 0x61),
            0x1B /* Esc */ => SelectPointer,
            0x2E /* Entf */ or 0x43 /* C */ => ClearMarks,
            _ => null,
        };
        if (a == null) return false;
        // The action is posted to the UI thread, and true marks the key as handled.
        ui.BeginInvoke(a);
        return true;
    }

    /// <summary>
    /// Writes the highlighter's or the other tools' colour slot, depending on the active tool, then
    /// updates the annotation window and the bar.
    /// </summary>
    private void SetMarkColor(int index) { if (activeTool == MarkTool.Highlighter) markerColor = index; else penColor = index; annotation?.SetColor(index); UpdateToggles(); }

    /// <summary>Zur nächsten Farbe der Palette weiterschalten.</summary>
    public void NextMarkColor()
    {
        if (!started || stopping) return;
        var palette = AnnotationWindow.Palette;
        var active = activeTool == MarkTool.Highlighter ? markerColor : penColor;
        // Wraps around: with a palette of 4 entries, index 3 goes to 0.
        SetMarkColor((active + 1) % palette.Length);
    }

    /// <summary>Löscht alle Markierungen.</summary>
    public void ClearMarks() => annotation?.ClearAll();

    public void ToggleHalo()
    {
        // Toggling closes the ring or creates a new one from the configured colour and size and
        // the branding's first colour.
        if (stopping) return;
        if (halo != null)
        {
            halo.Close();
            halo = null;
        }
        else
        {
            halo = new CursorHaloWindow(CursorHaloWindow.ColorFor(settings.CursorHaloColor, branding?.Color1),
                CursorHaloWindow.SizeFor(settings.CursorHaloSize));
            halo.Show();
        }
        UpdateToggles();
    }

    /// <summary>Blendet den Cursorring für ein Schrittbild kurz aus.</summary>
    private async Task HideHaloForCaptureAsync()
    {
        // StepRecorder calls this before taking a step image; it waits for the UI-thread hide and
        // then 50 ms more.
        if (halo == null) return;
        await ui.InvokeAsync(() => halo?.HideForCapture());
        await Task.Delay(50);   // dem Fenster Zeit zum Ausblenden geben
    }

    private void ShowHaloAfterCapture()
    {
        if (halo != null) ui.BeginInvoke(() => halo?.ShowAfterCapture());
    }

    public void ToggleZoom()
    {
        if (!started || stopping) return;
        // Switches only auto zoom; manual zoom is ToggleManualZoom.
        if (zoom != null) zoom.Enabled = !zoom.Enabled;
        if (zoom == null) bar?.Toast("Zoom nur bei Bildschirm/Bereich");
        else bar?.Toast(zoom.Enabled ? "Auto-Zoom an" : "Auto-Zoom aus");
        UpdateToggles();
    }

    public void ToggleScript()
    {
        if (stopping) return;
        // An existing prompter is only shown or hidden; a new one is created only when the script
        // has text.
        if (prompter != null)
        {
            if (prompter.IsVisible) prompter.Hide();
            else prompter.Show();
        }
        else if (!string.IsNullOrWhiteSpace(settings.Script))
        {
            prompter = new TeleprompterWindow(settings);
            // Eine im Skript erreichte Überschrift setzt eine Kapitelmarke.
            prompter.HeadingReached += title => AddChapter(title);
            prompter.Show();
        }
        UpdateToggles();
    }

    public void NextScriptLine() => prompter?.Next();

    /// <summary>Verwirft die letzten Sekunden und nimmt nach einem kurzen Countdown weiter auf.</summary>
    public async void Retake()
    {
        // async void because the bar calls it directly. Example: at 25 s with lastCutEnd 18 s,
        // cutFrom 15 s becomes 18 s and 18–25 s is cut. At 0.3 s, cutFrom clamps to 0 and the 0.3
        // s piece is too short, so nothing happens.
        if (!started || stopping || retaking) return;
        if (recorder?.Status != RecorderStatus.Recording) return;

        var cutTo = clock.Elapsed;
        var cutFrom = cutTo - RetakeLength;
        // Nicht in ein bereits verworfenes Stück zurückgreifen.
        if (cutFrom < lastCutEnd) cutFrom = lastCutEnd;
        if (cutFrom < TimeSpan.Zero) cutFrom = TimeSpan.Zero;
        // Zu kurze Stücke lohnen keinen Schnitt.
        if (cutTo - cutFrom < TimeSpan.FromSeconds(.5)) return;
        retaking = true;

        cuts.Add(new TimeRange(cutFrom, cutTo));
        lastCutEnd = cutTo;
        // Kapitelmarken im verworfenen Stück entfallen.
        chapters.RemoveAll(c => c.Time >= cutFrom);
        // The pause stops the clock through OnStatus, so the countdown seconds are not counted in
        // recorded time.
        recorder.Pause();
        var left = 3;
        // Toasts count 3, 2, 1, one second apart.
        while (left-- > 0)
        {
            bar?.Toast($"Verworfen – neu ab hier in {left + 1} …");
            await Task.Delay(1000);
        }
        // Nur fortsetzen, wenn die Aufnahme inzwischen nicht beendet wurde.
        if (!stopping && recorder?.Status == RecorderStatus.Paused) recorder.Resume();
        bar?.Toast("Aufnahme läuft weiter");
        retaking = false;
    }

    /// <summary>Schneidet die verworfenen Stücke heraus und passt Schritte und Kapitel an.</summary>
    private async Task ApplyRetakesAsync(IProgress<double> progress)
    {
        // Passes the video path and all cuts to VideoCutter, then moves step and chapter times
        // onto the shortened timeline.
        await VideoCutter.CutAsync(Project.VideoPath, cuts, settings.Framerate, progress);

        var steps = new List<GuideStep>();
        foreach (var s in Project.Steps)
        {
            var t = VideoCutter.Map(s.Time, cuts);
            // A null from Map means the time lay inside a removed range.
            if (t == null) continue;   // im entfernten Stück, der Schritt entfällt
            s.Time = t.Value;
            steps.Add(s);
        }
        // Schritte neu durchnummerieren.
        for (var i = 0; i < steps.Count; i++) steps[i].Number = i + 1;
        Project.Steps = steps;

        foreach (var c in chapters)
            c.Time = VideoCutter.Map(c.Time, cuts) ?? c.Time;

        Project.RemovedRanges = cuts.ToList();
        // Example: cuts of 18–25 s and 40–45 s reduce Duration by 12 s.
        var removed = TimeSpan.FromTicks(cuts.Sum(c => c.Length.Ticks));
        Project.Duration -= removed;
    }

    private void UpdateToggles()
    {
        if (bar == null) return;
        // Zoom shows as on when either auto or manual zoom is active.
        bar.SetToggles(activeTool, zoom?.Enabled == true || zoom?.ManualActive == true, prompter?.IsVisible == true, halo != null,
            AnnotationWindow.Palette[activeTool == MarkTool.Highlighter ? markerColor : penColor]);
    }

    /// <summary>Beendet die Aufnahme, bei Bedarf mit Abschlussbildschirm.</summary>
    public async void Stop()
    {
        // async void from the bar. The camera is hidden before anything else so no frame shows
        // during the remaining steps. The stopping flag then blocks input and toggles.
        if (recorder == null || stopping) return;
        SetCameraHidden(true);
        stopping = true;
        // Awaited while privacy and helpers still run; CompleteAsync later calls CompleteAsync on
        // it again to read the step list.
        if (steps != null) await steps.CompleteAsync();   // die letzten Schrittbilder, solange Schwärzung und Helfer noch stehen
        CloseHelpers();
        if (branding?.Outro == true && started)
        {
            // Der Abschlussbildschirm muss mit aufgenommen werden.
            if (recorder.Status == RecorderStatus.Paused) recorder.Resume();
            bar?.Toast("Abschlussbildschirm …");
            await BrandScreenWindow.ShowForAsync(area, branding, outro: true, title: Project.Title);
        }
        clock.Stop();
        bar?.SetSaving();
        recorder.Stop();                // OnComplete → CompleteAsync
    }

    private void CloseHelpers()
    {
        // Each field is cleared after closing, so repeated calls from Stop, CompleteAsync and Fail
        // do nothing more. The hook goes first so no input arrives during teardown.
        hook?.Dispose(); hook = null;
        // Disposing the zoom before ResetZoom stops the controller from moving the viewport again.
        if (zoom != null) { zoom.Dispose(); zoom = null; ResetZoom(); }
        keys?.Close(); keys = null;
        annotation?.Close(); annotation = null;
        activeTool = null;
        toolActive = false;
        keepBarOnTop?.Stop(); keepBarOnTop = null;
        halo?.Close(); halo = null;
        prompter?.Close(); prompter = null;
        camera?.Close(); camera = null;
        privacy?.Dispose(); privacy = null;
        privacyOverlay?.Close(); privacyOverlay = null;
        camDodgeTimer?.Dispose(); camDodgeTimer = null;
    }

    private async Task CompleteAsync()
    {
        // Shares the finished flag with Fail, so the project is finished or failed only once.
        if (finished) return;
        finished = true;
        CloseHelpers();

        var dialog = ShowFinishingDialog();
        try
        {
            Project.Duration = clock.Elapsed;
            // HasAudio follows the settings, not the devices actually found in BuildOptions.
            Project.HasAudio = !string.IsNullOrEmpty(settings.MicrophoneDevice) || settings.RecordSystemAudio;
            // Step indices follow the dialog plan: 0 finalise, then the cut step if there are
            // cuts, then branding, then export. With both, they are 0, 1, 2 and 3; with branding
            // only, 0, 1 and 2.
            const int step = 0;
            dialog?.StartStep(step);
            // When no dialog exists (no cuts and no branding), all dialog?. calls do nothing.
            if (steps != null) Project.Steps = await steps.CompleteAsync();
            dialog?.CompleteStep(step);
            if (cuts.Count > 0)
            {
                dialog?.StartStep(step + 1);
                await ApplyRetakesAsync(new Progress<double>(v => dialog?.Report(v)));
                dialog?.CompleteStep(step + 1);
            }
            if (branding != null)
            {
                var at = step + (cuts.Count > 0 ? 2 : 1);
                dialog?.StartStep(at);
                await BrandingCompositor.ApplyAsync(Project.VideoPath, branding, settings.Framerate,
                    new Progress<double>(v => dialog?.Report(v)));
                Project.BrandingName = branding.Name;
                dialog?.CompleteStep(at);
            }

            var finishStep = step + (cuts.Count > 0 ? 1 : 0) + (branding != null ? 1 : 0) + 1;
            dialog?.StartStep(finishStep);
            Project.Chapters = ChapterBuilder.Build(chapters, Project.Steps);
            Project.Save();
            GuideExporter.ExportAll(Project);
            dialog?.CompleteStep(finishStep);
            if (dialog != null) await dialog.FinishAsync();
        }
        catch (Exception ex)
        {
            // Das Video ist gespeichert; nur die Anleitung konnte nicht erstellt werden.
            dialog?.Close();
            System.Windows.MessageBox.Show(
                $"Das Video wurde gespeichert, beim Erstellen der Anleitung trat aber ein Fehler auf:\n\n{ex.Message}",
                "Talvovio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        // Reached after success and after a caught error, so the recorder is always disposed and
        // Finished always gets the project.
        bar?.Close();
        recorder?.Dispose();
        Finished?.Invoke(Project);
    }

    /// <summary>Zeigt den Fortschritt der Nachbearbeitung, wenn geschnitten oder ein Branding eingerechnet wird.</summary>
    private FinishingWindow ShowFinishingDialog()
    {
        // Returns null when there is nothing to cut or composite; the plan's order matches the
        // indices used in CompleteAsync.
        if (branding == null && cuts.Count == 0) return null;

        var plan = new List<(string title, double weight)>
        {
            ("Anleitung abschließen", 0.05),
        };
        if (cuts.Count > 0) plan.Add(("Verworfene Teile herausschneiden", branding != null ? 0.30 : 0.85));
        if (branding != null)
            plan.Add(($"Branding „{branding.Name}“ einrechnen", cuts.Count > 0 ? 0.60 : 0.90));
        plan.Add(("Anleitung und Exporte erstellen", 0.05));

        var dialog = new FinishingWindow(plan, branding);
        // The preview captures the current capture area; if that throws, the dialog opens without
        // it.
        try { dialog.SetPreview(FinishingWindow.CaptureArea(CapturedArea()), branding); }
        catch { /* Der Dialog funktioniert auch ohne Vorschau. */ }
        // Die Leiste wird nicht mehr gebraucht.
        bar?.Close(); bar = null;
        dialog.Show();
        return dialog;
    }
    /// <summary>
    /// Runs on the UI thread after a recorder failure; it closes everything, shows the error, and
    /// reports null through Finished.
    /// </summary>
    private void Fail(string error)
    {
        if (finished) return;
        finished = true;
        CloseHelpers();
        bar?.Close();
        recorder?.Dispose();
        System.Windows.MessageBox.Show(
            $"Die Aufnahme ist fehlgeschlagen:\n\n{error}",
            "Talvovio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        Finished?.Invoke(null);
    }
}
