/*
 * Instant messaging channel kinds that notifications can go through.
 */
namespace PowerLogViewer.Services;

/// <summary>即时通讯通道种类。</summary>
public enum ImChannel
{
    DingTalk,
    WeChatWork,
    Lark,
    ServerChan,
    PushPlus,
    CustomWebhook
}
