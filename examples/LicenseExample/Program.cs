/*
 * Library example: the Domain creates a product and a card code and signs an offline licence with a
 * new key pair; the SDK's LicenseManager imports it and checks it while no licence server is
 * reachable (an unused loopback port), so the check falls back to the offline file.
 */
using System.Net;
using System.Net.Sockets;
using License.Domain;
using License.Sdk.Fingerprint;
using License.Sdk.License;

var product = Product.Create("pro", "专业版", 9900, LicenseType.Subscription, 365, 7);
Console.WriteLine($"Product {product.Code} ({product.Name}), {product.PriceFen} fen, {product.SubscriptionDays} days, app id {product.AppId}");

var code = CardCodeGenerator.Generate();
var card = CardCode.Create(CardCodeGenerator.Hash(code), product.Id, CardCodeGenerator.NewBatchNo(DateTimeOffset.UtcNow));
Console.WriteLine($"Card code {code} (batch {card.BatchNo}) stored as {card.CodeHash[..16]}..., {card.Status}");

// This machine's fingerprint, built by hand instead of read through WMI.
var parts = new Dictionary<string, string> { ["cpu"] = "BFEBFBFF000906EA", ["baseboard"] = "PF2NKX4Q", ["disk"] = "S4EWNX0R123456W", ["mac"] = "00:15:5D:01:02:03" };
var fingerprint = new HardwareFingerprint(parts["cpu"], parts["baseboard"], parts["disk"], parts["mac"], "example", FingerprintProvider.ComputeHash(parts));
Console.WriteLine($"Fingerprint {fingerprint.Hash[..16]}..., acceptable: {fingerprint.IsAcceptable}");

var (privateKey, publicKey) = OfflineLicenseSigner.GenerateKeyPair();
var now = DateTime.UtcNow;
var payload = new OfflineLicensePayload(LicenseKeyGenerator.Generate(), product.Code, fingerprint.Hash,
    product.LicenseType.ToString(), 1, product.GetLicenseExpireTime(now), now);
var directory = Directory.CreateTempSubdirectory("license-example-").FullName;
var licPath = Path.Combine(directory, "pro.lic");
File.WriteAllText(licPath, OfflineLicenseFile.Serialize(payload, OfflineLicenseSigner.SignPem(payload, privateKey)));
Console.WriteLine($"Signed offline licence {payload.LicenseKey} until {payload.ExpireTimeUtc:yyyy-MM-dd} -> {licPath}");

// A loopback port nothing listens on: every call fails to connect.
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var port = ((IPEndPoint)listener.LocalEndpoint).Port;
listener.Stop();
using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
var manager = new LicenseManager(new LicenseClient(http, product.AppId, product.AppSecret, fingerprint.Hash), fingerprint,
    Path.Combine(directory, "store"), publicKey);

var imported = await manager.ImportOfflineLicenseAsync(product.Code, licPath);
Console.WriteLine($"Import: {imported.Message}");
var check = await manager.CheckAsync(product.Code);
Console.WriteLine($"Check ({check.Source}): valid={check.Valid}, {check.Message}");

Directory.Delete(directory, true);
return check.Valid ? 0 : 1;
