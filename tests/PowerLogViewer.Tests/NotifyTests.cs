/*
 * Tests the notification side: the settings dialog, the onboarding test push, the report mail
 * builder, abnormal marking, the boot marker, the settings file, bundle import and export, and the
 * dispatcher. Sends go to FakeWebhook and FakeSmtp, which serve on loopback. The class also
 * supplies the WinForms helpers MainFormTests imports statically: OnUiThread, the reflection
 * accessors Field and Call, All, PumpUntil, WithDialogs and Press. Tests pump the message loop on
 * their own thread, while a timer inside WithDialogs answers each modal dialog as it appears. A
 * module initializer moves the settings folder to a unique temporary directory before any test
 * runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MimeKit;
using PowerLogViewer.Models;
using PowerLogViewer.Services;
using PowerLogViewer.UI;
using PowerLogViewer.UI.Controls;

namespace PowerLogViewer.Tests;

/// <summary>
/// Points the settings folder (%APPDATA%, ~/.config under Mono) at a temp dir for the whole test run,
/// and makes sure the desktop exists, as on Windows: Mono's file dialogs open there and, on a fresh
/// machine without ~/Desktop, stop on a message box the tests cannot foresee.
/// </summary>
internal static class TestSettingsHome
{
    /// <summary>
    /// A module initializer runs once, when the test assembly loads and before any test, so every
    /// test in the run shares one fresh config folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plv-tests-" + Guid.NewGuid().ToString("N"))).FullName);
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
    }
}

/// <summary>
/// Sharing the collection with MainFormTests makes xunit run both classes serially, since they
/// share environment variables, the settings file and UI thread state.
/// </summary>
[Collection("WinForms")]
public class NotifyTests
{
    /// <summary>
    /// Fixed at 09:00 on the day of the running session, which started at 08:00.
    /// </summary>
    private static readonly DateTime MailNow = new(2026, 9, 25, 9, 0, 0);

    // A finished session, an abnormal one whose end came from 6008, and the running one since 08:00.
    private static readonly List<PowerSession> Sessions =
    [
        new() { StartTime = new(2026, 9, 23, 8, 30, 0), EndTime = new(2026, 9, 23, 22, 0, 0), Duration = TimeSpan.FromHours(13.5), ShutdownType = "正常关机" },
        new() { StartTime = new(2026, 9, 24, 7, 45, 0), EndTime = new(2026, 9, 24, 19, 15, 0), Duration = TimeSpan.FromHours(11.5), ShutdownType = "异常关机", EndTimeReconstructed = true },
        new() { StartTime = new(2026, 9, 25, 8, 0, 0), Duration = TimeSpan.FromHours(1), ShutdownType = "运行中" },
    ];

    [Fact]
    public void Settings_dialog_refuses_a_bad_address_then_sends_exports_imports_and_saves()
    {
        using var smtp = new FakeSmtp();
        using var hook = new FakeWebhook(200);
        // Clearing the history first lets the history window later list only this test's two
        // sends.
        NotifyHistory.Clear();
        var mail = new MailConfig { Enabled = true, Host = "127.0.0.1", Port = smtp.Port, Security = SmtpSecurity.None, Sender = "me@x.com", Recipients = ["you@x.com"], Password = "pw" };
        var im = new ImConfig { Enabled = true, Channels = [new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = hook.Url }] };
        OnUiThread();
        using var form = new MailSettingsForm(mail, im, new NotifyPolicy(), Sessions, false);
        form.Show();
        var status = Field<Label>(form, "_lblStatus");
        RoundedButton Button(string text) => All(form).OfType<RoundedButton>().Single(b => b.Text == text);

        // The text holds only separators, a full-width semicolon and a comma, so no recipient
        // remains; saving shows a message box and leaves Result null.
        Field<TextField>(form, "_txtRecipients").Value = "；,";
        WithDialogs(Button("保存").PerformClick, Press("OK"));
        Assert.Equal("请至少填写一个收件人邮箱。", status.Text);
        Assert.Null(form.Result);
        Field<TextField>(form, "_txtRecipients").Value = "you@x.com";

        Button("发送测试").PerformClick();
        PumpUntil(() => status.Text.StartsWith("发送"));
        Assert.StartsWith("发送成功", status.Text);
        Assert.True(smtp.Done.Wait(5000));
        // AUTH PLAIN sends an empty authorization identity, then user and password, separated by
        // NULs, which FakeSmtp turns into '|'.
        Assert.Equal("|me@x.com|pw", smtp.Auth);
        Assert.StartsWith("【测试】【开机通知】" + Environment.MachineName, smtp.Message!.Subject);
        Assert.Contains("最近一次开机时间", smtp.Message.HtmlBody);
        Assert.Contains("【测试】【开机通知】", hook.Bodies.Single());

        // With the password (Yes) the import decrypts it again; without it (No) the draft has none.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plv-bundle-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var (answer, password) in new[] { ("Yes", "pw"), ("No", "") })
        {
            var file = Path.Combine(dir, answer + ".json");
            // The export asks first whether to include the password, answered Yes or No, and then
            // opens the save dialog.
            WithDialogs(Button("导出").PerformClick, Press(answer), Press("Save", file));
            Assert.Equal("配置已导出到 " + file, status.Text);
            // The host is changed so the import must visibly restore it.
            Field<TextField>(form, "_txtHost").Value = "changed";
            // An export without the password brings an extra message box on import, answered OK.
            WithDialogs(Button("导入").PerformClick, password == "" ? [Press("Open", file), Press("OK")] : [Press("Open", file)]);
            Assert.Equal(("127.0.0.1", password), (Field<TextField>(form, "_txtHost").Value, Field<MailConfig>(form, "_mailDraft").Password));
        }
        Field<TextField>(form, "_txtPassword").Value = "pw2";
        Button("保存").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // Result carries the saved host and the new password, and ImResult has one active channel,
        // the webhook.
        Assert.Equal(("127.0.0.1", "pw2", hook.Url), (form.Result.Host, form.Result.Password, form.ImResult.ActiveChannels.Single().Webhook));

        // The history window lists both test sends, and clears them once confirmed.
        using var history = new NotifyHistoryForm();
        history.Show();
        var grid = Field<DataGridView>(history, "_grid");
        // Column 2 names the recipient or channel; ordinal sorting keeps the expected order fixed.
        Assert.Equal(["you@x.com", "自定义 Webhook"], grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value).OrderBy(c => c, StringComparer.Ordinal));
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(("测试通知", "成功"), ((string)r.Cells[1].Value, (string)r.Cells[3].Value)));
        // The clear button asks for confirmation; both the grid and the stored history must end
        // empty.
        WithDialogs(All(history).OfType<RoundedButton>().Single(b => b.Text.Contains("清空")).PerformClick, Press("OK"));
        Assert.Equal(0, grid.Rows.Count);
        Assert.Empty(NotifyHistory.Load());
    }

    [Fact]
    public void Onboarding_test_push_reaches_the_webhook()
    {
        using var hook = new FakeWebhook(200);
        OnUiThread();
        using var form = new OnboardingForm();
        form.Show();
        // Index 5 is the custom-webhook channel, whose input is the webhook address.
        Field<NavList>(form, "_channels").SelectedIndex = 5;   // 自定义 Webhook
        Field<TextField>(form, "_input").Value = hook.Url;
        Field<RoundedButton>(form, "_btnTest").PerformClick();
        var status = Field<Label>(form, "_lblStatus");
        // The test push runs in the background; the private busy flag clears when it finishes.
        PumpUntil(() => !Field<bool>(form, "_busy"));
        Assert.Equal("已发送，请在手机上确认收到。", status.Text);
        Assert.Contains(Environment.MachineName + " 的通道测试", hook.Bodies.Single());
    }

    /// <summary>As under Application.Run, awaits in the forms resume on this (pumped) thread, not on xunit's workers.</summary>
    internal static void OnUiThread() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    /// <summary>
    /// GetField looks only on the runtime type, so private fields declared in a base class are not
    /// found, and a wrong name throws because the null result is dereferenced.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Calls a non-public method, e.g. a private step MainForm takes on start or a control's OnClick.</summary>
    internal static void Call(object owner, string method, params object[] args) =>
        owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, args);

    /// <summary>
    /// Walks the control tree depth first, each child before its own descendants; the root itself
    /// is not included.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    internal static void PumpUntil(Func<bool> done)
    {
        // Pumps messages every 20 ms for at most 30 seconds, then asserts, so a condition that
        // never comes true fails the test instead of hanging it.
        for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 30000; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    /// <summary>Runs a step that opens modal dialogs, answering each new one with the next answer.</summary>
    internal static void WithDialogs(Action step, params Action<Form>[] answers)
    {
        // Forms already open before the step are recorded, so only windows the step opens get
        // answers, one each, in order.
        var pending = new Queue<Action<Form>>(answers);
        var seen = Application.OpenForms.Cast<Form>().ToList();
        // A WinForms timer ticks through the message loop, which keeps running inside a modal
        // dialog's own loop, so it can answer dialogs while step() blocks.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !seen.Contains(f));
            // With no new dialog yet the timer tries again on the next tick; dialogs beyond the
            // supplied answers stay open.
            if (dialog == null || pending.Count == 0) return;
            seen.Add(dialog);
            pending.Dequeue()(dialog);
        };
        timer.Start();
        step();
        // Every answer must have been used; a dialog that never appeared fails here.
        Assert.Empty(pending);
    }

    /// <summary>Presses a button of a dialog (the program's or Mono's message box or file dialog), typing a file name first if given.</summary>
    internal static Action<Form> Press(string button, string? fileName = null) => dialog =>
    {
        // The file name goes into the editable ComboBox of exactly that type, which subclasses do
        // not match; then the first button whose text equals the given text is pressed.
        if (fileName != null) All(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
        ((IButtonControl)All(dialog).First(c => c is IButtonControl && c.Text == button)).PerformClick();
    };

    [Theory]
    [InlineData(false, 9, 0, "【开机通知】", "2026-09-25 08:00:00", "1 小时 0 分", "最近一次开机时间")]
    [InlineData(true, 11, 20, "【关机通知】", "2026-09-25 11:20:00", "3 小时 20 分", "本次关机时间")]
    public void Report_mail_names_this_run_and_the_last(bool shutdown, int hour, int minute, string tag, string time, string run, string hero)
    {
        // A boot report at 09:00 shows the 08:00 boot and a run of 1 hour; a shutdown at 11:20
        // shows 11:20 and 3 hours 20 minutes; both list the earlier abnormal session with its
        // reconstructed end.
        var (subject, text, html) = MailReportBuilder.Build(Sessions, new DateTime(2026, 9, 25, hour, minute, 0), shutdown ? MailKind.Shutdown : MailKind.Boot);

        Assert.StartsWith(tag + Environment.MachineName, subject);
        Assert.Contains(time, subject);
        foreach (var part in new[] { time, run, OsInfo.GetDescription(), "2026-09-24 07:45:00", "2026-09-24 19:15:00", "反推", "11 小时 30 分" })
            Assert.Contains(part, text);
        Assert.StartsWith("<!DOCTYPE html>", html);
        foreach (var part in new[] { hero, time, "width=device-width", "max-width:600px", "color-scheme", ".hero-val", ".td-value", "mso-hide:all", "已运行" })
            Assert.Contains(part, html);
        Assert.DoesNotContain("数据来源", text + html);
        // Only the shutdown text has a section for this run, and only the boot HTML shows the
        // latest boot with the running state.
        Assert.Equal(shutdown, text.Contains("二、本次运行"));
        Assert.Equal(!shutdown, html.Contains("最近一次开机时间") && html.Contains("运行中"));
    }

    [Fact]
    public void Report_mail_without_sessions_says_no_boot_was_found()
    {
        // An empty session list still builds all three parts, each saying no boot record was read.
        var (subject, text, html) = MailReportBuilder.Build(Array.Empty<PowerSession>(), MailNow);
        Assert.Contains("未读取到开机记录", subject);
        Assert.Contains("未在系统事件日志中读取到开机记录", text);
        Assert.Contains("未在系统事件日志中读取到开机记录", html);
    }

    [Fact]
    public void Abnormal_mark_prefixes_subject_and_puts_the_reason_first()
    {
        var (subject, text, html) = NotifyContent.MarkAbnormal("【开机通知】A", "正文", "<html><body class=\"x\"><h1>开机通知</h1></body></html>", "非预期时段开机");
        Assert.Equal("【异常】【开机通知】A", subject);
        Assert.StartsWith("【异常提醒】非预期时段开机", text);
        // The reason must sit in the HTML between the opening body tag and the first heading, so
        // it comes before the title.
        Assert.InRange(html.IndexOf("非预期时段开机"), html.IndexOf("<body"), html.IndexOf("<h1>"));
    }

    [Theory]
    [InlineData("none", false)]
    [InlineData("mark", true)]
    [InlineData("-5", true)]
    [InlineData("5", true)]
    [InlineData("-120", false)]
    [InlineData("这不是时间", false)]
    public void Boot_marker_counts_only_for_this_boot(string marker, bool notified)
    {
        File.Delete(BootNotifyState.FilePath);
        // Cases: no file; a fresh mark; marks 5 minutes either side of the current boot time,
        // which count; a mark 120 minutes before boot, which belongs to an earlier boot; and text
        // that is not a time.
        if (marker == "mark") BootNotifyState.MarkNotified();
        else if (int.TryParse(marker, out var minutes)) File.WriteAllText(BootNotifyState.FilePath, BootNotifyState.CurrentBootTime().AddMinutes(minutes).ToString("O"));
        else if (marker != "none") File.WriteAllText(BootNotifyState.FilePath, marker);
        Assert.Equal(notified, BootNotifyState.HasNotifiedThisBoot());
    }

    [Theory]
    [InlineData("{ 这不是 JSON")]
    [InlineData("null")]
    [InlineData("{\"View\":\"chart\",\"Mail\":{\"Port\":\"x\"}}")]
    [InlineData("{\"SessionWeights\":null}")]
    public void Settings_load_falls_back_to_defaults_on_a_bad_file(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, content);
        var settings = AppSettings.Load();
        // Even the file that names the chart view loads as defaults, so one bad field discards the
        // whole file, not only that field.
        Assert.Equal("sessions", settings.View);
        Assert.NotNull(settings.SessionWeights);
    }

    [Fact]
    public void Settings_save_and_load_round_trip_unless_suppressed()
    {
        File.Delete(AppSettings.FilePath);
        // The round trip covers the view, keyword, mail host, password and a weight in the
        // SessionWeights dictionary.
        new AppSettings { View = "events", Keyword = "41", Mail = new MailConfig { Host = "h", Password = "pw" }, SessionWeights = { ["时间"] = 2f } }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("events", "41", "h", "pw", 2f), (loaded.View, loaded.Keyword, loaded.Mail!.Host, loaded.Mail.Password, loaded.SessionWeights["时间"]));

        AppSettings.SuppressSave = true;
        // The finally block restores saving, so a failed assertion cannot leave later tests unable
        // to save.
        try { new AppSettings { View = "chart" }.Save(); }
        finally { AppSettings.SuppressSave = false; }
        Assert.Equal("events", AppSettings.Load().View);
    }

    [Theory]
    [InlineData("{\"App\":\"其他程序\",\"Version\":1}", "不是本程序")]
    [InlineData("{\"App\":\"3丫丫开机通知系统\",\"Version\":999}", "升级")]
    [InlineData("{ 这不是 JSON", "JSON")]
    [InlineData("null", "为空")]
    public void Bundle_import_refuses_foreign_newer_or_broken_files(string json, string message)
    {
        // Each case must fail with a message naming the cause and return no mail settings.
        var result = ConfigBundle.Import(json);
        Assert.False(result.Ok);
        Assert.Contains(message, result.Message);
        Assert.Null(result.Mail);
    }

    [Fact]
    public void Bundle_import_drops_a_password_this_machine_cannot_decrypt()
    {
        var json = ConfigBundle.Export(new MailConfig { Host = "h", Password = "pw" }, new ImConfig(), new NotifyPolicy(), true);
        // The stored password is replaced with a cipher that does not decrypt here; the import
        // still succeeds, blanks the cipher and warns.
        var result = ConfigBundle.Import(System.Text.RegularExpressions.Regex.Replace(json, "dpapi-m:[^\"]*", "dpapi-m:AAAA"));
        Assert.True(result.Ok);
        Assert.Equal("", result.Mail!.PasswordCipher);
        Assert.Contains(result.Warnings, w => w.Contains("无法在本机解密"));
    }

    [Fact]
    public void Dispatcher_reports_each_channel_in_order_and_records_them()
    {
        using var ok = new FakeWebhook(200);
        using var refused = new FakeWebhook(404);
        // Started but never accepted, the socket completes connections yet sends no greeting, so
        // the mail send cannot finish within the five-second limit.
        var silent = new TcpListener(IPAddress.Loopback, 0);   // accepts the connection, never answers
        silent.Start();
        var mail = new MailConfig { Host = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port, Sender = "a@x.com", Recipients = ["b@x.com"] };
        ImChannelConfig Hook(string url) => new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = url };
        NotifyHistory.Clear();
        ThreadPool.SetMinThreads(16, 16);   // each channel blocks a pool thread; Mono's pool grows slowly

        var results = NotifyDispatcher.Send(mail, [Hook(ok.Url), Hook(refused.Url), Hook("ftp.example")], "主题", "正文", "<p/>", TimeSpan.FromSeconds(5));
        NotifyDispatcher.RecordHistory("测试通知", results);
        silent.Stop();

        // Mail comes first, reported as an unfinished channel, then the three webhooks in the
        // given order; only the one answering 200 succeeds, and the address without http fails
        // with an error mentioning http.
        Assert.Equal(["未完成的通道", "自定义 Webhook", "自定义 Webhook", "自定义 Webhook"], results.Select(r => r.Channel));
        Assert.Equal([false, true, false, false], results.Select(r => r.Success));
        Assert.Contains("HTTP 404", results[2].Error);
        Assert.Contains("http", results[3].Error);
        Assert.Contains("主题", ok.Bodies.Single());
        // History is stored newest first, so reversing it matches the result order; a missing
        // error becomes an empty detail.
        Assert.Equal(results.Select(r => r.Error ?? ""), NotifyHistory.Load().Reverse().Select(e => e.Detail));
    }

    /// <summary>A loopback chat webhook: records each posted body and answers with the given status.</summary>
    internal sealed class FakeWebhook : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<string> Bodies = [];
        public readonly string Url;

        public FakeWebhook(int status)
        {
            // HttpListener prefixes must end in '/', and the port comes from
            // StandInServer.FreePort.
            Url = $"http://127.0.0.1:{StandInServer.FreePort()}/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // One background thread serves requests one at a time, stores each body under a lock
            // and answers the same JSON whatever status is set.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        using (var reader = new StreamReader(context.Request.InputStream)) lock (Bodies) Bodies.Add(reader.ReadToEnd());
                        context.Response.StatusCode = status;
                        var reply = Encoding.UTF8.GetBytes("{\"errcode\":0}");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A loopback SMTP server that takes AUTH PLAIN and keeps the one message it is sent.</summary>
    internal sealed class FakeSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, read back once the listener has started.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly int Port;
        public string Auth = "";
        public MimeMessage? Message;
        public readonly ManualResetEventSlim Done = new();

        public FakeSmtp()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves exactly one connection, then sets Done after QUIT or when the client disconnects.
        /// </summary>
        private void Serve()
        {
            using var client = _listener.AcceptTcpClient();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            writer.WriteLine("220 fake ESMTP");
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                var command = line.ToUpperInvariant();
                // Advertising AUTH PLAIN in the EHLO reply makes the client authenticate with that
                // mechanism.
                if (command.StartsWith("EHLO")) writer.Write("250-fake\r\n250-AUTH PLAIN\r\n250 8BITMIME\r\n");
                else if (command.StartsWith("AUTH PLAIN"))
                {
                    // A bare AUTH PLAIN gets an empty 334 challenge and the credentials arrive on
                    // the next line, rebuilt into the same prefixed form.
                    if (command == "AUTH PLAIN") { writer.WriteLine("334 "); line = "AUTH PLAIN " + reader.ReadLine(); }
                    // The 11 characters of "AUTH PLAIN " are skipped; the original line is
                    // decoded, not the uppercased copy, because base64 is case-sensitive.
                    Auth = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(11))).Replace('\0', '|');
                    writer.WriteLine("235 ok");
                }
                else if (command == "DATA")
                {
                    writer.WriteLine("354 go");
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    Message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())));
                    writer.WriteLine("250 ok");
                }
                else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                else writer.WriteLine("250 ok");
            }
            // Tests wait on Done, so it is set only after the message has been parsed and the
            // session has ended.
            Done.Set();
        }

        public void Dispose() => _listener.Stop();
    }
}
