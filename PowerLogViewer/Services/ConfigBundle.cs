/*
 * Packs the mail, IM and notification settings into one indented JSON document and reads such a
 * document back as fresh, normalized copies. Export clones all three objects, and the Payload
 * initializers stamp the app tag, format version, export time and machine name. Import checks the
 * file in a fixed order: it must parse as JSON, must not be null, must carry the exact tag and
 * must not have a newer version. It stops with a failed result and a message at the first check
 * that fails. Otherwise it fills missing sections with defaults and collects notices about the
 * mail password.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PowerLogViewer.Models;

namespace PowerLogViewer.Services;

/// <summary>
/// 导出 / 导入 应用配置的打包格式。
///
/// 为什么需要这个：程序是单文件绿色版，用日期戳归档时每台电脑会重新解压、落到不同的数据目录，
/// 收件人 / Webhook / 策略就会逐台丢失，重填一遍又容易出错。导出 → 拷到另一台电脑 → 导入，
/// 即可在新版本、新机器上一次性恢复。
///
/// 授权码仅在用户明确选择时导出。
/// </summary>
internal static class ConfigBundle
{
    /// <summary>文件头里的标识，用来分辨“这是不是本程序导出的配置”。</summary>
    public const string AppTag = "3丫丫开机通知系统";

    /// <summary>打包格式版本。结构有不兼容的变更时递增。</summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// Shared by Export and Import so both use the same JSON shape; sections that are null are left
    /// out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>把配置打包为 JSON。<paramref name="includeSecret"/> 为 false 时不含授权码。</summary>
    public static string Export(MailConfig mail, ImConfig im, NotifyPolicy policy, bool includeSecret)
    {
        // The copies matter: the cipher is blanked on the clone below, so the caller's live
        // MailConfig keeps its password.
        var payload = new Payload
        {
            Mail = mail.Clone(),
            Im = im.Clone(),
            Notify = policy.Clone(),
            IncludesSecret = includeSecret
        };

        // 授权码密文在本机由 DPAPI 加密，换台电脑也解不开；导出时默认清除，仅在用户选择时保留。
        if (!includeSecret)
        {
            payload.Mail.PasswordCipher = string.Empty;
        }

        return JsonSerializer.Serialize(payload, Options);
    }

    /// <summary>解析打包的配置；无效文件返回失败结果，不抛异常。</summary>
    public static ConfigImportResult Import(string json)
    {
        Payload? payload;
        try
        {
            // Only JsonException is caught here; a document that is just the literal null
            // deserializes to null and is handled next.
            payload = JsonSerializer.Deserialize<Payload>(json, Options);
        }
        catch (JsonException ex)
        {
            return new ConfigImportResult(false, $"配置文件不是有效的 JSON：{ex.Message}", null, null, null, []);
        }

        if (payload is null)
        {
            return new ConfigImportResult(false, "配置文件内容为空。", null, null, null, []);
        }

        if (!string.Equals(payload.App, AppTag, StringComparison.Ordinal))
        {
            return new ConfigImportResult(false, "该文件不是本程序导出的配置。", null, null, null, []);
        }

        // Equal or older versions pass; for example, Version 2 against FormatVersion 1 is
        // rejected, while Version 1 or lower continues.
        if (payload.Version > FormatVersion)
        {
            return new ConfigImportResult(false,
                $"配置版本（{payload.Version}）高于当前程序支持的版本（{FormatVersion}），请先升级程序。",
                null, null, null, []);
        }

        var notices = new List<string>();

        // A missing Mail section becomes a default MailConfig, so the result is never null on
        // success.
        var mail = payload.Mail?.Clone() ?? new MailConfig();
        mail.Normalize();

        // 导出时只有勾选“加密导出授权码”才会保留授权码。即便保留，DPAPI 密钥绑定当前 Windows 账户与
        // 机器，换电脑后解不开——此时清空授权码，交由用户重新填写，避免导入后静默发信失败。
        if (mail.PasswordCipher.Length > 0 && SecretProtector.Unprotect(mail.PasswordCipher).Length == 0)
        {
            // A non-empty cipher that Unprotect turns into an empty string is dropped. An empty
            // cipher skips this branch and reaches the IncludesSecret notice instead.
            mail.PasswordCipher = string.Empty;
            notices.Add("邮件授权码无法在本机解密（通常来自其他电脑），已清空，请重新填写。");
        }
        else if (!payload.IncludesSecret)
        {
            notices.Add("该文件未包含邮件授权码，导入后请重新填写。");
        }

        var im = payload.Im?.Clone() ?? new ImConfig();
        im.Normalize();

        var policy = payload.Notify?.Clone() ?? new NotifyPolicy();
        policy.Normalize();

        // A file without ExportedAt shows the moment of import, because the Payload initializer
        // supplies DateTime.Now during deserialization.
        var source = string.IsNullOrWhiteSpace(payload.Machine) ? "未知电脑" : payload.Machine;
        var summary = $"已读取来自「{source}」的配置（导出于 {payload.ExportedAt:yyyy-MM-dd HH:mm}）。";

        return new ConfigImportResult(true, summary, mail, im, policy, notices);
    }

    /// <summary>磁盘上的打包内容。字段均可空，缺失的部分按默认配置处理。</summary>
    private sealed class Payload
    {
        /// <summary>
        /// These initializers stamp values on export and act as fallbacks for properties absent
        /// from an imported file.
        /// </summary>
        public string App { get; set; } = AppTag;

        public int Version { get; set; } = FormatVersion;

        public DateTime ExportedAt { get; set; } = DateTime.Now;

        public string Machine { get; set; } = Environment.MachineName;

        public bool IncludesSecret { get; set; }

        public MailConfig? Mail { get; set; }

        public ImConfig? Im { get; set; }

        public NotifyPolicy? Notify { get; set; }
    }
}
