/*
 * Unit tests for the License.Domain entities, services and generators and for the SDK's
 * fingerprint policy and hashing. Each test builds objects through their factory methods, drives
 * them through state changes and checks the resulting fields, exceptions and ParamName values.
 * Times come from the fixed Now, so expiry and grace arithmetic can be asserted exactly. The
 * theories push one field at a time just past its limit while the other fields stay valid.
 */
using System.Security.Cryptography;
using System.Text;
using License.Domain;
using License.Sdk.Fingerprint;
using DomainLicense = License.Domain.License;

namespace License.Tests;

public class DomainTests
{
    private static readonly DateTime Now = new(2026, 9, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Lower-case on purpose: the machine test expects the stored fingerprint hash to come back
    /// upper-cased.
    /// </summary>
    private static readonly string Hash64 = new('a', 64);

    /// <summary>
    /// The code is passed as " pro " so that the normalisation test can see it trimmed and
    /// upper-cased to PRO. The 30 days and 7 grace days are what the Check and Renew theories count
    /// with.
    /// </summary>
    private static Product Subscription(int days = 30, int grace = 7) => Product.Create(" pro ", "专业版", 9900, LicenseType.Subscription, days, grace);

    [Fact]
    public void Card_code_is_redeemed_once_and_revoke_keeps_its_use_time()
    {
        var code = CardCodeGenerator.Generate();
        // The hash goes in lower-cased, and the next assertion expects the upper-case value of
        // CardCodeGenerator.Hash. It also expects the padded batch to be trimmed to B1 and the
        // all-blank note to become null.
        var card = CardCode.Create(CardCodeGenerator.Hash(code).ToLowerInvariant(), 1, " B1 ", "   ");
        Assert.Equal(CardCodeGenerator.Hash(code), card.CodeHash);
        Assert.Equal(("B1", (string?)null), (card.BatchNo, card.Note));

        card.MarkUsed(Now);
        Assert.False(card.CanUse);
        // A used code cannot be redeemed a second time. The revoke that follows changes the status
        // but keeps UsedAtUtc at Now.
        Assert.Throws<DomainException>(() => card.MarkUsed(Now));
        card.Revoke();
        Assert.Equal((CardCodeStatus.Revoked, (DateTime?)Now), (card.Status, card.UsedAtUtc));
    }

    [Theory]
    [InlineData(63, 0, 0, "codeHash")]
    [InlineData(64, 25, 0, "batchNo")]
    [InlineData(64, 0, 201, "note")]
    public void Card_code_rejects_bad_input(int hashLength, int batchLength, int noteLength, string param)
    {
        // Zero gives null, which is that field's valid value. Any other length is padded with a
        // space on each side, so the limit is checked after trimming: 25 b's still fail for the
        // batch and 201 n's for the note. The hash row uses 63 characters, one short of the 64 the
        // other rows pass.
        string? Text(char c, int length) => length == 0 ? null : $" {new string(c, length)} ";
        var ex = Assert.Throws<ArgumentException>(() => CardCode.Create(new string('A', hashLength), 1, Text('b', batchLength), Text('n', noteLength)));
        Assert.Equal(param, ex.ParamName);
    }

    [Fact]
    public void Licence_is_effective_until_its_exclusive_expiry_and_moves_between_states()
    {
        // Issued with its expiry at Now: one tick earlier it is still effective, but at Now itself
        // it is not, so the expiry bound is exclusive.
        var licence = DomainLicense.Issue("KEY", 1, 2, LicenseType.Subscription, Now);
        Assert.True(licence.IsEffectiveAt(Now.AddTicks(-1)));
        Assert.False(licence.IsEffectiveAt(Now));

        // A suspended licence is not effective even a day before expiry, and suspending or
        // resuming twice throws instead of being ignored.
        licence.Suspend();
        Assert.False(licence.IsEffectiveAt(Now.AddDays(-1)));
        Assert.Throws<DomainException>(licence.Suspend);
        licence.Resume();
        Assert.Throws<DomainException>(licence.Resume);

        licence.MarkExpired(Now);
        Assert.Equal(LicenseStatus.Expired, licence.Status);
        // After MarkExpired, extending only to Now throws, while extending to a day later succeeds
        // and makes the licence Active again. A permanent licence rejects any extension.
        Assert.Throws<DomainException>(() => licence.Extend(Now));
        licence.Extend(Now.AddDays(1));
        Assert.Equal(LicenseStatus.Active, licence.Status);
        Assert.Throws<DomainException>(() => DomainLicense.Issue("P", 1, 2, LicenseType.Permanent, Product.PermanentExpireTime).Extend(DateTime.MaxValue));
    }

    [Fact]
    public void Order_moves_pending_paid_refunded_and_repeats_are_harmless()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Order.Create("LS1", 1, 2, 0, TradeType.Native, null, TimeSpan.FromMinutes(30)));
        var order = Order.Create("LS1", 1, 2, 9900, TradeType.Native, null, TimeSpan.FromMinutes(30));
        // Create takes no creation time, so expiry is checked against the real clock: 31 minutes
        // after the start of a 30-minute lifetime.
        Assert.True(order.IsExpired(DateTime.UtcNow.AddMinutes(31)));

