namespace License.Sdk.License;

/// <summary>
/// 提交反馈结果
/// </summary>
public sealed record SubmitFeedbackResult(
    long Id,
    string Status);

/// <summary>
/// 提交反馈请求
/// </summary>
public sealed record SubmitFeedbackRequest(
    long MachineId,
    string? Email,
    string Content,
    string? FingerprintHash,
    string? ImageBase64);

/// <summary>
/// 支付订单请求
/// </summary>
public sealed record CreateOrderRequest(
    string ProductCode,
    string? FingerprintHash,
    FingerprintDto? Fingerprint,
    string? TradeType,
    string? OpenId);

/// <summary>
/// 设备指纹数据传输对象（服务端期望字段）
/// </summary>
public sealed record FingerprintDto(
    string Cpu,
    string Baseboard,
    string Disk,
    string Mac,
    string OsInfo)
{
    /// <summary>
    /// 从 SDK 指纹转换
    /// </summary>
    public static FingerprintDto From(global::License.Sdk.Fingerprint.HardwareFingerprint fp)
        => new(fp.Cpu, fp.Baseboard, fp.Disk, fp.Mac, fp.OsInfo);
}

/// <summary>
/// 注册机器请求
/// </summary>
public sealed record RegisterMachineRequest(
    string FingerprintHash,
    FingerprintDto Fingerprint);

/// <summary>
/// 激活请求
/// </summary>
public sealed record ActivateRequest(
    long MachineId,
    string ProductCode,
    string CardCode,
    string FingerprintHash);
