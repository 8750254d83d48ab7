/*
 * Holds one outgoing mail's data and the single exception type through which every send failure
 * reaches the user.
 */
namespace PowerLogViewer.Services;

public sealed record SmtpMessage(
    string Sender,
    string SenderName,
    IReadOnlyList<string> Recipients,
    string Subject,
    string Body,
    string HtmlBody);

public sealed class SmtpException : Exception
{
    public SmtpException(string message) : base(message) { }
}
