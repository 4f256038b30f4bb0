/*
 * Builds the storyboard animations for one emoji in several styles: wave, fade, zoom, slide, and
 * two horizontal scrolling (danmaku) styles. Each builder replaces the target's RenderTransform
 * with a new TransformGroup and then adds DoubleAnimations to the caller's storyboard. Those
 * animations reach into the group by child index through property paths, so the order in which
 * transforms are added must match the indices used in the paths. Timings are fractions of the
 * shared Duration in seconds, and direction choices use the shared Random. The builders only fill
 * the storyboard; starting it happens elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Effects;

public partial class EmojiEffect
{
    /// <summary>
    /// Wave style: the emoji rises over the full Duration while swinging sideways and pulsing in
    /// width, then fades out over the last 38.2%.
    /// </summary>
    private void CreateWaveAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        // The ScaleTransform is child 0 and the TranslateTransform is child 1; every path below
        // depends on this order.
        transformGroup.Children.Add(new ScaleTransform(1, 1));
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        // Centres the origin so scaling grows from the middle rather than the top-left corner.
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // Y向上飘动动画
        var upAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.WAVE_MOVE_DISTANCE,
            Duration = TimeSpan.FromSeconds(Duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(upAnimation, target);
        // WPF's Y axis grows downward, so the sign of WAVE_MOVE_DISTANCE decides which way this
        // moves.
        Storyboard.SetTargetProperty(upAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

        // X方向水平摆动动画
        var horizontalAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.WAVE_SWING_RANGE,
            Duration = TimeSpan.FromSeconds(Duration * 0.4),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2.5),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        // Each leg lasts 0.4×Duration, and AutoReverse makes one cycle 0.8×Duration. Repeating 2.5
        // cycles gives 2×Duration in total. For example, Duration 2 gives 0.8s legs, 1.6s cycles
        // and 4s of swinging, outlasting the rise.
        Storyboard.SetTarget(horizontalAnimation, target);
        Storyboard.SetTargetProperty(horizontalAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

        // 缩放动画
        var scaleAnimation = new DoubleAnimation
        {
            From = 1,
            To = AnimationConstants.WAVE_SCALE_MAX,
            Duration = TimeSpan.FromSeconds(Duration * 0.5),
            AutoReverse = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(scaleAnimation, target);
        // Only ScaleX is animated, so ScaleY stays 1 and the pulse widens the emoji without
        // changing its height. With AutoReverse, the pulse takes 0.5 + 0.5 of Duration and returns
        // to 1 exactly at the end.
        Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

        // 淡出动画
        var fadeAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            BeginTime = TimeSpan.FromSeconds(Duration * 0.618),
            Duration = TimeSpan.FromSeconds(Duration * 0.382)
        };
        // The fade starts at 0.618 and lasts 0.382, so it ends exactly at Duration. Before it
        // begins, Opacity keeps its base value.
        Storyboard.SetTarget(fadeAnimation, target);
        Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(upAnimation);
        storyboard.Children.Add(horizontalAnimation);
        storyboard.Children.Add(scaleAnimation);
        storyboard.Children.Add(fadeAnimation);
    }

    /// <summary>
    /// Fade style: a plain rise with a linear fade, both spanning the full Duration.
    /// </summary>
    private void CreateFadeAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        var upAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.FADE_MOVE_DISTANCE,
            Duration = TimeSpan.FromSeconds(Duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(upAnimation, target);
        // The group holds only the TranslateTransform here, so the index is 0, unlike the other
        // styles.
        Storyboard.SetTargetProperty(upAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(TranslateTransform.Y)"));

        var fadeAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = TimeSpan.FromSeconds(Duration)
        };
        Storyboard.SetTarget(fadeAnimation, target);
        Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(upAnimation);
        storyboard.Children.Add(fadeAnimation);
    }
    
    /// <summary>
    /// Zoom style: the emoji pops from nothing to full size, rises linearly and fades during the
    /// remaining time.
    /// </summary>
    private void CreateZoomAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        // The initial scale of 0,0 keeps the element invisible until the scale animations run.
        transformGroup.Children.Add(new ScaleTransform(0, 0));
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // 缩放动画
        var scaleXAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.ZOOM_SCALE_MAX,
            Duration = TimeSpan.FromSeconds(Duration * 0.382),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
        };

        // BackEase with Amplitude 0.5 overshoots ZOOM_SCALE_MAX slightly before settling. With
        // Duration 1, the pop takes 0.382s.
        var scaleYAnimation = new DoubleAnimation
          {
            From = 0,
            To = AnimationConstants.ZOOM_SCALE_MAX,
            Duration = TimeSpan.FromSeconds(Duration * 0.382),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
        };

        // X and Y use identical timing and easing so the aspect ratio is kept throughout the pop.
        Storyboard.SetTarget(scaleXAnimation, target);
        Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
        Storyboard.SetTarget(scaleYAnimation, target);
        Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

        // 上升动画
        var upAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.ZOOM_MOVE_DISTANCE,
            Duration = TimeSpan.FromSeconds(Duration)
        };
        // No easing is set, so the rise is linear across the whole Duration.
        Storyboard.SetTarget(upAnimation, target);
        Storyboard.SetTargetProperty(upAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

        // 淡出动画
        var fadeAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            BeginTime = TimeSpan.FromSeconds(Duration * 0.382),
            Duration = TimeSpan.FromSeconds(Duration * 0.618)
        };
        // The fade begins as the pop ends (0.382) and lasts 0.618, so it finishes exactly at
        // Duration.
        Storyboard.SetTarget(fadeAnimation, target);
        Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(scaleXAnimation);
        storyboard.Children.Add(scaleYAnimation);
        storyboard.Children.Add(upAnimation);
        storyboard.Children.Add(fadeAnimation);
    }

    /// <summary>
    /// Slide style: the emoji slides in from a random side, then rises while fading in and later
    /// out.
    /// </summary>
    private void CreateSlideAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // 侧滑入场动画
        double slideDirection = Random.Next(0, 2) == 0 ? -AnimationConstants.SLIDE_START_X : AnimationConstants.SLIDE_START_X;
        // Random.Next(0, 2) returns 0 or 1 with equal odds, so about half of the emojis start at
        // -SLIDE_START_X and half at +SLIDE_START_X, both easing in to 0.
        var slideInAnimation = new DoubleAnimation
        {
            From = slideDirection,
            To = 0,
            Duration = TimeSpan.FromSeconds(Duration * 0.4),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slideInAnimation, target);
        Storyboard.SetTargetProperty(slideInAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(TranslateTransform.X)"));

        // 上升动画
        var upAnimation = new DoubleAnimation
        {
            From = 0,
            To = AnimationConstants.SLIDE_MOVE_DISTANCE,
            BeginTime = TimeSpan.FromSeconds(Duration * 0.2),
            Duration = TimeSpan.FromSeconds(Duration * 0.8),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(upAnimation, target);
        // The rise starts at 0.2 and lasts 0.8, ending at Duration. It overlaps the slide-in,
        // which ends at 0.4, so the path curves.
        Storyboard.SetTargetProperty(upAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(TranslateTransform.Y)"));

        // 淡入动画
        var fadeInAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromSeconds(Duration * 0.3)
        };

        // 淡出动画
        var fadeOutAnimation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            BeginTime = TimeSpan.FromSeconds(Duration * 0.6),
            Duration = TimeSpan.FromSeconds(Duration * 0.4)
        };

        // Both Opacity animations share one storyboard, but their windows do not overlap: fade-in
        // runs from 0 to 0.3 and fade-out from 0.6 to 1.0. Between them, the fade-in holds its
        // final value of 1, giving the sequence 0→1, hold, 1→0.
        Storyboard.SetTarget(fadeInAnimation, target);
        Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath("Opacity"));
        Storyboard.SetTarget(fadeOutAnimation, target);
        Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(slideInAnimation);
        storyboard.Children.Add(upAnimation);
        storyboard.Children.Add(fadeInAnimation);
        storyboard.Children.Add(fadeOutAnimation);
    }
    
    /// <summary>
    /// Danmaku style: the emoji scrolls horizontally in a random direction along a span centred on
    /// Position.X, moving at a constant speed.
    /// </summary>
    private void CreateDanmakuAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new ScaleTransform(1, 1));
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // 随机决定移动方向
        bool moveRightToLeft = Random.Next(2) != 0;

        // 计算移动距离
        double screenWidth = SystemParameters.VirtualScreenWidth;
        // Falls back to 1920 when the reported virtual screen width is not positive, so the
        // distance below is never zero or negative.
        if (screenWidth <= 0) screenWidth = 1920;
        double startX = Position.X;
        // The distance is screenWidth/12 multiplied by Duration, so the speed is one twelfth of
        // the screen width per second. For example, a width of 1920 and Duration 3 give 160 × 3 =
        // 480.
        double distance = (screenWidth / 6) / 2 * Duration;
        // The span is split evenly around startX. With Position.X at 500 and a distance of 480,
        // right-to-left travels from 740 to 260.
        double endX = moveRightToLeft ? startX - distance / 2 : startX + distance / 2;

        // 水平移动动画 - 完全线性运动
        var deltaX = new DoubleAnimation
        {
            From = moveRightToLeft ? startX + distance / 2 : startX - distance / 2,
            To = endX,
            Duration = TimeSpan.FromSeconds(Duration),
            EasingFunction = null // 无缓动，完全线性
        };
        Storyboard.SetTarget(deltaX, target);
        // Both From and To include Position.X itself, because the translation values are computed
        // from it.
        Storyboard.SetTargetProperty(deltaX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

        // 透明度动画：10%时间到90%时间保持1，前10%和后10%平滑变化
        var opacityAnimation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(Duration)
        };
        // The keyframes fade in over the first 10% and out over the last 10%. With Duration 3,
        // each fade lasts 0.3s.
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));   // 开始时透明度0
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.1))); // 10%时间达到透明度1
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.9))); // 90%时间保持透明度1
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));   // 结束时透明度0

        Storyboard.SetTarget(opacityAnimation, target);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(deltaX);
        storyboard.Children.Add(opacityAnimation);
    }
    
    /// <summary>
    /// Full-screen danmaku: crosses the entire virtual screen width from 150 px beyond one edge to
    /// 150 px beyond the other, regardless of Position.
    /// </summary>
    private void CreateFullScreenDanmakuAnimation(Storyboard storyboard, FrameworkElement target)
    {
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new ScaleTransform(1, 1));
        transformGroup.Children.Add(new TranslateTransform());
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // 随机决定从左到右还是从右到左
        bool leftToRight = Random.Next(2) == 0;

        // 计算全屏移动距离（完全按照弹幕逻辑计算）
        double screenWidth = SystemParameters.VirtualScreenWidth;
        if (screenWidth <= 0) screenWidth = 1920;
        // The 150 px margin on each side makes the travel width + 300. At 1920 this is 2220 px
        // covered in Duration, at a constant speed of 2220/Duration.
        double extraSpace = 150; // 让表情从屏幕外开始，确保完全消失
        double startX, endX;

        // Random.Next(2) == 0 gives even odds. This is the same chance as the danmaku style's != 0
        // test, only with the roles of the sides swapped.
        if (leftToRight)
        {
            // 从屏幕左边外面开始，向右移动
            startX = -extraSpace;
            endX = screenWidth + extraSpace;
        }
        else
        {
            // 从屏幕右边外面开始，向左移动
            startX = screenWidth + extraSpace;
            endX = -extraSpace;
        }

        // 水平移动动画 - 完全线性运动，无缓动
        var deltaX = new DoubleAnimation
        {
            From = startX,
            To = endX,
            Duration = TimeSpan.FromSeconds(Duration),
            EasingFunction = null // 完全线性，与弹幕一样
        };
        Storyboard.SetTarget(deltaX, target);
        Storyboard.SetTargetProperty(deltaX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

        // 全屏专用透明度动画：5%时间到95%时间保持1，更平滑的淡入淡出
        var opacityAnimation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(Duration)
        };
        // The fades take 5% at each end instead of 10%. With Duration 8, each fade lasts 0.4s, and
        // the emoji is still off-screen for part of that time.
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));    // 开始时透明度0
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.05))); // 5%时间达到透明度1（比弹幕更快）
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.95))); // 95%时间保持透明度1（保留最后5%时间用于淡出）
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));    // 结束时透明度0

        Storyboard.SetTarget(opacityAnimation, target);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

        storyboard.Children.Add(deltaX);
        storyboard.Children.Add(opacityAnimation);
    }
}
