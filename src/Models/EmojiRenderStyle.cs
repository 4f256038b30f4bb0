/*
 * Holds one reusable text-rendering style as plain strings and numbers: font, color, text shadow,
 * background shadow, background fill, border and padding. The [JsonIgnore] computed members turn
 * these values on demand into WPF brushes, colors, a thickness and a font weight. Each setter
 * raises PropertyChanged for itself and for the computed members that depend on it, so bound views
 * recalculate. In multi-color mode the font color comes from a rainbow table, a muted table or a
 * custom scheme, and UpdatePreviewColor caches one random pick that the font brushes, shadows and
 * followed background then share. Static factories build the built-in presets, Clone copies a
 * style as a user-owned one, and ParseColor and ParseBrush turn every color string into a value
 * with a fallback default.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using EmojiTyping.Core.Services;

namespace EmojiTyping.Models;

/// <summary>
/// Emoji 渲染样式预设（体素渲染专用）
/// </summary>
public class EmojiRenderStyle : INotifyPropertyChanged
{
    /// <summary>
    /// Each new instance gets a fresh GUID string. CreateDefault, the preset factory and Clone with
    /// keepId overwrite it, and a deserializer that sets Id replaces it as well.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();
    private string _name = "默认样式";
    /// <summary>
    /// Set to true only by the factory methods. Clone always resets it to false, so every copy
    /// belongs to the user.
    /// </summary>
    private bool _isBuiltIn = false;
    private string _fontFamily = "Microsoft YaHei";
    private double _fontSize = 20;
    private bool _isBold = false;
    /// <summary>
    /// An alpha byte in this string, as in #AARRGGBB, feeds FontOpacityValue and becomes the alpha
    /// of the cached multi-color FontBrush.
    /// </summary>
    private string _fontColor = "#FF000000";
    private double _fontOpacity = 1.0;
    /// <summary>
    /// Solid reads FontColor. Multi switches the font brushes, the follow-color shadows and the
    /// followed background to the palette chosen by _multiType.
    /// </summary>
    private FontColorMode _colorMode = FontColorMode.Solid;
    private MultiColorType _multiType = MultiColorType.RandomRainbow;
    /// <summary>
    /// Consulted only when _multiType is Custom. If it is null or empty, or the scheme service
    /// returns no scheme with at least one color, readers fall back to red or to a random rainbow
    /// color, depending on the reader.
    /// </summary>
    private string? _customColorSchemeId = null;
    /// <summary>
    /// Holds the one color picked by UpdatePreviewColor in Multi mode. Null means no pick yet: the
    /// font brushes then draw a fresh random color on every read, and the follow-color members use
    /// a fixed main color. The MultiType and CustomColorSchemeId setters clear it, and Clone does
    /// not copy it.
    /// </summary>
    [JsonIgnore]
    private Color? _cachedPreviewColor = null;
    private bool _fontShadowEnabled = false;
    private bool _fontShadowFollowFontColor = false;
    /// <summary>
    /// The default shadow color carries alpha 0x40, so the opacity values start at 64 / 255 ≈ 0.25
    /// over a black base.
    /// </summary>
    private string _fontShadowColor = "#40000000";
    private double _fontShadowBlurRadius = 4;
    private double _fontShadowDepth = 2;
    private bool _bgShadowEnabled = false;
    private bool _bgShadowFollowFontColor = false;
    private string _bgShadowColor = "#40000000";
    private double _bgShadowBlurRadius = 4;
    private double _bgShadowDepth = 2;
    private bool _backgroundEnabled = false;
    private bool _backgroundFollowFontColor = false;
    /// <summary>
    /// The setter keeps this between -1.0 and 1.0. It only affects BackgroundBrush while
    /// BackgroundFollowFontColor is set.
    /// </summary>
    private double _backgroundBrightness = 0;
    /// <summary>
    /// ParseBrush matches "Transparent" by name. In the follow-color path, ParseColor turns it into
    /// a color with alpha 0, so a followed background stays invisible until this string carries a
    /// nonzero alpha.
    /// </summary>
    private string _backgroundColor = "Transparent";
    private double _cornerRadius = 0;
    private double _padding = 0;
    private string _borderColor = "Transparent";
    private double _borderThickness = 0;

    public string Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    public bool IsBuiltIn
    {
        get => _isBuiltIn;
        set { _isBuiltIn = value; OnPropertyChanged(); }
    }

    public string FontFamily
    {
        get => _fontFamily;
        set { _fontFamily = value; OnPropertyChanged(); }
    }

    public double FontSize
    {
        get => _fontSize;
        set { _fontSize = value; OnPropertyChanged(); }
    }

    public bool IsBold
    {
        get => _isBold;
        // FontWeightValue is computed from IsBold, so its name is raised here as well.
        set { _isBold = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontWeightValue)); }
    }

    public string FontColor
    {
        get => _fontColor;
        // FontColor feeds several computed members, so each dependent name is raised to refresh
        // bindings.
        set { _fontColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontBrush)); OnPropertyChanged(nameof(FontOpacityValue)); OnPropertyChanged(nameof(OpaqueFontBrush)); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(BackgroundBrush)); OnPropertyChanged(nameof(BgShadowOpaqueColor)); }
    }

    public double FontOpacity
    {
        get => _fontOpacity;
        // No clamping happens here. FontOpacityValue multiplies this by FontColor's alpha:
        // #80FF0000 (alpha 128) with FontOpacity 0.5 gives 128 / 255 × 0.5 ≈ 0.25. A FontColor
        // without an alpha byte parses as opaque, and the value then equals FontOpacity.
        set { _fontOpacity = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontOpacityValue)); }
    }

    public FontColorMode ColorMode
    {
        get => _colorMode;
        // Raises the brushes, shadow colors, background and IsMultiColor but leaves
        // _cachedPreviewColor untouched. A pick cached earlier is therefore used again after
        // switching back to Multi, unless UpdatePreviewColor ran in Solid mode or MultiType or
        // CustomColorSchemeId changed in between.
        set { _colorMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontBrush)); OnPropertyChanged(nameof(OpaqueFontBrush)); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(BackgroundBrush)); OnPropertyChanged(nameof(BgShadowOpaqueColor)); OnPropertyChanged(nameof(IsMultiColor)); }
    }

    public MultiColorType MultiType
    {
        get => _multiType;
        // The cache is cleared before the events fire, so listeners read colors for the new type
        // and not a pick made from the previous palette.
        set { _multiType = value; _cachedPreviewColor = null; OnPropertyChanged(); OnPropertyChanged(nameof(FontBrush)); OnPropertyChanged(nameof(OpaqueFontBrush)); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(BackgroundBrush)); OnPropertyChanged(nameof(BgShadowOpaqueColor)); }
    }

    public string? CustomColorSchemeId
    {
        get => _customColorSchemeId;
        // Same order as MultiType, so a pick from the old scheme does not survive the scheme
        // change.
        set { _customColorSchemeId = value; _cachedPreviewColor = null; OnPropertyChanged(); OnPropertyChanged(nameof(FontBrush)); OnPropertyChanged(nameof(OpaqueFontBrush)); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(BackgroundBrush)); OnPropertyChanged(nameof(BgShadowOpaqueColor)); }
    }

    /// <summary>
    /// 字体阴影启用
    /// </summary>
    public bool FontShadowEnabled
    {
        get => _fontShadowEnabled;
        set { _fontShadowEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 字体阴影是否跟随字体颜色（随机彩虹时每次预览都会变化）
    /// </summary>
    public bool FontShadowFollowFontColor
    {
        get => _fontShadowFollowFontColor;
        // Switches FontShadowOpaqueColor between a darkened CurrentFontColor and the RGB of
        // FontShadowColor. FontShadowOpacityValue is not raised because it never depends on this
        // flag.
        set { _fontShadowFollowFontColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(FontShadowColorValue)); }
    }

    public string FontShadowColor
    {
        get => _fontShadowColor;
        // FontShadowOpaqueColor and FontShadowOpacityValue split this one string into RGB and
        // alpha. For #30FF8FAB the opaque part is FF8FAB and the opacity is 0x30 / 255 ≈ 0.19.
        set { _fontShadowColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontShadowColorValue)); OnPropertyChanged(nameof(FontShadowOpaqueColor)); OnPropertyChanged(nameof(FontShadowOpacityValue)); }
    }

    public double FontShadowBlurRadius
    {
        get => _fontShadowBlurRadius;
        set { _fontShadowBlurRadius = value; OnPropertyChanged(); }
    }

    public double FontShadowDepth
    {
        get => _fontShadowDepth;
        set { _fontShadowDepth = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 当前使用的字体颜色（用于跟随颜色的阴影和背景）
    /// </summary>
    [JsonIgnore]
    private Color CurrentFontColor
    {
        get
        {
            // Unlike the font brushes, the uncached multi-color path returns a fixed color per
            // type, not a random one. Shadows and a followed background therefore stay stable
            // across reads until UpdatePreviewColor fills the cache. A custom scheme supplies its
            // first color when the service returns one with colors; otherwise red is used.
            if (ColorMode == FontColorMode.Multi)
            {
                // 多色模式下使用缓存的颜色或根据类型选择主色
                if (_cachedPreviewColor.HasValue)
                    return _cachedPreviewColor.Value;

                // 缓存不存在时根据类型选择主色
                string colorString = MultiType switch
                {
                    MultiColorType.RandomRainbow => "#FF0000",
                    MultiColorType.Morandi => "#D4A5A5",
                    MultiColorType.Custom => (!string.IsNullOrEmpty(CustomColorSchemeId)
                        && ColorSchemeService.Instance.GetSchemeById(CustomColorSchemeId) is { Colors.Count: > 0 } scheme
                        ? scheme.Colors[0]
                        : "#FF0000"),
                    _ => "#FF0000"
                };
                // Readers use only the R, G and B of this result, so any alpha in FontColor or in
                // a palette entry has no effect on the shadows or on a followed background.
                return ParseColor(colorString, Colors.Black);
            }
            // 单色模式
            return ParseColor(FontColor, Colors.Black);
        }
    }

    /// <summary>
    /// 刷新多颜色的预览颜色（每次调用随机新颜色）
    /// </summary>
    public void UpdatePreviewColor()
    {
        // In Multi mode each call replaces the cached pick. Because FontBrush, OpaqueFontBrush,
        // both shadows and the followed background all read that cache, they agree on one color
        // until the next call. A custom scheme without usable colors falls back to a random
        // rainbow color here, while CurrentFontColor falls back to fixed red.
        if (ColorMode == FontColorMode.Multi)
        {
            string colorString = MultiType switch
            {
                MultiColorType.RandomRainbow => GetRandomRainbowColor(),
                MultiColorType.Morandi => GetRandomMorandiColor(),
                MultiColorType.Custom => (!string.IsNullOrEmpty(CustomColorSchemeId)
                    && ColorSchemeService.Instance.GetSchemeById(CustomColorSchemeId) is { Colors.Count: > 0 } scheme
                    ? scheme.GetRandomColor()
                    : GetRandomRainbowColor()),
                _ => GetRandomRainbowColor()
            };
            // The cache is written before the notifications, so handlers that re-read the brushes
            // see the new pick. FontOpacityValue is not raised because it reads FontColor only.
            _cachedPreviewColor = ParseColor(colorString, Colors.Black);

            // 触发相关属性刷新
            OnPropertyChanged(nameof(FontBrush));
            OnPropertyChanged(nameof(OpaqueFontBrush));
            OnPropertyChanged(nameof(BackgroundBrush));
            OnPropertyChanged(nameof(FontShadowOpaqueColor));
            OnPropertyChanged(nameof(BgShadowOpaqueColor));
        }
        else
        {
            // 单色模式不需要缓存
            _cachedPreviewColor = null;
        }
    }

    /// <summary>
    /// 背景阴影启用
    /// </summary>
    public bool BgShadowEnabled
    {
        get => _bgShadowEnabled;
        set { _bgShadowEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 背景阴影是否跟随字体颜色（随机彩虹时每次预览都会变化）
    /// </summary>
    public bool BgShadowFollowFontColor
    {
        get => _bgShadowFollowFontColor;
        // Mirrors FontShadowFollowFontColor for the background shadow, with the same 0.3 darkening
        // in BgShadowOpaqueColor.
        set { _bgShadowFollowFontColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(BgShadowOpaqueColor)); OnPropertyChanged(nameof(BgShadowColorValue)); }
    }

    public string BgShadowColor
    {
        get => _bgShadowColor;
        set { _bgShadowColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(BgShadowColorValue)); OnPropertyChanged(nameof(BgShadowOpaqueColor)); OnPropertyChanged(nameof(BgShadowOpacityValue)); }
    }

    public double BgShadowBlurRadius
    {
        get => _bgShadowBlurRadius;
        set { _bgShadowBlurRadius = value; OnPropertyChanged(); }
    }

    public double BgShadowDepth
    {
        get => _bgShadowDepth;
        set { _bgShadowDepth = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 字体阴影属性的别名（不参与序列化）
    /// </summary>
    [JsonIgnore]
    public bool ShadowEnabled
    {
        // The aliases route through the FontShadow* setters, so PropertyChanged is raised under
        // the FontShadow* names and never under ShadowEnabled, ShadowColor and the others. A
        // binding on an alias name is not refreshed by these events. [JsonIgnore] keeps each value
        // from being written twice.
        get => FontShadowEnabled;
        set => FontShadowEnabled = value;
    }

    [JsonIgnore]
    public string ShadowColor
    {
        get => FontShadowColor;
        set => FontShadowColor = value;
    }

    [JsonIgnore]
    public double ShadowBlurRadius
    {
        get => FontShadowBlurRadius;
        set => FontShadowBlurRadius = value;
    }

    [JsonIgnore]
    public double ShadowDepth
    {
        get => FontShadowDepth;
        set => FontShadowDepth = value;
    }

    /// <summary>
    /// 背景启用
    /// </summary>
    public bool BackgroundEnabled
    {
        get => _backgroundEnabled;
        set { _backgroundEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 背景是否跟随字体颜色（多颜色时每次预览都会变化）
    /// </summary>
    public bool BackgroundFollowFontColor
    {
        get => _backgroundFollowFontColor;
        set { _backgroundFollowFontColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackgroundBrush)); }
    }

    /// <summary>
    /// 背景明亮度（-1.0 ~ 1.0，负数=变暗，0=原色，正数=变亮）
    /// 透明度不受此属性影响
    /// </summary>
    public double BackgroundBrightness
    {
        get => _backgroundBrightness;
        // Math.Clamp pins out-of-range input: 1.5 is stored as 1.0 and -3 as -1.0. The plain
        // BackgroundColor path ignores this value.
        set { _backgroundBrightness = Math.Clamp(value, -1.0, 1.0); OnPropertyChanged(); OnPropertyChanged(nameof(BackgroundBrush)); }
    }

    public string BackgroundColor
    {
        get => _backgroundColor;
        set { _backgroundColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackgroundBrush)); }
    }

    public double CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = value; OnPropertyChanged(); }
    }

    public double Padding
    {
        get => _padding;
        // DisplayPadding widens the sides. Padding 4 gives 4 × 1.6 + 2 = 8.4 left and right and 4
        // top and bottom. Padding 0 still leaves 2 on each side.
        set { _padding = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayPadding)); }
    }

    public string BorderColor
    {
        get => _borderColor;
        // BorderBrush goes through ParseBrush with a transparent default. An empty, "Transparent"
        // or unparsable string all yield a transparent border.
        set { _borderColor = value; OnPropertyChanged(); OnPropertyChanged(nameof(BorderBrush)); }
    }

    public double BorderThickness
    {
        get => _borderThickness;
        set { _borderThickness = value; OnPropertyChanged(); }
    }

    #region 解析后的属性（用于UI绑定和体素渲染）

    /// <summary>
    /// 字体不透明度（作为百分比，0-1）
    /// </summary>
    [JsonIgnore]
    public double FontOpacityValue => ParseColor(FontColor, Colors.Black).A / 255.0 * FontOpacity;

    /// <summary>
    /// 获取不含透明度的字体颜色画刷
    /// </summary>
    [JsonIgnore]
    public Brush OpaqueFontBrush
    {
        // Strips alpha by rebuilding the color with FromRgb, so the brush is opaque even for a
        // FontColor such as #80000000; transparency is left to FontOpacityValue. Without a cache
        // in Multi mode, each read picks a new random color. Two reads, or this brush and
        // FontBrush, can then disagree.
        get
        {
            if (ColorMode == FontColorMode.Multi)
            {
                if (_cachedPreviewColor.HasValue)
                {
                    Color cached = _cachedPreviewColor.Value;
                    return new SolidColorBrush(Color.FromRgb(cached.R, cached.G, cached.B));
                }

                string colorString = MultiType switch
                {
                    MultiColorType.RandomRainbow => GetRandomRainbowColor(),
                    MultiColorType.Morandi => GetRandomMorandiColor(),
                    MultiColorType.Custom => (!string.IsNullOrEmpty(CustomColorSchemeId)
                        && ColorSchemeService.Instance.GetSchemeById(CustomColorSchemeId) is { Colors.Count: > 0 } scheme
                        ? scheme.GetRandomColor()
                        : GetRandomRainbowColor()),
                    _ => GetRandomRainbowColor()
                };
                Color rgb = ParseColor(colorString, Colors.Black);
                return new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B));
            }
            Color baseRgb = ParseColor(FontColor, Colors.Black);
            return new SolidColorBrush(Color.FromRgb(baseRgb.R, baseRgb.G, baseRgb.B));
        }
    }

    /// <summary>
    /// 获取字体画刷（支持多颜色）
    /// </summary>
    [JsonIgnore]
    public Brush FontBrush
    {
        get
        {
            if (ColorMode == FontColorMode.Multi)
            {
                // Multi模式下缓存颜色沿用 FontColor 的透明度
                if (_cachedPreviewColor.HasValue)
                {
                    Color cached = _cachedPreviewColor.Value;
                    // The cached pick supplies RGB and FontColor supplies alpha. With FontColor
                    // #80000000 and a cached red, the brush is #80FF0000.
                    byte alpha = ParseColor(FontColor, Colors.Black).A;
                    return new SolidColorBrush(Color.FromArgb(alpha, cached.R, cached.G, cached.B));
                }

                // Without a cache, the brush comes straight from the palette string. Every entry
                // in the rainbow and muted tables has alpha FF, so this path ignores FontColor's
                // alpha, unlike the cached path.
                string colorString = MultiType switch
                {
                    MultiColorType.RandomRainbow => GetRandomRainbowColor(),
                    MultiColorType.Morandi => GetRandomMorandiColor(),
                    MultiColorType.Custom => (!string.IsNullOrEmpty(CustomColorSchemeId)
                        && ColorSchemeService.Instance.GetSchemeById(CustomColorSchemeId) is { Colors.Count: > 0 } scheme
                        ? scheme.GetRandomColor()
                        : GetRandomRainbowColor()),
                    _ => GetRandomRainbowColor()
                };
                return ParseBrush(colorString, Brushes.Black);
            }
            // Single color uses FontColor with its own alpha. An empty or "Transparent" string
            // yields a transparent brush; an unparsable one yields black.
            return ParseBrush(FontColor, Brushes.Black);
        }
    }

    /// <summary>
    /// 背景画刷
    /// </summary>
    [JsonIgnore]
    public Brush BackgroundBrush
    {
        get
        {
            // In follow mode, RGB comes from CurrentFontColor and alpha from BackgroundColor
            // alone. Otherwise BackgroundColor is used directly and BackgroundBrightness has no
            // effect. BackgroundEnabled is not read here, so whoever draws the background decides
            // whether to show it.
            if (BackgroundFollowFontColor)
            {
                // 跟随字体颜色（单色或多颜色还原色）
                Color baseColor = CurrentFontColor;
                Color bgBaseColor = ParseColor(BackgroundColor, Colors.Transparent);
                byte alpha = bgBaseColor.A;
                
                // 应用亮度：负数=变暗，0=原色，正数=变亮（逐渐接近白色）
                byte r, g, b;
                if (BackgroundBrightness < 0)
                {
                    // 变暗：直接乘以系数
                    double factor = 1.0 + BackgroundBrightness; // -1.0 → 0.0, 0 → 1.0
                    // With brightness -0.25 the factor is 0.75, so a channel of 200 becomes 150.
                    // At -1.0 every channel is 0.
                    r = (byte)(baseColor.R * factor);
                    g = (byte)(baseColor.G * factor);
                    b = (byte)(baseColor.B * factor);
                }
                else
                {
                    // 变亮：线性插值到 255（255 为纯白）
                    r = (byte)(baseColor.R + (255 - baseColor.R) * BackgroundBrightness);
                    // Brightness 0.5 moves 200 halfway to 255: 200 + 55 × 0.5 = 227.5, which the
                    // byte cast truncates to 227. At 1.0 every channel reaches 255, and at 0 the
                    // color is unchanged.
                    g = (byte)(baseColor.G + (255 - baseColor.G) * BackgroundBrightness);
                    b = (byte)(baseColor.B + (255 - baseColor.B) * BackgroundBrightness);
                }
                // BackgroundColor #80FFFFFF with a pure red font at brightness 0 gives #80FF0000.
                return new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
            }
            return ParseBrush(BackgroundColor, Brushes.Transparent);
        }
    }

    /// <summary>
    /// 边框画刷
    /// </summary>
    [JsonIgnore]
    public Brush BorderBrush => ParseBrush(BorderColor, Brushes.Transparent);

    /// <summary>
    /// 字体阴影颜色（含透明度）
    /// </summary>
    [JsonIgnore]
    public Color FontShadowColorValue => ParseColor(FontShadowColor, Colors.Black);

    /// <summary>
    /// 获取字体阴影的不透明颜色（用于抵消字体色透明度）
    /// </summary>
    [JsonIgnore]
    public Color FontShadowOpaqueColor
    {
        get
        {
            // Both branches return an opaque color. The shadow's alpha comes separately from
            // FontShadowOpacityValue, which reads FontShadowColor even while this follows the font
            // color.
            if (FontShadowFollowFontColor)
            {
                // 跟随字体颜色（单色或多颜色还原色）
                Color baseColor = CurrentFontColor;
                // 暗化 30%
                byte r = (byte)(baseColor.R * 0.3);
                byte g = (byte)(baseColor.G * 0.3);
                byte b = (byte)(baseColor.B * 0.3);
                // Multiplying by 0.3 and truncating maps 255 to 76 and 10 to 3, so a pure red font
                // gets a shadow of RGB 76, 0, 0.
                return Color.FromRgb(r, g, b);
            }
            else
            {
                // 使用自定义颜色
                Color shadowBase = FontShadowColorValue;
                return Color.FromRgb(shadowBase.R, shadowBase.G, shadowBase.B);
            }
        }
    }

    /// <summary>
    /// 字体阴影不透明度（0-1）
    /// </summary>
    [JsonIgnore]
    public double FontShadowOpacityValue => FontShadowColorValue.A / 255.0;

    /// <summary>
    /// 背景阴影颜色（含透明度）
    /// </summary>
    [JsonIgnore]
    public Color BgShadowColorValue => ParseColor(BgShadowColor, Colors.Black);

    /// <summary>
    /// 获取背景阴影的不透明颜色（用于抵消字体色透明度）
    /// </summary>
    [JsonIgnore]
    public Color BgShadowOpaqueColor
    {
        get
        {
            // Same rules as FontShadowOpaqueColor. BgShadowColor supplies the custom RGB, and
            // through BgShadowOpacityValue it also supplies the alpha.
            if (BgShadowFollowFontColor)
            {
                // 跟随字体颜色（单色或多颜色还原色）
                Color baseColor = CurrentFontColor;
                // 暗化 30%
                byte r = (byte)(baseColor.R * 0.3);
                byte g = (byte)(baseColor.G * 0.3);
                byte b = (byte)(baseColor.B * 0.3);
                return Color.FromRgb(r, g, b);
            }
            else
            {
                // 使用自定义颜色
                Color shadowBase = BgShadowColorValue;
                return Color.FromRgb(shadowBase.R, shadowBase.G, shadowBase.B);
            }
        }
    }

    /// <summary>
    /// 背景阴影不透明度（0-1）
    /// </summary>
    [JsonIgnore]
    public double BgShadowOpacityValue => BgShadowColorValue.A / 255.0;

    /// <summary>
    /// 显示用的边距（扣除投影空间）- 用于 UI 预览
    /// </summary>
    [JsonIgnore]
    public Thickness DisplayPadding => new Thickness(Padding * 1.6 + 2, Padding, Padding * 1.6 + 2, Padding);

    /// <summary>
    /// 获取 WPF FontWeight（从 IsBold 布尔值转换）
    /// </summary>
    [JsonIgnore]
    public FontWeight FontWeightValue => IsBold ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>
    /// 是否为多颜色模式（用于 UI 绑定）
    /// </summary>
    [JsonIgnore]
    public bool IsMultiColor => ColorMode == FontColorMode.Multi;

    #endregion

    /// <summary>
    /// 随机彩虹色表
    /// </summary>
    private static readonly string[] RainbowColors = new[]
    {
        "#FFFF0000", // 红
        "#FFFF7F00", // 橙
        "#FFFFFF00", // 黄
        "#FF00FF00", // 绿
        "#FF00FFFF", // 青
        "#FF0000FF", // 蓝
        "#FF9400D3"  // 紫
    };

    /// <summary>
    /// 莫兰迪色系
    /// </summary>
    private static readonly string[] MorandiColors = new[]
    {
        "#FFD4A5A5",
        "#FFB4A5A5",
        "#FFC9B8A3",
        "#FFA3B8C9",
        "#FFA5C9B8",
        "#FFC9C5A3",
        "#FFB8A3C9",
        "#FFA5A5C9",
        "#FFD4C5A5",
        "#FFA5B4C9",
        "#FFC9A5B8",
        "#FFB8C9A5"
    };

    private static readonly Random _random = new Random();
    private static readonly object _randomLock = new object();

    /// <summary>
    /// 获取随机彩虹色
    /// </summary>
    public static string GetRandomRainbowColor()
    {
        // System.Random is not safe for concurrent use, so both pickers share one instance guarded
        // by _randomLock. Next's upper bound is exclusive, so the index ranges 0 to 6 over the
        // seven rainbow entries.
        lock (_randomLock)
        {
            int index = _random.Next(RainbowColors.Length);
            return RainbowColors[index];
        }
    }

    /// <summary>
    /// 获取随机莫兰迪色
    /// </summary>
    public static string GetRandomMorandiColor()
    {
        lock (_randomLock)
        {
            // Same lock over the 12-entry muted table, so the index ranges 0 to 11.
            int index = _random.Next(MorandiColors.Length);
            return MorandiColors[index];
        }
    }

    /// <summary>
    /// 获取所有莫兰迪色
    /// </summary>
    public static string[] GetMorandiColors() => (string[])MorandiColors.Clone();

    /// <summary>
    /// 获取所有彩虹色
    /// </summary>
    public static string[] GetRainbowColors() => (string[])RainbowColors.Clone();

    #region 预设样式工厂方法

    /// <summary>
    /// 创建默认预设（参考 QQ/微信）
    /// </summary>
    public static EmojiRenderStyle CreateDefault()
    {
        // Returns a new instance on each call, with the fixed Id "default". BackgroundColor is
        // white but BackgroundEnabled is false. Members not listed keep their field defaults, such
        // as FontOpacity 1.0 and Solid mode.
        return new EmojiRenderStyle
        {
            Id = "default",
            Name = "默认",
            IsBuiltIn = true,
            FontFamily = "Microsoft YaHei",
            FontSize = 20,
            FontColor = "#FF000000",
            FontShadowEnabled = false,
            BgShadowEnabled = false,
            BackgroundEnabled = false,
            BackgroundColor = "#FFFFFF",
            CornerRadius = 0,
            Padding = 0
        };
    }

    /// <summary>
    /// 创建预设列表
    /// </summary>
    public static EmojiRenderStyle[] CreatePresets()
    {
        // Builds 22 fresh styles on every call, starting with CreateDefault, so callers can edit
        // the returned objects without affecting later results. Each preset has a fixed text Id
        // and IsBuiltIn true. Omitted members, such as the follow-font-color flags and
        // BackgroundBrightness, keep their field defaults. Only the rainbow preset uses Multi
        // mode, and its FontColor still supplies the alpha for a cached pick.
        return new[]
        {
            // 默认样式
            CreateDefault(),
            // 柔和粉
            new EmojiRenderStyle
            {
                Id = "soft-pink",
                Name = "柔和粉",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#D63384",
                IsBold = true,
                FontShadowEnabled = false,
                FontShadowColor = "#30FF8FAB",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = false,
                BackgroundColor = "#FFF0F5",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#FFD6E8",
                BorderThickness = 1
            },
            // 清新绿
            new EmojiRenderStyle
            {
                Id = "fresh-green",
                Name = "清新绿",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#198754",
                FontShadowEnabled = true,
                FontShadowColor = "#3028A745",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#F0FFF4",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#C3E6CB",
                BorderThickness = 1
            },
            // 天空蓝
            new EmojiRenderStyle
            {
                Id = "sky-blue",
                Name = "天空蓝",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#0D6EFD",
                FontShadowEnabled = true,
                FontShadowColor = "#300D6EFD",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#F0F8FF",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#B8DAFF",
                BorderThickness = 1
            },
            // 暖阳橙
            new EmojiRenderStyle
            {
                Id = "warm-orange",
                Name = "暖阳橙",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FD7E14",
                FontShadowEnabled = true,
                FontShadowColor = "#30FD7E14",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#FFF8F0",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#FFE5CC",
                BorderThickness = 1
            },
            // 高贵紫
            new EmojiRenderStyle
            {
                Id = "noble-purple",
                Name = "高贵紫",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#6F42C1",
                FontShadowEnabled = true,
                FontShadowColor = "#306F42C1",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#F8F0FF",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#E2D4F0",
                BorderThickness = 1
            },
            // 立体阴影
            new EmojiRenderStyle
            {
                Id = "3d-shadow",
                Name = "立体阴影",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FF000000",
                FontShadowEnabled = true,
                FontShadowColor = "#60000000",
                FontShadowBlurRadius = 8,
                FontShadowDepth = 4,
                BgShadowEnabled = true,
                BgShadowColor = "#40000000",
                BgShadowBlurRadius = 10,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#FFFFFF",
                CornerRadius = 12,
                Padding = 6,
                BorderColor = "#E0E0E0",
                BorderThickness = 1
            },
            // 暗夜模式
            new EmojiRenderStyle
            {
                Id = "dark-mode",
                Name = "暗夜模式",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FFFFFF",
                FontShadowEnabled = true,
                FontShadowColor = "#80000000",
                FontShadowBlurRadius = 10,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#2D2D2D",
                CornerRadius = 8,
                Padding = 4,
                BorderColor = "#444444",
                BorderThickness = 1
            },
            // 微信白
            new EmojiRenderStyle
            {
                Id = "wechat-white",
                Name = "微信白",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#000000",
                FontShadowEnabled = false,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#FFFFFF",
                CornerRadius = 4,
                Padding = 8,
                BorderColor = "Transparent",
                BorderThickness = 0
            },
            // 微信绿
            new EmojiRenderStyle
            {
                Id = "wechat-green",
                Name = "微信绿",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#000000",
                FontShadowEnabled = false,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#95EC69",
                CornerRadius = 4,
                Padding = 8,
                BorderColor = "Transparent",
                BorderThickness = 0
            },
            // 薰衣草
            new EmojiRenderStyle
            {
                Id = "lavender",
                Name = "薰衣草",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#7B68EE",
                FontShadowEnabled = true,
                FontShadowColor = "#40E6E6FA",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = true,
                BgShadowColor = "#309370DB",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#F5F0FF",
                CornerRadius = 12,
                Padding = 6,
                BorderColor = "#DDA0DD",
                BorderThickness = 1
            },
            // 薄荷绿
            new EmojiRenderStyle
            {
                Id = "mint-green",
                Name = "薄荷绿",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#20B2AA",
                FontShadowEnabled = true,
                FontShadowColor = "#40FFFFFF",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BackgroundEnabled = true,
                BackgroundColor = "#F0FFFF",
                CornerRadius = 10,
                Padding = 6,
                BorderColor = "#40E0E0E0",
                BorderThickness = 1
            },
            // 奶咖
            new EmojiRenderStyle
            {
                Id = "milk-coffee",
                Name = "奶咖",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#8B4513",
                FontShadowEnabled = true,
                FontShadowColor = "#50FFE4B5",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 1,
                BgShadowEnabled = true,
                BgShadowColor = "#30D2691E",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#FFF5EE",
                CornerRadius = 12,
                Padding = 6,
                BorderColor = "#DEB887",
                BorderThickness = 1
            },
            // 极光绿
            new EmojiRenderStyle
            {
                Id = "aurora-green",
                Name = "极光绿",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#228B22",
                FontShadowEnabled = true,
                FontShadowColor = "#40ADFF2F",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = true,
                BgShadowColor = "#209ACD32",
                BgShadowBlurRadius = 10,
                BgShadowDepth = 3,
                BackgroundEnabled = true,
                BackgroundColor = "#F0FFF0",
                CornerRadius = 14,
                Padding = 6,
                BorderColor = "#90EE90",
                BorderThickness = 1
            },
            // 随机彩虹色（多颜色）
            new EmojiRenderStyle
            {
                Id = "rainbow-random",
                Name = "随机彩虹色",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FFFF0000",
                ColorMode = FontColorMode.Multi,
                MultiType = MultiColorType.RandomRainbow,
                FontShadowEnabled = true,
                FontShadowColor = "#40000000",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 1,
                BgShadowEnabled = false,
                BackgroundEnabled = false,
                BackgroundColor = "Transparent",
                CornerRadius = 0,
                Padding = 0,
                BorderColor = "Transparent",
                BorderThickness = 0
            },
            // 库洛米
            new EmojiRenderStyle
            {
                Id = "kuromi",
                Name = "库洛米",
                IsBuiltIn = true,
                IsBold = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#514283",
                FontShadowEnabled = true,
                FontShadowColor = "#30FF69B4",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BgShadowColor = "#60000000",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#F8F8FF",
                CornerRadius = 12,
                Padding = 6,
                BorderColor = "#FF69B4",
                BorderThickness = 2
            },
            // 美乐蒂
            new EmojiRenderStyle
            {
                Id = "my-melody",
                Name = "美乐蒂",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#E83E8C",
                FontShadowEnabled = true,
                FontShadowColor = "#40FFB6C1",
                FontShadowBlurRadius = 8,
                FontShadowDepth = 1,
                BgShadowEnabled = false,
                BgShadowColor = "#30FF69B4",
                BgShadowBlurRadius = 6,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#FFF0F5",
                CornerRadius = 16,
                Padding = 6,
                BorderColor = "#FFB6C1",
                BorderThickness = 2
            },
            // 玉桂狗
            new EmojiRenderStyle
            {
                Id = "cinnamoroll",
                Name = "玉桂狗",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#0077BE",
                FontShadowEnabled = true,
                FontShadowColor = "#30FFFFFF",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BgShadowColor = "#200078AE",
                BgShadowBlurRadius = 10,
                BgShadowDepth = 3,
                BackgroundEnabled = true,
                BackgroundColor = "#F0F8FF",
                CornerRadius = 14,
                Padding = 6,
                BorderColor = "#87CEEB",
                BorderThickness = 2
            },
            // 新年
            new EmojiRenderStyle
            {
                Id = "new-year",
                Name = "新年",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#C41E3A",
                FontShadowEnabled = true,
                FontShadowColor = "#60FFD700",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 1,
                BgShadowEnabled = false,
                BgShadowColor = "#40B22222",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#FFF8DC",
                CornerRadius = 8,
                Padding = 6,
                BorderColor = "#FFD700",
                BorderThickness = 2
            },
            // 库洛米·深
            new EmojiRenderStyle
            {
                Id = "kuromi-dark",
                Name = "库洛米·深",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FFB6C1",
                FontShadowEnabled = true,
                FontShadowColor = "#60FF69B4",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 0,
                BgShadowEnabled = false,
                BgShadowColor = "#40FF69B4",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#2E003E",
                CornerRadius = 12,
                Padding = 6,
                BorderColor = "#FF69B4",
                BorderThickness = 2
            },
            // 美乐蒂·深
            new EmojiRenderStyle
            {
                Id = "my-melody-dark",
                Name = "美乐蒂·深",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FFE4E1",
                FontShadowEnabled = true,
                FontShadowColor = "#60FF69B4",
                FontShadowBlurRadius = 8,
                FontShadowDepth = 1,
                BgShadowEnabled = false,
                BgShadowColor = "#60E83E8C",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#8B0A50",
                CornerRadius = 16,
                Padding = 6,
                BorderColor = "#FF69B4",
                BorderThickness = 2
            },
            // 新年·深
            new EmojiRenderStyle
            {
                Id = "new-year-dark",
                Name = "新年·深",
                IsBuiltIn = true,
                FontFamily = "Microsoft YaHei",
                FontSize = 20,
                FontColor = "#FFD700",
                FontShadowEnabled = true,
                FontShadowColor = "#60FFD700",
                FontShadowBlurRadius = 6,
                FontShadowDepth = 1,
                BgShadowEnabled = false,
                BgShadowColor = "#40C41E3A",
                BgShadowBlurRadius = 8,
                BgShadowDepth = 2,
                BackgroundEnabled = true,
                BackgroundColor = "#8B0000",
                CornerRadius = 8,
                Padding = 6,
                BorderColor = "#FFD700",
                BorderThickness = 2
            }
        };
    }

    #endregion

    /// <summary>
    /// 克隆样式
    /// </summary>
    public EmojiRenderStyle Clone(bool keepId = false)
    {
        // With keepId true, Id and Name are kept. With false, the copy gets a new GUID and " 副本"
        // is appended to the name. IsBuiltIn is always false. _cachedPreviewColor is not copied,
        // so a Multi-mode clone starts uncached. The Shadow* aliases need no entries because they
        // share the FontShadow* fields.
        return new EmojiRenderStyle
        {
            Id = keepId ? Id : Guid.NewGuid().ToString(),
            Name = keepId ? Name : Name + " 副本",
            IsBuiltIn = false,
            FontFamily = FontFamily,
            FontSize = FontSize,
            IsBold = IsBold,
            FontColor = FontColor,
            FontOpacity = FontOpacity,
            ColorMode = ColorMode,
            MultiType = MultiType,
            CustomColorSchemeId = CustomColorSchemeId,
            FontShadowEnabled = FontShadowEnabled,
            FontShadowFollowFontColor = FontShadowFollowFontColor,
            FontShadowColor = FontShadowColor,
            FontShadowBlurRadius = FontShadowBlurRadius,
            FontShadowDepth = FontShadowDepth,
            BgShadowEnabled = BgShadowEnabled,
            BgShadowFollowFontColor = BgShadowFollowFontColor,
            BgShadowColor = BgShadowColor,
            BgShadowBlurRadius = BgShadowBlurRadius,
            BgShadowDepth = BgShadowDepth,
            BackgroundEnabled = BackgroundEnabled,
            BackgroundFollowFontColor = BackgroundFollowFontColor,
            BackgroundBrightness = BackgroundBrightness,
            BackgroundColor = BackgroundColor,
            CornerRadius = CornerRadius,
            Padding = Padding,
            BorderColor = BorderColor,
            BorderThickness = BorderThickness
        };
    }

    /// <summary>
    /// List controls without a template display the style's Name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// 解析 ARGB 颜色字符串
    /// </summary>
    private static Brush ParseBrush(string colorString, Brush defaultBrush)
    {
        // Any exception from ColorConverter, such as a malformed hex string or an unknown name, is
        // caught and defaultBrush returned. FontBrush passes Black; BackgroundBrush and
        // BorderBrush pass Transparent.
        try
        {
            // Null, empty and "Transparent" in any letter case return Brushes.Transparent whatever
            // the default. An empty FontColor therefore gives an invisible brush, not a black one.
            if (string.IsNullOrEmpty(colorString) || colorString.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
                return Brushes.Transparent;
            // Accepts the forms ColorConverter understands, such as #RGB, #ARGB, #RRGGBB,
            // #AARRGGBB and named colors. The six-digit form comes out fully opaque.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorString));
        }
        catch
        {
            return defaultBrush;
        }
    }

    /// <summary>
    /// 解析 ARGB 颜色字符串为 Color
    /// </summary>
    private static Color ParseColor(string colorString, Color defaultColor)
    {
        // Unlike ParseBrush there is no "Transparent" shortcut: the name goes through
        // ColorConverter and yields alpha 0. Null or empty returns defaultColor, and so does any
        // parse exception.
        try
        {
            if (string.IsNullOrEmpty(colorString))
                return defaultColor;
            return (Color)ColorConverter.ConvertFromString(colorString);
        }
        catch
        {
            return defaultColor;
        }
    }

    /// <summary>
    /// Raised once for each affected name, so setters fire several events in a row.
    /// UpdatePreviewColor fires five without changing any stored property.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName supplies the calling property's name when none is passed. The
        // null-conditional call skips raising when nothing is subscribed, as during object
        // initializers.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
