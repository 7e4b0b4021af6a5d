namespace PcLink.Desktop;

/// <summary>
/// The app icon. The artwork is not part of this source: a blank (transparent) placeholder
/// stands in for it until it is added.
/// </summary>
internal static class AppIcon
{
    public static Icon Load()
    {
        using var bitmap = LoadBitmap(32);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    public static Bitmap LoadBitmap(int size) => new(Math.Max(1, size), Math.Max(1, size));
}
