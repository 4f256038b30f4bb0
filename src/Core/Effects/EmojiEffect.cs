/*
 * Holds the settings for one emoji animation (glyph or item, position, size, effect type and a
 * duration in seconds) and turns them into a WPF Storyboard for a given element. CreateAnimation
 * picks a builder by Type. Each builder installs a fresh TransformGroup as the element's
 * RenderTransform, then adds DoubleAnimations whose property paths address that group's children
 * by index. Phase timings are fractions of Duration, mostly split at 0.382 and 0.618, so all
 * phases of an effect stretch or shrink together when Duration changes. The storyboard is returned
 * without being started, so Type and Duration must be set before CreateAnimation is called.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using EmojiTyping.Models;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Effects
{
    public partial class EmojiEffect
    {
        /// <summary>
        /// The value is in milliseconds, which the name and the comment beside it both state.
        /// </summary>
        private const int BURST_COOLDOWN_MS = 1000;  // Minimum time between burst effects

        /// <summary>
        /// Because the event is static, one subscription receives bursts from every EmojiEffect
        /// instance, and the class keeps a reference to each handler until it is removed with -=.
        /// </summary>
        public static event EventHandler<FireworkBurstEventArgs>? FireworkBurst;

        public string Emoji { get; set; } = "";
        public EmojiItem? EmojiItem { get; set; }
        public Point Position { get; set; }
        public double Size { get; set; }
        public EffectType Type { get; set; }
        /// <summary>
        /// Read in seconds by every builder through TimeSpan.FromSeconds and multiplied by phase
        /// fractions. A value of 0 makes every phase zero-length.
        /// </summary>
        public double Duration { get; set; }

        /// <summary>
        /// The Obsolete attribute makes the compiler warn wherever this property is still used; the
        /// property keeps its ActualSize default.
        /// </summary>
        [Obsolete("Use ImageSizeMin/ImageSizeMax instead")]
        public ImageSizeDisplayMode ImageDisplayMode { get; set; } = ImageSizeDisplayMode.ActualSize;

        /// <summary>
        /// The initializer runs once per constructed instance, so each effect starts with whatever
        /// EmojiRenderStyle.CreateDefault returns at that moment.
        /// </summary>
        public EmojiRenderStyle RenderStyle { get; set; } = EmojiRenderStyle.CreateDefault();

        // Returns a random emoji from the default collection
        public static string GetRandomEmoji()
        {
            // Static, so a caller can pick a glyph without creating an effect. The index comes
            // from Random.Next with the array length as its bound.
            return DefaultEmojis[Random.Next(DefaultEmojis.Length)];
        }

        /// <summary>
        /// Builds a new storyboard on each call and replaces target.RenderTransform, so calling
        /// this again on the same element throws away transforms installed by an earlier effect.
        /// </summary>
        public Storyboard CreateAnimation(FrameworkElement target)
        {
            var storyboard = new Storyboard();

            // Handle animation based on effect type
            switch (Type)
            {
                case EffectType.Pop:
                    CreatePopAnimation(storyboard, target);
                    break;
                case EffectType.Float:
                    CreateFloatAnimation(storyboard, target);
                    break;
                case EffectType.Spiral:
                    CreateSpiralAnimation(storyboard, target);
                    break;
                case EffectType.Firework:
                    CreateFireworkAnimation(storyboard, target);
                    break;
                case EffectType.Heartbeat:
                    CreateHeartbeatAnimation(storyboard, target);
                    break;
                case EffectType.Bounce:
                    CreateBounceAnimation(storyboard, target);
                    break;
                case EffectType.Wave:
                    CreateWaveAnimation(storyboard, target);
                    break;
                case EffectType.Fade:
                    CreateFadeAnimation(storyboard, target);
                    break;
                case EffectType.Zoom:
                    CreateZoomAnimation(storyboard, target);
                    break;
                case EffectType.Slide:
                    CreateSlideAnimation(storyboard, target);
                    break;
                case EffectType.Danmaku:
                    CreateDanmakuAnimation(storyboard, target);
                    break;
                case EffectType.Tornado:
                    CreateTornadoAnimation(storyboard, target);
                    break;
                case EffectType.Flip3D:
                    CreateFlip3DAnimation(storyboard, target);
                    break;
                case EffectType.Vortex:
                    CreateVortexAnimation(storyboard, target);
                    break;
                case EffectType.Blackhole:
                    CreateBlackholeAnimation(storyboard, target);
                    break;
                case EffectType.FullScreenDanmaku:
                    CreateFullScreenDanmakuAnimation(storyboard, target);
                    break;
                case EffectType.FallingLeaf:
                    CreateFallingLeafAnimation(storyboard, target);
                    break;
                case EffectType.Starry:
                    CreateStarryAnimation(storyboard, target);
                    break;
                case EffectType.FireworkSphereBurst:
                    CreateFireworkSphereBurstAnimation(storyboard, target);
                    break;
                case EffectType.FireworkRibbon:
                    CreateFireworkRibbonAnimation(storyboard, target);
                    break;
                // BouncingHop, and any EffectType value not listed here, falls through with no
                // builder, so the caller gets an empty storyboard.
                case EffectType.BouncingHop:
                    break;
            }

            return storyboard;
        }

        /// <summary>
        /// Scales from 0 up to POP_SCALE_MAX and then settles to POP_SCALE_FINAL while drifting
        /// along Y, fading only in the last fifth. With Duration = 1 s: grow 0–0.382 s, settle
        /// 0.382–1.0 s, translate 0–1.0 s, fade 0.8–1.0 s.
        /// </summary>
        private void CreatePopAnimation(Storyboard storyboard, FrameworkElement target)
        {
            var transformGroup = new TransformGroup();
            // The scale starts at 0, so the element stays invisible until the grow phase expands
            // it. The child order (scale at [0], translate at [1]) is what the property paths
            // below index into. Reordering these Add calls would point the paths at the wrong
            // transforms.
            transformGroup.Children.Add(new ScaleTransform(0, 0));
            transformGroup.Children.Add(new TranslateTransform());

            target.RenderTransform = transformGroup;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // More dynamic scaling
            var scaleAnimationX = new DoubleAnimation
            {
                From = 0,
                To = AnimationConstants.POP_SCALE_MAX,
                Duration = TimeSpan.FromSeconds(Duration * 0.382),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The Y animation mirrors X exactly so the glyph grows uniformly. A different To or
            // easing here would stretch it.
            var scaleAnimationY = new DoubleAnimation
            {
                From = 0,
                To = AnimationConstants.POP_SCALE_MAX,
                Duration = TimeSpan.FromSeconds(Duration * 0.382),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Key frame phase
            var scaleAnimationX2 = new DoubleAnimation
            {
                From = AnimationConstants.POP_SCALE_MAX,
                To = AnimationConstants.POP_SCALE_FINAL,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.382),
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            // The second phase begins at exactly the moment the first ends, and its From equals
            // the first phase's To. That way the scale continues from POP_SCALE_MAX without a
            // visible jump.
            var scaleAnimationY2 = new DoubleAnimation
            {
                From = AnimationConstants.POP_SCALE_MAX,
                To = AnimationConstants.POP_SCALE_FINAL,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.382),
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            // Set target and property
            Storyboard.SetTarget(scaleAnimationX, target);
            // The targets must be set on every animation individually, because the storyboard is
            // not attached to a named element.
            Storyboard.SetTarget(scaleAnimationY, target);
            Storyboard.SetTarget(scaleAnimationX2, target);
            Storyboard.SetTarget(scaleAnimationY2, target);

            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            Storyboard.SetTargetProperty(scaleAnimationX2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleAnimationY2, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // Upward floating animation
            var translateAnimation = new DoubleAnimation
            {
                To = AnimationConstants.POP_MOVE_DISTANCE,
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(translateAnimation, target);
            // There is no From, so the translation starts from the TranslateTransform's current Y,
            // which is 0 for the transform created above.
            Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // Opacity animation
            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.8),
                Duration = TimeSpan.FromSeconds(Duration * 0.2),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(opacityAnimation, target);
            // A plain "Opacity" path acts on the element itself, not on the transform group.
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

            // Add all animations to storyboard
            storyboard.Children.Add(scaleAnimationX);
            // All six animations run in parallel inside one storyboard; the staggered BeginTime
            // values alone produce the sequencing.
            storyboard.Children.Add(scaleAnimationY);
            storyboard.Children.Add(scaleAnimationX2);
            storyboard.Children.Add(scaleAnimationY2);
            storyboard.Children.Add(translateAnimation);
            storyboard.Children.Add(opacityAnimation);
        }

        /// <summary>
        /// Rises by FLOAT_MOVE_DISTANCE over the full Duration while swaying side to side and
        /// rocking in rotation with shrinking amplitude, and fades over the last 61.8%.
        /// </summary>
        private void CreateFloatAnimation(Storyboard storyboard, FrameworkElement target)
        {
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(new ScaleTransform(1, 1));
            transformGroup.Children.Add(new TranslateTransform());
            // Index [2] is the rotation that the rotation key frames target, and [1] carries both
            // the rise (Y) and the sway (X). The scale at [0] stays 1 here and is not animated.
            transformGroup.Children.Add(new RotateTransform());

            target.RenderTransform = transformGroup;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // Basic upward floating
            var moveUp = new DoubleAnimation
            {
                From = 0,
                To = AnimationConstants.FLOAT_MOVE_DISTANCE,
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(moveUp, target);
            Storyboard.SetTargetProperty(moveUp, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // More organic horizontal movement
            var horizontalMove = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(Duration) };

            // Use sine wave for natural swaying with varying amplitude
            int waves = AnimationConstants.FLOAT_SWINGS_MIN + Random.Next(2); // Random number of waves
            double baseAmplitude = AnimationConstants.FLOAT_SWING_MIN + Random.Next(15); // Random base amplitude

            for (int i = 0; i <= waves * 2; i++)
            {
                // The loop runs to i == waves * 2 inclusive, so progress reaches exactly 1.0 and
                // the final key frame lands at 100%. Key frames sit a quarter wave apart, so they
                // alternate 0, +peak, 0, -peak.
                double progress = i / (double)(waves * 2);
                // The (1 - progress * 0.5) factor damps the swing to half by the end. With waves =
                // 2 and baseAmplitude = 20, the values come out as 0, 17.5, 0, -12.5, 0 at 0%,
                // 25%, 50%, 75% and 100%. Sin of a whole multiple of PI is only approximately 0,
                // but it is close enough to land at the centre.
                double sineValue = Math.Sin(i * Math.PI / 2) * baseAmplitude * (1 - progress * 0.5);
                // KeyTime.FromPercent places each frame relative to the animation's Duration.
                // Linear frames give straight segments between the peaks.
                horizontalMove.KeyFrames.Add(new LinearDoubleKeyFrame(sineValue, KeyTime.FromPercent(progress)));
            }
            Storyboard.SetTarget(horizontalMove, target);
            Storyboard.SetTargetProperty(horizontalMove, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

            // Rotation animation
            var rotation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(Duration) };
            // Reusing the same waves count keeps the rotation peaks aligned in time with the sway
            // peaks. Only the amplitude gets its own random draw.
            double rotationAmplitude = AnimationConstants.FLOAT_ROTATE_MIN + Random.Next(10);
            for (int i = 0; i <= waves * 2; i++)
            {
                double progress = i / (double)(waves * 2);
                // The same damped-sine formula as the sway, applied in degrees. For example,
                // rotationAmplitude = 12 gives 0, 10.5, 0, -7.5, 0.
                double sineValue = Math.Sin(i * Math.PI / 2) * rotationAmplitude * (1 - progress * 0.5);
                rotation.KeyFrames.Add(new LinearDoubleKeyFrame(sineValue, KeyTime.FromPercent(progress)));
            }
            Storyboard.SetTarget(rotation, target);
            Storyboard.SetTargetProperty(rotation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)"));

            // Fade out toward the end
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.382),
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(fadeOut, target);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));

            storyboard.Children.Add(moveUp);
            storyboard.Children.Add(horizontalMove);
            storyboard.Children.Add(rotation);
            storyboard.Children.Add(fadeOut);
        }

        /// <summary>
        /// Grows from nothing while moving to a random horizontal offset and up by
        /// SPIRAL_MOVE_DISTANCE and spinning. All of that motion finishes within the first 61.8% of
        /// Duration.
        /// </summary>
        private void CreateSpiralAnimation(Storyboard storyboard, FrameworkElement target)
        {
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(new ScaleTransform(0, 0));
            transformGroup.Children.Add(new TranslateTransform());
            transformGroup.Children.Add(new RotateTransform());

            target.RenderTransform = transformGroup;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // More dynamic scaling
            var scaleAnimationX = new DoubleAnimation
            {
                From = 0,
                To = AnimationConstants.SPIRAL_SCALE_MAX,
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1 }
            };

            var scaleAnimationY = new DoubleAnimation
            {
                From = 0,
                To = AnimationConstants.SPIRAL_SCALE_MAX,
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1 }
            };

            // As in the other builders, the scale at [0], translate at [1] and rotate at [2] must
            // match the property-path indices used here.
            Storyboard.SetTarget(scaleAnimationX, target);
            Storyboard.SetTarget(scaleAnimationY, target);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // More organic translation
            var translateXAnimation = new DoubleAnimation
            {
                To = Math.Sin(Random.NextDouble() * 2 * Math.PI) * 100,  // Random left/right offset
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1 }
            };
            Storyboard.SetTarget(translateXAnimation, target);
            Storyboard.SetTargetProperty(translateXAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

            var translateYAnimation = new DoubleAnimation
            {
                To = AnimationConstants.SPIRAL_MOVE_DISTANCE,
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1 }
            };
            // Without From, X and Y both start from the fresh TranslateTransform's 0, so the path
            // begins at the element's laid-out position.
            Storyboard.SetTarget(translateYAnimation, target);
            Storyboard.SetTargetProperty(translateYAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // Enhanced rotation effect
            var rotateAnimation = new DoubleAnimation
            {
                To = AnimationConstants.SPIRAL_ROTATE_DEGREES,  // Two full rotations
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1 }
            };
            // Rotation turns about the element's centre because RenderTransformOrigin was set to
            // (0.5, 0.5) above.
            Storyboard.SetTarget(rotateAnimation, target);
            Storyboard.SetTargetProperty(rotateAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(RotateTransform.Angle)"));

            // Fade at the end
            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.382),
                Duration = TimeSpan.FromSeconds(Duration * 0.618),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(opacityAnimation, target);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            storyboard.Children.Add(translateXAnimation);
            storyboard.Children.Add(translateYAnimation);
            storyboard.Children.Add(rotateAnimation);
            // The storyboard's total length is the latest end time among its children, which for
            // this builder is the full Duration set by the opacity animation.
            storyboard.Children.Add(opacityAnimation);
        }
    }
}
