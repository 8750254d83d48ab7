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
