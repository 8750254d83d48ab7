/*
 * Extension methods that map each ImChannel to its display label, input placeholder and setup
 * hint. They also report which optional fields, a signing secret or an editable template, apply to
 * a channel. All fixes the channel set and its order, which ImConfig.Normalize uses to add missing
 * channels and sort them.
 */
namespace PowerLogViewer.Services;

internal static class ImChannelLabels
{
    /// <summary>
    /// Any value not matched above, CustomWebhook included, falls to the custom-webhook text;
    /// Placeholder and Hint behave the same way.
    /// </summary>
    public static string ToLabel(this ImChannel channel) => channel switch
    {
        ImChannel.DingTalk => "钉钉群机器人",
        ImChannel.WeChatWork => "企业微信群机器人",
        ImChannel.Lark => "飞书群机器人",
        ImChannel.ServerChan => "Server 酱",
        ImChannel.PushPlus => "PushPlus",
        _ => "自定义 Webhook"
    };

    public static string Placeholder(this ImChannel channel) => channel switch
    {
        ImChannel.DingTalk => "https://oapi.dingtalk.com/robot/send?access_token=…",
        ImChannel.WeChatWork => "https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=…",
        ImChannel.Lark => "https://open.feishu.cn/open-apis/bot/v2/hook/…",
        ImChannel.ServerChan => "https://sctapi.ftqq.com/SCT….send",
        ImChannel.PushPlus => "PushPlus 的 token，或完整推送地址",
        _ => "https://example.com/webhook"
    };

    public static string Hint(this ImChannel channel) => channel switch
    {
        ImChannel.DingTalk =>
            "钉钉群 → 群设置 → 智能群助手 → 添加机器人 → 自定义，复制 Webhook 地址；机器人安全设置若选了「加签」，请把密钥填到下方「加签密钥」。",
        ImChannel.WeChatWork => "企业微信群 → 右上角设置 → 群机器人 → 添加机器人，复制 Webhook 地址粘贴到这里。",
        ImChannel.Lark => "飞书群 → 设置 → 群机器人 → 添加机器人 → 自定义机器人，复制 Webhook 地址粘贴到这里。",
        ImChannel.ServerChan => "在 sct.ftqq.com 用微信登录后获取 SendKey，地址形如 https://sctapi.ftqq.com/<SendKey>.send。",
        ImChannel.PushPlus => "在 pushplus.plus 用微信登录后复制 token 直接填入，也可粘贴完整推送地址。",
        _ => "程序会按下方模板 POST 一段 JSON 到该地址，可用于对接任意自建服务。"
    };

    /// <summary>该渠道是否需要单独的「加签 / 密钥」字段。</summary>
    public static bool SupportsSecret(this ImChannel channel) => channel == ImChannel.DingTalk;

    /// <summary>该渠道是否支持编辑内容模板（其余渠道使用各自的固定 JSON）。</summary>
    public static bool SupportsTemplate(this ImChannel channel) => channel == ImChannel.CustomWebhook;

    /// <summary>
    /// This order is the display order. An enum value missing here gets no config added by
    /// ImConfig.Normalize and sorts ahead of all listed channels.
    /// </summary>
    public static readonly ImChannel[] All =
    [ImChannel.DingTalk, ImChannel.WeChatWork, ImChannel.Lark, ImChannel.ServerChan, ImChannel.PushPlus, ImChannel.CustomWebhook];
}
