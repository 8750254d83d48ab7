namespace License.Domain;

/// <summary>错误返回体（无 Data 字段）。</summary>
public sealed record ApiError(int Code, string Message);
