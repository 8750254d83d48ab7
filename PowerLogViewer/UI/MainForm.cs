/*
 * Builds and drives the main window. It reads power events for the chosen date range on a worker
 * thread, turns them into sessions, and binds filtered, sorted copies into a session grid, an
 * event grid, a timeline and a chart, plus statistic cards and a status line. Every filter,
 * search, sort, view or range change ends in ApplyFiltersAndBind, which rebuilds all views from
 * the shared _allRecords and _sessions lists. Settings are loaded once in the constructor and
 * saved by PersistSettings. Boot notices go out after the first refresh in OnShown, shutdown
 * notices synchronously from SessionEnding or a shutdown close, and closing by the user hides the
 * window to a tray icon instead of exiting.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using PowerLogViewer.Licensing;
using PowerLogViewer.Models;
using PowerLogViewer.Services;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.UI;

/// <summary>
/// Main window: a compact toolbar with segmented controls and rounded buttons,
/// a bordered card containing a session grid, a "会话" view with an inline
/// timeline, and an "事件明细" view with the raw event grid.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// View keys. SwitchView maps any other string to the sessions view, and PersistSettings stores
    /// these exact strings, so renaming one makes a saved view fall back to sessions on the next
    /// start.
    /// </summary>
    private const string ViewSessions = "sessions";
    private const string ViewChart = "chart";
    private const string ViewEvents = "events";
    /// <summary>
    /// Serves both as the first item of every filter list and as the "no filter" sentinel.
    /// UpdateEmptyState treats any SelectedIndex above 0 as an active filter, so this text must
    /// stay first in both lists built by RebuildFilterItems.
    /// </summary>
    private const string FilterAll = "全部";

    /// <summary>
    /// Keys into _statCards. SetStat and SetStatColor silently ignore a key that has no card, so a
    /// misspelled key here makes a card stay blank rather than fail.
    /// </summary>
    private const string StatBootCount = "boot";
    private const string StatCleanCount = "clean";
    private const string StatUnexpectedCount = "unexpected";
    private const string StatAvgDuration = "avg";
    private const string StatMaxDuration = "max";
    private const string StatLastOff = "lastoff";
    private const string StatSleepTotal = "sleep";

    /// <summary>
    /// Days of 0 means the whole span the date pickers allow, 1 means today only, and any other
    /// value runs from today minus that many days up to today; for 7 that is eight calendar days
    /// counting both ends. The quick-range handler indexes this array with the control's
    /// SelectedIndex, so its order must match the segments passed to SetItems.
    /// </summary>
    private static readonly (string Text, int Days)[] RangePresets =
    [
        ("今天", 1),
        ("近 7 天", 7),
        ("近 30 天", 30),
        ("近 90 天", 90),
        ("全部", 0),
    ];

    /// <summary>
    /// Only used inside Task.Run in RefreshAsync, and _busy keeps two reads from overlapping.
    /// </summary>
    private readonly SystemPowerLogReader _reader = new();

    private readonly NoWheelDateTimePicker _dtFrom = new();
    private readonly NoWheelDateTimePicker _dtTo = new();
    private readonly CheckBox _chkPowerOnly = new();
    private readonly RoundedButton _btnRefresh = new();
    private readonly RoundedButton _btnExport = new();
    private readonly RoundedButton _btnRenew = new();
    private readonly RoundedButton _btnMail = new();
    private readonly RoundedButton _btnFeedback = new();
    private readonly ToolTip _buttonTip = new();
    private readonly SegmentedControl _viewSwitch = new();
    private readonly SegmentedControl _quickRange = new();
    private readonly ComboBox _cboFilter = new();
    private readonly SearchBox _search = new();
    private readonly Label _lblRowCount = new();
    private readonly Label _lblStatus = new();
    private readonly Label _lblMachine = new();
    private readonly Label _lblSubscription = new();
    private readonly Label _lblTrial = new();
    private readonly TextLink _tutorialLink = new();
    private readonly TextLink _customDevLink = new();
    private readonly Label _lblEmpty = new();
    private readonly PictureBox _brandIcon = new();
    private readonly Panel _gridHost = new();

    private readonly SessionTimeline _timeline = new();
    private readonly DurationChart _chart = new();
    /// <summary>
    /// Filled by MakeStatCard while the stats area is built, keyed by the Stat* constants.
    /// </summary>
    private readonly Dictionary<string, StatCard> _statCards = [];
    /// <summary>
    /// Debounces search typing; see the Tick handler set up in the constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer = new();

    /// <summary>
    /// Created in the constructor before BuildUi, because SetUpSessionGrid and SetUpEventGrid
    /// attach columns and handlers to these instances.
    /// </summary>
    private readonly BufferedDataGridView _gridSessions;
    private readonly BufferedDataGridView _gridEvents;

    /// <summary>
    /// Replaced as a whole on every successful refresh and never changed in place; filtering and
    /// sorting always produce new lists, so the grids, timeline, chart and statistics all read the
    /// same snapshot.
    /// </summary>
    private IReadOnlyList<PowerEventRecord> _allRecords = [];
    private List<PowerSession> _sessions = [];

    /// <summary>
    /// _busy and _pendingRefresh merge refresh requests: while one read runs, any number of further
    /// requests collapse into a single follow-up read started from RefreshAsync's finally block.
    /// </summary>
    private bool _busy;
    private bool _pendingRefresh;
    /// <summary>
    /// Stays false until the first read completes; it blocks the quick-range handler during
    /// start-up and picks the "reading" text for the empty-state label.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Decides how PersistSettings saves the range: true stores only the day count so the range
    /// rolls forward with the calendar, false stores the two explicit picker dates.
    /// </summary>
    private bool _usePreset = true;
    /// <summary>
    /// These flags are set while code itself changes control values, so the controls' change
    /// handlers skip rebinding, refreshing or re-entering SwitchView.
    /// </summary>
    private bool _suppressFilterEvents;
    private bool _suppressViewEvents;
    private bool _suppressDateEvents;

    private string _activeView = ViewSessions;
    private string _statusMessage = "就绪";
    private string _summaryInfo = string.Empty;

    private MailConfig _mail = new();
    private ImConfig _im = new();
    private NotifyPolicy _notifyPolicy = new();
    /// <summary>
    /// Captured in the constructor, which runs on the UI thread; the shutdown log prints it next to
    /// the calling thread id to show which thread triggered the notice.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
    private SubscriptionInfo? _subscription;
    /// <summary>
    /// Stored as yyyy-MM-dd strings and compared ordinally with today's date, which limits each
    /// reminder dialog to once per local calendar day.
    /// </summary>
    private string? _lastRenewalReminderDate;
    private string? _lastTrialReminderDate;
    private bool _trialActive;
    private bool _onboarded;
    private bool _notificationsPaused;
    /// <summary>
    /// Public IP seen at the last boot check, persisted so GuardEvaluator can compare it with the
    /// next one.
    /// </summary>
    private string? _lastPublicIp;
    private bool _autoStart;
    private bool _silentStart;
    /// <summary>
    /// Set once from the constructor argument; it only decides whether
    /// MaybeSendBootNotificationAsync defers to BootNotifyState.
    /// </summary>
    private readonly bool _launchedByAutoStart;

    /// <summary>
    /// With the default column 0 and ascending false, both grids start sorted newest first by their
    /// first (time) column.
    /// </summary>
    private int _sessionSortColumn;
    private bool _sessionSortAscending;
    private int _eventSortColumn;
    private bool _eventSortAscending;
    /// <summary>
    /// One hover index is shared by both grids; BindSessions and BindEvents reset it to -1 whenever
    /// they rebuild rows, so it never points into stale rows.
    /// </summary>
    private int _hoverRowIndex = -1;

    /// <summary>
    /// Process-wide switches for automated runs; they are read at send time, so setting them before
    /// the form is shown is enough.
    /// </summary>
    internal static bool SuppressMailNotification { get; set; }
    internal static bool SuppressBootNotification { get; set; }
    internal static bool SuppressOnboarding { get; set; }

    /// <summary>后台评估并发送开机通知的结果。</summary>
    private sealed record BootNotifyOutcome(
        bool Skipped,
        string Suppressed,
        bool Abnormal,
        List<NotifyChannelResult> Results,
        string? CurrentIp);

    /// <summary>
    /// Shown at most once, and only while a trial is active; _trialActive must already be set,
    /// which is why OnShown calls RefreshSubscriptionStatus first.
    /// </summary>
    private void MaybeShowOnboarding()
    {
        if (_onboarded || SuppressOnboarding || !_trialActive) return;

        using var dialog = new OnboardingForm();
        dialog.ShowDialog(this);
        // Marked done as soon as the dialog closes, whether or not it was completed, so cancelling
        // also stops it from appearing again.
        _onboarded = true;

        if (dialog.Completed)
        {
            var channel = dialog.SelectedChannel;
            // The pattern unwraps the nullable channel; a completed dialog without a chosen
            // channel changes no settings.
            if (channel is { } selected)
            {
                // Writes the webhook and secret straight into the channel entry held by _im and
                // switches on both that entry and the IM notices as a whole.
                var entry = _im.For(selected);
                entry.Webhook = dialog.Webhook;
                entry.Secret = dialog.Secret;
                entry.Enabled = true;
                _im.Enabled = true;
                _statusMessage = "已开启 " + ImChannelLabels.ToLabel(selected) + " 开机通知";
                UpdateStatusBar();
            }
        }
        // Saved in every case, so the onboarded flag survives even when nothing was configured.
        PersistSettings();
    }

    private void OpenMailSettings()
    {
        // The dialog receives the current configs, the loaded sessions for previews and the
        // machine code; nothing changes unless it returns OK with a non-null Result.
        using var dialog = new MailSettingsForm(_mail, _im, _notifyPolicy, _sessions, _autoStart, _silentStart, LicenseGate.GetMachineCode());
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;

        _mail = dialog.Result;
        // A null IM or policy result keeps the previous object, so the dialog may return only the
        // parts it edited.
        _im = dialog.ImResult ?? _im;
        _notifyPolicy = dialog.NotifyResult ?? _notifyPolicy;
        _silentStart = dialog.SilentStartEnabled;
        // The registry is touched only when the checkbox differs from the current state; if
        // AutoStart.Apply fails, _autoStart keeps its old value so the saved state still matches
        // the registry.
        var autoStartChanged = dialog.AutoStartEnabled != _autoStart;
        string notice;
        if (!autoStartChanged)
        {
            notice = "设置已保存";
        }
        else if (AutoStart.Apply(dialog.AutoStartEnabled))
        {
            _autoStart = dialog.AutoStartEnabled;
            notice = _autoStart ? "设置已保存，并已开启开机自启" : "设置已保存，并已关闭开机自启";
        }
        else
        {
            notice = "设置已保存，但开机自启写入失败（注册表被拒绝访问）";
        }
        // Saved before the boot task step, because that step can block on an elevation prompt, and
        // the settings must not depend on its outcome.
        PersistSettings();

        // Registration runs only when the wanted silent-start state differs from what
        // BootTask.IsRegistered reports; when they agree, the status line just reports the current
        // registration.
        if (_silentStart == BootTask.IsRegistered())
        {
            _statusMessage = notice + (_silentStart ? "；开机通知任务已登记" : "；开机通知任务未登记");
            UpdateStatusBar();
            return;
        }

        _statusMessage = notice + (_silentStart
            ? "；正在登记开机通知任务，请在系统提示中授予管理员权限…"
            : "；正在注销开机通知任务，请在系统提示中授予管理员权限…");
        UpdateStatusBar();
        // Forces the label to repaint now, because Register or Unregister runs synchronously on
        // the UI thread next and would otherwise leave the old text showing during the prompt.
        _lblStatus.Refresh();

        // A null result is shown as the success text for the chosen direction; any other string is
        // shown as returned.
        var resultMessage = _silentStart ? BootTask.Register() : BootTask.Unregister();
        _statusMessage = notice + "；" + (resultMessage
            ?? (_silentStart ? "已登记开机通知任务，开机免登录也会发送通知" : "已注销开机通知任务"));
        UpdateStatusBar();
    }

    private async Task MaybeSendBootNotificationAsync()
    {
        // Same gate as the tray and second-launch paths: suppression switches, the pause flag and
        // at least one boot channel that is both enabled and ready.
        if (!CanSendBootNotification()) return;

        // 开机自启已由后台任务发出同一次开机的通知时，本窗口不再重复发送。
        if (_launchedByAutoStart && BootNotifyState.HasNotifiedThisBoot())
        {
            _statusMessage = "本次开机的通知已由后台任务发出";
            UpdateStatusBar();
            return;
        }

        await SendBootNotificationAsync();
    }

    /// <summary>第二次启动会复用已运行的实例，并把它带到前台。</summary>
    internal void BringToFrontFromSecondLaunch()
    {
        // A second launch may call this before the handle exists or after disposal; both cases are
        // ignored instead of throwing.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // Re-queued onto the UI thread with BeginInvoke so the calling thread does not wait
            // for the window to restore.
            BeginInvoke(() => BringToFrontFromSecondLaunch());
            return;
        }

        if (!Visible)
        {
            // Hidden means the window is in the tray; a minimized window returns to the state it
            // had before minimizing, and a visible one is only activated.
            RestoreFromTray();
        }
        else if (WindowState == FormWindowState.Minimized)
        {
            // _trayRestoreState is only updated by HideToTray, so here it holds the state from the
            // last hide-to-tray, or Normal if the window was never hidden.
            WindowState = _trayRestoreState;
        }
        else
        {
            Activate();
        }

        // 顺带补发一次开机通知。
        SendBootNotificationOnActivate();
    }

    /// <summary>满足发送条件时补发一次开机通知。</summary>
    internal void SendBootNotificationOnActivate()
    {
        // Uses the same gate as the start-up path but does not consult BootNotifyState, so every
        // call that passes the gate starts another send.
        if (!CanSendBootNotification()) return;
        // The returned task is not awaited; the caller returns right away, and the status bar is
        // updated later when the send finishes on the UI context.
        SendBootNotificationAsync();
    }

    internal async Task SendTestNotificationAsync()
    {
        // Unlike the boot path, a test ignores the pause flag and the notify policy, and counts a
        // channel if either its boot or its shutdown notice is switched on.
        if (SuppressMailNotification) return;

        // Local copies fix the configs for this send; the settings dialog replaces these fields
        // with new objects, so a save during the send cannot mix old and new settings.
        var mail = _mail;
        var im = _im;
        var mailReady = (mail.Enabled || mail.ShutdownNotify) && mail.IsReady;
        var channels = im.Enabled || im.ShutdownNotify
            ? im.ActiveChannels
            : [];
        if (!mailReady && channels.Count == 0)
        {
            _statusMessage = "未启用任何通知通道，无法发送测试通知";
            UpdateStatusBar();
            return;
        }

        // The report is built on the UI thread from the current sessions before switching threads,
        // so the worker never touches _sessions.
        var (subject, body, html) = MailReportBuilder.Build(_sessions, DateTime.Now);
        subject = "【测试】" + subject;

        _statusMessage = "正在发送测试通知…";
        UpdateStatusBar();
        var results = await Task.Run(() =>
            NotifyDispatcher.Send(mailReady ? mail : null, channels, subject, body, html, TimeSpan.FromSeconds(30)));
        NotifyDispatcher.RecordHistory("测试通知", results);
        // Results are split into channel names that succeeded and "channel：error" strings that
        // failed, the shape DescribeNotifyResult expects.
        var sent = results.Where(r => r.Success).Select(r => r.Channel).ToList();
        var failed = results.Where(r => !r.Success).Select(r => r.Channel + "：" + r.Error).ToList();
        _statusMessage = DescribeNotifyResult("测试通知", sent, failed);
        UpdateStatusBar();
    }

    /// <summary>是否具备发送开机通知的条件（抑制 / 暂停 / 通道状态）。</summary>
    private bool CanSendBootNotification() => !SuppressMailNotification
        && !SuppressBootNotification
        && !_notificationsPaused
        && ((_mail.Enabled && _mail.IsReady) || (_im.Enabled && _im.IsReady));

    private async Task SendBootNotificationAsync()
    {
        // All inputs are read on the UI thread into locals before Task.Run, so the worker sees one
        // consistent set even if settings change meanwhile.
        var mail = _mail;
        var im = _im;
        var policy = _notifyPolicy;
        var lastIp = _lastPublicIp;
        // The boot time is taken once and passed both to the guard check and to the policy, so
        // both judge the same boot.
        var bootTime = BootNotifyState.CurrentBootTime();

        var mailReady = mail.Enabled && mail.IsReady;
        var channels = im.Enabled
            ? im.ActiveChannels
            : [];
        // With no usable channel this returns without touching the status line.
        if (!mailReady && channels.Count == 0) return;

        var (subject, body, html) = MailReportBuilder.Build(_sessions, DateTime.Now);

        // The worker evaluates the guard and the policy, sends, and records history, returning
        // everything the UI thread needs as one BootNotifyOutcome.
        var outcome = await Task.Run(() =>
        {
            // 安全预警需联网读公网 IP，放在后台线程，避免冻结界面。
            var currentIp = policy.GuardEnabled && policy.NotifyOnIpChange
                ? PublicIpProbe.TryGet()
                : null;
            // The guard result feeds the policy, which decides whether to send and whether the
            // notice is marked abnormal; with IP checks off, currentIp is null.
            var finding = GuardEvaluator.EvaluateBoot(policy, bootTime, lastIp, currentIp);
            var decision = policy.Evaluate(bootTime, finding.Abnormal, finding.Reason);
            if (!decision.Send)
            {
                // A skipped send still returns currentIp, so the IP is recorded even when no
                // message goes out.
                return new BootNotifyOutcome(true, decision.Suppressed, false, [], currentIp);
            }

            string msgSubject;
            string msgBody;
            string msgHtml;
            // Only an abnormal decision rewrites subject and bodies through
            // NotifyContent.MarkAbnormal; otherwise the report is sent unchanged.
            if (decision.Abnormal)
            {
                (msgSubject, msgBody, msgHtml) = NotifyContent.MarkAbnormal(
                    subject, body, html, decision.Reason);
            }
            else
            {
                msgSubject = subject;
                msgBody = body;
                msgHtml = html;
            }

            // No time limit is passed here, unlike the test and shutdown sends.
            var results = NotifyDispatcher.Send(mailReady ? mail : null, channels, msgSubject, msgBody, msgHtml);
            NotifyDispatcher.RecordHistory("开机通知", results);
            if (results.Any(r => r.Success)) BootNotifyState.MarkNotified();
            return new BootNotifyOutcome(false, string.Empty, decision.Abnormal, results, currentIp);
        });

        // 记下这次的公网 IP，供下一次对比。
        if (outcome.CurrentIp != null && outcome.CurrentIp != _lastPublicIp)
        {
            // Saved only when a new IP differs from the stored one, so an unchanged IP causes no
            // settings write on each boot.
            _lastPublicIp = outcome.CurrentIp;
            PersistSettings();
        }

        if (outcome.Skipped)
        {
            // Tells the user which policy rule suppressed the notice, using the text the policy
            // returned.
            _statusMessage = "开机通知已按通知策略跳过：" + outcome.Suppressed;
            UpdateStatusBar();
            return;
        }

        var sent = outcome.Results.Where(r => r.Success).Select(r => r.Channel).ToList();
        var failed = outcome.Results.Where(r => !r.Success).Select(r => r.Channel + "：" + r.Error).ToList();
        // An abnormal notice is reported under a separate title so the status line shows it was
        // flagged.
        _statusMessage = DescribeNotifyResult(outcome.Abnormal ? "开机异常通知" : "开机通知", sent, failed);
        UpdateStatusBar();
    }

    /// <summary>
    /// Four outcomes: all sent, partly sent, all failed, or nothing attempted. For example, sent
    /// holding one channel and failed holding "channel：timeout" gives the partial-success text
    /// listing both lists.
    /// </summary>
    private static string DescribeNotifyResult(string title, List<string> sent, List<string> failed)
    {
        if (sent.Count > 0 && failed.Count == 0)
            return title + "已发送至 " + string.Join("、", sent);
        if (sent.Count > 0)
            return $"{title}部分发送成功（{string.Join("、", sent)}），失败：{string.Join("；", failed)}";
        return failed.Count > 0
            ? title + "发送失败：" + string.Join("；", failed)
            : title + "未发送（未启用任何通知通道）";
    }

    /// <summary>
    /// 关机时同步发送关机通知，发送受总时限约束。
    /// 过程写日志，下一次启动时能看出通知有没有发出去。
    /// </summary>
    private void SendShutdownNotificationBlocking()
    {
        // Lines are buffered and written once in the finally block; WriteAllText replaces the
        // file, so it always holds only the latest shutdown attempt.
        var log = new StringBuilder();
        // Timestamps carry milliseconds so the log shows how much of the shutdown window each step
        // used.
        void Line(string text) => log.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}");
        Line($"触发关机通知（托管线程 {Environment.CurrentManagedThreadId}，UI 线程 {_uiThreadId}）");

        try
        {
            // The checks run from cheapest to costliest, and the once-per-shutdown gate comes
            // last, so an attempt skipped here leaves the gate open for a later trigger.
            if (SuppressMailNotification)
            {
                Line("自动化测试期间已抑制发信，跳过。");
                return;
            }

            if (_notificationsPaused)
            {
                Line("通知已被用户在托盘菜单中暂停，跳过。");
                return;
            }

            // Shutdown channels use the ShutdownNotify flags, not the boot Enabled flags, so
            // either kind of notice can be switched on alone.
            var mailReady = _mail.ShutdownNotify && _mail.IsReady;
            var channels = _im.ShutdownNotify
                ? _im.ActiveChannels
                : [];
            if (!mailReady && channels.Count == 0)
            {
                Line("未启用任何关机通知（邮件 / IM 均未勾选或配置不完整），跳过。");
                return;
            }

            // The policy is asked about the current moment with abnormal set to false and no
            // reason, so only its time and rate rules can suppress a shutdown notice.
            var shutdownDecision = _notifyPolicy.Evaluate(DateTime.Now, false, string.Empty);
            if (!shutdownDecision.Send)
            {
                Line("按通知策略跳过：" + shutdownDecision.Suppressed + "。");
                return;
            }

            // 同一次关机只发出第一份通知。
            if (Interlocked.Exchange(ref _shutdownNotifyState, 1) != 0)
            {
                // Reached when Interlocked.Exchange found the flag already set to 1; the first
                // caller among SessionEnding, a shutdown-driven close or other exit paths keeps
                // the right to send.
                Line("本次关机已由另一条通道发出，跳过。");
                return;
            }

            // Read once into a local; the sender and the log line after it use the same object.
            var mail = _mail;
            var (subject, body, html) = MailReportBuilder.Build(_sessions, DateTime.Now, MailKind.Shutdown);
            Line("主题：" + subject);
            Line("启用通道：" + (mailReady ? "邮件" : "—") + " / " + (channels.Count == 0 ? "—" : _im.ActiveSummary));

            // TickCount64 gives elapsed milliseconds that are not affected by wall-clock changes.
            var tick = Environment.TickCount64;
            // The whole send must fit in ShutdownSendBudget (4 seconds), because the system can
            // end the process soon after the session-ending broadcast.
            var results = NotifyDispatcher.Send(mailReady ? mail : null, channels, subject, body, html, ShutdownSendBudget);
            foreach (var r in results)
                Line(r.Success ? "已投递：" + r.Channel : "投递失败：" + r.Channel + " —— " + r.Error);

            NotifyDispatcher.RecordHistory("关机通知", results);
            Line($"已发送，耗时 {Environment.TickCount64 - tick} ms");
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps wrapper exceptions so the log shows the innermost cause.
            Line("发送失败：" + ex.GetBaseException().Message);
        }
        finally
        {
            // Runs on every path, including the early skips, so the log always says why a notice
            // was or was not sent.
            WriteShutdownLog(log);
        }
    }

    /// <summary>同一次关机可能同时走到回调、应用退出和进程退出，只发出第一份通知。</summary>
    private int _shutdownNotifyState;

    /// <summary>关机通知的总发送时限。</summary>
    private static readonly TimeSpan ShutdownSendBudget = TimeSpan.FromSeconds(4);

    /// <summary>关机通知日志的路径。</summary>
    internal static string ShutdownLogPath =>
        Path.Combine(Path.GetDirectoryName(AppSettings.FilePath) ?? ".", "shutdown-notify.log");

    /// <summary>
    /// Creates the settings directory if needed and writes UTF-8 without a byte-order mark; only
    /// I/O and access errors are swallowed.
    /// </summary>
    private static void WriteShutdownLog(StringBuilder log)
    {
        try
        {
            var file = ShutdownLogPath;
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(file, log.ToString(), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 写不进去就放弃，不能因为日志影响已经发出去的通知。
        }
    }

    /// <summary>Windows 广播关机 / 注销（SessionEnding）时发送关机通知（事由：关机）。</summary>
    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        // SessionEnding is raised by SystemEvents on a thread of its own, so the handler must
        // reach the UI thread to use the form's state.
        try
        {
            // 窗体已释放时不再处理。
            if (IsDisposed || Disposing)
            {
                return;
            }

            // 事件在其他线程上触发时，切回 UI 线程同步发送。
            if (InvokeRequired)
            {
                // Invoke, not BeginInvoke: the handler waits until the notice is sent, so the
                // broadcast is not answered before sending finishes.
                Invoke(SendShutdownNotificationBlocking);
            }
            else
            {
                SendShutdownNotificationBlocking();
            }
        }
        catch (InvalidOperationException)
        {
            // 句柄创建或释放的竞态，忽略。
        }
    }

    /// <summary>
    /// 测试钩子：复现关机时的调用链。
    /// </summary>
    internal void SimulateSessionEndingForDiagnostics()
    {
        // Goes through OnSessionEnding itself, so the thread switch and the once-only gate are
        // exercised as in a real shutdown.
        OnSessionEnding(this, new SessionEndingEventArgs(SessionEndReasons.SystemShutdown));
    }

    private static void GridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Show a dash for empty cells.
        if (e.Value is not string text || text.Length == 0)
        {
            e.Value = "—";
            e.FormattingApplied = true;
        }
    }

    /// <summary>Draws the shutdown-type cell as a colored pill badge and tints the boot-mode text.</summary>
    private void SessionGridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Row index -1 is the header row; those and any missing Graphics fall back to default
        // painting.
        if (e.RowIndex < 0 || e.Graphics == null) return;

        // The shutdown-type text is mapped onto the category keys Theme.BadgeColors knows, so this
        // cell uses the same colors as the event grid; unknown text gets the neutral "信息" colors.
        if (e.ColumnIndex == _colSessionTypeIndex)
        {
            // Painting the background with selection on keeps selection and hover tints under the
            // badge; Handled then stops the grid from also drawing the plain text.
            e.PaintBackground(e.CellBounds, true);
            var text = e.FormattedValue?.ToString() ?? string.Empty;
            var (fore, back) = Theme.BadgeColors(text switch
            {
                "正常关机" => "关机",
                "异常关机" => "异常",
                "运行中" => "开机",
                _ => "信息",
            });
            DrawBadge(e.Graphics, e.CellBounds, text, fore, back);
            e.Handled = true;
            return;
        }

        // Boot-mode labels are tinted text, not badges; the dash used for an unknown mode falls to
        // the tertiary color.
        if (e.ColumnIndex == _colBootModeIndex)
        {
            e.PaintBackground(e.CellBounds, true);
            var text = e.FormattedValue?.ToString() ?? string.Empty;
            var color = text switch
            {
                "快速启动" => Theme.Amber,
                "睡眠唤醒" => Theme.Violet,
                "虚拟化" => Theme.Slate,
                "其他启动" => Theme.Slate,
                _ => Theme.TextTertiary,
            };
            TextRenderer.DrawText(e.Graphics, text, Theme.Badge, e.CellBounds, color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            e.Handled = true;
        }
    }

    /// <summary>Draws the event category cell (e.g. 开机/关机/异常) as a colored pill.</summary>
    private void EventGridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only the category column is painted by hand; its text is passed to Theme.BadgeColors
        // unchanged, because event categories are the color keys themselves.
        if (e.RowIndex < 0 || e.ColumnIndex != _colEventCategoryIndex || e.Graphics == null) return;

        e.PaintBackground(e.CellBounds, true);
        var text = e.FormattedValue?.ToString() ?? string.Empty;
        var (fore, back) = Theme.BadgeColors(text);
        DrawBadge(e.Graphics, e.CellBounds, text, fore, back);
        e.Handled = true;
    }

    /// <summary>
    /// Captured from Columns.Add in the SetUp methods; they stay 0 until then, so painting before
    /// setup would target the first column.
    /// </summary>
    private int _colSessionTypeIndex;
    private int _colBootModeIndex;
    private int _colEventCategoryIndex;

    private static void DrawBadge(Graphics graphics, Rectangle cellBounds, string text, Color fore, Color back)
    {
        // Empty text draws nothing, leaving only the background painted by the caller.
        if (string.IsNullOrEmpty(text)) return;

        // Saving and restoring the Graphics state keeps antialiasing from leaking into the grid's
        // own painting of later cells.
        var prevState = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var textSize = TextRenderer.MeasureText(graphics, text, Theme.Badge);
        // Width is text width plus 16, capped at cell width minus 14 but never below 20. For text
        // 40 wide in a 120-wide cell: min(56, max(20, 106)) = 56; in a 30-wide cell: min(56,
        // max(20, 16)) = 20.
        var badgeWidth = Math.Min(textSize.Width + 16, Math.Max(20, cellBounds.Width - 14));
        var badgeHeight = 21;
        // The left offset of 10 matches the 10-pixel left padding of the grid's cell styles, so
        // badges line up with plain text in other columns.
        var x = cellBounds.X + 10;
        var y = cellBounds.Y + (cellBounds.Height - badgeHeight) / 2;
        var badgeRect = new Rectangle(x, y, badgeWidth, badgeHeight);

        using (var path = Theme.RoundedRect(badgeRect, radius: 4))
        using (var brush = new SolidBrush(back))
        {
            graphics.FillPath(brush, path);
        }

        TextRenderer.DrawText(graphics, text, Theme.Badge, badgeRect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        graphics.Restore(prevState);
    }

    // -------------------------------------------------------------------------
    // Grid factory & columns
    // -------------------------------------------------------------------------

    private static BufferedDataGridView CreateGrid()
    {
        // Columns share width by FillWeight, and sorting is programmatic, so the grid never
        // reorders rows itself. Full-row multi-select feeds CopySelection, and the same 10-pixel
        // left padding is set on header, normal and alternating styles so that all text aligns.
        return new BufferedDataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToOrderColumns = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 40,
            EnableHeadersVisualStyles = false,
            GridColor = Theme.Border,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            Font = Theme.Body,
            ShowCellToolTips = true,
            RowTemplate = { Height = 34 },
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Theme.HeaderBackground,
                ForeColor = Theme.TextSecondary,
                Font = Theme.SmallBold,
                SelectionBackColor = Theme.HeaderBackground,
                SelectionForeColor = Theme.TextSecondary,
                Padding = new Padding(10, 0, 0, 0),
            },
            DefaultCellStyle =
            {
                BackColor = Theme.Surface,
                ForeColor = Theme.TextPrimary,
                SelectionBackColor = Theme.Selection,
                SelectionForeColor = Theme.TextPrimary,
                Padding = new Padding(10, 0, 0, 0),
            },
            AlternatingRowsDefaultCellStyle =
            {
                BackColor = Theme.Zebra,
                SelectionBackColor = Theme.Selection,
                SelectionForeColor = Theme.TextPrimary,
                Padding = new Padding(10, 0, 0, 0),
            },
        };
    }

    /// <summary>Soft vertical gradient used by the header bars.</summary>
    private static void FillSurfaceGradient(Graphics graphics, Rectangle rect)
    {
        // A vertical blend from a colour 6% lighter than the surface at the top to the plain
        // surface at the bottom.
        using var brush = new LinearGradientBrush(
            rect,
            ControlPaint.Light(Theme.Surface, 0.06f),
            Theme.Surface,
            LinearGradientMode.Vertical);
        graphics.FillRectangle(brush, rect);
    }

    private void SetUpSessionGrid()
    {
        // Column order is a contract: BindSessions adds values by position, SortedSessions
        // switches on column index, and the tooltips target cells 0 to 2. Inserting a column means
        // updating all three.
        _gridSessions.Columns.Clear();
        _gridSessions.Columns.Add(NewColumn("开机时间", 15));
        _gridSessions.Columns.Add(NewColumn("关机时间", 16));
        _gridSessions.Columns.Add(NewColumn("运行(不含睡眠)", 13));
        // Fill weights add up to 100, so each one reads as a percentage of the grid width.
        _colSessionTypeIndex = _gridSessions.Columns.Add(NewColumn("关机类型", 10));
        _colBootModeIndex = _gridSessions.Columns.Add(NewColumn("启动", 9));
        _gridSessions.Columns.Add(NewColumn("说明", 37));

        _gridSessions.CellPainting += SessionGridCellPainting;
        _gridSessions.CellFormatting += GridCellFormatting;
        _gridSessions.CellDoubleClick += GridCellDoubleClick;
        _gridSessions.ColumnHeaderMouseClick += SessionHeaderMouseClick;
        _gridSessions.CellMouseEnter += GridCellMouseEnter;
        _gridSessions.CellMouseLeave += GridCellMouseLeave;
        // The resolver is called when a menu item is clicked, so the actions always act on the
        // grid as it is then.
        AttachContextMenu(_gridSessions, () => _gridSessions);
        // Shows the initial sort arrow before any data is bound.
        ApplySortGlyph(_gridSessions, _sessionSortColumn, _sessionSortAscending);
    }

    private void SetUpEventGrid()
    {
        // Same positional contract as the session grid: BindEvents, SortedEvents and the
        // description tooltip on cell 5 all rely on this order.
        _gridEvents.Columns.Clear();
        _gridEvents.Columns.Add(NewColumn("时间", 15));
        _colEventCategoryIndex = _gridEvents.Columns.Add(NewColumn("类别", 9));
        _gridEvents.Columns.Add(NewColumn("事件 ID", 9));
        _gridEvents.Columns.Add(NewColumn("来源", 21));
        _gridEvents.Columns.Add(NewColumn("用户", 14));
        _gridEvents.Columns.Add(NewColumn("描述", 32));

        _gridEvents.CellPainting += EventGridCellPainting;
        _gridEvents.CellFormatting += GridCellFormatting;
        _gridEvents.CellDoubleClick += GridCellDoubleClick;
        _gridEvents.ColumnHeaderMouseClick += EventHeaderMouseClick;
        _gridEvents.CellMouseEnter += GridCellMouseEnter;
        _gridEvents.CellMouseLeave += GridCellMouseLeave;
        AttachContextMenu(_gridEvents, () => _gridEvents);
        ApplySortGlyph(_gridEvents, _eventSortColumn, _eventSortAscending);
    }

    /// <summary>
    /// Programmatic sort mode shows header sort arrows without the grid sorting rows itself; header
    /// clicks rebind rows in the chosen order instead.
    /// </summary>
    private static DataGridViewTextBoxColumn NewColumn(string header, float fillWeight)
    {
        return new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            FillWeight = fillWeight,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        };
    }

    private void AttachContextMenu(DataGridView grid, Func<DataGridView> resolver)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        var copy = new ToolStripMenuItem("复制所选行");
        // Copy works on every selected row, while the detail item uses the current (focused) row
        // only.
        copy.Click += (_, _) => CopySelection(resolver());
        var detail = new ToolStripMenuItem("查看事件详情");
        detail.Click += (_, _) => ShowDetails(resolver().CurrentRow);
        menu.Items.Add(copy);
        menu.Items.Add(detail);
        menu.Items.Add(new ToolStripSeparator());
        var export = new ToolStripMenuItem("导出当前视图为 CSV");
        // Exports whatever the active view shows, not only the grid the menu was opened on.
        export.Click += (_, _) => ExportCurrentView();
        menu.Items.Add(export);
        grid.ContextMenuStrip = menu;
    }

    private static void ApplySortGlyph(DataGridView grid, int columnIndex, bool ascending)
    {
        // Only the active column shows an arrow; all others are cleared so a previous sort column
        // loses its glyph.
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.HeaderCell.SortGlyphDirection = column.Index != columnIndex
                ? SortOrder.None
                : ascending ? SortOrder.Ascending : SortOrder.Descending;
        }
    }

    // -------------------------------------------------------------------------
    // Window lifecycle
    // -------------------------------------------------------------------------

    public MainForm(bool launchedByAutoStart = false)
    {
        // Order matters: the grids must exist before BuildUi, the UI before ApplySettings writes
        // into its controls, and the settings before InitTray so the tray menu shows the loaded
        // pause state.
        _launchedByAutoStart = launchedByAutoStart;
        Text = "3丫丫开机通知系统";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1264, 830);
        MinimumSize = new Size(1080, 690);
        BackColor = Theme.Canvas;
        Font = Theme.Body;
        Icon = AppIcon.Value;
        DoubleBuffered = true;

        _gridSessions = CreateGrid();
        _gridEvents = CreateGrid();

        BuildUi();

        // Each keystroke restarts the 250 ms timer, so rows are rebound once, 250 ms after the
        // last keystroke.
        _searchTimer.Interval = 250; // debounce search input
        _searchTimer.Tick += (_, _) =>
        {
            // Stopped first so the tick fires once per pause in typing instead of repeating.
            _searchTimer.Stop();
            ApplyFiltersAndBind();
        };

        // Applied after the timer is wired; setting the search text here raises TextChanged, but
        // _suppressFilterEvents keeps it from starting the timer.
        ApplySettings(AppSettings.Load());
        InitTray();
        // 订阅系统的关机 / 注销广播，以便发送关机通知。
        SystemEvents.SessionEnding += OnSessionEnding;
        // The SessionEnding subscription just above is removed again in ShutdownTray, which runs
        // on every real close.
        FormClosing += OnFormClosing;
        Shown += OnShown;
    }

    // -------------------------------------------------------------------------
    // System tray integration
    // -------------------------------------------------------------------------

    /// <summary>
    /// 测试时关闭主界面不最小化到托盘。
    /// </summary>
    internal static bool SuppressCloseToTray { get; set; }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Saved on every close attempt, including one that only hides to the tray, so the window
        // layout and filters survive a later forced exit.
        PersistSettings();

        // 系统关机时同步发送关机通知。
        if (e.CloseReason == CloseReason.WindowsShutDown)
        {
            // A shutdown-driven close also sends the notice; if SessionEnding already sent it, the
            // Interlocked gate turns this call into a skip.
            SendShutdownNotificationBlocking();
        }

        // Any close not started by the user clicking close (shutdown, application exit, task kill)
        // or one flagged by ExitApplication really closes the window and releases the tray.
        if (_exiting || SuppressCloseToTray || e.CloseReason != CloseReason.UserClosing)
        {
            ShutdownTray();
            return;
        }

        // 用户点叉最小化到托盘——而不是直接退出程序
        e.Cancel = true;
        // The close is cancelled, and hiding is queued with BeginInvoke so it runs after the
        // FormClosing event has finished.
        BeginInvoke(() => HideToTray(notify: true));
    }

    private async void OnShown(object? sender, EventArgs e)
    {
        // Shown is the first point where the handle surely exists, which the title-bar call needs.
        EnableImmersiveDarkMode();
        // Must come before the reminders and onboarding, because it sets _trialActive and
        // _subscription, which they read.
        RefreshSubscriptionStatus();
        if (_silentStart)
        {
            // 静默启动时只在后台读日志并发送开机通知，不弹出任何窗口。
            HideToTray();
        }
        else
        {
            // Silent start skips all three dialogs so nothing appears on screen during a
            // background launch.
            MaybePromptRenewal();
            MaybePromptTrialReminder();
            MaybeShowOnboarding();
        }
        // The refresh is awaited before the boot notice, so the report is built from freshly read
        // sessions instead of the empty start-up list.
        await RefreshAsync();
        await MaybeSendBootNotificationAsync();
    }

    /// <summary>
    /// Asks DWM for a dark title bar and dark frames on dropdown-style
    /// controls once the handle exists.
    /// </summary>
    private void EnableImmersiveDarkMode()
    {
        // The form's own title bar first, then each matching child control.
        Theme.SetImmersiveDarkMode(Handle, true);
        foreach (var control in AllControls(this))
        {
            // Only dropdown-style and check controls get the dark frame; other controls are left
            // as they are.
            if (control is ComboBox or DateTimePicker or CheckBox or NumericUpDown)
                Theme.SetImmersiveDarkMode(control.Handle, true);
        }
    }

    private static IEnumerable<Control> AllControls(Control root)
    {
        // Depth-first walk that yields each parent before its children.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var grandChild in AllControls(child))
                yield return grandChild;
        }
    }

    // -------------------------------------------------------------------------
    // Layout
    // -------------------------------------------------------------------------

    private void ConfigureDatePicker(DateTimePicker picker, Point location)
    {
        picker.Format = DateTimePickerFormat.Custom;
        picker.CustomFormat = "yyyy-MM-dd";
        picker.Location = location;
        picker.Size = new Size(128, 28);
        picker.Font = Theme.Body;
        picker.BackColor = Theme.SurfaceMuted;
        picker.ForeColor = Theme.TextPrimary;
        // The pickers allow dates from the start of 2000 up to today, which ApplyPreset moves on
        // when the window stays open past midnight; the "全部" preset uses exactly this span.
        picker.MinDate = new DateTime(2000, 1, 1);
        picker.MaxDate = DateTime.Today;
        picker.Value = DateTime.Today;
        // A user change switches to an explicit range, highlights the preset it matches, if any,
        // and starts a refresh; programmatic changes set _suppressDateEvents first and skip this
        // handler.
        picker.ValueChanged += (_, _) =>
        {
            if (_suppressDateEvents) return;
            _usePreset = false;
            SyncQuickRangeSelection();
            // The task is discarded; RefreshAsync reports its own errors and merges overlapping
            // calls through _pendingRefresh.
            _ = RefreshAsync();
        };
    }

    private void BuildUi()
    {
        // Five rows: brand bar 78, toolbar 62 and stats 112 pixels fixed, content taking the rest,
        // and a 30-pixel status bar.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Canvas,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        layout.Controls.Add(BuildBrandBar(), 0, 0);
        layout.Controls.Add(BuildToolbar(), 0, 1);
        layout.Controls.Add(BuildStatsArea(), 0, 2);
        layout.Controls.Add(BuildContent(), 0, 3);
        layout.Controls.Add(BuildStatusBar(), 0, 4);
        Controls.Add(layout);
    }

    private Control BuildBrandBar()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = Padding.Empty };
        panel.Paint += (_, e) =>
        {
            FillSurfaceGradient(e.Graphics, panel.ClientRectangle);
            Theme.DrawBottomBorder(e.Graphics, panel.ClientRectangle);
        };

        // Icon and titles use fixed positions from the panel's left edge; the other labels are
        // docked to the right.
        _brandIcon.Location = new Point(24, 22);
        _brandIcon.Size = new Size(34, 34);
        _brandIcon.SizeMode = PictureBoxSizeMode.Zoom;
        _brandIcon.BackColor = Color.Transparent;
        _brandIcon.TabStop = false;
        _brandIcon.Image = AppIcon.ToBitmap(34);

        var title = new Label
        {
            Text = "3丫丫开机通知系统",
            Font = Theme.Title,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Location = new Point(70, 15),
            BackColor = Color.Transparent,
        };
        var subtitle = new Label
        {
            Text = "数据来源：Windows 事件日志 → 系统日志（System）",
            Font = Theme.Small,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            Location = new Point(72, 45),
            BackColor = Color.Transparent,
        };

        _lblSubscription.Dock = DockStyle.Right;
        _lblSubscription.Width = 260;
        _lblSubscription.AutoSize = false;
        _lblSubscription.TextAlign = ContentAlignment.MiddleRight;
        _lblSubscription.Padding = new Padding(0, 0, 18, 0);
        _lblSubscription.Font = Theme.Small;
        _lblSubscription.ForeColor = Theme.TextSecondary;
        _lblSubscription.BackColor = Color.Transparent;
        _lblSubscription.AutoEllipsis = true;
        _lblSubscription.Visible = false;

        _lblTrial.Dock = DockStyle.Right;
        _lblTrial.Width = 200;
        _lblTrial.AutoSize = false;
        _lblTrial.TextAlign = ContentAlignment.MiddleRight;
        _lblTrial.Padding = new Padding(0, 0, 18, 0);
        _lblTrial.Font = Theme.Small;
        _lblTrial.ForeColor = Theme.TextSecondary;
        _lblTrial.BackColor = Color.Transparent;
        _lblTrial.AutoEllipsis = true;
        _lblTrial.Cursor = Cursors.Hand;
        _lblTrial.Visible = false;
        // Clicking the trial label opens the same activation window as the trial reminder.
        _lblTrial.Click += (_, _) => OpenActivationWindow();

        _lblMachine.Dock = DockStyle.Right;
        _lblMachine.Width = 330;
        _lblMachine.AutoSize = false;
        _lblMachine.TextAlign = ContentAlignment.MiddleRight;
        _lblMachine.Padding = new Padding(0, 0, 18, 0);
        _lblMachine.Font = Theme.Small;
        _lblMachine.ForeColor = Theme.TextSecondary;
        _lblMachine.BackColor = Color.Transparent;
        _lblMachine.AutoEllipsis = true;
        // Two lines: the machine name, then the OS description from OsInfo.
        _lblMachine.Text = "本机：" + Environment.MachineName + "\r\n" + OsInfo.GetDescription();

        _tutorialLink.Text = "使用教程";
        _tutorialLink.Dock = DockStyle.Right;
        _tutorialLink.Width = 90;
        _tutorialLink.Padding = new Padding(0, 0, 20, 0);
        _tutorialLink.Click += (_, _) => OpenTutorial();

        _customDevLink.Text = "定制开发";
        _customDevLink.Dock = DockStyle.Right;
        _customDevLink.Width = 84;
        _customDevLink.Padding = new Padding(0, 0, 16, 0);
        _customDevLink.Click += (_, _) => OpenCustomDev();

        panel.Controls.Add(_brandIcon);
        panel.Controls.Add(title);
        panel.Controls.Add(subtitle);
        panel.Controls.Add(_lblTrial);
        panel.Controls.Add(_lblSubscription);
        panel.Controls.Add(_lblMachine);
        panel.Controls.Add(_customDevLink);
        panel.Controls.Add(_tutorialLink);
        return panel;
    }

    private Control BuildToolbar()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = Padding.Empty };
        panel.Paint += (_, e) =>
        {
            FillSurfaceGradient(e.Graphics, panel.ClientRectangle);
            Theme.DrawBottomBorder(e.Graphics, panel.ClientRectangle);
        };

        var rangeLabel = new Label
        {
            Text = "时间范围",
            AutoSize = true,
            Location = new Point(24, 22),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };
        ConfigureDatePicker(_dtFrom, new Point(90, 19));
        ConfigureDatePicker(_dtTo, new Point(246, 19));
        var toLabel = new Label
        {
            Text = "至",
            AutoSize = true,
            Location = new Point(224, 22),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };

        _quickRange.SurroundColor = Theme.Surface;
        _quickRange.Location = new Point(386, 14);
        _quickRange.SetItems(RangePresets.Select(p => p.Text));
        _quickRange.Width = 220;
        // Ignores -1 (set by SyncQuickRangeSelection when the dates match no preset), clicks
        // before the first load, and changes made while _suppressViewEvents is set.
        _quickRange.SelectedIndexChanged += async (_, _) =>
        {
            var index = _quickRange.SelectedIndex;
            if (index < 0 || !_hasLoaded || _suppressViewEvents) return;
            // ApplyPreset sets both pickers under _suppressDateEvents, so only this handler starts
            // the refresh.
            ApplyPreset(RangePresets[index].Days);
            _usePreset = true;
            await RefreshAsync();
        };

        panel.Controls.Add(rangeLabel);
        panel.Controls.Add(toLabel);
        panel.Controls.Add(_dtFrom);
        panel.Controls.Add(_dtTo);
        panel.Controls.Add(_quickRange);

        // With right-to-left flow the first control added sits at the far right, so Refresh ends
        // up as the rightmost button.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 436,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 14, 20, 0),
            BackColor = Color.Transparent,
        };

        _btnRefresh.Text = "刷新";
        _btnRefresh.Variant = ButtonVariant.Primary;
        _btnRefresh.Size = new Size(84, 34);
        _btnRefresh.Margin = new Padding(8, 0, 0, 0);
        _btnRefresh.SurroundColor = Theme.Surface;
        _btnRefresh.Click += async (_, _) => await RefreshAsync();

        _btnExport.Text = "导出 CSV";
        _btnExport.Variant = ButtonVariant.Secondary;
        _btnExport.Size = new Size(90, 34);
        _btnExport.Margin = new Padding(8, 0, 0, 0);
        _btnExport.SurroundColor = Theme.Surface;
        _btnExport.Click += (_, _) => ExportCurrentView();

        _btnRenew.Text = "续费";
        _btnRenew.Variant = ButtonVariant.Secondary;
        _btnRenew.Size = new Size(64, 34);
        _btnRenew.Margin = new Padding(8, 0, 0, 0);
        _btnRenew.SurroundColor = Theme.Surface;
        _btnRenew.Visible = false;
        _btnRenew.Click += (_, _) => OpenRenewalWindow();

        _btnMail.Text = "设置";
        _btnMail.Variant = ButtonVariant.Secondary;
        _btnMail.Size = new Size(64, 34);
        _btnMail.Margin = new Padding(8, 0, 0, 0);
        _btnMail.SurroundColor = Theme.Surface;
        _btnMail.Click += (_, _) => OpenMailSettings();

        _btnFeedback.Text = "建议";
        _btnFeedback.Variant = ButtonVariant.Secondary;
        _btnFeedback.SurroundColor = Theme.Surface;
        _btnFeedback.Click += (_, _) => OpenFeedback();

        // A disabled button shows no tooltip, so the hint sits on a host panel.
        var feedbackHost = new Panel
        {
            Size = new Size(64, 34),
            Margin = new Padding(8, 0, 0, 0),
            BackColor = Theme.Surface,
        };
        // The button fills its host, so the host's tooltip covers the whole button area even while
        // the button is disabled.
        _btnFeedback.Dock = DockStyle.Fill;
        _btnFeedback.Margin = Padding.Empty;
        feedbackHost.Controls.Add(_btnFeedback);
        _buttonTip.SetToolTip(feedbackHost, "免费试用期间暂不可用，激活后即可提交建议。");

        actions.Controls.Add(_btnRefresh);
        actions.Controls.Add(_btnExport);
        actions.Controls.Add(_btnRenew);
        actions.Controls.Add(_btnMail);
        actions.Controls.Add(feedbackHost);
        panel.Controls.Add(actions);
        return panel;
    }

    private Control BuildStatsArea()
    {
        // No wrapping: cards stay on one row and the panel scrolls sideways when the window is too
        // narrow.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Canvas,
            Padding = new Padding(18, 10, 18, 10),
            WrapContents = false,
            AutoScroll = true,
        };
        flow.Paint += (_, e) => Theme.DrawTechBackground(e.Graphics, flow.ClientRectangle);

        // The cards appear in the order they are added here.
        flow.Controls.Add(MakeStatCard(StatBootCount, "开机次数", Theme.Green));
        flow.Controls.Add(MakeStatCard(StatCleanCount, "正常关机", Theme.Primary));
        flow.Controls.Add(MakeStatCard(StatUnexpectedCount, "异常关机", Theme.Red));
        flow.Controls.Add(MakeStatCard(StatAvgDuration, "平均开机时长", Theme.Slate));
        flow.Controls.Add(MakeStatCard(StatMaxDuration, "最长开机时长", Theme.Violet));
        flow.Controls.Add(MakeStatCard(StatSleepTotal, "累计睡眠时长", Theme.Amber));
        flow.Controls.Add(MakeStatCard(StatLastOff, "最近关机时间", Theme.Amber));
        return flow;
    }

    private Control MakeStatCard(string key, string caption, Color accent)
    {
        var card = new StatCard
        {
            Caption = caption,
            Accent = accent,
            Size = new Size(168, 88),
            Margin = new Padding(0, 0, 8, 0),
        };
        // Registering a key again replaces the earlier card in the dictionary.
        _statCards[key] = card;
        return card;
    }

    private Control BuildContent()
    {
        var outer = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Canvas,
            Padding = new Padding(18, 0, 18, 14),
        };
        outer.Paint += (_, e) => Theme.DrawTechBackground(e.Graphics, outer.ClientRectangle);

        var card = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            SurroundColor = Theme.Canvas,
            FillColor = Theme.Surface,
            BorderColor = Theme.BorderStrong,
            CornerRadius = 10,
            ShadowSpread = 4,
            ShadowOffsetY = 1,
            ShadowAlpha = 10,
            GlowColor = Theme.Accent2,
            GlowSpread = 8,
            GlowAlpha = 16,
            Padding = new Padding(4, 4, 4, 5),
        };

        // Built before the grids are set up, because the view bar's controls are shared with
        // SwitchView, which runs at the end of this method.
        var header = BuildContentViewBar();

        _gridHost.Dock = DockStyle.Fill;
        _gridHost.BackColor = Theme.Surface;
        _gridHost.Padding = new Padding(10, 6, 10, 10);

        // Columns and handlers are attached before the grids are added to the host.
        SetUpSessionGrid();
        SetUpEventGrid();

        _lblEmpty.Dock = DockStyle.Fill;
        _lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
        _lblEmpty.ForeColor = Theme.TextSecondary;
        _lblEmpty.Font = Theme.Body;
        _lblEmpty.BackColor = Theme.Surface;
        _lblEmpty.Text = "正在读取系统事件日志…";
        _lblEmpty.Visible = false;

        // Grids, chart and empty label share one host; SwitchView toggles their visibility and
        // UpdateEmptyState brings the label to the front when it is needed.
        _gridHost.Controls.Add(_gridSessions);
        _gridHost.Controls.Add(_gridEvents);
        _gridHost.Controls.Add(_chart);
        _gridHost.Controls.Add(_lblEmpty);

        card.Controls.Add(_gridHost);
        card.Controls.Add(_timeline);
        card.Controls.Add(header);
        outer.Controls.Add(card);

        // Binds the still-empty lists once; with _hasLoaded false the empty label shows the
        // "reading" text until the first read finishes.
        SwitchView(ViewSessions);
        return outer;
    }

    private Control BuildContentViewBar()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Surface };
        header.Paint += (_, e) =>
        {
            FillSurfaceGradient(e.Graphics, header.ClientRectangle);
            Theme.DrawBottomBorder(e.Graphics, header.ClientRectangle);
        };

        _viewSwitch.SurroundColor = Theme.Surface;
        _viewSwitch.Location = new Point(14, 9);
        _viewSwitch.SetItems(["开机会话", "运行趋势", "事件明细"]);
        // Index 0 is sessions, 1 the chart and 2 events, the reverse of the mapping in SwitchView;
        // SwitchView sets this index under _suppressViewEvents so the handler does not run again.
        _viewSwitch.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressViewEvents) return;
            SwitchView(_viewSwitch.SelectedIndex switch
            {
                1 => ViewChart,
                2 => ViewEvents,
                _ => ViewSessions,
            });
        };

        var filterLabel = new Label
        {
            Text = "筛选",
            AutoSize = true,
            Location = new Point(282, 20),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };

        _cboFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboFilter.FlatStyle = FlatStyle.Flat;
        _cboFilter.Font = Theme.Body;
        _cboFilter.Location = new Point(320, 13);
        _cboFilter.Size = new Size(148, 26);
        _cboFilter.BackColor = Theme.SurfaceMuted;
        _cboFilter.ForeColor = Theme.TextPrimary;
        // A filter change rebinds at once; RebuildFilterItems and ApplySettings change items and
        // selection under suppression to avoid extra rebinds.
        _cboFilter.SelectedIndexChanged += (_, _) =>
        {
            if (!_suppressFilterEvents) ApplyFiltersAndBind();
        };

        _search.SurroundColor = Theme.Surface;
        _search.Location = new Point(482, 10);
        _search.Size = new Size(232, 32);
        _search.Placeholder = "搜索时间 / 类型 / 说明…";
        // Typing only restarts the debounce timer; nothing is bound until it ticks.
        _search.TextChanged += (_, _) =>
        {
            if (_suppressFilterEvents) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        // Submitting cancels the pending tick and binds at once, so results show immediately.
        _search.Submitted += (_, _) =>
        {
            _searchTimer.Stop();
            ApplyFiltersAndBind();
        };

        _chkPowerOnly.Text = "明细仅显示开关机事件";
        _chkPowerOnly.AutoSize = true;
        _chkPowerOnly.Dock = DockStyle.Right;
        _chkPowerOnly.Padding = new Padding(0, 0, 14, 0);
        _chkPowerOnly.TextAlign = ContentAlignment.MiddleLeft;
        _chkPowerOnly.FlatStyle = FlatStyle.Flat;
        _chkPowerOnly.ForeColor = Theme.TextPrimary;
        _chkPowerOnly.BackColor = Color.Transparent;
        _chkPowerOnly.Visible = false;
        // Not guarded by _suppressFilterEvents, so setting Checked from saved settings also
        // rebinds when the value changes.
        _chkPowerOnly.CheckedChanged += (_, _) => ApplyFiltersAndBind();

        _lblRowCount.Dock = DockStyle.Right;
        _lblRowCount.Width = 130;
        _lblRowCount.TextAlign = ContentAlignment.MiddleRight;
        _lblRowCount.Padding = new Padding(0, 0, 14, 0);
        _lblRowCount.ForeColor = Theme.TextSecondary;
        _lblRowCount.Font = Theme.Small;
        _lblRowCount.BackColor = Color.Transparent;

        header.Controls.Add(_viewSwitch);
        header.Controls.Add(filterLabel);
        header.Controls.Add(_cboFilter);
        header.Controls.Add(_search);
        header.Controls.Add(_chkPowerOnly);
        header.Controls.Add(_lblRowCount);
        return header;
    }

    private Control BuildStatusBar()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = Padding.Empty };
        panel.Paint += (_, e) =>
        {
            FillSurfaceGradient(e.Graphics, panel.ClientRectangle);
            // A one-pixel divider along the top edge separates the status bar from the content.
            using var pen = new Pen(Theme.Divider);
            e.Graphics.DrawLine(pen, 0, 0, panel.Width, 0);
        };

        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblStatus.Padding = new Padding(22, 0, 22, 0);
        _lblStatus.ForeColor = Theme.TextSecondary;
        _lblStatus.Font = Theme.Small;
        _lblStatus.BackColor = Color.Transparent;
        _lblStatus.AutoEllipsis = true;
        _lblStatus.Text = "就绪";
        panel.Controls.Add(_lblStatus);
        return panel;
    }

    private void OpenCustomDev()
    {
        using var dialog = new CustomDevForm();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows the dialog without blocking, pumps messages once so it can lay out and paint, renders
    /// the preview to the given path, then closes it.
    /// </summary>
    internal void OpenCustomDevForDiagnostics(string png)
    {
        using var dialog = new CustomDevForm();
        dialog.StartPosition = FormStartPosition.Manual;
        dialog.Location = new Point(0, 0);
        dialog.Show();
        Application.DoEvents();
        dialog.RenderPreview(png);
        dialog.Close();
    }

    private async Task RefreshAsync()
    {
        // A request during a running read is only flagged; the finally block below runs one more
        // read with the then-current dates.
        if (_busy)
        {
            _pendingRefresh = true;
            return;
        }

        _busy = true;
        SetBusyState(true);

        try
        {
            // The range runs from midnight of the start day to 23:59:59 of the end day, so both
            // picked days are fully included.
            var from = _dtFrom.Value.Date;
            var to = _dtTo.Value.Date.AddDays(1).AddSeconds(-1);

            _lblStatus.Text = "正在读取系统事件日志…";
            // The log read is the slow step and runs on the thread pool; only its result is
            // applied back on the UI thread.
            var result = await Task.Run(() => _reader.Read(from, to));

            _allRecords = result.Records;
            // Sessions are rebuilt with the current time, which lets the builder treat a session
            // still in progress as running.
            _sessions = PowerSessionBuilder.Build(_allRecords, DateTime.Now);
            _hasLoaded = true;

            // Rows are bound before the statistics are computed, so the status summary matches
            // what the grids show.
            ApplyFiltersAndBind();
            UpdateStatistics();

            var status = new StringBuilder();
            status.Append($"已扫描 {result.Scanned:N0} 条系统日志 · ");
            status.Append($"命中 {_allRecords.Count} 条开关机事件 · ");
            status.Append($"会话 {_sessions.Count} 段 · ");
            status.Append($"耗时 {result.Elapsed.TotalMilliseconds:F0} ms");
            // A non-empty warning is added to the status line and also shown in a dialog below.
            if (!string.IsNullOrEmpty(result.Warning))
            {
                status.Append("　⚠ ").Append(result.Warning);
            }
            _statusMessage = status.ToString();
            UpdateStatusBar();

            if (result.Warning != null)
            {
                // The modal dialog runs while _busy is still true, so a range change made before
                // it is dismissed is merged into the pending refresh.
                MessageBox.Show(this, result.Warning, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous records and sessions stay bound, so the grids keep showing
            // the last good read.
            _statusMessage = "读取失败：" + ex.Message;
            UpdateStatusBar();
            MessageBox.Show(this,
                "读取系统事件日志时发生错误：\r\n\r\n" + ex,
                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleared before the follow-up check so the recursive call below can start a new read
            // instead of only setting the flag again.
            _busy = false;
            SetBusyState(false);
            if (_pendingRefresh)
            {
                _pendingRefresh = false;
                await RefreshAsync();
            }
        }
    }

    // -------------------------------------------------------------------------
    // Busy state & binding
    // -------------------------------------------------------------------------

    private void SetBusyState(bool busy)
    {
        // Only refresh and export are disabled; the range controls stay usable, which is why
        // _pendingRefresh exists.
        _btnRefresh.Enabled = !busy;
        _btnExport.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void BindSessions()
    {
        var grid = _gridSessions;
        grid.SuspendLayout();
        // A full rebuild on every bind; clearing the rows also invalidates the shared hover index.
        grid.Rows.Clear();
        _hoverRowIndex = -1;
        var sorted = SortedSessions();
        foreach (var session in sorted)
        {
            // A session with no known start shows a dash.
            var start = session.StartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—";
            string end;
            if (session.EndTime.HasValue)
            {
                // A lower-bound end takes precedence over a reconstructed one when choosing the
                // suffix.
                end = session.EndTime.Value.ToString("yyyy-MM-dd HH:mm:ss")
                      + (session.EndTimeIsLowerBound ? "（下界）"
                         : (session.EndTimeReconstructed ? "（推断）" : string.Empty));
            }
            else
            {
                // With no end, only the current session shows as running; any other open session
                // shows a dash.
                end = session.IsCurrent ? "运行中" : "—";
            }
            // The column shows ActiveDuration; an empty formatted duration becomes a dash, and a
            // lower-bound end gets a "≥ " prefix.
            var duration = CsvExporter.FormatDuration(session.ActiveDuration);
            if (duration.Length == 0)
                duration = "—";
            else if (session.EndTimeIsLowerBound)
                duration = "≥ " + duration;

            var bootMode = session.BootMode == BootMode.Unknown ? "—" : session.BootMode.ToLabel();

            // Values go in column order; the Tag keeps the session for details, painting and row
            // colors.
            var rowIndex = grid.Rows.Add(start, end, duration, session.ShutdownType, bootMode, session.Note);
            var row = grid.Rows[rowIndex];
            row.Tag = session;

            if (session.IsUnexpected)
            {
                row.Cells[_colSessionTypeIndex].Style.ForeColor = Theme.Red;
            }
            else if (session.IsCurrent)
            {
                row.Cells[_colSessionTypeIndex].Style.ForeColor = Theme.Green;
            }

            // Sets the base tint for abnormal and current sessions before any hover.
            ApplyRowAppearance(row, hover: false);

            // 日志自相矛盾时，在单元格上注明，别让人以为时间是钟确定出来的。
            if (session.EndTimeIsLowerBound)
            {
                // Cell 1 is the end time and cell 2 the duration; both explain why the value is
                // only a lower bound.
                row.Cells[1].ToolTipText = "6008 事件申报的关机时刻与日志中的运行记录矛盾，"
                    + "此处取最后一条运行证据作为下界，实际关机只会更晚。";
                row.Cells[2].ToolTipText = "该时长为下界，代表系统至少运行了这么久。";
            }
            else if (session.EndTimeReconstructed)
            {
                row.Cells[1].ToolTipText = "该时刻由事件 6008 的属性反推得出，系统未记录正常关机事件。";
            }

            if (session.SleepDuration is { } sleep && sleep > TimeSpan.Zero)
            {
                // Set after the lower-bound note, so for a session with both, the sleep breakdown
                // replaces the duration tooltip.
                row.Cells[2].ToolTipText =
                    $"运行时长（不含睡眠）：{CsvExporter.FormatDuration(session.ActiveDuration)}\n"
                    + $"含睡眠：{CsvExporter.FormatDuration(session.Duration)}\n"
                    + $"睡眠：{CsvExporter.FormatDuration(sleep)}（{session.SleepSegments.Count} 段）";
            }

            if (session.BootMode != BootMode.Unknown && session.BootMode != BootMode.Cold)
            {
                // Only unusual boot modes get an explanation on the start-time cell.
                row.Cells[0].ToolTipText = "启动类型：" + session.BootMode.ToDetail();
            }
        }
        grid.ResumeLayout();
    }

    private void BindEvents()
    {
        var grid = _gridEvents;
        grid.SuspendLayout();
        grid.Rows.Clear();
        _hoverRowIndex = -1;
        var sorted = SortedEvents();
        foreach (var record in sorted)
        {
            // Values go in column order; an empty user shows as SYSTEM.
            var rowIndex = grid.Rows.Add(
                record.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                record.Category,
                record.EventId.ToString(),
                record.Provider,
                string.IsNullOrEmpty(record.User) ? "SYSTEM" : record.User,
                record.Summary);
            var row = grid.Rows[rowIndex];
            row.Tag = record;
            // The description tooltip shows the full raw message, falling back to the short
            // summary when the raw text is blank.
            row.Cells[5].ToolTipText = string.IsNullOrWhiteSpace(record.RawMessage)
                ? record.Summary
                : record.RawMessage;
            ApplyRowAppearance(row, hover: false);
        }
        grid.ResumeLayout();
    }

    /// <summary>Colors a row: abnormal and current sessions get a soft tint, then hover. No per-cell paints.</summary>
    private static void ApplyRowAppearance(DataGridViewRow row, bool hover)
    {
        // The row's Tag decides the tint: an abnormal session or unexpected-shutdown event wins
        // over a current session. Plain rows get Color.Empty, so the grid's default and zebra
        // colors show through, and their selection color falls back to the grid's own.
        var style = row.DefaultCellStyle;
        Color backColor;
        Color selectionTone;
        bool abnormal;
        bool current;
        if (row.Tag is PowerSession session)
        {
            abnormal = session.IsUnexpected;
            current = session.IsCurrent;
        }
        else if (row.Tag is PowerEventRecord record)
        {
            abnormal = record.Kind == PowerEventKind.UnexpectedShutdown;
            current = false;
        }
        else
        {
            abnormal = false;
            current = false;
        }

        if (abnormal)
        {
            backColor = hover ? Theme.RowAbnormalHover : Theme.RowAbnormal;
            selectionTone = Theme.RowAbnormalSelected;
        }
        else if (current)
        {
            backColor = hover ? Theme.RowCurrentHover : Theme.RowCurrent;
            selectionTone = Theme.RowCurrentSelected;
        }
        else
        {
            backColor = hover ? Theme.RowHover : Color.Empty;
            selectionTone = Color.Empty;
        }

        style.BackColor = backColor;
        style.SelectionBackColor = selectionTone;
    }

    private void GridCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
    {
        // Ignores headers and repeated enters on the same row; the old row is reset before the new
        // one is tinted.
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.RowIndex == _hoverRowIndex) return;
        SetHoverRow(grid, _hoverRowIndex, hover: false);
        SetHoverRow(grid, e.RowIndex, hover: true);
        _hoverRowIndex = e.RowIndex;
    }

    private void GridCellMouseLeave(object? sender, DataGridViewCellEventArgs e)
    {
        if (sender is not DataGridView grid) return;
        // Leaving any cell clears the hover; entering the next cell sets it again.
        SetHoverRow(grid, _hoverRowIndex, hover: false);
        _hoverRowIndex = -1;
    }

    private static void SetHoverRow(DataGridView grid, int index, bool hover)
    {
        // The bounds check covers an index left over from the other grid or from rows removed
        // since.
        if (index < 0 || index >= grid.Rows.Count) return;
        ApplyRowAppearance(grid.Rows[index], hover);
    }

    private void UpdateTimeline()
    {
        var from = _dtFrom.Value.Date;
        // The timeline gets an exclusive end at midnight after the end day, unlike RefreshAsync's
        // inclusive 23:59:59.
        var to = _dtTo.Value.Date.AddDays(1);
        _timeline.SetData(FilteredSessions(), from, to);
    }

    private void UpdateChart()
    {
        _chart.SetData(FilteredSessions());
    }

    private void UpdateRowCount()
    {
        // The chart view has no grid, so it counts filtered sessions. For example, 12 of 40
        // sessions shown gives "显示 12 / 40 条", and a count equal to the total gives "共 40 条".
        var visible = _activeView switch
        {
            ViewEvents => _gridEvents.Rows.Count,
            ViewSessions => _gridSessions.Rows.Count,
            _ => FilteredSessions().Count,
        };
        var total = _activeView == ViewEvents ? _allRecords.Count : _sessions.Count;
        _lblRowCount.Text = visible == total
            ? $"共 {total} 条"
            : $"显示 {visible} / {total} 条";
    }

    /// <summary>Shows a centered hint when the current view has nothing to display.</summary>
    private void UpdateEmptyState()
    {
        // The chart view never shows the empty label, even with no data.
        var isEmpty = _activeView switch
        {
            ViewSessions => _gridSessions.Rows.Count == 0,
            ViewEvents => _gridEvents.Rows.Count == 0,
            _ => false,
        };
        _lblEmpty.Visible = isEmpty;
        if (!isEmpty) return;

        // Counts as filtered only through the keyword or a filter other than the first item; the
        // power-only checkbox is not considered.
        var filtered = !string.IsNullOrEmpty(Keyword) || _cboFilter.SelectedIndex > 0;
        _lblEmpty.Text = !_hasLoaded
            ? "正在读取系统事件日志…"
            : filtered
                ? "当前的搜索或筛选条件没有匹配到任何记录。\r\n\r\n可清空关键字或把「筛选」重置为「全部」。"
                : "所选时间范围内没有读取到开关机记录。\r\n\r\n可尝试扩大时间范围，或确认系统事件日志未被清理。";
        // Keep it above the grids.
        _lblEmpty.BringToFront();
    }

    private void UpdateStatistics()
    {
        // Statistics use all loaded sessions, not the filtered ones, so search and filters never
        // change the cards. Only sessions with start, end and duration count toward average and
        // maximum.
        var completedSessions = _sessions.Where(s => s.StartTime.HasValue && s.EndTime.HasValue && s.Duration.HasValue).ToList();
        var bootCount = _sessions.Count(s => s.StartTime.HasValue);
        // Clean shutdowns are counted by the exact type text that the grid shows.
        var cleanCount = _sessions.Count(s => s.ShutdownType == "正常关机");
        var unexpected = _sessions.Count(s => s.IsUnexpected);

        SetStat(StatBootCount, bootCount == 0 ? "—" : bootCount.ToString());
        SetStat(StatCleanCount, cleanCount == 0 ? "—" : cleanCount.ToString());
        // Unlike the other counts, zero unexpected shutdowns shows as "0" rather than a dash, and
        // any non-zero count turns red.
        SetStat(StatUnexpectedCount, unexpected.ToString());
        SetStatColor(StatUnexpectedCount, unexpected > 0 ? Theme.Red : Theme.TextPrimary);

        if (completedSessions.Count > 0)
        {
            // Average over ticks gives a double, cast back to whole ticks; sessions of 2 h and 4 h
            // give 3 h.
            var avg = TimeSpan.FromTicks((long)completedSessions.Average(s => s.Duration!.Value.Ticks));
            var max = completedSessions.Max(s => s.Duration!.Value);
            SetStat(StatAvgDuration, CsvExporter.FormatDuration(avg));
            SetStat(StatMaxDuration, CsvExporter.FormatDuration(max));
        }
        else
        {
            SetStat(StatAvgDuration, "—");
            SetStat(StatMaxDuration, "—");
        }

        var sleepTotal = TimeSpan.Zero;
        foreach (var session in _sessions)
        {
            if (session.SleepDuration is { } sleep && sleep > TimeSpan.Zero)
                sleepTotal += sleep;
        }
        SetStat(StatSleepTotal, sleepTotal == TimeSpan.Zero
            ? "—"
            : CsvExporter.FormatDuration(sleepTotal));

        // Latest known end among all sessions, shown as month-day and time.
        var lastOff = _sessions
            .Where(s => s.EndTime.HasValue)
            .Select(s => s.EndTime)
            .OrderByDescending(t => t)
            .FirstOrDefault();
        SetStat(StatLastOff, lastOff?.ToString("MM-dd HH:mm") ?? "—");

        var current = _sessions.FirstOrDefault(s => s.IsCurrent);
        var summary = new StringBuilder();
        summary.Append($"共 {bootCount} 次开机 · 正常关机 {cleanCount} 次 · 异常关机 {unexpected} 次");
        var reconstructed = _sessions.Count(s => s.EndTimeReconstructed);
        var lowerBound = _sessions.Count(s => s.EndTimeIsLowerBound);
        // Counts of ends taken from 6008 data or held as lower bounds; 2 and 1 give " · 结束时刻 反推 2
        // 次、下界 1 次".
        if (reconstructed > 0 || lowerBound > 0)
        {
            summary.Append(" · 结束时刻");
            if (reconstructed > 0) summary.Append($" 反推 {reconstructed} 次");
            if (lowerBound > 0) summary.Append($"{(reconstructed > 0 ? "、" : " ")}下界 {lowerBound} 次");
        }
        // Adds the running time of the current session when it has a duration.
        if (current is { Duration: not null })
        {
            summary.Append($" · 本次已运行 {CsvExporter.FormatDuration(current.Duration)}");
        }
        _summaryInfo = summary.ToString();
        UpdateStatusBar();
    }

    private void UpdateStatusBar()
    {
        // _statusMessage and _summaryInfo are set separately, so a notice message and the statistics
        // summary can both show.
        _lblStatus.Text = string.IsNullOrEmpty(_summaryInfo)
            ? _statusMessage
            : _statusMessage + "　|　" + _summaryInfo;
    }

    private void SetStat(string key, string value)
    {
        if (_statCards.TryGetValue(key, out var card)) card.Value = value;
    }

    private void SetStatColor(string key, Color color)
    {
        if (_statCards.TryGetValue(key, out var card)) card.ValueColor = color;
    }

    // -------------------------------------------------------------------------
    // Diagnostics & renewal
    // -------------------------------------------------------------------------

    internal void SetViewForDiagnostics(string view) => SwitchView(view);

    /// <summary>当前是否正在读取日志。</summary>
    internal bool IsBusyForDiagnostics => _busy;

    /// <summary>
    /// Applies a range preset and reloads the log.
    /// </summary>
    internal void RequestRangeForDiagnostics(int days)
    {
        // Leaves _usePreset as it is, unlike the quick-range handler.
        ApplyPreset(days);
        _ = RefreshAsync();
    }

    internal void SetFilterForDiagnostics(string filter)
    {
        // Looked up by item text in the list of the current view; unknown text leaves the filter
        // unchanged.
        var index = _cboFilter.Items.IndexOf(filter);
        if (index >= 0) _cboFilter.SelectedIndex = index;
    }

    /// <summary>
    /// 诊断用：输出日期控件的取值与可选范围，以及加载状态。
    /// </summary>
    internal string DumpRangeState()
    {
        return $"From={_dtFrom.Value:yyyy-MM-dd HH:mm:ss} To={_dtTo.Value:yyyy-MM-dd HH:mm:ss} "
            + $"Min={_dtFrom.MinDate:yyyy-MM-dd} Max={_dtFrom.MaxDate:yyyy-MM-dd} "
            + $"QuickIndex={_quickRange.SelectedIndex} HasLoaded={_hasLoaded} Busy={_busy} Sessions={_sessions.Count}";
    }

    /// <summary>
    /// Diagnostic hook: dumps the form's size, view state and control tree as text.
    /// </summary>
    internal string DumpLayout()
    {
        // Dumps the form's size and font, then the control tree up to six levels deep (depth 0 to
        // 5), with each control's text cut to 20 characters.
        var sb = new StringBuilder();

        void Dump(Control.ControlCollection children, int depth)
        {
            foreach (Control child in children)
            {
                sb.Append(' ', depth * 2)
                    .Append(child.GetType().Name)
                    .Append(" Bounds=").Append(child.Bounds)
                    .Append(" Dock=").Append(child.Dock)
                    .Append(" Visible=").Append(child.Visible)
                    .Append(" Text=\"").Append(child.Text.Length > 20 ? child.Text[..20] : child.Text).Append('"')
                    .AppendLine();
                if (depth < 5) Dump(child.Controls, depth + 1);
            }
        }

        sb.AppendLine($"Form ClientSize={ClientSize.Width}x{ClientSize.Height} Bounds={Bounds.Width}x{Bounds.Height} DeviceDpi={this.ScreenDpi()} AutoScaleMode={AutoScaleMode}");
        sb.AppendLine($"Font={Font.Name} {Font.SizeInPoints}pt View={_activeView} Filter={_cboFilter.SelectedItem} Keyword=\"{Keyword}\"");
        sb.AppendLine($"Sessions={_sessions.Count} Records={_allRecords.Count} VisibleSessions={_gridSessions.Rows.Count} VisibleEvents={_gridEvents.Rows.Count}");
        Dump(Controls, 0);
        return sb.ToString();
    }

    // -------------------------------------------------------------------------
    // Details, copy, export
    // -------------------------------------------------------------------------

    private void GridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Double-clicking the header row is ignored.
        if (sender is not DataGridView grid || e.RowIndex < 0) return;
        ShowDetails(grid.Rows[e.RowIndex]);
    }

    private void ShowDetails(DataGridViewRow? row)
    {
        // Rows without a session or record tag show nothing.
        if (row?.Tag == null) return;

        string title;
        var sb = new StringBuilder();
        if (row.Tag is PowerEventRecord record)
        {
            title = $"事件详情 — {record.Category}（ID {record.EventId}）";
            // Ideographic spaces pad the short labels so the colons line up in the dialog.
            sb.AppendLine($"时间\u3000\u3000\u3000：{record.Time:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"类别\u3000\u3000\u3000：{record.Category}");
            sb.AppendLine($"事件 ID\u3000 ：{record.EventId}");
            sb.AppendLine($"来源\u3000\u3000\u3000：{record.Provider}");
            sb.AppendLine($"用户\u3000\u3000\u3000：{(string.IsNullOrEmpty(record.User) ? "SYSTEM" : record.User)}");
            sb.AppendLine($"日志\u3000\u3000\u3000：{record.LogName}");
            if (record.ReportedShutdownTime.HasValue)
            {
                sb.AppendLine($"申报关机\u3000：{record.ReportedShutdownTime.Value:yyyy-MM-dd HH:mm:ss}（事件 6008 属性）");
            }
            if (record.BugcheckCode is { } bugcheck)
            {
                // The bugcheck code is printed as eight hexadecimal digits.
                sb.AppendLine($"Bugcheck\u3000：0x{bugcheck:X8}");
            }
            if (record.PowerButtonTime.HasValue)
            {
                sb.AppendLine($"电源键时刻：{record.PowerButtonTime.Value:yyyy-MM-dd HH:mm:ss}");
            }
            sb.AppendLine();
            sb.AppendLine("简要描述：");
            sb.AppendLine(record.Summary);
            sb.AppendLine();
            sb.AppendLine("系统日志原始内容：");
            // Events whose message resource cannot be loaded get a placeholder instead of a blank
            // section.
            sb.AppendLine(string.IsNullOrWhiteSpace(record.RawMessage) ? "（该事件的描述资源不可用）" : record.RawMessage);
        }
        else if (row.Tag is PowerSession session)
        {
            title = "会话详情";
            var end = session.EndTime.HasValue
                ? CsvExporter.FormatTime(session.EndTime)
                  + (session.EndTimeIsLowerBound ? "（下界，实际关机只会更晚）"
                     : session.EndTimeReconstructed ? "（由 6008 事件反推）" : string.Empty)
                : session.IsCurrent ? "运行中" : "未知";
            // Shows Duration, while the grid column shows ActiveDuration; the "≥ " prefix and "未知"
            // follow the same rules as the grid.
            var duration = CsvExporter.FormatDuration(session.Duration);
            if (duration.Length == 0)
                duration = "未知";
            else if (session.EndTimeIsLowerBound)
                duration = "≥ " + duration;

            sb.AppendLine($"开机时间：{CsvExporter.FormatTime(session.StartTime)}");
            sb.AppendLine($"关机时间：{end}");
            sb.AppendLine($"运行时长：{duration}");
            sb.AppendLine($"关机类型：{session.ShutdownType}");
            sb.AppendLine();
            sb.AppendLine(session.Note);
        }
        else
        {
            return;
        }

        ShowTextDialog(title, sb.ToString());
    }

    /// <summary>Builds a read-only text dialog with a themed scroll bar kept in step with the text box.</summary>
    internal Form BuildTextDialog(string title, string content)
    {
        // A read-only text box without native scroll bars, paired with a themed bar; both use a
        // pixel offset equal to line index times line height.
        var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(660, 460),
            MinimumSize = new Size(460, 320),
            Font = Theme.Body,
            BackColor = Theme.Surface,
            Icon = AppIcon.Value,
            ShowIcon = true,
            MinimizeBox = false,
        };

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.None,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.SurfaceMuted,
            ForeColor = Theme.TextPrimary,
            Font = Theme.Body,
            Text = content.Replace("\n", Environment.NewLine),
            WordWrap = true,
            HideSelection = false,
            Margin = Padding.Empty,
        };

        var bar = new ThemedScrollBar { Dock = DockStyle.Right, Visible = false };
        // The line height is measured once and cached, and syncing stops the bar and the box from
        // updating each other in a loop.
        var lineHeight = 0;
        var syncing = false;

        int LineHeight()
        {
            if (lineHeight == 0)
            {
                using var graphics = box.CreateGraphics();
                // The measured height of "Mg" stands in for one display line.
                lineHeight = TextRenderer.MeasureText(graphics, "Mg", box.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height;
            }
            return lineHeight;
        }

        void UpdateScrollBar()
        {
            if (!box.IsHandleCreated) return;

            var line = LineHeight();
            // GetLineFromCharIndex counts wrapped display lines. For 40 lines of 20 px against a
            // 400-px viewport, contentHeight is 800, so the bar shows with Maximum 800, Viewport
            // 400 and LargeChange 380.
            var contentHeight = (box.GetLineFromCharIndex(box.TextLength) + 1) * line;
            var viewport = box.ClientSize.Height;
            if (contentHeight <= viewport)
            {
                // When everything fits again, the bar is hidden and the text returns to the top so
                // no lines stay hidden above.
                if (bar.Visible)
                {
                    bar.Visible = false;
                    box.SelectionStart = 0;
                    box.ScrollToCaret();
                }
                return;
            }

            bar.Visible = true;
            bar.Maximum = contentHeight;
            bar.Viewport = viewport;
            bar.SmallChange = line;
            bar.LargeChange = Math.Max(line, viewport - line);
            // Keeps the value within Maximum − Viewport after a resize; in the 800/400 example the
            // value is capped at 400.
            if (bar.Value > bar.Maximum - bar.Viewport)
                bar.Value = Math.Max(0, bar.Maximum - bar.Viewport);
        }

        void ScrollBoxTo(int offset)
        {
            var line = LineHeight();
            var lastLine = box.GetLineFromCharIndex(box.TextLength);
            // The offset becomes a line number by rounding to nearest even: offset 130 with 20-px
            // lines gives 6.5, which rounds to 6; the result is then clamped to the last line.
            var target = (int)Math.Round((double)offset / line);
            target = Math.Max(0, Math.Min(lastLine, target));
            var charIndex = box.GetFirstCharIndexFromLine(target);
            if (charIndex < 0) charIndex = 0;
            // Moving the caret to the line's first character and scrolling to it is how the box is
            // moved to that line.
            box.SelectionStart = charIndex;
            box.SelectionLength = 0;
            box.ScrollToCaret();
        }

        void SyncBarFromBox()
        {
            if (syncing || !bar.Visible || !box.IsHandleCreated) return;
            syncing = true;
            try
            {
                // The character at (1,1) is the first visible one; its line times the line height
                // gives the bar position, clamped to the bar's range.
                var topChar = box.GetCharIndexFromPosition(new Point(1, 1));
                var offset = box.GetLineFromCharIndex(topChar) * LineHeight();
                var maxOffset = Math.Max(0, bar.Maximum - bar.Viewport);
                bar.Value = Math.Max(0, Math.Min(maxOffset, offset));
            }
            finally
            {
                syncing = false;
            }
        }

        // Scrolling the bar moves the box; the flag stops the box's follow-up events from moving
        // the bar back.
        bar.Scroll += (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            try
            {
                ScrollBoxTo(bar.Value);
            }
            finally
            {
                syncing = false;
            }
        };
        // The bar is resynced after keys, clicks and focus, which can all move the caret and so
        // the visible text.
        box.KeyUp += (_, _) => SyncBarFromBox();
        box.MouseDown += (_, _) => SyncBarFromBox();
        box.Enter += (_, _) => SyncBarFromBox();
        // The wheel drives the themed bar; marking it handled keeps the box from also scrolling
        // itself.
        box.MouseWheel += (_, e) =>
        {
            bar.ScrollByWheel(e.Delta);
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        };
        box.Resize += (_, _) => UpdateScrollBar();
        dialog.Resize += (_, _) => UpdateScrollBar();

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Theme.Surface };
        body.Controls.Add(bar);
        body.Controls.Add(box);
        body.Resize += (_, _) => UpdateScrollBar();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.Surface };
        var close = new RoundedButton
        {
            Text = "关闭",
            Variant = ButtonVariant.Primary,
            Size = new Size(92, 34),
            SurroundColor = Theme.Surface,
            DialogResult = DialogResult.OK,
        };
        // Kept 108 px from the footer's right edge, and moved again on each footer resize.
        close.Location = new Point(footer.Width - 108, 12);
        footer.Controls.Add(close);
        footer.Resize += (_, _) => close.Location = new Point(footer.Width - 108, 12);

        dialog.Controls.Add(body);
        dialog.Controls.Add(footer);
        // Enter and Esc both close the dialog through the same button.
        dialog.AcceptButton = close;
        dialog.CancelButton = close;
        dialog.Shown += (_, _) =>
        {
            // The first scroll bar calculation waits until Shown, because UpdateScrollBar needs
            // the box's handle.
            UpdateScrollBar();
            box.SelectionLength = 0;
            dialog.ActiveControl = close;
        };
        return dialog;
    }

    private void ShowTextDialog(string title, string content)
    {
        using var dialog = BuildTextDialog(title, content);
        dialog.ShowDialog(this);
    }

    private void CopySelection(DataGridView grid)
    {
        if (grid.SelectedRows.Count == 0) return;

        var sb = new StringBuilder();
        // SelectedRows follows the order of selection, so rows are sorted by index to copy in
        // displayed order.
        var rows = grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
        // A header line is added only when more than one row is copied.
        if (rows.Count > 1)
        {
            var headers = grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText);
            sb.AppendLine(string.Join('\t', headers));
        }
        foreach (var row in rows)
        {
            // Raw cell values are copied, not formatted ones, so cells shown as a dash copy as
            // empty text.
            var cells = row.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? string.Empty);
            sb.AppendLine(string.Join('\t', cells));
        }

        try
        {
            Clipboard.SetText(sb.ToString());
            _statusMessage = $"已复制 {rows.Count} 行到剪贴板";
            UpdateStatusBar();
        }
        catch (ExternalException ex)
        {
            _statusMessage = "复制失败：" + ex.Message;
            UpdateStatusBar();
        }
    }

    private void ExportCurrentView()
    {
        // Both lists are filtered, but neither is sorted like the grid: sessions come in
        // start-time order and events in the order the reader returned them.
        var sessions = FilteredSessions();
        var events = FilteredEvents();
        // Only the events view exports events; the sessions and chart views both export sessions.
        var exportEvents = _activeView == ViewEvents;
        if (exportEvents ? events.Count == 0 : sessions.Count == 0)
        {
            MessageBox.Show(this, "当前视图没有可导出的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var kind = exportEvents ? "事件明细" : "开关机会话";
        // The default file name combines view kind, machine name and a timestamp to the second.
        var fileName = $"{kind}_{Environment.MachineName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
            FileName = fileName,
            Title = "导出为 CSV",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            if (exportEvents)
                CsvExporter.ExportEvents(dialog.FileName, events);
            else
                CsvExporter.ExportSessions(dialog.FileName, sessions);

            _statusMessage = "已导出：" + dialog.FileName;
            UpdateStatusBar();

            if (MessageBox.Show(this, "导出完成。\r\n\r\n是否打开所在文件夹？", "导出成功",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // Explorer opens the folder with the exported file selected.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dialog.FileName + "\"")
                {
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "导出失败：\r\n\r\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>打开建议窗口；以体验授权进入时拦下来，并能说明为什么不可用。</summary>
    private void OpenFeedback()
    {
        // Checked before the e-mail, so trial users get the trial message, not a request for a
        // sender address.
        if (_trialActive)
        {
            MessageBox.Show(this,
                "意见反馈需要持有有效授权，试用期内暂不可用。\r\n\r\n激活后即可提交建议，管理员会通过邮件回复你。",
                "意见反馈", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Replies go to the configured sender address; without a plausible one no dialog opens.
        var email = ResolveFeedbackEmail();
        if (email == null)
        {
            MessageBox.Show(this,
                "提交建议需要有一个可收信的联系邮箱，管理员会通过它回复你。\r\n\r\n"
                + "请先在「设置」中填写发件人邮箱后再提交建议。",
                "意见反馈", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The license gate is disposed once the dialog closes.
        using var gate = new LicenseGate();
        using var dialog = new FeedbackForm(gate, email);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// 反馈的联系邮箱取用户设置的发件人邮箱，回复会发到这个地址上。
    /// 返回 null 表示拿不到一个可用的邮箱。
    /// </summary>
    private string? ResolveFeedbackEmail()
    {
        var sender = _mail.Sender.Trim();
        if (LooksLikeEmail(sender)) return sender;
        return null;
    }

    private static bool LooksLikeEmail(string value)
    {
        var at = value.IndexOf('@');
        var dot = value.LastIndexOf('.');
        return at > 0 && at == value.LastIndexOf('@')
            && dot > at + 1 && dot < value.Length - 1
            && !value.Any(char.IsWhiteSpace);
    }

    // -------------------------------------------------------------------------
    // Tutorial guide
    // -------------------------------------------------------------------------

    private TutorialForm? _tutorial;

    /// <summary>
    /// The client-area rectangle of the control for a guide step, used by the
    /// tutorial to spotlight the matching part of the real UI.
    /// Empty when that control is currently hidden or unavailable.
    /// </summary>
    internal Rectangle TutorialRegionFor(string key)
    {
        // Each region is converted from the owning control's screen rectangle into this form's
        // client coordinates, so the tutorial overlay can draw over the form.
        switch (key)
        {
            case "brandbar":
                {
                    // 覆盖本机信息所在的整条品牌栏。
                    var brandBar = _lblMachine.Parent;
                    return brandBar == null ? Rectangle.Empty
                        : RectangleToClient(brandBar.RectangleToScreen(brandBar.ClientRectangle));
                }
            case "toolbar":
                {
                    // Only the left part of the toolbar, up to 16 px past the quick-range control;
                    // the action buttons are left out.
                    var panel = _quickRange.Parent;
                    return panel == null ? Rectangle.Empty
                        : RectangleToClient(panel.RectangleToScreen(new Rectangle(0, 0, _quickRange.Right + 16, panel.ClientSize.Height)));
                }
            case "stats":
                {
                    // The stats region is the parent row of the boot-count card, so it exists only
                    // once the cards are built.
                    if (!_statCards.TryGetValue(StatBootCount, out var card)) return Rectangle.Empty;
                    var row = card.Parent;
                    return row == null ? Rectangle.Empty
                        : RectangleToClient(row.RectangleToScreen(row.ClientRectangle));
                }
            case "contentbar":
                {
                    var header = _viewSwitch.Parent;
                    return header == null ? Rectangle.Empty
                        : RectangleToClient(header.RectangleToScreen(new Rectangle(0, 0, _search.Right + 16, header.ClientSize.Height)));
                }
            default:
                return Rectangle.Empty;
        }
    }

    // -------------------------------------------------------------------------
    // View & filtering
    // -------------------------------------------------------------------------

    private void SwitchView(string view)
    {
        // Unknown strings, such as a changed saved value, fall back to the sessions view.
        _activeView = view switch
        {
            ViewChart => ViewChart,
            ViewEvents => ViewEvents,
            _ => ViewSessions,
        };

        var showSessions = _activeView == ViewSessions;
        var showChart = _activeView == ViewChart;
        var showEvents = _activeView == ViewEvents;

        _gridSessions.Visible = showSessions;
        _chart.Visible = showChart;
        _gridEvents.Visible = showEvents;
        // The timeline shows in both the sessions and the chart views; the power-only checkbox
        // appears only with the events grid.
        _timeline.Visible = showSessions || showChart;
        _chkPowerOnly.Visible = showEvents;

        // The segment index is set under suppression so its change handler does not call
        // SwitchView again.
        _suppressViewEvents = true;
        try
        {
            _viewSwitch.SelectedIndex = _activeView switch
            {
                ViewChart => 1,
                ViewEvents => 2,
                _ => 0,
            };
        }
        finally
        {
            _suppressViewEvents = false;
        }

        // The filter list depends on the view, so it is rebuilt before binding.
        RebuildFilterItems();
        ApplyFiltersAndBind();
    }

    private void RebuildFilterItems()
    {
        _suppressFilterEvents = true;
        try
        {
            // A previous selection is kept if the new list holds it: "全部" always survives, while
            // "异常关机" from the sessions view is missing from the event list and resets to index 0.
            var previous = _cboFilter.SelectedItem as string;
            _cboFilter.Items.Clear();
            if (_activeView == ViewEvents)
            {
                _cboFilter.Items.AddRange([FilterAll, "开机", "关机", "异常", "指令", "电源", "信息"]);
            }
            else
            {
                _cboFilter.Items.AddRange([FilterAll, "正常关机", "异常关机", "运行中"]);
            }
            var index = previous == null ? -1 : _cboFilter.Items.IndexOf(previous);
            _cboFilter.SelectedIndex = index >= 0 ? index : 0;
        }
        finally
        {
            _suppressFilterEvents = false;
        }
    }

    /// <summary>
    /// One combo box serves both views, so the session filter applies only outside the events view
    /// and the category filter only inside it.
    /// </summary>
    private string SessionTypeFilter => _activeView == ViewEvents
        ? FilterAll
        : _cboFilter.SelectedItem as string ?? FilterAll;

    private string EventCategoryFilter => _activeView == ViewEvents
        ? _cboFilter.SelectedItem as string ?? FilterAll
        : FilterAll;

    /// <summary>
    /// Trimmed, so a search of only spaces counts as no keyword.
    /// </summary>
    private string Keyword => _search.QueryText.Trim();

    private List<PowerSession> FilteredSessions()
    {
        IEnumerable<PowerSession> query = _sessions;

        var typeFilter = SessionTypeFilter;
        if (typeFilter != FilterAll)
        {
            query = query.Where(s => s.ShutdownType == typeFilter);
        }

        var keyword = Keyword;
        if (keyword.Length > 0)
        {
            query = query.Where(s => SessionMatches(s, keyword));
        }

        // Sessions with no start sort by their end; those with neither sort first.
        return query.OrderBy(s => s.StartTime ?? s.EndTime ?? DateTime.MinValue).ToList();
    }

    private List<PowerEventRecord> FilteredEvents()
    {
        IEnumerable<PowerEventRecord> query = _allRecords;

        if (_chkPowerOnly.Checked)
        {
            // The checkbox's filter stays in force in every view; only the events list uses it.
            query = query.Where(r => r.Kind.IsPowerCycleEvent());
        }

        var category = EventCategoryFilter;
        if (category != FilterAll)
        {
            query = query.Where(r => r.Category == category);
        }

        var keyword = Keyword;
        if (keyword.Length > 0)
        {
            query = query.Where(r => EventMatches(r, keyword));
        }

        // No reordering here; SortedEvents applies the column order.
        return query.ToList();
    }

    private static bool SessionMatches(PowerSession session, string keyword)
    {
        // A case-insensitive substring match over note, type, formatted times and the total
        // Duration text.
        return Contains(session.Note, keyword)
               || Contains(session.ShutdownType, keyword)
               || Contains(session.StartTime, keyword)
               || Contains(session.EndTime, keyword)
               || Contains(CsvExporter.FormatDuration(session.Duration), keyword);
    }

    private static bool EventMatches(PowerEventRecord record, string keyword)
    {
        return Contains(record.Summary, keyword)
               || Contains(record.Category, keyword)
               || Contains(record.Provider, keyword)
               || Contains(record.User, keyword)
               || Contains(record.EventId.ToString(), keyword)
               || Contains(record.Time, keyword);
    }

    private static bool Contains(string? text, string keyword) =>
        !string.IsNullOrEmpty(text) && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Times are matched in the same pattern the grids show, so a partial time such as "08:3"
    /// matches what the user sees.
    /// </summary>
    private static bool Contains(DateTime? moment, string keyword) =>
        moment.HasValue && Contains(moment.Value.ToString("yyyy-MM-dd HH:mm:ss"), keyword);

    private void ApplyFiltersAndBind()
    {
        // Both grids are rebuilt whatever the view, so switching views never shows stale rows.
        BindSessions();
        BindEvents();
        UpdateTimeline();
        UpdateChart();
        UpdateRowCount();
        UpdateEmptyState();
    }

    // -------------------------------------------------------------------------
    // Column sorting
    // -------------------------------------------------------------------------

    private void SessionHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // -1 means a click outside a real column; clicking the same column again flips the
        // direction, and a new column starts ascending.
        if (e.ColumnIndex < 0) return;
        if (_sessionSortColumn == e.ColumnIndex) _sessionSortAscending = !_sessionSortAscending;
        else { _sessionSortColumn = e.ColumnIndex; _sessionSortAscending = true; }

        ApplySortGlyph(_gridSessions, _sessionSortColumn, _sessionSortAscending);
        BindSessions();
    }

    private void EventHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0) return;
        if (_eventSortColumn == e.ColumnIndex) _eventSortAscending = !_eventSortAscending;
        else { _eventSortColumn = e.ColumnIndex; _eventSortAscending = true; }

        ApplySortGlyph(_gridEvents, _eventSortColumn, _eventSortAscending);
        BindEvents();
    }

    private List<PowerSession> SortedSessions()
    {
        var items = FilteredSessions();
        // Missing starts sort as earliest, missing ends as latest so running sessions come last
        // when ascending, and missing durations as earliest. Indexes 4 and 5 both sort by Note,
        // and stable ordering keeps ties in start-time order.
        return _sessionSortColumn switch
        {
            0 => OrderBy(items, s => s.StartTime ?? DateTime.MinValue, _sessionSortAscending),
            1 => OrderBy(items, s => s.EndTime ?? DateTime.MaxValue, _sessionSortAscending),
            2 => OrderBy(items, s => s.ActiveDuration ?? TimeSpan.MinValue, _sessionSortAscending),
            3 => OrderBy(items, s => s.ShutdownType, _sessionSortAscending),
            _ => OrderBy(items, s => s.Note, _sessionSortAscending),
        };
    }

    private List<PowerEventRecord> SortedEvents()
    {
        var items = FilteredEvents();
        // Column 5 and any higher index sort by summary.
        return _eventSortColumn switch
        {
            0 => OrderBy(items, r => r.Time, _eventSortAscending),
            1 => OrderBy(items, r => r.Category, _eventSortAscending),
            2 => OrderBy(items, r => r.EventId, _eventSortAscending),
            3 => OrderBy(items, r => r.Provider, _eventSortAscending),
            4 => OrderBy(items, r => r.User, _eventSortAscending),
            _ => OrderBy(items, r => r.Summary, _eventSortAscending),
        };
    }

    /// <summary>
    /// LINQ ordering is stable, so equal keys keep the order of the filtered list; null strings
    /// sort first with the default comparer.
    /// </summary>
    private static List<T> OrderBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> selector, bool ascending)
        where TKey : IComparable<TKey>
    {
        return ascending
            ? source.OrderBy(selector).ToList()
            : source.OrderByDescending(selector).ToList();
    }

    // -------------------------------------------------------------------------
    // Settings persistence
    // -------------------------------------------------------------------------

    private void ApplySettings(AppSettings settings)
    {
        // Filter events stay suppressed for the whole restore, and a single bind runs at the end.
        _suppressFilterEvents = true;
        try
        {
            if (settings.UsePreset)
            {
                _usePreset = true;
                // A preset range is clamped to at most 3650 days, with 0 still meaning the full
                // span.
                ApplyPreset(Math.Clamp(settings.RangeDays, 0, 3650));
            }
            else if (TryParseDate(settings.From, out var from) && TryParseDate(settings.To, out var to) && from <= to)
            {
                _usePreset = false;
                _suppressDateEvents = true;
                try
                {
                    // Clamped into the pickers' span, since a DateTimePicker throws when Value is
                    // set outside MinDate and MaxDate.
                    _dtFrom.Value = ClampToRange(from);
                    _dtTo.Value = ClampToRange(to);
                }
                finally
                {
                    _suppressDateEvents = false;
                }
            }
            else
            {
                _usePreset = true;
                ApplyPreset(Math.Clamp(settings.RangeDays, 1, 3650));
            }

            _chkPowerOnly.Checked = settings.PowerOnly;
            _search.QueryText = settings.Keyword ?? string.Empty;
            _lastRenewalReminderDate = settings.LastRenewalReminderDate;
            _lastTrialReminderDate = settings.LastTrialReminderDate;
            _onboarded = settings.Onboarded;
            _mail = settings.Mail ?? new MailConfig();
            // Each config is normalized after loading, so values from an older or hand-edited file
            // are brought into shape before use.
            _mail.Normalize();
            _im = settings.Im ?? new ImConfig();
            _im.Normalize();
            _notifyPolicy = settings.Notify ?? new NotifyPolicy();
            _notifyPolicy.Normalize();
            _notificationsPaused = settings.NotificationsPaused;
            _lastPublicIp = settings.LastPublicIp;
            _silentStart = settings.SilentStart;

            // Reflect the registry state (authoritative): a manual change or a failed write during an
            // update should not leave the setting out of sync with the actual registry, and the launch
            // command is then rewritten with the executable path as of this run.
            _autoStart = AutoStart.IsEnabled();
            if (_autoStart) AutoStart.EnsureCommandLine();

            // Switching first builds the filter list for the saved view, so the saved filter text
            // is looked up in the right list.
            SwitchView(settings.View);

            var filterIndex = settings.Filter == null
                ? -1
                : _cboFilter.Items.IndexOf(settings.Filter);
            if (filterIndex >= 0) _cboFilter.SelectedIndex = filterIndex;

            // Weights are applied after the columns exist, matched by header text.
            ApplyColumnWeights(_gridSessions, settings.SessionWeights);
            ApplyColumnWeights(_gridEvents, settings.EventWeights);
        }
        finally
        {
            _suppressFilterEvents = false;
        }
        // Runs after suppression ends; it sets its own flag while it picks the segment.
        SyncQuickRangeSelection();

        RestoreWindow(settings);
        // Binds once with all restored settings; _hasLoaded is still false, so the empty label
        // shows the reading text.
        ApplyFiltersAndBind();
    }

    private void PersistSettings()
    {
        // RestoreBounds is used when minimized or maximized, so the saved size is always the
        // normal window size.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        var settings = new AppSettings
        {
            RangeDays = _dtFrom.Value.Date == _dtFrom.MinDate.Date ? 0 : Math.Max(1, (int)(_dtTo.Value.Date - _dtFrom.Value.Date).TotalDays),
            UsePreset = _usePreset,
            From = _usePreset ? null : _dtFrom.Value.ToString("yyyy-MM-dd"),
            To = _usePreset ? null : _dtTo.Value.ToString("yyyy-MM-dd"),
            View = _activeView,
            PowerOnly = _chkPowerOnly.Checked,
            Keyword = Keyword,
            Filter = _cboFilter.SelectedItem as string ?? FilterAll,
            WindowX = bounds.X,
            WindowY = bounds.Y,
            WindowWidth = bounds.Width,
            WindowHeight = bounds.Height,
            Maximized = WindowState == FormWindowState.Maximized,
            LastRenewalReminderDate = _lastRenewalReminderDate,
            LastTrialReminderDate = _lastTrialReminderDate,
            Onboarded = _onboarded,
            Mail = _mail,
            Im = _im,
            Notify = _notifyPolicy,
            NotificationsPaused = _notificationsPaused,
            LastPublicIp = _lastPublicIp,
            SilentStart = _silentStart,
            SessionWeights = CaptureWeights(_gridSessions),
            EventWeights = CaptureWeights(_gridEvents),
        };
        settings.Save();
    }

    private void RestoreWindow(AppSettings settings)
    {
        // Saved bounds are used only if at least 900×600 and touching the working area of some
        // screen; otherwise the window stays centered.
        if (settings.WindowWidth >= 900 && settings.WindowHeight >= 600)
        {
            var bounds = new Rectangle(settings.WindowX, settings.WindowY, settings.WindowWidth, settings.WindowHeight);
            var visible = Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
            if (visible)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
            }
        }
        // Maximized is applied after the bounds, so restoring later returns to the saved normal
        // size.
        if (settings.Maximized) WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// Invariant culture, so dates written by PersistSettings parse the same under any regional
    /// setting.
    /// </summary>
    private static bool TryParseDate(string? text, out DateTime value) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    private DateTime ClampToRange(DateTime value)
    {
        // Uses the start picker's minimum and the end picker's maximum, which ConfigureDatePicker
        // sets to the same values for both.
        if (value < _dtFrom.MinDate) return _dtFrom.MinDate;
        return value > _dtTo.MaxDate ? _dtTo.MaxDate : value;
    }

    private static Dictionary<string, float> CaptureWeights(DataGridView grid)
    {
        // Weights are keyed by header text, so renaming a header drops that column's saved width.
        return grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.FillWeight > 0)
            .ToDictionary(c => c.HeaderText, c => c.FillWeight);
    }

    private static void ApplyColumnWeights(DataGridView grid, Dictionary<string, float> weights)
    {
        if (weights.Count == 0) return;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Only positive weights up to 65535 are applied; other saved values leave the column's
            // default weight.
            if (weights.TryGetValue(column.HeaderText, out var weight) && weight > 0 && weight <= 65535)
            {
                column.FillWeight = weight;
            }
        }
    }

    // -------------------------------------------------------------------------
    // Range presets
    // -------------------------------------------------------------------------

    private void ApplyPreset(int days)
    {
        // The maximum follows the date, so a window left open past midnight still reaches today;
        // raising it changes neither value.
        _dtFrom.MaxDate = _dtTo.MaxDate = DateTime.Today;
        // Zero or less selects the whole span the pickers allow; both pickers are set under
        // _suppressDateEvents so no refresh starts here.
        if (days <= 0)
        {
            // "全部" — span as wide as the range control itself allows.
            _suppressDateEvents = true;
            try
            {
                _dtFrom.Value = _dtFrom.MinDate;
                _dtTo.Value = _dtTo.MaxDate;
            }
            finally
            {
                _suppressDateEvents = false;
            }
        }
        else
        {
            var today = DateTime.Today;
            _suppressDateEvents = true;
            try
            {
                _dtTo.Value = today;
                // One day means today alone; 30 days sets the start to today minus 30, which
                // includes both end days.
                _dtFrom.Value = days <= 1 ? today : today.AddDays(-days);
            }
            finally
            {
                _suppressDateEvents = false;
            }
        }

        // The quick-range segment is updated to match the new dates.
        SyncQuickRangeSelection();
    }

    /// <summary>Highlights the segment that matches the current From/To bounds.</summary>
    private void SyncQuickRangeSelection()
    {
        _suppressViewEvents = true;
        try
        {
            var index = -1;
            for (var i = 0; i < RangePresets.Length; i++)
            {
                var days = RangePresets[i].Days;
                // "全部" matches on the start date alone; other presets need the end to be today and
                // the start to be the computed date. The first match wins, and -1 means a custom
                // range.
                var match = days <= 0
                    ? _dtFrom.Value.Date == _dtFrom.MinDate.Date
                    : _dtTo.Value.Date == DateTime.Today
                      && _dtFrom.Value.Date == (days <= 1 ? DateTime.Today : DateTime.Today.AddDays(-days));
                if (match)
                {
                    index = i;
                    break;
                }
            }
            _quickRange.SelectedIndex = index;
        }
        finally
        {
            _suppressViewEvents = false;
        }
    }

    // -------------------------------------------------------------------------
    // Subscription renewal
    // -------------------------------------------------------------------------

    internal static bool SuppressRenewalReminder { get; set; }

    /// <summary>Reads the stored subscription and refreshes the toolbar indicator and renew button.</summary>
    internal void RefreshSubscriptionStatus()
    {
        // The stored credential is read once and feeds both the subscription and the trial labels.
        var stored = LicenseGate.LoadCredential();
        _subscription = SubscriptionInfo.From(stored);
        ApplySubscriptionLabel(_subscription);
        ApplyTrialLabel(TrialState.Evaluate(stored, DateTime.Now));
    }

    internal void ShowSubscriptionForDiagnostics(SubscriptionInfo? info)
    {
        _subscription = info;
        ApplySubscriptionLabel(info);
    }

    internal void ShowTrialForDiagnostics(TrialStatus? trial) => ApplyTrialLabel(trial);

    private void ApplySubscriptionLabel(SubscriptionInfo? info)
    {
        // With no subscription, both the label and the renew button are hidden.
        _btnRenew.Visible = info != null;
        _lblSubscription.Visible = info != null;
        if (info == null) return;

        // Red once expired, amber while a reminder is due, otherwise the normal secondary color.
        _lblSubscription.ForeColor = info.IsExpired
            ? Theme.Red
            : info.NeedsReminder ? Theme.Amber : Theme.TextSecondary;
        _lblSubscription.Text = $"订阅到期：{info.ExpireLocal:yyyy-MM-dd}（{info.DescribeRemaining()}）";
        _btnRenew.Variant = info.NeedsReminder ? ButtonVariant.Primary : ButtonVariant.Secondary;
        _btnRenew.Invalidate();
    }

    private void ApplyTrialLabel(TrialStatus? trial)
    {
        // Also sets the flag read by onboarding and by the feedback button.
        _trialActive = trial is { IsActive: true };
        _lblTrial.Visible = _trialActive;
        // 试用期间不可提交反馈。
        _btnFeedback.Enabled = !_trialActive;
        if (trial is not { IsActive: true }) return;

        // A trial with zero or fewer days left shows a red "expires today" prompt instead of a
        // count.
        _lblTrial.ForeColor = trial.DaysRemaining <= 0
            ? Theme.Red
            : trial.NeedsReminder ? Theme.Amber : Theme.TextSecondary;
        _lblTrial.Text = trial.DaysRemaining <= 0
            ? "免费试用今天到期，点击激活"
            : $"免费试用剩余 {trial.DaysRemaining} 天";
    }

    /// <summary>订阅需要续费时，每天最多提醒一次。</summary>
    private void MaybePromptRenewal()
    {
        if (SuppressRenewalReminder) return;

        var info = _subscription;
        if (info == null || !info.NeedsReminder) return;

        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // A reminder already shown today is skipped.
        if (string.Equals(_lastRenewalReminderDate, today, StringComparison.Ordinal)) return;

        // Recorded and saved before the dialog opens, so the reminder counts as shown even if the
        // app exits while it is open.
        _lastRenewalReminderDate = today;
        PersistSettings();

        using var reminder = new RenewalReminderForm(info);
        reminder.ShowDialog(this);
        // The dialog only reports the user's choice; the renewal window opens after it closes.
        if (reminder.ActionRequested) OpenRenewalWindow();
    }

    /// <summary>
    /// 免费试用临近到期时，每天最多提醒一次，并可直接转到激活。
    /// </summary>
    private void MaybePromptTrialReminder()
    {
        if (SuppressRenewalReminder) return;
        // Skipped while a simulated trial length is set.
        if (TrialState.SimulatedDaysRemaining.HasValue) return;

        var trial = TrialState.Current;
        if (trial == null || !trial.NeedsReminder) return;

        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (string.Equals(_lastTrialReminderDate, today, StringComparison.Ordinal)) return;

        _lastTrialReminderDate = today;
        PersistSettings();

        using var reminder = new RenewalReminderForm(RenewalReminderForm.ForTrial(trial));
        reminder.ShowDialog(this);
        if (reminder.ActionRequested) OpenActivationWindow();
    }

    private void OpenRenewalWindow()
    {
        using var gate = new LicenseGate();
        // The same activation form as activation, with a renewal note and no preset code.
        using var dialog = new ActivationForm(gate, null, "订阅续费：支付成功后有效期自动顺延。");
        dialog.ShowDialog(this);
        // The labels and buttons are reread after the dialog, whatever its outcome.
        RefreshSubscriptionStatus();
    }

    /// <summary>打开激活窗口输入激活码。</summary>
    private void OpenActivationWindow()
    {
        using var gate = new LicenseGate();
        using var dialog = new ActivationForm(gate, null, null);
        dialog.ShowDialog(this);
        RefreshSubscriptionStatus();
    }

    // -------------------------------------------------------------------------
    // System tray
    // -------------------------------------------------------------------------

    /// <summary>Tray icon shown while the window is hidden.</summary>
    private NotifyIcon? _trayIcon;
    /// <summary>
    /// A small-icon-size copy for the tray, released in ShutdownTray.
    /// </summary>
    private Icon? _trayGlyph;
    private ContextMenuStrip? _trayMenu;
    private ToolStripMenuItem? _trayPauseItem;
    /// <summary>Set when the app is actually exiting (so closing the window can really exit).</summary>
    private bool _exiting;
    /// <summary>Whether the "最小化到托盘" hint has been shown this session.</summary>
    private bool _trayHintShown;
    /// <summary>
    /// The window state to return to when leaving the tray; it is never Minimized.
    /// </summary>
    private FormWindowState _trayRestoreState = FormWindowState.Normal;

    private void InitTray()
    {
        // Every tray action that opens UI first restores the main window so its dialogs have a
        // visible owner.
        _trayMenu = new ContextMenuStrip { Font = Theme.Body };
        _trayMenu.Items.Add("显示主界面", null, (_, _) => RestoreFromTray());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayPauseItem = new ToolStripMenuItem("暂停通知", null, (_, _) => ToggleNotificationsPaused());
        _trayMenu.Items.Add(_trayPauseItem);
        _trayMenu.Items.Add("发送测试通知", null, (_, _) => SendTestNotificationFromTray());
        _trayMenu.Items.Add("查看通知历史…", null, (_, _) => OpenNotifyHistory());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("打开设置…", null, (_, _) => OpenSettingsFromTray());
        _trayMenu.Items.Add("使用教程", null, (_, _) => OpenTutorialFromTray());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("退出", null, (_, _) => ExitApplication());

        _trayGlyph = new Icon(AppIcon.Value, SystemInformation.SmallIconSize);
        // The icon stays hidden until the window is sent to the tray.
        _trayIcon = new NotifyIcon
        {
            Icon = _trayGlyph,
            Text = "3丫丫开机通知系统",
            ContextMenuStrip = _trayMenu,
            Visible = false,
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        RefreshTrayState();
    }

    /// <summary>把任务区菜单里暂停项的状态同步到当前设置。</summary>
    private void RefreshTrayState()
    {
        // Both the menu item and the icon's hover text reflect the pause state.
        if (_trayPauseItem != null)
            _trayPauseItem.Text = _notificationsPaused ? "恢复通知" : "暂停通知";
        if (_trayIcon != null)
            _trayIcon.Text = _notificationsPaused
                ? "3丫丫开机通知系统（通知已暂停）" : "3丫丫开机通知系统";
    }

    /// <summary>
    /// 切换通知暂停状态并立即保存；暂停期间邮件与 IM 均不发送。
    /// </summary>
    private void ToggleNotificationsPaused()
    {
        // Saved at once, so the pause also holds for the background task and the next start, both
        // of which read the saved settings.
        _notificationsPaused = !_notificationsPaused;
        PersistSettings();
        RefreshTrayState();

        if (_trayIcon == null) return;

        _trayIcon.BalloonTipTitle = "3丫丫开机通知系统";
        _trayIcon.BalloonTipText = _notificationsPaused
            ? "已暂停通知：暂停期间邮件与 IM 都不会发送，可随时在托盘菜单恢复。"
            : "已恢复通知：下次开机 / 关机将照常发送。";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        // The balloon stays for 3 seconds and confirms the new state.
        _trayIcon.ShowBalloonTip(3000);

        _statusMessage = _notificationsPaused ? "通知已暂停（可在托盘菜单恢复）" : "通知已恢复";
        UpdateStatusBar();
    }

    private void SendTestNotificationFromTray()
    {
        // The window is shown first so the status bar can show the test result.
        RestoreFromTray();
        _ = SendTestNotificationAsync();
    }

    private void OpenSettingsFromTray()
    {
        RestoreFromTray();
        OpenMailSettings();
    }

    private void OpenTutorialFromTray()
    {
        RestoreFromTray();
        OpenTutorial();
    }

    /// <summary>Opens the read-only notification history dialog.</summary>
    private void OpenNotifyHistory()
    {
        using var dialog = new NotifyHistoryForm();
        dialog.ShowDialog(this);
    }

    private void HideToTray(bool notify = false)
    {
        if (_trayIcon == null) return;
        // Remember the state so closing/restoring brings it back the same way (handles minimize-to-tray).
        _trayRestoreState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
        ShowInTaskbar = false;
        Hide();
        _trayIcon.Visible = true;

        // The hint balloon appears at most once per run, and only when the user closed the window.
        if (notify && !_trayHintShown)
        {
            _trayHintShown = true;
            _trayIcon.BalloonTipTitle = "3丫丫开机通知系统";
            _trayIcon.BalloonTipText = "程序已最小化到托盘，仍在后台运行。右键图标可暂停通知或查看历史，双击可重新打开。";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(4000);
        }
    }

    private void RestoreFromTray()
    {
        // Hiding the icon first keeps the tray and taskbar from both showing the app.
        if (_trayIcon != null) _trayIcon.Visible = false;
        ShowInTaskbar = true;
        Show();
        WindowState = _trayRestoreState;
        Activate();
    }

    private void ExitApplication()
    {
        // The flag lets OnFormClosing let this close through instead of hiding to the tray.
        _exiting = true;
        Close();
    }

    private void ShutdownTray()
    {
        // SystemEvents is static, so the handler must be removed or the form stays referenced
        // after closing.
        SystemEvents.SessionEnding -= OnSessionEnding;
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        _trayGlyph?.Dispose();
        _trayGlyph = null;
        _trayMenu?.Dispose();
        _trayMenu = null;
        _trayPauseItem = null;
    }

    private void OpenTutorial()
    {
        // Only one tutorial window exists; a second request brings the open one forward.
        if (_tutorial != null && !_tutorial.IsDisposed)
        {
            _tutorial.BringToFront();
            _tutorial.Activate();
            return;
        }
        _tutorial = new TutorialForm(0);
        // The field is cleared on close, so the next request creates a fresh tutorial window owned
        // by this form.
        _tutorial.FormClosed += (_, _) => _tutorial = null;
        _tutorial.Show(this);
    }
}
