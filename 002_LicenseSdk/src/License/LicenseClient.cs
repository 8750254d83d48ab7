/*
 * Defines the request results of the licensing HTTP API. Each reply comes inside an ApiResponse
 * envelope holding a status code, a message and optional typed data.
 */
using System.Net.Http.Json;
using System.Text.Json;
using License.Sdk.Fingerprint;
namespace License.Sdk.License;
public sealed record ApiResponse<T>(int Code, string Message, T? Data);
public sealed record RegisterMachineResult(long MachineId);
public sealed record CreateOrderResult(string OrderNo, string TradeType, int TotalFeeFen, string? CodeUrl, string? PrepayId);
public sealed record OrderStatusResult(string OrderNo, string Status, int TotalFeeFen, DateTime? PaidAtUtc);
