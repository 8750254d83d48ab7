/*
 * Boot and wake types. Unknown is fixed at -1 and Other at 99, while the rest run from 0.
 */
namespace PowerLogViewer.Models;

/// <summary>本次开机/唤醒属于哪种启动类型</summary>
public enum BootMode
{
    Unknown = -1,
    Cold,            // 冷启动（从关机状态按下电源）
    FastStartup,     // 快速启动（混合睡眠冷启动，从休眠按电源）
    ResumeFromSleep, // 从睡眠/休眠唤醒
    Hypervisor,      // 虚拟化环境
    Other = 99       // 其他
}
