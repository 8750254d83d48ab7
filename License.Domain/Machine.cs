/*
 * Models a customer machine, keyed by a hardware fingerprint hash, with first-seen and last-seen
 * times from the system clock. Create checks and normalises the fingerprint and sets both times.
 * Touch later moves last-seen forward.
 */
namespace License.Domain;

/// <summary>
/// 机器聚合：指纹 SHA-256（create 时校验 64 位）+ first_seen/last_seen。
/// </summary>
public sealed class Machine
{
    public long Id { get; private set; }
    public string FingerprintHash { get; private set; } = string.Empty;
    public string? OsInfo { get; private set; }
    public DateTime FirstSeenAtUtc { get; private set; }
    public DateTime LastSeenAtUtc { get; private set; }

    private Machine()
    {
    }

    /// <summary>新建机器。指纹必须是 64 位 SHA-256 十六进制。</summary>
    public static Machine Create(string fingerprintHash, string? osInfo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprintHash);
        // Beyond being non-blank, a length of exactly 64 is the only format rule applied here.
        if (fingerprintHash.Length != 64)
        {
            throw new ArgumentException("机器指纹必须是 64 位 SHA-256 十六进制", nameof(fingerprintHash));
        }

        var now = DateTime.UtcNow;
        // Stored upper-case, so lower- and upper-case hex of the same hash end up equal.
        return new Machine
        {
            FingerprintHash = fingerprintHash.ToUpperInvariant(),
            OsInfo = osInfo,
            FirstSeenAtUtc = now,
            LastSeenAtUtc = now,
        };
    }

    /// <summary>刷新最后出现时间；osInfo 非空则覆盖，空串不覆盖。</summary>
    public void Touch(string? osInfo)
    {
        LastSeenAtUtc = DateTime.UtcNow;
        // Null, empty or whitespace-only input keeps the previously stored OS info.
        if (!string.IsNullOrWhiteSpace(osInfo))
        {
            OsInfo = osInfo;
        }
    }
}
