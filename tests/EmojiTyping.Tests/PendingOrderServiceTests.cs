using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests
{
    /// <summary>
    /// Pending orders live in a file under the user's LocalApplicationData, so the file is cleared
    /// before and after each test.
    /// </summary>
    public class PendingOrderServiceTests : IDisposable
    {
        public PendingOrderServiceTests() => PendingOrderService.ClearPendingOrder();

        public void Dispose() => PendingOrderService.ClearPendingOrder();

        [Fact]
        public void APendingOrderIsKeptUntilCleared()
        {
            var order = PaymentOrderResult.Succeeded("order-1", "weixin://pay/1", 16m, DateTime.Now.AddMinutes(10));
            PendingOrderService.SavePendingOrder(order);

            var loaded = PendingOrderService.LoadPendingOrder();
            Assert.Equal(("order-1", "weixin://pay/1", 16m), (loaded.OrderId, loaded.QrCodeUrl, loaded.Amount));
            Assert.True(PendingOrderService.HasValidPendingOrder());

            PendingOrderService.ClearPendingOrder();
            Assert.Null(PendingOrderService.LoadPendingOrder());
        }

        [Fact]
        public void AnExpiredOrderIsDroppedWhenLoaded()
        {
            PendingOrderService.SavePendingOrder(
                PaymentOrderResult.Succeeded("old", "weixin://pay/old", 16m, DateTime.Now.AddMinutes(-1)));

            // Checking an expired order both reports it invalid and deletes its file.
            Assert.False(PendingOrderService.HasValidPendingOrder());
            Assert.False(File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EmojiTyping", "pending_order.json")));
        }
    }
}
