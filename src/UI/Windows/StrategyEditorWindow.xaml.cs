/*
 * Edits a strategy's animation parameters and previews the effect live. The constructor fills the
 * sliders from the parameters and then starts two 500 ms timers: one blinks a fake caret, the
 * other drops an emoji at the caret each tick. Both the preview and the slider loader read the
 * pending reset defaults when there are any, otherwise the strategy's stored parameters. The
 * sliders themselves are read only on Save. Save adopts any reset defaults, writes every slider
 * value into the strategy's parameter object, and closes with a true dialog result. A built-in
 * strategy is refused, and Cancel closes without writing slider values.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EmojiTyping.Models;
using EmojiTyping.Core.Effects;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 策略编辑器窗口
    /// </summary>
    public partial class StrategyEditorWindow : Window
    {
        /// <summary>
        /// The strategy being edited. It is the caller's instance, so Save changes it in place and
        /// Strategy returns the same object.
        /// </summary>
        private EmojiStrategy _strategy;
        /// <summary>
        /// True while LoadAnimationParams assigns slider values, so that change handlers ignore the
        /// values set by code.
        /// </summary>
        private bool _isLoadingParams = false;
        /// <summary>
        /// Fires TriggerPreviewAnimation every 500 ms; stopped in OnClosed.
        /// </summary>
        private DispatcherTimer? _previewTimer;
        private DispatcherTimer? _caretBlinkTimer;
        /// <summary>
        /// Defaults picked by the reset button. They stay here until Save, so Cancel or a
        /// built-in strategy leaves the caller's parameters untouched.
        /// </summary>
        private EmojiTyping.Core.Effects.EffectParams? _resetParams;
        
        /// <summary>
        /// 编辑后的策略（保存后可访问）
        /// </summary>
        public EmojiStrategy Strategy => _strategy;
        
        /// <summary>
        /// 是否已保存
        /// </summary>
        public bool IsSaved { get; private set; }
        
        /// <summary>
        /// Named elements exist only after InitializeComponent, so it has to run before any of them
        /// is touched. Parameters are then loaded before the preview timers start, so the first
        /// tick already finds EffectParams set.
        /// </summary>
        public StrategyEditorWindow(EmojiStrategy strategy)
        {
            InitializeComponent();
            
            _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
            
            // 显示策略名称
            if (StrategyNameText != null)
            {
                // With a name of Fire, the label reads 【Fire】.
                StrategyNameText.Text = $"【{_strategy.Name}】";
            }
            
            // 显示动画名称
            var animationInfo = EmojiEffect.GetAllEffectInfos()
                .FirstOrDefault(e => e.Type == _strategy.EffectType);
            // The animation label is set only when the effect type matches a known effect info;
            // otherwise it keeps its XAML text.
            if (AnimationNameText != null && animationInfo != null)
            {
                AnimationNameText.Text = $"- {animationInfo.DisplayText}";
            }
            
            // 加载动画参数
            LoadAnimationParams();
            
            // 初始化预览
            InitializePreview();
        }
        
        /// <summary>
        /// 初始化预览动画
        /// </summary>
        private void InitializePreview()
        {
            // 初始化光标闪烁定时器
            _caretBlinkTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _caretBlinkTimer.Tick += CaretBlinkTimer_Tick;
            // The caret's visibility flips each tick, so it shows for 500 ms and hides for 500 ms.
            _caretBlinkTimer.Start();
            
            // 初始化预览动画定时器（每0.5秒触发一次动画）
            _previewTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _previewTimer.Tick += PreviewTimer_Tick;
            // Each tick spawns one emoji. With Duration longer than 0.5 s, several emojis animate
            // at once.
            _previewTimer.Start();
            
            // 确保光标位置正确（延迟设置，等待Canvas尺寸确定）
            Loaded += (s, e) =>
            {
                // 居中光标
                double canvasWidth = PreviewCanvas.ActualWidth;
                double canvasHeight = PreviewCanvas.ActualHeight;
                // The canvas has no size until layout runs, so the caret is placed in Loaded. With
                // width 300 and height 200 it lands at left 149, top 150.
                if (canvasWidth > 0 && canvasHeight > 0)
                {
                    Canvas.SetLeft(MockCaret, (canvasWidth - 2) / 2);
                    Canvas.SetTop(MockCaret, canvasHeight - 50);
                }
            };
        }
        
        /// <summary>
        /// 光标闪烁定时器
        /// </summary>
        private void CaretBlinkTimer_Tick(object? sender, EventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the caret's layout slot, so the canvas does not
            // re-measure on each blink.
            MockCaret.Visibility = MockCaret.Visibility == Visibility.Visible 
                ? Visibility.Hidden 
                : Visibility.Visible;
        }
        
        /// <summary>
        /// 预览动画定时器
        /// </summary>
        private void PreviewTimer_Tick(object? sender, EventArgs e)
        {
            TriggerPreviewAnimation();
        }
        
        /// <summary>
        /// 触发预览动画
        /// </summary>
        private void TriggerPreviewAnimation()
        {
            // With no emojis to choose from, the tick does nothing.
            if (_strategy.PlatformEmojis == null || _strategy.PlatformEmojis.Count == 0)
            {
                return;
            }
            
            Random rng = new Random();
            // Picks an index from 0 to Count-1, so any emoji in the list can appear.
            string emoji = _strategy.PlatformEmojis[rng.Next(_strategy.PlatformEmojis.Count)];
            
            // 创建Emoji文本
            var emojiText = new TextBlock
            {
                Text = emoji,
                FontSize = 32,
                Foreground = Brushes.Black
            };
            
            // 设置初始位置（光标位置）
            double startX = Canvas.GetLeft(MockCaret);
            // The emoji starts at the caret's canvas position. The initial offsets below move it
            // from there.
            double startY = Canvas.GetTop(MockCaret);
            
            // 应用动画参数到初始位置（添加随机偏移）
            var parameters = _resetParams ?? _strategy.EffectParams;
            // Offsets are drawn uniformly in each range. With InitialOffsetX of (-20, 20), an
            // emoji may start anywhere from 20 px left to 20 px right of the caret.
            if (parameters != null)
            {
                double offsetX = GetRandomInRange(parameters.InitialOffsetX.Min, parameters.InitialOffsetX.Max);
                double offsetY = GetRandomInRange(parameters.InitialOffsetY.Min, parameters.InitialOffsetY.Max);
                startX += offsetX;
                startY += offsetY;
            }
            
            Canvas.SetLeft(emojiText, startX);
            Canvas.SetTop(emojiText, startY);
            
            // 添加到预览Canvas
            PreviewCanvas.Children.Add(emojiText);
            
            // 创建并执行动画
            CreateAnimationForEffect(emojiText);
        }
        
        /// <summary>
        /// 根据动画类型创建动画
        /// </summary>
        private void CreateAnimationForEffect(TextBlock emojiText)
        {
            // The same source as the spawn offsets: reset defaults first, then stored parameters,
            // then the defaults for the effect type.
            var parameters = _resetParams ?? _strategy.EffectParams;
            if (parameters == null)
            {
                parameters = EffectParams.GetDefault(_strategy.EffectType);
            }
            
            // 从参数获取动画参数
            double animDuration = parameters.Duration;
            // Each emoji gets its own random scale, distance and angle, so consecutive previews
            // differ even with fixed ranges.
            double scaleFactor = GetRandomInRange(parameters.ScaleRange.Min, parameters.ScaleRange.Max);
            double moveDistance = GetRandomInRange(parameters.MoveDistanceRange.Min, parameters.MoveDistanceRange.Max);
            double rotation = GetRandomInRange(parameters.RotationRange.Min, parameters.RotationRange.Max);
            
            // 创建动画组
            var storyboard = new Storyboard();
            
            // 设置变换组
            var scaleTransform = new ScaleTransform(1.0, 1.0);
            var rotateTransform = new RotateTransform(0.0);
            var translateTransform = new TranslateTransform(0, 0);
            
            // The order of the children matters. The property paths below address them by index (0
            // scale, 1 rotate, 2 translate). Translate comes last, so the upward move is not
            // rotated or scaled.
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(rotateTransform);
            transformGroup.Children.Add(translateTransform);
            
            emojiText.RenderTransform = transformGroup;
            // Scaling and rotation pivot on the centre of the text instead of its top-left corner.
            emojiText.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // 缩放动画
            var scaleAnimX = new DoubleAnimation(1.0, scaleFactor, TimeSpan.FromSeconds(animDuration));
            // X and Y share one factor, so the emoji keeps its proportions. With a factor of 1.5
            // it grows to 150% over the duration.
            var scaleAnimY = new DoubleAnimation(1.0, scaleFactor, TimeSpan.FromSeconds(animDuration));
            Storyboard.SetTarget(scaleAnimX, emojiText);
            Storyboard.SetTargetProperty(scaleAnimX, new PropertyPath("RenderTransform.Children[0].ScaleX"));
            Storyboard.SetTarget(scaleAnimY, emojiText);
            Storyboard.SetTargetProperty(scaleAnimY, new PropertyPath("RenderTransform.Children[0].ScaleY"));
            storyboard.Children.Add(scaleAnimX);
            storyboard.Children.Add(scaleAnimY);
            
            // 旋转动画
            var rotateAnim = new DoubleAnimation(0, rotation, TimeSpan.FromSeconds(animDuration));
            Storyboard.SetTarget(rotateAnim, emojiText);
            Storyboard.SetTargetProperty(rotateAnim, new PropertyPath("RenderTransform.Children[1].Angle"));
            storyboard.Children.Add(rotateAnim);
            
            // 向上移动动画
            var translateAnim = new DoubleAnimation(0, -moveDistance, TimeSpan.FromSeconds(animDuration));
            Storyboard.SetTarget(translateAnim, emojiText);
            // The target goes to -moveDistance, so a positive distance moves the emoji up. A
            // distance of 80 lifts it 80 px.
            Storyboard.SetTargetProperty(translateAnim, new PropertyPath("RenderTransform.Children[2].Y"));
            storyboard.Children.Add(translateAnim);
            
            // 淡出动画
            var fadeAnim = new DoubleAnimation(1.0, 0.0, TimeSpan.FromSeconds(animDuration));
            // All four animations share one duration, so the emoji reaches full scale, angle and
            // distance as it fully fades.
            Storyboard.SetTarget(fadeAnim, emojiText);
            Storyboard.SetTargetProperty(fadeAnim, new PropertyPath("Opacity"));
            storyboard.Children.Add(fadeAnim);
            
            // 动画完成后移除Emoji
            storyboard.Completed += (s, e) =>
            {
                // Each emoji is removed once its storyboard ends, so the canvas does not fill up
                // with finished emojis.
                PreviewCanvas.Children.Remove(emojiText);
            };
            
            // 开始动画
            storyboard.Begin();
        }
        
        /// <summary>
        /// 获取范围内的随机数
        /// </summary>
        private double GetRandomInRange(double min, double max)
        {
            Random rng = new Random();
            // A linear map of NextDouble's [0, 1) onto [min, max). For min 10, max 30 and a draw
            // of 0.25, it gives 10 + 20 × 0.25 = 15. When min equals max, it returns min.
            return min + (max - min) * rng.NextDouble();
        }
        
        /// <summary>
        /// 加载动画参数
        /// </summary>
        private void LoadAnimationParams()
        {
            // Returns early when the XAML sliders do not exist yet.
            if (DurationSlider == null || MoveDistanceRange == null) return;
            
            _isLoadingParams = true;
            
            // 确保有参数
            if (_strategy.EffectParams == null)
            {
                // A strategy without parameters receives the defaults for its effect type, so the
                // sliders always have values to show.
                _strategy.EffectParams = EmojiTyping.Core.Effects.EffectParams.GetDefault(_strategy.EffectType);
            }
            
            // After a reset, the sliders show the pending defaults instead of the stored values.
            var params_ = _resetParams ?? _strategy.EffectParams;
            
            DurationSlider.Value = params_.Duration;
            
            MoveDistanceRange.MinValue = params_.MoveDistanceRange.Min;
            MoveDistanceRange.MaxValue = params_.MoveDistanceRange.Max;
            
            ScaleRange.MinValue = params_.ScaleRange.Min;
            ScaleRange.MaxValue = params_.ScaleRange.Max;
            
            RotationRange.MinValue = params_.RotationRange.Min;
            RotationRange.MaxValue = params_.RotationRange.Max;
            
            InitialOffsetXRange.MinValue = params_.InitialOffsetX.Min;
            InitialOffsetXRange.MaxValue = params_.InitialOffsetX.Max;
            
            InitialOffsetYRange.MinValue = params_.InitialOffsetY.Min;
            InitialOffsetYRange.MaxValue = params_.InitialOffsetY.Max;
            
            RandomIntensitySlider.Value = params_.RandomIntensity;
            
            // 根据效果类型显示特定参数
            UpdateSpecificParamsVisibility(_strategy.EffectType);
            
            // 专项参数
            if (DanmakuSpeedSlider != null)
                DanmakuSpeedSlider.Value = params_.DanmakuSpeed;
            
            if (PhysicsVelocityRange != null)
            {
                PhysicsVelocityRange.MinValue = params_.PhysicsLaunchVelocity.Min;
                PhysicsVelocityRange.MaxValue = params_.PhysicsLaunchVelocity.Max;
            }
            
            if (PhysicsRestitutionSlider != null)
                PhysicsRestitutionSlider.Value = params_.PhysicsRestitution;
            
            if (PhysicsMaxPileSlider != null)
                PhysicsMaxPileSlider.Value = params_.PhysicsMaxPileCount;
            
            if (MugyoSizeSlider != null)
                MugyoSizeSlider.Value = params_.MugyoSize;
            
            if (MugyoTimeoutSlider != null)
                MugyoTimeoutSlider.Value = params_.MugyoDisappearTimeout;
            
            // The flag is cleared before the labels refresh, so later user edits update the labels
            // again.
            _isLoadingParams = false;
            
            UpdateAnimParamTexts();
        }
        
        /// <summary>
        /// 保存动画参数
        /// </summary>
        private void SaveAnimationParams()
        {
            if (_strategy.EffectParams == null)
            {
                _strategy.EffectParams = new EmojiTyping.Core.Effects.EffectParams();
            }
            
            // Writes go into the existing object. After a reset, that object is the defaults
            // instance adopted by Save.
            var params_ = _strategy.EffectParams;
            
            params_.Duration = DurationSlider.Value;
            params_.MoveDistanceRange = (MoveDistanceRange.MinValue, MoveDistanceRange.MaxValue);
            params_.ScaleRange = (ScaleRange.MinValue, ScaleRange.MaxValue);
            params_.RotationRange = (RotationRange.MinValue, RotationRange.MaxValue);
            params_.InitialOffsetX = (InitialOffsetXRange.MinValue, InitialOffsetXRange.MaxValue);
            params_.InitialOffsetY = (InitialOffsetYRange.MinValue, InitialOffsetYRange.MaxValue);
            params_.RandomIntensity = RandomIntensitySlider.Value;
            
            // 专项参数
            params_.DanmakuSpeed = DanmakuSpeedSlider.Value;
            // Physics values are stored as float or int. The pile count truncates, so a slider
            // value of 12.7 saves as 12.
            params_.PhysicsLaunchVelocity = ((float)PhysicsVelocityRange.MinValue, (float)PhysicsVelocityRange.MaxValue);
            params_.PhysicsRestitution = (float)PhysicsRestitutionSlider.Value;
            params_.PhysicsMaxPileCount = (int)PhysicsMaxPileSlider.Value;
            params_.MugyoSize = MugyoSizeSlider.Value;
            params_.MugyoDisappearTimeout = MugyoTimeoutSlider.Value;
        }
        
        /// <summary>
        /// 根据效果类型显示/隐藏专项参数
        /// </summary>
        private void UpdateSpecificParamsVisibility(EmojiTyping.Core.Effects.EmojiEffect.EffectType effectType)
        {
            // 隐藏所有专项参数面板
            DanmakuSpeedPanel.Visibility = Visibility.Collapsed;
            PhysicsParamsPanel.Visibility = Visibility.Collapsed;
            MugyoParamsPanel.Visibility = Visibility.Collapsed;
            
            // 根据效果类型显示对应面板
            switch (effectType)
            {
                case EmojiTyping.Core.Effects.EmojiEffect.EffectType.Danmaku:
                case EmojiTyping.Core.Effects.EmojiEffect.EffectType.FullScreenDanmaku:
                    DanmakuSpeedPanel.Visibility = Visibility.Visible;
                    break;
                case EmojiTyping.Core.Effects.EmojiEffect.EffectType.PhysicsPile:
                    PhysicsParamsPanel.Visibility = Visibility.Visible;
                    break;
                case EmojiTyping.Core.Effects.EmojiEffect.EffectType.MeritWoodenFish:
                    MugyoParamsPanel.Visibility = Visibility.Visible;
                    break;
                case EmojiTyping.Core.Effects.EmojiEffect.EffectType.FallingLeaf:
                    break;
            }
        }
        
        private void UpdateAnimParamTexts()
        {
            if (DurationText == null || DurationSlider == null)
                return;
            
            // F1 gives one decimal place: a duration of 1.26 reads 1.3秒.
            DurationText.Text = $"{DurationSlider.Value:F1}秒";
            
            if (RandomIntensityText != null && RandomIntensitySlider != null)
                RandomIntensityText.Text = $"{RandomIntensitySlider.Value:P0}";
            
            if (DanmakuSpeedText != null && DanmakuSpeedSlider != null)
                DanmakuSpeedText.Text = $"{DanmakuSpeedSlider.Value:F0} px/s";
            
            if (PhysicsRestitutionText != null && PhysicsRestitutionSlider != null)
                PhysicsRestitutionText.Text = $"{PhysicsRestitutionSlider.Value:F1}";
            
            if (PhysicsMaxPileText != null && PhysicsMaxPileSlider != null)
                PhysicsMaxPileText.Text = $"{PhysicsMaxPileSlider.Value:F0}";
            
            if (MugyoSizeText != null && MugyoSizeSlider != null)
                MugyoSizeText.Text = $"{MugyoSizeSlider.Value:F0}px";
            
            if (MugyoTimeoutText != null && MugyoTimeoutSlider != null)
                MugyoTimeoutText.Text = $"{MugyoTimeoutSlider.Value:F1}秒";
        }
        
        private void AnimParam_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped during loading; LoadAnimationParams refreshes the labels once at its end.
            if (_isLoadingParams) return;
            UpdateAnimParamTexts();
        }
        
        private void AnimParam_RangeChanged(object? sender, EventArgs e)
        {
            if (_isLoadingParams) return;
        }
        
        private void ResetAnimParams_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("确定要恢复当前动画的默认参数吗？", "确认", 
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                // The defaults are kept aside and replace the strategy's parameter object only
                // when Save is pressed. Reloading then moves every slider to match.
                _resetParams = EmojiTyping.Core.Effects.EffectParams.GetDefault(_strategy.EffectType);
                // Reloading moves every slider and label to the defaults while _resetParams is
                // still pending.
                LoadAnimationParams();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查是否内置策略
            if (_strategy.IsBuiltIn)
            {
                // Built-in strategies cannot be saved. The window stays open and IsSaved stays
                // false.
                MessageBox.Show("内置策略不可编辑", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            if (_resetParams != null)
            {
                // The pending defaults become the strategy's parameter object. SaveAnimationParams
                // then writes the current slider values over it, so any edits made after the reset
                // also count.
                _strategy.EffectParams = _resetParams;
            }
            SaveAnimationParams();
            
            // IsSaved and a true DialogResult are set only on this path. Cancel and closing the
            // window leave both unset.
            IsSaved = true;
            DialogResult = true;
            Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timers ends the ticks. Running DispatcherTimers keep firing after the
            // window has closed.
            base.OnClosed(e);
            // 清理定时器资源
            _previewTimer?.Stop();
            _caretBlinkTimer?.Stop();
        }
    }
}
