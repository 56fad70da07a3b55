using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvovio.Models;
using Talvovio.Native;

namespace Talvovio.Windows;

/// <summary>Zeigt Vor- oder Abspann über der aufgenommenen Fläche – so landet er in der Aufnahme.</summary>
public static class BrandScreenWindow
{
    public static async Task ShowForAsync(PxRect area, BrandingProfile profile, bool outro, string title)
    {
        var view = new BrandScreenView();
        view.Height = view.Width * area.H / Math.Max(1, area.W);   // füllt die Fläche ohne Ränder
        var window = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, Background = Brushes.Black, Title = "Talvovio",
            Content = new Viewbox { Stretch = Stretch.Uniform, Child = view },
        };
        OverlayPlacement.Pin(window, () => area);
        OverlayPlacement.MakeNoActivate(window);
        view.Show(profile, outro, title);
        window.Show();
        view.Animate();
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, outro ? profile.OutroSeconds : profile.IntroSeconds)));
        window.Close();
    }
}
