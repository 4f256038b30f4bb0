using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EmojiTyping.Core.Hooks;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using EmojiTyping.UI.Windows;

namespace EmojiTyping
{
    /// <summary>
    /// MainWindow 的生命周期部分
    /// 包含构造、加载、关闭、托盘图标、运行开关与试用检查
    /// </summary>
    public partial class MainWindow
    {
        #region 运行时字段

        // 当前编辑主题的图片项（副本，保存时写回主题）
        private List<EmojiItem> _currentEditingItems = new();

        // 特效预览中正在播放的动画，首次预览时创建
        private List<Storyboard>? _currentPreviewStoryboards;

        // 键盘钩子与界面线程之间的按键队列
        private readonly ConcurrentQueue<KeyEventData> _keyEventQueue = new();

        // 平台表情预览的行
        private readonly ObservableCollection<PlatformEmojiLinePreview> _platformEmojiPreviews = new();

        private readonly Random _random = new();

        // 最近一次按键的光标位置，情感表情显示在这里
        private Point _lastCaretPosition = new(-1, -1);

        #endregion

        #region 构造与加载

        public MainWindow()
        {
            // 配置服务必须先于 InitializeComponent 创建：控件初始值会触发读写配置的事件处理
            _appConfigService = new AppConfigService();
            _strategyService = new StrategyService();
            _caretPositionService = new CaretPositionService();
            _keyboardHook = new GlobalKeyboardHook();

            InitializeComponent();

            // The overlay has no Owner, so it stays up while this window hides to the tray.
            _overlayWindow = new OverlayWindow(_appConfigService, _strategyService);

            _pinyinSegmenter = new SmartPinyinSegmenter.Segmenter();
            _pinyinSegmenter.OnSegmentComplete += OnPinyinSegmentComplete;

            // 应用已保存的设置
            EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
            ImageLibraryService.Instance.SetGifPreloadEnabled(_appConfigService.GetGifPreloadEnabled());

            LoadStrategies();
            InitializeRenderStyleComboBox();
            InitializeFeedbackService();
            LoadDeviceFingerprint();
            UpdateNavigationState("Strategy");

            InitializeNotifyIcon();

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// The licence check and the trial check run here, not in the constructor, so the window is
        /// already built when the toggle and banner are changed.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 先等服务器确认激活，再显示激活状态并做试用检查
            var licensingService = ((App)Application.Current).LicensingService;
            if (licensingService != null)
            {
                // The result is not used here. Awaiting it only makes sure the check finishes
                // before LoadDeviceFingerprint runs a second time and before the trial check
                // below.
                await licensingService.IsActivatedAsync();
                LoadDeviceFingerprint();
            }

            // 试用检查：过期则锁定开关，否则自动开始
            if (!ApplyTrialExpiredState())
            {
                // The toggle is set before Start. If Start is reached again while running, its
                // guard returns early, so the hook is installed once.
                RunningToggle.IsChecked = true;
                Start();
            }

            // The trial can end while the program runs; this timer stops the effects then.
            _trialCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            // Every tick repeats the check. After expiry, later ticks change nothing new because
            // Stop returns early when not running; they only set the disabled toggle and the
            // banner again.
            _trialCheckTimer.Tick += (s, args) => ApplyTrialExpiredState();
            _trialCheckTimer.Start();
        }

        /// <summary>
        /// 试用期已过时停止特效、显示提示并禁用开关（OnActivationSuccess 的反向操作）
        /// </summary>
        /// <returns>试用期是否已过</returns>
        private bool ApplyTrialExpiredState()
        {
            var licensingService = ((App)Application.Current).LicensingService;
            // A missing licensing service counts as not expired, so the effects are allowed to
            // run.
            if (licensingService == null || !licensingService.IsTrialExpired())
                return false;

            Stop();
            RunningToggle.IsChecked = false;
            RunningToggle.IsEnabled = false;
            TrialExpiredBanner.Visibility = Visibility.Visible;
            return true;
        }

        #endregion

        #region 运行控制

        /// <summary>
        /// 安装键盘钩子并显示覆盖层
        /// </summary>
        private void Start()
        {
            // The guard keeps the key handlers from being subscribed twice, which would handle
            // every key twice.
            if (_isRunning) return;

            // Handlers are attached before Install, so the first keys after installing already
            // reach them.
            _keyboardHook.KeyDown += KeyboardHook_KeyDown;
            _keyboardHook.KeyUp += KeyboardHook_KeyUp;
            _keyboardHook.Install();
            _overlayWindow.Show();
            _isRunning = true;
        }

        /// <summary>
        /// 卸载键盘钩子并隐藏覆盖层
        /// </summary>
        private void Stop()
        {
            if (!_isRunning) return;

            // Teardown runs in the reverse order of Start: the hook is removed before its handlers
            // are detached.
            _keyboardHook.Uninstall();
            _keyboardHook.KeyDown -= KeyboardHook_KeyDown;
            _keyboardHook.KeyUp -= KeyboardHook_KeyUp;
            _overlayWindow.Hide();
            _isRunning = false;
        }

