/*
 * Turns power event records into run sessions in one pass over the time-sorted records. A startup
 * opens a session and a clean shutdown closes it. A startup that arrives while a session is still
 * open closes the old one as unexpected, with no end time. Three passes then work over the built
 * list and the same sorted records. Unexpected-shutdown evidence relabels sessions, explains the
 * cause and may backfill end times. Sleep and resume pairs become sleep segments, and boot-type
 * records set each session's boot mode.
 */
using PowerLogViewer.Models;

namespace PowerLogViewer.Services;

/// <summary>
/// 由电源事件记录构建运行会话（开机到关机），并标注异常关机原因、睡眠区间与启动方式。
/// </summary>
public static class PowerSessionBuilder
{
    /// <summary>
    /// ShutdownType holds one of these display strings; TypeRunning is set both on newly opened
    /// sessions and on the one still open when the records run out.
    /// </summary>
    public const string TypeClean = "正常关机";
    public const string TypeUnexpected = "异常关机";
    public const string TypeRunning = "运行中";
    public const string TypeUnknown = "未知";

    /// <summary>
    /// When several evidence records land on one session, the note with the highest rank wins:
    /// bugcheck beats power button, and power button beats generic. The "unresponsive while asleep"
    /// case shares rank 2.
    /// </summary>
    private const int RankGeneric = 1;
    private const int RankPowerButton = 2;
    private const int RankBugcheck = 3;

    /// <summary>6008 申报的关机时刻早于它之前最后一条运行证据时的说明：我们只能给出一个下界。</summary>
    private const string LowerBoundNote =
        "6008 申报的关机时刻早于运行记录，已按最后一条运行证据给出下界";

    /// <summary>
    /// Evidence only attaches to sessions that started more than this long before it. For example,
    /// evidence logged at 10:00 gives a cutoff of 09:55, so a boot at 09:57 is passed over for one
    /// at 09:00.
    /// </summary>
    private static readonly TimeSpan EvidenceLookback = TimeSpan.FromMinutes(5);

    /// <param name="records">任意顺序的原始记录，函数内部会按时间排序。</param>
    /// <param name="now">没有正常关机记录的会话，其“结束时间”视为此刻。</param>
    public static List<PowerSession> Build(IReadOnlyList<PowerEventRecord> records, DateTime now)
    {
        var sessions = new List<PowerSession>();
        if (records.Count == 0)
        {
            return sessions;
        }

        // The session loop below assumes chronological order; OrderBy is stable, so records with
        // equal times keep their input order.
        var ordered = records.OrderBy(r => r.Time).ToList();

        // The session opened by the latest startup that no clean shutdown has closed yet; it is
        // null between sessions.
        PowerSession? current = null;
        foreach (var record in ordered)
        {
            switch (record.Kind)
            {
                case PowerEventKind.Startup:
                    // A startup within MergeWindow of the open session's start is taken as a
                    // duplicate record of the same boot and dropped.
                    if (current != null && record.Time - current.StartTime!.Value < SystemPowerLogReader.MergeWindow)
                    {
                        break;
                    }

                    // Reaching another real startup means no clean shutdown was seen. The old
                    // session is stored with no end time, which ApplyUnexpectedEvidence may fill
                    // in later.
                    if (current != null)
                    {
                        CloseAsUnexpected(current, sessions, "未检测到正常关机记录（可能为断电或系统崩溃）");
                    }

                    current = new PowerSession
                    {
                        StartTime = record.Time,
                        ShutdownType = TypeRunning
                    };
                    break;

                case PowerEventKind.CleanShutdown:
                    if (current != null)
                    {
                        current.EndTime = record.Time;
                        current.Duration = record.Time - current.StartTime!.Value;
                        current.ShutdownType = TypeClean;
                        // 裁掉负数
                        if (current.Duration.Value < TimeSpan.Zero)
                        {
                            current.Duration = TimeSpan.Zero;
                        }

                        sessions.Add(current);
                        current = null;
                    }
                    else
                    {
                        // 时间范围内没有对应的开机记录；紧跟上一次关机的重复记录忽略
                        var previousEnd = sessions.Count > 0 ? sessions[^1].EndTime : null;
                        // With no open session, a clean shutdown within MergeWindow after the last
                        // stored session's end is a duplicate. If that session has no end time,
                        // the check cannot match and a new entry is added.
                        if (previousEnd is { } prev && record.Time - prev < SystemPowerLogReader.MergeWindow)
                        {
                            break;
                        }

                        // Otherwise the shutdown becomes an orphan session with only an end time;
                        // the later passes skip it because they need a start.
                        sessions.Add(new PowerSession
                        {
                            StartTime = null,
                            EndTime = record.Time,
                            Duration = null,
                            ShutdownType = TypeClean,
                            Note = "时间范围内未找到对应的开机记录（日志已滚动或起始时间设置过晚）"
                        });
                    }
                    break;
            }
        }

        // A session still open after the last record is the current run. Its duration is measured
        // to now and clamped to zero when now is earlier than its start.
        if (current != null)
        {
            current.Duration = now - current.StartTime!.Value;
            if (current.Duration.Value < TimeSpan.Zero)
            {
                current.Duration = TimeSpan.Zero;
            }

            current.ShutdownType = TypeRunning;
            current.Note = "本机当前正在运行";
            sessions.Add(current);
        }

        // 反向关联：意外关机记录描述的是它之前的某一次会话
        ApplyUnexpectedEvidence(ordered, sessions);
        AnnotateSleep(sessions, ordered, now);
        AnnotateBootTypes(sessions, ordered);

        // 按开始时间（没有则按结束时间）排序
        sessions.Sort((a, b) => (a.StartTime ?? a.EndTime ?? DateTime.MinValue)
            .CompareTo(b.StartTime ?? b.EndTime ?? DateTime.MinValue));
        return sessions;
    }

