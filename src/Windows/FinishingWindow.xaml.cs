/*
 * Shows progress for a weighted list of steps, with a bar, a percentage, an ETA and a before/after
 * preview that is revealed in step with the bar. The caller drives it with StartStep, Report and
 * CompleteStep, which only raise a `target` fraction that never goes down. A per-frame OnFrame
 * handler eases the displayed value `shown` toward `target` and then updates the bar, the preview
 * wipe, the active spinner and the ETA. SetPreview builds the two preview images from a frame;
 * CaptureArea, LoadImage and FrameFromVideoAsync can supply that frame. FinishAsync marks every
 * step done, lets the bar settle, shows a completion message, fades the window and closes it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using Talvovio.Models;
using Talvovio.Native;
using Talvovio.Services;
using MediaComposition = Windows.Media.Editing.MediaComposition;
using Wpf = System.Windows.Media.Imaging;

namespace Talvovio.Windows;

public partial class FinishingWindow : Window
{
    /// <summary>
    /// One row of the step list. State 0 is pending, 1 is active and 2 is done. WeightShare is this
    /// step's fraction of the summed weights. Glyph, brushes and Weight are derived from State.
    /// </summary>
    sealed class StepItem(string text, double weight, Media.Brush active) : Observable
    {
        static readonly Media.Brush Pending = Frozen(Media.Color.FromRgb(180, 184, 196));
        static readonly Media.Brush Done = Frozen(Media.Color.FromRgb(48, 164, 108));
        static readonly Media.Brush Normal = Frozen(Media.Color.FromRgb(28, 32, 36));
        static readonly Media.Brush Muted = Frozen(Media.Color.FromRgb(101, 106, 120));
        public string Text { get; } = text;
        public double WeightShare { get; set; } = weight;

        int state;
        public int State
        {
            get => state;
            set
            {
                Set(ref state, value);
                // The derived properties have no setters of their own, so their change
                // notifications are raised here whenever State is set.
                Raise(nameof(Glyph)); Raise(nameof(GlyphBrush)); Raise(nameof(TextBrush)); Raise(nameof(Weight));
                // OnFrame only advances Spin for the current step, so any step that is no longer
                // active is returned to zero rotation.
                if (value != 1) Spin = 0;
            }
        }

        double spin;
        public double Spin { get => spin; set => Set(ref spin, value); }

        public string Glyph => State switch { 1 => "\uE72C", 2 => "\uE73E", _ => "\uEA3A" };
        public Media.Brush GlyphBrush => State switch { 1 => active, 2 => Done, _ => Pending };
        public Media.Brush TextBrush => State == 0 ? Muted : Normal;
        public FontWeight Weight => State == 1 ? FontWeights.SemiBold : FontWeights.Normal;
    }

    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly List<StepItem> items;
    int current = -1;
    /// <summary>
    /// `stepProgress` is the current step's progress from 0 to 1, `target` is the overall goal
    /// fraction, and `shown` is the eased fraction actually drawn.
    /// </summary>
    double stepProgress, target, shown;
    /// <summary>
    /// Zero means no frame has been rendered yet. OnFrame then uses a zero time step.
    /// </summary>
    TimeSpan lastFrame;
    bool finishing;

    public FinishingWindow(IEnumerable<(string Text, double Weight)> steps, BrandingProfile branding)
    {
        InitializeComponent();

        // Falls back to fixed defaults when branding or its colors are null, then darkens each
        // color through Readable.
        var c1 = Readable(BrandingRenderer.ParseColor(branding?.Color1 ?? "#5B5BD6",
            Media.Color.FromRgb(91, 91, 214)));
        var c2 = Readable(BrandingRenderer.ParseColor(branding?.Color2 ?? "#F0701F",
            Media.Color.FromRgb(240, 112, 31)));

        var gradient = new Media.LinearGradientBrush(c1, c2, 0);
        FillBar.Background = gradient;
        PercentText.Foreground = gradient;

        Edge.Fill = new Media.LinearGradientBrush(new Media.GradientStopCollection
        {
            new(c1, 0), new(Media.Colors.White, 0.5), new(c2, 1)
        }, 90);
        EdgeGlow.Color = c1;

        var list = steps.ToList();
        // The floor avoids dividing by zero for an empty list or all-zero weights. Weights 1 and 3
        // become shares 0.25 and 0.75.
        var total = Math.Max(1e-4, list.Sum(s => s.Weight));
        var activeBrush = Frozen(c1);
        items = list.Select(s => new StepItem(s.Text, s.Weight / total, activeBrush)).ToList();
        StepList.ItemsSource = items;

        Loaded += (_, _) =>
        {
            // Started in Loaded because Track.ActualWidth is still 0 before layout. The shimmer
            // sweeps from 90 px left of the track to 90 px past its right edge every 1.6 s.
            ShimmerShift.BeginAnimation(Media.TranslateTransform.XProperty,
                new DoubleAnimation(-90, Track.ActualWidth + 90, TimeSpan.FromSeconds(1.6))
                { RepeatBehavior = RepeatBehavior.Forever });
            CompositionTarget.Rendering += OnFrame;
        };
        // CompositionTarget.Rendering is a static event, so the handler must be removed or it
        // keeps the window referenced and keeps running.
        Closed += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    static Media.Brush Frozen(Media.Color c) { var b = new Media.SolidColorBrush(c); b.Freeze(); return b; }

    // white text requires a dark brand color
    static Media.Color Readable(Media.Color c)
    {
        static double Luma(Media.Color x) => (0.2126 * x.R + 0.7152 * x.G + 0.0722 * x.B) / 255.0;
        // Uses Rec. 709 luma and scales all channels by 0.85 for at most 12 passes. Pure white
        // goes 255→216→183→155→131, stopping at luma 0.514.
        for (var i = 0; i < 12 && Luma(c) > 0.55; i++)
            c = Media.Color.FromRgb((byte)(c.R * 0.85), (byte)(c.G * 0.85), (byte)(c.B * 0.85));
        return c;
    }

    // ---------------------------------------------------------------- state

    public void StartStep(int index)
    {
        // Out-of-range indices are ignored. A previously active step keeps its state unless
        // CompleteStep is called for it.
        if (index < 0 || index >= items.Count) return;
        current = index;
        stepProgress = 0;
        items[index].State = 1;
        StepText.Text = items[index].Text + " …";
        Recalc();
    }

    public void Report(double progress)
    {
        stepProgress = Math.Clamp(progress, 0, 1);
        Recalc();
    }

    public void CompleteStep(int index)
    {
        if (index < 0 || index >= items.Count) return;
        items[index].State = 2;
        // Only clears the current step if it is the one being completed, so completing another
        // step leaves the active one running.
        if (current == index) { current = -1; stepProgress = 0; }
        Recalc();
    }

    void Recalc()
    {
        // The target is the sum of done shares plus the current share times its progress. With
        // shares 0.25/0.75, step 0 done and step 1 at 0.4, this gives 0.25 + 0.3 = 0.55.
        var t = items.Where(i => i.State == 2).Sum(i => i.WeightShare);
        if (current >= 0 && items[current].State == 1) t += items[current].WeightShare * stepProgress;
        // Math.Max keeps the bar from moving backward, for example when a new step starts at
        // progress 0.
        target = Math.Max(target, Math.Min(1, t));
    }

    public async Task FinishAsync()
    {
        foreach (var it in items) it.State = 2;
        // `finishing` switches OnFrame to a faster easing rate and stops UpdateEta from changing
        // the ETA text.
        finishing = true;
        target = 1;

        // let the bar animate home on its own, never faster than it can be read
        var until = clock.Elapsed.TotalSeconds + 1.2;
        while (shown < 0.995 && clock.Elapsed.TotalSeconds < until) await Task.Delay(30);

        // Reached once the bar is nearly full or 1.2 s have passed. The completion text then stays
        // visible for 900 ms.
        Heading.Text = "Fertig!";
        StepText.Text = "Ihr Video ist bereit.";
        EtaText.Text = "";
        await Task.Delay(900);

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
        // The task completes when the 250 ms fade ends, so Close runs only after the window is
        // fully transparent.
        var done = new TaskCompletionSource();
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        await done.Task;
        Close();
    }

    void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The frame time step is capped at 0.1 s so a stall does not make the bar jump. At 60 fps
        // with rate 6, each frame covers about 9.5% of the remaining gap (1 − e^−0.1).
        var dt = lastFrame == TimeSpan.Zero ? 0 : Math.Min((now - lastFrame).TotalSeconds, 0.1);
        lastFrame = now;

        // exponential ease toward the target; slows as it arrives
        shown += (target - shown) * (1 - Math.Exp(-dt * (finishing ? 9 : 6.0)));
        // Exponential easing never reaches the target exactly, so it is snapped once it is within
        // 0.0005.
        if (Math.Abs(target - shown) < 0.0005) shown = target;

        Show(shown);

        // The active glyph turns 300 degrees per second, wrapped at 360.
        if (current >= 0) items[current].Spin = (items[current].Spin + dt * 300) % 360;
        UpdateEta();
    }

    void Show(double p)
    {
        PercentText.Text = $"{Math.Round(p * 100)} %";
        Fill.Width = Math.Max(0, Track.ActualWidth * p);
        // The preview parts are only positioned once SetPreview has made Stage visible.
        if (Stage.Visibility != Visibility.Visible) return;

        var w = Stage.Width;
        // The clip reveals the left fraction p of the after image, and Edge is centered on that
        // boundary. Edge is hidden when the fraction is near 0 or 1.
        Wipe.Rect = new Rect(0, 0, w * p, Stage.Height);
        EdgeShift.X = w * p - Edge.Width / 2;
        Edge.Opacity = p is > 0.002 and < 0.998 ? 1 : 0;
    }

    void UpdateEta()
    {
        var elapsed = clock.Elapsed.TotalSeconds;
        // The ETA stays blank for the first 1.5 s or below 4% progress. While finishing, the text
        // is left for FinishAsync to set.
        if (finishing || target < 0.04 || elapsed < 1.5) { if (!finishing) EtaText.Text = ""; return; }
        // Extrapolates linearly from the time since the window was built. At 20 s and target 0.4
        // this gives 30 s left, which is shown rounded to 5 s because it is above 20.
        var left = elapsed / target * (1 - target);
        EtaText.Text = left < 3 ? "gleich fertig"
            : left < 60 ? $"noch etwa {(left > 20 ? Math.Round(left / 5) * 5 : Math.Round(left))} s"
            : $"noch etwa {Math.Ceiling(left / 60)} min";
    }

    // ---------------------------------------------------------------- preview

    public void SetPreview(Wpf.BitmapSource frame, BrandingProfile? branding)
    {
        var (before, after) = BuildPreview(frame, branding);
        BeforeImage.Source = before;
        AfterImage.Source = after;
        // Stage and both images take the after bitmap's pixel size, so the wipe math in Show works
        // in the same units.
        Stage.Width = after.PixelWidth;
        Stage.Height = after.PixelHeight;
        BeforeImage.Width = AfterImage.Width = after.PixelWidth;
        BeforeImage.Height = AfterImage.Height = after.PixelHeight;
        // The edge is 0.6% of the preview width, but never narrower than 3.
        Edge.Width = Math.Max(3, after.PixelWidth * 0.006);
        Stage.Visibility = Visibility.Visible;
        PreviewHint.Visibility = Visibility.Collapsed;
        // Reapplies the current progress so the new preview is wiped correctly before the next
        // frame.
        Show(shown);
    }

    public static Wpf.BitmapSource? CaptureArea(PxRect area)
    {
        // Uses a size of at least 1×1, copies that screen region, round-trips it through PNG and
        // returns a frozen WPF bitmap.
        using var bmp = new Drawing.Bitmap(Math.Max(1, area.W), Math.Max(1, area.H));
        using (var g = Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(area.X, area.Y, 0, 0, bmp.Size);
        using var ms = new MemoryStream();
        bmp.Save(ms, Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        return Decode(ms);
    }

    public static Wpf.BitmapSource? LoadImage(string path)
    {
        // Any failure to open or decode the file yields null.
        try { using var s = File.OpenRead(path); return Decode(s); }
        catch { return null; }
    }

    public static async Task<Wpf.BitmapSource?> FrameFromVideoAsync(string path, double seconds)
    {
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var clip = await global::Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            var props = clip.GetVideoEncodingProperties();
            // Scales the thumbnail to at most 1280 px wide and never enlarges it. Math.Max avoids
            // dividing by a zero width.
            var s = Math.Min(1, 1280.0 / Math.Max(1u, props.Width));

            var comp = new MediaComposition();
            comp.Clips.Add(clip);
            // The requested time is clamped to between 0 and 0.2 s before the clip's end.
            var at = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, clip.OriginalDuration.TotalSeconds - 0.2)));
            using var stream = await comp.GetThumbnailAsync(at, (int)(props.Width * s), (int)(props.Height * s),
                global::Windows.Media.Editing.VideoFramePrecision.NearestFrame);
            using var wpf = stream.AsStreamForRead();
            return Decode(wpf);
        }
        catch { return null; }
    }

    static (Wpf.BitmapSource before, Wpf.BitmapSource after) BuildPreview(Wpf.BitmapSource frame, BrandingProfile? branding)
    {
        // The grayscale copy of the frame is used only for the before image.
        var gray = new FormatConvertedBitmap(frame, PixelFormats.Gray8, null, 0);
        gray.Freeze();
        int cw = frame.PixelWidth, ch = frame.PixelHeight;
        var video = new Rect(0, 0, frame.PixelWidth, frame.PixelHeight);
        Wpf.BitmapSource? background = null, overlay = null;
        if (branding != null)
        {
            // With branding, the canvas size and the video rectangle come from the layout.
            // Otherwise the canvas is just the frame.
            var bl = BrandingRenderer.Layout(branding, frame.PixelWidth, frame.PixelHeight);
            cw = bl.CanvasW; ch = bl.CanvasH;
            video = new Rect(bl.Video.X, bl.Video.Y, bl.Video.W, bl.Video.H);
            background = BrandingRenderer.RenderBackground(branding, bl);
            overlay = BrandingRenderer.RenderOverlay(branding, bl);
        }
        // downscale the canvas to at most 1280 px wide
        var s = Math.Min(1.0, 1280.0 / cw);
        // A 1920×1080 canvas gives s ≈ 0.667 and a 1280×720 preview.
        int pw = (int)Math.Round(cw * s), ph = (int)Math.Round(ch * s);
        var canvas = new Rect(0, 0, cw, ch);

        // Callers draw in full canvas coordinates, and the pushed scale maps that drawing into the
        // pw×ph bitmap.
        Wpf.BitmapSource Draw(Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(s, s));
                draw(dc);
                dc.Pop();
            }
            var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }

        // Layer order is background, then the video frame in its layout rectangle, then the
        // overlay on top.
        var after = Draw(dc =>
        {
            if (background != null) dc.DrawImage(background, canvas);
            dc.DrawImage(frame, video);
            if (overlay != null) dc.DrawImage(overlay, canvas);
        });
        // Light gray canvas, the grayscale frame, then a semi-transparent light wash that mutes
        // it.
        var before = Draw(dc =>
        {
            dc.DrawRectangle(new Media.SolidColorBrush(Media.Color.FromRgb(228, 230, 235)), null, canvas);
            dc.DrawImage(gray, video);
            dc.DrawRectangle(new Media.SolidColorBrush(Media.Color.FromArgb(120, 243, 244, 247)), null, canvas);
        });
        return (before, after);
    }

    static Wpf.BitmapSource? Decode(Stream stream)
    {
        var bmp = new Wpf.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so callers can dispose the stream once
        // Decode returns. Freezing lets the bitmap be used across threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

}
