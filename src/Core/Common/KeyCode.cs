namespace EmojiTyping.Core.Common
{
    /// <summary>
    /// 虚拟键码（Windows Virtual-Key Codes）
    /// </summary>
    public enum KeyCode : uint
    {
        VK_BACK = 0x08,
        VK_DELETE = 0x2E
    }
}
