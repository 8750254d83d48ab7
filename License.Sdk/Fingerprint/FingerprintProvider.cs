/*
 * Reads CPU, baseboard, disk and IP-enabled adapter identifiers through WMI, then hashes them in
 * the policy's element order. The raw values and the hash go into a record whose weighted parts
 * feed the policy's acceptability check. The OS text is stored in the record but never enters the
 * hash.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using License.Domain;

namespace License.Sdk.Fingerprint;

[SupportedOSPlatform("windows")]
public sealed record HardwareFingerprint(
    string Cpu,
    string Baseboard,
    string Disk,
    string Mac,
    string OsInfo,
    string Hash)
{
    /// <summary>按指纹策略加权判断当前指纹是否可接受。</summary>
    public bool IsAcceptable =>
        FingerprintPolicy.IsAcceptableWeighted(ToWeightedParts());

    /// <summary>
    /// Pairs each policy element, in policy order, with its captured value and weight; an element
    /// with no matching key here gets a null identity.
    /// </summary>
    public (string Identity, int Weight)[] ToWeightedParts()
    {
        var map = new Dictionary<string, string>
        {
            ["cpu"] = Cpu,
            ["baseboard"] = Baseboard,
            ["disk"] = Disk,
            ["mac"] = Mac,
        };
        return FingerprintPolicy.Elements
            .Select(e => (map.GetValueOrDefault(e.Item1), e.Item2))
            .ToArray();
    }
}

[SupportedOSPlatform("windows")]
public static class FingerprintProvider
{
    // 参与指纹的组件必须在重启/网络抖动/VPN 下保持稳定。

    public static HardwareFingerprint Capture()
    {
        var cpu = QueryFirst("SELECT ProcessorId FROM Win32_Processor");
        var baseboard = QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard");
        var disk = QueryFirst("SELECT SerialNumber FROM Win32_DiskDrive");
        // 排除 IPEnabled=FALSE 的网卡。
        var mac = QueryFirst(
            "SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
        // Kept in the record only; it is left out of parts below, so an OS update does not change
        // the hash.
        var osInto = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}";

        var parts = new Dictionary<string, string>
        {
            ["cpu"] = cpu,
            ["baseboard"] = baseboard,
            ["disk"] = disk,
            ["mac"] = mac,
        };
        var fp = ComputeHash(parts);
        return new HardwareFingerprint(cpu, baseboard, disk, mac, osInto, fp);
    }

    /// <summary>按指纹策略的组件顺序计算指纹哈希。</summary>
    public static string ComputeHash(IReadOnlyDictionary<string, string> parts)
    {
        var sb = new StringBuilder();
        foreach (var e in FingerprintPolicy.Elements.Select(x => x.Item1))
        {
            // Blank components drop out instead of adding an empty entry; for example, only cpu
            // ABC gives the hash input "cpu=ABC;".
            if (!string.IsNullOrWhiteSpace(parts.GetValueOrDefault(e)))
            {
                sb.Append(e).Append('=').Append(parts[e]).Append(';');
            }
        }
        // Yields 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string? QueryFirst(string query)
    {
        // Any WMI failure is swallowed and returns null, the same as finding no usable value.
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (var mo in results)
            {
                using (mo)
                {
                    // Takes this object's first non-null property; a blank value moves on to the
                    // next object, such as a second disk.
                    var value = mo.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Value != null)?.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
            }
        }
        catch
        {
        }
        return null;
    }
}
