using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Talvovio.Native;

namespace Talvovio.Windows;

/// <summary>
/// Fensterstile für Überlagerungen während der Aufnahme: nicht mit aufnehmen, nicht
/// aktivieren, Klicks durchlassen, und auf eine Fläche in physischen Pixeln legen.
/// </summary>
public static class OverlayPlacement
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public static nint Handle(Window w) => new WindowInteropHelper(w).EnsureHandle();

    /// <summary>Das Fenster erscheint auf dem Bildschirm, aber nicht in der Aufnahme.</summary>
    public static void ExcludeFromCapture(Window w) => SetWindowDisplayAffinity(Handle(w), WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Das Fenster nimmt beim Anklicken oder Zeigen nicht den Fokus.</summary>
    public static void MakeNoActivate(Window w) => AddExStyle(w, WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

    /// <summary>Mausklicks gehen durch das Fenster hindurch an das Fenster darunter (<paramref name="on"/> false: wieder nicht).</summary>
    public static void MakeClickThrough(Window w, bool on = true) =>
        AddExStyle(w, WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | (on ? WS_EX_TRANSPARENT : 0), on ? 0 : WS_EX_TRANSPARENT);

    /// <summary>Legt das Fenster auf die Fläche, sobald es entsteht, sich zeigt oder die Skalierung wechselt.</summary>
    public static void Pin(Window w, Func<PxRect> area)
    {
        void Place() => Win32.PlaceWindow(Handle(w), area());
        w.SourceInitialized += (_, _) => Place();
        w.Loaded += (_, _) => Place();
        w.DpiChanged += (_, _) => Place();
    }

    /// <summary>
    /// Macht das Fenster zur durchsichtigen, durchklickbaren Ebene über der Fläche, die mit
    /// aufgenommen wird (Schwärzung, Tasten, Markierungen).
    /// </summary>
    public static void Cover(Window w, PxRect area, string title)
    {
        w.WindowStyle = WindowStyle.None;
        w.AllowsTransparency = true;
        w.Background = System.Windows.Media.Brushes.Transparent;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        w.ShowActivated = false;
        w.ResizeMode = ResizeMode.NoResize;
        w.Title = title;
        Pin(w, () => area);
        MakeClickThrough(w);
    }

    private static void AddExStyle(Window w, long style, long remove = 0)
    {
        nint hwnd = Handle(w);
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(((long)GetWindowLongPtr(hwnd, GWL_EXSTYLE) | style) & ~remove));
    }
}
