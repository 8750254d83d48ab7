/*
 * Runs the whole program end to end through its main window. Each test saves settings, builds a
 * MainForm directly, and pumps the WinForms message loop until the first log read finishes. It
 * then acts on the form through private fields and methods reached by reflection. The constructor
 * runs before every test and points each outside input at files under StandInServer.Root or its
 * DataDir: data home, licence server, WMI and event-log samples, task store and the stub bin
 * folder. It also resets the static switches and deletes the saved settings and boot marker, so
 * each test starts alike. Modal dialogs are answered with WithDialogs and Press from NotifyTests,
 * and Run starts the built executable under mono.
 */
using System.Diagnostics;
using System.Reflection;
using PowerLogViewer.Licensing;
using PowerLogViewer.Services;
using PowerLogViewer.UI;
using PowerLogViewer.UI.Controls;
using static PowerLogViewer.Tests.NotifyTests;

namespace PowerLogViewer.Tests;

/// <summary>
/// The program's jobs as it joins them. The licence stand-in refuses every licence, so past the
/// gate the main window is built directly, as SelfTest does.
/// </summary>
[Collection("WinForms")]
public class MainFormTests : IClassFixture<StandInServer>
{
    private static readonly string Root = StandInServer.Root;
    /// <summary>
    /// Run launches this build output, so the Debug net48 build must exist before the tests that
    /// call Run.
    /// </summary>
    private static readonly string Exe = Path.Combine(Root, "PowerLogViewer/bin/Debug/net48/PowerLogViewer.exe");

