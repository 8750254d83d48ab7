/*
 * Posts one log entry to a chat or notification endpoint and turns every failure into an
 * ImException. Send first resolves the target address, filling in the PushPlus endpoint or
 * appending a DingTalk signature. It then builds a per-channel body and posts it synchronously on
 * one shared HttpClient. Non-success HTTP codes are rejected, and the JSON reply is checked for a
 * platform error code. The generic channel fills a user template whose placeholders are replaced
 * with JSON-escaped text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace PowerLogViewer.Services;

/// <summary>
/// 即时通讯推送发送器：把日志按各平台要求的格式，以 HTTP POST 推送到群机器人或企业应用。
/// <para>通过内置「通用 Webhook」模板，也可以对接任何自定义的即时通讯服务。</para>
/// </summary>
internal static class ImSender
{
    /// <summary>共用的 HttpClient。HttpClient 自身是线程安全的，无需逐次释放。</summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Shared by every serialization here, including EscapeForJson, so template placeholders and
    /// message bodies keep non-ASCII text literal.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // 中文、Emoji 等原样输出，而不是转成 \uXXXX 转义。
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private const int ErrorTextLimit = 200;

    /// <summary>把一条日志推送到指定的即时通讯渠道。</summary>
    public static void Send(ImChannelConfig channel, string subject, string body)
    {
        // Address resolution runs before the try below, so a malformed address raises its own
        // ImException rather than a connection error.
        string url = ResolveUrl(channel, out string token);
        var content = BuildContent(channel, token, subject, body);

        HttpResponseMessage response;
        string responseText;
        try
        {
            // Blocks the caller until the post and the body read finish; the 15-second timeout
            // surfaces as TaskCanceledException and maps to the connection message.
            response = Client.PostAsync(url, content).GetAwaiter().GetResult();
            responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is HttpRequestException
            or System.Threading.Tasks.TaskCanceledException
            or OperationCanceledException
            or System.Net.Sockets.SocketException)
        {
            throw new ImException($"无法连接推送地址：{ex.Message}。请检查网络，以及 Webhook 地址是否正确。");
        }

        // The body text was already read, so disposing the response here loses nothing that
        // EnsureAccepted needs afterwards.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new ImException($"推送被拒绝（HTTP {(int)response.StatusCode}）：{Shorten(responseText)}");
            }
        }

        // Reached only for 2xx replies, because platforms may still report failure inside a
        // successful body.
        EnsureAccepted(channel.Channel, responseText);
    }

    /// <summary>按渠道类型决定实际的请求地址；PushPlus 等非完整网址的配置由这里补齐。</summary>
    private static string ResolveUrl(ImChannelConfig channel, out string token)
    {
        token = string.Empty;
        string value = channel.Webhook.Trim();

        if (channel.Channel == ImChannel.PushPlus)
        {
            // PushPlus 的配置既可能是 Token，也可能是含 token 参数的完整网址。
            if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // A full PushPlus address is posted as is, and its token query value is copied
                // into the JSON body; with no token parameter the body token is empty.
                token = ExtractQuery(value, "token") ?? string.Empty;
                return value;
            }

            // A bare value is treated as the token and posted to the fixed PushPlus send endpoint.
            token = value;
            return "https://www.pushplus.plus/send";
        }

        // The check is case-insensitive and covers only the first four letters, so https addresses
        // pass as well.
        if (!value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            throw new ImException("推送地址需以 http:// 或 https:// 开头，请检查是否复制完整。");
        }

        // 钉钉给出的私密密钥需要按平台约定计算签名后，以 URL 参数附在地址上。
        if (channel.Channel == ImChannel.DingTalk && channel.Secret.Trim().Length > 0)
        {
            return AppendDingTalkSign(value, channel.Secret.Trim());
        }

        return value;
    }

    /// <summary>按钉钉平台约定，计算「时间戳 + \n + 密钥」的 HMAC-SHA256 签名并附加到地址上。</summary>
    private static string AppendDingTalkSign(string url, string secret)
    {
        // The same millisecond value is both signed and sent in the query, so the two always
        // match.
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string stringToSign = $"{timestamp}\n{secret}";

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        string sign = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

        // An address that already has a query gets &timestamp=…&sign=…, while a bare one gets
        // ?timestamp=…; the Base64 sign is percent-escaped because it can contain + / =.
        char joiner = url.Contains('?') ? '&' : '?';
        return $"{url}{joiner}timestamp={timestamp}&sign={Uri.EscapeDataString(sign)}";
    }

    /// <summary>按渠道类型组装请求体；各平台的字段名各不相同，所以需要分别处理。</summary>
    private static HttpContent BuildContent(ImChannelConfig channel, string token, string subject, string body)
    {
        if (channel.Channel == ImChannel.ServerChan)
        {
            // Server酱使用表单编码而非 JSON。
            var forms = new Dictionary<string, string>
            {
                ["title"] = subject,
                ["text"] = subject, // 兼容旧版 sctapi.ftqq.com 的参数名。
                ["desp"] = body,
            };
            return new FormUrlEncodedContent(forms);
        }

        // Anonymous objects fix the JSON field names each platform expects; any channel not listed
        // falls through to the user's generic template.
        string json = channel.Channel switch
        {
            // 钉钉、企业微信共用同一种自定义机器人格式。
            ImChannel.DingTalk => JsonSerializer.Serialize(
                new { msgtype = "text", text = new { content = Compose(subject, body) } }, JsonOptions),
            ImChannel.WeChatWork => JsonSerializer.Serialize(
                new { msgtype = "text", text = new { content = Compose(subject, body) } }, JsonOptions),
            ImChannel.Lark => JsonSerializer.Serialize(
                new { msg_type = "text", content = new { text = Compose(subject, body) } }, JsonOptions),
            ImChannel.PushPlus => JsonSerializer.Serialize(
                new { token, title = subject, content = body, template = "txt" }, JsonOptions),
            _ => RenderTemplate(channel.EffectiveTemplate, subject, body),
        };

        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>推送平台即便返回成功状态码，仍可能以响应体中的错误码表示业务失败，这里一并识别。</summary>
    private static void EnsureAccepted(ImChannel channel, string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return;
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(responseText);
            // Cloned because the JsonDocument is disposed when the try block ends, which would
            // leave RootElement unusable.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return; // 非 JSON 响应交给上层按成功处理。
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // errcode/errmsg 见于钉钉、企业微信、飞书；Server酱用 code/message；PushPlus 用 code/msg。
        int? errCode = ReadInt(root, "errcode") ?? ReadInt(root, "code") ?? ReadInt(root, "errno");
        // A reply with none of the known code fields is accepted.
        if (errCode == null)
        {
            return;
        }

        // PushPlus signals success with 200 and the others with 0; for example
        // {"errcode":40001,"errmsg":"bad"} throws with code 40001 and message bad.
        int expected = channel == ImChannel.PushPlus ? 200 : 0;
        if (errCode == expected)
        {
            return;
        }

        // The first string field found among these names becomes the error detail.
        string? message = ReadString(root, "errmsg") ?? ReadString(root, "msg")
            ?? ReadString(root, "message") ?? ReadString(root, "error");
        throw new ImException(message == null ? $"推送失败（错误码 {errCode}）。" : $"推送失败（错误码 {errCode}）：{message}");
    }

    /// <summary>用当前日志填充通用模板；日志内容需要作为 JSON 字符串出现，因此逐一进行转义。</summary>
    private static string RenderTemplate(string template, string subject, string body)
    {
        // Placeholders are inserted without quotes, so the template must quote them itself, as in
        // "text":"{Body}"; {Time} is local machine time.
        return template
            .Replace("{Subject}", EscapeForJson(subject), StringComparison.Ordinal)
            .Replace("{Body}", EscapeForJson(body), StringComparison.Ordinal)
            .Replace("{MachineName}", EscapeForJson(Environment.MachineName), StringComparison.Ordinal)
            .Replace("{Time}", EscapeForJson(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), StringComparison.Ordinal);
    }

    /// <summary>把文本转义为可安全嵌入 JSON 字符串的形式（不含两端引号）。</summary>
    private static string EscapeForJson(string value)
    {
        string quoted = JsonSerializer.Serialize(value, JsonOptions);
        // Strips the quotes Serialize adds; a value with a quote and a line break comes back with
        // \" and \n escapes.
        return quoted.Length >= 2 ? quoted[1..^1] : string.Empty;
    }

    /// <summary>把日志标题和正文合成一条消息；钉钉、企业微信等平台只接受单段文本。</summary>
    private static string Compose(string subject, string body)
    {
        return subject + "\n\n" + body;
    }

    /// <summary>
    /// Returns the first matching query value, ignoring case and percent-decoding it;
    /// ?a=1&amp;Token=x%2By gives x+y, and a URL without ? gives null.
    /// </summary>
    private static string? ExtractQuery(string url, string key)
    {
        int index = url.IndexOf('?');
        if (index < 0)
        {
            return null;
        }

        foreach (string pair in url[(index + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            if (equals > 0 && pair[..equals].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair[(equals + 1)..]);
            }
        }

        return null;
    }

    private static int? ReadInt(JsonElement root, string name)
    {
        // Only JSON numbers that fit in an Int32 count; a string "0" or 1.5 yields null, so the
        // next field name is tried.
        return root.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out int value)
            ? value
            : null;
    }

    private static string? ReadString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static string Shorten(string text)
    {
        // Line breaks become spaces so the reply fits on one line; a 250-character reply keeps its
        // first 200 characters plus an ellipsis.
        string trimmed = text.Trim().ReplaceLineEndings(" ");
        return trimmed.Length <= ErrorTextLimit ? trimmed : trimmed[..ErrorTextLimit] + "…";
    }
}
