namespace License.Domain;

/// <summary>授权校验结果。</summary>
public sealed record LicenseCheckResult(
    bool Valid,
    string LicenseKey,
    LicenseType LicenseType,
    LicenseStatus Status,
    DateTime ExpireTimeUtc,
    int GraceDays,
    int RemainingGraceDays);
