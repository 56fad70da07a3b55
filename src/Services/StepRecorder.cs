using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Talvovio.Models;
using Talvovio.Native;

namespace Talvovio.Services;

/// <summary>
/// Die automatische Anleitung: macht aus Klicks, Eingaben und Tastenkürzeln Schritte mit Text
/// und Bild. Die Hooks melden sich auf ihrem eigenen Thread und dürfen nicht warten; alles
/// Weitere (UI Automation, Bildschirmfoto) läuft der Reihe nach im Hintergrund.
/// </summary>
public sealed class StepRecorder
{
    private static readonly Dictionary<ControlType, string> TypeNames = new()
    {
        [ControlType.Button] = "Schaltfläche", [ControlType.SplitButton] = "Schaltfläche", [ControlType.MenuItem] = "Menüpunkt",
        [ControlType.TabItem] = "Registerkarte", [ControlType.Hyperlink] = "Link", [ControlType.ListItem] = "Eintrag",
        [ControlType.TreeItem] = "Eintrag", [ControlType.DataItem] = "Eintrag", [ControlType.CheckBox] = "Kontrollkästchen",
        [ControlType.RadioButton] = "Optionsfeld", [ControlType.ComboBox] = "Auswahlliste", [ControlType.Image] = "Symbol",
        [ControlType.Edit] = "Eingabefeld", [ControlType.Document] = "Textbereich",
    };

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    private readonly string folder;
    private readonly Func<TimeSpan> clock;
    private readonly Func<PxRect> area;
    private readonly bool guide;
    private readonly PrivacyRules? privacy;
    private readonly Func<IReadOnlyList<PxRect>> masks;
    private readonly Func<Task> beforeCapture;
    private readonly Action afterCapture;

    private readonly List<GuideStep> steps = [];
    private readonly Dictionary<int, string?> appNames = [];
    private readonly object gate = new();
    private Task work = Task.CompletedTask;
    private (int X, int Y, long At)? lastClick;
    private AutomationElement? field;     // das Feld, in das gerade getippt wird
    private GuideStep? typing;

    public event Action<int>? StepCountChanged;
    /// <summary>Die Fläche des Feldes, in das getippt wird (auch ohne Anleitung, für den Zoom).</summary>
    public event Action<PxRect>? TypingFocus;

    public StepRecorder(string folder, Func<TimeSpan> clock, Func<PxRect> area, bool guide, PrivacyRules? privacy,
        Func<IReadOnlyList<PxRect>> masks, Func<Task> beforeCapture, Action afterCapture)
    {
        this.folder = folder;
        this.clock = clock;
        this.area = area;
        this.guide = guide;
        this.privacy = privacy;
        this.masks = masks;
        this.beforeCapture = beforeCapture;
        this.afterCapture = afterCapture;
    }

    public void OnClick(MouseBtn btn, int x, int y, nint hwnd, uint pid)
    {
        if (!guide) return;
        var time = clock();
        long now = Environment.TickCount64;
        bool doubleClick = btn == MouseBtn.Left && lastClick is { } last
            && now - last.At <= GetDoubleClickTime() && Math.Abs(x - last.X) <= 4 && Math.Abs(y - last.Y) <= 4;
        lastClick = btn == MouseBtn.Left && !doubleClick ? (x, y, now) : null;

        Enqueue(async () =>
        {
            // Zuerst das Bild, wie der Klick den Bildschirm antrifft; erst danach wird nachgesehen, was dort liegt.
            using var shot = doubleClick ? null : await CaptureAsync();
            var step = new GuideStep { Time = time, Kind = btn == MouseBtn.Right ? StepKind.RightClick : StepKind.Click };
            PxRect? bounds = null;
            try
            {
                var element = AutomationElement.FromPoint(new System.Windows.Point(x, y));
                step.ElementName = Safe(element.Current.Name);
                step.ElementType = TypeNames.GetValueOrDefault(element.Current.ControlType);
                bounds = Px(element.Current.BoundingRectangle);
                step.WindowTitle = Safe(AutomationElement.FromHandle(hwnd).Current.Name);
            }
            catch (Exception) { }   // nicht lesbar: der Schritt bleibt ohne Namen
            await EndTypingAsync(shot);
            if (doubleClick && steps.LastOrDefault() is { Kind: StepKind.Click } first)
            {
                first.Kind = StepKind.DoubleClick;
                first.Regenerate();
                return;
            }
            step.AppName = AppName((int)pid);
            await AddAsync(step, (x, y), bounds, shot);
        });
    }

