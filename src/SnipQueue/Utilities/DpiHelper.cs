using System.Windows;
using System.Windows.Interop;
using Rectangle = System.Drawing.Rectangle;

namespace SnipQueue.Utilities;

internal static class DpiHelper
{
    /// <summary>Moves and sizes the window to physical-pixel bounds, leaving its z-order and activation as they are.</summary>
    internal static void Position(Window window, Rectangle bounds) =>
        NativeMethods.SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), IntPtr.Zero,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height, NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
}
