/*
 * net48 compatibility: .NET Framework has no ECDsa PEM import/export and no DSASignatureFormat.
 * These members only let OfflineLicenseSigner compile there; the offline licence really runs on
 * net10.0 (Mono has no ECDsa at all), and the program configures no offline key.
 */
#if NETFRAMEWORK
namespace System.Security.Cryptography
{
    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }

    public static class ECDsaCompat
    {
        public static void ImportFromPem(this ECDsa ecdsa, string pem) => throw Unsupported();

        public static string ExportPkcs8PrivateKeyPem(this ECDsa ecdsa) => throw Unsupported();

        public static string ExportSubjectPublicKeyInfoPem(this ECDsa ecdsa) => throw Unsupported();

        public static byte[] SignData(this ECDsa ecdsa, byte[] data, HashAlgorithmName hash, DSASignatureFormat format) => throw Unsupported();

        public static bool VerifyData(this ECDsa ecdsa, byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) => throw Unsupported();

        private static CryptographicException Unsupported() => new("离线授权签名需要 .NET 10（ECDsa PEM）");
    }
}
#endif
