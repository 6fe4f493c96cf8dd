using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using SnipQueue.Models;
using SnipQueue.Services;
using SnipQueue.Utilities;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace SnipQueue.Windows;

public partial class QueueWindow : Window
{
    private readonly QueueService queue;
    private bool exiting;
    private SnipItem? dragCandidate;
    private SnipItem? dragging;
    private Point dragOrigin;
    private Point dragPoint;
    private int insertionIndex;
    private bool dragInside;
    private const string DragFormat = "SnipQueue.QueueItem";
    private double ContentHeight => queue.Count == 0 ? 200 : 121 + 216 * queue.Count;
    internal event Action? PasteRequested;
    internal event Action? ClearRequested;
    internal event Action? ExitRequested;
    private double availableHeight = 560;
    private readonly DispatcherTimer dragScroll = new() { Interval = TimeSpan.FromMilliseconds(70) };

    internal QueueWindow(QueueService queue)
    {
        this.queue = queue;
        InitializeComponent();
        Snips.ItemsSource = queue.Items;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Hide(); } };
        ((System.Collections.Specialized.INotifyCollectionChanged)queue.Items).CollectionChanged += (_, _) => UpdateCount();
        ShowInTaskbar = false;
        Closing += (_, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
        dragScroll.Tick += (_, _) =>
        {
            if (!IsVisible || dragging is null)
            {
                dragScroll.Stop();
            }
            else if (dragInside)
            {
                // Repeat only while the pointer remains in this queue and near an edge.
                if (dragPoint.Y < 30) QueueScroll.ScrollToVerticalOffset(QueueScroll.VerticalOffset - 20);
                else if (dragPoint.Y > QueueScroll.ActualHeight - 30) QueueScroll.ScrollToVerticalOffset(QueueScroll.VerticalOffset + 20);
                QueueScroll.UpdateLayout(); UpdateInsertion();
            }
        };
        IsVisibleChanged += (_, _) => { if (!IsVisible) { dragScroll.Stop(); ClearInsertion(); } };
        UpdateCount();
    }

    private void UpdateCount()
    {
        CountLabel.Text = $"SnipQueue · {queue.Count}";
        QueueActions.Visibility = queue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Visibility = queue.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Height = Math.Min(availableHeight, ContentHeight);
    }

    internal void ShowQueue(bool activate = true)
    {
        Rectangle area = NativeMethods.GetCursorPos(out var p) ? Screen.FromPoint(new(p.X, p.Y)).WorkingArea
            : Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        var handle = new WindowInteropHelper(this).EnsureHandle();
        NativeMethods.SetWindowPos(handle, new IntPtr(-1), area.Left, area.Top, 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
        double scale = NativeMethods.GetDpiForWindow(handle) / 96.0; if (scale <= 0) scale = 1;
        int width = Math.Min((int)(340 * scale), area.Width);
        availableHeight = Math.Min(560, Math.Max(100, area.Height - 16) / scale);
        int height = (int)(Math.Min(availableHeight, ContentHeight) * scale);
        ShowActivated = activate;
        Show();
        DpiHelper.Position(this, new(area.Left + (area.Width - width) / 2, area.Top + 18, width, height));
        if (activate) Activate();
    }

    internal void ShowBelow(CaptureToolbar toolbar)
    {
        ShowInTaskbar = false;
        Show();
        var p = toolbar.PointToScreen(new(toolbar.ActualWidth / 2, toolbar.ActualHeight));
        var h = new WindowInteropHelper(this).EnsureHandle();
        NativeMethods.SetWindowPos(h, new IntPtr(-1), (int)p.X, (int)p.Y, 0, 0, NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
        double scale = NativeMethods.GetDpiForWindow(h) / 96.0;
        var area = Screen.FromPoint(new((int)p.X, (int)p.Y)).WorkingArea;
        int width = Math.Min(area.Width, (int)(340 * scale));
        availableHeight = Math.Min(560, Math.Max(100, area.Bottom - (int)p.Y - 12) / scale);
        int height = (int)(Math.Min(availableHeight, ContentHeight) * scale);
        DpiHelper.Position(this, new(Math.Clamp((int)p.X - width / 2, area.Left, area.Right - width), (int)p.Y + 6, width, height));
        Activate();
    }

    internal void ShowProblem(string message)
    {
        Status.Text = message; Status.Visibility = Visibility.Visible;
    }

    internal void SetShortcuts(Shortcut capture, Shortcut paste)
    {
        EmptyHint.Text = $"{capture} to capture";
        PasteButton.ToolTip = paste.ToString();
        AutomationProperties.SetName(PasteButton, "Paste All, " + paste);
    }

    internal void ClearProblem() => Status.Visibility = Visibility.Collapsed;

    internal void Exit()
    {
        exiting = true;
        Close();
    }

    private void CloseReviewClick(object sender, RoutedEventArgs e) => Hide();

    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SnipItem item }) queue.Remove(item);
        e.Handled = true;
    }

    private void CardMouseDown(object sender, MouseButtonEventArgs e)
    {
        dragCandidate = null;
        for (var child = e.OriginalSource as DependencyObject; child is not null && child != sender;
             child = child is Visual ? VisualTreeHelper.GetParent(child) : (child as FrameworkContentElement)?.Parent)
            if (child is System.Windows.Controls.Primitives.ButtonBase) return;
        dragCandidate = (sender as FrameworkElement)?.DataContext as SnipItem;
        dragOrigin = e.GetPosition(this);
    }

    private void CardMouseUp(object sender, MouseButtonEventArgs e) => dragCandidate = null;

    private void CardMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) { dragCandidate = null; return; }
        if (dragCandidate is null || dragging is not null) return;
        var point = e.GetPosition(this);
        if (Math.Abs(point.X - dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        dragging = dragCandidate; dragCandidate = null;
        try
        {
            dragScroll.Start();
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DragFormat, dragging), DragDropEffects.Move);
        }
        finally { dragScroll.Stop(); dragging = null; ClearInsertion(); }
    }

    private bool IsQueueDrag(DragEventArgs e) => dragging is not null && e.Data.GetDataPresent(DragFormat) && e.Data.GetData(DragFormat) == dragging;

    private void QueueDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true; e.Effects = DragDropEffects.None;
        if (!IsQueueDrag(e)) return;
        dragInside = true;
        dragPoint = e.GetPosition(QueueScroll);
        UpdateInsertion();
        e.Effects = DragDropEffects.Move;
    }

    private void UpdateInsertion()
    {
        insertionIndex = queue.Count;
        double y = 0;
        for (var index = 0; index < queue.Count; index++)
        {
            if (Snips.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container) continue;
            double top = container.TranslatePoint(new(0, 0), QueueScroll).Y;
            if (dragPoint.Y < top + container.ActualHeight / 2) { insertionIndex = index; y = top; break; }
            y = top + container.ActualHeight - 8;
        }
        InsertionLine.Width = Math.Max(0, QueueScroll.ViewportWidth);
        Canvas.SetTop(InsertionLine, Math.Clamp(y, 0, Math.Max(0, QueueScroll.ActualHeight - 2)));
        InsertionLine.Visibility = Visibility.Visible;
    }

    private void QueueDrop(object sender, DragEventArgs e)
    {
        e.Handled = true; e.Effects = DragDropEffects.None;
        if (IsQueueDrag(e))
        {
            dragPoint = e.GetPosition(QueueScroll);
            UpdateInsertion();
            queue.Move(dragging!, insertionIndex);
            e.Effects = DragDropEffects.Move;
        }
        ClearInsertion();
    }

    private void QueueDragLeave(object sender, DragEventArgs e) => ClearInsertion();
    private void ClearInsertion()
    {
        dragInside = false;
        InsertionLine.Visibility = Visibility.Collapsed;
    }

    private void BulkPasteClick(object sender, RoutedEventArgs e) => PasteRequested?.Invoke();

    private void ClearClick(object sender, RoutedEventArgs e) => ClearRequested?.Invoke();

    private void ExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
}
