/*
 * Asks three public IP echo services in turn through one shared client with a 6-second timeout,
 * and returns the first response that parses as an IP address, or null if none does.
 */
namespace PowerLogViewer.Services;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;

/// <summary>依次请求公共服务获取本机公网 IP，全部失败时返回 null。</summary>
internal static class PublicIpProbe
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(6) };
    private static readonly string[] Endpoints = ["https://api.ipify.org", "https://ifconfig.me/ip", "https://icanhazip.com"];

    public static string? TryGet()
    {
        foreach (var ep in Endpoints)
        {
            try
            {
                // This call blocks the calling thread. A non-IP body or one of the caught network
                // errors moves on to the next service; other exceptions propagate.
                var body = Client.GetStringAsync(ep).GetAwaiter().GetResult().Trim();
                if (IPAddress.TryParse(body, out var ip))
                {
                    return ip.ToString();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or SocketException)
            {
                // 换下一个地址
            }
        }

        return null;
    }
}
