using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ScreenRecorderLib;
using Talvovio.Models;
using Talvovio.Native;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>
/// Das Hauptfenster: Einstellungen der Aufnahme, die bisherigen Aufnahmen, Drehbuch, Branding
/// und KI-Anbieter. Startet die Aufnahme und nimmt währenddessen die globalen Tastenkürzel an.
/// </summary>
public partial class MainWindow : Window
{
    private const int WM_HOTKEY = 0x312, HotkeyBase = 0x5441;
    private const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;

    /// <summary>Strg+Umschalt+F6 bis F12 während der Aufnahme.</summary>
    private static readonly Action<RecordingSession>[] Hotkeys =
    [
        s => s.AddChapter(null!),   // F6
        s => s.NextScriptLine(),    // F7
        s => s.ToggleZoom(),        // F8
        s => s.TogglePause(),       // F9
        s => s.Retake(),            // F10
        s => s.ToggleDrawing(),     // F11
        s => s.Stop(),              // F12
    ];

    private readonly AppSettings settings = AppSettings.Load();
    private RecordingSession? session;
    private bool loadingAi;

    /// <summary>Eine Aufnahme in der Liste.</summary>
    public sealed record RecordingItem(string Folder, string Title, string Info, string? Thumbnail, DateTime Created);

    public MainWindow()
    {
        InitializeComponent();
        Title = $"Talvovio {AppInfo.Version}";
        AuthorRun.Text = "© " + AppInfo.Author;
        WebsiteRun.Text = AppInfo.WebsiteLabel;

        DisplayCombo.ItemsSource = Monitors.All.Select((m, i) =>
            new Choice($"Bildschirm {i + 1} · {m.Bounds.W}×{m.Bounds.H}" + (m.Bounds.X == 0 && m.Bounds.Y == 0 ? " (Hauptbildschirm)" : ""), m.DeviceName)).ToList();
        DisplayCombo.SelectedIndex = 0;
        var primary = Monitors.Primary.Bounds;
        (RegionX.Text, RegionY.Text, RegionW.Text, RegionH.Text) = ($"{primary.X}", $"{primary.Y}", $"{primary.W / 2}", $"{primary.H / 2}");

        MicCombo.ItemsSource = new[] { new Choice("Kein Mikrofon", null) }
            .Concat(Recorder.GetSystemAudioCaptureDevices().Select(d => new Choice(d.FriendlyName, d.DeviceName))).ToList();
        Fill(CameraShapeCombo, ("Kreis", "Circle"), ("Rechteck", "Rectangle"));
        Fill(CameraCornerCombo, ("Unten rechts", "BottomRight"), ("Unten links", "BottomLeft"), ("Oben rechts", "TopRight"), ("Oben links", "TopLeft"));
        Fill(CountdownCombo, ("Ohne Countdown", 0), ("3 Sekunden", 3), ("5 Sekunden", 5), ("10 Sekunden", 10));
        Fill(FramerateCombo, ("24 Bilder/s", 24), ("30 Bilder/s", 30), ("60 Bilder/s", 60));
        Fill(HaloColorCombo, ("Gelb", "Yellow"), ("Blau", "Blue"), ("Rot", "Red"), ("Grün", "Green"), ("Brandingfarbe", "Branding"));
        Fill(HaloSizeCombo, ("Klein", "Small"), ("Mittel", "Medium"), ("Groß", "Large"));
        Fill(ZoomFactorCombo, ("1,5×", 1.5), ("2×", 2.0), ("2,5×", 2.5), ("3×", 3.0));
        Fill(ZoomTriggerCombo, ("Bei Klicks", "Clicks"), ("Bei Klicks und Eingaben", "ClicksAndTyping"), ("Folgt dem Mauszeiger", "All"));
        Fill(ZoomCalmCombo, ("Ruhig", "Calm"), ("Normal", "Normal"), ("Lebhaft", "Lively"));
        Fill(MarkFadeCombo, ("Bleiben stehen", 0.0), ("Nach 3 Sekunden", 3.0), ("Nach 5 Sekunden", 5.0), ("Nach 10 Sekunden", 10.0));
        Fill(ScriptModeCombo, ("Folgt der Stimme", "Voice"), ("Läuft automatisch", "Auto"), ("Manuell weiter", "Manual"));
        Fill(ScriptPositionCombo, ("Oben", "Top"), ("Rechts", "Right"));
        Fill(MinutesCombo, ("1 Minute", 1), ("2 Minuten", 2), ("3 Minuten", 3), ("5 Minuten", 5), ("10 Minuten", 10));
        Fill(ScriptToneCombo, ("Sachlich", "sachlich und freundlich"), ("Locker", "locker und persönlich"), ("Förmlich", "förmlich und genau"));
        MinutesCombo.SelectedIndex = 1;
        ScriptToneCombo.SelectedIndex = 0;
        Fill(DetailCombo, ("Ausführlich", "Detailed"), ("Kurz", "Short"));
        Fill(AddressCombo, ("Sie-Form", "Sie"), ("Du-Form", "Du"));
        ProviderCombo.DisplayMemberPath = nameof(AiProviderInfo.Label);
        ProviderCombo.ItemsSource = AiProviders.All;
        PresetCombo.ItemsSource = AiProviders.CompatiblePresets.Select(p => new Choice(p.Label, p)).ToList();

        DataContext = settings;
        ZoomHotkeyBox.Text = ZoomHotkeys.Label(settings.ZoomHotkey);
        BrandingEditor.Load(settings);
        BrandingEditor.VideoTitle = () => settings.VideoTitle ?? "";
        VideoTitleBox.TextChanged += (_, _) => BrandingEditor.RenderPreview();
        BrandingEditor.ProfileChanged += settings.Save;   // das Überprüfungsfenster liest die Profile von der Platte
        loadingAi = true;
        ProviderCombo.SelectedItem = AiProviders.Get(settings.AiProvider);
        loadingAi = false;
        UpdateAiState();
        LoadRecordings();

        Loaded += async (_, _) => await LoadCamerasAsync();
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(OnMessage);
        Closing += (_, _) => settings.Save();
    }

