namespace License.Domain;

/// <summary>签名内容（规范化序列化的输入；字段顺序即签名契约，勿改）。</summary>
public sealed record OfflineLicensePayload(
    string LicenseKey,
    string ProductCode,
    string FingerprintHash,
    string LicenseType,
    long MachineId,
    DateTime ExpireTimeUtc,
    DateTime IssuedAtUtc)
{
    /// <summary>签名用的规范化字符串（UTF-8，签名契约）。</summary>
    public string CanonicalString() =>
        string.Join('\n', LicenseKey, ProductCode, FingerprintHash,
            LicenseType, MachineId.ToString(), ExpireTimeUtc.Ticks.ToString(), IssuedAtUtc.Ticks.ToString());
}
