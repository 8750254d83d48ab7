/*
 * Builds CSV text in memory and writes it in one call as UTF-8 with a byte-order mark. Each file
 * starts with a fixed Chinese header row, then has one comma-joined row per item, with every field
 * passed through Escape. Times use the invariant pattern yyyy-MM-dd HH:mm:ss, and durations use a
 * day/hour/minute wording. FormatTime and FormatDuration are public and return an empty string for
 * null.
 */
using System.Globalization;
using System.IO;
using System.Text;
using PowerLogViewer.Models;

namespace PowerLogViewer.Services;

/// <summary>
/// 把开关机记录与事件明细导出为 CSV，便于在 Excel 等工具里二次统计。
/// </summary>
public static class CsvExporter
{
    /// <summary>导出开关机会话（一行一次开关机），带 BOM 以便 Excel 正确识别中文。</summary>
    public static void ExportSessions(string path, IEnumerable<PowerSession> sessions)
    {
        var sb = new StringBuilder();
        sb.AppendLine("开机时间,关机时间,运行时长,运行时长(不含睡眠),睡眠时长,关机类型,启动类型,说明");
        foreach (var s in sessions)
        {
            // An Unknown boot mode exports an empty cell rather than its label.
            sb.AppendLine(string.Join(',',
                Escape(FormatTime(s.StartTime)),
                Escape(FormatTime(s.EndTime)),
                Escape(FormatDuration(s.Duration)),
                Escape(FormatDuration(s.ActiveDuration)),
                Escape(FormatDuration(s.SleepDuration)),
                Escape(s.ShutdownType),
                Escape(s.BootMode == BootMode.Unknown ? string.Empty : s.BootMode.ToLabel()),
                Escape(s.Note)));
        }

        WriteWithBom(path, sb.ToString());
    }

    /// <summary>导出原始事件明细，便于追溯与细粒度核查。</summary>
    public static void ExportEvents(string path, IEnumerable<PowerEventRecord> records)
    {
        var sb = new StringBuilder();
        sb.AppendLine("时间,类别,事件ID,来源,用户,描述");
        foreach (var r in records)
        {
            sb.AppendLine(string.Join(',',
                Escape(r.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                Escape(r.Category),
                Escape(r.EventId.ToString(CultureInfo.InvariantCulture)),
                Escape(r.Provider),
                Escape(r.User),
                Escape(r.Summary)));
        }

        WriteWithBom(path, sb.ToString());
    }

    public static string FormatTime(DateTime? value) =>
        value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

    public static string FormatDuration(TimeSpan? value)
    {
        if (value is not { } span)
        {
            return string.Empty;
        }

        // The largest unit is truncated by the int cast. For example, 1 day 2 h 3 min gives "1 天 2
        // 小时 3 分", 90 minutes gives "1 小时 30 分", and 45 seconds gives "0 分 45 秒".
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} 天 {span.Hours} 小时 {span.Minutes} 分";
        }

        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours} 小时 {span.Minutes} 分"
            : $"{(int)span.TotalMinutes} 分 {span.Seconds} 秒";
    }

    /// <summary>
    /// Null becomes an empty cell. A field is quoted only when it holds a quote, comma or line
    /// break, with inner quotes doubled: a,b"c becomes "a,b""c".
    /// </summary>
    private static string Escape(string? value)
    {
        value ??= string.Empty;
        return value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// WriteAllText replaces any existing file at path.
    /// </summary>
    private static void WriteWithBom(string path, string content) =>
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
}
