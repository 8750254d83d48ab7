/*
 * Decides, from the clock and an abnormal flag, whether an alert goes out. The abnormal-only
 * switch is checked first, then quiet hours, and abnormal events pass both checks. Hour settings
 * are whole-hour windows [start, end) that may wrap past midnight, and Normalize keeps them within
 * 0–23. Evaluate reads only the quiet-hours and abnormal-only settings; the allowed window is
 * reached only through InAllowedWindow.
 */
using System;

namespace PowerLogViewer.Services;

/// <summary>一次免打扰判定的结果。</summary>
/// <param name="Send">是否应发出这条提醒。</param>
/// <param name="Abnormal">当次是否被判定为异常事件。</param>
/// <param name="Reason">一条被发送的异常提醒附带的说明（空 = 无）。</param>
/// <param name="Suppressed">被抑制时的一句话原因。</param>
public readonly record struct NotifyDecision(bool Send, bool Abnormal, string Reason, string Suppressed);

/// <summary>
/// 通知免打扰策略：夜间不扰民，但异常事件仍需绕过来报信。
/// 纯逻辑，不碰 UI / 计时器，便于测试。
/// </summary>
public sealed class NotifyPolicy
{
    /// <summary>总开关：开启后免打扰时段内非异常的提醒不发送。</summary>
    public bool QuietHoursEnabled { get; set; }

    /// <summary>免打扰时段的小时范围 [start, end)，支持跨零点（如夜间 23:00—次日 07:00）。</summary>
    public int QuietStartHour { get; set; } = 23;
    public int QuietEndHour { get; set; } = 7;

    /// <summary>总开关：只有异常事件才发送。</summary>
    public bool AbnormalOnly { get; set; }

    /// <summary>守护总开关。</summary>
    public bool GuardEnabled { get; set; }

    /// <summary>允许发送窗口的小时范围 [start, end)，支持跨零点（如 07:00—23:00）。</summary>
    public int AllowedStartHour { get; set; } = 7;
    public int AllowedEndHour { get; set; } = 23;

    /// <summary>网络 IP 变更即刻提醒，默认开启。</summary>
    public bool NotifyOnIpChange { get; set; } = true;

    /// <summary>
    /// Returns an independent copy of all eight settings. All of them are value types, so changing
    /// the copy never affects this instance.
    /// </summary>
    public NotifyPolicy Clone() => new()
    {
        QuietHoursEnabled = QuietHoursEnabled,
        QuietStartHour = QuietStartHour,
        QuietEndHour = QuietEndHour,
        AbnormalOnly = AbnormalOnly,
        GuardEnabled = GuardEnabled,
        AllowedStartHour = AllowedStartHour,
        AllowedEndHour = AllowedEndHour,
        NotifyOnIpChange = NotifyOnIpChange
    };

    /// <summary>把小时值钳到 0—23（手改配置文件越界时兜底）。</summary>
    public void Normalize()
    {
        // Example: a stored 25 becomes 23 and a stored -1 becomes 0.
        QuietStartHour = Math.Clamp(QuietStartHour, 0, 23);
        QuietEndHour = Math.Clamp(QuietEndHour, 0, 23);
        AllowedStartHour = Math.Clamp(AllowedStartHour, 0, 23);
        AllowedEndHour = Math.Clamp(AllowedEndHour, 0, 23);
    }

    /// <summary>当前时刻是否处于免打扰时段（总开关关闭时恒为 false）。</summary>
    public bool InQuietHours(DateTime now) => QuietHoursEnabled && InHourWindow(now.Hour, QuietStartHour, QuietEndHour);

    /// <summary>给定时刻是否处于「允许发送」窗口内。</summary>
    public bool InAllowedWindow(DateTime time) => InHourWindow(time.Hour, AllowedStartHour, AllowedEndHour);

    /// <summary>
    /// 判定一条原本要发出的提醒是否应被抑制。
    /// 异常事件永远放行：只开「仅异常」时它是唯一放行的类型；只开免打扰时它穿透时段。
    /// </summary>
    public NotifyDecision Evaluate(DateTime now, bool abnormal, string reason)
    {
        // Because abnormal-only is checked first, a normal alert during quiet hours with both
        // switches on reports the abnormal-only reason.
        if (AbnormalOnly && !abnormal)
        {
            return new NotifyDecision(false, false, string.Empty, "已设置「仅异常事件才通知」");
        }
        // Example: quiet hours 23–7 enabled, time 02:30, normal alert. InHourWindow(2, 23, 7)
        // takes the wrapping branch, 2 < 7 is true, so the alert is suppressed. An abnormal alert
        // skips this check and is sent with its reason.
        if (!abnormal && InQuietHours(now))
        {
            return new NotifyDecision(false, false, string.Empty,
                $"免打扰时段（{QuietStartHour:D2}:00–{QuietEndHour:D2}:00）");
        }
        return new NotifyDecision(true, abnormal, reason, string.Empty);
    }

    /// <summary>小时 [start, end) 窗口判定；start == end 视为整天。</summary>
    private static bool InHourWindow(int hour, int start, int end)
    {
        if (start == end)
        {
            return true;
        }
        // The non-wrapping window 7–23 covers hours 7 through 22. The wrapping window 23–7 covers
        // hour 23 and hours 0 through 6.
        return start < end ? hour >= start && hour < end : hour >= start || hour < end;
    }
}
