/*
 * Exception carrying only a message, for a failed IM push.
 */
namespace PowerLogViewer.Services;

/// <summary>
/// IM 推送失败的异常。
/// </summary>
public sealed class ImException : Exception
{
    public ImException(string message) : base(message)
    {
    }
}
