/*
 * Queries the Windows System event log newest first for a fixed set of event IDs, turns each
 * matching event into a PowerEventRecord and returns them oldest first, together with a warning, a
 * scan count and the elapsed time. Read drives the loop. For each event it fetches the time, data
 * properties and rendered message through SafeLocalTime, SafeProperties and SafeRawMessage, which
 * catch log errors. TryClassify then checks the provider and picks a kind and summary, and the
 * Extract helpers pull the extra fields of events 6008 and 41. The date helpers rebuild the
 * locale-formatted shutdown time of event 6008, and the property helpers turn raw data values into
 * numbers, file times and display text.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using PowerLogViewer.Models;

namespace PowerLogViewer.Services;

/// <summary>
/// Reads the Windows "System" event log and classifies the events that describe
/// power state transitions (startup, shutdown, crash, sleep, wake...).
/// </summary>
public sealed class SystemPowerLogReader
{
    // -------------------------------------------------------------------
    // Constants
    // -------------------------------------------------------------------

    /// <summary>Maximum number of events scanned per query to bound memory usage.</summary>
    private const int MaxScanRecords = 300_000;

    /// <summary>
    /// Used both as the query path and as the LogName stored on every record.
    /// </summary>
    private const string SystemLogName = "System";
    /// <summary>
    /// Matched by suffix through ProviderIs, so a full provider name such as
    /// Microsoft-Windows-Kernel-Power also passes.
    /// </summary>
    private const string KernelPowerProvider = "Kernel-Power";

    internal static readonly TimeSpan MergeWindow = TimeSpan.FromMinutes(10);

    // -------------------------------------------------------------------
    // Event IDs queried
    // -------------------------------------------------------------------

    private static readonly int[] TargetEventIds =
    {
        12, 13,          // Provider: Kernel-General   — OS started/shutting down
        41, 42, 107, 109, // Provider: Kernel-Power     — sleep/resume/shutdown transitions
        1074, 1076,       // Provider: User32          — user-initiated shutdown
        6005, 6006, 6008, 6013, // Provider: EventLog    — EventLogService start/stop/unexpected/uptime
        27,              // Provider: Kernel-Boot      — boot type
    };

    // -------------------------------------------------------------------
    // Format fallbacks (locale-tolerant), as a last
    // resort.
    // -------------------------------------------------------------------

    private static readonly string[] ExactFallbackFormats =
    {
        "yyyy-MM-dd", "yyyy/M/d", "M/d/yyyy", "d/M/yyyy", "yyyy年M月d日",
        "HH:mm:ss", "H:mm:ss", "h:mm:ss tt", "h:mm tt", "HH:mm",
    };

    // -------------------------------------------------------------------

    /// <summary>
    /// Reads log events within [from, to] and returns a classified result.
    /// Any problem encountered while reading the log sets
    /// <see cref="PowerLogReadResult.Warning"/>.
    /// </summary>
    public PowerLogReadResult Read(DateTime? from, DateTime? to)
    {
        // The stopwatch is stopped before the sort, so Elapsed covers reading and classifying but
        // not sorting.
        var sw = Stopwatch.StartNew();
        var records = new List<PowerEventRecord>();
        string? warning = null;
        // Counts every event the query returns, classified or not; after a break at the cap it
        // holds MaxScanRecords + 1.
        int scanned = 0;

        try
        {
            // The XPath filters only by event ID; provider checks happen later in TryClassify
            // because several IDs are shared by different sources.
            var query = new EventLogQuery(SystemLogName, PathType.LogName, BuildXPath())
            {
                ReverseDirection = true, // newest first — lets us bail early
            };

            // The reader is disposed when the try block is left, whether by the end of the loop, a
            // break or an exception.
            using var reader = new EventLogReader(query);
            // ReadEvent returns null once the query is exhausted, which fails the property pattern
            // and ends the loop.
            while (reader.ReadEvent() is { } record)
            {
                // Each record is disposed as soon as it has been handled, including on the
                // continue and break paths.
                using (record)
                {
                    scanned++;
                    // Example: at the 300,001st event the count passes the cap, the warning is set
                    // and the loop stops, so at most 300,000 events are examined.
                    if (scanned > MaxScanRecords)
                    {
                        warning = $"已达到扫描上限 {MaxScanRecords:N0} 条，结果可能不完整，请缩小时间范围后重试。";
                        break;
                    }

                    // A null time comes back when the record has no creation time or reading it
                    // fails; such events skip both window checks and are kept.
                    var time = SafeLocalTime(record);
                    // Because events arrive newest first, the first one older than from means
                    // every later one is older too, so the loop ends instead of skipping. This
                    // check runs before classification, so an unrecognised event can also end the
                    // scan.
                    if (time is { } && from is { } && time.Value < from.Value)
                        break; // reversed: once past the window start, stop entirely

                    var props = SafeProperties(record);
                    var rawMessage = SafeRawMessage(record);

                    // Unrecognised IDs and provider mismatches are dropped here but still count
                    // toward scanned.
                    if (!TryClassify(record, props, rawMessage, out var kind, out var summary, out var bootTypeCode))
                        continue;

                    // Too-new events cannot end the scan, because older events inside the window
                    // may still follow.
                    if (time is { } && to is { } && time.Value > to.Value)
                        continue; // outside window on the newest side — skip

                    // A missing time is stored as DateTime.MinValue, which puts the record first
                    // after sorting.
                    records.Add(new PowerEventRecord
                    {
                        Time = time ?? DateTime.MinValue,
                        Kind = kind,
                        Category = kind.ToCategory(),
                        Summary = summary,
                        EventId = record.Id,
                        Provider = record.ProviderName ?? string.Empty,
                        User = SafeUser(record),
                        RawMessage = rawMessage,
                        LogName = SystemLogName,
                        ReportedShutdownTime = ExtractReportedShutdownTime(record, props),
                        BugcheckCode = ExtractBugcheckCode(record, props),
                        PowerButtonTime = ExtractPowerButtonTime(record, props),
                        BootTypeValue = bootTypeCode < 0 ? null : bootTypeCode,
                    });
                }
            }
        }
        catch (EventLogNotFoundException)
        {
            // Each catch only sets the warning, so records added before the failure are still
            // sorted and returned. Exception types not listed here are not caught and reach the
            // caller.
            warning = "未找到系统事件日志，无法读取开关机记录。";
        }
        catch (UnauthorizedAccessException)
        {
            warning = "当前账户无权读取系统事件日志，请以管理员身份运行后重试。";
        }
        catch (EventLogException ex)
        {
            warning = $"读取系统事件日志失败：{ex.Message}";
        }

        // List.Sort is not stable, so events with the same timestamp may not keep their
        // newest-first order.
        sw.Stop();

        // Newest-first from the service ⇒ sort ascending for presentation.
        records.Sort((a, b) => a.Time.CompareTo(b.Time));

        // Warning stays null when the read finished without reaching the cap or hitting a caught
        // exception.
        return new PowerLogReadResult
        {
            Records = records,
            Warning = warning,
            Scanned = scanned,
            Elapsed = sw.Elapsed,
        };
    }

    // -------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------

    /// <summary>Constructs an XPath filter matching any of the target event IDs.</summary>
    private static string BuildXPath()
    {
        // Example: IDs 12 and 13 give "EventID=12 or EventID=13"; the whole list is joined the
        // same way.
        var idFilter = string.Join(" or ", TargetEventIds.Select(id => $"EventID={id}"));
        // Produces *[System[(EventID=12 or ... or EventID=27)]], which selects these IDs from any
        // provider in the log.
        return $"*[System[({idFilter})]]";
    }

    /// <summary>
    /// Attempts to map a raw event to a <see cref="PowerEventKind"/> with a readable summary.
    /// Returns <c>false</c> for events whose provider does not match the expected one.
    /// </summary>
    private static bool TryClassify(
        EventRecord record,
        IList<EventProperty> props,
        string rawMessage,
        out PowerEventKind kind,
        out string summary,
        out int bootTypeCode)
    {
        // -1 means no boot type. Only case 27 overwrites it, and Read turns any negative value
        // into a null BootTypeValue.
        bootTypeCode = -1;

        // Provider names disambiguate event IDs shared by different sources.
        string provider = record.ProviderName ?? string.Empty;
        int eventId = record.Id;

        // IDs 6005 to 6013 are accepted from any provider. Every other ID needs a provider suffix
        // match, and a mismatch breaks out to the false return.
        switch (eventId)
        {
            case 6005:
                kind = PowerEventKind.Startup;
                summary = "事件日志服务已启动（系统开机）";
                return true;

            case 6006:
                kind = PowerEventKind.CleanShutdown;
                summary = "事件日志服务已停止（系统正常关机）";
                return true;

            case 6008:
                kind = PowerEventKind.UnexpectedShutdown;
                // The declared time is read from data fields and is null when they are missing or
                // unparseable, which selects the generic text.
                var declared = ParseUnexpectedShutdownTime(props);
                summary = declared is { }
                    ? $"上一次关机是意外的（系统申报时刻 {declared:yyyy-MM-dd HH:mm:ss}，需与运行记录交叉校验）"
                    : "系统检测到上一次关机为意外关机（非正常断电或崩溃）";
                return true;

            case 6013:
                kind = PowerEventKind.Uptime;
                // The first data value of 6013 is taken as a number of seconds; FormatUptime
                // returns it unchanged when it is not a non-negative integer.
                var raw = FirstProperty(props);
                // The rendered message is used only when it has no unresolved %digit or %n
                // placeholders; otherwise a fixed label is used.
                if (!string.IsNullOrWhiteSpace(raw))
                    summary = "系统运行时长：" + FormatUptime(raw);
                else if (IsUsableText(rawMessage))
                    summary = Truncate(rawMessage, 140);
                else
                    summary = "系统运行时长上报";
                return true;

            // Kernel-General
            case 12:
                if (ProviderIs(provider, "Kernel-General"))
                {
                    kind = PowerEventKind.Startup;
                    summary = "操作系统已启动";
                    return true;
                }
                break;

            case 13:
                if (ProviderIs(provider, "Kernel-General"))
                {
                    kind = PowerEventKind.CleanShutdown;
                    summary = "操作系统正在关闭";
                    return true;
                }
                break;

            // Kernel-Power
            case 41:
                if (ProviderIs(provider, KernelPowerProvider))
                {
                    kind = PowerEventKind.UnexpectedShutdown;
                    summary = DescribeKernelPower41(props);
                    return true;
                }
                break;

            case 42:
                if (ProviderIs(provider, KernelPowerProvider))
                {
                    kind = PowerEventKind.Sleep;
                    summary = "系统进入睡眠状态";
                    return true;
                }
                break;

            case 107:
                if (ProviderIs(provider, KernelPowerProvider))
                {
                    kind = PowerEventKind.Resume;
                    summary = "系统已从睡眠状态恢复";
                    return true;
                }
                break;

            case 109:
                if (ProviderIs(provider, KernelPowerProvider))
                {
                    kind = PowerEventKind.CleanShutdown;
                    summary = "内核已发起系统关机";
                    return true;
                }
                break;

            // User32
            case 1074:
                if (ProviderIs(provider, "User32"))
                {
                    kind = PowerEventKind.ShutdownCommand;
                    summary = "由进程或用户发起了关机 / 重启指令";
                    return true;
                }
                break;

            case 1076:
                if (ProviderIs(provider, "User32"))
                {
                    kind = PowerEventKind.ShutdownReason;
                    summary = "系统已记录关机原因";
                    return true;
                }
                break;

            // Kernel-Boot
            case 27:
                // This case names the full provider, but ProviderIs still needs only the suffix to
                // match.
                if (ProviderIs(provider, "Microsoft-Windows-Kernel-Boot"))
                {
                    kind = PowerEventKind.BootType;
                    // A missing or non-numeric first value becomes 0, which ToBootMode maps to
                    // Cold. The same value goes into bootTypeCode, so here it never keeps the -1
                    // marker.
                    int modeCode = ToInt(props, 0) ?? 0;
                    bootTypeCode = modeCode;
                    summary = "系统引导类型：" + BootModeExtensions.ToDetail(BootModeExtensions.ToBootMode(modeCode));
                    return true;
                }
                break;
        }

        // Not a recognised power event.
        kind = PowerEventKind.Uptime;
        // kind and summary are set only because out parameters must be assigned; Read ignores them
        // when false is returned.
        summary = string.Empty;
        return false;
    }

    /// <summary>
    /// Builds a human-readable summary for Kernel-Power 41 events based on its
    /// bugcheck and power-button timer properties.
    /// </summary>
    private static string DescribeKernelPower41(IList<EventProperty> props)
    {
        // A bugcheck of 0 or an absent value falls through. X8 prints the bit pattern, so a uint
        // code cast to a negative int still shows eight hex digits, for example -1 prints
        // FFFFFFFF.
        if (ToInt(props, 0) is { } bugcheck && bugcheck != 0)
        {
            return $"系统崩溃后重启（Bugcheck 0x{bugcheck:X8}）";
        }

        // A recorded power-button timestamp indicates a forced power-off.
        if (ToFileTime(props, 6) is { } buttonTime)
            return $"系统在未正常关机的情况下重启（长按电源键强制关机，发生于 {buttonTime:yyyy-MM-dd HH:mm:ss}）";

        // Reached when there is no non-zero bugcheck and property 6 is missing, zero or
        // unparseable.
        return "系统在未正常关机的情况下重启（未记录蓝屏代码，可能为断电或系统卡死）";
    }

    /// <summary>Case-insensitive check that the provider name ends with the given suffix.</summary>
    private static bool ProviderIs(string provider, string suffix)
        => provider.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Safely retrieves the event timestamp, returning <c>null</c> on failure.</summary>
    private static DateTime? SafeLocalTime(EventRecord record)
    {
        // ToLocalTime uses the machine's current time zone, so the same event can show different
        // times on machines set to different zones.
        try { return record.TimeCreated?.ToLocalTime(); }
        catch (EventLogException) { return null; }
    }

    /// <summary>
    /// Safely retrieves the sequential property values from the event record.
    /// Returns an empty array on failure.
    /// </summary>
    private static IList<EventProperty> SafeProperties(EventRecord record)
    {
        // A failure and a record with no data both yield an empty list, which every helper below
        // treats as missing values.
        try { return record.Properties; }
        catch (EventLogException) { return Array.Empty<EventProperty>(); }
    }

    /// <summary>
    /// Safely retrieves the Windows principal associated with the event,
    /// translated to an NT account name when possible, otherwise the raw SID.
    /// </summary>
    private static string SafeUser(EventRecord record)
    {
        try
        {
            // An event without a recorded SID gives an empty string.
            SecurityIdentifier? sid = record.UserId;
            if (sid is null) return string.Empty;
            // When no account maps to the SID, its string form is returned instead of a name.
            try { return sid.Translate(typeof(NTAccount)).Value; }
            catch (IdentityNotMappedException) { return sid.Value; }   // e.g. well-known SIDs
        }
        catch (EventLogException) { return string.Empty; }
    }

    /// <summary>
    /// Retrieves the rendered (formatted) event message from the Windows event log.
    /// Falls back to flattened property values if formatting fails.
    /// </summary>
    private static string SafeRawMessage(EventRecord record)
    {
        // Preferred: the locally-rendered Windows event message.
        try
        {
            // FormatDescription exists only on EventLogRecord, so other EventRecord types go
            // straight to the fallback.
            if (record is EventLogRecord elr)
            {
                string? formatted = elr.FormatDescription();
                // A blank rendering also falls through, so a message with no usable template still
                // yields text from the data.
                if (!string.IsNullOrWhiteSpace(formatted))
                    return formatted.Trim();
            }
        }
        catch (EventLogException)
        {
            // Falls through to the property-based reconstruction below.
        }
        catch (InvalidOperationException)
        {
            // Falls through to the property-based reconstruction below.
        }
        catch (ArgumentException)
        {
            // Message template references are unavailable; reconstruct from properties.
        }

        // Fallback: reconstruct from raw property values.
        var props = SafeProperties(record);
        // SafeProperties is called again here, so a second read failure also produces an empty
        // string.
        if (props.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        for (int i = 0; i < props.Count; i++)
        {
            // Example: data values 5 and "abc" become "5 | abc"; a null value adds nothing between
            // its separators.
            if (i > 0) sb.Append(" | ");
            sb.Append(Convert.ToString(props[i].Value, CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Parses the shutdown time reported by event 6008
    /// (data[0] = time text, data[1] = date text).
    /// </summary>
    public static DateTime? ParseUnexpectedShutdownTime(IList<EventProperty> props)
    {
        // Also reached from TryClassify and ExtractReportedShutdownTime, so each 6008 event has
        // its pair parsed twice.
        if (props.Count < 2) return null;

        return CombineDateTime(
            Convert.ToString(props[1].Value, CultureInfo.InvariantCulture),
            Convert.ToString(props[0].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>Combines a localized date text and time text into one value.</summary>
    internal static DateTime? CombineDateTime(string? dateText, string? timeText)
    {
        if (string.IsNullOrWhiteSpace(dateText) || string.IsNullOrWhiteSpace(timeText))
            return null;

        // Both halves are normalised first; if either fails to parse the result is null rather
        // than a partial value.
        if (!TryParseLocalized(Normalize(dateText), out var date) || !TryParseLocalized(Normalize(timeText), out var time))
            return null;

        // Only the calendar day of the date text and the time of day of the time text are kept. A
        // time-only text parses with today's date, and that date is discarded here.
        return date.Date + time.TimeOfDay;
    }

    /// <summary>Strips invisible formatting characters (e.g. direction marks) and trims.</summary>
    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Only the Format category is dropped; letters, digits, separators and spaces pass
            // through, and the final Trim removes outer whitespace.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format)
                sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Parses a date or time text using the current culture, the invariant culture
    /// and finally a list of exact formats.
    /// </summary>
    private static bool TryParseLocalized(string text, out DateTime value)
    {
        // Text carrying an AM or PM designator tries the invariant culture first, whose
        // designators are exactly AM and PM, before the current culture gets a chance.
        if ((text.Contains("AM", StringComparison.OrdinalIgnoreCase) || text.Contains("PM", StringComparison.OrdinalIgnoreCase))
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            return true;

        // For other text the machine's culture goes first, so its day and month order decides
        // ambiguous values.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value))
            return true;

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            return true;

        // M/d/yyyy is listed before d/M/yyyy, so text that fits both is read month first.
        foreach (var format in ExactFallbackFormats)
        {
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return true;
        }

        // value must be assigned on the failure path; callers ignore it when false is returned.
        value = default;
        return false;
    }

    private static DateTime? ExtractReportedShutdownTime(EventRecord record, IList<EventProperty> props)
    {
        // Only 6008 carries a reported time. Read calls every Extract helper for every classified
        // event, so the ID is checked again here, without a provider check, as in TryClassify.
        if (record.Id != 6008) return null;
        return ParseUnexpectedShutdownTime(props);
    }

    private static int? ExtractBugcheckCode(EventRecord record, IList<EventProperty> props)
    {
        // Both the ID and the provider must match, as in TryClassify's case 41, so an event 41
        // from another source gets no bugcheck.
        if (record.Id != 41 || !ProviderIs(record.ProviderName ?? string.Empty, KernelPowerProvider))
            return null;
        // A stored 0 stays 0 here, whereas the summary text treats it as no crash, so a record can
        // carry BugcheckCode 0.
        return ToInt(props, 0);
    }

    private static DateTime? ExtractPowerButtonTime(EventRecord record, IList<EventProperty> props)
    {
        if (record.Id != 41 || !ProviderIs(record.ProviderName ?? string.Empty, KernelPowerProvider))
            return null;
        // Property 6 is read as a FILETIME; zero, a missing value or an unparseable value gives
        // null.
        return ToFileTime(props, 6);
    }

    // -------------------------------------------------------------------
    // Property helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// Extracts the DWORD data value at the given 0-indexed property position.
    /// Returns the parsed value or <see langword="null"/> if missing / non-numeric.
    /// </summary>
    private static int? ToInt(IList<EventProperty> props, int index)
    {
        // An index past the end, including any index into an empty list, gives null.
        if (index >= props.Count) return null;
        var val = props[index].Value;

        // uint and long are cast unchecked, keeping the low 32 bits. Other types go through
        // invariant text, so a byte 7 becomes "7" and parses to 7, while a null or non-numeric
        // value gives null.
        return val switch
        {
            int i    => i,
            uint u   => (int)u,
            long l   => (int)l,
            _        => int.TryParse(
                            Convert.ToString(val, CultureInfo.InvariantCulture),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var parsed) ? parsed : (int?)null
        };
    }

    /// <summary>
    /// Extracts a 64-bit <c>FILETIME</c> value from the event data at the given
    /// 0-indexed property position. Returns <see langword="null"/> if the value is
    /// missing, zero, or unparseable.
    /// </summary>
    private static DateTime? ToFileTime(IList<EventProperty> props, int index)
    {
        if (index >= props.Count) return null;
        var val = props[index].Value;

        // Any other type is parsed from invariant text; a failure becomes 0, which is then treated
        // as missing.
        long raw = val switch
        {
            long  l => l,
            ulong u  => (long)u,
            _      => long.TryParse(
                            Convert.ToString(val, CultureInfo.InvariantCulture),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var parsed) ? parsed : 0L
        };

        // Zero and negative values return null, including a ulong above long.MaxValue that turns
        // negative in the cast.
        if (raw <= 0) return null;

        try
        {
            // A FILETIME is a UTC tick count, so it is read as UTC and then shifted to local time,
            // like the event times. Values beyond DateTime's range throw and are caught below.
            return DateTime.FromFileTimeUtc(raw).ToLocalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            // Invalid filetime; return null so callers skip the value silently.
            return null;
        }
    }

    /// <summary>Returns the first property value as text, or an empty string.</summary>
    private static string FirstProperty(IList<EventProperty> props)
    {
        if (props.Count <= 0) return string.Empty;
        return Convert.ToString(props[0].Value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Returns <see langword="false"/> for empty text or text that still holds
    /// unresolved message placeholders such as "%1" or "%n".
    /// </summary>
    private static bool IsUsableText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Stopping one short of the end keeps text[i + 1] in range, so a trailing % is accepted.
        // Example: "Up %1" is rejected, while "100%" is kept.
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] == '%' && (char.IsDigit(text[i + 1]) || text[i + 1] == 'n'))
                return false;
        }
        return true;
    }

    /// <summary>Flattens line breaks and cuts the text to the given length.</summary>
    private static string Truncate(string text, int maxLength)
    {
        // Line breaks become spaces before the length is measured. Example: a 200-character
        // message keeps its first 140 characters plus an ellipsis, so the result can be maxLength
        // + 1 characters long.
        var flat = text.Trim().Replace("\r\n", " ").Replace('\n', ' ');
        return flat.Length > maxLength ? flat.Substring(0, maxLength) + "…" : flat;
    }

    /// <summary>Formats an uptime given in seconds; returns the raw text when not a valid number.</summary>
    private static string FormatUptime(string raw)
    {
        // Non-numeric or negative text is returned as it was, so the summary still shows the raw
        // value.
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            return raw;

        var span = TimeSpan.FromSeconds(seconds);
        // Examples: 90061 s gives 1 天 1 小时 1 分, 3725 s gives 1 小时 2 分, and 125 s gives 2 分 5 秒.
        // Seconds are dropped once the span reaches an hour.
        if (span.TotalDays >= 1)
            return $"{(int)span.TotalDays} 天 {span.Hours} 小时 {span.Minutes} 分";
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours} 小时 {span.Minutes} 分";
        return $"{(int)span.TotalMinutes} 分 {span.Seconds} 秒";
    }
}
