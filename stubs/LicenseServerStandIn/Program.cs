/*
 * Stand-in for the licence server, which cannot be had here. A plain loopback HTTP server on
 * 127.0.0.1 built on License.Domain, speaking the SDK's API: POST /api/v1/..., signed JSON in,
 * envelope {code, message, data} out. It accepts machine registration, order creation and status
 * query (an order stays Pending: it is never paid; its CodeUrl is a weixin:// URL made here) and
 * feedback (checked by Feedback's rules, kept as JSON plus image in the data folder). It refuses
 * activation, verify, trial start and recovery with their ApiErrorCodes: no key, trial or payment
 * ever passes it. State other than feedback lives in memory.
 *
 * Usage: dotnet LicenseServerStandIn.dll [port, default 5080] [data folder, default <temp>/license-server-standin]
 * The program finds it through LICENSE_SERVER_URL=http://127.0.0.1:<port>.
 */
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using License.Domain;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "license-server-standin"));
Directory.CreateDirectory(dataDir);
var product = Product.Create("ComputerStartupNotification", "3丫丫开机通知系统", 365, LicenseType.Subscription, 365, 7, 14, "YOUR_APP_ID", "YOUR_APP_SECRET");
var machines = new Dictionary<string, (long Id, Machine Machine)>(StringComparer.OrdinalIgnoreCase);
var orders = new Dictionary<string, Order>();
var feedbackCount = Directory.GetFiles(dataDir, "feedback-*.json").Length;
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (feedback kept in {dataDir}); it grants no licence.");
while (true)
{
    var ctx = await listener.GetContextAsync();
    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
    var body = await reader.ReadToEndAsync();
    var path = ctx.Request.Url!.AbsolutePath;
    ApiResult<object> result;
    try
    {
        result = Handle(path, ctx.Request.Headers, body);
    }
    catch (Exception ex)
    {
        result = ApiResult<object>.Fail(ApiErrorCodes.Unknown, ex.Message);
    }

    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {path} -> {result.Code} {result.Message}");
    var bytes = JsonSerializer.SerializeToUtf8Bytes(result, web);
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

ApiResult<object> Handle(string path, NameValueCollection headers, string body)
{
    if (headers["X-App-Id"] != product.AppId) return Fail(ApiErrorCodes.InvalidApp, "应用不存在");
    var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
    var sign = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(product.AppSecret),
        Encoding.UTF8.GetBytes($"{product.AppId}\n{headers["X-Timestamp"]}\n{headers["X-Nonce"]}\n{bodyHash}")));
    if (!string.Equals(sign, headers["X-Sign"], StringComparison.OrdinalIgnoreCase)) return Fail(ApiErrorCodes.SignError, "签名错误");
    var req = JsonDocument.Parse(body).RootElement;
    return path switch
    {
        "/api/v1/machine/register" => EnsureMachine(req, out var id) is { } error ? error : Ok(new { machineId = id }),
        "/api/v1/order/create" => CreateOrder(req),
        "/api/v1/order/query" => orders.TryGetValue(Text(req, "orderNo") ?? "", out var order)
            ? Ok(new { order.OrderNo, Status = order.Status.ToString(), order.TotalFeeFen, order.PaidAtUtc })
            : Fail(ApiErrorCodes.OrderNotFound, "订单不存在"),
        "/api/v1/feedback/submit" => SubmitFeedback(req),
        "/api/v1/license/activate" => Fail(ApiErrorCodes.CardCodeInvalid, "卡密无效"),
        "/api/v1/license/verify" => Fail(ApiErrorCodes.LicenseInvalid, "授权无效"),
        "/api/v1/license/recover" => Fail(ApiErrorCodes.LicenseInvalid, "本机没有已发放的授权"),
        "/api/v1/trial/start" => Fail(ApiErrorCodes.TrialNotAvailable, "暂不提供试用"),
        _ => Fail(ApiErrorCodes.Unknown, "未知接口"),
    };
}

