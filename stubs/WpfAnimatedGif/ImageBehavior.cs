// Stand-in for the WpfAnimatedGif package, which NuGet does not serve here.
// It holds only the members that src/ uses: attached AnimatedSource, AutoStart and
// RepeatBehavior on an Image. A GIF's frames are read with GifBitmapDecoder, drawn at their
// offsets onto the full image as their disposal methods say, and played as an
// ObjectAnimationUsingKeyFrames on Image.Source; any other source is shown as it is.
using System;
using System.Text;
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
            int width = Query(decoder.Metadata, "/logscrdesc/Width"), height = Query(decoder.Metadata, "/logscrdesc/Height");
            var full = new Rect(0, 0, width > 0 ? width : decoder.Frames[0].PixelWidth, height > 0 ? height : decoder.Frames[0].PixelHeight);
            // What the next frame is drawn over: the previous picture, less the clip's outside.
            BitmapSource? background = null;
            Geometry clip = new RectangleGeometry(full);
            foreach (var frame in decoder.Frames)
            {
                var metadata = frame.Metadata as BitmapMetadata;
                var bounds = new Rect(Query(metadata, "/imgdesc/Left"), Query(metadata, "/imgdesc/Top"), frame.PixelWidth, frame.PixelHeight);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.PushClip(clip);
                    if (background != null) context.DrawImage(background, full);
                    context.Pop();
                    context.DrawImage(frame, bounds);
                }
                var composed = new RenderTargetBitmap((int)full.Width, (int)full.Height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(composed, KeyTime.FromTimeSpan(time)));
                time += FrameDelay(frame);

                // Disposal 2 clears the frame's area, 3 restores the picture from before the frame
                // (background and clip stay as they are), anything else keeps the frame.
                int disposal = Query(metadata, "/grctlext/Disposal");
                if (disposal == 2)
                    (background, clip) = (composed, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(bounds)));
                else if (disposal != 3)
                    (background, clip) = (composed, new RectangleGeometry(full));
            }
            animation.Duration = time;
            var repeat = GetRepeatBehavior(image);
            animation.RepeatBehavior = repeat == default ? LoopCount(decoder) : repeat;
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

        // With no repeat behaviour set, the GIF's NETSCAPE2.0 application extension gives the loop
        // count (data [3, 1, lo, hi]); 0 means forever, and without the extension it plays once.
        private static RepeatBehavior LoopCount(GifBitmapDecoder decoder)
        {
            try
            {
                if (decoder.Metadata?.GetQuery("/appext/Application") is byte[] application
                    && Encoding.ASCII.GetString(application) == "NETSCAPE2.0"
                    && decoder.Metadata.GetQuery("/appext/Data") is byte[] { Length: >= 4 } data)
                {
                    int count = data[2] | data[3] << 8;
                    return count == 0 ? RepeatBehavior.Forever : new RepeatBehavior(count);
                }
            }
            catch (Exception)
            {
            }
            return new RepeatBehavior(1);
        }

        private static int Query(BitmapMetadata? metadata, string query)
        {
            try
            {
                return metadata?.GetQuery(query) is { } value ? Convert.ToInt32(value) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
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
