using System.Windows;

namespace EmojiTyping
{
    /// <summary>
    /// 程序入口。主窗口会隐藏到托盘、覆盖层比它活得更久，所以只在显式调用 Shutdown 时退出。
    /// </summary>
    public partial class App : Application
    {
    }
}
