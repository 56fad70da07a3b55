using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>
/// The script, drawn word by word. In voice mode the aligner moves the position, in auto
/// mode a constant speed moves it, in manual mode a sentence at a time. The page scrolls
/// underneath so the current line stays at a fixed height — eyes stay on the lens.
/// Reaching a chapter heading fires <see cref="HeadingReached"/>.
/// </summary>
public partial class TeleprompterWindow : Window
{
    private static readonly Brush ReadBrush = Frozen(93, 97, 108);
    private static readonly Brush UnreadBrush = Frozen(242, 243, 245);
    private static readonly Brush HeadingBrush = Frozen(183, 185, 247);
    private const double ReadingLine = 0.35;
    private const double ActivityPause = 1.5;

    private readonly AppSettings settings;
    private readonly ScriptDocument doc;
    private readonly ScriptAligner aligner;
    private readonly Run[] words;
    private readonly List<Run>[] trailing; // separator glyphs that belong to a word
    private readonly List<TextBlock> paragraphs = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private VoiceFollower? follower;
    private PrompterMode mode;
    private string? fallbackReason;
    private volatile int level;
    private double pos;      // «as read» — fractional while an auto run is between words
    private double shown;    // what the eye sees right now, after smoothing
    private int painted;
    private double scrollTarget;
    private double scrollNow;
    private int scrollIndex = -1;
    private int headingsFired = -1;
    private bool paused;
    private bool userCanResize;
    private double activityUntil;
    private TimeSpan lastFrame;

    /// <summary>Fires the first time the prompter reaches a chapter heading, with the heading's text.</summary>
    public event Action<string>? HeadingReached;

    public int WordsRead => painted;
    public PrompterMode Mode => mode;

    public TeleprompterWindow(AppSettings settings)
    {
        InitializeComponent();
        this.settings = settings;
        doc = new ScriptDocument(settings.Script);
        aligner = new ScriptAligner(doc.Tokens);
        words = new Run[doc.Tokens.Count];
        trailing = [.. Enumerable.Range(0, doc.Tokens.Count).Select(_ => new List<Run>())];

        mode = Enum.TryParse<PrompterMode>(settings.ScriptMode, out var m) ? m : PrompterMode.Voice;

        // Keep the prompter out of the capture and never let it take the focus.
        OverlayPlacement.ExcludeFromCapture(this);
        OverlayPlacement.MakeNoActivate(this);

        Build();

        Loaded += async (_, _) =>
        {
            Place();
            UpdateModeUi();
            CompositionTarget.Rendering += OnFrame;
            FireHeadings(0);
            if (mode == PrompterMode.Voice)
                await StartVoiceAsync();
        };
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= OnFrame;
            follower?.Dispose();
        };
        SizeChanged += (_, _) =>
        {
            Layout();
            if (userCanResize) Remember();
        };
        ContentRendered += (_, _) =>
        {
            // Not in Loaded: the first size changes come from WPF settling the layout,
            // not from the user, and must not be remembered.
            Dispatcher.BeginInvoke(() => userCanResize = true, DispatcherPriority.ApplicationIdle);
        };
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private double FontSizeSetting => Math.Clamp(settings.ScriptFontSize, 14, 48);

    private void Build()
    {
        foreach (var block in doc.Blocks)
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = block.IsHeading ? HeadingBrush : UnreadBrush,
            };

            int cursor = 0, lastWord = -1;
            void Separator(string text)
            {
                var run = new Run(text);
                tb.Inlines.Add(run);
                if (lastWord >= 0) trailing[lastWord].Add(run);
            }

            for (int t = block.FirstToken; t < block.FirstToken + block.TokenCount; t++)
            {
                var token = doc.Tokens[t];
                if (token.Start > cursor) Separator(block.Text[cursor..token.Start]);

                words[t] = new Run(block.Text.Substring(token.Start, token.Length));
                tb.Inlines.Add(words[t]);
                cursor = token.Start + token.Length;
                lastWord = t;
            }
            if (cursor < block.Text.Length) Separator(block.Text[cursor..]);

