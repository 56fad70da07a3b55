using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Windows;

/// <summary>Visitenkarte: Markenprofile, Rahmen, Logo, Vorspann, Abspann.</summary>
public partial class BrandingPage : UserControl
{
    private static readonly (string Name, string Color1, string Color2)[] PresetColors =
    {
        ("Talvovio", "#5B5BD6", "#F0701F"),
        ("Ozean", "#0F62FE", "#00B4D8"),
        ("Wald", "#1B4332", "#52B788"),
        ("Lavendel", "#7B2CBF", "#E0AAFF"),
        ("Glut", "#D00000", "#FFBA08"),
        ("Graphit", "#111827", "#4B5563"),
        ("Marine", "#0B2545", "#13315C"),
        ("Hell", "#F8F9FB", "#DDE1E8"),
    };

    private AppSettings settings = new AppSettings();
    private BrandingProfile? current;
    private bool loading;
    private BitmapSource? mockScreen;
    private readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };

    public event Action? ProfileChanged;

    /// <summary>Liefert den Titel, den das nächste Video tragen wird.</summary>
    public Func<string> VideoTitle { get; set; } = () => "";

    public BrandingPage()
    {
        InitializeComponent();

        refresh.Tick += (_, _) => { refresh.Stop(); RenderPreview(); };

        FrameCombo.ItemsSource = new List<Choice>
        {
            new Choice("Kein Rahmen", "None"), new Choice("Schmal", "Small"),
            new Choice("Mittel", "Medium"), new Choice("Breit", "Large"),
        };
        LogoCornerCombo.ItemsSource = new List<Choice>
        {
            new Choice("Oben rechts", "TopRight"), new Choice("Oben links", "TopLeft"),
            new Choice("Unten rechts", "BottomRight"), new Choice("Unten links", "BottomLeft"),
        };
        var secs = Enumerable.Range(2, 7).Select(s => new Choice($"{s} s", s)).ToList();
        IntroSecondsCombo.ItemsSource = secs;
        OutroSecondsCombo.ItemsSource = secs;

        foreach (var preset in PresetColors)
        {
            var (name, c1, c2) = preset;
            var swatch = new Button
            {
                Width = 30, Height = 22, Margin = new Thickness(0, 0, 6, 6), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = name, Tag = (c1, c2), BorderThickness = new Thickness(0),
                Template = SwatchTemplate(),
                Background = new LinearGradientBrush(
                    BrandingRenderer.ParseColor(c1, Colors.Gray),
                    BrandingRenderer.ParseColor(c2, Colors.Gray), 0),
            };
            swatch.Click += (s, _) =>
            {
                var (b, o) = ((string, string))((Button)s).Tag!;
                Color1Box.Text = b;
                Color2Box.Text = o;
            };
            Presets.Children.Add(swatch);
        }

        // Eingaben: live übernehmen, Vorschau glatt führen.
        foreach (TextBox tb in new[] { NameBox, Color1Box, Color2Box, CopyrightBox, AuthorBox, IntroSubtitleBox, OutroTitleBox, ContactBox })
            tb.TextChanged += (_, _) => Changed();
        foreach (CheckBox cb in new[] { WatermarkSwitch, FooterSwitch, MadeWithSwitch, IntroSwitch, OutroSwitch })
        {
            cb.Checked += (_, _) => Changed();
            cb.Unchecked += (_, _) => Changed();
        }
        foreach (ComboBox combo in new[] { FrameCombo, LogoCornerCombo, IntroSecondsCombo, OutroSecondsCombo })
            combo.SelectionChanged += (_, _) => Changed();
        OpacitySlider.ValueChanged += (_, e) => { OpacityLabel.Text = $"{e.NewValue:P0}"; Changed(); };
        SizeChanged += (_, _) => RenderPreview();

        // Der Name steht in der Auswahlliste: geänderten Namen beim Verlassen dort übernehmen.
        NameBox.LostFocus += (_, _) =>
        {
            if (current != null && ProfileCombo.SelectedItem is Choice choice && choice.Label != current.Name)
                FillProfiles(current.Id);
        };
    }

    private static ControlTemplate SwatchTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        template.VisualTree = border;
        return template;
    }

    public void Load(AppSettings s)
    {
        settings = s;
        FillProfiles(s.ActiveBrandingId);
    }

    private void FillProfiles(string? selectId)
    {
        var items = new List<Choice> { new Choice("Kein Branding", null) };
        items.AddRange(settings.Brandings.Select(b => new Choice(b.Name, b)));
        ProfileCombo.ItemsSource = items;
        ProfileCombo.SelectedItem = items.FirstOrDefault(i => (i.Value as BrandingProfile)?.Id == selectId) ?? items[0];
    }

    private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        current = (ProfileCombo.SelectedItem as Choice)?.Value as BrandingProfile;
        settings.ActiveBrandingId = current?.Id;
        Editor.IsEnabled = current != null;
        Editor.Opacity = current != null ? 1 : 0.45;
        DuplicateBtn.IsEnabled = DeleteBtn.IsEnabled = current != null;
        if (current != null) LoadFields(current);
        RenderPreview();
        ProfileChanged?.Invoke();
    }

    private void LoadFields(BrandingProfile b)
    {
        loading = true;
        NameBox.Text = b.Name;
        Color1Box.Text = b.Color1;
        Color2Box.Text = b.Color2;
        Select(FrameCombo, b.FrameSize);
        Select(LogoCornerCombo, b.LogoCorner);
        LogoLabel.Text = string.IsNullOrEmpty(b.LogoPath) ? "Kein Logo" : "Logo hinterlegt";
        RemoveLogoBtn.IsEnabled = !string.IsNullOrEmpty(b.LogoPath);
        WatermarkSwitch.IsChecked = b.Watermark;
        OpacitySlider.Value = b.LogoOpacity;
        OpacityLabel.Text = $"{b.LogoOpacity:P0}";
        FooterSwitch.IsChecked = b.Footer;
        CopyrightBox.Text = b.Copyright;
        AuthorBox.Text = b.Author;
        MadeWithSwitch.IsChecked = b.CreatedWithTalvovio;
        IntroSwitch.IsChecked = b.Intro;
        IntroSubtitleBox.Text = b.IntroSubtitle;
        Select(IntroSecondsCombo, b.IntroSeconds);
        OutroSwitch.IsChecked = b.Outro;
        OutroTitleBox.Text = b.OutroTitle;
        ContactBox.Text = b.OutroContact;
        Select(OutroSecondsCombo, b.OutroSeconds);
        UpdateSwatches();
        loading = false;
    }

    private static void Select(ComboBox c, object? value)
    {
        var items = (IEnumerable<Choice>)c.ItemsSource!;
        c.SelectedItem = items.FirstOrDefault(i => Equals(i.Value, value)) ?? items.FirstOrDefault();
    }

    /// <summary>Jede Eingabe schreibt sofort in das gewählte Profil.</summary>
    private void Changed()
    {
        if (loading || current == null) return;
        var b = current;
        b.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Branding" : NameBox.Text.Trim();
        b.Color1 = Color1Box.Text.Trim();
        b.Color2 = Color2Box.Text.Trim();
        b.FrameSize = (FrameCombo.SelectedItem as Choice)?.Value as string ?? "Medium";
        b.LogoCorner = (LogoCornerCombo.SelectedItem as Choice)?.Value as string ?? "TopRight";
        b.Watermark = WatermarkSwitch.IsChecked == true;
        b.LogoOpacity = Math.Round(OpacitySlider.Value, 2);
        b.Footer = FooterSwitch.IsChecked == true;
        b.Copyright = CopyrightBox.Text;
        b.Author = AuthorBox.Text;
        b.CreatedWithTalvovio = MadeWithSwitch.IsChecked == true;
        b.Intro = IntroSwitch.IsChecked == true;
        b.IntroSubtitle = IntroSubtitleBox.Text;
        b.IntroSeconds = (IntroSecondsCombo.SelectedItem as Choice)?.Value as int? ?? 3;
        b.Outro = OutroSwitch.IsChecked == true;
        b.OutroTitle = OutroTitleBox.Text;
        b.OutroContact = ContactBox.Text;
        b.OutroSeconds = (OutroSecondsCombo.SelectedItem as Choice)?.Value as int? ?? 5;
        UpdateSwatches();
        refresh.Stop();
        refresh.Start();
    }

    private void UpdateSwatches()
    {
        Swatch1.Background = new SolidColorBrush(BrandingRenderer.ParseColor(Color1Box.Text, Colors.Transparent));
        Swatch2.Background = new SolidColorBrush(BrandingRenderer.ParseColor(Color2Box.Text, Colors.Transparent));
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        var b = new BrandingProfile { Name = $"Branding {settings.Brandings.Count + 1}" };
        settings.Brandings.Add(b);
        FillProfiles(b.Id);
    }

    private void OnDuplicate(object sender, RoutedEventArgs e)
    {
        if (current == null) return;
        var copy = current.Clone(current.Name + " (Kopie)");
        if (current.LogoPath != null && System.IO.File.Exists(current.LogoPath))
        {
            try { copy.LogoPath = StoreLogo(current.LogoPath, copy.Id); }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Das Logo konnte nicht übernommen werden:\n" + ex.Message, "Talvovio");
                return;
            }
        }
        settings.Brandings.Add(copy);
        FillProfiles(copy.Id);
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (current == null) return;
        if (MessageBox.Show(Window.GetWindow(this), $"Branding „{current.Name}“ löschen?", "Talvovio",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        settings.Brandings.Remove(current);
        FillProfiles(null);
    }

    private static string LogoFolder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talvovio", "branding");

    /// <summary>Kopiert das Logo in den Anwendungsordner; der Pfad bleibt in den Einstellungen nutzbar.</summary>
    private static string StoreLogo(string source, string id)
    {
        System.IO.Directory.CreateDirectory(LogoFolder);
        var target = System.IO.Path.Combine(LogoFolder, id + System.IO.Path.GetExtension(source).ToLowerInvariant());
        System.IO.File.Copy(source, target, true);
        return target;
    }

    private void OnChooseLogo(object sender, RoutedEventArgs e)
    {
        if (current == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Logo wählen",
            Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            current.LogoPath = StoreLogo(dialog.FileName, current.Id);
            LoadFields(current);
            RenderPreview();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Das Logo konnte nicht übernommen werden:\n" + ex.Message, "Talvovio");
        }
    }

    private void OnRemoveLogo(object sender, RoutedEventArgs e)
    {
        if (current == null) return;
        current.LogoPath = null;
        LoadFields(current);
        RenderPreview();
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        if (PageFrame == null) return;   // beim Laden noch nicht verbunden
        PageFrame.Visibility = TabFrame.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageFooter.Visibility = TabFooter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageScreens.Visibility = TabScreens.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (TabScreens.IsChecked == true)
        {
            // Auf der Seite Vor- und Abspann zeigt die Vorschau den Vorspann statt des Videos.
            if (PreviewVideo.IsChecked == true) PreviewIntro.IsChecked = true;
        }
        else if (PreviewVideo.IsChecked != true) PreviewVideo.IsChecked = true;
    }

    private void OnPreviewMode(object sender, RoutedEventArgs e)
    {
        RenderPreview();
        if (PreviewVideo?.IsChecked != true) ScreenView?.Animate();
    }

    /// <summary>Bild des Videos mit Rahmen, oder die animierte Vor-/Abspann-Seite.</summary>
    public void RenderPreview()
    {
        if (PreviewImage == null) return;
        NoBranding.Visibility = current == null ? Visibility.Visible : Visibility.Collapsed;
        if (current == null)
        {
            PreviewImage.Source = null;
            ScreenPreview.Visibility = Visibility.Collapsed;
            return;
        }
        bool video = PreviewVideo.IsChecked == true;
        PreviewImage.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        ScreenPreview.Visibility = video ? Visibility.Collapsed : Visibility.Visible;
        if (video)
            PreviewImage.Source = Composite(current);
        else
        {
            string title = VideoTitle();
            ScreenView.Show(current, PreviewOutro.IsChecked == true,
                string.IsNullOrWhiteSpace(title) ? "Titel Ihres Videos" : title);
        }
    }

    private BitmapSource Composite(BrandingProfile b)
    {
        mockScreen ??= MockScreen(1440, 900);
        var layout = BrandingRenderer.Layout(b, 1440, 900);
        var overlay = BrandingRenderer.RenderOverlay(b, layout);
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawImage(BrandingRenderer.RenderBackground(b, layout), new Rect(0, 0, layout.CanvasW, layout.CanvasH));
            dc.DrawImage(mockScreen, new Rect(layout.Video.X, layout.Video.Y, layout.Video.W, layout.Video.H));
            dc.DrawImage(overlay, new Rect(0, 0, layout.CanvasW, layout.CanvasH));
        }
        var target = new RenderTargetBitmap(layout.CanvasW, layout.CanvasH, 96, 96, PixelFormats.Pbgra32);
        target.Render(v);
        target.Freeze();
        return target;
    }

    /// <summary>Nachgebildete Bildschirmseite als Platzhalter hinter dem Rahmen.</summary>
    private static BitmapSource MockScreen(int w, int h)
    {
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawRectangle(Brush("#F4F5F8"), null, new Rect(0, 0, w, h));
            dc.DrawRectangle(Brush("#FFFFFF"), null, new Rect(0, 0, w, 64));
            dc.DrawRectangle(Brush("#E6E8EE"), null, new Rect(0, 64, w, 1));
            dc.DrawRoundedRectangle(Brush("#5B5BD6"), null, new Rect(24, 18, 28, 28), 7, 7);
            dc.DrawRoundedRectangle(Brush("#D9DCE4"), null, new Rect(68, 26, 160, 12), 6, 6);
            dc.DrawRectangle(Brush("#FFFFFF"), null, new Rect(0, 65, 250, h - 65));
            for (int i = 0; i < 8; i++)
            {
                dc.DrawRoundedRectangle(Brush(i == 1 ? "#EEEEFC" : "#FFFFFF"), null,
                    new Rect(14, 90 + i * 52, 222, 40), 8, 8);
            }
            for (int i = 0; i < 8; i++)
            {
                dc.DrawRoundedRectangle(Brush(i == 1 ? "#B9BBF0" : "#E1E3EA"), null,
                    new Rect(34, 104 + i * 52, 120 + (i * 37 % 60), 12), 6, 6);
            }
            dc.DrawRoundedRectangle(Brush("#FFFFFF"), new System.Windows.Media.Pen(Brush("#E1E3EA"), 1),
                new Rect(290, 100, w - 330, 250), 14, 14);
            dc.DrawRoundedRectangle(Brush("#D0D3DB"), null, new Rect(320, 130, 320, 22), 8, 8);
            for (int i = 0; i < 4; i++)
                dc.DrawRoundedRectangle(Brush("#E6E8EE"), null, new Rect(320, 180 + i * 34, w - 420 - i * 90, 14), 7, 7);
            for (int i = 0; i < 3; i++)
            {
                double x = 290 + i * ((w - 330) / 3.0 + 7);
                dc.DrawRoundedRectangle(Brush("#FFFFFF"), new System.Windows.Media.Pen(Brush("#E1E3EA"), 1),
                    new Rect(x, 380, (w - 330) / 3.0 - 14, 200), 14, 14);
                dc.DrawRoundedRectangle(Brush(i == 0 ? "#F0701F" : i == 1 ? "#5B5BD6" : "#30A46C"), null,
                    new Rect(x + 24, 410, 44, 44), 12, 12);
                dc.DrawRoundedRectangle(Brush("#D0D3DB"), null, new Rect(x + 24, 476, 150, 14), 7, 7);
                dc.DrawRoundedRectangle(Brush("#E6E8EE"), null, new Rect(x + 24, 504, 220, 12), 6, 6);
            }
            dc.DrawRoundedRectangle(Brush("#5B5BD6"), null, new Rect(w - 220, 620, 180, 48), 10, 10);
        }
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        bmp.Freeze();
        return bmp;
    }

    internal static System.Windows.Media.Brush Brush(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
    }
}
