using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EmojiTyping.Core.Effects;

/// <summary>
/// Fireworks explosion effect: rise-then-burst with smooth eased motion.
/// </summary>
public partial class EmojiEffect
{
    /// <summary>
    /// Creates Firework animation: Rise (slow) → Burst (fast) → Fade
    /// </summary>
    private void CreateFireworkAnimation(Storyboard storyboard, FrameworkElement target)
    {
        // Setup initial transforms - start at normal size
        var transformGroup = new TransformGroup();
        // Children order is fixed: index 0 is the scale and index 1 the translate; the property
        // paths below address them by index and break if the order changes.
        transformGroup.Children.Add(new ScaleTransform(1.0, 1.0));  // Start at normal scale
        transformGroup.Children.Add(new TranslateTransform());  // No X/Y translation - position set on Canvas
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);  // Center origin

        // A non-positive Duration falls back to 1.5 s so every keyframe time stays positive and
        // ordered.
        var totalDuration = Duration > 0 ? Duration : 1.5;

        // Timeline: Rise phase (45%) → Burst phase (55%) - gives pause for viewing
        var riseDurationRatio = 0.45;

        // Rise and burst always sum to the total, so the last keyframes of every animation end
        // together at totalDuration.
        var riseDuration = totalDuration * riseDurationRatio;
        var burstDuration = totalDuration - riseDuration;

        const double bounceOffset = 30.0;  // Downward settle after reaching burst height

        // Rise height scales with the distance to the canvas top, so an emoji near the top rises
        // little. An unset or non-positive Top falls back to 400 so the rise is never zero or
        // negative.
        var targetTop = Canvas.GetTop(target);
        if (double.IsNaN(targetTop) || targetTop <= 0)
        {
            targetTop = 400;
        }

        // Random rise height: 61-90% of the distance to the top
        var riseHeightRatio = 0.61 + (Random.NextDouble() * 0.29);  // 61% to 90%
        // Example: Top 400 with ratio 0.75 gives a 300px rise, ending at 100px from the canvas
        // top.
        var riseHeight = targetTop * riseHeightRatio;

        // VERTICAL ANIMATION - Rise + end settle
        var verticalAnimation = new DoubleAnimationUsingKeyFrames();

