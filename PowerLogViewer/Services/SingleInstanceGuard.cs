/*
 * Keeps one running copy per logon session by checking whether creating a named mutex made a new
 * one. The first instance also creates a named auto-reset event and, through ListenForActivation,
 * waits on it from a background thread. A later instance calls SignalExistingInstance to set that
 * event and wake the first. Dispose cancels the token, which ends the listener loop, and then
 * releases both handles.
 */
using System.Threading;

namespace PowerLogViewer.Services;

/// <summary>
/// 基于命名互斥锁与命名事件的单实例保护：后续启动的实例通过命名事件
/// 通知首个实例激活。
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\PowerLogViewer.SingleInstance";
    private const string ActivateEventName = @"Local\PowerLogViewer.Activate";

    private readonly Mutex? _mutex;
    private readonly EventWaitHandle? _activateEvent;
    private Thread? _listener;
    private readonly CancellationTokenSource _cts = new();

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle activateEvent, bool isFirstInstance)
    {
        _mutex = mutex;
        _activateEvent = activateEvent;
        IsFirstInstance = isFirstInstance;
    }

    public bool IsFirstInstance { get; }

    /// <summary>
    /// 创建命名互斥锁并判断是否为首个实例；首个实例同时创建激活事件。
    /// </summary>
    public static SingleInstanceGuard Acquire()
    {
        // The mutex is never acquired; only whether this call created the name matters. The first
        // instance keeps the handle open so the name persists.
        var mutex = new Mutex(false, MutexName, out var createdNew);
        if (createdNew)
        {
            var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            return new SingleInstanceGuard(mutex, activateEvent, isFirstInstance: true);
        }

        mutex.Dispose();
        // Later instances hold no handles, so ListenForActivation returns at once and Dispose has
        // only the token source to release.
        return new SingleInstanceGuard(null!, null!, isFirstInstance: false);
    }

    /// <summary>已经存在实例时，通知它激活。</summary>
    public void SignalExistingInstance()
    {
        if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var existing))
        {
            using (existing)
            {
                existing.Set();
            }
        }
    }

    /// <summary>
    /// 在后台线程循环等待命名事件被 Set：每次 Set 调回调，
    /// UI 层必须在回调内 BeginInvoke 回主线程处理。
    /// 后台线程 IsBackground=true，进程退出时不会拖住。
    /// </summary>
    public void ListenForActivation(Action onActivate)
    {
        if (_activateEvent is null)
        {
            return;
        }

        _listener = new Thread(() =>
        {
            // Index 0 is the activation event. Because it is auto-reset, each wake consumes the
            // signal, and several Sets arriving while the callback runs collapse into one.
            var handles = new WaitHandle[] { _activateEvent, _cts.Token.WaitHandle };
            while (true)
            {
                var idx = WaitHandle.WaitAny(handles);
                if (idx != 0) // token.WaitHandle 被 Cancel，退出线程
                {
                    return;
                }

                try { onActivate(); }
                catch (ObjectDisposedException) { return; }
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceActivation"
        };
        _listener.Start();
    }

    public void Dispose()
    {
        // Cancelling signals the token's wait handle, which makes WaitAny return index 1 and the
        // listener thread exit.
        _cts.Cancel();
        _cts.Dispose();
        _activateEvent?.Dispose();
        _mutex?.Dispose();
    }
}
