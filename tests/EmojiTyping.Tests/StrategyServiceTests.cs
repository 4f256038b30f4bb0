using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests
{
    // The strategy file itself can't be written or read here: EmojiStrategy.EffectType is nested
    // in EmojiEffect, whose layout needs WPF types, so these tests stay on the in-memory paths.
    public class StrategyServiceTests
    {
        /// <summary>
        /// Config is reset so each service starts from the built-in strategies only.
        /// </summary>
        public StrategyServiceTests() => AppFolder.ResetConfig();

        [Fact]
        public void StrategiesAreCreatedEditedAndDeleted()
        {
            var service = new StrategyService();
            var strategy = new EmojiStrategy { Name = "测试", PlatformEmojis = new() { "😀" } };
            strategy.EmojiItems.Add(EmojiItem.CreateComposite(new() { EmojiItem.CreateText("✨"), EmojiItem.CreateText("😀") }));
            service.AddStrategy(strategy);

            // The clone must carry the composite's two nested children.
            var edited = strategy.CloneForEdit();
            Assert.Equal(2, edited.EmojiItems.Single().Children?.Count);
            edited.Name = "改过";
            // Intensity 250 is stored as given, and reads back as 250.0.
            edited.Intensity = 250;
            service.UpdateStrategy(edited);

            var stored = service.GetAllStrategies().Single(s => s.Id == strategy.Id);
            Assert.Equal(("改过", 250.0), (stored.Name, stored.Intensity));

            Assert.True(service.DeleteStrategy(strategy.Id));
            Assert.DoesNotContain(service.GetAllStrategies(), s => s.Id == strategy.Id);
        }

        [Fact]
        public void ResetBuiltInStrategyRestoresItsOriginalData()
        {
            var service = new StrategyService();
            var builtIn = service.GetAllStrategies().First(s => s.Id == "builtin-money");
            var original = (builtIn.Name, builtIn.Intensity, builtIn.EmojiItems.Single().ImageName);
            builtIn.Name = "乱改";
            builtIn.Intensity = 1;
            builtIn.EmojiItems.Clear();

            // The reset writes into the same instance the service returned, so the held reference
            // shows the original values again.
            service.ResetBuiltInStrategy(builtIn.Id);

            Assert.Equal(original, (builtIn.Name, builtIn.Intensity, builtIn.EmojiItems.Single().ImageName));
        }

        [Fact]
        public void DeletingTheActiveStrategyActivatesTheFirstAndTheLastOneIsKept()
        {
            var service = new StrategyService();
            // The second strategy is used so that the active one is not already first.
            var active = service.GetAllStrategies()[1];
            service.SetActiveStrategy(active.Id);

            Assert.True(service.DeleteStrategy(active.Id));
            Assert.Equal(service.GetAllStrategies()[0].Id, service.GetActiveStrategy().Id);

            while (service.GetAllStrategies().Count > 1)
                Assert.True(service.DeleteStrategy(service.GetAllStrategies()[0].Id));
            // The last remaining strategy cannot be deleted, and an unknown id is refused too.
            Assert.False(service.DeleteStrategy(service.GetAllStrategies()[0].Id));
            Assert.False(service.DeleteStrategy("no-such-id"));
        }

        [Fact]
        public void EmojiItemsComeFromTheStrategyElseFromTheThemeInItsName()
        {
            var service = new StrategyService();
            var own = new EmojiStrategy
            {
                Name = "食物",
                PlatformEmojis = new() { "😀" },
                EmojiItems = new() { EmojiItem.CreateText("忽略"), EmojiItem.CreateImage("a.png", "a", "png") }
            };
            // Platform emojis come first, then image names; the text item is left out.
            Assert.Equal(new[] { "😀", "a" },
                service.GetStrategyEmojiItems(own).Select(i => i.Type == EmojiItemType.Image ? i.ImageName : i.Text));

            // With no items of its own, the strategy takes the built-in emojis of the theme word
            // contained in its name.
            var themed = new EmojiStrategy { Name = "我的食物" };
            Assert.Equal(StrategyService.GetBuiltInThemeEmojis("食物"), service.GetStrategyEmojiItems(themed).Select(i => i.Text));
        }
    }
}
