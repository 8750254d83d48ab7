/*
 * Rewrites a built report so that an abnormal boot stands out: a subject prefix, a reminder line
 * on top of the plain text and a banner at the top of the HTML body.
 */
namespace PowerLogViewer.Services;

/// <summary>通知内容的加工。</summary>
internal static class NotifyContent
{
    /// <summary>把一份报告标注为异常：主题加前缀，正文与 HTML 顶部写明原因。</summary>
    public static (string Subject, string Text, string Html) MarkAbnormal(string subject, string text, string html, string reason)
    {
        var banner = "<div style=\"margin:0 0 16px;padding:12px 16px;border-radius:8px;background:#fdecea;"
            + "border:1px solid #f5c2c0;color:#b3261e;font-size:15px;font-weight:600;\">⚠ 异常提醒："
            + MailReportBuilder.EscapeMarkup(reason) + "</div>";
        // The banner goes right after the opening body tag, ahead of everything the body shows.
        var bodyTag = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        var at = bodyTag < 0 ? 0 : html.IndexOf('>', bodyTag) + 1;
        return ("【异常】" + subject,
            $"【异常提醒】{reason}\n\n{text}",
            html.Insert(at, banner));
    }
}
