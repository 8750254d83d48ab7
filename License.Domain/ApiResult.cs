/*
 * Wraps every API reply as code, message and optional data; Ok always uses code 0, and Fail leaves
 * Data at its default value.
 */
namespace License.Domain;

/// <summary>统一的 API 响应包装。Code = 0 表示成功。</summary>
public sealed record ApiResult<T>(int Code, string Message, T? Data)
{
    public static ApiResult<T> Ok(T data)
        => new(ApiErrorCodes.Ok, "ok", data);

    public static ApiResult<T> Fail(int code, string message)
        => new(code, message, default);

    public static ApiResult<T> Fail(int code)
        => new(code, "error", default);
}
