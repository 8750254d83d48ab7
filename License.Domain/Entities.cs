/*
 * Domain entities for admin users, card codes and per-machine licences, each built only through a
 * static factory behind a private constructor, so every instance passes the same checks. A
 * CardCode moves from Unused to Used once, or to Revoked from any state. A License starts Active
 * and moves among Active, Suspended, Expired and Revoked. Methods that take time get the current
 * UTC time from the caller, while the factories and most licence transitions read the clock
 * themselves.
 */
using System.Security.Cryptography;

namespace License.Domain;

/// <summary>后台管理员。</summary>
public sealed class AppUser
{
    public long Id { get; private set; }
    public string OpenId { get; private set; } = string.Empty;
    public string? Nickname { get; private set; }
    public DateTime CreatedAtUtc { get; private set; }

    private AppUser() { }

    public static AppUser Create(string openId, string? nickname)
    {
        // A whitespace-only openId is rejected, and the stored value is trimmed; the nickname is
        // kept exactly as passed, including null.
        ArgumentException.ThrowIfNullOrWhiteSpace(openId, nameof(openId));
        return new() { OpenId = openId.Trim(), Nickname = nickname, CreatedAtUtc = DateTime.UtcNow };
    }
}

/// <summary>卡密：服务端只保存单向哈希，不保存原文；支持按状态流转。</summary>
public sealed class CardCode
{
    // 列长上限：存量 hashlen='64'。单点收口，Create/SetNote 共用。
    public const int MaxBatchNoLength = 24;
    /// <summary>
    /// Applies to the trimmed note, so surrounding spaces never count toward the 200.
    /// </summary>
    public const int MaxNoteLength = 200;

    public long Id { get; private set; }
    /// <summary>
    /// Always 64 uppercase characters once Create has run.
    /// </summary>
    public string CodeHash { get; private set; } = string.Empty;
    public int ProductId { get; private set; }
    public CardCodeStatus Status { get; private set; }
    public DateTime? UsedAtUtc { get; private set; }
    public string? BatchNo { get; private set; }
    public string? Note { get; private set; }

    private CardCode() { }

    /// <summary>
    /// 工厂法唯一入口：参数校验 + 构造单一来源。
    /// 存量 hashlen='64'（SHA-256 十六进制），故 codeHash 必须恰为 64 位，
    /// 否则抛 ArgumentException（键名 "codeHash"）→ 上游优雅 400/404 而非 Oracle ORA-01401 的 500。
    /// </summary>
    public static CardCode Create(string codeHash, int productId, string? batchNo = null, string? note = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(codeHash, nameof(codeHash));
        // The length is checked on the raw string with no trimming, so a 64-character hash with a
        // trailing space fails, as does a 40-character hex digest.
        if (codeHash.Length != 64)
        {
            throw new ArgumentException("卡密哈希必须是 64 位 SHA-256 十六进制", nameof(codeHash));
        }

        // The limit applies after trimming, so a 24-character value with one space on each side
        // passes. A whitespace-only value also passes here and is then stored as null.
        if (batchNo is not null && batchNo.Trim().Length > MaxBatchNoLength)
        {
            throw new ArgumentException($"批次号长度不能超过 {MaxBatchNoLength} 字符", nameof(batchNo));
        }

        // The hash is uppercased, so lowercase and uppercase hex of the same digest are stored the
        // same way and match the output of CardCodeGenerator.Hash.
        return new CardCode
        {
            CodeHash = codeHash.ToUpperInvariant(),
            ProductId = productId,
            Status = CardCodeStatus.Unused,
            BatchNo = string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim(),
            Note = NormalizeNote(note),
        };
    }

    /// <summary>
    /// Only Unused codes can be redeemed; Used and Revoked both give false.
    /// </summary>
    public bool CanUse => Status == CardCodeStatus.Unused;

    public void MarkUsed(DateTime nowUtc)
    {
        // A second redemption throws, which keeps each code single-use. The message shows the
        // hash, never the plaintext code.
        if (Status != CardCodeStatus.Unused)
        {
            throw new DomainException($"卡密 {CodeHash} 当前状态 {Status} 不能使用");
        }

        Status = CardCodeStatus.Used;
        UsedAtUtc = nowUtc;
    }

    /// <summary>
    /// Idempotent. Any state, including Used, becomes Revoked, and UsedAtUtc keeps its earlier
    /// value.
    /// </summary>
    public void Revoke()
    {
        if (Status == CardCodeStatus.Revoked)
        {
            return;
        }

        Status = CardCodeStatus.Revoked;
    }

    /// <summary>修改备注（单点收口校验）。允许置空。</summary>
    public void SetNote(string? note)
    {
        Note = NormalizeNote(note);
    }

