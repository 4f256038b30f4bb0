using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EmojiTyping.Core.Hooks;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Effects;
using EmojiTyping.UI.Windows;
using Border = System.Windows.Controls.Border;
using Popup = System.Windows.Controls.Primitives.Popup;
using RadioButton = System.Windows.Controls.RadioButton;

namespace EmojiTyping
{
    public partial class MainWindow : Window
    {
        #region 预览动画相关字段
        private Storyboard? _currentPreviewStoryboard;
        private EmojiTyping.Core.Effects.EmojiEffect.EffectType _currentPreviewEffect;
        private int _previewEmojiIndex = 0;
        
        private const double PREVIEW_CANVAS_SIZE = 220;
        private const double PREVIEW_BORDER_THICKNESS = 2;
        private const double PREVIEW_CORNER_RADIUS = 12;
        private const double PREVIEW_PADDING = 20;
        private const double PREVIEW_SHADOW_BLUR = 15;
        private const double PREVIEW_SHADOW_DEPTH = 3;
        private const double PREVIEW_SHADOW_OPACITY = 0.15;
        private const double PREVIEW_VERTICAL_OFFSET = -10;
        private const int PREVIEW_ANIMATION_FPS = 60;
        private const double PREVIEW_EMOJI_SIZE = 48;
        private const double PREVIEW_DURATION = 1.5;
        #endregion
        
        #region 反馈系统
        private FeedbackService? _feedbackService;
        private DispatcherTimer? _feedbackRateLimitTimer;
        private bool _isDeviceInfoExpanded;
        #endregion
        
        #region 表情渲染样式
        private bool _isLoadingRenderStyle = false;
        EmojiTyping.Models.EmojiContentMode _currentContentMode;
        private string _currentPlatformFolder = "Windows"; 
        private bool _isBatchLoadingEmojis = false;
        #endregion
        
        #region 动态尺寸预览
        private CancellationTokenSource? _previewCts;
        private DispatcherTimer? _previewDebounceTimer;
        private List<string>? _pendingPreviewLines;
        private Popup? _sizePreviewPopup;
        private Border? _sizePreviewBorder;
        private FrameworkElement? _sizePreviewContent;
        #endregion
        
        #region 左右滚动控制
        private bool _isSelectingEffectCard = false;
        private volatile bool _isProcessingQueue = false;
        private DispatcherTimer? _previewUpdateTimer;
        private bool _isLeftScrolling = false;
        private bool _isRightScrolling = false;
        #endregion

        // 系统核心组件
        private GlobalKeyboardHook _keyboardHook;
        private CaretPositionService _caretPositionService;
        private StrategyService _strategyService;
        private AppConfigService _appConfigService;
        private OverlayWindow _overlayWindow;

        // 运行状态与托盘
        private bool _isRunning;
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        private bool _isReallyClosing;
        private DispatcherTimer? _trialCheckTimer;

        // 策略编辑
        private EmojiTyping.Models.EmojiStrategy? _currentStrategy;
        private List<string>? _currentEmojis;
        private EmojiTyping.Models.EmojiStrategy? _editingStrategy;
        private bool _isNewStrategy;
        private bool _hasUnsavedChanges;
        private bool _isLoadingStrategy;

        // 特效预览组件
        private Popup? _previewPopup;
        private Border? _previewBorder;
        private Canvas? _previewCanvas;
        private List<Emoji.Wpf.TextBlock>? _previewEmojiTexts;
        private DispatcherTimer? _previewAnimationTimer;

        // 定时器
        private DispatcherTimer? _windowFocusTimer;
        private DispatcherTimer? _foregroundWindowUpdateTimer;
        private DispatcherTimer? _previewTimer;
        private int _previewIndex;
        private DispatcherTimer? _overlayWindowMonitorTimer;

        // 数据集合
        private ObservableCollection<EmojiTyping.Models.EmojiStrategy>? _strategies;
        private ObservableCollection<AppConfigItem>? _installedApps;
        private bool _isAppsLoaded;
        private EmojiTyping.Core.Services.SmartPinyinSegmenter.Segmenter? _pinyinSegmenter;

        // 程序自启动相关常量
        private const string STARTUP_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string APP_NAME = "EmojiTyping";

