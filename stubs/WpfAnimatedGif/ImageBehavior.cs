// Stand-in for the WpfAnimatedGif package, which NuGet does not serve here.
// It holds only the members that src/ uses: attached AnimatedSource, AutoStart and
// RepeatBehavior on an Image. A GIF's frames are read with GifBitmapDecoder and played
// as an ObjectAnimationUsingKeyFrames on Image.Source; any other source is shown as it is.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty =
            DependencyProperty.RegisterAttached("AnimatedSource", typeof(ImageSource), typeof(ImageBehavior),
                new PropertyMetadata(null, (d, _) => Refresh(d)));

        public static readonly DependencyProperty AutoStartProperty =
            DependencyProperty.RegisterAttached("AutoStart", typeof(bool), typeof(ImageBehavior),
                new PropertyMetadata(true, (d, _) => Refresh(d)));

        public static readonly DependencyProperty RepeatBehaviorProperty =
            DependencyProperty.RegisterAttached("RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior),
                new PropertyMetadata(default(RepeatBehavior), (d, _) => Refresh(d)));

        public static ImageSource? GetAnimatedSource(Image image) => (ImageSource?)image.GetValue(AnimatedSourceProperty);
        public static void SetAnimatedSource(Image image, ImageSource? value) => image.SetValue(AnimatedSourceProperty, value);

        public static bool GetAutoStart(Image image) => (bool)image.GetValue(AutoStartProperty);
        public static void SetAutoStart(Image image, bool value) => image.SetValue(AutoStartProperty, value);

        public static RepeatBehavior GetRepeatBehavior(Image image) => (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);
        public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatBehaviorProperty, value);

        private static void Refresh(DependencyObject d)
        {
            if (d is not Image image) return;

            image.BeginAnimation(Image.SourceProperty, null);
            var source = GetAnimatedSource(image);
            image.Source = source;

            var decoder = OpenGif(source);
            if (decoder == null || decoder.Frames.Count < 2 || !GetAutoStart(image)) return;

            var animation = new ObjectAnimationUsingKeyFrames();
            var time = TimeSpan.Zero;
            foreach (var frame in decoder.Frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += FrameDelay(frame);
            }
            animation.Duration = time;
            var repeat = GetRepeatBehavior(image);
            animation.RepeatBehavior = repeat == default ? new RepeatBehavior(1) : repeat;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        private static GifBitmapDecoder? OpenGif(ImageSource? source)
        {
            try
            {
                if (source is BitmapImage { UriSource: not null } bitmap)
                {
                    var uri = bitmap.UriSource.IsAbsoluteUri ? bitmap.UriSource : new Uri(bitmap.BaseUri, bitmap.UriSource);
                    return new GifBitmapDecoder(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                if (source is BitmapImage { StreamSource: not null } streamed)
                {
                    streamed.StreamSource.Position = 0;
                    return new GifBitmapDecoder(streamed.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
            }
            catch (Exception)
            {
                // Not a GIF: the source is shown as a still image.
            }
            return null;
        }

        private static TimeSpan FrameDelay(BitmapFrame frame)
        {
            // The graphic control extension gives the delay in hundredths of a second.
            ushort delay = 0;
            try
            {
                if (frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/grctlext/Delay") is ushort value)
                    delay = value;
            }
            catch (Exception)
            {
            }
            return TimeSpan.FromMilliseconds(Math.Max(delay, (ushort)2) * 10);
        }
    }
}
