/*
 * Draws a tapping wooden-fish overlay on a shared Canvas. Each Trigger hops to the canvas
 * dispatcher and converts the screen point from device pixels. It then increments a per-key count
 * through the config service, and either pops in the fish with its count rows or rebuilds those
 * rows. Every trigger also spawns its own mallet Image, whose storyboard swings, fades and removes
 * it; at the swing's hit time a timer squashes the fish and floats the triggering emoji above it.
 * _currentPosition, _mugyoImage, _countContainer, _isVisible and _currentPhase are shared by all
 * these steps, and Initialize must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EmojiTyping.Core.Services;
using EmojiTyping.Core.Constants;
using EmojiTyping.Models;
using Emoji.Wpf;
using Image = System.Windows.Controls.Image;
using TextBlock = Emoji.Wpf.TextBlock;
using ContentControl = System.Windows.Controls.ContentControl;
using Border = System.Windows.Controls.Border;
using MessageBox = System.Windows.MessageBox;

namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// 木鱼特效管理器 - 基于 Canvas + WPF Animation 的浮动层实现
    /// 特效位于屏幕最上层，不影响输入流和文本编辑
    /// </summary>
    public class MugyoEffectManager
    {
        // 单例模式
        private static readonly Lazy<MugyoEffectManager> _instance =
            new Lazy<MugyoEffectManager>(() => new MugyoEffectManager());
        /// <summary>
        /// Built on first access. The default mode of Lazy constructs it once even when several
        /// threads race. The constructor only prepares the disappear timer, so nothing can be drawn
        /// until Initialize supplies a canvas.
        /// </summary>
        public static MugyoEffectManager Instance => _instance.Value;

        // 私有静态字段
        private static double _dpiScaleX = 1.0;
        /// <summary>
        /// Both factors are device pixels per device-independent unit, for example 1.5 at 144 DPI.
        /// They are static, rewritten by UpdateDpiScaling on every trigger and every ShowMugyo, and
        /// stay 1.0 when no presentation source is found.
        /// </summary>
        private static double _dpiScaleY = 1.0;
        /// <summary>
        /// Accepts text ending in "+1", "加1", "+一" or "加一", with spaces allowed around the sign, or
        /// that suffix alone. Group 1 holds the lazily matched prefix without the spaces before the
        /// sign: "功德 +1" gives "功德", while "+1" alone leaves group 1 empty. "+10" does not match,
        /// because the pattern ends after a single digit.
        /// </summary>
        private static readonly Regex CountPattern = new Regex(@"^(.+?)\s*([\+加]\s*[1一])$|^([\+加]\s*[1一])$", RegexOptions.Compiled);
        /// <summary>
        /// One Random sits behind a lock, because System.Random must not be called from several
        /// threads at once. Every random size and jitter in this class is drawn through
        /// GetThreadSafeRandom.
        /// </summary>
        private static readonly Random _staticRandom = new Random();
        private static readonly object _randomLock = new object();

        // 动态显示的木槌图片列表（支持多个同时弹落再弹起）
        private List<Image> _activeMallets = new List<Image>();
        /// <summary>
        /// Each live mallet keeps its own storyboard here, so overlapping strikes never share
        /// animation state. PlayMalletStrike adds a mallet to both collections, and either the
        /// mallet's completion handler or Cleanup removes it again.
        /// </summary>
        private Dictionary<Image, Storyboard> _malletStoryboards = new Dictionary<Image, Storyboard>();
        /// <summary>
        /// Counts down by one per mallet, so each newer mallet sits beneath the older ones.
        /// PlayMalletStrike wraps it back to 1000 once it drops below 100, and Cleanup resets it.
        /// </summary>
        private int _malletZIndex = 1000; // 木槌初始ZIndex

        // 实例字段
        private Canvas _canvas;
        /// <summary>
        /// Set only by Initialize. Trigger does nothing until this is true and a canvas is present.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True from the first trigger's ShowMugyo until HideMugyo's storyboard completes or
        /// Cleanup runs. TriggerInternal uses it to choose between a fresh pop-in and a count
        /// update.
        /// </summary>
        private bool _isVisible;

        // 动画状态
        private MugyoAnimationPhase _currentPhase = MugyoAnimationPhase.Idle;
        /// <summary>
        /// Canvas-space point of the trigger that made the fish appear. Later triggers leave it
        /// unchanged, so count rows, mallets and floating elements all stay anchored to that first
        /// point until the fish is hidden.
        /// </summary>
        private Point _currentPosition;

        // 图片元素引用
        private Image _mugyoImage;
        /// <summary>
        /// Vertical stack with one row per count key, and UpdateCountText rebuilds its children on
        /// every trigger. It is non-null only while _mugyoImage is: ShowMugyo creates both, and
        /// HideMugyo and Cleanup clear both.
        /// </summary>
        private StackPanel _countContainer;

        // 计时器 - 用于延迟消失
        private DispatcherTimer _disappearTimer;

        // 图片缓存
        private BitmapImage _mugyoBitmap;
        /// <summary>
        /// Loaded once in LoadImages and frozen so every Image can share them. Either one stays
        /// null if its file is missing, and then ShowMugyo or PlayMalletStrike returns without
        /// drawing.
        /// </summary>
        private BitmapImage _malletBitmap;

        // 当前动画 Storyboard
        private Storyboard _currentMugyoStoryboard;

        // 依赖注入
        private AppConfigService _configService;
        /// <summary>
        /// Either service may be null. Every use goes through a null-conditional with a fallback,
        /// such as a one-entry count dictionary or default size ranges.
        /// </summary>
        private StrategyService _strategyService;
        
        // DPI 缩放静态方法
        private static void UpdateDpiScaling()
        {
            try
            {
                // The factors come from the main window's presentation source. If
                // Application.Current is null the lookup throws and the catch resets both factors
                // to 1.0. If no source or composition target is found, the previous factors are
                // kept.
                var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    // TransformFromDevice maps device pixels to device-independent units, so the
                    // length of a transformed unit vector is units per pixel and its reciprocal is
                    // pixels per unit. At 150% scaling the length is about 0.667, so the factor
                    // becomes 1.5; each axis is measured separately.
                    var matrix = source.CompositionTarget.TransformFromDevice;
                    _dpiScaleX = 1.0 / matrix.Transform(new Vector(1, 0)).Length;
                    _dpiScaleY = 1.0 / matrix.Transform(new Vector(0, 1)).Length;
                }
            }
            catch
            {
                _dpiScaleX = _dpiScaleY = 1.0;
            }
        }
        
        /// <summary>
        /// Converts device-independent units to device pixels: with both factors at 1.5, (100, 40)
        /// becomes (150, 60).
        /// </summary>
        private Point ApplyDpiScaling(Point point)
        {
            return new Point(point.X * _dpiScaleX, point.Y * _dpiScaleY);
        }
        
        /// <summary>
        /// The reverse conversion: with both factors at 1.5, (150, 60) becomes (100, 40). Trigger
        /// performs the same division inline.
        /// </summary>
        private Point InvertDpiScaling(Point point)
        {
            return new Point(point.X / _dpiScaleX, point.Y / _dpiScaleY);
        }
        
        /// <summary>
        /// 线程安全的随机数生成方法
        /// </summary>
        private static double GetThreadSafeRandom()
        {
            // Returns a value in [0, 1). Callers turn it into a range with min + r × (max − min),
            // or into a symmetric jitter with (r − 0.5) × 2 × d, which lies in [−d, d).
            lock (_randomLock)
            {
                return _staticRandom.NextDouble();
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get the manager.
        /// </summary>
        private MugyoEffectManager()
        {
            // A DispatcherTimer built without a dispatcher argument attaches to the dispatcher of
            // the thread that constructs it, so the first access to Instance decides where
            // OnDisappearTimeout runs. The timer is only started from TriggerInternal.
            _disappearTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(AnimationConstants.DISAPPEAR_TIMEOUT)
            };
            _disappearTimer.Tick += OnDisappearTimeout;
        }

        /// <summary>
        /// 初始化服务（依赖注入）
        /// </summary>
        public void Initialize(Canvas canvas, AppConfigService configService, StrategyService strategyService)
        {
            // Repeated calls replace the canvas and services and reload both bitmaps.
            // _isInitialized is set before loading, so a missing image file still leaves the
            // manager initialised, with the fish or mallet steps returning early.
            _canvas = canvas;
            _configService = configService;
            _strategyService = strategyService;
            _isInitialized = true;
            LoadImages();
        }

        /// <summary>
        /// 触发木鱼效果
        /// </summary>
        public void Trigger(Point screenPosition, EmojiEffect effect)
        {
            // Silently ignored until Initialize has supplied a canvas.
            if (!_isInitialized || _canvas == null)
            {
                return;
            }

            // Work is queued onto the canvas's dispatcher, so Trigger may be called from any
            // thread while every canvas and element change happens on the UI thread. The call
            // returns before the effect is drawn.
            _canvas.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    UpdateDpiScaling();
                    // screenPosition is in device pixels. Dividing gives device-independent units,
                    // which are used directly as canvas coordinates: at factor 1.5 the point (300,
                    // 600) lands at (200, 400).
                    var scaledPosition = new Point(screenPosition.X / _dpiScaleX, screenPosition.Y / _dpiScaleY);
                    // Any exception from building or animating the first part of the effect is
                    // swallowed here, so one failed trigger does not propagate out of the
                    // dispatcher callback.
                    TriggerInternal(scaledPosition, effect);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// 清理资源（离开木鱼模式时调用）
        /// </summary>
        public void Cleanup()
        {
            // Stopping the timer keeps a pending timeout from firing after the reset. If a strike
            // or hit timer from an earlier trigger still fires later, PlayMalletStrike,
            // PlayMugyoHitAnimation and ShowFloatElement all return, because _mugyoImage is null.
            _disappearTimer?.Stop();

            // 清理木鱼图片
            if (_mugyoImage != null && _canvas?.Children.Contains(_mugyoImage) == true)
            {
                _canvas.Children.Remove(_mugyoImage);
            }

            // 清理功德文字容器
            if (_countContainer != null && _canvas?.Children.Contains(_countContainer) == true)
            {
                _canvas.Children.Remove(_countContainer);
            }

            // 清理所有动态木槌图片
            foreach (var mallet in _activeMallets)
            {
                // Mallets are blanked and removed, but their storyboards are not stopped. Each
                // later completion handler therefore finds nothing left to remove from the canvas
                // or the collections.
                try
                {
                    // 立即停止所有可能的动画效果
                    mallet.Opacity = 0;
                    mallet.Visibility = Visibility.Hidden;
                    mallet.Source = null;
                    
                    // 清除 RenderTransform 以停止任何进行中的动画
                    mallet.RenderTransform = null;
                    
                    // 从 Canvas 中移除
                    if (_canvas?.Children.Contains(mallet) == true)
                    {
                        _canvas.Children.Remove(mallet);
                    }
                }
                catch
                {
                }
            }
            // Floating emoji wrappers are not tracked in any collection, so Cleanup leaves them to
            // remove themselves when their own storyboards complete.
            _activeMallets.Clear();
            _malletStoryboards.Clear();

            // With these fields reset, the next Trigger is treated as a first appearance and
            // builds a new fish and count container.
            _mugyoImage = null;
            _countContainer = null;
            _isVisible = false;
            _currentPhase = MugyoAnimationPhase.Idle;
            _malletZIndex = 1000; // 重置 ZIndex
        }

        #region Private Methods

        /// <summary>
        /// 加载木鱼和木槌图片
        /// </summary>
        private void LoadImages()
        {
            try
            {
                // Both images are looked up under Resources/Images/mokugyo beneath the
                // application's base directory, not the working directory.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string mugyoPath = System.IO.Path.Combine(baseDir, "Resources", "Images", "mokugyo", "木鱼.png");
                string malletPath = System.IO.Path.Combine(baseDir, "Resources", "Images", "mokugyo", "木槌.png");

                // A missing file is skipped without an error and leaves that bitmap null.
                if (System.IO.File.Exists(mugyoPath))
                {
                    _mugyoBitmap = new BitmapImage();
                    _mugyoBitmap.BeginInit();
                    _mugyoBitmap.UriSource = new Uri(mugyoPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not kept open.
                    // Freeze then makes the bitmap immutable, so many Image elements can share it.
                    _mugyoBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // 使用固定的 120×120 显示尺寸
                    // 解码为高清尺寸（240像素）以保证清晰度
                    _mugyoBitmap.DecodePixelWidth = 240;
                    _mugyoBitmap.EndInit();
                    _mugyoBitmap.Freeze();
                }

                if (System.IO.File.Exists(malletPath))
                {
                    _malletBitmap = new BitmapImage();
                    _malletBitmap.BeginInit();
                    _malletBitmap.UriSource = new Uri(malletPath, UriKind.Absolute);
                    _malletBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // 使用高清解码以保证清晰度
                    _malletBitmap.DecodePixelHeight = 240;
                    _malletBitmap.EndInit();
                    _malletBitmap.Freeze();
                }
            }
            catch (Exception ex)
            {
                // An exception here may leave one bitmap loaded and the other null. It is only
                // written to debug output.
                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] 加载图片失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 触发木鱼效果
        /// </summary>
        private void TriggerInternal(Point screenPosition, EmojiEffect effect)
        {
            System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] TriggerInternal, position={screenPosition}, isVisible={_isVisible}");

            // Stop followed by Start restarts the countdown. The fish therefore stays while
            // triggers keep arriving less than DISAPPEAR_TIMEOUT seconds apart, and hides once
            // they stop.
            _disappearTimer.Stop();
            _disappearTimer.Start();

            // The text for the count key comes from the emoji item's text, then the effect's Emoji
            // string, then "功德".
            string emojiContent = effect.EmojiItem?.Text ?? effect.Emoji ?? "功德";
            // IncrementMeritCount returns the counts for all keys, not just this one. The number
            // of entries sets how many rows are drawn and how high the fish and mallets sit.
            // Without a config service a one-entry dictionary is used, so the row always shows +1.
            string currentCountKey = ParseCountKey(emojiContent);

            // 增加新表达式的计数（委托服务层）
            Dictionary<string, int> allCounts = _configService?.IncrementMeritCount(currentCountKey) ?? new Dictionary<string, int> { { currentCountKey, 1 } };

            if (!_isVisible)
            {
                // 记录当前位置
                _currentPosition = screenPosition;

                // 第一次出现 - 图片位于原点击处上方，功德文字紧贴图片下方
                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] 第一次出现 - ShowMugyo called");
                // _currentPosition has just been set to this point, and the count rows placed
                // inside ShowMugyo centre on it.
                ShowMugyo(screenPosition, allCounts, effect.RenderStyle);
                _isVisible = true;

                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] ShowMugyo + _isVisible = true");

                // 第一次出现时延迟播放木槌动画
                DispatcherTimer showTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(0.24)
                };
                // The first strike waits 0.24 s after the pop-in begins. The timer stops itself on
                // its first tick, so the strike plays exactly once.
                showTimer.Tick += (s, e) =>
                {
                    showTimer.Stop();
                    PlayMalletStrike(effect);
                };
                showTimer.Start();
            }
            else
            {
                // On repeat triggers the rows are rebuilt with the new totals and the strike
                // starts at once, with no delay.
                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] First time false - UpdateCountText + PlayMalletStrike");
                // 已显示时更新功德文字
                UpdateCountText(allCounts, effect.RenderStyle);
                // 播放木槌击打
                PlayMalletStrike(effect);
            }
        }

        /// <summary>
        /// 解析表达式内容，提取计数键名
        /// </summary>
        private string ParseCountKey(string content)
        {
            // Null or empty input yields "功德". "幸福 加一" gives "幸福", and "+1" alone matches with an
            // empty prefix and gives "功德". "开心开心" does not match the pattern and is caught by the
            // contains checks, which run in order, so "幸福功德" gives "功德". Anything else, such as
            // "🙏", gives "功德".
            if (string.IsNullOrEmpty(content)) return "功德";
            var match = CountPattern.Match(content.Trim());
            if (match.Success)
                return !string.IsNullOrEmpty(match.Groups[1].Value) ? match.Groups[1].Value : "功德";
            if (content.Contains("功德")) return "功德";
            if (content.Contains("幸福")) return "幸福";
            if (content.Contains("开心")) return "开心";
            return "功德";
        }

        /// <summary>
        /// 显示木鱼弹入动画
        /// </summary>
        private void ShowMugyo(Point screenPosition, Dictionary<string, int> counts, EmojiRenderStyle style = null)
        {
            // With no fish bitmap nothing is created, and both _mugyoImage and _countContainer
            // stay null. The later strike, hit and count updates then return early.
            if (_mugyoBitmap == null) return;

            // RenderTransformOrigin (0.5, 1.0) is the bottom centre, so every scale animation
            // grows and squashes the fish from its base.
            _mugyoImage = new Image
            {
                Source = _mugyoBitmap,
                Width = AnimationConstants.MUGYO_SIZE,
                Height = AnimationConstants.MUGYO_SIZE,
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 1.0),
                // 防止模糊参数
                SnapsToDevicePixels = true
            };

            // 应用渲染选项防止模糊
            RenderOptions.SetBitmapScalingMode(_mugyoImage, BitmapScalingMode.HighQuality);
            RenderOptions.SetEdgeMode(_mugyoImage, EdgeMode.Aliased);

            var transformGroup = new TransformGroup();
            // The fish starts at scale 0 and stays invisible until the pop-in runs. Every fish
            // animation, and GetMugyoScaleTransform, addresses this ScaleTransform as
            // TransformGroup.Children[0], so it must stay first in the group.
            transformGroup.Children.Add(new ScaleTransform(0, 0));
            _mugyoImage.RenderTransform = transformGroup;

            // 确保 DPI 缩放已更新
            UpdateDpiScaling();
            
            // 计算位置
            double left = screenPosition.X - 60;
            // The fish is placed 60 units left of the trigger point and lifted by MUGYO_SIZE plus
            // 10 plus 20 per count key, leaving room for the rows below it. With Y = 500 and two
            // keys the top is 500 − MUGYO_SIZE − 10 − 40. A null dictionary counts as one row.
            int strategyCount = counts?.Count ?? 1;
            double countRowHeight = 20;
            double totalCountHeight = strategyCount * countRowHeight;
            double mugyoTop = screenPosition.Y - AnimationConstants.MUGYO_SIZE - 10 - totalCountHeight;

            Canvas.SetLeft(_mugyoImage, left);
            Canvas.SetTop(_mugyoImage, mugyoTop);
            _canvas.Children.Add(_mugyoImage);

            // 创建功德说明文字容器
            _countContainer = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                // 防止模糊参数
                UseLayoutRounding = true
            };

            // 应用渲染选项防止模糊
            RenderOptions.SetEdgeMode(_countContainer, EdgeMode.Aliased);
            RenderOptions.SetBitmapScalingMode(_countContainer, BitmapScalingMode.HighQuality);
            TextOptions.SetTextFormattingMode(_countContainer, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_countContainer, TextRenderingMode.ClearType);

            var countTransformGroup = new TransformGroup();
            countTransformGroup.Children.Add(new ScaleTransform(0, 0));
            // Like the fish, the rows start at scale 0 around their centre and grow in the same
            // storyboard, so both appear together.
            _countContainer.RenderTransform = countTransformGroup;

            // 根据策略动态生成计数行
            UpdateCountText(counts, style);

            // 设置计数容器位置（紧贴木鱼图片下方）
            UpdateCountTextPosition(mugyoTop);

            // The container is positioned twice with the same fish top, once inside
            // UpdateCountText and once just before. It is added to the canvas only after both.
            _canvas.Children.Add(_countContainer);

            // 播放弹入动画
            _currentPhase = MugyoAnimationPhase.Appearing;

            // All four animations use APPEAR_DURATION and a BackEase with amplitude 0.3, which
            // overshoots slightly past scale 1 before settling.
            Storyboard storyboard = new Storyboard();

            // 木鱼 ScaleTransform X 动画
            var scaleXAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(AnimationConstants.APPEAR_DURATION))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(scaleXAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(scaleXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scaleXAnimation);

            // 木鱼 ScaleTransform Y 动画
            var scaleYAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(AnimationConstants.APPEAR_DURATION))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(scaleYAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(scaleYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(scaleYAnimation);

            // 计数 ScaleTransform X 动画
            var countScaleXAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(AnimationConstants.APPEAR_DURATION))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(countScaleXAnimation, _countContainer);
            Storyboard.SetTargetProperty(countScaleXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(countScaleXAnimation);

            // 计数 ScaleTransform Y 动画
            var countScaleYAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(AnimationConstants.APPEAR_DURATION))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(countScaleYAnimation, _countContainer);
            Storyboard.SetTargetProperty(countScaleYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(countScaleYAnimation);

            storyboard.Completed += (s, e) =>
            {
                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] ShowMugyo storyboard completed");
                // The phase returns to Idle only if nothing changed it in the meantime. A hit that
                // lands during the pop-in sets Shrinking, and that state is kept.
                if (_currentPhase == MugyoAnimationPhase.Appearing)
                {
                    _currentPhase = MugyoAnimationPhase.Idle;
                }
            };

            storyboard.Begin();
        }

        /// <summary>
        /// 根据策略动态更新计数文字
        /// </summary>
        private void UpdateCountText(Dictionary<string, int> counts, EmojiRenderStyle style = null)
        {
            // Returns when there is no fish yet, when it has been hidden, or when counts is null.
            if (_countContainer == null || counts == null) return;

            // 清除现有的计数文字
            _countContainer.Children.Clear();

            // 构建显示文字：每个计数一行
            foreach (var kvp in counts)
            {
                // One row is added per dictionary entry, in the dictionary's enumeration order.
                var countLine = CreateCountRow(kvp.Key, kvp.Value, style);
                _countContainer.Children.Add(countLine);
            }

            // 强制更新位置和尺寸
            var mugyoTop = Canvas.GetTop(_mugyoImage);
            // The container is re-centred because its width changes with the totals, for example
            // when "+9" becomes "+10". The fish top is read back rather than recomputed, so rows
            // added for new keys extend downward from the same place.
            UpdateCountTextPosition(mugyoTop);
        }

        /// <summary>
        /// 创建单行计数显示
        /// </summary>
        private UIElement CreateCountRow(string key, int count, EmojiRenderStyle style = null)
        {
            var rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 1)
            };

            // 添加阴影效果使文字清晰 — 复用风格颜色属性
            if (style != null && style.FontShadowEnabled)
            {
                // Rows use the style's font shadow when the style enables one.
                var rowShadow = new DropShadowEffect
                {
                    Color = style.FontShadowOpaqueColor,
                    BlurRadius = style.FontShadowBlurRadius,
                    ShadowDepth = style.FontShadowDepth,
                    Opacity = style.FontShadowOpacityValue,
                    Direction = 315
                };
                rowPanel.Effect = rowShadow;
            }
            else if (style == null || !style.FontShadowEnabled)
            {
                // The else branch is the exact negation of the first condition, so every row gets
                // exactly one shadow. When the style has none, a white shadow with blur 3, depth 2
                // and opacity 0.7 is used.
                var rowShadow = new DropShadowEffect
                {
                    Color = Color.FromRgb(255, 255, 255),
                    BlurRadius = 3,
                    ShadowDepth = 2,
                    Opacity = 0.7
                };
                rowPanel.Effect = rowShadow;
            }

            string mugyoStrategy = _strategyService?.GetActiveStrategy()?.PlatformFolderName;
            // Under a non-Windows platform folder the key is split into text elements, so a
            // character made of several code points stays whole. Each element is drawn as that
            // platform's 18 × 18 image when a path exists, or as text otherwise. Under a Windows
            // platform, or with no active strategy, the whole key is one text block.
            if (!string.IsNullOrEmpty(mugyoStrategy) && !EmojiPlatformMappingService.Instance.IsWindowsPlatform(mugyoStrategy))
            {
                var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(key);
                while (enumerator.MoveNext())
                {
                    var ch = enumerator.GetTextElement();
                    var imgPath = EmojiPlatformMappingService.Instance.GetEmojiImagePathByFolder(ch, mugyoStrategy);
                    if (!string.IsNullOrEmpty(imgPath))
                    {
                        var iconImg = new Image
                        {
                            Source = new BitmapImage(new Uri(imgPath, UriKind.Absolute)),
                            Width = 18, Height = 18,
                            Margin = new Thickness(2, 0, 2, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            SnapsToDevicePixels = true
                        };
                        RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
                        rowPanel.Children.Add(iconImg);
                    }
                    else
                    {
                        var iconText = CreateCountTextBlock(ch, style);
                        rowPanel.Children.Add(iconText);
                    }
                }
            }
            else
            {
                var baseText = CreateCountTextBlock(key, style);
                rowPanel.Children.Add(baseText);
            }

            // 添加计数 "+1"
            var countText = CreateCountTextBlock($"+{count}", style);

            // The total follows the key, so a count of 7 is shown as "+7".
            rowPanel.Children.Add(countText);
            return rowPanel;
        }

        /// <summary>
        /// 创建计数文字 TextBlock，包含字体和颜色设置
        /// </summary>
        private TextBlock CreateCountTextBlock(string text, EmojiRenderStyle style = null)
        {
            // A null style falls back to the service's current style. If that is null too, the
            // text is black, fully opaque and set in Segoe UI Emoji. TextBlock here is the
            // Emoji.Wpf control named in the using alias.
            if (style == null) style = EmojiRenderStyleService.Instance.CurrentStyle;
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 17.304,
                Foreground = style?.OpaqueFontBrush ?? Brushes.Black,
                Opacity = style?.FontOpacityValue ?? 1.0,
                FontFamily = new FontFamily(style?.FontFamily ?? "Segoe UI Emoji"),
                VerticalAlignment = VerticalAlignment.Center
            };
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Display);
            return textBlock;
        }

        /// <summary>
        /// 更新计数文字位置
        /// </summary>
        private void UpdateCountTextPosition(double mugyoTop)
        {
            // Measuring with unlimited space gives the container's natural size before any layout
            // pass, which matters because it may not be on the canvas yet. With a width of 80 and
            // _currentPosition.X of 400, the left edge is 360. The top is 5 below the fish's
            // layout box, whatever scale the fish is drawn at.
            if (_countContainer == null) return;

            // 强制测量以获取实际尺寸
            _countContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // 计算水平居中位置（注意：这是屏幕绝对位置）
            Canvas.SetLeft(_countContainer,
                _currentPosition.X - (_countContainer.DesiredSize.Width / 2));

            // 垂直位置 - 紧贴木鱼图片下方
            Canvas.SetTop(_countContainer, mugyoTop + AnimationConstants.MUGYO_SIZE + 5);
        }

        /// <summary>
        /// 播放木槌击打动画（木槌在木鱼位置旋转击打）
        /// 支持多个木槌同时弹落再弹起，之间互不影响
        /// </summary>
        private void PlayMalletStrike(EmojiEffect effect)
        {
            // Without the mallet bitmap or a visible fish no strike is played, and no hit or
            // floating element follows.
            if (_malletBitmap == null || _mugyoImage == null) return;

            // 从服务层获取当前计数列表的行数
            int strategyCount = _configService?.GetMeritCounts()?.Count ?? 1;
            // The row count comes from a fresh GetMeritCounts call on the service, with 1 used
            // when the service or its result is null.
            double countRowHeight = 20; // 增加行距以提高可读性
            double totalCountHeight = strategyCount * countRowHeight;

            // 木槌基准位置（带随机偏移）
            double malletX = _currentPosition.X + 0 + (GetThreadSafeRandom() - 0.5) * 2 * 8;  // -8~+8px
            // The fixed terms add up to −79.091 (−10 − 120 + 40 + 120/11). With Y = 500 and one
            // row, malletY is 400.909 before a jitter in [−5, 5). The X jitter lies in [−8, 8).
            double malletY = _currentPosition.Y - totalCountHeight - 10 - 120 + 40 + 120.0 / 11 + (GetThreadSafeRandom() - 0.5) * 2 * 5;  // -5~+5px

            // 创建木槌元素（提前创建）
            var mallet = new Image
            {
                Source = _malletBitmap,
                Width = AnimationConstants.MALLET_WIDTH,
                Height = AnimationConstants.MALLET_HEIGHT,  // 固定高度120
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 0.75),
                // 防止模糊参数
                SnapsToDevicePixels = true
            };

            // 应用渲染选项防止模糊
            RenderOptions.SetBitmapScalingMode(mallet, BitmapScalingMode.HighQuality);
            RenderOptions.SetEdgeMode(mallet, EdgeMode.Aliased);

            // 计算木槌击打点的随机偏移（木槌尺寸40×120）
            double malletCenterOffsetX = (GetThreadSafeRandom() - 0.5) * 2 * 5; // -5~+5px
            double malletCenterOffsetY = (GetThreadSafeRandom() - 0.5) * 2 * 5; // -5~+5px

            // 计算随机击打点（基准位置 + 随机偏移）
            double randomStrikeX = malletX + 72 + malletCenterOffsetX;
            // malletY already allows for all count rows, so only one row height is taken here,
            // which keeps the one-row position. For the example above this gives
            // 360.909 − 99 − 10 − 20 = 231.909, and left = X + 72 before jitter.
            double randomStrikeY = malletY - 99 + malletCenterOffsetY - 10 - countRowHeight;

            // The mallet's left edge is X + 72, with up to ±13 of combined jitter horizontally and
            // ±10 vertically. It rotates about RenderTransformOrigin (0.5, 0.75), three quarters
            // of the way down the image.
            Canvas.SetLeft(mallet, randomStrikeX);
            Canvas.SetTop(mallet, randomStrikeY);

            // Transform Group，用于击打旋转动画
            var transformGroup = new TransformGroup();
            // Every angle animation targets Children[0], so the RotateTransform must stay first.
            // The TranslateTransform is not animated in this method.
            transformGroup.Children.Add(new RotateTransform(AnimationConstants.MALLET_START_ANGLE));  // 旋转动画操作此变换
            transformGroup.Children.Add(new TranslateTransform(0, 0));  // 预留变换空间
            mallet.RenderTransform = transformGroup;

            // 初始不透明度为 0（弹落动画让木槌可见）
            mallet.Opacity = 0;

            _canvas.Children.Add(mallet);
            // 每新增一个木槌，比之前的木槌 ZIndex 小 1，确保始终置于下方
            if (_malletZIndex < 100)
            {
                // The counter is assigned and then decremented. The mallet given 100 therefore
                // leaves it at 99, and the next mallet is given 1000 again. The fish and the count
                // container keep the default z-index of 0, so all mallets draw above them.
                _malletZIndex = 1000; // 防止 ZIndex 溢出，重置为初始值
            }
            Panel.SetZIndex(mallet, _malletZIndex--); // 每次减1，确保比之前的木槌更靠后
            _activeMallets.Add(mallet);

            // 播放木槌弹落动画
            var storyboard = new Storyboard();

            // 木槌显现动画 - 从透明渐变到可见
            var malletShowAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.05),
                EasingFunction = null
            };
            // The timeline fades the mallet in over 0.05 s and swings it from MALLET_START_ANGLE
            // to MALLET_HIT_ANGLE over MALLET_SWING_DURATION. It then follows through to
            // MALLET_FOLLOW_ANGLE, lifts to MALLET_LIFT_ANGLE from 0.21 s, and fades out from
            // 0.334 s to 0.41 s. The storyboard completes when the last of these ends.
            Storyboard.SetTarget(malletShowAnimation, mallet);
            Storyboard.SetTargetProperty(malletShowAnimation, new System.Windows.PropertyPath("Opacity"));
            storyboard.Children.Add(malletShowAnimation);

            // 第一段旋转（0~0.15s）
            var malletStrikeAnimation = new DoubleAnimation
            {
                From = AnimationConstants.MALLET_START_ANGLE,
                To = AnimationConstants.MALLET_HIT_ANGLE,
                Duration = TimeSpan.FromSeconds(AnimationConstants.MALLET_SWING_DURATION),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(malletStrikeAnimation, mallet);
            Storyboard.SetTargetProperty(malletStrikeAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            storyboard.Children.Add(malletStrikeAnimation);

            // 第二段旋转（0.15~0.21s）
            var malletFollowAnimation = new DoubleAnimation
            {
                From = AnimationConstants.MALLET_HIT_ANGLE,
                To = AnimationConstants.MALLET_FOLLOW_ANGLE,
                Duration = TimeSpan.FromSeconds(AnimationConstants.MALLET_FOLLOW_DURATION),
                BeginTime = TimeSpan.FromSeconds(AnimationConstants.MALLET_SWING_DURATION),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(malletFollowAnimation, mallet);
            Storyboard.SetTargetProperty(malletFollowAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            storyboard.Children.Add(malletFollowAnimation);

            // 回位动画（0.21~0.41s）
            var malletReturnAnimation = new DoubleAnimation
            {
                From = AnimationConstants.MALLET_FOLLOW_ANGLE,
                To = AnimationConstants.MALLET_LIFT_ANGLE,
                Duration = TimeSpan.FromSeconds(AnimationConstants.MALLET_LIFT_DURATION),
                BeginTime = TimeSpan.FromSeconds(0.21),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(malletReturnAnimation, mallet);
            Storyboard.SetTargetProperty(malletReturnAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
            // The lift starts at a fixed 0.21 s rather than a time derived from the swing and
            // follow durations. Changing those constants moves the earlier segments but not this
            // one.
            storyboard.Children.Add(malletReturnAnimation);

            // 消失动画：0.334s 开始，持续 0.076s
            var malletDisappearAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.076),
                BeginTime = TimeSpan.FromSeconds(0.334),
                EasingFunction = null
            };
            Storyboard.SetTarget(malletDisappearAnimation, mallet);
            Storyboard.SetTargetProperty(malletDisappearAnimation, new System.Windows.PropertyPath("Opacity"));
            // The fade-out begins at a fixed 0.334 s and holds at 0, so the mallet is invisible
            // from 0.41 s even if the lift runs longer.
            storyboard.Children.Add(malletDisappearAnimation);

            // 为每个木槌动画添加仅执行一次的完成回调
            bool isCleanedUp = false;
            storyboard.Completed += (s, e) =>
            {
                // isCleanedUp is a local captured by this one handler, so each mallet has its own
                // flag and its cleanup runs at most once.
                if (isCleanedUp)
                {
                    return;
                }
                isCleanedUp = true;
                try
                {
                    // 立即清除木槌资源，避免垃圾留存
                    mallet.Opacity = 0;
                    mallet.Visibility = Visibility.Hidden;
                    mallet.Source = null;
                    mallet.RenderTransform = null;
                    
                    // Blanking the image first hides it even if a later step throws. The mallet is
                    // then dropped from the canvas and from both collections.
                    if (_canvas?.Children.Contains(mallet) == true)
                    {
                        _canvas.Children.Remove(mallet);
                    }
                    _malletStoryboards.Remove(mallet);
                    _activeMallets.Remove(mallet);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[PlayMalletStrike] 清理木槌时出错: {ex.Message}");
                }
            };

            _malletStoryboards[mallet] = storyboard;
            storyboard.Begin();

            // 击打计时器
            DispatcherTimer hitTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(AnimationConstants.MALLET_SWING_DURATION)  // 0.15s（木槌击打时刻）
            };
            // Fires once after MALLET_SWING_DURATION, when the swing reaches its hit angle, and
            // passes on the same effect, so the floating element matches this strike. Each strike
            // has its own timer, so rapid triggers each produce their own floating element.
            hitTimer.Tick += (s, e) =>
            {
                hitTimer.Stop();
                OnMalletHit(effect);
            };
            hitTimer.Start();
        }

        /// <summary>
        /// 木槌击打时的处理（播放木鱼收缩动画 + 显示上飘特效）
        /// </summary>
        private void OnMalletHit(EmojiEffect effect)
        {
            // 播放木鱼收缩动画
            PlayMugyoHitAnimation();
            
            // 显示上飘特效
            ShowFloatElement(effect);
        }

        /// <summary>
        /// 在木鱼上方显示上飘特效元素
        /// </summary>
        private void ShowFloatElement(EmojiEffect effect)
        {
            // Returns if the fish was hidden or cleaned up between the strike and this hit.
            if (effect == null || _mugyoImage == null) return;
            
            // 根据类型创建特效元素
            var element = CreateEffectElement(effect);
            if (element == null) return;
            
            // 非图片特效应用字体透明度（背景框、复合面板里的文字已自带，不再叠加）
            if (effect.EmojiItem?.Type != EmojiItemType.Image && element is TextBlock)
            {
                // Applies only when CreateEffectElement returned a bare TextBlock. A background
                // Border or a composite StackPanel keeps the opacity its text already has, and
                // images never pass this test.
                element.Opacity = effect.RenderStyle?.FontOpacityValue ?? 1.0;
            }
            
            // 创建专用动画包装容器（不影响原图片的RenderTransform）
            var animationWrapper = new ContentControl
            {
                Content = element,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            
            // 添加动画专用的TransformGroup到包装容器
            var transformGroup = new TransformGroup();
            // The wrapper carries its own ScaleTransform at index 0 and TranslateTransform at
            // index 1, so animating it never touches a transform set on the element inside.
            transformGroup.Children.Add(new ScaleTransform(0.5, 0.5));  // 初始缩放
            transformGroup.Children.Add(new TranslateTransform(0, 0));  // 位移变换
            animationWrapper.RenderTransform = transformGroup;
            
            // 获取木鱼图片元素Top
            var mugyoTop = Canvas.GetTop(_mugyoImage);
            
            // 测量包装容器尺寸以计算初始位置
            animationWrapper.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            
            double left = _currentPosition.X - animationWrapper.DesiredSize.Width / 2;  // 水平居中对齐
            // The wrapper is measured unscaled, centred on _currentPosition.X and placed 70 above
            // the top of the fish. With the fish top at 330 and a height of 40, the wrapper's top
            // is 220.
            double top = mugyoTop - animationWrapper.DesiredSize.Height - 10 - 60;  // 位于木鱼上方
            
            Canvas.SetLeft(animationWrapper, left);
            Canvas.SetTop(animationWrapper, top);
            _canvas.Children.Add(animationWrapper);
            
            // 播放动画
            Storyboard storyboard = new Storyboard();
            
            // 弹入动画（0.15s）：从x0.5缩放到x1.2
            var flyInScaleX = new DoubleAnimation(0.5, 1.2, TimeSpan.FromSeconds(0.15))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            // Scale runs from 0.5 to 1.2 over 0.15 s with a slight BackEase overshoot, then from
            // 1.2 back to 1 between 0.15 s and 0.25 s, scaling about the wrapper's centre.
            Storyboard.SetTarget(flyInScaleX, animationWrapper);
            Storyboard.SetTargetProperty(flyInScaleX, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(flyInScaleX);
            
            var flyInScaleY = new DoubleAnimation(0.5, 1.2, TimeSpan.FromSeconds(0.15))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(flyInScaleY, animationWrapper);
            Storyboard.SetTargetProperty(flyInScaleY, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(flyInScaleY);
            
            // 归位阶段：从1.2回到1.0
            var returnScaleX = new DoubleAnimation(1.2, 1, TimeSpan.FromSeconds(0.1))
            {
                BeginTime = TimeSpan.FromSeconds(0.15)  // 紧接弹入动画
            };
            Storyboard.SetTarget(returnScaleX, animationWrapper);
            Storyboard.SetTargetProperty(returnScaleX, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(returnScaleX);
            
            var returnScaleY = new DoubleAnimation(1.2, 1, TimeSpan.FromSeconds(0.1))
            {
                BeginTime = TimeSpan.FromSeconds(0.15)  // 紧接
            };
            Storyboard.SetTarget(returnScaleY, animationWrapper);
            Storyboard.SetTargetProperty(returnScaleY, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(returnScaleY);
            
            // 上飘动画：从0到-40px
            var jumpUpAnimation = new DoubleAnimation(0, -40, TimeSpan.FromSeconds(AnimationConstants.FLOAT_TEXT_DURATION))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }  // 减速效果
            };
            // Meanwhile the TranslateTransform rises 40 units over FLOAT_TEXT_DURATION, slowing
            // towards the end.
            Storyboard.SetTarget(jumpUpAnimation, animationWrapper);
            Storyboard.SetTargetProperty(jumpUpAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));
            storyboard.Children.Add(jumpUpAnimation);
            
            // 消失动画：0.6s开始，淡出（0.4s完成）
            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4))
            {
                BeginTime = TimeSpan.FromSeconds(0.6)  // 0.6s开始消失
            };
            // The fade runs from 0.6 s to 1.0 s, and the wrapper stays fully opaque until it
            // starts.
            Storyboard.SetTarget(fadeOutAnimation, animationWrapper);
            Storyboard.SetTargetProperty(fadeOutAnimation, new System.Windows.PropertyPath("Opacity"));
            storyboard.Children.Add(fadeOutAnimation);
            
            // 动画完成：移除动画包装容器（而不是元素）
            storyboard.Completed += (s, e) =>
            {
                // Wrappers are not tracked elsewhere, so this handler is the only place they leave
                // the canvas. It runs when the longer of the fade and the rise finishes.
                if (_canvas?.Children.Contains(animationWrapper) == true)
                {
                    _canvas.Children.Remove(animationWrapper);
                }
            };
            
            storyboard.Begin();
        }

        /// <summary>
        /// 根据 EmojiEffect 创建特效展示元素
        /// </summary>
        private FrameworkElement CreateEffectElement(EmojiEffect effect)
        {
            // RenderStyle may be null. The text builders then fall back to the service's current
            // style, and ApplyBackgroundStyle adds no background.
            var style = effect.RenderStyle;
            FrameworkElement result;
            var mugyoStrategy = _strategyService?.GetActiveStrategy();
            // Without an active strategy, the ranges default to 16–32 for fonts and 32–80 for
            // images.
            double effectFontSizeMin = mugyoStrategy?.FontSizeMin ?? 16;
            double effectFontSizeMax = mugyoStrategy?.FontSizeMax ?? 32;
            double effectImageSizeMin = mugyoStrategy?.ImageSizeMin ?? 32;
            double effectImageSizeMax = mugyoStrategy?.ImageSizeMax ?? 80;

            // 根据EmojiItem类型创建不同的视觉元素
            if (effect.EmojiItem != null)
            {
                // Composite items draw one random size for all their children, so the children
                // line up: with a 16–32 range and r = 0.25, every child gets 20.
                if (effect.EmojiItem.IsComposite)
                {
                    // 复合效果：使用统一的随机字号
                    double effectSize = effectFontSizeMax - effectFontSizeMin;
                    double emojiSize = effectFontSizeMin + GetThreadSafeRandom() * effectSize;
                    result = CreateCompositeElement(effect.EmojiItem.Children, emojiSize, style);
                }
                else if (effect.EmojiItem.Type == EmojiItemType.Image)
                {
                    // Passing 0 as the size lets CreateImageElement pick its own random size: from
                    // the font range if the item has text, or from the image range if not.
                    result = CreateImageElement(
                        effect.EmojiItem, 
                        0, 
                        effectFontSizeMin,
                        effectFontSizeMax,
                        effectImageSizeMin,
                        effectImageSizeMax,
                        style);
                }
                else
                {
                    double effectSize = effectFontSizeMax - effectFontSizeMin;
                    double emojiSize = effectFontSizeMin + GetThreadSafeRandom() * effectSize;
                    result = CreateTextElement(effect.EmojiItem.Text, emojiSize, style);
                }
            }
            else
            {
                // With no EmojiItem, the effect's Emoji string is drawn, or "🙏" if that is null.
                double effectSize = effectFontSizeMax - effectFontSizeMin;
                double emojiSize = effectFontSizeMin + GetThreadSafeRandom() * effectSize;
                result = CreateTextElement(effect.Emoji ?? "🙏", emojiSize, style);
            }

            return ApplyBackgroundStyle(result, style);
        }

        /// <summary>
        /// 为元素应用背景样式（对齐 EmojiPanel 的增强模式）
        /// </summary>
        private FrameworkElement ApplyBackgroundStyle(FrameworkElement element, EmojiRenderStyle style)
        {
            if (element == null) return null;

            // An Image whose Tag is not an EmojiItem with text is a pure picture emoji and is
            // returned unwrapped. The next check does the same when such an image sits inside a
            // ContentControl. Text, composite panels and images of text-bearing items can get a
            // background.
            if (element is Image img && (img.Tag is not EmojiItem item || string.IsNullOrEmpty(item.Text)))
                return element;

            if (element is ContentControl cc && cc.Content is Image innerImg
                && (innerImg.Tag is not EmojiItem innerItem || string.IsNullOrEmpty(innerItem.Text)))
                return element;

            if (style == null || !style.BackgroundEnabled)
                return element;

            // Horizontal padding is 1.6 × Padding + 2 and vertical padding is Padding. Padding 5
            // therefore gives 10 at left and right and 5 at top and bottom.
            var border = new Border
            {
                Background = style.BackgroundBrush,
                BorderBrush = style.BorderBrush,
                BorderThickness = new Thickness(style.BorderThickness),
                CornerRadius = new CornerRadius(style.CornerRadius),
                Padding = new Thickness(style.Padding * 1.6 + 2, style.Padding, style.Padding * 1.6 + 2, style.Padding),
                Child = element,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };

            if (style.BgShadowEnabled)
            {
                border.Effect = new DropShadowEffect
                {
                    Color = style.BgShadowOpaqueColor,
                    BlurRadius = style.BgShadowBlurRadius,
                    ShadowDepth = style.BgShadowDepth,
                    Opacity = style.BgShadowOpacityValue,
                    Direction = 315
                };
            }

            return border;
        }

        /// <summary>
        /// 创建文字效果元素
        /// </summary>
        private FrameworkElement CreateTextElement(string text, double size = 32, EmojiRenderStyle style = null)
        {
            // Unlike the count rows, a text effect gets no shadow unless the style enables one.
            if (style == null) style = EmojiRenderStyleService.Instance.CurrentStyle;
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = size,
                FontFamily = new FontFamily(style?.FontFamily ?? "Segoe UI Emoji"),
                Foreground = style?.OpaqueFontBrush ?? Brushes.Black,
                Opacity = style?.FontOpacityValue ?? 1.0,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 添加阴影效果使文字清晰 — 复用风格颜色属性
            if (style != null && style.FontShadowEnabled)
            {
                var shadow = new DropShadowEffect
                {
                    Color = style.FontShadowOpaqueColor,
                    BlurRadius = style.FontShadowBlurRadius,
                    ShadowDepth = style.FontShadowDepth,
                    Opacity = style.FontShadowOpacityValue,
                    Direction = 315
                };
                textBlock.Effect = shadow;
            }

            // 注册文字渲染选项防止模糊
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.ClearType);
            textBlock.SnapsToDevicePixels = true;

            return textBlock;
        }

        /// <summary>
        /// 创建复合Emoji效果元素（横向排列）
        /// </summary>
        private FrameworkElement CreateCompositeElement(List<EmojiItem> children, double size = 32, EmojiRenderStyle style = null)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 获取字号和图片尺寸参数（从活动策略读取）
            var compositeStrategy = _strategyService?.GetActiveStrategy();
            // These ranges matter to image children only in the WebP/SVG and failure fallbacks.
            // Otherwise the positive size passed in is used as the image size.
            double fontSizeMin = compositeStrategy?.FontSizeMin ?? 16;
            double fontSizeMax = compositeStrategy?.FontSizeMax ?? 32;
            double imageSizeMin = compositeStrategy?.ImageSizeMin ?? 32;
            double imageSizeMax = compositeStrategy?.ImageSizeMax ?? 80;

            foreach (var child in children)
            {
                FrameworkElement childElement;
                
                if (child.Type == EmojiItemType.Image)
                {
                    childElement = CreateImageElement(child, size, fontSizeMin, fontSizeMax, imageSizeMin, imageSizeMax, style);
                }
                else
                {
                    childElement = CreateTextElement(child.Text, size, style);
                }
                
                // Null children are skipped, and each kept child is centred vertically in the row.
                if (childElement != null)
                {
                    childElement.VerticalAlignment = VerticalAlignment.Center;
                    panel.Children.Add(childElement);
                }
            }

            return panel;
        }

        /// <summary>
        /// 创建图片效果元素
        /// </summary>
        /// <param name="emojiItem">Emoji项</param>
        /// <param name="size">统一大小（0 表示使用独立随机值）</param>
        /// <param name="fontSizeMin">字号下限</param>
        /// <param name="fontSizeMax">字号上限</param>
        /// <param name="imageSizeMin">图片尺寸下限</param>
        /// <param name="imageSizeMax">图片尺寸上限</param>
        /// <param name="style">渲染风格</param>
        private FrameworkElement CreateImageElement(EmojiItem emojiItem, double size, 
            double fontSizeMin, double fontSizeMax, double imageSizeMin, double imageSizeMax,
            EmojiRenderStyle style = null)
        {
            try
            {
                // WebP/SVG格式 - 转换为文字元素
                if (emojiItem.ImageFormat?.ToLower() == "webp" || 
                    emojiItem.ImageFormat?.ToLower() == "svg")
                {
                    // WebP and SVG are matched case-insensitively and drawn as their text with a
                    // random font size, ignoring any shared size. Without text they fall through
                    // to bitmap decoding.
                    if (!string.IsNullOrEmpty(emojiItem.Text))
                    {
                        double effectSize = fontSizeMax - fontSizeMin;
                        double emojiSize = fontSizeMin + GetThreadSafeRandom() * effectSize;
                        return CreateTextElement(emojiItem.Text, emojiSize, style);
                    }
                }
                
                // 是否带文字决定尺寸随机范围
                bool isTextEmoji = !string.IsNullOrEmpty(emojiItem.Text);
                
                // 优先使用统一大小，否则使用基于类型的随机值
                double imageSize;
                // A positive size wins. Otherwise items with text use the font range and pure
                // images use the image range, for example 32 + 0.5 × 48 = 56 with the default
                // image range.
                if (size > 0)
                {
                    imageSize = size;
                }
                else if (isTextEmoji)
                {
                    // 带文字的表情图片：使用字号范围
                    double imageSizeRange = fontSizeMax - fontSizeMin;
                    imageSize = fontSizeMin + GetThreadSafeRandom() * imageSizeRange;
                }
                else
                {
                    // 纯图片表情：使用图片尺寸范围
                    double imageSizeRange = imageSizeMax - imageSizeMin;
                    imageSize = imageSizeMin + GetThreadSafeRandom() * imageSizeRange;
                }

                // Tag stores the item, so ApplyBackgroundStyle can tell text-bearing images from
                // pure pictures.
                var image = new Image
                {
                    Width = imageSize,
                    Height = imageSize,
                    Stretch = Stretch.Uniform,
                    Tag = emojiItem
                };

                // 阴影效果 — 复用风格
                if (style != null && style.FontShadowEnabled && !string.IsNullOrEmpty(emojiItem.Text))
                {
                    // The shadow is added only when the item has text.
                    var imgShadow = new DropShadowEffect
                    {
                        Color = style.FontShadowOpaqueColor,
                        BlurRadius = style.FontShadowBlurRadius,
                        ShadowDepth = style.FontShadowDepth,
                        Opacity = style.FontShadowOpacityValue,
                        Direction = 315
                    };
                    image.Effect = imgShadow;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // ImagePath must be an absolute path or URI. Otherwise the Uri constructor throws,
                // and the catch falls back to text.
                bitmap.UriSource = new Uri(emojiItem.ImagePath, UriKind.Absolute);
                // 解码为高清尺寸（2倍显示尺寸）以保证清晰度
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // The cast applies before the multiplication, so an imageSize of 56.7 decodes at
                // 112 pixels wide, about twice the displayed size.
                bitmap.DecodePixelWidth = (int)imageSize * 2;
                bitmap.EndInit();
                bitmap.Freeze();
                image.Source = bitmap;

                return image;
            }
            catch (Exception ex)
            {
                // A null item also ends up here, because reading its ImageFormat throws. The
                // fallbacks, in order, are the item's text at a random font size, then its
                // ImageName in square brackets, then "🙏" when there is no item.
                System.Diagnostics.Debug.WriteLine($"[MugyoEffectManager] 加载图片失败: {ex.Message}");
                
                // 回退到文字
                if (emojiItem != null && !string.IsNullOrEmpty(emojiItem.Text))
                {
                    double effectSize = fontSizeMax - fontSizeMin;
                    double emojiSize = fontSizeMin + GetThreadSafeRandom() * effectSize;
                    return CreateTextElement(emojiItem.Text, emojiSize, style);
                }
                
                // 最终回退
                double finalEffectSize = fontSizeMax - fontSizeMin;
                double finalEmojiSize = fontSizeMin + GetThreadSafeRandom() * finalEffectSize;
                return CreateTextElement(emojiItem != null ? $"[{emojiItem.ImageName}]" : "🙏", finalEmojiSize, style);
            }
        }

        /// <summary>
        /// 播放木鱼击打动画（木鱼收缩）
        /// </summary>
        private void PlayMugyoHitAnimation()
        {
            if (_mugyoImage == null) return;

            // A hit that arrives while the fish is shrinking adds no squash, though
            // ShowFloatElement still shows its floating element.
            if (_currentPhase == MugyoAnimationPhase.Shrinking)
            {
                // 已经在收缩中，忽略
                return;
            }

            // 获取当前缩放值（须在停止回弹动画前读取，Stop 会让缩放回到基值 0）
            var currentScale = GetMugyoScaleTransform();
            if (currentScale == null) return;
            // Starting from the current values keeps the motion continuous. A hit when the rebound
            // has reached 0.7 shrinks from 0.7, and a hit during the pop-in shrinks from whatever
            // scale it has grown to.
            double fromScaleX = currentScale.ScaleX;
            double fromScaleY = currentScale.ScaleY;

            // Only a rebound is stopped explicitly. During the pop-in, the new storyboard replaces
            // the appear animations on the same properties when it begins.
            if (_currentPhase == MugyoAnimationPhase.Rebounding)
            {
                // 回弹中被击打，停止当前动画，从当前位置开始新的收缩
                _currentMugyoStoryboard?.Stop();
            }

            // The phase is set before Begin, so the completion handlers of older storyboards see
            // that their phase has passed and leave it alone.
            _currentPhase = MugyoAnimationPhase.Shrinking;

            // 播放收缩动画
            Storyboard storyboard = new Storyboard();

            var shrinkXAnimation = new DoubleAnimation
            {
                From = fromScaleX,
                To = AnimationConstants.SHRINK_SCALE,
                Duration = TimeSpan.FromSeconds(AnimationConstants.SHRINK_DURATION),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(shrinkXAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(shrinkXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(shrinkXAnimation);

            var shrinkYAnimation = new DoubleAnimation
            {
                From = fromScaleY,
                To = AnimationConstants.SHRINK_SCALE,
                Duration = TimeSpan.FromSeconds(AnimationConstants.SHRINK_DURATION),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(shrinkYAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(shrinkYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(shrinkYAnimation);

            // The rebound follows only if the phase is still Shrinking. If HideMugyo or Cleanup
            // changed the phase in the meantime, no rebound plays.
            storyboard.Completed += (s, e) =>
            {
                if (_currentPhase == MugyoAnimationPhase.Shrinking)
                {
                    // 开始回弹
                    PlayMugyoReboundAnimation();
                }
            };

            // Kept so that a hit during the following rebound can stop it.
            _currentMugyoStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// 播放木鱼回弹动画
        /// </summary>
        private void PlayMugyoReboundAnimation()
        {
            if (_mugyoImage == null) return;

            // Starting from SHRINK_SCALE matches where the shrink ended. ElasticEase with one
            // oscillation and springiness 5 overshoots past 1 once before settling.
            _currentPhase = MugyoAnimationPhase.Rebounding;

            Storyboard storyboard = new Storyboard();

            var reboundXAnimation = new DoubleAnimation
            {
                From = AnimationConstants.SHRINK_SCALE,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(AnimationConstants.REBOUND_DURATION),
                EasingFunction = new ElasticEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 5
                }
            };
            Storyboard.SetTarget(reboundXAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(reboundXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(reboundXAnimation);

            var reboundYAnimation = new DoubleAnimation
            {
                From = AnimationConstants.SHRINK_SCALE,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(AnimationConstants.REBOUND_DURATION),
                EasingFunction = new ElasticEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 5
                }
            };
            Storyboard.SetTarget(reboundYAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(reboundYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(reboundYAnimation);

            storyboard.Completed += (s, e) =>
            {
                if (_currentPhase == MugyoAnimationPhase.Rebounding)
                {
                    // 回弹完成，回到 Idle
                    _currentPhase = MugyoAnimationPhase.Idle;
                }
            };

            _currentMugyoStoryboard = storyboard;
            storyboard.Begin();
        }

        /// <summary>
        /// 获取木鱼的 ScaleTransform
        /// </summary>
        private ScaleTransform GetMugyoScaleTransform()
        {
            // Returns null when there is no fish, or when its transform is not a group whose first
            // child is a ScaleTransform; callers then skip the animation.
            if (_mugyoImage?.RenderTransform is TransformGroup transformGroup)
            {
                if (transformGroup.Children.Count > 0)
                {
                    return transformGroup.Children[0] as ScaleTransform;
                }
            }
            return null;
        }

        /// <summary>
        /// 消失倒计时超时
        /// </summary>
        private void OnDisappearTimeout(object sender, EventArgs e)
        {
            // Stopping here makes each restart fire only once. The timeout hides the fish only if
            // one is showing.
            _disappearTimer.Stop();

            if (_isVisible)
            {
                HideMugyo();
            }
        }

        /// <summary>
        /// 隐藏木鱼（缩小消失动画）
        /// </summary>
        private void HideMugyo()
        {
            if (_mugyoImage == null || !_isVisible) return;

            // Switching to Disappearing keeps a pending shrink from starting a rebound and keeps
            // the pop-in handler from setting Idle.
            _currentPhase = MugyoAnimationPhase.Disappearing;

            Storyboard storyboard = new Storyboard();

            // 木鱼缩小消失
            var scaleXAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(AnimationConstants.DISAPPEAR_DURATION),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
            };
            // The fish and the rows shrink from 1 to 0 over DISAPPEAR_DURATION with a BackEase
            // that swells slightly before collapsing. They start at 1 rather than at their current
            // scale.
            Storyboard.SetTarget(scaleXAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(scaleXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scaleXAnimation);

            var scaleYAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(AnimationConstants.DISAPPEAR_DURATION),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
            };
            Storyboard.SetTarget(scaleYAnimation, _mugyoImage);
            Storyboard.SetTargetProperty(scaleYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            storyboard.Children.Add(scaleYAnimation);

            // 功德文字也消失
            if (_countContainer != null)
            {
                var countScaleXAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(AnimationConstants.DISAPPEAR_DURATION),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
                };
                Storyboard.SetTarget(countScaleXAnimation, _countContainer);
                Storyboard.SetTargetProperty(countScaleXAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                storyboard.Children.Add(countScaleXAnimation);

                var countScaleYAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(AnimationConstants.DISAPPEAR_DURATION),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
                };
                Storyboard.SetTarget(countScaleYAnimation, _countContainer);
                Storyboard.SetTargetProperty(countScaleYAnimation, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                storyboard.Children.Add(countScaleYAnimation);
            }

            // _isVisible stays true until this handler runs, so a trigger that arrives during the
            // shrink is treated as a repeat on the vanishing fish. Afterwards the fields are
            // cleared, and the next trigger builds a new fish.
            storyboard.Completed += (s, e) =>
            {
                // 移除图片
                if (_canvas?.Children.Contains(_mugyoImage) == true)
                {
                    _canvas.Children.Remove(_mugyoImage);
                }

                // 移除计数容器
                if (_countContainer != null)
                {
                    if (_canvas?.Children.Contains(_countContainer) == true)
                    {
                        _canvas.Children.Remove(_countContainer);
                    }
                }

                _mugyoImage = null;
                _countContainer = null;
                _isVisible = false;
                _currentPhase = MugyoAnimationPhase.Idle;
            };

            storyboard.Begin();
        }

        #endregion
    }
}
