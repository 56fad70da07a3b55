/*
 * Provides the review window for a finished recording, where the user edits step texts, chapter
 * marks, title and intro, and can also create subtitles, apply branding, narrate, run AI helpers
 * and export. The steps and chapters are held in two observable collections bound to the lists.
 * Save copies them, the title and the intro back into the project, writes it, and regenerates the
 * guide outputs. Property-change handlers set a dirty flag, and the Closing handler saves when
 * that flag is set. Every AI action goes through RunAi, which shares one cancellation source and
 * busy flag and keeps the undo delegate the work function returns. The closing token stops the
 * model download and transcription when the window closes.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>
/// Überprüfungsfenster: Schritte, Kapitelmarken, Vorschau und Export.
/// </summary>
public partial class ReviewWindow : Window
{
    /// <summary>
    /// The window changes this object in place; edits in the bound collections only reach it when
    /// Save, RunSpeechAsync or OnAiSubtitles copies them over.
    /// </summary>
    private readonly RecordingProject project;
    /// <summary>
    /// The order of this collection defines the step numbers, which Save and OnDeleteStep rewrite
    /// as 1..n.
    /// </summary>
    private readonly ObservableCollection<GuideStep> steps;
    /// <summary>
    /// Sorted by Time when built and again in ReplaceChapters; Save sorts once more before writing.
    /// </summary>
    private readonly ObservableCollection<ChapterMark> chapters;
    /// <summary>
    /// Cancelled in the Closing handler and passed to the model download and the transcription; the
    /// catch blocks check it so no error is shown for a window that is already closing.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Read once from disk for the branding profiles and the framerate; the AI settings are kept
    /// separately in aiSettings and re-read in InitAi.
    /// </summary>
    private readonly AppSettings appSettings = AppSettings.Load();
    /// <summary>
    /// Set by any edit, cleared by a successful Save; the Closing handler saves only when it is
    /// set.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// While true, UpdateSpeechUi returns at once so it does not overwrite the progress text.
    /// </summary>
    private bool speechRunning;
    /// <summary>
    /// Null when no AI client is configured; the work functions use ai! because RunAi has already
    /// returned early on null.
    /// </summary>
    private AiAssistant? ai;
    private AppSettings? aiSettings;
    /// <summary>
    /// Recreated for each RunAi call and cancelled by OnAiCancel or when the window closes.
    /// </summary>
    private CancellationTokenSource? aiCts;
    /// <summary>
    /// Holds the undo action of the last AI run that produced one; OnAiUndo runs it once and clears
    /// it.
    /// </summary>
    private Action? aiUndo;
    /// <summary>
    /// Set through SetAiBusy; it blocks a second RunAi, keeps InitAi from swapping the client
    /// during a run, and makes UpdateAiButtons a no-op.
    /// </summary>
    private bool aiRunning;

    /// <summary>
    /// Chains to the main constructor and then adds a second Loaded handler. The handler from the
    /// main constructor was added first and calls InitAi, so ai and aiSettings are already set when
    /// they are checked here.
    /// </summary>
    public ReviewWindow(RecordingProject project, bool autoTranscribe = false) : this(project)
    {
        // Nach dem Zeichnen starten, damit die Überprüfung sichtbar bleibt.
        Loaded += async (_, _) =>
        {
            // Transcribes automatically only when it was requested, the recording has audio, no
            // transcript exists yet and the model is already on disk, so no download prompt
            // appears while the window opens.
            if (autoTranscribe && project.HasAudio && project.Transcript.Count == 0
                && Transcriber.ModelAvailable)
            {
                await RunSpeechAsync();
            }
            // The autopilot runs after any transcription and is skipped when the window has
            // already begun closing.
            if (aiSettings?.AiAuto == true && ai != null && steps.Count > 0 && !closing.IsCancellationRequested)
            {
                await AutoAiAsync();
            }
        };
    }

    /// <summary>
    /// Resolves image paths, binds the collections and text boxes, sets initial UI states, and
    /// wires change tracking, AI setup and save-on-close.
    /// </summary>
    public ReviewWindow(RecordingProject project)
    {
        InitializeComponent();
        this.project = project;
        foreach (var step in project.Steps)
        {
            // Keeps an absolute path only when the image file really exists, otherwise null, so
            // OnImageClick has nothing to open for missing files.
            step.ImagePath = step.ImageFile != null && File.Exists(Path.Combine(project.Folder, step.ImageFile))
                ? Path.Combine(project.Folder, step.ImageFile) : null;
        }
        steps = new ObservableCollection<GuideStep>(project.Steps);
        chapters = new ObservableCollection<ChapterMark>(project.Chapters.OrderBy(c => c.Time));
        StepsList.ItemsSource = steps;
        ChapterList.ItemsSource = chapters;
        TitleBox.Text = project.Title;
        IntroBox.Text = project.Intro ?? "";
        GuideButton.IsEnabled = project.GuideEnabled;
        if (!project.GuideEnabled)
        {
            StepsHint.Text = "Die automatische Anleitung war bei dieser Aufnahme ausgeschaltet.";
        }
        // The interactive guide needs the guide to be enabled and at least one step.
        InteractiveButton.IsEnabled = project.GuideEnabled && steps.Count > 0;
        UpdateSummary();
        UpdateSpeechUi();
        InitBranding();
        UpdateNarrationInfo();

        // Änderungen erkennen, damit beim Schließen gespeichert wird.
        foreach (var s in steps)
        {
            // ImagePath is the display value set in the loop above, so changes to it do not count
            // as user edits. These handlers only cover the items present now; ReplaceChapters
            // hooks the chapters it adds itself.
            s.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(GuideStep.ImagePath)) dirty = true; };
        }
        foreach (var c in chapters)
        {
            c.PropertyChanged += (_, _) => dirty = true;
        }
        TitleBox.TextChanged += (_, _) => dirty = true;
        IntroBox.TextChanged += (_, _) => dirty = true;
        // Runs on Loaded rather than here because Owner is set by the caller's object initializer
        // after the constructor, and InitAi needs Main to read the current settings.
        Loaded += (_, _) => InitAi();
        // Re-reads the AI settings when the user returns to this window, for example after
        // OnAiSetup sent them to the main window. This is skipped during a run so the client is
        // not replaced mid-run, and before the window has loaded.
        Activated += (_, _) => { if (!aiRunning && IsLoaded) InitAi(); };
        Closing += (_, _) =>
        {
            // Cancels running work before the final save.
            closing.Cancel();
            aiCts?.Cancel();
            if (dirty)
            {
                Save();
            }
        };
    }

    /// <summary>
    /// Picks the info text in priority order: an existing transcript, then a missing model, then
    /// missing audio, then the ready state.
    /// </summary>
    private void UpdateSpeechUi()
    {
        if (speechRunning)
        {
            return;
        }
        SpeechProgress.Visibility = Visibility.Collapsed;
        if (project.Transcript.Count > 0)
        {
            SpeechInfo.Text = $"{project.Transcript.Count} Sätze erkannt. Untertitel (SRT/VTT), Transkript und Erklärungen pro Schritt sind gespeichert.";
            SpeechButtonText.Text = "Neu erstellen";
        }
        else if (!Transcriber.ModelAvailable)
        {
            SpeechInfo.Text = "Erkennt das Gesprochene lokal auf diesem PC. Dafür wird einmalig ein Sprachmodell (ca. 148 MB) geladen.";
            SpeechButtonText.Text = "Sprachmodell laden und erstellen";
        }
        else if (!project.HasAudio)
        {
            SpeechInfo.Text = "Bei dieser Aufnahme war kein Ton eingeschaltet.";
            SpeechButtonText.Text = "Untertitel erstellen";
        }
        else
        {
            SpeechInfo.Text = "Erkennt das Gesprochene lokal auf diesem PC: Untertitel, Transkript und Ihre Erklärung zu jedem Schritt.";
            SpeechButtonText.Text = "Untertitel erstellen";
        }
    }

    /// <summary>
    /// When the model is missing, this asks for consent, downloads the model with progress, and on
    /// any failure restores the UI and returns. If the download ends because the window is closing,
    /// no message is shown. After a successful download, or when the model is already present, it
    /// runs the transcription.
    /// </summary>
    private async void OnSpeech(object sender, RoutedEventArgs e)
    {
        if (!Transcriber.ModelAvailable)
        {
            var answer = MessageBox.Show(this,
                "Für die Spracherkennung wird einmalig das Whisper-Sprachmodell „base“ " +
                "(ca. 148 MB) von huggingface.co heruntergeladen.\n\n" +
                "Danach läuft die Erkennung vollständig auf diesem PC – es werden keine " +
                "Aufnahmen hochgeladen.\n\nJetzt herunterladen?",
                "Sprachmodell laden", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
            speechRunning = true;
            SpeechButton.IsEnabled = false;
            SpeechProgress.Visibility = Visibility.Visible;
            try
            {
                await Transcriber.DownloadModelAsync(new Progress<double>(v =>
                {
                    SpeechProgress.Value = v;
                    SpeechInfo.Text = $"Sprachmodell wird geladen … {v:P0}";
                }), closing.Token);
            }
            catch (Exception ex)
            {
                speechRunning = false;
                SpeechButton.IsEnabled = true;
                UpdateSpeechUi();
                if (!closing.IsCancellationRequested)
                {
                    MessageBox.Show(this, "Das Sprachmodell konnte nicht geladen werden:\n" + ex.Message, "Talvovio");
                }
                return;
            }
            // Cleared so RunSpeechAsync starts from the normal state; that method sets the flag
            // again.
            speechRunning = false;
        }
        await RunSpeechAsync();
    }

    /// <summary>
    /// Transcribes the video, stores the segments, distributes them onto the steps, and saves. Any
    /// exception is shown in SpeechInfo unless the window is closing, and the finally block always
    /// re-enables the button.
    /// </summary>
    private async Task RunSpeechAsync()
    {
        speechRunning = true;
        SpeechButton.IsEnabled = false;
        SpeechProgress.Visibility = Visibility.Visible;
        SpeechProgress.Value = 0;
        SpeechInfo.Text = "Ton wird vorbereitet …";
        try
        {
            var progress = new Progress<double>(v =>
            {
                SpeechProgress.Value = v;
                SpeechInfo.Text = $"Spracherkennung läuft … {v:P0}";
            });
            var video = project.VideoPath;
            // Task.Run moves the start of the work off the UI thread. The Progress object was
            // created on the UI thread, so its callbacks still update the controls there.
            var segments = await Task.Run(() => Transcriber.TranscribeAsync(video, progress, closing.Token));
            // Copies the current step list into the project first, so AssignToSteps works on the
            // steps as edited, including deletions.
            project.Steps = steps.ToList();
            project.Transcript = segments;
            Transcriber.AssignToSteps(project);
            // Cleared before UpdateSpeechUi, which would otherwise return without refreshing the
            // text.
            speechRunning = false;
            Save();
            UpdateSpeechUi();
            UpdateAiButtons();
            // Overrides the text UpdateSpeechUi just set when nothing was recognised.
            if (segments.Count == 0)
            {
                SpeechInfo.Text = "In dieser Aufnahme wurde keine Sprache gefunden.";
            }
        }
        catch (Exception ex)
        {
            // Resets the text through UpdateSpeechUi first, then replaces it with the error unless
            // the window is closing.
            speechRunning = false;
            UpdateSpeechUi();
            if (!closing.IsCancellationRequested)
            {
                SpeechInfo.Text = "Spracherkennung fehlgeschlagen: " + ex.Message;
            }
        }
        finally
        {
            speechRunning = false;
            SpeechButton.IsEnabled = true;
            SpeechProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows the narration state. The voice name is looked up by key in the project's language, and
    /// any exception from the catalog falls back to a generic phrase.
    /// </summary>
    private void UpdateNarrationInfo()
    {
        if (project.NarrationApplied)
        {
            string name;
            try { name = TtsCatalog.Voices(project.Language).FirstOrDefault(v => v.Key == project.NarrationVoice)?.Name ?? "einer Stimme"; }
            catch { name = "einer Stimme"; }
            NarrationInfo.Text = $"Vertont mit {name} · {project.Narration.Count} Abschnitte. Die Fassung ohne Vertonung bleibt erhalten.";
        }
        else if (!project.HasAudio)
        {
            NarrationInfo.Text = "Diese Aufnahme hat keinen Ton. Talvovio schreibt einen Sprechtext – mit KI aus dem Video oder aus der Anleitung – und eine Stimme liest ihn vor.";
        }
        else
        {
            NarrationInfo.Text = "Sprechtext schreiben und von einer Stimme vorlesen lassen, z. B. wenn ohne Mikrofon aufgenommen wurde.";
        }
    }

    /// <summary>
    /// Saves first and stops if saving fails. It then opens the narration dialog modally and
    /// afterwards refreshes every info area, since the dialog may have changed the project.
    /// </summary>
    private void OnNarration(object sender, RoutedEventArgs e)
    {
        if (!Save())
        {
            return;
        }
        // Uses the main window's current settings when this window is owned by it, otherwise the
        // settings file.
        var settings = Main?.CurrentSettings() ?? AppSettings.Load();
        // Same normalisation as Save: blank becomes null, anything else is trimmed.
        string? intro = string.IsNullOrWhiteSpace(IntroBox.Text) ? null : IntroBox.Text.Trim();
        new NarrationWindow(project, steps.ToList(), chapters.ToList(), TitleBox.Text, intro, settings)
        {
            Owner = this
        }.ShowDialog();
        UpdateNarrationInfo();
        UpdateSpeechUi();
        UpdateSummary();
        UpdateAiButtons();
    }

    /// <summary>
    /// The first choice stands for no branding and has a null Value. The profile whose name equals
    /// project.BrandingName is preselected; when none matches, the no-branding entry is selected.
    /// </summary>
    private void InitBranding()
    {
        var choices = new List<Choice> { new("Kein Branding", null) };
        choices.AddRange(appSettings.Brandings.Select(b => new Choice(b.Name, b)));
        BrandingCombo.ItemsSource = choices;
        BrandingCombo.SelectedItem = choices.FirstOrDefault(i => (i.Value as BrandingProfile)?.Name == project.BrandingName) ?? choices[0];
        UpdateBrandingInfo();
    }

    private void UpdateBrandingInfo()
    {
        BrandingInfo.Text = project.BrandingName != null
            ? "Aktuell: " + project.BrandingName + ". Das Originalvideo bleibt erhalten, ein anderes Branding lässt sich jederzeit anwenden."
            : "Aktuell ohne Branding. Profile legen Sie im Hauptfenster unter „Branding“ an.";
    }

    /// <summary>
    /// Applies the selected profile, or removes branding when the null choice is selected. The
    /// pristine file is the unbranded video kept in the project folder. When narration is mixed in,
    /// it is mixed in again after the video changes. Progress is shown in a FinishingWindow whose
    /// step list depends on these two cases.
    /// </summary>
    private async void OnApplyBranding(object sender, RoutedEventArgs e)
    {
        var choice = (BrandingCombo.SelectedItem as Choice)?.Value as BrandingProfile;
        var pristine = Path.Combine(project.Folder, BrandingCompositor.PristineName);
        BrandingApplyBtn.IsEnabled = false;

        // Fortschritt in einem eigenen Dialog mit einzelnen Arbeitsschritten.
        FinishingWindow? dialog = null;

        // Wurde schon nachvertont, wird das Video ohne Vertonung als Grundlage
        // festgehalten, auf Wunsch mit dem Branding versehen und danach die
        // Nachvertonung neu eingemischt.
        var narration = project.NarrationApplied && File.Exists(Path.Combine(project.Folder, NarrationService.AudioName));
        // The video without narration becomes the base for branding when no pristine copy exists
        // yet.
        var videoBeforeNarration = Path.Combine(project.Folder, NarrationService.NoNarrationName);
        if (narration && !File.Exists(pristine) && File.Exists(videoBeforeNarration))
        {
            if (choice == null) narration = false;     // ohne Branding ist das schon das Ergebnis
            else File.Copy(videoBeforeNarration, pristine);
        }
        // Index of the narration step in the dialog. With branding the steps are 0 branding, 1
        // narration, 2 save. Without branding they are 0 narration, 1 save.
        int narrationStep = choice != null ? 1 : 0;
        try
        {
            if (choice == null)
            {
                // Removing branding means copying the unbranded video back over the current one,
                // overwriting it.
                if (File.Exists(pristine))
                {
                    File.Copy(pristine, project.VideoPath, true);
                }
                project.BrandingName = null;
                if (narration)
                {
                    dialog = new FinishingWindow(new[] { ("Nachvertonung einmischen", 0.95), ("Aufnahme speichern", 0.05) }, null) { Owner = this };
                    dialog.Show();
                }
            }
            else
            {
                dialog = new FinishingWindow(narration
                    ? new[] { ("Branding „" + choice.Name + "“ einrechnen", 0.6), ("Nachvertonung einmischen", 0.35), ("Aufnahme speichern", 0.05) }
                    : new[] { ("Branding „" + choice.Name + "“ einrechnen", 0.95), ("Aufnahme speichern", 0.05) }, choice) { Owner = this };
                // Gibt es kein Standbild ohne Branding, wird das Vorschaubild
                // aus dem Video geholt.
                var anyImage = project.Steps.Select(s => s.CleanImageFile).FirstOrDefault(f => f != null && File.Exists(Path.Combine(project.Folder, f)));
                var image = anyImage != null ? FinishingWindow.LoadImage(Path.Combine(project.Folder, anyImage)) : null;
                if (image == null)
                {
                    // If no pristine copy exists yet, the current video is moved to that name, so
                    // the preview frame comes from the unbranded video.
                    if (!File.Exists(pristine)) File.Move(project.VideoPath, pristine);
                    // Takes the frame one second after the intro, e.g. a 4 s intro gives 5 s;
                    // without an intro it uses 1.5 s.
                    image = await FinishingWindow.FrameFromVideoAsync(pristine, choice.Intro ? (choice.IntroSeconds + 1) : 1.5);
                }
                if (image != null) dialog.SetPreview(image, choice);
                dialog.Show();
                dialog.StartStep(0);
                await BrandingCompositor.ApplyAsync(project.VideoPath, choice, appSettings.Framerate,
                    new Progress<double>(v => dialog.Report(v)));
                dialog.CompleteStep(0);
                project.BrandingName = choice.Name;
            }
            // In the no-branding path a dialog exists exactly when narration is set, so this check
            // selects the same cases.
            if (narration && dialog != null)
            {
                dialog.StartStep(narrationStep);
                await NarrationService.RefreshAfterVideoChangeAsync(project, appSettings.Framerate, new Progress<double>(v => dialog.Report(v)));
                dialog.CompleteStep(narrationStep);
            }
            // Index of the save step: narrationStep + 1 with narration (2 with branding, 1
            // without), otherwise 1. With no dialog, the call is skipped.
            dialog?.StartStep(narration ? narrationStep + 1 : 1);
            project.Save();
            UpdateSummary();
            if (dialog != null) await dialog.FinishAsync();
        }
        catch (Exception ex)
        {
            // Any failure closes the progress dialog and shows the message; the finally block
            // still re-enables the button and refreshes the info text.
            dialog?.Close();
            MessageBox.Show(this, ex.Message, "Talvovio");
        }
        finally
        {
            BrandingProgress.Visibility = Visibility.Collapsed;
            BrandingApplyBtn.IsEnabled = true;
            UpdateBrandingInfo();
        }
    }

    /// <summary>
    /// Null when the owner is not the main window; then settings come from disk and the script
    /// cannot be handed over.
    /// </summary>
    private MainWindow? Main => Owner as MainWindow;

    /// <summary>
    /// Builds a fresh AI client from the current settings on each call, so changes in the main
    /// window take effect. It toggles between the setup panel and the AI panel, and it fills the
    /// language list only once, with index 1 preselected, so later calls keep the user's choice.
    /// </summary>
    private void InitAi()
    {
        aiSettings = Main?.CurrentSettings() ?? AppSettings.Load();
        var client = AiClient.FromSettings(aiSettings);
        ai = client == null ? null : new AiAssistant(client, aiSettings.PrivacyTerms, AiStyle.From(aiSettings));
        AiSetupPanel.Visibility = ai == null ? Visibility.Visible : Visibility.Collapsed;
        AiPanel.Visibility = ai == null ? Visibility.Collapsed : Visibility.Visible;
        AiProviderText.Text = client?.ProviderLabel ?? "";
        AiProviderText.ToolTip = client == null ? null : client.ProviderLabel + " · Modell " + client.Model;
        if (AiLanguageCombo.ItemsSource == null)
        {
            AiLanguageCombo.ItemsSource = AiAssistant.Languages;
            AiLanguageCombo.SelectedIndex = 1;
        }
        UpdateAiButtons();
    }

    /// <summary>
    /// Enables each AI action by what it needs. Improving needs steps. Title and chapter
    /// suggestions, the script and translation need steps or a transcript. Subtitles need a
    /// transcript, and a quiz needs at least three steps or a transcript. Naming clicks needs
    /// unnamed clicks and permission to send images.
    /// </summary>
    private void UpdateAiButtons()
    {
        if (ai == null || aiRunning) return;
        var hasSteps = steps.Count > 0;
        var hasTranscript = project.Transcript.Count > 0;
        AiImproveBtn.IsEnabled = hasSteps;
        AiMetaBtn.IsEnabled = hasSteps || hasTranscript;
        var missing = steps.Count(s => AiAssistant.NeedsName(s, project.Folder));
        AiNamesText.Text = missing > 0 ? $"Symbole erkennen ({missing})" : "Symbole erkennen";
        AiNamesBtn.IsEnabled = missing > 0 && (aiSettings?.AiSendImages == true);
        AiNamesBtn.ToolTip = missing == 0 ? "Alle Klicks dieser Aufnahme haben bereits einen Namen."
            : aiSettings?.AiSendImages != true ? $"{missing} Klicks ohne Namen. Dafür im Hauptfenster unter „KI-Assistent“ „Bilder aus der Aufnahme an die KI senden“ einschalten."
            : $"{missing} Klicks ohne Namen (z. B. Symbole): Die KI liest die Beschriftung aus dem Screenshot.";
        AiSubtitleBtn.IsEnabled = hasTranscript;
        AiQuizBtn.IsEnabled = steps.Count >= 3 || hasTranscript;
        AiScriptBtn.IsEnabled = hasSteps || hasTranscript;
        AiTranslateBtn.IsEnabled = hasSteps || hasTranscript;
        UpdateQuizInfo();
    }

    private void UpdateQuizInfo()
    {
        AiQuizViewBtn.Visibility = project.Quiz.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AiQuizViewBtn.Content = $"Quiz ansehen ({project.Quiz.Count})";
    }

    /// <summary>
    /// While busy, every AI input is disabled, the spinner and cancel button are shown, and the
    /// undo button is hidden because it belongs to an earlier run. When busy ends, the loop first
    /// enables everything and then UpdateAiButtons applies the real conditions; the language list
    /// stays enabled.
    /// </summary>
    private void SetAiBusy(bool busy, string? text = null)
    {
        aiRunning = busy;
        foreach (var b in new UIElement[] { AiImproveBtn, AiMetaBtn, AiNamesBtn, AiSubtitleBtn, AiQuizBtn, AiScriptBtn, AiTranslateBtn, AiLanguageCombo })
        {
            b.IsEnabled = !busy;
        }
        AiBusy.Visibility = AiCancelBtn.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            AiUndoBtn.Visibility = Visibility.Collapsed;
        }
        if (text != null)
        {
            AiStatus.Text = text;
        }
        if (!busy)
        {
            UpdateAiButtons();
        }
    }

    /// <summary>
    /// Runs one AI action. The work function receives a status reporter and the token, and returns
    /// an undo action or null. Cancellation and errors are shown as status text, and the busy state
    /// is always cleared in the finally block.
    /// </summary>
    private async Task RunAi(string startText, Func<IProgress<string>, CancellationToken, Task<Action?>> work)
    {
        if (ai == null || aiRunning) return;
        aiCts = new CancellationTokenSource();
        SetAiBusy(true, startText);
        try
        {
            // Progress messages that arrive after the run has ended are ignored, so they cannot
            // overwrite the final status.
            var progress = new Progress<string>(t => { if (aiRunning) AiStatus.Text = t; });
            var undo = await work(progress, aiCts.Token);
            // Replaces any earlier undo action; only the last successful run can be undone.
            aiUndo = undo;
            AiUndoBtn.Visibility = undo != null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            AiStatus.Text = "Abgebrochen – nichts wurde geändert.";
        }
        catch (Exception ex)
        {
            AiStatus.Text = "✗ " + ex.Message;
        }
        finally
        {
            SetAiBusy(false);
        }
    }

    private void OnAiSetup(object sender, RoutedEventArgs e)
    {
        // Dieses Fenster bleibt sonst vor seinem Owner: es geht in die Taskleiste, von dort kommt man zurück.
        if (Main != null) { WindowState = WindowState.Minimized; Main.ShowAiSettings(); }
        else MessageBox.Show(this, "Die KI richten Sie im Hauptfenster unter „KI-Assistent“ ein.", "Talvovio");
    }

    private void OnAiCancel(object sender, RoutedEventArgs e) => aiCts?.Cancel();

    /// <summary>
    /// One level of undo: the action runs once and is then dropped.
    /// </summary>
    private void OnAiUndo(object sender, RoutedEventArgs e)
    {
        aiUndo?.Invoke();
        aiUndo = null;
        AiUndoBtn.Visibility = Visibility.Collapsed;
        AiStatus.Text = "Rückgängig gemacht.";
        UpdateAiButtons();
    }

    /// <summary>
    /// Sends a copy of the step list, plus images from the project folder when the settings allow
    /// it. The result maps each step to a new text. Only the changed steps have their old
    /// descriptions saved, and a run with no changes returns null so no undo button appears.
    /// </summary>
    private async Task<Action?> ImproveWork(IProgress<string> progress, CancellationToken ct)
    {
        var copy = steps.ToList();
        string? intro = string.IsNullOrWhiteSpace(IntroBox.Text) ? null : IntroBox.Text.Trim();
        var results = await ai!.ImproveStepsAsync(TitleBox.Text, intro, chapters.ToList(), copy,
            aiSettings?.AiSendImages == true ? project.Folder : null, progress, ct);
        var before = results.Keys.ToDictionary(s => s, s => s.Description);
        foreach (var (s, text) in results) s.Description = text;
        // Example: 5 of 8 steps changed gives "5 von 8".
        AiStatus.Text = $"✓ {results.Count} von {copy.Count} Schritttexten überarbeitet.";
        return results.Count == 0 ? null : () => { foreach (var (s, t) in before) s.Description = t; };
    }

    /// <summary>
    /// Applies only the parts the AI returned: title, intro or chapters. The old chapters are
    /// copied into new ChapterMark objects so that the undo restores their values as they were now.
    /// The undo restores all three parts, even ones that were left unchanged.
    /// </summary>
    private async Task<Action?> MetaWork(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Titel, Einleitung und Kapitel werden vorgeschlagen …");
        var s = await ai!.SuggestMetaAsync(project, steps.ToList(), chapters.ToList(), TitleBox.Text, ct);
        var oldTitle = TitleBox.Text;
        var oldIntro = IntroBox.Text;
        var oldChapters = chapters.Select(c => new ChapterMark { Time = c.Time, Title = c.Title, IsAuto = c.IsAuto }).ToList();
        var done = new List<string>();
        if (s.Title != null) { TitleBox.Text = s.Title; done.Add("Titel"); }
        if (s.Intro != null) { IntroBox.Text = s.Intro; done.Add("Einleitung"); }
        if (s.Chapters != null)
        {
            ReplaceChapters(s.Chapters);
            done.Add($"{s.Chapters.Count} Kapitel");
        }
        AiStatus.Text = done.Count > 0 ? "✓ Übernommen: " + string.Join(", ", done) + "." : "Die KI hatte keine Vorschläge.";
        return done.Count == 0 ? null : () =>
        {
            TitleBox.Text = oldTitle;
            IntroBox.Text = oldIntro;
            ReplaceChapters(oldChapters);
        };
    }

    /// <summary>
    /// Replaces the chapter list in time order and hooks a dirty handler onto each new mark, since
    /// the constructor's handlers only cover the original marks.
    /// </summary>
    private void ReplaceChapters(IEnumerable<ChapterMark> list)
    {
        chapters.Clear();
        foreach (var c in list.OrderBy(c => c.Time))
        {
            c.PropertyChanged += (_, _) => dirty = true;
            chapters.Add(c);
        }
        dirty = true;
        UpdateSummary();
    }

    /// <summary>Automatik beim Öffnen der Überprüfung (Einstellung „KI-Autopilot“).</summary>
    private async Task AutoAiAsync()
    {
        // Improves the step texts and then the metadata in one run. If the second part fails after
        // step texts changed, the filter catches it and returns the step undo with a note. If no
        // step text changed, the exception reaches RunAi. The combined undo reverses the two parts
        // in the opposite order.
        await RunAi("Die KI verbessert die Anleitung …", async (progress, ct) =>
        {
            var undoSteps = await ImproveWork(progress, ct);
            Action? undoMeta;
            try { undoMeta = await MetaWork(progress, ct); }
            catch (Exception ex) when (undoSteps != null)
            {
                // Die Schritttexte sind schon überarbeitet: das bleibt rückgängig zu machen.
                AiStatus.Text = (ex is OperationCanceledException ? "Abgebrochen" : "✗ " + ex.Message) + " – nur die Schritttexte wurden überarbeitet.";
                return undoSteps;
            }
            AiStatus.Text = "✓ Automatisch verbessert: Schritttexte, Titel, Einleitung und Kapitel.";
            return undoSteps == null && undoMeta == null ? null : (Action)(() => { undoMeta?.Invoke(); undoSteps?.Invoke(); });
        });
    }

    private async void OnAiImprove(object sender, RoutedEventArgs e)
        => await RunAi("Schritttexte werden überarbeitet …", ImproveWork);

    private async void OnAiMeta(object sender, RoutedEventArgs e)
        => await RunAi("Titel, Einleitung und Kapitel werden vorgeschlagen …", MetaWork);

    /// <summary>
    /// Asks the AI to name only the clicks that still need a name. The old description is saved
    /// too, because Regenerate runs after the name changes and the undo restores all three fields
    /// together.
    /// </summary>
    private async void OnAiNames(object sender, RoutedEventArgs e)
    {
        await RunAi("Klicks werden im Bild erkannt …", async (progress, ct) =>
        {
            var todo = steps.Where(s => AiAssistant.NeedsName(s, project.Folder)).ToList();
            var results = await ai!.NameClicksAsync(project.Folder, todo, progress, ct);
            var before = results.Keys.ToDictionary(s => s, s => (s.ElementName, s.ElementType, s.Description));
            foreach (var (s, m) in results)
            {
                (s.ElementName, s.ElementType) = m;
                s.Regenerate();
            }
            AiStatus.Text = results.Count > 0
                ? $"✓ {results.Count} von {todo.Count} Klicks benannt. Bitte kurz prüfen – die KI liest nur das Bild."
                : "Die KI konnte keines der Elemente sicher benennen.";
            return results.Count == 0 ? null : (Action)(() =>
            {
                foreach (var (s, v) in before) (s.ElementName, s.ElementType, s.Description) = v;
            });
        });
    }

    /// <summary>
    /// Corrects the transcript, reassigns it to the steps and saves immediately. Changed segments
    /// are counted by comparing texts at the same position, which expects one corrected segment per
    /// original segment. The undo restores the old transcript and each step's spoken text directly,
    /// then saves again.
    /// </summary>
    private async void OnAiSubtitles(object sender, RoutedEventArgs e)
    {
        await RunAi("Untertitel werden korrigiert …", async (progress, ct) =>
        {
            var oldTranscript = project.Transcript.ToList();
            var oldSpoken = steps.ToDictionary(s => s, s => s.Spoken);
            var fixedTranscript = await ai!.FixTranscriptAsync(project, steps.ToList(), progress, ct);
            var changed = fixedTranscript.Where((s, i) => s.Text != oldTranscript[i].Text).Count();
            project.Steps = steps.ToList();
            project.Transcript = fixedTranscript;
            Transcriber.AssignToSteps(project);
            Save();
            AiStatus.Text = $"✓ {changed} von {fixedTranscript.Count} Untertiteln korrigiert (SRT, VTT und Transkript sind aktualisiert).";
            return changed == 0 ? null : (Action)(() =>
            {
                project.Transcript = oldTranscript;
                foreach (var (s, t) in oldSpoken) s.Spoken = t;
                Save();
            });
        });
    }

    /// <summary>
    /// Copies the current intro into the project first so the quiz is built from it. The quiz is
    /// marked dirty rather than saved, and an undo action is returned even when the list is empty.
    /// </summary>
    private async void OnAiQuiz(object sender, RoutedEventArgs e)
    {
        await RunAi("Quizfragen werden erstellt …", async (_, ct) =>
        {
            project.Intro = string.IsNullOrWhiteSpace(IntroBox.Text) ? null : IntroBox.Text.Trim();
            var list = await ai!.QuizAsync(project, steps.ToList(), TitleBox.Text, ct);
            var old = project.Quiz;
            project.Quiz = list;
            dirty = true;
            UpdateQuizInfo();
            AiStatus.Text = $"✓ {list.Count} Quizfragen erstellt. Sie stehen im SCORM-Paket (Export „SCORM“).";
            return () => { project.Quiz = old; dirty = true; UpdateQuizInfo(); };
        });
    }

    private void OnAiQuizView(object sender, RoutedEventArgs e)
    {
        // The callback marks the project dirty and refreshes the question count after edits in the
        // quiz dialog.
        new QuizWindow(project.Quiz, () => { dirty = true; UpdateQuizInfo(); }) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Copies the script to the clipboard, where a failure is caught, and hands it to the main
    /// window when there is one. There is nothing to undo, so it returns null.
    /// </summary>
    private async void OnAiScript(object sender, RoutedEventArgs e)
    {
        await RunAi("Das Drehbuch für die Neuaufnahme wird geschrieben …", async (_, ct) =>
        {
            var script = await ai!.ScriptFromRecordingAsync(project, steps.ToList(), chapters.ToList(), TitleBox.Text, ct);
            bool copied = true;
            try { Clipboard.SetText(script); } catch { copied = false; }
            var applied = Main?.ApplyScript(script, this) ?? false;
            AiStatus.Text = applied
                ? "✓ Drehbuch übernommen. Beim nächsten Start erscheint es als Teleprompter (Hauptfenster → „Drehbuch“)." + (copied ? " Es liegt auch in der Zwischenablage." : "")
                : copied ? "Das Drehbuch liegt in der Zwischenablage." : "✗ Das Drehbuch konnte nicht in die Zwischenablage kopiert werden.";
            return null;
        });
    }

    /// <summary>
    /// Saves first so the translation starts from the current edits. The translated project is
    /// captured by the lambda, and a new review window opens only when one was created. It gets
    /// this window's owner, so it reaches the same main window.
    /// </summary>
    private async void OnAiTranslate(object sender, RoutedEventArgs e)
    {
        if (AiLanguageCombo.SelectedItem is not TargetLanguage lang || !Save())
        {
            return;
        }
        RecordingProject? copy = null;
        await RunAi("Übersetzung (" + lang.Name + ") wird erstellt …", async (progress, ct) =>
        {
            copy = await ai!.TranslateAsync(project, lang, progress, ct);
            AiStatus.Text = "✓ Fassung „" + lang.Name + "“ angelegt: " + Path.GetFileName(copy.Folder);
            return null;
        });
        if (copy != null)
        {
            new ReviewWindow(copy) { Owner = Owner }.Show();
        }
    }

    /// <summary>
    /// The clicked button's Tag names an ExportFormat value. The export stops when the tag is
    /// missing or unknown or when saving fails, and the button is disabled until the export ends.
    /// </summary>
    private async void OnExportFormat(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string tag
            || !Enum.TryParse<ExportFormat>(tag, out var format)
            || !Save())
        {
            return;
        }
        var button = (UIElement)sender;
        button.IsEnabled = false;
        ExportStatus.Text = format == ExportFormat.Pdf ? "PDF wird erstellt (über Microsoft Edge) …" : "Wird exportiert …";
        try
        {
            var path = await ExportService.ExportAsync(project, format);
            ExportStatus.Text = "Gespeichert: export\\" + Path.GetFileName(path);
            // Opens Explorer with the exported file selected.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch (Exception ex)
        {
            ExportStatus.Text = "Export fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void OnOpenInteractive(object sender, RoutedEventArgs e)
    {
        // Zuerst speichern, damit Schrittänderungen in der interaktiven Anleitung ankommen.
        var interactive = Path.Combine(project.Folder, GuideExporter.InteractiveName);
        // Also saves when the file does not exist yet, since saving writes the guide outputs.
        if (dirty || !File.Exists(interactive))
        {
            Save();
        }
        Open(interactive);
    }

    /// <summary>
    /// Shows the video size in MB as bytes / 1048576, e.g. 52428800 bytes give 50.0 MB; a missing
    /// video counts as 0.
    /// </summary>
    private void UpdateSummary()
    {
        var size = File.Exists(project.VideoPath) ? new FileInfo(project.VideoPath).Length : 0L;
        SummaryText.Text = $"{project.Created:dd.MM.yyyy HH:mm} · Dauer {TimeFormat.Short(project.Duration)} · " +
                           $"{steps.Count} Schritte · {chapters.Count} Kapitel · " +
                           $"Video {size / 1048576.0:0.0} MB · {project.Folder}";
    }

    /// <summary>
    /// Normalises the title (blank becomes "Anleitung") and the intro (blank becomes null), and
    /// renumbers the steps 1..n. It writes sorted chapters and adds an automatic chapter at zero to
    /// the project when there is none. It then writes the project and the guide outputs. Returns
    /// false after showing the error, so callers can stop.
    /// </summary>
    private bool Save()
    {
        try
        {
            project.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Anleitung" : TitleBox.Text.Trim();
            project.Intro = string.IsNullOrWhiteSpace(IntroBox.Text) ? null : IntroBox.Text.Trim();
            for (var i = 0; i < steps.Count; i++)
            {
                steps[i].Number = i + 1;
            }
            project.Steps = steps.ToList();
            project.Chapters = chapters.OrderBy(c => c.Time).ToList();
            if (project.Chapters.Count == 0)
            {
                // The fallback chapter goes into the project only, not into the window's chapter
                // list.
                project.Chapters.Add(new ChapterMark { Time = TimeSpan.Zero, Title = "Einleitung", IsAuto = true });
            }
            project.Save();
            GuideExporter.ExportAll(project);
            dirty = false;
            StatusText.Text = $"Gespeichert um {DateTime.Now:HH:mm:ss}";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Speichern fehlgeschlagen:\n" + ex.Message, "Talvovio");
            return false;
        }
    }

    /// <summary>
    /// Opens a file or folder with its associated program; paths that do not exist are ignored.
    /// </summary>
    private static void Open(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Saves, and opens the guide only when guide creation was enabled for this recording.
    /// </summary>
    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (!Save())
        {
            return;
        }
        // Anleitung öffnen, falls sie erstellt wurde.
        if (project.GuideEnabled)
        {
            Open(project.GuidePath);
        }
    }

    /// <summary>
    /// Removing a step renumbers the rest, e.g. deleting step 2 of 4 turns steps 3 and 4 into 2 and
    /// 3.
    /// </summary>
    private void OnDeleteStep(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not GuideStep step)
        {
            return;
        }
        steps.Remove(step);
        for (var i = 0; i < steps.Count; i++)
        {
            steps[i].Number = i + 1;
        }
        dirty = true;
        UpdateSummary();
    }

    private void OnDeleteChapter(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not ChapterMark chapter)
        {
            return;
        }
        chapters.Remove(chapter);
        dirty = true;
        UpdateSummary();
    }

    private void OnImageClick(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is GuideStep step && step.ImagePath != null)
        {
            Open(step.ImagePath);
        }
    }

    private void OnPlayVideo(object sender, RoutedEventArgs e) => Open(project.VideoPath);

    /// <summary>
    /// Saves first when there are edits or the guide file is missing, so the opened guide is
    /// current.
    /// </summary>
    private void OnOpenGuide(object sender, RoutedEventArgs e)
    {
        if (dirty || !File.Exists(project.GuidePath))
        {
            Save();
        }
        Open(project.GuidePath);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e) => Open(project.Folder);

    /// <summary>
    /// Copies one line per chapter, time then title, in time order. With fewer than three chapters,
    /// the status adds a note about YouTube's minimum.
    /// </summary>
    private void OnCopyChapters(object sender, RoutedEventArgs e)
    {
        var text = string.Join(Environment.NewLine,
            chapters.OrderBy(c => c.Time).Select(c => c.TimeText + " " + c.Title));
        Clipboard.SetText(text);
        StatusText.Text = chapters.Count >= 3
            ? "Kapitel kopiert – in die YouTube-Beschreibung einfügen."
            : "Kapitel kopiert. Hinweis: YouTube zeigt Kapitel erst ab drei Einträgen.";
    }
}
