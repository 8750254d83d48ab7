/*
 * Turns a stored subscription license into a local expiry time plus a whole-day count, and
 * IsExpired, NeedsReminder and DescribeRemaining all derive from that count. Any other license
 * type, or no license, yields null.
 */
namespace PowerLogViewer.Licensing;

/// <summary>订阅状态，供界面与提醒逻辑使用。</summary>
internal sealed record SubscriptionInfo(DateTime ExpireLocal, int DaysRemaining)
{
    /// <summary>距到期不足该天数时弹出强提醒。</summary>
    public const int ReminderThresholdDays = 7;

    /// <summary>是否已经到期。</summary>
    public bool IsExpired => DaysRemaining < 0;

    /// <summary>是否需要强提醒（已到期或即将到期）。</summary>
    public bool NeedsReminder => DaysRemaining <= ReminderThresholdDays;

    /// <summary>人类可读的剩余时间描述。</summary>
    public string DescribeRemaining() => DaysRemaining switch
    {
        < 0 => $"已过期 {-DaysRemaining} 天",
        0 => "今天到期",
        _ => $"剩余 {DaysRemaining} 天"
    };

    /// <summary>从已保存的授权解析；非订阅型返回 null。</summary>
    public static SubscriptionInfo From(License.Sdk.License.StoredLicense? stored)
    {
        if (stored is null || !string.Equals(stored.LicenseType, "Subscription", StringComparison.OrdinalIgnoreCase))
            return null;

        var expire = stored.ExpireTime;
        var local = expire.Kind == DateTimeKind.Utc ? expire.ToLocalTime() : expire;

        // 按日历日计算：到期日当天记为"今天到期"
        var days = (int)(local.Date - DateTime.Now.Date).TotalDays;
        return new SubscriptionInfo(local, days);
    }
}
