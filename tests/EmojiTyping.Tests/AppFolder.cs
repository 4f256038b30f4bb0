namespace EmojiTyping.Tests
{
    /// <summary>
    /// The services keep their files in Config/ beside the running assembly; each test starts
    /// from an empty one.
    /// </summary>
    internal static class AppFolder
    {
        public static string Config => Path.Combine(AppContext.BaseDirectory, "Config");

        public static void ResetConfig()
        {
            if (Directory.Exists(Config))
                Directory.Delete(Config, true);
        }
    }
}
