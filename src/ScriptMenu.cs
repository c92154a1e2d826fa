/*
 * Opens and closes the in-game script menu (ScriptMenuWindow) on F9 and hands it the keys typed
 * while it is open. Start installs a low-level keyboard hook on the UI dispatcher's thread: F9
 * with FC 27 in front opens the menu, F9 again closes it, and while InputBlock is held every other
 * key press goes to ScriptMenuWindow.Key instead of the game. Run asks the runtime to run a script
 * through LuaScripts.Run (run_request.txt in the lua folder); the menu then follows the run in
 * brinemex_runtime.log. Log writes to the launcher log, and SpeedChanged tells the settings page
 * that the menu changed the speedhack option.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace IxdeTor;

internal static class ScriptMenu
{
    [StructLayout(LayoutKind.Sequential)]
    struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr extra; }
    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder buf, int size, uint flags, IntPtr layout);

    const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100;
    const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_F9 = 0x78;

    static Dispatcher? ui;
    /// <summary>Kept in a field so the collector never frees the delegate the hook calls.</summary>
    static HookProc? proc;
    static IntPtr hook;
    static ScriptMenuWindow? menu;
    static bool open;

    /// <summary>
    /// The settings page sets this to re-render after a speedhack change; a no-op until then,
    /// because ScriptMenuWindow calls it without a null check.
    /// </summary>
    public static Action SpeedChanged = () => { };

    /// <summary>
    /// Installs the F9 hook once on the dispatcher's thread, which pumps the messages the hook
    /// needs; later calls (the settings switch) do nothing.
    /// </summary>
    public static void Start(Dispatcher dispatcher)
    {
        if (ui != null) return;
        ui = dispatcher;
        dispatcher.Invoke(() =>
        {
            proc = Hook;
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            Log(hook == IntPtr.Zero ? "script menu: F9 not available, keyboard hook failed (" + Marshal.GetLastWin32Error() + ")" : "script menu: F9 ready");
        });
    }

    /// <summary>
    /// Runs on the UI thread and must return fast, so the menu work is posted. Only key presses
    /// are swallowed; releases, Alt combinations and the Windows keys still pass, so the game never
    /// keeps a key stuck down and Alt+Tab still works.
    /// </summary>
    static IntPtr Hook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && (int)wParam == WM_KEYDOWN)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            int vk = (int)k.vkCode;
            if (vk == VK_F9 && (open || (!BrinemexOptions.ExternalLiveEditor && GameInFront())))
            {
                ui!.BeginInvoke((Action)(() => { if (open) Close(); else Open(); }));
                return (IntPtr)1;
            }
            if (open && InputBlock.Held && vk != VK_LWIN && vk != VK_RWIN)
            {
                bool alt = Down(VK_MENU), ctrl = Down(VK_CONTROL) && !alt, shift = Down(VK_SHIFT);
                char ch = Char(k.vkCode, k.scanCode);
                ui!.BeginInvoke((Action)(() => { if (open) menu?.Key(vk, ch, ctrl, shift); }));
                return (IntPtr)1;
            }
        }
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// The character the key gives in the foreground window's layout, or 0 for none or a control
    /// character. Flag 4 leaves the layout's dead-key state alone.
    /// </summary>
    static char Char(uint vk, uint scan)
    {
        var state = new byte[256];
        foreach (int m in new[] { VK_SHIFT, VK_CONTROL, VK_MENU }) if (Down(m)) state[m] = 0x80;
        if ((GetKeyState(VK_CAPITAL) & 1) != 0) state[VK_CAPITAL] = 1;
        var buf = new StringBuilder(8);
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
        return ToUnicodeEx(vk, scan, state, buf, buf.Capacity, 4, layout) == 1 && buf[0] >= ' ' ? buf[0] : '\0';
    }

    static void Open()
    {
        menu ??= new ScriptMenuWindow(Close);
        open = true;
        menu.Open();
        Log("script menu: open");
    }

    static void Close()
    {
        if (!open) return;
        open = false;
        menu?.Close_();
        Log("script menu: closed");
    }

    /// <summary>Process id of the window in front, 0 when there is none.</summary>
    static uint FrontPid()
    {
        var h = GetForegroundWindow();
        if (h == IntPtr.Zero) return 0;
        GetWindowThreadProcessId(h, out uint pid);
        return pid;
    }

    static bool GameInFront()
    {
        uint pid = FrontPid();
        if (pid == 0) return false;
        try { using var p = Process.GetProcessById((int)pid); return p.ProcessName.Equals(Env.Game, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>The menu's watchdog: false when some other program came to the front.</summary>
    public static bool GameOrMenuInFront() => FrontPid() == (uint)Environment.ProcessId || GameInFront();

    /// <summary>
    /// Asks the runtime to run a script from the scripts folder by name. True means the request was
    /// written, not that the game ran it; the menu's RunWatch finds that out from the runtime log.
    /// </summary>
    public static bool Run(string name)
    {
        try { LuaScripts.Run(name); Log("script menu: run " + name); return true; }
        catch (Exception e) { Log("script menu: " + name + " not started: " + e.Message); return false; }
    }

    public static void Log(string line) => LogFile.Write(line);
}

/// <summary>
/// Keeps key presses from the game while the menu is open. Hold is a short lease the menu renews
/// on every tick, so the keyboard frees itself if the renewals stop without a Release.
/// </summary>
internal static class InputBlock
{
    static DateTime until = DateTime.MinValue;

    public static bool Held => DateTime.UtcNow < until;
    public static void Hold() => until = DateTime.UtcNow.AddSeconds(1);
    public static void Release() => until = DateTime.MinValue;
}
