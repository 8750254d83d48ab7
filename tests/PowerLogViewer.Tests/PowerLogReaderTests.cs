/*
 * Tests the system power log reader and the session builder. Read points the POWERLOG_EVENT_LOG
 * environment variable at an XML file, runs SystemPowerLogReader and then restores the old value,
 * so every file-based test goes through that helper. The sample tests check event counts,
 * ordering, kinds and how records pair into sessions. The other tests give PowerSessionBuilder
 * hand-built records to check crash sessions and end times that are only lower bounds.
 */
using PowerLogViewer.Models;
using PowerLogViewer.Services;

namespace PowerLogViewer.Tests;

// Reads stubs/events-sample.xml through the event log stand-in (POWERLOG_EVENT_LOG).
public class PowerLogReaderTests
{
    /// <summary>
    /// Resolved against the test output directory, so the sample XML must be copied next to the
    /// test assembly.
    /// </summary>
    private static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "events-sample.xml");

    private static PowerLogReadResult Read(string file, DateTime? from = null)
    {
        // The old value may be null, and setting null in the finally block removes the variable
        // again.
        var saved = Environment.GetEnvironmentVariable("POWERLOG_EVENT_LOG");
        Environment.SetEnvironmentVariable("POWERLOG_EVENT_LOG", file);
        try
        {
            return new SystemPowerLogReader().Read(from, null);
        }
        finally
        {
            // Restoring in finally keeps a throwing Read from leaving the path set for later
            // tests.
            Environment.SetEnvironmentVariable("POWERLOG_EVENT_LOG", saved);
        }
    }

    [Fact]
    public void Sample_log_is_read_oldest_first_and_paired_into_sessions()
    {
        var result = Read(Sample);

        Assert.Null(result.Warning);
        // 53 events carry a queried ID; one is a network adapter's own event 27, which is dropped.
        Assert.Equal(53, result.Scanned);
        Assert.Equal(52, result.Records.Count);
        // OrderBy is stable and Assert.Equal compares the sequences in order, so this passes only
        // if the reader already returns records in ascending time order.
        Assert.Equal(result.Records.OrderBy(r => r.Time), result.Records);
        // Every one of the nine kinds the reader classifies.
        Assert.Equal(9, result.Records.Select(r => r.Kind).Distinct().Count());

        // The reference time falls after the last event, so the final session without an end is
        // reported as running.
        var sessions = PowerSessionBuilder.Build(result.Records, new DateTime(2026, 12, 18));
        Assert.Equal(new[] { "正常关机", "正常关机", "正常关机", "正常关机", "异常关机", "运行中" }, sessions.Select(s => s.ShutdownType));
        // Only the first and third sessions contain a sleep segment.
        Assert.Equal(new[] { 1, 0, 1, 0, 0, 0 }, sessions.Select(s => s.SleepSegments.Count));
        Assert.Equal(BootMode.FastStartup, sessions[1].BootMode);
        // The fifth session ended in a crash, so its end time is rebuilt rather than read, and its
        // note carries the bugcheck code.
        var crash = sessions[4];
        Assert.Equal(new DateTime(2026, 12, 5, 11, 47, 32), crash.EndTime);
        Assert.True(crash.EndTimeReconstructed);
        Assert.Equal("系统崩溃（Bugcheck 0x0000009F）", crash.Note);
    }

    [Fact]
    public void Reading_stops_at_the_first_event_older_than_the_window()
    {
        // Uses the time of the last startup (ID 12) as the window start, so only the latest boot
        // and what follows fall inside it.
        var from = Read(Sample).Records.Last(r => r.EventId == 12).Time;

        var result = Read(Sample, from);

        Assert.Equal(8, result.Records.Count);
        Assert.All(result.Records, r => Assert.True(r.Time >= from));
        // The reader moves from newer to older events, so exactly one out-of-window event is
        // scanned before it stops.
        Assert.Equal(result.Records.Count + 1, result.Scanned);
    }

    [Fact]
    public void Missing_log_gives_the_warning_instead_of_throwing()
    {
        // The path does not exist, so the reader returns the warning and an empty list rather than
        // throwing.
        var result = Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "no-such-log.xml"));

        Assert.Equal("未找到系统事件日志，无法读取开关机记录。", result.Warning);
        Assert.Empty(result.Records);
    }

    [Fact]
    public void A_crash_with_no_recoverable_end_is_not_the_running_session()
    {
        var day = new DateTime(2026, 9, 12);
        // The event 41 at 16:00:05 follows the second startup but reports the first boot's
        // abnormal end, so session one is closed and not current, and the 16:00 boot is the
        // running one.
        var sessions = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            new() { Time = day.AddHours(10), Kind = PowerEventKind.Startup, EventId = 12 },
            new() { Time = day.AddHours(16), Kind = PowerEventKind.Startup, EventId = 12 },
            new() { Time = day.AddHours(16).AddSeconds(5), Kind = PowerEventKind.UnexpectedShutdown, EventId = 41 },
        }, day.AddHours(20));

        Assert.Equal(["异常关机", "运行中"], sessions.Select(s => s.ShutdownType));
        Assert.Equal([false, true], sessions.Select(s => s.IsCurrent));
    }

    // A 6008 time before the last sign of life is replaced by that sign as a lower bound.
    [Theory]
    [InlineData(PowerEventKind.Uptime, true)]
    [InlineData(PowerEventKind.ShutdownCommand, true)]
    [InlineData(PowerEventKind.ShutdownReason, false)]
    public void Alive_evidence_bounds_an_impossible_reported_shutdown(PowerEventKind kind, bool bounded)
    {
        var day = new DateTime(2026, 9, 21);
        var sessions = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            new() { Time = day.AddHours(8), Kind = PowerEventKind.Startup, EventId = 12 },
            new() { Time = day.AddHours(12), Kind = kind },
            new() { Time = day.AddHours(17), Kind = PowerEventKind.Startup, EventId = 12 },
            new() { Time = day.AddHours(17).AddSeconds(6), Kind = PowerEventKind.UnexpectedShutdown, EventId = 6008, ReportedShutdownTime = day.AddHours(8).AddSeconds(4) },
        }, day.AddHours(20));

        // Worked case: the reported end of 08:00:04 is earlier than the 12:00 event, so Uptime or
        // ShutdownCommand moves the end to 12:00 and flags it as a lower bound, while
        // ShutdownReason leaves 08:00:04 in place.
        Assert.Equal(bounded ? day.AddHours(12) : day.AddHours(8).AddSeconds(4), sessions[0].EndTime);
        Assert.Equal(bounded, sessions[0].EndTimeIsLowerBound);
    }
}
