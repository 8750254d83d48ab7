/*
 * Wraps a signed offline licence payload with a format version, an algorithm tag and a base64
 * signature, and converts it to and from JSON text. Serialize always writes the current version
 * and ES256. Parse returns whatever the file holds and leaves it to callers to check them.
 */
namespace License.Domain;

/// <summary>
/// 离线授权包（落地文件）。<see cref="Signature"/> = ECDSA P-256 over
/// <see cref="OfflineLicensePayload.CanonicalString"/>。签名以 base64 字符串持久化（便于落文本列）。
/// </summary>
public sealed record OfflineLicenseFile(
    int Version,
    string Algorithm,
    OfflineLicensePayload Payload,
    string Signature)
{
    /// <summary>当前格式版本（v1，签名内容契约）。</summary>
    public const int CurrentVersion = 1;

    /// <summary>签名算法标识。</summary>
    public const string Es256 = "ES256";

    /// <summary>序列化为 JSON 文本（落地文件）。</summary>
    public static string Serialize(OfflineLicensePayload payload, byte[] derSignature) =>
        System.Text.Json.JsonSerializer.Serialize(
            new OfflineLicenseFile(CurrentVersion, Es256, payload, Convert.ToBase64String(derSignature)),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    /// <summary>从 JSON 文本还原；结构损坏返回 null。</summary>
    public static OfflineLicenseFile? Parse(string json)
    {
        try
        {
            // Property names match case-insensitively. Malformed JSON gives null instead of
            // throwing, and so does the literal JSON null.
            return System.Text.Json.JsonSerializer.Deserialize<OfflineLicenseFile>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
