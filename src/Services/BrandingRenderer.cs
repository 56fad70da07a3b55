using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talvovio.Models;
using Talvovio.Native;

namespace Talvovio.Services;

/// <summary>Wo das Video auf der Bildfläche des gebrandeten Videos liegt.</summary>
public sealed record BrandingLayout(int CanvasW, int CanvasH, PxRect Video, PxRect Footer);

/// <summary>
/// Zeichnet das Branding: den Rahmen als Farbverlauf hinter dem Video und darüber Logo bzw.
/// Wasserzeichen und die Fußzeile. Die Bildfläche behält die Größe des Videos.
/// </summary>
public static class BrandingRenderer
{
    /// <summary>"#RGB", "#RRGGBB" oder "#AARRGGBB"; sonst <paramref name="fallback"/>.</summary>
    public static Color ParseColor(string? hex, Color fallback)
    {
        var h = hex?.Trim().TrimStart('#') ?? "";
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length == 6) h = "FF" + h;
        return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : fallback;
    }

    public static BrandingLayout Layout(BrandingProfile b, int w, int h)
    {
        int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        int cw = Even(w), ch = Even(h);
        double share = b.FrameSize switch { "Small" => 0.03, "Medium" => 0.06, "Large" => 0.09, _ => 0 };
        int footer = b.Footer ? Even(Math.Max(24, ch * 0.05)) : 0;
        if (share == 0)
            return new BrandingLayout(cw, ch, new PxRect(0, 0, cw, ch), new PxRect(0, ch - footer, cw, footer));

        int margin = Even(Math.Min(cw, ch) * share);
        double scale = Math.Min((cw - 2.0 * margin) / w, (ch - 2.0 * margin - footer) / h);
        int vw = Even(w * scale), vh = Even(h * scale);
        int x = Even((cw - vw) / 2.0), y = Even(margin + (ch - 2 * margin - footer - vh) / 2.0);
        return new BrandingLayout(cw, ch, new PxRect(x, y, vw, vh), new PxRect(0, y + vh, cw, ch - y - vh));
    }

    /// <summary>Der Rahmen: ein Verlauf von Farbe 1 nach Farbe 2 über die ganze Fläche.</summary>
    public static BitmapSource RenderBackground(BrandingProfile b, BrandingLayout l) => Render(l, dc =>
        dc.DrawRectangle(Gradient(b), null, new Rect(0, 0, l.CanvasW, l.CanvasH)));

    /// <summary>Der Verlauf der Markenfarben, wie Rahmen sowie Vor- und Abspann ihn zeigen.</summary>
    public static LinearGradientBrush Gradient(BrandingProfile b) =>
        new(ParseColor(b.Color1, Colors.SlateBlue), ParseColor(b.Color2, Colors.DarkOrange), 35);

    /// <summary>Durchsichtige Fläche mit Logo oder Wasserzeichen und der Fußzeile.</summary>
    public static BitmapSource RenderOverlay(BrandingProfile b, BrandingLayout l) => Render(l, dc =>
    {
        var v = l.Video;
        if (LoadLogo(b.LogoPath) is { } logo)
        {
            double ratio = logo.PixelWidth / (double)Math.Max(1, logo.PixelHeight);
            if (b.Watermark)
            {
                double ww = v.W * 0.4, wh = ww / ratio;
                dc.PushOpacity(Math.Clamp(b.LogoOpacity, 0, 1) * 0.25);
                dc.DrawImage(logo, new Rect(v.CenterX - ww / 2, v.CenterY - wh / 2, ww, wh));
            }
            else
            {
                double lh = Math.Max(24, v.H * 0.08), lw = lh * ratio, pad = v.H * 0.03;
                double x = b.LogoCorner.EndsWith("Left") ? v.X + pad : v.Right - pad - lw;
                double y = b.LogoCorner.StartsWith("Bottom") ? v.Bottom - pad - lh : v.Y + pad;
                dc.PushOpacity(Math.Clamp(b.LogoOpacity, 0, 1));
                dc.DrawImage(logo, new Rect(x, y, lw, lh));
            }
            dc.Pop();
        }

        var parts = new[] { b.Copyright, b.Author, b.CreatedWithTalvovio ? "Erstellt mit Talvovio" : "" }.Where(s => !string.IsNullOrWhiteSpace(s));
        if (!b.Footer || !parts.Any()) return;
        var f = l.Footer;
        bool overVideo = f.Y < v.Bottom;
        if (overVideo) dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, new Rect(f.X, f.Y, f.W, f.H));
        var text = new FormattedText(string.Join("  ·  ", parts.Select(s => s.Trim())), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), Math.Max(12, l.CanvasH * 0.022), overVideo ? Brushes.White : new SolidColorBrush(TextColor(b)), 1.0)
        {
            MaxTextWidth = Math.Max(1, f.W - f.H), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis,
        };
        dc.DrawText(text, new Point(f.X + (f.W - text.Width) / 2, f.Y + (f.H - text.Height) / 2));
    });

    /// <summary>Weiß oder fast schwarz, je nachdem, was auf den Markenfarben lesbar bleibt.</summary>
    public static Color TextColor(BrandingProfile b)
    {
        static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;
        double l = (Luma(ParseColor(b.Color1, Colors.SlateBlue)) + Luma(ParseColor(b.Color2, Colors.DarkOrange))) / 2;
        return l > 0.6 ? Color.FromRgb(28, 32, 36) : Colors.White;
    }

    /// <summary>Das Logo aus seiner Datei; <c>null</c>, wenn keines hinterlegt oder lesbar ist.</summary>
    public static BitmapSource? LoadLogo(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    private static BitmapSource Render(BrandingLayout l, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        var bitmap = new RenderTargetBitmap(l.CanvasW, l.CanvasH, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
