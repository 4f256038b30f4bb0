/*
 * Turns image file paths into WPF Image content through attached properties, choosing a decode
 * route by file extension. SVG is rasterized with Skia. WebP is decoded with Skia and, when it has
 * several frames, animated by a timer controller attached to the Image. GIF is either animated
 * through WpfAnimatedGif or shown as a small still, and other formats go through BitmapImage.
 * Setting SourcePath drives every load, and StaticMode is read at that moment. A process-wide
 * thumbnail cache keyed by path is shared by the preload, lookup and static-mode loads, and its
 * frozen entries can be used from any thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfAnimatedGif;
using Svg.Skia;
using SkiaSharp;

namespace EmojiTyping.Core.Helpers
{
    public static class AnimatedImageHelper
    {
        /// <summary>
        /// Keys are path strings compared exactly, so two spellings of one file get separate
        /// entries, and entries stay until ClearThumbnailCache. Two threads preloading the same
        /// path can both decode it, and the last write is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapSource> _thumbnailCache = new ConcurrentDictionary<string, BitmapSource>();
        
        /// <summary>
        /// Each change to a non-empty string clears the Image and reloads it. Setting null or an
        /// empty string leaves the current picture in place.
        /// </summary>
        public static readonly DependencyProperty SourcePathProperty =
            DependencyProperty.RegisterAttached("SourcePath", typeof(string), typeof(AnimatedImageHelper),
                new PropertyMetadata(null, OnSourcePathChanged));

        /// <summary>
        /// Has no change callback and is read only when SourcePath changes, so it must be set
        /// before SourcePath, or SourcePath set again, to take effect.
        /// </summary>
        public static readonly DependencyProperty StaticModeProperty =
            DependencyProperty.RegisterAttached("StaticMode", typeof(bool), typeof(AnimatedImageHelper),
                new PropertyMetadata(false));

        /// <summary>
        /// Holds the running animation controller for an Image so the next SourcePath change can
        /// find it and dispose it before loading something else.
        /// </summary>
        private static readonly DependencyProperty WebPControllerProperty =
            DependencyProperty.RegisterAttached("WebPController", typeof(WebPAnimationController), typeof(AnimatedImageHelper), new PropertyMetadata(null));

        /// <summary>
        /// Plays an animated WebP by decoding one frame per DispatcherTimer tick and replacing
        /// Image.Source. It holds its codec open until disposed or the Image is unloaded, and
        /// reopens it when the Image is loaded again.
        /// </summary>
        private class WebPAnimationController : IDisposable
        {
            private readonly Image _image;
            private readonly string _filePath;
            /// <summary>
            /// Used only to wrap the frame index: with 3 frames the ticks decode frames 0, 1, 2, 0
            /// and so on.
            /// </summary>
            private readonly int _frameCount;
            private readonly DispatcherTimer _timer;
            /// <summary>
            /// Null while the Image is unloaded, after Dispose, or when the file could not be
            /// opened; every use checks for null first.
            /// </summary>
            private SKCodec _codec;
            private int _currentFrame;
            private bool _disposed;

            public WebPAnimationController(Image image, string filePath, int frameCount)
            {
                _image = image;
                _filePath = filePath;
                _frameCount = frameCount;
                _currentFrame = 0;
                
                // Opened right away so Start can run before the Image is loaded. If the file
                // cannot be opened the codec stays null and Start does nothing.
                _codec = SKCodec.Create(filePath);
                
                // At 33 ms the timer ticks about 30 times per second and shows one frame per tick
                // at this fixed rate.
                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(33)
                };
                _timer.Tick += OnTimerTick;
                // A running timer keeps the Image and its window referenced, so unloading stops it
                // and closes the codec; loading again reopens the file and plays on.
                _image.Loaded += OnImageLoaded;
                _image.Unloaded += OnImageUnloaded;
            }

            private void OnImageLoaded(object sender, RoutedEventArgs e)
            {
                // On the first Loaded the codec is still open from the constructor, so this path
                // only reopens it after an Unloaded. After Dispose it never restarts.
                if (_disposed || _codec != null) return;
                _codec = SKCodec.Create(_filePath);
                Start();
            }

            private void OnImageUnloaded(object sender, RoutedEventArgs e)
            {
                _timer.Stop();
                _codec?.Dispose();
                _codec = null;
            }

            public void Start()
            {
                if (!_disposed && _codec != null)
                {
                    _timer.Start();
                }
            }

            private void OnTimerTick(object? sender, EventArgs e)
            {
                if (_disposed || _codec == null) return;

                try
                {
                    // Builds a fresh bitmap each tick with the codec's own size, color type and
                    // alpha type, so it matches what GetPixels writes.
                    var imageInfo = new SKImageInfo(_codec.Info.Width, _codec.Info.Height, _codec.Info.ColorType, _codec.Info.AlphaType);
                    using var skBitmap = new SKBitmap(imageInfo);
                    
                    // Selects which frame of the animation the codec decodes.
                    var options = new SKCodecOptions(_currentFrame);
                    
                    var pixelsPtr = skBitmap.GetPixels();
                    var result = _codec.GetPixels(imageInfo, pixelsPtr, options);
                    
                    // When a decode fails the previous frame stays on screen, but the index still
                    // advances below, so that frame is skipped.
                    if (result == SKCodecResult.Success)
                    {
                        var source = ConvertSkBitmapToBitmapSource(skBitmap);
                        if (source != null)
                        {
                            _image.Source = source;
                        }
                    }
                    
                    // An exception thrown earlier in this block skips this advance, so the same
                    // frame is tried again on the next tick.
                    _currentFrame = (_currentFrame + 1) % _frameCount;
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                // Repeated calls return here. Detaching the handlers keeps a later Loaded from
                // reopening the codec.
                if (_disposed) return;
                _disposed = true;
                _image.Loaded -= OnImageLoaded;
                _image.Unloaded -= OnImageUnloaded;
                _timer?.Stop();
                _codec?.Dispose();
                _codec = null;
            }
        }
        
        /// <summary>
        /// Builds and caches a thumbnail about 128 pixels wide for one path. An already cached path
        /// returns at once. Any failure is swallowed and caches nothing, so a later call tries
        /// again.
        /// </summary>
        public static void PreloadThumbnail(string path)
        {
            if (string.IsNullOrEmpty(path) || _thumbnailCache.ContainsKey(path))
                return;
                
            try
            {
                // The extension match ignores case. Anything that is not SVG or WebP, GIF
                // included, is decoded through BitmapImage.
                var ext = Path.GetExtension(path).ToLowerInvariant();
                BitmapSource? thumbnail = null;
                
                if (ext == ".svg")
                {
                    thumbnail = LoadSvgThumbnail(path);
                }
                else if (ext == ".webp")
                {
                    thumbnail = LoadWebPThumbnail(path);
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    
                    double dpiScale = 1.0; 
                    // Reads the DPI scale from the main window on the UI thread, since preloads also
                    // run on worker threads; with no window or no presentation source yet, the
                    // scale stays at 1.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                        if (source?.CompositionTarget != null)
                        {
                            // TransformFromDevice maps device pixels to device-independent units,
                            // so a unit vector shrinks by the scale factor. At 150% it becomes
                            // 0.667 long and dpiScale becomes 1.5.
                            dpiScale = 1.0 / source.CompositionTarget.TransformFromDevice.Transform(new Vector(1, 0)).Length;
                        }
                    });
                    
                    // At 150% this gives 192 pixels. Only the width is set, so the height follows
                    // the file's aspect ratio.
                    int targetSize = (int)(128 * dpiScale);
                    bitmap.DecodePixelWidth = targetSize;
                    bitmap.EndInit();
                    // Freezing lets the bitmap sit in the shared cache and be used on any thread.
                    bitmap.Freeze();
                    thumbnail = bitmap;
                }
                
                if (thumbnail != null)
                {
                    _thumbnailCache[path] = thumbnail;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rasterizes into a transparent 128 by 128 square, scaled to fit and anchored at the
        /// top-left corner rather than centered. A 256 by 128 drawing gets scale 0.5 and fills the
        /// top 128 by 64 pixels. Returns null when the file yields no picture.
        /// </summary>
        private static BitmapSource? LoadSvgThumbnail(string path)
        {
            using var svg = new SKSvg();
            svg.Load(path);
            if (svg.Picture == null) return null;
            
            var bounds = svg.Picture.CullRect;
            
            int targetSize = 128;
            using var skBitmap = new SKBitmap(targetSize, targetSize, false);
            using var canvas = new SKCanvas(skBitmap);
            canvas.Clear(SKColors.Transparent);
            
            float scale = Math.Min(targetSize / bounds.Width, targetSize / bounds.Height);
            canvas.Scale(scale);
            // The translation is given in the scaled space, so the cull rect's top-left corner
            // lands on the bitmap's origin.
            canvas.Translate(-bounds.Left, -bounds.Top);

            canvas.DrawPicture(svg.Picture);
            
            using var image = SKImage.FromBitmap(skBitmap);
            // The bitmap is encoded to PNG in memory because BitmapImage reads encoded image
            // streams, not Skia pixel buffers.
            using var data = image.Encode(SKEncodedImageFormat.Png, 80);
            using var stream = new MemoryStream();
            data.SaveTo(stream);
            stream.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
        
        /// <summary>
        /// Decodes the first frame straight into a target 128 pixels wide (or the file's own width
        /// when narrower) that keeps the aspect ratio, which relies on the codec scaling down to
        /// that size; a failed decode caches nothing.
        /// </summary>
        private static BitmapSource? LoadWebPThumbnail(string path)
        {
            using var codec = SKCodec.Create(path);
            if (codec == null) return null;
            
            int targetSize = Math.Min(128, codec.Info.Width);
            // A 512 by 256 file gives 128 by 64, and a 64 by 64 file stays 64 by 64. Math.Max
            // keeps the height at 1 or more for very wide images.
            var imageInfo = new SKImageInfo(targetSize, Math.Max(1, codec.Info.Height * targetSize / codec.Info.Width));
            using var skBitmap = new SKBitmap(imageInfo);
            
            if (codec.GetPixels(imageInfo, skBitmap.GetPixels()) != SKCodecResult.Success) return null;
            
            using var image = SKImage.FromBitmap(skBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 80);
            using var stream = new MemoryStream();
            data.SaveTo(stream);
            stream.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// A cache miss is filled synchronously on the calling thread through PreloadThumbnail.
        /// Returns null when the path is empty or the preload produced no image.
        /// </summary>
        public static BitmapSource? GetThumbnail(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
                
            if (_thumbnailCache.TryGetValue(path, out var cached))
                return cached;
                
            PreloadThumbnail(path);
            _thumbnailCache.TryGetValue(path, out cached);
            return cached;
        }
        
        /// <summary>
        /// This only drops the references held by the cache; an Image already showing a cached
        /// bitmap keeps it.
        /// </summary>
        public static void ClearThumbnailCache()
        {
            _thumbnailCache.Clear();
        }

        public static (int count, long estimatedBytes) GetCacheStats()
        {
            int count = _thumbnailCache.Count;
            // A flat 30 per entry, so 100 entries report 3000.
            long estimatedBytes = count * 30;
            return (count, estimatedBytes);
        }
        
        public static bool GetStaticMode(DependencyObject obj) => (bool)obj.GetValue(StaticModeProperty);
        public static void SetStaticMode(DependencyObject obj, bool value) => obj.SetValue(StaticModeProperty, value);

        public static string GetSourcePath(DependencyObject obj) => (string)obj.GetValue(SourcePathProperty);
        public static void SetSourcePath(DependencyObject obj, string value) => obj.SetValue(SourcePathProperty, value);

        private static void OnSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on Image targets receiving a string value.
            if (d is Image image && e.NewValue is string path)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        // Cleanup previous
                        ImageBehavior.SetAnimatedSource(image, null);
                        image.Source = null;
                        
                        // Disposing the old controller stops its timer, which would otherwise keep
                        // writing frames over the new picture.
                        if (image.GetValue(WebPControllerProperty) is WebPAnimationController existing)
                        {
                            existing.Dispose();
                            image.SetValue(WebPControllerProperty, null);
                        }

                        var ext = Path.GetExtension(path).ToLowerInvariant();
                        
                        if (ext == ".webp")
                        {
                            LoadWebPImage(image, path);
                        }
                        else if (ext == ".svg")
                        {
                            LoadSvgImage(image, path);
                        }
                        else if (ext == ".gif")
                        {
                            // A static GIF shows its first frame at thumbnail size. The cache is
                            // the same one PreloadThumbnail fills, so a preloaded GIF needs no
                            // decode here.
                            if (GetStaticMode(image))
                            {
                                if (_thumbnailCache.TryGetValue(path, out var thumb))
                                {
                                    image.Source = thumb;
                                }
                                else
                                {
                                    var bitmap = new BitmapImage();
                                    bitmap.BeginInit();
                                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                    
                                    double dpiScale = 1.0;
                                    // Unlike PreloadThumbnail, this branch reads the main window
                                    // directly, without Dispatcher.Invoke.
                                    var dpSource = PresentationSource.FromVisual(Application.Current.MainWindow);
                                    if (dpSource?.CompositionTarget != null)
                                    {
                                        dpiScale = 1.0 / dpSource.CompositionTarget.TransformFromDevice.Transform(new Vector(1, 0)).Length;
                                    }
                                    
                                    int targetSize = (int)(128 * dpiScale);
                                    bitmap.DecodePixelWidth = targetSize;
                                    bitmap.EndInit();
                                    bitmap.Freeze();
                                    
                                    _thumbnailCache[path] = bitmap;
                                    image.Source = bitmap;
                                }
                            }
                            else
                            {
                                // The animated bitmap is neither frozen nor cached. It is decoded
                                // at full size and handed to WpfAnimatedGif, which starts it at
                                // once and loops it forever.
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                
                                bitmap.EndInit();
                                ImageBehavior.SetAnimatedSource(image, bitmap);
                                ImageBehavior.SetAutoStart(image, true);
                                ImageBehavior.SetRepeatBehavior(image, System.Windows.Media.Animation.RepeatBehavior.Forever);
                            }
                        }
                        else
                        {
                            // In static mode a cached thumbnail is used first. Otherwise the
                            // decode size comes from the first matching rule below, and only
                            // static-mode results are cached.
                            bool isStatic = GetStaticMode(image);
                            BitmapSource? bitmapSource = null;
                            bool loaded = false;
                            
                            if (isStatic && _thumbnailCache.TryGetValue(path, out var thumb))
                            {
                                bitmapSource = thumb;
                                loaded = true;
                            }

                            if (!loaded)
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                
                                if (isStatic)
                                {
                                    double dpiScale = 1.0;
                                    var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                                    if (source?.CompositionTarget != null)
                                    {
                                        dpiScale = 1.0 / source.CompositionTarget.TransformFromDevice.Transform(new Vector(1, 0)).Length;
                                    }
                                    
                                    int size = (int)(128 * dpiScale);
                                    bitmap.DecodePixelWidth = size;
                                }
                                else if (image.Width > 0 && image.Width < 1000)
                                {
                                    double dpiScale = 1.0;
                                    var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                                    if (source?.CompositionTarget != null)
                                    {
                                        dpiScale = 1.0 / source.CompositionTarget.TransformFromDevice.Transform(new Vector(1, 0)).Length;
                                    }
                                    int size = (int)(image.Width * 2 * dpiScale);
                                    bitmap.DecodePixelWidth = size;
                                }
                                else if (image.Height > 0 && image.Height < 1000)
                                {
                                    double dpiScale = 1.0;
                                    var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                                    if (source?.CompositionTarget != null)
                                    {
                                        // The Height rule measures with a vertical unit vector,
                                        // which gives the same factor as the width rule under
                                        // uniform scaling.
                                        dpiScale = 1.0 / source.CompositionTarget.TransformFromDevice.Transform(new Vector(0, 1)).Length;
                                    }
                                    int size = (int)(image.Height * 2 * dpiScale);
                                    bitmap.DecodePixelHeight = size;
                                }
                                
                                // If no rule set a decode size, neither dimension was between 0
                                // and 1000, and the file decodes at full resolution.
                                bitmap.EndInit();
                                bitmap.Freeze();
                                
                                if (isStatic)
                                {
                                    _thumbnailCache[path] = bitmap;
                                }
                                bitmapSource = bitmap;
                                loaded = true;
                            }
                            
                            image.Source = bitmapSource;
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Rasterizes at the drawing's own cull rect size, truncated to whole pixels, or 100 by 100
        /// when the rect is empty. A failure leaves the Image blank, since the caller cleared it
        /// first.
        /// </summary>
        private static void LoadSvgImage(Image image, string path)
        {
            try
            {
                // Skia backend
                using var svg = new SKSvg();
                svg.Load(path);
                
                if (svg.Picture != null)
                {
                    var bounds = svg.Picture.CullRect;
                    float width = bounds.Width;
                    float height = bounds.Height;
                    
                    if (width <= 0 || height <= 0)
                    {
                        width = 100; 
                        height = 100;
                    }

                    var bitmapSource = ConvertSvgToBitmap(svg.Picture, (int)width, (int)height);
                    if (bitmapSource != null)
                    {
                        image.Source = bitmapSource;
                    }
                }
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// Fits the picture inside width by height, keeping its aspect ratio and centering it. A
        /// 200 by 100 picture drawn into 100 by 100 gets scale 0.5, fills 100 by 50, and is moved
        /// down 25 pixels.
        /// </summary>
        private static BitmapSource? ConvertSvgToBitmap(SKPicture picture, int width, int height)
        {
            try
            {
                if (picture == null) return null;

                using var skBitmap = new SKBitmap(width, height, false);
                using var canvas = new SKCanvas(skBitmap);
                
                canvas.Clear(SKColors.Transparent);
                
                var bounds = picture.CullRect;
                float srcWidth = bounds.Width;
                float srcHeight = bounds.Height;
                
                float scaleX = width / srcWidth;
                float scaleY = height / srcHeight;
                float scale = Math.Min(scaleX, scaleY);
                
                var matrix = SKMatrix.CreateScale(scale, scale);
                float scaledWidth = srcWidth * scale;
                float scaledHeight = srcHeight * scale;
                float translateX = (width - scaledWidth) / 2f;
                float translateY = (height - scaledHeight) / 2f;
                
                // PostConcat applies the translation after the scale, so the cull rect's origin
                // offset is multiplied by the scale before it is subtracted.
                matrix = matrix.PostConcat(SKMatrix.CreateTranslation(
                    translateX - bounds.Left * scale,
                    translateY - bounds.Top * scale
                ));
                
                canvas.SetMatrix(matrix);
                canvas.DrawPicture(picture);
                
                // Pushes any pending drawing into the bitmap before it is read back.
                canvas.Flush();
                
                using var image = SKImage.FromBitmap(skBitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                using var stream = new MemoryStream();
                data.SaveTo(stream);
                stream.Position = 0;
                
                var bitmapSource = new BitmapImage();
                bitmapSource.BeginInit();
                bitmapSource.CacheOption = BitmapCacheOption.OnLoad;
                bitmapSource.StreamSource = stream;
                bitmapSource.EndInit();
                bitmapSource.Freeze();
                return bitmapSource;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// The codec here is opened only to count frames and is disposed when the method returns.
        /// An animated file gets a controller that opens its own codec and is stored on the Image,
        /// so the next source change can dispose it.
        /// </summary>
        private static void LoadWebPImage(Image image, string path)
        {
            try
            {
                // Skia backend
                using var codec = SKCodec.Create(path);
                if (codec == null) return;
                
                if (codec.FrameCount > 1)
                {
                    var controller = new WebPAnimationController(image, path, codec.FrameCount);
                    image.SetValue(WebPControllerProperty, controller);
                    controller.Start();
                }
                else
                {
                    // A single-frame file is decoded in full, with no scaling.
                    using var skBitmap = SKBitmap.Decode(path);
                    if (skBitmap != null)
                    {
                        var bitmapSource = ConvertSkBitmapToBitmapSource(skBitmap);
                        if (bitmapSource != null)
                        {
                            image.Source = bitmapSource;
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// Encodes to PNG in memory and reloads the result with BitmapImage. OnLoad reads the whole
        /// stream during EndInit, so the MemoryStream can be disposed on return, and Freeze lets
        /// the result be shared across threads. Returns null on any failure, so callers keep the
        /// previous Source.
        /// </summary>
        private static BitmapSource? ConvertSkBitmapToBitmapSource(SKBitmap skBitmap)
        {
            try
            {
                if (skBitmap == null) return null;
                
                using var image = SKImage.FromBitmap(skBitmap);
                
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                using var stream = new MemoryStream();
                data.SaveTo(stream);
                stream.Position = 0;
                
                var bitmapSource = new BitmapImage();
                bitmapSource.BeginInit();
                bitmapSource.CacheOption = BitmapCacheOption.OnLoad;
                bitmapSource.StreamSource = stream;
                bitmapSource.EndInit();
                bitmapSource.Freeze(); 
                return bitmapSource;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
