using System.Windows.Media.Imaging;

namespace BelleVia.Sketch;

/// <summary>
/// Loads image files for Image elements.
/// </summary>
internal static class ImageLoader
{
    /// <summary>
    /// Reads the whole file at once (so its pixel size is known and the file is not kept open).
    /// A relative path is taken from the current folder; an absolute URI is used as it is.
    /// </summary>
    public static BitmapImage Load(string path)
    {
        var uri = Uri.TryCreate(path, UriKind.Absolute, out var absolute) ? absolute : new Uri(System.IO.Path.GetFullPath(path));
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = uri;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
