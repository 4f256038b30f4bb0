/*
 * Runs a modal WPF editor for emoji render styles. The editor splits the styles held by
 * EmojiRenderStyleService into a preset list and a custom list, matching them by preset Id.
 * Choosing a style clones it into _editingStyle, and LoadStyleToUI then copies its fields into the
 * controls while _isLoading is set. Each control handler sets _isModified, enables Save and calls
 * UpdatePreview, which reads the controls back through GetStyleFromUI and redraws the sample.
 * Multi-colour mode adds a scheme list and a timer that picks new preview colours. Save writes to
 * the service and keeps editing. Apply writes and closes, and ShowEditStyleDialog returns its
 * ResultStyle. Colours are kept as hex text whose first two digits carry the alpha that the
 * opacity sliders edit.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using EmojiTyping.UI.Controls;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 渲染样式编辑器窗口
    /// </summary>
    public partial class EmojiStyleEditorWindow : Window
    {
        #region Fields
        
        /// <summary>
        /// Working copy of the style being edited. It comes either from Clone(true) of a listed
        /// style or from a new instance, and GetStyleFromUI overwrites it on every preview. When it
        /// is null, the preview, Save and Apply do nothing beyond Save's prompt.
        /// </summary>
        private EmojiRenderStyle _editingStyle;
        /// <summary>
        /// Chooses AddStyle over UpdateStyle in Save and Apply. LoadStyleToUI also copies it into
        /// _isModified, so a new style can be saved at once.
        /// </summary>
        private bool _isNewStyle;
        /// <summary>
        /// Drives SaveButton.IsEnabled through UpdateSaveButtonState. Apply skips writing to the
        /// service while it is false.
        /// </summary>
        private bool _isModified;
        /// <summary>
        /// Initialize turns this off when any custom style exists, which hides the preset list at
        /// first.
        /// </summary>
        private bool _isBuiltInExpanded = true;
        /// <summary>
        /// While this is true, every change handler returns early and UpdatePreview does nothing.
        /// Code can then set controls without marking the style modified and without starting
        /// nested previews.
        /// </summary>
        private bool _isLoading = true; // 初始为true，InitializeComponent 设置属性时不会触发 _isModified
        /// <summary>
        /// Built once in the constructor. LoadStyleToUI looks up the style's FontFamily here by
        /// exact string match.
        /// </summary>
        private List<FontOption> _fontOptions;
        /// <summary>
        /// Runs only while the preview is in multi-colour mode. UpdatePreview starts it and stops
        /// it as the mode changes, and the close button stops it too.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _rainbowPreviewTimer;
        
        // 风格切换加载状态
        private bool _isStyleSwitching = false;
        /// <summary>
        /// Spins the overlay icon between ShowLoading and HideLoading.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _loadingSpinTimer;
        /// <summary>
        /// Current spinner rotation in degrees, always kept below 360.
        /// </summary>
        private double _spinnerAngle = 0;
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Set by Save and by Apply. ShowEditStyleDialog returns it only when DialogResult is true.
        /// </summary>
        public EmojiRenderStyle ResultStyle { get; private set; }
        /// <summary>
        /// This class declares its own DialogResult, so the assignments below and the read in
        /// ShowEditStyleDialog all use this property. Apply sets it to true and both Cancel and
        /// Close set it to false. Closing the window any other way leaves it null.
        /// </summary>
        public bool? DialogResult { get; private set; }
        
        #endregion
        
        #region Constructor
        
        /// <summary>
        /// InitializeComponent must run first, because LoadSystemFonts binds the font ComboBox that
        /// it creates. Both timers are created here but not started.
        /// </summary>
        public EmojiStyleEditorWindow()
        {
            InitializeComponent();
            
            // 允许通过拖拽标题栏移动窗口
            MouseLeftButtonDown += (s, e) =>
            {
                // Any exception from DragMove is swallowed, so a click that cannot begin a drag
                // does nothing.
                try { DragMove(); } catch { }
            };
            
            // Fills _fontOptions and binds it before Initialize loads a style, which looks up
            // fonts in that list.
            LoadSystemFonts();
            
            // 初始化彩虹预览定时器
            _rainbowPreviewTimer = new System.Windows.Threading.DispatcherTimer();
            // The tick only redraws while _editingStyle is in multi-colour mode.
            _rainbowPreviewTimer.Interval = TimeSpan.FromMilliseconds(3000); // 3秒自动刷新
            _rainbowPreviewTimer.Tick += RainbowPreviewTimer_Tick;
            
            // 初始化加载动画定时器（旋转图标）
            _loadingSpinTimer = new System.Windows.Threading.DispatcherTimer();
            // At 20 degrees per 50 ms tick, the spinner makes one full turn every 18 ticks, which
            // is 900 ms.
            _loadingSpinTimer.Interval = TimeSpan.FromMilliseconds(50); // 每50ms旋转
            _loadingSpinTimer.Tick += LoadingSpinTimer_Tick;
        }
        
        /// <summary>
        /// 加载动画旋转计时器
        /// </summary>
        private void LoadingSpinTimer_Tick(object sender, EventArgs e)
        {
            // The modulo wraps the angle. For example, 340 + 20 gives 360, which becomes 0.
            _spinnerAngle = (_spinnerAngle + 20) % 360;
            // The transform is looked up by name on every tick. If no RotateTransform has that
            // name, the tick changes nothing.
            var rotateTransform = FindName("LoadingSpinner") as System.Windows.Media.RotateTransform;
            if (rotateTransform != null)
            {
                rotateTransform.Angle = _spinnerAngle;
            }
        }
        
        /// <summary>
        /// 显示加载状态
        /// </summary>
        private void ShowLoading()
        {
            // The spin timer starts only when the overlay exists, but the switching flag is set
            // either way.
            var loadingOverlay = FindName("LoadingOverlay") as Border;
            if (loadingOverlay != null)
            {
                loadingOverlay.Visibility = Visibility.Visible;
                // This check keeps a second call from starting the timer again while it already
                // runs.
                if (!_loadingSpinTimer.IsEnabled)
                    _loadingSpinTimer.Start();
            }
            _isStyleSwitching = true;
        }
        
        /// <summary>
        /// 隐藏加载状态
        /// </summary>
        private void HideLoading()
        {
            var loadingOverlay = FindName("LoadingOverlay") as Border;
            if (loadingOverlay != null)
            {
                loadingOverlay.Visibility = Visibility.Collapsed;
            }
            // The timer stops whether or not the overlay was found.
            _loadingSpinTimer.Stop();
            _isStyleSwitching = false;
        }
        
        /// <summary>
        /// 获取支持中文的系统字体列表（按语言分类）
        /// </summary>
        private void LoadSystemFonts()
        {
            // Builds the font list in three groups, each containing only installed families. The
            // fixed list below comes first in its given order, then Segoe UI Emoji, then every
            // other system font in alphabetical order.
            _fontOptions = new List<FontOption>();
            
            // 字体显示名称映射
            var fontDisplayNames = new Dictionary<string, string>
            {
                { "Microsoft YaHei", "微软雅黑" },
                { "SimSun", "宋体" },
                { "SimHei", "黑体" },
                { "KaiTi", "楷体" },
                { "FangSong", "仿宋" },
                { "NSimSun", "新宋体" },
                { "Microsoft JhengHei", "微软正黑体" },
                { "DengXian", "等线" },
                { "YouYuan", "幼圆" },
                { "LiSu", "隶书" },
                { "STXihei", "华文细黑" },
                { "STKaiti", "华文楷体" },
                { "STSong", "华文宋体" },
                { "STFangsong", "华文仿宋" },
                { "STXinwei", "华文新魏" },
                { "STXingkai", "华文行楷" },
                { "STLiti", "华文隶书" },
                { "STZhongsong", "华文中宋" },
                { "STCaiyun", "华文彩云" },
                { "STHupo", "华文琥珀" }
            };
            
            // This order is the order shown in the ComboBox. NSimSun has a display name in the
            // mapping but is not in this array. If it is installed, it therefore appears among the
            // other fonts under its family name.
            var chineseFonts = new[] {
                "Microsoft YaHei", "SimHei", "KaiTi", "SimSun", "FangSong", 
                "Microsoft JhengHei", "DengXian", "YouYuan", "LiSu", "STXihei", 
                "STKaiti", "STSong", "STFangsong", "STXinwei", "STXingkai", 
                "STLiti", "STZhongsong", "STCaiyun", "STHupo"
            };
            
            var specialFonts = new[] { "Segoe UI Emoji" };
            // The HashSet uses the default string comparer, so a name in the arrays must match a
            // family's Source exactly, including case.
            var systemFontsSet = Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet();
            
            // 添加中文字体
            foreach (var fontName in chineseFonts)
            {
                if (systemFontsSet.Contains(fontName))
                {
                    // Every name in chineseFonts has a mapping, so the fallback to the raw name
                    // only matters if the two collections drift apart.
                    var displayName = fontDisplayNames.ContainsKey(fontName) ? fontDisplayNames[fontName] : fontName;
                    _fontOptions.Add(new FontOption { FontFamily = fontName, DisplayName = displayName });
                }
            }
            
            // 添加特殊字体
            foreach (var fontName in specialFonts)
            {
                if (systemFontsSet.Contains(fontName))
                {
                    _fontOptions.Add(new FontOption { FontFamily = fontName, DisplayName = fontName });
                }
            }
            
            // 添加其他字体（排除已添加的）
            var addedFonts = _fontOptions.Select(f => f.FontFamily).ToHashSet();
            // Fonts already placed are excluded, so no family appears twice in the list.
            var otherFonts = systemFontsSet
                .Where(f => !addedFonts.Contains(f))
                .OrderBy(f => f)
                .ToList();
            
            foreach (var fontName in otherFonts)
            {
                _fontOptions.Add(new FontOption { FontFamily = fontName, DisplayName = fontName });
            }
            
            // 绑定到ComboBox
            FontFamilyComboBox.ItemsSource = _fontOptions;
            // The box shows DisplayName, but SelectedItem stays a FontOption, and GetStyleFromUI
            // reads its FontFamily.
            FontFamilyComboBox.DisplayMemberPath = "DisplayName";
        }
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// 显示编辑样式对话框
        /// </summary>
        public static EmojiRenderStyle ShowEditStyleDialog(Window owner, EmojiRenderStyle style = null)
        {
            // Initialize runs before ShowDialog, so the lists and controls are filled before the
            // window appears. The call blocks until the window closes. A style saved with Save and
            // then closed through Cancel or Close still returns null here, because only Apply sets
            // DialogResult to true.
            var window = new EmojiStyleEditorWindow();
            window.Owner = owner;
            window.Initialize(style);
            window.ShowDialog();
            return window.DialogResult == true ? window.ResultStyle : null;
        }
        
        #endregion
        
        #region Initialization
        
        /// <summary>
        /// _isLoading is still true from its field initialiser while the lists load, so any
        /// selection events they raise are ignored. If no style is passed and the service has no
        /// current style, nothing is loaded and _editingStyle stays null.
        /// </summary>
        private void Initialize(EmojiRenderStyle selectedStyle = null)
        {
            LoadStyleLists();
            
            // 检查是否有自定义风格
            var hasCustomStyles = CustomStyleListBox.Items.Count > 0;
            
            // 如果有自定义风格，折叠预设风格
            _isBuiltInExpanded = !hasCustomStyles;
            // Applies the expanded state chosen above to the list and its arrow.
            UpdateBuiltInExpanded();
            
            // 选择当前状态
            if (selectedStyle == null)
            {
                // 默认选择当前使用的样式
                selectedStyle = EmojiRenderStyleService.Instance.CurrentStyle;
            }
            
            if (selectedStyle != null)
            {
                // Selecting comes before loading. SelectStyleInList matches by Id and raises its
                // selection events under its own guard, so the async selection handler does not
                // load the style a second time.
                SelectStyleInList(selectedStyle);
                // Makes the clone and fills the controls. Here _isNewStyle ends up false, so the
                // style starts unmodified.
                LoadStyleForEditing(selectedStyle);
            }
            
            // SelectStyleInList and LoadStyleToUI may already have lowered the guard. Setting it
            // here covers the path where no style was selected.
            _isLoading = false;
            _isModified = false; // 初始化完成后重置为false
            UpdateSaveButtonState();
            // This is the first preview that draws anything, because every earlier call returned
            // while _isLoading was set.
            UpdatePreview();
        }
        
        /// <summary>
        /// Both lists come from service.AllStyles, split by whether a style's Id is a preset Id. A
        /// preset saved with changes keeps its Id and so stays in the preset list.
        /// </summary>
        private void LoadStyleLists()
        {
            var service = EmojiRenderStyleService.Instance;
            // New presets are built here only to collect their Ids.
            var presets = EmojiRenderStyle.CreatePresets();
            var presetIds = presets.Select(p => p.Id).ToHashSet();
            
            // Each ToList is a snapshot taken now. The lists do not follow later changes in the
            // service, so Save, Delete and Reset call this method again afterwards.
            BuiltInStyleListBox.ItemsSource = service.AllStyles.Where(s => presetIds.Contains(s.Id)).ToList();
            CustomStyleListBox.ItemsSource = service.AllStyles.Where(s => !presetIds.Contains(s.Id)).ToList();
        }
        
        /// <summary>
        /// Matches by Id rather than by reference, because the style passed in may be a clone while
        /// the list items are the service's objects. The preset list is searched first. If neither
        /// list holds the Id, both selections are left unchanged.
        /// </summary>
        private void SelectStyleInList(EmojiRenderStyle style)
        {
            if (style == null) return;
            
            // The guard only makes the selection handler return early. It does not load anything.
            _isLoading = true; // 防止触发 LoadStyleForEditing
            
            // 尝试在内置列表中查找
            var builtInStyle = BuiltInStyleListBox.Items.Cast<EmojiRenderStyle>()
                .FirstOrDefault(s => s.Id == style.Id);
            if (builtInStyle != null)
            {
                BuiltInStyleListBox.SelectedItem = builtInStyle;
                CustomStyleListBox.SelectedItem = null;
            }
            else
            {
                // 尝试在自定义列表中查找
                var customStyle = CustomStyleListBox.Items.Cast<EmojiRenderStyle>()
                    .FirstOrDefault(s => s.Id == style.Id);
                if (customStyle != null)
                {
                    CustomStyleListBox.SelectedItem = customStyle;
                    BuiltInStyleListBox.SelectedItem = null;
                }
            }
            
            // The guard is always lowered on exit, not restored to its previous value. A caller
            // that needs it kept high must raise it again afterwards.
            _isLoading = false;
        }
        
        #endregion
        
        #region Event Handlers - Selection
        
        /// <summary>
        /// Handles selection in either list. First the handler shows the overlay and yields at
        /// Background priority so the overlay can render. It then raises the guard, clears the
        /// other list's selection, loads a clone of the chosen style and redraws the preview.
        /// </summary>
        private async void StyleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also stops the events raised when the code itself changes SelectedItem.
            if (_isLoading) return;
            
            // 获取触发事件的ListBox
            var listBox = sender as ListBox;
            if (listBox == null) return;
            
            var selectedStyle = listBox.SelectedItem as EmojiRenderStyle;
            // Clearing a list's selection raises this event with a null SelectedItem, and that
            // call ends here.
            if (selectedStyle == null) return;
            
            // 显示加载状态
            ShowLoading();
            // 先让出一次 UI 线程，加载遮罩渲染出来后再切换样式
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // The guard is raised after the yield. Clearing the other list below then re-enters
            // this handler only to return at once.
            _isLoading = true;
            
            // 清除另一个列表的选中状态
            if (sender == BuiltInStyleListBox)
            {
                // Only one list keeps a selection, and UpdatePreview reads the first non-null one
                // to set the Reset and Delete buttons.
                CustomStyleListBox.SelectedItem = null;
            }
            else
            {
                BuiltInStyleListBox.SelectedItem = null;
            }
            // This replaces the working copy, so any unsaved changes to the previous style are
            // dropped without a prompt.
            LoadStyleForEditing(selectedStyle);
            
            _isLoading = false;
            // Runs after the guard is lowered, because UpdatePreview does nothing while _isLoading
            // is true.
            UpdatePreview();
            
            // 隐藏加载状态
            HideLoading();
        }
        
        /// <summary>
        /// Makes a clone of the given style the working copy and shows its fields. Delete is hidden
        /// for built-in styles. Reset appears only when the Id belongs to a preset and IsBuiltIn is
        /// false. For example, a stored style with a preset's Id and IsBuiltIn false shows Reset
        /// and Delete, while the untouched preset shows neither.
        /// </summary>
        private void LoadStyleForEditing(EmojiRenderStyle style)
        {
            _isNewStyle = false;
            // Later edits change only this copy until Save or Apply hands it to the service.
            _editingStyle = style.Clone(true);
            
            // 根据是否是内置样式来控制按钮显示
            DeleteButton.Visibility = style.IsBuiltIn ? Visibility.Collapsed : Visibility.Visible;
            
            // 如果是预设样式且被修改过，显示恢复默认按钮
            var presets = EmojiRenderStyle.CreatePresets();
            if (presets.Any(p => p.Id == style.Id) && !style.IsBuiltIn)
            {
                // 这是一个被修改过的预设样式
                ResetStyleButton.Visibility = Visibility.Visible;
            }
            else
            {
                ResetStyleButton.Visibility = Visibility.Collapsed;
            }
            
            TitleText.Text = $"编辑渲染样式";
            
            // Since _isNewStyle was just set to false, LoadStyleToUI leaves _isModified false.
            LoadStyleToUI();
        }
        
        #endregion
        
        #region Event Handlers - Style List Operations
        
        /// <summary>
        /// Starts an unsaved style. The guard keeps the two cleared selections from running the
        /// async selection handler.
        /// </summary>
        private void NewStyleButton_Click(object sender, RoutedEventArgs e)
        {
            _isLoading = true;
            
            BuiltInStyleListBox.SelectedItem = null;
            CustomStyleListBox.SelectedItem = null;
            
            // Fields not set here keep EmojiRenderStyle's defaults. The GUID Id never matches a
            // preset Id, so after saving the style goes to the custom list.
            _editingStyle = new EmojiRenderStyle
            {
                Id = Guid.NewGuid().ToString(),
                Name = "我的样式",
                IsBuiltIn = false
            };
            
            // LoadStyleToUI copies this into _isModified, so Save is enabled for the new style at
            // once.
            _isNewStyle = true;
            TitleText.Text = "新建渲染样式";
            // The Reset button is not changed here. UpdatePreview sets it only while a list has a
            // selection, and both were cleared above.
            DeleteButton.Visibility = Visibility.Collapsed;
            
            LoadStyleToUI();
            
            _isLoading = false;
            // Called after the guard is lowered, so the new style's defaults are drawn.
            UpdatePreview();
        }
        
        #endregion
        
        #region UI Loading
        
        /// <summary>
        /// Copies every field of _editingStyle into the controls, updates the panel visibility and
        /// swatches, and restores the caller's guard state afterwards. Each opacity slider is set
        /// from the alpha in the hex text. For example, "#80FF0000" has alpha 0x80 = 128, and 128 *
        /// 100 / 255 gives about 50.2.
        /// </summary>
        private void LoadStyleToUI()
        {
            // The guard is saved so that a caller who set _isLoading itself keeps it after this
            // method returns.
            bool wasLoading = _isLoading;
            _isLoading = true;
            
            StyleNameTextBox.Text = _editingStyle.Name;
            
            var fontOption = _fontOptions.FirstOrDefault(f => f.FontFamily == _editingStyle.FontFamily);
            if (fontOption != null)
            {
                FontFamilyComboBox.SelectedItem = fontOption;
            }
            else
            {
                // When the style's font is not installed, the first entry is selected instead.
                // GetStyleFromUI then writes that font back on the next preview.
                FontFamilyComboBox.SelectedIndex = 0;
            }
            
            FontColorTextBox.Text = _editingStyle.FontColor;
            // The slider shows alpha as a 0 to 100 percentage. Text with no readable alpha counts
            // as 255, which is 100.
            FontOpacitySlider.Value = GetAlphaFromHex(_editingStyle.FontColor) * 100 / 255.0;
            
            // With the guard raised, OnColorModeChanged returns early, so the panels are switched
            // further down instead.
            if (_editingStyle.ColorMode == FontColorMode.Solid)
                SolidColorModeButton.IsChecked = true;
            else
                MultiColorModeButton.IsChecked = true;
            
            BoldToggle.IsChecked = _editingStyle.IsBold;
            
            FontShadowEnabledToggle.IsChecked = _editingStyle.FontShadowEnabled;
            FontShadowFollowColorToggle.IsChecked = _editingStyle.FontShadowFollowFontColor;
            FontShadowColorTextBox.Text = _editingStyle.FontShadowColor;
            FontShadowOpacitySlider.Value = GetAlphaFromHex(_editingStyle.FontShadowColor) * 100 / 255.0;
            FontShadowBlurSlider.Value = _editingStyle.FontShadowBlurRadius;
            FontShadowDepthSlider.Value = _editingStyle.FontShadowDepth;
            
            BgShadowEnabledToggle.IsChecked = _editingStyle.BgShadowEnabled;
            BgShadowFollowColorToggle.IsChecked = _editingStyle.BgShadowFollowFontColor;
            BgShadowColorTextBox.Text = _editingStyle.BgShadowColor;
            BgShadowOpacitySlider.Value = GetAlphaFromHex(_editingStyle.BgShadowColor) * 100 / 255.0;
            BgShadowBlurSlider.Value = _editingStyle.BgShadowBlurRadius;
            BgShadowDepthSlider.Value = _editingStyle.BgShadowDepth;
            
            BackgroundEnabledToggle.IsChecked = _editingStyle.BackgroundEnabled;
            BackgroundFollowColorToggle.IsChecked = _editingStyle.BackgroundFollowFontColor;
            BackgroundBrightnessSlider.Value = _editingStyle.BackgroundBrightness;
            BackgroundColorTextBox.Text = _editingStyle.BackgroundColor;
            BackgroundOpacitySlider.Value = GetAlphaFromHex(_editingStyle.BackgroundColor) * 100 / 255.0;
            
            CornerRadiusSlider.Value = _editingStyle.CornerRadius;
            PaddingSlider.Value = _editingStyle.Padding;
            
            BorderColorTextBox.Text = _editingStyle.BorderColor;
            BorderOpacitySlider.Value = GetAlphaFromHex(_editingStyle.BorderColor) * 100 / 255.0;
            BorderThicknessSlider.Value = _editingStyle.BorderThickness;
            
            UpdateColorButtonBackground(FontColorButton, _editingStyle.FontColor);
            UpdateColorButtonBackground(FontShadowColorButton, _editingStyle.FontShadowColor);
            UpdateColorButtonBackground(BgShadowColorButton, _editingStyle.BgShadowColor);
            UpdateColorButtonBackground(BackgroundColorButton, _editingStyle.BackgroundColor);
            UpdateColorButtonBackground(BorderColorButton, _editingStyle.BorderColor);
            
            // The panels are switched here because the mode-change handler did nothing while
            // loading.
            bool isMultiColor = _editingStyle.ColorMode == FontColorMode.Multi;
            if (SolidColorPanel != null)
                SolidColorPanel.Visibility = isMultiColor ? Visibility.Collapsed : Visibility.Visible;
            if (MultiColorPanel != null)
                MultiColorPanel.Visibility = isMultiColor ? Visibility.Visible : Visibility.Collapsed;
            
            if (isMultiColor && MultiColorSchemeListPanel != null)
            {
                // The scheme list is rebuilt only in multi mode, so its highlight follows the
                // style just loaded.
                GenerateMultiColorSchemeList();
            }
            
            UpdateShadowSettingsVisibility();
            UpdateBackgroundSettingsVisibility();
            
            UpdateFontColorPickerState();
            UpdateFontShadowColorPickerState();
            UpdateBackgroundColorPickerState();
            UpdateBgShadowColorPickerState();
            
            UpdateSliderTexts();
            
            // A loaded style starts unmodified, and a new one starts modified.
            _isModified = _isNewStyle;
            UpdateSaveButtonState();
            
            // The saved value is restored, which keeps the guard as the caller had it.
            _isLoading = wasLoading;
        }
        
        /// <summary>
        /// 更新保存按钮状态
        /// </summary>
        private void UpdateSaveButtonState()
        {
            // Found by name. If no element has that name, the Save state is simply not shown.
            var saveButton = FindName("SaveButton") as Button;
            if (saveButton != null)
            {
                saveButton.IsEnabled = _isModified;
            }
        }
        
        /// <summary>
        /// Refreshes the value labels next to the sliders, skipping any label that is null. Most
        /// values show as whole numbers. Brightness shows one decimal place, border thickness drops
        /// a trailing zero (1.5 stays "1.5", 2.0 becomes "2"), and the opacities show a percent
        /// sign.
        /// </summary>
        private void UpdateSliderTexts()
        {
            if (FontShadowBlurText != null)
                FontShadowBlurText.Text = $"{FontShadowBlurSlider.Value:F0}";
            if (FontShadowDepthText != null)
                FontShadowDepthText.Text = $"{FontShadowDepthSlider.Value:F0}";
            if (BgShadowBlurText != null)
                BgShadowBlurText.Text = $"{BgShadowBlurSlider.Value:F0}";
            if (BgShadowDepthText != null)
                BgShadowDepthText.Text = $"{BgShadowDepthSlider.Value:F0}";
            if (BackgroundBrightnessText != null)
                BackgroundBrightnessText.Text = $"{BackgroundBrightnessSlider.Value:F1}";
            if (CornerRadiusText != null)
                CornerRadiusText.Text = $"{CornerRadiusSlider.Value:F0}";
            if (PaddingText != null)
                PaddingText.Text = $"{PaddingSlider.Value:F0}";
            if (BorderThicknessText != null)
                BorderThicknessText.Text = $"{BorderThicknessSlider.Value:0.#}";
            if (FontOpacityText != null)
                FontOpacityText.Text = $"{FontOpacitySlider.Value:F0}%";
            if (FontShadowOpacityText != null)
                FontShadowOpacityText.Text = $"{FontShadowOpacitySlider.Value:F0}%";
            if (BgShadowOpacityText != null)
                BgShadowOpacityText.Text = $"{BgShadowOpacitySlider.Value:F0}%";
            if (BackgroundOpacityText != null)
                BackgroundOpacityText.Text = $"{BackgroundOpacitySlider.Value:F0}%";
            if (BorderOpacityText != null)
                BorderOpacityText.Text = $"{BorderOpacitySlider.Value:F0}%";
        }
        
        #endregion
        
        #region Get Style from UI
        
        /// <summary>
        /// Copies every control back into _editingStyle, so UpdatePreview, Save and Apply all work
        /// on what is on screen. The opacity sliders are not read here, because their alpha already
        /// lives in the hex text. MultiType and CustomColorSchemeId are set directly by the scheme
        /// list.
        /// </summary>
        private void GetStyleFromUI()
        {
            if (_editingStyle == null) return;
            
            _editingStyle.Name = StyleNameTextBox.Text.Trim();
            
            var fontOption = FontFamilyComboBox.SelectedItem as FontOption;
            // With no font selected, the style falls back to Segoe UI Emoji.
            _editingStyle.FontFamily = fontOption?.FontFamily ?? "Segoe UI Emoji";
            _editingStyle.IsBold = BoldToggle.IsChecked == true;
            _editingStyle.FontColor = FontColorTextBox.Text.Trim();
            // The mode comes only from the Solid button, so if neither button is checked the style
            // is treated as Multi.
            _editingStyle.ColorMode = SolidColorModeButton.IsChecked == true ? FontColorMode.Solid : FontColorMode.Multi;
            
            _editingStyle.FontShadowEnabled = FontShadowEnabledToggle.IsChecked == true;
            _editingStyle.FontShadowFollowFontColor = FontShadowFollowColorToggle.IsChecked == true;
            // Colour texts are trimmed but not validated here. Text that cannot be parsed can make
            // the preview throw, and that exception is caught in UpdatePreview.
            _editingStyle.FontShadowColor = FontShadowColorTextBox.Text.Trim();
            _editingStyle.FontShadowBlurRadius = FontShadowBlurSlider.Value;
            _editingStyle.FontShadowDepth = FontShadowDepthSlider.Value;
            
            _editingStyle.BgShadowEnabled = BgShadowEnabledToggle.IsChecked == true;
            _editingStyle.BgShadowFollowFontColor = BgShadowFollowColorToggle.IsChecked == true;
            _editingStyle.BgShadowColor = BgShadowColorTextBox.Text.Trim();
            _editingStyle.BgShadowBlurRadius = BgShadowBlurSlider.Value;
            _editingStyle.BgShadowDepth = BgShadowDepthSlider.Value;
            
            _editingStyle.BackgroundEnabled = BackgroundEnabledToggle.IsChecked == true;
            _editingStyle.BackgroundFollowFontColor = BackgroundFollowColorToggle.IsChecked == true;
            _editingStyle.BackgroundBrightness = BackgroundBrightnessSlider.Value;
            _editingStyle.BackgroundColor = BackgroundColorTextBox.Text.Trim();
            _editingStyle.CornerRadius = CornerRadiusSlider.Value;
            _editingStyle.Padding = PaddingSlider.Value;
            
            _editingStyle.BorderColor = BorderColorTextBox.Text.Trim();
            _editingStyle.BorderThickness = BorderThicknessSlider.Value;
        }
        
        #endregion
        
        #region Preview
        
        /// <summary>
        /// Wired to the font ComboBox. It is ignored while loading, so selecting a font from code
        /// does not count as an edit.
        /// </summary>
        private void FontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            _isModified = true;
            UpdateSaveButtonState();
            UpdatePreview();
        }
        
        /// <summary>
        /// Reads the controls into _editingStyle and redraws the sample. While multi mode is on,
        /// the timer recolours the sample between calls. When the background is off, the border,
        /// corner radius and padding are all zero. Any exception is swallowed, so unparseable
        /// colour text leaves the last good preview on screen.
        /// </summary>
        private void UpdatePreview()
        {
            if (_isLoading || _editingStyle == null) return;
            
            try
            {
                GetStyleFromUI();
                
                // The checkerboard behind the preview makes colours with partial alpha visible.
                PreviewContainer.Background = CreateCheckerboardBrush();
                
                // The mode was just read from the controls, so switching modes starts or stops the
                // timer here.
                if (_editingStyle.ColorMode == FontColorMode.Multi)
                {
                    // In multi mode the timer redraws the colours every 3 s. Size, font, padding
                    // and corners are built below as in solid mode.
                    if (!_rainbowPreviewTimer.IsEnabled)
                    {
                        _rainbowPreviewTimer.Start();
                    }
                }
                else if (_rainbowPreviewTimer.IsEnabled)
                {
                    _rainbowPreviewTimer.Stop();
                }
                
                {
                    // 确保纯色模式下预览颜色不变（多色模式下取一个新颜色）
                    _editingStyle.UpdatePreviewColor();
                    
                    // Both elements are looked up by name, and if either is missing nothing is
                    // redrawn.
                    var previewText = FindName("PreviewText") as Emoji.Wpf.TextBlock;
                    var previewBorder = FindName("PreviewBorder") as Border;
                    
                    if (previewText != null && previewBorder != null)
                    {
                        // 字体画笔是纯RGB（不带Alpha），透明度通过Opacity属性实现
                        Brush fontBrush = _editingStyle.OpaqueFontBrush;
                        // Alpha is applied through Opacity rather than in the brush colour, so the
                        // text's colour and its transparency are set apart.
                        double fontOpacity = _editingStyle.FontOpacityValue;
                        
                        // When the background is off, the border and its fill turn transparent,
                        // while the shadow below still follows BgShadowEnabled.
                        Brush bgBrush = _editingStyle.BackgroundEnabled ? _editingStyle.BackgroundBrush : Brushes.Transparent;
                        Brush borderBrush = _editingStyle.BackgroundEnabled ? _editingStyle.BorderBrush : Brushes.Transparent;
                        FontFamily fontFamily = new FontFamily(_editingStyle.FontFamily);
                        Thickness borderThickness = _editingStyle.BackgroundEnabled
                            ? new Thickness(_editingStyle.BorderThickness)
                            : new Thickness(0);
                        CornerRadius cornerRadius = _editingStyle.BackgroundEnabled
                            ? new CornerRadius(_editingStyle.CornerRadius)
                            : new CornerRadius(0);
                        // Horizontal padding is Padding * 1.6 + 2. For example, Padding 5 gives 10
                        // on the left and right and 5 on the top and bottom.
                        Thickness padding = _editingStyle.BackgroundEnabled
                            ? new Thickness(_editingStyle.Padding * 1.6 + 2, _editingStyle.Padding, _editingStyle.Padding * 1.6 + 2, _editingStyle.Padding)
                            : new Thickness(0);
                        
                        previewText.Foreground = fontBrush;
                        previewText.Opacity = fontOpacity; // 使用Opacity控制透明度
                        previewText.FontFamily = fontFamily;
                        previewText.FontSize = _editingStyle.FontSize;
                        previewText.FontWeight = _editingStyle.IsBold ? FontWeights.Bold : FontWeights.Normal;
                        
                        // 启用子像素渲染，使字体边缘更清晰锐利
                        System.Windows.Media.TextOptions.SetTextFormattingMode(previewText, System.Windows.Media.TextFormattingMode.Display);
                        // Display formatting, ClearType rendering and pixel snapping keep small
                        // sample text sharp.
                        System.Windows.Media.TextOptions.SetTextRenderingMode(previewText, System.Windows.Media.TextRenderingMode.ClearType);
                        previewText.SnapsToDevicePixels = true;
                        
                        // A new effect is built on every call. Direction is not set here, so it
                        // keeps DropShadowEffect's default of 315, which matches the value set in
                        // the timer path.
                        if (_editingStyle.FontShadowEnabled)
                        {
                            previewText.Effect = new System.Windows.Media.Effects.DropShadowEffect
                            {
                                Color = _editingStyle.FontShadowOpaqueColor, // 纯RGB颜色
                                BlurRadius = _editingStyle.FontShadowBlurRadius,
                                ShadowDepth = _editingStyle.FontShadowDepth,
                                Opacity = _editingStyle.FontShadowOpacityValue // 使用Opacity控制透明度
                            };
                        }
                        else
                        {
                            previewText.Effect = null;
                        }
                        
                        previewBorder.Background = bgBrush;
                        previewBorder.BorderBrush = borderBrush;
                        previewBorder.BorderThickness = borderThickness;
                        previewBorder.CornerRadius = cornerRadius;
                        previewBorder.Padding = padding;
                        
                        if (_editingStyle.BgShadowEnabled)
                        {
                            previewBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                            {
                                Color = _editingStyle.BgShadowOpaqueColor, // 纯RGB颜色
                                BlurRadius = _editingStyle.BgShadowBlurRadius,
                                ShadowDepth = _editingStyle.BgShadowDepth,
                                Opacity = _editingStyle.BgShadowOpacityValue // 使用Opacity控制透明度
                            };
                        }
                        else
                        {
                            previewBorder.Effect = null;
                        }
                    }
                }
                
                // 更新删除按钮的显示状态
                var selectedStyle = (BuiltInStyleListBox.SelectedItem as EmojiRenderStyle) 
                                    ?? (CustomStyleListBox.SelectedItem as EmojiRenderStyle);
                // Reset and Delete follow the list selection here. For a new style neither list
                // has a selection, so the buttons keep the state that NewStyleButton_Click left.
                if (selectedStyle != null)
                {
                    var presets = EmojiRenderStyle.CreatePresets();
                    bool isPreset = presets.Any(p => p.Id == selectedStyle.Id);
                    // Reset needs a preset Id and IsBuiltIn false, the same rule
                    // LoadStyleForEditing uses.
                    ResetStyleButton.Visibility = isPreset && !selectedStyle.IsBuiltIn 
                        ? Visibility.Visible : Visibility.Collapsed;
                    DeleteButton.Visibility = selectedStyle.IsBuiltIn ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            catch (System.Exception)
            {
                // 预览更新失败时静默处理
            }
        }
        
        /// <summary>
        /// Shows each shadow's settings panel only when its enable toggle is checked.
        /// </summary>
        private void UpdateShadowSettingsVisibility()
        {
            FontShadowSettingsPanel.Visibility = FontShadowEnabledToggle.IsChecked == true 
                ? Visibility.Visible : Visibility.Collapsed;
            BgShadowSettingsPanel.Visibility = BgShadowEnabledToggle.IsChecked == true 
                ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Shows the background settings panel only when the background toggle is checked.
        /// </summary>
        private void UpdateBackgroundSettingsVisibility()
        {
            BackgroundSettingsPanel.Visibility = BackgroundEnabledToggle.IsChecked == true 
                ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// When the font shadow follows the font colour, its own colour picker is hidden.
        /// </summary>
        private void UpdateFontShadowColorPickerState()
        {
            bool followFontColor = FontShadowFollowColorToggle?.IsChecked == true;
            if (FontShadowColorPickerGrid != null)
                FontShadowColorPickerGrid.Visibility = followFontColor ? Visibility.Collapsed : Visibility.Visible;
        }
        
        /// <summary>
        /// Following the font colour hides the background and border colour pickers and shows the
        /// brightness control in their place.
        /// </summary>
        private void UpdateBackgroundColorPickerState()
        {
            bool followFontColor = BackgroundFollowColorToggle?.IsChecked == true;
            if (BackgroundColorPickerGrid != null)
                BackgroundColorPickerGrid.Visibility = followFontColor ? Visibility.Collapsed : Visibility.Visible;
            if (BorderColorPickerGrid != null)
                BorderColorPickerGrid.Visibility = followFontColor ? Visibility.Collapsed : Visibility.Visible;
            if (BackgroundBrightnessGrid != null)
                BackgroundBrightnessGrid.Visibility = followFontColor ? Visibility.Visible : Visibility.Collapsed;
        }
        
        /// <summary>
        /// When the background shadow follows the font colour, its own colour picker is hidden.
        /// </summary>
        private void UpdateBgShadowColorPickerState()
        {
            bool followFontColor = BgShadowFollowColorToggle?.IsChecked == true;
            if (BgShadowColorPickerGrid != null)
                BgShadowColorPickerGrid.Visibility = followFontColor ? Visibility.Collapsed : Visibility.Visible;
        }
        
        /// <summary>
        /// The mode is read from the Multi button here, while GetStyleFromUI reads the Solid
        /// button. UpdatePreview then starts or stops the colour timer to match.
        /// </summary>
        private void OnColorModeChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            
            bool isMultiColor = MultiColorModeButton.IsChecked == true;
            if (SolidColorPanel != null)
                SolidColorPanel.Visibility = isMultiColor ? Visibility.Collapsed : Visibility.Visible;
            if (MultiColorPanel != null)
                MultiColorPanel.Visibility = isMultiColor ? Visibility.Visible : Visibility.Collapsed;
            
            // The list is rebuilt each time multi mode is shown, so its highlight follows the style
            // now being edited rather than one loaded earlier.
            if (isMultiColor && MultiColorSchemeListPanel != null)
            {
                GenerateMultiColorSchemeList();
            }
            
            _isModified = true;
            UpdateSaveButtonState();
            UpdatePreview();
        }
        
        /// <summary>
        /// Rebuilds the scheme rows from scratch. The two built-in palettes come first, with no
        /// scheme Id, followed by every scheme from ColorSchemeService in the order it returns
        /// them. Callers rebuild after each selection, edit or delete, so the highlight always
        /// matches _editingStyle.
        /// </summary>
        private void GenerateMultiColorSchemeList()
        {
            if (MultiColorSchemeListPanel == null) return;
            
            MultiColorSchemeListPanel.Children.Clear();
            
            AddMultiColorSchemeListItem("随机彩虹色", MultiColorType.RandomRainbow, 
                EmojiRenderStyle.GetRainbowColors(), null, true);
            AddMultiColorSchemeListItem("莫兰迪色", MultiColorType.Morandi, 
                EmojiRenderStyle.GetMorandiColors(), null, true);
            
            // Custom schemes are fetched again on every rebuild, so schemes added or removed in
            // the editor appear at once.
            var customSchemes = ColorSchemeService.Instance.GetAllSchemes();
            foreach (var scheme in customSchemes)
            {
                AddMultiColorSchemeListItem(scheme.Name, MultiColorType.Custom, 
                    scheme.Colors.ToArray(), scheme.Id, false);
            }
        }

        /// <summary>
        /// Builds one row for a scheme. The row selects the scheme on click, and the edit and
        /// delete buttons appear on hover. Built-in schemes get no delete button.
        /// </summary>
        private void AddMultiColorSchemeListItem(string name, MultiColorType type, string[] colors, string schemeId, bool isBuiltIn)
        {
            // Built-in types match on type alone, and custom rows also need the same Id. For
            // example, a style whose MultiType is Morandi highlights the Morandi row whatever
            // CustomColorSchemeId holds.
            bool isSelected = _editingStyle.MultiType == type && 
                              (type != MultiColorType.Custom || _editingStyle.CustomColorSchemeId == schemeId);
            
            // FindResource throws when a key is not found, so both row styles must exist in the
            // window's resources.
            var item = new Border
            {
                Style = FindResource(isSelected ? "MultiColorSchemeListItemSelectedStyle" : "MultiColorSchemeListItemStyle") as Style,
                Tag = new { Type = type, SchemeId = schemeId, IsBuiltIn = isBuiltIn }
            };

            // Three columns: the swatches at natural width, the name filling the middle, and the
            // actions at natural width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 颜色
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 名称
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 操作

            // 左侧：颜色预览
            var colorPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // At most five swatches are drawn. A scheme with eight colours shows its first five.
            int colorCount = Math.Min(colors.Length, 5);
            for (int i = 0; i < colorCount; i++)
            {
                var colorBox = new Border
                {
                    Width = 14,
                    Height = 14,
                    Background = new SolidColorBrush(ParseColor(colors[i], Colors.Black)), // 无法解析的颜色文字显示为黑色，不让列表构建中断
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 4, 0)
                };
                // Each swatch is 14 px wide with a 4 px right margin, so five of them take 90 px
                // before the panel's own 10 px margin.
                colorPanel.Children.Add(colorBox);
            }
            // The swatch panel goes in the first column.
            Grid.SetColumn(colorPanel, 0);
            grid.Children.Add(colorPanel);

            // 中间：名称
            var nameBlock = new TextBlock
            {
                Text = name,
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The name takes the star column and is cut with an ellipsis when the row is narrow.
            Grid.SetColumn(nameBlock, 1);
            grid.Children.Add(nameBlock);
            
            // 右侧：编辑和删除按钮
            var actionPanel = new StackPanel
            { 
                Orientation = Orientation.Horizontal, 
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            
            // Each click on the edit button receives the row's own type, Id, name and colours
            // through the closure.
            var editButton = new Button
            {
                Style = FindResource("EditButtonStyle") as Style,
                Tag = new { Type = type, SchemeId = schemeId, Name = name }
            };
            editButton.Click += (s, e) =>
            {
                // The click is marked handled, so the row's selection logic does not run for it.
                e.Handled = true;
                // Built-in rows go to the copy path, and custom rows edit the stored scheme.
                EditOrCloneScheme(type, schemeId, name, colors, isBuiltIn);
            };
            actionPanel.Children.Add(editButton);
            
            // The delete button takes the same collapsed rule as the existing comment, keyed on
            // isBuiltIn.
            var deleteButton = new Button
            {
                Style = FindResource("DeleteButtonStyle") as Style,
                Tag = schemeId,
                // 预设配色方案没有 Id，不能删除
                Visibility = isBuiltIn ? Visibility.Collapsed : Visibility.Visible
            };
            deleteButton.Click += (s, e) =>
            {
                e.Handled = true;
                DeleteCustomColorScheme(schemeId);
            };
            actionPanel.Children.Add(deleteButton);
            
            // The edit and delete buttons go in the last column.
            Grid.SetColumn(actionPanel, 2);
            grid.Children.Add(actionPanel);

            item.Child = grid;
            // The edit and delete buttons show only while the pointer is over the row.
            item.MouseEnter += (s, e) => actionPanel.Visibility = Visibility.Visible;
            item.MouseLeave += (s, e) => actionPanel.Visibility = Visibility.Collapsed;
            // Clicking a row selects it. For built-in rows, schemeId is null, which also clears
            // any custom scheme Id the style held. The list is rebuilt to move the highlight, so
            // this row is replaced while its own handler runs.
            item.MouseLeftButtonDown += (s, e) => {
                // 如果点击的是按钮，不触发选择
                if (e.OriginalSource is Button) return;
                
                _editingStyle.MultiType = type;
                _editingStyle.CustomColorSchemeId = schemeId;
                GenerateMultiColorSchemeList();
                _isModified = true;
                UpdateSaveButtonState();
                UpdatePreview();
            };

            MultiColorSchemeListPanel.Children.Add(item);
        }
        
        /// <summary>
        /// Opens the scheme editor. A built-in palette is edited as a new unsaved copy whose
        /// colours are copied into a new list. After a successful save, the copy is added to the
        /// service and becomes the style's scheme. A custom scheme is loaded by Id and updated in
        /// place, and an unknown Id ends the method.
        /// </summary>
        private void EditOrCloneScheme(MultiColorType type, string schemeId, string name, string[] colors, bool isBuiltIn)
        {
            CustomColorScheme schemeToEdit;
            
            if (isBuiltIn || type != MultiColorType.Custom)
            {
                // 对于预设配色方案，创建一个副本进行编辑
                schemeToEdit = new CustomColorScheme
                {
                    Name = name + " 副本",
                    Colors = new List<string>(colors)
                };
            }
            else
            {
                schemeToEdit = ColorSchemeService.Instance.GetSchemeById(schemeId);
                // The scheme may have been removed since the row was built, and then nothing
                // opens.
                if (schemeToEdit == null) return;
            }
            
            var editorWindow = new CustomColorSchemeEditorWindow(schemeToEdit);
            editorWindow.Owner = this;
            // The result counts only when the dialog returns true and the editor reports IsSaved.
            if (editorWindow.ShowDialog() == true && editorWindow.IsSaved)
            {
                var editedScheme = editorWindow.EditedScheme;
                
                if (isBuiltIn || type != MultiColorType.Custom)
                {
                    // 保存为新的自定义方案
                    ColorSchemeService.Instance.AddScheme(editedScheme);
                    // The new copy is selected at once, so the style uses it without a second
                    // click.
                    _editingStyle.MultiType = MultiColorType.Custom;
                    _editingStyle.CustomColorSchemeId = editedScheme.Id;
                }
                else
                {
                    // 更新现有方案
                    ColorSchemeService.Instance.UpdateScheme(editedScheme);
                }
                
                // The list is rebuilt so the swatches, name and highlight match what was saved.
                GenerateMultiColorSchemeList();
                _isModified = true;
            UpdateSaveButtonState();
                UpdatePreview();
            }
        }
        
        private void EditCustomColorScheme(string schemeId)
        {
            var scheme = ColorSchemeService.Instance.GetSchemeById(schemeId);
            if (scheme == null) return;
            
            var editorWindow = new CustomColorSchemeEditorWindow(scheme);
            editorWindow.Owner = this;
            if (editorWindow.ShowDialog() == true && editorWindow.IsSaved)
            {
                var editedScheme = editorWindow.EditedScheme;
                ColorSchemeService.Instance.UpdateScheme(editedScheme);
                
                GenerateMultiColorSchemeList();
                
                _isModified = true;
            UpdateSaveButtonState();
                UpdatePreview();
            }
        }
        
        /// <summary>
        /// Asks before deleting. If the style being edited uses the deleted scheme, it falls back
        /// to the random rainbow with no scheme Id. Other stored styles that name the scheme are
        /// not touched here.
        /// </summary>
        private void DeleteCustomColorScheme(string schemeId)
        {
            if (System.Windows.MessageBox.Show("确定要删除此配色方案吗？", "确认删除",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                // Deletion goes through the shared scheme service, so it affects every style that
                // reads from it.
                ColorSchemeService.Instance.DeleteScheme(schemeId);
                
                // Only the working copy's reference is checked and cleared.
                if (_editingStyle.CustomColorSchemeId == schemeId)
                {
                    _editingStyle.MultiType = MultiColorType.RandomRainbow;
                    _editingStyle.CustomColorSchemeId = null;
                }
                
                GenerateMultiColorSchemeList();
                _isModified = true;
                UpdateSaveButtonState();
                UpdatePreview();
            }
        }
        
        /// <summary>
        /// Passing null to the editor starts a blank scheme. Once saved, it is added to the service
        /// and becomes the style's scheme.
        /// </summary>
        private void AddCustomColorScheme_Click(object sender, RoutedEventArgs e)
        {
            var editorWindow = new CustomColorSchemeEditorWindow(null);
            editorWindow.Owner = this;
            if (editorWindow.ShowDialog() == true && editorWindow.IsSaved)
            {
                var newScheme = editorWindow.EditedScheme;
                ColorSchemeService.Instance.AddScheme(newScheme);
                GenerateMultiColorSchemeList();
                
                _editingStyle.MultiType = MultiColorType.Custom;
                _editingStyle.CustomColorSchemeId = newScheme.Id;
                _isModified = true;
            UpdateSaveButtonState();
                UpdatePreview();
            }
        }
        
        private void UpdateFontColorPickerState()
        {
        }
        
        /// <summary>
        /// Turning the background on with an empty or Transparent colour sets opaque white, so the
        /// background shows at once.
        /// </summary>
        private void OnBackgroundToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            
            _isModified = true;
            UpdateSaveButtonState();
            
            if (BackgroundEnabledToggle.IsChecked == true)
            {
                if (string.IsNullOrEmpty(BackgroundColorTextBox.Text) || 
                    BackgroundColorTextBox.Text.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                {
                    // "#FFFFFFFF" is opaque white: alpha FF followed by RGB FFFFFF.
                    BackgroundColorTextBox.Text = "#FFFFFFFF";
                    UpdateColorButtonBackground(BackgroundColorButton, BackgroundColorTextBox.Text);
                }
            }
            
            UpdateBackgroundSettingsVisibility();
            UpdatePreview();
        }
        
        /// <summary>
        /// Clicking the preset title toggles the list just as the arrow button does.
        /// </summary>
        private void BuiltInTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isBuiltInExpanded = !_isBuiltInExpanded;
            UpdateBuiltInExpanded();
        }
        
        /// <summary>
        /// Colours the swatch behind a colour button. Empty text or Transparent shows the
        /// checkerboard, text that cannot be parsed shows plain white, and any other colour is
        /// drawn with its alpha, for example "#80FF0000" as half-transparent red.
        /// </summary>
        private void UpdateColorButtonBackground(Button button, string colorString)
        {
            try
            {
                if (string.IsNullOrEmpty(colorString) || 
                    colorString.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                {
                    button.Background = CreateCheckerboardBrush();
                }
                else
                {
                    Color color = (Color)ColorConverter.ConvertFromString(colorString);
                    button.Background = new SolidColorBrush(color);
                }
            }
            catch
            {
                button.Background = Brushes.White;
            }
        }
        
        /// <summary>
        /// Each 16 px tile is white with light grey 8 px squares at the top-left and bottom-right.
        /// Absolute viewport units keep the squares at 16 px whatever size the element is.
        /// </summary>
        private Brush CreateCheckerboardBrush()
        {
            var drawingBrush = new DrawingBrush();
            drawingBrush.TileMode = TileMode.Tile;
            drawingBrush.Viewport = new Rect(0, 0, 16, 16);
            drawingBrush.ViewportUnits = BrushMappingMode.Absolute;
            
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            drawingGroup.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
            drawingGroup.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(8, 8, 8, 8))));
            
            drawingBrush.Drawing = drawingGroup;
            return drawingBrush;
        }
        
        /// <summary>
        /// Each colour button follows the same steps: it opens the dialog with the current text,
        /// and on OK writes the result, resyncs the opacity slider from its alpha and updates the
        /// swatch.
        /// </summary>
        private void FontColorButton_Click(object sender, RoutedEventArgs e)
        {
            string result = ShowColorDialog(FontColorTextBox.Text);
            if (result != null)
            {
                FontColorTextBox.Text = result;
                FontOpacitySlider.Value = GetAlphaFromHex(result) * 100 / 255.0;
                UpdateColorButtonBackground(FontColorButton, result);
            }
        }
        
        /// <summary>
        /// Handles the font shadow colour through the same dialog flow as the font colour.
        /// </summary>
        private void FontShadowColorButton_Click(object sender, RoutedEventArgs e)
        {
            string result = ShowColorDialog(FontShadowColorTextBox.Text);
            if (result != null)
            {
                FontShadowColorTextBox.Text = result;
                FontShadowOpacitySlider.Value = GetAlphaFromHex(result) * 100 / 255.0;
                UpdateColorButtonBackground(FontShadowColorButton, result);
            }
        }
        
        /// <summary>
        /// Handles the background shadow colour through the same dialog flow.
        /// </summary>
        private void BgShadowColorButton_Click(object sender, RoutedEventArgs e)
        {
            string result = ShowColorDialog(BgShadowColorTextBox.Text);
            if (result != null)
            {
                BgShadowColorTextBox.Text = result;
                BgShadowOpacitySlider.Value = GetAlphaFromHex(result) * 100 / 255.0;
                UpdateColorButtonBackground(BgShadowColorButton, result);
            }
        }
        
        private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            string result = ShowColorDialog(BackgroundColorTextBox.Text);
            if (result != null)
            {
                BackgroundColorTextBox.Text = result;
                // Like the other pickers, the opacity slider is resynced from the picked colour.
                BackgroundOpacitySlider.Value = GetAlphaFromHex(result) * 100 / 255.0;
                UpdateColorButtonBackground(BackgroundColorButton, result);
            }
        }
        
        /// <summary>
        /// Handles the border colour through the same dialog flow.
        /// </summary>
        private void BorderColorButton_Click(object sender, RoutedEventArgs e)
        {
            string result = ShowColorDialog(BorderColorTextBox.Text);
            if (result != null)
            {
                BorderColorTextBox.Text = result;
                BorderOpacitySlider.Value = GetAlphaFromHex(result) * 100 / 255.0;
                UpdateColorButtonBackground(BorderColorButton, result);
            }
        }
        
        /// <summary>
        /// Returns "#AARRGGBB" with the current colour's alpha, or null on cancel. Text that cannot
        /// be parsed leaves the dialog at its default colour.
        /// </summary>
        private string ShowColorDialog(string currentColor)
        {
            // Uses the Windows Forms colour dialog. The try block only presets its colour and does
            // not affect the result.
            var colorDialog = new System.Windows.Forms.ColorDialog();
            
            try
            {
                // Empty text and Transparent are skipped, so the dialog opens at its default
                // colour.
                if (!string.IsNullOrEmpty(currentColor) && 
                    !currentColor.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                {
                    Color wpfColor = (Color)ColorConverter.ConvertFromString(currentColor);
                    colorDialog.Color = System.Drawing.Color.FromArgb(wpfColor.A, wpfColor.R, wpfColor.G, wpfColor.B);
                }
            }
            catch { }
            
            // FullOpen shows the custom colour section at once, and AnyColor allows any colour to
            // be chosen.
            colorDialog.FullOpen = true;
            colorDialog.AnyColor = true;
            
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var selectedColor = colorDialog.Color;
                // The dialog has no alpha, so the current colour's alpha is kept, or FF when it is
                // fully transparent. X2 pads each channel to two hex digits. For example, A=255,
                // R=16, G=0, B=171 gives "#FF1000AB".
                int alpha = GetAlphaFromHex(currentColor);
                return $"#{(alpha > 0 ? alpha : 255):X2}{selectedColor.R:X2}{selectedColor.G:X2}{selectedColor.B:X2}";
            }
            
            return null;
        }
        
        #endregion
        
        #region Property Changed Events
        
        /// <summary>
        /// Shared handler for the toggles and colour text boxes. It marks the style modified and
        /// shows or hides the panels that depend on the toggle that fired. It then updates the
        /// swatch for whichever colour text changed and redraws the preview.
        /// </summary>
        private void OnStylePropertyChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            
            _isModified = true;
            UpdateSaveButtonState();
            
            if (sender == FontShadowEnabledToggle || sender == BgShadowEnabledToggle)
            {
                UpdateShadowSettingsVisibility();
            }
            else if (sender == BackgroundEnabledToggle)
            {
                UpdateBackgroundSettingsVisibility();
            }
            else if (sender == FontShadowFollowColorToggle)
            {
                UpdateFontShadowColorPickerState();
            }
            else if (sender == BackgroundFollowColorToggle)
            {
                UpdateBackgroundColorPickerState();
            }
            else if (sender == BgShadowFollowColorToggle)
            {
                UpdateBgShadowColorPickerState();
            }
            
            if (sender == FontColorTextBox)
            {
                UpdateColorButtonBackground(FontColorButton, FontColorTextBox.Text);
            }
            else if (sender == FontShadowColorTextBox)
            {
                UpdateColorButtonBackground(FontShadowColorButton, FontShadowColorTextBox.Text);
            }
            else if (sender == BgShadowColorTextBox)
            {
                UpdateColorButtonBackground(BgShadowColorButton, BgShadowColorTextBox.Text);
            }
            else if (sender == BackgroundColorTextBox)
            {
                UpdateColorButtonBackground(BackgroundColorButton, BackgroundColorTextBox.Text);
            }
            else if (sender == BorderColorTextBox)
            {
                UpdateColorButtonBackground(BorderColorButton, BorderColorTextBox.Text);
            }

            UpdatePreview();
        }
        
        /// <summary>
        /// TextChangedEventArgs derives from RoutedEventArgs, so text boxes reuse the same logic
        /// through this cast.
        /// </summary>
        private void OnStylePropertyChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            OnStylePropertyChanged(sender, (RoutedEventArgs)e);
        }
        
        /// <summary>
        /// Refreshes every slider label. For the five opacity sliders, it also rewrites the alpha
        /// digits of the matching colour text before redrawing.
        /// </summary>
        private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            
            _isModified = true;
            UpdateSaveButtonState();
            UpdateSliderTexts();
            
            if (sender == FontOpacitySlider)
            {
                UpdateHexFromOpacity(FontColorTextBox, FontOpacitySlider);
            }
            else if (sender == FontShadowOpacitySlider)
            {
                UpdateHexFromOpacity(FontShadowColorTextBox, FontShadowOpacitySlider);
            }
            else if (sender == BgShadowOpacitySlider)
            {
                UpdateHexFromOpacity(BgShadowColorTextBox, BgShadowOpacitySlider);
            }
            else if (sender == BackgroundOpacitySlider)
            {
                UpdateHexFromOpacity(BackgroundColorTextBox, BackgroundOpacitySlider);
            }
            else if (sender == BorderOpacitySlider)
            {
                UpdateHexFromOpacity(BorderColorTextBox, BorderOpacitySlider);
            }
            
            UpdatePreview();
        }
        
        /// <summary>
        /// The percentage is truncated to an alpha. For example, 50 gives 127.5, which truncates to
        /// 127 (0x7F). Loaded again, that shows as 127 * 100 / 255, about 49.8.
        /// </summary>
        private void UpdateHexFromOpacity(System.Windows.Controls.TextBox textBox, Slider slider)
        {
            string currentHex = textBox.Text.Trim();
            int alpha = (int)(slider.Value * 255 / 100);
            textBox.Text = UpdateAlphaInHex(currentHex, alpha);
        }
        
        /// <summary>
        /// Returns 255 for empty text, 0 for Transparent, and the first two hex digits for
        /// eight-digit values. Six-digit values, named colours and leading digits that are not hex
        /// all return 255.
        /// </summary>
        private int GetAlphaFromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return 255;
            if (hex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)) return 0;
            
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 8)
            {
                if (int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int alpha))
                {
                    return alpha;
                }
            }
            return 255;
        }
        
        /// <summary>
        /// Keeps the RGB part and puts the new alpha in front. An eight-digit value loses its old
        /// alpha, while any length other than 6 or 8 becomes white. For example, ("#80FF0000", 255)
        /// gives "#FFFF0000", and ("Red", 128) gives "#80FFFFFF".
        /// </summary>
        private string UpdateAlphaInHex(string hex, int alpha)
        {
            if (string.IsNullOrEmpty(hex) || hex.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
            {
                hex = "#FFFFFF";
            }
            
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 8) hex = hex.Substring(2);
            if (hex.Length != 6) hex = "FFFFFF";
            
            return $"#{alpha:X2}{hex}";
        }
        
        #endregion
        
        #region Button Handlers
        
        /// <summary>
        /// Requires a style and a non-blank name, then writes the controls through AddStyle or
        /// UpdateStyle. The window stays open and DialogResult is left unchanged.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStyle == null)
            {
                CuteMessageBox.Show(this, "请先选择或新建一个样式", "提示", CuteMessageType.Info);
                return;
            }
            
            if (string.IsNullOrWhiteSpace(StyleNameTextBox.Text))
            {
                CuteMessageBox.Show(this, "请输入样式名称", "提示", CuteMessageType.Info);
                return;
            }
            
            // Reads the controls first, so what is written is exactly what is on screen.
            GetStyleFromUI();
            
            if (_isNewStyle)
            {
                EmojiRenderStyleService.Instance.AddStyle(_editingStyle);
                // After the first add, later saves of the same style go through UpdateStyle.
                _isNewStyle = false;
            }
            else
            {
                EmojiRenderStyleService.Instance.UpdateStyle(_editingStyle);
            }
            
            // Switches to a fresh copy of the instance the service now holds, so later edits and
            // previews stay off the stored style until the next Save or Apply.
            var updatedStyle = EmojiRenderStyleService.Instance.GetStyleById(_editingStyle.Id);
            if (updatedStyle != null)
            {
                _editingStyle = updatedStyle.Clone(true);
            }
            
            // Lists are rebuilt so a new or renamed style appears, then reselected by Id. The
            // guard in SelectStyleInList keeps that from reloading the style.
            LoadStyleLists();
            SelectStyleInList(_editingStyle);
            
            // Recorded for ShowEditStyleDialog, but it is returned only if the window is later
            // closed through Apply.
            ResultStyle = _editingStyle;
            // Save is disabled until the next edit.
            _isModified = false;
            UpdateSaveButtonState();
            UpdatePreview();
            
            CuteMessageBox.Success(this, "样式已保存", "成功");
        }
        
        /// <summary>
        /// Closes without applying, so ShowEditStyleDialog returns null.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        /// <summary>
        /// Stops the colour timer before closing so it does not keep ticking.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 停止定时器
            if (_rainbowPreviewTimer != null && _rainbowPreviewTimer.IsEnabled)
            {
                _rainbowPreviewTimer.Stop();
            }
            
            DialogResult = false;
            Close();
        }
        
        /// <summary>
        /// Works only on a style that is not built in, and only after confirmation. Once the lists
        /// are reloaded, the first preset is selected, and the selection handler then loads it.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStyle == null || _editingStyle.IsBuiltIn)
                return;
            
            if (CuteMessageBox.Confirm(this, $"确定要删除样式 \"{_editingStyle.Name}\" 吗?", "确认删除"))
            {
                EmojiRenderStyleService.Instance.DeleteStyle(_editingStyle.Id);
                
                LoadStyleLists();
                
                if (BuiltInStyleListBox.Items.Count > 0)
                    BuiltInStyleListBox.SelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// In multi mode, only a new preview colour is picked. Otherwise the full preview is
        /// rebuilt from the controls.
        /// </summary>
        private void RefreshPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (_editingStyle != null && _editingStyle.ColorMode == FontColorMode.Multi)
            {
                UpdateRainbowPreviewColor();
            }
            else
            {
                UpdatePreview();
            }
        }
        
        /// <summary>
        /// 恢复样式为默认值
        /// </summary>
        private void ResetStyleButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the selection rather than _editingStyle, so Reset acts on the stored style
            // that is listed.
            var selectedStyle = (BuiltInStyleListBox.SelectedItem as EmojiRenderStyle) 
                                ?? (CustomStyleListBox.SelectedItem as EmojiRenderStyle);
            
            if (selectedStyle == null)
                return;
            
            // Deletes the stored style and reloads the lists. If the service still returns a style
            // for the same Id, that style is reselected and loaded with Reset hidden again.
            // Otherwise the editor keeps showing what it had.
            if (CuteMessageBox.Confirm(this, $"确定要恢复样式 \"{selectedStyle.Name}\" 的默认设置吗？", "恢复默认"))
            {
                // 删除已修改的样式，让系统使用预设值
                EmojiRenderStyleService.Instance.DeleteStyle(selectedStyle.Id);
                
                // 刷新样式列表
                LoadStyleLists();
                
                // 重新选中该样式
                var restoredStyle = EmojiRenderStyleService.Instance.GetStyleById(selectedStyle.Id);
                if (restoredStyle != null)
                {
                    SelectStyleInList(restoredStyle);
                    LoadStyleForEditing(restoredStyle);
                    UpdatePreview();
                }
            }
        }
        
        /// <summary>
        /// Applies and closes. Unmodified styles are not written again, and a modified style with a
        /// blank name is rejected as in Save.
        /// </summary>
        private void ApplyStyleButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a working style, the button does nothing and the window stays open.
            if (_editingStyle == null)
                return;
            
            // Reads the controls even when nothing is written, so the lookup below uses the
            // current Id.
            GetStyleFromUI();
            
            // An unmodified style skips the write and the name check, but the dialog still closes
            // with a result.
            if (_isModified)
            {
                if (string.IsNullOrWhiteSpace(StyleNameTextBox.Text))
                {
                    CuteMessageBox.Show(this, "请输入样式名称", "提示", CuteMessageType.Info);
                    return;
                }
                if (_isNewStyle)
                {
                    EmojiRenderStyleService.Instance.AddStyle(_editingStyle);
                }
                else
                {
                    EmojiRenderStyleService.Instance.UpdateStyle(_editingStyle);
                }
            }
            
            // ResultStyle becomes the service's stored object, not the working clone. If the
            // lookup fails, ResultStyle keeps any value an earlier Save left.
            var updatedStyle = EmojiRenderStyleService.Instance.GetStyleById(_editingStyle.Id);
            if (updatedStyle != null)
            {
                ResultStyle = updatedStyle;
            }
            
            // This is the only place DialogResult becomes true, which is what lets
            // ShowEditStyleDialog return a style.
            DialogResult = true;
            Close();
        }
        
        #endregion
        
        #region Timer Methods
        
        /// <summary>
        /// The mode is checked again on each tick in case it changed since the timer started.
        /// </summary>
        private void RainbowPreviewTimer_Tick(object sender, EventArgs e)
        {
            if (_editingStyle != null && _editingStyle.ColorMode == FontColorMode.Multi)
            {
                UpdateRainbowPreviewColor();
            }
        }
        
        /// <summary>
        /// Recolours the text, background, border and both shadows with a fresh preview colour.
        /// Size, font, padding and corners are left as UpdatePreview set them. The border is
        /// optional, but without the text element nothing is drawn, and any exception is ignored.
        /// </summary>
        private void UpdateRainbowPreviewColor()
        {
            var previewText = FindName("PreviewText") as Emoji.Wpf.TextBlock;
            var previewBorder = FindName("PreviewBorder") as Border;
            if (previewText == null || _editingStyle == null) return;
            
            try
            {
                // Picks the next colour that the brushes below read from.
                _editingStyle.UpdatePreviewColor();
                
                // 使用纯RGB画笔 + Opacity控制透明度
                previewText.Foreground = _editingStyle.OpaqueFontBrush;
                previewText.Opacity = _editingStyle.FontOpacityValue;
                
                if (previewBorder != null)
                {
                    Brush bgBrush = _editingStyle.BackgroundEnabled ? _editingStyle.BackgroundBrush : Brushes.Transparent;
                    Brush borderBrush = _editingStyle.BackgroundEnabled ? _editingStyle.BorderBrush : Brushes.Transparent;
                    previewBorder.Background = bgBrush;
                    previewBorder.BorderBrush = borderBrush;
                    
                    if (_editingStyle.BgShadowEnabled)
                    {
                        var color = _editingStyle.BgShadowOpaqueColor; // 纯RGB颜色
                        double opacity = _editingStyle.BgShadowOpacityValue; // 单独处理透明度
                        previewBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = color,
                            BlurRadius = _editingStyle.BgShadowBlurRadius,
                            ShadowDepth = _editingStyle.BgShadowDepth,
                            Opacity = opacity,
                            Direction = 315
                        };
                    }
                    else
                    {
                        previewBorder.Effect = null;
                    }
                }
                
                if (_editingStyle.FontShadowEnabled)
                {
                    var color = _editingStyle.FontShadowOpaqueColor; // 纯RGB颜色
                    double opacity = _editingStyle.FontShadowOpacityValue; // 单独处理透明度
                    previewText.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = color,
                        BlurRadius = _editingStyle.FontShadowBlurRadius,
                        ShadowDepth = _editingStyle.FontShadowDepth,
                        Opacity = opacity,
                        Direction = 315
                    };
                }
                else
                {
                    previewText.Effect = null;
                }
            }
            catch (System.Exception)
            {
                // 更新预览颜色失败时静默处理
            }
        }
        
        private Brush CreateRainbowGradientBrush()
        {
            var brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 0);
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FF0000"), 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FF7F00"), 0.166));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFFF00"), 0.333));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00FF00"), 0.5));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00FFFF"), 0.666));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#0000FF"), 0.833));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#9400D3"), 1.0));
            return brush;
        }
        
        #endregion

        #region Built-in Styles Collapse
        
        private void BuiltInToggleButton_Click(object sender, RoutedEventArgs e)
        {
            _isBuiltInExpanded = !_isBuiltInExpanded;
            UpdateBuiltInExpanded();
        }
        
        /// <summary>
        /// Shows or hides the preset list and turns the first Path found in the toggle button to 0
        /// degrees when expanded or -90 when collapsed. If that Path has no RotateTransform at that
        /// moment, only the list's visibility changes.
        /// </summary>
        private void UpdateBuiltInExpanded()
        {
            BuiltInStyleListBox.Visibility = _isBuiltInExpanded ? Visibility.Visible : Visibility.Collapsed;
            
            if (this.BuiltInToggleButton != null)
            {
                var arrow = FindVisualChild<System.Windows.Shapes.Path>(this.BuiltInToggleButton);
                if (arrow?.RenderTransform is System.Windows.Media.RotateTransform transform)
                {
                    transform.Angle = _isBuiltInExpanded ? 0 : -90;
                }
            }
        }
        
        /// <summary>
        /// Searches depth first. Each child is tested before its own subtree, and the first match
        /// in that order is returned, or null if none is found.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;
                var foundChild = FindVisualChild<T>(child);
                if (foundChild != null)
                    return foundChild;
            }
            return null;
        }
        
        /// <summary>
        /// Scrolls the outer viewer by a third of the wheel delta and marks the event handled, so
        /// an inner list does not take the scroll. A standard notch of 120 moves 40 px.
        /// </summary>
        private void StyleListScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3);
                e.Handled = true;
            }
        }
        
        #endregion

        #region Helper Methods
        
        private static Brush ParseBrush(string colorString, Brush defaultBrush)
        {
            try
            {
                if (string.IsNullOrEmpty(colorString) || colorString.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                    return Brushes.Transparent;
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorString));
            }
            catch
            {
                return defaultBrush;
            }
        }
        
        /// <summary>
        /// Empty text and text that cannot be parsed both return the given default. Transparent is
        /// passed to ColorConverter like any other named colour.
        /// </summary>
        private static Color ParseColor(string colorString, Color defaultColor)
        {
            try
            {
                if (string.IsNullOrEmpty(colorString)) return defaultColor;
                return (Color)ColorConverter.ConvertFromString(colorString);
            }
            catch
            {
                return defaultColor;
            }
        }
        
        #endregion
    }
}
