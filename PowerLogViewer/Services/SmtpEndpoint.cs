namespace PowerLogViewer.Services;

/// <summary>出站 SMTP 服务器的连接参数。</summary>
public sealed record SmtpEndpoint(string Host, int Port, SmtpSecurity Security, string User, string Password);
