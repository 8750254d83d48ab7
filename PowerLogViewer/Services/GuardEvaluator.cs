/*
 * Decides whether a boot is abnormal under the policy. It returns None when the guard is off.
 * Otherwise it collects one reason for a boot outside the allowed window and one for a changed
 * public IP, then merges them into a single finding.
 */
namespace PowerLogViewer.Services;

/// <summary>开机校验的结论：是否异常，以及原因（供通知正文使用）。</summary>
public readonly record struct GuardFinding(bool Abnormal, string Reason)
{
    public static GuardFinding None => new(false, string.Empty);
}

/// <summary>
/// 开机校验的判定逻辑，抽成纯函数以便单元测试覆盖。
/// </summary>
internal static class GuardEvaluator
{
    /// <summary>综合「开机时段 + 公网 IP 变化」两项做开机校验。</summary>
    public static GuardFinding EvaluateBoot(NotifyPolicy policy, DateTime bootTime, string? lastPublicIp, string? currentPublicIp)
    {
        if (!policy.GuardEnabled)
        {
            return GuardFinding.None;
        }

        var reasons = new List<string>();

        if (!policy.InAllowedWindow(bootTime))
        {
            reasons.Add($"非预期时段开机（{bootTime:HH:mm}，允许时段 {policy.AllowedStartHour:D2}:00–{policy.AllowedEndHour:D2}:00）");
        }

        // 拿不到公网 IP（离线 / 第一次记录）时不告警，避免误报；只有两次都拿到且不同才算异常。
        if (policy.NotifyOnIpChange
            && !string.IsNullOrWhiteSpace(lastPublicIp)
            && !string.IsNullOrWhiteSpace(currentPublicIp)
            && !string.Equals(lastPublicIp.Trim(), currentPublicIp.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores surrounding spaces and letter case, so the same address with
            // a trailing space counts as unchanged.
            reasons.Add($"公网 IP 变化（{lastPublicIp.Trim()} → {currentPublicIp.Trim()}）");
        }

        // Both reasons, when present, are joined with "；" into one Reason; with none, the Reason
        // is empty.
        return reasons.Count == 0
            ? GuardFinding.None
            : new GuardFinding(true, string.Join("；", reasons));
    }
}
