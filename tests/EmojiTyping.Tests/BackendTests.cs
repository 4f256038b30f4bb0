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
    public async Task PaymentOrder_IsCreatedThroughPaymentService_AndStaysPending()
    {
        var service = new PaymentService();
        var completed = new ConcurrentQueue<(bool success, string message)>();
        service.PaymentCompleted += (success, message) => completed.Enqueue((success, message));
        bool Paid() => completed.Any(c => c.success && c.message.StartsWith("支付成功"));
        try
        {
            var order = await service.StartScanPurchaseWithQrCode();

            Assert.True(order.Success, order.ErrorMessage);
            Assert.Contains(order.OrderId, order.QrCodeUrl);
            await Task.Delay(2500); // the service polls once a second
            Assert.False(Paid());

            // Only a test's own call sets an order paid; the same polling then reports it.
            (await _backend.Client.PostAsync($"/test/paid/{order.OrderId}", null)).EnsureSuccessStatusCode();
            for (var waited = 0; waited < 100 && !Paid(); waited++) await Task.Delay(100);
            Assert.True(Paid());
        }
        finally
        {
            service.CancelPayment();
        }
    }

    [Fact]
    public async Task TrialCheckAndLicenceRestoreAreRefused_SoTheLocalTrialStandsUnactivated()
    {
        var folder = Path.Combine(Path.GetTempPath(), "EmojiTypingTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "license.json"), JsonSerializer.Serialize(new { TrialStartTime = DateTime.UtcNow.AddMinutes(-10) }));
        try
        {
            var service = new LicensingService(folder); // checks the trial with the stand-in in the background
            service.SaveLicense("STAND-IN-CODE");

            Assert.False(await service.IsActivatedAsync());
            await Task.Delay(500);
            Assert.False(service.IsActivated());
            Assert.InRange(service.GetUsedMinutes(), 10, 11);
            Assert.False(service.IsTrialExpired());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task UpdateCheck_FindsTheNewerVersionInTheStandInsVersionFile()
    {
        var result = await new UpdateService(new ApiService(ApiConstants.CloudApiUrl)).CheckForUpdateAsync();

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.HasUpdate);
        Assert.Equal("1.1.0", result.UpdateInfo.Version); // stubs/BackendServer/version.json
    }
}
