/*
 * Registers the answer and reject shortcuts as system-wide hotkeys on a window and reports each
 * press to a callback, with true for answer and false for reject. The window hook is added at
 * construction and removed on Dispose, which also unregisters both ids.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Garbenia.Services;

/// <summary>Explicit global ringing controls.</summary>
internal sealed class RingingHotkeys : IDisposable
{
    /// <summary>
    /// 0x0312 is WM_HOTKEY, and 0x4000 is MOD_NOREPEAT, which suppresses repeats while the keys are
    /// held down.
    /// </summary>
    private const int AnswerId = 1, RejectId = 2, HotkeyMessage = 0x0312, ModNoRepeat = 0x4000;
    private readonly HwndSource _source;
    private readonly IntPtr _window;
    private readonly Action<bool> _handle;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

    internal RingingHotkeys(HwndSource source, Action<bool> handle)
    {
        _source = source; _window = source.Handle; _handle = handle;
        _source.AddHook(WindowMessage);
    }

    internal bool Register(CallShortcuts keys)
    {
        // WPF ModifierKeys values for Alt, Control, Shift and Windows equal the Win32 MOD_ flags,
        // so they are passed through unchanged.
        bool Bind(int id, KeyGesture gesture)
            => RegisterHotKey(_window, id, (uint)gesture.Modifiers | ModNoRepeat,
                (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
        var answered = Bind(AnswerId, keys.Answer);
        // Both registrations are attempted even if the first fails, and the result is true only
        // when both succeed.
        var rejected = Bind(RejectId, keys.Reject);
        return answered && rejected;
    }

    private IntPtr WindowMessage(IntPtr window, int message, IntPtr id, IntPtr data, ref bool handled)
    {
        if (message == HotkeyMessage && (id == (IntPtr)AnswerId || id == (IntPtr)RejectId))
        {
            handled = true;
            _handle(id == (IntPtr)AnswerId);
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterHotKey(_window, AnswerId); UnregisterHotKey(_window, RejectId);
        _source.RemoveHook(WindowMessage);
    }
}
