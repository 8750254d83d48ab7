using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using MimeKit;
using PowerLogViewer.Models;
using PowerLogViewer.Services;

namespace PowerLogViewer.Tests;

/// <summary>Points the settings folder (%APPDATA%, ~/.config under Mono) at a temp dir for the whole test run.</summary>
internal static class TestSettingsHome
{
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plv-tests-" + Guid.NewGuid().ToString("N"))).FullName);
}

public class NotifyTests
{
    private static readonly DateTime MailNow = new(2026, 9, 25, 9, 0, 0);

    // A finished session, an abnormal one whose end came from 6008, and the running one since 08:00.
    private static readonly List<PowerSession> Sessions =
    [
        new() { StartTime = new(2026, 9, 23, 8, 30, 0), EndTime = new(2026, 9, 23, 22, 0, 0), Duration = TimeSpan.FromHours(13.5), ShutdownType = "正常关机" },
        new() { StartTime = new(2026, 9, 24, 7, 45, 0), EndTime = new(2026, 9, 24, 19, 15, 0), Duration = TimeSpan.FromHours(11.5), ShutdownType = "异常关机", EndTimeReconstructed = true },
        new() { StartTime = new(2026, 9, 25, 8, 0, 0), Duration = TimeSpan.FromHours(1), ShutdownType = "运行中" },
    ];

    [Theory]
    [InlineData(false, 9, 0, "【开机通知】", "2026-09-25 08:00:00", "1 小时 0 分", "最近一次开机时间")]
    [InlineData(true, 11, 20, "【关机通知】", "2026-09-25 11:20:00", "3 小时 20 分", "本次关机时间")]
    public void Report_mail_names_this_run_and_the_last(bool shutdown, int hour, int minute, string tag, string time, string run, string hero)
    {
        var (subject, text, html) = MailReportBuilder.Build(Sessions, new DateTime(2026, 9, 25, hour, minute, 0), shutdown ? MailKind.Shutdown : MailKind.Boot);

        Assert.StartsWith(tag + Environment.MachineName, subject);
        Assert.Contains(time, subject);
        foreach (var part in new[] { time, run, OsInfo.GetDescription(), "2026-09-24 07:45:00", "2026-09-24 19:15:00", "反推", "11 小时 30 分" })
            Assert.Contains(part, text);
        Assert.StartsWith("<!DOCTYPE html>", html);
        foreach (var part in new[] { hero, time, "width=device-width", "max-width:600px", "color-scheme", ".hero-val", ".td-value", "mso-hide:all", "已运行" })
            Assert.Contains(part, html);
        Assert.DoesNotContain("数据来源", text + html);
        Assert.Equal(shutdown, text.Contains("二、本次运行"));
        Assert.Equal(!shutdown, html.Contains("最近一次开机时间") && html.Contains("运行中"));
    }

    [Fact]
    public void Report_mail_without_sessions_says_no_boot_was_found()
    {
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
        if (marker == "mark") BootNotifyState.MarkNotified();
        else if (int.TryParse(marker, out var minutes)) File.WriteAllText(BootNotifyState.FilePath, BootNotifyState.CurrentBootTime().AddMinutes(minutes).ToString("O"));
        else if (marker != "none") File.WriteAllText(BootNotifyState.FilePath, marker);
        Assert.Equal(notified, BootNotifyState.HasNotifiedThisBoot());
    }

    [Theory]
    [InlineData("{ 这不是 JSON")]
    [InlineData("null")]
    [InlineData("{\"View\":\"chart\",\"SessionWeights\":null,\"Mail\":{\"Port\":\"x\"}}")]
    public void Settings_load_falls_back_to_defaults_on_a_bad_file(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, content);
        var settings = AppSettings.Load();
        Assert.Equal("sessions", settings.View);
        Assert.NotNull(settings.SessionWeights);
    }

    [Fact]
    public void Settings_save_and_load_round_trip_unless_suppressed()
    {
        File.Delete(AppSettings.FilePath);
        new AppSettings { View = "events", Keyword = "41", Mail = new MailConfig { Host = "h", Password = "pw" }, SessionWeights = { ["时间"] = 2f } }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("events", "41", "h", "pw", 2f), (loaded.View, loaded.Keyword, loaded.Mail!.Host, loaded.Mail.Password, loaded.SessionWeights["时间"]));

        AppSettings.SuppressSave = true;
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
        var result = ConfigBundle.Import(json);
        Assert.False(result.Ok);
        Assert.Contains(message, result.Message);
        Assert.Null(result.Mail);
    }

    [Fact]
    public void Bundle_import_drops_a_password_this_machine_cannot_decrypt()
    {
        var json = ConfigBundle.Export(new MailConfig { Host = "h", Password = "pw" }, new ImConfig(), new NotifyPolicy(), true);
        var cipher = new MailConfig { Password = "pw" }.PasswordCipher;
        var result = ConfigBundle.Import(json.Replace(json.Substring(json.IndexOf("dpapi-m:"), cipher.Length), "dpapi-m:AAAA"));
        Assert.True(result.Ok);
        Assert.Equal("", result.Mail!.PasswordCipher);
        Assert.Contains(result.Warnings, w => w.Contains("无法在本机解密"));
    }

    [Fact]
    public void Dispatcher_reports_each_channel_in_order_and_records_them()
    {
        using var ok = new FakeWebhook(200);
        using var refused = new FakeWebhook(404);
        var silent = new TcpListener(IPAddress.Loopback, 0);   // accepts the connection, never answers
        silent.Start();
        var mail = new MailConfig { Host = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port, Sender = "a@x.com", Recipients = ["b@x.com"] };
        ImChannelConfig Hook(string url) => new() { Channel = ImChannel.CustomWebhook, Enabled = true, Webhook = url };
        NotifyHistory.Clear();
        ThreadPool.SetMinThreads(16, 16);   // each channel blocks a pool thread; Mono's pool grows slowly

        var results = NotifyDispatcher.Send(mail, [Hook(ok.Url), Hook(refused.Url), Hook("ftp.example")], "主题", "正文", "<p/>", TimeSpan.FromSeconds(5));
        NotifyDispatcher.RecordHistory("测试通知", results);
        silent.Stop();

        Assert.Equal(["未完成的通道", "自定义 Webhook", "自定义 Webhook", "自定义 Webhook"], results.Select(r => r.Channel));
        Assert.Equal([false, true, false, false], results.Select(r => r.Success));
        Assert.Contains("HTTP 404", results[2].Error);
        Assert.Contains("http", results[3].Error);
        Assert.Contains("主题", ok.Bodies.Single());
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/hook/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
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
                if (command.StartsWith("EHLO")) writer.Write("250-fake\r\n250-AUTH PLAIN\r\n250 8BITMIME\r\n");
                else if (command.StartsWith("AUTH PLAIN"))
                {
                    if (command == "AUTH PLAIN") { writer.WriteLine("334 "); line = "AUTH PLAIN " + reader.ReadLine(); }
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
            Done.Set();
        }

        public void Dispose() => _listener.Stop();
    }
}
