/*
 * Manages per-product licence state kept as JSON files under a storage directory, by default the
 * LocalApplicationData "LicenseSystem" folder. Activation registers this machine's fingerprint to
 * get a machine id, then saves the server's licence. CheckAsync loads that record and re-verifies
 * it online. If the network fails, it falls back to a signed offline file or to a grace window
 * counted from the last successful check. Save and Load are the only writers and readers of the
 * record, so every path leaves the directory holding the latest known state.
 */
using System.Text.Json;
using License.Domain;
using License.Sdk.Fingerprint;
namespace License.Sdk.License;
/// <summary>
/// Source says which path produced the verdict, so callers can tell a server rejection apart from a
/// local fallback.
/// </summary>
public sealed record LicenseCheckResult(bool Valid, string Message, VerifyResult? Verify, StoredLicense? Stored, LicenseCheckSource Source = LicenseCheckSource.Online);
/// <summary>
/// The licence record kept per product as JSON; Offline marks one imported from a signed file.
/// </summary>
public sealed record StoredLicense(long MachineId, string LicenseKey, string LicenseType, DateTime ExpireTime, int GraceDays, DateTime LastVerifiedAtUtc, bool Offline);
public sealed class LicenseManager { private readonly LicenseClient _client; private readonly HardwareFingerprint _fingerprint; private readonly string _storageDirectory; private readonly string? _offlinePublicKeyPem; private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
 public LicenseManager(LicenseClient client, HardwareFingerprint fingerprint, string? storageDirectory = null, string? offlinePublicKeyPem = null) { _client = client; _fingerprint = fingerprint; _storageDirectory = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicenseSystem"); _offlinePublicKeyPem = offlinePublicKeyPem; }
 /// <summary>
 /// A completed server response is always saved, even when it reports invalid, because this moves
 /// LastVerifiedAtUtc forward and restarts the grace clock. A server-side error returns invalid
 /// without touching the file. When the caller cancels, the exception propagates; when HttpClient
 /// times out, it is treated as a network failure.
 /// </summary>
 public async Task<LicenseCheckResult> CheckAsync(string productCode, CancellationToken ct = default)
 { var stored = Load(productCode); if (stored is null) return new LicenseCheckResult(false, "未激活，请先购买或输入卡密激活", null, null, LicenseCheckSource.NotActivated); try { var verify = await _client.VerifyAsync(stored.MachineId, productCode, stored.LicenseKey, ct); var updated = stored with { ExpireTime = verify.ExpireTime, LastVerifiedAtUtc = DateTime.UtcNow }; Save(productCode, updated); return new LicenseCheckResult(verify.Valid, verify.Valid ? "授权有效" : "授权已失效", verify, updated, LicenseCheckSource.Online); } catch (LicenseSdkException ex) { return new LicenseCheckResult(false, ex.Message, null, stored, LicenseCheckSource.ServerRejected); } catch (HttpRequestException) { return stored.Offline ? ValidateOfflineLicense(productCode, stored) : ApplyGrace(stored); } catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return stored.Offline ? ValidateOfflineLicense(productCode, stored) : ApplyGrace(stored); } }
 /// <summary>
 /// The checks run in a fixed order: format, version and algorithm, then signature, product,
 /// fingerprint and expiry. The raw JSON is copied to the .offline.lic path so that later offline
 /// checks can verify the signature again. The stored record gets GraceDays 0 and uses the issue
 /// time as its last verification.
 /// </summary>
 public Task<LicenseCheckResult> ImportOfflineLicenseAsync(string productCode, string licFilePath, string? publicKeyPem = null, CancellationToken ct = default)
 { ArgumentException.ThrowIfNullOrWhiteSpace(productCode); var publicKey = publicKeyPem ?? _offlinePublicKeyPem ?? throw new InvalidOperationException("未提供离线验签公钥"); var json = File.ReadAllText(licFilePath); var file = OfflineLicenseFile.Parse(json); if (file is null || file.Version != 1 || !string.Equals(file.Algorithm, "ES256", StringComparison.Ordinal)) throw new LicenseSdkException(-1, "离线授权文件格式不支持"); var payload = file.Payload; if (!OfflineLicenseSigner.VerifyPem(payload, file.Signature, publicKey)) throw new LicenseSdkException(-1, "离线授权文件签名验证失败"); if (!string.Equals(payload.ProductCode, productCode, StringComparison.OrdinalIgnoreCase)) throw new LicenseSdkException(-1, $"离线授权属于产品 {payload.ProductCode}，与 {productCode} 不匹配"); if (!string.Equals(payload.FingerprintHash, _fingerprint.Hash, StringComparison.OrdinalIgnoreCase)) throw new LicenseSdkException(-1, "离线授权与本机指纹不匹配，不能在本机使用"); if (payload.ExpireTimeUtc <= DateTime.UtcNow) throw new LicenseSdkException(-1, "离线授权已过期"); Directory.CreateDirectory(_storageDirectory); File.WriteAllText(OfflinePathFor(productCode), json); var stored = new StoredLicense(payload.MachineId, payload.LicenseKey, payload.LicenseType, payload.ExpireTimeUtc, 0, payload.IssuedAtUtc, true); Save(productCode, stored); return Task.FromResult(new LicenseCheckResult(true, "离线授权导入成功", null, stored, LicenseCheckSource.OfflineLicense)); }
 /// <summary>
 /// Activation gives online licences a 7-day grace window.
 /// </summary>
 public async Task<ActivateResult> ActivateWithCardCodeAsync(string productCode, string cardCode, CancellationToken ct = default) { var machineId = await EnsureMachineAsync(ct); var result = await _client.ActivateAsync(machineId, productCode, cardCode, ct); var stored = new StoredLicense(machineId, result.LicenseKey, result.LicenseType, result.ExpireTime, 7, DateTime.UtcNow, false); Save(productCode, stored); return result; }
 public async Task<CreateOrderResult> CreateOrderAsync(string productCode, string tradeType, string? openId = null, CancellationToken ct = default) { await EnsureMachineAsync(ct); return await _client.CreateOrderAsync(productCode, _fingerprint, tradeType, openId, ct); }
 /// <summary>
 /// Registration runs on every activation and order, so each of these calls needs the network.
 /// </summary>
 private async Task<long> EnsureMachineAsync(CancellationToken ct) { var reg = await _client.RegisterMachineAsync(_fingerprint, ct); return reg.MachineId; }
 /// <summary>
 /// Days truncates, so 3.9 days offline counts as 3. Example: GraceDays 7 and 3 days offline leave
 /// 4 remaining. Once the gap reaches 7 days, remaining is 0 and the check fails, even though the
 /// licence has not expired.
 /// </summary>
 private LicenseCheckResult ApplyGrace(StoredLicense stored) { var offlineDays = (DateTime.UtcNow - stored.LastVerifiedAtUtc).Days; var remaining = Math.Max(0, stored.GraceDays - offlineDays); if (stored.ExpireTime > DateTime.UtcNow && remaining > 0) return new LicenseCheckResult(true, $"离线模式，宽限期剩余 {remaining} 天", null, stored, LicenseCheckSource.OfflineGrace); return new LicenseCheckResult(false, "离线宽限期已过，请联网校验", null, stored, LicenseCheckSource.OfflineGrace); }
 private LicenseCheckResult ValidateOfflineLicense(string productCode, StoredLicense stored)
 {
 // Only the key given to the constructor is used here. A key passed only to the import call does
 // not apply to this check.
 if (_offlinePublicKeyPem is null) return new LicenseCheckResult(false, "网络不可用且未配置离线验签公钥", null, stored, LicenseCheckSource.OfflineLicense);
 var path = OfflinePathFor(productCode); if (!File.Exists(path)) return new LicenseCheckResult(false, "离线授权文件缺失", null, stored, LicenseCheckSource.OfflineLicense);
 var file = OfflineLicenseFile.Parse(File.ReadAllText(path));
 // The signature and this machine's fingerprint are checked again on every check, so a copied or
 // edited file fails here.
 if (file is null || !OfflineLicenseSigner.VerifyPem(file.Payload, file.Signature, _offlinePublicKeyPem) || !string.Equals(file.Payload.FingerprintHash, _fingerprint.Hash, StringComparison.OrdinalIgnoreCase)) return new LicenseCheckResult(false, "离线授权文件无效或与本机不匹配", null, stored, LicenseCheckSource.OfflineLicense);
 if (file.Payload.ExpireTimeUtc <= DateTime.UtcNow) return new LicenseCheckResult(false, "离线授权已过期", null, stored, LicenseCheckSource.OfflineLicense);
 return new LicenseCheckResult(true, $"离线授权有效，至 {file.Payload.ExpireTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm}", null, stored, LicenseCheckSource.OfflineLicense);
 }
 /// <summary>
 /// A missing, unreadable or malformed record returns null, and CheckAsync then reports the product
 /// as not activated.
 /// </summary>
 private StoredLicense? Load(string productCode) { var path = PathFor(productCode); if (!File.Exists(path)) return null; try { return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(path)); } catch { return null; } }
 private void Save(string productCode, StoredLicense license) { Directory.CreateDirectory(_storageDirectory); File.WriteAllText(PathFor(productCode), JsonSerializer.Serialize(license, JsonOptions)); }
 /// <summary>
 /// The product code is used as given in the file name, so "PRO" maps to "PRO.license.json".
 /// </summary>
 private string PathFor(string productCode) => Path.Combine(_storageDirectory, productCode + ".license.json");
 private string OfflinePathFor(string productCode) => Path.Combine(_storageDirectory, productCode + ".offline.lic");}
