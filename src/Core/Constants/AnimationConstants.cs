/*
 * Holds the numeric tuning values for the emoji effects: positions, scales, rotations, durations,
 * physics parameters and wind ranges. MIN/MAX pairs define the bounds of random draws. All members
 * except the last are compile-time constants, so their values are inlined into the code that reads
 * them.
 */
namespace EmojiTyping.Core.Constants
{
    public static class AnimationConstants
    {
        /// <summary>
        /// Opacity runs from 1.0 (opaque) to 0.0 (invisible), and the initial scale is 1.0, the
        /// element's normal size.
        /// </summary>
        public const double OPACITY_START = 1.0;
        public const double OPACITY_END = 0.0;
        public const double SCALE_INITIAL = 1.0;
        /// <summary>
        /// Every move distance and rise height in this class is negative, the same sign as
        /// FIREWORK_MOVE_UP and TORNADO_RISE_HEIGHT.
        /// </summary>
        public const double POP_MOVE_DISTANCE = -100;
        public const double POP_SCALE_MAX = 1.5;
        public const double POP_SCALE_FINAL = 1.0;
        public const double FLOAT_MOVE_DISTANCE = -150;
        public const double FLOAT_SWING_MIN = 25;
        public const double FLOAT_SWING_MAX = 40;
        public const int FLOAT_SWINGS_MIN = 2;
        public const int FLOAT_SWINGS_MAX = 4;
        public const double FLOAT_ROTATE_MIN = 15;
        public const double FLOAT_ROTATE_MAX = 25;
        public const double SPIRAL_MOVE_DISTANCE = -150;
        public const double SPIRAL_SCALE_MAX = 1.5;
        public const double SPIRAL_ROTATE_DEGREES = 720;
        public const double FIREWORK_SCALE_BURST = 3.0;
        public const double FIREWORK_SCALE_MID = 2.0;
        public const double FIREWORK_SCALE_FINAL = 0.5;
        public const double FIREWORK_MOVE_UP = -150;
        public const double FIREWORK_MOVE_DOWN = -120;
        public const double FIREWORK_MOVE_FINAL = -200;
        /// <summary>
        /// The bounds differ by one. With an exclusive upper bound, as Random.Next uses, this pair
        /// yields offsets from -30 to 30 inclusive.
        /// </summary>
        public const int FIREWORK_RANDOM_X_MIN = -30;
        public const int FIREWORK_RANDOM_X_MAX = 31;
        public const double HEARTBEAT_SCALE_MAX = 1.3;
        public const double HEARTBEAT_MOVE_DISTANCE = -100;
        public const double BOUNCE_MOVE_1 = -40;
        public const double BOUNCE_MOVE_2 = -80;
        public const double BOUNCE_MOVE_FINAL = -100;
        public const double BOUNCE_SCALE_MAX = 1.1;
        public const double WAVE_MOVE_DISTANCE = -130;
        public const double WAVE_SWING_RANGE = 40;
        public const double WAVE_SCALE_MAX = 1.05;
        public const double FADE_MOVE_DISTANCE = -120;
        public const double ZOOM_SCALE_MAX = 1.8;
        public const double ZOOM_MOVE_DISTANCE = -80;
        public const double SLIDE_START_X = 80;
        public const double SLIDE_MOVE_DISTANCE = -100;
        /// <summary>
        /// Danmaku speeds fall between 100 and 300. DANMAKU_VERTICAL_RANGE sets the spread on the
        /// other axis.
        /// </summary>
        public const double DANMAKU_SPEED_MIN = 100;
        public const double DANMAKU_SPEED_MAX = 300;
        public const double DANMAKU_VERTICAL_RANGE = 100;
        public const double TORNADO_RISE_HEIGHT = -400;
        public const double TORNADO_SPIRAL_RADIUS_MAX = 120;
        public const double TORNADO_ROTATE_SPEED = 720;
        public const double TORNADO_SCALE_NARROW = 0.3;
        public const double TORNADO_SCALE_WIDE = 2.5;
        public const double FLIP3D_ROTATE_Y = 1080;
        public const double FLIP3D_SCALE_MIN = 0.2;
        public const double FLIP3D_MOVE_UP = -200;
        public const double VORTEX_SPIRAL_RADIUS_MAX = 150;
        public const double VORTEX_ROTATE_SPEED = 1080;
        public const double VORTEX_SCALE_SHRINK = 0.1;
        public const double VORTEX_MOVE_UP = -100;

        /// <summary>
        /// BLACKHOLE values come as ranges. Pop goes from 60 to 140, visual tilt from -15 to 15,
        /// and rotation speed from 360 to 1080. The top ratio of 0.1 is 108 pixels on a
        /// 1080-pixel-high screen.
        /// </summary>
        public const double BLACKHOLE_POP_MIN = 60;
        public const double BLACKHOLE_POP_MAX = 140;
        public const double BLACKHOLE_VISUAL_ROTATION_MIN = -15;
        public const double BLACKHOLE_VISUAL_ROTATION_MAX = 15;
        public const double BLACKHOLE_ROTATE_SPEED_MIN = 360;
        public const double BLACKHOLE_ROTATE_SPEED_MAX = 1080;
        public const double BLACKHOLE_SCREEN_TOP_RATIO = 0.1;
        
        public const double DEFAULT_DURATION = 1.0;

