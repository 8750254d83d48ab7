/*
 * Derives the free-trial state from a stored trial license, or from an injected day count during
 * diagnostics, and keeps the last result in Current. Evaluate always overwrites Current, even with
 * null. A null Current means no trial status is known, and that is exactly what CanOfferTrial
 * checks.
 */
namespace PowerLogViewer.Licensing;

/// <summary>试用状态。</summary>
internal sealed record TrialStatus(TrialPhase Phase, int DaysRemaining, DateTime ExpireLocal)
{
    /// <summary>即将到期的提醒阈值（天）。</summary>
    public const int ReminderThresholdDays = 3;

    /// <summary>是否还能继续使用。</summary>
    public bool IsActive => Phase == TrialPhase.Active;

    /// <summary>是否应当提示用户即将结束。</summary>
    public bool NeedsReminder => IsActive && DaysRemaining <= ReminderThresholdDays;

    /// <summary>人类可读的剩余时间描述。</summary>
    public string DescribeRemaining() => DaysRemaining switch
    {
        < 0 => "已结束",
        0 => "今天到期",
        _ => $"剩余 {DaysRemaining} 天"
    };
}

/// <summary>
/// 免费试用状态的判定与缓存。
/// </summary>
internal static class TrialState
{
    /// <summary>默认试用天数。</summary>
    public const int DefaultDays = 14;

    /// <summary>最后一次检查的结果，供呈现与诊断两用。</summary>
    public static TrialStatus Current { get; private set; }

    /// <summary>仅供诊断：注入的伪剩余天数。</summary>
    public static int? SimulatedDaysRemaining { get; set; }

    /// <summary>是否还可以开始新试用。</summary>
    public static bool CanOfferTrial => Current is null;

    /// <summary>已付费直接放行；否则才检查试用是否有效。</summary>
    public static bool Decide(bool paid, Func<bool> trialActive) => paid || trialActive();

    /// <summary>
    /// 按已保存的授权（或诊断用的伪剩余天数）求出试用状态，并记为当前状态。
    /// </summary>
    public static TrialStatus Evaluate(License.Sdk.License.StoredLicense stored, DateTime localNow)
    {
        // Whenever a simulated count is set, it takes precedence over the stored license;
        // ClearForDiagnostics removes it.
        if (SimulatedDaysRemaining is int simulated)
            return Current = Simulate(simulated, localNow);

        return Current = Derive(stored, localNow);
    }

    /// <summary>仅供诊断：注入一个状态以检查呈现。</summary>
    public static void SetForDiagnostics(TrialStatus status) => Current = status;

    /// <summary>仅供诊断：恢复"未知"状态。</summary>
    public static void ClearForDiagnostics()
    {
        Current = null;
        SimulatedDaysRemaining = null;
    }

    /// <summary>从已保存的授权推导试用状态；非试用型返回 null。</summary>
    private static TrialStatus Derive(License.Sdk.License.StoredLicense stored, DateTime localNow)
    {
        if (stored is null || !string.Equals(stored.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase))
            return null;

        var expire = stored.ExpireTime;
        var local = expire.Kind == DateTimeKind.Utc ? expire.ToLocalTime() : expire;
        // Days count calendar dates, while the phase compares exact times. On the expiry day
        // before the expiry time the result is 0 days and Active, and from that time on it is
        // Expired.
        var days = (int)(local.Date - localNow.Date).TotalDays;
        var phase = (localNow >= local) ? TrialPhase.Expired : TrialPhase.Active;

        return new TrialStatus(phase, days, local);
    }

    /// <summary>
    /// 诊断专用：伪剩余天数由调用方固定。
    /// </summary>
    private static TrialStatus Simulate(int daysRemaining, DateTime localNow)
    {
        // Here a count of 0 already means Expired, and the expiry is now shifted by the count. For
        // example, 3 gives Active with an expiry three days from now.
        var phase = daysRemaining > 0 ? TrialPhase.Active : TrialPhase.Expired;
        return new TrialStatus(phase, daysRemaining, localNow.AddDays(daysRemaining));
    }
}

/// <summary>试用阶段。</summary>
internal enum TrialPhase
{
    /// <summary>
    /// Only Active makes IsActive true, so NeedsReminder is never true once the phase is Expired.
    /// </summary>
    Active, // 试用中
    Expired // 已到期
}