        /// <summary>
        /// 显示激活窗口，激活成功后刷新授权信息并解锁功能
        /// </summary>
        private void ShowActivationWindow()
        {
            var app = (App)Application.Current;
            // Without both services the call does nothing and shows no message.
            if (app.LicensingService == null || app.ActivationService == null) return;

            var activationWindow = new ActivationWindow(app.LicensingService, app.ActivationService)
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool. Only an explicit true counts as a successful
            // activation.
            if (activationWindow.ShowDialog() == true)
            {
                UpdateAboutLicensingInfo();
                OnActivationSuccess();
            }
        }

        /// <summary>
        /// 预加载当前主题的 GIF（预加载关闭时由 ImageLibraryService 自行跳过）
        /// </summary>
        private void PreloadCurrentStrategyGifs()
        {
            if (_currentStrategy == null) return;

            var items = _strategyService.GetStrategyEmojiItems(_currentStrategy);
            if (items != null && items.Count > 0)
            {
                // The preload task is discarded rather than awaited, so loading runs in the
                // background.
                _ = ImageLibraryService.Instance.PreloadGifsAsync(items, true);
            }
        }

        #endregion

        #region 设备信息

        /// <summary>
        /// 更新设备信息中的免费额度显示
        /// </summary>
        private async Task UpdateTrialDisplay(LicensingService? licensingService)
        {
            if (licensingService == null)
            {
                DeviceInfoTrialText.Text = "--";
                return;
            }

            // Task.Run unwraps the async lambda's Task<bool>. The await resumes on the UI thread,
            // so the text can be set directly afterwards.
            if (await Task.Run(() => licensingService.IsActivatedAsync()))
            {
                DeviceInfoTrialText.Text = "已授权";
                return;
            }

            // 试用时长为 60 分钟，与关于页面的计算一致
            var remainingMinutes = 60.0 - licensingService.GetUsedMinutes();
            // For example, 12.6 used minutes leaves 47.4 and shows "剩余 47 分钟". Sixty or more used
            // minutes shows "已结束".
            DeviceInfoTrialText.Text = remainingMinutes > 0 ? $"剩余 {(int)remainingMinutes} 分钟" : "已结束";
        }

        /// <summary>
        /// 通过 WMI 获取操作系统名称与版本
        /// </summary>
        private string GetOperatingSystemInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
                // Only the first result is used, because the loop returns on its first pass.
                foreach (ManagementObject os in searcher.Get())
                {
                    using (os)
                    {
                        return $"{os["Caption"]} ({os["Version"]})";
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when the WMI query throws or returns no rows.
            return Environment.OSVersion.ToString();
        }

        /// <summary>
        /// 获取硬件指纹
        /// </summary>
        private string GetHardwareFingerprint()
        {
            try
            {
                return HardwareFingerprintService.GetFingerprint();
            }
            catch (Exception)
            {
                return "--";
            }
        }

        #endregion

        #region 托盘与关闭

        /// <summary>
        /// 创建托盘图标：显示、退出，双击恢复窗口
        /// </summary>
        private void InitializeNotifyIcon()
        {
            // 使用程序自身的图标
            System.Drawing.Icon? icon = null;
            try
            {
                if (Environment.ProcessPath != null)
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);
            }
            catch (Exception)
            {
            }

            // NotifyIcon is a Windows Forms component, so its menu is a Windows Forms
            // ContextMenuStrip.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, (s, e) => RestoreFromTray());
            menu.Items.Add("退出", null, (s, e) =>
            {
                // The flag is set before Close, so MainWindow_Closing lets this close through
                // without asking.
                _isReallyClosing = true;
                Close();
            });

            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = icon ?? System.Drawing.SystemIcons.Application,
                Text = APP_NAME,
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            // The window is shown again before its state is restored and it is brought to the
            // front.
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Closes from the tray menu, or after the user already chose to close, skip the
            // prompt.
            if (_isReallyClosing) return;

            switch (CuteMessageBox.ShowCloseConfirm(this, "要关闭程序，还是最小化到托盘继续运行？"))
            {
                case CloseConfirmResult.Close:
                    _isReallyClosing = true;
                    break;
                case CloseConfirmResult.Minimize:
                    e.Cancel = true;
                    Hide();
                    break;
                // Any other answer, such as dismissing the dialog, keeps the window open.
                default:
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// 窗口真正关闭后停止一切并退出程序（ShutdownMode 为 OnExplicitShutdown）
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // The trial timer is stopped first, so no tick changes the toggle while the window is
            // torn down.
            _trialCheckTimer?.Stop();
            // Stop uninstalls the hook and detaches its handlers before the hook is disposed.
            Stop();
            _keyboardHook.Dispose();
            // The overlay has no Owner, so it does not close with this window and has to be closed
            // here.
            _overlayWindow.Close();
            _notifyIcon?.Dispose();
            _notifyIcon = null;
            // With OnExplicitShutdown, closing this window does not end the process, so shutdown
            // is requested here.
            Application.Current.Shutdown();
        }

        #endregion
    }
}
