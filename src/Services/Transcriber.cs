using System.Text.RegularExpressions;
using Whisper.net;
using Whisper.net.Ggml;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Lokale Spracherkennung (Whisper, Modell "base", rund 141 MB).
/// Audio bleibt beim Nutzer – es wird nichts an einen Dienst geschickt.
/// </summary>
public static class Transcriber
{
    /// <summary>Schätzwert für den Fortschrittsbalken.</summary>
    public const long ApproxModelBytes = 147_951_465;

    public static string ModelPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talvovio", "modelle", "ggml-base.bin");

    public static bool ModelAvailable => File.Exists(ModelPath);

    public static async Task DownloadModelAsync(IProgress<double>? progress,
                                                CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
        var temp = ModelPath + ".download";

        await using (var source = await WhisperGgmlDownloader.Default
            .GetGgmlModelAsync(GgmlType.Base, QuantizationType.NoQuantization, ct))
        await using (var target = File.Create(temp))
        {
            var buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                progress?.Report(Math.Min(0.99, total / (double)ApproxModelBytes));
            }
        }
        File.Move(temp, ModelPath, overwrite: true);
        progress?.Report(1);
    }

    public static async Task<List<TranscriptSegment>> TranscribeAsync(
        string videoPath, IProgress<double>? progress, CancellationToken ct = default)
    {
        var wav = await ExtractAudioAsync(videoPath);
        if (wav is null) return [];
        try
        {
            var result = new List<TranscriptSegment>();
            using var factory = WhisperFactory.FromPath(ModelPath);
            using var processor = factory.CreateBuilder()
                .WithLanguage("de")
                .WithThreads(Math.Max(2, Environment.ProcessorCount - 1))
                .WithProgressHandler(p => progress?.Report(p / 100.0))
                .Build();

            await using var stream = File.OpenRead(wav);
            await foreach (var seg in processor.ProcessAsync(stream, ct))
            {
                var text = Clean(seg.Text);
                if (text.Length > 0)
                    result.Add(new TranscriptSegment(seg.Start, seg.End, text));
            }
            return SpeechTiming.Refine(result, wav);
        }
        finally { try { File.Delete(wav); } catch { } }
    }

    /// <summary>"[Musik]", "(lachen)" usw. sind Hörer-Hinweise, kein Inhalt.</summary>
    private static readonly Regex Noise = new(
        @"^\s*[\[\(\*].*[\]\)\*]\s*$", RegexOptions.Compiled);

    private static string Clean(string text)
    {
        text = text.Trim();
        return Noise.IsMatch(text) ? "" : text;
    }

    /// <summary>
    /// Die Tonspur herausziehen. Wir nehmen dafür die Windows-Bordmittel (MediaTranscoder):
    /// Die kennen jeden Behälter und Tonstrom von selbst, sodass wir nichts zerlegen müssen.
    /// Ausgegeben wird als WAV (PCM) mit 16 kHz und einem Kanal, wie Whisper es haben will.
    /// </summary>
    private static async Task<string?> ExtractAudioAsync(string videoPath)
    {
        var input = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(videoPath);
        var temp = await global::Windows.Storage.StorageFolder
            .GetFolderFromPathAsync(Path.GetTempPath());
        var output = await temp.CreateFileAsync(
            $"talvovio-{Guid.NewGuid():N}.wav",
            global::Windows.Storage.CreationCollisionOption.ReplaceExisting);

        var profile = global::Windows.Media.MediaProperties.MediaEncodingProfile
            .CreateWav(global::Windows.Media.MediaProperties.AudioEncodingQuality.Low);
        profile.Audio = global::Windows.Media.MediaProperties.AudioEncodingProperties
            .CreatePcm(16_000, 1, 16);
        profile.Video = null;

        var result = await new global::Windows.Media.Transcoding.MediaTranscoder()
            .PrepareFileTranscodeAsync(input, output, profile);
        if (!result.CanTranscode)
        {
            await output.DeleteAsync();
            return null; // kein Ton in der Datei (oder ein unbekanntes Format)
        }

        await result.TranscodeAsync();
        return output.Path;
    }

    /// <summary>
    /// Jeden erkannten Satz dem ersten Schritt zuordnen, der höchstens eine Sekunde vor
    /// seiner Mitte liegt; was danach kommt, geht an den letzten Schritt.
    /// </summary>
    public static void AssignToSteps(RecordingProject p)
    {
        var steps = p.Steps.OrderBy(s => s.Time).ToList();
        if (steps.Count == 0) return;

        var spoken = steps.ToDictionary(s => s, _ => new List<string>());
        foreach (var seg in p.Transcript)
        {
            var mid = seg.Start + (seg.End - seg.Start) / 2;
            var step = steps.FirstOrDefault(s => s.Time >= mid - TimeSpan.FromSeconds(1)) ?? steps[^1];
            spoken[step].Add(seg.Text);
        }

        foreach (var step in steps)
        {
            var text = string.Join(" ", spoken[step]).Trim();
            step.Spoken = text.Length == 0 ? null
                        : text.Length > 500 ? text[..499] + "…"
                        : text;
        }
    }
}