    /// <summary>
    /// xunit builds a new instance for every test, so this setup repeats each time, while the
    /// StandInServer fixture is shared by the whole class.
    /// </summary>
    public MainFormTests(StandInServer server)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(server.DataDir, "home"));
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", server.Url);
        Environment.SetEnvironmentVariable("POWERLOG_WMI", Path.Combine(Root, "stubs/wmi-sample.txt"));
        Environment.SetEnvironmentVariable("POWERLOG_EVENT_LOG", Path.Combine(Root, "stubs/events-sample.xml"));
        Environment.SetEnvironmentVariable("SCHTASKS_STORE", Path.Combine(server.DataDir, "tasks.json"));
        var bin = Path.Combine(Root, "stubs/bin");
        // Environment variables outlive a test, so the prefix check keeps the stub folder from
        // being prepended once per test; ':' is the Unix PATH separator used under Mono.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // These switches are static and some tests flip them, SuppressCloseToTray for instance, so
        // they are reset here or the change would carry into later tests.
        AppSettings.SuppressSave = MainForm.SuppressMailNotification = MainForm.SuppressBootNotification = false;
        MainForm.SuppressRenewalReminder = MainForm.SuppressOnboarding = MainForm.SuppressCloseToTray = ActivationForm.SuppressAutoOrder = true;
        File.Delete(AppSettings.FilePath);
        File.Delete(BootNotifyState.FilePath);
        // Without a WinForms synchronization context, awaits inside the form would resume on pool
        // threads instead of the thread PumpUntil pumps.
        OnUiThread();
    }

    /// <summary>Saves the settings, then shows a main window and waits for its first read.</summary>
    private static MainForm Open(AppSettings? settings = null, bool launchedByAutoStart = false)
    {
        (settings ?? new AppSettings { RangeDays = 0 }).Save();
        // Show rather than ShowDialog returns at once, leaving the test thread free to pump
        // messages in Idle; ShowInTaskbar is off for test windows.
        var form = new MainForm(launchedByAutoStart) { ShowInTaskbar = false };
        form.Show();
        Idle(form);
        return form;
    }

    /// <summary>
    /// Waits for both the busy flag to clear and the range state to report a finished load, so
    /// grids are never read mid-load; it is reused after every range change to await the reload.
    /// </summary>
    private static void Idle(MainForm form) => PumpUntil(() => !form.IsBusyForDiagnostics && form.DumpRangeState().Contains("HasLoaded=True"));

    /// <summary>
    /// Reads the private status label, where the form reports load counts and notice outcomes.
    /// </summary>
    private static string Status(MainForm form) => Field<Label>(form, "_lblStatus").Text;

    /// <summary>
    /// Each argument is wrapped in double quotes, the call blocks until the child exits, and the
    /// child inherits the PATH, task store and other variables set in the constructor.
    /// </summary>
    private static int Run(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void Start_gate_shows_activation_before_a_diagnostics_flag_and_cancelling_exits()
    {
        string? title = null;
        // A unique report name makes the later absence check meaningful: the file can only appear
        // if the self-test ran.
        var report = Path.Combine(Path.GetTempPath(), "plv-self-" + Guid.NewGuid().ToString("N") + ".txt");
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The outer array is Invoke's argument list and the inner string[] is Main's single args
        // parameter; the dialog seen is answered with its exit button, after which Main returns 0.
        WithDialogs(() => Assert.Equal(0, main.Invoke(null, [new[] { "--self-test", report }])), dialog => { title = dialog.Text; Press("退出")(dialog); });
        Assert.Equal("软件授权", title);
        Assert.False(File.Exists(report));
    }

    [Fact]
    public void Second_launch_wakes_the_first_from_the_tray()
    {
        // The first guard must be acquired and listening before a second Acquire, or the second
        // would itself become the first instance.
        using var first = SingleInstanceGuard.Acquire();
        using var form = Open();
        first.ListenForActivation(form.BringToFrontFromSecondLaunch);
        // Close-to-tray is enabled only here, so Close hides the window instead of disposing it,
        // and the test can check the wake-up brings it back.
        MainForm.SuppressCloseToTray = false;
        form.Close();
        PumpUntil(() => !form.Visible);
        using (var second = SingleInstanceGuard.Acquire())
        {
            Assert.False(second.IsFirstInstance);
            second.SignalExistingInstance();
        }
        // Visible again means the signal reached BringToFrontFromSecondLaunch through the first
        // guard's listener.
        PumpUntil(() => form.Visible);
    }

    [Fact]
    public void Reads_the_log_for_a_quick_range_and_for_picked_dates()
    {
        // A one-day range ending today matches nothing in the sample log, whose records are dated
        // December 2026, so the grid starts empty.
        using var form = Open(new AppSettings { RangeDays = 1 });
        Assert.Equal(0, Field<DataGridView>(form, "_gridSessions").Rows.Count);
        Field<NoWheelDateTimePicker>(form, "_dtFrom").Value = new DateTime(2026, 12, 5);
        Field<NoWheelDateTimePicker>(form, "_dtTo").Value = new DateTime(2026, 12, 5);
        Idle(form);
        // Column 3 holds the shutdown type; picking 5 December as both ends yields a running
        // session and an abnormal shutdown from 11 power events.
        var rows = Field<DataGridView>(form, "_gridSessions").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value).ToList();
        Assert.Equal(["运行中", "异常关机"], rows);
        Assert.Contains("命中 11 条开关机事件", Status(form));
        Assert.Equal(-1, Field<SegmentedControl>(form, "_quickRange").SelectedIndex);   // 今天 no longer lit
        // Left open past midnight: the pickers were made yesterday, and a quick range still ends today.
        Field<NoWheelDateTimePicker>(form, "_dtFrom").MaxDate = Field<NoWheelDateTimePicker>(form, "_dtTo").MaxDate = DateTime.Today.AddDays(-1);
        // The end picker's MaxDate is now yesterday, yet choosing a quick range must still set its
        // value to today, which the picker only accepts once MaxDate has been raised.
        Field<SegmentedControl>(form, "_quickRange").SelectedIndex = 1;   // 近 7 天
        Idle(form);
        Assert.Equal(DateTime.Today, Field<NoWheelDateTimePicker>(form, "_dtTo").Value.Date);
        Field<SegmentedControl>(form, "_quickRange").SelectedIndex = 4;   // 全部
        Idle(form);
        // The all-dates preset brings back all six sessions of the sample log.
        Assert.Equal(6, Field<DataGridView>(form, "_gridSessions").Rows.Count);
        form.Close();
        Assert.Equal((true, 0), (AppSettings.Load().UsePreset, AppSettings.Load().RangeDays));   // 全部 comes back as 全部
    }

    [Fact]
    public void Browses_views_filters_search_sort_details_copy_cards_timeline_and_chart()
    {
        using var form = Open();
        var sessions = Field<DataGridView>(form, "_gridSessions");
        var events = Field<DataGridView>(form, "_gridEvents");
        // The boot card and the timeline's private session list both count the same six sessions
        // the grid shows.
        Assert.Equal("6", Field<Dictionary<string, StatCard>>(form, "_statCards")["boot"].Value);
        Assert.Equal(6, Field<IReadOnlyList<Models.PowerSession>>(Field<SessionTimeline>(form, "_timeline"), "_sessions").Count);

        form.SetViewForDiagnostics("events");
        Assert.True(events.Visible && !sessions.Visible);
        form.SetFilterForDiagnostics("异常");
        // Column 2 is the event ID; sorting the IDs makes the check independent of grid order.
        Assert.Equal(["41", "6008"], events.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value).OrderBy(v => v));
        form.SetFilterForDiagnostics("全部");
        var all = events.Rows.Count;
        Field<CheckBox>(form, "_chkPowerOnly").Checked = true;
        // The power-only box must drop some rows but not all of them, so the result lies between 1
        // and one fewer than the unfiltered count.
        Assert.InRange(events.Rows.Count, 1, all - 1);

        form.SetViewForDiagnostics("chart");
        Assert.True(Field<DurationChart>(form, "_chart").Visible && Field<SessionTimeline>(form, "_timeline").Visible);
        form.SetViewForDiagnostics("sessions");
        // The grid updates some time after the assignment, not during it, so the test pumps until
        // the row count changes.
        Field<SearchBox>(form, "_search").QueryText = "Bugcheck";
        PumpUntil(() => sessions.Rows.Count == 1);
        Field<SearchBox>(form, "_search").QueryText = "";
        PumpUntil(() => sessions.Rows.Count == 6);

        // A header click sorts that column ascending (the grid starts newest first).
        Assert.Equal("运行中", sessions.Rows[0].Cells[3].Value);
        // Column 0 with row -1 is a header hit; one left click sorts by start time ascending,
        // putting the earliest boot first.
        Call(form, "SessionHeaderMouseClick", sessions, new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.Equal("2026-12-01 00:58:40", sessions.Rows[0].Cells[0].Value);

        // The current cell plus one more selected row gives two rows, so the clipboard holds a
        // header and two lines, tab separated; splitting on both line endings tolerates either.
        sessions.CurrentCell = sessions.Rows[0].Cells[0];
        sessions.Rows[1].Selected = true;
        sessions.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "复制所选行").PerformClick();
        var copied = Clipboard.GetText().Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, copied.Length);
        Assert.StartsWith("开机时间\t关机时间", copied[0]);
        string? details = null;
        // The details dialog is read through its single TextBox and closed before the assertion.
        WithDialogs(sessions.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "查看事件详情").PerformClick,
            dialog => { details = All(dialog).OfType<TextBox>().Single().Text; dialog.Close(); });
        Assert.Contains("开机时间：2026-12-01 00:58:40", details);
    }

    [Fact]
    public void Exports_the_session_and_the_event_view_as_csv()
    {
        using var form = Open();
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plv-csv-" + Guid.NewGuid().ToString("N"))).FullName;
        // Each tuple holds the view, the expected header prefix and the data row count: 6 sessions
        // and 52 events for the sample log.
        foreach (var (view, header, rows) in new[] { ("sessions", "开机时间,关机时间", 6), ("events", "时间,类别,事件ID", 52) })
        {
            form.SetViewForDiagnostics(view);
            var file = Path.Combine(dir, view + ".csv");
            // The export opens a save dialog, answered with the file name, then a second message
            // box answered No.
            WithDialogs(Field<RoundedButton>(form, "_btnExport").PerformClick, Press("Save", file), Press("No"));
            var lines = File.ReadAllLines(file);
            // A UTF-8 byte-order mark may lead the file, so it is trimmed before the header check;
            // the line count is the header plus the data rows.
            Assert.StartsWith(header, lines[0].TrimStart('\uFEFF'));
            Assert.Equal(rows + 1, lines.Length);
        }
    }

    [Fact]
    public void Boot_notice_goes_once_per_boot_and_follows_the_policy()
    {
        using var smtp = new FakeSmtp();
        using var hook = new FakeWebhook(200);
        // Mail goes to the loopback FakeSmtp with no TLS.
        var mail = new MailConfig { Enabled = true, Host = "127.0.0.1", Port = smtp.Port, Security = SmtpSecurity.None, Sender = "me@x.com", Recipients = ["you@x.com"], Password = "pw" };
        ImConfig Im() => new() { Enabled = true, Channels = [new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = hook.Url }] };
        // Each launch opens a new window with the given policy, waits for the status to show the
        // expected outcome and closes it, which disposes the window because close-to-tray is
        // suppressed.
        void Launch(NotifyPolicy policy, MailConfig? withMail, bool autoStart, string status)
        {
            using var form = Open(new AppSettings { RangeDays = 0, Mail = withMail, Im = Im(), Notify = policy }, autoStart);
            PumpUntil(() => Status(form).StartsWith(status));
            form.Close();
        }

        // Launched from the Run key: sent by mail and webhook and marked; the next launch defers to the mark.
        Launch(new NotifyPolicy(), mail, true, "开机通知已发送至");
        // The SMTP server sets Done once the client quits; the five-second wait bounds the send.
        Assert.True(smtp.Done.Wait(5000));
        Assert.StartsWith("【开机通知】", smtp.Message!.Subject);
        Assert.True(BootNotifyState.HasNotifiedThisBoot());
        // The first launch left the boot marker, so this auto-start launch sends nothing and
        // reports that the notice already went out.
        Launch(new NotifyPolicy(), null, true, "本次开机的通知已由后台任务发出");
        // Quiet all day, or abnormal only: a normal boot is skipped.
        Launch(new NotifyPolicy { QuietHoursEnabled = true, QuietStartHour = 0, QuietEndHour = 0 }, null, false, "开机通知已按通知策略跳过");
        Launch(new NotifyPolicy { AbnormalOnly = true }, null, false, "开机通知已按通知策略跳过");
        // Only the first launch reached the webhook; both skipped launches posted nothing.
        Assert.Single(hook.Bodies);
        // A boot outside the allowed hours fires the guard and is sent marked abnormal.
        var hour = BootNotifyState.CurrentBootTime().Hour;
        Launch(new NotifyPolicy { AbnormalOnly = true, GuardEnabled = true, NotifyOnIpChange = false, AllowedStartHour = (hour + 1) % 24, AllowedEndHour = (hour + 2) % 24 },
            null, false, "开机异常通知已发送至");
        Assert.Contains("【异常】", hook.Bodies[1]);
    }

    [Fact]
    public void Shutdown_notice_goes_once_when_the_session_ends()
    {
        using var hook = new FakeWebhook(200);
        using var form = Open(new AppSettings { RangeDays = 0, Im = new ImConfig { ShutdownNotify = true, Channels = [new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = hook.Url }] } });
        // Two session-ending calls from worker threads must still send only one notice; each
        // thread is awaited by pumping, since the handler may need the UI thread.
        for (var i = 0; i < 2; i++)
        {
            var worker = new Thread(form.SimulateSessionEndingForDiagnostics);
            worker.Start();
            PumpUntil(() => !worker.IsAlive);
        }
        Assert.Contains("【关机通知】", hook.Bodies.Single());
        // The second call leaves a line in the shutdown log saying the notice was already sent.
        Assert.Contains("本次关机已由另一条通道发出", File.ReadAllText(MainForm.ShutdownLogPath));
    }

    [Fact]
    public void Tray_pauses_resumes_sends_a_test_and_close_hides_until_exit()
    {
        using var hook = new FakeWebhook(200);
        using var form = Open(new AppSettings { RangeDays = 0, Im = new ImConfig { Enabled = true, Channels = [new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = hook.Url }] } });
        // Notices are on and the webhook enabled, so opening the window posts the boot notice
        // first.
        PumpUntil(() => hook.Bodies.Count == 1);   // the boot notice
        var menu = Field<ContextMenuStrip>(form, "_trayMenu");
        ToolStripItem Item(string text) => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        // Pause and resume take effect in the saved settings at once, with no separate save.
        Item("暂停通知").PerformClick();
        Assert.True(AppSettings.Load().NotificationsPaused);
        Item("恢复通知").PerformClick();
        Assert.False(AppSettings.Load().NotificationsPaused);
        Item("发送测试通知").PerformClick();
        PumpUntil(() => hook.Bodies.Count == 2);
        Assert.Contains("【测试】", hook.Bodies[1]);

        // With close-to-tray on, Close only hides; the window survives until the tray's exit item
        // disposes it.
        MainForm.SuppressCloseToTray = false;
        form.Close();
        PumpUntil(() => !form.Visible);
        Assert.False(form.IsDisposed);
        Item("显示主界面").PerformClick();
        Assert.True(form.Visible);
        Item("退出").PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void Settings_turn_auto_start_and_silent_start_on_and_off_and_uninstall_removes_both()
    {
        using var form = Open();
        // Going on, off, then on again checks both directions and leaves something for the
        // uninstall to remove.
        foreach (var on in new[] { true, false, true })
        {
            WithDialogs(Field<RoundedButton>(form, "_btnMail").PerformClick, dialog =>
            {
                Field<ThemedCheckBox>(dialog, "_chkAutoStart").Checked = on;
                Field<ThemedCheckBox>(dialog, "_chkSilentStart").Checked = on;
                Press("保存")(dialog);
            });
            // Each pass checks the Run-key entry, the boot task and the saved silent-start flag
            // together.
            Assert.Equal((on, on, on), (AutoStart.IsEnabled(), BootTask.IsRegistered(), AppSettings.Load().SilentStart));
        }
        // The uninstall runs in a separate mono process; it sees the same task store and stub PATH
        // because the child inherits this process's environment.
        Assert.Equal(0, Run("--uninstall"));
        Assert.False(AutoStart.IsEnabled() || BootTask.IsRegistered());
    }

    [Fact]
    public void Onboarding_from_a_trial_turns_on_the_chosen_channel()
    {
        using var form = Open();
        // Onboarding is suppressed by default; it is allowed here and shown from an active ten-day
        // trial.
        MainForm.SuppressOnboarding = false;
        form.ShowTrialForDiagnostics(new TrialStatus(TrialPhase.Active, 10, DateTime.Now.AddDays(10)));
        WithDialogs(() => Call(form, "MaybeShowOnboarding"), dialog =>
        {
            Field<NavList>(dialog, "_channels").SelectedIndex = 5;   // 自定义 Webhook
            Field<TextField>(dialog, "_input").Value = "http://127.0.0.1:9/hook";
            Press("完成并开启通知")(dialog);
        });
        var saved = AppSettings.Load();
        // Finishing onboarding must mark it done, enable notices and store the webhook for the
        // chosen channel.
        Assert.True(saved.Onboarded && saved.Im!.Enabled);
        Assert.Equal("http://127.0.0.1:9/hook", saved.Im.For(ImChannel.CustomWebhook).Webhook);
    }

    [Fact]
    public void Opens_history_settings_tutorial_custom_dev_and_feedback()
    {
        using var form = Open(new AppSettings { RangeDays = 0, Mail = new MailConfig { Sender = "me@x.com" } });
        var menu = Field<ContextMenuStrip>(form, "_trayMenu");
        var seen = new List<string>();
        // Records each dialog's type name and closes it, so the final list shows what each click
        // opened and in what order.
        Action<Form> Note = dialog => { seen.Add(dialog.GetType().Name); dialog.Close(); };
        WithDialogs(menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "查看通知历史…").PerformClick, Note);
        WithDialogs(menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "打开设置…").PerformClick, Note);
        WithDialogs(() => Call(Field<TextLink>(form, "_customDevLink"), "OnClick", EventArgs.Empty), Note);
        WithDialogs(Field<RoundedButton>(form, "_btnFeedback").PerformClick, Note);
        Assert.Equal(["NotifyHistoryForm", "MailSettingsForm", "CustomDevForm", "FeedbackForm"], seen);
        var tutorialLink = Field<TextLink>(form, "_tutorialLink");
        var clicks = 0;
        tutorialLink.Click += (_, _) => clicks++;
        // 0x201 and 0x202 are WM_LBUTTONDOWN and WM_LBUTTONUP; lParam packs y = 5 in the high word
        // and x = 10 in the low word, and wParam 1 marks the left button held on the press.
        foreach (var message in new[] { 0x201, 0x202 })   // a left press and release, as the mouse sends them
            Call(tutorialLink, "WndProc", Message.Create(tutorialLink.Handle, message, (IntPtr)(message == 0x201 ? 1 : 0), (IntPtr)((5 << 16) | 10)));
        Call(tutorialLink, "OnClick", EventArgs.Empty);
        // The press-and-release pair counts as one click and the direct OnClick as the second.
        Assert.Equal(2, clicks);
        // Two clicks still leave a single tutorial window open.
        Assert.Single(Application.OpenForms.OfType<TutorialForm>());
        Application.OpenForms.OfType<TutorialForm>().Single().Close();
    }

    [Fact]
    public void Renewal_and_trial_reminders_lead_to_activation()
    {
        using var form = Open();
        var titles = new List<string>();
        Action<Form> Note = dialog => { titles.Add(dialog.Text); dialog.Close(); };
        MainForm.SuppressRenewalReminder = false;
        // A subscription ending in three days is due for the renewal prompt.
        form.ShowSubscriptionForDiagnostics(new SubscriptionInfo(DateTime.Now.AddDays(3), 3));
        WithDialogs(() => Call(form, "MaybePromptRenewal"), Note);
        // A second prompt on the same day opens nothing; WithDialogs is not used here, so any
        // dialog that appeared would be left unanswered.
        Call(form, "MaybePromptRenewal");   // once a day
        WithDialogs(Field<RoundedButton>(form, "_btnRenew").PerformClick, Note);
        TrialState.SetForDiagnostics(new TrialStatus(TrialPhase.Active, 2, DateTime.Now.AddDays(2)));
        WithDialogs(() => Call(form, "MaybePromptTrialReminder"), Note);
        form.ShowTrialForDiagnostics(TrialState.Current);
        Assert.Equal("免费试用剩余 2 天", Field<Label>(form, "_lblTrial").Text);
        // The feedback button is disabled while the trial runs.
        Assert.False(Field<RoundedButton>(form, "_btnFeedback").Enabled);
        WithDialogs(() => Call(Field<Label>(form, "_lblTrial"), "OnClick", EventArgs.Empty), Note);
        // The trial state is cleared so later tests do not see an active trial.
        TrialState.ClearForDiagnostics();
        Assert.Equal(4, titles.Count);
        // The four dialogs are the renewal prompt, the activation from the renew button, the trial
        // reminder and the activation from the trial label; the second and fourth must be the
        // licence window.
        Assert.Equal(["软件授权", "软件授权"], new[] { titles[1], titles[3] });
    }

    [Fact]
    public void Logic_self_checks_pass_every_section()
    {
        var report = Path.Combine(Path.GetTempPath(), "plv-unit-" + Guid.NewGuid().ToString("N") + ".txt");
        // RunUnitTests returns 0 and its report must show zero failures.
        Assert.Equal(0, SelfTest.RunUnitTests(report));
        Assert.Contains("失败 0 项", File.ReadAllText(report));
    }
}
