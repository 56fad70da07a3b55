using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Storage;

namespace Talvovio.Services;

/// <summary>
/// Extrait des miniatures d'une vidéo À DES INSTANTS PRÉCIS via le système
/// (Windows.Media.Editing.MediaComposition, aucun binaire à embarquer).
/// Sert à monter une enquête qui SUIT LE DÉROULEMENT : au lieu de quelques
/// images réparties aveuglément, on prend un plan au moment où chaque
/// action est enregistrée dans le journal.
/// Les miniatures sont produites avec une largeur maximale (maxWidth),
/// le rapport largeur/hauteur de la source étant conservé.
/// </summary>
public static class VideoFrames
{
    public static async Task<List<(TimeSpan At, byte[] Jpeg)>> GrabAsync(
        string videoPath, IReadOnlyList<TimeSpan> times, int maxWidth = 1024)
    {
        var file = await StorageFile.GetFileFromPathAsync(videoPath);
        var clip = await MediaClip.CreateFromFileAsync(file);

        // Aspect ratio de la source, mis à l'échelle sur maxWidth
        var props = clip.GetVideoEncodingProperties();
        var scale = Math.Min(1.0, maxWidth / (double)Math.Max(1u, props.Width));
        int w = Math.Max(2, (int)(props.Width * scale));
        int h = Math.Max(2, (int)(props.Height * scale));

        // Composition à un seul clip pour utiliser GetThumbnailAsync
        var comp = new MediaComposition();
        comp.Clips.Add(clip);
        // Dernier instant exploitable : juste avant la fin du clip
        var maxAt = clip.OriginalDuration - TimeSpan.FromSeconds(0.2);

        var outFrames = new List<(TimeSpan, byte[])>();
        foreach (var t0 in times)
        {
            var at = t0 < TimeSpan.Zero ? TimeSpan.Zero : (t0 > maxAt ? maxAt : t0);

            using var img = await comp.GetThumbnailAsync(at, w, h, VideoFramePrecision.NearestFrame);
            using var stream = img.AsStreamForRead();

            var dec = BitmapDecoder.Create(stream, BitmapCreateOptions.None,
                                           BitmapCacheOption.OnLoad);
            var jpeg = new JpegBitmapEncoder { QualityLevel = 82 };
            jpeg.Frames.Add(BitmapFrame.Create(dec.Frames[0]));
            using var ms = new MemoryStream();
            jpeg.Save(ms);
            outFrames.Add((at, ms.ToArray()));
        }
        return outFrames;
    }

    /// <summary>
    /// Choisit jusqu'à <paramref name="max" /> instants : un par action
    /// enregistrée, chaque gros trou entre deux instants étant comblé par des
    /// instants intermédiaires toutes les 8 s (pour voir l'attente entre deux
    /// étapes), plus l'image sur laquelle la mission se termine. Quand
    /// l'enregistrement est riche, on en retient un nombre réparti régulièrement.
    /// Chaque instant est espacé de plus de 1,5 s du précédent : une vidéo
    /// accélérée peut empiler des actions à quelques centièmes de seconde près,
    /// et des miniatures quasi identiques n'apportent rien à l'analyse.
    /// </summary>
    public static List<TimeSpan> PickTimes(
        IEnumerable<TimeSpan> stepTimes, TimeSpan length, int max = 24)
    {
        var all = new List<TimeSpan> { TimeSpan.FromSeconds(Math.Min(1, length.TotalSeconds / 2)) };
        foreach (var t in stepTimes.OrderBy(t => t))
            if (t > all[all.Count - 1] + TimeSpan.FromSeconds(1.5)) all.Add(t);

        var withGaps = new List<TimeSpan>();
        for (int i = 0; i < all.Count; i++)
        {
            withGaps.Add(all[i]);
            var next = i + 1 < all.Count ? all[i + 1] : length - TimeSpan.FromSeconds(1);
            for (var g = all[i] + TimeSpan.FromSeconds(8); g < next - TimeSpan.FromSeconds(3);
                 g += TimeSpan.FromSeconds(8))
                withGaps.Add(g);
        }
        // toujours l'image finale,
        // pour que l'IA constate que la mission a réussi
        if (length.TotalSeconds > 4 && withGaps[^1] < length - TimeSpan.FromSeconds(3))
            withGaps.Add(length - TimeSpan.FromSeconds(1));

        if (withGaps.Count <= max) return withGaps;
        return Enumerable.Range(0, max)
            .Select(i => withGaps[(int)Math.Round(i * (withGaps.Count - 1) / (double)(max - 1))])
            .Distinct().ToList();
    }
}
