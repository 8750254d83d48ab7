/*
 * Holds the integer business error codes that API responses carry, so clients can branch on the
 * number. The leading digits group them into request, order and product, license, card code, email
 * log and feedback ranges.
 */
namespace License.Domain;

/// <summary>
/// 后台 API 的稳定业务错误码，客户端按 code 匹配而不是解析 msg。
/// 0 = 成功；10xxx = 请求层；20xxx = 订单/商品；30xxx = 授权；40xxx = 卡密；
/// 50xxx/60xxx 分别为邮件日志 API 与反馈 API 专用错误码。
/// </summary>
public static class ApiErrorCodes
{
    /// <summary>
    /// Zero is the only success value; every other constant here is an error.
    /// </summary>
    public const int Ok = 0;

    // 请求 / 鉴权层
    public const int SignError = 10001;
    public const int RequestExpired = 10002;
    public const int FingerprintIncomplete = 10003;
    public const int InvalidApp = 10004;
    public const int CrossProduct = 10005;
    public const int RateLimit = 10006;

    // 订单 / 商品
    public const int OrderNotFound = 20001;
    public const int OrderNotPaid = 20002;
    public const int OrderAlreadyPaid = 20003;
    public const int ProductNotFound = 20004;
    public const int ProductDisabled = 20005;

    // 授权
    public const int LicenseInvalid = 30001;
    public const int LicenseExpired = 30002;
    public const int MachineMismatch = 30003;
    public const int TrialNotAvailable = 30004;
    public const int TrialAlreadyClaimed = 30005;

    // 卡密兑换
    public const int CardCodeInvalid = 40001;
    public const int CardCodeUsed = 40002;
    public const int CardCodeRevoked = 40003;

    // 邮件日志
    public const int EmailInvalid = 50001;
    public const int EmailTooFrequent = 50002;
    public const int EmailContentTooLong = 50003;

    // 反馈
    public const int FeedbackEmailInvalid = 60001;
    public const int FeedbackTooFrequent = 60002;
    public const int FeedbackContentInvalid = 60003;
    public const int FeedbackDailyLimit = 60004;
    public const int FeedbackAttachmentInvalid = 60005;

    /// <summary>
    /// Unknown is 50000, in the same 5xxxx block as the email log codes 50001 to 50003 but equal to
    /// none of them.
    /// </summary>
    public const int Unknown = 50000;
}
