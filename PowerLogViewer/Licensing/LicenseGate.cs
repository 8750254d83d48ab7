/*
 * The program's one door to the licence server. A gate captures this machine's hardware
 * fingerprint once and owns the HttpClient, the LicenseClient signing with the app credentials and
 * the LicenseManager keeping the credential file (no offline public key is configured). Calls that
 * need a machine id register the fingerprint first. Trial and recovery write the credential in the
 * manager's file format before they return, so LoadCredential sees it at once. An HttpClient
 * time-out surfaces as TimeoutException, leaving OperationCanceledException to the caller's own
 * cancellation. Describe turns results and exceptions into the texts the forms show.
 */
using System.Text.Json;
using License.Domain;
using License.Sdk.Fingerprint;
using License.Sdk.License;
using LicenseCheckResult = License.Sdk.License.LicenseCheckResult;

namespace PowerLogViewer.Licensing;

internal sealed class LicenseGate : IDisposable
{
    private static readonly JsonSerializerOptions CredentialJson = new() { WriteIndented = true };
    private readonly HttpClient _http;
    private readonly LicenseClient _client;
    private readonly LicenseManager _manager;

    public LicenseGate()
    {
        Fingerprint = FingerprintProvider.Capture();
        _http = new HttpClient { BaseAddress = new Uri(LicenseConfig.BaseUrl), Timeout = TimeSpan.FromSeconds(15) };
        _client = new LicenseClient(_http, LicenseConfig.AppId, LicenseConfig.AppSecret, Fingerprint.Hash);
        _manager = new LicenseManager(_client, Fingerprint);
    }

    public HardwareFingerprint Fingerprint { get; }

    public bool FingerprintAcceptable => Fingerprint.IsAcceptable;

    public string FingerprintSummary =>
        $"CPU {Mark(Fingerprint.Cpu)}　主板 {Mark(Fingerprint.Baseboard)}　磁盘 {Mark(Fingerprint.Disk)}　网卡 {Mark(Fingerprint.Mac)}";

    public string MachineCode => FormatMachineCode(Fingerprint.Hash);

