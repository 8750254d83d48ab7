/*
 * Holds the e-mail push settings, which are stored as JSON with the SMTP password kept only in
 * protected form through SecretProtector. Editing works on a Clone. Normalize then trims fields,
 * clamps the port and de-duplicates recipients before IsReady decides whether sending is possible.
 * ToEndpoint and ToMessage turn the settings into the connection and message values used for
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PowerLogViewer.Services;

/// <summary>邮件推送配置：捕获到日志时，把日志内容发到指定邮箱。</summary>
public sealed class MailConfig
{
    /// <summary>是否开启邮件推送。</summary>
    public bool Enabled { get; set; }

    /// <summary>系统关机或重启之前是否额外发送一封通知邮件。</summary>
    public bool ShutdownNotify { get; set; }

    /// <summary>SMTP 服务器地址，如 smtp.example.com。</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>SMTP 端口，一般为 465 或 587。</summary>
    public int Port { get; set; } = 465;

    /// <summary>传输加密方式。</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SmtpSecurity Security { get; set; } = SmtpSecurity.SslOnConnect;

    /// <summary>发件人邮箱地址。</summary>
    public string Sender { get; set; } = string.Empty;

    /// <summary>发件人显示名称，可留空。</summary>
    public string SenderName { get; set; } = string.Empty;

    /// <summary>登录用户名；留空时使用发件人邮箱地址。</summary>
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// SMTP 密码（加密存放）。明文仅在内存中短暂存在，绝不以明文写入配置文件；
    /// 密文绑定到本机用户账户，复制配置文件到其它机器或账户后密码将无法解密。
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        // Each read decrypts PasswordCipher again; there is no field that holds the plaintext.
        get => SecretProtector.Unprotect(PasswordCipher);
        // A null assignment is protected as an empty string.
        set => PasswordCipher = SecretProtector.Protect(value ?? string.Empty);
    }

    /// <summary>加密后的 SMTP 密码，写入配置文件。</summary>
    public string PasswordCipher { get; set; } = string.Empty;

    /// <summary>收件人地址列表。</summary>
    public List<string> Recipients { get; set; } = new();

    /// <summary>配置是否足够用于发送邮件。</summary>
    [JsonIgnore]
    public bool IsReady => Host.Trim().Length > 0 && Sender.Trim().Length > 0 && Recipients.Count > 0;

    /// <summary>实际生效的登录用户名。</summary>
    [JsonIgnore]
    public string EffectiveUser => User.Trim().Length > 0 ? User.Trim() : Sender.Trim();

    /// <summary>连接参数。</summary>
    public SmtpEndpoint ToEndpoint()
        => new(Host.Trim(), Port, Security, EffectiveUser, Password);

    /// <summary>把日志内容装配成邮件消息。</summary>
    public SmtpMessage ToMessage(string subject, string body, string htmlBody)
        => new(Sender.Trim(), SenderName.Trim(), Recipients, subject, body, htmlBody);

    /// <summary>
    /// 深拷贝配置；供设置窗口隔离编辑，避免“取消”后仍保留修改。
    /// </summary>
    public MailConfig Clone()
    {
        // Copies the cipher rather than the password, so no decryption happens, and gives the copy
        // its own recipient list so edits to it leave the original untouched.
        return new MailConfig
        {
            Enabled = Enabled,
            ShutdownNotify = ShutdownNotify,
            Host = Host,
            Port = Port,
            Security = Security,
            Sender = Sender,
            SenderName = SenderName,
            User = User,
            PasswordCipher = PasswordCipher,
            Recipients = Recipients.ToList(),
        };
    }

    /// <summary>规范化用户输入，并返回配置是否可用于发送。</summary>
    public bool Normalize()
    {
        Host = Host.Trim();
        Sender = Sender.Trim();
        SenderName = SenderName.Trim();
        User = User.Trim();
        // Example: 0 becomes 1 and 70000 becomes 65535.
        Port = Math.Clamp(Port, 1, 65535);
        // Example: the entries " a", "A" and "" become just "a"; the first spelling of a
        // case-insensitive duplicate is kept.
        Recipients = Recipients
            .Select(static recipient => recipient.Trim())
            .Where(static recipient => recipient.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return IsReady;
    }

    /// <summary>旧配置可在一次成功解密后重封装为本机账号范围，保留升级兼容性。</summary>
    public bool UpgradeSecretScope()
    {
        // A cipher outside the legacy scope is left alone and reports no change.
        if (!SecretProtector.IsLegacyScope(PasswordCipher))
        {
            return false;
        }

        string plaintext = SecretProtector.Unprotect(PasswordCipher);
        // An empty decrypted password is not re-protected, so the old cipher stays as it was.
        if (plaintext.Length == 0)
        {
            return false;
        }

        // The setter re-protects the plaintext into PasswordCipher; true tells the caller that the
        // cipher changed.
        Password = plaintext;
        return true;
    }

    /// <summary>把一段文本拆分为收件人列表；支持逗号、分号与换行分隔。</summary>
    public static List<string> ParseRecipients(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<string>();
        }

        // Full-width comma and semicolon, spaces, tabs and line breaks also separate entries;
        // "a；b" followed by a line "A" gives a and b.
        return text
            .Split([',', ';', '，', '；', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Trim())
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>把收件人列表拼回可编辑的文本。</summary>
    public static string JoinRecipients(IEnumerable<string> recipients)
    {
        // The comma-and-space separator is one that ParseRecipients splits on, so the joined text
        // can be edited and parsed back.
        return string.Join(", ", recipients);
    }
}
