/*
 * Defines the data passed from the log reader to the rest of the program. PowerEventKind is the
 * classification TryClassify assigns; its extensions give the category label stored on each record
 * and tell which kinds bound a power cycle. BootMode and its extensions turn the numeric code from
 * event 27 into a mode and display labels. PowerEventRecord holds one classified event, with
 * optional fields filled only for events 6008, 41 and 27. PowerSession is a mutable span between a
 * start and an end, and its active time is derived from its total and sleep durations.
 */
namespace PowerLogViewer.Models;

/// <summary>
/// High-level category of a system event that describes how the machine
/// entered or left a working power state.
/// </summary>
public enum PowerEventKind
{
    /// <summary>System booted (6005, Kernel-General 12).</summary>
    Startup,
    /// <summary>Clean / orderly shutdown (6006, Kernel-General 13, Kernel-Power 109).</summary>
    CleanShutdown,
    /// <summary>Unexpected shutdown — power loss or hard crash (Kernel-Power 41, 6008).</summary>
    UnexpectedShutdown,
    /// <summary>A shutdown/restart command was issued by a process or user (1074).</summary>
    ShutdownCommand,
    /// <summary>Reason recorded for a shutdown (1076).</summary>
    ShutdownReason,
    /// <summary>System entered sleep (42).</summary>
    Sleep,
    /// <summary>System resumed from sleep (107).</summary>
    Resume,
    /// <summary>System uptime report (6013).</summary>
    Uptime,
    /// <summary>Boot type reported by Kernel-Boot 27.</summary>
    BootType
}

/// <summary>
/// Extension methods for <see cref="PowerEventKind"/>.
/// </summary>
public static class PowerEventKindExtensions
{
    /// <summary>
    /// Returns the human-readable Chinese category label for this event kind.
    /// </summary>
    public static string ToCategory(this PowerEventKind kind) => kind switch
    {
        PowerEventKind.Startup            => "开机",
        PowerEventKind.CleanShutdown      => "关机",
        PowerEventKind.UnexpectedShutdown => "异常",
        PowerEventKind.ShutdownCommand    => "指令",
        PowerEventKind.ShutdownReason     => "指令",
        PowerEventKind.Sleep              => "电源",
        PowerEventKind.Resume             => "电源",
        PowerEventKind.Uptime             => "信息",
        PowerEventKind.BootType           => "信息",
        _                                 => "其他",
    };

    /// <summary>
    /// Returns <see langword="true"/> for the kinds that mark a genuine power-cycle
    /// boundary, i.e. the system is actually coming online or going offline.
    /// </summary>
    public static bool IsPowerCycleEvent(this PowerEventKind kind) =>
        kind is PowerEventKind.Startup or PowerEventKind.CleanShutdown or PowerEventKind.UnexpectedShutdown;
}

/// <summary>
/// Type of a system boot as reported by Kernel-Boot event 27.
/// </summary>
public enum BootMode
{
    /// <summary>
    /// Lies outside the 0 to 4 range of the other members. ToBootMode never returns it, and ToLabel
    /// and ToDetail show it through their default arm.
    /// </summary>
    Unknown      = 0x7F_4F_65_55,
    /// <summary>Full kernel load (cold boot).</summary>
    Cold         = 0,
    /// <summary>Fast startup / hibernate-file restore.</summary>
    FastStartup  = 1,
    /// <summary>Resume from sleep / standby.</summary>
    ResumeFromSleep = 2,
    /// <summary>Hyper-V or virtualized boot.</summary>
    Hypervisor   = 3,
    /// <summary>Any other boot type code.</summary>
    Other        = 4,
}

/// <summary>
/// Extension methods for <see cref="BootMode"/>.
/// </summary>
public static class BootModeExtensions
{
    /// <summary>Short label for grid display.</summary>
    public static string ToLabel(this BootMode mode) => mode switch
    {
        BootMode.Cold           => "冷启动",
        BootMode.FastStartup    => "快速启动",
        BootMode.ResumeFromSleep=> "睡眠唤醒",
        BootMode.Hypervisor     => "虚拟化",
        BootMode.Other          => "其他启动",
        _                       => "未知",
    };

    /// <summary>Full label for detail panel / tooltip text.</summary>
    public static string ToDetail(this BootMode mode) => mode switch
    {
        BootMode.Cold         => "冷启动（完整加载内核）",
        BootMode.FastStartup  => "快速启动（内核自休眠文件恢复，混合关机）",
        BootMode.ResumeFromSleep => "从睡眠 / 待机唤醒",
        BootMode.Hypervisor   => "虚拟化启动",
        BootMode.Other        => "其他启动类型",
        _                     => "未知",
    };

