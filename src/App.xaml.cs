using System.Runtime.CompilerServices;
using System.Windows;
using EmojiTyping.Core.Licensing;

[assembly: InternalsVisibleTo("EmojiTyping.Tests")]

namespace EmojiTyping
{
    /// <summary>
    /// 程序入口。主窗口会隐藏到托盘、覆盖层比它活得更久，所以只在显式调用 Shutdown 时退出。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 授权服务，启动时创建
        /// </summary>
        public LicensingService? LicensingService { get; private set; }

        /// <summary>
        /// 激活服务，启动时创建
        /// </summary>
        public ActivationService? ActivationService { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            LicensingService = new LicensingService();
            ActivationService = new ActivationService();

            // 在后台请服务器确认已保存的激活码或云端许可证
            _ = LicensingService.IsActivatedAsync();

            // The services are assigned before base.OnStartup raises the Startup event, so
            // handlers of that event already see both properties set.
            base.OnStartup(e);
        }
    }
}
