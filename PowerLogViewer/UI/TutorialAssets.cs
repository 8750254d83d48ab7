/*
 * Supplies the tutorial figures by key from the images embedded under Assets/tutorial. Each call
 * returns a new copy, so callers may keep or dispose it; a key without an image gives null.
 */
namespace PowerLogViewer.UI;

internal static class TutorialAssets
{
    private const string ResourcePrefix = "PowerLogViewer.Assets.tutorial.";

    public static Image? Load(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        using var stream = typeof(TutorialAssets).Assembly.GetManifestResourceStream(ResourcePrefix + key + ".png");
        if (stream is null)
            return null;

        // GDI+ reads an image lazily from its stream, so the copy detaches it before the stream closes.
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
