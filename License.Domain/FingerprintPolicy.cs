/*
 * Offers two independent tests of whether a collected hardware fingerprint is complete enough, and
 * the caller chooses one. Neither compares values against stored ones; they only count or weigh
 * the parts present.
 */
namespace License.Domain;

/// <summary>指纹判定。
/// `IsAcceptable`（2-of-N 等权）与 `IsAcceptableWeighted`（加权求和 ≥7）双签名并存（设计 §3.5）。</summary>
public static class FingerprintPolicy
{
    /// <summary>加权判定阈值（设计 §3.5：CPU 5+主板 5+硬盘 3+网卡 2，求和 ≥7）。</summary>
    public const int MinAcceptableScore = 7;

    /// <summary>每项的权重（设计 §3.5）。</summary>
    public static readonly IReadOnlyList<(string Kind, int Weight)> Elements =
    [
        ("cpu", 5),
        ("baseboard", 5),
        ("disk", 3),
        ("mac", 2),
    ];

    public static bool IsAcceptable(IReadOnlyCollection<string> collected)
    {
        // Counts only non-blank entries: ["a", "", "b"] passes with two, while ["a", " "] fails.
        if (collected.Count(v => !string.IsNullOrWhiteSpace(v)) < 2)
        {
            return false;
        }

        // 这里我们用「任意两项以上即视为命中」的宽松策略
        return true;
    }

    /// <summary>加权求和（设计 §3.5：与 <see cref="IsAcceptable"/> 等权两函数并存，由调用方选择）。
    /// parts 中 null/空白的部分不计分。</summary>
    public static bool IsAcceptableWeighted(IEnumerable<(string Kind, int Weight)> parts)
    {
        // A part with a blank Kind is dropped. For example, cpu 5 + disk 3 = 8 passes, disk 3 +
        // mac 2 = 5 fails, and cpu or baseboard alone (5) fails.
        var score = parts.Where(p => !string.IsNullOrWhiteSpace(p.Kind)).Sum(p => p.Weight);
        return score >= MinAcceptableScore;
    }
}
