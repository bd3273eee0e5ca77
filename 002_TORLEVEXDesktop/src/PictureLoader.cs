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
}
