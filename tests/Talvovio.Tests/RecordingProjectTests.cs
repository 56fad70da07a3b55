using Talvovio.Models;

namespace Talvovio.Tests;

public sealed class RecordingProjectTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "talvovio-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void SavedFolderLoadsBackWithEverythingTheReviewShows()
    {
        var p = new RecordingProject { Folder = folder, Title = "Kunden anlegen", Intro = "Kurz erklärt.", Duration = TimeSpan.FromSeconds(95) };
        p.Steps.Add(new GuideStep
        {
            Number = 1, Time = TimeSpan.FromSeconds(4.5), Kind = StepKind.Typing, Description = "Geben Sie die E-Mail-Adresse ein.",
            MaskedAs = "die E-Mail-Adresse", ImageFile = "schritte/001.png", ImagePath = "/anzeige/001.png",
        });
        p.Chapters.Add(new ChapterMark { Time = TimeSpan.FromSeconds(3), Title = "Start", IsAuto = true });
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), "Hallo zusammen."));
        p.Quiz.Add(new QuizQuestion("Was zuerst?", ["Speichern", "Öffnen"], 1, null));
        p.Narration.Add(new NarrationSegment { Start = TimeSpan.FromSeconds(2), Text = "Wir beginnen." });
        p.Save();

        var copy = Path.Combine(Path.GetTempPath(), "talvovio-test-" + Guid.NewGuid().ToString("N"));
        Directory.Move(folder, copy);
        try
        {
            var back = RecordingProject.Load(copy);
            Assert.Equal(copy, back.Folder);
            Assert.Equal(Path.Combine(copy, "video.mp4"), back.VideoPath);
            Assert.Equal(("Kunden anlegen", "Kurz erklärt.", TimeSpan.FromSeconds(95)), (back.Title, back.Intro, back.Duration));
            var step = Assert.Single(back.Steps);
            Assert.Equal((StepKind.Typing, TimeSpan.FromSeconds(4.5), "die E-Mail-Adresse", "schritte/001.png"),
                (step.Kind, step.Time, step.MaskedAs, step.ImageFile));
            Assert.Null(step.ImagePath);
            Assert.Equal(("Start", true, "0:03"), (back.Chapters[0].Title, back.Chapters[0].IsAuto, back.Chapters[0].TimeText));
            Assert.Equal(p.Transcript, back.Transcript);
            Assert.Equal(["Speichern", "Öffnen"], back.Quiz[0].Options);
            Assert.Equal(1, back.Quiz[0].Answer);
            Assert.Equal((TimeSpan.FromSeconds(2), "Wir beginnen."), (back.Narration[0].Start, back.Narration[0].Text));
            Assert.Contains("\"Kind\": \"Typing\"", File.ReadAllText(Path.Combine(copy, RecordingProject.FileName)));
        }
        finally { Directory.Delete(copy, true); }
    }

    [Theory]
    [InlineData(StepKind.Click, "Speichern", "Schaltfläche", null, "Klicken Sie auf „Speichern“ (Schaltfläche).")]
    [InlineData(StepKind.RightClick, null, null, null, "Klicken Sie mit der rechten Maustaste auf die markierte Stelle.")]
    [InlineData(StepKind.DoubleClick, "Bericht.docx", null, null, "Doppelklicken Sie auf „Bericht.docx“.")]
    [InlineData(StepKind.Typing, "Name", "Eingabefeld", "Max", "Geben Sie „Max“ in „Name“ (Eingabefeld) ein.")]
    [InlineData(StepKind.Typing, null, null, "Max", "Geben Sie „Max“ ein.")]
    public void RegenerateWritesTheRecorderSentence(StepKind kind, string? name, string? type, string? typed, string expected)
    {
        var s = new GuideStep { Kind = kind, ElementName = name, ElementType = type, TypedText = typed };
        s.Regenerate();
        Assert.Equal(expected, s.Description);
    }

    [Fact]
    public void RegenerateNeverSpellsOutProtectedInput()
    {
        var password = new GuideStep { Kind = StepKind.Typing, TypedText = "geheim", IsPassword = true };
        var masked = new GuideStep { Kind = StepKind.Typing, MaskedAs = "die E-Mail-Adresse" };
        var shortcut = new GuideStep { Kind = StepKind.Shortcut, KeyCombo = "Strg + S" };
        foreach (var s in new[] { password, masked, shortcut }) s.Regenerate();
        Assert.Equal("Geben Sie Ihr Kennwort ein.", password.Description);
        Assert.Equal("Geben Sie die E-Mail-Adresse ein.", masked.Description);
        Assert.Equal("Drücken Sie Strg + S.", shortcut.Description);
    }
}
