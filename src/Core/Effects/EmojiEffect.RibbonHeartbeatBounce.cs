/*
 * Builds three one-shot WPF storyboard effects for an emoji element: a firework ribbon burst, a
 * heartbeat pulse and a bounce. Each method replaces the target's RenderTransform with a new
 * TransformGroup whose child 0 is a ScaleTransform and child 1 is a TranslateTransform. It then
 * adds keyframe or simple animations to the caller's storyboard that reach those children through
 * indexed property paths, plus an Opacity animation. Timing scales with the Duration member, and
 * the firework also reads Params and Random. None of the methods begins the storyboard; that is
 * left to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfAnimatedGif;
using System.Security.Cryptography;
using Emoji.Wpf;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Effects
{
    public partial class EmojiEffect
    {
        /// <summary>
        /// Flings the target out along a configured angle, then lets it drift and fall on an
        /// accelerating curve. Its scale pops up from 0.1 with an overshoot while it fades in and
        /// out. Every keyframe is laid out against totalDuration, which falls back to 2.5 seconds
        /// when Duration is zero or negative.
        /// </summary>
        private void CreateFireworkRibbonAnimation(Storyboard storyboard, FrameworkElement target)
        {
            // The child order matters, because the property paths below address the scale as
            // Children[0] and the translation as Children[1]. The starting scale of 0.1 matches
            // the first scale keyframe, so the element does not jump when the storyboard starts.
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(0.1, 0.1));
            transform.Children.Add(new TranslateTransform());
            target.RenderTransform = transform;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // 未设置持续时间时使用默认值
            var totalDuration = Duration > 0 ? Duration : 2.5;

            // 烟花爆炸运动动画 - 基于指定角度
            var horizontalMotion = new DoubleAnimationUsingKeyFrames();

            // 获取配置的角度和距离
            double angleRadians = Params.FireworkAngle;
            // The angle goes straight into Math.Cos and Math.Sin, so it is taken as radians.
            double distance = Params.FireworkDistance;

            // 计算水平和垂直分量
            double horizontalSpeed = Math.Cos(angleRadians) * distance;
            // Despite their names, these are end offsets, not speeds. With angle 0 and distance
            // 100, the burst ends 100 to the right and 0 down. Because WPF's Y axis grows
            // downward, a positive sine sends the ribbon down.
            double verticalSpeed = Math.Sin(angleRadians) * distance;

            // 计算最大下落距离
            double maxFallDistance = Math.Min(Params.FireworkDistance * 1.5, 80 + Random.Next(120));

            // 在水平方向添加随机散开
            double horizontalScatter = (Random.NextDouble() - 0.5) * 40; // -20到+20的随机散开

            // The burst covers the first 20% of the timeline with a decelerating ease, for example
            // the first 0.5 s of a 2.5 s run.
            horizontalMotion.KeyFrames.Add(new LinearDoubleKeyFrame(0, TimeSpan.Zero));
            horizontalMotion.KeyFrames.Add(new EasingDoubleKeyFrame(
                horizontalSpeed,
                TimeSpan.FromSeconds(totalDuration * 0.2),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            // After the burst, the ribbon keeps drifting sideways by horizontalScatter, which lies
            // in [-20, 20). Two ribbons fired at the same angle therefore end up slightly apart.
            horizontalMotion.KeyFrames.Add(new EasingDoubleKeyFrame(
                horizontalSpeed + horizontalScatter,
                TimeSpan.FromSeconds(totalDuration),
                new SineEase { EasingMode = EasingMode.EaseInOut })); // 持续水平漂移

            // 垂直爆炸+重力下落运动
            var verticalMotion = new DoubleAnimationUsingKeyFrames();
            verticalMotion.KeyFrames.Add(new LinearDoubleKeyFrame(0, TimeSpan.Zero));
            verticalMotion.KeyFrames.Add(new EasingDoubleKeyFrame(
                verticalSpeed,
                TimeSpan.FromSeconds(totalDuration * 0.2),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            // Holding Y for 0.1 s after the burst gives a short pause at the apex before the fall
            // begins.
            verticalMotion.KeyFrames.Add(new LinearDoubleKeyFrame(verticalSpeed, TimeSpan.FromSeconds(totalDuration * 0.2 + 0.1)));
            // The ease-in curve imitates gravity over the rest of the run. maxFallDistance is the
            // smaller of 1.5 × distance and 80 plus Random.Next(120), which is 80 to 199. With a
            // distance of 100 the ribbon falls between 80 and 150 below its burst point.
            verticalMotion.KeyFrames.Add(new EasingDoubleKeyFrame(
                verticalSpeed + maxFallDistance,
                TimeSpan.FromSeconds(totalDuration),
                new QuadraticEase { EasingMode = EasingMode.EaseIn })); // 重力加速度

            // 绑定水平和垂直运动
            Storyboard.SetTarget(horizontalMotion, target);
            Storyboard.SetTarget(verticalMotion, target);
            // Index 1 is the TranslateTransform added second above.
            Storyboard.SetTargetProperty(horizontalMotion,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));
            Storyboard.SetTargetProperty(verticalMotion,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // 扭曲效果 - 垂直方向扭曲
            var verticalDistortion = new DoubleAnimationUsingKeyFrames();
            verticalDistortion.KeyFrames.Add(new LinearDoubleKeyFrame(0.1, TimeSpan.Zero));
            // A BackEase with amplitude 0.3 briefly overshoots past 1.0 before settling, giving an
            // elastic pop at the moment of the burst. After that the scale shrinks linearly to
            // 0.85 by the end.
            verticalDistortion.KeyFrames.Add(new EasingDoubleKeyFrame(
                1.0,
                TimeSpan.FromSeconds(totalDuration * 0.2),
                new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 })); // 爆炸瞬间的扭曲弹性
            verticalDistortion.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, TimeSpan.FromSeconds(totalDuration))); // 垂直方向轻微收缩

            // 水平方向缩放，与垂直方向一致
            var horizontalDistortion = new DoubleAnimationUsingKeyFrames();
            // ScaleX is built by copying each ScaleY keyframe, so both axes stay equal throughout.
            // Only the linear and easing keyframe types are handled, and those are the only two
            // kinds added above. The same easing function objects are passed to the copies.
            foreach (var keyFrame in verticalDistortion.KeyFrames)
            {
                if (keyFrame is LinearDoubleKeyFrame linearKeyFrame)
                {
                    horizontalDistortion.KeyFrames.Add(new LinearDoubleKeyFrame(linearKeyFrame.Value, linearKeyFrame.KeyTime));
                }
                else if (keyFrame is EasingDoubleKeyFrame easingKeyFrame)
                {
                    horizontalDistortion.KeyFrames.Add(new EasingDoubleKeyFrame(easingKeyFrame.Value, easingKeyFrame.KeyTime, easingKeyFrame.EasingFunction));
                }
            }

            // 绑定垂直和水平扭曲效果
            Storyboard.SetTarget(verticalDistortion, target);
            Storyboard.SetTarget(horizontalDistortion, target);
            // Index 0 is the ScaleTransform, so these two animations drive the uniform pop and
            // shrink.
            Storyboard.SetTargetProperty(verticalDistortion,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            Storyboard.SetTargetProperty(horizontalDistortion,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // 透明度动画
            var opacity = new DoubleAnimationUsingKeyFrames();
            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, TimeSpan.Zero));
            // The element fades in by 10% of the run (0.25 s of 2.5 s) and holds full opacity
            // until the halfway mark. It then fades out on an accelerating curve that ends exactly
            // at totalDuration.
            opacity.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, TimeSpan.FromSeconds(totalDuration * 0.2 * 0.5), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            opacity.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromSeconds(totalDuration * 0.5)));
            opacity.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, TimeSpan.FromSeconds(totalDuration), new QuadraticEase { EasingMode = EasingMode.EaseIn }));

            Storyboard.SetTarget(opacity, target);
            Storyboard.SetTargetProperty(opacity, new PropertyPath("Opacity"));

            // The five animations run in parallel, since none sets a BeginTime.
            storyboard.Children.Add(horizontalMotion);
            storyboard.Children.Add(verticalMotion);
            storyboard.Children.Add(verticalDistortion);
            storyboard.Children.Add(horizontalDistortion);
            storyboard.Children.Add(opacity);
        }

        /// <summary>
        /// Pulses the target twice to HEARTBEAT_SCALE_MAX while floating it upward, then fades it
        /// out. Unlike the firework, this method uses Duration with no fallback, and its keyframe
        /// times run to 1.2 × Duration.
        /// </summary>
        private void CreateHeartbeatAnimation(Storyboard storyboard, FrameworkElement target)
        {
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, 1));
            transform.Children.Add(new TranslateTransform());
            target.RenderTransform = transform;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // 缩放动画 - Y轴
            var scaleAnimationY = new DoubleAnimationUsingKeyFrames();
            // Key times step by Duration × 300 ms, truncated to whole milliseconds. For a Duration
            // of 2 they are 0, 600, 1200, 1800 and 2400 ms, with peaks at 600 and 1800 ms.
            scaleAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds(0)));
            scaleAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.HEARTBEAT_SCALE_MAX, TimeSpan.FromMilliseconds((long)(Duration * 300))));
            scaleAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds((long)(Duration * 600))));
            scaleAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.HEARTBEAT_SCALE_MAX, TimeSpan.FromMilliseconds((long)(Duration * 900))));
            scaleAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds((long)(Duration * 1200))));

            // 缩放动画 - X轴
            var scaleAnimationX = new DoubleAnimationUsingKeyFrames();
            // X mirrors Y frame for frame, so the pulse stays uniform.
            scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds(0)));
            scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.HEARTBEAT_SCALE_MAX, TimeSpan.FromMilliseconds((long)(Duration * 300))));
            scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds((long)(Duration * 600))));
            scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.HEARTBEAT_SCALE_MAX, TimeSpan.FromMilliseconds((long)(Duration * 900))));
            scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, TimeSpan.FromMilliseconds((long)(Duration * 1200))));

            Storyboard.SetTarget(scaleAnimationY, target);
            Storyboard.SetTarget(scaleAnimationX, target);
            Storyboard.SetTargetProperty(scaleAnimationY,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            Storyboard.SetTargetProperty(scaleAnimationX,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // 上浮动画
            var floatAnimation = new DoubleAnimationUsingKeyFrames();
            // Negative Y moves the element up. It climbs 20 per step to -60 at 0.9 × Duration,
            // then ends at HEARTBEAT_MOVE_DISTANCE.
            floatAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, TimeSpan.FromMilliseconds(0)));
            floatAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-20, TimeSpan.FromMilliseconds((long)(Duration * 300))));
            floatAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-40, TimeSpan.FromMilliseconds((long)(Duration * 600))));
            floatAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-60, TimeSpan.FromMilliseconds((long)(Duration * 900))));
            floatAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.HEARTBEAT_MOVE_DISTANCE, TimeSpan.FromMilliseconds((long)(Duration * 1200))));

            Storyboard.SetTarget(floatAnimation, target);
            Storyboard.SetTargetProperty(floatAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // 透明度动画
            var opacity = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.8),
                Duration = TimeSpan.FromSeconds(Duration * 0.2),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // The fade starts at 0.8 × Duration and lasts 0.2 × Duration, so it is complete at
            // Duration. The scale and float keyframes, however, run on to 1.2 × Duration. The
            // CubicEase in keeps the element mostly visible during the early part of the fade.
            Storyboard.SetTarget(opacity, target);
            Storyboard.SetTargetProperty(opacity, new PropertyPath("Opacity"));

            storyboard.Children.Add(scaleAnimationY);
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(floatAnimation);
            storyboard.Children.Add(opacity);
        }

        /// <summary>
        /// Moves the target along Y in eased bounce segments, stretches it horizontally in repeated
        /// cycles and fades it over the last 38.2% of Duration.
        /// </summary>
        private void CreateBounceAnimation(Storyboard storyboard, FrameworkElement target)
        {
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, 1));
            transform.Children.Add(new TranslateTransform());
            target.RenderTransform = transform;
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            // 弹跳动画
            var bounceAnimation = new DoubleAnimationUsingKeyFrames();
            // This frame has no easing function and a zero key time, so it only pins the start
            // value at 0.
            bounceAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
                0, TimeSpan.FromMilliseconds(0)));
            // Each BounceEase shapes the segment leading into its own keyframe. The first segment
            // bounces twice from 0 to BOUNCE_MOVE_1 over 0.3 × Duration. The second bounces once
            // to BOUNCE_MOVE_2 by 0.7 × Duration, and a linear step then settles at
            // BOUNCE_MOVE_FINAL at Duration.
            bounceAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
                AnimationConstants.BOUNCE_MOVE_1,
                TimeSpan.FromMilliseconds((long)(Duration * 300)),
                new BounceEase { Bounces = 2, EasingMode = EasingMode.EaseOut }));
            bounceAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
                AnimationConstants.BOUNCE_MOVE_2,
                TimeSpan.FromMilliseconds((long)(Duration * 700)),
                new BounceEase { Bounces = 1, EasingMode = EasingMode.EaseOut }));
            bounceAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(AnimationConstants.BOUNCE_MOVE_FINAL, TimeSpan.FromMilliseconds((long)(Duration * 1000))));

            Storyboard.SetTarget(bounceAnimation, target);
            Storyboard.SetTargetProperty(bounceAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // 缩放动画
            var scaleAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = AnimationConstants.BOUNCE_SCALE_MAX,
                Duration = TimeSpan.FromSeconds(Duration * 0.3),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };

            // Only ScaleX is animated and ScaleY stays at 1, so the emoji widens and narrows
            // rather than growing evenly. AutoReverse makes one iteration 0.3 × Duration out and
            // 0.3 back. RepeatBehavior(2) runs two iterations, so the scale cycle lasts 1.2 ×
            // Duration.
            Storyboard.SetTarget(scaleAnimation, target);
            Storyboard.SetTargetProperty(scaleAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // 透明度动画
            var opacity = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.618),
                Duration = TimeSpan.FromSeconds(Duration * 0.382)
            };

            // The linear fade starts at 0.618 × Duration and lasts 0.382 × Duration. The two
            // fractions sum to 1, so it ends exactly at Duration, for example running from 1.236 s
            // to 2 s when Duration is 2.
            Storyboard.SetTarget(opacity, target);
            Storyboard.SetTargetProperty(opacity, new PropertyPath("Opacity"));

            // All three animations start together when the storyboard begins, since none of them
            // sets a BeginTime.
            storyboard.Children.Add(bounceAnimation);
            storyboard.Children.Add(scaleAnimation);
            storyboard.Children.Add(opacity);
        }
    }
}
