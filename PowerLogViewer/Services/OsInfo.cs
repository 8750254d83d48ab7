/*
 * Builds a readable Windows description from the CurrentVersion registry key. It combines a family
 * name from the product name and build number, a Chinese edition name from EditionID, the
 * feature-update version, and the build number with its update revision. A missing key or any
 * exception returns the runtime's OSDescription instead. The registry helpers return empty or zero
 * for absent or wrongly typed values, so the resolvers always receive strings and ints, never
 * nulls.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PowerLogViewer.Services;

/// <summary>
/// Windows 版本信息：从注册表读权威值（ProductName 在 Windows 11 上固定写着 "Windows 10 ..."，
/// 不能直接用，要按构建号校正）。
/// </summary>
internal static class OsInfo
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// 形如 "Windows 11 专业版 23H2（Build 22631.4460）"；读注册表失败时退回 .NET 的 OSDescription。
    /// </summary>
    public static string GetDescription()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            if (key is null)
            {
                return RuntimeInformation.OSDescription;
            }

            var productName = RegString(key, "ProductName");
            var editionId = RegString(key, "EditionID");
            // Kept as text for display. ParseBuild converts it to a number for the family check
            // and gives 0 when it is not numeric.
            var build = key.GetValue("CurrentBuildNumber") as string ?? string.Empty;
            var ubr = RegInt(key, "UBR");

            var family = ResolveProductName(productName, editionId, ParseBuild(build));
            var edition = ResolveEdition(editionId, productName);
            // DisplayVersion holds a feature-update name such as 23H2. When it is empty, ReleaseId
            // is tried; if both are empty, no version part is shown.
            var version = RegString(key, "DisplayVersion");
            if (version.Length == 0)
            {
                version = RegString(key, "ReleaseId");
            }

            var parts = new List<string>(3) { family };
            // The edition is skipped when the family text already contains it (case-insensitive),
            // so the same words are not printed twice.
            if (edition.Length > 0 && !family.Contains(edition, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(edition);
            }
            if (version.Length > 0)
            {
                parts.Add(version);
            }

            // Example: build "22631" with UBR 4460 gives "22631.4460". A missing UBR reads as 0
            // and leaves just "22631".
            var buildText = ubr > 0 ? $"{build}.{ubr}" : build;
            return string.Join(" ", parts) + "（Build " + buildText + "）";
        }
        catch (Exception)
        {
            return RuntimeInformation.OSDescription;
        }
    }

    /// <summary>
    /// Example: build 22631 gives "Windows 11" and 19045 gives "Windows 10". Build 9600, or 0 from
    /// an unparsable value, falls back to the registry product name, or to "Windows" if that is
    /// empty.
    /// </summary>
    private static string ResolveProductName(string productName, string editionId, int build)
    {
        // Either value can mark a server, so detection still works when the other one is empty.
        // For servers, the registry product name is kept as is. ServerRdsh is the client's
        // Enterprise multi-session edition, not a server.
        if (productName.Contains("Server", StringComparison.OrdinalIgnoreCase)
            || (editionId != "ServerRdsh" && editionId.Contains("Server", StringComparison.OrdinalIgnoreCase)))
        {
            return productName.Length > 0 ? productName : "Windows Server";
        }
        // Windows 11 的构建号从 22000 起；注册表 ProductName 在 Win11 上仍写 "Windows 10 ..."。
        return build >= 22000 ? "Windows 11"
            : build >= 10240 ? "Windows 10"
            : (productName.Length > 0 ? productName : "Windows");
    }

    private static string ResolveEdition(string editionId, string productName)
    {
        if (editionId.Length == 0)
        {
            return string.Empty;
        }
        // Server 家族不附加版本名（ServerRdsh 是企业版多会话，不属于 Server）。
        if (editionId != "ServerRdsh" && editionId.Contains("Server", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        // EditionIDs not listed fall to the last arm. The raw EditionID is shown unless the
        // product name already contains it, in which case no edition is added.
        return editionId switch
        {
            "Core" => "家庭版",
            "CoreSingleLanguage" => "家庭单语言版",
            "CoreCountrySpecific" => "家庭中文版",
            "CoreN" => "家庭版 N",
            "Professional" => "专业版",
            "ProfessionalN" => "专业版 N",
            "ProfessionalWorkstation" => "专业工作站版",
            "ProfessionalWorkstationN" => "专业工作站版 N",
            "ProfessionalEducation" => "专业教育版",
            "ProfessionalSingleLanguage" => "专业单语言版",
            "Enterprise" => "企业版",
            "EnterpriseN" => "企业版 N",
            "EnterpriseSN" or "EnterpriseS" => "企业版 LTSC",
            "EnterpriseGN" or "EnterpriseG" => "企业版 G",
            "EnterpriseEvalDatacenter" or "EnterpriseEval" => "企业评估版",
            "IoTEnterprise" => "IoT 企业版",
            "IoTEnterpriseS" => "IoT 企业版 LTSC",
            "Education" => "教育版",
            "EducationN" => "教育版 N",
            "ServerRdsh" => "企业版（多会话）",
            "Cloud" or "CloudN" => "S 模式",
            "Starter" => "入门版",
            "HomeBasic" => "家庭普通版",
            "HomePremium" => "家庭高级版",
            "Ultimate" => "旗舰版",
            _ => productName.Contains(editionId, StringComparison.OrdinalIgnoreCase) ? string.Empty : editionId
        };
    }

    private static int ParseBuild(string text) => int.TryParse(text, out var value) ? value : 0;

    /// <summary>
    /// Absent names and values that are not strings both read as empty.
    /// </summary>
    private static string RegString(RegistryKey key, string name) => key.GetValue(name) as string ?? string.Empty;

    /// <summary>
    /// Only DWORD values come back as int. Absent values and other value types read as 0.
    /// </summary>
    private static int RegInt(RegistryKey key, string name) => key.GetValue(name) is int value ? value : 0;
}