ApiResult<object>? EnsureMachine(JsonElement req, out long id)
{
    id = 0;
    var hash = Text(req, "fingerprintHash") ?? "";
    var fp = req.TryGetProperty("fingerprint", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
    var os = fp.ValueKind == JsonValueKind.Object ? Text(fp, "osInfo") : null;
    if (machines.TryGetValue(hash, out var known))
    {
        known.Machine.Touch(os);
        id = known.Id;
        return null;
    }

    var parts = FingerprintPolicy.Elements.Select(e => (fp.ValueKind == JsonValueKind.Object ? Text(fp, e.Kind)! : null!, e.Weight));
    if (!FingerprintPolicy.IsAcceptableWeighted(parts)) return Fail(ApiErrorCodes.FingerprintIncomplete, "硬件指纹不完整");
    try
    {
        var machine = Machine.Create(hash, os);
        id = machines.Count + 1;
        machines[hash] = (id, machine);
        return null;
    }
    catch (ArgumentException ex)
    {
        return Fail(ApiErrorCodes.FingerprintIncomplete, ex.Message);
    }
}

ApiResult<object> CreateOrder(JsonElement req)
{
    if (!string.Equals(Text(req, "productCode"), product.Code, StringComparison.OrdinalIgnoreCase)) return Fail(ApiErrorCodes.ProductNotFound, "商品不存在");
    if (EnsureMachine(req, out var machineId) is { } error) return error;
    var order = Order.Create(OrderNoGenerator.Generate(DateTimeOffset.UtcNow), product.Id, machineId, product.PriceFen, TradeType.Native, null, TimeSpan.FromHours(2));
    order.SetPrepay("wx" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), "weixin://wxpay/bizpayurl?pr=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
    orders[order.OrderNo] = order;
    return Ok(new { order.OrderNo, TradeType = order.TradeType.ToString(), order.TotalFeeFen, order.CodeUrl, order.PrepayId });
}

ApiResult<object> SubmitFeedback(JsonElement req)
{
    long? machineId = req.TryGetProperty("machineId", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt64() : null;
    Feedback feedback;
    try
    {
        feedback = Feedback.Create(product.Id, machineId, Text(req, "email")!, Text(req, "content")!, DateTime.UtcNow);
    }
    catch (ArgumentException ex)
    {
        return ex.ParamName == "email"
            ? Fail(ApiErrorCodes.FeedbackEmailInvalid, ex.Message)
            : Fail(ApiErrorCodes.FeedbackContentInvalid, ex.Message);
    }

    var id = feedbackCount + 1;
    if (Text(req, "imageBase64") is { } base64)
    {
        byte[] image;
        try
        {
            image = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Fail(ApiErrorCodes.FeedbackAttachmentInvalid, "截图不是 Base64");
        }

        var (ext, type) = image switch
        {
            [0x89, 0x50, 0x4E, 0x47, ..] => (".png", "image/png"),
            [0xFF, 0xD8, ..] => (".jpg", "image/jpeg"),
            [0x47, 0x49, 0x46, ..] => (".gif", "image/gif"),
            [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => (".webp", "image/webp"),
            _ => (null, null),
        };
        if (ext is null || image.Length > 2 * 1024 * 1024) return Fail(ApiErrorCodes.FeedbackAttachmentInvalid, "截图格式或大小不支持");
        var file = $"feedback-{id}{ext}";
        File.WriteAllBytes(Path.Combine(dataDir, file), image);
        feedback.Attach(file, type!, image.Length);
    }

    feedbackCount = id;
    File.WriteAllText(Path.Combine(dataDir, $"feedback-{id}.json"), JsonSerializer.Serialize(new
    {
        Id = id, feedback.MachineId, feedback.Email, feedback.Content, Status = feedback.Status.ToString(),
        feedback.AttachmentPath, feedback.AttachmentContentType, feedback.AttachmentSize, feedback.CreatedAtUtc,
    }, new JsonSerializerOptions(web) { WriteIndented = true }));
    return Ok(new { id, Status = feedback.Status.ToString() });
}

static string? Text(JsonElement obj, string name) =>
    obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static ApiResult<object> Ok(object data) => ApiResult<object>.Ok(data);

static ApiResult<object> Fail(int code, string message) => ApiResult<object>.Fail(code, message);
