using System.Collections.Concurrent;
using System.Text.Json;
using EmojiTyping.Core.Constants;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests;

/// <summary>The program's own services, pointed at the backend stand-in.</summary>
public class BackendTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public BackendTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Prices_AreReadFromTheStandIn()
    {
        var price = await new PriceService().GetCurrentPriceInfo();

        // stubs/BackendServer/appsettings.json, unlike the fallback (16.00, 58 %)
        Assert.Equal(19.90m, price.CurrentPrice);
        Assert.Equal(49, price.DiscountPercentage);
        Assert.Equal("Stand-in price", price.Description);
    }

    [Fact]
    public async Task Prices_FallBackWhenTheStandInIsDown()
    {
        Environment.SetEnvironmentVariable(BackendFixture.Setting, BackendFixture.AddressOfNothing());
        try
        {
            var price = await new PriceService().GetCurrentPriceInfo();

            Assert.Equal(16.00m, price.CurrentPrice);
            Assert.Equal(58, price.DiscountPercentage);
        }
        finally
        {
            Environment.SetEnvironmentVariable(BackendFixture.Setting, _backend.BaseUrl);
        }
    }

    [Fact]
    public async Task Feedback_IsRecordedByTheStandIn_AndASecondOneWithinTheRateLimitIsHeldBack()
    {
        // Config/ is emptied before and after, so files from other tests do not meet this
        // feedback.
        AppFolder.ResetConfig();
        var service = new FeedbackService();
        var first = "Stand-in feedback " + Guid.NewGuid();
        var second = "Held-back feedback " + Guid.NewGuid();

        Assert.Equal((true, "感谢您的反馈！我们会认真查看"), await service.SubmitFeedbackAsync(FeedbackType.Bug, first));
        Assert.False((await service.SubmitFeedbackAsync(FeedbackType.Suggestion, second)).success);

        var recorded = await _backend.Client.GetStringAsync("/test/feedback");
        Assert.Contains(first, recorded);
        Assert.DoesNotContain(second, recorded);
        AppFolder.ResetConfig();
    }

    [Fact]
    public async Task Feedback_AHistoryFileCutShortIsKeptWhenTheNextFeedbackIsSaved()
    {
        AppFolder.ResetConfig();
        Directory.CreateDirectory(AppFolder.Config);
        // The JSON is cut off inside the first record: the object and the array are never closed.
        File.WriteAllText(Path.Combine(AppFolder.Config, "feedback_history.json"), "{\"Records\":[{\"Content\":\"Earlier feedback\"");

        await new FeedbackService().SubmitFeedbackAsync(FeedbackType.Bug, "Stand-in feedback " + Guid.NewGuid());

        // Any file in Config/ may hold the earlier text, so the check does not depend on which
        // file keeps it.
        Assert.Contains(Directory.GetFiles(AppFolder.Config), f => File.ReadAllText(f).Contains("Earlier feedback"));
        AppFolder.ResetConfig();
    }

    [Fact]
    public async Task PaymentOrder_IsCreatedThroughPaymentService_AndStaysPending_AndAPaidOneIsNotReportedActivated()
    {
        // Each test gets its own temporary licence folder, so no licence files are shared.
        var folder = Path.Combine(Path.GetTempPath(), "EmojiTypingTests", Guid.NewGuid().ToString("N"));
        var licensing = new LicensingService(folder);
        var service = new PaymentService(licensing);
        var completed = new ConcurrentQueue<(bool success, string message)>();
        service.PaymentCompleted += (success, message) => completed.Enqueue((success, message));
        bool Paid() => completed.Any(c => c.success && c.message.StartsWith("支付成功"));
        try
        {
            var order = await service.StartScanPurchaseWithQrCode();

            Assert.True(order.Success, order.ErrorMessage);
            Assert.Contains(order.OrderId, order.QrCodeUrl);
            // At one poll a second, 2500 ms allows at least two polls before the order is checked
            // as still unpaid.
            await Task.Delay(2500); // the service polls once a second
            Assert.False(Paid());

            // Only a test's own call sets an order paid; the same polling then reports it.
            (await _backend.Client.PostAsync($"/test/paid/{order.OrderId}", null)).EnsureSuccessStatusCode();
            // This waits at most 100 × 100 ms = 10 s.
            for (var waited = 0; waited < 100 && !Paid(); waited++) await Task.Delay(100);
            Assert.True(Paid());

            // The licence server does not confirm the order's code, so the window is not told "已自动激活".
            Assert.DoesNotContain(completed, c => c.message.Contains("已自动激活"));
            Assert.Contains(completed, c => c.message.Contains("STAND-IN-" + order.OrderId));
            Assert.False(licensing.IsActivated());
        }
        finally
        {
            service.CancelPayment();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task TrialStartSyncedOnce_IsAdoptedAfterLicenseJsonIsDeleted_AndTheCodeStaysUnactivated()
    {
        var folder = Path.Combine(Path.GetTempPath(), "EmojiTypingTests", Guid.NewGuid().ToString("N"));
        var licenseFile = Path.Combine(folder, "license.json");
        // The start is ten minutes back, so the fresh service should report 10 to 11 used minutes;
        // the extra minute covers the test's own run time.
        var start = DateTime.UtcNow.AddMinutes(-10);
        Directory.CreateDirectory(folder);
        File.WriteAllText(licenseFile, JsonSerializer.Serialize(new { TrialStartTime = start }));
        try
        {
            var service = new LicensingService(folder); // syncs its start with the stand-in in the background
            service.SaveLicense("STAND-IN-CODE");
            Assert.False(await service.IsActivatedAsync());

            var check = $"/api/trial/check?deviceFingerprint={HardwareFingerprintService.GetFingerprint()}";
            // This waits up to 50 × 100 ms = 5 s for the background sync. The start is matched in
            // its round-trip "O" form.
            for (var waited = 0; waited < 50 && !(await _backend.Client.GetStringAsync(check)).Contains(start.ToString("O")); waited++) await Task.Delay(100);
            // Without license.json the next service cannot read the start locally.
            File.Delete(licenseFile);
            var fresh = new LicensingService(folder); // starts anew, then takes the earlier start from the stand-in
            for (var waited = 0; waited < 50 && fresh.GetUsedMinutes() < 10; waited++) await Task.Delay(100);

            Assert.InRange(fresh.GetUsedMinutes(), 10, 11);
            Assert.False(fresh.IsTrialExpired());
            Assert.False(fresh.IsActivated());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task UpdateCheck_FindsTheNewerVersionInTheStandInsVersionFile_AndItsReleaseDownloads()
    {
        var api = new ApiService(ApiConstants.CloudApiUrl);
        var result = await new UpdateService(api).CheckForUpdateAsync();

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.HasUpdate);
        Assert.Equal("1.1.0", result.UpdateInfo.Version); // stubs/BackendServer/version.json
        // The download that UpdateCheckWindow saves is served by the stand-in itself.
        Assert.StartsWith(_backend.BaseUrl, result.UpdateInfo.DownloadUrl);
        Assert.NotEmpty((await api.DownloadFileAsync(result.UpdateInfo.DownloadUrl))!);
    }
}
