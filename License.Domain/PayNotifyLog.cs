/*
 * Keeps one payment notification for an order: its raw XML body, the transaction id and whether it
 * was verified, with the creation time taken from the system clock.
 */
namespace License.Domain;

/// <summary>支付通知记录。</summary>
public sealed class PayNotifyLog
{
    public long Id { get; private set; }
    public long OrderId { get; private set; }
    public string TransactionId { get; private set; } = string.Empty;
    public string RawXml { get; private set; } = string.Empty;
    public bool Verified { get; private set; }
    public DateTime CreatedAtUtc { get; private set; }

    private PayNotifyLog()
    {
    }

    /// <summary>
    /// Arguments are stored without checks, and Id is not set here.
    /// </summary>
    public static PayNotifyLog Create(long orderId, string transactionId, string rawXml, bool verified) =>
        new PayNotifyLog
        {
            OrderId = orderId,
            TransactionId = transactionId,
            RawXml = rawXml,
            Verified = verified,
            CreatedAtUtc = DateTime.UtcNow,
        };
}
