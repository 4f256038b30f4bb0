/*
 * Simulates emoji elements as 2D rigid bodies that are launched upward, fall under gravity and
 * pile up on the bottom of the screen, with the physics world scaled at PIXELS_PER_METER layout
 * units per metre. AddEmoji measures an element on the UI thread, creates a matching body and
 * records the pair. A thread-pool timer then runs PhysicsUpdate, which steps the world, marks
 * bodies as settled or timed out and sends positions back to the UI thread in one batch. Removal
 * fades the element, deletes its body and nudges settled neighbours. _physicsLock guards the World
 * and _lock guards the active list; when both are held, _physicsLock is taken first.
 */
using Microsoft.Win32;
using nkast.Aether.Physics2D.Common;
using nkast.Aether.Physics2D.Dynamics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// 基于Aether.Physics2D的物理效果管理器
    /// 
    /// 添加 physicsLock 线程锁，解决飘浮 Bug
    /// 原因：Aether.Physics2D 的 World 不是线程安全的，PhysicsUpdate（后台线程）与 AddEmoji（UI 线程）并发访问时会导致数据竞争和状态损坏
    /// </summary>
    public class PhysicsPileManager
    {
        #region DPI缩放管理（内置版）
        // DPI缩放相关字段
        private static double _dpiScaleX = 1.0;
        private static double _dpiScaleY = 1.0;
        /// <summary>
        /// Pixels per metre at a device scale of 1.0; at 64, a 1920-unit-wide screen is 30 m wide
        /// in the physics world.
        /// </summary>
        private const float BASE_PIXELS_PER_METER = 64f; // 基础值（96 DPI时）
        /// <summary>
        /// Static and rewritten by UpdateDpiScaling, so every conversion between layout units and
        /// metres reads whatever ratio was set last.
        /// </summary>
        private static float PIXELS_PER_METER = BASE_PIXELS_PER_METER;
        
        /// <summary>
        /// 更新DPI缩放比例（从WPF获取）
        /// </summary>
        private void UpdateDpiScaling()
        {
            // TransformFromDevice maps device pixels to layout units, so the inverse length of a
            // transformed unit vector gives device pixels per layout unit on that axis.
            try
            {
                var mainWindow = System.Windows.Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    var source = PresentationSource.FromVisual(mainWindow);
                    if (source?.CompositionTarget != null)
                    {
                        var transform = source.CompositionTarget.TransformFromDevice;
                        // Worked example: at 150% display scaling a unit vector transforms to
                        // length 1/1.5, so both scales become 1.5 and PIXELS_PER_METER becomes 64
                        // × 1.5 = 96.
                        _dpiScaleX = 1.0 / transform.Transform(new Vector(1, 0)).Length;
                        _dpiScaleY = 1.0 / transform.Transform(new Vector(0, 1)).Length;
                        
                        // 更新物理像素/米比例
                        PIXELS_PER_METER = (float)(BASE_PIXELS_PER_METER * (_dpiScaleX + _dpiScaleY) / 2);
                    }
                }
            }
            catch
            {
                // Any failure, such as no usable window or presentation source, falls back to a
                // scale of 1.0 and the base ratio.
                _dpiScaleX = _dpiScaleY = 1.0;
                PIXELS_PER_METER = BASE_PIXELS_PER_METER;
            }
        }
        #endregion
        
        #region 单例实现
        
        /// <summary>
        /// Lazy creates the one instance on first access to Instance and is thread-safe by default,
        /// so the World and timer are built only once.
        /// </summary>
        private static readonly Lazy<PhysicsPileManager> _instance = 
            new Lazy<PhysicsPileManager>(() => new PhysicsPileManager());
        
        public static PhysicsPileManager Instance => _instance.Value;
        
        #endregion
        
        #region 常量定义
        
        /// <summary>
        /// 最大堆积数量（防止性能问题）
        /// </summary>
        private const int MAX_PILE_COUNT = 100;
        
        /// <summary>
        /// 自动消失时间（秒）
        /// </summary>
        private const double MAX_LIFETIME_SECONDS = 60.0;
        
        /// <summary>
        /// 喷射速度范围（物理像素/秒）- 降低速度，让动画更自然
        /// </summary>
        private const float MIN_LAUNCH_VELOCITY = 400f;
        private const float MAX_LAUNCH_VELOCITY = 1200f;
        
        /// <summary>
        /// 喷射角度范围（度），以水平向上为0度 - 限制为向上喷射
        /// </summary>
        private const float LAUNCH_ANGLE_MIN = 45f;
        /// <summary>
        /// The range 45–135° is symmetric around straight up (90°), so the left/right mirroring in
        /// AddEmoji keeps every launch within the same upward cone.
        /// </summary>
        private const float LAUNCH_ANGLE_MAX = 135f;
        
        /// <summary>
        /// Emoji物理材质参数
        /// </summary>
        private const float EMOJI_DENSITY = 1.0f;
        private const float EMOJI_FRICTION = 0.5f;
        private const float EMOJI_RESTITUTION = 0.4f;
        
        /// <summary>
        /// 物理世界模拟步长（60 FPS）
        /// </summary>
        private const double UPDATE_INTERVAL_MS = 16.67;
        
        #endregion
        
        #region 私有字段
        
        // Aether.Physics2D 物理世界
        private World? _world;
        
        // 地面刚体（静态）
        private Body? _groundBody;
        
        // 左右边界墙（静态）
        private Body? _leftWallBody;
        private Body? _rightWallBody;
        private Body? _topWallBody;
        
        // 物理世界循环定时器
        private Timer? _physicsTimer;
        /// <summary>
        /// Volatile because Clear may write it from a thread other than the one Initialize ran on;
        /// it decides whether Initialize starts the timer again.
        /// </summary>
        private volatile bool _isPhysicsRunning;
        
        // 物理数据映射结构
        private class PhysicsEmoji
        {
            public required FrameworkElement Element { get; set; }
            public Body? Body { get; set; }
            /// <summary>
            /// The measured size before the random scale; BatchUpdateVisuals subtracts half of it
            /// to centre the element's layout box on the body.
            /// </summary>
            public float WidthPx { get; set; }
            public float HeightPx { get; set; }
            public DateTime CreateTime { get; set; }
            public PhysicsState State { get; set; }
            /// <summary>
            /// Random factor between 0.8 and 1.2, applied to the body size and to the element's
            /// ScaleTransform.
            /// </summary>
            public float Scale { get; set; } = 1.0f; // 初始缩放比例
        }
        
        // 物理状态枚举
        private enum PhysicsState
        {
            Flying,   // 飞行中
            Settled, // 已稳定
            /// <summary>
            /// A Removing entry has already been taken out of _activeEmojis; the state lets
            /// MarkForRemoval and QuickClear skip it.
            /// </summary>
            Removing // 消失动画中
        }
        
        // Canvas 容器
        private Canvas? _targetCanvas;
        
        // 物理对象集合
        private readonly List<PhysicsEmoji> _activeEmojis = new();
        
        // 线程安全锁
        private readonly object _lock = new();
        
        // 物理引擎线程锁
        // 用于保护 World 对象，防止后台线程和 UI 线程并发访问导致数据竞争
        private readonly object _physicsLock = new();
        
        // 屏幕尺寸
        private double _screenWidth;
        private double _screenHeight;
        
        // 地面Y坐标（物理像素）
        private double _groundY;
        
        // 线程安全的随机数生成器
        private static readonly Random _staticRandom = new Random();
        /// <summary>
        /// System.Random is not thread-safe, and these helpers are called from both the UI thread
        /// and timer threads, so every draw takes this lock.
        /// </summary>
        private static readonly object _randomLock = new object();
        
        private static double GetThreadSafeRandom()
        {
            lock (_randomLock)
            {
                return _staticRandom.NextDouble();
            }
        }
        
        private static int GetThreadSafeRandom(int maxValue)
        {
            lock (_randomLock)
            {
                return _staticRandom.Next(maxValue);
            }
        }
        #endregion
        
        #region 构造函数
        
        /// <summary>
        /// Positive Y points down to match screen coordinates, so gravity is +15 on Y. The timer is
        /// created with infinite due time and period, so it does not tick until Initialize.
        /// </summary>
        private PhysicsPileManager()
        {
            // 创建物理世界（向下重力）
            _world = new World(new Vector2(0f, 15f)); // y轴向下为正，重力15米/秒²
            
            // 初始化物理世界循环定时器（非自动启动）
            _physicsTimer = new Timer(PhysicsUpdate, null, Timeout.Infinite, Timeout.Infinite);
            
            // 不在构造函数中创建地面，改为延迟初始化
            // 这样构造函数可以快速返回，避免主线程阻塞
        }
        
        #endregion
        
        #region 核心方法
        
        /// <summary>
        /// 初始化物理世界（延迟初始化模式）
        /// </summary>
        public void Initialize(Canvas canvas)
        {
            // Order matters: dimensions and the DPI ratio must be current before CreateBoundaries
            // converts them to metres, and the timer starts only after the boundaries exist.
            _targetCanvas = canvas;
            
            // 只更新屏幕尺寸，不等待 Dispatcher 调度
            UpdateScreenDimensions();
            
            // 先按当前 DPI 更新像素/米，边界与之后 AddEmoji 用同一比例
            UpdateDpiScaling();
            
            // 创建物理世界边界（墙壁和地面）
            CreateBoundaries();
            
            // 启动物理世界（不等待 UI 更新）
            if (!_isPhysicsRunning)
            {
                _isPhysicsRunning = true;
                // The first tick runs at once and then about every 16 ms (16.67 is truncated),
                // while PhysicsUpdate always advances the world by a fixed 1/60 s.
                _physicsTimer!.Change(0, (int)UPDATE_INTERVAL_MS);
            }
        }
        
        /// <summary>
        /// 更新屏幕尺寸（处理屏幕尺寸变化）
        /// </summary>
        public void UpdateScreenDimensions()
        {
            // SystemParameters reports these sizes in layout units, not device pixels.
            _screenWidth = SystemParameters.PrimaryScreenWidth;
            _screenHeight = SystemParameters.PrimaryScreenHeight;
            
            // 地面：使用工作区域高度（排除任务栏）
            _groundY = SystemParameters.WorkArea.Height;
            
            // 备用方案：如果工作区域高度无效，使用屏幕高度 - 任务栏高度
            if (_groundY <= 0)
            {
                // A work area with zero height falls back to the screen height minus 48 units, the
                // estimate named in the comment above.
                _groundY = _screenHeight - 48; // 任务栏预估高度
            }
        }
        
        /// <summary>
        /// 创建物理世界边界（两侧墙 + 底部地面）
        /// </summary>
        private void CreateBoundaries()
        {
            // 清理旧的边界体（包括顶部墙壁）
            if (_groundBody != null) _world!.Remove(_groundBody);
            // Old bodies are removed before new ones are created, so calling this again, for
            // example after a display change, does not leave duplicate walls.
            if (_leftWallBody != null) _world!.Remove(_leftWallBody);
            if (_rightWallBody != null) _world!.Remove(_rightWallBody);
            if (_topWallBody != null) _world!.Remove(_topWallBody);
            
            // 转换为物理米
            var screenWidthMeters = (float)(_screenWidth / PIXELS_PER_METER);
            // Worked example at 64 px/m: a 1920 × 1080 screen with a 1040-unit work area gives 30
            // m × 16.875 m, and the ground sits at 16.25 m.
            var screenHeightMeters = (float)(_screenHeight / PIXELS_PER_METER);
            var groundYMeters = (float)(_groundY / PIXELS_PER_METER);
            
            // 创建地面（静态刚体）- 增加厚度确保不会被撞穿
            _groundBody = _world!.CreateRectangle(
                screenWidthMeters + 2f,  // 宽度：屏幕宽度 + 2米
                1f,                      // 厚度：1米
                1f,                      // 密度
                new Vector2(screenWidthMeters / 2f, groundYMeters + 0.5f),  // 位置：屏幕下方偏移
                0f,                      // 角度
                BodyType.Static);

            // 设置地面摩擦和弹性 - 增加摩擦减少弹跳
            foreach (var fixture in _groundBody.FixtureList)
            {
                // The 1 m ground box is centred 0.5 m below groundYMeters, so its top surface lies
                // exactly on the work-area bottom. It is 2 m wider than the screen so that it
                // reaches under both walls.
                fixture.Friction = 0.8f;
                fixture.Restitution = 0.2f;
            }

            // 创建左墙
            _leftWallBody = _world!.CreateRectangle(
                1f,                                           // 宽度：1米
                screenHeightMeters * 2f,                     // 高度：屏幕高度的两倍
                1f,                                           // 密度
                new Vector2(-0.5f, screenHeightMeters / 2f), // 位置：左侧外
                0f,                                           // 角度
                BodyType.Static);

            // Centred at x = −0.5 with a width of 1 m, so the inner face is at x = 0. It is twice
            // the screen height and centred at half height, so it reaches half a screen above the
            // top.
            foreach (var fixture in _leftWallBody.FixtureList)
            {
                fixture.Friction = 0.3f;
                fixture.Restitution = 0.5f;
            }

            // 创建右墙
            _rightWallBody = _world!.CreateRectangle(
                1f,                                            // 宽度：1米
                screenHeightMeters * 2f,                       // 高度：屏幕高度的两倍
                1f,                                            // 密度
                new Vector2(screenWidthMeters + 0.5f, screenHeightMeters / 2f), // 位置：右侧外
                0f,                                            // 角度
                BodyType.Static);

            // Mirrors the left wall: the inner face is at screenWidthMeters, the right edge of the
            // screen.
            foreach (var fixture in _rightWallBody.FixtureList)
            {
                fixture.Friction = 0.3f;
                fixture.Restitution = 0.5f;
            }

            // 创建顶部墙（防止 emoji 飞出屏幕顶部）
            _topWallBody = _world!.CreateRectangle(
                screenWidthMeters + 2f,                        // 宽度：屏幕宽度 + 2米
                1f,                                            // 厚度：1米
                1f,                                            // 密度
                new Vector2(screenWidthMeters / 2f, -0.5f),   // 位置：顶部
                0f,
                BodyType.Static);

            // Centred at y = −0.5, so its lower face is at y = 0, the top of the screen; launched
            // emojis bounce off it.
            foreach (var fixture in _topWallBody.FixtureList)
            {
                fixture.Friction = 0.3f;
                fixture.Restitution = 0.5f;
            }
        }
        
        /// <summary>
        /// 添加一个物理Emoji（公共接口，使用physicsLock保护物理世界）
        /// </summary>
        public void AddEmoji(FrameworkElement element, Point startPosition)
        {
            // Before Initialize has set a canvas, calls are silently ignored.
            if (_targetCanvas == null)
                return;
            
            // 立即检查数量限制
            RemoveOldestIfNeeded();
            
            // 使用 Dispatcher.InvokeAsync 异步处理 UI 更新
            _targetCanvas.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The ratio is refreshed on each add, so this body's size and launch speed use
                    // the current DPI. The boundaries keep the ratio from their last rebuild.
                    UpdateDpiScaling();

                    // 考虑DPI缩放：将物理像素位置（光标位置）转换为DIPs位置
                    var scaledPosition = new Point(startPosition.X / _dpiScaleX, startPosition.Y / _dpiScaleY);
                    
                    // 添加到 Canvas（必须在主线程，不管 element 之前是否在 Canvas 里）
                    if (!_targetCanvas.Children.Contains(element))
                    {
                        _targetCanvas.Children.Add(element);
                    }
                    
                    // 强制布局更新并测量实际尺寸（必须在主线程）
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Measuring with unlimited space gives the element's natural size. Arrange and
                    // UpdateLayout make that size available at once, before the element has been
                    // rendered.
                    element.Arrange(new Rect(element.DesiredSize));
                    element.UpdateLayout();
                    
                    // 获取实际尺寸（物理像素）
                    float widthPx = (float)(element.DesiredSize.Width > 0 ? element.DesiredSize.Width : element.ActualWidth > 0 ? element.ActualWidth : 40);
                    // The size falls back from DesiredSize to ActualWidth/ActualHeight and then to
                    // 40 units, so an element that measures as zero still gets a 40 × 40 body.
                    float heightPx = (float)(element.DesiredSize.Height > 0 ? element.DesiredSize.Height : element.ActualHeight > 0 ? element.ActualHeight : 40);
                    
                    // 考虑缩放比例：缩小薄片会影响物理计算
                    const float MIN_SCALE = 0.8f;
                    const float MAX_SCALE = 1.2f;
                    // Uniform value in [0.8, 1.2); for example a draw of 0.5 gives a scale of 1.0.
                    float randomScale = MIN_SCALE + (float)GetThreadSafeRandom() * (MAX_SCALE - MIN_SCALE);
                    float scaledWidth = widthPx * randomScale;
                    float scaledHeight = heightPx * randomScale;
                    
                    // 转换为物理米
                    float wMeters = (float)(scaledWidth / PIXELS_PER_METER);
                    // Worked example: a 40-unit element scaled by 1.2 is 48 units wide, which at
                    // 64 px/m is a 0.75 m body.
                    float hMeters = (float)(scaledHeight / PIXELS_PER_METER);
                    
                    // 转换初始位置（使用考虑DPI后的位置）
                    float startXMeters = (float)(scaledPosition.X / PIXELS_PER_METER);
                    // The start point is in layout units after the DPI division above, so dividing
                    // by PIXELS_PER_METER places the body under the cursor.
                    float startYMeters = (float)(scaledPosition.Y / PIXELS_PER_METER);
                    
                    // Declared outside the lock so that the record built after the lock can refer
                    // to the body.
                    Body emojiBody;

                    // 使用 physicsLock 保护物理世界访问
                    lock (_physicsLock)
                    {
                        // 创建物理刚体
                        emojiBody = _world!.CreateRectangle(
                            wMeters,
                            hMeters,
                            EMOJI_DENSITY,
                            new Vector2(startXMeters, startYMeters),
                            0f,
                            BodyType.Dynamic);

                        // 设置材质属性 - 增加摩擦让 emoji 更稳定地堆积
                        foreach (var fixture in emojiBody.FixtureList)
                        {
                            fixture.Friction = EMOJI_FRICTION;      // 摩擦 0.5，减少滑动
                            fixture.Restitution = EMOJI_RESTITUTION;
                        }

                        // 添加角阻尼和线性阻尼减少抖动
                        emojiBody.AngularDamping = 2.0f;
                        // Strong angular damping makes spinning die out quickly, so bodies can
                        // drop below the settle threshold in PhysicsUpdate.
                        emojiBody.LinearDamping = 0.1f;

                        // 施加随机初始速度（向上偏移）
                        float launchSpeed = MIN_LAUNCH_VELOCITY + (float)GetThreadSafeRandom() * (MAX_LAUNCH_VELOCITY - MIN_LAUNCH_VELOCITY);
                        // Speed is uniform in 400–1200 and angle is uniform in 45–135°, both in
                        // pixels per second and degrees before conversion.
                        float angleDeg = LAUNCH_ANGLE_MIN + (float)GetThreadSafeRandom() * (LAUNCH_ANGLE_MAX - LAUNCH_ANGLE_MIN);
                        float angleRad = (float)(angleDeg * Math.PI / 180.0);

                        // 50% 从左侧，50% 从右侧（限制向上喷射）
                        if (GetThreadSafeRandom(2) == 0)
                        {
                            // Mirroring uses π − a: it flips the horizontal direction and keeps
                            // the vertical component, because sin(π − a) = sin(a).
                            angleRad = (float)(Math.PI - angleRad);
                        }

                        // 转换为物理米/秒
                        float velXMeters = (launchSpeed / PIXELS_PER_METER) * (float)Math.Cos(angleRad);
                        // Worked example: speed 800 at 60° with 64 px/m gives 12.5 m/s, so vx =
                        // 6.25 and vy = −10.83, where the minus sign means upward.
                        float velYMeters = -(launchSpeed / PIXELS_PER_METER) * (float)Math.Sin(angleRad); // 负号表示向上

                        // An impulse equal to mass × velocity gives a body at rest exactly that
                        // velocity, whatever its size.
                        emojiBody.ApplyLinearImpulse(new Vector2(velXMeters, velYMeters) * emojiBody.Mass);

                        // 施加轻微随机旋转（适度的旋转，不要太大）
                        var randomTorque = (float)(GetThreadSafeRandom() - 0.5) * 5.0f;
                        // Angular impulse is uniform in [−2.5, 2.5), so the spin direction is
                        // random.
                        emojiBody.ApplyAngularImpulse(randomTorque);
                    }

                    // 存储物理数据（在 lock 外部存储，但使用相同的物理体）
                    var physicsData = new PhysicsEmoji
                    {
                        Element = element,
                        Body = emojiBody,
                        WidthPx = widthPx,
                        HeightPx = heightPx,
                        CreateTime = DateTime.Now,
                        State = PhysicsState.Flying,
                        Scale = randomScale
                    };
                    
                    // 设置渲染变换
                    var group = new TransformGroup();
                    // Child order is relied on by BatchUpdateVisuals: index 0 is the scale and
                    // index 1 is the rotation. The translate stays at zero because position is set
                    // through Canvas.Left and Canvas.Top.
                    group.Children.Add(new ScaleTransform(randomScale, randomScale));
                    group.Children.Add(new RotateTransform(0));
                    group.Children.Add(new TranslateTransform(0, 0));
                    
                    element.RenderTransform = group;
                    // Scaling and rotating around the centre keep the element centred on its body.
                    // That is why the layout offset uses the unscaled WidthPx and HeightPx.
                    element.RenderTransformOrigin = new Point(0.5, 0.5);
                    
                    // 设置初始位置（使用 scaledPosition：物理引擎坐标系统）
                    Canvas.SetLeft(element, scaledPosition.X - (double)(widthPx / 2));
                    // Centres the unscaled layout box on the start point. PhysicsUpdate overwrites
                    // this on its next batch.
                    Canvas.SetTop(element, scaledPosition.Y - (double)(heightPx / 2));

                    // 添加到活动列表
                    lock (_lock)
                    {
                        // The entry goes into the list last. The body is already stepped by the
                        // world, but the loop only moves and ages the element once this record is
                        // complete.
                        _activeEmojis.Add(physicsData);
                    }
                }
                catch (Exception)
                {
                }
            }, DispatcherPriority.Normal);

            // All the work above runs later on the dispatcher, so AddEmoji returns before the
            // emoji appears or the count rises.
            return; // 立即返回，避免阻塞调用方
        }
        
        /// <summary>
        /// 查询当前物理堆数量
        /// </summary>
        public int GetPileCount()
        {
            // Counts only entries still in the list; emojis that are fading and queued adds are
            // not included.
            lock (_lock)
            {
                return _activeEmojis.Count;
            }
        }
        
        /// <summary>
        /// 清理所有物理对象
        /// </summary>
        public void Clear()
        {
            List<PhysicsEmoji> toRemove;
            
            // Taking _physicsLock first and _lock inside follows the same order as PhysicsUpdate,
            // so the two cannot wait on each other in reverse.
            lock (_physicsLock)
            {
                // 同时停止物理引擎和定时器
                _isPhysicsRunning = false;
                // Stops further ticks. A later Initialize call restarts the timer because
                // _isPhysicsRunning is now false.
                _physicsTimer!.Change(Timeout.Infinite, Timeout.Infinite);
                
                lock (_lock)
                {
                    // The snapshot lets bodies and elements be removed after the list is emptied,
                    // and it is the copy the deferred UI removal reads.
                    toRemove = _activeEmojis.ToList();
                    _activeEmojis.Clear();
                }
                
                // 物理世界清理（在 physicsLock 保护下）
                foreach (var emoji in toRemove)
                {
                    try
                    {
                        if (emoji.Body != null)
                        {
                            // Setting Body to null afterward makes FinalizeRemoval and
                            // BatchUpdateVisuals skip this record if it is still referenced.
                            _world!.Remove(emoji.Body);
                            emoji.Body = null;
                        }
                    }
                    catch { }
                }
                
                // UI Canvas 清理
                _targetCanvas?.Dispatcher.InvokeAsync(() =>
                {
                    // Canvas children can only change on the UI thread, so removal is queued.
                    // InvokeAsync does not wait while _physicsLock is held.
                    foreach (var emoji in toRemove)
                    {
                        try
                        {
                            if (emoji.Element != null && _targetCanvas != null && _targetCanvas.Children.Contains(emoji.Element))
                            {
                                _targetCanvas.Children.Remove(emoji.Element);
                            }
                        }
                        catch { }
                    }
                });
            }
        }
        
        /// <summary>
        /// 快速清理（让所有emoji在短时间内依次消失）
        /// 不获取 physicsLock，只调整创建时间，由物理循环触发淡出
        /// </summary>
        public void QuickClear()
        {
            List<PhysicsEmoji> toClear;
            
            lock (_lock)
            {
                // Works on a snapshot and does not take _physicsLock. Entries are removed only
                // when PhysicsUpdate later sees them as timed out.
                toClear = _activeEmojis.ToList();
            }
            
            // 将所有 emoji 的创建时间提前，触发淡出
            foreach (var emoji in toClear)
            {
                if (emoji.State != PhysicsState.Removing)
                {
                    // 添加随机小延迟（1-3秒），让消失动画更自然
                    var delay = 1.0 + GetThreadSafeRandom() * 2.0;
                    // Backdating sets the age to 60 − delay seconds, so the timeout fires after
                    // the delay. Example: delay 2 gives CreateTime = now − 58 s, and the emoji
                    // starts fading about 2 s later.
                    emoji.CreateTime = DateTime.Now.AddSeconds(-MAX_LIFETIME_SECONDS + delay);
                }
            }
        }
        
        #endregion
        
        #region 物理世界循环
        
        /// <summary>
        /// 物理世界更新方法（使用 physicsLock 保护）
        /// </summary>
        private void PhysicsUpdate(object? state)
        {
            // 使用 TryEnter 避免死锁（如果其他线程在操作物理世界，跳过本次更新）
            if (!Monitor.TryEnter(_physicsLock))
                return;

            // A tick that finds _physicsLock held, for example because the previous tick is still
            // running on another pool thread, skips this step instead of waiting. Each tick that
            // gets through advances the world by a fixed 1/60 s, however late it runs.
            try
            {
                // Step 物理世界（在 physicsLock 保护下）
                _world!.Step(0.01667f);

                // 复制活动列表
                List<PhysicsEmoji> emojisToProcess;
                lock (_lock)
                {
                    // Copying under _lock means MarkForRemoval can take entries out of
                    // _activeEmojis while this snapshot is processed.
                    emojisToProcess = _activeEmojis.ToList();
                }

                // One timestamp is used for the whole tick, so every entry is aged against the
                // same moment.
                var now = DateTime.Now;

                // 检查超时的 emoji（过了 60 秒）
                var timeoutEmojis = emojisToProcess
                    .Where(em => (now - em.CreateTime).TotalSeconds > MAX_LIFETIME_SECONDS
                                && em.State != PhysicsState.Removing)
                    .ToList();

                // Timed-out emojis leave the list here and fade with a collapse, so the settled
                // emojis around them are nudged.
                foreach (var emoji in timeoutEmojis)
                {
                    MarkForRemoval(emoji, triggerCollapse: true);
                }

                // 更新稳定判定
                foreach (var emoji in emojisToProcess)
                {
                    if (emoji.State == PhysicsState.Flying && emoji.Body != null)
                    {
                        // Only Flying bodies are tested. TriggerCollapseAt returns Settled ones to
                        // Flying so they are tested again.
                        var velocity = emoji.Body.LinearVelocity;
                        var angularVelocity = emoji.Body.AngularVelocity;

                        // 判定为稳定：线速度和角速度都很低
                        if (velocity.LengthSquared() < 0.1f &&
                            Math.Abs(angularVelocity) < 0.1f)
                        {
                            // The thresholds are a squared speed below 0.1 (about 0.32 m/s) and a
                            // spin below 0.1 rad/s. Only Settled emojis are found by
                            // TriggerCollapseAt.
                            emoji.State = PhysicsState.Settled;
                        }
                    }
                }

                // 批量更新 UI（减少 Dispatcher 调用次数）
                BatchUpdateVisuals(emojisToProcess.Where(em => em.State != PhysicsState.Removing).ToList());
            }
            catch (Exception)
            {
            }
            finally
            {
                // The lock is released even when a step or update throws, so the next tick can
                // run.
                Monitor.Exit(_physicsLock);
            }
        }
        
        /// <summary>
        /// 批量更新UI（减少Dispatcher调用）
        /// </summary>
        private void BatchUpdateVisuals(List<PhysicsEmoji> emojis)
        {
            // An empty list skips the dispatcher call completely.
            if (emojis.Count == 0)
                return;
            
            // 在当前线程准备批量数据
            var updates = new List<(FrameworkElement element, double left, double top, double angle, double scale)>();
            
            foreach (var emoji in emojis)
            {
                if (emoji.Element != null && emoji.Body != null)
                {
                    try
                    {

                        // 从物理世界获取数据（在 physicsLock 保护下）

                        var x = emoji.Body.Position.X;

                        // Positions are read on the timer thread while PhysicsUpdate holds
                        // _physicsLock, so they come from one finished step.
                        var y = emoji.Body.Position.Y;

                        var angle = emoji.Body.Rotation;
                        
                        // 计算UI位置（物理像素转WPF DIPs）
                        var left = x * PIXELS_PER_METER - emoji.WidthPx / 2.0;
                        // Worked example: a body at (15, 10) m with 64 px/m and a 40 × 40 element
                        // gives left = 960 − 20 = 940 and top = 640 − 20 = 620.
                        var top = y * PIXELS_PER_METER - emoji.HeightPx / 2.0;
                        // Body.Rotation is in radians and RotateTransform expects degrees.
                        var degAngle = angle * 180.0 / Math.PI;
                        
                        updates.Add((emoji.Element, left, top, degAngle, emoji.Scale));
                    }
                    catch { }
                }
            }
            
            // Emojis whose Body was cleared above produce no tuple, so a tick where none is left
            // queues nothing.
            if (updates.Count == 0)
                return;
            
            // 一次性批量更新所有UI
            _targetCanvas?.Dispatcher.InvokeAsync(() =>
            {
                // Runs on the UI thread at Render priority, using plain values captured earlier,
                // so no body is touched here.
                foreach (var (element, left, top, angle, scale) in updates)
                {
                    try
                    {
                        if (element == null)
                            continue;
                        
                        System.Windows.Controls.Canvas.SetLeft(element, left);
                        System.Windows.Controls.Canvas.SetTop(element, top);
                        
                        // Elements without the TransformGroup set up in AddEmoji still get their
                        // position, but not their scale or rotation.
                        if (element.RenderTransform is TransformGroup group && group.Children.Count >= 2)
                        {
                            if (group.Children[0] is ScaleTransform st)
                            {
                                st.ScaleX = scale;
                                st.ScaleY = scale;
                            }
                            
                            if (group.Children[1] is RotateTransform rt)
                            {
                                // Index 1 must be the RotateTransform added in AddEmoji. A
                                // different child order would leave the rotation unchanged without
                                // any error.
                                rt.Angle = angle;
                            }
                        }
                    }
                    catch { }
                }
            }, DispatcherPriority.Render);
        }
        
        /// <summary>
        /// 检查并移除最旧的项（数量限制）
        /// </summary>
        private void RemoveOldestIfNeeded()
        {
            // Called on the caller's thread before AddEmoji queues its work, so room is made
            // before the new entry is added.
            var toRemove = new List<PhysicsEmoji>();
            
            lock (_lock)
            {
                // The +1 reserves a place for the emoji being added. At 100 entries one is
                // removed, and at 99 none is.
                var removeCount = _activeEmojis.Count - MAX_PILE_COUNT + 1;
                if (removeCount > 0)
                {
                    // 按创建时间排序，移除最旧的
                    foreach (var emoji in _activeEmojis
                        .Where(e => e.State != PhysicsState.Removing)
                        .OrderBy(e => e.CreateTime)
                        .Take(removeCount)
                        .ToList())
                    {
                        // Marked and taken out of the list inside the same lock, so
                        // PhysicsUpdate's next snapshot no longer includes it.
                        emoji.State = PhysicsState.Removing;
                        _activeEmojis.Remove(emoji);
                        toRemove.Add(emoji);
                    }
                }
            }
            
            // 在锁外执行淡出动画（带塌方标记）
            foreach (var emoji in toRemove)
            {
                // The fade is queued outside _lock because ExecuteFadeOut only schedules work on
                // the dispatcher.
                ExecuteFadeOut(emoji, triggerCollapse: true);
            }
        }
        
        
        /// <summary>
        /// 标记emoji为消失动画状态
        /// </summary>
        private void MarkForRemoval(PhysicsEmoji emoji, bool triggerCollapse)
        {
            // The early return means an emoji reached by both the timeout path and another removal
            // path is faded and finalized only once.
            if (emoji.State == PhysicsState.Removing)
                return;
            
            emoji.State = PhysicsState.Removing;
            
            // 从活动列表移除
            lock (_lock)
            {
                // Leaving the list first stops BatchUpdateVisuals and TriggerCollapseAt from
                // touching it while it fades.
                _activeEmojis.Remove(emoji);
            }
            
            // 执行淡出动画
            ExecuteFadeOut(emoji, triggerCollapse);
        }
        
        /// <summary>
        /// 执行淡出动画 + 物理清理
        /// </summary>
        private void ExecuteFadeOut(PhysicsEmoji emoji, bool triggerCollapse)
        {
            // The animation must be created on the UI thread. The body stays in the world and
            // keeps moving until FinalizeRemoval runs.
            _targetCanvas?.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // With no element there is nothing to fade, so cleanup happens at once.
                    if (emoji.Element == null)
                    {
                        FinalizeRemoval(emoji, triggerCollapse);
                        return;
                    }
                    
                    // 创建淡出动画
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = emoji.Element.Opacity,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                    };

                    // 注册完成事件
                    fadeOut.Completed += (s, e) =>
                    {
                        // Runs on the UI thread once the 200 ms ease-in fade ends; the body and
                        // element are removed only then.
                        FinalizeRemoval(emoji, triggerCollapse);
                    };

                    // 启动动画
                    emoji.Element.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                }
                catch (Exception)
                {
                    // If the animation cannot start, cleanup still runs so the body does not stay
                    // in the world.
                    FinalizeRemoval(emoji, triggerCollapse);
                }
            }, DispatcherPriority.Normal);
        }
        
        /// <summary>
        /// 最终移除（清理物理体和触发塌方）
        /// </summary>
        private void FinalizeRemoval(PhysicsEmoji emoji, bool triggerCollapse)
        {
            try
            {
                // The position is captured before the body is removed; without a body the collapse
                // is centred at the world origin.
                var position = emoji.Body?.Position ?? new Vector2(0, 0);

                // 移除物理体（使用锁保护）
                lock (_physicsLock)
                {
                    if (emoji.Body != null)
                    {
                        // Runs on the UI thread and may wait here for a tick to finish. The tick
                        // does not wait for the UI thread, because it only queues work with
                        // InvokeAsync.
                        _world!.Remove(emoji.Body);
                        emoji.Body = null;
                    }
                }
                
                // 从Canvas移除
                if (emoji.Element != null && _targetCanvas != null && _targetCanvas.Children.Contains(emoji.Element))
                {
                    // Runs on the dispatcher thread, where the fade's Completed event fires, so
                    // the canvas can be changed directly.
                    _targetCanvas.Children.Remove(emoji.Element);
                }
                
                // 触发塌方（扰动附近的emoji，施加冲量同样使用锁保护）
                if (triggerCollapse)
                {
                    // Applying impulses changes the world, so _physicsLock is taken again.
                    // TriggerCollapseAt takes _lock inside it, following the usual lock order.
                    lock (_physicsLock)
                    {
                        TriggerCollapseAt(position);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 在指定位置触发塌方（让附近稳定的emoji受扰动）
        /// </summary>
        private void TriggerCollapseAt(Vector2 position)
        {
            // 找到消失位置附近的稳定emoji
            List<PhysicsEmoji> settledEmojis;
            lock (_lock)
            {
                // A squared distance below 4 means within 2 m, which is 128 units at 64 px/m.
                settledEmojis = _activeEmojis
                    .Where(em => em.State == PhysicsState.Settled && em.Body != null)
                    .Where(em => (em.Body!.Position - position).LengthSquared() < 4.0f) // 2米范围内
                    .ToList();
            }
            
            // 对附近的emoji施加轻微扰动
            foreach (var emoji in settledEmojis)
            {
                if (emoji.Body != null)
                {
                    // Returning to Flying lets PhysicsUpdate settle the body again once it comes
                    // to rest.
                    emoji.State = PhysicsState.Flying;

                    // 施加扰动
                    emoji.Body.ApplyLinearImpulse(new Vector2(
                        (float)(GetThreadSafeRandom() - 0.5) * 0.5f, // 轻微水平扰动
                        -0.3f)); // 向上扰动
                }
            }
        }

        #endregion

        #region 屏幕变化检测

        /// <summary>
        /// 监听显示设置变化（分辨率、DPI、工作区域等）
        /// </summary>
        public void WatchScreenChanges()
        {
            // SystemEvents is static, so the handler stays attached until UnwatchScreenChanges.
            // Each call adds the handler once more.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }
        
        /// <summary>
        /// 取消监听显示设置变化
        /// </summary>
        public void UnwatchScreenChanges()
        {
            // Removes one subscription made by WatchScreenChanges.
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        }
        
        /// <summary>
        /// 处理显示设置变化（重新创建边界）
        /// </summary>
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            // 在 UI 线程创建新地面
            _targetCanvas?.Dispatcher.InvokeAsync(() =>
            {
                // The event may be raised on another thread, so the update is queued to the canvas
                // dispatcher. Dimensions and DPI are refreshed first so that the new boundaries
                // use them.
                UpdateScreenDimensions();
                UpdateDpiScaling();
                // 定时器线程可能正在 Step 物理世界，增删边界体须持有 physicsLock
                lock (_physicsLock)
                {
                    // Existing bodies keep their positions in metres. If the ratio has changed,
                    // they are drawn at different layout positions on the next batch.
                    CreateBoundaries();
                }
            });
        }

        #endregion
    }
}
