using System.Windows.Media.Imaging;
using global::Windows.Foundation;
using global::Windows.Media.Editing;
using global::Windows.Storage;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Rechnet das Branding ins Video ein (Windows-Media-Editor): Rahmen als Hintergrund, das Video
/// an seinem Platz, Logo und Fußzeile darüber. Das Video ohne Branding bleibt als
/// <c>video_ohne_branding.mp4</c> daneben liegen und ist die Grundlage jedes neuen Brandings.
/// </summary>
public static class BrandingCompositor
{
    public const string PristineName = "video_ohne_branding.mp4";

    public static async Task ApplyAsync(string videoPath, BrandingProfile profile, int framerate, IProgress<double>? progress)
    {
        string folder = Path.GetDirectoryName(videoPath)!;
        string pristine = Path.Combine(folder, PristineName);
        if (!File.Exists(pristine)) File.Move(videoPath, pristine);
        string background = Path.Combine(folder, "_branding_rahmen.png"), overlay = Path.Combine(folder, "_branding_logo.png");
        try
        {
            var clip = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(pristine));
            var props = clip.GetVideoEncodingProperties();
            var layout = BrandingRenderer.Layout(profile, (int)props.Width, (int)props.Height);
            SavePng(BrandingRenderer.RenderBackground(profile, layout), background);
            SavePng(BrandingRenderer.RenderOverlay(profile, layout), overlay);

            var composition = new MediaComposition();
            composition.Clips.Add(await MediaClip.CreateFromImageFileAsync(await StorageFile.GetFileFromPathAsync(background), clip.OriginalDuration));
            var layer = new MediaOverlayLayer();
            var v = layout.Video;
            layer.Overlays.Add(new MediaOverlay(clip, new Rect(v.X, v.Y, v.W, v.H), 1.0) { AudioEnabled = true });
            layer.Overlays.Add(new MediaOverlay(await MediaClip.CreateFromImageFileAsync(await StorageFile.GetFileFromPathAsync(overlay), clip.OriginalDuration),
                new Rect(0, 0, layout.CanvasW, layout.CanvasH), 1.0));
            composition.OverlayLayers.Add(layer);

            await VideoCutter.RenderMp4Async(composition, videoPath, (uint)layout.CanvasW, (uint)layout.CanvasH, framerate, props.Bitrate,
                progress, "Das Branding konnte nicht eingerechnet werden");
        }
        finally
        {
            // Ohne Ergebnis bleibt wenigstens das Video ohne Branding an seinem Platz.
            if (!File.Exists(videoPath)) File.Copy(pristine, videoPath);
            foreach (var scratch in new[] { background, overlay })
                try { File.Delete(scratch); } catch { }
        }
    }

    private static void SavePng(BitmapSource image, string path)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        png.Save(file);
    }
}
