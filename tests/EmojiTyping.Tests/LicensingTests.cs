using System.Text.Json;
using System.Text.RegularExpressions;
using EmojiTyping.Core.Constants;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests;

// The setting points the trial server at a loopback port where nothing listens; the licence server
// keeps its built-in address, which can't be reached here. Every server call fails at once and counts
// as a refusal.
public class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets this setting and its own data
    /// folder before any service is constructed.
    /// </summary>
    public LicensingTests() => Environment.SetEnvironmentVariable(BackendFixture.Setting, BackendFixture.AddressOfNothing());

    /// <summary>
    /// A fresh folder per test keeps one test's stored trial start out of the next.
    /// </summary>
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "EmojiTypingTests", Guid.NewGuid().ToString("N"));

    private string LicenseFile => Path.Combine(_dataFolder, "license.json");

    private void StoreTrialStart(double minutesAgo)
    {
        Directory.CreateDirectory(_dataFolder);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new { TrialStartTime = DateTime.UtcNow.AddMinutes(-minutesAgo) }));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(BackendFixture.Setting, null);
        // DirectoryNotFoundException is an IOException, so this also covers a folder that was
        // never created.
        try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
    }

    [Fact]
    public void FreshTrialStartsNowAndKeepsItsStart()
    {
        var service = new LicensingService(_dataFolder);

        // The range of 0 to 1 allows for time passing while the test runs.
        Assert.InRange(service.GetUsedMinutes(), 0, 1);
        Assert.False(service.IsTrialExpired());
        using var stored = JsonDocument.Parse(File.ReadAllText(LicenseFile));
        // The time is made UTC before it is compared with UtcNow.
        var start = stored.RootElement.GetProperty("TrialStartTime").GetDateTime().ToUniversalTime();
        Assert.InRange(DateTime.UtcNow - start, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// The two rows bracket the trial limit: 59 minutes of use is still in the trial, 61 is past
    /// it.
    /// </summary>
    [Theory]
    [InlineData(59, false)]
    [InlineData(61, true)]
    public void StoredStartGivesUsedMinutesAndExpiry(double minutesAgo, bool expired)
    {
        StoreTrialStart(minutesAgo);

        var service = new LicensingService(_dataFolder);

        // Used minutes are at least the stored age, with one minute of margin for the run.
        Assert.InRange(service.GetUsedMinutes(), minutesAgo, minutesAgo + 1);
        Assert.Equal(expired, service.IsTrialExpired());
    }

    [Fact]
    public void ConfirmedLicenceIsNotExpiredAfterTheTrial()
    {
        // A confirmed licence can only come from the licence server; RecordLicense is the step the
        // service takes after the server's confirmation.
        StoreTrialStart(61);
        var service = new LicensingService(_dataFolder);

        // The licence carries this machine's own fingerprint.
        service.RecordLicense(new LicenseInfo { ActivationCode = "CONFIRMED", IsActive = true, DeviceFingerprint = HardwareFingerprintService.GetFingerprint() });

        Assert.True(service.IsActivated());
        Assert.False(service.IsTrialExpired());
    }

    [Fact]
    public async Task CodeSavedWithoutServerConfirmationLeavesItUnactivated()
    {
        StoreTrialStart(61);
        var service = new LicensingService(_dataFolder);

        service.SaveLicense("ABCD-EFGH-1234");

        Assert.False(service.IsActivated());
        Assert.False(await service.IsActivatedAsync());
        Assert.True(service.IsTrialExpired());
        // A second service reading the same folder must not treat the saved code as activated
        // either.
        var reopened = new LicensingService(_dataFolder);
        Assert.False(await reopened.IsActivatedAsync());
        Assert.True(reopened.IsTrialExpired());
    }

    [Fact]
    public async Task SettingNeverReachesTheLicenceConfirmation()
    {
        // A server of the test's own that confirms every code and restores a licence for this machine
        var licence = JsonSerializer.Serialize(new { success = true, data = new { found = true, data = new
        {
            deviceFingerprint = HardwareFingerprintService.GetFingerprint(), activationCode = "ANY", activationDate = DateTime.UtcNow, isActive = true
        } } });
        // A null path serves the body at every path, so whichever endpoint is called gets a
        // confirming reply.
        using var server = new UpdateServiceTests.VersionServer(licence, path: null);
        // Pointing the setting at the confirming server must still leave the licence unactivated.
        Environment.SetEnvironmentVariable(BackendFixture.Setting, server.Url.TrimEnd('/'));
        StoreTrialStart(61);
        var service = new LicensingService(_dataFolder);

        service.SaveLicense("ANY-CODE");

        Assert.False(await service.IsActivatedAsync());
        Assert.True(service.IsTrialExpired());
    }

    [Fact]
    public void FingerprintIsStableAndUrlSafe()
    {
        var fingerprint = HardwareFingerprintService.GetFingerprint();

        Assert.Equal(fingerprint, HardwareFingerprintService.GetFingerprint());
        // Only URL-safe characters are allowed, so the fingerprint can go into a query string
        // unescaped.
        Assert.Matches(new Regex("^[A-Za-z0-9_-]+$"), fingerprint);
    }

    [Fact]
    public void PurchaseUrlCarriesTheFingerprint()
    {
        var url = new Uri(new ActivationService().GetPurchaseUrl());

        Assert.StartsWith(ApiConstants.PurchaseUrl, url.AbsoluteUri);
        Assert.Contains($"deviceFingerprint={HardwareFingerprintService.GetFingerprint()}", url.Query);
    }
}
