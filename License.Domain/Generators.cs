/*
 * Generates random identifiers from the cryptographic RNG and provides the SHA-256 hash under
 * which card codes are stored. Licence and card codes share a 32-symbol alphabet without I, O, 0
 * and 1. Order and batch numbers join a UTC timestamp with a random suffix, and app credentials
 * are uppercase hex.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace License.Domain;

/// <summary>生成授权码（5 段 × 5 字符，CPRNG，去歧义字符）。设计 §3.5：密钥生成一律用 CPRNG。</summary>
public static class LicenseKeyGenerator
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Generate()
    {
        Span<char> buffer = stackalloc char[25];
        // Filling the chars with random bytes makes each one a uniform 16-bit value. Because 65536
        // divides evenly by 32, the modulo maps 2048 values to each symbol, so every symbol is
        // equally likely.
        RandomNumberGenerator.Fill(MemoryMarshal.AsBytes(buffer));
        for (var i = 0; i < buffer.Length; i++)
        {
            buffer[i] = Alphabet[buffer[i] % Alphabet.Length];
        }

        // The result is 29 characters: five groups of five joined by four dashes.
        return $"{buffer[..5]}-{buffer[5..10]}-{buffer[10..15]}-{buffer[15..20]}-{buffer[20..25]}";
    }
}

/// <summary>订单号生成器：LS + yyyyMMddHHmmssfff（17 位绝对时间） + 8 位随机数，总 27 位，前缀让日志可读。设计 §3.8 / §4.7.1。</summary>
public static class OrderNoGenerator
{
    public static string Generate(DateTimeOffset now)
    {
        // Converted to UTC first, so the same instant gives the same timestamp whatever offset is
        // passed. Two orders in one millisecond differ only in the 8-digit suffix.
        var ts = now.ToUniversalTime().ToString("yyyyMMddHHmmssfff");
        var rnd8 = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
        return "LS" + ts + rnd8;
    }
}

/// <summary>卡密码生成器与哈希工具。</summary>
public static class CardCodeGenerator
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>20 字符 CPRNG，段式 4-4-4-4-4 拼接 + 破折号（与授权码同字母表）。</summary>
    public static string Generate()
    {
        Span<char> buffer = stackalloc char[20];
        RandomNumberGenerator.Fill(MemoryMarshal.AsBytes(buffer));
        for (var i = 0; i < buffer.Length; i++)
        {
            buffer[i] = Alphabet[buffer[i] % Alphabet.Length];
        }

        // The result is 24 characters. Hash neither strips dashes nor changes case, so the stored
        // hash depends on this exact form.
        return $"{buffer[..4]}-{buffer[4..8]}-{buffer[8..12]}-{buffer[12..16]}-{buffer[16..20]}";
    }

    /// <summary>SHA-256 大写十六进制（存量 hashlen='64'，服务端只存哈希）。</summary>
    public static string Hash(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>批次号
    /// 格式 B + yyyyMMddHHmmss（14 位） + 2 位随机数，总 17 位（≤ CardCode.MaxBatchNoLength=24，单点收口）。</summary>
    public static string NewBatchNo(DateTimeOffset now)
        => $"B{now.ToUniversalTime():yyyyMMddHHmmss}{RandomNumberGenerator.GetInt32(0, 100):D2}";
}

/// <summary>App 凭证生成器：CPRNG + 大写十六进制。</summary>
public static class AppCredentialsGenerator
{
    /// <summary>
    /// APP plus 16 hex characters from 8 random bytes, 19 characters in all; the secret is 48 hex
    /// characters from 24 bytes.
    /// </summary>
    public static string NewAppId() => $"APP{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}";

    public static string NewAppSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
}
