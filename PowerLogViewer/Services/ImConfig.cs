/*
 * Holds the IM push settings under global switches in ImConfig, with one ImChannelConfig per
 * channel. Each channel keeps its own webhook, secret, template and enabled flag. Normalize runs
 * after loading: it moves obsolete top-level Channel/Webhook/Template values into the matching
 * channel, removes duplicates and adds missing channels. It then sorts them into
 * ImChannelLabels.All order and trims every channel. Properties marked JsonIgnore are recomputed
 * from Channels each time and never stored.
 */
using System.Text.Json.Serialization;

namespace PowerLogViewer.Services;

/// <summary>单个渠道的独立设置。每个渠道各自保存一份，切换渠道不会丢失其他渠道填好的内容。</summary>
public sealed class ImChannelConfig
{
    /// <summary>
    /// Written and read as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ImChannel Channel { get; set; }

    /// <summary>Webhook 地址。钉钉为机器人完整地址（含 access_token）。</summary>
    public string Webhook { get; set; } = string.Empty;

    /// <summary>钉钉专用：加签密钥（可留空）。其他渠道无需填写。</summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>内容模板，可用变量见界面提示。留空则使用默认模板。</summary>
    public string Template { get; set; } = string.Empty;

    /// <summary>该渠道是否已填好可用的 Webhook。</summary>
    [JsonIgnore]
    public bool IsReady => Webhook.Trim().Length > 0;

    /// <summary>该渠道是否参与推送：勾选生效 且 已填好 Webhook。</summary>
    [JsonIgnore]
    public bool IsActive => Enabled && IsReady;

    /// <summary>该渠道是否勾选了「生效」。</summary>
    public bool Enabled { get; set; }

    /// <summary>实际生效的模板（留空时回落到各渠道共用的默认模板）。</summary>
    [JsonIgnore]
    public string EffectiveTemplate =>
        Template.Trim().Length > 0 ? Template : ImConfig.DefaultTemplate;

    /// <summary>
    /// All members are strings, bools or the enum, so this member-wise copy shares no mutable state
    /// with the original.
    /// </summary>
    public ImChannelConfig Clone() => new()
    {
        Channel = Channel,
        Enabled = Enabled,
        Webhook = Webhook,
        Secret = Secret,
        Template = Template
    };

    /// <summary>
    /// Only trims; a whitespace-only webhook becomes empty, so the channel is no longer ready or
    /// active.
    /// </summary>
    public void Normalize()
    {
        Webhook = Webhook.Trim();
        Secret = Secret.Trim();
        Template = Template.Trim();
    }
}

/// <summary>
/// 推送配置。每个渠道各自保存 Webhook / 密钥 / 模板，切换渠道时界面恢复该渠道上次填写的内容。
///
/// 开关「允许发送通知 / 关机时通知」是全局总开关；每个渠道通过自己的「生效」决定是否参与推送。
/// </summary>
public sealed class ImConfig
{
    /// <summary>全局总开关：关闭则不发送任何消息。</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 是否在关机 / 重启 / 休眠 / 注销时也推送。
    ///
    /// 这类通知必须在 Windows 强制结束进程前完成，而 IM 发送存在代理 / 路由波动时可能长时间无响应，
    /// 若阻塞住期限会被系统按「应用无响应」强制终止（表现为关机提示显示未知应用名）。
    /// </summary>
    public bool ShutdownNotify { get; set; }

    /// <summary>各渠道各自的设置。</summary>
    public List<ImChannelConfig> Channels { get; set; } = [];

    /// <summary>当前生效的渠道（勾选生效 + 已填 Webhook）。</summary>
    [JsonIgnore]
    public IReadOnlyList<ImChannelConfig> ActiveChannels =>
        [.. Channels.Where(c => c.IsActive)];

    /// <summary>是否至少有一个渠道生效，用于在「测试」前给出友好提示。</summary>
    [JsonIgnore]
    public bool IsReady => Channels.Any(c => c.IsActive);

    /// <summary>生效渠道的名称概要；用于显示实际生效的推送去向。</summary>
    [JsonIgnore]
    public string ActiveSummary =>
        ActiveChannels.Count == 0 ? "无" : string.Join("、", ActiveChannels.Select(c => c.Channel.ToLabel()));

    /// <summary>取指定渠道的配置；不存在则新建一份默认配置。</summary>
    public ImChannelConfig For(ImChannel channel)
    {
        // Looking up a channel that is not yet present adds it to Channels, so even a read mutates
        // the list.
        var existing = Channels.FirstOrDefault(c => c.Channel == channel);
        if (existing is not null)
        {
            return existing;
        }

        var created = new ImChannelConfig { Channel = channel };
        Channels.Add(created);
        return created;
    }

    public ImConfig Clone() => new()
    {
        Enabled = Enabled,
        ShutdownNotify = ShutdownNotify,
        Channels = [.. Channels.Select(c => c.Clone())]
    };

    /// <summary>
    /// 校正配置：补全缺失的渠道、去除重复、把旧版单渠道配置迁移到当前模型。
    /// 开关与各渠道配置原样保留。
    /// </summary>
    public bool Normalize()
    {
        Channels ??= [];

        // 旧版单渠道配置（Channel/Webhook/Template 在顶层）→ 迁移为对应渠道的单独设置，并标记为生效。
        if (!string.IsNullOrWhiteSpace(Webhook))
        {
            // A missing legacy Channel yields the enum's default value.
            var channel = Channel.GetValueOrDefault();
            var target = For(channel);
            // A channel that already has a webhook keeps it; the legacy values are used only to
            // fill an empty one.
            if (!target.IsReady)
            {
                target.Webhook = Webhook;
                target.Template = Template ?? string.Empty;
                target.Enabled = true;
            }
        }

        // Cleared on every run so the migration happens once; with ConfigBundle's options these
        // null fields are left out of the JSON.
        Channel = null;
        Webhook = null;
        Template = null;

        // 去重：每个渠道只保留一份。
        Channels = [.. Channels.GroupBy(c => c.Channel).Select(g => g.First())];

        // 补齐当前支持的所有渠道。
        foreach (var channel in ImChannelLabels.All)
        {
            if (Channels.All(c => c.Channel != channel))
            {
                Channels.Add(new ImChannelConfig { Channel = channel });
            }
        }

        // 按界面顺序排列。
        Channels = [.. Channels.OrderBy(c => Array.IndexOf(ImChannelLabels.All, c.Channel))];

        foreach (var item in Channels)
        {
            item.Normalize();
        }

        // Reports whether at least one channel is active after the corrections.
        return IsReady;
    }

    /// <summary>已废弃的旧字段，仅用于读取历史配置以便迁移。</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ImChannel? Channel { get; set; }

    public string? Webhook { get; set; }

    public string? Template { get; set; }

    /// <summary>
    /// EffectiveTemplate falls back to this whenever a channel's own template is blank or
    /// whitespace.
    /// </summary>
    public const string DefaultTemplate =
        "{\n  \"subject\": \"{Subject}\",\n  \"content\": \"{Body}\",\n  \"machine\": \"{MachineName}\",\n  \"time\": \"{Time}\"\n}";
}
