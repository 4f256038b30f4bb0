/*
 * Turns global key presses into emoji effects at the text caret, runs the looping preview
 * animation, keeps the effect-card radio buttons in sync with a strategy, switches between the
 * settings pages, and feeds pinyin input into emotion detection. KeyboardHook_KeyDown filters each
 * key, records the caret and queues a KeyEventData. ProcessKeyEventQueue drains that queue on the
 * dispatcher and calls ShowEmojiEffect, which derives an emoji count from the strategy intensity
 * and hands pooled effects to the overlay window. While the preview popup is open, each finished
 * preview storyboard removes the oldest preview emoji and starts the next one. The flags
 * _isLoadingStrategy and _isSelectingEffectCard stop programmatic changes from calling
 * MarkAsChanged, and _lastCaretPosition is shared between key handling and emotion effects.
 */
using System.Windows;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Common;
using EmojiTyping.Core.Hooks;
using EmojiTyping.Models;
using EmojiTyping.Core.Effects;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.IO;
using DColor = System.Drawing.Color;
using EffectType = EmojiTyping.Core.Effects.EmojiEffect.EffectType;

namespace EmojiTyping
{
    /// <summary>
    /// MainWindow 的策略管理部分
    /// 包含预览动画、效果卡片管理、按键处理、Emoji效果与页面切换等
    /// </summary>
    public partial class MainWindow
    {
        #region 预览动画