        /// <summary>
        /// 加载已安装的应用列表
        /// </summary>
        private void LoadInstalledApps()
        {
            // The early return keeps the user's toggles in memory. Reloading would replace the
            // collection, and any unsaved edits would be lost.
            try {
                // 如果已经加载过，不要重复加载
                if (_isAppsLoaded && _installedApps != null)
                    return;
                    
                // 获取已安装的应用列表
                _installedApps = _appConfigService.GetInstalledApps();
                AppListPanel.ItemsSource = _installedApps;
                
                // 标记为已加载
                _isAppsLoaded = true;
                
                // 清空搜索框
                AppSearchBox.Text = "";
            }
            catch (Exception) {
                CuteMessageBox.Warning(this, "加载应用列表失败，请重试", "错误");
            }
        }

        /// <summary>
        /// 异步加载应用列表，不阻塞UI线程
        /// </summary>
        private async void LoadInstalledAppsAsync()
        {
            try {
                // 如果已经加载过，不要重复加载
                if (_isAppsLoaded && _installedApps != null)
                    return;
                    
                // 在后台线程获取应用列表
                _installedApps = await Task.Run(() => _appConfigService.GetInstalledApps());
                
                // 在UI线程更新界面
                AppListPanel.ItemsSource = _installedApps;
                
                // 标记为已加载
                _isAppsLoaded = true;
                
                // 清空搜索框
                if (AppSearchBox != null)
                    AppSearchBox.Text = "";
            }
            catch (Exception) {
                // 在UI线程中显示错误消息
                Dispatcher.Invoke(() => {
                    CuteMessageBox.Warning(this, "加载应用列表失败，请重试", "错误");
                });
            }
        }

        /// <summary>
        /// 应用搜索文本更改事件处理
        /// </summary>
        private void AppSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try {
                ApplyAppFilters();
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// 应用筛选按钮点击事件处理
        /// </summary>
        private void AppFilterButton_Checked(object sender, RoutedEventArgs e)
        {
            try {
                ApplyAppFilters();
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// 应用筛选条件
        /// </summary>
        private void ApplyAppFilters()
        {
            if (_installedApps == null)
                return;

            // 获取过滤后的应用列表
            IEnumerable<AppConfigItem> filteredApps = _installedApps.AsEnumerable();

            // 应用搜索文本过滤
            string searchText = AppSearchBox?.Text?.Trim().ToLower();
            if (!string.IsNullOrEmpty(searchText))
            {
                filteredApps = filteredApps.Where(a => 
                    a.Name.ToLower().Contains(searchText) || 
                    a.ProcessName.ToLower().Contains(searchText));
            }

            // 应用状态过滤
            if (AppFilterEnabled?.IsChecked == true)
            {
                // The state filters are exclusive: "enabled" wins over "disabled", and when
                // neither is checked every app passes, so the third option needs no branch of its
                // own.
                filteredApps = filteredApps.Where(a => a.IsEnabled);
            }
            else if (AppFilterDisabled?.IsChecked == true)
            {
                filteredApps = filteredApps.Where(a => !a.IsEnabled);
            }

            // 更新ListView
            AppListPanel.ItemsSource = filteredApps.ToList();
        }

        /// <summary>
        /// 全部启用按钮点击事件处理
        /// </summary>
        private void EnableAllApps_Click(object sender, RoutedEventArgs e)
        {
            try {
                if (_installedApps != null)
                {
                    foreach (var app in _installedApps)
                        app.IsEnabled = true;
                    
                    AppListPanel.Items.Refresh();
                    // Every installed app is saved, not just the filtered view, so "enable all"
                    // also switches on apps that are hidden by the current search.
                    _appConfigService.SaveConfig(_installedApps);
                    CuteMessageBox.Success(this, "已启用所有应用", "成功");
                }
            }
            catch (Exception) {
                CuteMessageBox.Warning(this, "操作失败，请重试", "错误");
            }
        }

        /// <summary>
        /// 全部禁用按钮点击事件处理
        /// </summary>
        private void DisableAllApps_Click(object sender, RoutedEventArgs e)
        {
            try {
                if (_installedApps != null)
                {
                    foreach (var app in _installedApps)
                        app.IsEnabled = false;
                    
                    // 刷新列表
                    AppListPanel.Items.Refresh();
                    
                    // 保存配置
                    _appConfigService.SaveConfig(_installedApps);
                    
                    CuteMessageBox.Success(this, "已禁用所有应用", "成功");
                }
            }
            catch (Exception) {
                CuteMessageBox.Warning(this, "操作失败，请重试", "错误");
            }
        }

        /// <summary>
        /// 应用切换按钮事件处理
        /// </summary>
        private void AppToggle_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_installedApps != null)
                {
                    // Each single toggle writes the whole configuration. The toggle binding must
                    // already have updated IsEnabled on the shared item by the time this runs, or
                    // the old value gets saved.
                    _appConfigService.SaveConfig(_installedApps);
                }
            }
            catch (Exception) {
                CuteMessageBox.Warning(this, "操作失败，请重试", "错误");
            }
        }

