/*
 * Keeps the list of emoji render styles and the selected one, stored as JSON in
 * Config/emoji_render_styles.json under the application base directory. Loading builds AllStyles
 * from the presets, each replaced by a saved style with the same Id, followed by the saved styles
 * whose Ids match no preset. Each change rewrites the file with every style not marked IsBuiltIn
 * plus the current style Id. Changes to the selected style are announced through
 * CurrentStyleChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 渲染风格配置数据
    /// </summary>
    public class EmojiRenderStyleData
    {
        /// <summary>
        /// Only styles with IsBuiltIn false are written here, and on load each entry is forced to
        /// IsBuiltIn false again.
        /// </summary>
        public List<EmojiRenderStyle> CustomStyles { get; set; } = new List<EmojiRenderStyle>();
        /// <summary>
        /// Matched against style Ids on load; an Id that no longer exists falls back to the first
        /// style in the list, and to a fresh CreateDefault style only when the list is empty.
        /// </summary>
        public string CurrentStyleId { get; set; } = "default";
    }

    /// <summary>
    /// 渲染风格服务（单例）
    /// </summary>
    public class EmojiRenderStyleService
    {
        private static EmojiRenderStyleService? _instance;
        /// <summary>
        /// Static and used only to guard creation of the single instance, not the style list.
        /// </summary>
        private static readonly object _lock = new object();

        private readonly string _configPath;
        private EmojiRenderStyleData _data;
        /// <summary>
        /// Order is presets in CreatePresets order, then non-preset saved styles in file order;
        /// AddStyle appends, while UpdateStyle and DeleteStyle replace entries in place so
        /// positions stay put.
        /// </summary>
        private ObservableCollection<EmojiRenderStyle> _allStyles;
        /// <summary>
        /// Can hold a style not in AllStyles: the CreateDefault fallback in LoadConfig and in
        /// DeleteStyle is not added to the list.
        /// </summary>
        private EmojiRenderStyle? _currentStyle;
        /// <summary>
        /// Set when the file failed to load and could not be copied aside either; saves are then
        /// skipped for this run so the defaults never overwrite the saved custom styles.
        /// </summary>
        private bool _saveBlocked;

        public static EmojiRenderStyleService Instance
        {
            get
            {
                // Double-checked: the outer test avoids locking once the instance exists, and the
                // inner one stops two threads that both saw null from constructing twice.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EmojiRenderStyleService();
                        }
                    }
                }
                return _instance;
            }
        }

        public ObservableCollection<EmojiRenderStyle> AllStyles => _allStyles;

        public EmojiRenderStyle? CurrentStyle
        {
            get => _currentStyle;
            set
            {
                // Null and the already-current style are ignored, with no save and no event;
                // otherwise the Id is stored, the file written and then subscribers notified, in
                // that order.
                if (_currentStyle != value && value != null)
                {
                    _currentStyle = value;
                    _data.CurrentStyleId = value.Id;
                    SaveConfig();
                    CurrentStyleChanged?.Invoke(this, value);
                }
            }
        }

        public event EventHandler<EmojiRenderStyle>? CurrentStyleChanged;

        private EmojiRenderStyleService()
        {
            string configDir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config");
            // Created before LoadConfig so later saves can write without checking for the folder.
            Directory.CreateDirectory(configDir);
            _configPath = Path.Combine(configDir, "emoji_render_styles.json");
            LoadConfig();
        }

        private void LoadConfig()
        {
            _data = new EmojiRenderStyleData();
            _allStyles = new ObservableCollection<EmojiRenderStyle>();

            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // A JSON literal "null" deserializes to null and is replaced with defaults;
                    // malformed JSON is caught below and also gives defaults, after the file is
                    // copied to emoji_render_styles.json.bak, which the next save leaves alone.
                    _data = JsonSerializer.Deserialize<EmojiRenderStyleData>(json) ?? new EmojiRenderStyleData();
                }
            }
            catch
            {
                _data = new EmojiRenderStyleData();
                try { File.Copy(_configPath, _configPath + ".bak", true); }
                catch { _saveBlocked = true; }
            }

            // 加载保存的自定义风格（从配置）
            var savedCustomIds = new HashSet<string>();
            // CustomStyles is null when the JSON sets it to null explicitly.
            if (_data.CustomStyles != null)
            {
                foreach (var style in _data.CustomStyles)
                {
                    // Forced to false so every loaded style is written back by SaveConfig,
                    // whatever the file said.
                    style.IsBuiltIn = false;
                    savedCustomIds.Add(style.Id);
                }
            }

            // 创建预设风格
            var presets = EmojiRenderStyle.CreatePresets();
            foreach (var preset in presets)
            {
                // 尝试用自定义版本覆盖预设（保留用户修改）
                var custom = _data.CustomStyles?.FirstOrDefault(s => s.Id == preset.Id);
                if (custom != null)
                {
                    _allStyles.Add(custom);
                }
                else
                {
                    _allStyles.Add(preset);
                }
            }

            // 添加不是预设的自定义风格
            if (_data.CustomStyles != null)
            {
                foreach (var custom in _data.CustomStyles)
                {
                    // Saved styles with non-preset Ids are appended in file order, duplicates
                    // included.
                    bool isPreset = presets.Any(p => p.Id == custom.Id);
                    if (!isPreset)
                    {
                        _allStyles.Add(custom);
                    }
                }
            }

            // 设置当前风格
            _currentStyle = _allStyles.FirstOrDefault(s => s.Id == _data.CurrentStyleId)
                            ?? _allStyles.FirstOrDefault()
                            ?? EmojiRenderStyle.CreateDefault();
        }

        private void SaveConfig()
        {
            // When blocked, every save path, ForceSave included, returns without writing.
            if (_saveBlocked) return;
            try
            {
                // Recomputed from the live list each time, so the file mirrors AllStyles as it is
                // at the moment of saving.
                _data.CustomStyles = _allStyles.Where(s => !s.IsBuiltIn).ToList();
                string json = JsonSerializer.Serialize(_data, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Overwrites the whole file; write errors are swallowed and the in-memory state is
                // left as it is.
                File.WriteAllText(_configPath, json);
            }
            catch
            {
                // 忽略保存错误
            }
        }

        public void AddStyle(EmojiRenderStyle style)
        {
            if (style == null) return;

            // Forced to non-built-in so it is saved; an empty Id gets a new GUID, a non-empty one
            // is kept as given, and the style is appended at the end.
            style.IsBuiltIn = false;
            if (string.IsNullOrEmpty(style.Id))
            {
                style.Id = Guid.NewGuid().ToString();
            }

            _allStyles.Add(style);
            SaveConfig();
        }

        public void UpdateStyle(EmojiRenderStyle style)
        {
            if (style == null) return;

            var existing = _allStyles.FirstOrDefault(s => s.Id == style.Id);
            if (existing != null)
            {
                // Replacing by index keeps the style's position and raises a single replace
                // notification on the ObservableCollection instead of a remove and an add.
                int index = _allStyles.IndexOf(existing);
                style.IsBuiltIn = false;
                _allStyles[index] = style;

                // 如果更新的是当前风格，刷新当前风格
                if (_currentStyle?.Id == style.Id)
                {
                    _currentStyle = style;
                    CurrentStyleChanged?.Invoke(this, style);
                }

                SaveConfig();
            }
            else
            {
                // An unknown Id is treated as a new style.
                AddStyle(style);
            }
        }

        /// <summary>
        /// 删除风格 - 预设风格还原为原始预设，自定义风格直接删除
        /// </summary>
        public bool DeleteStyle(string styleId)
        {
            var style = _allStyles.FirstOrDefault(s => s.Id == styleId);
            if (style == null)
                return false;

            // 检查是否是预设风格，如果是则替换为原始预设（而不是删除）
            var preset = EmojiRenderStyle.CreatePresets().FirstOrDefault(p => p.Id == styleId);
            if (preset != null)
            {
                // 还原为原始预设
                int index = _allStyles.IndexOf(style);
                _allStyles[index] = preset;

                // 如果删除的是当前风格，切换到预设
                if (_currentStyle?.Id == styleId)
                {
                    _currentStyle = preset;
                    CurrentStyleChanged?.Invoke(this, preset);
                }
            }
            else
            {
                // 自定义风格直接删除
                if (style.IsBuiltIn)
                    return false;

                _allStyles.Remove(style);

                // 如果删除的是当前风格，切换到第一个风格
                if (_currentStyle?.Id == styleId)
                {
                    // Goes through the setter, which saves and raises CurrentStyleChanged; the
                    // SaveConfig below then writes a second time.
                    CurrentStyle = _allStyles.FirstOrDefault() ?? EmojiRenderStyle.CreateDefault();
                }
            }

            SaveConfig();
            return true;
        }

        /// <summary>
        /// 通过ID获取风格
        /// </summary>
        public EmojiRenderStyle? GetStyleById(string styleId)
        {
            // First match by Id using ordinal string equality; null when there is none.
            return _allStyles.FirstOrDefault(s => s.Id == styleId);
        }

        /// <summary>
        /// 获取所有预设风格
        /// </summary>
        public IEnumerable<EmojiRenderStyle> GetBuiltInStyles()
        {
            // Deferred query over the live collection: results reflect changes made before
            // enumeration, and changing AllStyles while enumerating throws.
            return _allStyles.Where(s => s.IsBuiltIn);
        }

        /// <summary>
        /// 获取所有自定义风格
        /// </summary>
        public IEnumerable<EmojiRenderStyle> GetCustomStyles()
        {
            return _allStyles.Where(s => !s.IsBuiltIn);
        }

        /// <summary>
        /// 克隆风格
        /// </summary>
        public EmojiRenderStyle? CloneStyle(string styleId)
        {
            var style = GetStyleById(styleId);
            if (style == null)
                return null;

            // The copy is not added to AllStyles; pass it to AddStyle to keep it.
            return style.Clone(false);
        }

        /// <summary>
        /// 强制保存配置
        /// </summary>
        public void ForceSave()
        {
            // Subject to the same save block and swallowed errors as every other save.
            SaveConfig();
        }
    }
}