    public void OnKey(KeyEvent k)
    {
        var time = clock();
        if (k.HasCommandModifier)
        {
            if (guide)
                Enqueue(async () =>
                {
                    await EndTypingAsync();
                    await AddAsync(new GuideStep { Time = time, Kind = StepKind.Shortcut, KeyCombo = KeyNames.Combo(k) }, null, null);
                });
            return;
        }
        Enqueue(async () =>
        {
            var focused = AutomationElement.FocusedElement;
            if (field == null || !Automation.Compare(field, focused))
            {
                await EndTypingAsync();
                field = focused;
                TypingFocus?.Invoke(Px(focused.Current.BoundingRectangle));
                if (guide)
                    typing = new GuideStep
                    {
                        Time = time, Kind = StepKind.Typing, ElementName = Safe(focused.Current.Name),
                        ElementType = TypeNames.GetValueOrDefault(focused.Current.ControlType) ?? "Eingabefeld",
                        AppName = AppName(focused.Current.ProcessId), IsPassword = focused.Current.IsPassword,
                    };
            }
            if (k.Vk is 0x09 or 0x0D) await EndTypingAsync();   // Tab und Eingabe schließen die Eingabe ab
        });
    }

    /// <summary>Schließt eine offene Eingabe ab, wartet auf die letzten Bilder und gibt die Schritte zurück.</summary>
    public async Task<List<GuideStep>> CompleteAsync()
    {
        Enqueue(() => EndTypingAsync());
        Task pending;
        lock (gate) pending = work;
        await pending;
        return steps.ToList();
    }

    private void Enqueue(Func<Task> job)
    {
        lock (gate)
            work = work.ContinueWith(async _ =>
            {
                try { await job(); }
                catch (Exception ex) { Debug.WriteLine("Schritt nicht erfasst: " + ex.Message); }
            }, TaskScheduler.Default).Unwrap();
    }

