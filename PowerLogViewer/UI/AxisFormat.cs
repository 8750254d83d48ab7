/*
 * Maps a visible time span to a .NET date format string for chart axis labels, with coarser labels
 * as the span grows.
 */
namespace PowerLogViewer.UI;

/// <summary>
/// 按可视时间跨度挑一套主刻度格式：跨度越大粒度越粗，
/// 这样 X 轴既不显示冗余的日期（查一天时出现）也不挤成一团。
/// </summary>
internal static class AxisFormat
{
    public static string ForTimeSpan(TimeSpan span)
    {
        if (span.TotalDays < 1)
        {
            return "HH:mm";
        }

        if (span.TotalDays < 2)
        {
            return "MM-dd HH:mm";
        }

        if (span.TotalDays < 120)
        {
            return "MM-dd";
        }

        // For example, a 400-day span fails the 120-day test but passes this one, giving
        // "yyyy-MM".
        if (span.TotalDays < 1100)
        {
            return "yyyy-MM";
        }

        return "yyyy";
    }
}