        /// <summary>
        /// Mugyo and mallet sizes share one scale: the target is 120 square, and the mallet is 40
        /// by 120.
        /// </summary>
        public const double MUGYO_SIZE = 120;
        public const double MALLET_WIDTH = 40;
        public const double MALLET_HEIGHT = 120;
        public const double HIT_POINT_X_RATIO = 0.5;
        /// <summary>
        /// Equals 1/11, while the X ratio of 0.5 is the horizontal middle. The hit point can also
        /// shift randomly by up to 8 horizontally and 5 vertically.
        /// </summary>
        public const double HIT_POINT_Y_RATIO = 0.09090909090909091;
        public const double HIT_POINT_RANDOM_X = 8;
        public const double HIT_POINT_RANDOM_Y = 5;
        public const double MALLET_RANDOM_X = 5;
        public const double MALLET_RANDOM_Y = 5;
        public const double APPEAR_DURATION = 0.3;
        public const double DISAPPEAR_DURATION = 0.3;
        /// <summary>
        /// Shrinking (0.08) and rebounding (0.15) together take 0.23. The mallet's swing, follow
        /// and lift take 0.15 + 0.06 + 0.20 = 0.41.
        /// </summary>
        public const double SHRINK_DURATION = 0.08;
        public const double REBOUND_DURATION = 0.15;
        public const double MALLET_SWING_DURATION = 0.15;
        public const double MALLET_FOLLOW_DURATION = 0.06;
        public const double MALLET_LIFT_DURATION = 0.20;
        public const double FLOAT_TEXT_DURATION = 1.0;
        public const double DISAPPEAR_TIMEOUT = 3.0;
        public const double SHRINK_SCALE = 0.92;
        public const double MALLET_PIVOT_RATIO = 0.25;
        /// <summary>
        /// MALLET_LIFT_ANGLE equals MALLET_START_ANGLE at -30. The hit angle of -100 is the widest,
        /// and the follow angle of -8 the smallest.
        /// </summary>
        public const double MALLET_START_ANGLE = -30;
        public const double MALLET_HIT_ANGLE = -100;
        public const double MALLET_FOLLOW_ANGLE = -8;
        public const double MALLET_LIFT_ANGLE = -30;

        /// <summary>
        /// A conversion factor of 64: for example, 128 pixels correspond to 2 meters.
        /// </summary>
        public const float PIXELS_PER_METER = 64.0f;
        
        /// <summary>
        /// Caps the pile at 100 entries.
        /// </summary>
        public const int MAX_PILE_COUNT = 100;
        
        public const double MAX_LIFETIME_SECONDS = 60.0;

        /// <summary>
        /// Launch speed is drawn from 400 to 1200, and the angle from 45 to 135 degrees, a range
        /// centred on 90.
        /// </summary>
        public const float MIN_LAUNCH_VELOCITY = 400f;
        public const float MAX_LAUNCH_VELOCITY = 1200f;
        public const float LAUNCH_ANGLE_MIN = 45f;
        public const float LAUNCH_ANGLE_MAX = 135f;

        public const float EMOJI_DENSITY = 1.0f;
        public const float EMOJI_FRICTION = 0.5f;
        public const float EMOJI_RESTITUTION = 0.4f;
        /// <summary>
        /// 16.67 ms is 1000/60, about 60 updates per second.
        /// </summary>
        public const double UPDATE_INTERVAL_MS = 16.67;

        /// <summary>
        /// WindManager.CreateRandomWindEvent writes these same wind ranges as literals instead of
        /// reading them. Editing them here does not change the gusts it generates.
        /// </summary>
        public const double WIND_BASE_STRENGTH_MIN = 150;
        public const double WIND_BASE_STRENGTH_MAX = 400;
        
        public const double WIND_BIG_WIND_MULTIPLIER_MIN = 1.8;
        public const double WIND_BIG_WIND_MULTIPLIER_MAX = 2.5;
        public const double WIND_BIG_WIND_PROBABILITY = 0.3;
        /// <summary>
        /// 0.382 is the per-step chance that GenerateWindEventsUntil adds a gust.
        /// </summary>
        public const double WIND_SMALL_WIND_PROBABILITY = 0.382;
        
        public const double WIND_PROPAGATION_SPEED_SMALL_MIN = 200;
        public const double WIND_PROPAGATION_SPEED_SMALL_MAX = 500;
        public const double WIND_PROPAGATION_SPEED_BIG_MIN = 800;
        public const double WIND_PROPAGATION_SPEED_BIG_MAX = 2000;
        
        public const double WIND_DURATION_MIN = 0.8;
        public const double WIND_DURATION_MAX = 3.0;

        public const double WIND_COVERAGE_MIN = 0.3;
        public const double WIND_COVERAGE_MAX = 1.0;

        public const double WIND_DEPTH_COMPONENT_MIN = -0.3;
        public const double WIND_DEPTH_COMPONENT_MAX = 0.3;

        /// <summary>
        /// WindEvent and WindManager compute delays from SystemParameters.PrimaryScreenWidth, not
        /// from this 2000.
        /// </summary>
        public const double WIND_PROPAGATION_SCREEN_WIDTH = 2000.0;

        /// <summary>
        /// Unlike the constants above, this is a mutable static field. Code can change it at
        /// runtime, and readers see the current value rather than an inlined copy.
        /// </summary>
        public static double FULLSCREEN_DANMAKU_SPEED = 200.0;
    }
}
