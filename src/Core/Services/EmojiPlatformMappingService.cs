/*
 * Resolves an emoji string to an image file on disk for a chosen emoji set, looked up either by
 * platform enum or by folder name under a root folder picked once at construction. On the first
 * lookup for a set, its folder is scanned into a cache keyed by the emoji text parsed back out of
 * each file name. On a miss, candidate file names are built from the emoji's code points and
 * probed on disk, and any hit is added to the same cache. The two caches share one lock and are
 * cleared together by RefreshMappings. GetEmojiImagePath returns null for the Windows platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 表情平台映射服务 (单例)
    /// 
    /// 功能：管理不同平台的emoji贴图
    /// 
    /// 类文件夹结构：Resources/Emojis/[平台名]/（不存在时回退到 PlatformEmojis/[平台名]/）
    /// 例如：
    /// - Windows                          (使用系统Segoe UI Emoji字体，无需图片)
    /// - Resources/Emojis/notoemoji/      (Google Noto Emoji图片)
    /// - Resources/Emojis/twemoji/        (Twitter Twemoji图片)
    /// - Resources/Emojis/applemoji/      (Apple图片)
    /// 
    /// 命名规则：与文件夹无关，按文件名建立对应，支持以下前缀：
    /// - emoji_u2764.png  (直接Unicode码)
    /// - emoji_u1f600_1f64f.png  (多码点组合)
    /// - emoji_u2764-fe0f.png  (多码点组合)
    /// </summary>
    public class EmojiPlatformMappingService
    {
        /// <summary>
        /// Created on the first read of Instance and kept for the process, so the root folder it
        /// records is fixed from then on.
        /// </summary>
        private static EmojiPlatformMappingService? _instance;
        /// <summary>
        /// Guards both caches for GetEmojiImagePath, GetEmojiImagePathByFolder and RefreshMappings;
        /// GetAvailablePlatforms does not take it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Folder-name constants: WINDOWS_PLATFORM is used only in GetAvailablePlatformFolders and
        /// IsWindowsPlatform, and the other three are the folder names GetPlatformFolderPath gives
        /// for the Google, Twitter and Apple enum values.
        /// </summary>
        public const string WINDOWS_PLATFORM = "Windows";
        public const string GOOGLE_PLATFORM = "notoemoji";
        public const string TWITTER_PLATFORM = "twemoji";
        public const string APPLE_PLATFORM = "applemoji";
        
        /// <summary>
        /// 类文件夹根路径
        /// </summary>
        private readonly string _platformEmojisFolder;
        
        /// <summary>
        /// 平台文件夹 -> Emoji -> 图片路径 的映射
        /// </summary>
        private Dictionary<EmojiPlatformType, Dictionary<string, string>> _platformMappings;
        
        /// <summary>
        /// 文件夹名 -> Emoji -> 图片路径 的映射 (动态加载)
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _platformMappingsByName;
        
        public static EmojiPlatformMappingService Instance
        {
            // Lazy creation with ??=; the constructor only picks the root folder and allocates
            // empty caches, so no disk scan happens here.
            get { return _instance ??= new EmojiPlatformMappingService(); }
        }

        private EmojiPlatformMappingService()
        {
            string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
            // 优先尝试 Resources/Emojis，回退到 PlatformEmojis
            _platformEmojisFolder = Path.Combine(baseDir, "Resources", "Emojis");
            // Checked once: if Resources/Emojis is created later, this instance keeps using
            // PlatformEmojis for its whole life, even if that folder does not exist either.
            if (!Directory.Exists(_platformEmojisFolder))
            {
                _platformEmojisFolder = Path.Combine(baseDir, "PlatformEmojis");
            }
            // Both caches start empty and are filled per platform or per folder name on the first
            // lookup.
            _platformMappings = new Dictionary<EmojiPlatformType, Dictionary<string, string>>();
            _platformMappingsByName = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// 获取指定平台的emoji图片路径
        /// 根据文件夹名称匹配，文件名与文件夹无关
        /// </summary>
        public string GetEmojiImagePath(string emoji, EmojiPlatformType platform)
        {
            // Null or empty input returns null before the lock is taken.
            if (string.IsNullOrEmpty(emoji))
            {
                return null;
            }

            // Windows使用文本渲染，不需要图片
            if (platform == EmojiPlatformType.Windows)
            {
                return null;
            }

            // Load, lookup and the fallback probe all run under the lock because the fallback
            // writes hits into the same dictionary a concurrent lookup could be reading.
            lock (_lock)
            {
                // 懒加载平台映射
                if (!_platformMappings.ContainsKey(platform))
                {
                    // LoadPlatformMapping stores a dictionary for the platform, empty when the
                    // folder is missing, so the indexer below finds the key; if the scan throws,
                    // the exception leaves this method first.
                    LoadPlatformMapping(platform);
                }

                // 查找映射
                if (_platformMappings[platform].TryGetValue(emoji, out var imagePath))
                {
                    // Fast path: an exact match on the emoji string, including any FE0F or ZWJ
                    // characters it carries.
                    return imagePath;
                }

                // 尝试根据Unicode代码点查找对应的图片
                return FindImageByUnicodeCodepoint(emoji, platform);
            }
        }
        
        /// <summary>
        /// 加载指定平台的emoji映射（按文件夹扫描）
        /// </summary>
        private void LoadPlatformMapping(EmojiPlatformType platform)
        {
            var mapping = new Dictionary<string, string>();
            string platformFolder = GetPlatformFolderPath(platform);

            // A missing folder is cached as an empty map and not checked again until
            // RefreshMappings; later lookups for that platform go straight to the disk probe,
            // which finds nothing.
            if (!Directory.Exists(platformFolder))
            {
                _platformMappings[platform] = mapping;
                return;
            }

            // 扫描文件夹，建立emoji到图片的映射
            string[] supportedExtensions = { ".png", ".jpg", ".jpeg", ".svg", ".webp" };
            // Only top-level files are scanned and the extension test is case-insensitive, so
            // a.PNG counts while images in subfolders are ignored.
            var imageFiles = Directory.GetFiles(platformFolder)
                                     .Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                     .ToList();

            // If two files parse to the same emoji, e.g. 2764-fe0f.png and emoji_u2764_fe0f.svg,
            // the one enumerated later overwrites the earlier entry.
            foreach (string imagePath in imageFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(imagePath);
                
                // 解析文件名，提取emoji
                string emoji = ParseEmojiFromFileName(fileName);
                // Null (parsing threw) and empty (no part parsed as hex) results are skipped, so
                // unrelated images in the folder are simply left unmapped.
                if (!string.IsNullOrEmpty(emoji))
                {
                    // 使用扫描得到的图片路径
                    mapping[emoji] = imagePath;
                }
            }

            // Stored only after the whole folder is scanned, so an exception from GetFiles leaves
            // no entry and the next call scans again.
            _platformMappings[platform] = mapping;
        }

        /// <summary>
        /// 从文件名解析emoji
        /// 支持格式：
        /// - emoji_u2764 (直接Unicode码)
        /// - emoji_u1f600_1f64f (multi codepoint)
        /// - emoji_u2764-fe0f (complex codepoint)
        /// </summary>
        private string? ParseEmojiFromFileName(string fileName)
        {
            // Any exception, such as ConvertFromUtf32 rejecting a value above 0x10FFFF, makes the
            // whole file name unparsable and returns null.
            try
            {
                // 移除 emoji_u 前缀（如果存在）
                if (fileName.StartsWith("emoji_u"))
                {
                    // 7 is the length of "emoji_u"; the test is case-sensitive, so EMOJI_U1F600
                    // keeps its prefix, neither EMOJI nor U1F600 parses as hex, and the file is
                    // skipped.
                    fileName = fileName.Substring(7);
                }

                // 解析Unicode码点
                string[] parts = fileName.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                
                var emojiChars = new List<char>();
                
                foreach (string part in parts)
                {
                    if (part.ToLower() == "200d")
                    {
                        emojiChars.Add('\u200D'); // Zero Width Joiner
                        continue;
                    }
                    
                    if (part.ToLower() == "fe0f")
                    {
                        emojiChars.Add('\uFE0F'); // Variation Selector-16
                        continue;
                    }

                    // Parts that are not hex are skipped silently instead of failing the name,
                    // e.g. 1f600-copy keeps only U+1F600; hex too large for int also fails
                    // TryParse and is skipped.
                    if (int.TryParse(part, System.Globalization.NumberStyles.HexNumber, null, out int codepoint))
                    {
                        // Values above the Basic Multilingual Plane need two UTF-16 chars: 1f600
                        // becomes the pair D83D DE00, the same chars the emoji has in a C# string.
                        if (codepoint > 0xFFFF)
                        {
                            string surrogatePair = char.ConvertFromUtf32(codepoint);
                            emojiChars.AddRange(surrogatePair);
                        }
                        else
                        {
                            // Values up to 0xFFFF are cast to a single char, e.g. 2764 becomes
                            // U+2764.
                            emojiChars.Add((char)codepoint);
                        }
                    }
                }

                // Example: emoji_u2764-fe0f yields the two-char string U+2764 U+FE0F, while a name
                // with no hex parts yields an empty string.
                return new string(emojiChars.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 根据Unicode代码点查找图片
        /// </summary>
        private string? FindImageByUnicodeCodepoint(string emoji, EmojiPlatformType platform)
        {
            // Called only from GetEmojiImagePath inside its lock, after the exact match failed;
            // any exception, including an ill-formed surrogate pair rejected by ConvertToUtf32,
            // returns null.
            try
            {
                var codepoints = new List<string>();
                
                // Turns the emoji back into lowercase hex code points without leading zeros, e.g.
                // U+2764 U+FE0F becomes [2764, fe0f] and the pair D83D DE00 becomes [1f600].
                for (int i = 0; i < emoji.Length; i++)
                {
                    char c = emoji[i];
                    
                    // A surrogate with a following char is combined with it into one code point
                    // and the second char is skipped; a surrogate at the very end falls through to
                    // the last branch and is written as its own value.
                    if (char.IsSurrogate(c) && i + 1 < emoji.Length)
                    {
                        int codepoint = char.ConvertToUtf32(c, emoji[i + 1]);
                        codepoints.Add(codepoint.ToString("x"));
                        i++;
                    }
                    else if (c == 0x200D)
                    {
                        codepoints.Add("200d");
                    }
                    else if (c == 0xFE0F)
                    {
                        codepoints.Add("fe0f");
                    }
                    else
                    {
                        codepoints.Add(((int)c).ToString("x"));
                    }
                }

                // Same folder the scan used, so these probes find files the scan left unmapped or
                // mapped under different text, e.g. 2764.png maps to U+2764 alone, and a lookup of
                // U+2764 U+FE0F reaches it only through pattern 3 below.
                string platformFolder = GetPlatformFolderPath(platform);
                // Probe order is png, svg, jpg, jpeg, webp, so the first format in this list wins;
                // across the four name patterns a complete miss costs up to 20 File.Exists calls.
                string[] supportedExtensions = { ".png", ".svg", ".jpg", ".jpeg", ".webp" };

                // 策略1: 单codepoint直接匹配
                string singleCodepointName = string.Join("-", codepoints);
                // Pattern 1: code points joined by '-', e.g. [2764, fe0f] probes 2764-fe0f.png,
                // then 2764-fe0f.svg, and so on.
                foreach (string ext in supportedExtensions)
                {
                    string testPath = Path.Combine(platformFolder, singleCodepointName + ext);
                    if (File.Exists(testPath))
                    {
                        // Hits are added to the platform's cache so the next lookup of the same
                        // emoji returns from the exact-match path; the guard skips caching when no
                        // map is loaded for the platform.
                        if (_platformMappings.ContainsKey(platform))
                        {
                            _platformMappings[platform][emoji] = testPath;
                        }
                        return testPath;
                    }
                }

                // 策略2: 多codepoint组合匹配
                string multiCodepointName = "emoji_u" + string.Join("_", codepoints);
                // Pattern 2: the emoji_u prefix with '_' separators, e.g. [1f600] probes
                // emoji_u1f600.png.
                foreach (string ext in supportedExtensions)
                {
                    string testPath = Path.Combine(platformFolder, multiCodepointName + ext);
                    if (File.Exists(testPath))
                    {
                        if (_platformMappings.ContainsKey(platform))
                        {
                            _platformMappings[platform][emoji] = testPath;
                        }
                        return testPath;
                    }
                }

                // 策略3: 尝试忽略 ZWJ (200d) 后匹配
                var codepointsWithoutZWJ = codepoints.Where(cp => cp != "fe0f" && cp != "200d").ToList();
                // Runs only when FE0F or 200D was actually removed and something remains, e.g.
                // [2764, fe0f] becomes [2764] and probes 2764.png, then emoji_u2764.png; a plain
                // [1f600] skips it, and so does an emoji made only of those two characters.
                if (codepointsWithoutZWJ.Count > 0 && codepointsWithoutZWJ.Count != codepoints.Count)
                {
                    string simplifiedName = string.Join("-", codepointsWithoutZWJ);
                    
                    foreach (string ext in supportedExtensions)
                    {
                        string testPath = Path.Combine(platformFolder, simplifiedName + ext);
                        if (File.Exists(testPath))
                        {
                            if (_platformMappings.ContainsKey(platform))
                            {
                                _platformMappings[platform][emoji] = testPath;
                            }
                            return testPath;
                        }
                    }
                    
                    // 策略3.5: 多codepoint组合匹配（忽略ZWJ）
                    string simplifiedMultiCodepointName = "emoji_u" + string.Join("_", codepointsWithoutZWJ);
                    foreach (string ext in supportedExtensions)
                    {
                        string testPath = Path.Combine(platformFolder, simplifiedMultiCodepointName + ext);
                        if (File.Exists(testPath))
                        {
                            if (_platformMappings.ContainsKey(platform))
                            {
                                _platformMappings[platform][emoji] = testPath;
                            }
                            return testPath;
                        }
                    }
                }

                // Null when every pattern misses; the miss is not recorded, so the same probes run
                // again on the next call.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取平台显示名称
        /// </summary>
        public static string GetPlatformDisplayName(EmojiPlatformType platform)
        {
            // Enum values not listed here fall back to their enum name.
            return platform switch
            {
                EmojiPlatformType.Windows => "Windows 默认",
                EmojiPlatformType.Google => "Google (Noto Emoji)",
                EmojiPlatformType.Twitter => "Twitter (Twemoji)",
                EmojiPlatformType.Apple => "Apple",
                EmojiPlatformType.Microsoft => "Microsoft (Fluent)",
                EmojiPlatformType.Facebook => "Facebook",
                EmojiPlatformType.Samsung => "Samsung",
                _ => platform.ToString()
            };
        }

        /// <summary>
        /// 获取可用平台列表（枚举）
        /// </summary>
        public List<EmojiPlatformType> GetAvailablePlatforms()
        {
            // Windows is always listed first, with no disk check; the loop skips it so it is not
            // added twice.
            var platforms = new List<EmojiPlatformType> { EmojiPlatformType.Windows };

            foreach (EmojiPlatformType platform in Enum.GetValues(typeof(EmojiPlatformType)))
            {
                if (platform != EmojiPlatformType.Windows)
                {
                    string folderPath = GetPlatformFolderPath(platform);
                    // A platform counts as available only when its folder holds at least one
                    // top-level file with a supported extension; this reads the disk on every call
                    // and neither uses nor fills the caches.
                    if (Directory.Exists(folderPath))
                    {
                        string[] supportedExtensions = { ".png", ".jpg", ".jpeg", ".svg", ".webp" };
                        var files = Directory.GetFiles(folderPath);
                        if (files.Any(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                        {
                            platforms.Add(platform);
                        }
                    }
                }
            }

            return platforms;
        }

        /// <summary>
        /// 刷新映射缓存
        /// </summary>
        public void RefreshMappings()
        {
            // Only clears; folders are rescanned lazily on the next lookup. The lock keeps a
            // lookup in progress from seeing its cache cleared under it.
            lock (_lock)
            {
                _platformMappings.Clear();
                _platformMappingsByName.Clear();
            }
        }

        /// <summary>
        /// 获取平台文件夹路径
        /// </summary>
        public string GetPlatformFolderPath(EmojiPlatformType platform)
        {
            // Only Google, Twitter and Apple have their own folder names; any other value,
            // Microsoft for example, uses its enum name and gives <root>/Microsoft.
            string folderName = platform switch
            {
                EmojiPlatformType.Google => GOOGLE_PLATFORM,
                EmojiPlatformType.Twitter => TWITTER_PLATFORM,
                EmojiPlatformType.Apple => APPLE_PLATFORM,
                _ => platform.ToString()
            };
            // The root is the one chosen in the constructor, so paths point under Resources/Emojis
            // or PlatformEmojis.
            return Path.Combine(_platformEmojisFolder, folderName);
        }
        
        /// <summary>
        /// 获取 Emojis 文件夹中所有可用的平台文件夹
        /// </summary>
        public List<string> GetAvailablePlatformFolders()
        {
            // Windows comes first even when the root folder is missing; the other entries are
            // subfolder names as they appear on disk, added only if they hold a supported image,
            // and are the form GetEmojiImagePathByFolder takes.
            var folders = new List<string> { WINDOWS_PLATFORM };
            
            if (!Directory.Exists(_platformEmojisFolder))
            {
                return folders;
            }
            
            string[] supportedExtensions = { ".png", ".jpg", ".jpeg", ".svg", ".webp" };
            
            foreach (string dir in Directory.GetDirectories(_platformEmojisFolder))
            {
                string folderName = Path.GetFileName(dir);
                var files = Directory.GetFiles(dir);
                if (files.Any(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                {
                    folders.Add(folderName);
                }
            }
            
            return folders;
        }
        
        /// <summary>
        /// 检查文件夹名是否为Windows（特殊处理）
        /// </summary>
        public bool IsWindowsPlatform(string folderName)
        {
            // Case-insensitive, so windows and WINDOWS also match, unlike the folder-name cache
            // keys, which compare exactly.
            return string.Equals(folderName, WINDOWS_PLATFORM, StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// 获取指定文件夹的emoji图片路径（按文件夹名）
        /// 用于 PlatformEmojis 文件夹中的所有类型
        /// </summary>
        public string? GetEmojiImagePathByFolder(string emoji, string folderName)
        {
            // No Windows check is made here; a folder named Windows is scanned like any other
            // folder.
            if (string.IsNullOrEmpty(emoji) || string.IsNullOrEmpty(folderName))
                return null;
            
            // Shares the lock with GetEmojiImagePath, but the folder-name cache is separate from
            // the enum cache, so one folder reached both ways is scanned twice.
            lock (_lock)
            {
                // 懒加载文件夹映射
                if (!_platformMappingsByName.ContainsKey(folderName))
                {
                    // The cache key is the exact string passed, so Twemoji and twemoji get
                    // separate entries even where the file system treats them as one folder.
                    LoadPlatformMappingByFolder(folderName);
                }
                
                // 查找映射
                if (_platformMappingsByName.ContainsKey(folderName) && 
                    _platformMappingsByName[folderName].TryGetValue(emoji, out var imagePath))
                {
                    return imagePath;
                }
                
                // 尝试按文件名模式查找
                return FindImageByUnicodeCodepointInFolder(emoji, folderName);
            }
        }
        
        /// <summary>
        /// 按文件夹名加载 emoji 映射
        /// </summary>
        private void LoadPlatformMappingByFolder(string folderName)
        {
            var mapping = new Dictionary<string, string>();
            string folderPath = Path.Combine(_platformEmojisFolder, folderName);
            
            // A missing folder is cached as an empty map until RefreshMappings, as in
            // LoadPlatformMapping.
            if (!Directory.Exists(folderPath))
            {
                _platformMappingsByName[folderName] = mapping;
                return;
            }
            
            // 扫描文件夹，建立emoji到图片的映射
            string[] supportedExtensions = { ".png", ".jpg", ".jpeg", ".svg", ".webp" };
            // Same top-level, case-insensitive extension filter and name parsing as
            // LoadPlatformMapping; a later file with the same parsed emoji overwrites the earlier
            // entry.
            var imageFiles = Directory.GetFiles(folderPath)
                                     .Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                     .ToList();
            
            foreach (string imagePath in imageFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(imagePath);
                string? emoji = ParseEmojiFromFileName(fileName);
                if (!string.IsNullOrEmpty(emoji))
                {
                    mapping[emoji] = imagePath;
                }
            }
            
            _platformMappingsByName[folderName] = mapping;
        }
        
        /// <summary>
        /// 在指定文件夹中根据 Unicode 代码点查找图片
        /// </summary>
        private string? FindImageByUnicodeCodepointInFolder(string emoji, string folderName)
        {
            // Repeats the code-point conversion and the four name patterns of
            // FindImageByUnicodeCodepoint, but against a folder named directly under the root, and
            // caches hits in the folder-name map.
            try
            {
                var codepoints = new List<string>();
                
                for (int i = 0; i < emoji.Length; i++)
                {
                    char c = emoji[i];
                    
                    if (char.IsSurrogate(c) && i + 1 < emoji.Length)
                    {
                        int codepoint = char.ConvertToUtf32(c, emoji[i + 1]);
                        codepoints.Add(codepoint.ToString("x"));
                        i++;
                    }
                    else if (c == 0x200D)
                    {
                        codepoints.Add("200d");
                    }
                    else if (c == 0xFE0F)
                    {
                        codepoints.Add("fe0f");
                    }
                    else
                    {
                        codepoints.Add(((int)c).ToString("x"));
                    }
                }
                
                string folderPath = Path.Combine(_platformEmojisFolder, folderName);
                // Same probe order as the enum version, png first.
                string[] supportedExtensions = { ".png", ".svg", ".jpg", ".jpeg", ".webp" };
                
                // 策略1: 单codepoint直接匹配
                string singleCodepointName = string.Join("-", codepoints);
                foreach (string ext in supportedExtensions)
                {
                    string testPath = Path.Combine(folderPath, singleCodepointName + ext);
                    if (File.Exists(testPath))
                    {
                        // Caches the hit so the next lookup of this emoji in this folder returns
                        // from the exact-match path.
                        if (_platformMappingsByName.ContainsKey(folderName))
                        {
                            _platformMappingsByName[folderName][emoji] = testPath;
                        }
                        return testPath;
                    }
                }
                
                // 策略2: 多codepoint组合匹配
                string multiCodepointName = "emoji_u" + string.Join("_", codepoints);
                foreach (string ext in supportedExtensions)
                {
                    string testPath = Path.Combine(folderPath, multiCodepointName + ext);
                    if (File.Exists(testPath))
                    {
                        if (_platformMappingsByName.ContainsKey(folderName))
                        {
                            _platformMappingsByName[folderName][emoji] = testPath;
                        }
                        return testPath;
                    }
                }
                
                // 策略3: 尝试忽略ZWJ后匹配
                var codepointsWithoutZWJ = codepoints.Where(cp => cp != "fe0f" && cp != "200d").ToList();
                // Only when FE0F or 200D was removed and at least one code point is left.
                if (codepointsWithoutZWJ.Count > 0 && codepointsWithoutZWJ.Count != codepoints.Count)
                {
                    string simplifiedName = string.Join("-", codepointsWithoutZWJ);
                    
                    foreach (string ext in supportedExtensions)
                    {
                        string testPath = Path.Combine(folderPath, simplifiedName + ext);
                        if (File.Exists(testPath))
                        {
                            if (_platformMappingsByName.ContainsKey(folderName))
                            {
                                _platformMappingsByName[folderName][emoji] = testPath;
                            }
                            return testPath;
                        }
                    }
                    
                    // 多codepoint组合匹配（忽略ZWJ）
                    string simplifiedMultiCodepointName = "emoji_u" + string.Join("_", codepointsWithoutZWJ);
                    foreach (string ext in supportedExtensions)
                    {
                        string testPath = Path.Combine(folderPath, simplifiedMultiCodepointName + ext);
                        if (File.Exists(testPath))
                        {
                            if (_platformMappingsByName.ContainsKey(folderName))
                            {
                                _platformMappingsByName[folderName][emoji] = testPath;
                            }
                            return testPath;
                        }
                    }
                }
                
                // Misses are not cached and are probed again on each call.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
