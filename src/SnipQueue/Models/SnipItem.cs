/*
 * Holds one captured image, frozen so it can be shared across threads, with a small frozen
 * thumbnail and a queue position that raises PropertyChanged only when the value changes.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SnipQueue.Models;
internal sealed class SnipItem : INotifyPropertyChanged
{
    private int position;
    public Guid Id { get; } = Guid.NewGuid();
    public BitmapSource Image { get; }
    public BitmapSource Thumbnail { get; }
    public int Position
    {
        get => position;
        internal set { if (position == value) return; position = value; PropertyChanged?.Invoke(this, new(nameof(Position))); }
    }
    internal SnipItem(BitmapSource image, int position)
    {
        // Unfrozen input is cloned before freezing, so the caller's bitmap stays unfrozen.
        Image = image.IsFrozen ? image : image.Clone();
        if (!Image.IsFrozen) Image.Freeze();
        Position = position;
        // Fits inside 256×144 and never enlarges: 1920×1080 gives 0.133 and becomes 256×144, while
        // 100×50 keeps scale 1.
        var scale = Math.Min(1, Math.Min(256d / Image.PixelWidth, 144d / Image.PixelHeight));
        var scaled = new FormatConvertedBitmap(new TransformedBitmap(
            Image, new ScaleTransform(scale, scale)), PixelFormats.Bgra32, null, 0);
        var stride = scaled.PixelWidth * 4;
        var pixels = new byte[stride * scaled.PixelHeight];
        // Copying into a standalone Bgra32 bitmap at 96 DPI detaches the thumbnail from the
        // transform chain.
        scaled.CopyPixels(pixels, stride, 0);
        Thumbnail = BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight, 96, 96,
            PixelFormats.Bgra32, null, pixels, stride);
        Thumbnail.Freeze();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