    /// <summary>
    /// End time and duration are cleared so that TryBackfillEndTime, which only fills sessions
    /// whose EndTime is null, can set them later.
    /// </summary>
    private static void CloseAsUnexpected(PowerSession session, List<PowerSession> sessions, string note)
    {
        session.EndTime = null;
        session.Duration = null;
        session.ShutdownType = TypeUnexpected;
        session.Note = note;
        sessions.Add(session);
    }

    /// <summary>
    /// 把每条意外关机证据归到它之前（早于证据 5 分钟以上）最近一次开机的会话上。
    /// </summary>
    private static void ApplyUnexpectedEvidence(List<PowerEventRecord> ordered, List<PowerSession> sessions)
    {
        // Tracks the rank of the note already written for each session. A session not yet in the
        // map reads as 0, so the first evidence for a session always writes its note.
        var noteRank = new Dictionary<PowerSession, int>();
        foreach (var evidence in ordered.Where(r => r.Kind == PowerEventKind.UnexpectedShutdown))
        {
            var cutoff = evidence.Time - EvidenceLookback;
            // Any session with a start qualifies, including one already closed cleanly. Such a
            // session is relabelled unexpected but keeps its end time, because the backfill
            // returns early.
            var candidate = sessions
                .Where(s => s.StartTime != null && s.StartTime.Value < cutoff)
                .OrderByDescending(s => s.StartTime!.Value)
                .FirstOrDefault();
            if (candidate == null)
            {
                continue;
            }

            candidate.ShutdownType = TypeUnexpected;
            TryBackfillEndTime(candidate, evidence, ordered);

            // Sleep state is judged at the backfilled end if there is one, otherwise at the
            // evidence time.
            var boundary = candidate.EndTime ?? evidence.Time;
            var sleeping = WasSleepingAtEnd(candidate, boundary, ordered);
            var (message, rank) = DescribeCause(evidence, sleeping);

            // 同一次异常关机可能对应多条证据，只保留最具体的说明
            var existingRank = noteRank.GetValueOrDefault(candidate);
            // The comparison is strictly greater, so on equal ranks the earlier evidence's note is
            // kept.
            if (rank > existingRank)
            {
                candidate.Note = message;
                noteRank[candidate] = rank;
            }

            // 结束时间只是下界时，把下界说明追加在原因之后
            if (candidate.EndTimeIsLowerBound && !candidate.Note.Contains("下界", StringComparison.Ordinal))
            {
                candidate.Note = candidate.Note.Length == 0
                    ? LowerBoundNote
                    : candidate.Note + "；" + LowerBoundNote;
            }
        }
    }

