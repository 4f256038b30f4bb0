/*
 * Converts a bound value into an image source for WPF bindings. A non-empty string is treated as
 * an image path and passed to AnimatedImageHelper.GetThumbnail. Null, empty or non-string input
 * gets a shared 1×1 fully transparent bitmap instead. ConvertBack throws, so the converter suits
 * one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace EmojiTyping.Converters
{
    public class ThumbnailConverter : IValueConverter
    {

        /// <summary>
        /// Built lazily on the first call that needs it, then returned by every later call.
        /// </summary>
        private static BitmapSource _placeholderImage;
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string imagePath && !string.IsNullOrEmpty(imagePath))
            {

                return Core.Helpers.AnimatedImageHelper.GetThumbnail(imagePath);
            }
            return GetTransparentPlaceholder();
        }
        
        private static BitmapSource GetTransparentPlaceholder()
        {
            if (_placeholderImage == null)
            {

                // Pbgra32 stores one pixel in four bytes. Writing a single zero int below sets
                // blue, green, red and alpha all to zero, which gives a fully transparent pixel.
                var wb = new WriteableBitmap(1, 1, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                wb.Lock();
                try
                {
                    unsafe
                    {
                        int* pBitmap = (int*)wb.BackBuffer;
                        *pBitmap = 0;
                    }
                    wb.AddDirtyRect(new Int32Rect(0, 0, 1, 1));
                }
                finally
                {
                    wb.Unlock();
                }
                // Freezing makes the bitmap read-only, so the one cached instance can be shared by
                // every binding and used from other threads.
                wb.Freeze();
                _placeholderImage = wb;
            }
            return _placeholderImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
