using System.Windows;
using EmojiTyping.Core.WindowsApi;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Effects;
using EmojiTyping.Core.Hooks;
using NativeMethods = EmojiTyping.Core.WindowsApi.NativeMethods;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using EmojiItem = EmojiTyping.Models.EmojiItem;

namespace EmojiTyping
{
    public partial class MainWindow
    {
        /// <summary>
        /// 事件数据包装类
        /// </summary>
        internal class KeyEventData
        {
            /// <summary>
            /// Snapshot of one key press taken inside the hook callback, so the queued effect uses
            /// the caret position from the moment the key was pressed.
            /// </summary>
            public uint KeyCode { get; set; }
            public bool IsPrintable { get; set; }
            public char KeyChar { get; set; }
            public Point CaretPosition { get; set; }
        }
    }
}
