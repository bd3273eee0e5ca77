using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TORLEVEX.Desktop;

/// <summary>Makes a SET's picture from a chosen file or the clipboard: smaller, so the SET stays small.</summary>
public static class PictureLoader
{
    private static readonly int[] Widths = { 1920, 1400, 1000, 700 };
    private static readonly int[] Qualities = { 85, 70, 55 };

    /// <summary>The picture in the clipboard, PNG-encoded; null when there is none.</summary>
    public static byte[]? FromClipboard()
    {
        try
        {
            // Both checks are needed: GetImage can still return null or a non-bitmap, and the type
            // pattern turns either into null rather than an exception.
            if (!Clipboard.ContainsImage() || Clipboard.GetImage() is not BitmapSource img)
                return null;
            // PNG keeps the picture lossless whatever its source format was.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return null;   // another program holds the clipboard
        }
    }

    /// <summary>
    /// The picture as it is when it fits <paramref name="maxBytes"/>, else re-encoded as JPEG at the
    /// first width and quality that fits; null when none does or the bytes are no picture.
    /// </summary>
    public static byte[]? Fit(byte[] picture, int maxBytes)
    {
        if (picture.Length <= maxBytes) return picture;
        try
        {
            BitmapSource source = BitmapFrame.Create(new MemoryStream(picture), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Widths above the picture's own are skipped: making it larger never makes it smaller.
            foreach (var width in Widths.Where(w => w <= source.PixelWidth).DefaultIfEmpty(source.PixelWidth))
            {
                var scale = (double)width / source.PixelWidth;
                var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
                foreach (var quality in Qualities)
                {
                    var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                    encoder.Frames.Add(BitmapFrame.Create(scaled));
                    using var ms = new MemoryStream();
                    encoder.Save(ms);
                    if (ms.Length <= maxBytes) return ms.ToArray();
                }
            }
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException)
        {
        }
        return null;
    }
}
