/*
 * Sends one message synchronously. Send opens the TCP socket itself through ConnectSocket, then
 * hands it to MailKit for TLS and the SMTP exchange. It authenticates only when a user name is
 * set, then builds the MIME message and quits. ConnectSocket resolves the host, puts IPv4
 * addresses first, and tries each one within a shared 20-second budget, capping every try at 6
 * seconds. Every expected failure, from DNS through server rejection to malformed addresses, is
 * rethrown as SmtpException with a message naming a likely cause, so callers handle only that one
 * type.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using MailKitSmtpClient = MailKit.Net.Smtp.SmtpClient;

namespace PowerLogViewer.Services;

internal static class SmtpMailSender
{
    private const int TimeoutMs = 20_000;
    // 整个「解析 + 逐个尝试 IP」的连接阶段的总预算（ms）。独立于 MailKit 自身超时：
    // 后者只从 Connect 开始计时，而此前的 DNS 解析与逐 IP 重试并不在其计时之内。
    private const int ConnectBudgetMs = 20_000;
    // 单个 IP 的最大等待时间，避免首个（常为 IPv6）地址黑洞耗尽预算。
    private const int ConnectPerAddressMs = 6_000;

    public static void Send(SmtpEndpoint endpoint, SmtpMessage message)
    {
        using var client = new MailKitSmtpClient();
        client.Timeout = TimeoutMs;

        try
        {
            using Socket socket = ConnectSocket(endpoint.Host, endpoint.Port);
            // MailKit runs the TLS handshake and SMTP greeting over the already connected socket,
            // using the host name for the TLS side.
            client.Connect(socket, endpoint.Host, endpoint.Port, ToSecureSocketOptions(endpoint.Security));

            // An empty user name skips AUTH entirely, for servers that accept mail without login.
            if (endpoint.User.Length > 0)
            {
                client.Authenticate(endpoint.User, endpoint.Password);
            }

            client.Send(BuildMessage(message));
            client.Disconnect(quit: true);
        }
        catch (AuthenticationException ex)
        {
            throw new SmtpException($"SMTP 认证失败：{ex.Message}。请确认账号与授权码正确（多数邮箱需使用网页端生成的独立授权码，而非登录密码）。");
        }
        catch (SmtpCommandException ex)
        {
            throw new SmtpException($"发送被服务器拒绝：{ex.Message}{Describe(ex.ErrorCode)}");
        }
        catch (SmtpProtocolException ex)
        {
            throw new SmtpException($"SMTP 协议错误：{ex.Message}。请确认端口与加密方式匹配（465 用 SSL、587 用 STARTTLS）。");
        }
        catch (ParseException ex)
        {
            throw new SmtpException($"邮箱地址格式不正确：{ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // MailKit's own AuthenticationException is caught first, so this filter's
            // System.Security one is the TLS-level failure. SmtpException raised by ConnectSocket
            // matches none of these clauses and passes through unchanged.
            throw new SmtpException($"与 {endpoint.Host}:{endpoint.Port} 通信失败：{ex.Message}。请检查网络连通性，以及端口与加密方式是否匹配。");
        }
    }

    /// <summary>手动解析地址并带总预算地逐个尝试，失败/超时即关闭当前 socket。</summary>
    private static Socket ConnectSocket(string host, int port)
    {
        IPAddress[] addresses;
        try
        {
            addresses = Dns.GetHostAddresses(host);
        }
        catch (SocketException ex)
        {
            throw new SmtpException($"无法解析邮件服务器地址 {host}：{ex.Message}。请检查服务器地址拼写与 DNS 设置。");
        }

        if (addresses.Length == 0)
        {
            throw new SmtpException($"邮件服务器地址 {host} 未解析到任何 IP，请检查地址是否正确。");
        }

        IPAddress[] ordered = OrderForConnect(addresses);
        // TickCount64 is monotonic, so clock changes cannot stretch or shrink the budget.
        long deadline = Environment.TickCount64 + ConnectBudgetMs;
        int attempted = 0;

        foreach (IPAddress address in ordered)
        {
            // Checked before each try, so once the budget is spent the loop stops and the count
            // reports only addresses actually tried.
            int remaining = (int)(deadline - Environment.TickCount64);
            if (remaining <= 0)
            {
                break;
            }

            Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                Task connect = socket.ConnectAsync(new IPEndPoint(address, port));
                // Each try waits for the smaller of the per-address cap and what is left. For
                // example, two 6000 ms timeouts leave 8000 ms, so the third try gets 6000 ms and a
                // fourth gets 2000 ms.
                if (!connect.Wait(Math.Min(ConnectPerAddressMs, remaining)))
                {
                    // 不 await：超时后关闭 socket，让挂起的 Connect 以异常结束（带观察者，避免未观察异常）。
                    socket.Dispose();
                    _ = connect.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                    attempted++;
                    continue;
                }

                // Rethrows a fault unwrapped, while Wait above throws AggregateException if the
                // connect fails early; the filter below accepts both forms.
                connect.GetAwaiter().GetResult();
                return socket;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or AggregateException { InnerException: SocketException or ObjectDisposedException })
            {
                socket.Dispose();
                attempted++;
            }
        }

        // Reached when every address failed or the budget ran out; attempted counts both refused
        // and timed-out tries.
        throw new SmtpException($"无法连接到 {host}:{port}（已尝试 {attempted} 个 IP 地址）。请检查网络连通性、防火墙是否放行该端口，以及端口与加密方式是否匹配。");
    }

    /// <summary>IPv4 优先于 IPv6（DNS 常先回 IPv6；无 IPv6 出口时其连接会黑洞到超时）。</summary>
    internal static IPAddress[] OrderForConnect(IEnumerable<IPAddress> addresses)
        => addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

    /// <summary>
    /// Any other value falls back to a connection without TLS.
    /// </summary>
    private static SecureSocketOptions ToSecureSocketOptions(SmtpSecurity security) => security switch
    {
        SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
        SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
        _ => SecureSocketOptions.None
    };

    private static MimeKit.MimeMessage BuildMessage(SmtpMessage message)
    {
        var mime = new MimeKit.MimeMessage();
        // An empty display name becomes null, so From carries only the address.
        string senderName = message.SenderName.Length > 0 ? message.SenderName : null;
        mime.From.Add(new MailboxAddress(senderName, message.Sender));
        foreach (string recipient in message.Recipients)
        {
            // Parse throws ParseException on a malformed entry, which Send reports as an
            // address-format error; one bad recipient aborts the whole send.
            mime.To.Add(MailboxAddress.Parse(recipient));
        }

        mime.Subject = message.Subject;

        // 纯文本部分恒存在（确定性）。
        var text = new TextPart(TextFormat.Plain) { Text = message.Body };

        if (message.HtmlBody.Length == 0)
        {
            // 无 HTML：保持纯文本消息，不出现误导性的「文本+HTML」正文。
            mime.Body = text;
            return mime;
        }

        // 有 HTML：multipart/alternative 包含两部分，客户端择优展示 HTML。
        var alternative = new Multipart("alternative");
        // Plain text goes first because in multipart/alternative the last part is the preferred
        // one.
        alternative.Add(text);
        alternative.Add(new TextPart(TextFormat.Html) { Text = message.HtmlBody });
        mime.Body = alternative;
        return mime;
    }

    /// <summary>
    /// Adds a hint only for these three codes; any other code appends nothing.
    /// </summary>
    private static string Describe(SmtpErrorCode code) => code switch
    {
        SmtpErrorCode.SenderNotAccepted => "（发件人地址被服务器拒绝，通常需与认证账号一致）",
        SmtpErrorCode.RecipientNotAccepted => "（收件人地址被服务器拒绝）",
        SmtpErrorCode.MessageNotAccepted => "（邮件内容被服务器拒绝）",
        _ => string.Empty
    };
}
