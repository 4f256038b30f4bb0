/*
 * Drives the theme ("strategy") list and its edit panel: opening a theme for editing, creating,
 * saving, deleting, resetting, filtering and activating themes, plus forwarding mouse-wheel
 * scrolling from nested lists to the outer edit scroller. The handlers share window state:
 * _strategies is the list shown on the left, _editingStrategy is the theme loaded into the editor,
 * and _currentStrategy, _currentPlatformFolder and _currentEmojis describe the active theme used
 * for typing effects. OpenStrategyEditPanel must run before the save, delete, reset and "use this"
 * buttons act, because they read _editingStrategy and the editor controls it fills. While a theme
 * is being loaded, _isLoadingStrategy stops control changes from counting as unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Effects;
using EmojiTyping.Models;
using EmojiTyping.UI.Controls;
using EmojiTyping.UI.Windows;

namespace EmojiTyping
{
    public partial class MainWindow
    {
        /// <summary>
        /// Hands wheel input to StrategyEditScrollViewer whenever the inner scroller cannot move
        /// further in the wheel's direction, so the page keeps scrolling instead of the wheel
        /// stopping over a nested list.
        /// </summary>
        private void NestedScrollViewer_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            // 1. 分离引擎与辅助库操作的原生控件类型
            ScrollViewer? currentScrollViewer = null;

            // 如果是主干引擎直接触发的 ScrollViewer
            if (sender is ScrollViewer sv)
            {
                currentScrollViewer = sv;
            }
            // 如果是 ListBox 触发的，我们需要寻找其内置的 ScrollViewer
            else if (sender is ListBox lb)
            {
                // A ListBox keeps its ScrollViewer inside its template, so it is found by walking
                // the visual tree; if none is found, the else branch below forwards every wheel
                // event.
                currentScrollViewer = FindVisualChild<ScrollViewer>(lb);
            }

            // 2. 判断辅助滚动条是否到底到顶，以便对上层发声
            if (currentScrollViewer != null)
            {
                // Positive Delta means wheel up. When the content fits, ScrollableHeight is 0, so
                // offset 0 makes both tests depend only on direction and every wheel turn is
                // forwarded.
                bool isAtTopAndScrollingUp = (currentScrollViewer.VerticalOffset == 0) && (e.Delta > 0);
                bool isAtBottomAndScrollingDown = (currentScrollViewer.VerticalOffset >= currentScrollViewer.ScrollableHeight) && (e.Delta < 0);

                if (isAtTopAndScrollingUp || isAtBottomAndScrollingDown)
                {
                    // Marking the original handled stops the inner control from also consuming it.
                    // A new MouseWheelEvent is raised directly on the outer scroller rather than
                    // letting the original bubble on.
                    e.Handled = true;
                    var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = sender
                    };
                    StrategyEditScrollViewer?.RaiseEvent(eventArg);
                }
                // 由于顶层没有滚到边界，滚动事件会自然被控件自己吞掉（不再向上一层传递）
            }
            else
            {
                // 如果没有辅助滚动条（例如选项列表很短，点击到空白），直接将整个鼠标滚动传递给页面边缘
                e.Handled = true;
                // Same forwarding as above, used when the sender has no inner scroller to test
                // against.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                StrategyEditScrollViewer?.RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// The Border's Tag carries the theme Id; a click whose Id matches no theme in _strategies
        /// does nothing.
        /// </summary>
        private void StrategyBorder_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is string strategyId)
            {
                var strategy = _strategies.FirstOrDefault(s => s.Id == strategyId);
                if (strategy != null)
                {
                    OpenStrategyEditPanel(strategy, false);
                }
            }
        }

        /// <summary>
        /// Context-menu activation. It only acts on a theme that is not already active, and it
        /// awaits the loading work so the list stays disabled until the switch is complete.
        /// </summary>
        private async void ContextMenu_UseStrategy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is string strategyId)
            {
                var strategy = _strategies.FirstOrDefault(s => s.Id == strategyId);
                if (strategy != null && !strategy.IsActive)
                {
                    // 显示加载指示器
                    ShowLoadingIndicator(true);
                    
                    // The finally block re-enables the list and restores the cursor even if
                    // loading the emojis or GIFs throws.
                    try
                    {
                        var previousStrategy = _currentStrategy; // 保存切换前的策略
                        // The service is told first, then the local fields follow, so
                        // _currentStrategy and _currentPlatformFolder point at the new theme
                        // before its emoji list arrives.
                        _strategyService.SetActiveStrategy(strategy.Id);
                        _currentStrategy = strategy;
                        _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                        
                        // 异步加载 emoji 列表，避免阻塞 UI
                        _currentEmojis = await Task.Run(() => _strategyService.GetStrategyEmojis(strategy));
                        
                        // Exactly one entry ends up IsActive: the one whose Id equals the chosen
                        // theme.
                        foreach (var s in _strategies)
                        {
                            s.IsActive = s.Id == strategy.Id;
                        }

                        // If the theme just activated is also open in the editor, its "use this"
                        // button has nothing left to do and is hidden.
                        if (_editingStrategy != null && _editingStrategy.Id == strategy.Id)
                        {
                            UseThisStrategyButton.Visibility = Visibility.Collapsed;
                        }
                        
                        // 如果之前是物理模式，切服时立即清场
                        if (previousStrategy?.EffectType == EmojiEffect.EffectType.PhysicsPile)
                        {
                            // The clear is keyed on the previous theme's effect, so piled emojis
                            // from a physics theme are removed when switching away from it.
                            PhysicsPileManager.Instance.QuickClear();
                        }
                        
                        // 异步预加载当前策略的所有 GIF (缝线)
                        var items = await Task.Run(() => _strategyService.GetStrategyEmojiItems(strategy));
                        // The GIF preload is skipped for a null or empty item list.
                        if (items != null && items.Count > 0) {
                            await ImageLibraryService.Instance.PreloadGifsAsync(items, false);
                        }

                        // After the awaits, execution is back on the UI thread, so this Invoke
                        // runs the success box synchronously.
                        Dispatcher.Invoke(() =>
                        {
                            CuteMessageBox.Success(this, "已切换到此主题！", "成功");
                        });
                    }
                    finally
                    {
                        ShowLoadingIndicator(false);
                    }
                }
            }
        }

        /// <summary>
        /// Marshals onto the UI thread so it can be called from any thread. While shown, the whole
        /// theme list is disabled and the wait cursor is set; hiding reverses both.
        /// </summary>
        private void ShowLoadingIndicator(bool show)
        {
            Dispatcher.Invoke(() =>
            {
                if (show)
                {
                    StrategyListPanel.IsEnabled = false;
                    Cursor = System.Windows.Input.Cursors.Wait;
                }
                else
                {
                    StrategyListPanel.IsEnabled = true;
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            });
        }

        /// <summary>
        /// Deletes the theme named by the menu item's Tag. Deletion is refused when only one theme
        /// remains, and it needs a confirmation.
        /// </summary>
        private void ContextMenu_DeleteStrategy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is string strategyId)
            {
                var strategy = _strategies.FirstOrDefault(s => s.Id == strategyId);
                if (strategy == null) return;

                if (_strategies.Count <= 1)
                {
                    CuteMessageBox.Show(this, "至少需要保留一个主题", "提示", CuteMessageType.Info);
                    return;
                }

                var result = CuteMessageBox.Confirm(this, "确定要删除这个主题吗？", "确认删除");

                // Local state changes only if the service reports success. The active theme is
                // then re-read from the service, because the deleted theme may have been the
                // active one.
                if (result && _strategyService.DeleteStrategy(strategy.Id))
                {
                    _currentStrategy = _strategyService.GetActiveStrategy();
                    _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                    _currentEmojis = _strategyService.GetStrategyEmojis(_currentStrategy);
                    _strategies.Remove(strategy);
                    
                    foreach (var s in _strategies)
                    {
                        s.IsActive = s.Id == _currentStrategy.Id;
                    }

                    // If the deleted theme was open in the editor, the editor is closed, the
                    // welcome panel is shown and the preview stops, so no panel refers to a
                    // removed theme.
                    if (_editingStrategy != null && _editingStrategy.Id == strategy.Id)
                    {
                        _editingStrategy.IsEditing = false;
                        _editingStrategy = null;
                        StrategyEditPanel.Visibility = Visibility.Collapsed;
                        WelcomePanel.Visibility = Visibility.Visible;
                        
                        StopPreview();
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unsaved theme with default content. It is not added to the service or to
        /// _strategies until SaveStrategyButton_Click runs with _isNewStrategy set.
        /// </summary>
        private void NewStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            var newStrategy = new EmojiStrategy
            {
                Name = "新主题",
                Icon = "✨",
                EffectType = EmojiEffect.EffectType.Pop,
                PlatformEmojis = new List<string> { "🎉", "✨", "💖" },
                PlatformFolderName = "Windows"
            };
            OpenStrategyEditPanel(newStrategy, true);
        }

        /// <summary>
        /// Fills the editor from a theme in two deferred passes. The Loaded-priority pass copies
        /// values into the controls. The later Background-priority pass selects the effect card and
        /// applies the render style to the preview. Setting the flag before either pass means
        /// control events raised in between are ignored by MarkAsChanged.
        /// </summary>
        private void OpenStrategyEditPanel(EmojiStrategy strategy, bool isNew)
        {
            // 【关键】在所有操作之前设置标志位，确保相关的事件处理程序能够忽略
            _isLoadingStrategy = true;

            // 将 UI 更新操作延迟到下一帧，让左侧列表的“点击波纹”先渲染完成
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // 更新选中状态
                foreach (var s in _strategies)
                {
                    // Only the theme being opened keeps IsEditing set, so the list highlights a
                    // single entry.
                    s.IsEditing = false;
                }
                strategy.IsEditing = true;
                _editingStrategy = strategy;
                _isNewStrategy = isNew;

                // 通知左侧列表刷新高亮状态
                StrategyListPanel.Items.Refresh();

                // 切换右侧可视面板
                StrategyPanel.Visibility = Visibility.Visible;
                AppSettingsPanel.Visibility = Visibility.Collapsed;
                MoreSettingsPanel.Visibility = Visibility.Collapsed;
                WelcomePanel.Visibility = Visibility.Collapsed;
                StrategyEditPanel.Visibility = Visibility.Visible;

                // 重置编辑区内滚动条到顶部
                StrategyEditScrollViewer?.ScrollToTop();

                EditStrategyTitle.Text = isNew ? "新建主题" : "编辑主题";
                EditStrategyIcon.Text = isNew ? "✨" : "✏️";
                EditStrategyNameDisplay.Text = isNew ? "" : "当前选中：" + strategy.Name;

                // 批量赋值（先取消绑定事件以避免由于赋值引起的自动设为未保存状态）
                StrategyNameTextBox.TextChanged -= StrategyInput_Changed;
                // Detaching the text handlers means the assignments below raise no change marks.
                // It also means StrategyIconPreview must be set by hand, since its handler will
                // not run.
                StrategyIconTextBox.TextChanged -= StrategyIconTextBox_TextChanged;
                
                StrategyNameTextBox.Text = strategy.Name;
                StrategyIconTextBox.Text = strategy.Icon;
                StrategyIconPreview.Text = strategy.Icon;
                IntensitySlider.Value = strategy.Intensity;
                
                _currentContentMode = strategy.ContentMode;
                
                // 从策略加载编辑中的项目
                if (strategy.EmojiItems != null && strategy.EmojiItems.Count > 0)
                {
                    // The editor works on a copy of the item list, so removing or adding images
                    // changes the theme only when Save writes the list back.
                    _currentEditingItems = new List<EmojiItem>(strategy.EmojiItems);
                }
                else
                {
                    _currentEditingItems = new List<EmojiItem>();
                }

                // 刷新图片列表显示
                RefreshSelectedImagesDisplay();

                _currentPlatformFolder = strategy.PlatformFolderName;
                LoadPlatformFilterButtons();
                LoadPlatformEmojiContent(strategy.PlatformEmojis);

                // 字号滑块父级绑定保护，防止重复挂载
                FontSizeMinSlider.ValueChanged -= FontSizeMinSlider_ValueChanged;
                // With the slider handlers detached, the min/max clamping does not run while
                // loading. For example, loading min 30 while the old max is 20 does not push max
                // to 30 before max gets its own stored value. The value labels are therefore
                // written directly.
                FontSizeMaxSlider.ValueChanged -= FontSizeMaxSlider_ValueChanged;
                ImageSizeMinSlider.ValueChanged -= ImageSizeMinSlider_ValueChanged;
                ImageSizeMaxSlider.ValueChanged -= ImageSizeMaxSlider_ValueChanged;

                FontSizeMinSlider.Value = strategy.FontSizeMin;
                FontSizeMaxSlider.Value = strategy.FontSizeMax;
                FontSizeMinValueText.Text = $"{(int)strategy.FontSizeMin}";
                FontSizeMaxValueText.Text = $"{(int)strategy.FontSizeMax}";

                ImageSizeMinSlider.Value = strategy.ImageSizeMin;
                ImageSizeMaxSlider.Value = strategy.ImageSizeMax;
                ImageSizeMinValueText.Text = $"{(int)strategy.ImageSizeMin}";
                ImageSizeMaxValueText.Text = $"{(int)strategy.ImageSizeMax}";

                FontSizeMinSlider.ValueChanged += FontSizeMinSlider_ValueChanged;
                FontSizeMaxSlider.ValueChanged += FontSizeMaxSlider_ValueChanged;
                ImageSizeMinSlider.ValueChanged += ImageSizeMinSlider_ValueChanged;
                ImageSizeMaxSlider.ValueChanged += ImageSizeMaxSlider_ValueChanged;

                // Delete is hidden for an unsaved new theme, and "use this" is hidden both for new
                // themes and for the already active one.
                DeleteStrategyButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
                ResetStrategyButton.Visibility = Visibility.Collapsed;
                UseThisStrategyButton.Visibility = (isNew || strategy.IsActive) ? Visibility.Collapsed : Visibility.Visible;

                // The editor starts clean. This is set after the controls are filled, so any marks
                // raised while filling are discarded.
                _hasUnsavedChanges = false;
                UpdateSaveButtonState();
                
                // 恢复事件绑定
                StrategyNameTextBox.TextChanged += StrategyInput_Changed;
                StrategyIconTextBox.TextChanged += StrategyIconTextBox_TextChanged;

                // 强制接管主循环，推迟复选框设置，避开布局未挂载时的联动
                _isLoadingStrategy = true;
                // 加载并设置渲染特效选中状态
                if (!string.IsNullOrEmpty(strategy.RenderStyleId))
                {
                    // A stored style Id that matches no known style falls back to the service's
                    // current style, the same as when no Id is stored.
                    var styleForStrategy = EmojiRenderStyleService.Instance.AllStyles.FirstOrDefault(s => s.Id == strategy.RenderStyleId);
                    if (styleForStrategy != null)
                    {
                        EmojiRenderStyleComboBox.SelectedItem = styleForStrategy;
                    }
                    else
                    {
                        EmojiRenderStyleComboBox.SelectedItem = EmojiRenderStyleService.Instance.CurrentStyle;
                    }
                }
                else
                {
                    EmojiRenderStyleComboBox.SelectedItem = EmojiRenderStyleService.Instance.CurrentStyle;
                }
                // The flag is cleared here too, so controls changed after this pass and before the
                // Background-priority pass will already count as user edits.
                _isLoadingStrategy = false;
            }), System.Windows.Threading.DispatcherPriority.Loaded); // 提高优先级，让刷新在布局挂载后进行

            // 彻底推迟预览触发与图片素材联动，直到面板挂载动画开始让出主线程！
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs after the Loaded pass, so the flag is cleared even if that pass is still
                // pending. SelectEffectCard and the preview work therefore run as ordinary
                // interaction.
                _isLoadingStrategy = false; // 开漏事件，此时 heavy UI 线程将顺畅推进预览动画
                SelectEffectCard(strategy.EffectType);
                if (EmojiRenderStyleComboBox.SelectedItem is EmojiRenderStyle editStrategyRenderStyle)
                {
                    ApplyRenderStyleToPreview(editStrategyRenderStyle);
                }
            }), System.Windows.Threading.DispatcherPriority.Background); // 较低优先级，在布局加载之后再执行昂贵的预览
        }

        /// <summary>
        /// Writes the editor's controls back into _editingStrategy, then adds it through the
        /// service if it is new or updates it otherwise. If it is the active theme, the live state
        /// is refreshed as well.
        /// </summary>
        private void SaveStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            var imageItems = _currentEditingItems.Where(item => item.Type == EmojiItemType.Image).ToList();
            // Each non-blank line is one emoji. For example, "🎉\r\n  \r\n✨" splits into "🎉", "  "
            // and "✨"; the whitespace filter drops "  ", leaving 2 entries. Surrounding spaces on
            // a kept line are not trimmed.
            var emojis = PlatformEmojiTextBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            // Built-in themes may be saved with no content; custom themes need at least one emoji
            // or image.
            if (emojis.Count == 0 && imageItems.Count == 0 && !_editingStrategy.IsBuiltIn)
            {
                CuteMessageBox.Warning(this, "请至少添加一个Emoji或图片", "提示");
                return;
            }

            _editingStrategy.PlatformEmojis = new List<string>(emojis);
            _editingStrategy.PlatformFolderName = _currentPlatformFolder;
            // Only Image-type items from the editing list are stored in EmojiItems.
            _editingStrategy.EmojiItems = new List<EmojiItem>(imageItems);
            
            // 如果图标为空，使用Emoji或图片的第一个作为图标
            var icon = StrategyIconTextBox.Text.Trim();
            // Icon fallback order: the trimmed icon text, then the first emoji line, then an image
            // marker if only images exist, and finally the default sparkle.
            if (!string.IsNullOrEmpty(icon))
            {
                _editingStrategy.Icon = icon;
            }
            else if (emojis.Count > 0)
            {
                _editingStrategy.Icon = emojis[0];
            }
            else if (imageItems.Count > 0)
            {
                _editingStrategy.Icon = "🖼️";
            }
            else
            {
                _editingStrategy.Icon = "✨";
            }
            
            _editingStrategy.Name = StrategyNameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(_editingStrategy.Name))
            {
                _editingStrategy.Name = "未命名主题";
            }

            _editingStrategy.EffectType = GetSelectedEffectType();
            _editingStrategy.Intensity = IntensitySlider.Value;
            _editingStrategy.FontSizeMin = FontSizeMinSlider.Value;
            _editingStrategy.FontSizeMax = FontSizeMaxSlider.Value;
            _editingStrategy.ImageSizeMin = ImageSizeMinSlider.Value;
            _editingStrategy.ImageSizeMax = ImageSizeMaxSlider.Value;
            
            // 保存选中的表情渲染特效
            if (EmojiRenderStyleComboBox.SelectedItem is EmojiRenderStyle styleForSave)
            {
                _editingStrategy.RenderStyleId = styleForSave.Id;
            }

            if (_isNewStrategy)
            {
                // A new theme is registered with the service and appended to the local list. The
                // flag is cleared so a second save updates it instead of adding a duplicate.
                _strategyService.AddStrategy(_editingStrategy);
                _strategies.Add(_editingStrategy);
                _isNewStrategy = false;
                
                // 保存后更新UI状态
                EditStrategyTitle.Text = "编辑主题";
                EditStrategyIcon.Text = "✏️";
                EditStrategyNameDisplay.Text = "当前选中：" + _editingStrategy.Name;
                DeleteStrategyButton.Visibility = Visibility.Visible;
                // Once saved, the theme can be deleted or activated, so both buttons are shown.
                UseThisStrategyButton.Visibility = Visibility.Visible;
            }
            else
            {
                _strategyService.UpdateStrategy(_editingStrategy);
            }
            
            // 如果编辑的是当前正在使用的主题，立即更新
            if (_currentStrategy.Id == _editingStrategy.Id)
            {
                _currentStrategy = _editingStrategy;
                _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                _currentEmojis = _strategyService.GetStrategyEmojis(_editingStrategy);
                
                // 同时应用该策略绑定的渲染特效
                if (!string.IsNullOrEmpty(_editingStrategy.RenderStyleId))
                {
                    // The theme's stored render style becomes the service's current style only
                    // when the Id resolves to a known style.
                    var bindingStyle = EmojiRenderStyleService.Instance.GetStyleById(_editingStrategy.RenderStyleId);
                    if (bindingStyle != null)
                    {
                        EmojiRenderStyleService.Instance.CurrentStyle = bindingStyle;
                    }
                }
                
                foreach (var s in _strategies)
                {
                    s.IsActive = s.Id == _editingStrategy.Id;
                }
            }

            _hasUnsavedChanges = false;
            UpdateSaveButtonState();
            CuteMessageBox.Success(this, "保存成功！", "成功");
        }

        /// <summary>
        /// Deletes the theme open in the editor with the same rules as the context-menu delete: at
        /// least two themes must exist, the user must confirm, and the service must report success.
        /// Afterwards the editor always closes.
        /// </summary>
        private void DeleteStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStrategy == null) return;

            if (_strategies.Count <= 1)
            {
                CuteMessageBox.Show(this, "至少需要保留一个主题", "提示", CuteMessageType.Info);
                return;
            }

            var result = CuteMessageBox.Confirm(this, "确定要删除这个主题吗？", "确认删除");

            if (result && _strategyService.DeleteStrategy(_editingStrategy.Id))
            {
                _currentStrategy = _strategyService.GetActiveStrategy();
                _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                _currentEmojis = _strategyService.GetStrategyEmojis(_currentStrategy);
                _strategies.Remove(_editingStrategy);
                
                // 更新剩余项目
                foreach (var s in _strategies)
                {
                    s.IsActive = s.Id == _currentStrategy.Id;
                }

                if (_editingStrategy != null)
                {
                    _editingStrategy.IsEditing = false;
                    _editingStrategy = null;
                }

                StrategyEditPanel.Visibility = Visibility.Collapsed;
                WelcomePanel.Visibility = Visibility.Visible;

                // 停止预览
                StopPreview();
            }
        }

        private void ResetStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            // Only built-in themes can be reset, and only after confirmation.
            if (_editingStrategy == null || !_editingStrategy.IsBuiltIn) return;

            var result = CuteMessageBox.Confirm(this, 
                "确定要重置此内置主题吗？\n\n重置后将恢复为默认参数。",
                "确认重置");

            if (result)
            {
                _strategyService.ResetBuiltInStrategy(_editingStrategy.Id);
                // After reloading the list, the theme is looked up again by Id and the editor
                // reopens on that entry. This keeps the editor bound to the instance now held in
                // _strategies rather than the one in _editingStrategy.
                LoadStrategies();
                
                if (_currentStrategy.Id == _editingStrategy.Id)
                {
                    _currentStrategy = _strategyService.GetActiveStrategy();
                    _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                    _currentEmojis = _strategyService.GetStrategyEmojis(_currentStrategy);
                }
                
                var updated = _strategies.FirstOrDefault(s => s.Id == _editingStrategy.Id);
                if (updated != null)
                {
                    OpenStrategyEditPanel(updated, false);
                    CuteMessageBox.Success(this, "已重置为默认状态！", "成功");
                }
            }
        }

        /// <summary>
        /// Rebuilds the list's ItemsSource from _strategies according to the checked filter.
        /// Built-in is tested first, then custom, otherwise all themes are shown. It returns early
        /// while _strategies is still null.
        /// </summary>
        private void FilterButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_strategies == null) return;
            List<EmojiStrategy> filtered;
            
            if (FilterBuiltIn.IsChecked == true)
            {
                filtered = _strategies.Where(s => s.IsBuiltIn).ToList();
            }
            else if (FilterCustom.IsChecked == true)
            {
                filtered = _strategies.Where(s => !s.IsBuiltIn).ToList();
            }
            else
            {
                filtered = _strategies.ToList();
            }
            
            // The ItemsSource is a separate collection built from a filtered copy. Later Add or
            // Remove calls on _strategies do not change what is shown until this handler runs
            // again.
            StrategyListPanel.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<EmojiStrategy>(filtered);
        }

        /// <summary>
        /// Activates the theme open in the editor. It updates the same state as the context-menu
        /// path, but runs synchronously.
        /// </summary>
        private void UseThisStrategyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStrategy != null)
            {
                var previousStrategy = _currentStrategy; // 保存切换前的策略
                _strategyService.SetActiveStrategy(_editingStrategy.Id);
                _currentStrategy = _editingStrategy;
                _currentPlatformFolder = _currentStrategy.PlatformFolderName;
                _currentEmojis = _strategyService.GetStrategyEmojis(_editingStrategy);
                
                // 更新所有策略的激活状态
                foreach (var s in _strategies)
                {
                    s.IsActive = s.Id == _editingStrategy.Id;
                }
                
                UseThisStrategyButton.Visibility = Visibility.Collapsed;
                
                // As with the context-menu switch, physics-pile objects are cleared when leaving a
                // PhysicsPile theme.
                if (previousStrategy?.EffectType == EmojiEffect.EffectType.PhysicsPile)
                {
                    EmojiTyping.Core.Effects.PhysicsPileManager.Instance.QuickClear();
                }
                
                // 立即触发慢动作异步预加载本轮全部 GIF 装配
                var items = _strategyService.GetStrategyEmojiItems(_editingStrategy);
                if (items != null && items.Count > 0)
                {
                    // The preload task is not awaited, so the success message appears without
                    // waiting for the GIFs.
                    ImageLibraryService.Instance.PreloadGifsAsync(items, true);
                }

                CuteMessageBox.Success(this, "已切换到此主题！", "成功");
            }
        }

        private void StrategyInput_Changed(object sender, TextChangedEventArgs e)
        {
            MarkAsChanged();
        }

        /// <summary>
        /// Mirrors the icon text into the preview, falling back to the sparkle when the box is
        /// empty, and marks the theme as changed.
        /// </summary>
        private void StrategyIconTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var icon = StrategyIconTextBox.Text;
            if (!string.IsNullOrEmpty(icon))
            {
                StrategyIconPreview.Text = icon;
            }
            else
            {
                StrategyIconPreview.Text = "✨";
            }
            MarkAsChanged();
        }

        /// <summary>
        /// Edits count only when a theme is open and no load is in progress. This gate lets loading
        /// code set controls without enabling the save button.
        /// </summary>
        private void MarkAsChanged()
        {
            if (_editingStrategy != null && !_isLoadingStrategy)
            {
                _hasUnsavedChanges = true;
                UpdateSaveButtonState();
            }
        }

        /// <summary>
        /// The null checks let the handler run while the named controls are not yet assigned.
        /// Raising min above max drags max up with it: min 40 with max 30 sets max to 40, and the
        /// max handler then sees 40 is not below 40, so the two handlers do not loop.
        /// </summary>
        private void FontSizeMinSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FontSizeMinValueText != null)
                FontSizeMinValueText.Text = $"{(int)e.NewValue}";
            
            // 确保最小值不大于最大值
            if (FontSizeMaxSlider != null && e.NewValue > FontSizeMaxSlider.Value)
            {
                FontSizeMaxSlider.Value = e.NewValue;
            }
            
            if (!_isLoadingStrategy) MarkAsChanged();
        }

        /// <summary>
        /// Lowering max below min drags min down to the same value, which keeps FontSizeMin at or
        /// below FontSizeMax when the theme is saved.
        /// </summary>
        private void FontSizeMaxSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FontSizeMaxValueText != null)
                FontSizeMaxValueText.Text = $"{(int)e.NewValue}";
            
            // 确保最大值不小于最小值
            if (FontSizeMinSlider != null && e.NewValue < FontSizeMinSlider.Value)
            {
                FontSizeMinSlider.Value = e.NewValue;
            }
            
            if (!_isLoadingStrategy) MarkAsChanged();
        }
    }
}
