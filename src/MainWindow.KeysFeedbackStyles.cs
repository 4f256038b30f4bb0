using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Effects;
using EmojiTyping.Models;
using EmojiTyping.UI.Windows;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Collections.Concurrent;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using QRCoder;
using SD = System.Drawing;
using WpfAnimatedGif;

namespace EmojiTyping
{
    public partial class MainWindow : Window
    {
        #region 辅助方法

        private void AddKeyButtons(Panel panel, (string symbol, int keyCode)[] keys, HashSet<int> enabledSet, 
            bool isSpaceBar = false, bool isSpecialKey = false)
        {
            foreach (var key in keys)
            {
                // 检查该按键是否已启用
                bool isEnabled = enabledSet.Contains(key.keyCode);
                
                var button = new Button
                {
                    Content = key.symbol,
                    Width = isSpaceBar ? 280 : (isSpecialKey ? 80 : 44),
                    Height = 44,
                    Margin = new Thickness(3),
                    Tag = key.keyCode,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.Medium,
                    // 根据启用状态设置不同的样式
                    Background = isEnabled 
                        ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"))  // 彩色背景
                        : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF")), // 白色背景
                    Foreground = isEnabled 
                        ? new SolidColorBrush(System.Windows.Media.Colors.White)  // 彩色前景
                        : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#333333")), // 深灰色前景
                    BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E0E0E0")),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Effect = new DropShadowEffect
                    {
                        Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#000000"),
                        BlurRadius = 4,
                        ShadowDepth = 2,
                        Opacity = 0.1
                    }
                };

                // 设置圆角
                var template = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                // Every key button gets a rounded template so the 44px keys look like keycaps. Its
                // Border takes Background, BorderBrush and BorderThickness by TemplateBinding, so
                // the colour swaps done later on button.Background still show through. A fixed
                // brush here would freeze each key in its starting colour.
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                border.AppendChild(presenter);
                template.VisualTree = border;
                button.Template = template;

                button.Click += KeyButton_Click;
                panel.Children.Add(button);
            }
        }

