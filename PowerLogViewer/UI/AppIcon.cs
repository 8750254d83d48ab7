/*
 * Supplies the application icon once and caches it, trying the embedded resource first, then the
 * icon associated with the running executable, then the stock system application icon, so Value
 * never returns null.
 */
namespace PowerLogViewer.UI;

/// <summary>
/// 应用程序主图标。
/// 若资源中没有图标则回退到文件关联图标或系统应用图标。
/// </summary>
internal static class AppIcon
{
    private const string ResourceName = "PowerLogViewer.Assets.app.ico";

    private static Icon? _value;

    /// <summary>
    /// Loaded on first access and reused afterwards, so every form shares the same Icon instance.
    /// </summary>
    public static Icon Value => _value ??= Load();

    private static Icon Load()
    {
        // An ArgumentException from an unreadable resource stream is swallowed so loading falls
        // through to the next source.
        try
        {
            using Stream? stream = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is not null)
            {
                return new Icon(stream);
            }
        }
        catch (ArgumentException)
        {
        }

        try
        {
            Icon? fromFile = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (fromFile is not null)
            {
                return fromFile;
            }
        }
        catch (ArgumentException)
        {
        }

        return SystemIcons.Application;
    }

    /// <summary>取指定边长的位图（关于页等处展示用）。</summary>
    public static Bitmap ToBitmap(int size)
    {
        using Icon icon = new Icon(Value, new Size(size, size));
        // The sized copy is disposed after conversion, and the cached Value stays untouched.
        return icon.ToBitmap();
    }
}
