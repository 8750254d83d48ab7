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

internal static class TaskCompat
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
