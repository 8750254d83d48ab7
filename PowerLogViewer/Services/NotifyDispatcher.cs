/*
 * Sends one alert to the mail channel and to each chat channel, each on its own thread-pool task.
 * It waits for all of them, or until the time budget runs out, and returns one result per task:
 * mail first, then the channels in list order. SendMail and SendIm turn every exception into a
 * failed result, so one channel's failure never reaches the caller or the other tasks.
 * RecordHistory then writes those results into the shared history under a single timestamp.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PowerLogViewer.Services;

/// <summary>
/// 把同一条提醒并行投递到邮件与各 IM 通道：任一通道失败都不影响其余通道，
/// 全部收集为 <see cref="NotifyChannelResult"/>。
/// </summary>
internal static class NotifyDispatcher
{
    /// <summary>
    /// 并行投递到当前已启用的全部通道。
    /// <paramref name="budget"/> 给出整批投递的墙钟预算：逾期未完成的通道记为失败（超过投递时限），
    /// 不再阻塞调用线程。
    /// </summary>
    public static List<NotifyChannelResult> Send(MailConfig? mail,
        IReadOnlyList<ImChannelConfig> channels, string subject, string body, string html,
        TimeSpan? budget = null)
    {
        // Tasks are added in a fixed order (mail, then channels), and results are built in the
        // same order, so callers can pair each result with its source.
        var tasks = new List<Task<NotifyChannelResult>>();
        if (mail is not null)
        {
            tasks.Add(Task.Run(() => SendMail(mail, subject, body, html)));
        }
        foreach (var channel in channels)
        {
            tasks.Add(Task.Run(() => SendIm(channel, subject, body)));
        }
        // With no mail config and an empty channel list, nothing runs and an empty list is
        // returned without waiting.
        if (tasks.Count == 0)
        {
            return [];
        }
        if (budget is { } limit)
        {
            // The returned bool is ignored. Tasks still running when the budget ends are left
            // running and are reported as failed in the loop below.
            Task.WaitAll(tasks.ToArray(), limit);
        }
        else
        {
            Task.WaitAll(tasks.ToArray());
        }
        var results = new List<NotifyChannelResult>(tasks.Count);
        foreach (var task in tasks)
        {
            // The send helpers catch every exception, so a finished task always completes
            // successfully here. Only unfinished tasks get the placeholder result.
            results.Add(task.IsCompletedSuccessfully
                ? task.Result
                : new NotifyChannelResult("未完成的通道", false, "超过投递时限，未能在预算内完成。"));
        }
        return results;
    }

    /// <summary>把投递结果逐条记入互通记录。</summary>
    public static void RecordHistory(string kind, IReadOnlyList<NotifyChannelResult> results)
    {
        // Every entry in one batch gets this same time, even if the channels finished at different
        // moments.
        var now = DateTime.Now;
        NotifyHistory.Append(results.Select(r => new NotifyHistoryEntry
        {
            Time = now, Kind = kind, Channel = r.Channel,
            Success = r.Success, Detail = r.Error ?? string.Empty
        }));
    }

    private static NotifyChannelResult SendMail(MailConfig mail, string subject, string body, string html)
    {
        // The label joins the recipients with "、", so recipients a and b give "a、b". With no
        // recipients it falls back to the generic mail label.
        var recipients = mail.Recipients.Count == 0 ? "邮件" : string.Join("、", mail.Recipients);
        try
        {
            SmtpMailSender.Send(mail.ToEndpoint(), mail.ToMessage(subject, body, html));
            return new NotifyChannelResult(recipients, true);
        }
        catch (Exception ex)
        {
            return new NotifyChannelResult(recipients, false, ex.Message);
        }
    }

    private static NotifyChannelResult SendIm(ImChannelConfig channel, string subject, string body)
    {
        var label = ImChannelLabels.ToLabel(channel.Channel);
        try
        {
            ImSender.Send(channel, subject, body);
            return new NotifyChannelResult(label, true);
        }
        catch (Exception ex)
        {
            return new NotifyChannelResult(label, false, ex.Message);
        }
    }
}