        #region 特效预览相关方法
        /// <summary>
        /// 特效鼠标进入事件处理 - 显示预览
        /// </summary>
        private void EffectCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is RadioButton card && card.Tag != null)
            {
                // The card's Tag must hold the integer value of the effect type as a string or
                // number. A non-numeric tag throws here, and nothing catches it in this handler.
                var effectType = (EmojiTyping.Core.Effects.EmojiEffect.EffectType)Convert.ToInt32(card.Tag);
                ShowEffectPreview(card, effectType);
            }
        }

        /// <summary>
        /// 特效鼠标离开事件处理 - 隐藏预览
        /// </summary>
        private void EffectCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            HideEffectPreview();
        }

        /// <summary>
        /// 显示特效预览
        /// </summary>
        private void ShowEffectPreview(System.Windows.FrameworkElement targetElement, EmojiTyping.Core.Effects.EmojiEffect.EffectType effectType)
        {
            try
            {
                // 确保预览组件已初始化
                if (_previewPopup == null)
                {
                    InitializePreviewComponents();
                }

                // 设置预览位置
                _previewPopup!.PlacementTarget = targetElement;
                _previewPopup.IsOpen = true;

                // 开始预览动画
                StartPreviewAnimation(effectType);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// 初始化预览组件
        /// </summary>
        private void InitializePreviewComponents()
        {
            // 创建预览画布 - 使用常量定义的尺寸
            _previewCanvas = new Canvas
            {
                Width = PREVIEW_CANVAS_SIZE,
                Height = PREVIEW_CANVAS_SIZE,
                ClipToBounds = true,
                UseLayoutRounding = true // 启用布局舍入以提高渲染质量
            };
            
            // 设置预览画布的渲染选项
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_previewCanvas, System.Windows.Media.BitmapScalingMode.HighQuality);
            // The edge mode is aliased for crisp edges at the fixed 220 px size, and Display
            // formatting with ClearType keeps small emoji text sharp instead of blurred by
            // subpixel layout.
            System.Windows.Media.RenderOptions.SetEdgeMode(_previewCanvas, System.Windows.Media.EdgeMode.Aliased);
            System.Windows.Media.TextOptions.SetTextFormattingMode(_previewCanvas, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(_previewCanvas, System.Windows.Media.TextRenderingMode.ClearType);

            // 创建预览边框 - 使用常量定义的样式参数
            _previewBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)), // 白色背景，稍微透明
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 143, 171)), // 粉色边框
                BorderThickness = new Thickness(PREVIEW_BORDER_THICKNESS),
                CornerRadius = new CornerRadius(PREVIEW_CORNER_RADIUS),
                Padding = new Thickness(PREVIEW_PADDING),
                Child = _previewCanvas,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = PREVIEW_SHADOW_OPACITY,
                    BlurRadius = PREVIEW_SHADOW_BLUR,
                    ShadowDepth = PREVIEW_SHADOW_DEPTH
                }
            };

            // 初始化表情文本列表
            _previewEmojiTexts = new List<Emoji.Wpf.TextBlock>();

            // 创建预览弹窗 - 使用常量定义的偏移量
            _previewPopup = new Popup
            {
                Child = _previewBorder,
                AllowsTransparency = true,
                Placement = PlacementMode.Top,
                VerticalOffset = PREVIEW_VERTICAL_OFFSET
            };

            // 预览动画定时器
            _previewAnimationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / PREVIEW_ANIMATION_FPS)
            };
            _previewAnimationTimer.Tick += PreviewAnimationTimer_Tick;
        }

        /// <summary>
        /// 隐藏特效预览
        /// </summary>
        private void HideEffectPreview()
        {
            try
            {
                if (_previewPopup != null)
                {
                    _previewPopup.IsOpen = false;
                }

                if (_previewAnimationTimer != null)
                {
                    // The frame timer and the storyboards are stopped before the canvas is
                    // cleared, so no tick or animation keeps driving elements that have been
                    // removed.
                    _previewAnimationTimer.Stop();
                }

                if (_currentPreviewStoryboard != null)
                {
                    _currentPreviewStoryboard.Stop();
                    _currentPreviewStoryboard = null;
                }

                // 停止所有正在运行的预览动画
                if (_currentPreviewStoryboards != null)
                {
                    foreach (var sb in _currentPreviewStoryboards)
                    {
                        sb.Stop();
                    }
                    _currentPreviewStoryboards.Clear();
                }

                // 清空预览画布
                _previewCanvas?.Children.Clear();

                // 清空预览表情文本列表
                _previewEmojiTexts?.Clear();
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// 开始预览动画
        /// </summary>
        private void StartPreviewAnimation(EmojiTyping.Core.Effects.EmojiEffect.EffectType effectType)
        {
            try
            {
                // 保存当前预览的特效类型
                _currentPreviewEffect = effectType;

                // 停止当前动画
                if (_currentPreviewStoryboard != null)
                {
                    _currentPreviewStoryboard.Stop();
                    _currentPreviewStoryboard = null;
                }

                // 停止所有正在运行的预览动画
                if (_currentPreviewStoryboards != null)
                {
                    foreach (var sb in _currentPreviewStoryboards)
                    {
                        sb.Stop();
                    }
                    _currentPreviewStoryboards.Clear();
                }
                else
                {
                    // The list is created lazily on the first preview, and
                    // CreateAndStartEmojiAnimation relies on it being non-null.
                    _currentPreviewStoryboards = new List<Storyboard>();
                }

                // 清空预览画布
                _previewCanvas!.Children.Clear();

                // 清空预览表情文本列表
                _previewEmojiTexts!.Clear();

                // 使用更丰富的表情预览
                string[] previewEmojis = new[] { "🎉", "✨", "💖", "🌟", "💛" };
                // The index is reset so each hover starts from the first emoji in the list.
                _previewEmojiIndex = 0;

                // 创建第一个表情文本
                CreateAndStartEmojiAnimation(previewEmojis[_previewEmojiIndex], effectType);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// 创建并启动表情动画
        /// </summary>
        private void CreateAndStartEmojiAnimation(string emoji, EmojiTyping.Core.Effects.EmojiEffect.EffectType effectType)
        {
            try
            {
                // 物理堆叠特效使用专用预览动画
                if (effectType == EmojiTyping.Core.Effects.EmojiEffect.EffectType.PhysicsPile)
                {
                    CreatePhysicsPilePreviewAnimation(emoji);
                    return;
                }

                // 全屏弹幕特效使用专用预览动画
                if (effectType == EmojiTyping.Core.Effects.EmojiEffect.EffectType.FullScreenDanmaku)
                {
                    CreateFullScreenDanmakuPreviewAnimation(emoji);
                    return;
                }

                // 功德木鱼特效使用专用预览动画
                if (effectType == EmojiTyping.Core.Effects.EmojiEffect.EffectType.MeritWoodenFish)
                {
                    CreateMeritWoodenFishPreviewAnimation();
                    return;
                }

                // 烟花庆祝特效使用专用预览动画
                if (effectType == EmojiTyping.Core.Effects.EmojiEffect.EffectType.Firework)
                {
                    CreateFireworkPreviewAnimation(emoji);
                    return;
                }

                // 弹跳小跳特效使用专用预览动画
                if (effectType == EmojiTyping.Core.Effects.EmojiEffect.EffectType.BouncingHop)
                {
                    CreateBouncingHopPreviewAnimation(emoji);
                    return;
                }

                // 创建表情文本 - 使用常量定义的尺寸
                var emojiText = new Emoji.Wpf.TextBlock
                {
                    Text = emoji,
                    FontSize = PREVIEW_EMOJI_SIZE,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                };

                // 设置表情文本位置
                Canvas.SetLeft(emojiText, (_previewCanvas!.Width - PREVIEW_EMOJI_SIZE) / 2);
                Canvas.SetTop(emojiText, (_previewCanvas.Height - PREVIEW_EMOJI_SIZE) / 2);

                // 添加到预览画布
                _previewCanvas.Children.Add(emojiText);

                // 添加到预览表情文本列表
                _previewEmojiTexts!.Add(emojiText);

                // 使用EmojiEffect类创建动画
                var emojiEffect = new EmojiEffect
                {
                    Emoji = emoji,
                    Type = effectType,
                    Duration = PREVIEW_DURATION
                };

                // 应用动画到表情文本
                var storyboard = emojiEffect.CreateAnimation(emojiText);

                // 添加动画完成事件
                storyboard.Completed += OnPreviewAnimationCompleted;

                // 将动画添加到列表中
                _currentPreviewStoryboards.Add(storyboard);

                // 开始动画
                storyboard.Begin();
            }
            catch (Exception) { }
        }
        #endregion
    }
}
