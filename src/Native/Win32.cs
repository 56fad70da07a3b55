using System.Runtime.InteropServices;

namespace Talvovio.Native;

/// <summary>Aufrufe der Windows-API (user32, dwmapi).</summary>
public static class Win32
{
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Setzt Lage und Größe eines Fensters in physischen Pixeln, ohne es zu aktivieren.</summary>
    public static void PlaceWindow(nint hwnd, PxRect r) =>
        SetWindowPos(hwnd, 0, r.X, r.Y, r.W, r.H, SWP_NOZORDER | SWP_NOACTIVATE);
}
