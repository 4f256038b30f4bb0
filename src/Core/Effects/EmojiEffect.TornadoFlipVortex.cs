/*
 * Builds three emoji exit animations (tornado, flip and vortex) as parts of the EmojiEffect class,
 * using that class's Duration (in seconds) and Random members. Each method replaces the target's
 * RenderTransform with a new TransformGroup, then creates animations that reach into that group by
 * child index. It adds those animations to the caller's storyboard and does not start it. Keyframe
 * times are given as percentages, so every curve stretches with Duration. All animations in one
 * storyboard share the same total length, because each fade is timed to end exactly at Duration.
 */
using System;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Media;

namespace EmojiTyping.Core.Effects
{
    public partial class EmojiEffect
    {
        /// <summary>
        /// Scales the element's width through alternating, mirrored pulses that grow wider late in
        /// the run, pulses its height, rises with an easing, sways side to side with growing
        /// amplitude, and fades over the last 30%.
        /// </summary>
        private void CreateTornadoAnimation(Storyboard storyboard, FrameworkElement target)
        {
            // Child order matters: the property paths below address index 0 as the ScaleTransform
            // and index 1 as the TranslateTransform, so reordering these Add calls would retarget
            // the animations. Any transform already on the element is discarded.
            TransformGroup transformGroup = new();
            transformGroup.Children.Add(new ScaleTransform(1, 1));
            transformGroup.Children.Add(new TranslateTransform());
            target.RenderTransform = transformGroup;
            // Centers the scaling so the width flips around the middle of the emoji instead of its
            // left edge.
            target.RenderTransformOrigin = new Point(0.5, 0.5);

            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();
            scaleXAnimation.Duration = TimeSpan.FromSeconds(Duration);
            // Random.Next(2) returns 0 or 1, so cycles is 2 or 3, giving 8 or 12 quarter-turn
            // steps and 9 or 13 keyframes, counting both ends.
            int cycles = 2 + Random.Next(2);
            var keyFrameCount = cycles * 4;
            var normalizedStep = 1.0 / keyFrameCount;
            for (int i = 0; i <= keyFrameCount; i++)
            {
                double normalizedPos = i * normalizedStep;
                // Clamps tiny floating-point overshoot on the last step so KeyTime.FromPercent
                // never gets a value above 1.
                if (normalizedPos > 1) normalizedPos = 1;
                // Each step advances a quarter turn, so Cos cycles through 1, about 0, -1, about 0
                // across consecutive keyframes.
                double angle = i * Math.PI / 2;

                double tornadoFactor;
                // Width envelope: grows slowly from 0.3 to 0.48 before 60% of the run, then
                // restarts at 0.5 and grows quadratically to 2.0 at the end. With 8 frames, i=2
                // gives pos 0.25 and factor 0.375, while i=8 gives pos 1 and factor 2.0.
                if (normalizedPos < 0.6)
                 {
                    tornadoFactor = 0.3 + (normalizedPos * 0.3);
                }
                else
                {
                    var lateProgress = (normalizedPos - 0.6) / 0.4;
                    tornadoFactor = 0.5 + (lateProgress * lateProgress * 1.5);
                }
                // The 0.15 floor keeps the width from collapsing to nothing at the quarter steps,
                // where Cos is nearly zero.
                var widthProgression = (0.15 + Math.Abs(Math.Cos(angle)) * 0.85) * tornadoFactor;
                // A negative ScaleX mirrors the emoji, so even steps alternate between facing
                // forward and reversed. For example, i=2 with factor 0.375 gives -0.375.
                if (Math.Cos(angle) < 0) widthProgression = -widthProgression;

                scaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    widthProgression,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }
            Storyboard.SetTarget(scaleXAnimation, target);
            Storyboard.SetTargetProperty(scaleXAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // Height alternates between 1.1 on even steps and 0.85 on odd steps, on the same
            // keyframe times as the width.
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();
            scaleYAnimation.Duration = TimeSpan.FromSeconds(Duration);
            for (int i = 0; i <= keyFrameCount; i++)
            {
                double normalizedPos = i * normalizedStep;
                if (normalizedPos > 1) normalizedPos = 1;
                double angle = i * Math.PI / 2;

                // Similar but more moderate vertical scaling
                var verticalScale = 0.85 + 0.25 * Math.Abs(Math.Cos(angle));

                scaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    verticalScale,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }

            Storyboard.SetTarget(scaleYAnimation, target);
            Storyboard.SetTargetProperty(scaleYAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // Vertical rise, slowing towards the top
            var yAnimation = new DoubleAnimation
            {
                From = 0,
                To = -150 - Random.Next(50),
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // The rise ends between 150 and 199 pixels up (negative Y is upward). EaseOut makes it
            // fast at first and slow near the top.
            Storyboard.SetTarget(yAnimation, target);
            Storyboard.SetTargetProperty(yAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // Horizontal motion - tornado spiral effect
            var xAnimation = new DoubleAnimationUsingKeyFrames();
            xAnimation.Duration = TimeSpan.FromSeconds(Duration);
            // Base sway is 30 to 49 pixels. It is scaled by (1 + pos), so the sway reaches up to
            // double by the end.
            var xAmplitude = 30 + Random.Next(20);

            for (int i = 0; i <= keyFrameCount; i++)
            {
                double normalizedPos = i * normalizedStep;
                if (normalizedPos > 1) normalizedPos = 1;
                double angle = i * Math.PI / 2;

                // Amplitude increases over time for growing tornado effect
                double currentAmplitude = xAmplitude * (1 + normalizedPos);
                // Sin is about 0 on even steps and ±1 on odd steps, so the emoji swings right and
                // left through center. With amplitude 40 and 8 frames, i=1 gives 45 and i=3 gives
                // -55.
                double xOffset = Math.Sin(angle) * currentAmplitude;

                xAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    xOffset,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }
            Storyboard.SetTarget(xAnimation, target);
            Storyboard.SetTargetProperty(xAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

            // Fade out at the end
            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.7),
                Duration = TimeSpan.FromSeconds(Duration * 0.3)
            };
            // The fade starts at 70% of Duration and lasts the remaining 30%, so it ends together
            // with the motion.
            Storyboard.SetTarget(opacityAnimation, target);
            Storyboard.SetTargetProperty(opacityAnimation,
            new PropertyPath(UIElement.OpacityProperty));

            // The storyboard takes the five animations together; starting and stopping it is up to
            // the caller.
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(opacityAnimation);
        }
        /// <summary>
        /// Imitates a coin flip in 2D by squeezing the width to edge-on and back, with a small
        /// height dip, an upward drift, a random sideways drift, and a late fade.
        /// </summary>
        private void CreateFlip3DAnimation(Storyboard storyboard, FrameworkElement target)
        {
            // Create a RenderTransform for the 3D rotation
            var transformGroup = new TransformGroup();
            // Uses the same two-child layout as the tornado: index 0 is the scale and index 1 is
            // the translate, which the property paths rely on.
            transformGroup.Children.Add(new ScaleTransform(1, 1));
            transformGroup.Children.Add(new TranslateTransform());
            target.RenderTransform = transformGroup;
            target.RenderTransformOrigin = new Point(0.5, 0.5); // Center point of rotation

            // Create X scale animation (width variation)
            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();
            scaleXAnimation.Duration = TimeSpan.FromSeconds(Duration);
            // Gives 2 or 3 full flips. Each flip is two half-steps, so there are 5 or 7 keyframes
            // in total.
            int cycles = 2 + Random.Next(2);

            for (int i = 0; i <= cycles * 2; i++)
            {
                double normalizedPos = (double)i / (cycles * 2);
                // The absolute value keeps ScaleX between 0 and 1, so unlike the tornado and
                // vortex the emoji is never mirrored. Even steps are full width and odd steps are
                // edge-on.
                double cosValue = Math.Abs(Math.Cos(i * Math.PI / 2));
                scaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                cosValue, // Scales from 1 -> 0 (edge-on) -> 1
                KeyTime.FromPercent(normalizedPos)
                ));
            }

            Storyboard.SetTarget(scaleXAnimation, target);
            Storyboard.SetTargetProperty(scaleXAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // Create Y scale animation (subtle vertical bounce)
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();
            scaleYAnimation.Duration = TimeSpan.FromSeconds(Duration);

            // Constant vertical scale with slight bounce
            for (int i = 0; i <= cycles * 2; i++)
            {
                // Same times as the width curve, so the height dips to 0.85 exactly when the emoji
                // is edge-on.
                double normalizedPos = (double)i / (cycles * 2);
                double cosValue = Math.Abs(Math.Cos(i * Math.PI / 2));
                // Subtle bounce effect (1 -> 0.85 -> 1)
                double bounceFactor = 0.85 + 0.15 * cosValue;
                scaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    bounceFactor,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }
            Storyboard.SetTarget(scaleYAnimation, target);
            Storyboard.SetTargetProperty(scaleYAnimation,
            new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // Create upward motion (vertical)
            var yAnimation = new DoubleAnimation
            {
                From = 0,
                To = -80 - Random.Next(40), // Move upward with slight variation
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Upward travel is 80 to 119 pixels, with a cubic ease-out that slows down more than
            // the tornado's quadratic one.
            Storyboard.SetTarget(yAnimation, target);
            Storyboard.SetTargetProperty(yAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // Create slight horizontal drift (x-axis)
            var xAnimation = new DoubleAnimation
            {
                From = 0,
                To = (Random.Next(2) == 0 ? 1 : -1) * (20 + Random.Next(30)), // Randomly left or right
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(xAnimation, target);
            Storyboard.SetTargetProperty(xAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

            // Fade out at the end
            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.75),
                Duration = TimeSpan.FromSeconds(Duration * 0.25)
            };
            // The fade covers only the last quarter of Duration.
            Storyboard.SetTarget(opacityAnimation, target);
            Storyboard.SetTargetProperty(opacityAnimation,
            new PropertyPath(UIElement.OpacityProperty));

            // Add all animations to the storyboard
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(opacityAnimation);
        }
        /// <summary>
        /// Spins the emoji while it shrinks, flips its width, and spirals its position inward to
        /// the starting point, then fades out over the last 40%.
        /// </summary>
        private void CreateVortexAnimation(Storyboard storyboard, FrameworkElement target)
        {
            // Create a TransformGroup with Scale, Rotate, and Translate
            var transformGroup = new TransformGroup();

            // Add transforms
            transformGroup.Children.Add(new ScaleTransform(1, 1));
            // Three children here, so the translate sits at index 2 rather than 1, and the paths
            // below reflect that. Because the translate comes after the scale and rotate, the
            // spiral offsets are in screen space and are not turned by the spin.
            transformGroup.Children.Add(new RotateTransform());
            transformGroup.Children.Add(new TranslateTransform());

            target.RenderTransform = transformGroup;
            target.RenderTransformOrigin = new Point(0.5, 0.5); // Center point of rotation

            // Create X scale animation with keyframes (width variation)
            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();
            scaleXAnimation.Duration = TimeSpan.FromSeconds(Duration);

            // Number of rotations around the vortex (3-4)
            int rotations = 3 + Random.Next(2);
            // 3 or 4 rotations at four keyframes each gives 12 or 16 steps, plus the endpoint.
            int keyFrameCount = rotations * 4; // More keyframes for smoother motion

            for (int i = 0; i <= keyFrameCount; i++)
            {
                // Because keyFrameCount is always a multiple of 4, the last step lands on Cos = 1,
                // so the final width is +0.1, not mirrored. With 3 rotations, i=6 gives pos 0.5
                // and a width of -0.55.
                double normalizedPos = (double)i / keyFrameCount;

                // Flip width while shrinking from 1 towards 0.1 as it spins inward
                double scaleFactor = Math.Cos(i * Math.PI / 2) * (1 - normalizedPos * 0.9);

                scaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    scaleFactor,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }
            Storyboard.SetTarget(scaleXAnimation, target);
            Storyboard.SetTargetProperty(scaleXAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            // Create Y scale animation (height variation like Flip3D)
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();
            scaleYAnimation.Duration = TimeSpan.FromSeconds(Duration);

            // Scale Y steadily from 1 down to 0.1
            for (int i = 0; i <= keyFrameCount; i++)
            {
                double normalizedPos = (double)i / keyFrameCount;
                // Height drops linearly from 1 to 0.1, matching the shrinking envelope of the
                // width.
                double scaleFactor = 1 - normalizedPos * 0.9;

                scaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    scaleFactor,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }

            Storyboard.SetTarget(scaleYAnimation, target);
            Storyboard.SetTargetProperty(scaleYAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            // Create rotation animation (RotateTransform.Angle)
            var rotateAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360 * rotations, // Full rotations
                Duration = TimeSpan.FromSeconds(Duration),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Turns through 1080 or 1440 degrees. EaseIn makes the spin speed up toward the end.
            Storyboard.SetTarget(rotateAnimation, target);
            Storyboard.SetTargetProperty(rotateAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));

            // Create spiral motion (TranslateTransform) - moving inward to the center
            var translateXAnimation = new DoubleAnimationUsingKeyFrames();
            var translateYAnimation = new DoubleAnimationUsingKeyFrames();
            translateXAnimation.Duration = TimeSpan.FromSeconds(Duration);
            translateYAnimation.Duration = TimeSpan.FromSeconds(Duration);

            // Starting radius is 40 to 69 pixels, and the start angle is random in [0, 2π).
            double maxRadius = 40 + Random.Next(30); // Maximum spiral radius
            double spiralStart = Random.NextDouble() * Math.PI * 2; // Random spiral start angle

            // The spiral angle grows by exactly π/2 per keyframe (2π·rotations spread over
            // rotations·4 steps). Linear interpolation then joins four points per turn with
            // straight lines, so each turn traces a shrinking four-sided loop.
            for (int i = 0; i <= keyFrameCount; i++)
            {
                double normalizedPos = (double)i / keyFrameCount;
                // The radius reaches 0 on the last keyframe, so the emoji ends at its original
                // position.
                double radius = maxRadius * (1 - normalizedPos); // Start at full radius, shrink to the center

                // Spiral pattern based on time and rotations
                double spiralAngle = spiralStart + normalizedPos * Math.PI * 2 * rotations;

                // Calculate X and Y positions based on spiral
                double xOffset = Math.Cos(spiralAngle) * radius;
                // In WPF, positive Y points down, so increasing angles move the emoji clockwise on
                // screen.
                double yOffset = Math.Sin(spiralAngle) * radius;

                translateXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    xOffset,
                    KeyTime.FromPercent(normalizedPos)
                ));

                translateYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    yOffset,
                    KeyTime.FromPercent(normalizedPos)
                ));
            }

            Storyboard.SetTarget(translateXAnimation, target);
            Storyboard.SetTarget(translateYAnimation, target);
            // X and Y are separate animations on the same TranslateTransform, at index 2. Together
            // they produce the 2D spiral.
            Storyboard.SetTargetProperty(translateXAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));
            Storyboard.SetTargetProperty(translateYAnimation,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));

            // Fade out at the end - similar to Flip3D but starting earlier
            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                BeginTime = TimeSpan.FromSeconds(Duration * 0.6),
                Duration = TimeSpan.FromSeconds(Duration * 0.4)
            };

            // The fade starts at 60% of Duration, earlier than the other two effects, and still
            // ends at Duration.
            Storyboard.SetTarget(opacityAnimation, target);
            Storyboard.SetTargetProperty(opacityAnimation,
                new PropertyPath(UIElement.OpacityProperty));

            // Add all animations to the storyboard
            storyboard.Children.Add(scaleXAnimation);
            // The vortex adds six animations, one more than the others because of the rotation.
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Children.Add(rotateAnimation);
            storyboard.Children.Add(translateXAnimation);
            storyboard.Children.Add(translateYAnimation);
            storyboard.Children.Add(opacityAnimation);
        }
    }
}
