using global::Windows.Media.Editing;
using global::Windows.Media.MediaProperties;
using global::Windows.Storage;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>Schneidet verworfene Stücke aus dem Video und rechnet Zeiten auf das geschnittene Video um.</summary>
public static class VideoCutter
{
    /// <summary>Die Zeit im geschnittenen Video; <c>null</c>, wenn sie in einem herausgeschnittenen Stück liegt.</summary>
    public static TimeSpan? Map(TimeSpan t, IReadOnlyList<TimeRange> cuts)
    {
        var removed = TimeSpan.Zero;
        foreach (var c in cuts)
        {
            if (t >= c.End) removed += c.Length;
            else if (t >= c.Start) return null;
        }
        return t - removed;
    }

    /// <summary>Behält die Teile zwischen den Schnitten (Windows-Media-Editor) und ersetzt damit das Video.</summary>
    public static async Task CutAsync(string path, IReadOnlyList<TimeRange> cuts, int framerate, IProgress<double>? progress)
    {
        // Aus einer Arbeitskopie schneiden: die Quelle bleibt während des Rechnens geöffnet.
        var original = Path.Combine(Path.GetDirectoryName(path)!, "_ungeschnitten.mp4");
        File.Move(path, original, overwrite: true);
        try
        {
            var source = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(original));
            var length = source.OriginalDuration;
            var composition = new MediaComposition();
            var start = TimeSpan.Zero;
            foreach (var part in cuts.OrderBy(c => c.Start).Append(new TimeRange(length, length)))
            {
                if (part.Start > start && start < length)
                {
                    var clip = source.Clone();
                    clip.TrimTimeFromStart = start;
                    clip.TrimTimeFromEnd = length - (part.Start < length ? part.Start : length);
                    composition.Clips.Add(clip);
                }
                if (part.End > start) start = part.End;
            }
            var props = source.GetVideoEncodingProperties();
            await RenderMp4Async(composition, path, props.Width, props.Height, framerate, props.Bitrate, progress,
                "Die verworfenen Teile konnten nicht herausgeschnitten werden");
        }
        catch
        {
            if (!File.Exists(path)) File.Move(original, path);
            throw;
        }
        try { File.Delete(original); } catch { }
    }

    /// <summary>
    /// Rechnet eine Komposition als MP4 in eine Arbeitsdatei (<c>_</c> vorn) neben <paramref name="target"/>
    /// und ersetzt damit das Ziel; schlägt das fehl, bleibt das Ziel unberührt.
    /// </summary>
    internal static async Task RenderMp4Async(MediaComposition composition, string target, uint width, uint height, int framerate,
        uint sourceBitrate, IProgress<double>? progress, string failure)
    {
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video.Width = Math.Max(2u, width & ~1u);
        profile.Video.Height = Math.Max(2u, height & ~1u);
        profile.Video.FrameRate.Numerator = (uint)Math.Max(1, framerate);
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = (uint)Math.Clamp(sourceBitrate > 0 ? sourceBitrate * 3 / 2 : 6_000_000, 2_000_000, 16_000_000);

        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(target)!);
        var temp = await folder.CreateFileAsync("_" + Path.GetFileNameWithoutExtension(target) + "_neu.mp4", CreationCollisionOption.ReplaceExisting);
        var render = composition.RenderToFileAsync(temp, MediaTrimmingPreference.Precise, profile);
        render.Progress = (_, percent) => progress?.Report(percent / 100.0);
        var result = await render;
        if (result != global::Windows.Media.Transcoding.TranscodeFailureReason.None)
        {
            try { File.Delete(temp.Path); } catch { }
            throw new InvalidOperationException($"{failure} ({result}).");
        }
        File.Move(temp.Path, target, overwrite: true);
    }
}
