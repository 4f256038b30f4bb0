/*
 * Drives the custom-theme editor parts of the main window. It keeps the minimum and maximum
 * image-size sliders consistent, and it shows a floating size sample above a slider's thumb while
 * the pointer is over it. It adds and removes custom images with a cap of 100 and skips duplicate
 * paths. It also builds the platform filter buttons and a line-by-line emoji preview. Handlers
 * share _currentEditingItems, _currentPlatformFolder and _editingStrategy, report user edits
 * through MarkAsChanged, and skip that call while _isLoadingStrategy is set. The preview reads the
 * text box on the UI thread, builds rows on a background task and copies the results into
 * _platformEmojiPreviews, and a newer call cancels an older one through _previewCts.
 */
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media.Effects;
using EmojiTyping.Core;
using System.Threading;

namespace EmojiTyping;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    #region 自定义表情主题渲染

    // 🎯 大小调整事件
    private void ImageSizeMinSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The named element can still be null if ValueChanged fires before the element is
        // assigned, so the label update is skipped rather than throwing.
        if (ImageSizeMinValueText != null)
        {
            // The cast truncates, so a value of 23.7 shows as "23".
            ImageSizeMinValueText!.Text = $"{(int)e.NewValue}";
        }

        // 确保最小值不大于最大值
        if (ImageSizeMaxSlider != null && e.NewValue > ImageSizeMaxSlider.Value)
        {
            // Raising the max slider fires its own handler, which sees NewValue equal to the
            // minimum and does not push back, so the pair settles without looping. For example,
            // moving the minimum to 60 while the maximum is 48 sets the maximum to 60.
            ImageSizeMaxSlider.Value = e.NewValue;
        }

        // When _isLoadingStrategy is set, slider moves are not recorded as unsaved edits, so the
        // save button state is not touched.
        if (!_isLoadingStrategy)
        {
            MarkAsChanged();
        }
    }

    /// <summary>
    /// Mirrors the minimum handler. Lowering the maximum below the minimum drags the minimum down
    /// with it, so the value 20 against a minimum of 32 sets the minimum to 20.
    /// </summary>
    private void ImageSizeMaxSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ImageSizeMaxValueText != null)
        {
            ImageSizeMaxValueText!.Text = $"{(int)e.NewValue}";
        }

        // 确保最大值不小于最小值
        if (ImageSizeMinSlider != null && e.NewValue < ImageSizeMinSlider.Value)
        {
            ImageSizeMinSlider.Value = e.NewValue;
        }

        // Same rule as the minimum slider: changes are not marked while a strategy is being
        // loaded.
        if (!_isLoadingStrategy)
        {
            MarkAsChanged();
        }
    }

    // 🎯 大小预览功能

    private void FontSizeSlider_MouseEnter(object sender, MouseEventArgs e)
    {
        // Font-size sliders show the "文" sample at the slider's current value, truncated to a
        // whole number.
        if (sender is Slider slider)
        {
            int currentValue = (int)slider.Value;
            ShowSizePreview(slider, "文", currentValue, true);

            // The subscription lets dragging update the sample live, and SizeSlider_MouseLeave
            // removes it again.
            slider.ValueChanged += OnPreviewSlider_ValueChanged;
        }
    }

    private void ImageSizeSlider_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Slider slider)
        {
            int currentValue = (int)slider.Value;
            // Image-size sliders show an emoji sample instead of text.
            ShowSizePreview(slider, "😀", currentValue, false);

            slider.ValueChanged += OnPreviewSlider_ValueChanged;
        }
    }

    private void SizeSlider_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Slider slider)
        {
            // Undoes the subscription added by either MouseEnter handler before the popup is
            // closed.
            slider.ValueChanged -= OnPreviewSlider_ValueChanged;
        }
        HideSizePreview();
    }

    // 🎯 处理滑块值变化事件（实时预览）
    private void OnPreviewSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Updates only while the popup exists and is open, so value changes arriving after
        // HideSizePreview are ignored.
        if (sender is Slider slider && _sizePreviewPopup != null && _sizePreviewPopup.IsOpen)
        {
            int currentValue = (int)e.NewValue;
            // The sample kind comes from the slider's Tag, not from which MouseEnter handler ran.
            // A font slider whose Tag lacks "Font", or a slider with no Tag, switches to the emoji
            // sample once it is dragged.
            bool isText = slider.Tag?.ToString()?.Contains("Font") ?? false;
            string content = isText ? "文" : "😀";

            // 更新预览内容
            UpdateSizePreview(content, currentValue, isText);
        }
    }

    /// <summary>
    /// The popup and its border are created on first use and then reused. The content inside the
    /// border is rebuilt on every call.
    /// </summary>
    private void ShowSizePreview(Slider slider, string content, int size, bool isText)
    {
        try
        {
            if (_sizePreviewPopup == null)
            {
                // With AllowsTransparency the rounded corners and shadow render over a transparent
                // background. IsHitTestVisible false keeps the popup from taking mouse input, and
                // StaysOpen true leaves closing to HideSizePreview.
                _sizePreviewPopup = new Popup
                {
                    AllowsTransparency = true,
                    StaysOpen = true,
                    Placement = PlacementMode.Top,
                    IsHitTestVisible = false
                };

                _sizePreviewBorder = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 12, 16, 12),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230)),
                    BorderThickness = new Thickness(1),
                    Effect = new DropShadowEffect
                    {
                        Color = System.Windows.Media.Colors.Black,
                        Opacity = 0.1,
                        BlurRadius = 15,
                        ShadowDepth = 2
                    }
                };

                _sizePreviewPopup.Child = _sizePreviewBorder;
            }

            // The content is filled in before the popup is positioned and opened, so it appears
            // already showing the requested size.
            UpdateSizePreview(content, size, isText);

            // 查找滑块的 Thumb 位置
            var track = FindVisualChild<System.Windows.Controls.Primitives.Track>(slider);
            // Anchoring to the Track's Thumb makes the popup sit above the draggable handle. When
            // no Track or Thumb is found, the whole slider is the anchor instead.
            if (track != null && track.Thumb != null)
            {
                _sizePreviewPopup.PlacementTarget = track.Thumb;
            }
            else
            {
                _sizePreviewPopup.PlacementTarget = slider;
            }

            // PlacementMode.Top puts the popup above its target, and the vertical offset shifts it
            // from there with no horizontal shift.
            _sizePreviewPopup.VerticalOffset = PREVIEW_VERTICAL_OFFSET;
            _sizePreviewPopup.HorizontalOffset = 0;
            // Any failure while building or placing the popup is only written to debug output, so
            // the slider keeps working without a preview.
            _sizePreviewPopup.IsOpen = true;
        }
        catch (Exception ex)
        {
            // 忽略预览错误，不影响主功能
            System.Diagnostics.Debug.WriteLine($"显示预览失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a fresh element tree on each call. A plain TextBlock is used for text and an
    /// Emoji.Wpf TextBlock for the emoji sample, and a small caption such as "24 px" goes
    /// underneath.
    /// </summary>
    private void UpdateSizePreview(string content, int size, bool isText)
    {
        // 创建预览内容
        if (isText)
        {
            _sizePreviewContent = new TextBlock
            {
                Text = content,
                FontSize = size,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            // The emoji sample goes through Emoji.Wpf's TextBlock so the glyph is drawn by that
            // library rather than by the plain text control.
            _sizePreviewContent = new Emoji.Wpf.TextBlock
            {
                Text = content,
                FontSize = size,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var stackPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stackPanel.Children.Add(_sizePreviewContent);

        var sizeText = new TextBlock
        {
            Text = $"{size} px",
            FontSize = 11,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        stackPanel.Children.Add(sizeText);

        // Replacing the border's child discards the previous sample. This relies on
        // ShowSizePreview having created _sizePreviewBorder first, which holds because the only
        // other caller runs only while the popup exists.
        _sizePreviewBorder.Child = stackPanel;
    }

    private void HideSizePreview()
    {
        if (_sizePreviewPopup != null)
        {
            _sizePreviewPopup.IsOpen = false;
        }
    }

    private void UpdateSaveButtonState()
    {
        if (SaveStrategyButton != null)
        {
            // The save button is enabled exactly when there are unsaved changes.
            SaveStrategyButton.IsEnabled = _hasUnsavedChanges;
        }
    }

    private void RefreshSelectedImagesDisplay()
    {
        if (SelectedImagesDisplay == null) return;

        // ToList takes a fresh snapshot of the image items each time. Assigning a new list object
        // to ItemsSource is what makes the display show additions and removals.
        var imageItems = _currentEditingItems
            .Where(item => item.Type == EmojiItemType.Image)
            .ToList();

        SelectedImagesDisplay.ItemsSource = imageItems;

        // 更新图片数量显示
        if (ImageCountText != null)
        {
            // The count label reads like "(12)".
            ImageCountText.Text = $"({imageItems.Count})";
        }
    }

    private void AddImageButton_Click(object sender, RoutedEventArgs e)
    {
        // This check runs before the picker opens, so a theme that already has 100 images never
        // shows the picker.
        var currentImageCount = _currentEditingItems.Count(item => item.Type == EmojiItemType.Image);
        if (currentImageCount >= 100)
        {
            EmojiTyping.UI.Windows.CuteMessageBox.Warning(this, "一个主题最多添加100个自定义图片，请删除部分图片后再添加。", "图片数量超限");
            return;
        }

        var imagePicker = new EmojiTyping.UI.Windows.ImagePickerWindow
        {
            Owner = this
        };

        // The existing-path set is taken once when the selection arrives. Duplicates are judged by
        // ImagePath against the images already in the theme.
        imagePicker.ImagesSelected += (s, selectedImages) =>
        {
            // 获取当前已有的图片路径集合，用于检查重复
            var existingPaths = _currentEditingItems
                .Where(item => item.Type == EmojiItemType.Image)
                .Select(item => item.ImagePath)
                .ToHashSet();

            // 添加选择的图片到当前编辑列表（检查重复和数量限制）
            int addedCount = 0;
            int duplicateCount = 0;
            int limitedCount = 0;
            // The cap is checked before the duplicate test, so once the theme is full, later
            // duplicates are counted as limited rather than as duplicates.
            foreach (var imageItem in selectedImages)
            {
                // 检查数量限制
                var currentCount = _currentEditingItems.Count(item => item.Type == EmojiItemType.Image);
                // The count is re-taken on every pass, so the cap applies in the middle of a
                // batch. For example, with 98 images and 5 new picks, 2 are added and 3 are
                // counted as limited.
                if (currentCount >= 100)
                {
                    limitedCount++;
                    continue;
                }

                // 检查是否重复（通过图片路径判断）
                if (!existingPaths.Contains(imageItem.ImagePath))
                {
                    _currentEditingItems.Add(imageItem);
                    addedCount++;
                }
                else
                {
                    duplicateCount++;
                }
            }

            // 显示提示信息
            if (limitedCount > 0 || duplicateCount > 0)
            {
                // A summary is shown whenever anything was skipped. The success message appears
                // only when everything was added, and no message appears when the selection was
                // empty.
                var message = $"已添加 {addedCount} 张图片";
                if (duplicateCount > 0)
                {
                    message += $"，{duplicateCount} 张重复图片已跳过";
                }
                if (limitedCount > 0)
                {
                    message += $"，{limitedCount} 张图片因超过数量限制（100张）而被跳过";
                }
                EmojiTyping.UI.Windows.CuteMessageBox.Show(this, message + "。", "提示", EmojiTyping.UI.Windows.CuteMessageType.Info);
            }
            else if (addedCount > 0)
            {
                EmojiTyping.UI.Windows.CuteMessageBox.Success(this, $"成功添加 {addedCount} 张图片。", "成功");
            }

            // The display is refreshed and the theme marked changed even when nothing was added.
            RefreshSelectedImagesDisplay();
            MarkAsChanged();
        };

        // The picker opens as a modal dialog owned by this window.
        imagePicker.ShowDialog();
    }

    private void RemoveImageButton_Click(object sender, MouseButtonEventArgs e)
    {
        // Only a Border whose Tag holds an EmojiItem triggers removal. The item is taken from the
        // Tag the template bound to it, and the display and change flag are then refreshed.
        if (sender is Border border && border.Tag is EmojiItem item)
        {
            // 从当前编辑列表中移除图片
            _currentEditingItems.Remove(item);
            RefreshSelectedImagesDisplay();
            MarkAsChanged();
        }
    }

    #endregion

    #region 🎯 平台过滤和表情预览

    /// <summary>
    /// 加载平台过滤按钮
    /// </summary>
    private void LoadPlatformFilterButtons()
    {
        // 清空现有按钮
        PlatformFilterPanel.Children.Clear();

        // 获取所有可用的平台文件夹
        var platforms = EmojiPlatformMappingService.Instance.GetAvailablePlatformFolders();

        // 如果当前平台文件夹为空或不在可用列表中，默认选择第一个
        if (platforms.Count > 0 && (string.IsNullOrEmpty(_currentPlatformFolder) || !platforms.Contains(_currentPlatformFolder)))
        {
            // The current platform falls back to the first available folder when it is empty or no
            // longer listed. With no platforms at all it is left as it was, and the panel stays
            // empty.
            _currentPlatformFolder = platforms[0];
        }

        // 为每个平台创建按钮
        foreach (var platformFolder in platforms)
        {
            // Windows platforms get an emoji glyph as their icon. Other platforms use their own
            // image for 😀 and get no icon when that image cannot be loaded.
            bool isWindowsPlatform = EmojiPlatformMappingService.Instance.IsWindowsPlatform(platformFolder);

            // 获取平台图标（Windows平台使用Emoji文字图标，其他平台使用文件夹中的图片）
            ImageSource? iconSource = null;
            if (!isWindowsPlatform)
            {
                // This lookup returns null for Windows folders, so it is only worth calling for
                // other platforms.
                iconSource = GetPlatformIconSourceByFolder(platformFolder);
            }

            // 创建按钮内容
            var buttonContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // 添加表情图标（Windows使用Emoji文字图标，其他平台使用图片）
            if (isWindowsPlatform)
            {
                buttonContent.Children.Add(new Emoji.Wpf.TextBlock
                {
                    Text = "😀",
                    FontSize = 22,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
            else if (iconSource != null)
            {
                // The icon image is fixed at 28×28 so every platform's picture takes the same
                // space next to its name.
                buttonContent.Children.Add(new System.Windows.Controls.Image
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Source = iconSource
                });
            }

            // 添加平台名称
            buttonContent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = platformFolder,
                FontSize = 14,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            // 创建按钮
            var button = new System.Windows.Controls.Button
            {
                Content = buttonContent,
                Tag = platformFolder,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 12, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                // 药丸样式按钮
                Style = new Style(typeof(System.Windows.Controls.Button))
                {
                    Setters =
                    {
                        new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE4F0"))),
                        new Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"))),
                        new Setter(System.Windows.Controls.Control.BorderBrushProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD4E0"))),
                        new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1)),
                        new Setter(System.Windows.Controls.Control.TemplateProperty, new ControlTemplate(typeof(System.Windows.Controls.Button))
                        {
                            VisualTree = CreateButtonTemplate()
                        })
                    }
                }
            };

            // 如果是选中的平台，高亮显示
            if (platformFolder == _currentPlatformFolder)
            {
                // Local values outrank style setters in WPF, so these brushes override the
                // unselected look from the style. PlatformFilterButton_Click later resets them the
                // same way.
                button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                button.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                button.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            }

            // 绑定点击事件
            button.Click += PlatformFilterButton_Click;

            // 添加到容器
            PlatformFilterPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// 创建药丸形状按钮模板
    /// </summary>
    private FrameworkElementFactory CreateButtonTemplate()
    {
        // The template binds Background, BorderBrush, BorderThickness and Padding to the templated
        // button. Without these bindings, the local brushes set for selection would never show.
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "border";
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The corner radius is fixed at 8 and is not bound, so setting it on the button has no
        // effect.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The ContentPresenter centers the button's icon-and-name panel inside the border.
        border.AppendChild(contentPresenter);

        return border;
    }

    // 🎯 根据文件夹名(平台标识)获取图标
    private ImageSource? GetPlatformIconSourceByFolder(string folderName)
    {
        // Windows platforms always return null here because their icon is drawn as text.
        if (EmojiPlatformMappingService.Instance.IsWindowsPlatform(folderName)) return null;

        // 使用 GetEmojiImagePathByFolder 接口，传入 "😀" 获取该平台包含😀的路径
        var path = EmojiPlatformMappingService.Instance.GetEmojiImagePathByFolder("😀", folderName);

        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // UriKind.Absolute means a relative path, or any path the Uri or BitmapImage
                // constructor rejects, goes to the catch block and yields null, so the button gets
                // no icon.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// 平台过滤按钮点击事件
    /// </summary>
    private async void PlatformFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a strategy is loading.
        if (_isLoadingStrategy) return; // 忽略加载过程中的触发

        if (sender is System.Windows.Controls.Button button && button.Tag is string platformFolder)
        {
            // The new folder is stored first because UpdatePlatformEmojiPreviewAsync reads
            // _currentPlatformFolder.
            _currentPlatformFolder = platformFolder;

            // 更新按钮样式
            foreach (var child in PlatformFilterPanel.Children)
            {
                // Every button is recolored so that only the one whose Tag matches the chosen
                // folder keeps the highlighted brushes.
                if (child is System.Windows.Controls.Button btn)
                {
                    var btnPlatformFolder = btn.Tag as string;
                    if (btnPlatformFolder != null && btnPlatformFolder == platformFolder)
                    {
                        btn.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                        btn.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8FAB"));
                        btn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    }
                    else
                    {
                        btn.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE4F0"));
                        btn.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD4E0"));
                        btn.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                    }
                }
            }

            // 更新预览
            await UpdatePlatformEmojiPreviewAsync();
            if (_editingStrategy != null)
            {
                _editingStrategy.PlatformFolderName = platformFolder;
                MarkAsChanged();
            }
        }
    }

    /// <summary>
    /// 平台表情文本框内容改变事件
    /// </summary>
    private async void PlatformEmojiTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Both flags suppress handling: _isBatchLoadingEmojis covers the Text assignment in
        // LoadPlatformEmojiContent.
        if (_isLoadingStrategy || _isBatchLoadingEmojis) return; // 忽略加载过程中的触发

        // ⚡ 记录当前光标位置 ⚡
        int currentCaretIndex = PlatformEmojiTextBox.CaretIndex;

        // 更新当前编辑策略的表情列表
        var lines = PlatformEmojiTextBox.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
        if (_editingStrategy != null)
        {
            _editingStrategy.PlatformEmojis = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            MarkAsChanged();
        }

        await UpdatePlatformEmojiPreviewAsync(lines, currentCaretIndex);

        // ⚡ 如果光标位置超过新文本长度，调整到末尾 ⚡
        if (currentCaretIndex <= PlatformEmojiTextBox.Text.Length)
        {
            // The caret is restored after the awaited preview and clamped to the text length, so
            // it never points past the end.
            PlatformEmojiTextBox.CaretIndex = currentCaretIndex;
        }
        else
        {
            PlatformEmojiTextBox.CaretIndex = PlatformEmojiTextBox.Text.Length;
        }
    }

    /// <summary>
    /// 加载平台表情内容到文本框
    /// </summary>
    private async void LoadPlatformEmojiContent(List<string> emojis)
    {
        // The flag makes TextChanged ignore the Text assignment below and is cleared right after
        // it, so edits made while the preview is still being built are saved. The finally block
        // clears it even if the assignment throws.
        _isBatchLoadingEmojis = true; // ⚡ 开始批量加载 ⚡

        try
        {
            // The list is joined with Environment.NewLine, one emoji entry per line.
            PlatformEmojiTextBox.Text = string.Join(Environment.NewLine, emojis);
            _isBatchLoadingEmojis = false;
            // ItemsSource is pointed at the shared collection, which the preview method clears and
            // refills in place.
            PlatformEmojiPreview.ItemsSource = _platformEmojiPreviews;
            // The caret index of -1 skips scroll syncing, so the right pane keeps its current
            // position after a load.
            await UpdatePlatformEmojiPreviewAsync(emojis, -1);

            // ⚡ 不显式滚动，让界面默认显示左侧的编辑文本 ⚡
        }
        finally
        {
            _isBatchLoadingEmojis = false; // ⚡ 加载完成 ⚡
        }
    }

    /// <summary>
    /// 更新平台表情预览
    /// </summary>
    private async Task UpdatePlatformEmojiPreviewAsync(List<string>? lines = null, int caretIndex = -1)
    {
        // Cancelling the previous source stops an older preview still running. The token is copied
        // into a local so this run keeps checking its own token even after a newer call replaces
        // _previewCts.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;

        try
        {
            // 🎯 基础检查：没有平台文件夹，直接返回
            if (string.IsNullOrEmpty(_currentPlatformFolder))
            {
                _platformEmojiPreviews.Clear();
                return;
            }

            // 捕获数据 (主线程操作)
            if (lines == null)
            {
                lines = PlatformEmojiTextBox.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
            }
            // A split always yields at least one element, so this branch covers only an empty list
            // passed in by a caller.
            if (lines.Count == 0)
            {
                _platformEmojiPreviews.Clear();
                return;
            }

            bool isWindowsPlatform = EmojiPlatformMappingService.Instance.IsWindowsPlatform(_currentPlatformFolder);
            // PreviewRenderStyle takes priority, and the service's current style is the fallback.
            var currentStyle = PreviewRenderStyle ?? EmojiRenderStyleService.Instance.CurrentStyle;

            // 预先在主线程准备好每一行专属的冻结颜色，分配给预览行
            // 若选择的是多彩模式，每行获取一个新的预览颜色
            var lineColorData = new List<(Color c, Brush b)>();
            if (currentStyle != null)
            {
                // Colors are prepared on the UI thread because the style's brushes belong to it.
                // In Multi mode UpdatePreviewColor runs once per line, so each line gets the next
                // color.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (currentStyle.ColorMode == FontColorMode.Multi)
                    {
                        currentStyle.UpdatePreviewColor();
                    }

                    if (currentStyle.OpaqueFontBrush is SolidColorBrush scb)
                    {
                        var c = scb.Color;
                        // 必须独占一个新的 Brush 实例，避免各行共享同一画刷
                        var b = new SolidColorBrush(c);
                        // Freezing lets the background task read the brush from another thread. A
                        // style without a solid brush falls back to black, and a null style leaves
                        // the list empty, which also gives black.
                        b.Freeze();
                        lineColorData.Add((c, b));
                    }
                    else
                    {
                        lineColorData.Add((Colors.Black, Brushes.Black));
                    }
                }
            }

            // 🎯 将复杂的逻辑全部放到后台线程
            var resultItems = await Task.Run(() =>
            {
                var processedList = new List<PlatformEmojiLinePreview>();
                for (int i = 0; i < lines.Count; i++)
                {
                    // A cancelled run returns null so no partial results reach the UI. If the
                    // token is already cancelled when Task.Run starts, the
                    // OperationCanceledException below handles it.
                    if (token.IsCancellationRequested) return null;

                    (Color c, Brush b) colorData = i < lineColorData.Count ? lineColorData[i] : (Colors.Black, Brushes.Black);
                    var item = ProcessEmojiLine(lines[i], isWindowsPlatform, currentStyle, colorData.c, colorData.b);

                    // A line whose processing failed comes back as null and is left out, so the
                    // preview can hold fewer rows than the text has lines.
                    if (item != null)
                    {
                        processedList.Add(item);
                    }
                }
                return processedList;
            }, token);

            if (resultItems == null || token.IsCancellationRequested) return;

            // 🎯 在主线程瞬间更新 UI
            _platformEmojiPreviews.Clear();
            foreach (var item in resultItems)
            {
                _platformEmojiPreviews.Add(item);
            }

            // ⚡ 如果光标位置有效且滚动条可滚动，同步左右滚动 ⚡
            if (caretIndex >= 0 && RightScrollViewer != null && RightScrollViewer.ScrollableHeight > 0)
            {
                // 计算光标所在的行索引
                int targetLine = 0;
                int currentPos = 0;
                foreach (var line in lines)
                {
                    if (currentPos + line.Length >= caretIndex)
                    {
                        break;
                    }
                    currentPos += line.Length + Environment.NewLine.Length;
                    targetLine++;
                }

                // 假设每一行的滚动高度是平均的
                double lineHeight = RightScrollViewer.ScrollableHeight / Math.Max(1, resultItems.Count);
                double targetScrollOffset = targetLine * lineHeight - (RightScrollViewer.ViewportHeight / 2);

                // 限制在滚动范围内
                targetScrollOffset = Math.Max(0, Math.Min(targetScrollOffset, RightScrollViewer.ScrollableHeight));

                // _isRightScrolling is true only for the duration of the ScrollToVerticalOffset
                // call.
                _isRightScrolling = true; // 防止反向联动
                RightScrollViewer.ScrollToVerticalOffset(targetScrollOffset);
                _isRightScrolling = false;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Other errors are only written to debug output, so a failed preview leaves the
            // previous rows in place.
            System.Diagnostics.Debug.WriteLine($"预览异常: {ex.Message}");
        }
    }

    /// <summary>
    /// 生成一行表情预览（在后台线程运行，只读取冻结的画刷）
    /// Windows 平台整行作为文本显示；其他平台的表情换成该平台的图片。空行保留为空行，使行号与文本对齐。
    /// </summary>
    private PlatformEmojiLinePreview? ProcessEmojiLine(string line, bool isWindowsPlatform, EmojiRenderStyle? style, Color fontColor, Brush fontBrush)
    {
        try
        {
            var preview = new PlatformEmojiLinePreview
            {
                LineFontBrush = fontBrush,
                LineFontColor = fontColor,
                LineStyle = style
            };

            // Windows platforms and empty lines become one text item holding the whole line. Other
            // lines are parsed into image and text items for the current platform folder.
            var items = isWindowsPlatform || string.IsNullOrEmpty(line)
                ? new List<EmojiItem> { EmojiItem.CreateText(line) }
                : ParsePlatformEmojiToItems(line, _currentPlatformFolder);

            foreach (var item in items)
            {
                bool hasImage = item.Type == EmojiItemType.Image;
                // An image item keeps its path and hides its text. A text item shows its text and
                // carries no path.
                preview.Items.Add(new PlatformEmojiPreviewItem
                {
                    HasImage = hasImage,
                    ImagePath = hasImage ? item.ImagePath : null,
                    Text = item.Text,
                    ShowText = !hasImage
                });
            }
            return preview;
        }
        catch (Exception)
        {
            // Any exception turns the line into null, and the caller leaves that line out of the
            // preview.
            return null;
        }
    }

    #endregion
}
