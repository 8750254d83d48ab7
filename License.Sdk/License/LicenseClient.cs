/*
 * Defines the request results of the licensing HTTP API. Each reply comes inside an ApiResponse
 * envelope holding a status code, a message and optional typed data.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using License.Sdk.Fingerprint;
namespace License.Sdk.License;
public sealed record ApiResponse<T>(int Code, string Message, T? Data);
public sealed record RegisterMachineResult(long MachineId);
public sealed record CreateOrderResult(string OrderNo, string TradeType, int TotalFeeFen, string? CodeUrl, string? PrepayId);
public sealed record OrderStatusResult(string OrderNo, string Status, int TotalFeeFen, DateTime? PaidAtUtc);

/// <summary>
/// A business error from the licence API (its non-zero code and message); LicenseManager uses -1
/// for errors found locally.
/// </summary>
public sealed class LicenseSdkException : Exception
{
    /// <summary>
    /// Holds the envelope's non-zero code. PostAsync also uses -1 here when a 2xx body cannot be
    /// read as an envelope or has no data.
    /// </summary>
    public int Code { get; }

    public LicenseSdkException(int code, string message) : base(message) => Code = code;
}

/// <summary>
/// The licence API over the caller's HttpClient (its BaseAddress set). Every call POSTs compact
/// camelCase JSON to /api/v1/..., signed with X-App-Id, X-Timestamp (Unix seconds), X-Nonce and
/// X-Sign = HMAC-SHA256(secret, appId\ntimestamp\nnonce\nSHA256(body)), both in uppercase hex. A
/// non-zero envelope code, even inside HTTP 200, throws LicenseSdkException; transport failures
/// stay HttpRequestException or TaskCanceledException.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading. The same
    /// options are used to write each request body and to read each reply envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _appId;
    private readonly string _appSecret;
    /// <summary>
    /// This hash is fixed at construction and sent with every call except register and
    /// create-order. Those two take the hash from the fingerprint passed in, so the two hashes can
    /// differ.
    /// </summary>
    private readonly string _fingerprintHash;

    public LicenseClient(HttpClient http, string appId, string appSecret, string fingerprintHash)
    {
        _http = http;
        _appId = appId;
        _appSecret = appSecret;
        _fingerprintHash = fingerprintHash;
    }

    public Task<RegisterMachineResult> RegisterMachineAsync(HardwareFingerprint fingerprint, CancellationToken ct = default)
        => PostAsync<RegisterMachineResult>("/api/v1/machine/register", new RegisterMachineRequest(fingerprint.Hash, FingerprintDto.From(fingerprint)), ct);

    public Task<ActivateResult> ActivateAsync(long machineId, string productCode, string cardCode, CancellationToken ct = default)
        => PostAsync<ActivateResult>("/api/v1/license/activate", new ActivateRequest(machineId, productCode, cardCode, _fingerprintHash), ct);

    public Task<VerifyResult> VerifyAsync(long machineId, string productCode, string licenseKey, CancellationToken ct = default)
        => PostAsync<VerifyResult>("/api/v1/license/verify", new VerifyRequest(machineId, productCode, licenseKey, _fingerprintHash), ct);

    public Task<RecoverResult> RecoverAsync(long machineId, string productCode, CancellationToken ct = default)
        => PostAsync<RecoverResult>("/api/v1/license/recover", new RecoverRequest(machineId, productCode, _fingerprintHash), ct);

    public Task<StartTrialResult> StartTrialAsync(long machineId, CancellationToken ct = default)
        => PostAsync<StartTrialResult>("/api/v1/trial/start", new StartTrialRequest(machineId, _fingerprintHash), ct);

    public Task<CreateOrderResult> CreateOrderAsync(string productCode, HardwareFingerprint fingerprint, string tradeType, string? openId, CancellationToken ct = default)
        => PostAsync<CreateOrderResult>("/api/v1/order/create", new CreateOrderRequest(productCode, fingerprint.Hash, FingerprintDto.From(fingerprint), tradeType, openId), ct);

    /// <summary>
    /// With the Web options, this anonymous object serializes as {"orderNo":…,"fingerprintHash":…}.
    /// </summary>
    public Task<OrderStatusResult> QueryOrderAsync(string orderNo, CancellationToken ct = default)
        => PostAsync<OrderStatusResult>("/api/v1/order/query", new { orderNo, fingerprintHash = _fingerprintHash }, ct);

    public Task<SubmitFeedbackResult> SubmitFeedbackAsync(long machineId, string? email, string content, string? imageBase64, CancellationToken ct = default)
        => PostAsync<SubmitFeedbackResult>("/api/v1/feedback/submit", new SubmitFeedbackRequest(machineId, email, content, _fingerprintHash, imageBase64), ct);

    private async Task<T> PostAsync<T>(string path, object request, CancellationToken ct)
    {
        // The body is serialized once. This exact string is both hashed by Sign and sent as the
        // content, so the signed bytes and the sent bytes match.
        var body = JsonSerializer.Serialize(request, JsonOptions);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // Format "N" gives 32 hex digits without hyphens, and a new value is made for each
        // request.
        var nonce = Guid.NewGuid().ToString("N");
        // The path is relative, so it resolves against the HttpClient's BaseAddress.
        using var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        message.Headers.Add("X-App-Id", _appId);
        message.Headers.Add("X-Timestamp", timestamp);
        message.Headers.Add("X-Nonce", nonce);
        message.Headers.Add("X-Sign", Sign(_appId, timestamp, nonce, body, _appSecret));
        // SendAsync does not throw on an error status. If such a reply still carries a readable
        // envelope, it is judged by its envelope code below.
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        ApiResponse<T>? envelope;
        try
        {
            envelope = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON is handled like an empty envelope and falls through to
            // the status check.
            envelope = null;
        }

        if (envelope is null)
        {
            // When no envelope could be read, an HTTP error status throws HttpRequestException
            // here. LicenseManager.CheckAsync treats that as a network failure and falls back
            // offline. Only a success status with an unreadable body reaches the -1 below.
            response.EnsureSuccessStatusCode();
            throw new LicenseSdkException(-1, "服务器响应无法解析");
        }

        // A non-zero code throws even if Data is present.
        if (envelope.Code != 0) throw new LicenseSdkException(envelope.Code, envelope.Message);
        // A success envelope whose Data is null still fails, with code -1.
        return envelope.Data ?? throw new LicenseSdkException(-1, "服务器响应缺少数据");
    }

    private static string Sign(string appId, string timestamp, string nonce, string body, string appSecret)
    {
        // ToHexString yields uppercase hex, 64 characters for a SHA-256 digest, and this text is
        // what enters the signed string.
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appSecret));
        // The parts are joined with single newlines and no trailing one. For example, appId "a",
        // timestamp "100" and nonce "n" give "a\n100\nn\n" followed by the body hash. The UTF-8
        // bytes of the secret form the HMAC key.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{appId}\n{timestamp}\n{nonce}\n{bodyHash}")));
    }
}
