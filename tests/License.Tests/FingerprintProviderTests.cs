using License.Sdk.Fingerprint;

namespace License.Tests;

// Captures through the WMI stand-in (POWERLOG_WMI, sample stubs/wmi-sample.txt).
public class FingerprintProviderTests
{
    [Theory]
    [InlineData("wmi-sample.txt", true, "S4EWNX0R123456W")]
    [InlineData("no-such-file.txt", false, null)]
    public void Capture_is_acceptable_only_with_the_machine_data(string file, bool acceptable, string? disk)
    {
        var saved = Environment.GetEnvironmentVariable("POWERLOG_WMI");
        Environment.SetEnvironmentVariable("POWERLOG_WMI", Path.Combine(AppContext.BaseDirectory, file));
        try
        {
            var fingerprint = FingerprintProvider.Capture();

            Assert.Equal(acceptable, fingerprint.IsAcceptable);
            // The first disk's serial is blank, so the second one is taken.
            Assert.Equal(disk, fingerprint.Disk);
        }
        finally
        {
            Environment.SetEnvironmentVariable("POWERLOG_WMI", saved);
        }
    }
}