    /// <summary>Maps a numeric boot type code (0-3) to a <see cref="BootMode"/>.</summary>
    public static BootMode ToBootMode(this int code) => code switch
    {
        0 => BootMode.Cold,
        1 => BootMode.FastStartup,
        2 => BootMode.ResumeFromSleep,
        3 => BootMode.Hypervisor,
        _ => BootMode.Other,
    };
}

/// <summary>
/// A single raw entry extracted from the Windows "System" event log that
/// represents a power-state transition.
/// </summary>
public sealed class PowerEventRecord
{
    /// <summary>
    /// The reader sets this to DateTime.MinValue when the event had no readable time.
    /// </summary>
    public DateTime     Time { get; init; }
    public PowerEventKind Kind { get; init; }
    /// <summary>
    /// Filled from Kind.ToCategory, so it repeats information already held in Kind.
    /// </summary>
    public string       Category { get; init; } = string.Empty;
    public string       Summary  { get; init; } = string.Empty;
    /// <summary>
    /// Stored as a long, although the reader assigns the int event ID.
    /// </summary>
    public long         EventId  { get; init; }
    public string       Provider  { get; init; } = string.Empty;
    /// <summary>
    /// Holds an account name, a SID string or an empty string, as resolved by the reader.
    /// </summary>
    public string       User      { get; init; } = string.Empty;
    /// <summary>
    /// Holds either the rendered message or the data values joined with " | "; it is empty when
    /// neither is available.
    /// </summary>
    public string       RawMessage{ get; init; } = string.Empty;
    /// <summary>
    /// The default matches the only log the reader queries.
    /// </summary>
    public string       LogName   { get; init; } = "System";

    /// <summary>
    /// Shutdown time reported by event 6008.
    /// May differ from the actual log entry ordering.
    /// </summary>
    public DateTime?    ReportedShutdownTime { get; init; }

    /// <summary>
    /// Extracted from Event 41 BugcheckCode: 0 = no crash (power loss); non-zero = bugcheck.
    /// </summary>
    public int?         BugcheckCode { get; init; }

    /// <summary>
    /// Extracted from Event 41 power-button timestamp. Non-null = power button was used to force the power-off.
    /// </summary>
    public DateTime?    PowerButtonTime { get; init; }

    /// <summary>
    /// Raw boot type code reported in Event 27 data[0].
    /// </summary>
    public int?         BootTypeValue { get; init; }
}

/// <summary>
/// A reconstructed session — one contiguous period of machine availability.
/// Pairs a startup with the shutdown that ended it.
/// </summary>
public sealed class PowerSession
{
    /// <summary>
    /// Either end can be null; IsCurrent treats a known start with no end as still running.
    /// </summary>
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Whether the EndTime was reconstructed rather than being present as a log event.
    /// </summary>
    public bool EndTimeReconstructed { get; set; }

    /// <summary>True when the end time is only a lower bound.</summary>
    public bool EndTimeIsLowerBound { get; set; }

    /// <summary>
    /// ActiveDuration subtracts SleepDuration from this value: 8 h with 2 h asleep gives 6 h, 8 h
    /// with 9 h asleep gives zero, and a null or zero sleep returns Duration unchanged.
    /// </summary>
    public TimeSpan? Duration { get; set; }

    // -- Sleep segments nested within this session's boundary.
    public List<(DateTime Sleep, DateTime Resume)> SleepSegments { get; set; } = new();

    /// <summary>
    /// Total sleep time within this session.
    /// </summary>
    public TimeSpan? SleepDuration { get; set; }

    /// <summary>
    /// Duration minus SleepDuration. Null if Duration is null; equals Duration when there is
    /// no positive SleepDuration; never below zero.
    /// </summary>
    public TimeSpan? ActiveDuration =>
        Duration is null ? null :
        SleepDuration is null || SleepDuration.Value <= TimeSpan.Zero ? Duration : Duration.Value - SleepDuration.Value < TimeSpan.Zero
            ? TimeSpan.Zero
            : Duration.Value - SleepDuration!.Value;

    /// <summary>Boot mode for this session. Defaults to <see cref="BootMode.Unknown"/>.</summary>
    public BootMode BootMode { get; set; } = BootMode.Unknown;

    /// <summary>
    /// Display label for the shutdown type, e.g. "异常关机"; defaults to "未知".
    /// </summary>
    public string ShutdownType { get; set; } = "未知";

    /// <summary>Explanatory note about the shutdown determination.</summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// A session with no start is never current, even when it has no end, and neither is an
    /// abnormal one whose end could not be recovered.
    /// </summary>
    public bool IsCurrent => StartTime is not null && EndTime is null && !IsUnexpected;
    /// <summary>
    /// Compares the exact label, so the default 未知 and any other wording give false.
    /// </summary>
    public bool IsUnexpected => ShutdownType == "异常关机";
}
