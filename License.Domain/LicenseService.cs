/*
 * Decides whether a licence is in force and how many offline grace days remain, and pushes
 * subscription expiry forward on renewal. Both methods take the current time from the caller.
 * Check refreshes the licence's last-verify time only when it is valid, and the grace count then
 * starts from that time.
 */
namespace License.Domain;

/// <summary>授权域服务：校验 + 续费。</summary>
public static class LicenseService
{
    /// <summary>
    /// 校验授权：有效则刷新宽限心跳。时间由调用方注入。
    /// RemainingGraceDays = Grace - 距上次刷新天数（从未刷新则满额）。
    /// </summary>
    public static LicenseCheckResult Check(License license, Product product, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(product);

        var valid = license.IsEffectiveAt(nowUtc);
        if (valid)
        {
            license.RefreshLastVerify(nowUtc);
        }

        // A valid check has just set last to nowUtc, so elapsed is 0 and grace is full. An invalid
        // licence last verified 3.7 days ago with GraceDays 7 gives elapsed 3 (truncated) and
        // remaining 4. Never verified counts as 0, and a last time later than now is floored at 0.
        var elapsedDays = license.LastVerifyAtUtc is { } last
            ? Math.Max(0, (int)(nowUtc - last).TotalDays)
            : 0;
        var remaining = Math.Max(0, product.GraceDays - elapsedDays);

        return new LicenseCheckResult(
            valid,
            license.LicenseKey,
            license.LicenseType,
            license.Status,
            license.ExpireTimeUtc,
            product.GraceDays,
            remaining);
    }

    /// <summary>
    /// 续费：订阅型顺延，从当前到期时间或 now 取较大者 + SubscriptionDays。
    /// 永久型不允许续费。
    /// </summary>
    public static void Renew(License license, Product product, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(product);

        // The product's type decides this, not the licence's own LicenseType.
        if (product.LicenseType != LicenseType.Subscription)
        {
            throw new DomainException("该产品为永久授权，无需续期");
        }

        // Example: expiry 10 days ahead and SubscriptionDays 30 gives 40 days from now. An expired
        // licence counts from now, so the lapsed days are not credited.
        var baseTime = license.ExpireTimeUtc > nowUtc ? license.ExpireTimeUtc : nowUtc;
        license.Extend(baseTime.AddDays(product.SubscriptionDays));
    }
}
