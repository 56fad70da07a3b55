/*
 * Lets the user write, preview and apply spoken narration for a recording project. The segments
 * are copied from the project into an editable list, can be drafted by the AI client or from the
 * guide steps, and are written back by Commit when narration is applied and when the window
 * closes. All long operations share the busy flag and one cancellation source, and SetBusy
 * switches the controls around them. Anything that needs speech first passes EnsureVoiceAsync, and
 * OnApply then synthesizes, mixes audio into the video, optionally rebuilds subtitles and
 * re-exports the guide.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Windows;

public partial class NarrationWindow : Window
{
    private readonly RecordingProject project;
    private readonly IReadOnlyList<GuideStep> steps;
    private readonly IReadOnlyList<ChapterMark> chapters;
    private readonly string title;
    private readonly string intro;
    private readonly AppSettings settings;
    private readonly AiClient? client;
    /// <summary>
    /// Working copy of the narration. The project's list is only replaced in Commit.
    /// </summary>
    private readonly ObservableCollection<NarrationSegment> segments;
    /// <summary>
    /// Video length measured in InitAsync, or project.Duration if probing fails. It stays zero
    /// until Loaded has run.
    /// </summary>
    private TimeSpan length;
    /// <summary>
    /// Whether the base video has its own sound. It disables the original-volume choice and is
    /// restored into project.HasAudio when narration is removed.
    /// </summary>
    private bool originalHasAudio;
    /// <summary>
    /// Re-entry guard checked by every handler that starts work, and read by the Closing handler.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Shared by all cancellable operations. SetBusy swaps in a fresh source once this one has been
    /// cancelled.
    /// </summary>
    private CancellationTokenSource cts = new();
    /// <summary>
    /// Kept so that a new preview, or closing the window, can stop the sound still playing.
    /// </summary>
    private SoundPlayer? player;

    /// <summary>Ob am Video gearbeitet wurde und das Hauptfenster neu laden sollte.</summary>
    public bool VideoChanged { get; private set; }

    public NarrationWindow(RecordingProject project, IReadOnlyList<GuideStep> steps, IReadOnlyList<ChapterMark> chapters, string title, string intro, AppSettings settings)
    {
        InitializeComponent();
        this.project = project;
        this.steps = steps;
        this.chapters = chapters;
        this.title = title;
        this.intro = intro;
        this.settings = settings;
        client = AiClient.FromSettings(settings);

        // Each segment is copied, so edits made here leave project.Narration untouched until
        // Commit.
        segments = new(project.Narration.Select(s => new NarrationSegment { Start = s.Start, Text = s.Text }));
        SegmentList.ItemsSource = segments;

        AddressCombo.ItemsSource = new List<Choice>
        {
            new("Sie-Form", "Sie"), new("Du-Form", "Du"), new("Wir-Form (erzählend)", "Wir"),
        };
        // Only the setting "Du" selects index 1. Any other value, including "Wir", falls back to
        // the Sie-Form.
        AddressCombo.SelectedIndex = settings.AiAddress == "Du" ? 1 : 0;

        ToneCombo.ItemsSource = new List<Choice>
        {
            new("Sachlich", "sachlich und freundlich"),
            new("Locker", "locker und persönlich"),
            new("Förmlich", "förmlich und genau, wie in einer Behörde"),
        };
        ToneCombo.SelectedIndex = 0;

        // A stored rate outside the slider range is pulled in, e.g. 1.5 becomes 1.3 and 0.5
        // becomes 0.8.
        RateSlider.Value = Math.Clamp(project.NarrationRate, 0.8, 1.3);

        OriginalCombo.ItemsSource = new List<Choice>
        {
            new("Aus", 0.0), new("Leise im Hintergrund", 0.25), new("Halb so laut", 0.5), new("Unverändert", 1.0),
        };
        // Subtitles default to on when there is no transcript yet, or when the current one
        // presumably came from an earlier narration. A transcript from the recording is not
        // replaced unless the user ticks the box.
        SubtitleSwitch.IsChecked = project.Transcript.Count == 0 || project.NarrationApplied;
        RemoveBtn.Visibility = project.NarrationApplied ? Visibility.Visible : Visibility.Collapsed;

        // Probing the video is asynchronous, so it runs after the window is shown rather than in
        // the constructor.
        Loaded += async (_, _) => await InitAsync();
        // The window can only be closed once nothing is mixing. It then cancels pending work,
        // stops playback and stores the edits. A failing save is ignored so the window still
        // closes.
        Closing += (_, e) =>
        {
            // Solange der Ton ins Video gemischt wird, bleibt das Fenster offen
            if (busy && !ApplyBtn.IsEnabled && CancelBtn.Visibility != Visibility.Visible)
            {
                // This state only arises in OnApply after CancelBtn is collapsed for the mixing
                // step. At that point cancelling is no longer offered, so closing is refused as
                // well.
                e.Cancel = true;
                return;
            }
            cts.Cancel();
            player?.Stop();
            Commit();
            try { project.Save(); } catch { }
        };
    }

    /// <summary>Das Video, das vertont wird – die Fassung ohne Vertonung, falls vorhanden, damit mehrfaches Mischen nie aufaddiert.</summary>
    private string BaseVideo
    {
        get
        {
            // A saved copy without narration takes precedence. Probing, frame grabbing and mixing
            // then always start from the un-narrated video.
            var original = Path.Combine(project.Folder, NarrationService.NoNarrationName);
            return File.Exists(original) ? original : project.VideoPath;
        }
    }

    private async Task InitAsync()
    {
        LoadVoices();
        try
        {
            // If either probe throws, the catch replaces length with the project duration.
            // originalHasAudio then keeps its previous value, which is false on first load.
            length = await NarrationService.VideoLengthAsync(BaseVideo);
            originalHasAudio = await NarrationService.HasAudioAsync(BaseVideo);
        }
        catch
        {
            length = project.Duration;
        }
        var choices = (List<Choice>)OriginalCombo.ItemsSource;
        // Picks the choice nearest to the stored volume, e.g. a stored 0.3 is 0.05 from 0.25 and
        // 0.2 from 0.5, so "Leise im Hintergrund" is selected.
        OriginalCombo.SelectedItem = choices.OrderBy(c => Math.Abs((double)c.Value - project.NarrationOriginalVolume)).First();
        if (!originalHasAudio)
        {
            // Without original sound the volume is forced to "Aus", and Commit will store 0.0.
            OriginalCombo.SelectedIndex = 0;
            OriginalCombo.IsEnabled = false;
            OriginalCombo.ToolTip = "Die Aufnahme hat keinen eigenen Ton.";
        }

        TextHint.Text = client == null
            ? "Für „Text mit KI erstellen“ im Hauptfenster unter „KI-Assistent“ einen Anbieter einrichten. Ohne KI geht es mit „Aus der Anleitung“."
            : settings.AiSendImages
                ? $"Die KI ({client.ProviderLabel}) bekommt die Klicks und Eingaben mit Zeitpunkt und bis zu 24 Standbilder aus dem Video."
                : $"Die KI ({client.ProviderLabel}) bekommt nur die Klicks und Eingaben. Genauer wird der Text mit Standbildern: im Hauptfenster unter „KI-Assistent“ „Bilder aus der Aufnahme an die KI senden“ einschalten.";

        AiTextBtn.IsEnabled = client != null;
        StatusText.Text = segments.Count == 0
            ? "Noch kein Sprechtext. Lassen Sie ihn von der KI schreiben oder übernehmen Sie die Schritte der Anleitung."
            : $"{segments.Count} Abschnitte · Video {TimeFormat.Short(length)}";
    }

    private void LoadVoices()
    {
        // Keeps the user's current pick across a reload, e.g. after a voice download. On first
        // load it uses the project's voice.
        var current = (VoiceCombo.SelectedItem as TtsVoice)?.Key ?? project.NarrationVoice;
        var voices = TtsCatalog.Voices(project.Language, client);
        VoiceCombo.ItemsSource = voices;
        // Fallback order: the remembered key, then a Piper voice with nothing to download, then a
        // Windows voice, then any voice. The result is null if the list is empty.
        VoiceCombo.SelectedItem = voices.FirstOrDefault(v => v.Key == current)
                                  ?? voices.FirstOrDefault(v => v.Engine == PiperTts.Engine && v.DownloadBytes == 0)
                                  ?? voices.FirstOrDefault(v => v.Engine == WindowsTts.Engine)
                                  ?? voices.FirstOrDefault();
        if (voices.Count == 0) StatusText.Text = "Für diese Sprache ist keine Stimme verfügbar.";
    }

    private TtsVoice? Voice => VoiceCombo.SelectedItem as TtsVoice;
    /// <summary>
    /// Rounded to two decimals, e.g. a slider value of 1.137 is used and stored as 1.14.
    /// </summary>
    private double Rate => Math.Round(RateSlider.Value, 2);

    private void Commit()
    {
        // Stored sorted by start time with trimmed text, as new objects, so later edits in the
        // list do not change the saved project.
        project.Narration = segments.OrderBy(s => s.Start).Select(s => new NarrationSegment { Start = s.Start, Text = s.Text.Trim() }).ToList();
        // A missing selection keeps the previous voice instead of clearing it.
        project.NarrationVoice = Voice?.Key ?? project.NarrationVoice;
        project.NarrationRate = Rate;
        // The volume is only overwritten when a choice carrying a double is selected.
        if ((OriginalCombo.SelectedItem as Choice)?.Value is double vol) project.NarrationOriginalVolume = vol;
    }

    private void SetBusy(bool on, string? text = null, bool indeterminate = false)
    {
        busy = on;
        // A source that was never cancelled is reused. A cancelled one would end the next
        // operation at once, so it is replaced.
        if (on && cts.IsCancellationRequested) cts = new CancellationTokenSource();
        Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Busy.IsIndeterminate = on && indeterminate;
        Busy.Value = 0;
        CancelBtn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        foreach (var c in new UIElement[] { AiTextBtn, ApplyBtn, CheckBtn, SampleBtn, VoiceCombo, RemoveBtn })
            c.IsEnabled = !on && (c != AiTextBtn || client != null);
        if (text != null) StatusText.Text = text;
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The download-size hint is suppressed while busy so it does not overwrite progress text.
        if (Voice is { DownloadBytes: > 0 } v && !busy)
            StatusText.Text = $"„{v.Name}“ wird beim ersten Anhören einmalig geladen (ca. {v.DownloadBytes / 1e6:0} MB).";
    }

    private void OnRateChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before RateLabel has been
        // assigned.
        if (RateLabel != null) RateLabel.Text = $"{e.NewValue:0.00}×";
    }

    /// <summary>Lädt fehlende Piper-Stimmen erst nach Rückfrage beim Nutzer.</summary>
    private async Task<bool> EnsureVoiceAsync(TtsVoice v)
    {
        // Only Piper voices need local files. Every other engine is treated as ready.
        if (v.Engine != PiperTts.Engine) return true;
        var model = PiperTts.Model(v.Id);
        // The question lists only the parts that are actually missing, which can be the engine,
        // the model or both.
        if (PiperTts.EngineInstalled && PiperTts.IsInstalled(model)) return true;
        var missing = new List<string>();
        if (!PiperTts.EngineInstalled) missing.Add("• Piper-Sprachausgabe (Open Source, 22 MB, von github.com/rhasspy/piper)");
        if (!PiperTts.IsInstalled(model)) missing.Add($"• Stimme „{model.Name}“ ({model.Bytes / 1e6:0} MB, von huggingface.co/rhasspy/piper-voices)");
        if (MessageBox.Show(this,
                "Für diese Stimme wird einmalig heruntergeladen:\n\n" + string.Join("\n", missing) +
                "\n\nDanach läuft die Sprachausgabe vollständig auf diesem PC – Ihr Text wird nicht hochgeladen.\n\nJetzt herunterladen?",
                "Stimme laden", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
        // Called before the caller's own SetBusy, so the finally block here releases busy again
        // before the caller continues.
        SetBusy(true, "Stimme wird geladen …");
        try
        {
            await PiperTts.DownloadAsync(model, new Progress<double>(p => { Busy.Value = p; StatusText.Text = $"Stimme wird geladen … {p:P0}"; }), cts.Token);
            // Reloading the catalogue refreshes download sizes, and LoadVoices keeps the current
            // selection.
            LoadVoices();
            StatusText.Text = $"✓ „{model.Name}“ ist bereit.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Declining, cancelling and failing all return false, so the calling action stops
            // quietly.
            StatusText.Text = "Download abgebrochen.";
            return false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "✗ Die Stimme konnte nicht geladen werden: " + ex.Message;
            return false;
        }
        finally { SetBusy(false); }
    }

    private void Replace(IEnumerable<NarrationSegment> list)
    {
        segments.Clear();
        // Incoming segments are inserted sorted by start, whatever order the source delivers.
        foreach (var s in list.OrderBy(s => s.Start)) segments.Add(s);
    }

    /// <summary>
    /// No question is asked when every segment is blank or the list is empty, since nothing would
    /// be lost.
    /// </summary>
    private bool ConfirmReplace()
        => segments.All(s => string.IsNullOrWhiteSpace(s.Text))
           || MessageBox.Show(this, "Den bisherigen Sprechtext ersetzen?", "Sprechtext",
               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private async void OnAiText(object sender, RoutedEventArgs e)
    {
        if (client == null || busy || !ConfirmReplace()) return;
        SetBusy(true, settings.AiSendImages ? "Standbilder werden aus dem Video geholt …" : "Die KI schreibt den Sprechtext …", indeterminate: true);
        try
        {
            List<(TimeSpan Time, byte[] Jpeg)> frames;
            if (settings.AiSendImages)
            {
                // Up to 24 frame times are chosen from the step times and the video length. Frames
                // are only grabbed when sending images is enabled.
                var times = VideoFrames.PickTimes(steps.Select(s => s.Time), length, 24);
                frames = await VideoFrames.GrabAsync(BaseVideo, times, 1024);
            }
            else frames = [];
            StatusText.Text = frames.Count > 0 ? $"Die KI schaut sich die Aufnahme an ({frames.Count} Standbilder) und schreibt den Sprechtext …" : "Die KI schreibt den Sprechtext …";
            var ai = new AiAssistant(client, settings.PrivacyTerms, AiStyle.From(settings));
            // Unselected address or tone fall back to the Sie-Form and the neutral tone.
            var drafted = await ai.NarrationAsync(project, steps, chapters, title, intro, length, frames,
                (AddressCombo.SelectedItem as Choice)?.Value as string ?? "Sie",
                (ToneCombo.SelectedItem as Choice)?.Value as string ?? "sachlich und freundlich", cts.Token);
            Replace(drafted);
            // Counts words split on single spaces with empty parts dropped, e.g. "Klicken Sie
            // hier" counts as 3.
            var words = drafted.Sum(s => s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
            StatusText.Text = $"✓ {drafted.Count} Abschnitte, {words} Wörter. Mit ▶ anhören, bei Bedarf ändern, dann „Zeiten prüfen“.";
        }
        catch (OperationCanceledException) { StatusText.Text = "Abgebrochen."; }
        catch (Exception ex) { StatusText.Text = "✗ " + ex.Message; }
        finally { SetBusy(false); }
    }

    private void OnFromGuide(object sender, RoutedEventArgs e)
    {
        if (busy || !ConfirmReplace()) return;
        if (steps.Count == 0)
        {
            StatusText.Text = "Diese Aufnahme hat keine Anleitungsschritte.";
            return;
        }
        // Local alternative to the AI draft, built from the project, steps, title and intro.
        Replace(NarrationService.FromGuide(project, steps, title, intro));
        StatusText.Text = $"{segments.Count} Abschnitte aus der Anleitung übernommen. Tipp: Texte etwas erzählender formulieren.";
    }

    private void OnAddSegment(object sender, RoutedEventArgs e)
    {
        // A new segment starts 3 s after the latest one. For example, with the latest at 10 s and
        // a 12 s video, 13 s is pulled back to 11 s.
        var start = segments.Count == 0 ? TimeSpan.Zero : segments.Max(s => s.Start) + TimeSpan.FromSeconds(3);
        if (length > TimeSpan.Zero && start > length - TimeSpan.FromSeconds(1)) start = length - TimeSpan.FromSeconds(1);
        // A video shorter than one second would give a negative start, so it is clamped to zero.
        segments.Add(new NarrationSegment { Start = start < TimeSpan.Zero ? TimeSpan.Zero : start, Text = "" });
    }

    private void OnDeleteSegment(object sender, RoutedEventArgs e)
    {
        // The delete button's Tag holds the segment of its row.
        if ((sender as FrameworkElement)?.Tag is NarrationSegment seg) segments.Remove(seg);
    }

    private async void OnPlaySegment(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is NarrationSegment seg && !string.IsNullOrWhiteSpace(seg.Text))
            await SpeakAsync(seg.Text);
    }

    private async void OnSample(object sender, RoutedEventArgs e)
    {
        // Previews the earliest non-empty segment. If there is none, a fixed German sample
        // sentence is spoken.
        var first = segments.OrderBy(s => s.Start).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Text));
        await SpeakAsync(first?.Text ?? "So klingt diese Stimme in Ihrem Schulungsvideo.");
    }

    private async Task SpeakAsync(string text)
    {
        // The voice check may download files and ask the user. If it returns false, no speech is
        // produced.
        if (busy || Voice is not { } voice || !await EnsureVoiceAsync(voice)) return;
        SetBusy(true, "Die Stimme spricht …", indeterminate: true);
        try
        {
            var engine = TtsCatalog.Engine(voice, client);
            // Synthesizes a one-element batch through the shared call and takes its only result.
            // SpeechText prepares the text before it is spoken.
            var pcm = (await engine.SynthesizeAsync([NarrationService.SpeechText(text)], voice, Rate, cancellationToken: cts.Token))[0];
            // The previous preview is stopped before its player is replaced, so two previews never
            // overlap.
            player?.Stop();
            player = new SoundPlayer(new MemoryStream(pcm.ToWav()));
            player.Play();
            StatusText.Text = $"Wiedergabe · {pcm.Duration.TotalSeconds:0.0} s · {voice.Name}";
        }
        catch (OperationCanceledException) { StatusText.Text = "Abgebrochen."; }
        catch (Exception ex) { StatusText.Text = "✗ " + ex.Message; }
        finally { SetBusy(false); }
    }

    private string Summary(IReadOnlyList<PlacedSegment> placed)
    {
        // Sums the synthesized audio lengths. Segments flagged Warn are counted, e.g. 1 gives "1
        // Abschnitt … zu lang" and 3 gives "3 Abschnitte …".
        var speaking = TimeSpan.FromSeconds(placed.Sum(p => p.Audio.Duration.TotalSeconds));
        var warned = placed.Count(p => p.Segment.Warn);
        return $"Sprechzeit {TimeFormat.Short(speaking)} bei {TimeFormat.Short(length)} Video · " +
               (warned == 0 ? "alle Abschnitte passen." : $"{warned} Abschnitt{(warned == 1 ? "" : "e")} zu lang – kürzen oder Tempo erhöhen.");
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        if (busy || Voice is not { } voice || !HasText() || !await EnsureVoiceAsync(voice)) return;
        SetBusy(true, "Alle Abschnitte werden gesprochen und eingepasst …");
        try
        {
            // A dry run of the same synthesis OnApply uses. It only reports timing and changes
            // neither the project nor the video.
            var placedSegments = await NarrationService.SynthesizeAsync(segments, TtsCatalog.Engine(voice, client), voice, Rate, length,
                new Progress<double>(p => Busy.Value = p), cts.Token);
            SummaryText.Text = Summary(placedSegments);
            StatusText.Text = "Zeiten geprüft – Hinweise stehen unter den Abschnitten.";
        }
        catch (OperationCanceledException) { StatusText.Text = "Abgebrochen."; }
        catch (Exception ex) { StatusText.Text = "✗ " + ex.Message; }
        finally { SetBusy(false); }
    }

    private bool HasText()
    {
        if (segments.Any(s => !string.IsNullOrWhiteSpace(s.Text))) return true;
        StatusText.Text = "Bitte zuerst einen Sprechtext erstellen.";
        return false;
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        if (busy || Voice is not { } voice || !HasText() || !await EnsureVoiceAsync(voice)) return;
        // Committed first, so the project carries the current segments, voice, rate and original
        // volume before the mixing steps run.
        Commit();
        var brand = settings.Brandings.FirstOrDefault(b => b.Name == project.BrandingName);
        // Weights of the three progress phases, which sum to 1.0.
        var dialog = new FinishingWindow(new (string, double)[]
        {
            ("Die Stimme spricht den Text", 0.35),
            ("Ton ins Video mischen", 0.6),
            ("Untertitel und Anleitung aktualisieren", 0.05),
        }, brand) { Owner = this };
        SetBusy(true, "Das Video wird vertont …");
        try
        {
            dialog.Show();
            dialog.StartStep(0);
            var placedSegments = await NarrationService.SynthesizeAsync(segments, TtsCatalog.Engine(voice, client), voice, Rate, length,
                new Progress<double>(dialog.Report), cts.Token);
            dialog.CompleteStep(0);

            dialog.StartStep(1);
            // From here on the video is being changed and cancelling is no longer offered. The
            // Closing handler uses this to keep the window open.
            CancelBtn.Visibility = Visibility.Collapsed;
            var mixed = NarrationService.Mix(placedSegments, length);
            // The mixed narration track is written into the project folder before it is mixed into
            // the video.
            await File.WriteAllBytesAsync(Path.Combine(project.Folder, NarrationService.AudioName), mixed.ToWav());
            await NarrationService.MixIntoVideoAsync(project, settings.Framerate, new Progress<double>(dialog.Report));
            dialog.CompleteStep(1);

            dialog.StartStep(2);
            if (SubtitleSwitch.IsChecked == true)
            {
                // Subtitles are rebuilt from the placed segments only when the switch is on. They
                // are then assigned to the guide steps.
                project.Transcript = NarrationService.Subtitles(placedSegments, length);
                Transcriber.AssignToSteps(project);
            }
            project.HasAudio = true;
            project.Save();
            // The project is saved before the guide is exported. VideoChanged tells the owner to
            // reload.
            GuideExporter.ExportAll(project);
            VideoChanged = true;
            dialog.CompleteStep(2);
            await dialog.FinishAsync();

            SummaryText.Text = Summary(placedSegments);
            StatusText.Text = $"✓ Video vertont mit {voice.Name}. Die Fassung ohne Vertonung liegt als video_ohne_vertonung.mp4 bereit.";
            RemoveBtn.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // Cancellation or failure closes the progress dialog. The busy state is cleared in
            // finally either way.
            dialog.Close();
            StatusText.Text = "Abgebrochen – das Video ist unverändert.";
        }
        catch (Exception ex)
        {
            dialog.Close();
            StatusText.Text = "✗ " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (busy || MessageBox.Show(this,
                "Die Vertonung aus dem Video nehmen? Der Sprechtext bleibt erhalten und lässt sich später wieder verwenden.",
                "Vertonung entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Runs synchronously, so no busy state is set. HasAudio falls back to what the base
            // video had on its own.
            NarrationService.Remove(project);
            project.HasAudio = originalHasAudio;
            project.Save();
            GuideExporter.ExportAll(project);
            VideoChanged = true;
            RemoveBtn.Visibility = Visibility.Collapsed;
            StatusText.Text = "Die Vertonung wurde entfernt, das Video ist wieder im vorherigen Zustand.";
        }
        catch (Exception ex) { StatusText.Text = "✗ " + ex.Message; }
    }

    /// <summary>
    /// Cancels whichever operation currently holds the shared token. That operation then reports
    /// "Abgebrochen".
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => cts.Cancel();

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
