/*
 * Holds the tuning numbers for one emoji animation and builds a preset for each effect type. Every
 * property has a class-wide default, and GetDefault overrides only some of them in an object
 * initializer, so any property a preset leaves out keeps the class value. No preset sets the
 * effect-specific groups: danmaku speed, tornado, physics, wooden fish, wind, black hole, firework
 * angle and distance, and the initial offsets. Every preset therefore carries the class defaults
 * for those groups.
 */
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// This is a plain mutable holder with no validation. It accepts a zero Duration and ranges
    /// whose Min is larger than Max exactly as given.
    /// </summary>
    public class EffectParams
    {
        /// <summary>
        /// It has no initializer, so it starts at 0.0, and GetDefault never sets it. Any other
        /// angle has to be assigned by the caller.
        /// </summary>
        public double FireworkAngle { get; set; }
        /// <summary>
        /// Every named preset sets its own Duration. This constant default only reaches the
        /// fallback arm and a bare new EffectParams(), such as the one EmojiEffectPool.ResetEffect
        /// assigns.
        /// </summary>
        public double Duration { get; set; } = AnimationConstants.DEFAULT_DURATION;
        /// <summary>
        /// Every named preset sets its own ScaleRange, so this (0.8, 1.5) survives only in the
        /// fallback arm and in freshly constructed objects.
        /// </summary>
        public (double Min, double Max) ScaleRange { get; set; } = (0.8, 1.5);
        /// <summary>
        /// Every preset overrides this range. MeritWoodenFish, FullScreenDanmaku and Starry
        /// collapse it to (0, 0).
        /// </summary>
        public (double Min, double Max) MoveDistanceRange { get; set; } = (40, 150);
        /// <summary>
        /// Presets that leave out RotationRange inherit this full-turn (0, 360) range. Examples are
        /// Pop, Firework, Bounce, Zoom and Danmaku.
        /// </summary>
        public (double Min, double Max) RotationRange { get; set; } = (0, 360);
        /// <summary>
        /// The Min/Max labels do not order the values: here the first is 1 and the second 0. Slide,
        /// Danmaku and Starry reverse it to (0, 1), and Blackhole's ScaleRange of (1.0, 0.0) does
        /// the same for scale.
        /// </summary>
        public (double Min, double Max) OpacityRange { get; set; } = (1, 0);
        /// <summary>
        /// Pop, Heartbeat, Bounce, FullScreenDanmaku, Fade and Zoom do not set this range, so they
        /// keep (-50, 50).
        /// </summary>
        public (double Min, double Max) HorizontalOffsetRange { get; set; } = (-50, 50);
        /// <summary>
        /// No preset sets this range, so every effect type keeps (-30, 30).
        /// </summary>
        public (double Min, double Max) VerticalOffsetRange { get; set; } = (-30, 30);
        /// <summary>
        /// This range has zero width, like InitialOffsetY, and no preset widens either of them.
        /// Both stay (0, 0) unless a caller assigns them.
        /// </summary>
        public (double Min, double Max) InitialOffsetX { get; set; } = (0, 0);
        public (double Min, double Max) InitialOffsetY { get; set; } = (0, 0);
        /// <summary>
        /// Pop, Float, Heartbeat, FullScreenDanmaku, Fade and Zoom leave this unset, so they use
        /// 0.5.
        /// </summary>
        public double RandomIntensity { get; set; } = 0.5;
        public EasingType Easing { get; set; } = EasingType.CubicOut;
        
        // 弹幕专用参数
        public double DanmakuSpeed { get; set; } = 350; // 像素/秒
        
        // 龙卷风专用参数
        public double TornadoRadius { get; set; } = 120; // 基础半径（像素）
        public double TornadoHeight { get; set; } = 400; // 上升高度（像素）
        
        // 物理堆叠专用参数
        public (float Min, float Max) PhysicsLaunchVelocity { get; set; } = (AnimationConstants.MIN_LAUNCH_VELOCITY, AnimationConstants.MAX_LAUNCH_VELOCITY); // 初始向上速度范围
        public float PhysicsRestitution { get; set; } = AnimationConstants.EMOJI_RESTITUTION; // 反弹恢复系数
        public float PhysicsFriction { get; set; } = AnimationConstants.EMOJI_FRICTION; // 摩擦系数
        public int PhysicsMaxPileCount { get; set; } = AnimationConstants.MAX_PILE_COUNT; // 最大堆叠数量，超过后移除最早的
        
        // 电子木鱼专用参数
        public double MugyoSize { get; set; } = AnimationConstants.MUGYO_SIZE; // 木鱼大小（像素），调大以便更好地展示弹出动画
        public double MugyoHitDuration { get; set; } = 0.15; // 每次敲击时间
        public double MugyoDisappearTimeout { get; set; } = AnimationConstants.DISAPPEAR_TIMEOUT; // 停止敲击后消失时间
        
        // 落叶效果专用参数
        public (double Min, double Max) WindStrength { get; set; } = (AnimationConstants.WIND_BASE_STRENGTH_MIN, AnimationConstants.WIND_BASE_STRENGTH_MAX); // 水平风力范围 (单向恒定)
        public double WindProbability { get; set; } = 0.382; // 风力出现概率
        
        // 黑洞效果专用参数
        public double BlackholeScreenTopRatio { get; set; } = AnimationConstants.BLACKHOLE_SCREEN_TOP_RATIO; // 消失位置在屏幕高度的10%+鼠标Y位置
        public (double Min, double Max) BlackholePopDistance { get; set; } = (AnimationConstants.BLACKHOLE_POP_MIN, AnimationConstants.BLACKHOLE_POP_MAX); // 弹出距离范围
        /// <summary>
        /// It sits with the black hole values, but the Firework preset does not set it. Firework
        /// sets MoveDistanceRange (120, 200) separately, and every preset keeps this 100.
        /// </summary>
        public double FireworkDistance { get; set; } = 100; // 烟花弹出距离
        
        /// <summary>
        /// Each call builds a new object, so a caller can change the result without affecting later
        /// calls or other effects. For example, Pop sets Duration 0.8, ScaleRange (0.0, 1.5),
        /// MoveDistanceRange (40, 60), OpacityRange (1, 0) and CubicOut. It keeps RotationRange (0,
        /// 360), HorizontalOffsetRange (-50, 50), VerticalOffsetRange (-30, 30) and RandomIntensity
        /// 0.5 from the property defaults.
        /// </summary>
        public static EffectParams GetDefault(EmojiEffect.EffectType effectType)
        {
            // The discard arm catches any effect type without its own arm and returns the plain
            // class defaults. Without it, an unmatched value would make the switch expression
            // throw at runtime.
            return effectType switch
            {
                EmojiEffect.EffectType.Pop => new EffectParams
                {
                    Duration = 0.8,
                    ScaleRange = (0.0, 1.5),
                    MoveDistanceRange = (40, 60),
                    OpacityRange = (1, 0),
                    Easing = EasingType.CubicOut
                },
                EmojiEffect.EffectType.Float => new EffectParams
                {
                    Duration = 2.0,
                    ScaleRange = (1.0, 1.0),
                    MoveDistanceRange = (100, 150),
                    RotationRange = (-20, 380),
                    HorizontalOffsetRange = (-30, 30),
                    OpacityRange = (1, 0),
                    Easing = EasingType.CubicOut
                },
                EmojiEffect.EffectType.Spiral => new EffectParams
                {
                    Duration = 1.2,
                    ScaleRange = (0, 1.5),
                    MoveDistanceRange = (100, 150),
                    RotationRange = (0, 720),
                    HorizontalOffsetRange = (-100, 100),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.8,
                    Easing = EasingType.BackOut
                },
                EmojiEffect.EffectType.Firework => new EffectParams
                {
                    Duration = 1.0,
                    ScaleRange = (1.0, 3.0),
                    MoveDistanceRange = (120, 200),
                    HorizontalOffsetRange = (-30, 30),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.5,
                    Easing = EasingType.QuadInOut
                },
                EmojiEffect.EffectType.Heartbeat => new EffectParams
                {
                    Duration = 1.5,
                    ScaleRange = (1, 1.3),
                    MoveDistanceRange = (60, 100),
                    OpacityRange = (1, 0),
                    Easing = EasingType.QuadOut
                },
                EmojiEffect.EffectType.Bounce => new EffectParams
                {
                    Duration = 1.2,
                    ScaleRange = (0.8, 1.2),
                    MoveDistanceRange = (80, 120),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.3,
                    Easing = EasingType.BounceOut
                },
                EmojiEffect.EffectType.FullScreenDanmaku => new EffectParams
                {
                    Duration = 6.0,
                    ScaleRange = (1, 1),
                    MoveDistanceRange = (0, 0),
                    OpacityRange = (1, 0),
                    Easing = EasingType.Linear
                },
                EmojiEffect.EffectType.Wave => new EffectParams
                {
                    Duration = 1.5,
                    ScaleRange = (1.0, 1.1),
                    MoveDistanceRange = (60, 100),
                    HorizontalOffsetRange = (-60, 60),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.4,
                    Easing = EasingType.SineInOut
                },
                EmojiEffect.EffectType.Fade => new EffectParams
                {
                    Duration = 1.0,
                    ScaleRange = (1, 1),
                    MoveDistanceRange = (20, 40),
                    OpacityRange = (1, 0),
                    Easing = EasingType.Linear
                },
                EmojiEffect.EffectType.Zoom => new EffectParams
                {
                    Duration = 0.6,
                    ScaleRange = (0, 2.0),
                    MoveDistanceRange = (10, 20),
                    OpacityRange = (1, 0),
                    Easing = EasingType.BackOut
                },
                EmojiEffect.EffectType.Slide => new EffectParams
                {
                    Duration = 0.8,
                    ScaleRange = (1.0, 1.0),
                    MoveDistanceRange = (60, 100),
                    HorizontalOffsetRange = (-100, 100),
                    OpacityRange = (0.0, 1.0),
                    RandomIntensity = 0.6,
                    Easing = EasingType.CubicOut
                },
                EmojiEffect.EffectType.Danmaku => new EffectParams
                {
                    Duration = 5.0,
                    ScaleRange = (1.0, 1.0),
                    MoveDistanceRange = (1200, 2000),
                    HorizontalOffsetRange = (-200, 2000),
                    OpacityRange = (0.0, 1.0),
                    RandomIntensity = 0.2,
                    Easing = EasingType.Linear
                },
                EmojiEffect.EffectType.Tornado => new EffectParams
                {
                    Duration = 1.8,
                    ScaleRange = (0.7, 1.2),
                    MoveDistanceRange = (150, 200),
                    RotationRange = (720, 1080),
                    HorizontalOffsetRange = (-50, 50),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.5,
                    Easing = EasingType.QuadOut
                },
                EmojiEffect.EffectType.Flip3D => new EffectParams
                {
                    Duration = 1.2,
                    ScaleRange = (0.85, 1.0),
                    MoveDistanceRange = (80, 120),
                    HorizontalOffsetRange = (-50, 50),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.4,
                    Easing = EasingType.CubicOut
                },
                EmojiEffect.EffectType.Vortex => new EffectParams
                {
                    Duration = 1.5,
                    ScaleRange = (0.1, 1.0),
                    MoveDistanceRange = (40, 70),
                    RotationRange = (1080, 1440),
                    HorizontalOffsetRange = (-40, 40),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.6,
                    Easing = EasingType.QuadIn
                },
                EmojiEffect.EffectType.Blackhole => new EffectParams
                {
                    Duration = 1.8,
                    ScaleRange = (1.0, 0.0),
                    MoveDistanceRange = (120, 180),
                    RotationRange = (180, 360),
                    HorizontalOffsetRange = (-30, 30),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.4,
                    Easing = EasingType.QuadIn
                },
                EmojiEffect.EffectType.PhysicsPile => new EffectParams
                {
                    Duration = AnimationConstants.MAX_LIFETIME_SECONDS,  // 存活60秒后自动淡出
                    ScaleRange = (0.8, 1.2),
                    MoveDistanceRange = (200, 500),  // 高度范围
                    RotationRange = (-30, 30),  // 初始随机旋转
                    HorizontalOffsetRange = (-300, 300),  // 屏幕宽度范围（全屏宽度）
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.8,
                    Easing = EasingType.BounceOut
                },
                EmojiEffect.EffectType.FallingLeaf => new EffectParams
                {
                    Duration = 6.0,
                    ScaleRange = (0.4, 1.6),
                    MoveDistanceRange = (600, 900),
                    RotationRange = (-45, 45),
                    HorizontalOffsetRange = (-150, 150),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.9,
                    Easing = EasingType.SineInOut
                },
                EmojiEffect.EffectType.MeritWoodenFish => new EffectParams
                {
                    Duration = 0.0,  // 动态计算
                    ScaleRange = (0.0, 1.0),  // 从0弹出到1
                    MoveDistanceRange = (0, 0),  // 原地不动
                    RotationRange = (0, 0),
                    HorizontalOffsetRange = (0, 0),
                    OpacityRange = (1, 1),
                    RandomIntensity = 0.3,
                    Easing = EasingType.CubicOut
                },
                EmojiEffect.EffectType.Starry => new EffectParams
                {
                    Duration = 1.8,
                    ScaleRange = (0.7, 1.3),
                    MoveDistanceRange = (0, 0),
                    RotationRange = (-15, 15),
                    HorizontalOffsetRange = (0, 0),
                    OpacityRange = (0, 1),
                    RandomIntensity = 0.6,
                    Easing = EasingType.SineInOut
                },
                EmojiEffect.EffectType.BouncingHop => new EffectParams
                {
                    Duration = 0.0,
                    ScaleRange = (0.8, 1.2),
                    MoveDistanceRange = (60, 120),
                    RotationRange = (-360, 720),
                    HorizontalOffsetRange = (0, 0),
                    OpacityRange = (1, 0),
                    RandomIntensity = 0.3,
                    Easing = EasingType.BounceOut
                },
                _ => new EffectParams()
            };
        }
    }
}