        // Start position
        verticalAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));

        // Move up smoothly to burst height (decelerating)
        verticalAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            -riseHeight,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(riseDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }
        ));

        // Slight drop at end - moves down 30px
        verticalAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            -riseHeight + bounceOffset,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));
        Storyboard.SetTarget(verticalAnimation, target);
        // Moves only the render transform, so Canvas.Top keeps its original value; the burst tick
        // relies on that when computing the burst position.
        Storyboard.SetTargetProperty(verticalAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

        // HORIZONTAL ANIMATION - sinusoidal side drift
        // Random X offset to vary horizontal position (-20 to 20px from center)
        var randomXOffset = Random.Next(-20, 21);
        var horizontalAnimation = new DoubleAnimationUsingKeyFrames();
        horizontalAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));

        // Single smooth drift from center to random offset during rise phase
        horizontalAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            randomXOffset,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(riseDuration)),
            new SineEase { EasingMode = EasingMode.EaseInOut }
        ));

        horizontalAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
            randomXOffset,  // Hold position during burst and hang
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration))
        ));
        Storyboard.SetTarget(horizontalAnimation, target);
        Storyboard.SetTargetProperty(horizontalAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

        // SCALE ANIMATION - During rise: hold 1.0, During burst: dip to 0.6, pop to 2.2, shrink to 0.2
        var scaleAnimation = new DoubleAnimationUsingKeyFrames();
        // Keyframe times are fractions of the burst phase added to the rise end. Example with the
        // default 1.5 s: rise 0.675 s, burst 0.825 s, so dip at 0.7575 s, reveal at 0.88125 s,
        // shrink starts at 1.005 s.
        var burstTime = riseDuration + (burstDuration * 0.1);  // Burst moment
        var scaleRevealTime = riseDuration + (burstDuration * 0.25);  // Reveal emoji
        var shrinkStartTime = riseDuration + (burstDuration * 0.4);  // When shrinking begins after hanging

        // Rise phase: Hold full size over entire rise
        scaleAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The second frame at 1.0 keeps scale flat for the whole rise; without it the scale would
        // interpolate straight toward the 0.6 dip.
        scaleAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(riseDuration))));

        // Burst phase: Quick dip to 0.6 before the pop
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.6,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstTime)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));

        // Pop phase: Grow to 2.2 by the time shrinking begins
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            2.2,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(shrinkStartTime)),
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }  // BackEase gives slight overshoot bounce
        ));

        // Shrink: Shrink down to a small size by end
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.2,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));
        // Create scale animations for both X and Y (uniform scaling = bigger burst)
        var scaleAnimationX = new DoubleAnimationUsingKeyFrames();
        // ScaleX gets its own copy of the keyframes because a keyframe can belong to only one
        // collection; sharing them would throw when added a second time. Only Linear and Easing
        // frames are copied, which are the only kinds built above.
        foreach (DoubleKeyFrame kf in scaleAnimation.KeyFrames)
        {
            if (kf is LinearDoubleKeyFrame linear)
                scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(linear.Value, linear.KeyTime));
            else if (kf is EasingDoubleKeyFrame easing)
                scaleAnimationX.KeyFrames.Add(new EasingDoubleKeyFrame(easing.Value, easing.KeyTime, easing.EasingFunction));
        }

        Storyboard.SetTarget(scaleAnimation, target);
        Storyboard.SetTarget(scaleAnimationX, target);

        Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
        Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

        // OPACITY - Fully opaque during rise and start of burst, then fade out by end
        var opacityAnimation = new DoubleAnimationUsingKeyFrames();
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Opacity holds until 20% into the burst, after the dip at 10%, so the pop starts fully
        // visible.
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(riseDuration + (burstDuration * 0.2)))));  // Stay opaque through burst
        opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.0,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));
        Storyboard.SetTarget(opacityAnimation, target);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

        // Add animations to storyboard
        storyboard.Children.Add(verticalAnimation);
        storyboard.Children.Add(horizontalAnimation);
        storyboard.Children.Add(scaleAnimation);
        storyboard.Children.Add(scaleAnimationX);
        storyboard.Children.Add(opacityAnimation);

        // Create a timer to fire burst event at reveal time
        var burstTimer = new System.Windows.Threading.DispatcherTimer();
        // The burst event fires at the reveal time, not at the top of the rise, so listeners draw
        // particles while the emoji is already popping. The timer runs independently of the
        // storyboard, so pausing or stopping the storyboard does not delay or cancel it.
        burstTimer.Interval = TimeSpan.FromSeconds(scaleRevealTime);

        // Locals captured for the tick lambda; it runs on the dispatcher after this method
        // returns.
        var capturedTarget = target;
        var capturedEffect = this;
        var capturedRiseHeight = riseHeight;
        var capturedXOffset = randomXOffset;

        burstTimer.Tick += (s, e) =>
        {
            // Stop first so the timer is one-shot; a DispatcherTimer would otherwise keep ticking
            // every interval and raise repeated bursts.
            burstTimer.Stop();

            // Check time since last burst (~1 second cooldown)
            var now = DateTime.Now;
            // Cooldown is shared across all effects through _lastBurstTime, so typing many emojis
            // quickly yields at most one burst per second; skipped ticks do not update the
            // timestamp.
            if ((now - _lastBurstTime).TotalMilliseconds < BURST_COOLDOWN_MS)
            {
                // Too soon since last burst - skip this one
                return;
            }
            // The timestamp is updated before the size check below, so a burst skipped for a small
            // canvas still consumes the one-second window.
            _lastBurstTime = now;

            // Calculate burst position: emoji's current position (rise position)
            var currentLeft = Canvas.GetLeft(capturedTarget);
            var currentTop = Canvas.GetTop(capturedTarget);

            // Handle NaN values (emoji might not be positioned)
            if (double.IsNaN(currentLeft)) currentLeft = 0;
            if (double.IsNaN(currentTop)) currentTop = 0;

            // Check parent canvas is large enough for firework (at least 300x300)
            var parentObj = System.Windows.Media.VisualTreeHelper.GetParent(capturedTarget);
            // The size rule only applies when the direct visual parent is a Canvas; with any other
            // parent, or none, the burst is always raised.
            if (parentObj is System.Windows.Controls.Canvas parentCanvas)
            {
                if (parentCanvas.ActualWidth < 300 || parentCanvas.ActualHeight < 300)
                {
                    // Canvas too small - skip firework effect
                    return;
                }
            }

            // Burst position = emoji's position after rising, including its horizontal offset
            var burstPosition = new System.Windows.Point(currentLeft + capturedXOffset, currentTop - capturedRiseHeight);
            
            // Pick a random firework pattern for this explosion
            var patterns = Enum.GetValues(typeof(FireworkPattern));
            // Every defined pattern value is equally likely; adding a member to FireworkPattern
            // automatically includes it.
            var randomPattern = (FireworkPattern)patterns.GetValue(Random.Next(patterns.Length))!;

            // The event is raised with a null sender, so handlers must take the source from
            // SourceEffect instead.
            FireworkBurst?.Invoke(null, new FireworkBurstEventArgs
            {
                BurstPosition = burstPosition,
                ScreenPosition = capturedEffect.Position,
                Target = capturedTarget,
                SourceEffect = capturedEffect,
                Pattern = randomPattern,
                RiseHeight = capturedRiseHeight
            });
        };
        burstTimer.Start();
    }
    
    /// <summary>
    /// Creates FireworkSphere burst: Tiny at spawn → Quick burst outward in a random direction → Slow shrink and fade
    /// </summary>
    private void CreateFireworkSphereBurstAnimation(Storyboard storyboard, FrameworkElement target)
    {
        // Initial state: Tiny, no transform
        var transformGroup = new TransformGroup();
        // Starts at 0.1 to match the first scale keyframe, so nothing flashes at full size before
        // the storyboard begins.
        transformGroup.Children.Add(new ScaleTransform(0.1, 0.1));  // Start very tiny
        transformGroup.Children.Add(new TranslateTransform());  // No X/Y translation - position set on Canvas
        target.RenderTransform = transformGroup;
        target.RenderTransformOrigin = new Point(0.5, 0.5);

        // Particles default to 1.2 s, shorter than the 1.5 s firework.
        var totalDuration = Duration > 0 ? Duration : 1.2;

        // Phase 1: Quick burst outward
        var burstPhase = totalDuration * 0.3;  // 30% for burst
        var continueMotionPhase = totalDuration * 0.4;  // 40% for continued subtle motion
        // 30% remaining for slow shrink and fade

        // Burst direction: randomized angle and distance
        var burstAngle = Params.FireworkAngle;  // Random angle
        var burstDistance = Params.FireworkDistance;  // Distance determines speed

        // The angle is used in radians by Math.Cos and Math.Sin. Positive Y points down in WPF, so
        // angles between 0 and π send the particle downward.
        var burstX = Math.Cos(burstAngle) * burstDistance;
        var burstY = Math.Sin(burstAngle) * burstDistance;

        // POSITION ANIMATION - Burst then subtle motion in SAME direction (no reverse curve)
        var positionAnimationX = new DoubleAnimationUsingKeyFrames();
        positionAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Motion stays on one ray: 1.0, then 1.15, then 1.2 times the burst vector, so the
        // particle never turns back. Example: distance 100 ends 120px from the burst point.
        positionAnimationX.KeyFrames.Add(new EasingDoubleKeyFrame(
            burstX,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }
        ));
        // Continue subtle outward motion in same direction (15% more distance) during continue phase
        positionAnimationX.KeyFrames.Add(new EasingDoubleKeyFrame(
            burstX * 1.15,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase + continueMotionPhase)),
            new SineEase { EasingMode = EasingMode.EaseOut }
        ));
        // Drift slightly further until end (no reverse)
        positionAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(
            burstX * 1.2,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration))
        ));
        Storyboard.SetTarget(positionAnimationX, target);
        Storyboard.SetTargetProperty(positionAnimationX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

        var positionAnimationY = new DoubleAnimationUsingKeyFrames();
        positionAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        positionAnimationY.KeyFrames.Add(new EasingDoubleKeyFrame(
            burstY,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }
        ));
        // Continue subtle outward motion in same direction during continue phase
        positionAnimationY.KeyFrames.Add(new EasingDoubleKeyFrame(
            burstY * 1.15,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase + continueMotionPhase)),
            new SineEase { EasingMode = EasingMode.EaseOut }
        ));
        // Drift slightly further until end (no reverse)
        positionAnimationY.KeyFrames.Add(new LinearDoubleKeyFrame(
            burstY * 1.2,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration))
        ));
        Storyboard.SetTarget(positionAnimationY, target);
        Storyboard.SetTargetProperty(positionAnimationY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

        // SCALE ANIMATION - Quick swell on burst, then slowly shrink at the end
        var scaleAnimation = new DoubleAnimationUsingKeyFrames();
        scaleAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.1, KeyTime.FromTimeSpan(TimeSpan.Zero)));

        // Quick swell to 1.0 during burst
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            1.0,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase)),
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }  // Quick bounce on burst
        ));

        // Grow slightly during continue phase
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            1.1,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase + continueMotionPhase)),
            new SineEase { EasingMode = EasingMode.EaseOut }
        ));

        // Shrink down at end with fade
        scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.8,  // Shrink to 80% - still visible but smaller
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));

        // Create X and Y scale animations
        var scaleAnimationX = new DoubleAnimationUsingKeyFrames();
        // Same reason as in the firework: each keyframe needs its own copy for the ScaleX
        // animation.
        foreach (DoubleKeyFrame kf in scaleAnimation.KeyFrames)
        {
            if (kf is LinearDoubleKeyFrame linear)
                scaleAnimationX.KeyFrames.Add(new LinearDoubleKeyFrame(linear.Value, linear.KeyTime));
            else if (kf is EasingDoubleKeyFrame easing)
                scaleAnimationX.KeyFrames.Add(new EasingDoubleKeyFrame(easing.Value, easing.KeyTime, easing.EasingFunction));
        }

        Storyboard.SetTarget(scaleAnimation, target);
        Storyboard.SetTarget(scaleAnimationX, target);
        Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
        Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

        // OPACITY - Full opacity during burst and half of continue phase, then fade out
        var opacityAnimation = new DoubleAnimationUsingKeyFrames();
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Stay at full opacity through burst and first half of continue phase
        opacityAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(burstPhase + continueMotionPhase * 0.5))));
        // Fade out by end
        opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.0,
            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalDuration)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }
        ));

        Storyboard.SetTarget(opacityAnimation, target);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

        // Add all animations
        storyboard.Children.Add(positionAnimationX);
        storyboard.Children.Add(positionAnimationY);
        storyboard.Children.Add(scaleAnimation);
        storyboard.Children.Add(scaleAnimationX);
        storyboard.Children.Add(opacityAnimation);
    }
}
