using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class NarrationServiceTests
{
    private static GuideStep Step(double seconds, string text) => new() { Time = TimeSpan.FromSeconds(seconds), Description = text };

    private static Pcm Tone(double seconds, int rate = 1000, short level = 1000) =>
        new(Enumerable.Repeat(level, (int)(seconds * rate)).ToArray(), rate);

    /// <summary>Speaks every text as a tone of a fixed length, slower rates longer.</summary>
    private sealed class FixedLengthEngine(double seconds) : ITtsEngine
    {
        public Task<List<Pcm>> SynthesizeAsync(IReadOnlyList<string> texts, TtsVoice voice, double rate,
            IProgress<int>? done = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(texts.Select(_ => Tone(seconds / rate)).ToList());
    }

    [Fact]
    public void FromGuideOpensWithTheIntroAndJoinsStepsCloseTogether()
    {
        var steps = new[] { Step(10, "Dritter."), Step(5, "Erster."), Step(6, "Zweiter."), Step(7, " ") };
        var list = NarrationService.FromGuide(new RecordingProject(), steps, "Kunden anlegen", "");

        Assert.Equal("In diesem Video sehen Sie: Kunden anlegen.", list[0].Text);
        Assert.Equal(TimeSpan.Zero, list[0].Start);
        Assert.Equal(["Erster. Zweiter.", "Dritter."], list.Skip(1).Select(s => s.Text));
        Assert.Equal([4.2, 9.2], list.Skip(1).Select(s => Math.Round(s.Start.TotalSeconds, 1)));
    }

    [Fact]
    public void SpeechTextDropsTypeNotesAndSpellsOutKeys()
    {
        Assert.Equal("Klicken Sie auf „Speichern“ und drücken Sie Steuerung plus Entfernen.",
            NarrationService.SpeechText("Klicken Sie auf „Speichern“ (Schaltfläche)  und drücken Sie Strg + Entf."));
        Assert.Equal("Geben Sie … ein.", NarrationService.SpeechText("Geben Sie [\u2026] ein."));
    }

    [Fact]
    public async Task SynthesizeMovesOverlapsBackAndFlagsWhatRunsPastTheVideo()
    {
        var segments = new List<NarrationSegment>
        {
            new() { Start = TimeSpan.Zero, Text = "Eins." },
            new() { Start = TimeSpan.FromSeconds(2), Text = "Zwei." },
            new() { Start = TimeSpan.FromSeconds(5), Text = "" },
        };
        var voice = new TtsVoice("test", "a", "A", "", "de", 0);
        var placed = await NarrationService.SynthesizeAsync(segments, new FixedLengthEngine(3), voice, 1.0,
            TimeSpan.FromSeconds(5), null, default);

        Assert.Equal(2, placed.Count);
        // the first is sped up to fit before the second (at most 1.2×), the second starts after it
        Assert.Equal(2.5, placed[0].Audio.Duration.TotalSeconds, 2);
        Assert.Equal(2.7, placed[1].Start.TotalSeconds, 2);
        Assert.True(segments[0].TooLong);
        Assert.StartsWith("⚠", segments[0].Fit);
        Assert.True(segments[1].Warn);
        Assert.Contains("nach dem Video", segments[1].Fit);
    }

    [Fact]
    public async Task PiperSpeaksAFasterRateWithAGentlerLengthScale()
    {
        // a piper.exe in a private XDG_DATA_HOME that notes its arguments and answers each line with a tone
        var home = Path.Combine(Path.GetTempPath(), "talvovio-piper-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var model = PiperTts.Models[0];
            var exe = Path.Combine(PiperTts.Folder, PiperTts.Engine, "piper.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllBytes(Path.Combine(PiperTts.Folder, model.Id + ".onnx"), []);
            File.WriteAllBytes(Path.Combine(PiperTts.Folder, model.Id + ".onnx.json"), []);
            File.WriteAllBytes(exe + ".wav", Tone(1).ToWav());
            File.WriteAllText(exe, """
                #!/bin/sh
                echo "$@" > "$0.args"
                while IFS= read -r line; do
                  out=${line##*\"output_file\":\"}; out=${out%%\"*}
                  cp "$0.wav" "$out"; echo "$out"
                done
                """);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var audio = await new PiperTts().SynthesizeAsync(["Hallo."], new TtsVoice(PiperTts.Engine, model.Id, "", "", "de", 0), 2.0, null, default);

            Assert.Single(audio);
            var args = File.ReadAllText(exe + ".args").Split(' ');
            // double speed: shorter, but gentler than half the length
            Assert.InRange(double.Parse(args[Array.IndexOf(args, "--length_scale") + 1], System.Globalization.CultureInfo.InvariantCulture), 0.51, 0.99);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void MixPlacesEachSegmentAtItsTimeAndKeepsTheVideoLength()
    {
        var a = new PlacedSegment(new NarrationSegment { Text = "a" }, TimeSpan.FromSeconds(0.5), Tone(1, NarrationService.MixRate, 30000));
        var b = new PlacedSegment(new NarrationSegment { Text = "b" }, TimeSpan.FromSeconds(1), Tone(2, NarrationService.MixRate, 30000));
        var mix = NarrationService.Mix([a, b], TimeSpan.FromSeconds(2));

        int rate = NarrationService.MixRate;
        Assert.Equal(2 * rate, mix.Samples.Length);
        Assert.Equal(0, mix.Samples[rate / 4]);
        Assert.Equal(30000, mix.Samples[rate * 3 / 4]);
        Assert.Equal(short.MaxValue, mix.Samples[rate * 5 / 4]);  // overlap is clipped, not wrapped
        Assert.Equal(30000, mix.Samples[rate * 7 / 4]);
    }

    [Fact]
    public void SubtitlesSplitSentencesAndShareTheSpokenTime()
    {
        var seg = new NarrationSegment { Text = "Kurz. Ein etwas längerer Satz!" };
        var subs = NarrationService.Subtitles([new PlacedSegment(seg, TimeSpan.FromSeconds(10), Tone(3))], TimeSpan.FromSeconds(12));

        Assert.Equal(["Kurz.", "Ein etwas längerer Satz!"], subs.Select(s => s.Text));
        Assert.Equal(TimeSpan.FromSeconds(10), subs[0].Start);
        Assert.Equal(subs[0].End, subs[1].Start);
        Assert.Equal(TimeSpan.FromSeconds(12), subs[1].End);   // cut at the video's end
        Assert.True(subs[0].End - subs[0].Start < subs[1].End - subs[1].Start);
    }
}
