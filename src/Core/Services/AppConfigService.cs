/*
 * Keeps the app's settings in Config/appconfig.json beside the executable. They are loaded once at
 * construction into a single AppConfigData instance that every getter reads and every setter
 * changes before rewriting the whole file. A separate set of lower-cased disabled process names is
 * built from the saved app list at load and on SaveConfig, and IsProcessEnabled consults only that
 * set. GetInstalledApps merges uninstall registry entries and a fixed list of common apps,
 * overlays saved enabled flags and attaches icons. If an existing file can't be read and can't be
 * backed up, writes are refused for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 应用配置服务 - 管理应用过滤配置
    /// 设计原则：默认所有应用都可输入，只有用户明确设置禁用的应用才不能输入
    /// </summary>
    public class AppConfigService
    {
        private readonly string _configPath;
        private AppConfigData _config; // 使用强类型配置
        private HashSet<string> _disabledProcessNames; // 独立禁用列表，避免配置反序列化的状态混乱
        private bool _saveBlocked; // 配置文件读取失败且无法另存副本时为 true，本次运行不再写入，免得用默认值覆盖用户的配置

        public AppConfigService()
        {
            // 确保Config文件夹存在
            var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            // CreateDirectory does nothing when the folder already exists; the folder has to exist
            // before SaveConfigInternal can write the file.
            Directory.CreateDirectory(configDir);
            _configPath = Path.Combine(configDir, "appconfig.json");
            // Runs before any getter can, and LoadConfig assigns both _config and
            // _disabledProcessNames first, so neither is null after construction.
            LoadConfig();
        }

        /// <summary>
        /// 获取已安装的应用程序列表（从注册表和常见目录）
        /// 注意：如果配置中没有设置某个应用，默认为启用
        /// </summary>
        public ObservableCollection<AppConfigItem> GetInstalledApps()
        {
            // Keyed by lower-cased process name, so the first source to add a name wins: the
            // native uninstall key, then WOW6432Node, then the common list.
            var apps = new Dictionary<string, AppConfigItem>();

            // 从注册表获取已安装应用
            GetAppsFromRegistry(apps, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            GetAppsFromRegistry(apps, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

            // 添加常用应用
            AddCommonApps(apps);

            // 应用已保存的配置（覆盖默认）
            // 注意：配置文件中只保存用户明确设置过的应用
            foreach (var configApp in _config.Apps)
            {
                // Saved entries whose process name the scan did not find are skipped and do not
                // appear in the result; matching ignores case, e.g. saved "Code" updates the
                // scanned "code" entry.
                if (apps.ContainsKey(configApp.ProcessName.ToLower()))
                {
                    // 只更新用户明确保存过的 IsEnabled 状态
                    apps[configApp.ProcessName.ToLower()].IsEnabled = configApp.IsEnabled;
                }
            }

            // Sorted by display name; icons are then loaded synchronously, one app at a time,
            // before the collection is returned.
            var result = new ObservableCollection<AppConfigItem>(apps.Values.OrderBy(a => a.Name));
            
            // 加载应用图标
            foreach (var app in result)
            {
                LoadAppIcon(app);
            }
            
            return result;
        }

        /// <summary>
        /// 加载应用程序图标
        /// </summary>
        private void LoadAppIcon(AppConfigItem app)
        {
            // Any failure, such as an inaccessible folder or an unreadable file, leaves IconImage
            // unchanged and lets the remaining apps still get their icons.
            try
            {
                // 尝试从文件路径提取图标
                string? iconSourcePath = null;
                
                // IconPath is tried first; for registry entries it is the DisplayIcon path with
                // any ",index" suffix removed, while common apps have neither IconPath nor Path
                // and so get no icon.
                if (!string.IsNullOrEmpty(app.IconPath) && File.Exists(app.IconPath))
                {
                    iconSourcePath = app.IconPath;
                }
                else if (!string.IsNullOrEmpty(app.Path) && Directory.Exists(app.Path))
                {
                    // 查找目录中的 exe 文件
                    var exeFiles = Directory.GetFiles(app.Path, "*.exe", SearchOption.TopDirectoryOnly);
                    if (exeFiles.Length > 0)
                    {
                        // Takes whichever exe Directory.GetFiles lists first; that order is not
                        // guaranteed, so the icon may come from any executable in the folder.
                        iconSourcePath = exeFiles[0];
                    }
                }
                
                if (!string.IsNullOrEmpty(iconSourcePath) && File.Exists(iconSourcePath))
                {
                    // The using disposes the Icon when this block ends, after
                    // CreateBitmapSourceFromHIcon has used its handle.
                    using var icon = System.Drawing.Icon.ExtractAssociatedIcon(iconSourcePath);
                    if (icon != null)
                    {
                        // 将系统图标转换为 WPF BitmapSource
                        var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        
                        bitmapSource.Freeze(); // 冻结以支持跨线程访问
                        app.IconImage = bitmapSource;
                    }
                }
            }
            catch
            {
                // 图标加载失败，忽略
            }
        }

        /// <summary>
        /// Adds an enabled entry for each subkey that has a DisplayName and a derivable process
        /// name; an error on one subkey skips only that subkey, and an error opening the key skips
        /// the whole key.
        /// </summary>
        private void GetAppsFromRegistry(Dictionary<string, AppConfigItem> apps, string keyPath)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key == null) return;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = key.OpenSubKey(subKeyName);
                        if (subKey == null) continue;

                        var displayName = subKey.GetValue("DisplayName") as string;
                        var installLocation = subKey.GetValue("InstallLocation") as string;
                        var displayIcon = subKey.GetValue("DisplayIcon") as string;

                        if (string.IsNullOrWhiteSpace(displayName)) continue;

                        // 尝试从 DisplayIcon 获取进程名
                        string? processName = null;
                        // Contains is case-sensitive, so a DisplayIcon written with ".EXE" falls
                        // through to the InstallLocation search instead.
                        if (!string.IsNullOrEmpty(displayIcon) && displayIcon.Contains(".exe"))
                        {
                            // Example: DisplayIcon "C:\Apps\Foo\foo.exe",0 splits on the comma,
                            // loses its quotes to give C:\Apps\Foo\foo.exe, and yields process
                            // name "foo".
                            processName = Path.GetFileNameWithoutExtension(displayIcon.Split(',')[0].Trim('"'));
                        }
                        else if (!string.IsNullOrEmpty(installLocation))
                        {
                            // 查找目录中的 exe 文件
                            try
                            {
                                var exeFiles = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                                if (exeFiles.Length > 0)
                                {
                                    // The first exe listed becomes the process name, which may not
                                    // be the program that actually runs.
                                    processName = Path.GetFileNameWithoutExtension(exeFiles[0]);
                                }
                            }
                            catch { }
                        }

                        // Entries with neither a DisplayIcon naming an .exe nor an exe in
                        // InstallLocation can't be matched to a process and are left out.
                        if (string.IsNullOrEmpty(processName)) continue;

                        // 检查是否已存在（避免重复）
                        var lowerName = processName.ToLower();
                        
                        if (!apps.ContainsKey(lowerName))
                        {
                            // Kept even when DisplayIcon is empty or has no .exe, because
                            // LoadAppIcon checks File.Exists before using it.
                            var iconFilePath = displayIcon?.Split(',')[0].Trim('"') ?? "";
                            apps[lowerName] = new AppConfigItem
                            {
                                Name = displayName,
                                ProcessName = processName,
                                Path = installLocation ?? "",
                                IconPath = iconFilePath,
                                IsEnabled = true // 默认启用
                            };
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds well-known apps the registry scan may miss; when a process name was already found
        /// in the registry, the registry entry keeps its display name, path and icon.
        /// </summary>
        private void AddCommonApps(Dictionary<string, AppConfigItem> apps)
        {
            // 常用应用列表 - 仅用于显示，默认启用
            var commonApps = new[]
            {
                ("记事本", "notepad"),
                ("写字板", "wordpad"),
                ("Microsoft Word", "WINWORD"),
                ("Microsoft Excel", "EXCEL"),
                ("Microsoft PowerPoint", "POWERPNT"),
                ("Visual Studio", "devenv"),
                ("Visual Studio Code", "Code"),
                ("Chrome", "chrome"),
                ("Edge", "msedge"),
                ("Firefox", "firefox"),
                ("微信", "WeChat"),
                ("QQ", "QQ"),
                ("企业微信", "WXWork"),
                ("钉钉", "DingTalk"),
                ("飞书", "Lark"),
                ("Slack", "slack"),
                ("Discord", "Discord"),
                ("Telegram", "Telegram"),
                ("Notion", "Notion"),
                ("Obsidian", "Obsidian"),
                ("Typora", "Typora")
            };

            foreach (var (name, process) in commonApps)
            {
                // Only the dictionary key is lower-cased; ProcessName keeps the listed casing,
                // e.g. key "winword" with ProcessName "WINWORD".
                var lowerName = process.ToLower();
                
                if (!apps.ContainsKey(lowerName))
                {
                    apps[lowerName] = new AppConfigItem
                    {
                        Name = name,
                        ProcessName = process,
                        IsEnabled = true // 默认启用
                    };
                }
            }
        }

        /// <summary>
        /// 判断指定进程是否可以输入表情
        /// </summary>
        public bool IsProcessEnabled(string processName)
        {
            // A null or empty name returns DefaultEnabled, which defaults to true and which no
            // setter here changes.
            if (string.IsNullOrEmpty(processName)) return _config.DefaultEnabled;
            
            // Matching ignores case because the set holds ToLower names; any process not in the
            // set, including one never listed anywhere, counts as enabled.
            var lowerProcess = processName.ToLower();
            
            // 检查是否在禁用列表中
            return !_disabledProcessNames.Contains(lowerProcess);
        }

        /// <summary>
        /// 保存应用配置
        /// </summary>
        public void SaveConfig(IEnumerable<AppConfigItem> apps)
        {
            // 更新配置中的应用列表
            _config.Apps = apps.ToList();
            // The disabled set is refreshed before writing, so IsProcessEnabled follows the new
            // choices even if the write throws; apps is enumerated twice, so it needs to be a
            // collection that can be read again.
            _disabledProcessNames = new HashSet<string>(apps.Where(a => !a.IsEnabled).Select(a => a.ProcessName.ToLower()));
            
            // Errors propagate from here, including the IOException raised while writes are
            // blocked.
            SaveConfigInternal(rethrow: true);
        }

        /// <summary>
        /// Every setter writes the whole file. Only SaveConfig(apps) rethrows a failed write, since
        /// all its callers catch and report it; for the other setters, whose UI callers have no
        /// catch, errors are swallowed, so a failed save leaves memory and disk out of step without
        /// notice.
        /// </summary>
        private void SaveConfigInternal(bool rethrow = false)
        {
            try
            {
                // Throwing instead of returning lets the rethrow path report the blocked state;
                // without rethrow it is swallowed like any other write error.
                if (_saveBlocked) throw new IOException("appconfig.json 启动时读取失败，为免覆盖本次不再写入");
                var options = new JsonSerializerOptions 
                { 
                    WriteIndented = true
                };
                var json = JsonSerializer.Serialize(_config, options);
                // Rewrites the whole file from _config, so every setting, merit counts included,
                // is persisted on each call.
                File.WriteAllText(_configPath, json);
            }
            catch (Exception) when (!rethrow)
            {
                // 配置保存失败，静默忽略
            }
        }

        /// <summary>
        /// 标记所有应用为可用/禁用
        /// </summary>
        public void SetAllEnabled(ObservableCollection<AppConfigItem> apps, bool enabled)
        {
            // Changes only the items in memory; neither the disabled set nor the file changes
            // until SaveConfig is called with them.
            foreach (var app in apps)
            {
                app.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// 获取表情预加载是否开启
        /// </summary>
        public bool GetGifPreloadEnabled()
        {
            return _config.GifPreloadEnabled;
        }

        /// <summary>
        /// 设置表情预加载开关
        /// </summary>
        public void SetGifPreloadEnabled(bool enabled)
        {
            _config.GifPreloadEnabled = enabled;
            SaveConfigInternal();
        }

        #region 按键触发配置

        public (bool allKeysEnabled, List<int> enabledKeyCodes) GetKeyTriggerConfig()
        {
            // A null list read from the file is returned as an empty list but is not stored back.
            return (_config.AllKeysEnabled, _config.EnabledKeyCodes ?? new List<int>());
        }

        public void SetKeyTriggerConfig(bool allKeysEnabled, List<int> enabledKeyCodes)
        {
            _config.AllKeysEnabled = allKeysEnabled;
            // Null becomes an empty list, so with allKeysEnabled false no key triggers.
            _config.EnabledKeyCodes = enabledKeyCodes ?? new List<int>();
            SaveConfigInternal();
        }

        public bool IsKeyEnabled(int keyCode)
        {
            // AllKeysEnabled overrides the list; otherwise only listed codes pass, e.g. 65 passes
            // under the default list while 110 lies outside all its ranges.
            if (_config.AllKeysEnabled) return true;
            return _config.EnabledKeyCodes != null && _config.EnabledKeyCodes.Contains(keyCode);
        }

        #endregion

        #region 情绪检测配置

        public bool GetEmotionDetectionEnabled()
        {
            return _config.EmotionDetectionEnabled;
        }

        public void SetEmotionDetectionEnabled(bool enabled)
        {
            _config.EmotionDetectionEnabled = enabled;
            SaveConfigInternal();
        }

        public double GetEmotionCooldownSeconds()
        {
            return _config.EmotionCooldownSeconds;
        }

        public void SetEmotionCooldownSeconds(double seconds)
        {
            // Stored as given, with no range check.
            _config.EmotionCooldownSeconds = seconds;
            SaveConfigInternal();
        }

        public int GetEmotionMinMatchLength()
        {
            return _config.EmotionMinMatchLength;
        }

        public void SetEmotionMinMatchLength(int length)
        {
            _config.EmotionMinMatchLength = length;
            SaveConfigInternal();
        }

        public bool GetEmotionFuzzyMatchEnabled()
        {
            return _config.EmotionFuzzyMatchEnabled;
        }

        public void SetEmotionFuzzyMatchEnabled(bool enabled)
        {
            _config.EmotionFuzzyMatchEnabled = enabled;
            SaveConfigInternal();
        }

        public bool GetEmotionPrefixMatchEnabled()
        {
            return _config.EmotionPrefixMatchEnabled;
        }

        public void SetEmotionPrefixMatchEnabled(bool enabled)
        {
            _config.EmotionPrefixMatchEnabled = enabled;
            SaveConfigInternal();
        }

        public bool GetEmotionExactMatchOnly()
        {
            return _config.EmotionExactMatchOnly;
        }

        public void SetEmotionExactMatchOnly(bool enabled)
        {
            _config.EmotionExactMatchOnly = enabled;
            SaveConfigInternal();
        }

        public void ResetEmotionSettings()
        {
            _config.EmotionDetectionEnabled = false;
            // These values equal the property initializers in AppConfigData, so a reset matches
            // the state of a fresh file; the two need to stay in step.
            _config.EmotionCooldownSeconds = 5.0;
            _config.EmotionMinMatchLength = 3;
            _config.EmotionFuzzyMatchEnabled = false;
            _config.EmotionPrefixMatchEnabled = true;
            _config.EmotionExactMatchOnly = false;
            SaveConfigInternal();
        }

        #endregion

        #region 电子木鱼功德统计

        /// <summary>
        /// 获取今日各木鱼的敲击统计
        /// </summary>
        public Dictionary<string, int> GetMeritCounts()
        {
            // Local date as yyyy-MM-dd, compared as a string with the stored date; the empty date
            // of a new file also triggers the reset.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            
            if (_config.MeritWoodenFishDate != today)
            {
                _config.MeritWoodenFishCount = 0;
                _config.MeritCounts = new Dictionary<string, int>();
                _config.MeritWoodenFishDate = today;
                // Saved at once, so the cleared counts replace the previous day's on disk even if
                // no tap follows.
                SaveConfigInternal();
            }

            // Covers a file that stores MeritCounts as null; the new empty dictionary reaches disk
            // only on the next save.
            if (_config.MeritCounts == null)
            {
                _config.MeritCounts = new Dictionary<string, int>();
            }

            // Returns the live dictionary, not a copy, so callers see later increments and any
            // change they make is included in the next save.
            return _config.MeritCounts;
        }

        /// <summary>
        /// 记录一次单个木鱼的功德敲击
        /// </summary>
        /// <param name="key">木鱼标识</param>
        /// <returns>更新后的各木鱼计数字典</returns>
        public Dictionary<string, int> IncrementMeritCount(string key)
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            
            // Same day-change reset as GetMeritCounts, but without its own save because the save
            // below covers it.
            if (_config.MeritWoodenFishDate != today)
            {
                _config.MeritWoodenFishCount = 0;
                _config.MeritCounts = new Dictionary<string, int>();
                _config.MeritWoodenFishDate = today;
            }

            if (_config.MeritCounts == null)
            {
                _config.MeritCounts = new Dictionary<string, int>();
            }

            // 递增指定木鱼计数
            if (_config.MeritCounts.ContainsKey(key))
                _config.MeritCounts[key]++;
            else
                _config.MeritCounts[key] = 1;

            // 同时维护总计数
            _config.MeritWoodenFishCount++;
            // Each tap rewrites the whole file; if the write fails it is swallowed and the count
            // exists only in memory.
            SaveConfigInternal();
            // Example: the first tap of key "a" on a new day gives {"a": 1} with total 1; a second
            // tap gives {"a": 2} with total 2.
            return _config.MeritCounts;
        }

        #endregion
        /// <summary>
        /// A missing file counts as a first run and gets the default key list; an existing file
        /// that can't be read or parsed also gets the default key list and is backed up.
        /// </summary>
        private void LoadConfig()
        {
            // 重置状态
            _config = new AppConfigData();
            _disabledProcessNames = new HashSet<string>();

            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    // A JSON literal null deserializes to null and is replaced with defaults;
                    // properties missing from the file keep the AppConfigData initializers.
                    _config = JsonSerializer.Deserialize<AppConfigData>(json) ?? new AppConfigData();
                    
                    // 重建禁用列表
                    _disabledProcessNames = new HashSet<string>(_config.Apps.Where(a => !a.IsEnabled).Select(a => a.ProcessName.ToLower()));
                }
                else
                {
                    // 首次运行 - 默认初始化按键配置（包含 A-Z, 0-9, 数字键盘, Space）
                    InitializeDefaultKeyConfig();
                }
            }
            catch (Exception)
            {
                // 加载失败时重新初始化；先把原文件另存为 .bak，另存也失败（如文件被占用）时本次不再写入
                InitializeDefaultKeyConfig();
                // Overwrites any earlier .bak; if the copy throws, _saveBlocked stops every later
                // write so the unreadable file stays as it is.
                try { File.Copy(_configPath, _configPath + ".bak", true); }
                catch { _saveBlocked = true; }
            }
        }

        /// <summary>
        /// Builds 47 codes: 26 from 65–90, 10 from 48–57, 10 from 96–105, plus 32.
        /// </summary>
        private void InitializeDefaultKeyConfig()
        {
            var defaultKeys = new List<int>();

            // 字母 A-Z (65-90)
            for (int i = 65; i <= 90; i++) defaultKeys.Add(i);
            // 数字 0-9 (48-57)
            for (int i = 48; i <= 57; i++) defaultKeys.Add(i);
            // 数字键盘 0-9 (96-105)
            for (int i = 96; i <= 105; i++) defaultKeys.Add(i);
            // 空格 (32)
            defaultKeys.Add(32);

            _config.EnabledKeyCodes = defaultKeys;
            // List mode, so only these 47 codes trigger until the user changes the setting.
            _config.AllKeysEnabled = false;
        }
        public bool IsFirstRun()
        {
            // True until MarkSecurityTipShown clears it; nothing else here sets it to false.
            return _config.IsFirstRun;
        }

        public bool IsSecurityTipShown()
        {
            return _config.SecurityTipShown;
        }

        public void MarkSecurityTipShown()
        {
            // Both flags change together in one write, so the first-run state ends only once the
            // tip has been shown.
            _config.SecurityTipShown = true;
            _config.IsFirstRun = false;
            SaveConfigInternal();
        }

    }

    /// <summary>
    /// 强类型配置数据类
    /// </summary>
    public class AppConfigData
    {
        /// <summary>
        /// Holds what was last passed to SaveConfig; entries with IsEnabled false rebuild the
        /// disabled set at load.
        /// </summary>
        public List<AppConfigItem> Apps { get; set; } = new();
        public bool DefaultEnabled { get; set; } = true;
        public bool GifPreloadEnabled { get; set; } = true;

        public bool AllKeysEnabled { get; set; }
        /// <summary>
        /// Empty unless filled by InitializeDefaultKeyConfig or by the file, so a parsed file
        /// without this property enables no key in list mode.
        /// </summary>
        public List<int> EnabledKeyCodes { get; set; } = new();

        public bool EmotionDetectionEnabled { get; set; }
        public double EmotionCooldownSeconds { get; set; } = 5.0;
        public int EmotionMinMatchLength { get; set; } = 3;
        public bool EmotionFuzzyMatchEnabled { get; set; }
        public bool EmotionPrefixMatchEnabled { get; set; } = true;
        public bool EmotionExactMatchOnly { get; set; }

        /// <summary>
        /// 电子木鱼今日累计敲击次数（总计）
        /// </summary>
        public int MeritWoodenFishCount { get; set; }
        /// <summary>
        /// 功德记录日期（yyyy-MM-dd 格式），跨天自动归零
        /// </summary>
        public string MeritWoodenFishDate { get; set; } = "";
        /// <summary>
        /// 各木鱼独立计数字典
        /// </summary>
        public Dictionary<string, int> MeritCounts { get; set; } = new();

        /// <summary>
        /// Defaults to true, so a file without this property is treated as a first run.
        /// </summary>
        public bool IsFirstRun { get; set; } = true;

        /// <summary>
        /// 是否已显示过安全须知弹窗
        /// </summary>
        public bool SecurityTipShown { get; set; }
    }

}