    /// <summary>Die Eingabe wird zum Schritt, sobald das Feld verlassen wird: mit dem Text, der jetzt darin steht.</summary>
    private async Task EndTypingAsync(Capture? shot = null)
    {
        var (step, element) = (typing, field);
        (typing, field) = (null, null);
        if (step == null || element == null) return;
        if (!step.IsPassword)
        {
            string? text = null;
            try { if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var p)) text = ((ValuePattern)p).Current.Value; }
            catch (Exception) { }
            if (string.IsNullOrEmpty(text)) return;            // nichts eingegeben, nur Tasten bewegt
            var safe = privacy?.Redact(text) ?? text;
            if (safe != text) step.MaskedAs = safe;
            else step.TypedText = text;
        }
        PxRect? bounds = null;
        try { bounds = Px(element.Current.BoundingRectangle); } catch (Exception) { }
        await AddAsync(step, null, bounds, shot);
    }

    private async Task AddAsync(GuideStep step, (int X, int Y)? click, PxRect? element, Capture? shot = null)
    {
        step.Number = steps.Count + 1;
        step.Regenerate();
        try { await ShotAsync(step, click, element, shot); }
        catch (Exception ex) { Debug.WriteLine("Kein Schrittbild: " + ex.Message); }
        lock (gate) steps.Add(step);
        StepCountChanged?.Invoke(steps.Count);
    }

    /// <summary>Ein Bildschirmfoto der Fläche mit den geschützten Stellen dieses Moments.</summary>
    private sealed record Capture(Bitmap Image, PxRect Area, IReadOnlyList<PxRect> Hidden) : IDisposable
    {
        public void Dispose() => Image.Dispose();
    }

    private async Task<Capture?> CaptureAsync()
    {
        var a = area();
        if (a.IsEmpty) return null;
        var hidden = masks();
        await beforeCapture();
        var image = new Bitmap(a.W, a.H, PixelFormat.Format32bppRgb);
        try
        {
            using var g = Graphics.FromImage(image);
            g.CopyFromScreen(a.X, a.Y, 0, 0, image.Size);
            return new Capture(image, a, hidden);
        }
        catch (Exception ex)
        {
            // Der Schritt bleibt, nur ohne Bild.
            image.Dispose();
            Debug.WriteLine("Kein Schrittbild: " + ex.Message);
            return null;
        }
        finally { afterCapture(); }
    }

    /// <summary>
    /// Bildschirmfoto der Fläche (das schon aufgenommene oder ein neues): geschützte Stellen grau mit Schloss,
    /// so als <c>CleanImageFile</c>; dazu der rote Kreis am Klickpunkt und der orange Rahmen ums Element als <c>ImageFile</c>.
    /// </summary>
    private async Task ShotAsync(GuideStep step, (int X, int Y)? click, PxRect? element, Capture? taken)
    {
        using var own = taken == null ? await CaptureAsync() : null;
        if ((taken ?? own) is not { } capture) return;
        var a = capture.Area;
        using var shot = new Bitmap(capture.Image);   // eine Kopie: ein Foto kann zwei Schritten dienen

        Directory.CreateDirectory(Path.Combine(folder, "schritte"));
        using (var g = Graphics.FromImage(shot))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var m in capture.Hidden) Lock(g, new Rectangle(m.X - a.X, m.Y - a.Y, m.W, m.H));
        }
        step.CleanImageFile = $"schritte/{step.Number:000}_ohne_markierung.png";
        shot.Save(Path.Combine(folder, step.CleanImageFile), ImageFormat.Png);

        using (var g = Graphics.FromImage(shot))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Ein Element, das fast die ganze Fläche einnimmt (Fenster, Seite), bekommt keinen Rahmen.
            if (element is { IsEmpty: false } e && (long)e.W * e.H < (long)a.W * a.H * 6 / 10)
            {
                using var frame = new Pen(Color.FromArgb(240, 112, 31), 3);
                g.DrawRectangle(frame, e.X - a.X - 3, e.Y - a.Y - 3, e.W + 6, e.H + 6);
            }
            if (click is { } c)
            {
                using var ring = new Pen(Color.FromArgb(229, 72, 77), 4);
                g.DrawEllipse(ring, c.X - a.X - 18, c.Y - a.Y - 18, 36, 36);
            }
        }
        step.ImageFile = $"schritte/{step.Number:000}.png";
        shot.Save(Path.Combine(folder, step.ImageFile), ImageFormat.Png);
    }

    /// <summary>Graue Fläche mit einem weißen Schloss in der Mitte.</summary>
    private static void Lock(Graphics g, Rectangle r)
    {
        using var grey = new SolidBrush(Color.FromArgb(138, 143, 152));
        g.FillRectangle(grey, r);
        float s = Math.Clamp(Math.Min(r.Width, r.Height) * 0.5f, 8, 40), x = r.X + (r.Width - s) / 2f, y = r.Y + (r.Height - s) / 2f;
        using var white = new SolidBrush(Color.White);
        using var shackle = new Pen(Color.White, Math.Max(1.5f, s / 9));
        g.DrawArc(shackle, x + s * 0.25f, y, s * 0.5f, s * 0.6f, 180, 180);
        g.FillRectangle(white, x + s * 0.15f, y + s * 0.4f, s * 0.7f, s * 0.55f);
    }

    private string? Safe(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : privacy?.Redact(text.Trim()) ?? text.Trim();

    internal static PxRect Px(System.Windows.Rect r) =>
        r.IsEmpty ? default : new PxRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);

    /// <summary>Der Programmname aus der Dateibeschreibung, sonst der Prozessname.</summary>
    private string? AppName(int pid)
    {
        if (appNames.TryGetValue(pid, out var known)) return known;
        string? name = null;
        try
        {
            using var process = Process.GetProcessById(pid);
            name = process.ProcessName;
            name = process.MainModule?.FileVersionInfo.FileDescription?.Trim() is { Length: > 0 } description ? description : name;
        }
        catch (Exception) { }
        return appNames[pid] = name;
    }
}
