using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class SpeechTests
{
    private const string Script = "# Anmelden\r\n\r\nÖffnen Sie „Talvovio“, dann klicken Sie auf Start.\n   \nDie E-Mail-Adresse ist Pflicht!\n#Kein Kapitel";

    [Fact]
    public void ScriptDocumentSplitsHeadingsParagraphsAndWords()
    {
        var doc = new ScriptDocument(Script);

        Assert.Equal([("Anmelden", true), ("Öffnen Sie „Talvovio“, dann klicken Sie auf Start.", false),
                      ("Die E-Mail-Adresse ist Pflicht!", false), ("#Kein Kapitel", false)],
            doc.Blocks.Select(b => (b.Text, b.IsHeading)));
        Assert.Equal([(0, 1), (1, 8), (9, 4), (13, 2)], doc.Blocks.Select(b => (b.FirstToken, b.TokenCount)));
        foreach (var t in doc.Tokens) Assert.Equal(t.Word, doc.Blocks[t.Block].Text.Substring(t.Start, t.Length));
        Assert.Equal(["Öffnen", "Sie", "Talvovio", "dann"], doc.Tokens.Skip(1).Take(4).Select(t => t.Word));
        Assert.Equal("E-Mail-Adresse", doc.Tokens[10].Word);
        Assert.Empty(new ScriptDocument("  \n").Blocks);
    }

    [Fact]
    public void AlignerFollowsTheReaderPastMisheardWordsButNotElsewhere()
    {
        var doc = new ScriptDocument("Klicken Sie auf die Schaltfläche Speichern.\nDann schließen Sie das Fenster und öffnen die Liste.");
        var aligner = new ScriptAligner(doc.Tokens);

        Assert.True(aligner.Update("klicken"));
        Assert.Equal(1, aligner.Position);
        Assert.True(aligner.Update("klicken sie auf die"));
        Assert.Equal(4, aligner.Position);
        Assert.True(aligner.Update("klicken sie auf die schalt flaeche speichern"));   // misheard word skipped
        Assert.Equal(6, aligner.Position);
        Assert.False(aligner.Update("heute ist schönes Wetter draußen"));               // unrelated speech
        Assert.False(aligner.Update("klicken sie auf die"));                            // already read: never back
        Assert.Equal(6, aligner.Position);
        Assert.True(aligner.Update("dann SCHLIESSEN sie"));                              // case and ß ignored
        Assert.Equal(9, aligner.Position);

        aligner.JumpTo(2);
        Assert.Equal(2, aligner.Position);
        aligner.JumpTo(99);
        Assert.Equal(doc.Tokens.Count, aligner.Position);
    }

    [Fact]
    public void RefineMovesSegmentEdgesOntoTheSpeechAndLeavesSilenceAlone()
    {
        const int rate = 16000;
        var samples = new short[7 * rate];
        foreach (var (from, to) in new[] { (1.0, 2.5), (4.0, 5.0) })
            for (int i = (int)(from * rate); i < (int)(to * rate); i++) samples[i] = (short)(i % 16 < 8 ? 8000 : -8000);
        var wav = Path.GetTempFileName();
        File.WriteAllBytes(wav, new Pcm(samples, rate).ToWav());
        var segments = new List<TranscriptSegment>
        {
            new(TimeSpan.Zero, TimeSpan.FromSeconds(3), "Erster Satz."),
            new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6), "Zweiter Satz."),
            new(TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(7), "Stille."),
        };
        try
        {
            var refined = SpeechTiming.Refine(segments, wav);

            Assert.Equal(segments.Select(s => s.Text), refined.Select(s => s.Text));
            Assert.Equal((0.9, 2.7), (refined[0].Start.TotalSeconds, refined[0].End.TotalSeconds), new Near());
            Assert.Equal((3.9, 5.2), (refined[1].Start.TotalSeconds, refined[1].End.TotalSeconds), new Near());
            Assert.Equal(segments[2], refined[2]);
        }
        finally { File.Delete(wav); }
    }

    private sealed class Near : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 0.03 && Math.Abs(a.Item2 - b.Item2) < 0.03;
        public int GetHashCode((double, double) obj) => 0;
    }

    [Fact]
    public void AssignToStepsGivesEachStepWhatWasSaidAroundIt()
    {
        var p = new RecordingProject();
        p.Steps.Add(new GuideStep { Number = 1, Time = TimeSpan.FromSeconds(5) });
        p.Steps.Add(new GuideStep { Number = 2, Time = TimeSpan.FromSeconds(12) });
        p.Steps.Add(new GuideStep { Number = 3, Time = TimeSpan.FromSeconds(30), Spoken = "alt" });
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), "Zuerst öffnen."));
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(6.5), "Hier klicken."));
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(10), "Dann weiter."));
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(42), "Fertig."));

        Transcriber.AssignToSteps(p);

        Assert.Equal(["Zuerst öffnen. Hier klicken.", "Dann weiter.", "Fertig."], p.Steps.Select(s => s.Spoken));
    }
}
