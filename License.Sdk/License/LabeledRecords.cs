using System;

namespace License.Sdk.License
{
    /// <summary>
    /// Kết quả kích hoạt.
    /// Result of activation.
    /// </summary>
    public sealed record ActivateResult(string LicenseKey, string LicenseType, DateTime ExpireTime);

    /// <summary>
    /// Kết quả verify.
    /// Result of verify.
    /// </summary>
    public sealed record VerifyResult(bool Valid, string LicenseKey, string LicenseType, DateTime ExpireTime, int GraceDays, int RemainingGraceDays);

    /// <summary>
    /// Kết quả phục hồi.
    /// Result of recovery.
    /// </summary>
    public sealed record RecoverResult(string LicenseKey, string LicenseType, DateTime? ExpireTime);

    /// <summary>
    /// Kết quả bắt đầu trial từ server / Result of starting a trial from server.
    /// </summary>
    public sealed record StartTrialResult(string LicenseKey, string LicenseType, DateTime ExpireTime, int TrialDays);

    /// <summary>
    /// Yêu cầu trial từ server / Request trial from server.
    /// </summary>
    public sealed record StartTrialRequest(long MachineId, string FingerprintHash);

    /// <summary>
    /// Kết quả gửi email (từ server / server-side).
    /// </summary>
    public sealed record SendEmailResult(bool Sent, string To);

    /// <summary>
    /// Yêu cầu gửi email server-side / Request server-side email.
    /// </summary>
    public sealed record SendEmailRequest(long MachineId, string To, string Subject, string Body, string FingerprintHash);
}
