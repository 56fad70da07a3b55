using System.Runtime.InteropServices;

namespace Talvovio.Native;

/// <summary>Ein Bildschirm: Fläche in physischen Pixeln und Gerätename (z. B. <c>\\.\DISPLAY1</c>).</summary>
public sealed record MonitorInfo(PxRect Bounds, string DeviceName);

public static class Monitors
{
    private const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int Size;
        public Win32.RECT Monitor, Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Win32.POINT p, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    /// <summary>Alle Bildschirme.</summary>
    public static List<MonitorInfo> All
    {
        get
        {
            var list = new List<MonitorInfo>();
            EnumDisplayMonitors(0, 0, (m, _, _, _) => { list.Add(Info(m)); return true; }, 0);
            return list;
        }
    }

    public static MonitorInfo Primary => Info(MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY));

    public static MonitorInfo FromPoint(int x, int y) => Info(MonitorFromPoint(new Win32.POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST));

    /// <summary>Der Bildschirm mit diesem Gerätenamen, sonst der Hauptbildschirm.</summary>
    public static MonitorInfo FromDevice(string? name) => All.FirstOrDefault(m => m.DeviceName == name) ?? Primary;

    private static MonitorInfo Info(nint monitor)
    {
        var info = new MONITORINFOEX { Size = Marshal.SizeOf<MONITORINFOEX>() };
        GetMonitorInfo(monitor, ref info);
        return new MonitorInfo(info.Monitor.ToPx(), info.Device ?? "");
    }
}