    /// <summary>
    /// 按睡眠/唤醒记录计算每个会话内的睡眠区间与睡眠总时长。
    /// </summary>
    private static void AnnotateSleep(List<PowerSession> sessions, List<PowerEventRecord> ordered, DateTime now)
    {
        foreach (var session in sessions)
        {
            // Orphan sessions without a start get no sleep data.
            if (session.StartTime is not { } start)
            {
                continue;
            }

            // Unexpected and running sessions have no end, so sleep is bounded by the next real
            // boot or, for the latest session, by now.
            var end = session.EndTime ?? NextStartupAfter(ordered, start) ?? now;
            var open = false;
            DateTime openedAt = default;
            var segments = new List<(DateTime Start, DateTime End)>();

            foreach (var r in ordered)
            {
                // A record at exactly the start is skipped, while one at exactly the end still
                // counts.
                if (r.Time <= start)
                {
                    continue;
                }
                if (r.Time > end)
                {
                    break;
                }

                if (r.Kind == PowerEventKind.Sleep)
                {
                    // A second Sleep while one is open is ignored, as is a Resume with no open
                    // Sleep.
                    if (!open)
                    {
                        open = true;
                        openedAt = r.Time;
                    }
                }
                else if (r.Kind == PowerEventKind.Resume && open)
                {
                    segments.Add((openedAt, r.Time));
                    open = false;
                }
            }

            // 睡眠一直延续到下一次开机或会话结束
            if (open)
            {
                segments.Add((openedAt, end));
            }

            // Example: a session from 09:00 to 12:00 with Sleep 10:00, Sleep 10:05, Resume 10:30
            // and Sleep 11:50 gives segments 10:00–10:30 and 11:50–12:00, 40 minutes in all.
            // SleepDuration is left unset when there are no segments.
            session.SleepSegments = segments;
            if (segments.Count > 0)
            {
                var sleep = TimeSpan.Zero;
                foreach (var (segStart, segEnd) in segments)
                {
                    sleep += segEnd - segStart;
                }
                session.SleepDuration = sleep;
            }
        }
    }

    private static DateTime? NextStartupAfter(List<PowerEventRecord> ordered, DateTime start)
    {
        foreach (var r in ordered)
        {
            // Startups within MergeWindow of the start are duplicates of this session's own boot,
            // not the next boot.
            if (r.Kind == PowerEventKind.Startup && r.Time > start && r.Time - start > SystemPowerLogReader.MergeWindow)
            {
                return r.Time;
            }
        }
        return null;
    }

    private static void AnnotateBootTypes(List<PowerSession> sessions, List<PowerEventRecord> ordered)
    {
        foreach (var evidence in ordered.Where(r => r.Kind == PowerEventKind.BootType))
        {
            if (evidence.BootTypeValue is not { } raw)
            {
                continue;
            }

            var mode = raw.ToBootMode();
            // 取前后两分钟内开始的会话中最晚的一个
            var session = sessions
                .Where(s => s.StartTime is { } st && st >= evidence.Time.AddMinutes(-2) && st <= evidence.Time.AddMinutes(2))
                .OrderByDescending(s => s.StartTime!.Value)
                .FirstOrDefault();
            if (session != null)
            {
                session.BootMode = mode;
            }
        }
    }

