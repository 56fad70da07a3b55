/*
 * Builds spoken narration sections from a guide's steps, has an ITtsEngine voice them, places them
 * on the video timeline and renders a WAV background track into the MP4 with
 * Windows.Media.Editing. FromGuide produces the sections, and SynthesizeAsync returns
 * PlacedSegments with final start times and fit notes. Mix and Subtitles both work from those
 * placements, one producing a single PCM track and the other timed captions. MixIntoVideoAsync
 * reads the audio from AudioName in the project folder and renders from the copy named
 * NoNarrationName, which Remove restores and RefreshAfterVideoChangeAsync discards before
 * re-mixing.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.RegularExpressions;

using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Erzeugt aus den Schritten einer Anleitung Sprechabschnitte, gibt sie einer Sprachausgabe
/// und mischt das Ergebnis per Windows-Media-Editor als Hintergrundton in das Video.
/// Dauer bleibt immer die des Videos.
/// </summary>
public static class NarrationService
{
    /// <summary>
    /// Name of the copy of the video without narration, kept in the project folder;
    /// MixIntoVideoAsync renders from it and Remove copies it back over the video.
    /// </summary>
    public const string NoNarrationName = "video_ohne_vertonung.mp4";
    public const string AudioName = "vertonung.wav";
    /// <summary>Samplingrate der gemischten Vertonung.</summary>
    public const int MixRate = 24000;
    /// <summary>Sprechtempo zur Berechnung des Zeitbedarfs (Wörter je Sekunde).</summary>
    public const double WordsPerSecond = 2.2;
    /// <summary>Mindestpause zwischen zwei Sprechabschnitten.</summary>
    private static readonly TimeSpan Gap = TimeSpan.FromSeconds(0.2);

    /// <summary>Typangaben in Klammern wie „(Schaltfläche)“, die beim Sprechen wegfallen.</summary>
    private static readonly Regex TypeNote = new(@"\s*\((Schaltfläche|Menüpunkt|Registerkarte|Link|Eintrag|Kontrollkästchen|Optionsfeld|Auswahlliste|Symbol|Eingabefeld|Textbereich|Bearbeiten)\)");

    /// <summary>
    /// The first section always starts at zero with the intro or a fallback sentence from the
    /// title. Each step with a description starts 0.8 s before its time, clamped at zero. Example:
    /// steps at 3.0 s and 4.0 s give starts 2.2 s and 3.2 s; since 3.2 − 2.2 &lt; 1.5 s, the second
    /// text is appended to the first section.
    /// </summary>
    public static List<NarrationSegment> FromGuide(RecordingProject p, IReadOnlyList<GuideStep> steps, string title, string intro)
    {
        _ = p;
        List<NarrationSegment> list =
        [
            new NarrationSegment { Start = TimeSpan.Zero, Text = !string.IsNullOrWhiteSpace(intro) ? intro.Trim() : $"In diesem Video sehen Sie: {title}." }
        ];
        foreach (GuideStep s in steps.OrderBy(s => s.Time))
        {
            if (string.IsNullOrWhiteSpace(s.Description)) continue;
            TimeSpan begin = s.Time - TimeSpan.FromSeconds(0.8);
            if (begin < TimeSpan.Zero) begin = TimeSpan.Zero;
            // The Count > 1 check keeps step text from being appended to the intro section; steps
            // close to the intro still get their own section.
            if (begin - list[^1].Start < TimeSpan.FromSeconds(1.5) && list.Count > 1) { list[^1].Text += " " + s.Description; continue; }
            // Starts stay at least 0.5 s apart, which only matters right after the intro: a step
            // at 0.5 s begins at 0 and is pushed to 0.5 s.
            list.Add(new NarrationSegment { Start = begin < list[^1].Start + TimeSpan.FromSeconds(0.5) ? list[^1].Start + TimeSpan.FromSeconds(0.5) : begin, Text = s.Description });
        }
        return list;
    }

    /// <summary>Typangaben weglassen und Tastenkürzel ausschreiben, damit die Stimme natürlich spricht.</summary>
    public static string SpeechText(string text)
    {
        string t = TypeNote.Replace(text, "");
        t = Regex.Replace(t, @"\bStrg\b", "Steuerung");
        t = Regex.Replace(t, @"\bEntf\b", "Entfernen");
        t = Regex.Replace(t, @"\bEsc\b", "Escape");
        t = t.Replace(" + ", " plus ").Replace("[…]", "…");
        // Splitting with a null separator splits on any whitespace, so rejoining collapses runs of
        // spaces and trims both ends.
        return string.Join(' ', t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Abschnitte vertonen und zum Einbau planen.</summary>
    public static async Task<List<PlacedSegment>> SynthesizeAsync(IReadOnlyList<NarrationSegment> segments, ITtsEngine engine, TtsVoice voice, double rate, TimeSpan videoLength, IProgress<double>? progress, CancellationToken ct)
    {
        // Blank sections are dropped and the rest sorted by start; texts and audio are then
        // indexed in step with this list.
        List<NarrationSegment> ordered = segments.Where(s => !string.IsNullOrWhiteSpace(s.Text)).OrderBy(s => s.Start).ToList();
        if (ordered.Count == 0) return [];
        List<string> texts = ordered.Select(s => SpeechText(s.Text)).ToList();

        // Synthesis progress is mapped onto 0 to 0.85 of the overall progress; the rest covers
        // re-synthesis and placement.
        List<Pcm> audio = await engine.SynthesizeAsync(texts, voice, rate, new Progress<int>(n => progress?.Report(0.85 * n / ordered.Count)), ct);

        // Abschnitte, die weiter reichen als bis zum nächsten Start (bzw. zum Videoende), etwas schneller sprechen.
        for (int i = 0; i < ordered.Count; i++)
        {
            // Available time runs to the next section's start, or to the video end for the last
            // one, minus the minimum gap.
            TimeSpan avail = (i + 1 < ordered.Count ? ordered[i + 1].Start : videoLength) - ordered[i].Start - Gap;
            // Windows under 0.8 s are left alone, as is audio that overruns its window by at most
            // 3 %.
            if (avail < TimeSpan.FromSeconds(0.8) || audio[i].Duration <= avail * 1.03) continue;
            // The speed-up is capped at 1.2 × rate. Example: rate 1.0, 5 s of audio in a 4 s
            // window gives 1.25, capped to 1.2; 4.2 s in 4 s gives 1.05.
            double needed = Math.Min(rate * 1.2, rate * audio[i].Duration.TotalSeconds / avail.TotalSeconds);
            if (needed < rate * 1.03) continue;
            ct.ThrowIfCancellationRequested();
            // The faster version replaces the first one and can still be longer than the window;
            // placement below handles that.
            audio[i] = (await engine.SynthesizeAsync(new[] { texts[i] }, voice, needed, null, ct))[0];
        }
        progress?.Report(0.95);

        List<PlacedSegment> placed = [];
        TimeSpan nextFree = TimeSpan.Zero;
        for (int i = 0; i < ordered.Count; i++)
        {
            NarrationSegment s = ordered[i];
            // A section never starts before the previous one's end plus the gap. Example: the
            // previous one ends at 6.0 s and this one is planned for 5.5 s, so it starts at 6.2 s.
            TimeSpan at = i > 0 && s.Start < nextFree + Gap ? nextFree + Gap : s.Start;
            PlacedSegment ps = new(s, at, audio[i]);
            TimeSpan limit = i + 1 < ordered.Count ? ordered[i + 1].Start : videoLength;
            // A section counts as too long if it ends more than 0.1 s past the next planned start,
            // or at all past the video end.
            s.TooLong = ps.End > limit + TimeSpan.FromSeconds(0.1) || ps.End > videoLength;
            // Note precedence: running past the video end, then overrunning the next start, then a
            // delayed start over 0.3 s, else just the duration.
            s.Fit = ps.End > videoLength ? $"⚠ endet {(ps.End - videoLength).TotalSeconds:0.0} s nach dem Video – bitte kürzen"
                  : s.TooLong ? $"⚠ {(ps.End - limit).TotalSeconds:0.0} s zu lang – der nächste Abschnitt rückt nach hinten"
                  : at > s.Start + TimeSpan.FromSeconds(0.3) ? $"✓ {audio[i].Duration.TotalSeconds:0.0} s · beginnt {(at - s.Start).TotalSeconds:0.0} s später"
                  : $"✓ {audio[i].Duration.TotalSeconds:0.0} s";
            placed.Add(ps);
            // Delays cascade, because each following section is placed relative to this end.
            nextFree = ps.End;
        }
        progress?.Report(1);
        return placed;
    }

    /// <summary>Ganze Spur als einheitliches PCM: Abschnitte an ihrer Startzeit eingebettet, alles andere still.</summary>
    public static Pcm Mix(IReadOnlyList<PlacedSegment> placed, TimeSpan length)
    {
        // The track length truncates to whole samples; everything not covered by a section stays
        // zero, which is silence.
        int total = (int)(length.TotalSeconds * MixRate);
        short[] track = new short[total];
        foreach (var ps in placed)
        {
            // Each section is resampled to MixRate so sample offsets line up with the track.
            short[] src = ps.Audio.Resample(MixRate).Samples;
            int at = (int)(ps.Start.TotalSeconds * MixRate);
            // Samples past the track end are dropped, and negative positions are skipped.
            for (int k = 0; k < src.Length && at + k < total; k++)
            {
                if (at + k < 0) continue;
                // Overlapping sections are summed and clamped instead of wrapping: 30000 + 10000
                // becomes 32767.
                track[at + k] = (short)Math.Clamp(track[at + k] + src[k], short.MinValue, short.MaxValue);
            }
        }
        return new Pcm(track, MixRate);
    }

    /// <summary>Untertitel-Spuren: jeder Abschnitt in seinem Zeitfenster, die Zeit nach Textlänge aufgeteilt.</summary>
    public static List<TranscriptSegment> Subtitles(IReadOnlyList<PlacedSegment> placed, TimeSpan videoLength)
    {
        const int maxChars = 110;
        List<TranscriptSegment> subs = [];
        foreach (var ps in placed)
        {
            // Sections are split into sentences, then sentences longer than 110 characters are
            // split further.
            List<string> pieces = Sentences(ps.Segment.Text).SelectMany(s => SplitLong(s, maxChars)).ToList();
            // The minimum of 1 avoids division by zero when every piece is empty.
            double total = Math.Max(1, pieces.Sum(x => x.Length));
            TimeSpan t = ps.Start;
            foreach (string piece in pieces)
            {
                // Each piece gets a share of the spoken duration proportional to its length: 6 s
                // of audio over pieces of 40 and 20 characters gives 4 s and 2 s.
                TimeSpan len = TimeSpan.FromSeconds(ps.Audio.Duration.TotalSeconds * piece.Length / total);
                // Cues are cut at the video end, and pieces starting at or after it are dropped.
                TimeSpan end = t + len > videoLength ? videoLength : t + len;
                if (end > t) subs.Add(new TranscriptSegment(t, end, piece));
                t += len;
            }
        }
        return subs;
    }

    /// <summary>
    /// Splits after . ! ? or … followed by whitespace, keeping the punctuation with the sentence.
    /// </summary>
    private static IEnumerable<string> Sentences(string text) => Regex.Split(text.Trim(), @"(?<=[.!?…])\s+").Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Prefers the last ", " at or before index max, unless it lies before max/3, then falls back
    /// to the last space. If neither is found, the rest is returned whole even if it exceeds max.
    /// </summary>
    private static IEnumerable<string> SplitLong(string s, int max)
    {
        while (s.Length > max)
        {
            int cut = s.LastIndexOf(", ", Math.Min(s.Length - 1, max), StringComparison.Ordinal);
            if (cut < max / 3) cut = s.LastIndexOf(' ', Math.Min(s.Length - 1, max));
            if (cut <= 0) break;
            // Cutting at cut + 1 keeps the comma with the first piece.
            yield return s[..(cut + 1)].Trim();
            s = s[(cut + 1)..].Trim();
        }
        if (s.Length > 0) yield return s;
    }

    /// <summary>Länge eines Videos laut Medienbibliothek.</summary>
    public static async Task<TimeSpan> VideoLengthAsync(string path)
    {
        var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var clip = await global::Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
        return clip.OriginalDuration;
    }

    /// <summary>Hat das Video bereits eine eingebettete Tonspur? (Aufnahme hatte "Ton aufnehmen" aktiv.)</summary>
    public static async Task<bool> HasAudioAsync(string path)
    {
        var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var clip = await global::Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
        return clip.EmbeddedAudioTracks.Count > 0;
    }

    /// <summary>Video + Vertonung neu mischen: Originaltonspur leiser/stumm, Vertonung darueber.</summary>
    public static async Task MixIntoVideoAsync(RecordingProject p, int framerate, IProgress<double>? progress)
    {
        string backup = Path.Combine(p.Folder, NoNarrationName);
        // The copy is made only once, so repeated mixes start from the unnarrated video rather
        // than stacking narration.
        if (!File.Exists(backup)) File.Copy(p.VideoPath, backup);
        string wav = Path.Combine(p.Folder, AudioName);

        var sourceFile = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(backup);
        var videoProps = await sourceFile.Properties.GetVideoPropertiesAsync();
        var clip = await global::Windows.Media.Editing.MediaClip.CreateFromFileAsync(sourceFile);
        // Original audio volume is clamped to 0..1, where 0 mutes it under the narration.
        clip.Volume = Math.Clamp(p.NarrationOriginalVolume, 0, 1);

        var composition = new global::Windows.Media.Editing.MediaComposition();
        composition.Clips.Add(clip);
        composition.BackgroundAudioTracks.Add(await global::Windows.Media.Editing.BackgroundAudioTrack.CreateFromFileAsync(await global::Windows.Storage.StorageFile.GetFileFromPathAsync(wav)));

        var profile = global::Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(global::Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p);
        // Width and height are rounded down to even values, at least 2: 1365 becomes 1364.
        profile.Video.Width = Math.Max(2u, videoProps.Width & ~1u);
        profile.Video.Height = Math.Max(2u, videoProps.Height & ~1u);
        profile.Video.FrameRate.Numerator = (uint)Math.Max(1, framerate);
        profile.Video.FrameRate.Denominator = 1;
        // Bitrate is 1.5 × the source's, or 4 Mbit/s when unknown, clamped to 2–16 Mbit/s: a 12
        // Mbit/s source gives 18, capped to 16.
        profile.Video.Bitrate = (uint)Math.Clamp(videoProps.Bitrate > 0 ? videoProps.Bitrate * 3 / 2 : 4_000_000, 2_000_000, 16_000_000);

        var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(p.Folder);
        // Rendering goes to a temporary file first, so the video is left untouched if rendering
        // fails.
        var tempFile = await folder.CreateFileAsync("_vertonung_neu.mp4", global::Windows.Storage.CreationCollisionOption.ReplaceExisting);
        var op = composition.RenderToFileAsync(tempFile, global::Windows.Media.Editing.MediaTrimmingPreference.Precise, profile);
        op.Progress = (_, percent) => progress?.Report(percent / 100.0);
        var result = await op;
        if (result != global::Windows.Media.Transcoding.TranscodeFailureReason.None)
        {
            try { File.Delete(tempFile.Path); } catch { }
            throw new InvalidOperationException($"Der Ton konnte nicht ins Video gemischt werden ({result}).");
        }
        File.Copy(tempFile.Path, p.VideoPath, overwrite: true);
        File.Delete(tempFile.Path);
        p.NarrationApplied = true;
    }

    /// <summary>Vertonung entfernen: Originalton wiederherstellen.</summary>
    public static void Remove(RecordingProject p)
    {
        string backup = Path.Combine(p.Folder, NoNarrationName);
        if (File.Exists(backup))
        {
            File.Copy(backup, p.VideoPath, overwrite: true);
            File.Delete(backup);
        }
        // A missing or locked WAV is ignored; the flag is cleared regardless.
        try { File.Delete(Path.Combine(p.Folder, AudioName)); } catch { }
        p.NarrationApplied = false;
    }

    /// <summary>Nach Änderung/Zuschnitt des Videos die Mischung neu aufbauen.</summary>
    public static async Task RefreshAfterVideoChangeAsync(RecordingProject p, int framerate, IProgress<double>? progress)
    {
        // Only re-mixes when narration is applied and its WAV still exists.
        if (!p.NarrationApplied || !File.Exists(Path.Combine(p.Folder, AudioName))) return;
        string backup = Path.Combine(p.Folder, NoNarrationName);
        // Without the old copy, MixIntoVideoAsync copies the current video as the new unnarrated
        // source.
        if (File.Exists(backup)) File.Delete(backup);
        await MixIntoVideoAsync(p, framerate, progress);
    }
}
