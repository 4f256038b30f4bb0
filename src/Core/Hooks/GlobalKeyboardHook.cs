using System;
using System.Runtime.InteropServices;
using EmojiTyping.Core.WindowsApi;

namespace EmojiTyping.Core.Hooks
{
    /// <summary>
    /// 全局低级键盘钩子（WH_KEYBOARD_LL）。
    /// 在 UI 线程安装和卸载；系统在安装线程的消息循环里回调，所以 KeyDown / KeyUp 也在 UI 线程触发
    /// </summary>
    public class GlobalKeyboardHook : IDisposable
    {
        public event EventHandler<KeyboardHookEventArgs>? KeyDown;
        public event EventHandler<KeyboardHookEventArgs>? KeyUp;

        // 委托存为字段，防止被 GC 回收后系统回调到已释放的函数指针
        private readonly NativeMethods.LowLevelKeyboardProc _proc;
        private IntPtr _hookId = IntPtr.Zero;

        public GlobalKeyboardHook()
        {
            _proc = HookCallback;
        }

        /// <summary>
        /// 安装钩子（已安装时不重复安装）
        /// </summary>
        public void Install()
        {
            if (_hookId != IntPtr.Zero)
                return;

            _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
        }

        /// <summary>
        /// 卸载钩子
        /// </summary>
        public void Uninstall()
        {
            if (_hookId == IntPtr.Zero)
                return;

            NativeMethods.UnhookWindowsHookEx(_hookId);
            _hookId = IntPtr.Zero;
        }

        public void Dispose()
        {
            Uninstall();
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int message = (int)wParam;
                var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                bool isSystemKey = message == NativeMethods.WM_SYSKEYDOWN || message == NativeMethods.WM_SYSKEYUP;

                // 钩子回调时当前键尚未计入按键状态，读到的是此前已按住的修饰键
                var args = new KeyboardHookEventArgs(
                    (int)data.vkCode,
                    data.scanCode,
                    isSystemKey,
                    control: IsDown(NativeMethods.VK_CONTROL),
                    alt: IsDown(NativeMethods.VK_MENU),
                    win: IsDown(NativeMethods.VK_LWIN) || IsDown(NativeMethods.VK_RWIN),
                    shift: IsDown(NativeMethods.VK_SHIFT),
                    capsLock: (NativeMethods.GetKeyState(NativeMethods.VK_CAPITAL) & 0x1) != 0);

                if (message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN)
                    KeyDown?.Invoke(this, args);
                else if (message == NativeMethods.WM_KEYUP || message == NativeMethods.WM_SYSKEYUP)
                    KeyUp?.Invoke(this, args);
            }

            // 始终交给下一个钩子，不拦截按键
            return NativeMethods.CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        private static bool IsDown(int virtualKey)
        {
            return (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }
    }
}
