using System.IO;
using System.Windows.Media.Imaging;

namespace ObneTix.App.Controls;

/// <summary>Image helpers for bytes that come from the network (QR codes).</summary>
public static class Images
{
    /// <summary>
    /// Decodes PNG/JPEG bytes fully during EndInit (OnLoad) and freezes the result, so it can be
    /// created on any thread and bound from the UI thread.
    /// </summary>
    public static BitmapImage FromBytes(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
