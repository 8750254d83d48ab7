/*
 * Tracks a payment order from creation to being paid, closed or refunded, with its amount in fen
 * and a payment deadline. Create always starts an order in Pending. TryMarkPaid and TryClose are
 * the only ways out of Pending, and MarkRefunded is the only way out of Paid. Repeating the
 * transition already made returns false, so duplicate payment notices or close requests do no
 * harm. Every other transition throws DomainException. Each change stamps UpdatedAtUtc from the
 * system clock.
 */
namespace License.Domain;

/// <summary>
/// 订单聚合。
/// 状态机：Pending → Paid|Closed；Paid → Refunded。
/// </summary>
public sealed class Order
{
    public long Id { get; private set; }
    public string OrderNo { get; private set; } = string.Empty;
    public int ProductId { get; private set; }
    public long MachineId { get; private set; }
    public long? UserId { get; private set; }
    public int TotalFeeFen { get; private set; }
    public TradeType TradeType { get; private set; }
    public OrderStatus Status { get; private set; }
    public string? PrepayId { get; private set; }
    public string? CodeUrl { get; private set; }
    public string? TransactionId { get; private set; }
    public DateTime? PaidAtUtc { get; private set; }
    public DateTime? ClosedAtUtc { get; private set; }
    public DateTime ExpireAtUtc { get; private set; }
    public DateTime CreatedAtUtc { get; private set; }
    public DateTime UpdatedAtUtc { get; private set; }

    private Order()
    {
    }

    /// <summary>新建待支付订单（初始 Pending，expireAt = now + validity）。</summary>
    public static Order Create(string orderNo, int productId, long machineId,
        int totalFeeFen, TradeType tradeType, long? userId, TimeSpan validity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNo);
        // Zero and negative amounts are rejected. The product and machine ids are not checked.
        if (totalFeeFen <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalFeeFen), "金额必须大于 0");
        }

        var now = DateTime.UtcNow;
        return new Order
        {
            OrderNo = orderNo,
            ProductId = productId,
            MachineId = machineId,
            TotalFeeFen = totalFeeFen,
            TradeType = tradeType,
            UserId = userId,
            Status = OrderStatus.Pending,
            ExpireAtUtc = now.Add(validity),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        };
    }

    /// <summary>记录统一下单结果（prepayId / 二维码链接）。</summary>
    public void SetPrepay(string prepayId, string codeUrl)
    {
        // Status is not checked, and earlier values are overwritten.
        PrepayId = prepayId;
        CodeUrl = codeUrl;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>是否已到期（Pending 且当前时间超过到期时间）。</summary>
    public bool IsExpired(DateTime nowUtc) => Status == OrderStatus.Pending && nowUtc > ExpireAtUtc;

    /// <summary>
    /// Pending → Paid。已 Paid 幂等返回 false；终态（Closed/Refunded）抛异常。
    /// </summary>
    public bool TryMarkPaid(string transactionId, DateTime paidAtUtc)
    {
        // This check runs first, so a repeated payment keeps the stored transaction id and paid
        // time, even when the new ones differ.
        if (Status == OrderStatus.Paid)
        {
            return false;
        }

        // Only Closed or Refunded reach here.
        if (Status != OrderStatus.Pending)
        {
            throw new DomainException($"订单 {OrderNo} 当前状态 {Status} 不能标记为已支付");
        }

        Status = OrderStatus.Paid;
        TransactionId = transactionId;
        PaidAtUtc = paidAtUtc;
        UpdatedAtUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Pending → Closed。已 Closed 幂等返回 false；非 Pending 终态抛异常。
    /// </summary>
    public bool TryClose(DateTime nowUtc)
    {
        if (Status == OrderStatus.Closed)
        {
            return false;
        }

        // A Paid or Refunded order cannot be closed; only a second close returns false.
        if (Status != OrderStatus.Pending)
        {
            throw new DomainException($"订单 {OrderNo} 当前状态 {Status} 不能关闭");
        }

        Status = OrderStatus.Closed;
        // ClosedAtUtc uses the caller's time, while UpdatedAtUtc uses the system clock, so the two
        // can differ.
        ClosedAtUtc = nowUtc;
        UpdatedAtUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>Paid → Refunded。</summary>
    public void MarkRefunded()
    {
        // Unlike the Try methods, a second refund throws instead of returning false.
        if (Status != OrderStatus.Paid)
        {
            throw new DomainException($"订单 {OrderNo} 仅已支付订单可标记退款");
        }

        Status = OrderStatus.Refunded;
        UpdatedAtUtc = DateTime.UtcNow;
    }
}
