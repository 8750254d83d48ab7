/*
 * Defines where a license check result came from, and the verify and recover requests, both tied
 * to a fingerprint hash.
 */
namespace License.Sdk.License;

public enum LicenseCheckSource
{
    NotActivated,
    Online,
    OfflineGrace,
    ServerRejected,
    OfflineLicense,
}

public sealed record VerifyRequest(
    long MachineId,
    string ProductCode,
    string LicenseKey,
    string FingerprintHash);

public sealed record RecoverRequest(
    long MachineId,
    string ProductCode,
    string FingerprintHash);
