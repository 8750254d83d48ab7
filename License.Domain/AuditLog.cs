/*
 * Builds an audit record for sensitive admin operations, which cannot be changed after creation.
 * One factory fits every string into its column limit. Nothing is rejected: any value longer than
 * its limit is cut to a prefix, so an oversized state snapshot is kept in part instead of failing
 * the write.
 */
namespace License.Domain;

/// <summary>
/// 审计日志。
/// 记录后台敏感操作（登录 / 改密 / 删账号 / CRUD）。
/// 列长冻结：ACTION 32 / TARGET_TYPE 16 / TARGET_ID 64 / OPERATOR 64 / BEFORE_STATE+AFTER_STATE 512 / IP_ADDRESS 45（容纳 IPv6）。
/// </summary>
public sealed class AuditLog
{
    public const int MaxActionLength = 32;
    public const int MaxTargetTypeLength = 16;
    public const int MaxTargetIdLength = 64;
    public const int MaxOperatorLength = 64;
    public const int MaxStateLength = 512;
    public const int MaxIpLength = 45;

    public long Id { get; private set; }
    public string Action { get; private set; } = string.Empty;
    public string TargetType { get; private set; } = string.Empty;
    public string TargetId { get; private set; } = string.Empty;
    public string Operator { get; private set; } = string.Empty;
    public string BeforeState { get; private set; } = string.Empty;
    public string AfterState { get; private set; } = string.Empty;
    public string IpAddress { get; private set; } = string.Empty;
    public DateTime CreatedAtUtc { get; private set; }

    private AuditLog()
    {
    }

    public static AuditLog Create(string action, string targetType, string targetId, string operatorName,
        string beforeState, string afterState, string ipAddress, DateTime nowUtc)
    {
        // Only length is enforced; empty strings are stored as they are, and the time comes from
        // the caller.
        return new AuditLog
        {
            Action = Truncate(action, MaxActionLength),
            TargetType = Truncate(targetType, MaxTargetTypeLength),
            TargetId = Truncate(targetId, MaxTargetIdLength),
            Operator = Truncate(operatorName, MaxOperatorLength),
            BeforeState = Truncate(beforeState, MaxStateLength),
            AfterState = Truncate(afterState, MaxStateLength),
            IpAddress = Truncate(ipAddress, MaxIpLength),
            CreatedAtUtc = nowUtc,
        };
    }

    /// <summary>
    /// Keeps the first max characters, so a 600-character state becomes its first 512; values at or
    /// under the limit come back unchanged.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max];
}
