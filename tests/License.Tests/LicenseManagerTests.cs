using System.Net;
using System.Text;
using System.Text.Json;
using License.Domain;
using License.Sdk.Fingerprint;
using License.Sdk.License;

namespace License.Tests;

public sealed class LicenseManagerTests : IDisposable
{
    private static readonly HardwareFingerprint Fp = new("C", "B", "D", "M", "os",
        FingerprintProvider.ComputeHash(new Dictionary<string, string> { ["cpu"] = "C", ["baseboard"] = "B", ["disk"] = "D", ["mac"] = "M" }));

    private readonly string _dir = Directory.CreateTempSubdirectory("license-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Answers each path with the JSON the function gives, or throws what it throws.</summary>
    private sealed class Server(Func<string, string> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request.RequestUri!.AbsolutePath), Encoding.UTF8, "application/json") });
    }

    private static string Ok(string data) => $"{{\"code\":0,\"message\":\"ok\",\"data\":{data}}}";

    private static string Down(string path) => throw new HttpRequestException("connection refused");

    private LicenseManager Manager(Func<string, string> answer, string? publicKey = null)
        => new(new LicenseClient(new HttpClient(new Server(answer)) { BaseAddress = new Uri("http://127.0.0.1:1") }, "APP", "SECRET", Fp.Hash), Fp, _dir, publicKey);

    [Fact]
    public async Task Card_activation_is_stored_and_checked_online()
    {
        var manager = Manager(path => path switch
        {
            "/api/v1/machine/register" => Ok("{\"machineId\":7}"),
            "/api/v1/license/activate" => Ok("{\"licenseKey\":\"K\",\"licenseType\":\"Subscription\",\"expireTime\":\"2099-01-01T00:00:00Z\"}"),
            _ => Ok("{\"valid\":true,\"licenseKey\":\"K\",\"licenseType\":\"Subscription\",\"expireTime\":\"2099-06-01T00:00:00Z\",\"graceDays\":7,\"remainingGraceDays\":7}"),
        });
        Assert.Equal(LicenseCheckSource.NotActivated, (await manager.CheckAsync("PRO")).Source);

        Assert.Equal("K", (await manager.ActivateWithCardCodeAsync("PRO", "CARD")).LicenseKey);
        var check = await manager.CheckAsync("PRO");

        Assert.Equal((true, LicenseCheckSource.Online), (check.Valid, check.Source));
        Assert.Equal((7L, 7, new DateTime(2099, 6, 1, 0, 0, 0, DateTimeKind.Utc)), (check.Stored!.MachineId, check.Stored.GraceDays, check.Stored.ExpireTime));
    }

    [Fact]
    public async Task Order_registers_the_machine_first()
    {
        var paths = new List<string>();
        var manager = Manager(path =>
        {
            paths.Add(path);
            return Ok("{\"machineId\":7,\"orderNo\":\"LS1\",\"tradeType\":\"Native\",\"totalFeeFen\":9900,\"codeUrl\":\"weixin://pay\"}");
        });

        var order = await manager.CreateOrderAsync("PRO", "Native");

        Assert.Equal(("LS1", 9900, "weixin://pay"), (order.OrderNo, order.TotalFeeFen, order.CodeUrl));
        Assert.Equal(["/api/v1/machine/register", "/api/v1/order/create"], paths);
    }

    [Theory]
    [InlineData("rejected", 0, 30, false, LicenseCheckSource.ServerRejected)]
    [InlineData("invalid", 0, 30, false, LicenseCheckSource.Online)]
    [InlineData("down", 6, 30, true, LicenseCheckSource.OfflineGrace)]
    [InlineData("timeout", 6, 30, true, LicenseCheckSource.OfflineGrace)]
    [InlineData("down", 7, 30, false, LicenseCheckSource.OfflineGrace)]
    [InlineData("down", 1, -1, false, LicenseCheckSource.OfflineGrace)]
    public async Task Check_falls_back_to_grace_only_when_the_server_is_unreachable(string server, int verifiedDaysAgo, int expireInDays, bool valid, LicenseCheckSource source)
    {
        var stored = new StoredLicense(7, "K", "Subscription", DateTime.UtcNow.AddDays(expireInDays), 7, DateTime.UtcNow.AddDays(-verifiedDaysAgo).AddHours(-1), false);
        File.WriteAllText(Path.Combine(_dir, "PRO.license.json"), JsonSerializer.Serialize(stored));
        var manager = Manager(_ => server switch
        {
            "rejected" => "{\"code\":30001,\"message\":\"授权无效\",\"data\":null}",
            "invalid" => Ok("{\"valid\":false,\"licenseKey\":\"K\",\"licenseType\":\"Subscription\",\"expireTime\":\"2000-01-01T00:00:00Z\"}"),
            "timeout" => throw new TaskCanceledException(),
            _ => Down(""),
        });

        var check = await manager.CheckAsync("PRO");

        Assert.Equal((valid, source), (check.Valid, check.Source));
    }

    private string WriteOfflineLicense(string privateKey, string fingerprintHash, int expireInDays)
    {
        var payload = new OfflineLicensePayload("KEY", "PRO", fingerprintHash, "Permanent", 7, DateTime.UtcNow.AddDays(expireInDays), DateTime.UtcNow);
        var path = Path.Combine(_dir, "in.lic");
        File.WriteAllText(path, OfflineLicenseFile.Serialize(payload, OfflineLicenseSigner.SignPem(payload, privateKey)));
        return path;
    }

    [Fact]
    public async Task Imported_offline_licence_passes_offline_checks_until_its_copy_is_edited()
    {
        var (privateKey, publicKey) = OfflineLicenseSigner.GenerateKeyPair();
        var manager = Manager(Down, publicKey);

        var imported = await manager.ImportOfflineLicenseAsync("PRO", WriteOfflineLicense(privateKey, Fp.Hash.ToLowerInvariant(), 365));
        Assert.Equal((true, true), (imported.Valid, imported.Stored!.Offline));
        var check = await manager.CheckAsync("PRO");
        Assert.Equal((true, LicenseCheckSource.OfflineLicense), (check.Valid, check.Source));

        var copy = Path.Combine(_dir, "PRO.offline.lic");
        File.WriteAllText(copy, File.ReadAllText(copy).Replace("\"KEY\"", "\"KEZ\""));
        Assert.False((await manager.CheckAsync("PRO")).Valid);
    }

    [Theory]
    [InlineData("product", "不匹配")]
    [InlineData("fingerprint", "指纹")]
    [InlineData("expired", "过期")]
    [InlineData("signature", "签名")]
    [InlineData("format", "格式")]
    public async Task Import_rejects_a_licence_not_for_this_product_machine_or_key(string fault, string message)
    {
        var (privateKey, publicKey) = OfflineLicenseSigner.GenerateKeyPair();
        var signingKey = fault == "signature" ? OfflineLicenseSigner.GenerateKeyPair().privateKeyPem : privateKey;
        var path = WriteOfflineLicense(signingKey, fault == "fingerprint" ? new string('0', 64) : Fp.Hash, fault == "expired" ? -1 : 365);
        if (fault == "format") File.WriteAllText(path, "{\"version\":2}");
        var manager = Manager(Down, publicKey);

        var ex = await Assert.ThrowsAsync<LicenseSdkException>(() => manager.ImportOfflineLicenseAsync(fault == "product" ? "LITE" : "PRO", path));

        Assert.Equal(-1, ex.Code);
        Assert.Contains(message, ex.Message);
        Assert.Equal(LicenseCheckSource.NotActivated, (await manager.CheckAsync("PRO")).Source);
    }
}
