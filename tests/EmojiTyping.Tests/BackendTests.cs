using EmojiTyping.Core.Services;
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
}
