/*
 * Each power event kind carries an explicit integer, so its number stays the same if the members
 * are reordered.
 */
namespace PowerLogViewer.Models;

/// <summary>开关机事件的统一分类</summary>
public enum PowerEventKind
{
    Startup = 0,            // 开机/唤醒
    CleanShutdown = 1,      // 计划内正常关机
    UnexpectedShutdown = 2, // 意外关机
    ShutdownCommand = 3,    // 执行关机命令
    ShutdownReason = 4,     // 关机原因
    Sleep = 5,              // 睡眠
    Resume = 6,             // 唤醒
    Uptime = 7,             // 开机时长
    BootType = 8            // 启动类型
}
