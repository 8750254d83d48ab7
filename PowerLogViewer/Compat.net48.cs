/*
 * net48 compatibility: the few .NET 5+ members the program calls that neither .NET Framework,
 * Mono nor the Polyfill package has.
 */
namespace PowerLogViewer;

internal static class EnvironmentCompat
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
}

internal static class StringCompat
{
    public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison)
    {
        var sb = new System.Text.StringBuilder();
        var start = 0;
        int at;
        while ((at = s.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(s, start, at - start).Append(newValue);
            start = at + oldValue.Length;
        }

        return sb.Append(s, start, s.Length - start).ToString();
    }
}

/// <summary>
/// TextBox.PlaceholderText: the text is kept per box and handed to Windows as the cue banner
/// (EM_SETCUEBANNER); where user32 is absent (Mono on Linux) it is only kept.
/// </summary>
internal static class TextBoxCompat
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
            set
            {
                if (Placeholders.TryGetValue(box, out _))
                    Placeholders.Remove(box);
                else
                    box.HandleCreated += (_, _) => SetCueBanner(box);
                Placeholders.Add(box, value ?? string.Empty);
                if (box.IsHandleCreated) SetCueBanner(box);
            }
        }
    }

    private static void SetCueBanner(TextBox box)
    {
        try { SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}

internal static class TaskCompat
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}

/// <summary>
/// Control.DeviceDpi: Mono's reference assemblies declare it but its runtime lacks it, so callers
/// ask the screen's DPI through this instead.
/// </summary>
internal static class ControlCompat
{
    public static int ScreenDpi(this Control control)
    {
        using var g = control.CreateGraphics();
        return (int)g.DpiX;
    }
}

/// <summary>
/// Control.DrawToBitmap: Mono paints the control alone and none of its children, so there the
/// picture of a shown control is copied from the screen instead; elsewhere DrawToBitmap runs.
/// </summary>
internal static class DrawToBitmapCompat
{
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    public static void RenderToBitmap(this Control control, Bitmap bitmap, Rectangle targetBounds)
    {
        if (!OnMono || !control.IsHandleCreated || !control.Visible)
        {
            control.DrawToBitmap(bitmap, targetBounds);
            return;
        }

        // The client area sits at this offset inside the control's outer bounds (a form's frame).
        var client = control.RectangleToScreen(control.ClientRectangle);
        var outer = control.Parent == null ? control.Location : control.Parent.RectangleToScreen(control.Bounds).Location;
        var source = Rectangle.Intersect(client, Screen.FromControl(control).Bounds);
        if (source.IsEmpty) return;
        using var g = Graphics.FromImage(bitmap);
        g.SetClip(targetBounds);
        g.CopyFromScreen(source.Location,
            new Point(targetBounds.X + source.X - outer.X, targetBounds.Y + source.Y - outer.Y), source.Size);
    }
}
