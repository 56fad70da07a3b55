using System.Runtime.InteropServices;
using System.Text;

namespace Talvovio.Native;

/// <summary>Aufrufe der Windows-API (user32, dwmapi); alle Koordinaten in physischen Pixeln.</summary>
public static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly PxRect ToPx() => new(Left, Top, Right - Left, Bottom - Top);
    }

    public const uint GA_ROOT = 2;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    private static readonly nint HWND_TOPMOST = -1;

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT p);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT rect, int size);

    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Der sichtbare Fensterrahmen ohne den unsichtbaren Rand (DWM), sonst das Fensterrechteck.</summary>
    public static PxRect GetVisibleWindowRect(nint hwnd)
    {
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<RECT>()) == 0) return r.ToPx();
        return GetWindowRect(hwnd, out r) ? r.ToPx() : default;
    }

    /// <summary>Das Hauptfenster unter einem Bildschirmpunkt.</summary>
    public static nint RootWindowFromPoint(int x, int y)
    {
        var hwnd = WindowFromPoint(new POINT { X = x, Y = y });
        return hwnd == 0 ? 0 : GetAncestor(hwnd, GA_ROOT);
    }

    public static uint GetProcessId(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    /// <summary>Die sichtbaren Hauptfenster anderer Programme mit Titel.</summary>
    public static List<(nint Handle, string Title)> VisibleWindows()
    {
        var list = new List<(nint, string)>();
        var title = new StringBuilder(256);
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) && GetProcessId(hwnd) != Environment.ProcessId && GetWindowText(hwnd, title, title.Capacity) > 0
                && !GetVisibleWindowRect(hwnd).IsEmpty)
                list.Add((hwnd, title.ToString()));
            return true;
        }, 0);
        return list;
    }

    /// <summary>Holt ein Fenster ganz nach vorn (oberste Ebene), ohne es zu aktivieren.</summary>
    public static void BringToTop(nint hwnd) =>
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Setzt Lage und Größe eines Fensters in physischen Pixeln, ohne es zu aktivieren.</summary>
    public static void PlaceWindow(nint hwnd, PxRect r) =>
        SetWindowPos(hwnd, 0, r.X, r.Y, r.W, r.H, SWP_NOZORDER | SWP_NOACTIVATE);
}
