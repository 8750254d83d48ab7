/*
 * Signs and verifies the payload's canonical string, encoded as UTF-8, with ECDSA over SHA-256,
 * and creates P-256 key pairs as PEM. Signatures are the fixed-length r‖s form. SignPem returns
 * raw bytes, which must be base64-encoded before VerifyPem, since it expects base64. Both sides
 * rebuild the canonical string, so changing any payload field makes verification fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace License.Domain;

/// <summary>
/// ECDSA P-256 + SHA-256，签规范化串；签名格式 IEEE P1363（r‖s 固定 64 字节，JWS ES256）。
/// 用 .NET 原生 API，不用字节拼接。
/// </summary>
public static class OfflineLicenseSigner
{
    public static byte[] SignPem(OfflineLicensePayload payload, string privateKeyPem)
    {
        // The curve comes from the imported PEM key, not from Create. Import or signing errors are
        // not caught here and reach the caller.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        return ecdsa.SignData(Encoding.UTF8.GetBytes(payload.CanonicalString()), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static bool VerifyPem(OfflineLicensePayload payload, string signatureBase64, string publicKeyPem)
    {
        byte[] sig;
        try
        {
            // Text that is not valid base64 counts as a failed check, not an error.
            sig = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload.CanonicalString()), sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // Failures that raise CryptographicException, during key import or verification, are
            // reported as false.
            return false;
        }
    }

    /// <summary>生成密钥对（PKCS#8 私钥 / SPKI 公钥 PEM）。</summary>
    public static (string privateKeyPem, string publicKeyPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var priv = ecdsa.ExportPkcs8PrivateKeyPem();
        var pub = ecdsa.ExportSubjectPublicKeyInfoPem();
        return (priv, pub);
    }
}
