/*
 * Holds user feedback, which starts Pending, becomes Replied when an admin answers, and separately
 * records whether the reply email went out. MarkReplied clears the sent time, so each new reply
 * needs MarkReplyEmailSent again once its email is delivered. Email, content and reply are
 * rejected when too long, while attachment metadata is silently truncated.
 */
namespace License.Domain;

/// <summary>
/// 反馈与建议（设计 §3.2 / §3.8 / §3.16）。
/// 附件：单图，路径与类型超长时截断。
/// </summary>
public sealed class Feedback
{
    public const int MaxEmailLength = 100;
    public const int MaxContentLength = 2000;
    public const int MaxReplyLength = 4000;
    public const int MaxAttachmentPathLength = 256;
    public const int MaxAttachmentContentTypeLength = 50;

    public long Id { get; private set; }
    public int ProductId { get; private set; }
    /// <summary>提交时关联的机器（可选；匿名提交为 null，§3.2）。</summary>
    public long? MachineId { get; private set; }
    public string Email { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public FeedbackStatus Status { get; private set; }
    public string? Reply { get; private set; }
    public DateTime? RepliedAtUtc { get; private set; }
    /// <summary>回复邮件的送达日志时间。null 表示没发（或发送失败/无收件邮箱）；非 null 表示已发出。
    /// 与 RepliedAtUtc 独立，互不污染。</summary>
    public DateTime? ReplyEmailSentAtUtc { get; private set; }
    public string? AttachmentPath { get; private set; }
    public string? AttachmentContentType { get; private set; }
    public long? AttachmentSize { get; private set; }
    public DateTime CreatedAtUtc { get; private set; }

    private Feedback() { }

    public static Feedback Create(int productId, long? machineId, string email, string content, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email, nameof(email));
        ArgumentException.ThrowIfNullOrWhiteSpace(content, nameof(content));
        // The limits apply to the untrimmed input, so leading and trailing spaces count toward
        // them even though the stored value is trimmed.
        if (email.Length > MaxEmailLength)
        {
            throw new ArgumentException($"邮箱长度不能超过 {MaxEmailLength} 字符", nameof(email));
        }

        if (content.Length > MaxContentLength)
        {
            throw new ArgumentException($"建议内容长度不能超过 {MaxContentLength} 字符", nameof(content));
        }

        return new Feedback
        {
            ProductId = productId,
            MachineId = machineId,
            Email = email.Trim(),
            Content = content.Trim(),
            Status = FeedbackStatus.Pending,
            CreatedAtUtc = nowUtc,
        };
    }

    /// <summary>管理员回复 → 状态变 Replied。</summary>
    public void MarkReplied(string reply, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reply, nameof(reply));
        // As in Create, the 4000 limit is measured before trimming. Replying again overwrites
        // Reply and RepliedAtUtc.
        if (reply.Length > MaxReplyLength)
        {
            throw new ArgumentException($"回复内容长度不能超过 {MaxReplyLength} 字符", nameof(reply));
        }

        Reply = reply.Trim();
        Status = FeedbackStatus.Replied;
        RepliedAtUtc = nowUtc;
        // 重新回复 → 重新发信：清掉旧送达日志。
        ReplyEmailSentAtUtc = null;
    }

    /// <summary>回复邮件发出后调用：记录送达日志时间。</summary>
    public void MarkReplyEmailSent(DateTime nowUtc)
    {
        // Not guarded by status, so it records the time even when no reply exists.
        ReplyEmailSentAtUtc = nowUtc;
    }

    public void Attach(string path, string contentType, long size)
    {
        // Overlong values are cut rather than rejected; a 300-character path keeps its first 256
        // characters. The size is stored unchecked, and a later call replaces the single
        // attachment.
        AttachmentPath = path.Length <= MaxAttachmentPathLength ? path : path[..MaxAttachmentPathLength];
        AttachmentContentType = contentType.Length <= MaxAttachmentContentTypeLength ? contentType : contentType[..MaxAttachmentContentTypeLength];
        AttachmentSize = size;
    }
}
