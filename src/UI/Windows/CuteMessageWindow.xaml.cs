using System.Windows;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Helpers;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// Kind of message box; Question asks the user to confirm.
    /// </summary>
    public enum CuteMessageType
    {
        /// <summary>
        /// 信息提示
        /// </summary>
        Info,

        /// <summary>
        /// 成功提示
        /// </summary>
        Success,

        /// <summary>
        /// 警告提示
        /// </summary>
        Warning,

        /// <summary>
        /// 错误提示
        /// </summary>
        Error,

        /// <summary>
        /// 询问确认
        /// </summary>
        Question
    }
}
