using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class BrandingLayoutTests
{
    [Theory]
    [InlineData(1920, 1080)]
    [InlineData(1365, 767)]   // odd sizes of a window recording
    public void FramesShrinkTheVideoInsideTheCanvasWithItsAspect(int w, int h)
    {
        int lastMargin = -1;
        foreach (var frame in new[] { "Small", "Medium", "Large" })
            foreach (bool footer in new[] { false, true })
            {
                var l = BrandingRenderer.Layout(new BrandingProfile { FrameSize = frame, Footer = footer }, w, h);
                var v = l.Video;
                Assert.True(Math.Abs(l.CanvasW - w) <= 1 && Math.Abs(l.CanvasH - h) <= 1, "the canvas keeps the recording's size");
                Assert.True(new[] { l.CanvasW, l.CanvasH, v.X, v.Y, v.W, v.H }.All(n => n % 2 == 0), $"{frame} {footer}: odd size");
                Assert.True(v.X > 0 && v.Y > 0 && v.Right < l.CanvasW && v.Bottom < l.CanvasH, $"{frame} {footer}: video leaves the canvas");
                Assert.Equal((double)w / h, (double)v.W / v.H, 2);
                if (footer)
                {
                    Assert.True(l.Footer.Y >= v.Bottom && l.Footer.Bottom == l.CanvasH, "footer below the video");
                    Assert.True(l.CanvasH - v.Bottom > v.Y, "room for the footer under the video");
                }
                else
                {
                    Assert.True(v.X > lastMargin, "margins grow from Small to Large");
                    lastMargin = v.X;
                }
            }
    }

    [Fact]
    public void NoFrameKeepsTheVideoFullSizeAndPutsTheFooterOverIt()
    {
        var plain = BrandingRenderer.Layout(new BrandingProfile { FrameSize = "None" }, 1279, 720);
        Assert.Equal((1280, 720), (plain.CanvasW, plain.CanvasH));
        Assert.Equal(new Talvovio.Native.PxRect(0, 0, 1280, 720), plain.Video);

        var footer = BrandingRenderer.Layout(new BrandingProfile { FrameSize = "None", Footer = true }, 1280, 720);
        Assert.Equal(plain.Video, footer.Video);
        Assert.True(footer.Footer.H > 0 && footer.Footer.Bottom == 720 && footer.Footer.Y < footer.Video.Bottom);
    }
}
