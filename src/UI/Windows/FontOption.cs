/*
 * Pairs a font family name with a display name; ToString returns the display name, so text-based
 * lists show that name.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 字体选项模型
    /// </summary>
    public class FontOption
    {
        public string FontFamily { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        
        public override string ToString() => DisplayName;
    }
}
