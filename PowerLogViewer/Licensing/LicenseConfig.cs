/*
 * Where the program's licence lives: the licence server's address (the LICENSE_SERVER_URL setting,
 * else the product's own server), the product code and app credentials the SDK signs with, and
 * the credential file LicenseManager keeps for this product.
 */
namespace PowerLogViewer.Licensing;

internal static class LicenseConfig
{
    public static string BaseUrl => Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") is { Length: > 0 } url
        ? url
        : "https://api.ixmelix.com";

    public const string ProductCode = "ComputerStartupNotification";

    public const string AppId = "YOUR_APP_ID";

    public const string AppSecret = "YOUR_APP_SECRET";

    /// <summary>LicenseManager's default storage folder and its file name for this product.</summary>
    public static string CredentialPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicenseSystem", ProductCode + ".license.json");
}
