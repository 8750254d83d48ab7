/*
 * Result shapes handed back by the notification services: one per delivery channel from
 * NotifyDispatcher, and one per settings-bundle import from ConfigBundle.
 */
namespace PowerLogViewer.Services;

/// <summary>单个通道的投递结果。</summary>
/// <param name="Channel">通道标签（邮件为收件人列表）。</param>
/// <param name="Success">是否投递成功。</param>
/// <param name="Error">失败原因；成功时为 null。</param>
internal sealed record NotifyChannelResult(string Channel, bool Success, string? Error = null);

/// <summary>导入配置包的结果；失败时三组配置均为 null。</summary>
/// <param name="Ok">是否可以采用。</param>
/// <param name="Message">给用户看的一句话说明。</param>
/// <param name="Warnings">成功导入但需要用户留意的提醒。</param>
internal sealed record ConfigImportResult(bool Ok, string Message, MailConfig? Mail, ImConfig? Im,
    NotifyPolicy? Notify, IReadOnlyList<string> Warnings);