    /// <summary>
    /// 用意外关机记录申报的关机时刻回填结束时间；申报时刻早于最后一条运行证据时，
    /// 以该证据时间作为结束时间的下界。
    /// </summary>
    private static void TryBackfillEndTime(PowerSession session, PowerEventRecord evidence, List<PowerEventRecord> ordered)
    {
        // Only sessions with a start and no end are filled, which means those closed by
        // CloseAsUnexpected or still running.
        if (session.EndTime != null || session.StartTime == null)
        {
            return;
        }

        if (evidence.ReportedShutdownTime is not { } reported)
        {
            return;
        }

        var start = session.StartTime!.Value;
        // The reported time must lie between the start and the earlier of the next real boot and
        // the evidence time; outside that range nothing is set.
        var boundary = NextBootTime(start, evidence.Time, ordered);
        if (reported < start || reported > boundary)
        {
            return;
        }

        // 申报时刻早于最后一条运行证据时，只能给出下界
        var lastAlive = LastAliveEvidence(start, boundary, ordered);
        // Example: start 09:00, boundary 11:30, reported 10:00 and a last Sleep at 10:20 give an
        // end of 10:20 flagged as a lower bound, with duration 1:20. A reported time of 10:40
        // would instead give an end of 10:40 flagged as reconstructed.
        if (reported < lastAlive)
        {
            session.EndTime = lastAlive;
            session.EndTimeIsLowerBound = true;
            session.Duration = lastAlive - start;
            return;
        }

        session.EndTime = reported;
        session.EndTimeReconstructed = true;
        session.Duration = reported - start;
    }

    private static DateTime NextBootTime(DateTime start, DateTime evidenceTime, List<PowerEventRecord> ordered)
    {
        foreach (var r in ordered)
        {
            if (r.Kind == PowerEventKind.Startup && r.Time > start && r.Time - start > SystemPowerLogReader.MergeWindow)
            {
                // Returns the earlier of the first real next boot and the evidence time, or the
                // evidence time when no later boot exists.
                return r.Time < evidenceTime ? r.Time : evidenceTime;
            }
        }

        return evidenceTime;
    }

    /// <summary>
    /// 区间内最后一条能证明系统仍在运行的记录时间；没有则为开机时间。
    /// </summary>
    private static DateTime LastAliveEvidence(DateTime start, DateTime boundary, List<PowerEventRecord> ordered)
    {
        var last = start;
        foreach (var r in ordered)
        {
            if (r.Time <= start || r.Time > boundary)
            {
                continue;
            }
            // Only these kinds count as proof that the system was still up; startups, clean
            // shutdowns and boot-type records do not.
            if (r.Kind is PowerEventKind.Sleep or PowerEventKind.Resume
                or PowerEventKind.ShutdownCommand or PowerEventKind.Uptime)
            {
                if (r.Time > last)
                {
                    last = r.Time;
                }
            }
        }

        return last;
    }

    /// <summary>
    /// Replays Sleep and Resume records from the session start up to the bound, and the last one
    /// seen decides. Unlike in AnnotateSleep, records at exactly the start are included here.
    /// </summary>
    private static bool WasSleepingAtEnd(PowerSession session, DateTime bound, List<PowerEventRecord> ordered)
    {
        if (session.StartTime == null)
        {
            return false;
        }

        var sleeping = false;
        foreach (var r in ordered)
        {
            if (r.Time < session.StartTime.Value)
            {
                continue;
            }

            if (r.Time > bound)
            {
                break;
            }

            if (r.Kind == PowerEventKind.Sleep)
            {
                sleeping = true;
            }
            else if (r.Kind == PowerEventKind.Resume)
            {
                sleeping = false;
            }
        }

        return sleeping;
    }

    private static (string Message, int Rank) DescribeCause(PowerEventRecord evidence, bool sleepingAtEnd)
    {
        // For event ID 41 the checks run from most to least specific: a nonzero bugcheck code,
        // then a power-button time, then sleep at the end, then a generic note.
        if (evidence.EventId == 41)
        {
            if (evidence.BugcheckCode is { } bugcheck && bugcheck != 0)
            {
                return ($"系统崩溃（Bugcheck 0x{bugcheck:X8}）", RankBugcheck);
            }

            if (evidence.PowerButtonTime is { } button)
            {
                return ($"长按电源键强制关机（{button:MM-dd HH:mm:ss}）", RankPowerButton);
            }

            if (sleepingAtEnd)
            {
                return ("系统在睡眠状态下失去响应并重启", RankPowerButton);
            }

            return ("未记录蓝屏代码，可能为断电或系统卡死", RankGeneric);
        }

        // Any other evidence kind only gets a generic-rank note, which differs by whether the
        // session was asleep at its end.
        return sleepingAtEnd
            ? ("系统报告上一次关机为意外关机（关机前处于睡眠状态）", RankGeneric)
            : ("系统报告上一次关机为意外关机", RankGeneric);
    }
}
