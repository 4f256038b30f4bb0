/*
 * Holds one configured application entry, with display name, process name, path, icon path and an
 * on/off flag saved as JSON, while IconImage is kept only in memory.
 */
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 应用配置项
    /// </summary>
    public class AppConfigItem
    {
        public string Name { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string Path { get; set; } = "";
        public string IconPath { get; set; } = "";
        public bool IsEnabled { get; set; } = true;

        [JsonIgnore]
        public ImageSource? IconImage { get; set; }
    }
}
