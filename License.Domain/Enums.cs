/*
 * Defines the status and type values used by the licensing code; each number is explicit, so a
 * member keeps its value if members are reordered.
 */
namespace License.Domain;

public enum OrderStatus
{
    /// <summary>
    /// Order states are spaced by 10, leaving room between them.
    /// </summary>
    Pending = 10,
    Paid = 20,
    Closed = 30,
    Refunded = 40
}

public enum LicenseType
{
    Permanent = 1,
    Subscription = 2,
    Trial = 3
}

public enum LicenseStatus
{
    Active = 1,
    Suspended = 2,
    Revoked = 3,
    Expired = 4
}

public enum TradeType
{
    Native = 1,
    JsApi = 2
}

public enum CardCodeStatus
{
    /// <summary>未使用，可兑换。</summary>
    Unused = 0,
    /// <summary>已兑换，绑定了机器码和许可证。</summary>
    Used = 1,
    /// <summary>管理员吊销，永久不可用。</summary>
    Revoked = 2,
}

public enum FeedbackStatus
{
    /// <summary>待回复（用户提交或用户追加后）。</summary>
    Pending = 0,
    /// <summary>管理员最近一条消息是回复，用户尚未追加。</summary>
    Replied = 1,
}
