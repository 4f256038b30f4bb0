/*
 * Spawns one emoji on the preview canvas and plays a two-second storyboard that tosses it
 * sideways, bounces it up and down, spins it and pulses its size before it settles. The new
 * element is added to _previewCanvas and recorded in _previewEmojiTexts, and its storyboard is
 * recorded in _currentPreviewStoryboards, so each call adds one entry to each list. The
 * null-forgiving accesses mean the canvas and both lists must already exist before the call. All
 * animations reach their transforms by index into one TransformGroup, so that group's child order
 * and the property paths must stay in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using TextBlock = Emoji.Wpf.TextBlock;

namespace EmojiTyping;

public partial class MainWindow
{
    private void CreatePhysicsPilePreviewAnimation(string emoji)
    {
        try
        {
            var emojiText = new TextBlock
            {
                Text = emoji,
                FontSize = PREVIEW_EMOJI_SIZE,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            // Centres the emoji horizontally and places it 60% of the way down the canvas; for
            // example, a canvas 200 wide with a 40-pixel emoji gives a left edge of 80.
            var startX = (_previewCanvas!.Width - PREVIEW_EMOJI_SIZE) / 2;
            var startY = _previewCanvas.Height * 0.6;
            Canvas.SetLeft(emojiText, startX);
            Canvas.SetTop(emojiText, startY);
            _previewCanvas.Children.Add(emojiText);
            _previewEmojiTexts!.Add(emojiText);

            // The children are ordered scale, rotate, translate, and the property paths below use
            // indexes [0], [1] and [2] for them. Reordering or inserting a child would retarget
            // the animations. Because RenderTransformOrigin is the centre, scale and rotation
            // happen about the emoji's middle before the offset moves it.
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, 1));
            transform.Children.Add(new RotateTransform(0));
            transform.Children.Add(new TranslateTransform(0, 0));
            emojiText.RenderTransform = transform;

            var storyboard = new Storyboard();
            var animationDuration = 2.0;

            var random = new Random();
            // The sideways drift falls in [-60, 60) pixels, and the overshoot is 30% of it. A draw
            // of 0.75 gives 30, and the bounce adds 9.
            var horizontalVelocity = (random.NextDouble() - 0.5) * 120;
            var horizontalBounce = horizontalVelocity * 0.3;
            // Gives a final tilt in [-15, 15) degrees.
            var rotationVelocity = (random.NextDouble() - 0.5) * 30;

            var xAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(animationDuration)
            };
            // X offsets are relative to the start point: the emoji drifts out by 30%, overshoots
            // to 1.3 times the drift at 50%, then eases back to half by the end. A drift of 30
            // traces 0, 30, 39, 15.
            xAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            xAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(horizontalVelocity, KeyTime.FromPercent(0.3),
                                                              new KeySpline(0.2, 0.8, 0.4, 1.0)));
            xAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(horizontalVelocity + horizontalBounce, KeyTime.FromPercent(0.5),
                                                              new KeySpline(0.4, 0.0, 0.6, 1.0)));
            xAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(horizontalVelocity * 0.5, KeyTime.FromPercent(1.0),
                                                              new KeySpline(0.4, 0.0, 0.8, 0.4)));
            Storyboard.SetTarget(xAnimation, emojiText);
            Storyboard.SetTargetProperty(xAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));

            var yAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(animationDuration)
            };
            // Y grows downward in WPF, so negative values lift the emoji. It rises 80, drops to 20
            // below its start, hops to 20 above, lands 30 below at 80%, and holds there until the
            // end.
            yAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            yAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(-80, KeyTime.FromPercent(0.25),
                                                              new KeySpline(0.2, 0.8, 0.4, 1.0)));
            yAnimation.KeyFrames.Add(
                new SplineDoubleKeyFrame(20, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            yAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(-20, KeyTime.FromPercent(0.65),
                                                              new KeySpline(0.3, 0.8, 0.5, 1.0)));
            yAnimation.KeyFrames.Add(
                new SplineDoubleKeyFrame(30, KeyTime.FromPercent(0.8), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            yAnimation.KeyFrames.Add(
                new SplineDoubleKeyFrame(30, KeyTime.FromPercent(1), new KeySpline(0.5, 0.0, 1.0, 1.0)));
            Storyboard.SetTarget(yAnimation, emojiText);
            Storyboard.SetTargetProperty(yAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));

            var rotationAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(animationDuration)
            };
            // The tilt overshoots to twice its final value and swings back to half before
            // settling. A final tilt of 10 degrees traces 0, 20, 5, 10.
            rotationAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            rotationAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(rotationVelocity * 2, KeyTime.FromPercent(0.3),
                                                                     new KeySpline(0.2, 0.8, 0.4, 1.0)));
            rotationAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(rotationVelocity * 0.5, KeyTime.FromPercent(0.6),
                                                                     new KeySpline(0.4, 0, 0.6, 1)));
            rotationAnimation.KeyFrames.Add(
                new SplineDoubleKeyFrame(rotationVelocity, KeyTime.FromPercent(1), new KeySpline(0.5, 0, 1, 1)));
            Storyboard.SetTarget(rotationAnimation, emojiText);
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(RotateTransform.Angle)"));

            var scaleAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(animationDuration)
            };
            // The size starts at 80%, pops to 110% and returns to full size by the halfway mark.
            scaleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0.8, KeyTime.FromPercent(0)));
            scaleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(1.1, KeyTime.FromPercent(PREVIEW_SHADOW_OPACITY),
                                                                  new KeySpline(0.2, 0.8, 0.4, 1.0)));
            scaleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5),
                                                                  new KeySpline(0.4, 0, 0.6, 1)));
            scaleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1)));
            Storyboard.SetTarget(scaleAnimation, emojiText);
            Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            // The clone copies every keyframe, so the same curve drives ScaleY and the emoji
            // scales evenly; only its target property is changed.
            var scaleYAnimation = scaleAnimation.Clone();
            Storyboard.SetTarget(scaleYAnimation, emojiText);
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Children.Add(rotationAnimation);
            storyboard.Children.Add(scaleAnimation);
            storyboard.Children.Add(scaleYAnimation);

            // Completed is hooked before Begin so the completion handler is in place for the
            // storyboard's whole run.
            storyboard.Completed += OnPreviewAnimationCompleted;
            _currentPreviewStoryboards!.Add(storyboard);
            storyboard.Begin();
        }
        catch (Exception)
        {
        }
    }
}
