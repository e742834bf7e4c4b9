/*
 * Tests the licence manager's trial clock, activation and refresh against a loopback service,
 * receipt verification and the product contract. Time comes from a delegate that reads a captured
 * local, so a test moves the clock by reassigning that variable between calls. The licence record
 * is license.json under the test folder, written either by the manager or laid down by hand.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SnapTray.Licensing;

namespace Valdenia.Tests;

public class LicensingTests
{
    /// <summary>A configuration whose key is a fresh one of the test's own; nothing here signs with it.</summary>
    static LicenseConfiguration Configured(string url = "http://127.0.0.1:9/") =>
        new() { ServiceUrl = url, PublicKey = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()) };

    /// <summary>
    /// Serializes an anonymous object straight into license.json, so a test can start from a record
    /// in any state, including states the manager would not write itself.
    /// </summary>
    static void Lay(StoreFolder folder, object state) => File.WriteAllText(Path.Combine(folder.Root, "license.json"), JsonSerializer.Serialize(state));

    [Fact]
    public void TrialStartsOnceAndEndsAfterFourteenDays()
    {
        using var folder = new StoreFolder();
        var now = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        var license = new LicenseManager(folder.Root, new LicenseConfiguration(), () => now, null);
        Assert.False(license.CheckAccess());
        Assert.True(license.StartTrial());
        Assert.False(license.StartTrial());
        // At 13.9 days the trial is still open, and a second manager over the same folder reads
        // the same start from disk; 0.2 days more makes 14.1, which ends the trial, and it cannot
        // be started again.
        now = now.AddDays(13.9);
        Assert.True(license.CheckAccess());
        Assert.True(new LicenseManager(folder.Root, new LicenseConfiguration(), () => now, null).CanUsePro);
        now = now.AddDays(.2);
        Assert.False(license.CheckAccess());
        Assert.False(license.StartTrial());
    }

    [Fact]
    public void ClockSetBackEndsTheTrialAndRevokedLicenceCannotStartOne()
    {
        using var folder = new StoreFolder();
        var now = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        var license = new LicenseManager(folder.Root, new LicenseConfiguration(), () => now, null);
        license.StartTrial();
        now = now.AddDays(2); Assert.True(license.CheckAccess());
        // Moving back to day one, earlier than the day-two check already seen, is expected to end
        // the trial rather than extend it.
        now = now.AddDays(-1); Assert.False(license.CheckAccess());
        using var revoked = new StoreFolder();
        // A record marked revoked blocks a new trial even though no trial was ever started.
        Lay(revoked, new { DeviceId = "d", Revoked = true });
        Assert.False(new LicenseManager(revoked.Root, new LicenseConfiguration(), () => now, null).StartTrial());
    }

    [Fact]
    public void UnreadableRecordIsReportedAndBlocksTheTrial()
    {
        using var folder = new StoreFolder();
        File.WriteAllText(Path.Combine(folder.Root, "license.json"), "{ damaged");
        var license = new LicenseManager(folder.Root, new LicenseConfiguration(), () => DateTimeOffset.UtcNow, null);
        // The damaged record is reported instead of being treated as absent, so it cannot be used
        // to start a fresh trial.
        Assert.True(license.StorageUnreadable);
        Assert.False(license.StartTrial());
        Assert.False(license.CanUsePro);
    }

    [Fact]
    public async Task ActivationFailsWithoutConfigurationForShortKeysAndWhenTheServiceRefuses()
    {
        using var folder = new StoreFolder();
        var unconfigured = new LicenseManager(folder.Root, new LicenseConfiguration(), () => DateTimeOffset.UtcNow, null);
        Assert.Equal("not_configured", (await Assert.ThrowsAsync<LicenseException>(() => unconfigured.ActivateAsync("ABCD-EFGH-IJKL"))).Code);
        using var server = new LoopbackServer(403, "{\"error\":\"device_limit\"}");
        var license = new LicenseManager(folder.Root, Configured(server.Url), () => DateTimeOffset.UtcNow, null);
        // The padded short key is refused locally, and only the full key reaches the service,
        // hence the single recorded request; the error value in the 403 body becomes the exception
        // code.
        Assert.Equal("invalid_key", (await Assert.ThrowsAsync<LicenseException>(() => license.ActivateAsync(" short "))).Code);
        Assert.Equal("device_limit", (await Assert.ThrowsAsync<LicenseException>(() => license.ActivateAsync("ABCD-EFGH-IJKL"))).Code);
        Assert.Equal("/v1/activate", Assert.Single(server.Requests).Path);
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder.Root, "license.json"))).RootElement;
        // After the refused activation, the stored record holds no key and no receipt, and the
        // manager exposes no grant.
        Assert.Equal("", stored.GetProperty("Key").GetString());
        Assert.Equal(JsonValueKind.Null, stored.GetProperty("Receipt").ValueKind);
        Assert.Null(license.Grant);
    }

    [Fact]
    public async Task InactiveAnswerToAForcedRefreshRevokes()
    {
        using var folder = new StoreFolder();
        Lay(folder, new { DeviceId = "device", Key = "ABCD-EFGH-IJKL", Receipt = new { Payload = "{}", Signature = "AAAA" } });
        using var server = new LoopbackServer(403, "{\"error\":\"license_inactive\"}");
        var license = new LicenseManager(folder.Root, Configured(server.Url), () => DateTimeOffset.UtcNow, null);
        Assert.False(license.Revoked);
        Assert.Equal("license_inactive", (await Assert.ThrowsAsync<LicenseException>(() => license.RefreshAsync(true))).Code);
        // The revoked flag is written to disk, as a second manager reading the same folder shows.
        Assert.True(license.Revoked);
        Assert.True(new LicenseManager(folder.Root, Configured(server.Url), () => DateTimeOffset.UtcNow, null).Revoked);
    }

    [Fact]
    public void VerifyRefusesMissingMalformedAndWronglySignedReceipts()
    {
        var config = Configured();
        var payload = JsonSerializer.Serialize(new { schema = 1, productId = "snaptray-desktop", mode = "live", deviceId = "d" });
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This signature comes from an unrelated key, so verification against the configured
        // public key must fail even though the payload is well formed.
        var foreign = Convert.ToBase64String(stranger.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        Assert.Null(config.Verify(null, "d"));
        Assert.Null(config.Verify(new SignedLicense(payload, "not base64!"), "d"));
        Assert.Null(config.Verify(new SignedLicense(null!, null!), "d"));
        Assert.Null(config.Verify(new SignedLicense(payload, foreign), "d"));
        Assert.False(LicensePolicy.CanUse(new LicenseState { Receipt = new SignedLicense(payload, foreign), DeviceId = "d" }, config, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void ContractAllowsPaidFeaturesOnlyWhenPaidAndWhereTheyExist()
    {
        var contract = ProductContract.Current;
        Assert.Equal(14, contract.Offer.TrialDays);
        // Allows takes a feature name, whether the licence is paid, and a platform; here a feature
        // is granted only when paid and offered on that platform, and an unknown name is refused.
        Assert.True(contract.Allows("pdfAdvanced", true, "windows"));
        Assert.False(contract.Allows("pdfAdvanced", false, "windows"));
        Assert.False(contract.Allows("unknown", true, "windows"));
        Assert.True(contract.Allows("table", true, "windows"));
        Assert.False(contract.Allows("table", true, "chrome"));
        Assert.True(contract.Allows("ocrSearch", true, "chrome"));
    }
}
