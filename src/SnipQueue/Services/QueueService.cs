/*
 * Keeps an ordered queue of captured images for the thread that created the service, exposing it
 * as a read-only observable view. Every public operation first checks it runs on that thread. Add
 * gives each item the next 1-based position, while Remove and Move renumber the whole queue so
 * positions always match order.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SnipQueue.Models;

namespace SnipQueue.Services;

internal sealed class QueueService
{
    /// <summary>
    /// Captured at construction, so the service must be created on the thread that will use it;
    /// VerifyAccess throws on any other.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly ObservableCollection<SnipItem> items = [];
    internal ReadOnlyObservableCollection<SnipItem> Items { get; }
    internal int Count => items.Count;

    internal QueueService() => Items = new(items);

    internal SnipItem Add(BitmapSource image)
    {
        dispatcher.VerifyAccess();
        var item = new SnipItem(image, items.Count + 1);
        items.Add(item);
        Trace.WriteLine($"Screenshot added {item.Id}; queue count {Count}");
        return item;
    }

    internal bool Remove(SnipItem item)
    {
        dispatcher.VerifyAccess();
        if (!items.Remove(item)) return false;
        for (var index = 0; index < items.Count; index++) items[index].Position = index + 1;
        Trace.WriteLine($"Screenshot deleted {item.Id}; queue count {Count}");
        return true;
    }

    /// <summary>
    /// insertionIndex is a gap between items, from 0 to Count; for [A,B,C], moving A to gap 2 gives
    /// to=1 and [B,A,C], while gap 0 or 1 leaves A in place and returns false.
    /// </summary>
    internal bool Move(SnipItem item, int insertionIndex)
    {
        dispatcher.VerifyAccess();
        var from = items.IndexOf(item);
        if (from < 0 || insertionIndex < 0 || insertionIndex > items.Count) return false;
        var to = insertionIndex > from ? insertionIndex - 1 : insertionIndex;
        if (from == to) return false;
        items.Move(from, to);
        for (var index = 0; index < items.Count; index++) items[index].Position = index + 1;
        return true;
    }

    internal SnipItem[] Snapshot()
    {
        dispatcher.VerifyAccess();
        // Returns a copied array, so later queue changes do not affect the caller's list.
        return [.. items];
    }

    internal void Clear()
    {
        dispatcher.VerifyAccess();
        if (items.Count == 0) return;
        items.Clear();
        Trace.WriteLine("Queue cleared; new capture session; queue count 0");
    }
}
