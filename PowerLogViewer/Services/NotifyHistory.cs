/*
 * Keeps the delivery history as a JSON array, newest first and capped at KeepEntries, in a file
 * next to the settings file. Every read and write goes through WithLock, which takes a
 * session-local named mutex so processes in the same session take turns on the read-modify-write
 * cycle. Append reads the whole file, prepends the batch, trims it and rewrites it; Load and Clear
 * use the same lock. IO, access and JSON failures are swallowed, so the history never stops an
 * alert from being sent.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PowerLogViewer.Services;

/// <summary>一条投递记录（邮件与各互通方式共用此形状）。</summary>
public sealed class NotifyHistoryEntry
{
    public DateTime Time { get; set; }

    /// <summary>通知类别。</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>通道标签。</summary>
    public string Channel { get; set; } = string.Empty;

    public bool Success { get; set; }

    /// <summary>失败原因；成功时为空。</summary>
    public string Detail { get; set; } = string.Empty;
}

/// <summary>
/// 互通记录：落在 <see cref="AppSettings.FilePath"/> 同目录的 notify-history.json，
/// 用命名互斥串行读改写，供多个进程共用。
/// </summary>
internal static class NotifyHistory
{
    /// <summary>最多保留的记录条数（新记录在前）。</summary>
    public const int KeepEntries = 200;
    private const string MutexName = @"Local\PowerLogViewer.NotifyHistory";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// When the settings path has no directory part, the file is resolved against the current
    /// directory (".").
    /// </summary>
    public static string FilePath =>
        Path.Combine(Path.GetDirectoryName(AppSettings.FilePath) ?? ".", "notify-history.json");

    /// <summary>追加若干条记录到记录头部（入参为时间正序的一批，按倒序插入以保持新在前）。</summary>
    public static void Append(IEnumerable<NotifyHistoryEntry> entries)
    {
        // The batch is materialized before the lock is taken, so an empty batch never touches the
        // mutex or the file.
        var added = entries.ToList();
        if (added.Count == 0)
        {
            return;
        }
        WithLock(() =>
        {
            var all = ReadAll();
            // Example: existing [x, y] plus batch [a, b, c] gives [c, b, a, x, y].
            all.InsertRange(0, added.AsEnumerable().Reverse());
            if (all.Count > KeepEntries)
            {
                // Example: 198 stored entries plus a batch of 5 gives 203. The 3 oldest entries at
                // the tail are removed, leaving 200.
                all.RemoveRange(KeepEntries, all.Count - KeepEntries);
            }
            WriteAll(all);
        });
    }

    /// <summary>读取记录（新在前）。读取失败返回空列表。</summary>
    public static IReadOnlyList<NotifyHistoryEntry> Load()
    {
        IReadOnlyList<NotifyHistoryEntry> result = Array.Empty<NotifyHistoryEntry>();
        // If the lock cannot be taken within three seconds, the action never runs and the empty
        // default is returned.
        WithLock(() => result = ReadAll());
        return result;
    }

    public static void Clear() => WithLock(() => WriteAll(new List<NotifyHistoryEntry>()));

    private static List<NotifyHistoryEntry> ReadAll()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }
            // A file containing JSON null reads as an empty list. An unreadable or corrupt file
            // also reads as empty, so the next Append rewrites the file with only the new batch.
            return JsonSerializer.Deserialize<List<NotifyHistoryEntry>>(File.ReadAllText(FilePath), Options) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static void WriteAll(List<NotifyHistoryEntry> entries)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // 记录不可用（磁盘满 / 文件被占用）时静默跳过，不影响通知本身。
        }
    }

    private static void WithLock(Action action)
    {
        Mutex? mutex = null;
        var held = false;
        try
        {
            mutex = new Mutex(false, MutexName);
            try
            {
                // Waits at most three seconds; on timeout, held stays false and the action is
                // skipped.
                held = mutex.WaitOne(TimeSpan.FromSeconds(3));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the action runs and the
                // mutex is released afterwards.
                held = true;
            }
            if (!held)
            {
                return;
            }
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 记录不可用时静默跳过。
        }
        finally
        {
            // The mutex is released only when this thread owns it, because ReleaseMutex on a mutex
            // the thread does not own throws.
            if (held)
            {
                mutex?.ReleaseMutex();
            }
            mutex?.Dispose();
        }
    }
}
