using System.Windows;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// Choice the user makes when closing the main window.
    /// </summary>
    public enum CloseConfirmResult
    {
        /// <summary>
        /// 关闭应用程序
        /// </summary>
        Close,
        
        /// <summary>
        /// 最小化到托盘
        /// </summary>
        Minimize,
        
        /// <summary>
        /// 取消操作
        /// </summary>
        Cancel
    }
}
