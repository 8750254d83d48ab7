/*
 * The program's settings, kept as one JSON file under the user's application-data folder; the
 * notification history, the shutdown log and the boot-notice marker sit beside it. Load never
 * throws: a missing, unreadable or corrupt file gives the defaults. Save writes the whole object
 * unless SuppressSave is set, as the diagnostic runs do.
 */
using System.Text.Json;

namespace PowerLogViewer.Services;

/// <summary>持久化的界面状态与通知配置（settings.json）。</summary>
internal sealed class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>设置文件：%APPDATA%\PowerLogViewer\settings.json。</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerLogViewer", "settings.json");

    /// <summary>诊断 / 试运行时关闭写盘，免得覆盖用户的真实设置。</summary>
    public static bool SuppressSave { get; set; }

    // 时间范围：UsePreset 为 true 时只保存天数，否则保存起止日期（yyyy-MM-dd）。
    public int RangeDays { get; set; } = 7;
    public bool UsePreset { get; set; } = true;
    public string? From { get; set; }
    public string? To { get; set; }

    // 视图与筛选
    public string View { get; set; } = "sessions";
    public bool PowerOnly { get; set; }
    public string? Keyword { get; set; }
    public string? Filter { get; set; }

    // 窗口位置（常规状态下的大小）
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool Maximized { get; set; }

    // 提醒日期（yyyy-MM-dd），同一天只提醒一次
    public string? LastRenewalReminderDate { get; set; }
    public string? LastTrialReminderDate { get; set; }

    public bool Onboarded { get; set; }

    // 通知
    public MailConfig? Mail { get; set; }
    public ImConfig? Im { get; set; }
    public NotifyPolicy? Notify { get; set; }
    public bool NotificationsPaused { get; set; }
    public string? LastPublicIp { get; set; }
    public bool SilentStart { get; set; }

    /// <summary>表格列宽权重，按列标题记录。</summary>
    public Dictionary<string, float> SessionWeights { get; set; } = new();
    public Dictionary<string, float> EventWeights { get; set; } = new();

    /// <summary>读取设置；文件不存在、不可读或已损坏时返回默认设置，从不抛异常。</summary>
    public static AppSettings Load()
    {
        try
        {
            var settings = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings()
                : new AppSettings();
            settings.SessionWeights ??= new();
            settings.EventWeights ??= new();
            // 旧版本按当前用户范围加密的授权码，在这里一次性重封装为本机范围。
            if (settings.Mail?.UpgradeSecretScope() == true)
            {
                settings.Save();
            }
            return settings;
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    /// <summary>写入设置文件；磁盘或权限问题时静默放弃。</summary>
    public void Save()
    {
        if (SuppressSave)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 写不进去就沿用内存中的设置，下次保存再试。
        }
    }
}
