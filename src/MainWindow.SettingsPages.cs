/*
 * Code-behind for the settings, navigation and "About" pages of the main window. It reads
 * licensing state from the App's licensing service and shows it: activation status, the trial time
 * used and left, and device details in a panel that expands and collapses. It also handles
 * settings switches. Those write the Windows auto-start registry value, the GIF preload setting
 * and the emotion-detection options, and each emotion change is persisted through the config
 * service before the emotion mapper is told to reload from it. A separate method builds the
 * on-screen virtual keyboard row by row from Win32 virtual-key codes and a set of enabled codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using EmojiTyping.UI.Windows;
using Microsoft.Win32;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace EmojiTyping
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 更新"关于"页面的授权状态显示
        /// </summary>
        private async void UpdateAboutLicensingInfo()
        {
            // Without a licensing service the method returns before touching any text, so both
            // labels keep whatever they showed before.
            var app = (App)System.Windows.Application.Current;
            var licensingService = app.LicensingService;
            if (licensingService == null) return;

            // These placeholders are set on the UI thread before any await, so the user sees the
            // "checking" state at once while the licensing query runs in the background.
            TrialUsageText.Text = "正在获取使用时间...";
            TrialUsageText.Foreground = System.Windows.Media.Brushes.Gray;
            AboutActivationStatusText.Text = "检查中...";
            AboutActivationStatusText.Foreground = System.Windows.Media.Brushes.Gray;

            // The query runs on a thread-pool thread, and WPF controls may only be touched from
            // the thread that owns them, so every UI update below goes through Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                try
                {
                    // Any exception from this call or from the formatting below lands in the catch
                    // block, which shows the not-activated state and a failure message.
                    var isActivated = await licensingService.IsActivatedAsync();

                    // 激活状态文本
                    Dispatcher.Invoke(() =>
                    {
                        // Activated shows a green label; otherwise the label invites a click and
                        // uses the same hex-colour brush as the failure branch.
                        AboutActivationStatusText.Text = isActivated ? "已激活" : "未激活（点击激活）";
                        AboutActivationStatusText.Foreground = isActivated
                            ? System.Windows.Media.Brushes.Green
                            : new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                    });

                    // An activated licence skips the trial calculation completely and returns
                    // after showing the licensed text.
                    if (isActivated)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TrialUsageText.Text = "已授权";
                            TrialUsageText.Foreground = new System.Windows.Media.SolidColorBrush(
                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                        });
                        return;
                    }

                    // The remaining time is measured against a fixed 60-minute allowance, so it
                    // goes negative once usage passes an hour.
                    var usedMinutes = licensingService.GetUsedMinutes();
                    var remainingMinutes = 60.0 - usedMinutes;

                    string usedText;
                    // Used time is shown in the largest fitting unit with truncation: 12.4 becomes
                    // "12 分钟", and 125.7 gives 2 hours and 125.7 % 60 = 5.7, so "2 小时 5 分钟".
                    if (usedMinutes < 60)
                    {
                        usedText = $"{(int)usedMinutes} 分钟";
                    }
                    else if (usedMinutes < 1440)
                    {
                        var hours = (int)(usedMinutes / 60);
                        var mins = (int)(usedMinutes % 60);
                        usedText = $"{hours} 小时 {mins} 分钟";
                    }
                    else
                    {
                        // The day branch drops minutes: 3000 minutes gives 3000 / 1440 = 2 days
                        // and (3000 % 1440) / 60 = 120 / 60 = 2 hours, so "2 天 2 小时".
                        var days = (int)(usedMinutes / 1440);
                        var hours = (int)((usedMinutes % 1440) / 60);
                        usedText = $"{days} 天 {hours} 小时";
                    }

                    string remainingText;
                    // Zero or negative remaining time shows as ended. With usedMinutes 125.7 the
                    // remainder is 60 − 125.7 = −65.7, so this branch is taken; with 12.4 used it
                    // is 47.6, shown as "47 分钟".
                    if (remainingMinutes <= 0)
                    {
                        remainingText = "已结束";
                    }
                    else if (remainingMinutes < 60)
                    {
                        remainingText = $"{(int)remainingMinutes} 分钟";
                    }
                    else if (remainingMinutes < 1440)
                    {
                        var hours = (int)(remainingMinutes / 60);
                        remainingText = $"{hours} 小时";
                    }
                    else
                    {
                        var days = (int)(remainingMinutes / 1440);
                        remainingText = $"{days} 天";
                    }

                    // Both parts are combined into one label, e.g. "已使用 12 分钟 (剩余 47 分钟)".
                    Dispatcher.Invoke(() =>
                    {
                        TrialUsageText.Text = $"已使用 {usedText} (剩余 {remainingText})";
                        TrialUsageText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                    });
                }
                catch (Exception)
                {
                    // On failure the status falls back to the clickable not-activated text rather
                    // than an error state, and the usage line says the lookup failed.
                    Dispatcher.Invoke(() =>
                    {
                        AboutActivationStatusText.Text = "未激活（点击激活）";
                        AboutActivationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                        TrialUsageText.Text = "获取失败";
                        TrialUsageText.Foreground = System.Windows.Media.Brushes.Gray;
                    });
                }
            });
        }

        /// <summary>
        /// 更多设置页面预览点击事件（用于调试）
        /// </summary>
        private void MoreSettingsPanel_PreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// 检查指定位置的元素
        /// </summary>
        private void CheckElementAtPoint(System.Windows.Point point)
        {
            System.Windows.Media.VisualTreeHelper.HitTest(this, point);
        }

        /// <summary>
        /// 激活状态文本预览点击事件（用于调试）
        /// </summary>
        private void AboutActivationStatusText_PreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// 点击激活状态文本
        /// </summary>
        private void AboutActivationStatusText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The click does nothing unless both services exist on the App.
            var app = (App)System.Windows.Application.Current;
            var licensingService = app.LicensingService;
            var activationService = app.ActivationService;
            
            if (licensingService != null && activationService != null)
            {
                // 检查是否已激活
                var isActivated = licensingService.IsActivated();
                
                // This is the synchronous activation check, unlike the awaited one used when the
                // About page refreshes.
                if (isActivated)
                {
                    // 已激活，显示已激活信息
                    CuteMessageBox.Show(
                        this,
                        "当前授权状态：已激活\n感谢您的支持！",
                        "激活信息",
                        CuteMessageType.Info);
                }
                else
                {
                    // 未激活，显示激活窗口
                    var activationWindow = new UI.Windows.ActivationWindow(licensingService, activationService)
                    {
                        Owner = this
                    };
                    // Only a dialog result of true counts as success; closing the window or
                    // cancelling leaves the UI unchanged.
                    if (activationWindow.ShowDialog() == true)
                    {
                        // UpdateAboutLicensingInfo is async void and returns at its first await,
                        // so OnActivationSuccess runs next without waiting for the labels to
                        // refresh.
                        UpdateAboutLicensingInfo();
                        // 激活成功，解锁功能
                        OnActivationSuccess();
                    }
                }
            }
        }

        /// <summary>
        /// 设备信息头部点击事件 - 切换展开/收起状态
        /// </summary>
        private void DeviceInfoHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // The flag is flipped before the view is updated, so UpdateDeviceInfoExpansion always
            // reads the new state.
            _isDeviceInfoExpanded = !_isDeviceInfoExpanded;
            UpdateDeviceInfoExpansion();
        }

        /// <summary>
        /// 更新设备信息展开/收起状态
        /// </summary>
        private void UpdateDeviceInfoExpansion()
        {
            try
            {
                // Elements are looked up by name at run time. A direct cast throws if a named
                // element has another type, and the empty catch then ends the update without a
                // message.
                var contentPanel = (StackPanel)FindName("DeviceInfoContent");
                if (contentPanel != null)
                {
                    contentPanel.Visibility = _isDeviceInfoExpanded ? Visibility.Visible : Visibility.Collapsed;
                }

                var expandIcon = (TextBlock)FindName("DeviceInfoExpandIcon");
                if (expandIcon != null)
                {
                    // The arrow points down when expanded and right when collapsed, matching the
                    // panel visibility set above.
                    expandIcon.Text = _isDeviceInfoExpanded ? "▼" : "▶";
                }

                // 更新设备信息显示
                UpdateDeviceInfoDisplay();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新设备信息显示
        /// </summary>
        private async void UpdateDeviceInfoDisplay()
        {
            // Because this method is async void, the try/catch here is the only thing that
            // contains its failures, including those from the awaited trial update.
            try
            {
                // 获取或生成设备码
                var app = (App)System.Windows.Application.Current;
                var licensingService = app.LicensingService;
                // A missing licensing service gives a null device code, which is displayed as "--"
                // below.
                var deviceId = licensingService?.GenerateDeviceCode();

                // 设备码显示
                var deviceIdText = FindName("DeviceInfoDeviceIdText") as TextBlock;
                if (deviceIdText != null)
                {
                    deviceIdText.Text = deviceId ?? "--";
                }

                // 操作系统
                var osText = FindName("DeviceInfoOsText") as TextBlock;
                if (osText != null)
                {
                    osText.Text = GetOperatingSystemInfo();
                }

                // 计算机名称
                var computerNameText = FindName("DeviceInfoComputerNameText") as TextBlock;
                if (computerNameText != null)
                {
                    // The machine name comes straight from the environment and does not depend on
                    // the licensing service.
                    computerNameText.Text = System.Environment.MachineName;
                }

                // 硬件指纹
                var hardwareFingerprintText = FindName("DeviceInfoHardwareFingerprintText") as TextBlock;
                if (hardwareFingerprintText != null)
                {
                    hardwareFingerprintText.Text = GetHardwareFingerprint();
                }

                // 获取免费额度信息
                await UpdateTrialDisplay(licensingService);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 提供给外部调用的刷新方法
        /// </summary>
        public void RefreshDeviceInfoOnAboutPage()
        {
            // The refresh is skipped while the panel is collapsed; expanding it later runs the
            // same update through UpdateDeviceInfoExpansion.
            if (_isDeviceInfoExpanded)
            {
                UpdateDeviceInfoDisplay();
            }
        }

        /// <summary>
        /// 激活成功回调 - 解锁已激活功能
        /// </summary>
        private void OnActivationSuccess()
        {
            // Each step here reveals or starts functionality, and any exception quietly ends the
            // sequence, leaving the earlier steps applied.
            try
            {
                // 隐藏试用过期提示
                var banner = FindName("TrialExpiredBanner") as Border;
                if (banner != null)
                {
                    // The banner is optional; if no element with that name exists, only the toggle
                    // steps run.
                    banner.Visibility = Visibility.Collapsed;
                }

                // 重新启用开关
                RunningToggle.IsEnabled = true;

                // 如果当前没有运行，自动开启
                if (RunningToggle.IsChecked != true)
                {
                    // The check is IsChecked != true, so an unchecked or an indeterminate toggle
                    // is switched on and Start is called. A toggle that is already on is left
                    // alone, so Start is not called twice.
                    RunningToggle.IsChecked = true;
                    Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新导航栏选中状态
        /// </summary>
        private void UpdateNavigationState(string activeItem)
        {
            // Every background is reset first so that only one item stays highlighted. An unknown
            // key leaves all four transparent and leaves text colours as they were.
            try
            {
                // 重置所有导航项的背景
                StrategyItemBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("Transparent"));
                AppSettingsItemBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("Transparent"));
                AdvancedSettingsItemBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("Transparent"));
                MoreItemBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("Transparent"));

                // 设置选中项的背景色（粉白色主题）
                var activeColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE8EE");
                // Each case paints the active item's TextBlocks with the active text colour and
                // the other three with the normal one. A Border whose Child is not a StackPanel
                // throws here and is caught, after the backgrounds have already been reset.
                var textActiveColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF6B8A");
                var textNormalColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666");

                // 设置选中项背景及所有导航项的文字颜色
                switch (activeItem)
                {
                    case "Strategy":
                        // ToList is needed because ForEach is a List<T> method, and only direct
                        // TextBlock children are recoloured; nested ones are skipped.
                        StrategyItemBorder.Background = new System.Windows.Media.SolidColorBrush(activeColor);
                        (((StackPanel)StrategyItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textActiveColor));
                        (((StackPanel)AppSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AdvancedSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)MoreItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        break;
                    // The same pattern as the Strategy case, with the highlight moved to the
                    // app-settings item.
                    case "AppSettings":
                        AppSettingsItemBorder.Background = new System.Windows.Media.SolidColorBrush(activeColor);
                        (((StackPanel)StrategyItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AppSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textActiveColor));
                        (((StackPanel)AdvancedSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)MoreItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        break;
                    // The same pattern, highlighting the advanced-settings item.
                    case "AdvancedSettings":
                        AdvancedSettingsItemBorder.Background = new System.Windows.Media.SolidColorBrush(activeColor);
                        (((StackPanel)StrategyItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AppSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AdvancedSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textActiveColor));
                        (((StackPanel)MoreItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        break;
                    // The same pattern, highlighting the "More" item.
                    case "More":
                        MoreItemBorder.Background = new System.Windows.Media.SolidColorBrush(activeColor);
                        (((StackPanel)StrategyItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AppSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)AdvancedSettingsItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textNormalColor));
                        (((StackPanel)MoreItemBorder.Child).Children.OfType<TextBlock>().ToList()).ForEach(t =>
                            t.Foreground = new System.Windows.Media.SolidColorBrush(textActiveColor));
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 更新预览
        /// </summary>
        private void UpdatePreview()
        {
        }

        /// <summary>
        /// 停止预览动画
        /// </summary>
        private void StopPreview()
        {
        }

        /// <summary>
        /// 预览动画定时器 Tick
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
        }
        
        #region 开机自启动功能
        
        /// <summary>
        /// 获取开机自启动状态
        /// </summary>
        private bool GetAutoStartEnabled()
        {
            // The key is opened read-only. Auto-start counts as on when a value under APP_NAME
            // exists, whatever path it holds, and a missing key or any registry error reads as
            // off.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(STARTUP_REGISTRY_KEY, false);
                return key?.GetValue(APP_NAME) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 设置开机自启动状态
        /// </summary>
        private void SetAutoStartEnabled(bool enabled)
        {
            try
            {
                // The key is opened for writing and is not created if absent; in that case the
                // method returns without changing anything or warning.
                using var key = Registry.CurrentUser.OpenSubKey(STARTUP_REGISTRY_KEY, true);
                if (key == null) return;
                
                if (enabled)
                {
                    // MainModule can be null, and then nothing is written even though auto-start
                    // was requested.
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // The path is wrapped in quotes so that an install folder containing
                        // spaces is still read as one command.
                        key.SetValue(APP_NAME, $"\"{exePath}\"");
                    }
                }
                else
                {
                    // Passing false means deleting a value that does not exist is not an error, so
                    // turning off an already-off setting succeeds.
                    key.DeleteValue(APP_NAME, false);
                }
            }
            catch (Exception)
            {
                // Only registry or process errors reach this warning; the missing-key and
                // missing-path cases above return silently.
                CuteMessageBox.Warning(this, "设置开机自启失败", "错误");
            }
        }
        
        /// <summary>
        /// 开机自启开关变更事件
        /// </summary>
        private void AutoStartToggle_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
                {
                    // IsChecked is a nullable bool, so an indeterminate toggle is treated as off.
                    SetAutoStartEnabled(toggle.IsChecked == true);
                }
            }
            catch (Exception)
            {
            }
        }
        
        #endregion
        
        #region Gif预加载功能
        
        /// <summary>
        /// Gif预加载开关变更事件
        /// </summary>
        private void GifPreloadToggle_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
                {
                    bool enabled = toggle.IsChecked == true;
                    // The runtime image service and the persisted config are both updated, so the
                    // choice takes effect now and survives a restart.
                    ImageLibraryService.Instance.SetGifPreloadEnabled(enabled);
                    _appConfigService.SetGifPreloadEnabled(enabled);
                    
                    // 如果打开了预加载，立即触发当前策略的预加载
                    if (enabled && _currentStrategy != null)
                    {
                        // Preloading starts only when turning the option on with a current
                        // strategy that has at least one emoji; turning it off starts nothing.
                        var emojis = _strategyService.GetStrategyEmojiItems(_currentStrategy);
                        if (emojis != null && emojis.Count > 0)
                        {
                            // The returned task is not awaited, so the handler returns while the
                            // preload continues.
                            ImageLibraryService.Instance.PreloadGifsAsync(emojis, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 情绪检测设置

        /// <summary>
        /// 情绪检测总开关变更
        /// </summary>
        private void EmotionDetectionToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
            {
                // The details panel is enabled or disabled with the main switch, so its sliders
                // and checkboxes can only be used while detection is on.
                bool enabled = toggle.IsChecked == true;
                _appConfigService.SetEmotionDetectionEnabled(enabled);
                EmotionDetailsPanel.IsEnabled = enabled;
                
                // 更新EmotionMapper的设置
                Core.Services.EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
            }
        }

        /// <summary>
        /// 冷却时间滑动条变更
        /// </summary>
        private void EmotionCooldownSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (EmotionCooldownText != null)
            {
                // The null check covers the slider raising ValueChanged during XAML loading,
                // before the text block field is assigned; in that case nothing is saved either.
                // The label keeps one decimal, e.g. 2.35 shows as "2.4s".
                EmotionCooldownText.Text = $"{e.NewValue:F1}s";
                // The value is saved before UpdateSettings is called because the mapper reloads
                // its settings from the config service; in the other order it would read the old
                // value.
                _appConfigService.SetEmotionCooldownSeconds(e.NewValue);
                
                // 更新EmotionMapper的设置
                Core.Services.EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
            }
        }

        /// <summary>
        /// 最小匹配长度滑动条变更
        /// </summary>
        private void EmotionMinLengthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (EmotionMinLengthText != null)
            {
                // The slider value is truncated, not rounded: 3.7 is shown and saved as 3.
                EmotionMinLengthText.Text = ((int)e.NewValue).ToString();
                _appConfigService.SetEmotionMinMatchLength((int)e.NewValue);
                
                // 更新EmotionMapper的设置
                Core.Services.EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
            }
        }

        /// <summary>
        /// 情绪设置复选框变更
        /// </summary>
        private void EmotionSettingCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox checkBox)
            {
                // The sender is matched by reference to one of three named checkboxes. Any other
                // checkbox writes no setting but still triggers the mapper reload below.
                if (checkBox == EmotionPrefixMatchCheck)
                {
                    _appConfigService.SetEmotionPrefixMatchEnabled(checkBox.IsChecked == true);
                }
                else if (checkBox == EmotionFuzzyMatchCheck)
                {
                    _appConfigService.SetEmotionFuzzyMatchEnabled(checkBox.IsChecked == true);
                }
                else if (checkBox == EmotionExactMatchCheck)
                {
                    _appConfigService.SetEmotionExactMatchOnly(checkBox.IsChecked == true);
                }
                
                // 更新EmotionMapper的设置
                Core.Services.EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
            }
        }

        /// <summary>
        /// 重置情绪设置按钮点击
        /// </summary>
        private void ResetEmotionSettings_Click(object sender, RoutedEventArgs e)
        {
            // The config is reset first and every control is then read back from it, so the UI
            // shows the stored defaults rather than assumed ones.
            _appConfigService.ResetEmotionSettings();
            
            // 重新加载设置到UI
            EmotionDetectionToggle.IsChecked = _appConfigService.GetEmotionDetectionEnabled();
            // The panel's enabled state follows the toggle just set, keeping the same rule as the
            // main switch handler.
            EmotionDetailsPanel.IsEnabled = EmotionDetectionToggle.IsChecked == true;
            EmotionCooldownSlider.Value = _appConfigService.GetEmotionCooldownSeconds();
            // The labels are rebuilt from the slider values with the same formats the slider
            // handlers use, so both paths show values the same way.
            EmotionCooldownText.Text = $"{EmotionCooldownSlider.Value:F1}s";
            EmotionMinLengthSlider.Value = _appConfigService.GetEmotionMinMatchLength();
            EmotionMinLengthText.Text = ((int)EmotionMinLengthSlider.Value).ToString();
            EmotionPrefixMatchCheck.IsChecked = _appConfigService.GetEmotionPrefixMatchEnabled();
            EmotionFuzzyMatchCheck.IsChecked = _appConfigService.GetEmotionFuzzyMatchEnabled();
            EmotionExactMatchCheck.IsChecked = _appConfigService.GetEmotionExactMatchOnly();
            
            // 更新EmotionMapper的设置
            Core.Services.EmotionMappingService.EmotionMapper.UpdateSettings(_appConfigService);
        }

        #endregion

        #region 图片库管理

        /// <summary>
        /// 打开整理图片按钮点击
        /// </summary>
        private void OpenImageLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The image library window is modal and owned by this window, so this handler
                // blocks until it closes.
                var window = new UI.Windows.ImagePickerWindow
                {
                    Owner = this
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure to create or show the window is reported with the exception text in
                // a standard error box.
                MessageBox.Show("打开图片库管理窗口失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        #endregion
        #region 虚拟键盘

        private void InitializeVirtualKeyboard(List<int> enabledKeyCodes)
        {
            // A null list becomes an empty set, and the HashSet drops duplicate codes and gives
            // quick membership checks for each key button.
            var enabledSet = new HashSet<int>(enabledKeyCodes ?? new List<int>());

            // 数字行（Win32 虚拟键码）
            var numberKeys = new (string Name, int KeyCode)[]
            {
                ("`", 192), ("1", 49), ("2", 50), ("3", 51),
                ("4", 52), ("5", 53), ("6", 54), ("7", 55),
                ("8", 56), ("9", 57), ("0", 48), ("-", 189),
                ("=", 187)
            };
            // Letters and digits use their uppercase ASCII values as Win32 virtual-key codes (e.g.
            // "1" is 49 and "Q" is 81), while punctuation keys use the OEM codes between 186 and
            // 222.
            AddKeyButtons(NumberRow, numberKeys, enabledSet, false, false);

            // 上排
            var firstRowKeys = new (string Name, int KeyCode)[]
            {
                ("Q", 81), ("W", 87), ("E", 69), ("R", 82),
                ("T", 84), ("Y", 89), ("U", 85), ("I", 73),
                ("O", 79), ("P", 80), ("[", 219), ("]", 221),
                ("\\", 220)
            };
            // Rows are passed in left-to-right order; neither flag is set for the character rows.
            AddKeyButtons(FirstRow, firstRowKeys, enabledSet, false, false);

            // 中排
            var secondRowKeys = new (string Name, int KeyCode)[]
            {
                ("A", 65), ("S", 83), ("D", 68), ("F", 70),
                ("G", 71), ("H", 72), ("J", 74), ("K", 75),
                ("L", 76), (";", 186), ("'", 222)
            };
            AddKeyButtons(SecondRow, secondRowKeys, enabledSet, false, false);

            // 下排
            var thirdRowKeys = new (string Name, int KeyCode)[]
            {
                ("Z", 90), ("X", 88), ("C", 67), ("V", 86),
                ("B", 66), ("N", 78), ("M", 77), (",", 188),
                (".", 190), ("/", 191)
            };
            AddKeyButtons(ThirdRow, thirdRowKeys, enabledSet, false, false);

            // 空格行
            var spaceKeys = new (string Name, int KeyCode)[] { ("Space", 32) };
            // The space row is the only call that sets the first flag.
            AddKeyButtons(SpaceRow, spaceKeys, enabledSet, true, false);

            // 特殊键
            var specialKeys = new (string Name, int KeyCode)[]
            {
                ("Back←", 8), ("Enter", 13), ("Delete", 46)
            };
            // Backspace (8), Enter (13) and Delete (46) form the only row that sets the second
            // flag.
            AddKeyButtons(SpecialRow, specialKeys, enabledSet, false, true);
        }
        #endregion

    }
}
