/*
 * Enumerations for emoji display settings: content mode, platform emoji style, multi-color scheme,
 * font color mode, image size display and size level. In each, the first member (Text, Windows,
 * RandomRainbow, Solid, Adaptive, Small) is the default (zero) value.
 */
using System.Text.Json.Serialization;

namespace EmojiTyping.Models
{
    public enum EmojiContentMode
    {

        Text,

        Image,

        Mixed,

        PlatformEmoji
    }

    public enum EmojiPlatformType
    {

        Windows,

        Google,

        Twitter,

        Apple,

        Microsoft,

        Facebook,

        Samsung
    }

    public enum MultiColorType
    {

        RandomRainbow,

        Morandi,

        Custom
    }

    public enum FontColorMode
    {

        Solid,

        Multi
    }

    public enum ImageSizeDisplayMode
    {

        Adaptive,

        ActualSize
    }

    public enum ImageSizeLevel
    {

        Small,

        Medium,

        Large
    }
}
