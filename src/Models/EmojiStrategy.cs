/*
 * Describes one emoji strategy: which effect plays at what intensity, which emoji items, platform
 * emoji set and render style feed it, and the text and image size ranges. It is saved as JSON,
 * while IsActive, IsEditing and EffectTypeName stay out of the saved form. IsActive and IsEditing
 * raise PropertyChanged only when their value really changes, so bound views get no repeat events.
 * CloneForEdit makes a working copy with the same identity, and Clone makes a separate strategy
 * that is not marked built-in.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using EmojiTyping.Core.Effects;

namespace EmojiTyping.Models
{
    /// <summary>
    /// 表情策略
    /// </summary>
    public class EmojiStrategy : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new strategy gets a fresh GUID string in the hyphenated form; on loading, a saved
        /// Id overwrites this default through the setter.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "新策略";
        public string Icon { get; set; } = "✨";

        public EmojiEffect.EffectType EffectType { get; set; } = EmojiEffect.EffectType.Pop;
        public double Intensity { get; set; } = 62;

        public string RenderStyleId { get; set; } = "";

        public List<EmojiItem> EmojiItems { get; set; } = new();

        /// <summary>
        /// 效果参数覆盖
        /// </summary>
        public EffectParams? EffectParams { get; set; }

        /// <summary>
        /// 内容显示模式
        /// </summary>
        public EmojiContentMode ContentMode { get; set; }

        /// <summary>
        /// 文字字体大小范围（px）
        /// </summary>
        public double FontSizeMin { get; set; } = 16;
        public double FontSizeMax { get; set; } = 32;

        /// <summary>
        /// 图片尺寸范围（px）
        /// </summary>
        public double ImageSizeMin { get; set; } = 32;
        public double ImageSizeMax { get; set; } = 80;

        /// <summary>
        /// 兼容性字段（已废弃，使用 ImageSizeMin/ImageSizeMax）
        /// </summary>
        [Obsolete("Use ImageSizeMin/ImageSizeMax instead")]
        public double MaxImageSize { get; set; } = 120;
        /// <summary>
        /// Neither obsolete property is copied by CloneForEdit or Clone, so copies hold their
        /// default values.
        /// </summary>
        [Obsolete("Use ImageSizeMin/ImageSizeMax instead")]
        public ImageSizeDisplayMode ImageDisplayMode { get; set; }

        /// <summary>
        /// 平台表情包类型
        /// </summary>
        public EmojiPlatformType PlatformType { get; set; } = EmojiPlatformType.Google;

        /// <summary>
        /// 平台对应的文件夹名称
        /// </summary>
        public string PlatformFolderName { get; set; } = "notoemoji";

        /// <summary>
        /// 平台表情列表
        /// </summary>
        public List<string> PlatformEmojis { get; set; } = new();

        /// <summary>
        /// 是否为内置策略
        /// </summary>
        public bool IsBuiltIn { get; set; } = false;

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Backing field for IsActive; it is not serialized, so a loaded strategy starts inactive.
        /// </summary>
        private bool _isActive = false;

        [JsonIgnore]
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // The equality check keeps a repeat assignment from raising PropertyChanged.
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        /// <summary>
        /// Backing field for IsEditing; like IsActive, it starts false on every loaded strategy.
        /// </summary>
        private bool _isEditing = false;

        [JsonIgnore]
        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
        }

        /// <summary>
        /// Maps the effect to its Chinese display name; any value not listed falls back to the same
        /// name as Pop.
        /// </summary>
        [JsonIgnore]
        public string EffectTypeName => EffectType switch
        {
            EmojiEffect.EffectType.Pop => "弹跳",
            EmojiEffect.EffectType.Float => "漂浮",
            EmojiEffect.EffectType.Spiral => "螺旋",
            EmojiEffect.EffectType.Firework => "烟花",
            EmojiEffect.EffectType.Heartbeat => "心跳",
            EmojiEffect.EffectType.Bounce => "反弹",
            EmojiEffect.EffectType.Wave => "波浪",
            EmojiEffect.EffectType.Fade => "渐隐",
            EmojiEffect.EffectType.Zoom => "缩放闪现",
            EmojiEffect.EffectType.Slide => "滑入",
            EmojiEffect.EffectType.Danmaku => "弹幕",
            EmojiEffect.EffectType.Tornado => "龙卷风",
            EmojiEffect.EffectType.Flip3D => "3D翻转",
            EmojiEffect.EffectType.Vortex => "漩涡吸入",
            EmojiEffect.EffectType.Blackhole => "未知黑洞",
            EmojiEffect.EffectType.RealBlackhole => "真实黑洞",
            EmojiEffect.EffectType.PhysicsPile => "物理堆积",
            EmojiEffect.EffectType.FullScreenDanmaku => "全屏弹幕",
            EmojiEffect.EffectType.MeritWoodenFish => "功德木鱼",
            EmojiEffect.EffectType.Starry => "闪烁星空",
            _ => "弹跳"
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given property name; with no subscribers nothing
        /// happens.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Keeps Id, CreatedAt, IsBuiltIn and both flags, so the copy stands for the same strategy;
        /// EmojiItems is rebuilt item by item through EmojiItem.Clone and PlatformEmojis gets a new
        /// list, so adding to or removing from either list on the copy leaves the original's lists
        /// as they are.
        /// </summary>
        public EmojiStrategy CloneForEdit()
        {
            return new EmojiStrategy
            {
                Id = this.Id,
                Name = this.Name,
                Icon = this.Icon,
                EffectType = this.EffectType,
                Intensity = this.Intensity,
                EffectParams = this.EffectParams,
                RenderStyleId = this.RenderStyleId,
                EmojiItems = this.EmojiItems.Select(item => item.Clone()).ToList(),
                ContentMode = this.ContentMode,
                FontSizeMin = this.FontSizeMin,
                FontSizeMax = this.FontSizeMax,
                ImageSizeMin = this.ImageSizeMin,
                ImageSizeMax = this.ImageSizeMax,
                PlatformType = this.PlatformType,
                PlatformEmojis = new List<string>(this.PlatformEmojis),
                PlatformFolderName = this.PlatformFolderName,
                IsBuiltIn = this.IsBuiltIn,
                CreatedAt = this.CreatedAt,
                IsActive = this.IsActive,
                IsEditing = this.IsEditing
            };
        }

        /// <summary>
        /// Gives the copy a new Id, appends the 副本 suffix to the name (so "Rain" becomes "Rain
        /// (副本)"), sets IsBuiltIn to false and CreatedAt to now, and leaves IsActive and IsEditing
        /// at their false defaults.
        /// </summary>
        public EmojiStrategy Clone()
        {
            return new EmojiStrategy
            {
                Id = Guid.NewGuid().ToString(),
                Name = this.Name + " (副本)",
                Icon = this.Icon,
                EffectType = this.EffectType,
                Intensity = this.Intensity,
                EffectParams = this.EffectParams,
                RenderStyleId = this.RenderStyleId,
                EmojiItems = this.EmojiItems.Select(item => item.Clone()).ToList(),
                ContentMode = this.ContentMode,
                FontSizeMin = this.FontSizeMin,
                FontSizeMax = this.FontSizeMax,
                ImageSizeMin = this.ImageSizeMin,
                ImageSizeMax = this.ImageSizeMax,
                PlatformType = this.PlatformType,
                PlatformEmojis = new List<string>(this.PlatformEmojis),
                PlatformFolderName = this.PlatformFolderName,
                IsBuiltIn = false,
                CreatedAt = DateTime.Now
            };
        }

    }
}
