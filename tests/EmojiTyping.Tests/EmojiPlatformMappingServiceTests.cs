using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Xunit;

namespace EmojiTyping.Tests
{
    public class EmojiPlatformMappingServiceTests
    {
        // The service picks its root once, on first use, so the images are made before that.
        private static readonly string Root = MakeImages();

        /// <summary>
        /// The files are empty; only their names and folders matter to the service.
        /// </summary>
        private static string MakeImages()
        {
            var root = Path.Combine(AppContext.BaseDirectory, "PlatformEmojis");
            foreach (var (folder, file) in new[]
            {
                ("twemoji", "1f600.png"),           // 单码点
                ("twemoji", "emoji_u2764_fe0f.png"), // 多码点
                ("twemoji", "readme.txt"),
                ("mine", "emoji_u1f431.svg"),
                ("empty", "notes.txt")
            })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.WriteAllBytes(Path.Combine(root, folder, file), Array.Empty<byte>());
            }
            return root;
        }

        [Fact]
        public void EmojisAreFoundByTheCodepointsInTheFileNames()
        {
            var service = EmojiPlatformMappingService.Instance;
            service.RefreshMappings();

            // Both name forms are found: plain "1f600" and "emoji_u" with the code points joined
            // by "_". For example, ❤️ is U+2764 U+FE0F, giving 2764_fe0f.
            Assert.Equal(Path.Combine(Root, "twemoji", "1f600.png"), service.GetEmojiImagePath("😀", EmojiPlatformType.Twitter));
            Assert.Equal(Path.Combine(Root, "twemoji", "emoji_u2764_fe0f.png"), service.GetEmojiImagePath("❤️", EmojiPlatformType.Twitter));
            Assert.Equal(Path.Combine(Root, "mine", "emoji_u1f431.svg"), service.GetEmojiImagePathByFolder("🐱", "mine"));
            Assert.Null(service.GetEmojiImagePath("🐶", EmojiPlatformType.Twitter));
            // The Windows platform gets no image path, even for an emoji that has a file under
            // twemoji.
            Assert.Null(service.GetEmojiImagePath("😀", EmojiPlatformType.Windows));
        }

        [Fact]
        public void OnlyFoldersHoldingImagesAreOffered()
        {
            var service = EmojiPlatformMappingService.Instance;

            var folders = service.GetAvailablePlatformFolders();
            // "Windows" comes first, ahead of the folders.
            Assert.Equal("Windows", folders[0]);
            Assert.Contains("twemoji", folders);
            Assert.Contains("mine", folders);
            // "empty" holds only a .txt file, so it is left out, while the readme.txt beside the
            // images does not keep twemoji out.
            Assert.DoesNotContain("empty", folders);
            // "mine" is offered as a folder but is no platform, so only Windows and Twitter come
            // back here.
            Assert.Equal(new[] { EmojiPlatformType.Windows, EmojiPlatformType.Twitter }, service.GetAvailablePlatforms());
        }
    }
}