        // The first payment wins: a second notification returns false and leaves T1 and its time
        // in place. Once paid, the order does not expire even at DateTime.MaxValue, and closing it
        // throws.
        Assert.True(order.TryMarkPaid("T1", Now));
        Assert.False(order.TryMarkPaid("T2", Now.AddHours(1)));
        Assert.Equal(("T1", (DateTime?)Now), (order.TransactionId, order.PaidAtUtc));
        Assert.False(order.IsExpired(DateTime.MaxValue));
        Assert.Throws<DomainException>(() => order.TryClose(Now));
        order.MarkRefunded();
        Assert.Throws<DomainException>(order.MarkRefunded);

        // With a zero lifetime the order can close at once. A second close returns false, and
        // paying a closed order throws.
        var closed = Order.Create("LS2", 1, 2, 100, TradeType.JsApi, 5, TimeSpan.Zero);
        Assert.True(closed.TryClose(Now));
        Assert.False(closed.TryClose(Now));
        Assert.Throws<DomainException>(() => closed.TryMarkPaid("T", Now));
    }

    [Theory]
    [InlineData(0, LicenseType.Permanent, 0, 0, 0, "priceFen")]
    [InlineData(1, LicenseType.Permanent, 0, -1, 0, "graceDays")]
    [InlineData(1, LicenseType.Subscription, 0, 0, 0, "subscriptionDays")]
    [InlineData(1, LicenseType.Trial, 0, 0, -1, "trialDays")]
    public void Product_rejects_bad_terms_on_create_and_update(int price, LicenseType type, int subDays, int grace, int trial, string param)
    {
        Assert.Equal(param, Assert.Throws<ArgumentOutOfRangeException>(() => Product.Create("P", "n", price, type, subDays, grace, trial)).ParamName);
        var product = Product.Create("P", "n", 100, type, 30, 7);
        // Update with the same bad terms must throw without changing anything: name, price and
        // Enabled keep their creation values, not "changed" and false.
        Assert.Throws<ArgumentOutOfRangeException>(() => product.Update("changed", price, subDays, grace, trial, false));
        Assert.Equal(("n", 100, true), (product.Name, product.PriceFen, product.Enabled));
    }

    [Fact]
    public void Product_normalises_code_and_computes_expiry()
    {
        var sub = Subscription();
        Assert.Equal(("PRO", "专业版"), (sub.Code, sub.Name));
        // Subscription passes no AppId or AppSecret, so both are generated: APP plus 16 hex
        // digits, and 48 hex digits.
        Assert.Matches("^APP[0-9A-F]{16}$", sub.AppId);
        Assert.Matches("^[0-9A-F]{48}$", sub.AppSecret);
        Assert.Equal(Now.AddDays(30), sub.GetLicenseExpireTime(Now));
        // An explicit AppId and AppSecret are kept as given, even an empty secret. Trial days of 3
        // switch the trial on and put its end three days after Now.
        var permanent = Product.Create("p", "n", 1, LicenseType.Permanent, 0, 0, 3, "ID", "");
        Assert.Equal((Product.PermanentExpireTime, "ID", ""), (permanent.GetLicenseExpireTime(Now), permanent.AppId, permanent.AppSecret));
        Assert.Equal((true, Now.AddDays(3)), (permanent.TrialEnabled, permanent.GetTrialExpireTime(Now)));
    }

    [Fact]
    public void Feedback_validates_replies_and_truncates_attachments()
    {
        // 101 characters of email and 2001 of content are rejected. Valid values are trimmed, and
        // the feedback starts Pending.
        Assert.Throws<ArgumentException>(() => Feedback.Create(1, null, new string('e', 101), "c", Now));
        Assert.Throws<ArgumentException>(() => Feedback.Create(1, null, "a@b.c", new string('c', 2001), Now));
        var feedback = Feedback.Create(1, 2, " a@b.c ", " 好用 ", Now);
        Assert.Equal(("a@b.c", "好用", FeedbackStatus.Pending), (feedback.Email, feedback.Content, feedback.Status));

        // Replying again after the reply email was marked sent replaces the reply text and resets
        // ReplyEmailSentAtUtc to null.
        feedback.MarkReplied(" 谢谢 ", Now);
        feedback.MarkReplyEmailSent(Now);
        feedback.MarkReplied("再谢", Now.AddDays(1));
        Assert.Equal((FeedbackStatus.Replied, "再谢", (DateTime?)null), (feedback.Status, feedback.Reply, feedback.ReplyEmailSentAtUtc));
        Assert.Throws<ArgumentException>(() => feedback.MarkReplied(new string('r', 4001), Now));

        // Attach does not reject over-long values: a 300-character path is cut to 256 characters
        // and a 60-character content type to 50.
        feedback.Attach(new string('p', 300), new string('t', 60), 5);
        Assert.Equal((256, 50), (feedback.AttachmentPath!.Length, feedback.AttachmentContentType!.Length));
    }

    [Fact]
    public void App_user_needs_an_open_id_and_trims_it()
    {
        Assert.Throws<ArgumentException>(() => AppUser.Create(" ", "n"));
        Assert.Equal("oid", AppUser.Create(" oid ", null).OpenId);
    }

    [Fact]
    public void Machine_needs_a_64_char_fingerprint_and_keeps_os_on_blank_touch()
    {
        // Hash64[1..] is 63 characters, one short. A blank Touch keeps the earlier OS text, while
        // a non-blank one replaces it.
        Assert.Throws<ArgumentException>(() => Machine.Create(Hash64[1..], null));
        var machine = Machine.Create(Hash64, "Win10");
        machine.Touch(" ");
        Assert.Equal((Hash64.ToUpperInvariant(), "Win10"), (machine.FingerprintHash, machine.OsInfo));
        machine.Touch("Win11");
        Assert.Equal("Win11", machine.OsInfo);
    }

    [Fact]
    public void Audit_log_cuts_each_field_to_its_column()
    {
        // AuditLog truncates instead of throwing: values of 40, 20, 600 and 50 characters come
        // back as 32, 16, 512 and 45, and the empty after-state stays empty.
        var log = AuditLog.Create(new('a', 40), new('t', 20), "id", "op", new('b', 600), "", new('i', 50), Now);
        Assert.Equal((32, 16, "id", 512, "", 45), (log.Action.Length, log.TargetType.Length, log.TargetId, log.BeforeState.Length, log.AfterState, log.IpAddress.Length));
    }

    /// <summary>
    /// Rows cover a licence valid for one more day and never verified, then expired licences last
    /// verified 3.7, 10 or -2 days ago, or never. With 7 grace days, 3.7 days leaves 3.3, which the
    /// expected 4 shows is rounded up. Ten days gives 0, not a negative count. A verify two days in
    /// the future gives 7, not 9, and so does no verify at all.
    /// </summary>
    [Theory]
    [InlineData(1.0, null, true, 7)]
    [InlineData(-1.0, 3.7, false, 4)]
    [InlineData(-1.0, 10.0, false, 0)]
    [InlineData(-1.0, null, false, 7)]
    [InlineData(-1.0, -2.0, false, 7)]
    public void Check_refreshes_valid_licences_and_counts_grace_from_the_last_verify(double expireInDays, double? verifiedDaysAgo, bool valid, int remaining)
    {
        var licence = DomainLicense.Issue("KEY", 1, 2, LicenseType.Subscription, Now.AddDays(expireInDays));
        if (verifiedDaysAgo is { } ago) licence.RefreshLastVerify(Now.AddDays(-ago));

        var result = LicenseService.Check(licence, Subscription(), Now);

        Assert.Equal((valid, 7, remaining), (result.Valid, result.GraceDays, result.RemainingGraceDays));
        // Only a valid check moves LastVerifyAtUtc to Now. An invalid one leaves the earlier
        // verify time, or null, untouched.
        DateTime? lastVerify = valid ? Now : verifiedDaysAgo is { } d ? Now.AddDays(-d) : null;
        Assert.Equal(lastVerify, licence.LastVerifyAtUtc);
    }

    /// <summary>
    /// Renewal adds the 30 subscription days to whichever is later, expiry or Now: an expiry 10
    /// days ahead becomes 40, and one 5 days past becomes Now plus 30.
    /// </summary>
    [Theory]
    [InlineData(10, 40)]
    [InlineData(-5, 30)]
    public void Renew_extends_from_the_later_of_expiry_and_now(int expireInDays, int expectedDays)
    {
        var licence = DomainLicense.Issue("KEY", 1, 2, LicenseType.Subscription, Now.AddDays(expireInDays));
        LicenseService.Renew(licence, Subscription(), Now);
        Assert.Equal(Now.AddDays(expectedDays), licence.ExpireTimeUtc);
        Assert.Throws<DomainException>(() => LicenseService.Renew(licence, Product.Create("P", "n", 1, LicenseType.Permanent, 0, 0), Now));
    }

    [Fact]
    public void Generators_produce_their_formats()
    {
        // The alphabet leaves out I, O, 0 and 1. Licence keys are five groups of five symbols;
        // card codes are five groups of four.
        const string symbol = "[A-HJ-NP-Z2-9]";
        Assert.Matches($"^{symbol}{{5}}(-{symbol}{{5}}){{4}}$", LicenseKeyGenerator.Generate());
        Assert.Matches($"^{symbol}{{4}}(-{symbol}{{4}}){{4}}$", CardCodeGenerator.Generate());
        // 18:30:45.123 at UTC+8 is 10:30:45.123 UTC, and that is the time the order and batch
        // numbers carry. It is followed by eight digits in the order number and two in the batch
        // number.
        var at = new DateTimeOffset(2026, 9, 1, 18, 30, 45, 123, TimeSpan.FromHours(8));
        Assert.Matches("^LS20260901103045123[0-9]{8}$", OrderNoGenerator.Generate(at));
        Assert.Matches("^B20260901103045[0-9]{2}$", CardCodeGenerator.NewBatchNo(at));
        // The standard SHA-256 digest of "abc", in upper-case hex.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", CardCodeGenerator.Hash("abc"));
    }

    [Fact]
    public void Offline_licence_round_trips_and_fails_once_tampered()
    {
        var (privateKey, publicKey) = OfflineLicenseSigner.GenerateKeyPair();
        var payload = new OfflineLicensePayload("KEY", "PRO", Hash64, "Permanent", 7, Product.PermanentExpireTime, Now);
        var file = OfflineLicenseFile.Parse(OfflineLicenseFile.Serialize(payload, OfflineLicenseSigner.SignPem(payload, privateKey)))!;

        Assert.Equal((OfflineLicenseFile.CurrentVersion, "ES256", payload), (file.Version, file.Algorithm, file.Payload));
        Assert.True(OfflineLicenseSigner.VerifyPem(file.Payload, file.Signature, publicKey));
        // A changed payload field, a signature that is not Base64 and another key pair's public
        // key each make VerifyPem return false instead of throwing. Parse also returns null on
        // broken JSON.
        Assert.False(OfflineLicenseSigner.VerifyPem(file.Payload with { MachineId = 8 }, file.Signature, publicKey));
        Assert.False(OfflineLicenseSigner.VerifyPem(file.Payload, "not base64!", publicKey));
        Assert.False(OfflineLicenseSigner.VerifyPem(file.Payload, file.Signature, OfflineLicenseSigner.GenerateKeyPair().publicKeyPem));
        Assert.Null(OfflineLicenseFile.Parse("{ broken"));
    }

    /// <summary>
    /// At least two non-blank parts are needed: "a" and "b" pass, while "a" with a whitespace-only
    /// part counts as one part.
    /// </summary>
    [Theory]
    [InlineData(new[] { "a", "", "b" }, true)]
    [InlineData(new[] { "a", " " }, false)]
    public void Fingerprint_policy_needs_two_parts(string[] collected, bool acceptable)
        => Assert.Equal(acceptable, FingerprintPolicy.IsAcceptable(collected));

    /// <summary>
    /// CPU with disk is acceptable, but disk with MAC is not, and neither is baseboard alone (the
    /// MAC is whitespace). So the parts do not all carry the same weight.
    /// </summary>
    [Theory]
    [InlineData("C", "", "D", "", true)]
    [InlineData("", "", "D", "M", false)]
    [InlineData("", "B", "", " ", false)]
    public void Fingerprint_weights_only_present_parts(string cpu, string baseboard, string disk, string mac, bool acceptable)
        => Assert.Equal(acceptable, new HardwareFingerprint(cpu, baseboard, disk, mac, "os", "H").IsAcceptable);

    [Fact]
    public void Fingerprint_hash_follows_policy_order_and_skips_blank_parts()
    {
        // The parts are inserted as mac, baseboard, cpu, yet hashed as "cpu=C;mac=M;": each part
        // is written as name=value; in the policy's order, and the whitespace baseboard is left
        // out.
        var hash = FingerprintProvider.ComputeHash(new Dictionary<string, string> { ["mac"] = "M", ["baseboard"] = " ", ["cpu"] = "C" });
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("cpu=C;mac=M;"))), hash);
    }
}
