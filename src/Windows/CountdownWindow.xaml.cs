using System.Windows;
using System.Windows.Media.Animation;
using Talvovio.Native;

namespace Talvovio.Windows;

/// Transparent overlay: counts down pulsing over the region/window that is
/// about to be recorded, then closes. Excluded from capture, so the countdown
/// does not end up in the recording.
public partial class CountdownWindow
{
    private CountdownWindow(PxRect bounds)
    {
        InitializeComponent();
        OverlayPlacement.Pin(this, () => bounds);
        OverlayPlacement.ExcludeFromCapture(this);
        OverlayPlacement.MakeNoActivate(this);
    }

    public static async Task RunAsync(PxRect bounds, int seconds)
    {
        var w = new CountdownWindow(bounds);
        w.Show();
        for (int i = seconds; i > 0; i--)
        {
            w.Number.Text = i.ToString();
            var pulse = new DoubleAnimation(1.25, 1.0, TimeSpan.FromMilliseconds(380))
            {
                EasingFunction = new BackEase { Amplitude = 0.4 }
            };
            w.Scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pulse);
            w.Scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pulse);
            await Task.Delay(1000);
        }
        w.Close();
        await Task.Delay(120);
    }
}
