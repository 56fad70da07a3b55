using System.Runtime.InteropServices;
using Talvovio.Services;

namespace Talvovio.Native;

/// <summary>Ein Tastendruck mit dem Zustand der Umschalttasten (links und rechts gleich).</summary>
public readonly record struct KeyEvent(int Vk, bool Ctrl, bool Shift, bool Alt, bool Win)
{
    /// <summary>Strg, Alt oder Win: ein Befehl, kein Tippen.</summary>
    public bool HasCommandModifier => Ctrl || Alt || Win;
}

/// <summary>
/// Systemweite Tastatur- und Maus-Hooks (WH_KEYBOARD_LL, WH_MOUSE_LL) auf einem eigenen Thread
/// mit Nachrichtenschleife. Von Programmen eingespeiste Eingaben werden übergangen.
/// </summary>
public sealed class InputHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207;
    private const uint WM_QUIT = 0x12, LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint Vk, Scan, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public Win32.POINT Pt; public uint Data, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public Win32.POINT Pt; }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    private readonly HookProc keyProc, mouseProc;   // gegen den Garbage Collector festgehalten
    private readonly Thread thread;
    private uint threadId;
    private nint keyboard, mouse;

    /// <summary>Gibt sie true zurück, wird die Taste verschluckt und erreicht kein Programm.</summary>
    public Func<KeyEvent, bool>? KeyFilter { get; set; }
    public event Action<MouseBtn, int, int>? MouseDown;
    public event Action<KeyEvent>? KeyDown;

    public InputHook()
    {
        keyProc = OnKey;
        mouseProc = OnMouse;
        using var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            threadId = GetCurrentThreadId();
            var module = GetModuleHandle(null);
            keyboard = SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, module, 0);
            mouse = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
            ready.Set();
            while (GetMessage(out _, 0, 0, 0) > 0) { }
            UnhookWindowsHookEx(keyboard);
            UnhookWindowsHookEx(mouse);
        }) { IsBackground = true, Name = "Talvovio-Eingaben" };
        thread.Start();
        ready.Wait();
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
        int vk = (int)data.Vk;
        bool modifier = vk is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C;
        if (code >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && (data.Flags & LLKHF_INJECTED) == 0 && !modifier)
        {
            // AltGr (@, €, {} auf deutschen Tastaturen) meldet sich als Strg + Alt: das ist Tippen, kein Kürzel.
            bool altGr = Down(0xA5) && Down(0xA2);
            var k = new KeyEvent(vk, Down(0x11) && !altGr, Down(0x10), Down(0x12) && !altGr, Down(0x5B) || Down(0x5C));
            if (KeyFilter?.Invoke(k) == true) return 1;
            KeyDown?.Invoke(k);
        }
        return CallNextHookEx(keyboard, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        MouseBtn? button = (int)wParam switch
        {
            WM_LBUTTONDOWN => MouseBtn.Left,
            WM_RBUTTONDOWN => MouseBtn.Right,
            WM_MBUTTONDOWN => MouseBtn.Middle,
            _ => null,
        };
        if (code >= 0 && button != null && (data.Flags & LLMHF_INJECTED) == 0)
            MouseDown?.Invoke(button.Value, data.Pt.X, data.Pt.Y);
        return CallNextHookEx(mouse, code, wParam, lParam);
    }

    public void Dispose()
    {
        PostThreadMessage(threadId, WM_QUIT, 0, 0);
        thread.Join(1000);
    }
}
