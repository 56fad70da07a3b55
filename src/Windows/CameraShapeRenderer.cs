using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Talvovio.Windows;

/// <summary>
/// Macht aus einem Kamerabild (BGRA) das Overlay für die Aufnahme: mittig auf die Zielgröße
/// zugeschnitten, in Kreis oder abgerundetes Rechteck gefasst, mit weißem Ring, als PNG.
/// </summary>
public sealed class CameraShapeRenderer
{
    private byte[] pixels = [];

    public static double CornerRadius(string shape, double w, double h) =>
        shape == "Rectangle" ? Math.Max(4, h * 0.08) : h / 2;

    public static double RingThickness(double h) => Math.Max(2, Math.Round(h * 0.025));

    public static MemoryStream EmptyPng() => Png(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Pbgra32, null, new byte[4], 4));

    public MemoryStream Render(byte[] bgra, int fw, int fh, int w, int h, string shape)
    {
        if (pixels.Length != w * h * 4) pixels = new byte[w * h * 4];
        // wie UniformToFill: das Kamerabild füllt die Fläche, der Überstand wird mittig abgeschnitten
        double scale = Math.Max((double)w / fw, (double)h / fh);
        double ox = (fw - w / scale) / 2, oy = (fh - h / scale) / 2;
        double radius = Math.Min(CornerRadius(shape, w, h), Math.Min(w, h) / 2.0), ring = RingThickness(h);

        for (int py = 0; py < h; py++)
        {
            int sy = Math.Clamp((int)(oy + (py + 0.5) / scale), 0, fh - 1);
            for (int px = 0; px < w; px++)
            {
                // Abstand zum Rand der abgerundeten Form (negativ innen)
                double qx = Math.Abs(px + 0.5 - w / 2.0) - (w / 2.0 - radius), qy = Math.Abs(py + 0.5 - h / 2.0) - (h / 2.0 - radius);
                double d = Math.Sqrt(Math.Pow(Math.Max(qx, 0), 2) + Math.Pow(Math.Max(qy, 0), 2)) + Math.Min(Math.Max(qx, qy), 0) - radius;
                double alpha = Math.Clamp(0.5 - d, 0, 1), white = Math.Clamp(d + ring + 0.5, 0, 1);
                int sx = Math.Clamp((int)(ox + (px + 0.5) / scale), 0, fw - 1);
                int s = (sy * fw + sx) * 4, o = (py * w + px) * 4;
                for (int c = 0; c < 3; c++)
                    pixels[o + c] = (byte)((bgra[s + c] * (1 - white) + 255 * white) * alpha);
                pixels[o + 3] = (byte)(255 * alpha);
            }
        }
        return Png(BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, w * 4));
    }

    private static MemoryStream Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        return stream;
    }
}