        private void KeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.Tag is int keyCode)
                {
                    // 获取当前已启用的按键（包括真正的启用状态和视觉状态）
                    var configTuple = _appConfigService.GetKeyTriggerConfig();
                    // The list read back from config is rebuilt into a set on every click, so the
                    // toggle always starts from what was last saved and not from what the button
                    // looks like. Duplicate codes in the saved list collapse into one entry.
                    var triggerKeys = new HashSet<int>(configTuple.Item2);
                    
                    // 检查按键是否已经启用
                    if (triggerKeys.Contains(keyCode))
                    {
                        // 如果已启用，则关闭它
                        triggerKeys.Remove(keyCode);
                        // 更新按钮状态 - 无选中时显示白色背景
                        button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
                        button.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#333333"));
                    }
                    else
                    {
                        // 如果未启用，则开启它
                        triggerKeys.Add(keyCode);
                        // 更新按钮状态 - 有选中时显示彩色背景
                        button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                        button.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    }
                    
                    // 保存配置
                    _appConfigService.SetKeyTriggerConfig(false, triggerKeys.ToList());
                }
            }
        }

        /// <summary>
        /// Gathers codes only from buttons that are children of the six rows, so "select all"
        /// covers exactly the keys drawn on screen. A code whose Tag is not an int is skipped.
        /// </summary>
        private void SelectAllKeysButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 遍历所有面板中的按键并设置为被选中（有颜色）
                List<int> allKeyCodes = new List<int>();
                
                // 从各个面板中收集所有按键
                CollectKeysFromPanel(NumberRow, allKeyCodes);
                CollectKeysFromPanel(FirstRow, allKeyCodes);
                CollectKeysFromPanel(SecondRow, allKeyCodes);
                CollectKeysFromPanel(ThirdRow, allKeyCodes);
                CollectKeysFromPanel(SpaceRow, allKeyCodes);
                CollectKeysFromPanel(SpecialRow, allKeyCodes);
                
                // 全选 - 所有按键被选中，显示彩色背景
                UpdateAllButtonStates(true);
                // This replaces the saved set outright instead of merging, unlike the letter and
                // number buttons. Any saved code with no button on the board is dropped here. A
                // key present in two rows is listed twice, because List keeps duplicates.
                _appConfigService.SetKeyTriggerConfig(false, allKeyCodes);
            }
            catch (Exception)
            {
                // 忽略快捷键操作中的错误
            }
        }

        // 全选字母 - 仅选择A-Z键
        private void SelectLettersButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 字母键的虚拟键码范围：A-Z (65-90)
                List<int> letterKeyCodes = new List<int>();
                // 65 to 90 are the Windows virtual-key codes for A to Z, giving 26 codes.
                for (int keyCode = 65; keyCode <= 90; keyCode++) // A-Z
                {
                    letterKeyCodes.Add(keyCode);
                }
                
                // 获取当前所有已启用的按键
                var configTuple = _appConfigService.GetKeyTriggerConfig();
                // Merges with the saved keys rather than replacing them, so selecting letters
                // never turns off digits or special keys. The HashSet drops letters that were
                // already on.
                var currentlyEnabledKeys = new HashSet<int>(configTuple.Item2);
                
                // 添加字母键到已启用的按键集合中
                foreach (var keyCode in letterKeyCodes)
                {
                    currentlyEnabledKeys.Add(keyCode);
                }
                
                // 更新按钮状态 - 只有字母键变为彩色，其他保持原样
                UpdateSpecificButtonStates(letterKeyCodes, true);
                _appConfigService.SetKeyTriggerConfig(false, currentlyEnabledKeys.ToList());
            }
            catch (Exception)
            {
                // 忽略快捷键操作中的错误
            }
        }

        // 全选数字 - 仅选择0-9键
        private void SelectNumbersButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 数字键的虚拟键码范围：0-9 (48-57)
                List<int> numberKeyCodes = new List<int>();
                // 48 to 57 are the virtual-key codes for the top-row 0 to 9, giving 10 codes.
                // Numpad keys have different codes and are not included.
                for (int keyCode = 48; keyCode <= 57; keyCode++) // 0-9
                {
                    numberKeyCodes.Add(keyCode);
                }
                
                // 获取当前所有已启用的按键
                var configTuple = _appConfigService.GetKeyTriggerConfig();
                // Same merge as the letter button: already enabled keys stay on, and duplicates
                // collapse in the set.
                var currentlyEnabledKeys = new HashSet<int>(configTuple.Item2);
                
                // 添加数字键到已启用的按键集合中
                foreach (var keyCode in numberKeyCodes)
                {
                    currentlyEnabledKeys.Add(keyCode);
                }
                
                // 更新按钮状态 - 只有数字键变为彩色，其他保持原样
                UpdateSpecificButtonStates(numberKeyCodes, true);
                _appConfigService.SetKeyTriggerConfig(false, currentlyEnabledKeys.ToList());
            }
            catch (Exception)
            {
                // 忽略快捷键操作中的错误
            }
        }

        private void ClearAllKeysButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 取消所有按键的选中（变为白色背景）
                UpdateAllButtonStates(false);
                // Saving an empty list is what "clear" means here. The buttons are recoloured
                // first, so if the save throws, the screen shows all keys off while the config may
                // still have them. The catch hides that error.
                _appConfigService.SetKeyTriggerConfig(false, new List<int>());
            }
            catch (Exception)
            {
                // 忽略快捷键操作中的错误
            }
        }

        private void CollectKeysFromPanel(Panel panel, List<int> keyCodes)
        {
            foreach (var child in panel.Children)
            {
                if (child is Button button)
                {
                    if (button.Tag is int keyCode)
                    {
                        keyCodes.Add(keyCode);
                    }
                }
            }
        }

        /// <summary>
        /// Only the look changes here; the caller has to save config to match. Buttons are found by
        /// type alone, so any non-key button placed in these rows would be recoloured too.
        /// </summary>
        private void UpdateAllButtonStates(bool enabled)
        {
            // 遍历所有面板并更新按钮状态
            WrapPanel[] rows = { NumberRow, FirstRow, SecondRow, ThirdRow, SpaceRow, SpecialRow };
            foreach (var row in rows)
            {
                foreach (var child in row.Children)
                {
                    if (child is Button button)
                    {
                        if (enabled)
                        {
                            // 设置为有颜色的背景
                            button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                            button.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                        }
                        else
                        {
                            // 设置为白色背景
                            button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
                            button.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#333333"));
                        }
                    }
                }
            }
        }

        private void UpdateSpecificButtonStates(List<int> keyCodes, bool enabled)
        {
            // 将keyCodes转换为HashSet以提高查找效率
            var keySet = new HashSet<int>(keyCodes);
            
            // 遍历所有面板并更新匹配的按钮状态
            WrapPanel[] rows = { NumberRow, FirstRow, SecondRow, ThirdRow, SpaceRow, SpecialRow };
            foreach (var row in rows)
            {
                foreach (var child in row.Children)
                {
                    if (child is Button button)
                    {
                        if (button.Tag is int keyCode && keySet.Contains(keyCode))
                        {
                            if (enabled)
                            {
                                // 设置为有颜色的背景
                                button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                                button.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                            }
                            else
                            {
                                // 设置为白色背景
                                button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF"));
                                button.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#333333"));
                            }
                        }
                    }
                }
            }
        }

        #endregion

        private void RunningToggle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检查试用状态
                var app = (App)Application.Current;
                // A null LicensingService means no trial check at all, and the toggle acts as
                // usual.
                if (app.LicensingService != null && app.LicensingService.IsTrialExpired())
                {
                    // 试用期已过，显示提示并取消切换
                    RunningToggle.IsChecked = false;  // 保持开关为关闭状态
                    if (CuteMessageBox.Confirm(this, "试用期已结束，请激活后继续使用\n\n点击“确定”跳转到激活页面", "试用到期提示"))
                    {
                        ShowActivationWindow();
                    }
                    return;
                }
                
                // 根据ToggleButton的当前状态执行相应操作
                if (RunningToggle.IsChecked == true)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
            catch (Exception)
            {
                // A Start or Stop failure only shows a message. The toggle keeps its new IsChecked
                // value, so the switch and the real running state can disagree afterwards.
                CuteMessageBox.Warning(this, "操作失败，请重试", "错误");
            }
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updateWindow = new UI.Windows.UpdateCheckWindow();
                updateWindow.Owner = this;
                updateWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                CuteMessageBox.Warning(this, $"无法打开更新检查窗口: {ex.Message}", "错误");
            }
        }

        #region 反馈功能

        /// <summary>
        /// 初始化反馈服务
        /// </summary>
        private void InitializeFeedbackService()
        {
            try
            {
                // If the constructor throws, _feedbackService stays null. The submit and history
                // handlers check for null and try this method again on their next click.
                _feedbackService = new FeedbackService();
                UpdateFeedbackRateLimitStatus();
                // 重新发送之前未发送成功的反馈
                _ = _feedbackService.RetryPendingFeedbacksAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 更新反馈限流状态显示
        /// </summary>
        private void UpdateFeedbackRateLimitStatus()
        {
            if (_feedbackService == null) return;
            
            var timeUntilNext = _feedbackService.GetTimeUntilNextSubmit();
            
            if (timeUntilNext > TimeSpan.Zero)
            {
                // Rounds up so a wait of any part of a minute never shows as 0. For example, 90
                // seconds left shows as 2 minutes, and 1 second left shows as 1 minute.
                int minutes = (int)Math.Ceiling(timeUntilNext.TotalMinutes);
                FeedbackRateLimitText.Text = $"距离下次可提交: {minutes} 分钟";
                SubmitFeedbackButton.IsEnabled = false;
                
                // The timer is made once and reused. Its Tick calls this same method, so the
                // display refreshes every 30 seconds until the wait reaches zero. The else branch
                // then stops the timer and turns the button back on.
                if (_feedbackRateLimitTimer == null)
                {
                    _feedbackRateLimitTimer = new System.Windows.Threading.DispatcherTimer();
                    _feedbackRateLimitTimer.Interval = TimeSpan.FromSeconds(30);
                    _feedbackRateLimitTimer.Tick += (s, e) => UpdateFeedbackRateLimitStatus();
                }
                _feedbackRateLimitTimer.Start();
            }
            else
            {
                FeedbackRateLimitText.Text = "";
                SubmitFeedbackButton.IsEnabled = true;
                _feedbackRateLimitTimer?.Stop();
            }
        }

        /// <summary>
        /// 反馈内容文本变化时更新字符计数
        /// </summary>
        private void FeedbackContentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                int length = FeedbackContentTextBox.Text?.Length ?? 0;
                // The 1000 in the counter is only text. Nothing shown here limits the length of
                // the input.
                FeedbackCharCountText.Text = $"{length}/1000";
            }
            catch { }
        }

        /// <summary>
        /// 提交反馈按钮点击事件
        /// </summary>
        private async void SubmitFeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检查服务是否已初始化
                if (_feedbackService == null)
                {
                    // Lazy retry: the service may have failed to build at start-up, so another
                    // attempt is made here before giving up.
                    InitializeFeedbackService();
                }
                
                if (_feedbackService == null)
                {
                    CuteMessageBox.Warning(this, "反馈服务初始化失败，请重试", "错误");
                    return;
                }

                // 获取反馈类型
                FeedbackType feedbackType = FeedbackType.Other;
                if (FeedbackTypeBug.IsChecked == true)
                    feedbackType = FeedbackType.Bug;
                else if (FeedbackTypeSuggestion.IsChecked == true)
                    feedbackType = FeedbackType.Suggestion;

                // 获取反馈内容
                string content = FeedbackContentTextBox.Text?.Trim() ?? "";
                
                // 获取联系方式
                string? contact = FeedbackContactTextBox.Text?.Trim();

                // 禁用按钮防止重复提交
                SubmitFeedbackButton.IsEnabled = false;

                // 提交反馈
                var (success, message) = await _feedbackService.SubmitFeedbackAsync(feedbackType, content, contact);

                if (success)
                {
                    // 显示成功提示
                    CuteMessageBox.Success(this, message, "成功");
                    
                    // 清空输入
                    FeedbackContentTextBox.Text = "";
                    FeedbackContactTextBox.Text = "";
                    // After a successful send the type goes back to Bug, not to the Other default
                    // used when reading it.
                    FeedbackTypeBug.IsChecked = true;
                }
                else
                {
                    // 显示错误提示
                    CuteMessageBox.Warning(this, message, "提示");
                }

                // 更新限流状态
                UpdateFeedbackRateLimitStatus();
            }
            catch (Exception ex)
            {
                CuteMessageBox.Warning(this, $"提交失败: {ex.Message}", "错误");
                SubmitFeedbackButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// 查看反馈历史按钮点击事件
        /// </summary>
        private void ViewFeedbackHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检查服务是否已初始化
                if (_feedbackService == null)
                {
                    InitializeFeedbackService();
                }
                
                if (_feedbackService == null)
                {
                    CuteMessageBox.Warning(this, "反馈服务初始化失败", "错误");
                    return;
                }

                // 获取反馈历史
                var history = _feedbackService.GetHistory();
                
                // A null history and an empty one get the same "no records" message.
                if (history == null || history.Count == 0)
                {
                    CuteMessageBox.Show(this, "暂无反馈历史记录", "反馈历史", CuteMessageType.Info);
                    return;
                }

                // 构建历史记录文本
                var displayText = string.Join("\n\n", history.Take(10).Select((r, i) =>
                {
                    string typeStr = r.Type switch
                    {
                        FeedbackType.Bug => "🐛 问题反馈",
                        FeedbackType.Suggestion => "💡 功能建议",
                        _ => "💬 其他"
                    };
                    
                    string statusStr = r.IsSent ? "✅ 已发送" : "⏳ 待发送";
                    string timeStr = r.SubmitTime.ToString("MM-dd HH:mm");
                    // Longer content is cut to its first 50 UTF-16 chars plus "...". The cut may
                    // split a surrogate pair, such as an emoji. Content of exactly 50 chars is
                    // left whole.
                    string contentPreview = r.Content.Length > 50 ? r.Content.Substring(0, 50) + "..." : r.Content;
                    
                    return $"{i + 1}. [{typeStr}] {statusStr}\n   {timeStr}\n   {contentPreview}";
                }));

                if (history.Count > 10)
                {
                    // Example: with 13 records, 10 are listed and this adds "还有 3 条".
                    displayText += $"\n\n... 还有 {history.Count - 10} 条更早的记录";
                }

                CuteMessageBox.Show(this, displayText, $"反馈历史（共 {history.Count} 条）", CuteMessageType.Info);
            }
            catch (Exception ex)
            {
                CuteMessageBox.Warning(this, $"获取历史记录失败: {ex.Message}", "错误");
            }
        }

        #endregion
        #region 动效预览背景色属性（Dependency Property）

        /// <summary>
        /// 动效预览区背景色属性包装器
        /// </summary>
        
        public EmojiTyping.Models.EmojiRenderStyle PreviewRenderStyle
        {
            get => (EmojiTyping.Models.EmojiRenderStyle)GetValue(PreviewRenderStyleProperty);
            set => SetValue(PreviewRenderStyleProperty, value);
        }

        #endregion

        #region Emoji 样式下拉框

        /// <summary>
        /// 初始化 emoji 样式下拉框
        /// </summary>
        private void InitializeRenderStyleComboBox()
        {
            try
            {
                // Setting ItemsSource and SelectedItem raises SelectionChanged. This flag makes
                // that handler return early, so loading never marks a theme as changed and never
                // writes the global style.
                _isLoadingRenderStyle = true;

                // 设置下拉框数据源
                EmojiRenderStyleComboBox.ItemsSource = EmojiRenderStyleService.Instance.AllStyles;

                // 选中当前样式
                var currentStyle = EmojiRenderStyleService.Instance.CurrentStyle;
                if (currentStyle != null)
                {
                    EmojiRenderStyleComboBox.SelectedItem = currentStyle;
                }
                else if (EmojiRenderStyleComboBox.Items.Count > 0)
                {
                    // 如果没有设置当前样式，选中第一个
                    EmojiRenderStyleComboBox.SelectedIndex = 0;
                }

                // 订阅样式变化事件
                EmojiRenderStyleService.Instance.CurrentStyleChanged += OnCurrentRenderStyleChanged;

                _isLoadingRenderStyle = false;

                // 初始化预览背景色
                ApplyRenderStyleToPreview();
            }
            catch (Exception)
            {
                // Clears the flag on failure as well, or every later combo-box change would be
                // ignored.
                _isLoadingRenderStyle = false;
            }
        }

        /// <summary>
        /// 下拉框选择改变事件
        /// 【重要】样式切换只允许关联到主题，不影响全局设置
        /// </summary>
        private void EmojiRenderStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _isLoadingStrategy is checked too, so filling the box while a theme is loading does
            // not count as a user change.
            if (_isLoadingRenderStyle || _isLoadingStrategy) return;

            try
            {
                if (EmojiRenderStyleComboBox.SelectedItem is EmojiRenderStyle selectedStyle)
                {
                    // 【重要】只将选中的样式关联到当前编辑的主题
                    // 不修改全局 EmojiRenderStyleService.CurrentStyle
                    if (_editingStrategy != null)
                    {
                        // Picking a style while a theme is being edited only compares its Id and
                        // marks the theme unsaved. RenderStyleId itself is not set here, and the
                        // global style stays as it was.
                        if (_editingStrategy.RenderStyleId != selectedStyle.Id)
                        {
                            _hasUnsavedChanges = true;
                            UpdateSaveButtonState();
                        }
                    }
                    else
                    {
                        // 如果没有正在编辑的主题，则设置为全局样式
                        EmojiRenderStyleService.Instance.CurrentStyle = selectedStyle;
                    }

                    // 应用样式到动效预览背景色（只读取显示，不修改全局）
                    ApplyRenderStyleToPreview(selectedStyle);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// main 样式设置按钮点击事件
        /// </summary>
        private void EmojiRenderStyleSettingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取当前选中的样式
                var currentStyle = EmojiRenderStyleComboBox.SelectedItem as EmojiRenderStyle;
                var selectedStyleId = currentStyle?.Id;

                EmojiRenderStyle? editedStyle;
                if (currentStyle != null && !currentStyle.IsBuiltIn)
                {
                    // 自定义样式：直接编辑该样式
                    editedStyle = EmojiStyleEditorWindow.ShowEditStyleDialog(this, currentStyle);
                }
                else
                {
                    // 内置样式或未选中：打开样式编辑器（允许创建新样式）
                    editedStyle = EmojiStyleEditorWindow.ShowEditStyleDialog(this, currentStyle ?? EmojiRenderStyle.CreateDefault());
                }

                // Resetting ItemsSource to null and back clears the selection and fires
                // SelectionChanged. The flag stops that from marking the theme changed or
                // overwriting the global style.
                _isLoadingRenderStyle = true;

                // 样式编辑器内部已处理保存和关联逻辑
                // 这里只需要刷新下拉框显示
                EmojiRenderStyleComboBox.ItemsSource = null;
                EmojiRenderStyleComboBox.ItemsSource = EmojiRenderStyleService.Instance.AllStyles;

                // 选中编辑后的样式（或之前选中的样式）
                var styleIdToSelect = editedStyle?.Id ?? selectedStyleId;
                if (!string.IsNullOrEmpty(styleIdToSelect))
                {
                    var styleToSelect = EmojiRenderStyleService.Instance.AllStyles
                        .FirstOrDefault(s => s.Id == styleIdToSelect);
                    if (styleToSelect != null)
                    {
                        EmojiRenderStyleComboBox.SelectedItem = styleToSelect;
                        
                        // 如果是独立打开样式设置，应用到全局样式
                        if (_editingStrategy == null && editedStyle != null)
                        {
                            EmojiRenderStyleService.Instance.CurrentStyle = styleToSelect;
                        }
                        
                        // 应用样式到动效预览背景色
                        ApplyRenderStyleToPreview(styleToSelect);
                    }
                }

                // This line is skipped if anything above throws, so the catch clears the flag too.
                _isLoadingRenderStyle = false;
            }
            catch (Exception ex)
            {
                _isLoadingRenderStyle = false;
                CuteMessageBox.Show(this, $"打开样式设置失败: {ex.Message}", "错误", CuteMessageType.Info);
            }
        }

        /// <summary>
        /// 全局样式变化事件
        /// </summary>
        private void OnCurrentRenderStyleChanged(object? sender, EmojiRenderStyle style)
        {
            // 在UI线程更新下拉框选择
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The flag is set around the programmatic select so that this echo of a global
                    // change is not written back to the editing theme.
                    _isLoadingRenderStyle = true;
                    EmojiRenderStyleComboBox.SelectedItem = style;
                    _isLoadingRenderStyle = false;
                    
                    // 应用样式到动效预览背景色
                    ApplyRenderStyleToPreview();
                }
                catch (Exception)
                {
                    _isLoadingRenderStyle = false;
                }
            });
        }

        /// <summary>
        /// 应用样式到动效预览背景色
        /// </summary>
        /// <param name="style">樣式，如果为 null 则使用当前全局样式</param>
        private async void ApplyRenderStyleToPreview(EmojiRenderStyle? style = null)
        {
            try
            {
                if (style == null)
                {
                    style = EmojiRenderStyleService.Instance.CurrentStyle;
                }

                // With no style, or with the preview control not yet built, nothing is applied and
                // the backdrop stays unchanged.
                if (style == null || PlatformEmojiPreview == null) return;
                
                PreviewRenderStyle = style;

                // 设置动效预览区背景色为 checkerboard（用于查看透明和半透明效果）
                // 注意：RightScrollViewer 是整个右侧按钮容器，不是动效预览容器
                if (RightScrollViewer != null)
                {
                    RightScrollViewer.Background = CreateCheckerboardBrush();
                }

                // 使用 await 等待动效预览区刷新完成（在更新图片之后进行刷新）
                await UpdatePlatformEmojiPreviewAsync(null, -1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取当前选中的渲染样式
        /// </summary>
        /// <returns>返回当前选中的渲染样式，如果没有则返回 null</returns>
        public EmojiRenderStyle? GetCurrentRenderStyle()
        {
            return EmojiRenderStyleService.Instance.CurrentStyle;
        }

        /// <summary>
        /// 创建灰白网格背景画刷（用于动效预览）
        /// </summary>
        private System.Windows.Media.DrawingBrush CreateCheckerboardBrush()
        {
            // One tile is PREVIEW_PADDING square and holds a 2 by 2 grid of half-size cells. For
            // example, with a padding of 20, the 10px cells alternate white and light grey.
            // Absolute units keep the cell size fixed when the viewer is resized.
            var checkerboardBrush = new System.Windows.Media.DrawingBrush
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, PREVIEW_PADDING, PREVIEW_PADDING),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute
            };

            var drawingGroup = new System.Windows.Media.DrawingGroup();
            using (var dc = drawingGroup.Open())
            {
                // 纯白色背景
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, PREVIEW_PADDING, PREVIEW_PADDING));
                // 浅灰色格子
                var lightGray = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
                dc.DrawRectangle(lightGray, null, new System.Windows.Rect(0, 0, PREVIEW_PADDING / 2, PREVIEW_PADDING / 2));
                dc.DrawRectangle(lightGray, null, new System.Windows.Rect(PREVIEW_PADDING / 2, PREVIEW_PADDING / 2, PREVIEW_PADDING / 2, PREVIEW_PADDING / 2));
            }
            checkerboardBrush.Drawing = drawingGroup;
            return checkerboardBrush;
        }

        #endregion

        #region 动效

        /// <summary>
        /// 动效参数按钮点击事件
        /// </summary>
        private void AnimationParamsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStrategy == null)
            {
                CuteMessageBox.Warning(this, "请先选择一个主题进行编辑", "提示");
                return;
            }

            // This window gets the live editing theme. Once it reports saved, the main window only
            // marks the theme changed and does not save it itself.
            var detailWindow = new StrategyEditorWindow(_editingStrategy)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (detailWindow.ShowDialog() == true && detailWindow.IsSaved)
            {
                // 动效参数已保存，标记为已修改
                MarkAsChanged();
            }
        }

        #endregion



        #region 方法

        private void LoadStrategies()
        {
            var strategies = _strategyService.GetStrategiesWithActiveState();
            // The list is wrapped in a new ObservableCollection each load, so the panel binds to a
            // fresh collection and any earlier binding to the old one goes stale.
            _strategies = new ObservableCollection<EmojiStrategy>(strategies);
            StrategyListPanel.ItemsSource = _strategies;

            // 初始化特效卡片显示
            UpdateEffectCardsDisplay();

            // The active theme can be null. GetStrategyEmojis receives it as it is, and handles
            // that case itself.
            _currentStrategy = _strategyService.GetActiveStrategy();

            // 从配置中获取emojis，如果有选中的主题则使用
            _currentEmojis = _strategyService.GetStrategyEmojis(_currentStrategy);

            // 预加载当前主题的 GIF（如果有）
            PreloadCurrentStrategyGifs();
        }

        /// <summary>
        /// 更新特效卡片显示
        /// </summary>
        private void UpdateEffectCardsDisplay()
        {
            // May be called before the XAML panel exists. In that case it quietly does nothing.
            if (EffectCardsPanel == null) return;

            // 获取所有特效信息
            var effectInfos = EmojiEffect.GetAllEffectInfos();
            
            // 设置特效卡片数据源
            EffectCardsPanel.ItemsSource = effectInfos;
            
            // 延迟选中当前特效卡片，确保 UI 已完全加载
            // 仅在有编辑中主题时才选中卡片
            if (_editingStrategy != null && !_isLoadingStrategy)
            {
                // 使用 Dispatcher 延迟执行，确保 ItemsSource 已绑定到 UI
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    SelectEffectCard(_editingStrategy.EffectType);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        #endregion
    }
}