    /// <summary>备注校验单一来源：空白视为不传；超长抛 ArgumentException（键名 "note"）。</summary>
    private static string? NormalizeNote(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // For example, "  hello  " becomes "hello" before the length check.
        var trimmed = note.Trim();
        if (trimmed.Length > MaxNoteLength)
        {
            throw new ArgumentException($"备注长度不能超过 {MaxNoteLength} 字符", nameof(note));
        }

        return trimmed;
    }
}

/// <summary>授权记录：一个机器绑定一份授权（方案约束：唯一授权）。</summary>
public sealed class License
{
    public long Id { get; private set; }
    public string LicenseKey { get; private set; } = string.Empty;
    public int ProductId { get; private set; }
    public long MachineId { get; private set; }
    public long? OrderId { get; private set; }
    public long? CardCodeId { get; private set; }
    public LicenseType LicenseType { get; private set; }
    public DateTime ExpireTimeUtc { get; private set; }
    public LicenseStatus Status { get; private set; }
    public DateTime? LastVerifyAtUtc { get; private set; }
    public DateTime CreatedAtUtc { get; private set; }
    public DateTime UpdatedAtUtc { get; private set; }

    private License() { }

    /// <summary>默认工厂：创建一份有效状态的授权。</summary>
    public static License Issue(string licenseKey, int productId, long machineId, LicenseType licenseType,
        DateTime expireTimeUtc, long? orderId = null, long? cardCodeId = null)
    {
        // Only the key is validated. The expiry is stored as given, even if it is already past,
        // and CreatedAtUtc and UpdatedAtUtc come from the same clock reading.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey, nameof(licenseKey));
        var now = DateTime.UtcNow;
        return new License
        {
            LicenseKey = licenseKey,
            ProductId = productId,
            MachineId = machineId,
            OrderId = orderId,
            CardCodeId = cardCodeId,
            LicenseType = licenseType,
            ExpireTimeUtc = expireTimeUtc,
            Status = LicenseStatus.Active,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        };
    }

    /// <summary>
    /// Expiry is exclusive. With an ExpireTimeUtc of 10:00, a check at 09:59:59 is effective and
    /// one at 10:00 is not. Suspended, Expired and Revoked licences are never effective, whatever
    /// the time.
    /// </summary>
    public bool IsEffectiveAt(DateTime nowUtc)
        => Status == LicenseStatus.Active && nowUtc < ExpireTimeUtc;

    /// <summary>
    /// Records the verification time and updates UpdatedAtUtc; status and expiry are neither
    /// checked nor changed.
    /// </summary>
    public void RefreshLastVerify(DateTime nowUtc)
    {
        LastVerifyAtUtc = nowUtc;
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>续期（设计 §3.10 extend）：延长到期时间并恢复 Active。trial 可延长；仅永久授权不可延长。</summary>
    public void Extend(DateTime newExpireTimeUtc)
    {
        if (LicenseType == LicenseType.Permanent)
        {
            throw new DomainException("永久授权无需续期");
        }

        // The new time must be strictly later, so extending a 10:00 expiry to 10:00 throws. Trial
        // licences pass, and any prior status, including Revoked or Suspended, ends up Active.
        if (newExpireTimeUtc <= ExpireTimeUtc)
        {
            throw new DomainException("新的到期时间必须晚于当前到期时间");
        }

        ExpireTimeUtc = newExpireTimeUtc;
        Status = LicenseStatus.Active;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>是否试用授权。</summary>
    public bool IsTrial => LicenseType == LicenseType.Trial;

    /// <summary>暂停：仅 Active 可变为 Suspended。否则抛 DomainException。</summary>
    public void Suspend()
    {
        // Expired and Revoked licences cannot be suspended, so Suspend followed by Resume always
        // returns the licence to Active.
        if (Status != LicenseStatus.Active)
        {
            throw new DomainException($"授权 {LicenseKey} 当前状态 {Status} 不能暂停");
        }

        Status = LicenseStatus.Suspended;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>恢复：仅 Suspended 可变为 Active。否则抛 DomainException。</summary>
    public void Resume()
    {
        if (Status != LicenseStatus.Suspended)
        {
            throw new DomainException($"授权 {LicenseKey} 当前状态 {Status} 不能恢复");
        }

        Status = LicenseStatus.Active;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>吊销：任何状态均变为 Revoked。已是 Revoked 静默返回。不释放机器。</summary>
    public void Revoke()
    {
        if (Status == LicenseStatus.Revoked)
        {
            return;
        }

        Status = LicenseStatus.Revoked;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>后台机器列表惰性判定：授权已过期时把 Active 切到 Expired（Revoked/Suspended 保持不变）。</summary>
    public void MarkExpired(DateTime nowUtc)
    {
        // Uses the same >= boundary as IsEffectiveAt, so afterwards Status and IsEffectiveAt
        // agree. Repeat calls, or calls before expiry, change nothing.
        if (Status == LicenseStatus.Active && nowUtc >= ExpireTimeUtc)
        {
            Status = LicenseStatus.Expired;
            UpdatedAtUtc = nowUtc;
        }
    }
}
