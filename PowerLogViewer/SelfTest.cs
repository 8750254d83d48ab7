/*
 * Gathers the program's command-line diagnostics into one place: a text report of System-log power
 * events and the sessions paired from them, a raw dump of 6008 and 41 event properties, a scripted
 * assertion suite, and screenshot runs of each window. Every public Run method is a separate entry
 * point that writes its result to a file and returns a process exit code. The screenshot runs set
 * static suppression flags before building forms, pump the message loop until the forms settle,
 * and then draw them to bitmaps. The assertion suite feeds hand-built records and configs into the
 * program's services, captures wire traffic with loopback fakes, and restores any state file it
 * overwrites.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PowerLogViewer.Licensing;
using PowerLogViewer.Models;
using PowerLogViewer.Services;
using PowerLogViewer.UI;
using PowerLogViewer.UI.Controls;
using SdkLicense = License.Sdk.License;

namespace PowerLogViewer;

/// <summary>
/// 内置自检与诊断，供发版前做端到端校验。
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Set by the first EnsureInitialized call and never cleared, so
    /// ApplicationConfiguration.Initialize runs at most once per process even when several UI runs
    /// share it.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Fixed machine-code string passed to every MailSettingsForm built in these runs in place of
    /// one read from the machine, so those runs give the form the same input everywhere; its text
    /// is used as is.
    /// </summary>
    private const string SampleMachineCode = "C099780B-D2B474B2-D93A1909-01D8D357";

    /// <summary>
    /// Writes the event and session report. It reads the System log from midnight `days` days back
    /// up to now, lists every hit, pairs the hits into sessions and appends counts plus average and
    /// longest durations. It returns 1 only when the read itself throws, after writing the header
    /// and the exception text, and 0 otherwise. For example, days = 7 at 15:20 reads from midnight
    /// seven days earlier, which covers seven full days plus today's first fifteen hours and twenty
    /// minutes.
    /// </summary>
    public static int Run(string outputPath, int days)
    {
        var reader = new SystemPowerLogReader();
        var now = DateTime.Now;
        // Date drops the time of day before the subtraction, so the window always starts at a
        // midnight; days = 0 covers only today so far.
        var start = now.Date.AddDays(-days);
        var sb = new StringBuilder();

        sb.AppendLine("==================== PowerLogViewer 自检报告 ====================");
        sb.AppendLine($"生成时间　：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"计算机名　：{Environment.MachineName}");
        sb.AppendLine($"操作系统　：{OsInfo.GetDescription()}");
        sb.AppendLine($"查询区间　：{start:yyyy-MM-dd HH:mm:ss} ~ {now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        PowerLogReadResult result;
        try
        {
            // Read gets the window start and end; the returned result supplies the scanned count,
            // the matching records, the elapsed time and an optional warning, all printed below.
            result = reader.Read(start, now);
        }
        catch (Exception ex)
        {
            // On failure the output file is still written, holding only the header and the whole
            // exception through ToString, so a failed read leaves a report behind rather than
            // nothing.
            sb.AppendLine("读取失败：" + ex);
            // UTF8Encoding(true) writes a byte order mark first. The other text reports here
            // follow the same pattern, except the QR dump, the mail HTML dump and the
            // shutdown-notify report, which are written without one.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
            return 1;
        }

        // Scanned counts every record the reader looked at, while Records holds only those it
        // kept, so the two lines together show how much was discarded.
        sb.AppendLine($"扫描条数　：{result.Scanned}");
        sb.AppendLine($"命中条数　：{result.Records.Count}");
        sb.AppendLine($"读取耗时　：{result.Elapsed.TotalMilliseconds:F0} ms");
        // A null warning prints as the placeholder rather than as an empty field.
        sb.AppendLine($"警告信息　：{result.Warning ?? "（无）"}");
        sb.AppendLine();
        sb.AppendLine("-------------------- 原始事件（按时间升序） --------------------");
        foreach (var record in result.Records)
        {
            // Negative alignments left-align each column to a fixed width. Longer values are not
            // cut, so a long provider name pushes the rest of that row to the right.
            sb.AppendLine($"{record.Time:yyyy-MM-dd HH:mm:ss} | {record.Category,-4} | ID={record.EventId,-5} | {record.Provider,-38} | {record.Summary}");
        }

        sb.AppendLine();
        // Build is given a fresh DateTime.Now instead of the read's end time, and that instant is
        // what an unfinished session's duration runs to.
        var sessions = PowerSessionBuilder.Build(result.Records, DateTime.Now);

        sb.AppendLine("-------------------- 开关机会话（配对结果） --------------------");
        foreach (var session in sessions)
        {
            // Times and durations go through CsvExporter's formatters, so this report shows them
            // exactly as the export does.
            var endText = CsvExporter.FormatTime(session.EndTime);
            // The lower-bound mark is tested before the reconstructed mark, so a session carrying
            // both flags shows only the lower-bound label.
            if (session.EndTimeIsLowerBound)
            {
                endText += "(下界)";
            }
            else if (session.EndTimeReconstructed)
            {
                endText += "(6008反推)";
            }

            // Columns are padded to 20, 28, 18 and 6 characters; the end column is the widest so
            // that the appended marker still fits.
            sb.AppendLine($"{CsvExporter.FormatTime(session.StartTime),-20} -> {endText,-28} | {CsvExporter.FormatDuration(session.Duration),-18} | {session.ShutdownType,-6} | {session.Note}");
        }

        sb.AppendLine();
        // Boots count only sessions whose start time is known. Normal and abnormal compare the
        // ShutdownType label exactly, so running sessions and any other label fall into neither
        // count.
        var total = sessions.Count(s => s.StartTime.HasValue);
        var normal = sessions.Count(s => s.ShutdownType == "正常关机");
        var abnormal = sessions.Count(s => s.ShutdownType == "异常关机");
        // An end time is also required here, which keeps the running session out of the average
        // and the maximum while its duration is still growing.
        var durations = sessions.Where(s => s.Duration.HasValue && s.EndTime.HasValue).ToList();

        sb.AppendLine("-------------------- 统计 --------------------------------------");
        sb.AppendLine($"开机次数　：{total}");
        sb.AppendLine($"正常关机　：{normal}");
        sb.AppendLine($"异常关机　：{abnormal}");
        // With no finished session, both statistics lines are skipped rather than printed as zero.
        if (durations.Count > 0)
        {
            // Average works on ticks as a double and the cast truncates back to whole ticks;
            // durations of 2 h and 3 h give 2 h 30 min.
            var avg = TimeSpan.FromTicks((long)durations.Average(s => s.Duration!.Value.Ticks));
            var max = durations.Max(s => s.Duration!.Value);
            sb.AppendLine($"平均时长　：{CsvExporter.FormatDuration(avg)}");
            sb.AppendLine($"最长时长　：{CsvExporter.FormatDuration(max)}");
        }

        // FirstOrDefault picks the first session flagged IsCurrent. If there is none, the empty
        // placeholder prints; a current session with no Duration prints the unknown text.
        var current = sessions.FirstOrDefault(s => s.IsCurrent);
        sb.AppendLine($"当前会话　：{(current == null ? "（无）" : (current.Duration.HasValue ? CsvExporter.FormatDuration(current.Duration) : "未知"))}");
        sb.AppendLine("================================================================");

        // Overwrites any earlier report at outputPath.
        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
        return 0;
    }

    /// <summary>
    /// 在实际显示器上构造并绘制主窗口，完整演练首次加载、重新加载、筛选切换三条路径。
    /// </summary>
    public static int RunUiSmokeTest(string screenshotPath, int waitMs, int days)
    {
        // Initialization and the static suppression flags are set before the MainForm constructor
        // runs, so construction already sees them. None of them is reset here, so they stay in
        // force for the rest of the process.
        EnsureInitialized();
        AppSettings.SuppressSave = true;
        MainForm.SuppressRenewalReminder = true;
        MainForm.SuppressMailNotification = true;
        MainForm.SuppressCloseToTray = true;

        // A normal launch, not one from auto-start. The window is pinned to the top-left corner of
        // the screen and kept off the taskbar.
        using var form = new MainForm(launchedByAutoStart: false);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.ShowInTaskbar = false;

        // Every close request is cancelled until allowClose becomes true just before the final
        // Close, so no close raised from inside the form can end the run early.
        // RunShutdownNotifyTest uses the same guard.
        var allowClose = false;
        form.FormClosing += (_, e) =>
        {
            if (!allowClose)
            {
                e.Cancel = true;
            }
        };

        form.Show();
        form.Activate();
        form.BringToFront();

        var report = new StringBuilder();
        report.AppendLine($"参数：waitMs={waitMs} days={days}");
        // DumpRangeState is captured after construction, after the first load and, when days is
        // positive, before and after the second load; all of these snapshots go into the
        // .range.txt report.
        report.AppendLine($"构造后：{form.DumpRangeState()}");

        // The fixed pump lets queued callbacks start the first load. PumpUntilIdle then waits for
        // the busy flag to clear, capped at four times waitMs: with waitMs = 2000, the form gets 2
        // s plus at most 8 s.
        Pump(waitMs);
        PumpUntilIdle(form, waitMs * 4);
        report.AppendLine($"首次加载后：{form.DumpRangeState()}");

        // Only a positive days triggers the range request and the second load, and that load gets
        // twice the first one's idle cap, eight times waitMs.
        if (days > 0)
        {
            form.RequestRangeForDiagnostics(days);
            report.AppendLine($"请求区间后：{form.DumpRangeState()}");
            Pump(waitMs);
            PumpUntilIdle(form, waitMs * 8);
            report.AppendLine($"二次加载后：{form.DumpRangeState()}");
        }

        // For a bare file name GetDirectoryName returns an empty string, not null, and the
        // companion images then land in the current directory. The "." fallback applies only when
        // it returns null, as for a root path.
        var directory = Path.GetDirectoryName(screenshotPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(screenshotPath);

        // The filter is reset to all before each view switch, so each image reflects one filter
        // and one view. Waits are fractions of waitMs: waitMs = 2400 gives 300 ms here, 800 ms for
        // the chart and 480 ms for the events view.
        form.SetFilterForDiagnostics("全部");
        form.SetViewForDiagnostics("sessions");
        Pump(waitMs / 8);
        Capture(form, screenshotPath);

        // A second image of the same view with only abnormal shutdowns kept, saved under the
        // -abnormal suffix.
        form.SetFilterForDiagnostics("异常关机");
        Pump(waitMs / 8);
        Capture(form, Path.Combine(directory, baseName + "-abnormal.png"));

        form.SetFilterForDiagnostics("全部");
        // The chart gets the longest pause of all the view switches, a third of waitMs.
        form.SetViewForDiagnostics("chart");
        Pump(waitMs / 3);
        Capture(form, Path.Combine(directory, baseName + "-chart.png"));

        form.SetViewForDiagnostics("events");
        Pump(waitMs / 5);
        Capture(form, Path.Combine(directory, baseName + "-events.png"));

        // 续费提醒窗口单独渲染一份，避免为了看文案而真去改系统时间触发它。
        form.ShowSubscriptionForDiagnostics(new SubscriptionInfo(DateTime.Now.AddDays(3), 3));
        // The preview is fed a SubscriptionInfo expiring three days out with a count of 3. After
        // the capture it is reset with null, before the layout dumps below are written.
        Pump(waitMs / 8);
        Capture(form, Path.Combine(directory, baseName + "-subscription.png"));
        form.ShowSubscriptionForDiagnostics(null);

        // The layout and range reports are written beside the screenshot by appending suffixes to
        // its full path, such as shot.png.layout.txt.
        File.WriteAllText(screenshotPath + ".layout.txt", form.DumpLayout(), new UTF8Encoding(true));
        File.WriteAllText(screenshotPath + ".range.txt", report.ToString(), new UTF8Encoding(true));

        // 把窗口压到界面的硬下限再采一张，用来人工确认小窗口下没有控件被裁切重叠。
        form.WindowState = FormWindowState.Normal;
        // WindowState is set to Normal first because Size has no visible effect on a maximized
        // window. MinimumSize is the smallest size the form accepts, so this capture shows the
        // tightest layout.
        form.Size = form.MinimumSize;
        Pump(waitMs / 8);
        File.WriteAllText(screenshotPath + ".layout-min.txt", form.DumpLayout(), new UTF8Encoding(true));
        Capture(form, Path.Combine(directory, baseName + "-min.png"));

        // Only from here on may FormClosing let a close through; the using declaration disposes
        // the form when the method returns.
        allowClose = true;
        form.Close();
        return 0;
    }

    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        // The flag is raised before Initialize runs, so if Initialize throws, later calls do not
        // try again.
        _initialized = true;
        ApplicationConfiguration.Initialize();
    }

    /// <summary>
    /// 让 Windows 消息泵空转指定毫秒数，使已订阅的 BeginInvoke 回调得以执行。
    /// </summary>
    private static void Pump(int milliseconds)
    {
        // Pump always runs for at least its time, in 30 ms steps, so Pump(10) still pumps once and
        // sleeps 30 ms. Pump(0) returns at once without pumping, and integer divisions such as
        // waitMs / 8 reach 0 whenever waitMs is below 8.
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// 有上限地等待窗口完成当前的加载与渲染，避免固定睡眠在慢机器上采到空白页。
    /// </summary>
    private static void PumpUntilIdle(MainForm form, int maxMilliseconds)
    {
        var stopwatch = Stopwatch.StartNew();
        // The busy flag is checked before the first pump, so an idle form returns immediately.
        // Otherwise it pumps every 30 ms until the form is idle or the cap is reached, and the
        // caller is not told which of the two ended the wait.
        while (stopwatch.ElapsedMilliseconds < maxMilliseconds && form.IsBusyForDiagnostics)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// 处理一轮挂起的窗口消息，等待指定毫秒后再处理一轮，让刚显示的窗口完成布局与绘制。
    /// </summary>
    private static void Settle(int milliseconds)
    {
        // Pumps once, sleeps without pumping, then pumps again, so messages posted during the
        // sleep are handled by the second DoEvents. Unlike Pump, the whole wait is a single sleep.
        Application.DoEvents();
        Thread.Sleep(milliseconds);
        Application.DoEvents();
    }

    /// <summary>
    /// 从 System 日志原样转储 6008 / 41 的属性个数、类型与取值，以及 FormatDescription 的结果。
    /// </summary>
    public static int RunPropertyDump(string outputPath, int maxRecords)
    {
        // Always returns 0. Failures appear only as text in the dump, including the whole
        // exception when the query or the reader itself fails.
        var sb = new StringBuilder();
        sb.AppendLine("============ 6008 / 41 事件属性布局转储 ============");
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        try
        {
            // The XPath filter keeps only events 6008 and 41 from the System log, whatever their
            // provider.
            var query = new EventLogQuery("System", PathType.LogName, "*[System[(EventID=6008 or EventID=41)]]")
            {
                ReverseDirection = true // 由新到旧，优先样本具有代表性的近期记录
            };

            // The reader is disposed when the try block ends and each record at the end of its
            // loop pass, so records do not pile up undisposed during a long dump.
            using var reader = new EventLogReader(query);
            var count = 0;
            // Stops at maxRecords, or when ReadEvent returns null at the end of the log. A
            // maxRecords of zero or less dumps nothing and reports a total of 0.
            while (count < maxRecords)
            {
                using var record = reader.ReadEvent();
                if (record == null)
                {
                    break;
                }

                count++;
                // A null provider name prints as empty.
                var provider = record.ProviderName ?? string.Empty;
                sb.AppendLine($"--- #{count} EventId={record.Id} Time={record.TimeCreated:yyyy-MM-dd HH:mm:ss} Provider={provider}");

                try
                {
                    // Properties are positional. Each line shows the index, the runtime type name
                    // and the value, so their layout can be read off; a null value prints as
                    // "null".
                    var properties = record.Properties;
                    sb.AppendLine($"    属性个数 = {properties.Count}");
                    for (var i = 0; i < properties.Count; i++)
                    {
                        var value = properties[i].Value;
                        var typeName = value?.GetType().Name ?? "null";
                        sb.AppendLine($"    [{i}] 类型={typeName} 值={value ?? "null"}");
                    }
                }
                catch (EventLogException ex)
                {
                    sb.AppendLine("    属性读取失败：" + ex.Message);
                }

                sb.AppendLine("    格式化描述：" + MessageOf(record));
                sb.AppendLine();
            }

            // The total is the number of records actually dumped, which is below maxRecords when
            // the log runs out first.
            sb.AppendLine($"合计转储 {count} 条记录。");
        }
        catch (Exception ex)
        {
            sb.AppendLine("转储失败：" + ex);
        }

        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
        return 0;
    }

    private static string MessageOf(EventRecord record)
    {
        try
        {
            // FormatDescription exists only on EventLogRecord; any other EventRecord, or a null
            // description, gives an empty string.
            return (record as EventLogRecord)?.FormatDescription() ?? string.Empty;
        }
        catch (Exception ex) when (ex is EventLogException or InvalidOperationException or ArgumentException)
        {
            return "（描述资源不可用）";
        }
    }

    private static void Capture(Form form, string path)
    {
        // The bitmap is disposed right after Save, so each capture holds its memory for one write
        // only.
        using var bitmap = RenderWindow(form);
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// 绘制整窗到位图，截图与窗口是否获得活动状态完全无关。
    /// </summary>
    private static Bitmap RenderWindow(Form form)
    {
        // Math.Max keeps both sides at least 1, because a Bitmap with a zero dimension cannot be
        // created; a collapsed form would otherwise produce one.
        var bitmap = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height));
        // DrawToBitmap on a form draws the whole window, title bar and border included, which is
        // why region crops go through ClientBoundsInWindow.
        form.RenderToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
        return bitmap;
    }

    // 窗口绘制区在窗口坐标系内的矩形。窗口带标题栏与边框，绘制区的原点并不在
    // (0,0)，直接取窗口上的比例点会把区域截到标题栏与侧边。
    private static System.Drawing.Rectangle ClientBoundsInWindow(Form form)
    {
        // PointToScreen(Point.Empty) gives the client area's top-left in screen pixels, and
        // subtracting the window's Location turns it into an offset inside the window image. With
        // the window at (0,0), an 8-pixel border and a 31-pixel title bar, the client area starts
        // at (8,31).
        var origin = form.PointToScreen(System.Drawing.Point.Empty);
        return new System.Drawing.Rectangle(
            origin.X - form.Location.X,
            origin.Y - form.Location.Y,
            Math.Max(1, form.ClientSize.Width),
            Math.Max(1, form.ClientSize.Height));
    }

    // ---------------------------------------------------------------- 单元测试

    public static int RunUnitTests(string outputPath)
    {
        // Runs every logic check in sequence into one report and returns 1 if any check failed, 0
        // otherwise. All checks share the passed and failed counters through the local Check
        // function. An exception thrown outside the guarded sections leaves the method before the
        // report file is written.
        var report = new StringBuilder();
        report.AppendLine("==================== PowerLogViewer 逻辑自检 ====================");
        report.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine();

        var passed = 0;
        var failed = 0;
        // Records one result: bumps the matching counter and writes a pass or fail line. Detail is
        // printed only on failure, after an arrow, so passing lines stay short.
        void Check(string name, bool ok, string detail = "")
        {
            if (ok)
            {
                passed++;
                report.AppendLine($"  [通过] {name}");
            }
            else
            {
                failed++;
                report.AppendLine($"  [失败] {name}{(string.IsNullOrEmpty(detail) ? string.Empty : " → " + detail)}");
            }
        }

        // 记录构造辅助
        static PowerEventRecord Rec(DateTime time, PowerEventKind kind, long id, string provider) => new()
        {
            Time = time,
            Kind = kind,
            Category = kind.ToCategory(),
            EventId = id,
            Provider = provider,
            Summary = kind.ToCategory()
        };

        // These builders set Kind and Category directly, so the scenarios test
        // PowerSessionBuilder's pairing alone, independent of how the reader classifies raw log
        // entries. Boot builds the kernel start event (ID 12) and LogStart the event-log service
        // start (6005).
        static PowerEventRecord Boot(DateTime t) => Rec(t, PowerEventKind.Startup, 12, "Microsoft-Windows-Kernel-General");

        static PowerEventRecord LogStart(DateTime t) => Rec(t, PowerEventKind.Startup, 6005, "EventLog");

        // Off13 and Off6006 are the two clean-shutdown sources; scenario D feeds both for a single
        // shutdown to check that they collapse into one end.
        static PowerEventRecord Off13(DateTime t) => Rec(t, PowerEventKind.CleanShutdown, 13, "Microsoft-Windows-Kernel-General");

        static PowerEventRecord Off6006(DateTime t) => Rec(t, PowerEventKind.CleanShutdown, 6006, "EventLog");

        // Ev6008 carries ReportedShutdownTime, the moment the entry claims the system went down;
        // null means the entry held no usable time. Summary is left unset here.
        static PowerEventRecord Ev6008(DateTime t, DateTime? reported) => new()
        {
            Time = t,
            Kind = PowerEventKind.UnexpectedShutdown,
            Category = PowerEventKind.UnexpectedShutdown.ToCategory(),
            EventId = 6008,
            Provider = "EventLog",
            ReportedShutdownTime = reported
        };

        // Ev41 carries the bugcheck code (0 in the scenarios without a crash code) and an optional
        // power-button time; the builder draws the cause note from these.
        static PowerEventRecord Ev41(DateTime t, int bugcheck, DateTime? powerButton) => new()
        {
            Time = t,
            Kind = PowerEventKind.UnexpectedShutdown,
            Category = PowerEventKind.UnexpectedShutdown.ToCategory(),
            EventId = 41,
            Provider = "Microsoft-Windows-Kernel-Power",
            BugcheckCode = bugcheck,
            PowerButtonTime = powerButton
        };

        // Sleep and Resume build the 42 and 107 events whose pairing removes sleep from run time;
        // Uptime builds 6013, which scenarios K and L use as evidence that the system was still
        // running.
        static PowerEventRecord Sleep(DateTime t) => Rec(t, PowerEventKind.Sleep, 42, "Microsoft-Windows-Kernel-Power");

        static PowerEventRecord Resume(DateTime t) => Rec(t, PowerEventKind.Resume, 107, "Microsoft-Windows-Kernel-Power");

        static PowerEventRecord Uptime(DateTime t) => Rec(t, PowerEventKind.Uptime, 6013, "EventLog");

        // BootType builds event 27 with the raw boot-type code that scenario N maps to BootMode.
        static PowerEventRecord BootType(DateTime t, int code) => new()
        {
            Time = t,
            Kind = PowerEventKind.BootType,
            Category = PowerEventKind.BootType.ToCategory(),
            EventId = 27,
            Provider = "Microsoft-Windows-Kernel-Boot",
            BootTypeValue = code
        };

        // Fixed reference instant passed to every Build call, so the durations of running sessions
        // are deterministic instead of depending on the clock.
        var now = new DateTime(2026, 9, 23, 12, 0, 0);

        // ------------------ 场景A 蓝屏崩溃：41 + 6008 同时出现
        report.AppendLine("A. 蓝屏崩溃（41 + 6008）");
        // Boot at 08:00, then a second boot at 14:00 with a 41 holding bugcheck 0x9F and a 6008
        // reporting 13:30. The first session must end at 13:30 taken from the 6008, last 5 h 30
        // min and name the bugcheck code. Each 6005 arriving seconds after a kernel boot must not
        // open a session of its own.
        var crashRecords = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 10, 8, 0, 0)),
            LogStart(new DateTime(2026, 9, 10, 8, 0, 3)),
            Boot(new DateTime(2026, 9, 10, 14, 0, 0)),
            LogStart(new DateTime(2026, 9, 10, 14, 0, 4)),
            Ev41(new DateTime(2026, 9, 10, 14, 0, 6), 0x9F, null),
            Ev6008(new DateTime(2026, 9, 10, 14, 0, 7), new DateTime(2026, 9, 10, 13, 30, 0)),
        };

        // The 20:00 kernel shutdown closes the second session normally, which the last check in
        // this block expects.
        crashRecords.Add(Off13(new DateTime(2026, 9, 10, 20, 0, 0)));
        var crashSessions = PowerSessionBuilder.Build(crashRecords, now);
        Check("配对出 2 段会话", crashSessions.Count == 2, $"实际 {crashSessions.Count}");
        // The per-session checks run only when exactly two sessions came out, so a wrong count
        // yields one failure instead of an index exception.
        if (crashSessions.Count == 2)
        {
            var first = crashSessions[0];
            Check("第 1 段判定为异常关机", first.ShutdownType == "异常关机", first.ShutdownType);
            Check("结束时刻由 6008 反推为 13:30:00", first.EndTime == new DateTime(2026, 9, 10, 13, 30, 0), CsvExporter.FormatTime(first.EndTime));
            Check("已标记结束时刻为反推来源", first.EndTimeReconstructed);
            Check("运行时长 = 5 小时 30 分", first.Duration == TimeSpan.FromHours(5.5), CsvExporter.FormatDuration(first.Duration));
            // The note must show the bugcheck as 0x followed by eight hex digits, so 0x9F appears
            // as 0x0000009F.
            Check("成因优先采用 Bugcheck 码", first.Note.Contains("0x0000009F", StringComparison.Ordinal), first.Note);
            Check("第 2 段仍为正常关机", crashSessions[1].ShutdownType == "正常关机", crashSessions[1].ShutdownType);
        }

        // ------------------ 场景B 硬断电：41 无 Bugcheck 码（根本没蓝屏）
        report.AppendLine("B. 硬断电（41 无 Bugcheck 码）");
        // Boot at 09:00, then a reboot at 12:00 with a 41 whose bugcheck is 0 and a 6008 reporting
        // 11:15. The end comes from the 6008, and with no crash code the cause must read as power
        // loss or a hang.
        var powerLoss = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 11, 9, 0, 0)),
            Boot(new DateTime(2026, 9, 11, 12, 0, 0)),
            Ev41(new DateTime(2026, 9, 11, 12, 0, 5), 0, null),
            Ev6008(new DateTime(2026, 9, 11, 12, 0, 6), new DateTime(2026, 9, 11, 11, 15, 0))
        };

        var powerLossSessions = PowerSessionBuilder.Build(powerLoss, now);
        var loss = powerLossSessions[0];
        Check("结束时刻反推为 11:15:00", loss.EndTime == new DateTime(2026, 9, 11, 11, 15, 0), CsvExporter.FormatTime(loss.EndTime));
        Check("成因识别为断电或卡死", loss.Note.Contains("断电或系统卡死", StringComparison.Ordinal), loss.Note);
        // [^1] is the 12:00 session, which has no closing event and must stay current.
        Check("末尾会话保持运行中", powerLossSessions[^1].IsCurrent);

        // ------------------ 场景C 长按电源键强制关机
        report.AppendLine("C. 长按电源键强制关机（41 携带电源键时间戳）");
        // A 41 that carries a power-button time but no 6008. The session is abnormal with the
        // long-press cause, and with no reported time the end must stay empty rather than be taken
        // from the 41 or the next boot.
        var powerButton = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 12, 10, 0, 0)),
            Boot(new DateTime(2026, 9, 12, 16, 0, 0)),
            Ev41(new DateTime(2026, 9, 12, 16, 0, 5), 0, new DateTime(2026, 9, 12, 15, 59, 0))
        };

        var powerButtonSessions = PowerSessionBuilder.Build(powerButton, now);
        var pb = powerButtonSessions[0];
        Check("判定为异常关机", pb.ShutdownType == "异常关机", pb.ShutdownType);
        Check("成因识别为长按电源键", pb.Note.Contains("长按电源键", StringComparison.Ordinal), pb.Note);
        Check("缺少 6008 时不臆造结束时刻", !pb.EndTime.HasValue && !pb.EndTimeReconstructed);

        // ------------------ 场景D 正常关机与关机事件去重
        report.AppendLine("D. 正常关机与关机事件去重");
        // A kernel shutdown at 18:00 and an event-log stop one second later describe the same
        // shutdown. Exactly two sessions must result, the first ending at 18:00, the earlier of
        // the two, with no note.
        var normal = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 13, 8, 0, 0)),
            Off13(new DateTime(2026, 9, 13, 18, 0, 0)),
            Off6006(new DateTime(2026, 9, 13, 18, 0, 1)),
            Boot(new DateTime(2026, 9, 14, 8, 0, 0))
        };

        var normalSessions = PowerSessionBuilder.Build(normal, now);
        Check("配对出 2 段会话", normalSessions.Count == 2, $"实际 {normalSessions.Count}");
        Check("第 1 段为正常关机", normalSessions[0].ShutdownType == "正常关机", normalSessions[0].ShutdownType);
        Check("结束时刻取关机事件本身（18:00:00）", normalSessions[0].EndTime == new DateTime(2026, 9, 13, 18, 0, 0), CsvExporter.FormatTime(normalSessions[0].EndTime));
        Check("未标记为反推来源", !normalSessions[0].EndTimeReconstructed);
        Check("说明为空（无需解释）", normalSessions[0].Note.Length == 0, normalSessions[0].Note);

        // ------------------ 场景E 6008 申报时刻早于会话起点时不可采信
        report.AppendLine("E. 6008 申报时刻早于会话起点");
        // The 6008 claims 09:00, but the session began at 10:00. An end before the start is
        // impossible, so the builder must drop it and leave the end unknown.
        var staleReport = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 15, 10, 0, 0)),
            Boot(new DateTime(2026, 9, 15, 15, 0, 0)),
            Ev6008(new DateTime(2026, 9, 15, 15, 0, 5), new DateTime(2026, 9, 15, 9, 0, 0))
        };

        var staleSessions = PowerSessionBuilder.Build(staleReport, now);
        var stale = staleSessions[0];
        Check("判定为异常关机", stale.ShutdownType == "异常关机", stale.ShutdownType);
        Check("拒绝越界的申报时刻", !stale.EndTime.HasValue && !stale.EndTimeReconstructed);

        // ------------------ 场景F 同一启动周期内 6005 不应被重复计为开机
        report.AppendLine("F. 同一启动周期去重");
        // Kernel boot at 08:00 followed by a 6005 three seconds later in the same boot: one
        // session, starting at the kernel event.
        var withMarker = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 16, 8, 0, 0)),
            LogStart(new DateTime(2026, 9, 16, 8, 0, 3)),
            Off13(new DateTime(2026, 9, 16, 18, 0, 0))
        };

        var markerSessions = PowerSessionBuilder.Build(withMarker, now);
        Check("仅产生 1 段会话", markerSessions.Count == 1, $"实际 {markerSessions.Count}");
        Check("起点为内核事件时刻 08:00:00", markerSessions[0].StartTime == new DateTime(2026, 9, 16, 8, 0, 0), CsvExporter.FormatTime(markerSessions[0].StartTime));

        // ------------------ 场景G 当前运行中的会话（无收尾事件）
        report.AppendLine("G. 当前运行中的会话");
        // A lone boot with nothing after it stays running, and its duration runs to the fixed now.
        var running = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 17, 8, 0, 0))
        };

        var runningSessions = PowerSessionBuilder.Build(running, now);
        Check("产生 1 段会话", runningSessions.Count == 1, $"实际 {runningSessions.Count}");
        Check("标记为运行中", runningSessions[0].ShutdownType == "运行中", runningSessions[0].ShutdownType);
        Check("时长按当前时间计算", runningSessions[0].Duration == now - new DateTime(2026, 9, 17, 8, 0, 0), CsvExporter.FormatDuration(runningSessions[0].Duration));

        // ------------------ 场景H 6008 属性解析
        report.AppendLine("H. 6008 属性解析（日期 + 时间字符串组合）");
        // CombineDateTime joins the 6008 date and time strings. These cases cover dash and slash
        // dates, times with and without seconds, 12-hour times with AM or PM, and null for empty
        // or unparsable input.
        Check("ISO 风格：2026-09-10 + 13:30:00", SystemPowerLogReader.CombineDateTime("2026-09-10", "13:30:00") == new DateTime(2026, 9, 10, 13, 30, 0));
        Check("斜杠风格：2026/09/10 + 13:30", SystemPowerLogReader.CombineDateTime("2026/09/10", "13:30") == new DateTime(2026, 9, 10, 13, 30, 0));
        // For 10:23:45 PM the hour must be 22. Only the hour is checked, and a null result prints
        // as "null" in the detail.
        var pm = SystemPowerLogReader.CombineDateTime("9/10/2026", "10:23:45 PM");
        Check("美式 12 小时制：9/10/2026 + 10:23:45 PM 应为 22 时", pm?.Hour == 22, pm?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null");
        var am = SystemPowerLogReader.CombineDateTime("9/10/2026", "8:05:00 AM");
        Check("上午时间：9/10/2026 + 8:05:00 AM 应为 8 时", am?.Hour == 8, am?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null");
        Check("缺少时间文本时返回 null", !SystemPowerLogReader.CombineDateTime("2026-09-10", "").HasValue);
        Check("无法解析的文本返回 null", !SystemPowerLogReader.CombineDateTime("不是日期", "13:30").HasValue);
        // The invisible characters sit inside the text as well as at its ends, so they must be
        // stripped everywhere before parsing, not only trimmed; this case also has a one-digit
        // month.
        var marked = SystemPowerLogReader.CombineDateTime("\u200E2026/\u200E6/\u200E10", "9:26:01");
        Check("剔除 U+200E 控制符：\\u200E2026/\\u200E6/\\u200E10", marked == new DateTime(2026, 6, 10, 9, 26, 1), marked?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null");
        Check("剔除零宽空格 U+200B", SystemPowerLogReader.CombineDateTime("2026-09-10\u200B", "\u200B13:30:00") == new DateTime(2026, 9, 10, 13, 30, 0));

        // ------------------ 场景I / J 睡眠状态
        report.AppendLine("I. 睡眠状态下失联（42 之后未再恢复）");
        // A sleep at 22:00 with no resume before the next boot's 41 means the machine was lost
        // while asleep, and the note must say so.
        var lostInSleep = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 18, 9, 0, 0)),
            Sleep(new DateTime(2026, 9, 18, 22, 0, 0)),
            Boot(new DateTime(2026, 9, 19, 8, 0, 0)),
            Ev41(new DateTime(2026, 9, 19, 8, 0, 5), 0, null)
        }, now);
        Check("成因识别为睡眠状态下失联", lostInSleep[0].Note.Contains("睡眠状态", StringComparison.Ordinal), lostInSleep[0].Note);

        report.AppendLine("J. 睡眠后已恢复再关机，不应误判为睡眠失联");
        // Here a resume at 13:00 ends the sleep before the crash, so the note must not mention
        // sleep while the shutdown still counts as abnormal.
        var resumed = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 20, 9, 0, 0)),
            Sleep(new DateTime(2026, 9, 20, 12, 0, 0)),
            Resume(new DateTime(2026, 9, 20, 13, 0, 0)),
            Boot(new DateTime(2026, 9, 20, 18, 0, 0)),
            Ev41(new DateTime(2026, 9, 20, 18, 0, 5), 0, null)
        }, now);
        Check("不标注睡眠状态", !resumed[0].Note.Contains("睡眠", StringComparison.Ordinal), resumed[0].Note);
        Check("仍判定为异常关机", resumed[0].ShutdownType == "异常关机", resumed[0].ShutdownType);

        // ------------------ 场景K 申报时刻与运行记录矛盾
        report.AppendLine("K. 6008 申报时刻与运行记录矛盾（实测场景）");
        // The 6008 reports 08:00:04, four seconds after boot, yet a 6013 at 12:00 shows the system
        // ran for hours. The report is rejected and the last running evidence, 12:00, becomes a
        // lower-bound end, giving 4 h instead of 4 s.
        var impossibleReport = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 21, 8, 0, 0)),
            LogStart(new DateTime(2026, 9, 21, 8, 0, 4)),
            Uptime(new DateTime(2026, 9, 21, 12, 0, 0)),
            Boot(new DateTime(2026, 9, 21, 17, 0, 0)),
            Ev41(new DateTime(2026, 9, 21, 17, 0, 5), 0, null),
            Ev6008(new DateTime(2026, 9, 21, 17, 0, 6), new DateTime(2026, 9, 21, 8, 0, 4))
        };

        var impossible = PowerSessionBuilder.Build(impossibleReport, now)[0];
        Check("拒绝不可信的申报时刻，改用运行证据作为下界", impossible.EndTime == new DateTime(2026, 9, 21, 12, 0, 0), CsvExporter.FormatTime(impossible.EndTime));
        // A lower-bound end is flagged separately from a reconstructed end, and here the two must
        // not both be set.
        Check("已标记为下界", impossible.EndTimeIsLowerBound && !impossible.EndTimeReconstructed);
        Check("时长不再是荒谬的 4 秒", impossible.Duration == TimeSpan.FromHours(4), CsvExporter.FormatDuration(impossible.Duration));
        Check("说明中提示下界含义", impossible.Note.Contains("下界", StringComparison.Ordinal), impossible.Note);

        // ------------------ 场景L 下界扫描不得跨入下一个启动周期
        report.AppendLine("L. 下界扫描边界（排除下一次启动的事件）");
        // The 6013 at 19:00:05 follows the 19:00 boot, so it belongs to the next session. The
        // lower-bound scan must stop at that boot and take 12:00, which gives 3 h from the 09:00
        // start.
        var boundedReport = new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 22, 9, 0, 0)),
            Uptime(new DateTime(2026, 9, 22, 12, 0, 0)),
            Boot(new DateTime(2026, 9, 22, 19, 0, 0)),
            Uptime(new DateTime(2026, 9, 22, 19, 0, 5)),
            Ev41(new DateTime(2026, 9, 22, 19, 0, 6), 0, null),
            Ev6008(new DateTime(2026, 9, 22, 19, 0, 10), new DateTime(2026, 9, 22, 9, 0, 5))
        };

        var bounded = PowerSessionBuilder.Build(boundedReport, now)[0];
        Check("下界取本次会话的最后运行证据（12:00:00），而非下次启动的上报", bounded.EndTime == new DateTime(2026, 9, 22, 12, 0, 0), CsvExporter.FormatTime(bounded.EndTime));
        Check("时长取 3 小时", bounded.Duration == TimeSpan.FromHours(3), CsvExporter.FormatDuration(bounded.Duration));

        // ------------------ 场景M 睡眠时长
        report.AppendLine();
        report.AppendLine("M. 运行时长剔除睡眠（42 / 107 配对）");
        // Boot 08:00, sleep 12:00, resume 13:00, shutdown 20:00. Duration is the whole 12 h, the
        // 42/107 pair forms one 1 h sleep segment, and ActiveDuration is 12 − 1 = 11 h.
        var sleepSessions = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 20, 8, 0, 0)),
            Sleep(new DateTime(2026, 9, 20, 12, 0, 0)),
            Resume(new DateTime(2026, 9, 20, 13, 0, 0)),
            Off13(new DateTime(2026, 9, 20, 20, 0, 0))
        }, now);
        Check("配对出 1 段会话", sleepSessions.Count == 1, $"实际 {sleepSessions.Count}");
        var slept = sleepSessions[0];
        Check("SleepDuration = 1 小时", slept.SleepDuration == TimeSpan.FromHours(1), CsvExporter.FormatDuration(slept.SleepDuration));
        Check("SleepSegments 含 1 段", slept.SleepSegments.Count == 1, $"实际 {slept.SleepSegments.Count}");
        Check("Duration = 12 小时（含睡眠）", slept.Duration == TimeSpan.FromHours(12), CsvExporter.FormatDuration(slept.Duration));
        Check("ActiveDuration = 11 小时（剔除睡眠）", slept.ActiveDuration == TimeSpan.FromHours(11), CsvExporter.FormatDuration(slept.ActiveDuration));

        report.AppendLine("M2. 睡眠段延续到当前会话边界");
        // A sleep at 11:00 with no resume in the running session. The open segment is closed at
        // the fixed now, 12:00, so it counts 1 h, and ActiveDuration must be Duration minus that
        // hour.
        var sleeping = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 23, 8, 0, 0)),
            Sleep(new DateTime(2026, 9, 23, 11, 0, 0))
        }, now);
        Check("配对出 1 段运行中会话", sleeping.Count == 1 && sleeping[0].IsCurrent, $"实际 {sleeping.Count} current={sleeping[0].IsCurrent}");
        var asleep = sleeping[0];
        Check("睡眠段以 now 收尾，时长 1 小时", asleep.SleepDuration == TimeSpan.FromHours(1), CsvExporter.FormatDuration(asleep.SleepDuration));
        Check("ActiveDuration = Duration - 睡眠", asleep.ActiveDuration == asleep.Duration - TimeSpan.FromHours(1), CsvExporter.FormatDuration(asleep.ActiveDuration));

        // ------------------ 场景N 启动类型
        report.AppendLine("N. 启动类型识别（Kernel-Boot 事件 27）");
        // Event 27 after the boot supplies the boot-type code: 1 must map to FastStartup, 0 to
        // Cold and an unrecognised 7 to Other. Only the fast-startup case also checks the label
        // text.
        var fastBoot = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 19, 8, 0, 0)),
            BootType(new DateTime(2026, 9, 19, 8, 0, 2), 1),
            Off13(new DateTime(2026, 9, 19, 20, 0, 0))
        }, now);
        Check("事件 27 码=1 映射为快速启动", fastBoot[0].BootMode == BootMode.FastStartup, fastBoot[0].BootMode.ToString());
        Check("标签为「快速启动」", fastBoot[0].BootMode.ToLabel() == "快速启动", fastBoot[0].BootMode.ToLabel());

        var coldBoot = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 18, 8, 0, 0)),
            BootType(new DateTime(2026, 9, 18, 8, 0, 1), 0),
            Off13(new DateTime(2026, 9, 18, 20, 0, 0))
        }, now);
        Check("事件 27 码=0 映射为冷启动", coldBoot[0].BootMode == BootMode.Cold, coldBoot[0].BootMode.ToString());

        var otherBoot = PowerSessionBuilder.Build(new List<PowerEventRecord>
        {
            Boot(new DateTime(2026, 9, 17, 8, 0, 0)),
            BootType(new DateTime(2026, 9, 17, 8, 0, 1), 7),
            Off13(new DateTime(2026, 9, 17, 20, 0, 0))
        }, now);
        Check("事件 27 未知码映射为其他启动", otherBoot[0].BootMode == BootMode.Other, otherBoot[0].BootMode.ToString());

        // ------------------ 场景O 开机通知邮件
        report.AppendLine();
        report.AppendLine("O. 开机通知邮件（内容生成 / 配置解析 / 敏感信息加密）");
        // Three sessions feed the mail builder: a normal one, an abnormal one whose end was
        // reconstructed, and a running one started at 08:00 with a stored Duration of 1 h.
        var mailNow = new DateTime(2026, 9, 25, 9, 0, 0);
        var mailSessions = new List<PowerSession>
        {
            new()
            {
                StartTime = new DateTime(2026, 9, 23, 8, 30, 0),
                EndTime = new DateTime(2026, 9, 23, 22, 0, 0),
                Duration = TimeSpan.FromHours(13.5),
                ShutdownType = "正常关机"
            },
            new()
            {
                StartTime = new DateTime(2026, 9, 24, 7, 45, 0),
                EndTime = new DateTime(2026, 9, 24, 19, 15, 0),
                Duration = TimeSpan.FromHours(11.5),
                ShutdownType = "异常关机",
                EndTimeReconstructed = true
            },
            new()
            {
                StartTime = new DateTime(2026, 9, 25, 8, 0, 0),
                Duration = TimeSpan.FromHours(1),
                ShutdownType = "运行中"
            }
        };

        // Build returns subject, plain text and HTML. The boot mail is built at 09:00 and must
        // carry the machine name, the latest boot time, both run times and the reconstructed mark.
        var (subject, text, html) = MailReportBuilder.Build(mailSessions, mailNow);
        Check("主题含计算机名与最近一次开机时间", subject.Contains(Environment.MachineName, StringComparison.Ordinal) && subject.Contains("2026-09-25 08:00:00", StringComparison.Ordinal), subject);
        Check("正文含系统信息（操作系统与计算机名）", text.Contains(OsInfo.GetDescription(), StringComparison.Ordinal) && text.Contains(Environment.MachineName, StringComparison.Ordinal));
        Check("正文含本次开机时间", text.Contains("2026-09-25 08:00:00", StringComparison.Ordinal));
        Check("正文含本次运行时间（1 小时 0 分）", text.Contains("1 小时 0 分", StringComparison.Ordinal));
        Check("正文含上次开机时间", text.Contains("2026-09-24 07:45:00", StringComparison.Ordinal));
        Check("正文含关机时间", text.Contains("2026-09-24 19:15:00", StringComparison.Ordinal));
        Check("正文标注关机时刻为反推来源", text.Contains("反推", StringComparison.Ordinal));
        Check("正文含上次运行时间（11 小时 30 分）", text.Contains("11 小时 30 分", StringComparison.Ordinal));
        // Neither the text nor the HTML body may contain the data-source wording.
        Check("正文与 HTML 均不再出现数据来源说明", !text.Contains("数据来源", StringComparison.Ordinal) && !html.Contains("数据来源", StringComparison.Ordinal));
        Check("HTML 版本是完整文档且含关键信息", html.StartsWith("<!DOCTYPE html>", StringComparison.Ordinal)
            && html.Contains("2026-09-25 08:00:00", StringComparison.Ordinal)
            && html.Contains(Environment.MachineName, StringComparison.Ordinal)
            && html.Contains("运行中", StringComparison.Ordinal));
        // The HTML checks look for fixed fragments of the mobile layout: the viewport width rule,
        // a 600px max-width rule, the color-scheme declaration and the two class selectors.
        Check("HTML 含手机端自适应规则", html.Contains("width=device-width", StringComparison.Ordinal)
            && html.Contains("max-width:600px", StringComparison.Ordinal)
            && html.Contains("color-scheme", StringComparison.Ordinal)
            && html.Contains(".hero-val", StringComparison.Ordinal)
            && html.Contains(".td-value", StringComparison.Ordinal));
        // The preheader line hidden with mso-hide:all must be present and carry the running-time
        // wording.
        Check("HTML 含仅手机端可见的收件箱摘要行", html.Contains("mso-hide:all", StringComparison.Ordinal) && html.Contains("已运行", StringComparison.Ordinal));

        // The shutdown mail is built at 11:20 from the same sessions. Its run time must read 3 h
        // 20 min, that is 11:20 minus the 08:00 start, so the builder measures the current session
        // up to the given time rather than using the stored 1 h Duration.
        var shutdownAt = new DateTime(2026, 9, 25, 11, 20, 0);
        var (offSubject, offText, offHtml) = MailReportBuilder.Build(mailSessions, shutdownAt, MailKind.Shutdown);
        Check("关机通知主题标注关机时刻", offSubject.Contains("【关机通知】", StringComparison.Ordinal)
            && offSubject.Contains("2026-09-25 11:20:00", StringComparison.Ordinal)
            && offSubject.Contains("关机", StringComparison.Ordinal), offSubject);
        Check("关机通知正文含关机时间与本次运行时长", offText.Contains("关机时间", StringComparison.Ordinal)
            && offText.Contains("2026-09-25 11:20:00", StringComparison.Ordinal)
            && offText.Contains("3 小时 20 分", StringComparison.Ordinal));
        Check("关机通知正文标注「本次运行」分区", offText.Contains("二、本次运行", StringComparison.Ordinal));
        Check("关机通知 HTML 是完整文档且含关机时刻", offHtml.StartsWith("<!DOCTYPE html>", StringComparison.Ordinal)
            && offHtml.Contains("本次关机时间", StringComparison.Ordinal)
            && offHtml.Contains("2026-09-25 11:20:00", StringComparison.Ordinal));
        Check("关机通知 HTML 含本次运行分区与手机端自适应规则", offHtml.Contains("本次运行", StringComparison.Ordinal) && offHtml.Contains("max-width:600px", StringComparison.Ordinal));
        // The shutdown variant must not reuse the boot mail's wording in its HTML or the boot tag
        // in its subject.
        Check("关机通知不再出现开机通知的措辞", !offHtml.Contains("最近一次开机时间", StringComparison.Ordinal) && !offSubject.Contains("【开机通知】", StringComparison.Ordinal));

        // With no sessions at all, the builder must still return a subject, a text and an HTML
        // body, each saying that no boot record was found.
        var (emptySubject, emptyText, emptyHtml) = MailReportBuilder.Build(Array.Empty<PowerSession>(), mailNow);
        Check("无会话时主题提示未读取到开机记录", emptySubject.Contains("未读取到开机记录", StringComparison.Ordinal), emptySubject);
        Check("无会话时正文给出说明", emptyText.Contains("未在系统事件日志中读取到开机记录", StringComparison.Ordinal));
        Check("无会话时 HTML 给出同样的说明", emptyHtml.Contains("未在系统事件日志中读取到开机记录", StringComparison.Ordinal));

        // The separators here are comma, full-width semicolon, semicolon and spaces. Five tokens
        // give four addresses because the upper-case repeat of the first is dropped, and the first
        // spelling is the one kept.
        var recipients = MailConfig.ParseRecipients("a@x.com, b@x.com；c@x.com; d@x.com  A@X.COM");
        Check("收件人解析出 4 个地址（大小写去重）", recipients.Count == 4, string.Join("|", recipients));
        Check("收件人解析保留首次出现的大小写形式", recipients[0] == "a@x.com", recipients[0]);

        // Assigning Password stores only a cipher in PasswordCipher tagged "dpapi-m:", and reading
        // Password decrypts it again; IsLegacyScope must report this cipher as not legacy.
        var protectedMail = new MailConfig { Password = "s3cret-授权码" };
        Check("授权码落盘为密文而非明文", protectedMail.PasswordCipher.StartsWith("dpapi-m:", StringComparison.Ordinal)
            && !protectedMail.PasswordCipher.Contains("s3cret", StringComparison.Ordinal), protectedMail.PasswordCipher);
        Check("授权码可解密回原文", protectedMail.Password == "s3cret-授权码", protectedMail.Password);
        Check("密文使用本机范围而非当前用户范围", !SecretProtector.IsLegacyScope(protectedMail.PasswordCipher));

        // 旧版本 DataProtectionScope.CurrentUser 密文必须可解密，且被识别为待升级
        string? legacy = null;
        // A legacy-scope cipher is built by hand: CurrentUser DPAPI over the UTF-8 text, then
        // base64 behind the plain "dpapi:" tag. If CurrentUser protection throws, legacy stays
        // null and the whole block below is skipped without being counted.
        try
        {
            var raw = ProtectedData.Protect(Encoding.UTF8.GetBytes("legacy-授权码"), null, DataProtectionScope.CurrentUser);
            legacy = "dpapi:" + Convert.ToBase64String(raw);
        }
        catch (CryptographicException)
        {
            // 受限环境下无法构造 CurrentUser 密文，旧版兼容分支无法验证
        }

        if (legacy != null)
        {
            // Unprotect must still read the legacy tag, and IsLegacyScope must flag it as needing
            // an upgrade.
            Check("旧版当前用户密文仍可解密", SecretProtector.Unprotect(legacy) == "legacy-授权码", SecretProtector.Unprotect(legacy));
            Check("旧版密文被识别为需要升级", SecretProtector.IsLegacyScope(legacy));

            // UpgradeSecretScope returns true after rewriting the cipher to machine scope, and the
            // password must survive the rewrite; a config already in machine scope returns false.
            var upgradable = new MailConfig { PasswordCipher = legacy };
            Check("升级旧密文返回 true", upgradable.UpgradeSecretScope());
            Check("升级后已是本机范围", !SecretProtector.IsLegacyScope(upgradable.PasswordCipher));
            Check("升级后仍能解回原文", upgradable.Password == "legacy-授权码", upgradable.Password);

            var fresh = new MailConfig { Password = "新授权码" };
            Check("已是本机范围时不重复升级", !fresh.UpgradeSecretScope());
        }

        // 损坏的 dpapi 数据：表面为旧版，但升级时自身解不开
        var corrupt = new MailConfig { PasswordCipher = "dpapi:bm90LWEtcmVhbC1ibG9i" };
        // This cipher carries the legacy tag but its payload cannot be decrypted. The upgrade must
        // report false and leave the stored string exactly as it was, so the saved value is not
        // replaced.
        Check("损坏的旧密文升级时不覆盖原值", !corrupt.UpgradeSecretScope() && corrupt.PasswordCipher == "dpapi:bm90LWEtcmVhbC1ibG9i",
            corrupt.PasswordCipher);

        // The JSON must carry only the cipher, with no Password property and no plain text, and
        // deserializing it must decrypt back to the original.
        var json = JsonSerializer.Serialize(protectedMail);
        var restored = JsonSerializer.Deserialize<MailConfig>(json);
        Check("序列化后仍能还原授权码", restored?.Password == "s3cret-授权码", restored?.Password ?? "null");
        Check("序列化结果不含明文授权码，也不写入明文属性", !json.Contains("s3cret", StringComparison.Ordinal)
            && !json.Contains("\"Password\"", StringComparison.Ordinal));

        // ShutdownNotify must survive both Clone and a JSON round trip.
        var toggles = new MailConfig { Enabled = true, ShutdownNotify = true };
        Check("开关机通知开关可随配置克隆与序列化还原", toggles.Clone().ShutdownNotify
            && (JsonSerializer.Deserialize<MailConfig>(JsonSerializer.Serialize(toggles))?.ShutdownNotify ?? false));

        // Normalize trims host and sender, clamps port 70000 to 65535, and trims, de-duplicates
        // and drops empty recipients, so four entries become two. It returns whether the config
        // can send; User is blank, so EffectiveUser falls back to the sender.
        var normalized = new MailConfig
        {
            Host = "  smtp.qq.com ",
            Sender = " me@qq.com ",
            Port = 70000,
            Recipients = ["a@x.com", " a@x.com ", string.Empty, "b@x.com"]
        };
        Check("规范化后判定为可发送", normalized.Normalize());
        Check("主机名去除首尾空格", normalized.Host == "smtp.qq.com", normalized.Host);
        Check("端口钳制到 65535", normalized.Port == 65535, normalized.Port.ToString());
        Check("收件人去重并剔除空项", normalized.Recipients.Count == 2, string.Join("|", normalized.Recipients));
        Check("未单独填用户名时用发件人邮箱认证", normalized.EffectiveUser == "me@qq.com", normalized.EffectiveUser);
        // A config with only a host lacks sender and recipients, so Normalize returns false.
        Check("缺少发件人 / 收件人时不视为可发送", !new MailConfig { Host = "smtp.qq.com" }.Normalize());

        // Two IPv6 and two IPv4 addresses arrive interleaved, IPv6 first; after OrderForConnect
        // both IPv4 addresses must lead. The order within each family is not checked.
        var ordered = SmtpMailSender.OrderForConnect(new[]
        {
            IPAddress.Parse("240e:97c:2f:1003::3"),
            IPAddress.Parse("119.147.3.176"),
            IPAddress.Parse("240e:97c:2f:3000::21"),
            IPAddress.Parse("14.22.3.51")
        });
        Check("连接地址排序把 IPv4 排在 IPv6 之前",
            ordered.Take(2).All(a => a.AddressFamily == AddressFamily.InterNetwork)
            && ordered.Skip(2).All(a => a.AddressFamily == AddressFamily.InterNetworkV6),
            string.Join(", ", ordered.Select(a => a.ToString())));

        report.AppendLine();
        report.AppendLine("P. SMTP 发送流程（本机回环假服务端）");
        // The local Check function is passed as the callback, so the loopback results land in the
        // same counters and the same report.
        CheckSmtpLoopback(Check);

        report.AppendLine();
        report.AppendLine("Q. IM 推送流程（本机回环假服务端）");
        CheckImLoopback(Check);

        // ------------------ 二维码
        report.AppendLine();
        report.AppendLine("L. 二维码编码（支付链接扫码用）");
        // Each sample must produce a square of 21 to 177 modules whose side minus 17 divides by 4,
        // the version being (side − 17) / 4, so 21 gives 1 and 33 gives 4. Finders, timing, the
        // dark module and the format bits are then checked, plus the version blocks from side 45
        // up.
        foreach (var sample in QrSampleTexts)
        {
            var modules = QrEncoder.Encode(sample);
            var size = modules.GetLength(0);
            // Labels longer than 24 characters are cut to 24 plus an ellipsis, which keeps report
            // lines short.
            var label = sample.Length <= 24 ? sample : sample[..24] + "…";
            Check($"「{label}」尺寸对应合法版本（{size}×{size}）", (size - 17) % 4 == 0 && size >= 21 && size <= 177, size.ToString());
            Check($"「{label}」三个定位图形完整", QrFindersIntact(modules));
            Check($"「{label}」时序图形交替正确", QrTimingIntact(modules));
            // modules is indexed [row, column], so this is row size − 8, column 8.
            Check($"「{label}」固定暗模块已置深", modules[size - 8, 8]);

            // QrReadFormatBits returns −1 when its two copies differ. Every helper below treats −1
            // as invalid, so a mismatch fails the code-word, level and mask checks together.
            var format = QrReadFormatBits(modules);
            Check($"「{label}」格式信息为合法 BCH 码字且两份一致", QrFormatBitsValid(format), $"0x{format:X4}");
            // QrFormatEccLevel returns the top two bits after unmasking; 0 is the only value this
            // check accepts, and the check names it level M.
            Check($"「{label}」纠错等级为 M", QrFormatEccLevel(format) == 0, QrFormatEccLevel(format).ToString());
            var mask = QrFormatMask(format);
            Check($"「{label}」掩码编号在 0-7 内", mask >= 0 && mask <= 7, mask.ToString());

            // Version blocks exist only from side 45, version 7, upward, so smaller symbols skip
            // this check.
            if (size >= 45)
            {
                var version = QrReadVersionBits(modules);
                Check($"「{label}」版本信息回读与尺寸一致（版本 {(size - 17) / 4}）", QrVersionBitsValid(version, (size - 17) / 4), $"0x{version:X5}");
            }
        }

        // Each reference vector is compared module by module against its stored rows; the HELLO
        // WORLD vector has 21 rows and the other 33.
        foreach (var (vectorName, vectorText, rows) in QrReferenceVectors)
        {
            Check($"「{vectorName}」与参考实现逐模块一致", QrMatchesReference(QrEncoder.Encode(vectorText), rows));
        }

        // ------------------ 开机通知去重标记
        report.AppendLine("Q. 开机通知去重标记（计划任务 → 主界面）");
        // The marker file is real user state. Its content is saved first, and the finally block
        // puts it back, or deletes the file if none existed, whatever the checks do.
        var statePath = BootNotifyState.FilePath;
        void WriteState(string content) => File.WriteAllText(statePath, content);
        var savedState = File.Exists(statePath) ? File.ReadAllText(statePath) : null;
        try
        {
            // File.Delete does not throw when the file is absent, so the checks always start from
            // "no marker".
            File.Delete(statePath);
            Check("无标记文件时不视为已通知", !BootNotifyState.HasNotifiedThisBoot());

            BootNotifyState.MarkNotified();
            Check("标记后视为本次开机已通知", BootNotifyState.HasNotifiedThisBoot());

            // Markers are written in round-trip "O" format, shifted from the current boot time.
            // Five minutes earlier or later must still count as this boot, two hours earlier must
            // not, and text that is not a time must read as not notified.
            WriteState(BootNotifyState.CurrentBootTime().AddMinutes(-5).ToString("O"));
            Check("开机时刻偏差 5 分钟仍在容差内", BootNotifyState.HasNotifiedThisBoot());

            WriteState(BootNotifyState.CurrentBootTime().AddHours(-2).ToString("O"));
            Check("开机时刻偏差 2 小时视为已过期", !BootNotifyState.HasNotifiedThisBoot());

            WriteState(BootNotifyState.CurrentBootTime().AddMinutes(5).ToString("O"));
            Check("开机时刻偏差 5 分钟（超前）仍在容差内", BootNotifyState.HasNotifiedThisBoot());

            WriteState("这不是时间");
            Check("标记文件损坏时按未通知处理", !BootNotifyState.HasNotifiedThisBoot());
        }
        finally
        {
            if (savedState == null)
            {
                File.Delete(statePath);
            }
            else
            {
                File.WriteAllText(statePath, savedState);
            }
        }

        // ------------------ IM 多通道
        report.AppendLine();
        report.AppendLine("R. IM 多通道配置与旧版迁移");
        // A config using only the legacy single-channel fields. Normalize must move them into the
        // matching Channels entry and enable it, clear the legacy fields so they are not written
        // back, and fill Channels with one entry per channel in ImChannelLabels.All order.
        var legacyIm = new ImConfig
        {
            Enabled = true,
            Channel = ImChannel.ServerChan,
            Webhook = "https://sctapi.ftqq.com/SCT123.send",
            Template = "旧模板"
        };
        legacyIm.Normalize();
        var migrated = legacyIm.Channels.FirstOrDefault(c => c.Channel == ImChannel.ServerChan);
        Check("旧版单通道配置迁移到对应通道条目", migrated != null && migrated.Webhook == "https://sctapi.ftqq.com/SCT123.send" && migrated.Enabled,
            migrated?.Webhook ?? "<无>");
        Check("迁移后清空旧字段，不再重复写回", !legacyIm.Channel.HasValue && legacyIm.Webhook == null && legacyIm.Template == null);
        Check("规范化补齐全部通道并保持固定顺序", legacyIm.Channels.Count == ImChannelLabels.All.Length
            && legacyIm.Channels.Select(c => c.Channel).SequenceEqual(ImChannelLabels.All),
            string.Join("、", legacyIm.Channels.Select(c => ImChannelLabels.ToLabel(c.Channel))));

        // The enabled entry with an empty webhook does not count as active, which leaves two
        // active channels; ActiveSummary joins their labels with the Chinese enumeration comma in
        // channel order.
        var multi = new ImConfig
        {
            Enabled = true,
            Channels =
            [
                new ImChannelConfig { Channel = ImChannel.DingTalk, Enabled = true, Webhook = "https://a.example/hook" },
                new ImChannelConfig { Channel = ImChannel.Lark, Enabled = true, Webhook = "https://b.example/hook" },
                new ImChannelConfig { Channel = ImChannel.PushPlus, Enabled = true, Webhook = string.Empty }
            ]
        };
        multi.Normalize();
        Check("多个通道可同时处于活跃状态", multi.ActiveChannels.Count == 2, multi.ActiveSummary);
        Check("启用但未填地址的通道不算活跃", multi.ActiveChannels.All(c => c.Channel != ImChannel.PushPlus));
        Check("活跃通道名汇总用于状态栏", multi.ActiveSummary == "钉钉群机器人、飞书群机器人", multi.ActiveSummary);

        // Two entries for the same channel: Normalize keeps the first, and For must return that
        // one.
        var duplicated = new ImConfig
        {
            Channels =
            [
                new ImChannelConfig { Channel = ImChannel.Lark, Enabled = true, Webhook = "https://first.example/hook" },
                new ImChannelConfig { Channel = ImChannel.Lark, Enabled = true, Webhook = "https://second.example/hook" }
            ]
        };
        duplicated.Normalize();
        Check("同一通道重复配置时只保留第一条", duplicated.Channels.Count(c => c.Channel == ImChannel.Lark) == 1
            && duplicated.For(ImChannel.Lark).Webhook == "https://first.example/hook", duplicated.For(ImChannel.Lark).Webhook);
        // Only ImChannel.DingTalk takes a signing secret and only CustomWebhook takes a template.
        // An empty template falls back to a default JSON with subject, content, machine and time
        // placeholders.
        Check("钉钉支持加签密钥", ImChannelLabels.SupportsSecret(ImChannel.DingTalk));
        Check("其余通道不需要加签密钥", !ImChannelLabels.SupportsSecret(ImChannel.WeChatWork) && !ImChannelLabels.SupportsSecret(ImChannel.Lark));
        Check("仅自定义 Webhook 使用消息模板", ImChannelLabels.SupportsTemplate(ImChannel.CustomWebhook) && !ImChannelLabels.SupportsTemplate(ImChannel.DingTalk));
        Check("未填模板时回落到默认模板", new ImChannelConfig { Channel = ImChannel.CustomWebhook }.EffectiveTemplate
            == "{\n  \"subject\": \"{Subject}\",\n  \"content\": \"{Body}\",\n  \"machine\": \"{MachineName}\",\n  \"time\": \"{Time}\"\n}");

        // ------------------ 通知策略
        report.AppendLine();
        report.AppendLine("S. 通知策略（免打扰 / 仅异常）");
        // Quiet hours from 23 to 7 wrap past midnight, so 23:30 and 03:00 are inside and noon is
        // outside. Inside them, Evaluate suppresses a normal event with a reason naming quiet
        // hours, while an abnormal event is still sent and keeps its reason.
        var quiet = new NotifyPolicy { QuietHoursEnabled = true, QuietStartHour = 23, QuietEndHour = 7 };
        Check("免打扰时段跨午夜判定正确", quiet.InQuietHours(new DateTime(2026, 1, 1, 23, 30, 0))
            && quiet.InQuietHours(new DateTime(2026, 1, 1, 3, 0, 0))
            && !quiet.InQuietHours(new DateTime(2026, 1, 1, 12, 0, 0)));
        var quietNormal = quiet.Evaluate(new DateTime(2026, 1, 1, 2, 0, 0), false, string.Empty);
        Check("免打扰时段内正常事件被抑制", !quietNormal.Send && quietNormal.Suppressed.Contains("免打扰", StringComparison.Ordinal), quietNormal.Suppressed);
        var quietAbnormal = quiet.Evaluate(new DateTime(2026, 1, 1, 2, 0, 0), true, "非预期时段开机");
        Check("免打扰时段内异常事件仍发出", quietAbnormal.Send && quietAbnormal.Abnormal, quietAbnormal.Reason);
        var daytime = quiet.Evaluate(new DateTime(2026, 1, 1, 12, 0, 0), false, string.Empty);
        Check("非免打扰时段的正常事件照常发出", daytime.Send && !daytime.Abnormal);

        // AbnormalOnly drops every normal event at any time of day but lets abnormal ones through.
        var abnormalOnly = new NotifyPolicy { AbnormalOnly = true };
        Check("仅异常通知时正常事件被抑制", !abnormalOnly.Evaluate(new DateTime(2026, 1, 1, 12, 0, 0), false, string.Empty).Send);
        Check("仅异常通知时异常事件仍发出", abnormalOnly.Evaluate(new DateTime(2026, 1, 1, 12, 0, 0), true, "IP 变化").Send);

        // Equal start and end hours mean the whole day is quiet, not an empty range.
        var allDay = new NotifyPolicy { QuietHoursEnabled = true, QuietStartHour = 8, QuietEndHour = 8 };
        Check("免打扰起止相同视为全天", allDay.InQuietHours(new DateTime(2026, 1, 1, 15, 0, 0)));

        // Normalize clamps out-of-range hours into 0–23: 99 becomes 23 and −5 becomes 0.
        var clamped = new NotifyPolicy { QuietStartHour = 99, QuietEndHour = -5 };
        clamped.Normalize();
        Check("小时越界时被钳制到 0-23", clamped.QuietStartHour == 23 && clamped.QuietEndHour == 0, $"{clamped.QuietStartHour}/{clamped.QuietEndHour}");

        // ------------------ 防盗监控
        report.AppendLine();
        report.AppendLine("T. 防盗监控判定（非预期时段 / 公网 IP 变化）");
        // Allowed hours from 7 to 23, with IP-change alerts on. EvaluateBoot takes the boot time,
        // the previous public IP and the current one. A default policy never flags. A 03:00 boot
        // falls outside the window, and differing IPs flag a change. A missing previous or current
        // IP is not a change, and when both causes apply they appear together in one reason.
        var guard = new NotifyPolicy { GuardEnabled = true, AllowedStartHour = 7, AllowedEndHour = 23, NotifyOnIpChange = true };
        Check("未开启防盗监控时恒不判定为异常",
            !GuardEvaluator.EvaluateBoot(new NotifyPolicy(), new DateTime(2026, 1, 1, 3, 0, 0), "1.1.1.1", "2.2.2.2").Abnormal);
        var inHours = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 10, 0, 0), "1.1.1.1", "1.1.1.1");
        Check("允许时段内开机且 IP 未变 → 正常", !inHours.Abnormal, inHours.Reason);
        var offHours = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 3, 0, 0), "1.1.1.1", "1.1.1.1");
        Check("非预期时段开机判为可疑", offHours.Abnormal && offHours.Reason.Contains("非预期时段", StringComparison.Ordinal), offHours.Reason);
        var ipChanged = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 10, 0, 0), "1.1.1.1", "9.9.9.9");
        Check("公网 IP 变化判为可疑", ipChanged.Abnormal && ipChanged.Reason.Contains("公网 IP 变化", StringComparison.Ordinal), ipChanged.Reason);
        var firstRun = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 10, 0, 0), null, "9.9.9.9");
        Check("首次运行无历史 IP 时不判为 IP 变化", !firstRun.Abnormal, firstRun.Reason);
        var lookupFailed = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 10, 0, 0), "1.1.1.1", null);
        Check("IP 查询失败不影响时段判定", !lookupFailed.Abnormal, lookupFailed.Reason);
        var both = GuardEvaluator.EvaluateBoot(guard, new DateTime(2026, 1, 1, 3, 0, 0), "1.1.1.1", "9.9.9.9");
        Check("时段与 IP 同时异常时原因合并", both.Abnormal
            && both.Reason.Contains("非预期时段", StringComparison.Ordinal)
            && both.Reason.Contains("公网 IP 变化", StringComparison.Ordinal), both.Reason);
        // With NotifyOnIpChange off, a changed IP inside the allowed hours is not abnormal.
        var noIpPolicy = new NotifyPolicy { GuardEnabled = true, AllowedStartHour = 7, AllowedEndHour = 23, NotifyOnIpChange = false };
        Check("关闭 IP 变化提醒后只按时段判定",
            !GuardEvaluator.EvaluateBoot(noIpPolicy, new DateTime(2026, 1, 1, 10, 0, 0), "1.1.1.1", "9.9.9.9").Abnormal);

        // ------------------ 通知历史
        report.AppendLine();
        report.AppendLine("U. 通知历史与异常标注");
        // The same save-and-restore guard as the marker test: the history file's content is kept
        // and put back, or the history is cleared if there was no file.
        var historyPath = NotifyHistory.FilePath;
        var savedHistory = File.Exists(historyPath) ? File.ReadAllText(historyPath) : null;
        try
        {
            NotifyHistory.Clear();
            Check("清空后没有历史记录", NotifyHistory.Load().Count == 0);

            // One success and one failure with detail are appended; both must read back, with the
            // failure detail intact.
            NotifyHistory.Append(
            [
                new NotifyHistoryEntry { Time = DateTime.Now, Kind = "开机通知", Channel = "邮件", Success = true },
                new NotifyHistoryEntry { Time = DateTime.Now, Kind = "开机通知", Channel = "钉钉群机器人", Success = false, Detail = "推送被拒绝（HTTP 404）" }
            ]);
            var history = NotifyHistory.Load();
            Check("写入两条记录后可按原样读回", history.Count == 2, history.Count.ToString());
            Check("失败记录保留失败原因", history.Any(e => !e.Success && e.Detail.Contains("HTTP 404", StringComparison.Ordinal)));

            // 230 more entries bring the total to 232. Load must return exactly 200 and keep the
            // newest, so the last appended channel must still be there.
            NotifyHistory.Append(Enumerable.Range(0, 230).Select(i => new NotifyHistoryEntry
            {
                Time = DateTime.Now,
                Kind = "批量",
                Channel = "通道" + i,
                Success = true
            }));
            var capped = NotifyHistory.Load();
            Check("历史记录条数被限制在 200 条", capped.Count == NotifyHistory.KeepEntries, capped.Count.ToString());
            Check("超出上限时保留的是最新记录", capped.Any(e => e.Channel == "通道229"));

            // MarkAbnormal must prefix the subject, put the reminder and the reason at the top of
            // the text, and insert a banner into the HTML before the existing <h1>.
            var (abnormalSubject, abnormalText, abnormalHtml) = NotifyContent.MarkAbnormal(
                "【开机通知】测试机 于 2026-01-01 03:00:00 开机",
                "正文",
                "<html><body><h1>开机通知</h1></body></html>",
                "非预期时段开机");
            Check("异常通知主题加「【异常】」前缀", abnormalSubject.StartsWith("【异常】", StringComparison.Ordinal), abnormalSubject);
            Check("异常通知纯文本置顶提醒原因", abnormalText.StartsWith("【异常提醒】非预期时段开机", StringComparison.Ordinal), abnormalText);
            Check("异常通知 HTML 插入横幅且位于正文之前", abnormalHtml.Contains("异常提醒", StringComparison.Ordinal)
                && abnormalHtml.IndexOf("异常提醒", StringComparison.Ordinal) < abnormalHtml.IndexOf("<h1>", StringComparison.Ordinal));
        }
        finally
        {
            if (savedHistory == null)
            {
                NotifyHistory.Clear();
            }
            else
            {
                File.WriteAllText(historyPath, savedHistory);
            }
        }

        // ------------------ 配置导入 / 导出
        report.AppendLine();
        report.AppendLine("V. 配置导入 / 导出");
        // Sample mail, IM and policy configs for the bundle round trip. The IM config is
        // normalized first so that its channel list is complete before export.
        var bundleMail = new MailConfig
        {
            Enabled = true,
            ShutdownNotify = true,
            Host = "smtp.qq.com",
            Port = 465,
            Security = SmtpSecurity.SslOnConnect,
            Sender = "notify@qq.com",
            SenderName = "开关机记录",
            User = "notify@qq.com",
            Recipients = ["owner@example.com", "ops@example.com"],
            Password = "auth-code-123456"
        };
        var bundleIm = new ImConfig
        {
            Enabled = true,
            ShutdownNotify = true,
            Channels =
            [
                new ImChannelConfig { Channel = ImChannel.DingTalk, Enabled = true, Webhook = "https://oapi.dingtalk.com/robot/send?access_token=x", Secret = "SEC1" },
                new ImChannelConfig { Channel = ImChannel.ServerChan, Enabled = true, Webhook = "https://sctapi.ftqq.com/SCT1.send" }
            ]
        };
        bundleIm.Normalize();
        var bundlePolicy = new NotifyPolicy
        {
            QuietHoursEnabled = true,
            QuietStartHour = 22,
            QuietEndHour = 6,
            AbnormalOnly = true,
            GuardEnabled = true,
            AllowedStartHour = 8,
            AllowedEndHour = 22,
            NotifyOnIpChange = false
        };

        // Export's last argument decides whether the mail cipher is written. With false, no dpapi
        // tag may appear in any letter case.
        var exported = ConfigBundle.Export(bundleMail, bundleIm, bundlePolicy, false);
        Check("未选「包含授权码」时导出文本不含密文", !exported.Contains("dpapi", StringComparison.OrdinalIgnoreCase));
        // Import returns Ok, a message, the three configs and a list of warnings. Without a
        // cipher, one warning must say the authorization code needs entering again.
        var imported = ConfigBundle.Import(exported);
        Check("导出后可直接导入", imported.Ok, imported.Message);
        var importedMail = imported.Mail;
        Check("邮件字段往返一致", importedMail != null && importedMail.Host == "smtp.qq.com" && importedMail.Port == 465
            && importedMail.Sender == "notify@qq.com" && importedMail.Recipients.Count == 2);
        var importedIm = imported.Im;
        Check("多通道配置往返一致", importedIm != null && importedIm.ActiveChannels.Count == 2 && importedIm.For(ImChannel.DingTalk).Secret == "SEC1",
            importedIm?.ActiveSummary ?? "<空>");
        var importedPolicy = imported.Notify;
        Check("通知策略往返一致", importedPolicy != null && importedPolicy.QuietStartHour == 22 && importedPolicy.QuietEndHour == 6
            && importedPolicy.AbnormalOnly && !importedPolicy.NotifyOnIpChange);
        Check("未含授权码时给出重新填写的提醒", imported.Warnings.Any(w => w.Contains("授权码", StringComparison.Ordinal)), string.Join("；", imported.Warnings));

        // With the cipher included, the imported mail config must decrypt to the original password
        // on this machine, the same machine that protected it.
        var withSecret = ConfigBundle.Import(ConfigBundle.Export(bundleMail, bundleIm, bundlePolicy, true));
        Check("选择包含授权码时密文随文件导出且本机可解密", withSecret.Ok && withSecret.Mail?.Password == "auth-code-123456", withSecret.Mail?.Password ?? "<空>");
        // Import must reject a foreign App tag, reject a version above the supported one with a
        // message mentioning upgrade, and reject malformed JSON with a message mentioning JSON.
        var foreign = ConfigBundle.Import("{\"App\":\"其他程序\",\"Version\":1}");
        Check("拒绝非本程序导出的配置文件", !foreign.Ok, foreign.Message);
        var tooNew = ConfigBundle.Import("{\"App\":\"3丫丫开机通知系统\",\"Version\":999}");
        Check("版本过高时提示先升级程序", !tooNew.Ok && tooNew.Message.Contains("升级", StringComparison.Ordinal), tooNew.Message);
        var broken = ConfigBundle.Import("{ 这不是 JSON");
        Check("损坏的 JSON 返回可读提示", !broken.Ok && broken.Message.Contains("JSON", StringComparison.Ordinal), broken.Message);

        // ------------------ 免费试用
        report.AppendLine();
        report.AppendLine("K. 免费试用（SDK StartTrialAsync / TrialState）");
        // Local-kind start instant shared by the credentials below; every trial evaluation is
        // measured from it.
        var trialStart = new DateTime(2026, 9, 1, 9, 0, 0, DateTimeKind.Local);
        // Builds a stored Trial credential that began at trialStart and expires at the given time;
        // the other constructor arguments are fixed.
        SdkLicense.StoredLicense TrialCredential(DateTime expire) => new(1, "KEY", "Trial", expire, 0, trialStart, false);

        // StubHandler answers every request with this JSON, so the client never reaches the
        // network and the test sees exactly what it sent.
        var stub = new StubHandler("{\"code\":0,\"message\":\"ok\",\"data\":{\"licenseKey\":\"AHHS3-N66FC-TEST\",\"licenseType\":\"Trial\",\"expireTime\":\"2026-09-15T09:00:00Z\",\"trialDays\":14}}");
        using (var http = new HttpClient(stub) { BaseAddress = new Uri("https://api.ixmelix.com") })
        {
            // StartTrialAsync is run synchronously through GetAwaiter().GetResult(); the 42 passed
            // here must show up in the body as machineId.
            var trial = new SdkLicense.LicenseClient(http, "YOUR_APP_ID", "YOUR_APP_SECRET", "FP-HASH-0001")
                .StartTrialAsync(42, default).GetAwaiter().GetResult();
            Check("试用领取解析授权码", trial.LicenseKey == "AHHS3-N66FC-TEST", trial.LicenseKey);
            Check("试用领取解析授权类型为 Trial", trial.LicenseType == "Trial", trial.LicenseType);
            Check("试用领取解析试用天数", trial.TrialDays == 14, trial.TrialDays.ToString());
            // The Z suffix marks the expiry as UTC. Comparing after ToUniversalTime accepts any
            // DateTimeKind, as long as the instant is right.
            Check("试用到期时间按 UTC 解析", trial.ExpireTime.ToUniversalTime() == new DateTime(2026, 9, 15, 9, 0, 0, DateTimeKind.Utc),
                trial.ExpireTime.ToString("O"));

            var request = stub.LastRequest!;
            Check("试用请求命中 /api/v1/trial/start", request.RequestUri!.AbsolutePath == "/api/v1/trial/start", request.RequestUri.AbsolutePath);
            var body = stub.LastBody!;
            // Property names are compared ignoring case, so names and values are pinned but not
            // their casing.
            Check("试用请求体含机器号与指纹", body.Contains("\"machineId\":42", StringComparison.OrdinalIgnoreCase)
                && body.Contains("\"fingerprintHash\":\"FP-HASH-0001\"", StringComparison.OrdinalIgnoreCase), body);
            // The expected signature is recomputed from the timestamp and nonce headers the client
            // actually sent, plus the captured body, so the check does not depend on the clock or
            // on whatever values the client chose.
            var expectedSign = ComputeSignForTest("YOUR_APP_ID",
                request.Headers.GetValues("X-Timestamp").Single(),
                request.Headers.GetValues("X-Nonce").Single(),
                body,
                "YOUR_APP_SECRET");
            var actualSign = request.Headers.GetValues("X-Sign").Single();
            Check("试用请求签名与文档算法一致", string.Equals(actualSign, expectedSign, StringComparison.Ordinal), actualSign);
        }

        // A business error code inside a 200 response must surface as LicenseSdkException carrying
        // that code. If nothing throws, code stays 0 and the check fails.
        using (var http = new HttpClient(new StubHandler("{\"code\":30005,\"message\":\"已领取\",\"data\":null}")) { BaseAddress = new Uri("https://api.ixmelix.com") })
        {
            var code = 0;
            try
            {
                new SdkLicense.LicenseClient(http, "YOUR_APP_ID", "YOUR_APP_SECRET", "FP-HASH-0001")
                    .StartTrialAsync(42, default).GetAwaiter().GetResult();
            }
            catch (SdkLicense.LicenseSdkException ex)
            {
                code = ex.Code;
            }

            Check("重复领取透传 30005", code == 30005, code.ToString());
            Check("30005 有专门文案", LicenseGate.Describe(new SdkLicense.LicenseSdkException(30005, "x")).Contains("已领取", StringComparison.Ordinal),
                LicenseGate.Describe(new SdkLicense.LicenseSdkException(30005, "x")));
        }

        // Expiry 14 days after the start, evaluated one day in: 13 days remain and the trial is
        // active.
        var active = TrialState.Evaluate(TrialCredential(trialStart.AddDays(14)), trialStart.AddDays(1));
        Check("试用凭证派生为试用中", active is not null && active.IsActive && active.DaysRemaining == 13, $"阶段={active?.Phase} 剩余={active?.DaysRemaining}");
        // Expiry at 09:00, evaluated at 08:00 the same day: 0 days remain, yet the trial is still
        // active and the reminder applies. One minute past 09:00, the trial has ended.
        var lastDay = TrialState.Evaluate(TrialCredential(new DateTime(2026, 9, 15, 9, 0, 0, DateTimeKind.Local)), new DateTime(2026, 9, 15, 8, 0, 0, DateTimeKind.Local));
        Check("试用最后一天剩余 0 天且仍放行", lastDay is not null && lastDay.IsActive && lastDay.DaysRemaining == 0, $"阶段={lastDay?.Phase} 剩余={lastDay?.DaysRemaining}");
        Check("剩余 0 天进入提醒窗口", lastDay is not null && lastDay.NeedsReminder);
        var ended = TrialState.Evaluate(TrialCredential(new DateTime(2026, 9, 15, 9, 0, 0, DateTimeKind.Local)), new DateTime(2026, 9, 15, 9, 1, 0, DateTimeKind.Local));
        Check("超过到期时刻后试用结束", ended is not null && !ended.IsActive, $"阶段={ended?.Phase}");
        // No credential and a permanent license both yield null, meaning no trial state at all.
        Check("无凭证时不派生试用", TrialState.Evaluate(null, trialStart) is null);
        Check("永久授权不派生试用", TrialState.Evaluate(new SdkLicense.StoredLicense(1, "KEY", "Permanent", trialStart.AddYears(10), 7, trialStart, false), trialStart) is null);

        var trialEvaluated = false;
        // Decide takes the paid flag and a trial callback. When paid is true the callback must not
        // run, which trialEvaluated confirms.
        var paid = TrialState.Decide(true, () =>
        {
            trialEvaluated = true;
            return true;
        });
        Check("已付费时直接放行且不评估试用", paid && !trialEvaluated);
        Check("未付费但试用中予以放行", TrialState.Decide(false, () => true));
        Check("未付费且试用结束时不放行", !TrialState.Decide(false, () => false));
        // Clears TrialState through its diagnostics hook once the trial checks are done.
        TrialState.ClearForDiagnostics();

        // ------------------ 教程章节
        report.AppendLine("W. 教程章节入口（设置窗口跳转）");
        // Chapter indexes 6, 7 and 8 are the ones RunMailUiTest opens from the settings form, and
        // their titles must match what those buttons lead to.
        Check("「查看设置教程」指向邮件通知章节", TutorialForm.ChapterTitleAt(TutorialForm.SettingsChapterIndex) == "配置邮件通知与开机自启", TutorialForm.ChapterTitleAt(TutorialForm.SettingsChapterIndex));
        Check("「如何获取授权码」指向邮箱授权码章节", TutorialForm.ChapterTitleAt(TutorialForm.AuthCodeChapterIndex) == "获取邮箱 SMTP 授权码", TutorialForm.ChapterTitleAt(TutorialForm.AuthCodeChapterIndex));
        Check("IM 页「查看设置教程」指向 IM 通知章节", TutorialForm.ChapterTitleAt(TutorialForm.ImChapterIndex) == "配置 IM 通知", TutorialForm.ChapterTitleAt(TutorialForm.ImChapterIndex));

        report.AppendLine();
        report.AppendLine("----------------------------------------------------------------");
        report.AppendLine($"合计：通过 {passed} 项，失败 {failed} 项");
        report.AppendLine("================================================================");
        File.WriteAllText(outputPath, report.ToString(), new UTF8Encoding(true));
        // Exit code 1 when any check failed, so a caller can gate on the result.
        return failed != 0 ? 1 : 0;
    }

    // ---------------------------------------------------------------- 二维码校验

    private static bool QrFindersIntact(bool[,] modules)
    {
        // Checks the three 7×7 finder patterns at top-left, top-right and bottom-left. Origins are
        // passed as (x, y) while modules is indexed [row, column], so the top-right origin is
        // (size − 7, 0).
        var size = modules.GetLength(0);
        return FinderOk(0, 0) && FinderOk(size - 7, 0) && FinderOk(0, size - 7);

        bool FinderOk(int originX, int originY)
        {
            for (var y = 0; y < 7; y++)
            {
                for (var x = 0; x < 7; x++)
                {
                    // ring is the Chebyshev distance from the pattern's centre (3,3). Rings 0, 1
                    // and 3 must be dark and ring 2 light; for example, x = 1, y = 3 gives ring 2
                    // and must be light.
                    var ring = Math.Max(Math.Abs(x - 3), Math.Abs(y - 3));
                    if (modules[originY + y, originX + x] != (ring != 2))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    private static bool QrTimingIntact(bool[,] modules)
    {
        var size = modules.GetLength(0);
        // Row 6 and column 6, from index 8 to size − 9, must alternate, dark on even indexes; for
        // side 21 that is indexes 8 to 12.
        for (var i = 8; i <= size - 9; i++)
        {
            var dark = i % 2 == 0;
            if (modules[6, i] != dark || modules[i, 6] != dark)
            {
                return false;
            }
        }

        return true;
    }

    private static int QrReadFormatBits(bool[,] modules)
    {
        var size = modules.GetLength(0);
        // The first copy wraps the top-left finder. Bits 0–5 run down column 8 in rows 0–5, bit 6
        // skips row 6 and comes from row 7, bits 7 and 8 are (8,8) and (8,7), and bits 9–14 run
        // along row 8 from column 5 back to 0.
        var first = 0;
        for (var i = 0; i <= 5; i++)
        {
            first |= (modules[i, 8] ? 1 : 0) << i;
        }

        first |= (modules[7, 8] ? 1 : 0) << 6;
        first |= (modules[8, 8] ? 1 : 0) << 7;
        first |= (modules[8, 7] ? 1 : 0) << 8;
        for (var i = 9; i < 15; i++)
        {
            first |= (modules[8, 14 - i] ? 1 : 0) << i;
        }

        // The second copy runs along row 8 from the right edge for bits 0–7, then down column 8
        // from row size − 7 to size − 1 for bits 8–14. The word is returned only when both copies
        // agree.
        var second = 0;
        for (var i = 0; i < 8; i++)
        {
            second |= (modules[8, size - 1 - i] ? 1 : 0) << i;
        }

        for (var i = 8; i < 15; i++)
        {
            second |= (modules[size - 15 + i, 8] ? 1 : 0) << i;
        }

        return first == second ? first : -1;
    }

    private static bool QrFormatBitsValid(int bits)
    {
        if (bits < 0)
        {
            return false;
        }

        // The XOR with 0x5412 is undone here and reapplied at the end, and >> 10 keeps the five
        // data bits. The loop divides data · x^10 by 0x537: each step shifts left and XORs the
        // constant whenever bit 9 was set, leaving a 10-bit remainder. The word is valid only if
        // data and remainder rebuild it exactly.
        var data = (bits ^ 0x5412) >> 10;
        var remainder = data;
        for (var i = 0; i < 10; i++)
        {
            remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
        }

        return (((data << 10) | remainder) ^ 0x5412) == bits;
    }

    /// <summary>
    /// The level is the top two bits of the unmasked 15-bit word, and the mask in QrFormatMask is
    /// the three bits below it; −1 passes through unchanged.
    /// </summary>
    private static int QrFormatEccLevel(int bits) => bits >= 0 ? (bits ^ 0x5412) >> 13 : -1;

    private static int QrFormatMask(int bits) => bits >= 0 ? ((bits ^ 0x5412) >> 10) & 7 : -1;

    /// <summary>
    /// Reads the two 18-bit version blocks, a 6×3 block beside the top-right finder and its
    /// transpose beside the bottom-left one. Returns −1 for sides under 45 or when the copies
    /// differ.
    /// </summary>
    private static int QrReadVersionBits(bool[,] modules)
    {
        var size = modules.GetLength(0);
        if (size < 45)
        {
            return -1;
        }

        var topRight = 0;
        var bottomLeft = 0;
        for (var i = 0; i < 18; i++)
        {
            // Bit i sits at row i / 3 and column size − 11 + i % 3 in the top-right block, with
            // row and column swapped in the other; for example, i = 4 is row 1, column size − 10.
            var far = size - 11 + i % 3;
            var near = i / 3;
            topRight |= (modules[near, far] ? 1 : 0) << i;
            bottomLeft |= (modules[far, near] ? 1 : 0) << i;
        }

        return topRight == bottomLeft ? topRight : -1;
    }

    private static bool QrVersionBitsValid(int bits, int expectedVersion)
    {
        if (bits < 0)
        {
            return false;
        }

        // The top six bits are the version. The loop divides version · x^12 by 0x1F25, XORing
        // whenever bit 11 was set, and the word is valid only if version and remainder rebuild it
        // and the version matches the side.
        var version = bits >> 12;
        var remainder = version;
        for (var i = 0; i < 12; i++)
        {
            remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
        }

        return version == expectedVersion && ((version << 12) | remainder) == bits;
    }

    /// <summary>
    /// Compares every module with a row string where '1' means dark and any other character light.
    /// A row count or row length that differs from the side fails at once.
    /// </summary>
    private static bool QrMatchesReference(bool[,] modules, string[] referenceRows)
    {
        var size = modules.GetLength(0);
        if (referenceRows.Length != size)
        {
            return false;
        }

        for (var y = 0; y < size; y++)
        {
            if (referenceRows[y].Length != size)
            {
                return false;
            }

            for (var x = 0; x < size; x++)
            {
                if (modules[y, x] != (referenceRows[y][x] == '1'))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Writes each sample's matrix in the same '1'/'0' row layout that QrMatchesReference reads,
    /// headed by the side and by (side − 17) / 4 as the version, in UTF-8 without a BOM.
    /// </summary>
    public static int RunQrDump(string outputPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("==================== 二维码矩阵转储 ====================");
        foreach (var sample in QrSampleTexts)
        {
            var modules = QrEncoder.Encode(sample);
            var size = modules.GetLength(0);
            sb.AppendLine();
            sb.AppendLine($"[{sample}]");
            sb.AppendLine($"size={size} version={(size - 17) / 4}");
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    sb.Append(modules[y, x] ? '1' : '0');
                }

                sb.AppendLine();
            }
        }

        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(false));
        return 0;
    }

    // ---------------------------------------------------------------- 界面截图

    public static int RunLicenseUiTest(string png)
    {
        // All outputs share the screenshot path minus its extension. The trace file is truncated
        // first and each step appends a time-stamped marker, so after a hang or a crash its last
        // line shows the last step reached.
        var basePath = Path.Combine(Path.GetDirectoryName(png) ?? ".", Path.GetFileNameWithoutExtension(png));
        // Set before ActivationForm is constructed, so construction already sees it; it is not
        // reset afterwards.
        ActivationForm.SuppressAutoOrder = true;
        var tracePath = basePath + "-trace.txt";
        void Trace(string marker) => File.AppendAllText(tracePath, $"{DateTime.Now:HH:mm:ss.fff} {marker}{Environment.NewLine}");

        File.WriteAllText(tracePath, string.Empty);
        Trace("A:enter");
        // The nested using statements dispose the form before the gate it was given.
        using (var gate = new LicenseGate())
        using (var form = new ActivationForm(gate, null, null))
        {
            Trace("B:constructed");
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(0, 0);
            form.Show();
            Trace("C:shown");
            // Settle handles the messages queued by Show, so the form is laid out and painted
            // before RenderPreview.
            Settle(200);
            Trace("D:pumped");
            form.RenderPreview(png);
            Trace("E:rendered");
            form.Close();
            Trace("F:closed");
        }

        Trace("G:disposed");
        // The reminder is rendered twice: three days before expiry and two days after it, into the
        // -renew and -renew-expired images.
        RenderReminder(new SubscriptionInfo(DateTime.Now.AddDays(3), 3), basePath + "-renew.png");
        Trace("H:renew1");
        RenderReminder(new SubscriptionInfo(DateTime.Now.AddDays(-2), -2), basePath + "-renew-expired.png");
        Trace("I:renew2");
        return 0;

        // Each reminder form is shown at the screen origin, settled, rendered and closed, then
        // disposed by its using declaration.
        static void RenderReminder(SubscriptionInfo info, string file)
        {
            using var reminder = new RenewalReminderForm(info);
            reminder.StartPosition = FormStartPosition.Manual;
            reminder.Location = new System.Drawing.Point(0, 0);
            reminder.Show();
            Settle(150);
            reminder.RenderPreview(file);
            reminder.Close();
        }
    }

    private static void CheckImLoopback(Action<string, bool, string> check)
    {
        // The body mixes quotes, a backslash and CRLF line breaks, so each sender's JSON or form
        // escaping gets exercised.
        const string subject = "【开机通知】测试机 于 2026-09-25 08:00:00 开机";
        const string body = "3丫丫开机通知系统 · 开机通知\r\n计算机名：测试机\r\n含 \"引号\" 与反斜杠 \\ 的正文";

        // One server serves every channel. Respond sets the reply for all later requests until it
        // is changed again, and LastRequest always returns the newest request.
        using var server = new FakeHttpServer();
        server.Respond("{\"errcode\":0,\"errmsg\":\"ok\"}", 200);

        ImSender.Send(new ImChannelConfig { Channel = ImChannel.DingTalk, Webhook = server.Url }, subject, body);
        var dingTalk = server.LastRequest?.Body;
        check("钉钉：请求发往 Webhook 地址", server.LastRequest?.Path == "/hook", server.LastRequest?.Path ?? "<空>");
        check("钉钉：Content-Type 为 JSON", server.LastRequest?.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ?? false,
            server.LastRequest?.ContentType ?? "<空>");
        check("钉钉：msgtype=text 且正文含主题", JsonField(dingTalk, "msgtype") == "text"
            && (JsonField(dingTalk, "text", "content")?.Contains(subject, StringComparison.Ordinal) ?? false), dingTalk ?? "<空>");
        // The content must equal the subject, a blank line and the body exactly, which only holds
        // when quotes, backslash and line breaks were escaped correctly; JsonField returns the
        // string unescaped.
        check("钉钉：正文里的引号与换行被正确转义", JsonField(dingTalk, "text", "content") == subject + "\n\n" + body,
            JsonField(dingTalk, "text", "content") ?? "<空>");

        ImSender.Send(new ImChannelConfig { Channel = ImChannel.WeChatWork, Webhook = server.Url }, subject, body);
        var weChat = server.LastRequest?.Body;
        check("企业微信：msgtype=text 且正文含主题", JsonField(weChat, "msgtype") == "text"
            && (JsonField(weChat, "text", "content")?.Contains(subject, StringComparison.Ordinal) ?? false), weChat ?? "<空>");

        ImSender.Send(new ImChannelConfig { Channel = ImChannel.Lark, Webhook = server.Url }, subject, body);
        var lark = server.LastRequest?.Body;
        check("飞书：msg_type=text 且 content.text 含主题", JsonField(lark, "msg_type") == "text"
            && (JsonField(lark, "content", "text")?.Contains(subject, StringComparison.Ordinal) ?? false), lark ?? "<空>");

        ImSender.Send(new ImChannelConfig { Channel = ImChannel.ServerChan, Webhook = server.Url }, subject, body);
        var serverChan = server.LastRequest?.Body;
        // This channel posts form-encoded data instead of JSON and must carry title, text and desp
        // fields.
        check("Server 酱：使用表单编码", server.LastRequest?.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ?? false,
            server.LastRequest?.ContentType ?? "<空>");
        check("Server 酱：同时带 title / text / desp 三个字段", serverChan?.Contains("title=", StringComparison.Ordinal) == true
            && serverChan.Contains("text=", StringComparison.Ordinal)
            && serverChan.Contains("desp=", StringComparison.Ordinal), serverChan ?? "<空>");

        server.Respond("{\"code\":200,\"msg\":\"请求成功\"}", 200);
        // The token is given in the webhook's query string and must move into the JSON body, with
        // the subject as title and the txt template.
        ImSender.Send(new ImChannelConfig { Channel = ImChannel.PushPlus, Webhook = server.Url + "?token=abc123" }, subject, body);
        var pushPlus = server.LastRequest?.Body;
        check("PushPlus：token 从地址查询串解析并写入消息体", JsonField(pushPlus, "token") == "abc123"
            && JsonField(pushPlus, "title") == subject
            && JsonField(pushPlus, "template") == "txt", pushPlus ?? "<空>");

        server.Respond("{\"errcode\":0}", 200);
        // Template placeholders must be replaced by escaped values, so parsing the result gives
        // back the subject, the body and the machine name unchanged.
        ImSender.Send(new ImChannelConfig
        {
            Channel = ImChannel.CustomWebhook,
            Webhook = server.Url,
            Template = "{\"t\":\"{Subject}\",\"c\":\"{Body}\",\"m\":\"{MachineName}\"}"
        }, subject, body);
        var custom = server.LastRequest?.Body;
        check("自定义 Webhook：主题占位符还原正确", JsonField(custom, "t") == subject, JsonField(custom, "t") ?? "<空>");
        check("自定义 Webhook：含引号与换行的正文原样还原", JsonField(custom, "c") == body, JsonField(custom, "c") ?? "<空>");
        check("自定义 Webhook：计算机名占位符已替换", JsonField(custom, "m") == Environment.MachineName, JsonField(custom, "m") ?? "<空>");

        // With no template set, the default template must be used and its subject and content
        // fields filled.
        ImSender.Send(new ImChannelConfig { Channel = ImChannel.CustomWebhook, Webhook = server.Url }, subject, body);
        var defaultTemplate = server.LastRequest?.Body;
        check("自定义 Webhook：未填模板时使用默认模板", JsonField(defaultTemplate, "subject") == subject
            && JsonField(defaultTemplate, "content") == body, defaultTemplate ?? "<空>");

        // A 200 reply with a non-zero errcode must still count as a failure, and the thrown
        // message must carry both the code and errmsg.
        server.Respond("{\"errcode\":310000,\"errmsg\":\"keywords not in content\"}", 200);
        var rejected = CaptureError(() => ImSender.Send(new ImChannelConfig { Channel = ImChannel.DingTalk, Webhook = server.Url }, subject, body));
        check("钉钉：HTTP 200 但 errcode≠0 判为失败", rejected?.Contains("310000", StringComparison.Ordinal) ?? false, rejected ?? "<未报错>");
        check("钉钉：失败提示带上服务端 errmsg", rejected?.Contains("keywords not in content", StringComparison.Ordinal) ?? false, rejected ?? "<未报错>");

        // A 404 must fail with the status code in the message.
        server.Respond("not found", 404);
        var notFound = CaptureError(() => ImSender.Send(new ImChannelConfig { Channel = ImChannel.Lark, Webhook = server.Url }, subject, body));
        check("飞书：非 2xx 状态码判为失败", notFound?.Contains("404", StringComparison.Ordinal) ?? false, notFound ?? "<未报错>");

        // A webhook with no scheme must fail with a message mentioning http.
        var noScheme = CaptureError(() => ImSender.Send(new ImChannelConfig { Channel = ImChannel.DingTalk, Webhook = "oapi.dingtalk.com/robot" }, subject, body));
        check("地址缺少协议头时给出可读提示", noScheme?.Contains("http", StringComparison.OrdinalIgnoreCase) ?? false, noScheme ?? "<未报错>");
    }

    private static void CheckSmtpLoopback(Action<string, bool, string> check)
    {
        // Port 0 makes the operating system pick a free loopback port, which is read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // These lists and strings are written by the server thread and read only after Join, which
        // orders the writes before the reads.
        var commands = new List<string>();
        var dataLines = new List<string>();
        string? authUser = null;
        string? authPassword = null;
        Exception? serverFailure = null;

        // An AUTH PLAIN token decodes to authorization identity, user and password, separated by
        // NUL characters; fewer than three parts leaves both fields unset.
        void ReadPlainToken(string token)
        {
            var parts = DecodeBase64(token).Split('\0');
            if (parts.Length >= 3)
            {
                authUser = parts[1];
                authPassword = parts[2];
            }
        }

        // Serves exactly one connection with scripted replies: greeting, EHLO advertising PLAIN
        // and LOGIN, both AUTH forms with or without an initial response, MAIL and RCPT, DATA, and
        // QUIT. Anything else gets 500, and any exception is stored in serverFailure.
        void Serve()
        {
            try
            {
                using var client = listener.AcceptTcpClient();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                // No BOM and CRLF line endings, as SMTP replies need; AutoFlush sends each reply
                // at once, so the client is never left waiting.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 fake.local ESMTP ready");

                var loginStep = 0;
                var awaitingPlain = false;
                var inData = false;
                // State carried between lines: awaitingPlain after a bare AUTH PLAIN, loginStep 1
                // while waiting for the user and 2 for the password, and inData between DATA and
                // the lone dot.
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (inData)
                    {
                        // A single dot ends the message. Every other line goes into dataLines,
                        // which are later parsed back into the message.
                        if (line == ".")
                        {
                            inData = false;
                            commands.Add("<DATA 结束>");
                            writer.WriteLine("250 queued");
                        }
                        else
                        {
                            dataLines.Add(line);
                        }

                        continue;
                    }

                    commands.Add(line);
                    if (line.StartsWith("EHLO", StringComparison.Ordinal))
                    {
                        // The hyphen after 250 marks a continued multi-line reply; the last line
                        // drops it.
                        writer.WriteLine("250-fake.local");
                        writer.WriteLine("250 AUTH PLAIN LOGIN");
                    }
                    else if (line.StartsWith("AUTH ", StringComparison.Ordinal))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // AUTH PLAIN with a token authenticates at once; without one, the server
                        // sends an empty 334 and takes the token from the next line.
                        if (parts.Length >= 2 && parts[1].Equals("PLAIN", StringComparison.OrdinalIgnoreCase))
                        {
                            if (parts.Length >= 3)
                            {
                                ReadPlainToken(parts[2]);
                                writer.WriteLine("235 authenticated");
                            }
                            else
                            {
                                awaitingPlain = true;
                                writer.WriteLine("334 ");
                            }
                        }
                        else if (parts.Length >= 3)
                        {
                            // AUTH LOGIN with an initial username skips the username prompt and
                            // goes straight to the password step.
                            authUser = DecodeBase64(parts[2]);
                            loginStep = 2;
                            writer.WriteLine("334 UGFzc3dvcmQ6");
                        }
                        else
                        {
                            // Bare AUTH LOGIN: prompt for the username first.
                            loginStep = 1;
                            writer.WriteLine("334 VXNlcm5hbWU6");
                        }
                    }
                    else if (awaitingPlain)
                    {
                        awaitingPlain = false;
                        ReadPlainToken(line);
                        writer.WriteLine("235 authenticated");
                    }
                    else if (loginStep == 1)
                    {
                        authUser = DecodeBase64(line);
                        loginStep = 2;
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                    }
                    else if (loginStep == 2)
                    {
                        authPassword = DecodeBase64(line);
                        loginStep = 3;
                        writer.WriteLine("235 authenticated");
                    }
                    else if (line.StartsWith("MAIL FROM", StringComparison.Ordinal) || line.StartsWith("RCPT TO", StringComparison.Ordinal))
                    {
                        writer.WriteLine("250 ok");
                    }
                    else if (line == "DATA")
                    {
                        inData = true;
                        writer.WriteLine("354 end with <CRLF>.<CRLF>");
                    }
                    else if (line == "QUIT")
                    {
                        // The client may close right after QUIT, so a failed 221 write is ignored;
                        // the loop ends either way.
                        try
                        {
                            writer.WriteLine("221 bye");
                        }
                        catch (IOException)
                        {
                        }

                        break;
                    }
                    else
                    {
                        writer.WriteLine("500 unexpected");
                    }
                }
            }
            catch (Exception ex)
            {
                serverFailure = ex;
            }
        }

        // A background thread, so a stuck server cannot keep the process alive.
        var serverThread = new Thread(Serve) { IsBackground = true };
        serverThread.Start();

        Exception? sendError = null;
        try
        {
            // SmtpSecurity.None keeps the session in plain text, so the fake server can read it.
            // The message has two recipients, a plain-text body and an HTML body.
            SmtpMailSender.Send(
                new SmtpEndpoint("127.0.0.1", port, SmtpSecurity.None, "sender@example.com", "s3cret-token"),
                new SmtpMessage(
                    "sender@example.com",
                    "开关机记录",
                    ["a@example.com", "b@example.com"],
                    "【开机通知】测试机 于 2026-09-25 08:00:00 开机",
                    "第一行：系统信息\r\n第二行：运行时间 1 小时 0 分",
                    "<html><body><h1>开机通知</h1><p>运行时间 1 小时 0 分</p></body></html>"));
        }
        catch (Exception ex)
        {
            sendError = ex;
        }

        // Waits up to 10 s for the server to finish, then stops the listener whether or not it
        // did.
        serverThread.Join(TimeSpan.FromSeconds(10));
        listener.Stop();

        check("假服务端未报错", serverFailure == null, serverFailure?.Message ?? string.Empty);
        check("客户端发送未抛异常", sendError == null, sendError?.Message ?? string.Empty);
        check("首条命令为 EHLO", commands.Count > 0 && commands[0].StartsWith("EHLO ", StringComparison.Ordinal), commands.FirstOrDefault() ?? string.Empty);
        check("已发起 SMTP 认证", commands.Any(c => c.StartsWith("AUTH ", StringComparison.Ordinal)),
            string.Join("|", commands.Where(c => c.StartsWith("AUTH ", StringComparison.Ordinal))));
        check("认证账号正确", authUser == "sender@example.com", authUser ?? string.Empty);
        // The password detail is left empty so that it never appears in the report.
        check("认证口令正确", authPassword == "s3cret-token", string.Empty);
        check("MAIL FROM 使用发件人地址", commands.Contains("MAIL FROM:<sender@example.com>"), string.Empty);
        check("两个收件人都发送了 RCPT TO", commands.Contains("RCPT TO:<a@example.com>") && commands.Contains("RCPT TO:<b@example.com>"),
            string.Join("|", commands.Where(c => c.StartsWith("RCPT", StringComparison.Ordinal))));
        check("发送 DATA 后以 <CRLF>.<CRLF> 结束", commands.Contains("DATA") && commands.Contains("<DATA 结束>"), string.Empty);
        check("结束时发送 QUIT", commands.Contains("QUIT"), string.Empty);

        MimeKit.MimeMessage? message = null;
        var parseError = string.Empty;
        try
        {
            // dataLines are joined back with CRLF and parsed by MimeKit; the trailing CRLF ends
            // the last line.
            message = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\r\n", dataLines) + "\r\n")));
        }
        catch (Exception ex) when (ex is FormatException or IOException)
        {
            parseError = ex.Message;
        }

        // An empty line must be present in DATA, since it separates the headers from the body.
        check("DATA 报文以空行分隔头与正文", dataLines.Contains(string.Empty), string.Empty);
        check("报文可被 MimeKit 解析", message != null, parseError);
        check("主题还原为原文", message?.Subject == "【开机通知】测试机 于 2026-09-25 08:00:00 开机", message?.Subject ?? string.Empty);
        check("发件人地址正确", message != null && message.From.Mailboxes.Any(m => m.Address == "sender@example.com"),
            message?.From.ToString() ?? string.Empty);
        // Recipients are sorted before the comparison, so their order in the header does not
        // matter.
        check("收件人地址完整", message != null && message.To.Mailboxes.Select(m => m.Address).OrderBy(a => a, StringComparer.Ordinal)
            .SequenceEqual(new[] { "a@example.com", "b@example.com" }), message?.To.ToString() ?? string.Empty);

        var textBody = message?.TextBody;
        check("正文还原为原文", textBody != null && textBody.Contains("第一行：系统信息", StringComparison.Ordinal)
            && textBody.Contains("运行时间 1 小时 0 分", StringComparison.Ordinal), message?.TextBody ?? string.Empty);

        var alternative = message?.Body as MimeKit.Multipart;
        // The body must be multipart/alternative with exactly two parts, the text and the HTML.
        check("HTML 与纯文本以 multipart/alternative 投递", alternative != null && alternative.ContentType.MimeType == "multipart/alternative"
            && alternative.Count == 2, message?.Body?.ContentType.MimeType ?? string.Empty);

        var htmlBody = message?.HtmlBody;
        check("HTML 分支还原为原文", htmlBody != null && htmlBody.Contains("<h1>开机通知</h1>", StringComparison.Ordinal), message?.HtmlBody ?? string.Empty);
    }

    /// <summary>
    /// Sample IM config for the settings screenshots: one channel with a signing secret and one
    /// custom webhook with a template.
    /// </summary>
    private static ImConfig SampleImConfig() => new()
    {
        Enabled = true,
        ShutdownNotify = true,
        Channels =
        [
            new ImChannelConfig
            {
                Channel = ImChannel.DingTalk,
                Enabled = true,
                Webhook = "https://oapi.dingtalk.com/robot/send?access_token=0123456789abcdef",
                Secret = "SEC0123456789abcdef"
            },
            new ImChannelConfig
            {
                Channel = ImChannel.CustomWebhook,
                Enabled = true,
                Webhook = "https://example.com/hook",
                Template = "{\"subject\":\"{Subject}\",\"content\":\"{Body}\"}"
            }
        ]
    };

    /// <summary>
    /// Sample policy with quiet hours wrapping midnight and the guard window set to the same hours.
    /// </summary>
    private static NotifyPolicy SamplePolicy() => new()
    {
        QuietHoursEnabled = true,
        QuietStartHour = 23,
        QuietEndHour = 7,
        AbnormalOnly = false,
        GuardEnabled = true,
        AllowedStartHour = 7,
        AllowedEndHour = 23,
        NotifyOnIpChange = true
    };

    /// <summary>
    /// Six entries around the current time that mix successes and failures over mail and IM
    /// channels, so the history window shows both states at several ages.
    /// </summary>
    private static List<NotifyHistoryEntry> SampleHistory()
    {
        var now = DateTime.Now;
        return
        [
            new NotifyHistoryEntry { Time = now, Kind = "开机通知", Channel = "owner@example.com、ops@example.com", Success = true },
            new NotifyHistoryEntry { Time = now, Kind = "开机通知", Channel = "钉钉群机器人", Success = true },
            new NotifyHistoryEntry { Time = now, Kind = "开机通知", Channel = "自定义 Webhook", Success = false, Detail = "连接超时（HTTP 请求超时）" },
            new NotifyHistoryEntry { Time = now.AddMinutes(-32), Kind = "开机通知", Channel = "飞书群机器人", Success = true, Detail = "非预期时段开机（已按【异常】标注）" },
            new NotifyHistoryEntry { Time = now.AddHours(-6), Kind = "关机通知", Channel = "Server 酱", Success = true },
            new NotifyHistoryEntry { Time = now.AddHours(-6), Kind = "关机通知", Channel = "PushPlus", Success = false, Detail = "推送被拒绝（HTTP 404）" }
        ];
    }

    /// <summary>
    /// Sample mail config with no password set.
    /// </summary>
    private static MailConfig SampleMailConfig() => new()
    {
        Enabled = true,
        ShutdownNotify = true,
        Host = "smtp.qq.com",
        Port = 465,
        Security = SmtpSecurity.SslOnConnect,
        Sender = "notify@qq.com",
        SenderName = "开关机记录",
        User = "notify@qq.com",
        Recipients = ["owner@example.com", "ops@example.com"]
    };

    public static int RunMailUiTest(string png)
    {
        // Renders the settings form in several states, then opens tutorial chapters 6, 7 and 8
        // from it. Returns 1 unless every opened chapter has the expected title.
        using var form = new MailSettingsForm(SampleMailConfig(), SampleImConfig(), SamplePolicy(), Array.Empty<PowerSession>(), true, false, SampleMachineCode);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.Show();
        Settle(200);
        form.RenderPreview(png);

        // All toggles off renders the -off variant beside the main image; they are then all turned
        // on before the tab shots.
        form.SetToggles(false, false, false, false);
        Settle(120);
        form.RenderPreview(Path.Combine(Path.GetDirectoryName(png) ?? ".", Path.GetFileNameWithoutExtension(png) + "-off" + Path.GetExtension(png)));

        var basePath = Path.Combine(Path.GetDirectoryName(png) ?? ".", Path.GetFileNameWithoutExtension(png));
        form.SetToggles(true, true, true, true);
        // Tab indexes 1, 2 and 3 match the -im, -policy and -about image names.
        form.SelectTabForDiagnostics(1);
        Settle(120);
        form.RenderPreview(basePath + "-im.png");

        form.SelectImChannelForDiagnostics(ImChannel.CustomWebhook);
        Settle(120);
        form.RenderPreview(basePath + "-im-custom.png");

        form.SelectTabForDiagnostics(2);
        Settle(120);
        form.RenderPreview(basePath + "-policy.png");

        form.SelectTabForDiagnostics(3);
        Settle(120);
        form.RenderPreview(basePath + "-about.png");

        form.OpenTutorialForDiagnostics(TutorialForm.SettingsChapterIndex);
        // One DoEvents after each open lets the form process it before the title is read.
        Application.DoEvents();
        var mailChapter = form.TutorialChapterTitleForDiagnostics == "配置邮件通知与开机自启";
        form.OpenTutorialForDiagnostics(TutorialForm.AuthCodeChapterIndex);
        Application.DoEvents();
        var codeChapter = form.TutorialChapterTitleForDiagnostics == "获取邮箱 SMTP 授权码";
        form.OpenTutorialForDiagnostics(TutorialForm.ImChapterIndex);
        Application.DoEvents();
        var imChapter = form.TutorialChapterTitleForDiagnostics == "配置 IM 通知";
        form.CloseTutorialForDiagnostics();
        Application.DoEvents();
        form.Close();
        return mailChapter && codeChapter && imChapter ? 0 : 1;
    }

    public static int RunTutorialShots(string directory)
    {
        // Produces the tutorial images in one directory: main-form views and regions, the settings
        // tabs, the history window, activation with and without the trial entry, and the feedback
        // form. CreateDirectory does nothing when the directory already exists.
        EnsureInitialized();
        Directory.CreateDirectory(directory);
        // Unlike RunUiSmokeTest, this also suppresses the boot notification and the activation
        // auto-order; all flags stay set afterwards.
        AppSettings.SuppressSave = true;
        MainForm.SuppressRenewalReminder = true;
        MainForm.SuppressMailNotification = true;
        MainForm.SuppressBootNotification = true;
        MainForm.SuppressCloseToTray = true;
        ActivationForm.SuppressAutoOrder = true;

        using (var form = new MainForm(false))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(0, 0);
            form.ShowInTaskbar = false;
            form.WindowState = FormWindowState.Normal;
            // A fixed 1360×900 window, so the tutorial images have the same size on any screen.
            form.Size = new System.Drawing.Size(1360, 900);
            form.Show();
            // 1.2 s of pumping, then up to 8 s for the load to finish.
            Pump(1200);
            PumpUntilIdle(form, 8000);

            form.SetFilterForDiagnostics("全部");
            form.SetViewForDiagnostics("sessions");
            Pump(400);
            Capture(form, Path.Combine(directory, "overview.png"));
            // TutorialRegionFor returns areas in client coordinates, and CaptureRegion crops them
            // out of the full window image.
            CaptureRegion(form, Path.Combine(directory, "toolbar.png"), form.TutorialRegionFor("toolbar"));
            CaptureRegion(form, Path.Combine(directory, "stats.png"), form.TutorialRegionFor("stats"));
            CaptureRegion(form, Path.Combine(directory, "views.png"), form.TutorialRegionFor("contentbar"));

            form.SetViewForDiagnostics("chart");
            Pump(700);
            Capture(form, Path.Combine(directory, "chart.png"));

            form.SetViewForDiagnostics("events");
            Pump(500);
            Capture(form, Path.Combine(directory, "events.png"));
            form.Close();
        }

        using (var settings = new MailSettingsForm(SampleMailConfig(), SampleImConfig(), SamplePolicy(), Array.Empty<PowerSession>(), true, true, SampleMachineCode))
        {
            settings.StartPosition = FormStartPosition.Manual;
            settings.Location = new System.Drawing.Point(0, 0);
            settings.Show();
            Settle(220);
            settings.RenderPreview(Path.Combine(directory, "settings.png"));

            settings.SelectTabForDiagnostics(1);
            Settle(160);
            settings.RenderPreview(Path.Combine(directory, "settings-im.png"));

            settings.SelectTabForDiagnostics(2);
            Settle(160);
            settings.RenderPreview(Path.Combine(directory, "settings-policy.png"));

            settings.SelectTabForDiagnostics(3);
            Settle(160);
            settings.RenderPreview(Path.Combine(directory, "settings-about.png"));
            settings.Close();
        }

        using (var history = new NotifyHistoryForm())
        {
            history.StartPosition = FormStartPosition.Manual;
            history.Location = new System.Drawing.Point(0, 0);
            history.Show();
            Application.DoEvents();
            // The history form is shown and pumped once before seeding, then settled so that the
            // seeded rows are painted.
            history.SeedForDiagnostics(SampleHistory());
            Settle(220);
            history.RenderPreview(Path.Combine(directory, "notify-history.png"));
            history.Close();
        }

        using (var gate = new LicenseGate())
        using (var activation = new ActivationForm(gate, null, null))
        {
            activation.StartPosition = FormStartPosition.Manual;
            activation.Location = new System.Drawing.Point(0, 0);
            activation.Show();
            Settle(220);
            activation.RenderPreview(Path.Combine(directory, "license.png"));
            activation.Close();
        }

        // ForceTrialEntryForDiagnostics is static: it is set only for the trial-entry shot and
        // cleared before the next form is built.
        ActivationForm.ForceTrialEntryForDiagnostics = true;
        using (var gate = new LicenseGate())
        using (var activation = new ActivationForm(gate, null, null))
        {
            activation.StartPosition = FormStartPosition.Manual;
            activation.Location = new System.Drawing.Point(0, 0);
            activation.Show();
            Settle(220);
            activation.RenderTrialEntryPreview(Path.Combine(directory, "license-trial.png"));
            activation.Close();
        }

        ActivationForm.ForceTrialEntryForDiagnostics = false;
        using (var gate = new LicenseGate())
        using (var feedback = new FeedbackForm(gate, "notify@qq.com"))
        {
            feedback.StartPosition = FormStartPosition.Manual;
            feedback.Location = new System.Drawing.Point(0, 0);
            feedback.Show();
            Settle(220);
            feedback.RenderPreview(Path.Combine(directory, "feedback.png"), false);
            feedback.Close();
        }

        return 0;
    }

    public static int RunTutorialUiTest(string directory)
    {
        EnsureInitialized();
        Directory.CreateDirectory(directory);
        // Opens the tutorial at chapter 0 and exits with 1 if nothing was rendered after the first
        // settle; otherwise it saves one image per chapter.
        using var form = new TutorialForm(0);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.Show();
        Settle(260);

        if (form.RenderedControlCount == 0)
        {
            Console.Error.WriteLine("教程首次打开时首章正文为空：未渲染任何控件。");
            return 1;
        }

        for (var i = 0; i < TutorialForm.ChapterCount; i++)
        {
            form.ShowChapterForDiagnostics(i);
            Settle(160);
            // i + 1 formatted as 00 gives two-digit names from tutorial-01.png upward, so the
            // images sort in chapter order.
            form.RenderPreview(Path.Combine(directory, $"tutorial-{i + 1:00}.png"));
        }

        form.Close();
        return 0;
    }

    /// <summary>
    /// Crops a client-coordinate region out of the full window image. The region is shifted by the
    /// client area's offset inside the window and clipped to the bitmap; with offset (8,31) and
    /// region (0,0,1344,60), the crop starts at (8,31). An empty intersection writes no file.
    /// </summary>
    private static void CaptureRegion(Form form, string path, System.Drawing.Rectangle region)
    {
        using var bitmap = RenderWindow(form);
        var client = ClientBoundsInWindow(form);
        var crop = System.Drawing.Rectangle.Intersect(
            new System.Drawing.Rectangle(client.X + region.X, client.Y + region.Y, region.Width, region.Height),
            new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size));
        if (crop.Width <= 0 || crop.Height <= 0)
        {
            return;
        }

        using var part = bitmap.Clone(crop, PixelFormat.Format32bppArgb);
        part.Save(path, ImageFormat.Png);
    }

    public static int RunFeedbackUiTest(string png)
    {
        EnsureInitialized();
        // Renders the feedback form twice from a single Show: once with the flag false into the
        // given path, and once with it true into the -shot image.
        var basePath = Path.Combine(Path.GetDirectoryName(png) ?? ".", Path.GetFileNameWithoutExtension(png));
        using var gate = new LicenseGate();
        using var form = new FeedbackForm(gate, "customer@example.com");
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.Show();
        Settle(200);
        form.RenderPreview(png, false);
        form.RenderPreview(basePath + "-shot.png", true);
        form.Close();
        return 0;
    }

    public static int RunTrialUiTest(string directory)
    {
        EnsureInitialized();
        Directory.CreateDirectory(directory);
        AppSettings.SuppressSave = true;
        MainForm.SuppressRenewalReminder = true;
        MainForm.SuppressMailNotification = true;
        MainForm.SuppressBootNotification = true;
        MainForm.SuppressCloseToTray = true;
        MainForm.SuppressOnboarding = true;
        ActivationForm.SuppressAutoOrder = true;

        // Three fake trial states, with 14, 2 and 0 days left, are shown in turn on one main form,
        // and only the brand-bar region is captured for each.
        var now = DateTime.Now;
        var states = new (string File, TrialStatus Status)[]
        {
            ("trial-active.png", FakeTrial(now, 14, TrialPhase.Active)),
            ("trial-expiring.png", FakeTrial(now, 2, TrialPhase.Active)),
            ("trial-lastday.png", FakeTrial(now, 0, TrialPhase.Active))
        };

        using (var form = new MainForm(false))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(0, 0);
            form.ShowInTaskbar = false;
            form.WindowState = FormWindowState.Normal;
            form.Size = new System.Drawing.Size(1360, 900);
            form.Show();
            Pump(1200);
            PumpUntilIdle(form, 8000);

            foreach (var (file, status) in states)
            {
                form.ShowTrialForDiagnostics(status);
                Pump(260);
                CaptureRegion(form, Path.Combine(directory, file), form.TutorialRegionFor("brandbar"));
            }

            form.Close();
        }

        using (var onboarding = new OnboardingForm())
        {
            onboarding.StartPosition = FormStartPosition.Manual;
            onboarding.Location = new System.Drawing.Point(0, 0);
            onboarding.Show();
            Settle(220);
            onboarding.RenderPreview(Path.Combine(directory, "onboarding.png"));
            onboarding.Close();
        }

        ActivationForm.ForceTrialEntryForDiagnostics = true;
        using (var gate = new LicenseGate())
        using (var activation = new ActivationForm(gate, null, null))
        {
            activation.StartPosition = FormStartPosition.Manual;
            activation.Location = new System.Drawing.Point(0, 0);
            activation.Show();
            Settle(220);
            activation.RenderPreview(Path.Combine(directory, "activation-trial.png"));
            activation.Close();
        }

        ActivationForm.ForceTrialEntryForDiagnostics = false;
        return 0;

        // Builds a status whose expiry lies daysRemaining days after at.
        static TrialStatus FakeTrial(DateTime at, int daysRemaining, TrialPhase phase) => new(phase, daysRemaining, at.AddDays(daysRemaining));
    }

    public static int RunCustomDevShots(string directory)
    {
        EnsureInitialized();
        Directory.CreateDirectory(directory);
        AppSettings.SuppressSave = true;
        MainForm.SuppressRenewalReminder = true;
        MainForm.SuppressMailNotification = true;
        MainForm.SuppressBootNotification = true;
        MainForm.SuppressCloseToTray = true;
        MainForm.SuppressOnboarding = true;
        ActivationForm.SuppressAutoOrder = true;

        // Captures the brand bar, then has the form open its custom-development view and save it
        // as customdev.png.
        using var form = new MainForm(false);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.ShowInTaskbar = false;
        form.WindowState = FormWindowState.Normal;
        form.Size = new System.Drawing.Size(1360, 900);
        form.Show();
        Pump(1200);
        PumpUntilIdle(form, 8000);
        CaptureRegion(form, Path.Combine(directory, "brandbar.png"), form.TutorialRegionFor("brandbar"));
        form.OpenCustomDevForDiagnostics(Path.Combine(directory, "customdev.png"));
        form.Close();
        return 0;
    }

    /// <summary>
    /// Rebuilds the request signature. It hashes the UTF-8 body with SHA-256 to uppercase hex,
    /// joins app ID, timestamp, nonce and that hash with newlines, then applies HMAC-SHA256 keyed
    /// with the UTF-8 secret and outputs uppercase hex again. The check compares ordinally, so case
    /// must match.
    /// </summary>
    private static string ComputeSignForTest(string appId, string timestamp, string nonce, string body, string appSecret)
    {
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        var payload = $"{appId}\n{timestamp}\n{nonce}\n{bodyHash}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appSecret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Writes the HTML part, Item3, of a mail built at 11:20 from a finished abnormal session and a
    /// running one with 3 h 20 min of run time and 25 min of sleep; kind selects boot or shutdown
    /// wording.
    /// </summary>
    public static int RunMailHtmlDump(string path, MailKind kind = MailKind.Boot)
    {
        var sessions = new List<PowerSession>
        {
            new()
            {
                StartTime = new DateTime(2026, 9, 24, 7, 45, 0),
                EndTime = new DateTime(2026, 9, 24, 19, 15, 0),
                Duration = TimeSpan.FromHours(11.5),
                ShutdownType = "异常关机",
                EndTimeReconstructed = true
            },
            new()
            {
                StartTime = new DateTime(2026, 9, 25, 8, 0, 0),
                Duration = TimeSpan.FromHours(3) + TimeSpan.FromMinutes(20),
                SleepDuration = TimeSpan.FromMinutes(25),
                ShutdownType = "运行中"
            }
        };

        var html = MailReportBuilder.Build(sessions, new DateTime(2026, 9, 25, 11, 20, 0), kind).Item3;
        File.WriteAllText(path, html, new UTF8Encoding(false));
        return 0;
    }

    public static int RunShutdownNotifyTest(string outputPath)
    {
        // Mail notification is left unsuppressed here, unlike the other main-form runs, while the
        // boot notification is suppressed.
        EnsureInitialized();
        AppSettings.SuppressSave = true;
        MainForm.SuppressRenewalReminder = true;
        MainForm.SuppressCloseToTray = true;
        MainForm.SuppressBootNotification = true;

        using var form = new MainForm(false);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new System.Drawing.Point(0, 0);
        form.ShowInTaskbar = false;

        var allowClose = false;
        form.FormClosing += (_, e) =>
        {
            if (!allowClose)
            {
                e.Cancel = true;
            }
        };

        // Show, then pump for up to 15.5 s in total, so the initial load finishes before the
        // simulated session end.
        form.Show();
        Pump(500);
        PumpUntilIdle(form, 15000);

        // SimulateSessionEndingForDiagnostics runs on a worker while this thread keeps pumping
        // messages; if the worker calls Invoke, that call completes only while this thread pumps.
        // The wait is capped at 20 s.
        var worker = new Thread(form.SimulateSessionEndingForDiagnostics) { IsBackground = true };
        worker.Start();
        var stopwatch = Stopwatch.StartNew();
        while (worker.IsAlive && stopwatch.ElapsedMilliseconds < 20000)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }

        allowClose = true;
        form.Close();

        var logPath = MainForm.ShutdownLogPath;
        var sb = new StringBuilder();
        sb.AppendLine("==================== 关机通知链路诊断 ====================");
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // The report says whether the worker finished, then copies the shutdown log, or a note
        // that the log does not exist.
        sb.AppendLine($"后台线程已返回：{!worker.IsAlive}");
        sb.AppendLine($"关机通知日志：{logPath}");
        sb.AppendLine();
        sb.AppendLine(File.Exists(logPath) ? File.ReadAllText(logPath) : "（日志不存在：发送流程根本没走到落盘）");
        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(false));
        return 0;
    }

    public static int RunLicenseProbe(string outputPath)
    {
        // Writes the fingerprint parts, the online check result and the local credential to a
        // report. Online failures are described rather than thrown, and the run always returns 0.
        var sb = new StringBuilder();
        sb.AppendLine("==================== 授权诊断 ====================");
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("服务地址：https://api.ixmelix.com");
        sb.AppendLine("产品代码：ComputerStartupNotification");
        sb.AppendLine("AppId　：YOUR_APP_ID");
        sb.AppendLine($"凭证文件：{LicenseConfig.CredentialPath}（{(File.Exists(LicenseConfig.CredentialPath) ? "存在" : "不存在")}）");
        sb.AppendLine();

        using var gate = new LicenseGate();
        var fingerprint = gate.Fingerprint;
        sb.AppendLine("-------------------- 机器指纹 --------------------");
        sb.AppendLine($"CPU　　：{ShowFingerprintPart(fingerprint.Cpu)}");
        sb.AppendLine($"主板　：{ShowFingerprintPart(fingerprint.Baseboard)}");
        sb.AppendLine($"磁盘　：{ShowFingerprintPart(fingerprint.Disk)}");
        sb.AppendLine($"网卡　：{ShowFingerprintPart(fingerprint.Mac)}");
        sb.AppendLine($"系统　：{fingerprint.OsInfo}");
        sb.AppendLine($"哈希　：{fingerprint.Hash}");
        sb.AppendLine($"加权分达标：{(gate.FingerprintAcceptable ? "是" : "否")}");
        sb.AppendLine($"机器码：{gate.MachineCode}");
        sb.AppendLine();

        sb.AppendLine("-------------------- 在线校验 --------------------");
        try
        {
            // CheckAsync is waited on synchronously. Verify details are printed only when present,
            // with the expiry labelled as UTC.
            var result = gate.CheckAsync(default).GetAwaiter().GetResult();
            sb.AppendLine($"结果　：{(result.Valid ? "有效" : "无效")}");
            sb.AppendLine($"来源　：{result.Source}");
            sb.AppendLine($"提示　：{LicenseGate.Describe(result)}");
            if (result.Verify != null)
            {
                sb.AppendLine($"授权码：{result.Verify.LicenseKey}");
                sb.AppendLine($"类型　：{result.Verify.LicenseType}");
                sb.AppendLine($"到期　：{result.Verify.ExpireTime:yyyy-MM-dd HH:mm:ss}（UTC）");
                sb.AppendLine($"宽限　：共 {result.Verify.GraceDays} 天，剩余 {result.Verify.RemainingGraceDays} 天");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("异常　：" + LicenseGate.Describe(ex));
        }

        sb.AppendLine();
        sb.AppendLine("-------------------- 本地凭证（支付页到期时间来源） --------------------");
        var credential = LicenseGate.LoadCredential();
        if (credential == null)
        {
            sb.AppendLine("未找到本地凭证：支付页不展示到期时间。");
        }
        else
        {
            // Only a Subscription license type, compared ignoring case, has its expiry shown on
            // the payment page.
            var subscription = string.Equals(credential.LicenseType, "Subscription", StringComparison.OrdinalIgnoreCase);
            sb.AppendLine($"类型　：{credential.LicenseType}");
            sb.AppendLine($"到期　：{credential.ExpireTime:yyyy-MM-dd HH:mm:ss}（{credential.ExpireTime.Kind}）");
            sb.AppendLine($"支付页到期时间：{(subscription ? "展示（订阅授权）" : "不展示（非订阅授权）")}");
        }

        sb.AppendLine("================================================");
        File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
        return 0;
    }

    private static string ShowFingerprintPart(string? value)
    {
        // A null, empty or whitespace part prints the not-collected placeholder.
        return string.IsNullOrWhiteSpace(value) ? "（未采集到）" : value;
    }

    public static int RunDialogTest(string png)
    {
        // Builds a text dialog from a main form, then renders its scroll bar and the dialog
        // itself. The 40 filler lines make the text long enough to need the themed scroll bar.
        using var owner = new MainForm(false);
        var text = new StringBuilder();
        text.AppendLine("事件详细信息");
        text.AppendLine();
        text.AppendLine("Provider : Microsoft-Windows-Kernel-Power");
        text.AppendLine("Event ID  : 41 (63)");
        text.AppendLine("Level     : 关键");
        text.AppendLine("Keywords  : 0x8000400000000002");
        text.AppendLine();
        text.AppendLine("说明：系统在未先正常关机的情况下重新启动。当系统停止响应、发生崩溃或意外断电时，会出现此错误。");
        for (var i = 0; i < 40; i++)
        {
            text.AppendLine($"第 {i + 1,2} 行：这是一段用于验证滚动条主题与同步逻辑的较长示例文本，应当触发自绘霓虹滚动条并停靠在右侧。");
        }

        using var dialog = owner.BuildTextDialog("事件详情（诊断）", text.ToString());
        dialog.StartPosition = FormStartPosition.Manual;
        dialog.Location = new System.Drawing.Point(0, 0);
        dialog.Show();
        Settle(150);

        // When found, the scroll bar is drawn on its own and pasted at its Location onto an image
        // of its parent, saved as host.png in the main image's directory.
        var scrollBar = FindScrollBar(dialog);
        if (scrollBar != null)
        {
            scrollBar.Invalidate();
            scrollBar.Update();
            using var barImage = new Bitmap(scrollBar.Width, scrollBar.Height);
            scrollBar.RenderToBitmap(barImage, new System.Drawing.Rectangle(0, 0, scrollBar.Width, scrollBar.Height));
            // The bar was found inside a parent's Controls collection, so Parent is set.
            var host = scrollBar.Parent!;
            using var hostImage = new Bitmap(host.Width, host.Height);
            host.RenderToBitmap(hostImage, new System.Drawing.Rectangle(0, 0, host.Width, host.Height));
            using (var graphics = Graphics.FromImage(hostImage))
            {
                graphics.DrawImage(barImage, scrollBar.Location);
            }

            hostImage.Save(Path.Combine(Path.GetDirectoryName(png) ?? ".", "host.png"), ImageFormat.Png);
        }

        using var shot = new Bitmap(dialog.Width, dialog.Height);
        dialog.RenderToBitmap(shot, new System.Drawing.Rectangle(0, 0, dialog.Width, dialog.Height));
        shot.Save(png, ImageFormat.Png);
        dialog.Close();
        return 0;
    }

    /// <summary>
    /// The samples range from a short ASCII phrase to a long query string and include CJK text, so
    /// the checks cover several symbol sizes and input kinds.
    /// </summary>
    private static readonly string[] QrSampleTexts =
    {
        "HELLO WORLD",
        "https://api.ixmelix.com/pay",
        "weixin://wxpay/bizpayurl?pr=Ab3dEf9hIj2lMn5oPq8rSt1uVw4xYz",
        "3丫丫开机通知系统 授权激活",
        "https://api.ixmelix.com/api/v1/orders?productCode=ComputerStartupNotification&orderNo=20260925133012345678&fingerprint=B222F2B1C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E&tradeType=Native&sign=0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF"
    };

    /// <summary>
    /// Stored '1'/'0' rows for two texts; QrMatchesReference compares the encoder's output with
    /// them module by module.
    /// </summary>
    private static readonly (string Name, string Text, string[] Rows)[] QrReferenceVectors =
    {
        ("HELLO WORLD", "HELLO WORLD", new[]
        {
            "111111101100101111111",
            "100000100001001000001",
            "101110100101001011101",
            "101110101001001011101",
            "101110101110101011101",
            "100000101001001000001",
            "111111101010101111111",
            "000000001001100000000",
            "100010111111011111001",
            "000100001011100001111",
            "001111110011011010010",
            "111110001100010000000",
            "111110101010101100110",
            "000000001010111101011",
            "111111101110101011010",
            "100000100101110110011",
            "101110101101011000110",
            "101110100100100011011",
            "101110100111000111000",
            "100000100001010000000",
            "111111101111111110101"
        }),
        ("微信支付链接", "weixin://wxpay/bizpayurl?pr=Ab3dEf9hIj2lMn5oPq8rSt1uVw4xYz", new[]
        {
            "111111100100010010011111001111111",
            "100000100001111111001100001000001",
            "101110101010010100100100101011101",
            "101110101100001111011010001011101",
            "101110101011000100001010001011101",
            "100000101111110110001100001000001",
            "111111101010101010101010101111111",
            "000000001100100100001111000000000",
            "101111100110110101001001101111100",
            "011010001101101110011101001101101",
            "011000100100000111001100100111110",
            "000011011011001110000110101111110",
            "101001100110000001101000110010010",
            "000001010010111110011011001101101",
            "111001110100000001101010011110010",
            "001101001001010010100110011110111",
            "000111111011110011000010000011010",
            "110000011111111000111001001100000",
            "110000101001111100000100111111110",
            "010100010000101000100100100011100",
            "000001110101010101001011010111010",
            "100011001011011101010111100000011",
            "100010110010011100000000111001110",
            "100001010110111000101101011111101",
            "101110110000010011101011111110001",
            "000000001010100011011101100010001",
            "111111100001100100100001101010110",
            "100000101011101100110101100011111",
            "101110101010001110011110111110000",
            "101110101110010011011011010110011",
            "101110101011100111001101111000100",
            "100000100001011100010110011001100",
            "111111101000010011001011110110110"
        })
    };

    // ---------------------------------------------------------------- 辅助

    private static string? JsonField(string? json, params string[] path)
    {
        // Walks nested object properties by name, so ("text", "content") reads body.text.content.
        // Strings come back unescaped and other values as raw JSON. Null comes back for null
        // input, a missing name, a non-object step or invalid JSON.
        if (json == null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var element = document.RootElement;
            foreach (var name in path)
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                {
                    return null;
                }
            }

            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? CaptureError(Action action)
    {
        // Returns null when the action completes, otherwise the exception type name and message,
        // so checks can search the text for codes.
        try
        {
            action();
            return null;
        }
        catch (Exception ex)
        {
            return ex.GetType().Name + "：" + ex.Message;
        }
    }

    private static string DecodeBase64(string token)
    {
        // Invalid base64 yields a placeholder instead of an exception, so a malformed token cannot
        // stop the fake SMTP server.
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(token));
        }
        catch (FormatException)
        {
            return "<非 base64>";
        }
    }

    private static ThemedScrollBar? FindScrollBar(Control root)
    {
        // Depth-first: a direct child is tested before its own children, and the first match in
        // Controls order wins.
        foreach (Control child in root.Controls)
        {
            if (child is ThemedScrollBar bar)
            {
                return bar;
            }

            var nested = FindScrollBar(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>本机回环上的极简 HTTP 服务端，记录收到的请求并按设定返回固定响应。</summary>
    private sealed class FakeHttpServer : IDisposable
    {
        /// <summary>
        /// A loopback listener on a free port; a background worker accepts connections one at a
        /// time and serves one request on each.
        /// </summary>
        private readonly TcpListener _listener;
        private readonly Thread _worker;
        /// <summary>
        /// _stop is volatile because Dispose sets it on a different thread from the accept loop.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// _gate guards the captured requests and the reply settings, which the worker reads and
        /// the test thread changes.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly List<CapturedRequest> _requests = new();
        private string _responseBody = "{\"errcode\":0,\"errmsg\":\"ok\"}";
        private int _status = 200;

        public FakeHttpServer()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _worker = new Thread(Loop) { IsBackground = true };
            _worker.Start();
        }

        public int Port { get; }

        /// <summary>
        /// Every request goes to the /hook path, which the first IM check expects.
        /// </summary>
        public string Url => $"http://127.0.0.1:{Port}/hook";

        /// <summary>
        /// The newest captured request, or null. A request is recorded before its reply is written,
        /// so once a sender has read the reply, the request is visible here.
        /// </summary>
        public CapturedRequest? LastRequest
        {
            get
            {
                lock (_gate)
                {
                    return _requests.Count > 0 ? _requests[^1] : null;
                }
            }
        }

        /// <summary>
        /// Takes effect for requests served after this call.
        /// </summary>
        public void Respond(string body, int status = 200)
        {
            lock (_gate)
            {
                _responseBody = body;
                _status = status;
            }
        }

        private void Loop()
        {
            // AcceptTcpClient blocks. Dispose stops the listener, which makes the pending accept
            // throw and ends the loop.
            while (!_stop)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }

                using (client)
                {
                    try
                    {
                        // Errors on one connection are swallowed so the server keeps accepting;
                        // the sender then sees a dropped connection.
                        Serve(client);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            var request = ReadRequest(stream);
            if (request == null)
            {
                return;
            }

            string responseBody;
            int status;
            // The reply is read and the request captured under one lock, so each request pairs
            // with the reply that was set when it arrived.
            lock (_gate)
            {
                responseBody = _responseBody;
                status = _status;
                _requests.Add(request);
            }

            var bodyBytes = Encoding.UTF8.GetBytes(responseBody);
            // Connection: close and an exact Content-Length let the client read the whole body and
            // finish. The reason phrase is OK whatever the status code.
            var header = $"HTTP/1.1 {status} OK\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + $"Content-Length: {bodyBytes.Length}\r\n"
                + "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();
        }

        private static CapturedRequest? ReadRequest(NetworkStream stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            var headerEnd = -1;
            // Reads until the blank line that ends the headers. A connection closed before that
            // yields null, and nothing is recorded.
            while (headerEnd < 0)
            {
                var read = stream.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    return null;
                }

                buffer.Write(chunk, 0, read);
                headerEnd = FindHeaderEnd(buffer.GetBuffer(), (int)buffer.Length);
            }

            var data = buffer.GetBuffer();
            var lines = Encoding.ASCII.GetString(data, 0, headerEnd).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            // Only Content-Length and Content-Type are kept. Header names match ignoring case, and
            // an unparsable length leaves 0.
            var contentLength = 0;
            var contentType = string.Empty;
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                var name = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(value, out contentLength);
                }
                else if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = value;
                }
            }

            // The body starts after the four-byte CRLF CRLF, and part of it may already sit in the
            // header buffer.
            var bodyStart = headerEnd + 4;
            var body = new MemoryStream();
            var buffered = (int)buffer.Length - bodyStart;
            if (buffered > 0)
            {
                body.Write(data, bodyStart, buffered);
            }

            // Reads until Content-Length bytes have arrived or the peer closes; a request without
            // Content-Length gets an empty body.
            while (body.Length < contentLength)
            {
                var read = stream.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    break;
                }

                body.Write(chunk, 0, read);
            }

            // Decoding stops at Content-Length, dropping any bytes read past it.
            var text = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)Math.Min(body.Length, contentLength));
            return new CapturedRequest(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", contentType, text);
        }

        private static int FindHeaderEnd(byte[] data, int length)
        {
            // Rescans from the start on every call and returns the index of the first CRLF CRLF,
            // or −1.
            for (var i = 0; i + 3 < length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }

        public void Dispose()
        {
            // Does not wait for the worker; it is a background thread and exits once the accept
            // throws.
            _stop = true;
            try
            {
                _listener.Stop();
            }
            catch (Exception)
            {
            }
        }

        public sealed record CapturedRequest(string Method, string Path, string ContentType, string Body);
    }

    /// <summary>记录最后一次请求并返回固定 JSON 的 HTTP 处理器。</summary>
    private sealed class StubHandler : HttpMessageHandler
    {
        /// <summary>
        /// Fixed JSON returned with status 200 for every request.
        /// </summary>
        private readonly string _response;

        public StubHandler(string response)
        {
            _response = response;
        }

        public HttpRequestMessage? LastRequest { get; private set; }

        public string? LastBody { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastRequest = request;
            // The body is read inside SendAsync, while the request is being sent, so LastBody
            // holds exactly the text the client sent.
            LastBody = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(_response, Encoding.UTF8, "application/json")
            };
        }
    }
}
