/*
 * Drives a WPF overlay animation in which one emoji or image hops across a canvas toward the
 * latest point passed to Trigger, followed by up to four smaller trail copies. Trigger marshals
 * each call onto the canvas dispatcher, converts device pixels to logical units, and feeds a phase
 * machine (Idle, Appearing, Hopping, WaitingEnd, Disappearing) kept in shared instance fields.
 * StartNewHopSequence picks content and builds the elements, and PlayAppearAnimation fades them
 * in. PlayHopToTarget or PlayRecoverAndHop then builds one storyboard per hop, with
 * UpdateTrailPositions adding the trail motion, and each storyboard's Completed handler either
 * chains the next hop or starts the wait timer that leads to PlayDisappearAnimation. A sequence id
 * captured per storyboard makes stale Completed handlers return early, and a two-second timer
 * rescues hops whose Completed never arrives.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;

// Aliases to resolve ambiguity with WPF
using Media = System.Windows.Media;
using Animation = System.Windows.Media.Animation;
using Shapes = System.Windows.Shapes;
using Panel = System.Windows.Controls.Panel;
using MediaBrushes = System.Windows.Media.Brushes;
using IOPath = System.IO.Path;
using EmojiTextBlock = Emoji.Wpf.TextBlock;

namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// Bouncing Hop 动效管理器（单例）
    /// 类似跳蚤跳动的效果，抛物线跳跃轨迹
    /// </summary>
    public class BouncingHopManager
    {
        #region 单例

        /// <summary>
        /// Lazy creates the instance on first access to Instance, and the constructor runs exactly
        /// once. Because the constructor creates DispatcherTimers, their ticks are bound to the
        /// dispatcher of whichever thread first reads Instance.
        /// </summary>
        private static readonly Lazy<BouncingHopManager> _instance =
            new(() => new BouncingHopManager());

        /// <summary>
        /// Every caller shares this one instance, so phase, elements and timers are global to the
        /// effect.
        /// </summary>
        public static BouncingHopManager Instance => _instance.Value;

        #endregion

        #region 常数

        /// <summary>主元素跳跃持续时间</summary>
        private const double HOP_DURATION = 0.4;

        /// <summary>跳跃高度系数（由远及近自动调整）</summary>
        private const double HOP_HEIGHT_MIN = 30;
        /// <summary>
        /// Hop height is interpolated linearly between 30 and 120 by distance, and is capped at 120
        /// once the distance reaches the reference below.
        /// </summary>
        private const double HOP_HEIGHT_MAX = 120;
        /// <summary>
        /// Distance in logical pixels at which the maximum hop height is reached; for example, a
        /// 200 px hop uses ratio 0.5.
        /// </summary>
        private const double HOP_DISTANCE_REF = 400; // 参考距离

        /// <summary>初始位置偏移（从光标左侧启动）</summary>
        private const double INITIAL_OFFSET_X = 120;

        /// <summary>光标上方偏移（基础 10px，会根据元素大小动态计算）</summary>
        private double CursorOffsetY => _elementSize / 2 + CURSOR_OFFSET_Y_BASE;

        /// <summary>光标上方额外偏移基础值</summary>
        private const double CURSOR_OFFSET_Y_BASE = 10;

        /// <summary>播放结束等待超时（秒）</summary>
        private const double WAIT_END_TIMEOUT = 0.5;

        /// <summary>拖尾数量</summary>
        private const int TRAIL_COUNT = 4;

        /// <summary>拖尾透明度</summary>
        private const double TRAIL_OPACITY = 0.5;

        /// <summary>拖尾缩放</summary>
        private const double TRAIL_SCALE = 0.6;

        #endregion

        #region 字段

        /// <summary>
        /// Host surface for all created elements; it stays null until Initialize, and Trigger does
        /// nothing while it is null.
        /// </summary>
        private Canvas? _canvas;
        private bool _isInitialized;
        /// <summary>
        /// Current state of the phase machine; TriggerInternal, the storyboard Completed handlers
        /// and the timer callbacks all read and change it on the UI thread.
        /// </summary>
        private BouncingHopPhase _currentPhase = BouncingHopPhase.Idle;

        /// <summary>元素当前位置</summary>
        private Point _elementPosition;

        /// <summary>当前目标位置</summary>
        private Point _targetPosition;

        /// <summary>动画期间缓存的待执行目标位置</summary>
        private Point _pendingTargetPosition;
        /// <summary>
        /// Set only while a hop is in flight and a newer click arrives; holds just the most recent
        /// such target, because each new click overwrites _pendingTargetPosition.
        /// </summary>
        private bool _hasPendingTarget = false;

        /// <summary>累计旋转角度</summary>
        private double _currentRotation = 0;

        /// <summary>是否有新目标</summary>
        private bool _hasNewTarget = false;

        /// <summary>当前是否正在播放跳跃动画（防止重复触发）</summary>
        private bool _isAnimating = false;

        /// <summary>主元素</summary>
        private FrameworkElement? _mainElement;

        /// <summary>
        /// 元素大小（由素材策略随机决定）
        /// </summary>
        private double _elementSize = 48;

        /// <summary>等待结束计时器</summary>
        private DispatcherTimer? _waitEndTimer;

        /// <summary>动画超时检测计时器</summary>
        private DispatcherTimer? _animationTimeoutTimer;

        /// <summary>动画超时时间（秒），防止卡死</summary>
        private const double ANIMATION_TIMEOUT = 2.0;

        /// <summary>DPI 缩放比例（自动检测）</summary>
        private static double _dpiScaleX = 1.0;
        /// <summary>
        /// Static and overwritten on each Trigger, so the last-read main-window scale applies to
        /// every conversion.
        /// </summary>
        private static double _dpiScaleY = 1.0;

        /// <summary>当前 Storyboard 引用（防止竞态条件）</summary>
        private Storyboard? _currentStoryboard;

        /// <summary>静态随机数生成器（性能优化）</summary>
        private static readonly Random _staticRandom = new Random();

        /// <summary>动画序列 ID（防止竞态条件）</summary>
        private int _animationSequenceId = 0;

        /// <summary>随机数锁（保证线程安全）</summary>
        private static readonly object _randomLock = new object();

        /// <summary>当前动效内容（字符）</summary>
        private string? _currentEmoji;

        /// <summary>当前动效内容（图片路径）</summary>
        private string? _currentImagePath;

        /// <summary>是否为图片内容</summary>
        private bool _isImageContent = false;

        /// <summary>配置服务（用于获取素材策略）</summary>
        private AppConfigService? _configService;

        /// <summary>平台策略服务（用于获取当前策略）</summary>
        private StrategyService? _strategyService;

        /// <summary>当前激活的平台策略</summary>
        private EmojiStrategy? _currentStrategy;

        /// <summary>当前渲染样式</summary>
        private EmojiRenderStyle? _currentRenderStyle;

        /// <summary>拖尾元素列表</summary>
        private List<FrameworkElement> _trailElements = new();

        /// <summary>拖尾位置历史</summary>
        private List<Point> _trailPositions = new();

        /// <summary>拖尾当前位置</summary>
        private List<Point> _trailCurrentPositions = new();

        #endregion

        #region 构造

        /// <summary>
        /// Both timers are created stopped and are started and stopped by the phase logic; neither
        /// repeats by design, because each tick handler stops its own timer first.
        /// </summary>
        private BouncingHopManager()
        {
            // 0.5 s idle period after the last hop before the disappear animation starts.
            _waitEndTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(WAIT_END_TIMEOUT) };
            _waitEndTimer.Tick += OnWaitEndTimeout;

            // Safety net that fires 2 s after any appear or hop storyboard starts, in case its
            // Completed handler never runs.
            _animationTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ANIMATION_TIMEOUT) };
            _animationTimeoutTimer.Tick += OnAnimationTimeout;
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize(Canvas canvas, AppConfigService configService, StrategyService strategyService)
        {
            // Must be called before Trigger; until then Trigger returns immediately and nothing is
            // drawn.
            _canvas = canvas;
            _configService = configService;
            _strategyService = strategyService;
            _isInitialized = true;
        }

        /// <summary>
        /// 触发动效
        /// </summary>
        /// <param name="screenPosition">屏幕坐标</param>
        /// <param name="effect">表情效果</param>
        public void Trigger(Point screenPosition, EmojiEffect effect)
        {
            // Checked on the caller's thread before dispatching, so calls made before Initialize
            // are dropped rather than queued.
            if (!_isInitialized || _canvas == null) return;

            // 所有视觉操作必须在 UI 线程执行
            _canvas.Dispatcher.InvokeAsync(() =>
            {
                // Any exception thrown while triggering is swallowed, so one failed click leaves
                // the current state in place instead of surfacing to the caller.
                try
                {
                    // 执行触发逻辑
                    // 坐标经 DPI 换算（screenPosition 为物理像素）→ 逻辑像素（WPF 坐标系）
                    UpdateDpiScaling();
                    // Example: at 150% scaling, _dpiScaleX is 1.5, so a device point (300, 450)
                    // becomes logical (200, 300).
                    var logicalPosition = new Point(
                        screenPosition.X / _dpiScaleX,
                        screenPosition.Y / _dpiScaleY);
                    // Runs on the UI thread, so all state below is changed from one thread only,
                    // and the fields carry no locks apart from the shared Random.
                    TriggerInternal(logicalPosition, effect);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// 清理
        /// </summary>
        public void Cleanup()
        {
            // Touches canvas children directly without dispatching, so it has to be called on the
            // canvas's UI thread.
            _waitEndTimer?.Stop();

            // Also stops the timeout timer and removes the current storyboard before taking
            // elements off the canvas.
            ClearElements();
            _currentPhase = BouncingHopPhase.Idle;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 根据主窗口更新 DPI 缩放比例
        /// </summary>
        private static void UpdateDpiScaling()
        {
            try
            {
                // Scaling is read from the main window's presentation source, not from the canvas.
                var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    var matrix = source.CompositionTarget.TransformFromDevice;
                    // TransformFromDevice maps device pixels to logical units, so a unit device
                    // vector shrinks to 1/scale; at 144 DPI it becomes about 0.667 long and the
                    // scale becomes 1.5.
                    _dpiScaleX = 1.0 / matrix.Transform(new Vector(1, 0)).Length;
                    _dpiScaleY = 1.0 / matrix.Transform(new Vector(0, 1)).Length;
                }
            }
            catch
            {
                // On any failure, coordinates are passed through unscaled.
                _dpiScaleX = _dpiScaleY = 1.0;
            }
        }

        /// <summary>
        /// Phase dispatcher for one click: it starts a fresh sequence from Idle, and otherwise
        /// retargets the existing element. Every branch places the target CursorOffsetY above the
        /// cursor, so the element's centre sits half its size plus 10 px above the click.
        /// </summary>
        private void TriggerInternal(Point cursorPosition, EmojiEffect effect)
        {
            // 停止等待计时器
            _waitEndTimer!.Stop();

            // 已经是 Idle 状态才走开场；
            // 取消对 Disappearing 的重走开场——跳跃过程中连续点击会导致元素重新淡入而非继续跳跃，
            // 只需更新目标继续在当前 Y 位置向新 X 跳，视觉上保持高度连贯（同一 Y）。
            if (_currentPhase == BouncingHopPhase.Idle)
            {
                // Content, size and elements are created only here, so later clicks in the same
                // sequence reuse the same emoji or image.
                StartNewHopSequence(cursorPosition, effect);
            }
            // 等待状态，继续跳跃
            else if (_currentPhase == BouncingHopPhase.WaitingEnd)
            {
                // Y 保持在光标上方固定高度，避免跳跃时频繁上下跳动
                _targetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
                // PlayHopToTarget refuses to start without this flag and clears it as soon as it
                // begins.
                _hasNewTarget = true;
                _currentPhase = BouncingHopPhase.Hopping;

                // 如果没有正在运行的动画，则启动跳跃动画
                if (!_isAnimating)
                {
                    // If a hop is still marked as animating, the running Completed handler picks
                    // up _hasNewTarget instead.
                    PlayHopToTarget();
                }
            }
            // 消失阶段，重新出现并继续跳跃
            else if (_currentPhase == BouncingHopPhase.Disappearing)
            {
                _targetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
                _hasNewTarget = true;
                _currentPhase = BouncingHopPhase.Hopping;
                // Reuses the fading element; the recover hop animates opacity and scale back to 1
                // while moving, and its new sequence id makes the pending disappear handler return
                // early, so the element is not removed.
                PlayRecoverAndHop();
            }
            // 正在出现中，更新目标位置
            else if (_currentPhase == BouncingHopPhase.Appearing)
            {
                // Only the target changes here; the appear storyboard's Completed handler sees
                // _hasNewTarget and hops to the latest point.
                _targetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
                _hasNewTarget = true;
            }
            // 正在跳跃中
            else if (_currentPhase == BouncingHopPhase.Hopping)
            {
                // 如果动画正在进行中（Storyboard 未完成），缓存新目标，等当前跳跃结束后再飞往新目标。
                // 注意：不能只检查 _hasNewTarget，因为 PlayHopToTarget 会立即将 _hasNewTarget 置 false；
                // 动画飞行期间如果仍处于 _hasNewTarget=true，调用会被吞掉，造成视觉上的停顿。
                if (_isAnimating)
                {
                    // A hop is in flight, so the click is parked; the Completed handler or the
                    // timeout handler launches it from the landing point.
                    _pendingTargetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
                    _hasPendingTarget = true;
                    return;
                }

                // Hopping but idle (for example, the Completed handler chained nothing yet), so
                // the hop starts at once.
                _targetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
                _hasNewTarget = true;
                PlayHopToTarget();
            }
        }

        /// <summary>
        /// Resets per-sequence state, chooses content and size, creates elements off to the left of
        /// the cursor, and starts the appear animation.
        /// </summary>
        private void StartNewHopSequence(Point cursorPosition, EmojiEffect effect)
        {
            // Rotation restarts from zero for each sequence; hops add 360 to it so each hop spins
            // one full turn.
            _currentRotation = 0;
            // Set so that the appear storyboard's Completed handler hops at once from the offset
            // start to the cursor.
            _hasNewTarget = true;
            _isAnimating = false; // 重置动画锁定

            // 清空拖尾位置历史
            _trailPositions.Clear();

            // 1) 获取当前激活的平台策略
            _currentStrategy = _strategyService?.GetActiveStrategy();

            // 2) 使用点击传来的渲染样式
            _currentRenderStyle = effect.RenderStyle;

            // 选择内容：从素材库或默认
            SelectRandomContent(effect);

            // 目标位置在光标上方固定高度（不随随机偏移变化）
            // 起始位置从目标左侧偏移出发
            const double initialOffsetX = 120;
            // Computed after SelectRandomContent because CursorOffsetY depends on the chosen
            // _elementSize. Example: cursor (500, 300), size 48 gives an offset of 34, a target of
            // (500, 266) and a start of (380, 266).
            _targetPosition = new Point(cursorPosition.X, cursorPosition.Y - CursorOffsetY);
            // The element starts 120 px left of the target at the same height, so the first
            // visible move is a sideways hop onto the cursor.
            _elementPosition = new Point(cursorPosition.X - initialOffsetX, cursorPosition.Y - CursorOffsetY);

            // 创建元素
            CreateElements();
            // 元素创建失败（如图片加载失败）时保持 Idle，下次触发重新开场
            if (_mainElement == null) return;

            // 切换到出现阶段，播放出现动画
            _currentPhase = BouncingHopPhase.Appearing;
            // The phase is set to Appearing first, so clicks arriving during the fade-in only
            // update the target.
            PlayAppearAnimation();
        }

        /// <summary>
        /// 从素材库或默认内容中随机选择一个动效内容
        /// </summary>
        private void SelectRandomContent(EmojiEffect effect)
        {
            // Captured in StartNewHopSequence; a null strategy or service leads to the default
            // emoji path below.
            var strategy = _currentStrategy;

            // 从平台策略获取内容列表（包含字符 + 图片）
            List<EmojiItem>? items = null;
            if (strategy != null && _strategyService != null)
            {
                items = _strategyService.GetStrategyEmojiItems(strategy);
            }
            // With no strategy items, a random default emoji at a fixed 48 px is used.
            if (items == null || items.Count == 0)
            {
                // 使用 EmojiEffect 默认内容
                _isImageContent = false;
                _currentEmoji = EmojiEffect.GetRandomEmoji();
                // 设置默认字符默认大小
                _elementSize = 48;
                return;
            }

            // 随机选择一个内容
            int index;
            lock (_randomLock)
            {
                // System.Random is not thread-safe, so every use of the shared static instance
                // goes through _randomLock.
                index = _staticRandom.Next(items.Count);
            }
            var chosen = items[index];

            // 非 Windows 平台 + 字符类型：查找平台图片
            bool hasPlatformImage = false;
            string? platformImagePath = null;
            // Text items on a non-Windows platform folder are looked up as platform images; an
            // empty path from the lookup means the text is drawn as text.
            if (chosen.Type == EmojiItemType.Text && strategy != null 
                && !string.IsNullOrEmpty(strategy.PlatformFolderName)
                && !EmojiPlatformMappingService.Instance.IsWindowsPlatform(strategy.PlatformFolderName)
                && !string.IsNullOrEmpty(chosen.Text))
            {
                platformImagePath = EmojiPlatformMappingService.Instance
                    .GetEmojiImagePathByFolder(chosen.Text, strategy.PlatformFolderName);
                hasPlatformImage = !string.IsNullOrEmpty(platformImagePath);
            }

            // An Image item with an empty path falls through to the text branch, which then uses
            // chosen.Text or a random default emoji.
            if (chosen.Type == EmojiItemType.Image && !string.IsNullOrEmpty(chosen.ImagePath))
            {
                _isImageContent = true;
                _currentImagePath = chosen.ImagePath;
                _currentEmoji = null;
                // lock 保证并发安全
                lock (_randomLock)
                {
                    var minImg = strategy?.ImageSizeMin ?? 32;
                    var maxImg = strategy?.ImageSizeMax ?? 80;
                    // Size is uniform in [min, max); with defaults 32 and 80 and NextDouble 0.5
                    // the size is 56.
                    _elementSize = minImg + (_staticRandom.NextDouble() * (maxImg - minImg));
                }
            }
            else if (hasPlatformImage && !string.IsNullOrEmpty(platformImagePath))
            {
                // 字符有对应的平台图片时，使用图片显示
                _isImageContent = true;
                // The text is kept alongside the image path, but CreateContentElement draws the
                // image whenever a path is present.
                _currentImagePath = platformImagePath;
                _currentEmoji = chosen.Text;
                // lock 保证并发安全
                lock (_randomLock)
                {
                    // 图片素材使用图片大小范围随机（与图片分支保持一致）
                    var minImg = strategy?.ImageSizeMin ?? 32;
                    var maxImg = strategy?.ImageSizeMax ?? 80;
                    _elementSize = minImg + (_staticRandom.NextDouble() * (maxImg - minImg));
                }
            }
            else
            {
                // Text content clears the image path so CreateContentElement takes the text
                // branch.
                _isImageContent = false;
                _currentEmoji = chosen.Text ?? EmojiEffect.GetRandomEmoji();
                _currentImagePath = null;
                // lock 保证并发安全
                lock (_randomLock)
                {
                    var minFont = strategy?.FontSizeMin ?? 16;
                    var maxFont = strategy?.FontSizeMax ?? 32;
                    // Font size is used directly as _elementSize, so with the default range the
                    // emoji is 16 to 32 px, which also sets CursorOffsetY and the trail size.
                    _elementSize = minFont + (_staticRandom.NextDouble() * (maxFont - minFont));
                }
            }

        }

        /// <summary>
        /// Builds the main element and up to TRAIL_COUNT trails, all invisible and centred on
        /// _elementPosition, then seeds the position lists the hop logic reads.
        /// </summary>
        private void CreateElements()
        {
            if (_canvas == null) return;

            // 创建主元素
            _mainElement = CreateContentElement(_elementSize, 1.0);
            // A null main element (image load failure) leaves the canvas untouched;
            // StartNewHopSequence then stays Idle.
            if (_mainElement == null) return;
            
            // 将元素中心对齐到鼠标位置（左上角对齐到中心偏移位置）
            Canvas.SetLeft(_mainElement, _elementPosition.X - _elementSize / 2);
            Canvas.SetTop(_mainElement, _elementPosition.Y - _elementSize / 2);
            // The main element sits at Z 1000 so trails can be placed either above or below it.
            Panel.SetZIndex(_mainElement, 1000);
            // Starts transparent; PlayAppearAnimation fades it to 1.
            _mainElement.Opacity = 0;
            _canvas.Children.Add(_mainElement);

            // 创建拖尾元素（4个残影）
            _trailElements.Clear();
            for (int i = 0; i < TRAIL_COUNT; i++)
            {
                // Trails are 60% of the main size; a 48 px element gets 28.8 px trails.
                double trailSize = _elementSize * TRAIL_SCALE;
                var trail = CreateContentElement(trailSize, 1.0);
                // A failed trail is skipped, so _trailElements can hold fewer than four items and
                // later loops use its Count.
                if (trail == null) continue;
                // 拖尾也对齐到中心
                Canvas.SetLeft(trail, _elementPosition.X - trailSize / 2);
                Canvas.SetTop(trail, _elementPosition.Y - trailSize / 2);
                // 使用锁保护随机Z序（_staticRandom 非线程安全）
                int zIndex;
                lock (_randomLock)
                {
                    // Each trail is randomly placed above (1001+i) or below (999-i) the main
                    // element at Z 1000, so trails weave in front of and behind it.
                    zIndex = _staticRandom.Next(2) == 0 ? 1001 + i : 999 - i;
                }
                Panel.SetZIndex(trail, zIndex);
                trail.Opacity = 0;
                _canvas.Children.Add(trail);
                _trailElements.Add(trail);
            }

            // 初始化拖尾位置历史和当前位置
            _trailPositions.Clear();
            _trailCurrentPositions.Clear();
            // History is seeded with TRAIL_COUNT+2 = 6 copies of the start point, the length that
            // the hop methods keep it trimmed to.
            for (int i = 0; i < TRAIL_COUNT + 2; i++)
            {
                _trailPositions.Add(_elementPosition);
            }
            // 拖尾当前位置初始为元素位置
            for (int i = 0; i < _trailElements.Count; i++)
            {
                // One saved centre per created trail; UpdateTrailPositions starts each trail hop
                // from this entry.
                _trailCurrentPositions.Add(_elementPosition);
            }
        }

        /// <summary>
        /// 创建内容元素（字符或图片）
        /// </summary>
        private FrameworkElement? CreateContentElement(double size, double opacity)
        {
            // Builds either an Image or an emoji TextBlock of the given size, and in both cases
            // attaches a three-part transform whose child order the animation property paths
            // depend on.
            FrameworkElement element;

            // Image mode needs both the flag and a non-empty path; otherwise text rendering is
            // used.
            if (_isImageContent && !string.IsNullOrEmpty(_currentImagePath))
            {
                // 图片内容 - 支持 GIF 动图
                var image = new Image
                {
                    Width = size,
                    Height = size,
                    Stretch = Stretch.Uniform,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                try 
                {
                    // The extension is compared case-insensitively, so ".GIF" also takes the
                    // animated path.
                    var ext = IOPath.GetExtension(_currentImagePath)?.ToLowerInvariant();
                    
                    // Paths are parsed as absolute URIs, so a relative path throws and is handled
                    // by the catch below as a load failure.
                    if (ext == ".gif")
                    {
                        // GIF 动图使用 WpfAnimatedGif
                        var uri = new Uri(_currentImagePath, UriKind.Absolute);
                        // The animated-GIF behaviour drives frame playback; the plain Source is
                        // not set on this path.
                        WpfAnimatedGif.ImageBehavior.SetAnimatedSource(image, new Media.Imaging.BitmapImage(uri));
                    }
                    else
                    {
                        // 非 GIF 图片使用 BitmapImage
                        var bi = new Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(_currentImagePath, UriKind.Absolute);
                        // OnLoad reads the whole file during EndInit, so decoding errors surface
                        // inside this try block.
                        bi.CacheOption = Media.Imaging.BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        // A frozen bitmap is immutable and can be shared without thread affinity.
                        bi.Freeze();
                        image.Source = bi;
                    }
                }
                catch (Exception)
                {
                    // 图片加载失败时不创建元素，返回 null
                    return null;
                }

                element = image;
            }
            else
            {
                // 字符内容 - 使用当前样式或 DefaultEmojiStyle
                var renderStyle = _currentRenderStyle ?? EmojiTyping.Core.Services.EmojiRenderStyleService.Instance.CurrentStyle;
                
                // The style passed with the click wins, with the service's current style as
                // fallback; missing style values default to a black, non-bold, fully opaque emoji
                // font.
                var textBlock = new EmojiTextBlock
                {
                    Text = _currentEmoji ?? "\U0001F600", // 默认 emoji
                    FontSize = size,
                    FontFamily = new Media.FontFamily(renderStyle?.FontFamily ?? "Segoe UI Emoji"),
                    FontWeight = renderStyle?.IsBold == true ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = renderStyle?.OpaqueFontBrush ?? Media.Brushes.Black,
                    Opacity = opacity * (renderStyle?.FontOpacityValue ?? 1.0),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 应用阴影效果
                if (renderStyle != null && renderStyle.FontShadowEnabled)
                {
                    // Shadow settings come straight from the style; direction 315 casts the shadow
                    // down and to the right.
                    textBlock.Effect = new DropShadowEffect
                    {
                        Color = renderStyle.FontShadowOpaqueColor,
                        BlurRadius = renderStyle.FontShadowBlurRadius,
                        ShadowDepth = renderStyle.FontShadowDepth,
                        Opacity = renderStyle.FontShadowOpacityValue,
                        Direction = 315
                    };
                }

                // Display formatting mode snaps glyphs to the pixel grid for text at this size.
                Media.TextOptions.SetTextFormattingMode(textBlock, Media.TextFormattingMode.Display);

                element = textBlock;
            }

            // 添加变换组
            var transformGroup = new Media.TransformGroup();
            // Order matters: storyboards address Children[0] as ScaleTransform and Children[1] as
            // RotateTransform, so inserting or reordering transforms breaks those property paths.
            transformGroup.Children.Add(new Media.ScaleTransform(1.0, 1.0));
            transformGroup.Children.Add(new Media.RotateTransform(0));
            transformGroup.Children.Add(new Media.TranslateTransform(0, 0));
            element.RenderTransform = transformGroup;
            // Centred origin makes scale and rotation pivot on the element's centre rather than
            // its top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);

            return element;
        }

        /// <summary>
        /// 播放出现动画
        /// </summary>
        private void PlayAppearAnimation()
        {
            // Without a main element there is nothing to fade in, and the phase stays Appearing
            // until a timeout or Cleanup.
            if (_mainElement == null) return;

            // Marks the sequence busy before the storyboard starts, so Hopping-phase clicks are
            // parked rather than starting overlapping hops.
            _isAnimating = true;
            StopCurrentAnimation();

            // Each storyboard captures its own id; any later storyboard increments the counter, so
            // this one's Completed handler then returns without touching state.
            int sequenceId = ++_animationSequenceId;

            // 启动动画超时检测
            _animationTimeoutTimer!.Stop();
            // Stop then Start restarts the two-second countdown from now.
            _animationTimeoutTimer.Start();

            var storyboard = new Animation.Storyboard();
            _currentStoryboard = storyboard;

            // 主元素出现动画（从中心缩放淡入）
            var fadeIn = new Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.15),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            // Fade and scale both run 0.15 s with ease-out, so the element pops from half size to
            // full while becoming opaque.
            Media.Animation.Storyboard.SetTarget(fadeIn, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(fadeIn,
                new PropertyPath("Opacity"));

            // 从缩放 0.5 弹出到 1.0
            var scaleUp = new Animation.DoubleAnimation
            {
                From = 0.5,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.15),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            Media.Animation.Storyboard.SetTarget(scaleUp, _mainElement);
            // RenderTransform 是 TransformGroup，Scale 在 Children[0]
            Media.Animation.Storyboard.SetTargetProperty(scaleUp,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // X and Y scale are animated separately because ScaleTransform has no single
            // uniform-scale property to target.
            var scaleUpY = new Animation.DoubleAnimation
            {
                From = 0.5,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.15),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            Media.Animation.Storyboard.SetTarget(scaleUpY, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(scaleUpY,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // The storyboard finishes only when its longest child does; the last trail fade ends
            // at 0.12 + 0.1 = 0.22 s.
            storyboard.Children.Add(fadeIn);
            storyboard.Children.Add(scaleUp);
            storyboard.Children.Add(scaleUpY);

            // 拖尾淡入
            for (int i = 0; i < _trailElements.Count; i++)
            {
                var trail = _trailElements[i];
                // Trails fade in one after another, 0.03 s apart, starting at 0.03 s.
                var trailFadeIn = new Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.1),
                    BeginTime = TimeSpan.FromSeconds(0.03 * (i + 1))
                };
                Media.Animation.Storyboard.SetTarget(trailFadeIn, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailFadeIn,
                    new PropertyPath("Opacity"));
                storyboard.Children.Add(trailFadeIn);
            }

            // 动画完成后开始跳跃
            storyboard.Completed += (s, e) =>
            {
                // 检查动画 ID 是否匹配（防止竞态条件）
                if (sequenceId != _animationSequenceId) return;

                // Clearing _isAnimating here lets the next hop start, and clearing
                // _currentStoryboard keeps StopCurrentAnimation from removing this finished
                // storyboard, so its end values stay held.
                _animationTimeoutTimer!.Stop();
                _currentStoryboard = null;
                _isAnimating = false;
                _currentPhase = BouncingHopPhase.Hopping;
                if (_hasNewTarget)
                {
                    // Usually taken, since StartNewHopSequence sets _hasNewTarget for the first
                    // hop from the offset start.
                    PlayHopToTarget();
                }
                else
                {
                    // 没有内容继续跳，进入等待状态
                    _currentPhase = BouncingHopPhase.WaitingEnd;
                    // With no target, the element idles and disappears after the wait timeout
                    // unless a click arrives first.
                    _waitEndTimer!.Start();
                }
            };

            // Begins without a containing object; animations are bound through
            // Storyboard.SetTarget.
            storyboard.Begin();
        }

        /// <summary>
        /// 从消失状态恢复并跳跃
        /// </summary>
        private void PlayRecoverAndHop()
        {
            // Same guard as PlayHopToTarget: without an element or a target, the state falls back
            // to WaitingEnd and the wait timer.
            if (_mainElement == null || !_hasNewTarget)
            {
                _currentPhase = BouncingHopPhase.WaitingEnd;
                _waitEndTimer!.Start();
                return;
            }

            // The target flag is consumed up front, so clicks during this hop set it again or park
            // a pending target.
            _hasNewTarget = false;
            _isAnimating = true;
            StopCurrentAnimation();

            int sequenceId = ++_animationSequenceId;

            // 启动动画超时检测
            _animationTimeoutTimer!.Stop();
            _animationTimeoutTimer.Start();

            // 保存移动前的位置到历史列表头部
            _trailPositions.Insert(0, _elementPosition);
            // Keeps the history at most TRAIL_COUNT+2 = 6 entries, newest first.
            if (_trailPositions.Count > TRAIL_COUNT + 2)
            {
                _trailPositions.RemoveAt(_trailPositions.Count - 1);
            }

            // 计算跳跃参数
            var dx = _targetPosition.X - _elementPosition.X;
            // Distance is measured from the last landing point, not from the element's on-screen
            // position partway through a fade.
            var dy = _targetPosition.Y - _elementPosition.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);

            // 根据距离动态调整跳跃高度
            double distanceRatio = Math.Min(distance / HOP_DISTANCE_REF, 1.0);
            // Example: a 200 px hop has ratio 0.5 and height 30 + 90 * 0.5 = 75; 400 px or more
            // gives 120. The duration below is min(0.4 + d/800, 0.6), so 100 px takes 0.525 s and
            // 200 px hits the 0.6 s cap.
            double baseHeight = HOP_HEIGHT_MIN + (HOP_HEIGHT_MAX - HOP_HEIGHT_MIN) * distanceRatio;

            // 跳跃时间随距离增加，上限为 0.6 秒
            var hopDuration = Math.Min(HOP_DURATION + distance / 800, TRAIL_SCALE);

            // 创建跳跃动画
            var storyboard = new Animation.Storyboard();

            // 横向缩放恢复
            var scaleUpX = new Animation.DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromSeconds(hopDuration * 0.3),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            // The scale and opacity animations below have no From and so start from whatever the
            // disappear animation had reached; they restore the element in the first 30% of the
            // hop.
            Media.Animation.Storyboard.SetTarget(scaleUpX, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(scaleUpX,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // 纵向缩放恢复
            var scaleUp = new Animation.DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromSeconds(hopDuration * 0.3),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            Media.Animation.Storyboard.SetTarget(scaleUp, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(scaleUp,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // 透明度淡入
            var opacityIn = new Animation.DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromSeconds(hopDuration * 0.3),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            };
            // Opacity returns to 1 over the same 30%, so the fade-out is reversed while the hop is
            // already under way.
            Media.Animation.Storyboard.SetTarget(opacityIn, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(opacityIn,
                new PropertyPath("Opacity"));

            // 水平移动
            var moveX = new Animation.DoubleAnimation
            {
                To = _targetPosition.X - _elementSize / 2,
                Duration = TimeSpan.FromSeconds(hopDuration),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseInOut }
            };
            // 转换为绝对坐标
            Media.Animation.Storyboard.SetTarget(moveX, _mainElement);
            // No From is set, so X continues from the current animated Left; To converts the
            // target centre to a top-left coordinate.
            Media.Animation.Storyboard.SetTargetProperty(moveX,
                new PropertyPath("(Canvas.Left)"));

            // 垂直移动（抛物线）
            var moveY = new Animation.DoubleAnimationUsingKeyFrames();
            // Reads the effective Top, including any animated value still held, so the arc starts
            // where the element is drawn.
            double currentYPos = Canvas.GetTop(_mainElement);
            double targetY = _targetPosition.Y - _elementSize / 2;
            // Screen Y grows downward, so Min picks the higher of start and landing, and the peak
            // sits baseHeight above it.
            double peakY = Math.Min(currentYPos, targetY) - baseHeight;

            // Three key frames form the arc: start at 0%, peak at 40% with ease-out, and a landing
            // with one bounce at 100%.
            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                currentYPos,
                Animation.KeyTime.FromPercent(0)
            ));
            // KeyTime uses HOP_DURATION (0.4) as a fraction here, so the peak is reached at 40% of
            // the hop time, whatever that time is.
            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                peakY,
                Animation.KeyTime.FromPercent(HOP_DURATION),
                new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            ));
            // The final segment eases with one bounce, which gives the landing its small rebound.
            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                targetY,
                Animation.KeyTime.FromPercent(1.0),
                new Animation.BounceEase
                {
                    Bounces = 1,
                    Bounciness = 2,
                    EasingMode = Animation.EasingMode.EaseOut
                }
            ));

            moveY.Duration = TimeSpan.FromSeconds(hopDuration);
            Media.Animation.Storyboard.SetTarget(moveY, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(moveY,
                new PropertyPath("(Canvas.Top)"));

            // 内容过渡：累计旋转
            _currentRotation += 360;
            // The rotation target grows by 360 each hop and has no From, so every hop adds one
            // full turn from the current angle rather than snapping back to zero.
            var rotateAnim = new Animation.DoubleAnimation
            {
                To = _currentRotation,
                Duration = TimeSpan.FromSeconds(hopDuration),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseInOut }
            };
            // RenderTransform is a TransformGroup, Rotate is at Children[1]
            Media.Animation.Storyboard.SetTarget(rotateAnim, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(rotateAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));

            storyboard.Children.Add(scaleUpX);
            storyboard.Children.Add(scaleUp);
            storyboard.Children.Add(opacityIn);
            storyboard.Children.Add(moveX);
            storyboard.Children.Add(moveY);
            storyboard.Children.Add(rotateAnim);

            // Stored so that a later StopCurrentAnimation can remove this storyboard if a new
            // phase starts before it completes.
            _currentStoryboard = storyboard;

            // 拖尾透明度恢复
            foreach (var trail in _trailElements)
            {
                // Trails recover opacity over the same 30% as the main element.
                var trailFade = new Animation.DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromSeconds(hopDuration * 0.3)
                };
                Media.Animation.Storyboard.SetTarget(trailFade, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailFade,
                    new PropertyPath("Opacity"));
                storyboard.Children.Add(trailFade);
            }

            // 更新拖尾位置（创造滑行感）
            UpdateTrailPositions(storyboard, hopDuration);

            // The handler fires only after the slowest trail finishes, which is later than the
            // main hop; with a 0.6 s hop the last trail ends at 0.24 + 0.6 * 1.25 = 0.99 s.
            storyboard.Completed += (s, e) =>
            {
                // 检查动画 ID 是否匹配（防止竞态条件）
                if (sequenceId != _animationSequenceId) return;

                _animationTimeoutTimer!.Stop();
                _currentStoryboard = null;
                // The landing point becomes the start for the next distance and trail
                // computations.
                _elementPosition = _targetPosition;
                _isAnimating = false;

                // A parked click wins over _hasNewTarget; both require the phase to still be
                // Hopping, so a Cleanup or phase change in the meantime stops the chain.
                if (_hasPendingTarget && _currentPhase == BouncingHopPhase.Hopping)
                {
                    // 动画期间有缓存的新目标
                    // 从已到达的定位继续飞往新目标，避免视觉上的停顿
                    _targetPosition = _pendingTargetPosition;
                    _hasNewTarget = true;
                    _hasPendingTarget = false;
                    PlayHopToTarget();
                }
                else if (_hasNewTarget && _currentPhase == BouncingHopPhase.Hopping)
                {
                    // 跳跃过程中又有新目标，继续飞往新目标
                    PlayHopToTarget();
                }
                else
                {
                    // 动画完成，进入等待状态，等待播放结束再消失
                    _currentPhase = BouncingHopPhase.WaitingEnd;
                    _waitEndTimer!.Start();
                }
            };

            storyboard.Begin();
        }

        /// <summary>
        /// 播放跳跃动画（飞向目标）
        /// </summary>
        private void PlayHopToTarget()
        {
            // Entered from TriggerInternal, from Completed handlers and from the timeout; without
            // a pending target flag the element settles into WaitingEnd.
            if (_mainElement == null || !_hasNewTarget)
            {
                _currentPhase = BouncingHopPhase.WaitingEnd;
                _waitEndTimer!.Start();
                return;
            }

            // Consumed before the storyboard starts, so a second hop request during flight is
            // visible as _hasNewTarget or as a parked pending target.
            _hasNewTarget = false;
            _isAnimating = true;
            StopCurrentAnimation();

            // Ids only increase; a Completed handler for an earlier hop compares against this and
            // returns without changing state.
            int sequenceId = ++_animationSequenceId;

            // 启动动画超时检测
            _animationTimeoutTimer!.Stop();
            _animationTimeoutTimer.Start();

            // 保存移动前的位置到历史列表头部
            _trailPositions.Insert(0, _elementPosition);
            // History is trimmed to six entries, newest at index 0.
            if (_trailPositions.Count > TRAIL_COUNT + 2)
            {
                _trailPositions.RemoveAt(_trailPositions.Count - 1);
            }

            // 计算跳跃参数
            var dx = _targetPosition.X - _elementPosition.X;
            var dy = _targetPosition.Y - _elementPosition.Y;
            // Straight-line distance from the last landing to the new target drives both height
            // and duration.
            var distance = Math.Sqrt(dx * dx + dy * dy);

            // 根据距离动态调整跳跃高度
            double distanceRatio = Math.Min(distance / HOP_DISTANCE_REF, 1.0);
            // Example: a 120 px hop gives ratio 0.3 and height 30 + 90 * 0.3 = 57; the duration
            // below is min(0.4 + 0.15, 0.6) = 0.55 s.
            double baseHeight = HOP_HEIGHT_MIN + (HOP_HEIGHT_MAX - HOP_HEIGHT_MIN) * distanceRatio;

            // 跳跃时间随距离增加，上限为 0.6 秒
            var hopDuration = Math.Min(HOP_DURATION + distance / 800, TRAIL_SCALE);

            // 创建跳跃动画
            var storyboard = new Animation.Storyboard();

            // 水平移动
            var moveX = new Animation.DoubleAnimation
            {
                To = _targetPosition.X - _elementSize / 2,
                Duration = TimeSpan.FromSeconds(hopDuration),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseInOut }
            };
            // 转换为绝对坐标
            Media.Animation.Storyboard.SetTarget(moveX, _mainElement);
            // Without From, X starts from the current animated Left, so a hop launched right after
            // another continues smoothly from the landing point.
            Media.Animation.Storyboard.SetTargetProperty(moveX,
                new PropertyPath("(Canvas.Left)"));

            // 垂直移动（抛物线）
            var moveY = new Animation.DoubleAnimationUsingKeyFrames();
            // Effective Top includes any value held by the previous finished storyboard, because
            // its reference was cleared rather than removed.
            double currentYPos = Canvas.GetTop(_mainElement);
            double targetY = _targetPosition.Y - _elementSize / 2;
            // The peak lies baseHeight above the higher of start and landing, so upward and
            // downward hops both arc above both ends.
            double peakY = Math.Min(currentYPos, targetY) - baseHeight;

            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                currentYPos,
                Animation.KeyTime.FromPercent(0)
            ));
            // Reached at 40% of the hop duration because KeyTime.FromPercent is given 0.4.
            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                peakY,
                Animation.KeyTime.FromPercent(HOP_DURATION),
                new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
            ));
            // One bounce with bounciness 2 on the final segment; the trails use bounciness 3.
            moveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                targetY,
                Animation.KeyTime.FromPercent(1.0),
                new Animation.BounceEase
                {
                    Bounces = 1,
                    Bounciness = 2,
                    EasingMode = Animation.EasingMode.EaseOut
                }
            ));

            moveY.Duration = TimeSpan.FromSeconds(hopDuration);
            Media.Animation.Storyboard.SetTarget(moveY, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(moveY,
                new PropertyPath("(Canvas.Top)"));

            // 内容过渡：累计旋转
            _currentRotation += 360;
            // Each hop adds one full turn; the accumulated angle is reset only by
            // StartNewHopSequence.
            var rotateAnim = new Animation.DoubleAnimation
            {
                To = _currentRotation,
                Duration = TimeSpan.FromSeconds(hopDuration),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseInOut }
            };
            // RenderTransform is a TransformGroup, Rotate is at Children[1]
            Media.Animation.Storyboard.SetTarget(rotateAnim, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(rotateAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));

            storyboard.Children.Add(moveX);
            storyboard.Children.Add(moveY);
            storyboard.Children.Add(rotateAnim);

            // Registered before trails are added so that StopCurrentAnimation removes the whole
            // hop, trails included, if it is interrupted.
            _currentStoryboard = storyboard;

            // 更新拖尾位置（创造滑行感）
            UpdateTrailPositions(storyboard, hopDuration);

            // Same chaining logic as in PlayRecoverAndHop: a parked target first, then a fresh
            // target, otherwise the wait-then-disappear path.
            storyboard.Completed += (s, e) =>
            {
                // 检查动画 ID 是否匹配（防止竞态条件）
                if (sequenceId != _animationSequenceId) return;

                _animationTimeoutTimer!.Stop();
                _currentStoryboard = null;
                // Updated only on completion, so an interrupted hop leaves _elementPosition at its
                // start point.
                _elementPosition = _targetPosition;
                _isAnimating = false;

                // _pendingTargetPosition is copied into the target, and the flag is cleared before
                // recursing so the next hop does not re-read it.
                if (_hasPendingTarget && _currentPhase == BouncingHopPhase.Hopping)
                {
                    // 动画期间有缓存的新目标
                    // 从已到达的定位继续飞往新目标，避免视觉上的停顿
                    _targetPosition = _pendingTargetPosition;
                    _hasNewTarget = true;
                    _hasPendingTarget = false;
                    // Launched from inside Completed; the new storyboard gets a fresh id, and this
                    // handler's work is done.
                    PlayHopToTarget();
                }
                else if (_hasNewTarget && _currentPhase == BouncingHopPhase.Hopping)
                {
                    // 跳跃过程中又有新目标，继续飞往新目标
                    PlayHopToTarget();
                }
                else
                {
                    // 动画完成，进入等待状态
                    _currentPhase = BouncingHopPhase.WaitingEnd;
                    // The wait timer gives 0.5 s for another click before the element fades away.
                    _waitEndTimer!.Start();
                }
            };

            storyboard.Begin();
        }

        /// <summary>
        /// 更新拖尾位置（创造滑行感）
        /// 使用 EaseInOut 缓动，根据距离动态调整 Y 轴偏移
        /// </summary>
        private void UpdateTrailPositions(Animation.Storyboard storyboard, double duration)
        {
            // Adds two animations per trail to the given storyboard, moving each trail from its
            // last saved centre to a randomised point near the new target along its own arc.
            for (int i = 0; i < _trailElements.Count; i++)
            {
                var trail = _trailElements[i];
                // Trail size follows the current main size, 60% of it.
                double trailSize = _elementSize * TRAIL_SCALE;

                // 获取当前位置作为起始点（实时动画中）
                double startLeft, startTop;
                // Normally every trail has a saved centre; the fallback to _elementPosition covers
                // a list shorter than the trail list.
                if (i < _trailCurrentPositions.Count)
                {
                    startLeft = _trailCurrentPositions[i].X - trailSize / 2;
                    startTop = _trailCurrentPositions[i].Y - trailSize / 2;
                }
                else
                {
                    startLeft = _elementPosition.X - trailSize / 2;
                    startTop = _elementPosition.Y - trailSize / 2;
                }

                // Base Left/Top are set explicitly because StopCurrentAnimation may have cleared
                // the trail animations, and the new ones start From these values.
                Canvas.SetLeft(trail, startLeft);
                Canvas.SetTop(trail, startTop);

                // 拖尾随机偏移（增加自然感）
                double randomOffsetX;
                double randomOffsetY;
                lock (_randomLock)
                {
                    // X jitter is within ±half the element size and Y jitter within ±20% of it;
                    // for size 48, ±24 and ±9.6 px.
                    randomOffsetX = (_staticRandom.NextDouble() - 0.5) * _elementSize;
                    randomOffsetY = (_staticRandom.NextDouble() - 0.5) * _elementSize * 0.4;
                }

                double targetTrailX = _targetPosition.X - trailSize / 2 + randomOffsetX;
                // Before jitter, the trail's bottom edge lines up with the main element's bottom
                // edge: top = target.Y + size/2 - trailSize.
                double targetTrailY = _targetPosition.Y + _elementSize / 2 - trailSize + randomOffsetY;
                
                // 更新当前位置到目标位置（动画完成后保存）
                var finalPosition = new Point(targetTrailX + trailSize / 2, targetTrailY + trailSize / 2);
                // Saved when the hop is scheduled, not when it ends, so an interrupted hop makes
                // the next trail hop start where this one would have landed.
                if (i < _trailCurrentPositions.Count)
                {
                    _trailCurrentPositions[i] = finalPosition;
                }
                else
                {
                    _trailCurrentPositions.Add(finalPosition);
                }

                // 根据距离动态调整 Y 轴偏移（距离越远跳跃越高）
                var dx = _targetPosition.X - _elementPosition.X;
                var dy = _targetPosition.Y - _elementPosition.Y;
                // _elementPosition is still the pre-hop point here, so this matches the distance
                // used for the main element's height.
                var distance = Math.Sqrt(dx * dx + dy * dy);

                double frameRatio = Math.Min(distance / HOP_DISTANCE_REF, 1.0);
                double baseHeight = HOP_HEIGHT_MIN + (HOP_HEIGHT_MAX - HOP_HEIGHT_MIN) * frameRatio;

                // 越靠后的拖尾Y轴偏移越小
                double trailYOffset = baseHeight * (0.85 - i * 0.05);

                // 延迟时间渐增（尾端最慢）
                double delay = 0.06 * (i + 1);
                // Trail i starts 0.06*(i+1) s late and lasts (1.1 + 0.05i) times the hop, so the
                // four trails lag further behind in turn; the last one runs 0.24 s late for 1.25x.
                double trailMoveDuration = duration * (1.1 + i * 0.05);

                // 拖尾水平移动
                var trailMoveX = new Animation.DoubleAnimation
                {
                    From = startLeft,
                    To = targetTrailX,
                    Duration = TimeSpan.FromSeconds(trailMoveDuration),
                    BeginTime = TimeSpan.FromSeconds(delay),
                    EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseInOut }
                };
                Media.Animation.Storyboard.SetTarget(trailMoveX, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailMoveX,
                    new PropertyPath("(Canvas.Left)"));
                storyboard.Children.Add(trailMoveX);

                // 拖尾垂直移动（关键：添加 Y 轴移动动画）
                // 拖尾最高点：起点与终点中较高者再向上偏移
                double trailPeakY = Math.Min(startTop, targetTrailY) - trailYOffset;

                // 使用 DoubleAnimationUsingKeyFrames 创建平滑的 Y 轴过渡
                var trailMoveY = new Animation.DoubleAnimationUsingKeyFrames();
                trailMoveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                    startTop,
                    Animation.KeyTime.FromPercent(0)
                ));
                // Trail peaks use 85% of the main height for the first trail down to 70% for the
                // fourth, above the higher of their own start and end.
                trailMoveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                    trailPeakY,
                    Animation.KeyTime.FromPercent(HOP_DURATION),
                    new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseOut }
                ));
                // Bounciness 3 makes the trail landings springier than the main element's.
                trailMoveY.KeyFrames.Add(new Animation.EasingDoubleKeyFrame(
                    targetTrailY,
                    Animation.KeyTime.FromPercent(1.0),
                    new Animation.BounceEase
                    {
                        Bounces = 1,
                        Bounciness = 3,
                        EasingMode = Animation.EasingMode.EaseOut
                    }
                ));

                trailMoveY.Duration = TimeSpan.FromSeconds(trailMoveDuration);
                // BeginTime is set on both X and Y so each trail's arc and horizontal motion stay
                // in step.
                trailMoveY.BeginTime = TimeSpan.FromSeconds(delay);
                Media.Animation.Storyboard.SetTarget(trailMoveY, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailMoveY,
                    new PropertyPath("(Canvas.Top)"));
                // Because trails end after the main hop, they decide when the storyboard's
                // Completed handler runs.
                storyboard.Children.Add(trailMoveY);
            }
        }

        /// <summary>
        /// 等待结束超时，开始消失
        /// </summary>
        private void OnWaitEndTimeout(object? sender, EventArgs e)
        {
            // Stopped at once so it fires only once per start; otherwise the DispatcherTimer would
            // keep ticking every 0.5 s.
            _waitEndTimer!.Stop();

            // A click may already have moved the phase on, in which case the element stays.
            if (_currentPhase == BouncingHopPhase.WaitingEnd)
            {
                PlayDisappearAnimation();
            }
        }

        /// <summary>
        /// 动画超时处理
        /// </summary>
        private void OnAnimationTimeout(object? sender, EventArgs e)
        {
            // Stopped so it reports once; the stuck storyboard is left in place until the next
            // play method calls StopCurrentAnimation.
            _animationTimeoutTimer!.Stop();

            // 重置动画状态
            _isAnimating = false;

            // 如果有待执行的目标（动画期间缓存的新点击），直接从当前位置跳过去
            // 避免进入 WaitingEnd 等待 0.5 秒，导致视觉上的停顿
            if (_hasPendingTarget && _currentPhase == BouncingHopPhase.Hopping)
            {
                // A parked click is launched straight away from the last recorded landing point.
                _targetPosition = _pendingTargetPosition;
                _hasNewTarget = true;
                _hasPendingTarget = false;
                PlayHopToTarget();
                return;
            }

            // 如果当前处于跳跃或出现状态但动画卡住，强制进入等待状态
            if (_currentPhase == BouncingHopPhase.Hopping || _currentPhase == BouncingHopPhase.Appearing)
            {
                // 重新开始等待结束计时，不强制消失
                _currentPhase = BouncingHopPhase.WaitingEnd;
                // Appearing and Hopping both fall back to the wait-then-disappear path;
                // Disappearing and Idle are left alone.
                _waitEndTimer!.Start();
            }
        }

        /// <summary>
        /// 播放消失动画
        /// </summary>
        private void PlayDisappearAnimation()
        {
            // Nothing on screen, so the sequence returns directly to Idle.
            if (_mainElement == null)
            {
                _currentPhase = BouncingHopPhase.Idle;
                return;
            }

            // Set before stopping animations, so a click during the fade goes to the recover
            // branch in TriggerInternal.
            _currentPhase = BouncingHopPhase.Disappearing;
            // Also clears the trails' Left/Top animations, which would otherwise snap them to
            // their base values.
            StopCurrentAnimation();

            // 将拖尾放回保存的当前位置，消失时从该位置淡出
            for (int i = 0; i < _trailElements.Count && i < _trailCurrentPositions.Count; i++)
            {
                var trail = _trailElements[i];
                double trailSize = _elementSize * TRAIL_SCALE;
                // Puts each trail at the landing centre saved by UpdateTrailPositions, so trails
                // fade where they were last shown rather than where their last hop began.
                Canvas.SetLeft(trail, _trailCurrentPositions[i].X - trailSize / 2);
                Canvas.SetTop(trail, _trailCurrentPositions[i].Y - trailSize / 2);
            }

            // A recover hop started during the fade increments this id, so the Completed handler
            // below then leaves the element in place.
            int sequenceId = ++_animationSequenceId;
            // 保存快照：Completed 里只移除本次的元素，防止竞态
            var disappearingElement = _mainElement; // 快照，防止竞态
            // Copied so that the removal below targets exactly these trails even if the list is
            // refilled by a new sequence.
            var disappearingTrails = _trailElements.ToList(); // 快照

            var storyboard = new Animation.Storyboard();
            // Registered so a recover hop can remove this fade storyboard before reusing the
            // element.
            _currentStoryboard = storyboard;

            // 主元素消失动画（缩小淡出）
            var fadeOut = new Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseIn }
            };
            Media.Animation.Storyboard.SetTarget(fadeOut, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(fadeOut,
                new PropertyPath("Opacity"));

            // The main element shrinks to 30% while fading over 0.25 s; From is unset, so both
            // start from the current values.
            var scaleDown = new Animation.DoubleAnimation
            {
                To = 0.3,
                Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseIn }
            };
            Media.Animation.Storyboard.SetTarget(scaleDown, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(scaleDown,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            var scaleDownY = new Animation.DoubleAnimation
            {
                To = 0.3,
                Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseIn }
            };
            Media.Animation.Storyboard.SetTarget(scaleDownY, _mainElement);
            Media.Animation.Storyboard.SetTargetProperty(scaleDownY,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            storyboard.Children.Add(fadeOut);
            storyboard.Children.Add(scaleDown);
            storyboard.Children.Add(scaleDownY);

            // 拖尾消失动画
            for (int i = 0; i < _trailElements.Count; i++)
            {
                // Trails fade and shrink over 0.2 s, staggered 0.04 s apart; the last one ends at
                // 0.16 + 0.2 = 0.36 s.
                var trail = _trailElements[i];

                // 拖尾淡出
                var trailFadeOut = new Animation.DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.2),
                    BeginTime = TimeSpan.FromSeconds(0.04 * (i + 1))
                };
                Media.Animation.Storyboard.SetTarget(trailFadeOut, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailFadeOut,
                    new PropertyPath("Opacity"));
                storyboard.Children.Add(trailFadeOut);

                // 拖尾缩小
                var trailScaleX = new Animation.DoubleAnimation
                {
                    To = 0.3,
                    Duration = TimeSpan.FromSeconds(0.2),
                    BeginTime = TimeSpan.FromSeconds(0.04 * (i + 1)),
                    EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseIn }
                };
                Media.Animation.Storyboard.SetTarget(trailScaleX, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailScaleX,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                storyboard.Children.Add(trailScaleX);

                var trailScaleY = new Animation.DoubleAnimation
                {
                    To = 0.3,
                    Duration = TimeSpan.FromSeconds(0.2),
                    BeginTime = TimeSpan.FromSeconds(0.04 * (i + 1)),
                    EasingFunction = new Animation.CubicEase { EasingMode = Animation.EasingMode.EaseIn }
                };
                Media.Animation.Storyboard.SetTarget(trailScaleY, trail);
                Media.Animation.Storyboard.SetTargetProperty(trailScaleY,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                storyboard.Children.Add(trailScaleY);
            }

            // Removal happens only if both the sequence id and the phase still match, so a
            // restarted or recovered sequence keeps its elements.
            storyboard.Completed += (s, e) =>
            {
                // 序列 ID 不匹配：另一次新 Storyboard 已经开始，跳过
                if (sequenceId != _animationSequenceId) return;

                // Cleared before the phase check because this storyboard has finished either way.
                _currentStoryboard = null;

                // 只有在真的处于 Disappearing 阶段时才清零，防止误杀新 Display
                if (_currentPhase != BouncingHopPhase.Disappearing) return;

                // 只移除本次播放时刻的快照元素引用，防止误删新 Display 创建的元素
                if (_canvas != null)
                {
                    // Removes the snapshot references, not the current fields, so elements added
                    // later are not touched.
                    _canvas.Children.Remove(disappearingElement);
                    foreach (var trail in disappearingTrails)
                    {
                        _canvas.Children.Remove(trail);
                    }
                }
                // 只在序列匹配后才清零字段，防止新 Display 启动后被旧动画误清零
                _mainElement = null;
                // The lists are emptied in place; they are the same instances CreateElements
                // refills.
                _trailElements.Clear();
                _trailPositions.Clear();
                _trailCurrentPositions.Clear();
                // Back to Idle, so the next click runs a full StartNewHopSequence with newly
                // chosen content.
                _currentPhase = BouncingHopPhase.Idle;
            };

            // The disappear storyboard has no timeout timer; if its Completed handler never fires,
            // the phase stays Disappearing until a click recovers it or Cleanup runs.
            storyboard.Begin();
        }

        /// <summary>
        /// 清除所有元素和动画
        /// </summary>
        private void ClearElements()
        {
            // Both timers are stopped first so that no tick can act on elements being removed.
            _waitEndTimer!.Stop();
            _animationTimeoutTimer!.Stop();
            StopCurrentAnimation();

            // All hop flags are reset, so a later Trigger starting from Idle cannot pick up a
            // stale or parked target.
            _isAnimating = false;
            _hasNewTarget = false;
            _hasPendingTarget = false;

            // Skipped when there is no canvas, in which case the element reference is also kept.
            if (_mainElement != null && _canvas != null)
            {
                _canvas.Children.Remove(_mainElement);
                _mainElement = null;
            }

            // Each trail is taken off the canvas before the list is cleared.
            foreach (var trail in _trailElements)
            {
                if (_canvas != null)
                {
                    _canvas.Children.Remove(trail);
                }
            }
            // The position lists are emptied too; CreateElements reseeds them for the next
            // sequence.
            _trailElements.Clear();
            _trailPositions.Clear();
            _trailCurrentPositions.Clear();
        }

        /// <summary>
        /// 停止当前动画
        /// </summary>
        private void StopCurrentAnimation()
        {
            // Only a storyboard still referenced is removed; finished ones have already cleared
            // the reference, so their held end values stay in effect.
            if (_currentStoryboard != null)
            {
                try
                {
                    // Exceptions from removal are ignored so that a new phase can always proceed.
                    _currentStoryboard.Remove();
                }
                catch (Exception)
                {
                }
                // Cleared so a second call does not try to remove the same storyboard again.
                _currentStoryboard = null;
            }

            // 清除拖尾动画
            foreach (var trail in _trailElements)
            {
                try
                {
                    // Passing null to BeginAnimation drops any animation on the trail's Left and
                    // Top, so the base values set by the caller take effect again.
                    trail.BeginAnimation(Canvas.LeftProperty, null);
                    trail.BeginAnimation(Canvas.TopProperty, null);
                }
                catch { }
            }
        }

        #endregion
    }
}
