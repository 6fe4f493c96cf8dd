using Keys = System.Windows.Forms.Keys;

namespace SnipQueue.Utilities;

/// <summary>Tracks Win + Shift + A for the keyboard hook when the Capture shortcut can't be registered.</summary>
internal sealed class CaptureKeys
{
    private readonly HashSet<int> down = [];

    internal bool ChordDown =>
        (down.Contains(NativeMethods.VK_LWIN) || down.Contains(NativeMethods.VK_RWIN)) &&
        (down.Contains(NativeMethods.VK_LSHIFT) || down.Contains(NativeMethods.VK_RSHIFT) || down.Contains((int)Keys.ShiftKey)) &&
        down.Contains((int)Keys.A);

    internal void Update(int key, bool pressed)
    {
        if (pressed) down.Add(key);
        else down.Remove(key);
    }
}
