/*
 * Holds one row of emoji preview items and derives the row's background and border brushes from a
 * font brush, a font color and a render style. Each input setter raises PropertyChanged for the
 * computed brushes that depend on it, so WPF bindings re-read them. The background stays
 * transparent unless the style enables it. Otherwise it is either the style's own brush or the
 * font color with a brightness shift and the alpha of the style's BackgroundColor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using EmojiTyping.Models;

namespace EmojiTyping;

/// <summary>
/// 平台表情行预览ViewModel
/// </summary>
public class PlatformEmojiLinePreview : INotifyPropertyChanged
{
    public ObservableCollection<PlatformEmojiPreviewItem> Items { get; set; } = new();
    
    private Brush? _lineFontBrush;
    public Brush? LineFontBrush
    {
        get => _lineFontBrush;
        // Notifies for itself and for both computed brushes, so every binding on this row
        // refreshes.
        set
        {
            _lineFontBrush = value;
            OnPropertyChanged(nameof(LineFontBrush));
            OnPropertyChanged(nameof(LineBackgroundBrush));
            OnPropertyChanged(nameof(LineBorderBrush));
        }
    }
    
    private Color _lineFontColor;
    public Color LineFontColor
    {
        get => _lineFontColor;
        // Only the background getter reads this value, and only when the style follows the font
        // color.
        set
        {
            _lineFontColor = value;
            OnPropertyChanged(nameof(LineBackgroundBrush));
            OnPropertyChanged(nameof(LineBorderBrush));
        }
    }
    
    private EmojiRenderStyle? _lineStyle;
    public EmojiRenderStyle? LineStyle
    {
        get => _lineStyle;
        // Both computed brushes depend on the style, so both are re-announced.
        set
        {
            _lineStyle = value;
            OnPropertyChanged(nameof(LineBackgroundBrush));
            OnPropertyChanged(nameof(LineBorderBrush));
        }
    }
    
    // 一行表情区域的背景颜色
    // 如果LineStyle.BackgroundFollowFontColor为true，使用LineFontColor；否则使用LineStyle的BackgroundBrush
    public Brush LineBackgroundBrush
    {
        get
        {
            // A missing style or a disabled background makes the fill and, in the border getter
            // below, the border transparent.
            if (_lineStyle == null || !_lineStyle.BackgroundEnabled)
                return Brushes.Transparent;
            
            // 如果设置为跟随字体颜色，使用字体颜色作为背景色
            if (_lineStyle.BackgroundFollowFontColor)
            {
                var fontColor = _lineFontColor;
                // 保持原有的不透明度
                byte bgOpacity = 255;
                // The alpha is taken from the style's BackgroundColor string. If that string is
                // empty or fails to parse, the background stays fully opaque at 255.
                try
                {
                    if (!string.IsNullOrEmpty(_lineStyle.BackgroundColor))
                    {
                        bgOpacity = ((Color)ColorConverter.ConvertFromString(_lineStyle.BackgroundColor)!).A;
                    }
                }
                catch
                {
                }
                // 应用亮度调整
                byte brightnessR, brightnessG, brightnessB;
                // Negative brightness scales each channel toward black: -0.25 gives factor 0.75,
                // so R 200 becomes 150. Positive brightness moves toward white: 0.5 turns R 100
                // into 100 + 155 × 0.5 = 177.5, which the byte cast truncates to 177.
                if (_lineStyle.BackgroundBrightness < 0)
                {
                    // 变暗
                    double factor = 1 + _lineStyle.BackgroundBrightness; // 从 0 到 1.0
                    brightnessR = (byte)(fontColor.R * factor);
                    brightnessG = (byte)(fontColor.G * factor);
                    brightnessB = (byte)(fontColor.B * factor);
                }
                else
                {
                    // 变亮
                    brightnessR = (byte)(fontColor.R + (255 - fontColor.R) * _lineStyle.BackgroundBrightness);
                    brightnessG = (byte)(fontColor.G + (255 - fontColor.G) * _lineStyle.BackgroundBrightness);
                    brightnessB = (byte)(fontColor.B + (255 - fontColor.B) * _lineStyle.BackgroundBrightness);
                }
                // A new brush is built on every get, so consumers see the current color after each
                // notification.
                return new SolidColorBrush(Color.FromArgb(bgOpacity, brightnessR, brightnessG, brightnessB));
            }
            return _lineStyle.BackgroundBrush;
        }
    }
    
    // 一行表情区域的边框颜色
    public Brush LineBorderBrush
    {
        get
        {
            if (_lineStyle == null || !_lineStyle.BackgroundEnabled)
                return Brushes.Transparent;
            
            return _lineStyle.BorderBrush;
        }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    protected void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call skips raising when nothing is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
