using EmojiTyping.Core.Services;
using Xunit;

namespace EmojiTyping.Tests
{
    // AppConfigItem carries a WPF ImageSource, so the config file can't be written or read here;
    // these tests stay on the in-memory filters.
    public class AppConfigServiceTests
    {
        public AppConfigServiceTests() => AppFolder.ResetConfig();

        [Fact]
        public void DisabledApplicationsAreFilteredWhateverTheirCase()
        {
            var service = new AppConfigService();
            // The filter is set before the write, which fails here and is thrown to the caller.
            Record.Exception(() => service.SaveConfig(new[]
            {
                new AppConfigItem { Name = "Word", ProcessName = "WINWORD", IsEnabled = false },
                new AppConfigItem { Name = "记事本", ProcessName = "notepad", IsEnabled = true }
            }));

            Assert.False(service.IsProcessEnabled("winword"));
            Assert.True(service.IsProcessEnabled("Notepad"));
            Assert.True(service.IsProcessEnabled("never-listed"));
            Assert.True(service.IsProcessEnabled(""));
        }

        [Fact]
        public void KeysAreFilteredByTheDefaultListUntilAllKeysAreEnabled()
        {
            var service = new AppConfigService();
            Assert.True(service.IsKeyEnabled('A'));
            Assert.True(service.IsKeyEnabled(0x60));  // 数字键盘 0
            Assert.True(service.IsKeyEnabled(' '));
            Assert.False(service.IsKeyEnabled(0x70)); // F1
            Assert.False(service.IsKeyEnabled(0x0D)); // Enter

            service.SetKeyTriggerConfig(true, new List<int>());
            Assert.True(service.IsKeyEnabled(0x70));

            service.SetKeyTriggerConfig(false, new List<int> { 0x70 });
            Assert.True(service.IsKeyEnabled(0x70));
            Assert.False(service.IsKeyEnabled('A'));
        }
    }
}
