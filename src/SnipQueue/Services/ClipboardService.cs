/*
 * Saves every queued snip as an image file in a new temporary folder, then puts those paths on the
 * clipboard as one file drop list. PublishAsync reads the output settings once, names all files up
 * front, encodes them on a pool thread and retries the clipboard while another process holds it.
 */
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnipQueue.Models;

namespace SnipQueue.Services;

/// <summary>Puts the whole queue on the clipboard as files, so that one paste brings every snip.</summary>
internal sealed class ClipboardService(TemporaryFileManager files)
{
    internal void CleanStale() => files.CleanStale();

    internal async Task PublishAsync(SnipItem[] items)
    {
        // Settings are read on each publish, so changes made in SettingsWindow apply to the next
        // paste.
        var options = new OutputSettings().Load();
        var folder = files.CreateFolder();
        var now = DateTime.Now;
        // Names follow the order of items and use one shared timestamp, so every file in a batch
        // has the same time part.
        var names = items.Select(item => Path.Combine(folder, options.BaseFilename(item.Position, now) + (options.Jpeg ? ".jpg" : ".png"))).ToArray();
        await Task.Run(() =>
        {
            // Encoding runs off the UI thread, so the images must be usable from another thread;
            // CaptureService freezes them.
            for (var index = 0; index < items.Length; index++) Save(items[index].Image, options, names[index]);
        });
        var paths = new StringCollection();
        paths.AddRange(names);
        // Retries up to 10 times, 100 ms apart, which is about 900 ms of waiting. The tenth
        // failure becomes an IOException that wraps the last COMException.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetFileDropList(paths);
                return;
            }
            catch (COMException ex)
            {
                if (attempt == 10) throw new IOException("Another program is holding the clipboard", ex);
                await Task.Delay(100);
            }
        }
    }

    private static void Save(BitmapSource image, OutputOptions options, string path)
    {
        // For example, a Scale of 75 gives 0.75. At 100 the image is encoded unscaled, without a
        // transform.
        var scale = options.Scale / 100d;
        BitmapEncoder encoder = options.Jpeg ? new JpegBitmapEncoder() : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(options.Scale == 100 ? image : new TransformedBitmap(image, new ScaleTransform(scale, scale))));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
