using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class ExportTests : IDisposable
{
    private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
    private readonly RecordingProject p;

    public ExportTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), "talvovio-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "schritte"));
        File.WriteAllBytes(Path.Combine(folder, "video.mp4"), [0, 0, 0, 24]);
        p = new RecordingProject { Folder = folder, Title = "Kunden: anlegen?", Intro = "So legen Sie einen Kunden an.", Duration = TimeSpan.FromSeconds(12) };
        foreach (var (n, t, text) in new[] { (1, 1.0, "Öffnen Sie „Kunden“."), (2, 3.0, "Klicken Sie auf „Neu“."), (3, 8.0, "Drücken Sie Strg + S.") })
        {
            var image = $"schritte/{n:000}.png";
            File.WriteAllBytes(Path.Combine(folder, image), Convert.FromBase64String(OnePixelPng));
            p.Steps.Add(new GuideStep { Number = n, Time = TimeSpan.FromSeconds(t), Description = text, ImageFile = image });
        }
        p.Steps[1].Spoken = "Jetzt legen wir ihn an.";
        p.Chapters.Add(new ChapterMark { Time = TimeSpan.FromSeconds(7), Title = "Speichern" });
        p.Chapters.Add(new ChapterMark { Time = TimeSpan.FromSeconds(2), Title = "Anlegen" });
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(61.5), TimeSpan.FromMilliseconds(63250), "Jetzt legen wir ihn an."));
        p.Quiz.Add(new QuizQuestion("Womit speichern Sie?", ["Strg + S", "Esc"], 0, "Das Kürzel speichert."));
        GuideExporter.ExportAll(p);
    }

    public void Dispose() => Directory.Delete(p.Folder, true);

    private string Read(string name) => File.ReadAllText(Path.Combine(p.Folder, name));

    [Fact]
    public void GuideHoldsEveryStepWithItsImageAndTheSubtitleTrack()
    {
        var html = Read("anleitung.html");
        foreach (var s in p.Steps)
        {
            Assert.Contains(System.Net.WebUtility.HtmlEncode(s.Description), html);
            Assert.Contains($"src=\"{s.ImageFile}\"", html);
        }
        Assert.Contains("„Jetzt legen wir ihn an.“", html);
        var track = System.Text.RegularExpressions.Regex.Match(html, "<track kind=\"subtitles\" src=\"data:text/vtt;base64,([^\"]+)\" srclang=\"de\" label=\"Deutsch\" default>");
        Assert.Equal(Read("untertitel.vtt"), System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(track.Groups[1].Value)));
        Assert.True(html.IndexOf("Anlegen", StringComparison.Ordinal) < html.IndexOf("Speichern", StringComparison.Ordinal));
        var interactive = Read("mitmachen.html");
        Assert.Contains("schritte/003.png", interactive);
        Assert.Contains("Schritt {0} von {1}", interactive);
    }

    [Fact]
    public void SubtitlesCarryTheirTimesInSrtAndVttForm()
    {
        Assert.Equal("1\n00:01:01,500 --> 00:01:03,250\nJetzt legen wir ihn an.\n\n", Read("untertitel.srt"));
        Assert.Equal("WEBVTT\n\n00:01:01.500 --> 00:01:03.250\nJetzt legen wir ihn an.\n\n", Read("untertitel.vtt"));
        Assert.Equal("[1:01] Jetzt legen wir ihn an.\n", Read("transkript.txt"));
    }

    [Fact]
    public void WithoutTranscriptNoSubtitlesAreWrittenAndTranslatedLabelsWin()
    {
        foreach (var f in new[] { "untertitel.srt", "untertitel.vtt", "transkript.txt" }) File.Delete(Path.Combine(p.Folder, f));
        p.Transcript.Clear();
        p.UiText = new() { ["stepByStep"] = "Step by step" };
        GuideExporter.ExportAll(p);

        Assert.False(File.Exists(Path.Combine(p.Folder, "untertitel.srt")));
        Assert.False(File.Exists(Path.Combine(p.Folder, "untertitel.vtt")));
        var html = Read("anleitung.html");
        Assert.DoesNotContain("<track", html);
        Assert.Contains("Step by step", html);
        Assert.DoesNotContain("Schritt für Schritt", html);
        Assert.Contains("Selbst ausprobieren", html);   // not translated: German stays
    }

    [Fact]
    public async Task MarkdownListsTheStepsInOrderUnderTheirChapters()
    {
        var path = await ExportService.ExportAsync(p, ExportFormat.Markdown);
        Assert.Equal(Path.Combine(p.Folder, "export", "Kunden_ anlegen_.md"), path);
        var md = File.ReadAllText(path);
        int Pos(string s) => md.IndexOf(s, StringComparison.Ordinal);
        // the step before the first chapter belongs to it, not lost
        Assert.True(Pos("## Anlegen") < Pos("1. Öffnen") && Pos("1. Öffnen") < Pos("2. Klicken") && Pos("2. Klicken") < Pos("## Speichern")
                    && Pos("## Speichern") < Pos("3. Drücken"));
        Assert.Contains("![Schritt 1](<../schritte/001.png>)", md);
    }

    [Fact]
    public async Task WordDocumentIsValidAndHoldsStepsAndImages()
    {
        var path = await ExportService.ExportAsync(p, ExportFormat.Word);
        using var doc = WordprocessingDocument.Open(path, false);
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        var text = doc.MainDocumentPart!.Document!.Body!.InnerText;
        foreach (var s in p.Steps) Assert.Contains($"{s.Number}. {s.Description}", text);
        Assert.Equal(3, doc.MainDocumentPart.ImageParts.Count());
    }

    [Fact]
    public async Task PresentationIsValidWithATitleSlideAndOneSlidePerStep()
    {
        var path = await ExportService.ExportAsync(p, ExportFormat.PowerPoint);
        using var doc = PresentationDocument.Open(path, false);
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        var pres = doc.PresentationPart!;
        var slides = pres.Presentation!.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => (SlidePart)pres.GetPartById(id.RelationshipId!)).ToList();
        Assert.Equal(4, slides.Count);
        Assert.Contains("Kunden: anlegen?", slides[0].Slide!.InnerText);
        for (int i = 0; i < 3; i++)
        {
            Assert.Contains(p.Steps[i].Description, slides[i + 1].Slide!.InnerText);
            Assert.Single(slides[i + 1].ImageParts);
        }
    }

    [Fact]
    public async Task ScormPackageListsItsFilesAndCarriesTheQuiz()
    {
        var path = await ExportService.ExportAsync(p, ExportFormat.Scorm);
        using var zip = ZipFile.OpenRead(path);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "index.html", "imsmanifest.xml", "video.mp4", "mitmachen.html", "schritte/001.png", "schritte/003.png" });
        using var manifest = new StreamReader(zip.GetEntry("imsmanifest.xml")!.Open());
        var xml = manifest.ReadToEnd();
        foreach (var name in names.Where(n => n != "imsmanifest.xml")) Assert.Contains($"<file href=\"{name}\"/>", xml);
        using var index = new StreamReader(zip.GetEntry("index.html")!.Open());
        Assert.Contains("const QUIZ = [{\"q\":\"Womit speichern Sie?\"", index.ReadToEnd());
    }
}
