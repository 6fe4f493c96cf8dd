/*
 * Covers one screen-space rectangle with a dimming layer and forwards mouse drag events to
 * listeners. The listeners compute the selection and pass it back to DrawSelection, which cuts a
 * clear hole in the dim and frames it with the outline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SnipQueue.Utilities;
using Rectangle = System.Drawing.Rectangle;

namespace SnipQueue.Windows;

/// <summary>Full-screen dimmed target used while the customer selects a region.</summary>
public partial class CaptureOverlay : Window
{
    readonly Rectangle bounds;
    internal event Action<CaptureOverlay>? DragStarted;
    internal event Action? DragMoved;
    internal event Action? DragFinished;
    internal event Action? CaptureLost;

    internal CaptureOverlay(Rectangle bounds)
    {
        this.bounds = bounds;
        InitializeComponent();
        // Positioned both when the native window exists and after layout, then redrawn fully
        // dimmed on load and resize.
        SourceInitialized += (_, _) => DpiHelper.Position(this, bounds);
        Loaded += (_, _) => { DpiHelper.Position(this, bounds); DrawSelection(Rectangle.Empty); };
        SizeChanged += (_, _) => DrawSelection(Rectangle.Empty);
        // Passes the overlay itself so a listener knows which one the drag began on.
        MouseLeftButtonDown += (_, e) => { e.Handled = true; DragStarted?.Invoke(this); };
        MouseMove += (_, _) => DragMoved?.Invoke();
        MouseLeftButtonUp += (_, e) => { e.Handled = true; DragFinished?.Invoke(); };
        LostMouseCapture += (_, _) => CaptureLost?.Invoke();
    }

    internal void DrawSelection(Rectangle selection)
    {
        // EvenOdd fill leaves the inner rectangle unpainted. The selection is clipped to these
        // bounds and converted to window coordinates. Example: bounds 0,0,1920×1080 and selection
        // 1800,100,300×200 give a visible area of 1800,100,120×200.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(new RectangleGeometry(new(0, 0, ActualWidth, ActualHeight)));
        var visible = Rectangle.Intersect(bounds, selection);
        if (visible.Width > 0 && visible.Height > 0)
        {
            var topLeft = PointFromScreen(new(visible.Left, visible.Top));
            var bottomRight = PointFromScreen(new(visible.Right, visible.Bottom));
            var rect = new Rect(topLeft, bottomRight);
            group.Children.Add(new RectangleGeometry(rect));
            Canvas.SetLeft(Outline, rect.Left);
            Canvas.SetTop(Outline, rect.Top);
            Outline.Width = rect.Width;
            Outline.Height = rect.Height;
            Outline.Visibility = Visibility.Visible;
        }
        else
            Outline.Visibility = Visibility.Collapsed;
        Dim.Data = group;
    }
}