    private static void Fill(ComboBox combo, params (string Label, object Value)[] items) =>
        combo.ItemsSource = items.Select(i => new Choice(i.Label, i.Value)).ToList();

    /// <summary>Die Einstellungen, wie sie gerade eingestellt sind.</summary>
    public AppSettings CurrentSettings() => settings;

    /// <summary>Zeigt den Abschnitt KI-Assistent.</summary>
    public void ShowAiSettings()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        AiTab.IsSelected = true;
        Activate();
    }

    /// <summary>Übernimmt ein Drehbuch (nach Rückfrage, falls schon eines da ist) und speichert es.</summary>
    public bool ApplyScript(string script, Window owner)
    {
        if (!string.IsNullOrWhiteSpace(settings.Script) && settings.Script.Trim() != script.Trim()
            && MessageBox.Show(owner, "Das vorhandene Drehbuch ersetzen?", "Drehbuch", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        settings.Script = script;
        ScriptBox.Text = script;
        settings.Save();
        ScriptTab.IsSelected = true;
        return true;
    }

    // ---------------------------------------------------------------- Aufnahme

    private async Task LoadCamerasAsync()
    {
        var selected = settings.CameraDevice;   // eine neue Liste hebt die Auswahl auf
        var cameras = new List<Choice> { new("Keine Kamera", null) };
        try
        {
            var devices = await global::Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(global::Windows.Devices.Enumeration.DeviceClass.VideoCapture);
            cameras.AddRange(devices.Select(d => new Choice(d.Name, d.Id)));
        }
        catch (Exception) { }   // ohne Kamerazugriff bleibt nur „Keine Kamera“
        CameraCombo.ItemsSource = cameras;
        CameraCombo.SelectedValue = selected;
    }

    private void OnRefreshWindows(object sender, RoutedEventArgs e)
    {
        var selected = WindowCombo.SelectedValue;
        WindowCombo.ItemsSource = Win32.VisibleWindows().Select(w => new Choice(w.Title, w.Handle)).ToList();
        WindowCombo.SelectedValue = selected;
        if (WindowCombo.SelectedIndex < 0) WindowCombo.SelectedIndex = 0;
    }

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Speicherort der Aufnahmen", InitialDirectory = settings.OutputFolder };
        if (dialog.ShowDialog(this) == true) OutputBox.Text = dialog.FolderName;
    }

    private void OnZoomHotkey(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        if (key == Key.Tab && (mods & ~ModifierKeys.Shift) == 0) return;   // Tab führt wie überall weiter
        e.Handled = true;
        var k = new KeyEvent(KeyInterop.VirtualKeyFromKey(key), mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift),
            mods.HasFlag(ModifierKeys.Alt), mods.HasFlag(ModifierKeys.Windows));
        if (key is Key.Back or Key.Delete) settings.ZoomHotkey = null;
        // Nur Kombinationen und Funktionstasten: ein einzelner Buchstabe würde beim Tippen verschluckt.
        // Keine Umschalttaste allein und nicht Strg+Umschalt+F6–F12, die der Aufnahme gehören.
        else if ((k.HasCommandModifier || key is >= Key.F1 and <= Key.F24)
            && key is not (Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            && k is not { Ctrl: true, Shift: true, Alt: false, Win: false, Vk: >= 0x75 and <= 0x7B })
            settings.ZoomHotkey = KeyNames.Combo(k);
        ZoomHotkeyBox.Text = ZoomHotkeys.Label(settings.ZoomHotkey);
    }

    private SourceSpec? SourceFromUi()
    {
        if (SourceWindow.IsChecked == true)
            return WindowCombo.SelectedItem is Choice { Value: nint handle } w
                ? new SourceSpec { Kind = SourceKind.Window, WindowHandle = handle, WindowTitle = w.Label }
                : null;
        if (SourceRegion.IsChecked == true)
        {
            if (!int.TryParse(RegionX.Text, out var x) || !int.TryParse(RegionY.Text, out var y)
                || !int.TryParse(RegionW.Text, out var w) || !int.TryParse(RegionH.Text, out var h) || w < 16 || h < 16) return null;
            var region = new PxRect(x, y, w, h);
            return new SourceSpec { Kind = SourceKind.Region, Region = region, RegionDevice = Monitors.FromPoint(region.CenterX, region.CenterY).DeviceName };
        }
        return new SourceSpec { Kind = SourceKind.Display, DisplayDevice = DisplayCombo.SelectedValue as string };
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (session != null) return;
        if (SourceFromUi() is not { } spec)
        {
            MessageBox.Show(this, SourceWindow.IsChecked == true ? "Bitte ein Fenster wählen." : "Bitte einen Bereich mit Zahlen angeben (mindestens 16 × 16 Pixel).", "Talvovio");
            return;
        }
        settings.Save();
        try
        {
            session = new RecordingSession(settings, spec);
            session.Finished += OnFinished;
            Hide();
            RegisterHotkeys(true);
            await session.StartAsync();
        }
        catch (Exception ex)
        {
            RegisterHotkeys(false);
            session = null;
            Show();
            MessageBox.Show(this, "Die Aufnahme konnte nicht gestartet werden:\n\n" + ex.Message, "Talvovio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnFinished(RecordingProject? project)
    {
        RegisterHotkeys(false);
        session = null;
        Show();
        Activate();
        LoadRecordings();
        settings.Save();
        if (project != null) new ReviewWindow(project, autoTranscribe: true) { Owner = this }.Show();
    }

    private void RegisterHotkeys(bool on)
    {
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        for (int i = 0; i < Hotkeys.Length; i++)
        {
            if (on) Win32.RegisterHotKey(hwnd, HotkeyBase + i, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, (uint)(0x75 + i));
            else Win32.UnregisterHotKey(hwnd, HotkeyBase + i);
        }
    }

    private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        int index = (int)wParam - HotkeyBase;
        if (msg == WM_HOTKEY && session != null && index >= 0 && index < Hotkeys.Length)
        {
            Hotkeys[index](session);
            handled = true;
        }
        return 0;
    }

    // ---------------------------------------------------------------- Aufnahmen

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || e.Source != Tabs) return;   // auch die Listen im Fenster melden SelectionChanged
        if (RecordingsTab.IsSelected) LoadRecordings();
        if (AiTab.IsSelected) UpdateAiState();
    }

    private void LoadRecordings()
    {
        var items = new List<RecordingItem>();
        if (Directory.Exists(settings.OutputFolder))
            foreach (var folder in Directory.GetDirectories(settings.OutputFolder).Where(d => File.Exists(Path.Combine(d, RecordingProject.FileName))))
            {
                try
                {
                    var p = RecordingProject.Load(folder);
                    var image = p.Steps.Select(s => s.ImageFile).FirstOrDefault(f => f != null);
                    items.Add(new RecordingItem(folder, p.Title, $"{p.Created:dd.MM.yyyy HH:mm} · {TimeFormat.Short(p.Duration)} · {p.Steps.Count} Schritte",
                        image == null ? null : Path.Combine(folder, image), p.Created));
                }
                catch (Exception) { }   // unlesbare Projektdatei: nicht in der Liste
            }
        RecordingList.ItemsSource = items.OrderByDescending(i => i.Created).ToList();
    }

    private void OnOpenRecording(object sender, MouseButtonEventArgs e)
    {
        if (RecordingList.SelectedItem is not RecordingItem item) return;
        settings.Save();
        try { new ReviewWindow(RecordingProject.Load(item.Folder)) { Owner = this }.Show(); }
        catch (Exception ex) { MessageBox.Show(this, "Die Aufnahme konnte nicht geöffnet werden:\n" + ex.Message, "Talvovio"); }
    }

    // ---------------------------------------------------------------- Drehbuch

    private async void OnWriteScript(object sender, RoutedEventArgs e)
    {
        var client = AiClient.FromSettings(settings);
        if (client == null)
        {
            ScriptStatus.Text = "Bitte zuerst unter „KI-Assistent“ einen Anbieter einrichten.";
            return;
        }
        if (string.IsNullOrWhiteSpace(TopicBox.Text))
        {
            ScriptStatus.Text = "Bitte ein Thema angeben.";
            return;
        }
        var request = new ScriptRequest(TopicBox.Text.Trim(), AudienceBox.Text.Trim(), (MinutesCombo.SelectedValue as int?) ?? 2,
            NotesBox.Text.Trim(), ScriptToneCombo.SelectedValue as string, settings.Script ?? "");
        WriteScriptBtn.IsEnabled = false;
        ScriptStatus.Text = $"Die KI ({client.ProviderLabel}) schreibt das Drehbuch …";
        try
        {
            var script = await new AiAssistant(client, settings.PrivacyTerms, AiStyle.From(settings)).WriteScriptAsync(request, CancellationToken.None);
            ScriptStatus.Text = ApplyScript(script, this) ? "✓ Drehbuch übernommen." : "Das bisherige Drehbuch bleibt.";
        }
        catch (Exception ex) { ScriptStatus.Text = "✗ " + ex.Message; }
        finally { WriteScriptBtn.IsEnabled = true; }
    }

    // ---------------------------------------------------------------- KI-Assistent

    private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProviderCombo.SelectedItem is not AiProviderInfo provider) return;
        if (!loadingAi)
        {
            // Adresse und Modell gehören zum Anbieter: leer heißt dessen Vorgabe.
            settings.AiProvider = provider.Kind.ToString();
            UrlBox.Text = "";
            ModelCombo.Text = "";
        }
        ModelCombo.ItemsSource = provider.Models;
        PresetRow.Visibility = provider.Kind == AiProviderKind.Compatible ? Visibility.Visible : Visibility.Collapsed;
        UrlBox.ToolTip = provider.DefaultUrl.Length > 0 ? "Leer lassen für " + provider.DefaultUrl : "Adresse des Endpunkts, z. B. http://localhost:11434/v1";
        UpdateAiState();
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedValue is not (string, string url, string[] models)) return;
        UrlBox.Text = url;
        ModelCombo.ItemsSource = models;
    }

    private void OnKeyChanged(object sender, RoutedEventArgs e)
    {
        if (KeyBox.Password.Length > 0) settings.AiKey = AiKeyStore.Protect(KeyBox.Password);
        UpdateAiState();
    }

    private void OnAiChanged(object sender, TextChangedEventArgs e) => UpdateAiState();

    private void UpdateAiState()
    {
        KeyState.Text = string.IsNullOrEmpty(settings.AiKey) ? "kein Schlüssel hinterlegt" : "Schlüssel hinterlegt (verschlüsselt)";
        var client = AiClient.FromSettings(settings);
        AiState.Text = client == null ? "Noch nicht eingerichtet." : $"✓ Eingerichtet: {client.ProviderLabel} · Modell {client.Model}";
    }

    private void OnWebsite(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(AppInfo.Website) { UseShellExecute = true });
}
