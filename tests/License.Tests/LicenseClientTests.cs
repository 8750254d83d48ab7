/*
 * Tests LicenseClient against a fake HttpMessageHandler, with no network. Each test returns a
 * canned status and body, then checks the path, JSON body and signature headers of the captured
 * request, or the exception the client throws. Replies are envelopes of code, message and data.
 * The tests pin how a non-zero code, a non-JSON error page and an unusable 200 reply are told
 * apart.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using License.Sdk.Fingerprint;
using License.Sdk.License;

namespace License.Tests;

public class LicenseClientTests
{
    /// <summary>
    /// Returns the same status and JSON for every request. It keeps the last request and reads its
    /// body inside SendAsync, so a test can compare the exact text the client sent.
    /// </summary>
    private sealed class StubHandler(HttpStatusCode status, string json) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;
        public string? LastBody;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            LastBody = await request.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Trial_start_is_signed_and_parsed()
    {
        var stub = new StubHandler(HttpStatusCode.OK, "{\"code\":0,\"message\":\"ok\",\"data\":{\"licenseKey\":\"K\",\"licenseType\":\"Trial\",\"expireTime\":\"2026-09-15T09:00:00Z\",\"trialDays\":14}}");
        using var http = new HttpClient(stub) { BaseAddress = new Uri("http://127.0.0.1:1") };
        var result = await new LicenseClient(http, "APP", "SECRET", "FP").StartTrialAsync(42);

        Assert.Equal(14, result.TrialDays);
        Assert.Equal("/api/v1/trial/start", stub.Last!.RequestUri!.AbsolutePath);
        // The fingerprint hash given to the constructor, FP, follows the call's own field in the
        // camelCase body.
        Assert.Equal("{\"machineId\":42,\"fingerprintHash\":\"FP\"}", stub.LastBody);
        var ts = stub.Last.Headers.GetValues("X-Timestamp").Single();
        var nonce = stub.Last.Headers.GetValues("X-Nonce").Single();
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stub.LastBody!)));
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("SECRET"), Encoding.UTF8.GetBytes($"APP\n{ts}\n{nonce}\n{bodyHash}")));
        Assert.Equal(expected, stub.Last.Headers.GetValues("X-Sign").Single());
    }

    /// <summary>
    /// A non-zero envelope code becomes a LicenseSdkException carrying that code, whether it
    /// arrives with status 200 or 400, so the envelope is read even for an error status.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.BadRequest)]
    public async Task Non_zero_code_throws_with_that_code(HttpStatusCode status)
    {
        using var http = new HttpClient(new StubHandler(status, "{\"code\":30005,\"message\":\"已领取\",\"data\":null}")) { BaseAddress = new Uri("http://127.0.0.1:1") };
        var ex = await Assert.ThrowsAsync<LicenseSdkException>(() => new LicenseClient(http, "APP", "SECRET", "FP").StartTrialAsync(1));
        Assert.Equal(30005, ex.Code);
    }

    [Fact]
    public async Task Server_error_without_envelope_is_a_transport_failure()
    {
        // A 502 whose body is not an envelope surfaces as HttpRequestException, not as an SDK
        // error.
        using var http = new HttpClient(new StubHandler(HttpStatusCode.BadGateway, "<html>bad gateway</html>")) { BaseAddress = new Uri("http://127.0.0.1:1") };
        await Assert.ThrowsAsync<HttpRequestException>(() => new LicenseClient(http, "APP", "SECRET", "FP").StartTrialAsync(1));
    }

    /// <summary>
    /// Each row gives the call, its path and the exact JSON expected, including null members such
    /// as openId and imageBase64. Register and order send the full fingerprint with that
    /// fingerprint's own hash H instead of FP.
    /// </summary>
    [Theory]
    [InlineData("register", "/api/v1/machine/register", "{\"fingerprintHash\":\"H\",\"fingerprint\":{\"cpu\":\"C\",\"baseboard\":\"B\",\"disk\":\"D\",\"mac\":\"M\",\"osInfo\":\"os\"}}")]
    [InlineData("activate", "/api/v1/license/activate", "{\"machineId\":7,\"productCode\":\"PRO\",\"cardCode\":\"CARD\",\"fingerprintHash\":\"FP\"}")]
    [InlineData("verify", "/api/v1/license/verify", "{\"machineId\":7,\"productCode\":\"PRO\",\"licenseKey\":\"K\",\"fingerprintHash\":\"FP\"}")]
    [InlineData("recover", "/api/v1/license/recover", "{\"machineId\":7,\"productCode\":\"PRO\",\"fingerprintHash\":\"FP\"}")]
    [InlineData("order", "/api/v1/order/create", "{\"productCode\":\"PRO\",\"fingerprintHash\":\"H\",\"fingerprint\":{\"cpu\":\"C\",\"baseboard\":\"B\",\"disk\":\"D\",\"mac\":\"M\",\"osInfo\":\"os\"},\"tradeType\":\"Native\",\"openId\":null}")]
    [InlineData("query", "/api/v1/order/query", "{\"orderNo\":\"LS1\",\"fingerprintHash\":\"FP\"}")]
    [InlineData("feedback", "/api/v1/feedback/submit", "{\"machineId\":7,\"email\":\"a@b.c\",\"content\":\"hi\",\"fingerprintHash\":\"FP\",\"imageBase64\":null}")]
    public async Task Each_call_posts_its_request_to_its_path(string call, string path, string body)
    {
        // One reply carries the fields of every call's result, so whichever call runs can parse it
        // and the test reaches the request check.
        var stub = new StubHandler(HttpStatusCode.OK, "{\"code\":0,\"message\":\"ok\",\"data\":{\"machineId\":7,\"licenseKey\":\"K\",\"licenseType\":\"Permanent\",\"expireTime\":\"2027-01-01T00:00:00Z\",\"valid\":true,\"orderNo\":\"LS1\",\"status\":\"Pending\",\"id\":1}}");
        using var http = new HttpClient(stub) { BaseAddress = new Uri("http://127.0.0.1:1") };
        var client = new LicenseClient(http, "APP", "SECRET", "FP");
        var fp = new HardwareFingerprint("C", "B", "D", "M", "os", "H");
        // Casting the last arm to Task gives the switch a common type, since each call returns a
        // task of a different result type.
        await (call switch
        {
            "register" => client.RegisterMachineAsync(fp),
            "activate" => client.ActivateAsync(7, "PRO", "CARD"),
            "verify" => client.VerifyAsync(7, "PRO", "K"),
            "recover" => client.RecoverAsync(7, "PRO"),
            "order" => client.CreateOrderAsync("PRO", fp, "Native", null),
            "query" => client.QueryOrderAsync("LS1"),
            _ => (Task)client.SubmitFeedbackAsync(7, "a@b.c", "hi", null),
        });

        Assert.Equal((HttpMethod.Post, path, body), (stub.Last!.Method, stub.Last.RequestUri!.AbsolutePath, stub.LastBody));
    }

    /// <summary>
    /// A body that is not JSON and a success envelope with null data both give a
    /// LicenseSdkException with code -1.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"code\":0,\"message\":\"ok\",\"data\":null}")]
    public async Task Unusable_reply_in_http_200_is_a_local_error(string json)
    {
        using var http = new HttpClient(new StubHandler(HttpStatusCode.OK, json)) { BaseAddress = new Uri("http://127.0.0.1:1") };
        var ex = await Assert.ThrowsAsync<LicenseSdkException>(() => new LicenseClient(http, "APP", "SECRET", "FP").StartTrialAsync(1));
        Assert.Equal(-1, ex.Code);
    }
}
