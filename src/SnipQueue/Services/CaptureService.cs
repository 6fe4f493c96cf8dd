/*
 * Lets the user pick a screen region by dragging and returns that region's pixels as a frozen
 * BitmapSource. Begin opens one CaptureOverlay per monitor and a toolbar, which is kept across
 * Begin calls until it is closed. A drag runs through StartDrag, MoveDrag and FinishDrag, which
 * share start, selection and dragOverlay; a non-null dragOverlay marks a drag in progress.
 * FinishDrag closes the overlays, hides the toolbar, waits for a repaint, copies the pixels and
 * raises Captured or Failed. Stop closes everything and raises Ended.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnipQueue.Utilities;
using SnipQueue.Windows;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Screen = System.Windows.Forms.Screen;

namespace SnipQueue.Services;

/// <summary>Dims every monitor, lets the customer drag out a region, and copies that region's pixels.</summary>
internal sealed class CaptureService : IDisposable
{
    /// <summary>
    /// One overlay per monitor, filled by Begin and emptied by CloseOverlays.
    /// </summary>
    private readonly List<CaptureOverlay> overlays = [];
    /// <summary>
    /// The overlay holding mouse capture during a drag. Null means no drag, and MoveDrag,
    /// FinishDrag and the CaptureLost handler all check for that.
    /// </summary>
    private CaptureOverlay? dragOverlay;
    /// <summary>
    /// Screen coordinates of the cursor when the drag began.
    /// </summary>
    private Point start;
    /// <summary>
    /// Last normalized drag rectangle in screen coordinates; Rectangle.Empty when nothing is
    /// selected.
    /// </summary>
    private Rectangle selection;

    /// <summary>
    /// Defaults to 0 so RefreshCount works before a real supplier is set.
    /// </summary>
    internal Func<int> QueueCount { get; set; } = () => 0;
    /// <summary>
    /// When this is null, UpdateTrial receives null.
    /// </summary>
    internal Func<string?>? TrialCounter { get; set; }
    internal Func<bool> DismissReview { get; set; } = () => false;
    /// <summary>
    /// Set by Begin and cleared by CloseOverlays. After a finished drag, Begin can run again even
    /// while the toolbar is still open.
    /// </summary>
    internal bool IsActive { get; private set; }
    internal CaptureToolbar? Toolbar { get; private set; }
    internal event Action<BitmapSource>? Captured;
    internal event Action<string>? Failed;
    internal event Action? SelectionStarted;
    internal event Action? Ended;
    internal event Action? ClearRequested;
    internal event Action<CaptureToolbar>? ReviewRequested;
    internal event Action? SettingsRequested;
    internal event Action? ManageLicenseRequested;

    internal void Begin()
    {
        // Stops a second Begin from stacking another set of overlays.
        if (IsActive) return;
        IsActive = true;
        foreach (var screen in Screen.AllScreens)
        {
            var overlay = new CaptureOverlay(screen.Bounds);
            overlay.DragStarted += StartDrag;
            overlay.DragMoved += MoveDrag;
            overlay.DragFinished += FinishDrag;
            // Clears the selection only while a drag is in progress. FinishDrag nulls dragOverlay
            // before it releases capture, so any CaptureLost raised by that release leaves the
            // selection alone.
            overlay.CaptureLost += () => { if (dragOverlay is not null) DropSelection(); };
            overlays.Add(overlay);
            overlay.Show();
        }
        // The toolbar is reused while it stays open. Its Closed handler resets Toolbar, so the
        // next Begin builds a new one.
        if (Toolbar is null)
        {
            // The handlers capture the local toolbar, so ReviewRequested passes this instance even
            // after Toolbar is reset.
            var toolbar = Toolbar = new CaptureToolbar();
            toolbar.ClearRequested += () => ClearRequested?.Invoke();
            toolbar.ReviewRequested += () => ReviewRequested?.Invoke(toolbar);
            // Settings and the licence window are not topmost, so the capture ends before they open.
            toolbar.SettingsRequested += () => { Stop(); SettingsRequested?.Invoke(); };
            toolbar.ManageLicenseRequested += () => { Stop(); ManageLicenseRequested?.Invoke(); };
            toolbar.Closed += (_, _) => Toolbar = null;
        }
        RefreshCount();
        RefreshTrial();
        // Shows the toolbar on the monitor under the cursor, or on the primary monitor when the
        // cursor position can't be read.
        Toolbar.ShowAt(NativeMethods.GetCursorPos(out var cursor)
            ? Screen.FromPoint(new(cursor.X, cursor.Y)).Bounds
            : Screen.PrimaryScreen!.Bounds);
    }

    internal void RefreshCount() => Toolbar?.UpdateCount(QueueCount());

    internal void RefreshTrial() => Toolbar?.UpdateTrial(TrialCounter?.Invoke());

    /// <summary>
    /// Stop works when nothing is open: the overlay list is empty and Toolbar is null-checked.
    /// Ended is raised on every call.
    /// </summary>
    internal void Stop()
    {
        CloseOverlays();
        Toolbar?.Close();
        Toolbar = null;
        Ended?.Invoke();
    }

    public void Dispose() => Stop();

    private void StartDrag(CaptureOverlay overlay)
    {
        // If the cursor can't be read, no drag starts and dragOverlay stays null, so later moves
        // and releases are ignored.
        if (!NativeMethods.GetCursorPos(out var cursor)) return;
        start = new(cursor.X, cursor.Y);
        selection = Rectangle.Empty;
        dragOverlay = overlay;
        // Mouse capture keeps move and release events coming to this overlay while the cursor
        // crosses onto other monitors.
        overlay.CaptureMouse();
        SelectionStarted?.Invoke();
    }

    private void MoveDrag()
    {
        if (dragOverlay is null || !NativeMethods.GetCursorPos(out var cursor)) return;
        // Normalizes the rectangle for any drag direction. For example, start (500,300) and cursor
        // (200,400) give left 200, top 300, right 500, bottom 400, which is 300×100.
        selection = Rectangle.FromLTRB(Math.Min(start.X, cursor.X), Math.Min(start.Y, cursor.Y),
            Math.Max(start.X, cursor.X), Math.Max(start.Y, cursor.Y));
        // The outline is sent to every overlay because a selection can span monitors.
        foreach (var overlay in overlays) overlay.DrawSelection(selection);
    }

    private async void FinishDrag()
    {
        if (dragOverlay is null) return;
        // Updates selection to the release point before it is read.
        MoveDrag();
        var area = selection;
        var overlay = dragOverlay;
        // dragOverlay is cleared before the awaits, so a repeated finish event returns at the
        // first check.
        dragOverlay = null;
        overlay.ReleaseMouseCapture();
        // A plain click gives zero width or height. The overlays stay open and only the outline is
        // cleared, so the user can drag again.
        if (area.Width <= 0 || area.Height <= 0)
        {
            DropSelection();
            return;
        }
        // This also resets IsActive.
        CloseOverlays();
        // The dim, the outline and the toolbar stay out of the copy: let the screen repaint without them.
        Toolbar?.Hide();
        await Task.Delay(150);
        try
        {
            // Handlers of Captured run inside the try, so an exception they throw is also reported
            // through Failed.
            Captured?.Invoke(Copy(area));
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            Failed?.Invoke("Screen capture failed: " + ex.Message + ". The snip was not taken.");
        }
        finally { Toolbar?.Show(); }
    }

    /// <summary>
    /// Clears the outline but keeps the overlays and the capture session open.
    /// </summary>
    private void DropSelection()
    {
        dragOverlay = null;
        selection = Rectangle.Empty;
        foreach (var overlay in overlays) overlay.DrawSelection(Rectangle.Empty);
    }

    private void CloseOverlays()
    {
        IsActive = false;
        dragOverlay = null;
        foreach (var overlay in overlays) overlay.Close();
        overlays.Clear();
    }

    /// <summary>
    /// Copies the screen pixels at area.Location. In memory, Format32bppRgb is laid out as blue,
    /// green, red and an unused byte, which is the layout PixelFormats.Bgr32 expects.
    /// </summary>
    private static BitmapSource Copy(Rectangle area)
    {
        using var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        var data = bitmap.LockBits(new(Point.Empty, area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // At 96 DPI one pixel maps to one device-independent unit, so the image keeps its
            // pixel size. The buffer length is stride × height.
            var image = BitmapSource.Create(area.Width, area.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride * data.Height, data.Stride);
            // Freezing lets the image be used from other threads, such as the encoder thread in
            // ClipboardService.
            image.Freeze();
            return image;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
