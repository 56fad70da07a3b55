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
        var source = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(path));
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
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video.Width = Math.Max(2u, props.Width & ~1u);
        profile.Video.Height = Math.Max(2u, props.Height & ~1u);
        profile.Video.FrameRate.Numerator = (uint)Math.Max(1, framerate);
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = (uint)Math.Clamp(props.Bitrate > 0 ? props.Bitrate * 3 / 2 : 6_000_000, 2_000_000, 16_000_000);

        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)!);
        var temp = await folder.CreateFileAsync("_geschnitten.mp4", CreationCollisionOption.ReplaceExisting);
        var render = composition.RenderToFileAsync(temp, MediaTrimmingPreference.Precise, profile);
        render.Progress = (_, percent) => progress?.Report(percent / 100.0);
        var result = await render;
        if (result != global::Windows.Media.Transcoding.TranscodeFailureReason.None)
        {
            try { File.Delete(temp.Path); } catch { }
            throw new InvalidOperationException($"Die verworfenen Teile konnten nicht herausgeschnitten werden ({result}).");
        }
        File.Move(temp.Path, path, overwrite: true);
    }
}
