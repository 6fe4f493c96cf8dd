/*
 * Records the most recent foreground window that belongs to another process. The constructor seeds
 * the value from the current foreground window, then installs a WinEvent hook that updates it on
 * each foreground change. Dispose removes the hook.
 */
using SnipQueue.Utilities;

namespace SnipQueue.Services;

/// <summary>Follows the foreground window, so that Paste All can return focus to the customer's app.</summary>
internal sealed class ForegroundService : IDisposable
{
    /// <summary>
    /// The delegate is kept in a field so it is not garbage-collected while native code still holds
    /// a pointer to it.
    /// </summary>
    private readonly WinEventCallback callback;
    private readonly IntPtr hook;

    internal nint LastExternal { get; private set; }

    internal ForegroundService()
    {
        callback = (_, _, window, _, _, _, _) => Remember(window);
        // Seeds LastExternal before the first foreground-change event arrives.
        Remember(NativeMethods.GetForegroundWindow());
        // Out-of-context callbacks are delivered on this thread's message loop.
        hook = NativeMethods.SetWinEventHook(NativeMethods.EventSystemForeground, NativeMethods.EventSystemForeground,
            IntPtr.Zero, callback, 0, 0, NativeMethods.WinEventOutOfContext);
    }

    private void Remember(IntPtr window)
    {
        if (window == IntPtr.Zero) return;
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        // The app's own windows are skipped, so LastExternal keeps pointing at the previous
        // external app.
        if (processId != Environment.ProcessId) LastExternal = window;
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero) NativeMethods.UnhookWinEvent(hook);
    }
}
