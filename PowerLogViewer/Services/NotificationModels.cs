/*
 * Small enums for notifications. The mail and event kinds separate boot from shutdown, and
 * SmtpSecurity selects how the SMTP connection is encrypted.
 */
namespace PowerLogViewer.Services;

/// <summary>邮件种类：开关机。</summary>
internal enum MailKind
{
    Boot,
    Shutdown
}

/// <summary>事件种类：开关机。</summary>
public enum NotifyEventKind
{
    Boot,
    Shutdown
}

/// <summary>SMTP 加密方式。</summary>
public enum SmtpSecurity
{
    /// <summary>明文（不推荐）。</summary>
    None,

    /// <summary>STARTTLS，多为 587 端口。</summary>
    StartTls,

    /// <summary>直连 TLS，多为 465 端口。</summary>
    SslOnConnect
}
