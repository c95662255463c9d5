using System.Runtime.InteropServices;
using SelriLio.Models;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Watches the keyboard and mouse system-wide (low-level hooks) for the dictation hotkeys.
///
/// <para>Hold to talk: a press of the primary or secondary hotkey raises ToggleRequested(true) and
/// its release ToggleRequested(false). Hands-free: pressed with Shift or Alt held beyond its own
/// modifiers, the hotkey starts a recording that its release leaves running, and the next press
/// stops it.</para>
///
/// <para>The hooks run on a thread of their own with a message loop, so a busy UI thread never
/// delays input; every event is raised on that thread and handlers must hand work on quickly.</para>
/// </summary>
public sealed class GlobalHotkeyManager : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MBUTTONUP = 0x0208;
    private const uint WM_QUIT = 0x0012;
    /// <summary>Posted to the hook thread to install the hooks again.</summary>
    private const uint WM_REINSTALL_HOOKS = 0x8000;

    /// <summary>
    /// Windows silently removes a hook whose callback was too slow. Input the system saw this much
    /// later than the hooks' last event means they are gone.
    /// </summary>
    private const int HookSilenceMs = 2000;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint Id;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Message message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    // Windows holds only a pointer to these delegates; the fields keep them from being collected.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    private uint _hookThreadId;
    /// <summary>Environment.TickCount of the last event either hook saw; the same clock as GetLastInputInfo.</summary>
    private int _lastHookEventTick;

    /// <summary>The recording hotkey pressed and not yet released; its repeats are not new presses.</summary>
    private volatile int _heldVk;
    private volatile bool _heldSwallowed;
    /// <summary>When the held key last went down or repeated (Environment.TickCount64).</summary>
    private long _heldLastDownTick;
    /// <summary>A held key repeats within the longest keyboard delay Windows offers (1 s); silence past it means released.</summary>
    private const int HeldRepeatSilenceMs = 1100;
    private bool _releaseStops;
    private volatile bool _handsFree;
    /// <summary>The shortcut key pressed and not yet released, so holding it does not fire again.</summary>
    private int _shortcutVk;
    private bool _shortcutSwallowed;
    private volatile bool _capturing;
    private long _middleDownTick;

    public GlobalHotkeyManager()
    {
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
    }

    /// <summary>Raised with true on the hotkey's press and false on a release that should stop.</summary>
    public event Action<bool>? ToggleRequested;

    public event Action? MiddleClickToggleRequested;

    public event Action? PasteLastRequested;

    public event Action? RetryLastRequested;

    public event Action? OpenHistoryRequested;

    /// <summary>Raised on every Escape press, with whether this app's window had the focus.</summary>
    public event Action<bool>? EscapePressed;

    /// <summary>The next key or combination (virtual-key code, modifier flags) while capturing.</summary>
    public event Action<int, int>? KeyCaptured;

    public event Action? KeyCaptureCancelled;

    public HotkeyType PrimaryHotkey { get; set; }

    public int CustomVkCode { get; set; }

    public int CustomModifiers { get; set; }

    public int SecondaryCustomVkCode { get; set; }

    public int SecondaryCustomModifiers { get; set; }

    public int PasteLastVkCode { get; set; }

    public int PasteLastModifiers { get; set; }

    public int RetryLastVkCode { get; set; }

    public int RetryLastModifiers { get; set; }

    public int OpenHistoryVkCode { get; set; }

    public int OpenHistoryModifiers { get; set; }

    public bool HandsFreeEnabled { get; set; }

    public bool IsMiddleClickEnabled { get; set; }

    /// <summary>How long the middle button must be held to count, so ordinary middle clicks stay ordinary.</summary>
    public int MiddleClickDelayMs { get; set; }

    public bool IsInHandsFreeMode => _handsFree;

    private int PrimaryVk => PrimaryHotkey == HotkeyType.Custom ? CustomVkCode : PrimaryHotkey.ToVirtualKeyCode();

    public void Start()
    {
        _lastHookEventTick = Environment.TickCount;
        var thread = new Thread(RunHookThread) { IsBackground = true, Name = "Input hooks" };
        thread.Start();
    }

    private void RunHookThread()
    {
        _hookThreadId = GetCurrentThreadId();
        InstallHooks();
        while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            if (message.Id == WM_REINSTALL_HOOKS)
                InstallHooks();
        }
        UninstallHooks();
    }

    private void InstallHooks()
    {
        UninstallHooks();
        var module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
        if (_keyboardHook == IntPtr.Zero || _mouseHook == IntPtr.Zero)
            Log.Error("Installing the input hooks failed (error {Error})", Marshal.GetLastWin32Error());
        else
            Log.Information("Keyboard and mouse hooks installed");
    }

    private void UninstallHooks()
    {
        if (_keyboardHook != IntPtr.Zero)
            UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero)
            UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
    }

    /// <summary>Reinstalls the hooks when the system has seen input that they did not.</summary>
    public void CheckHookHealth()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (_hookThreadId == 0 || !GetLastInputInfo(ref info))
            return;
        var silentMs = (int)(info.Time - (uint)Volatile.Read(ref _lastHookEventTick));
        if (silentMs < HookSilenceMs)
            return;
        Log.Warning("Input hooks missed {Ms} ms of input - Windows probably removed them; reinstalling", silentMs);
        // Counted from here, so one silence asks for one reinstall.
        Volatile.Write(ref _lastHookEventTick, (int)info.Time);
        PostThreadMessage(_hookThreadId, WM_REINSTALL_HOOKS, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Whether the key that started the recording is still down. A key the hook swallows never
    /// reaches the system's key state, so for it the hook's own record is the answer: its repeats
    /// keep coming while it is held, so a lost release shows as their silence.
    /// </summary>
    public bool IsHotkeyPhysicallyHeld()
    {
        var vk = _heldVk;
        return vk != 0 && (_heldSwallowed
            ? Environment.TickCount64 - Interlocked.Read(ref _heldLastDownTick) < HeldRepeatSilenceMs
            : Win32.IsKeyDown(vk));
    }

    /// <summary>
    /// Back to idle after a recording ended or failed to start: out of hands-free, so the next
    /// press starts a recording, and a held key whose release the hook never saw is forgotten.
    /// </summary>
    public void ResyncToIdle()
    {
        _handsFree = false;
        if (!IsHotkeyPhysicallyHeld())
            _heldVk = 0;
    }

    public void StartKeyCapture() => _capturing = true;

    public void CancelKeyCapture() => _capturing = false;

    private IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            _lastHookEventTick = Environment.TickCount;
            var message = (int)wParam;
            var down = message is WM_KEYDOWN or WM_SYSKEYDOWN;
            try
            {
                // KBDLLHOOKSTRUCT starts with the virtual-key code.
                if ((down || message is WM_KEYUP or WM_SYSKEYUP) && OnKey(Marshal.ReadInt32(lParam), down))
                    return 1;
            }
            catch (Exception ex)
            {
                // Nothing may escape into Windows' input path.
                Log.Error(ex, "Keyboard hook handler failed");
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    /// <summary>Returns true to swallow the key.</summary>
    private bool OnKey(int vk, bool down)
    {
        if (vk == _heldVk)
        {
            if (!down)
            {
                _heldVk = 0;
                if (_releaseStops)
                    ToggleRequested?.Invoke(false);
            }
            else
            {
                Interlocked.Exchange(ref _heldLastDownTick, Environment.TickCount64);
            }
            return _heldSwallowed;
        }
        if (vk == _shortcutVk)
        {
            // Its repeats and release go where its press went.
            if (!down)
                _shortcutVk = 0;
            return _shortcutSwallowed;
        }
        if (!down)
            return false;

        // The hook runs before the system records this key, so these are the other keys held.
        var modifiers = HeldModifiers();
        if (_capturing)
            return OnCaptureKey(vk, modifiers);

        // Escape still reaches the app in front, and may also be part of a shortcut. While the recording
        // hotkey is held it is swallowed with its release, as a shortcut key is, so that Windows does not
        // also get Ctrl+Esc (the Start menu) from Right Ctrl and Escape.
        if (vk == KeyCapturePolicy.VK_ESCAPE)
        {
            EscapePressed?.Invoke(Win32.ForegroundProcessId() == Environment.ProcessId);
            if (_heldVk != 0)
            {
                _shortcutVk = vk;
                _shortcutSwallowed = true;
                return true;
            }
        }

        int? hotkeyModifiers = vk == PrimaryVk && vk != 0
            ? (PrimaryHotkey == HotkeyType.Custom ? CustomModifiers : 0)
            : vk == SecondaryCustomVkCode && vk != 0 ? SecondaryCustomModifiers : null;
        if (hotkeyModifiers is int required && (modifiers & required) == required)
        {
            _heldVk = vk;
            _heldSwallowed = HotkeySwallowPolicy.ShouldSwallow(vk, required);
            Interlocked.Exchange(ref _heldLastDownTick, Environment.TickCount64);
            if (_handsFree)
            {
                // This press ends the hands-free recording; its release does nothing.
                _handsFree = false;
                _releaseStops = false;
            }
            else
            {
                var extra = modifiers & ~required;
                _handsFree = HandsFreeEnabled && (extra & (HotkeyTypeExtensions.ModShift | HotkeyTypeExtensions.ModAlt)) != 0;
                _releaseStops = !_handsFree;
            }
            ToggleRequested?.Invoke(true);
            return _heldSwallowed;
        }

        return OnShortcut(vk, modifiers, PasteLastVkCode, PasteLastModifiers, PasteLastRequested)
            || OnShortcut(vk, modifiers, RetryLastVkCode, RetryLastModifiers, RetryLastRequested)
            || OnShortcut(vk, modifiers, OpenHistoryVkCode, OpenHistoryModifiers, OpenHistoryRequested);
    }

    private bool OnShortcut(int vk, int modifiers, int shortcutVk, int shortcutModifiers, Action? handler)
    {
        if (shortcutVk == 0 || vk != shortcutVk || modifiers != shortcutModifiers)
            return false;
        _shortcutVk = vk;
        _shortcutSwallowed = HotkeySwallowPolicy.ShouldSwallow(vk, modifiers);
        handler?.Invoke();
        return _shortcutSwallowed;
    }

    /// <summary>
    /// Bare modifiers pass through while capturing: the system must record them so the combination
    /// they start can be read. The captured key and Escape are swallowed so the page does not act on them.
    /// </summary>
    private bool OnCaptureKey(int vk, int modifiers)
    {
        switch (KeyCapturePolicy.Decide(vk, modifiers))
        {
            case KeyCaptureDecision.Ignore:
                return false;
            case KeyCaptureDecision.Cancel:
                _capturing = false;
                KeyCaptureCancelled?.Invoke();
                return true;
            default:
                _capturing = false;
                KeyCaptured?.Invoke(vk, modifiers);
                return true;
        }
    }

    private static int HeldModifiers() =>
        (Win32.IsKeyDown(HotkeyTypeExtensions.VK_CONTROL) ? HotkeyTypeExtensions.ModCtrl : 0)
        | (Win32.IsKeyDown(HotkeyTypeExtensions.VK_SHIFT) ? HotkeyTypeExtensions.ModShift : 0)
        | (Win32.IsKeyDown(HotkeyTypeExtensions.VK_MENU) ? HotkeyTypeExtensions.ModAlt : 0);

    private IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            _lastHookEventTick = Environment.TickCount;
            var message = (int)wParam;
            if (message == WM_MBUTTONDOWN)
            {
                _middleDownTick = Environment.TickCount64;
            }
            else if (message == WM_MBUTTONUP && _middleDownTick != 0)
            {
                var heldMs = Environment.TickCount64 - _middleDownTick;
                _middleDownTick = 0;
                if (IsMiddleClickEnabled && heldMs >= MiddleClickDelayMs)
                {
                    try
                    {
                        MiddleClickToggleRequested?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Middle-click handler failed");
                    }
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    public void Dispose()
    {
        // The hook thread removes its hooks as its message loop ends.
        if (_hookThreadId != 0)
            PostThreadMessage(_hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
    }
}
