using System;
using System.Text;
using EmojiTyping.Core.WindowsApi;

namespace EmojiTyping.Core.Hooks
{
    /// <summary>
    /// 键盘钩子事件参数。修饰键状态在构造时记录，判断规则因此不再调用 Windows API
    /// </summary>
    public class KeyboardHookEventArgs : EventArgs
    {
        /// <summary>
        /// 虚拟键码
        /// </summary>
        public int KeyCode { get; }

        /// <summary>
        /// 系统键消息（WM_SYSKEYDOWN / WM_SYSKEYUP，即 Alt 组合或 F10）
        /// </summary>
        public bool IsSystemKey { get; }

        // 按键时记录的扫描码与修饰键状态
        private readonly uint _scanCode;
        private readonly bool _control;
        private readonly bool _alt;
        private readonly bool _win;
        private readonly bool _shift;
        private readonly bool _capsLock;

        public KeyboardHookEventArgs(int keyCode, uint scanCode = 0, bool isSystemKey = false,
            bool control = false, bool alt = false, bool win = false, bool shift = false, bool capsLock = false)
        {
            KeyCode = keyCode;
            IsSystemKey = isSystemKey;
            _scanCode = scanCode;
            _control = control;
            _alt = alt;
            _win = win;
            _shift = shift;
            _capsLock = capsLock;
        }

        /// <summary>
        /// 按住 Ctrl、Alt 或 Win 时为快捷键组合
        /// </summary>
        public bool IsHotkeyCombination()
        {
            return _control || _alt || _win;
        }

        /// <summary>
        /// 是否为会输入字符的键：空格、数字、字母、小键盘数字与运算符、OEM 标点键
        /// </summary>
        public bool IsPrintableChar()
        {
            return KeyCode == 0x20                          // 空格
                || (KeyCode >= 0x30 && KeyCode <= 0x39)     // 0-9
                || (KeyCode >= 0x41 && KeyCode <= 0x5A)     // A-Z
                || (KeyCode >= 0x60 && KeyCode <= 0x6F)     // 小键盘 0-9、* + 分隔符 - . /
                || (KeyCode >= 0xBA && KeyCode <= 0xC0)     // ; = , - . / `
                || (KeyCode >= 0xDB && KeyCode <= 0xDF)     // [ \ ] ' OEM_8
                || KeyCode == 0xE2;                         // OEM_102
        }

        /// <summary>
        /// 按前台窗口的键盘布局和 Shift/CapsLock 状态得到该键输入的字符，没有字符时返回 '\0'
        /// </summary>
        public char GetChar()
        {
            var keyState = new byte[256];
            if (_shift) keyState[NativeMethods.VK_SHIFT] = 0x80;
            if (_capsLock) keyState[NativeMethods.VK_CAPITAL] = 0x01;

            var threadId = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
            var layout = NativeMethods.GetKeyboardLayout(threadId);

            var buffer = new StringBuilder(8);
            int count = NativeMethods.ToUnicodeEx((uint)KeyCode, _scanCode, keyState, buffer, buffer.Capacity, 0x4, layout);
            return count == 1 ? buffer[0] : '\0';
        }
    }
}
