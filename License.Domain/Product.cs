/*
 * Models a sellable product and its rules: Create validates the inputs, normalizes the code and
 * name, fills in app credentials when none are given and returns an enabled product, while Update
 * rechecks the inputs and changes only the editable terms. Both paths keep the price positive,
 * grace and trial days non-negative, and subscription products with a positive period. The expiry
 * helpers turn a UTC start time into a license or trial end time from the stored terms.
 */
namespace License.Domain;

public sealed class Product
{
    /// <summary>
    /// Expiry used for every license that is not a subscription, set to the last second of year
    /// 9999 in UTC.
    /// </summary>
    public static readonly DateTime PermanentExpireTime = new(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);

    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string AppId { get; private set; } = string.Empty;
    public string AppSecret { get; private set; } = string.Empty;
    public int PriceFen { get; private set; }
    public LicenseType LicenseType { get; private set; }
    public int SubscriptionDays { get; private set; }
    public int GraceDays { get; private set; }
    public int TrialDays { get; private set; }
    public bool Enabled { get; private set; }

    /// <summary>是否允许走试用流程（派生属性，TrialDays 为真权威）。</summary>
    public bool TrialEnabled => TrialDays > 0;

    /// <summary>
    /// Private, so outside code must go through Create and its checks.
    /// </summary>
    private Product()
    {
    }

    /// <summary>trialDays &gt; 0 即开启试用，无独立开关字段。</summary>
    /// <param name="appId">卡密专属商品的固定 appId；为空时自动生成。</param>
    /// <param name="appSecret">卡密专属商品的固定 appSecret；为空时自动生成。</param>
    public static Product Create(
        string code,
        string name,
        int priceFen,
        LicenseType licenseType,
        int subscriptionDays,
        int graceDays,
        int trialDays = 0,
        string? appId = null,
        string? appSecret = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (priceFen <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(priceFen), "价格必须大于 0");
        }

        if (graceDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(graceDays), "宽限天数不能为负");
        }

        // Only subscriptions need a period; for other license types subscriptionDays is stored
        // without a check.
        if (licenseType == LicenseType.Subscription && subscriptionDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(subscriptionDays), "订阅版必须配置订阅周期");
        }

        if (trialDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trialDays), "试用天数不能为负");
        }

        // The code is trimmed and upper-cased, so " pro " becomes "PRO"; credentials are generated
        // only when the argument is null, not when it is empty.
        return new Product
        {
            Code = code.Trim().ToUpperInvariant(),
            Name = name.Trim(),
            AppId = appId ?? AppCredentialsGenerator.NewAppId(),
            AppSecret = appSecret ?? AppCredentialsGenerator.NewAppSecret(),
            PriceFen = priceFen,
            LicenseType = licenseType,
            SubscriptionDays = subscriptionDays,
            GraceDays = graceDays,
            TrialDays = trialDays,
            Enabled = true
        };
    }

    public DateTime GetLicenseExpireTime(DateTime fromUtc)
    {
        // A subscription with SubscriptionDays 30 ends 30 days after fromUtc; the Permanent and
        // Trial types both get PermanentExpireTime.
        return LicenseType == LicenseType.Subscription
            ? fromUtc.AddDays(SubscriptionDays)
            : PermanentExpireTime;
    }

    /// <summary>试用到期时间：激活当刻起算的 TrialDays 天。</summary>
    public DateTime GetTrialExpireTime(DateTime fromUtc) => fromUtc.AddDays(TrialDays);

    /// <summary>
    /// Code, LicenseType and the app credentials cannot change here, and subscriptionDays is
    /// checked against the stored LicenseType.
    /// </summary>
    public void Update(string name, int priceFen, int subscriptionDays, int graceDays, int trialDays, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (priceFen <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(priceFen), "价格必须大于 0");
        }

        if (graceDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(graceDays), "宽限天数不能为负");
        }

        if (LicenseType == LicenseType.Subscription && subscriptionDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(subscriptionDays), "订阅版必须配置订阅周期");
        }

        if (trialDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trialDays), "试用天数不能为负");
        }

        // Fields are assigned only after every check passes, so a rejected update leaves the
        // product unchanged.
        Name = name.Trim();
        PriceFen = priceFen;
        SubscriptionDays = subscriptionDays;
        GraceDays = graceDays;
        TrialDays = trialDays;
        Enabled = enabled;
    }
}
