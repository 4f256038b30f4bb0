using System;
using System.Windows;
using EmojiTyping.Core.WindowsApi;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 获取前台窗口插入符（光标）的屏幕位置，单位为物理像素
    /// </summary>
    public class CaretPositionService
    {
        /// <summary>
        /// 找不到插入符时返回的位置
        /// </summary>
        private static readonly Point NoCaret = new Point(-1, -1);

        /// <summary>
        /// 返回插入符左上角的屏幕坐标（物理像素）；找不到时 X、Y 为负
        /// </summary>
        public Point GetCaretPosition()
        {
            try
            {
                var foregroundWindow = NativeMethods.GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                    return NoCaret;

                // 插入符由前台线程的 GUI 信息给出（客户区坐标）
                var threadId = NativeMethods.GetWindowThreadProcessId(foregroundWindow, out _);
                var info = new NativeMethods.GUITHREADINFO();
                info.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(info);
                if (NativeMethods.GetGUIThreadInfo(threadId, ref info) && info.hwndCaret != IntPtr.Zero)
                {
                    var point = new NativeMethods.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Top };
                    NativeMethods.ClientToScreen(info.hwndCaret, ref point);
                    return new Point(point.X, point.Y);
                }
            }
            catch (Exception)
            {
            }

            return NoCaret;
        }
    }
}
