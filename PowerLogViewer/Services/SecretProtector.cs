/*
 * Encrypts secrets with Windows DPAPI and tags the Base64 ciphertext with a prefix naming its
 * scope. New values are always machine-scoped, while the legacy prefix is still readable. Every
 * failure path returns an empty string, so callers cannot tell an empty secret from an
 * undecryptable one.
 */
using System.Security.Cryptography;
using System.Text;

namespace PowerLogViewer.Services;

/// <summary>用 DPAPI 加解密本地保存的密钥，密文带有表示作用域的前缀。</summary>
internal static class SecretProtector
{
    private const string MachinePrefix = "dpapi-m:";
    private const string LegacyPrefix = "dpapi:";

    /// <summary>加密；加密失败时返回空串。</summary>
    public static string Protect(string plain)
    {
        if (plain.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // LocalMachine scope lets any account on this machine decrypt the value; no extra
            // entropy is passed.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            return MachinePrefix + Convert.ToBase64String(cipher);
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 解密。按前缀选择作用域；无法识别或无法解密时返回空串。
    /// </summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return string.Empty;
        }

        if (stored.StartsWith(MachinePrefix, StringComparison.Ordinal))
        {
            return Decrypt(stored[MachinePrefix.Length..], DataProtectionScope.LocalMachine);
        }

        if (stored.StartsWith(LegacyPrefix, StringComparison.Ordinal))
        {
            // 旧格式先按当前用户作用域解密，失败再按机器作用域
            var raw = stored[LegacyPrefix.Length..];
            // The legacy prefix does not record a scope, so decryption tries the user scope first
            // and falls back to machine scope whenever the first attempt yields an empty string.
            var viaUser = Decrypt(raw, DataProtectionScope.CurrentUser);
            return viaUser.Length > 0 ? viaUser : Decrypt(raw, DataProtectionScope.LocalMachine);
        }

        // Values without a known prefix, including plain text, are treated as unreadable.
        return string.Empty;
    }

    /// <summary>是否为旧格式的密文。</summary>
    public static bool IsLegacyScope(string? stored) => !string.IsNullOrEmpty(stored) && stored.StartsWith(LegacyPrefix, StringComparison.Ordinal);

    private static string Decrypt(string base64, DataProtectionScope scope)
    {
        try
        {
            // Bad Base64 and failed decryption both yield an empty string.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(base64), null, scope);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
