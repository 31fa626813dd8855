// The low-level keyboard hook: onKey says whether to swallow each key. Type sends Unicode key events.
using System.Runtime.InteropServices;

namespace Speakpad;

/// <summary>
/// Installs a global low-level keyboard hook for the object's lifetime and hands each key's
/// virtual-key code and up/down state to the callback.
/// </summary>
sealed class KeyboardHook : IDisposable
{
    const int WH_KEYBOARD_LL = 13;
    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Type 1 marks a keyboard event. Marshal.SizeOf of this struct is what SendInput receives as
    /// the element size, so the layout must match the native INPUT.
    /// </summary>
    struct Input { public int Type; public KeybdInput Ki; }

    // Padding: the union in INPUT is as large as MOUSEINPUT.
    [StructLayout(LayoutKind.Sequential)]
    struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; public long Padding; }

    readonly Func<int, bool, bool> _onKey;
    readonly HookProc _proc;   // kept in a field so the collector can't free it while Windows holds it
    IntPtr _hook;

    public KeyboardHook(Func<int, bool, bool> onKey)
    {
        _onKey = onKey;
        _proc = Callback;
        // Thread id 0 makes the hook global, so keys typed into any application reach Callback.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Marshal.GetHINSTANCE(typeof(KeyboardHook).Module), 0);
    }

    IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
    {
        // A negative code must go straight to the next hook without being examined.
        if (code >= 0)
        {
            var message = wParam.ToInt32();
            var down = message is 0x100 or 0x104;   // WM_KEYDOWN, WM_SYSKEYDOWN
            // The first field of the hook's key data is the virtual-key code. Returning 1 swallows
            // the key, so the focused window never sees it.
            if ((down || message is 0x101 or 0x105) && _onKey(Marshal.ReadInt32(lParam), down))
                return (IntPtr)1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public static void Type(string text)
    {
        // Each UTF-16 unit gets a key-down and a key-up carrying the character in Scan, so "Hi"
        // makes four events sent in a single call.
        var inputs = new Input[text.Length * 2];
        for (var i = 0; i < text.Length; i++)
        {
            inputs[i * 2] = new Input { Type = 1, Ki = { Scan = text[i], Flags = 4 } };       // KEYEVENTF_UNICODE
            inputs[i * 2 + 1] = new Input { Type = 1, Ki = { Scan = text[i], Flags = 4 | 2 } };  // | KEYEVENTF_KEYUP
        }
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    public void Dispose()
    {
        // A second call finds the handle zeroed and returns without unhooking again.
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}
