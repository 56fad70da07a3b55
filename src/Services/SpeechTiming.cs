using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Die Zeiten der Spracherkennung sind grob. Jeder Satz wird auf die Stelle in seinem Zeitraum
/// gekürzt, an der wirklich gesprochen wird: dort, wo die Lautstärke in kurzen Fenstern über
/// einer aus der Datei gemessenen Schwelle liegt.
/// </summary>
public static class SpeechTiming
{
    private static readonly TimeSpan Lead = TimeSpan.FromSeconds(0.1);
    private static readonly TimeSpan Trail = TimeSpan.FromSeconds(0.2);
    private static readonly TimeSpan Minimum = TimeSpan.FromSeconds(0.7);

    public static List<TranscriptSegment> Refine(List<TranscriptSegment> segments, string wavPath)
    {
        var pcm = Pcm.FromWav(File.ReadAllBytes(wavPath));
        int window = Math.Max(1, pcm.Rate / 50);   // 20 ms
        var energy = new double[pcm.Samples.Length / window];
        for (int w = 0; w < energy.Length; w++)
        {
            double sum = 0;
            for (int i = w * window; i < (w + 1) * window; i++) sum += (double)pcm.Samples[i] * pcm.Samples[i];
            energy[w] = Math.Sqrt(sum / window);
        }
        if (energy.Length == 0) return segments;

        // Schwelle zwischen Grundrauschen und lauter Sprache
        var sorted = energy.Order().ToArray();
        double noise = sorted[sorted.Length / 10], loud = sorted[sorted.Length * 95 / 100];
        if (loud <= noise * 1.5 + 1) return segments;
        double threshold = noise + (loud - noise) * 0.15;
        TimeSpan At(int w) => TimeSpan.FromSeconds(w * window / (double)pcm.Rate);

        var result = new List<TranscriptSegment>(segments.Count);
        for (int s = 0; s < segments.Count; s++)
        {
            var seg = segments[s];
            var limit = s + 1 < segments.Count && segments[s + 1].Start < seg.End ? segments[s + 1].Start : seg.End;
            int from = (int)(seg.Start.TotalSeconds * pcm.Rate / window), to = Math.Min(energy.Length, (int)Math.Ceiling(limit.TotalSeconds * pcm.Rate / window));
            int first = -1, last = -1;
            for (int w = Math.Max(0, from); w < to; w++)
                if (energy[w] >= threshold) { if (first < 0) first = w; last = w; }
            if (first < 0) { result.Add(seg); continue; }

            var start = Max(seg.Start, At(first) - Lead);
            var end = Min(limit, At(last + 1) + Trail);
            if (end - start < Minimum) end = Min(limit, start + Minimum);
            if (end - start < Minimum) start = Max(seg.Start, end - Minimum);
            result.Add(seg with { Start = start, End = end });
        }
        return result;
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
