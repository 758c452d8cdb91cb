using System.Runtime.InteropServices;
using SimpleStart.Snap;

namespace SimpleStart.Services;

/// <summary>
/// Global low-level keyboard hook: a lone Win tap raises <see cref="Pressed"/> instead of opening
/// the Windows Start menu, Win+Shift+S raises <see cref="SnipRequested"/>, and every other Win
/// shortcut goes through. Injected input always goes through. The hook lives on its own thread
/// with its own message loop, so a busy UI thread never stalls typing; both events are raised
/// on that thread.
/// </summary>
public sealed class WinKeyHook : IDisposable
{
    const int VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_S = 0x53;

    public event Action? Pressed;
    public event Action? SnipRequested;

    // Held in a field: the native hook keeps no reference that would stop the GC collecting it.
    readonly Native.LowLevelKeyboardProc _proc;
    Thread? _thread;
    uint _threadId;

    // State of the hook thread.
    int _winVk;        // the Win key held down, 0 when none
    bool _combo;       // another key went down while Win was held
    bool _swallowed;   // a key of this Win press was swallowed (the S of Win+Shift+S)
    bool _eatS;        // that S is still down: its repeats and release are swallowed too
    int _lastDownVk;   // the key of the previous key-down event, 0 after a release

    public WinKeyHook() => _proc = HookProc;

    /// <summary>Installs the hook; does nothing when it is installed already.</summary>
    public void Install()
    {
        if (_thread != null) return;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "WinKeyHook" };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Removes the hook; does nothing when it is not installed.</summary>
    public void Uninstall()
    {
        if (_thread == null) return;
        Native.PostThreadMessage(_threadId, Native.WM_QUIT, 0, 0);
        _thread.Join(1000);
        _thread = null;
        _winVk = _lastDownVk = 0;
        _combo = _swallowed = _eatS = false;
    }

    public void Dispose() => Uninstall();

    void Run(ManualResetEventSlim ready)
    {
        _threadId = Native.GetCurrentThreadId();
        // This first user32 call gives the thread its message queue, so Uninstall's quit message
        // is kept even when it comes before GetMessage.
        nint hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
        ready.Set();
        if (hook == nint.Zero) return;
        while (Native.GetMessage(out _, nint.Zero, 0, 0) > 0) { }
        Native.UnhookWindowsHookEx(hook);
    }

    nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            bool down = wParam == Native.WM_KEYDOWN || wParam == Native.WM_SYSKEYDOWN;
            if ((k.Flags & Native.LLKHF_INJECTED) == 0 && Swallow((int)k.VkCode, down)) return 1;
        }
        return Native.CallNextHookEx(nint.Zero, code, wParam, lParam);
    }

    /// <summary>Tracks one real key event; true when it must not reach Windows.</summary>
    bool Swallow(int vk, bool down)
    {
        // A held key repeats its key-down; any other key-down in between ends the repeats.
        bool repeat = down && _lastDownVk == vk;
        _lastDownVk = down ? vk : 0;

        if (vk is VK_LWIN or VK_RWIN)
        {
            if (down)
            {
                if (!repeat) { _winVk = vk; _combo = _swallowed = false; }
                // Win's key-down always goes through, so Windows still sees Win+E, Win+L...
                return false;
            }
            if (vk != _winVk) return false;
            _winVk = 0;
            if (_combo && !_swallowed) return false; // a Windows shortcut: its release goes through
            // The release is replaced by a masked one, so Windows does not open its Start menu.
            Native.MaskedWinRelease((byte)vk);
            if (!_combo) Pressed?.Invoke();
            return true;
        }

        if (vk == VK_S && _eatS)
        {
            if (!down) _eatS = false;
            return true;
        }
        if (_winVk == 0 || !down) return false;
        // Win's release can be lost (Win+L's lock screen takes it): Win is no longer held then.
        if (SnapNative.GetAsyncKeyState(_winVk) >= 0) { _winVk = 0; return false; }
        _combo = true;
        if (vk == VK_S && SnapNative.GetAsyncKeyState(SnapNative.VK_SHIFT) < 0)
        {
            // Swallowed so Windows does not start its own snip as well.
            _eatS = _swallowed = true;
            SnipRequested?.Invoke();
            return true;
        }
        return false;
    }
}