            paragraphs.Add(tb);
            Paragraphs.Children.Add(tb);
        }
        ApplyFont();
    }

    private void ApplyFont()
    {
        double size = FontSizeSetting;
        for (int i = 0; i < paragraphs.Count; i++)
        {
            bool heading = doc.Blocks[i].IsHeading;
            var tb = paragraphs[i];
            tb.FontSize = heading ? size * 0.8 : size;
            tb.FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal;
            tb.LineHeight = tb.FontSize * 1.35;
            tb.Margin = new Thickness(0, heading && i > 0 ? size * 0.6 : 0, 0, size * 0.45);
        }
        Layout();
    }

    /// <summary>Pad the column so the reading line can sit at a third of the window and pin the marker there.</summary>
    private void Layout()
    {
        double height = Scroller.ActualHeight;
        if (height <= 0) return;
        Marker.Margin = new Thickness(10, height * ReadingLine - 7, 0, 0);
        Paragraphs.Margin = new Thickness(0, Math.Max(0, height * ReadingLine - FontSizeSetting * 0.7),
                                          0, height * 0.65);
        scrollIndex = -1;
    }

    private void Place()
    {
        var work = SystemParameters.WorkArea;
        double[] saved = settings.ScriptWindow;
        if (saved != null && saved.Length == 4 &&
            saved[0] >= SystemParameters.VirtualScreenLeft && saved[1] >= SystemParameters.VirtualScreenTop &&
            saved[0] + saved[2] <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
            saved[1] + saved[3] <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            Left = saved[0]; Top = saved[1]; Width = saved[2]; Height = saved[3];
            return;
        }
        Width = Math.Clamp(work.Width * 0.42, 420, 980);
        if (settings.ScriptPosition == "Right")
        {
            Left = work.Right - Width - 16;
            Top = work.Top + 80;
        }
        else
        {
            Left = work.Left + (work.Width - Width) / 2;
            Top = work.Top + 78;
        }
    }

    // ------------------------------------------------------ mode following --

    private async Task StartVoiceAsync()
    {
        string? reason = null;
        VoiceFollower? f = await Task.Run(() => VoiceFollower.TryStart(doc, out reason));

        if (!IsLoaded) { f?.Dispose(); return; }
        if (f == null)
        {
            mode = PrompterMode.Auto;
            fallbackReason = reason;
            UpdateModeUi();
            return;
        }

        follower = f;
        follower.Level += l => level = l;
        follower.Heard += heard => Dispatcher.BeginInvoke(() =>
        {
            if (paused || mode != PrompterMode.Voice) return;
            if (aligner.Update(heard)) pos = aligner.Position;
        });
        UpdateModeUi();
    }

    private void UpdateModeUi()
    {
        (ModeIcon.Text, ModeText.Text) = mode switch
        {
            PrompterMode.Voice => ("\uE720", follower == null ? "Spracherkennung startet …" : "Folgt Ihrer Stimme"),
            PrompterMode.Auto => ("\uE768", fallbackReason != null
                ? "Läuft automatisch (" + fallbackReason + ")"
                : $"Läuft automatisch · {settings.ScriptWpm} Wörter/min"),
            _ => ("\uE76C", "Manuell · weiter mit Strg+Umschalt+F7"),
        };
        if (paused) ModeText.Text += " · angehalten";

        LevelTrack.Visibility = mode == PrompterMode.Voice ? Visibility.Visible : Visibility.Collapsed;
        PauseBtn.Visibility = mode == PrompterMode.Manual ? Visibility.Collapsed : Visibility.Visible;
        PauseBtn.Content = paused ? "\uE768" : "\uE769";
    }

    /// <summary>A click or keystroke means the viewer is reacting to something on screen;
    /// the auto prompter holds off briefly.</summary>
    public void NotifyActivity()
    {
        if (mode == PrompterMode.Auto)
            activityUntil = clock.Elapsed.TotalSeconds + ActivityPause;
    }

    private int CurrentBlock()
    {
        int token = Math.Min((int)Math.Floor(pos), Math.Max(0, doc.Tokens.Count - 1));
        return doc.Tokens.Count == 0 ? 0 : doc.Tokens[token].Block;
    }

    /// <summary>Next sentence — or the next heading, whichever comes first.</summary>
    public void Next()
    {
        int block = CurrentBlock();
        var target = doc.Blocks.Skip(block + 1).FirstOrDefault(x => x.TokenCount > 0 && x.FirstToken > pos);
        JumpTo(target?.FirstToken ?? doc.Tokens.Count);
    }

    private void Prev()
    {
        int block = CurrentBlock();
        var here = doc.Blocks[Math.Min(block, doc.Blocks.Count - 1)];
        var target = pos > here.FirstToken + 0.5
            ? here
            : doc.Blocks.Take(block).LastOrDefault(x => x.TokenCount > 0) ?? here;
        JumpTo(target.FirstToken);
    }

    private void JumpTo(int token)
    {
        pos = Math.Clamp(token, 0, doc.Tokens.Count);
        aligner.JumpTo((int)pos);
    }

    // ------------------------------------------------------------ per frame --

    private void OnFrame(object? sender, EventArgs e)
    {
        var time = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime;
        double dt = lastFrame == TimeSpan.Zero ? 0 : Math.Min((time - lastFrame).TotalSeconds, 0.1);
        lastFrame = time;

        if (mode == PrompterMode.Auto && !paused && clock.Elapsed.TotalSeconds >= activityUntil)
            // Fractional on purpose: constant speed means uniform motion between words,
            // not a word appearing every n/wpm seconds. The smoothing below then eases
            // it into something a reader's eye can track without conscious effort.
            pos = Math.Min(doc.Tokens.Count, pos + dt * Math.Max(60, settings.ScriptWpm) / 60.0);

        // Ease towards the truth. Voice jumps on every hypothesis poll; without this
        // the text snaps line by line.
        shown += (pos - shown) * (1 - Math.Exp(-dt * 8));
        if (Math.Abs(pos - shown) < 0.02) shown = pos;

        int idx = (int)Math.Floor(shown + 0.001);
        if (idx != painted)
        {
            Paint(idx);
            FireHeadings(idx);
        }
        if (idx != scrollIndex)
        {
            scrollTarget = TargetOffset(idx);
            scrollIndex = idx;
        }
        scrollNow += (scrollTarget - scrollNow) * (1 - Math.Exp(-dt * 6));
        if (Math.Abs(scrollTarget - scrollNow) < 0.5) scrollNow = scrollTarget;

        Scroller.ScrollToVerticalOffset(scrollNow);

        if (mode == PrompterMode.Voice)
            LevelBar.Width = LevelTrack.Width * Math.Clamp(level, 0, 100) / 100.0;
    }

    /// <summary>Only the words that changed hands get their colour — O(n) in the distance
    /// moved, not in the length of the script.</summary>
    private void Paint(int idx)
    {
        idx = Math.Clamp(idx, 0, words.Length);
        int from = Math.Min(idx, painted), to = Math.Max(idx, painted);
        for (int t = from; t < to; t++)
        {
            var brush = t < idx ? ReadBrush : (doc.Blocks[doc.Tokens[t].Block].IsHeading ? HeadingBrush : UnreadBrush);
            words[t].Foreground = brush;
            foreach (var r in trailing[t]) r.Foreground = brush;
        }
        painted = idx;
    }

    private void FireHeadings(int idx)
    {
        foreach (var b in doc.Blocks)
        {
            if (b.Index <= headingsFired) continue;
            if (b.FirstToken > idx) break;
            if (b.IsHeading)
            {
                headingsFired = b.Index;
                HeadingReached?.Invoke(b.Text);
            }
        }
    }

    /// <summary>Where the scroll should rest so word <paramref name="idx"/> lands on the reading line.</summary>
    private double TargetOffset(int idx)
    {
        if (words.Length == 0) return 0;

        var run = words[Math.Clamp(idx, 0, words.Length - 1)];
        if (run.Parent is not TextBlock tb) return scrollTarget;

        var rect = run.ContentStart.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty) return scrollTarget;

        double y = tb.TranslatePoint(new Point(0, rect.Top + rect.Height / 2), Paragraphs).Y + Paragraphs.Margin.Top;
        return Math.Max(0, y - Scroller.ActualHeight * ReadingLine);
    }

    // ------------------------------------------------------------ controls --

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        DragMove();
        Remember();
    }

    private void Remember() =>
        settings.ScriptWindow = [Left, Top, ActualWidth, ActualHeight];

    private void OnPause(object sender, RoutedEventArgs e)
    {
        paused = !paused;
        UpdateModeUi();
    }

    private void OnNext(object sender, RoutedEventArgs e) => Next();

    private void OnPrev(object sender, RoutedEventArgs e) => Prev();

    private void OnBigger(object sender, RoutedEventArgs e)
    {
        settings.ScriptFontSize = Math.Min(48, FontSizeSetting + 2);
        ApplyFont();
    }

    private void OnSmaller(object sender, RoutedEventArgs e)
    {
        settings.ScriptFontSize = Math.Max(14, FontSizeSetting - 2);
        ApplyFont();
    }
}
