using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EmojiTyping.Core.Effects;
using EmojiTyping.Core.Helpers;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.WindowsApi;
using EmojiTyping.Models;
using EffectType = EmojiTyping.Core.Effects.EmojiEffect.EffectType;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 特效覆盖层：透明、置顶、鼠标穿透的全屏窗口，表情特效都画在它唯一的 Canvas 上
    /// </summary>
    public partial class OverlayWindow : Window
    {
        #region 字段

        /// <summary>
        /// 每次烟花炸开生成的粒子数，球形爆散与彩带各一半
        /// </summary>
        private const int FIREWORK_PARTICLE_COUNT = 12;

        private readonly StrategyService _strategyService;
        private readonly Random _random = new Random();
        private bool _isPhysicsInitialized;

        #endregion

        #region 构造与窗口样式

        public OverlayWindow(AppConfigService appConfigService, StrategyService strategyService)
        {
            InitializeComponent();
            _strategyService = strategyService;

            // 覆盖整个虚拟屏幕；Canvas 原点移到主屏左上角，Canvas 坐标即屏幕坐标（DIP）
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            // With a second screen to the left of the primary, VirtualScreenLeft is -1920, so the
            // Canvas shifts 1920 DIP right and Canvas x = 0 falls on the primary screen's left
            // edge.
            EffectCanvas.RenderTransform = new TranslateTransform(-Left, -Top);

            MugyoEffectManager.Instance.Initialize(EffectCanvas, appConfigService, strategyService);
            BouncingHopManager.Instance.Initialize(EffectCanvas, appConfigService, strategyService);
            // The event is static, so it keeps a reference to this window until OnClosed removes
            // the handler.
            EmojiEffect.FireworkBurst += OnFireworkBurst;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // 鼠标穿透、不进 Alt+Tab、不抢焦点
            var hwnd = new WindowInteropHelper(this).Handle;
            // The window handle exists only from OnSourceInitialized on; the ORs keep the current
            // extended styles and add the three flags.
            int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
                exStyle | NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
        }

        protected override void OnClosed(EventArgs e)
        {
            EmojiEffect.FireworkBurst -= OnFireworkBurst;
            PhysicsPileManager.Instance.UnwatchScreenChanges();
            base.OnClosed(e);
        }

        #endregion

        #region 播放特效

        /// <summary>
        /// 在插入符处播放一个从对象池租来的特效（caretPosition 为物理像素）
        /// </summary>
        public void ShowEmojiEffect(Point caretPosition, EmojiEffect effect)
        {
            // 策略编辑器保存的效果参数只属于该策略的效果类型，没有时用该类型的默认参数；
            // 类型只在情感表情于跳动、木鱼策略下改用弹跳时不同，这时用弹跳的默认参数
            var strategy = _strategyService.GetActiveStrategy();
            effect.Params = (strategy.EffectType == effect.Type ? strategy.EffectParams : null) ?? EffectParams.GetDefault(effect.Type);
            effect.Duration = effect.Params.Duration;

            // 多颜色样式每个特效取一个新颜色，各类特效和管理器读到的都是这一个
            effect.RenderStyle.UpdatePreviewColor();

            var dpi = VisualTreeHelper.GetDpi(this);
            // One DPI, this window's, converts every caret; at 150% scaling DpiScaleX is 1.5, so a
            // caret at x = 1500 pixels becomes x = 1000 DIP.
            effect.Position = new Point(caretPosition.X / dpi.DpiScaleX, caretPosition.Y / dpi.DpiScaleY);

            // 这三类由各自的管理器播放，管理器自己把物理像素换算成 DIP
            switch (effect.Type)
            {
                case EffectType.PhysicsPile:
                    // The physics manager is set up on the first pile effect only, so Initialize
                    // and WatchScreenChanges run once.
                    if (!_isPhysicsInitialized)
                    {
                        PhysicsPileManager.Instance.Initialize(EffectCanvas);
                        PhysicsPileManager.Instance.WatchScreenChanges();
                        _isPhysicsInitialized = true;
                    }
                    // Like the other managers, the pile receives the caret position in physical
                    // pixels.
                    PhysicsPileManager.Instance.AddEmoji(CreateElement(effect), caretPosition);
                    // The pile gets only the built element, not the effect, so the effect can
                    // return to the pool at once.
                    EmojiEffectPool.Instance.Return(effect);
                    break;
                // 木鱼和跳动会在之后的计时器里继续读取 effect，所以不还给对象池
                case EffectType.MeritWoodenFish:
                    MugyoEffectManager.Instance.Trigger(caretPosition, effect);
                    break;
                case EffectType.BouncingHop:
                    BouncingHopManager.Instance.Trigger(caretPosition, effect);
                    break;
                default:
                    PlayEffect(effect);
                    break;
            }
        }

        /// <summary>
        /// 把特效元素放上 Canvas 并开始动画；动画结束后移除元素，把特效还给对象池
        /// </summary>
        private void PlayEffect(EmojiEffect effect)
        {
            var element = CreateElement(effect);
            // The element is measured before it joins the tree so that its natural size can be
            // used to center it.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = element.DesiredSize;

            // 元素以 Position 为中心。弹幕动画的 X 是绝对坐标，所以从 0 开始；全屏弹幕随机一行
            double left = effect.Position.X - size.Width / 2;
            // A 80 × 40 element at Position (500, 300) gets Left 460 and Top 280.
            double top = effect.Position.Y - size.Height / 2;
            if (effect.Type == EffectType.Danmaku || effect.Type == EffectType.FullScreenDanmaku)
                left = 0;
            if (effect.Type == EffectType.FullScreenDanmaku)
                top = _random.NextDouble() * Math.Max(SystemParameters.PrimaryScreenHeight - size.Height, 0);

            // 烟花按 Top 计算上升高度、按父 Canvas 判断能否炸开，所以先定位、入 Canvas 再建动画
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            EffectCanvas.Children.Add(element);

            var storyboard = effect.CreateAnimation(element);
            // The handler holds both element and effect, so the effect must not be rented again
            // before the animation completes.
            storyboard.Completed += (s, e) =>
            {
                EffectCanvas.Children.Remove(element);
                EmojiEffectPool.Instance.Return(effect);
            };
            storyboard.Begin();
        }

        /// <summary>
        /// 烟花炸开：在炸点生成球形爆散和彩带粒子，各自沿一个角度飞出
        /// </summary>
        private void OnFireworkBurst(object? sender, EmojiEffect.FireworkBurstEventArgs e)
        {
            var source = e.SourceEffect;
            // BurstPosition 是烟花元素升空后的左上角，粒子从元素中心出发
            var center = new Point(e.BurstPosition.X + e.Target.ActualWidth / 2, e.BurstPosition.Y + e.Target.ActualHeight / 2);

            for (int i = 0; i < FIREWORK_PARTICLE_COUNT; i++)
            {
                // Each rented particle goes back to the pool when its own storyboard completes in
                // PlayEffect.
                var particle = EmojiEffectPool.Instance.Rent();
                // Even indices are spheres and odd indices are ribbons, which gives six of each.
                particle.Type = i % 2 == 0 ? EffectType.FireworkSphereBurst : EffectType.FireworkRibbon;
                particle.Emoji = source.Emoji;
                particle.EmojiItem = source.EmojiItem;
                particle.RenderStyle = source.RenderStyle;
                particle.FontSizeMin = source.FontSizeMin;
                particle.FontSizeMax = source.FontSizeMax;
                particle.ImageSizeMin = source.ImageSizeMin;
                particle.ImageSizeMax = source.ImageSizeMax;
                particle.Position = center;
                // Duration 保持 0，两种粒子动画各用自己的默认时长
                particle.Params.FireworkAngle = (i + _random.NextDouble()) * 2 * Math.PI / FIREWORK_PARTICLE_COUNT;
                // The distance ranges from 0.6 to 1.4 times the source's distance, so 200 gives
                // 120 to 280.
                particle.Params.FireworkDistance = source.Params.FireworkDistance * (0.6 + _random.NextDouble() * 0.8);
                PlayEffect(particle);
            }
        }

        #endregion

        #region 创建元素

        /// <summary>
        /// 按 EmojiItem 创建特效元素：文字、图片，或由子项横排组成的复合项
        /// </summary>
        private FrameworkElement CreateElement(EmojiEffect effect)
        {
            var item = effect.EmojiItem;
            var style = effect.RenderStyle;
            // The size is drawn once per effect, so every part of a composite item shares it.
            double fontSize = RandomBetween(effect.FontSizeMin, effect.FontSizeMax);

            // 纯图片按图片尺寸、不加背景；带文字的图片（平台表情）与文字同大
            if (item != null && !item.IsComposite && item.Type == EmojiItemType.Image && string.IsNullOrEmpty(item.Text))
                return CreateImage(item.ImagePath, RandomBetween(effect.ImageSizeMin, effect.ImageSizeMax));

            FrameworkElement content;
            if (item?.IsComposite == true)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                // Children is taken as non-null whenever IsComposite is true.
                foreach (var child in item.Children!)
                    panel.Children.Add(CreatePart(child, fontSize, style));
                content = panel;
            }
            else
            {
                // Without an EmojiItem the plain Emoji string is shown.
                content = item != null ? CreatePart(item, fontSize, style) : CreateText(effect.Emoji, fontSize, style);
            }

            // 外层 Border 画背景，也是动画目标，所以淡出动画不会覆盖文字自身的不透明度
            var border = new Border { Child = content };
            // When the background is off, the Border is only a bare wrapper that the animation can
            // target.
            if (style.BackgroundEnabled)
            {
                border.Background = style.BackgroundBrush;
                border.BorderBrush = style.BorderBrush;
                border.BorderThickness = new Thickness(style.BorderThickness);
                border.CornerRadius = new CornerRadius(style.CornerRadius);
                border.Padding = style.DisplayPadding;
                if (style.BgShadowEnabled)
                {
                    border.Effect = new DropShadowEffect
                    {
                        Color = style.BgShadowOpaqueColor,
                        BlurRadius = style.BgShadowBlurRadius,
                        ShadowDepth = style.BgShadowDepth,
                        Opacity = style.BgShadowOpacityValue
                    };
                }
            }
            return border;
        }

        private FrameworkElement CreatePart(EmojiItem item, double size, EmojiRenderStyle style)
        {
            return item.Type == EmojiItemType.Image ? CreateImage(item.ImagePath, size) : CreateText(item.Text, size, style);
        }

        /// <summary>
        /// 文字按渲染样式设置字体、颜色、不透明度和阴影
        /// </summary>
        private static FrameworkElement CreateText(string text, double fontSize, EmojiRenderStyle style)
        {
            var textBlock = new Emoji.Wpf.TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontFamily = new FontFamily(style.FontFamily),
                FontWeight = style.FontWeightValue,
                Foreground = style.OpaqueFontBrush,
                Opacity = style.FontOpacityValue
            };
            if (style.FontShadowEnabled)
            {
                textBlock.Effect = new DropShadowEffect
                {
                    Color = style.FontShadowOpaqueColor,
                    BlurRadius = style.FontShadowBlurRadius,
                    ShadowDepth = style.FontShadowDepth,
                    Opacity = style.FontShadowOpacityValue
                };
            }
            return textBlock;
        }

        /// <summary>
        /// 图片由 AnimatedImageHelper 按扩展名加载，GIF 交给 WpfAnimatedGif 播放
        /// </summary>
        private static FrameworkElement CreateImage(string path, double size)
        {
            // Uniform keeps the image's aspect ratio inside a size × size square.
            var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform };
            AnimatedImageHelper.SetSourcePath(image, path);
            return image;
        }

        private double RandomBetween(double min, double max)
        {
            // Gives a value from min up to, but not including, max; equal bounds always give min.
            // For example, 24 to 48 with 0.5 gives 36.
            return min + _random.NextDouble() * (max - min);
        }

        #endregion
    }
}