    /// <summary>The stored credential for this product, or null when none or unreadable.</summary>
    public static StoredLicense? LoadCredential()
    {
        try
        {
            var path = LicenseConfig.CredentialPath;
            return File.Exists(path) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static string GetMachineCode() => FormatMachineCode(FingerprintProvider.Capture().Hash);

    public static string Describe(LicenseCheckResult result) => result.Message;

    public static string Describe(Exception ex) => ex switch
    {
        LicenseSdkException sdk => sdk.Code switch
        {
            ApiErrorCodes.TrialAlreadyClaimed => "本机已领取过免费试用，请购买授权后继续使用。",
            ApiErrorCodes.TrialNotAvailable => "当前暂不提供免费试用，请购买授权或输入卡密激活。",
            ApiErrorCodes.LicenseInvalid => "未查到本机的有效授权，请购买或输入卡密激活。",
            ApiErrorCodes.LicenseExpired => "授权已过期，请续费后继续使用。",
            ApiErrorCodes.MachineMismatch => "授权与本机不匹配，请联系客服办理换机。",
            ApiErrorCodes.CardCodeInvalid => "卡密无效，请核对后重新输入（区分大小写）。",
            ApiErrorCodes.CardCodeUsed => "该卡密已被使用。",
            ApiErrorCodes.CardCodeRevoked => "该卡密已作废，请联系客服。",
            ApiErrorCodes.FingerprintIncomplete => "本机硬件信息采集不足，无法完成绑定，请联系客服。",
            ApiErrorCodes.ProductNotFound or ApiErrorCodes.ProductDisabled => "商品暂不可购买，请联系客服。",
            ApiErrorCodes.RateLimit or ApiErrorCodes.FeedbackTooFrequent or ApiErrorCodes.FeedbackDailyLimit => "操作过于频繁，请稍后再试。",
            ApiErrorCodes.FeedbackEmailInvalid => "联系邮箱无效，请在「设置」中检查发件人邮箱。",
            ApiErrorCodes.FeedbackContentInvalid => "建议内容为空或过长，请修改后再提交。",
            ApiErrorCodes.FeedbackAttachmentInvalid => "截图无法上传，请换一张图片或移除截图后再试。",
            _ => $"{sdk.Message}（错误码 {sdk.Code}）",
        },
        TimeoutException => "连接授权服务器超时，请检查网络后重试。",
        HttpRequestException => "无法连接授权服务器，请检查网络连接后重试。",
        _ => ex.Message,
    };

    public Task<LicenseCheckResult> CheckAsync(CancellationToken ct) => Call(() => _manager.CheckAsync(LicenseConfig.ProductCode, ct), ct);

    public Task<ActivateResult> ActivateWithCardAsync(string cardCode, CancellationToken ct)
        => Call(() => _manager.ActivateWithCardCodeAsync(LicenseConfig.ProductCode, cardCode, ct), ct);

    public Task<CreateOrderResult> CreateOrderAsync(CancellationToken ct)
        => Call(() => _manager.CreateOrderAsync(LicenseConfig.ProductCode, "Native", null, ct), ct);

    public Task<OrderStatusResult> QueryOrderAsync(string orderNo, CancellationToken ct) => Call(() => _client.QueryOrderAsync(orderNo, ct), ct);

    /// <summary>Restores the licence issued to this machine; null while nothing is issued yet.</summary>
    public Task<ActivateResult?> RecoverAsync(CancellationToken ct) => Call(async () =>
    {
        var machineId = await RegisterAsync(ct);
        RecoverResult recovered;
        try
        {
            recovered = await _client.RecoverAsync(machineId, LicenseConfig.ProductCode, ct);
        }
        catch (LicenseSdkException ex) when (ex.Code is ApiErrorCodes.LicenseInvalid or ApiErrorCodes.OrderNotPaid)
        {
            return null;
        }

        var expire = recovered.ExpireTime ?? Product.PermanentExpireTime;
        SaveCredential(new StoredLicense(machineId, recovered.LicenseKey, recovered.LicenseType, expire, 7, DateTime.UtcNow, false));
        return new ActivateResult(recovered.LicenseKey, recovered.LicenseType, expire);
    }, ct);

    public Task<StartTrialResult> StartTrialAsync(CancellationToken ct) => Call(async () =>
    {
        var machineId = await RegisterAsync(ct);
        var trial = await _client.StartTrialAsync(machineId, ct);
        SaveCredential(new StoredLicense(machineId, trial.LicenseKey, trial.LicenseType, trial.ExpireTime, 0, DateTime.UtcNow, false));
        return trial;
    }, ct);

    public Task<SubmitFeedbackResult> SubmitFeedbackAsync(string email, string content, byte[]? image, CancellationToken ct) => Call(async () =>
    {
        var machineId = await RegisterAsync(ct);
        return await _client.SubmitFeedbackAsync(machineId, email, content, image is null ? null : Convert.ToBase64String(image), ct);
    }, ct);

    public void Dispose() => _http.Dispose();

    private async Task<long> RegisterAsync(CancellationToken ct) => (await _client.RegisterMachineAsync(Fingerprint, ct)).MachineId;

    /// <summary>HttpClient reports its time-out as a cancellation the caller never asked for.</summary>
    private static async Task<T> Call<T>(Func<Task<T>> call, CancellationToken ct)
    {
        try
        {
            return await call();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("授权服务器响应超时", ex);
        }
    }

    /// <summary>Written as LicenseManager writes its record, so its CheckAsync reads it back.</summary>
    private static void SaveCredential(StoredLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseConfig.CredentialPath)!);
        File.WriteAllText(LicenseConfig.CredentialPath, JsonSerializer.Serialize(license, CredentialJson));
    }

    /// <summary>The first 32 hex digits of the fingerprint hash in four groups of eight.</summary>
    private static string FormatMachineCode(string hash) =>
        string.Join("-", Enumerable.Range(0, 4).Select(i => hash.Substring(i * 8, 8)));

    private static string Mark(string? part) => string.IsNullOrWhiteSpace(part) ? "未采集" : "已采集";
}