        /// <summary>
        /// 创建全屏弹幕预览动画
        /// 动画的起点和终点都在Canvas外部，确保表情符号不会驻留
        /// </summary>
        private void CreateFullScreenDanmakuPreviewAnimation(string emoji)
        {
            // Any failure while building the animation is swallowed, so a failed preview simply
            // shows no emoji.
            try
            {
                var emojiText = new Emoji.Wpf.TextBlock
                {
                    Text = emoji,
                    FontSize = PREVIEW_EMOJI_SIZE
                };
                // Centering the origin makes the ScaleTransform in the group scale around the
                // glyph's middle rather than its top-left corner.
                emojiText.RenderTransformOrigin = new Point(0.5, 0.5);

                double canvasWidth = _previewCanvas!.Width;
                double canvasHeight = _previewCanvas.Height;
                // Keeps the emoji's top edge inside the canvas: with a canvas height of 200 and a
                // size of 48, randomY falls in [0, 152).
                double randomY = _random!.NextDouble() * (canvasHeight - PREVIEW_EMOJI_SIZE);

                Canvas.SetTop(emojiText, randomY);
                // Left stays at 0, and all horizontal motion comes from the animated
                // TranslateTransform.X, so the From/To values below are absolute canvas positions.
                Canvas.SetLeft(emojiText, 0);

                _previewCanvas.Children.Add(emojiText);
                // Emojis are tracked in creation order, and OnPreviewAnimationCompleted always
                // removes index 0, so this list behaves as a FIFO.
                _previewEmojiTexts!.Add(emojiText);

                // The order of the children matters: the animation's property path addresses
                // Children[1], so the TranslateTransform must stay second, after the
                // ScaleTransform.
                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(new ScaleTransform(1, 1));
                transformGroup.Children.Add(new TranslateTransform());
                emojiText.RenderTransform = transformGroup;

                var storyboard = new Storyboard();

                // Each emoji picks a random direction, left-to-right or right-to-left, with even
                // odds.
                bool fromLeft = _random.Next(2) == 0;

                double margin = 60;
                // Both ends lie 60 px outside the canvas. On a 400 px wide canvas, a left-to-right
                // run goes from -60 to 460, so the emoji enters and leaves fully off-screen.
                double startX = fromLeft ? -margin : canvasWidth + margin;
                double endX = fromLeft ? canvasWidth + margin : -margin;

                // 计算动画持续时间：(画布宽度 + 2*margin) / 速度
                double animationDistance = canvasWidth + 2 * margin;
                // The duration is the distance divided by the speed, which keeps the on-screen
                // speed the same for any canvas width. A width of 400 gives a distance of 520, and
                // at a speed of 200 that lasts 2.6 s.
                double animationDuration = animationDistance / EmojiTyping.Core.Constants.AnimationConstants.FULLSCREEN_DANMAKU_SPEED;

                // A null easing gives linear motion, which the distance/speed duration assumes.
                var translateXAnimation = new DoubleAnimation
                {
                    From = startX,
                    To = endX,
                    Duration = TimeSpan.FromSeconds(animationDuration),
                    EasingFunction = null
                };
                Storyboard.SetTarget(translateXAnimation, emojiText);
                // The path walks RenderTransform, then the TransformGroup's second child, then its
                // X property, matching the group built above.
                Storyboard.SetTargetProperty(
                    translateXAnimation,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

                var opacityAnimation = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(animationDuration)
                };
                // Opacity fades in over the first 10% of the run, holds at 1, then fades out over
                // the last 10%, so the entry and exit off-canvas are also hidden.
                opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.1)));
                opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.9)));
                opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                Storyboard.SetTarget(opacityAnimation, emojiText);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(UIElement.OpacityProperty));

                storyboard.Children.Add(translateXAnimation);
                storyboard.Children.Add(opacityAnimation);

                // The Completed handler is what chains the preview loop; without it, only one
                // emoji would cross the canvas.
                storyboard.Completed += OnPreviewAnimationCompleted;

                // The storyboard joins _currentPreviewStoryboards before Begin. Nothing in this
                // method removes it from that list.
                _currentPreviewStoryboards!.Add(storyboard);
                storyboard.Begin();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 预览动画完成事件处理
        /// </summary>
        private void OnPreviewAnimationCompleted(object? sender, EventArgs e)
        {
            try
            {
                // The chain continues only while the popup is open. Closing the popup lets the
                // running animations finish and then stops the loop.
                if (_previewPopup != null && _previewPopup.IsOpen)
                {
                    // The cleanup and the next animation are queued on the dispatcher instead of
                    // running inside the Completed callback.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // 清理当前动画的Emoji
                            if (_previewEmojiTexts!.Count > 0)
                            {
                                // This removes the oldest tracked emoji, not one looked up from
                                // sender. It matches the finished storyboard only while animations
                                // complete in the order they started.
                                var emojiToRemove = _previewEmojiTexts[0];
                                if (_previewCanvas!.Children.Contains(emojiToRemove))
                                {
                                    _previewCanvas.Children.Remove(emojiToRemove);
                                }
                                _previewEmojiTexts.RemoveAt(0);
                            }

                            // 创建下一个Emoji动画
                            var emojis = new[] { "🎉", "✨", "💖", "🌟", "💛" };
                            // The index cycles through the five emojis: from 4 it wraps to 0.
                            _previewEmojiIndex = (_previewEmojiIndex + 1) % emojis.Length;
                            // The next emoji uses the current preview effect type, so changing
                            // _currentPreviewEffect takes effect from the next cycle on.
                            CreateAndStartEmojiAnimation(emojis[_previewEmojiIndex], _currentPreviewEffect);
                        }
                        catch (Exception)
                        {
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 预览动画定时器事件
        /// </summary>
        private void PreviewAnimationTimer_Tick(object? sender, EventArgs e)
        {
        }

        #endregion

        #region 效果卡片管理

        /// <summary>
        /// A card change counts as a user edit only when the edit panel is visible, no strategy is
        /// being loaded, and SelectEffectCard is not setting the cards itself.
        /// </summary>
        private void EffectCard_Checked(object sender, RoutedEventArgs e)
        {
            if (StrategyEditPanel!.Visibility == Visibility.Visible && !_isLoadingStrategy && !_isSelectingEffectCard)
            {
                MarkAsChanged();
            }
        }

        /// <summary>
        /// 根据效果类型选择对应的卡片
        /// </summary>
        private void SelectEffectCard(EffectType effectType)
        {
            try
            {
                // The enum is compared as an int against each card's RadioButton.Tag.
                var effectTypeInt = (int)effectType;

                // 检查ItemsControl是否已被渲染
                if (EffectCardsPanel!.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                {
                    // 如果尚未渲染，异步尝试
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Retries at Background priority until the containers exist. There is no
                        // retry limit, so this keeps rescheduling while generation is pending.
                        SelectEffectCard(effectType);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                    // Returns before raising _isSelectingEffectCard, so a deferred attempt leaves
                    // the flag untouched.
                    return;
                }

                // 标记正在自动选择，防止Checked事件触发MarkAsChanged
                _isSelectingEffectCard = true;

                // Every card is visited, so exactly the card whose tag matches is checked and all
                // the others are cleared.
                foreach (var item in EffectCardsPanel!.Items)
                {
                    var container = EffectCardsPanel.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
                    if (container != null)
                    {
                        // Takes the first RadioButton found depth-first inside the item's
                        // ContentPresenter.
                        var radioButton = FindVisualChild<RadioButton>(container);
                        if (radioButton != null && radioButton.Tag != null)
                        {
                            // A tag that cannot be converted to an int throws here. The catch
                            // below swallows it and still resets the flag.
                            var tagValue = Convert.ToInt32(radioButton.Tag);
                            var shouldBeChecked = tagValue == effectTypeInt;

                            // Writing only when the state differs avoids raising Checked/Unchecked
                            // for cards that already match.
                            if (radioButton.IsChecked != shouldBeChecked)
                            {
                                radioButton.IsChecked = shouldBeChecked;
                            }
                        }
                    }
                    else
                    {
                        // One missing container restarts the whole selection later. Cards already
                        // updated in this pass keep their new state.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SelectEffectCard(effectType);
                        }), System.Windows.Threading.DispatcherPriority.Background);
                        // The flag is cleared before returning, so EffectCard_Checked treats
                        // changes as user edits until the retry raises it again.
                        _isSelectingEffectCard = false;
                        return;
                    }
                }

                // Cleared only after all the cards are set, so every Checked event fired during
                // the loop is ignored by EffectCard_Checked.
                _isSelectingEffectCard = false;
            }
            catch (Exception)
            {
                _isSelectingEffectCard = false;
            }
        }

        /// <summary>
        /// 获取当前选中的效果类型
        /// </summary>
        private EffectType GetSelectedEffectType()
        {
            try
            {
                // Returns the tag of the first checked card, in item order.
                foreach (var item in EffectCardsPanel!.Items)
                {
                    var container = EffectCardsPanel.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
                    if (container != null)
                    {
                        var radioButton = FindVisualChild<RadioButton>(container);
                        if (radioButton != null && radioButton.IsChecked == true && radioButton.Tag != null)
                        {
                            return (EffectType)Convert.ToInt32(radioButton.Tag);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Falls back to Pop when no card is checked, no container has been generated yet, or
            // the lookup throws.
            return EffectType.Pop;
        }

        private void IntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IntensityValueText != null)
            {
                // F0 rounds to a whole number: a value of 150.4 shows as "150%".
                IntensityValueText.Text = $"{IntensitySlider.Value:F0}%";
            }

            // Equal old and new values are ignored, so re-setting the same value does not mark the
            // strategy as changed.
            if (e.OldValue != e.NewValue && StrategyEditPanel!.Visibility == Visibility.Visible && !_isLoadingStrategy)
            {
                MarkAsChanged();
            }
        }

        /// <summary>
        /// Left/Right move the slider by exactly 1, clamped to its range. At Maximum, Right leaves
        /// the value unchanged.
        /// </summary>
        private void IntensitySlider_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            // 处理左右方向键，实现以1为步长的离散变化
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                double newValue = IntensitySlider!.Value;
                
                if (e.Key == Key.Left)
                {
                    // 左方向键：减1，不低于最小值
                    newValue = Math.Max(IntensitySlider.Minimum, IntensitySlider.Value - 1);
                }
                else if (e.Key == Key.Right)
                {
                    // 右方向键：加1，不超过最大值
                    newValue = Math.Min(IntensitySlider.Maximum, IntensitySlider.Value + 1);
                }
                
                // Setting Value raises IntensitySlider_ValueChanged, which updates the label and
                // may call MarkAsChanged.
                IntensitySlider.Value = newValue;
                // Marking the event handled stops the slider's own arrow-key step from applying on
                // top of this one.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested, then its subtree is searched before
        /// the next sibling. Returns the first match, or null.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                    return result;

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        /// <summary>
        /// Uses the same depth-first, pre-order traversal as FindVisualChild and returns the first
        /// match, or null.
        /// </summary>
        private T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                    return result;

                var descendant = FindChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        #endregion

        #region 按键处理

        /// <summary>
        /// 键盘按下事件处理
        /// </summary>
        private void KeyboardHook_KeyDown(object? sender, KeyboardHookEventArgs e)
        {
            // Filters run cheapest first: system keys, hotkey combinations, disabled keys, then
            // disabled foreground processes. Any exception drops the key silently.
            try
            {
                if (e.IsSystemKey)
                    return;

                if (e.IsHotkeyCombination())
                    return;

                if (!_appConfigService!.IsKeyEnabled(e.KeyCode))
                    return;

                // An empty name comes back when the foreground window or its process cannot be
                // resolved. IsProcessEnabled decides what that means.
                var processName = GetForegroundProcessName();
                if (!_appConfigService.IsProcessEnabled(processName))
                    return;

                var caretPosition = _caretPositionService!.GetCaretPosition();
                // Negative coordinates mean no caret was found, and such keys produce no effect.
                if (caretPosition.X < 0 || caretPosition.Y < 0)
                    return;

                // Stored so that OnPinyinSegmentComplete can place emotion emojis where the last
                // accepted key was typed.
                _lastCaretPosition = caretPosition;

                // Emotion input is collected before queueing and runs for every accepted key,
                // whether or not an effect appears later.
                ProcessEmotionDetection(e);

                // Non-printable keys get KeyChar '\0'.
                var eventData = new KeyEventData
                {
                    KeyCode = e.KeyCode,
                    IsPrintable = e.IsPrintableChar(),
                    KeyChar = e.IsPrintableChar() ? e.GetChar() : '\0',
                    CaretPosition = caretPosition
                };

                // Effects are not shown here. The event is queued and drawn later by
                // ProcessKeyEventQueue on the dispatcher.
                _keyEventQueue.Enqueue(eventData);

                // The flag ensures at most one drain is scheduled. Keys queued while it is pending
                // are picked up by that same drain.
                if (!_isProcessingQueue)
                {
                    _isProcessingQueue = true;
                    // Input priority lets the drain run ahead of background work.
                    Dispatcher.InvokeAsync(ProcessKeyEventQueue, System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 处理情感检测输入
        /// </summary>
        private void ProcessEmotionDetection(KeyboardHookEventArgs e)
        {
            // A null service counts as disabled, because null != true.
            if (_appConfigService?.GetEmotionDetectionEnabled() != true)
                return;

            if (e.IsPrintableChar())
            {
                char c = e.GetChar();
                // Characters reach the segmenter only while IsImeActive reports the simplified
                // Chinese layout.
                if (c != '\0' && IsImeActive())
                {
                    _pinyinSegmenter?.AddChar(c);
                }
            }
            else if (e.KeyCode == (uint)KeyCode.VK_BACK || e.KeyCode == (uint)KeyCode.VK_DELETE)
            {
                // Backspace and Delete remove a character from the segmenter only under the same
                // layout check, keeping its buffer aligned with what was typed.
                if (IsImeActive())
                {
                    _pinyinSegmenter?.DeleteChar();
                }
            }
        }

        /// <summary>
        /// 处理按键事件队列
        /// </summary>
        private void ProcessKeyEventQueue()
        {
            try
            {
                // Drains until the queue is empty, so a single scheduled call handles a whole
                // burst of keys.
                while (_keyEventQueue.TryDequeue(out var item))
                {
                    try
                    {
                        // The caret is checked again here, although KeyboardHook_KeyDown already
                        // filters negative positions.
                        if (item.CaretPosition.X >= 0 && item.CaretPosition.Y >= 0)
                        {
                            ShowEmojiEffect(item.CaretPosition);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // The finally block always clears the flag, even after an unexpected exception, so
                // the next key can schedule a new drain.
                _isProcessingQueue = false;
            }
        }

        /// <summary>
        /// 键盘抬起事件处理
        /// </summary>
        private void KeyboardHook_KeyUp(object? sender, KeyboardHookEventArgs e)
        {
        }

        #endregion

        #region Emoji 效果

        /// <summary>
        /// 显示 Emoji 效果
        /// </summary>
        private void ShowEmojiEffect(Point caretPosition)
        {
            try
            {
                if (caretPosition.X < 0 || caretPosition.Y < 0)
                    return;

                // Without a strategy, the intensity defaults to 100, which gives exactly one emoji
                // per key.
                double intensity = _currentStrategy?.Intensity ?? 100;

                // Intensity is clamped to 10..500 before the count is derived.
                if (intensity < 10)
                    intensity = 10;
                else if (intensity > 500)
                    intensity = 500;

                // The hundreds give a guaranteed count, and the remainder becomes the chance of
                // one extra emoji. At 250: 2 emojis plus a 50% chance of a third. At 10: none,
                // with a 10% chance of one. At 500: always 5.
                int baseCount = (int)(intensity / 100.0);
                double extraProbability = (intensity % 100.0) / 100.0;

                int finalEmojiCount = baseCount + (_random!.NextDouble() < extraProbability ? 1 : 0);

                // A count of 0 shows nothing for this key.
                if (finalEmojiCount > 0)
                {
                    var effectType = _currentStrategy?.EffectType ?? EffectType.Pop;

                    // 获取渲染样式：优先使用策略指定的样式，否则使用全局设置
                    EmojiTyping.Models.EmojiRenderStyle? renderStyle = null;
                    // A style named by the strategy takes precedence. An empty id, or an id
                    // GetStyleById cannot resolve, falls back to the global CurrentStyle.
                    if (_currentStrategy != null && !string.IsNullOrEmpty(_currentStrategy.RenderStyleId))
                    {
                        renderStyle = EmojiTyping.Core.Services.EmojiRenderStyleService.Instance.GetStyleById(_currentStrategy.RenderStyleId);
                    }

                    if (renderStyle == null)
                    {
                        renderStyle = EmojiTyping.Core.Services.EmojiRenderStyleService.Instance.CurrentStyle;
                    }

                    // Each emoji in the burst is drawn independently, so one key can show
                    // different emojis.
                    for (int i = 0; i < finalEmojiCount; i++)
                    {
                        var emojiItem = GetRandomEmojiItem();

                        if (emojiItem != null)
                        {
                            // Each effect is rented from the shared pool and handed to the
                            // overlay.
                            var effect = EmojiEffectPool.Instance.Rent();
                            effect.Type = effectType;
                            // Size defaults without a strategy: text 16–32, images 32–80.
                            effect.FontSizeMin = _currentStrategy?.FontSizeMin ?? 16;
                            effect.FontSizeMax = _currentStrategy?.FontSizeMax ?? 32;
                            effect.ImageSizeMin = _currentStrategy?.ImageSizeMin ?? 32;
                            effect.ImageSizeMax = _currentStrategy?.ImageSizeMax ?? 80;
                            effect.EmojiItem = emojiItem;
                            effect.RenderStyle = renderStyle;

                            // An image item sets Emoji to its ImageName, and a plain text item to
                            // its Text. A composite item sets no Emoji string here and is passed
                            // only through EmojiItem.
                            if (emojiItem.Type == EmojiItemType.Image)
                            {
                                effect.Emoji = emojiItem.ImageName;
                            }
                            if (!emojiItem.IsComposite && emojiItem.Type == EmojiItemType.Text)
                            {
                                effect.Emoji = emojiItem.Text;
                            }

                            _overlayWindow!.ShowEmojiEffect(caretPosition, effect);
                        }
                        else
                        {
                            // This branch runs when there is no strategy, no strategy items, or
                            // the lookup failed. It shows a plain string from _currentEmojis with
                            // no EmojiItem.
                            var effect = EmojiEffectPool.Instance.Rent();
                            effect.Type = effectType;
                            effect.FontSizeMin = _currentStrategy?.FontSizeMin ?? 16;
                            effect.FontSizeMax = _currentStrategy?.FontSizeMax ?? 32;
                            effect.ImageSizeMin = _currentStrategy?.ImageSizeMin ?? 32;
                            effect.ImageSizeMax = _currentStrategy?.ImageSizeMax ?? 80;
                            effect.RenderStyle = renderStyle;

                            var emoji = GetRandomEmoji();
                            effect.Emoji = emoji;

                            _overlayWindow!.ShowEmojiEffect(caretPosition, effect);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private string GetForegroundProcessName()
        {
            try
            {
                // No foreground window gives an empty name.
                var foregroundWindow = EmojiTyping.Core.WindowsApi.NativeMethods.GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                    return string.Empty;

                EmojiTyping.Core.WindowsApi.NativeMethods.GetWindowThreadProcessId(foregroundWindow, out uint processId);
                // The Process object is disposed on return. A process that exits in between
                // throws, and the catch returns an empty name.
                using var process = System.Diagnostics.Process.GetProcessById((int)processId);
                return process.ProcessName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool IsImeActive()
        {
            try
            {
                var foregroundWindow = EmojiTyping.Core.WindowsApi.NativeMethods.GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                    return false;

                // The layout is read for the foreground window's thread, not this app's thread,
                // because the hook sees keys typed into other programs.
                var threadId = EmojiTyping.Core.WindowsApi.NativeMethods.GetWindowThreadProcessId(foregroundWindow, out _);
                var keyboardLayout = EmojiTyping.Core.WindowsApi.NativeMethods.GetKeyboardLayout(threadId);
                // The low word of the keyboard layout handle is the language identifier.
                var langId = (ushort)(keyboardLayout.ToInt64() & 0xFFFF);

                const ushort LANG_ID_CHINESE_SIMPLIFIED = 0x804;  // 中文(简体)
                // Only the simplified Chinese language id counts as IME active. Every other
                // layout, including other Chinese locales, returns false.
                return langId == LANG_ID_CHINESE_SIMPLIFIED;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetRandomEmoji()
        {
            try
            {
                // An empty or missing list falls back to "✨", so callers always get a non-empty
                // string.
                if (_currentEmojis == null || _currentEmojis.Count == 0)
                    return "✨";

                // Picks uniformly from _currentEmojis.
                return _currentEmojis[_random!.Next(_currentEmojis.Count)];
            }
            catch (Exception)
            {
                return "✨";
            }
        }

        private EmojiItem? GetRandomEmojiItem()
        {
            try
            {
                // Null tells ShowEmojiEffect to use the plain-string path.
                if (_currentStrategy == null)
                    return null;

                var emojiItems = _strategyService!.GetStrategyEmojiItems(_currentStrategy);
                if (emojiItems == null || emojiItems.Count == 0)
                    return null;

                // Picks uniformly among the strategy's items.
                var selectedItem = emojiItems[_random!.Next(emojiItems.Count)];

                if (selectedItem.Type == EmojiItemType.Text)
                {
                    // Only text items on a non-Windows platform folder are converted to platform
                    // images. Windows platforms keep the system font rendering.
                    if (!EmojiPlatformMappingService.Instance.IsWindowsPlatform(_currentStrategy.PlatformFolderName))
                    {
                        if (IsEmojiChar(selectedItem.Text))
                        {
                            var parsedItems = ParsePlatformEmojiToItems(selectedItem.Text, _currentStrategy.PlatformFolderName);
                            // The parsed result is used only if it contains an image or has
                            // several parts. A single text part falls through and returns the
                            // original item.
                            if (parsedItems.Count > 1 || (parsedItems.Count == 1 && parsedItems[0].Type == EmojiItemType.Image))
                            {
                                // A lone image is returned directly instead of being wrapped in a
                                // composite.
                                if (parsedItems.Count == 1)
                                    return parsedItems[0];

                                // Several parts become one composite, which keeps the original
                                // text on the item.
                                var compositeItem = EmojiItem.CreateComposite(parsedItems);
                                compositeItem.Text = selectedItem.Text;
                                return compositeItem;
                            }
                        }
                    }
                }

                return selectedItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 解析平台 Emoji 文本，生成小图标元素列表。
        /// 不在主表情列表中的字符（如 × ÷ ± 等数学符号）直接作为文本输出。
        /// </summary>
        private List<EmojiItem> ParsePlatformEmojiToItems(string emojiText, string? platformFolder)
        {
            // Splits the text into runs: consecutive non-emoji elements are merged into one text
            // item, and each emoji element becomes an image item when the platform has a file for
            // it. For example, "a😀b" yields text "a", the emoji item, then text "b".
            var items = new List<EmojiItem>();

            // Empty input returns an empty list.
            if (string.IsNullOrEmpty(emojiText))
                return items;

            var textBuffer = new System.Text.StringBuilder();
            // Iterating by text element keeps a surrogate pair, and the combining characters after
            // it, together as one element.
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(emojiText);

            while (enumerator.MoveNext())
            {
                var element = enumerator.GetTextElement();

                if (IsEmojiChar(element))
                {
                    // The pending text is flushed before the emoji, which keeps the output in the
                    // same order as the input.
                    if (textBuffer.Length > 0)
                    {
                        items.Add(EmojiItem.CreateText(textBuffer.ToString()));
                        textBuffer.Clear();
                    }

                    var imagePath = EmojiPlatformMappingService.Instance.GetEmojiImagePathByFolder(element, platformFolder);
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        var imageName = Path.GetFileNameWithoutExtension(imagePath);
                        // "smile.png" yields the name "smile" and the extension "png" without the
                        // dot.
                        var extension = Path.GetExtension(imagePath).TrimStart('.');

                        var imageItem = EmojiItem.CreateImage(imagePath, imageName, extension);
                        // The image item keeps its source element as Text.
                        imageItem.Text = element;
                        items.Add(imageItem);
                    }
                    else
                    {
                        // An emoji with no platform image stays as a text item, so nothing is
                        // dropped.
                        items.Add(EmojiItem.CreateText(element));
                    }
                }
                else
                {
                    textBuffer.Append(element);
                }
            }

            if (textBuffer.Length > 0)
            {
                items.Add(EmojiItem.CreateText(textBuffer.ToString()));
            }

            // Guarantees at least one item for non-empty input.
            if (items.Count == 0)
            {
                items.Add(EmojiItem.CreateText(emojiText));
            }

            return items;
        }
        
        /// <summary>
        /// 检查文本是否是 emoji 字符
        /// </summary>
        private bool IsEmojiChar(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            
            if (text.Length == 1)
            {
                char c = text[0];
                // A lone variation selector (FE0E/FE0F) or zero-width joiner is not an emoji.
                if (c == '\uFE0E' || c == '\uFE0F' || c == '\u200D')
                    return false;
            }
            
            // Returns true as soon as any code point falls in a listed range, so "a😀" counts as an
            // emoji.
            for (int i = 0; i < text.Length; i++)
            {
                int codePoint;

                // A valid surrogate pair is combined into one code point, and i skips the low
                // half.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    codePoint = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }
                else if (char.IsHighSurrogate(text[i]) || char.IsLowSurrogate(text[i]))
                {
                    // A lone surrogate is skipped instead of being tested as a code point.
                    continue;
                }
                else
                {
                    codePoint = text[i];
                }

                // The 1F600–1F64F, 1F680–1F6FF and 1F900–1F9FF checks lie inside 1F300–1F9FF. The
                // effective ranges are 1F300–1F9FF, 2600–26FF and 2700–27BF, so "✨" (U+2728)
                // matches.
                if ((codePoint >= 0x1F300 && codePoint <= 0x1F9FF) ||
                    (codePoint >= 0x1F600 && codePoint <= 0x1F64F) ||
                    (codePoint >= 0x1F680 && codePoint <= 0x1F6FF) ||
                    (codePoint >= 0x1F900 && codePoint <= 0x1F9FF) ||
                    (codePoint >= 0x2600 && codePoint <= 0x26FF) ||
                    (codePoint >= 0x2700 && codePoint <= 0x27BF))
                {
                    return true;
                }
            }
            
            return false;
        }

        #endregion

        #region 策略管理

        private void MoreItem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The page switch runs later at Background priority, and its exceptions are
                // swallowed, so a failure leaves the previous page showing.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateNavigationState("More");
                        
                        // Leaving the strategy page ends any edit in progress by clearing
                        // IsEditing and dropping the reference.
                        if (_editingStrategy != null)
                        {
                            _editingStrategy.IsEditing = false;
                            _editingStrategy = null;
                        }
                        
                        // Exactly one of the four panels ends up visible.
                        StrategyPanel!.Visibility = Visibility.Collapsed;
                        AppSettingsPanel!.Visibility = Visibility.Collapsed;
                        AdvancedSettingsPanel!.Visibility = Visibility.Collapsed;
                        MoreSettingsPanel!.Visibility = Visibility.Visible;
                        
                        UpdateAboutLicensingInfo();
                        
                        // The version label is rebuilt on every visit to this page.
                        CurrentVersionText!.Text = "v" + UpdateService.CurrentVersion;
                        
                        // The preview stops whenever another page takes over.
                        StopPreview();
                    }
                    catch (Exception)
                    {
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
        }

        private void AdvancedSettingsItem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateNavigationState("AdvancedSettings");
                        
                        if (_editingStrategy != null)
                        {
                            _editingStrategy.IsEditing = false;
                            _editingStrategy = null;
                        }
                        
                        StrategyPanel!.Visibility = Visibility.Collapsed;
                        AppSettingsPanel!.Visibility = Visibility.Collapsed;
                        MoreSettingsPanel!.Visibility = Visibility.Collapsed;
                        AdvancedSettingsPanel!.Visibility = Visibility.Visible;
                        
                        // Every visit reloads the toggles and sliders from stored settings, so any
                        // unsaved state shown earlier is replaced.
                        AutoStartToggle!.IsChecked = GetAutoStartEnabled();
                        
                        GifPreloadToggle!.IsChecked = _appConfigService!.GetGifPreloadEnabled();
                        
                        EmotionDetectionToggle!.IsChecked = _appConfigService.GetEmotionDetectionEnabled();
                        EmotionCooldownSlider!.Value = _appConfigService.GetEmotionCooldownSeconds();
                        // The cooldown shows one decimal place, for example 2.5s.
                        EmotionCooldownText!.Text = $"{EmotionCooldownSlider.Value:F1}s";
                        EmotionMinLengthSlider!.Value = _appConfigService.GetEmotionMinMatchLength();
                        EmotionMinLengthText!.Text = EmotionMinLengthSlider.Value.ToString();
                        EmotionPrefixMatchCheck!.IsChecked = _appConfigService.GetEmotionPrefixMatchEnabled();
                        EmotionFuzzyMatchCheck!.IsChecked = _appConfigService.GetEmotionFuzzyMatchEnabled();
                        EmotionExactMatchCheck!.IsChecked = _appConfigService.GetEmotionExactMatchOnly();
                        // The emotion detail controls are enabled only while the detection toggle
                        // is on. An indeterminate toggle counts as off.
                        EmotionDetailsPanel!.IsEnabled = EmotionDetectionToggle.IsChecked ?? false;
                        
                        var (_, selectedKeyCodes) = _appConfigService.GetKeyTriggerConfig();
                        // The virtual keyboard is built once. An empty NumberRow is the sign that
                        // it has not been built yet.
                        if (NumberRow!.Children.Count == 0)
                        {
                            InitializeVirtualKeyboard(selectedKeyCodes);
                        }
                        
                        StopPreview();
                    }
                    catch (Exception)
                    {
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
        }

        private void AppSettingsItem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateNavigationState("AppSettings");
                        
                        if (_editingStrategy != null)
                        {
                            _editingStrategy.IsEditing = false;
                            _editingStrategy = null;
                        }
                        
                        StrategyPanel!.Visibility = Visibility.Collapsed;
                        MoreSettingsPanel!.Visibility = Visibility.Collapsed;
                        AdvancedSettingsPanel!.Visibility = Visibility.Collapsed;
                        AppSettingsPanel!.Visibility = Visibility.Visible;
                        
                        // The installed app list is loaded again on every visit to this page.
                        LoadInstalledAppsAsync();
                        
                        StopPreview();
                    }
                    catch (Exception)
                    {
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
        }

        private void StrategyItem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns early while StrategyPanel is still null, before touching any other
                // panel.
                if (StrategyPanel == null)
                    return;

                UpdateNavigationState("Strategy");

                StrategyPanel!.Visibility = Visibility.Visible;
                AppSettingsPanel!.Visibility = Visibility.Collapsed;
                AdvancedSettingsPanel!.Visibility = Visibility.Collapsed;
                MoreSettingsPanel!.Visibility = Visibility.Collapsed;

                // A visible edit panel keeps the preview running. Otherwise the preview stops.
                if (StrategyEditPanel!.Visibility != Visibility.Visible)
                {
                    StopPreview();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 情感检测

        /// <summary>
        /// 拼音分段完成事件 - 用于情感检测
        /// </summary>
        private void OnPinyinSegmentComplete(string pinyinSegment)
        {
            try
            {
                // Detection can also be switched off on the mapper itself, independent of the
                // per-key check in ProcessEmotionDetection.
                if (!EmojiTyping.Core.Services.EmotionMappingService.EmotionMapper.Enabled)
                    return;

                var emotionType = EmojiTyping.Core.Services.EmotionMappingService.EmotionMapper.GetEmotionFromPinyin(pinyinSegment);

                // Neutral segments produce no emoji.
                if (emotionType == EmojiTyping.Core.Services.EmotionMappingService.EmotionType.Neutral)
                    return;

                // The cooldown is checked per emotion type, so two different emotions can fire
                // close together.
                if (EmojiTyping.Core.Services.EmotionMappingService.EmotionMapper.IsInCooldown(emotionType))
                    return;

                // The trigger is recorded before the running and caret checks below. The cooldown
                // therefore starts even when no emoji ends up shown.
                EmojiTyping.Core.Services.EmotionMappingService.EmotionMapper.RecordTrigger(emotionType);

                var emotionEmoji = EmojiTyping.Core.Services.EmotionEmojiSystem.GetEmoji(emotionType, 0);

                // 情感表情交给覆盖层，显示在最后一次按键的光标位置，与按键表情的传递方式相同
                if (!_isRunning || _lastCaretPosition.X < 0 || _lastCaretPosition.Y < 0)
                    return;

                var effect = EmojiEffectPool.Instance.Rent();
                // 跳动不显示传入的表情，木鱼会把它记成功德键，这两类下情感表情改用弹跳播放
                var effectType = _currentStrategy?.EffectType ?? EffectType.Pop;
                // With a BouncingHop or MeritWoodenFish strategy, the emotion emoji plays as Pop.
                // Any other effect type is used as is.
                effect.Type = effectType is EffectType.BouncingHop or EffectType.MeritWoodenFish ? EffectType.Pop : effectType;
                effect.FontSizeMin = _currentStrategy?.FontSizeMin ?? 16;
                effect.FontSizeMax = _currentStrategy?.FontSizeMax ?? 32;
                var styleService = EmojiTyping.Core.Services.EmojiRenderStyleService.Instance;
                // Style fallback order: the strategy's style by id, then the global CurrentStyle,
                // then whatever the rented effect already holds.
                effect.RenderStyle = (_currentStrategy != null ? styleService.GetStyleById(_currentStrategy.RenderStyleId) : null)
                                     ?? styleService.CurrentStyle ?? effect.RenderStyle;
                effect.Emoji = emotionEmoji;
                // Drawn at the last accepted key's caret position, through the same overlay call
                // that key effects use.
                _overlayWindow.ShowEmojiEffect(_lastCaretPosition, effect);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
