/*
 * Keeps an in-memory map from category name to image items, built by scanning each direct
 * subfolder of an ImageLibrary folder beside the executable for files with one of seven image
 * extensions. A singleton, created lazily, runs the constructor once; the constructor creates the
 * library root if it is missing and moves images from an older per-user folder into the "我的图片"
 * category. LoadAllImagesAsync or EnsureLoaded fills the map, and the _isLoaded flag then stops
 * further scans until RefreshLibrary clears it. Import, delete and category operations change
 * folders on disk and then patch the map to match. A separate cache holds frozen, DPI-scaled GIF
 * bitmaps, and image sizes are read only when an item asks for them.
 */
using EmojiTyping.Core.Helpers;
using EmojiTyping.Models;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 图片库服务 - 管理内置图片库（按文件夹分类）
    /// </summary>
    public class ImageLibraryService
    {
        /// <summary>
        /// Set on the first read of Instance through ??=, so the constructor's folder creation and
        /// migration run at that moment rather than at application start.
        /// </summary>
        private static ImageLibraryService? _instance;
        public static ImageLibraryService Instance => _instance ??= new ImageLibraryService();

        /// <summary>
        /// Absolute path of ImageLibrary under the application base directory; each direct
        /// subfolder is one category, and the folder name is the category key.
        /// </summary>
        private readonly string _imageLibraryFolder;
        /// <summary>
        /// The folder is %APPDATA%\EmojiTyping\Images. Only MigrateOldUserImages reads it, and that
        /// method empties the folder and may delete it.
        /// </summary>
        private readonly string _oldUserImagesFolder;

        /// <summary>
        /// Concurrent, since the worker of LoadAllImagesAsync and background callers of
        /// GetImagesByCategory rescan or read it while the UI thread rescans, imports or deletes.
        /// </summary>
        private ConcurrentDictionary<string, List<EmojiItem>> _imagesByCategory;
        /// <summary>
        /// Set only after a scan finishes. While it is false, every getter calls EnsureLoaded,
        /// which scans synchronously on the calling thread.
        /// </summary>
        private bool _isLoaded;

        private ImageLibraryService()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            _imageLibraryFolder = Path.Combine(appDir, "ImageLibrary");

            // 旧的用户图片文件夹（用于迁移）
            _oldUserImagesFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EmojiTyping", "Images");

            _imagesByCategory = new ConcurrentDictionary<string, List<EmojiItem>>();

            // Only the root is created; no default categories are added, so a fresh library starts
            // with an empty map.
            if (!Directory.Exists(_imageLibraryFolder))
            {
                InitializeImageLibrary();
            }

            // 迁移旧数据
            MigrateOldUserImages();
        }

        /// <summary>
        /// 异步加载所有图片并预加载缩略图
        /// </summary>
        public async Task LoadAllImagesAsync()
        {
            // Returns at once after any earlier load, including a synchronous one done by
            // EnsureLoaded, so in that case thumbnails are never preloaded here.
            if (_isLoaded)
                return;

            // Scanning and thumbnail work run on a thread-pool thread so the awaiting caller is
            // not blocked; the flag is set only after both steps complete.
            await Task.Run(() =>
            {
                // 扫描所有分类文件夹
                LoadAllCategories();

                // 预加载所有缩略图（创建缩略图对象并缓存）
                // 这样首次打开表情面板时就能直接显示，无需再等待缩略图生成
                PreloadAllThumbnails();
            });

            _isLoaded = true;
        }

        /// <summary>
        /// GIF预加载开关
        /// </summary>
        private bool _gifPreloadEnabled = true;

        /// <summary>
        /// 缓存GIF BitmapSource对象的字典（用于减少内存分配和垃圾回收）
        /// Key: 图片路径
        /// Value: 冻结后的BitmapSource对象（可跨线程安全访问）
        /// </summary>
        private readonly ConcurrentDictionary<string, BitmapSource> _gifCache = new();

        /// <summary>
        /// 设置GIF预加载开关
        /// </summary>
        public void SetGifPreloadEnabled(bool enabled)
        {
            // Turning preloading off also drops every cached bitmap, so GetCachedGif returns null
            // for all paths until preloading is on again and has run.
            _gifPreloadEnabled = enabled;
            if (!enabled)
            {
                _gifCache.Clear();
            }
        }

        /// <summary>
        /// 异步预加载GIF文件
        /// 将GIF解码为BitmapSource并缓存
        /// 使用智能批次加载策略：先加载首屏，再后台加载其他
        /// </summary>
        /// <param name="images">图片项集合</param>
        /// <param name="highPriority">是否高优先级（首屏）</param>
        public async Task PreloadGifsAsync(List<EmojiItem> images, bool highPriority = true)
        {
            // When preloading is disabled, nothing is decoded and the cache is left unchanged.
            if (!_gifPreloadEnabled)
                return;

            // Keeps only image items whose format is gif, compared case-insensitively, and whose
            // path is not cached yet. A path that appears twice in the input is decoded twice, and
            // the second write replaces the first.
            var gifPaths = images
                .Where(img => img.Type == EmojiItemType.Image && 
                             img.ImageFormat?.ToLowerInvariant() == "gif")
                .Select(img => img.ImagePath)
                .Where(path => !_gifCache.ContainsKey(path))
                .ToList();

            // With nothing to decode, the method returns before any thread-pool work or dispatcher
            // call.
            if (gifPaths.Count == 0)
                return;

            // 记录开始时间（用于性能分析）
            var startTime = DateTime.Now;

            // Parallel.ForEach blocks until every path is done, so it runs inside Task.Run to keep
            // that wait off the caller's thread.
            await Task.Run(async () =>
            {
                // 批次大小控制：首屏高优先级，后续低优先级
                var maxDegreeOfParallelism = highPriority ? 3 : 1;
                // First-screen batches decode up to three GIFs at a time. Background batches
                // decode one at a time and wait 100 ms first, giving an earlier batch a head
                // start.
                var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

                // 非首屏GIF延迟100ms开始加载
                if (!highPriority)
                {
                    await Task.Delay(100);
                }

                // 获取主窗口的DPI缩放比
                double dpiScaleX = 1.0;
                try
                {
                    // The main window's PresentationSource can only be read on the UI thread, so
                    // Dispatcher.Invoke marshals the read and blocks this worker until it returns.
                    // Any failure here, including a null Application.Current, leaves the scale at
                    // 1.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var mainWindow = Application.Current.MainWindow;
                        if (mainWindow != null)
                        {
                            var presentationSource = PresentationSource.FromVisual(mainWindow);
                            if (presentationSource?.CompositionTarget != null)
                            {
                                var matrix = presentationSource.CompositionTarget.TransformFromDevice;
                                // TransformFromDevice maps device pixels to 1/96-inch units, so a
                                // unit X vector shrinks by the display scale. At 150% it becomes
                                // about 0.667 long, and 1 / 0.667 gives 1.5.
                                dpiScaleX = 1.0 / matrix.Transform(new Vector(1, 0)).Length;
                            }
                        }
                    });
                }
                catch
                {
                    dpiScaleX = 1.0;
                }

                // 计算实际解码宽度（考虑DPI缩放，避免高DPI下分辨率不足导致的缩放模糊）
                var scaledDecodeWidth = (int)(256 * dpiScaleX);

                // Each GIF is decoded to a width of 256 times the scale, truncated to an int, e.g.
                // 384 px at 150% or 320 px at 125%; the height follows the aspect ratio.
                Parallel.ForEach(gifPaths, options, path =>
                {
                    // A file that fails to decode is silently left out of the cache, so a later
                    // preload call tries it again.
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                        // OnLoad reads the whole file during EndInit, so the file is not held open
                        // afterwards and decode errors are thrown inside this try.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth = scaledDecodeWidth;
                        bitmap.EndInit();
                        // Freezing lets the bitmap, created on a pool thread, be used from the UI
                        // thread and from any other thread.
                        bitmap.Freeze();

                        _gifCache[path] = bitmap;
                    }
                    catch (Exception)
                    {
                    }
                });
            });

            // 性能计时用于调试，当前不输出日志
            _ = (DateTime.Now - startTime).TotalMilliseconds;
        }

        /// <summary>
        /// 获取已预加载的GIF BitmapSource
        /// </summary>
        public BitmapSource? GetCachedGif(string path)
        {
            // Null covers paths never preloaded, paths that failed to decode, and entries removed
            // by disabling preloading or by ClearGifCache.
            return _gifCache.TryGetValue(path, out var bitmap) ? bitmap : null;
        }

        /// <summary>
        /// 获取缓存统计信息
        /// </summary>
        public (int cachedCount, long estimatedMemory) GetCacheStats()
        {
            var cachedCount = _gifCache.Count;
            // The estimate is the count times 100, e.g. 12 cached GIFs give 1200, whatever the
            // real bitmap sizes are.
            var estimatedMemory = (long)(cachedCount * 100);
            return (cachedCount, estimatedMemory);
        }

        /// <summary>
        /// 清除GIF缓存（内存不足时调用）
        /// </summary>
        public void ClearGifCache()
        {
            // 计数变量用于调试，当前不输出日志
            _ = _gifCache.Count;
            _gifCache.Clear();
        }

        /// <summary>
        /// 预加载所有图片的缩略图到缓存
        /// </summary>
        private void PreloadAllThumbnails()
        {
            // 收集所有图片路径
            var allImagePaths = new List<string>();
            // This reads the category map that LoadAllCategories has just rebuilt on the same
            // thread. Other threads may change it meanwhile, which the concurrent map tolerates.
            foreach (var images in _imagesByCategory.Values)
            {
                // Paths are copied into a flat list first, so Parallel.ForEach works on a fixed
                // snapshot and not on category lists that import or delete may change.
                allImagePaths.AddRange(images.Select(img => img.ImagePath));
            }

            // 并行预加载缩略图
            Parallel.ForEach(allImagePaths, new ParallelOptions { MaxDegreeOfParallelism = 4 }, path =>
            {
                // AnimatedImageHelper does the actual thumbnail caching; up to four paths are
                // handled at once.
                AnimatedImageHelper.PreloadThumbnail(path);
            });
        }

        /// <summary>
        /// 主动加载所有分类（兼容旧代码）
        /// </summary>
        public void EnsureLoaded()
        {
            // Synchronous counterpart of LoadAllImagesAsync. It scans on the calling thread and
            // skips thumbnail preloading, yet sets the same flag, so a later LoadAllImagesAsync
            // call does nothing.
            if (_isLoaded)
                return;

            LoadAllCategories();
            _isLoaded = true;
        }

        /// <summary>
        /// 初始化图片库（创建默认分类结构）
        /// </summary>
        private void InitializeImageLibrary()
        {
            if (!Directory.Exists(_imageLibraryFolder))
            {
                Directory.CreateDirectory(_imageLibraryFolder);
            }
        }

        /// <summary>
        /// 迁移旧的用户图片到新的图片库结构
        /// 将 %APPDATA%/EmojiTyping/Images 中的图片迁移到 ImageLibrary/我的图片/
        /// </summary>
        private void MigrateOldUserImages()
        {
            // Migration runs on every construction. Once the old folder has been deleted, it
            // returns here.
            if (!Directory.Exists(_oldUserImagesFolder))
                return;

            // 获取旧文件夹中支持的图片文件
            var supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".bmp", ".webp" };
            // Only top-level files with a listed extension are moved. Other files and subfolders
            // stay and are removed by the recursive delete below once every listed file has moved.
            var files = Directory.GetFiles(_oldUserImagesFolder)
                .Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToArray();

            if (files.Length == 0)
                return;

            // 创建"我的图片"分类文件夹
            var userImagesFolder = Path.Combine(_imageLibraryFolder, "我的图片");
            if (!Directory.Exists(userImagesFolder))
            {
                Directory.CreateDirectory(userImagesFolder);
            }

            // 移动文件到"我的图片"分类
            int migratedCount = 0;
            foreach (var file in files)
            {
                try
                {
                    var fileName = Path.GetFileName(file);
                    var destPath = Path.Combine(userImagesFolder, fileName);

                    if (File.Exists(destPath))
                    {
                        // 文件名冲突，生成新文件名
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                        var ext = Path.GetExtension(fileName);
                        var counter = 1;
                        // Suffixes are tried from 1 upward until a name is free, e.g. with a.png
                        // and a_1.png present the file becomes a_2.png.
                        while (File.Exists(destPath))
                        {
                            destPath = Path.Combine(userImagesFolder, $"{nameWithoutExt}_{counter}{ext}");
                            counter++;
                        }
                    }

                    // If a move fails, that file stays in the old folder and migratedCount stays
                    // short, which keeps the old folder from being deleted.
                    File.Move(file, destPath);
                    migratedCount++;
                }
                catch (Exception)
                {
                }
            }

            // 如果所有文件都迁移成功，尝试删除旧文件夹
            if (migratedCount == files.Length)
            {
                // Reached only when every listed file moved, so no listed image is lost; a failed
                // delete is ignored and simply retried on the next construction.
                try
                {
                    Directory.Delete(_oldUserImagesFolder, recursive: true);
                }
                catch
                {
                    // 忽略删除失败
                }
            }
        }

        /// <summary>
        /// 复制文件夹
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            // Recursively mirrors sourceDir into destDir, creating folders as needed and
            // overwriting files with the same name at each level.
            Directory.CreateDirectory(destDir);

            // 复制文件
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }

            // 递归复制子文件夹
            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                CopyDirectory(subDir, destSubDir);
            }
        }

        /// <summary>
        /// 加载所有分类文件夹
        /// </summary>
        private void LoadAllCategories()
        {
            // Clearing first means categories whose folders were removed on disk disappear; each
            // remaining category is re-added as its folder is scanned.
            _imagesByCategory.Clear();

            if (!Directory.Exists(_imageLibraryFolder))
                return;

            // 获取所有分类文件夹
            var categoryFolders = Directory.GetDirectories(_imageLibraryFolder);

            // Only direct subfolders become categories. Images in the root or in nested folders
            // are not listed, and an empty folder still gives an empty category.
            foreach (var folder in categoryFolders)
            {
                var categoryName = Path.GetFileName(folder);
                var images = new List<EmojiItem>();

                // 扫描文件夹中的图片
                var supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".bmp", ".webp" };
                var files = Directory.GetFiles(folder)
                    .Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .ToArray();

                foreach (var file in files)
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The format keeps the extension's original case without the dot, e.g. PNG for
                    // a.PNG; PreloadGifsAsync lowers it before comparing.
                    var format = Path.GetExtension(file).TrimStart('.');

                    // Width and height start at 0, the "unsized" state that LoadImageSizeIfNeeded
                    // later fills in.
                    var emojiItem = EmojiItem.CreateImage(
                        imagePath: file,
                        imageName: name,
                        imageFormat: format,
                        width: 0,
                        height: 0
                    );

                    images.Add(emojiItem);
                }

                _imagesByCategory[categoryName] = images;
            }
        }

        /// <summary>
        /// 获取所有分类的图片
        /// </summary>
        public Dictionary<string, List<EmojiItem>> GetImagesByCategory()
        {
            EnsureLoaded();
            // Only the outer map is copied, so callers can't add or remove categories in the
            // cache. The lists inside are the same objects that import and delete change later.
            return new Dictionary<string, List<EmojiItem>>(_imagesByCategory);
        }

        /// <summary>
        /// 获取所有分类名称（按字母顺序）
        /// </summary>
        public List<string> GetCategoryNames()
        {
            EnsureLoaded();
            // Sorted with the default string comparer, which is culture-sensitive, so the order of
            // non-Latin names depends on the current culture.
            return new List<string>(_imagesByCategory.Keys.OrderBy(k => k));
        }

        /// <summary>
        /// 获取指定分类的图片列表
        /// </summary>
        public List<EmojiItem> GetImagesByCategory(string categoryName)
        {
            EnsureLoaded();
            // An unknown category gives a new empty list rather than null. A known one gives a
            // copy, so changes to the result never reach the cache.
            if (!_imagesByCategory.TryGetValue(categoryName, out var images))
            {
                return new List<EmojiItem>();
            }

            return new List<EmojiItem>(images);
        }

        /// <summary>
        /// 获取所有分类的图片（兼容base代码 - 推荐使用GetImagesByCategory()）
        /// </summary>
        public Dictionary<string, List<EmojiItem>> GetBuiltInImagesByCategory()
        {
            return GetImagesByCategory();
        }

        /// <summary>
        /// 获取所有图片（扁平列表，兼容base代码）
        /// </summary>
        public List<EmojiItem> GetBuiltInImages()
        {
            EnsureLoaded();

            var allImages = new List<EmojiItem>();
            // Flattens the lists in the map's enumeration order, which is not sorted by category,
            // and gives the same result as GetAllImages.
            foreach (var images in _imagesByCategory.Values)
            {
                allImages.AddRange(images);
            }

            return allImages;
        }

        /// <summary>
        /// 获取所有分类名称（兼容base代码）
        /// </summary>
        public List<string> GetBuiltInCategories()
        {
            return GetCategoryNames();
        }

        /// <summary>
        /// 获取用户导入的图片（已废弃，保留兼容）
        /// </summary>
        public List<EmojiItem> GetUserImages()
        {
            // 现在所有图片都在 ImageLibrary 中，不再单独区分
            return new List<EmojiItem>();
        }

        /// <summary>
        /// 加载图片尺寸（如果尚未加载）
        /// 采用延迟加载策略，仅在需要时获取尺寸
        /// </summary>
        /// <param name="emojiItem">表情项</param>
        public void LoadImageSizeIfNeeded(EmojiItem emojiItem)
        {
            // Null and non-image items are ignored. An item counts as sized only when both sides
            // are positive, so a failed read that stored (0, 0) is tried again on the next call.
            if (emojiItem == null || emojiItem.Type != EmojiItemType.Image)
                return;

            // 如果已有尺寸信息，跳过
            if (emojiItem.ImageWidth > 0 && emojiItem.ImageHeight > 0)
                return;

            // Writes the size straight onto the shared item, so every list that holds this item
            // sees it.
            var (width, height) = GetImageSize(emojiItem.ImagePath);
            emojiItem.ImageWidth = width;
            emojiItem.ImageHeight = height;
        }

        /// <summary>
        /// 获取所有图片
        /// </summary>
        public List<EmojiItem> GetAllImages()
        {
            EnsureLoaded();

            var allImages = new List<EmojiItem>();
            foreach (var images in _imagesByCategory.Values)
            {
                allImages.AddRange(images);
            }

            return allImages;
        }

        /// <summary>
        /// 导入新图片到库中
        /// </summary>
        public EmojiItem? ImportImage(string sourceFilePath, string categoryName = "我的图片")
        {
            // Returns null for a missing source file or an unsupported extension before touching
            // the library.
            if (!File.Exists(sourceFilePath))
                return null;

            // The lowered extension is used both for the check and for the copy, so Photo.PNG is
            // stored as Photo.png.
            var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
            var supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".bmp", ".webp" };

            if (!supportedExtensions.Contains(extension))
                return null;

            try
            {
                // 确保分类文件夹存在
                var categoryFolder = Path.Combine(_imageLibraryFolder, categoryName);
                if (!Directory.Exists(categoryFolder))
                {
                    Directory.CreateDirectory(categoryFolder);
                }

                // 生成唯一文件名
                var fileName = Path.GetFileNameWithoutExtension(sourceFilePath);
                var newFileName = fileName;
                var counter = 1;

                // Tries the plain name first, then name_1, name_2 and so on, e.g. with cat.png and
                // cat_1.png present the copy becomes cat_2.png.
                while (File.Exists(Path.Combine(categoryFolder, newFileName + extension)))
                {
                    newFileName = $"{fileName}_{counter}";
                    counter++;
                }

                // 复制文件
                var destPath = Path.Combine(categoryFolder, newFileName + extension);
                // Copies without overwrite, so an existing file at destPath throws, and the catch
                // turns that into null.
                File.Copy(sourceFilePath, destPath);

                // 创建表情项
                var name = Path.GetFileNameWithoutExtension(destPath);
                var format = Path.GetExtension(destPath).TrimStart('.');

                var emojiItem = EmojiItem.CreateImage(
                    imagePath: destPath,
                    imageName: name,
                    imageFormat: format,
                    width: 0,
                    height: 0
                );

                // 添加到缓存
                if (!_imagesByCategory.ContainsKey(categoryName))
                {
                    // A category missing from the map is added here, which covers a folder created
                    // by this call as well as one created on disk since the last scan.
                    _imagesByCategory[categoryName] = new List<EmojiItem>();
                }
                // Appends to the live list, so dictionaries returned earlier by
                // GetImagesByCategory() see the new item as well.
                _imagesByCategory[categoryName].Add(emojiItem);

                return emojiItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 删除图片
        /// </summary>
        public bool DeleteImage(string imagePath)
        {
            try
            {
                // 从缓存中移除
                foreach (var images in _imagesByCategory.Values)
                {
                    // Removes only the first match in the first category that has one, comparing
                    // paths case-sensitively. The result is true even when the path is in no
                    // category or the file is already gone; false comes only from an exception.
                    var item = images.FirstOrDefault(img => img.ImagePath == imagePath);
                    if (item != null)
                    {
                        images.Remove(item);
                        break;
                    }
                }

                // 删除文件
                if (File.Exists(imagePath))
                {
                    // The map entry is removed before the file is deleted, so if deletion throws
                    // the item is gone from the map while the file stays on disk.
                    File.Delete(imagePath);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 删除图片（已废弃，保持接口兼容性）
        /// </summary>
        public bool DeleteUserImage(string imagePath)
        {
            return DeleteImage(imagePath);
        }

        /// <summary>
        /// 获取使用指定图片的策略列表
        /// </summary>
        /// <param name="imagePath">图片路径</param>
        /// <returns>使用该图片的策略名称列表</returns>
        public List<string> GetStrategiesUsingImage(string imagePath)
        {
            var result = new List<string>();
            
            // A new StrategyService is created on each call. A strategy matches when any of its
            // image items has exactly this path, compared case-sensitively; strategies with null
            // item lists are skipped.
            var strategyService = new StrategyService();
            var allStrategies = strategyService.GetAllStrategies();
            
            foreach (var strategy in allStrategies)
            {
                if (strategy.EmojiItems != null)
                {
                    var hasImage = strategy.EmojiItems.Any(item => 
                        item.Type == EmojiItemType.Image && item.ImagePath == imagePath);
                    
                    if (hasImage)
                    {
                        result.Add(strategy.Name);
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// 刷新图片库（重新扫描所有文件夹）
        /// </summary>
        public void RefreshLibrary()
        {
            // Clearing the flag makes EnsureLoaded rescan synchronously; thumbnails and the GIF
            // cache are not rebuilt.
            _isLoaded = false;
            EnsureLoaded();
        }

        /// <summary>
        /// 刷新图片库（兼容方法）
        /// </summary>
        public void RefreshUserImages()
        {
            RefreshLibrary();
        }

        /// <summary>
        /// 刷新图片库（兼容旧代码）
        /// </summary>
        public void RefreshAllImages()
        {
            RefreshLibrary();
        }

        /// <summary>
        /// 获取支持的图片格式（用于文件对话框）
        /// </summary>
        public static string[] GetSupportedFormats()
        {
            // Upper-case forms of the seven extensions that scanning and import accept.
            return new[] { "PNG", "JPG", "JPEG", "GIF", "SVG", "BMP", "WEBP" };
        }

        /// <summary>
        /// 获取文件对话框的过滤器字符串
        /// </summary>
        public static string GetFileDialogFilter()
        {
            // Two filter entries in the Windows file dialog format, each a display label followed
            // by a semicolon-separated pattern list, all joined by |.
            return "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.svg;*.bmp;*.webp|所有文件|*.*";
        }

        /// <summary>
        /// 创建分类文件夹
        /// </summary>
        /// <param name="categoryName">分类名称</param>
        /// <returns>是否创建成功</returns>
        public bool CreateCategory(string categoryName)
        {
            // Null, empty or whitespace-only names are rejected before any disk access.
            if (string.IsNullOrWhiteSpace(categoryName))
                return false;

            try
            {
                var categoryFolder = Path.Combine(_imageLibraryFolder, categoryName);
                
                // An existing folder gives false, so callers can tell a duplicate from a new
                // category; the map is left as it is.
                if (Directory.Exists(categoryFolder))
                    return false; // 分类已存在

                Directory.CreateDirectory(categoryFolder);
                // Registered at once so the empty category appears without a rescan.
                _imagesByCategory[categoryName] = new List<EmojiItem>();
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 删除分类文件夹
        /// </summary>
        /// <param name="categoryName">分类名称</param>
        /// <returns>是否删除成功</returns>
        public bool DeleteCategory(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
                return false;

            try
            {
                // The folder and every image in it are deleted before the map entry is removed. If
                // the delete throws partway, false is returned and the map entry stays.
                var categoryFolder = Path.Combine(_imageLibraryFolder, categoryName);
                
                if (!Directory.Exists(categoryFolder))
                    return false; // 分类不存在

                // 删除文件夹及其所有内容
                Directory.Delete(categoryFolder, recursive: true);
                
                // 从缓存中移除
                _imagesByCategory.TryRemove(categoryName, out _);
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 重命名分类文件夹
        /// </summary>
        /// <param name="oldName">原分类名称</param>
        /// <param name="newName">新分类名称</param>
        /// <returns>是否重命名成功</returns>
        public bool RenameCategory(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return false;

            // The names are compared ordinally, so a rename that only changes letter case goes on
            // to the checks below. On a case-insensitive file system the new folder already
            // "exists" there, and false is returned.
            if (oldName == newName)
                return true;

            try
            {
                var oldFolder = Path.Combine(_imageLibraryFolder, oldName);
                var newFolder = Path.Combine(_imageLibraryFolder, newName);
                
                if (!Directory.Exists(oldFolder))
                    return false; // 原分类不存在

                if (Directory.Exists(newFolder))
                    return false; // 新分类名已存在

                // The folder moves before the map is touched, so a failed move leaves both disk
                // and map unchanged.
                Directory.Move(oldFolder, newFolder);
                
                // 更新缓存
                if (_imagesByCategory.ContainsKey(oldName))
                {
                    // The same item objects are kept under the new key and their paths are
                    // rewritten to the new folder, so anyone holding these items sees the new
                    // paths.
                    var images = _imagesByCategory[oldName];
                    _imagesByCategory.TryRemove(oldName, out _);
                    _imagesByCategory[newName] = images;
                    
                    // 更新每个图片项的ImagePath
                    foreach (var img in images)
                    {
                        var fileName = Path.GetFileName(img.ImagePath);
                        img.ImagePath = Path.Combine(newFolder, fileName);
                    }
                }
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取图片的实际宽度和高度（考虑DPI缩放）
        /// </summary>
        /// <param name="imagePath">图片文件路径</param>
        /// <returns>图片的宽度和高度（像素）</returns>
        private (double Width, double Height) GetImageSize(string imagePath)
        {
            // Returns the native pixel size of the first frame, or (0, 0) on any failure; SVG
            // files go to GetSvgSize instead.
            try
            {
                // 检查是否为 SVG 文件
                if (Path.GetExtension(imagePath).ToLowerInvariant() == ".svg")
                {
                    return GetSvgSize(imagePath);
                }
                
                // 获取图片实际尺寸
                // 由于WPF使用相对像素（1单位 = 1/96英寸）
                // 在高DPI显示器上，直接使用图片的PixelWidth/PixelHeight会导致尺寸过大
                // 需要根据DPI缩放比进行转换
                
                // 默认DPI为96（1倍缩放）
                double dpiScale = 1.0;
                
                // 获取主窗口所在的显示器DPI缩放比
                var presentationSource = PresentationSource.FromVisual(Application.Current.MainWindow);
                // Application.MainWindow can only be read on the UI thread. Called from another
                // thread, the read throws and the catch returns (0, 0).
                if (presentationSource?.CompositionTarget != null)
                {
                    var matrix = presentationSource.CompositionTarget.TransformFromDevice;
                    // 计算有效DPI缩放比（X轴）
                    dpiScale = 1.0 / matrix.Transform(new System.Windows.Vector(1, 0)).Length;
                }
                
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                
                var maxSize = 300; // 最大解码尺寸（按系统逻辑像素计算）
                // 考虑DPI缩放时，需要将逻辑像素转换为实际像素
                // 如果DPI为120%，需要解码更大的尺寸才能保证清晰度
                var scaledMaxSize = (int)(maxSize * dpiScale);
                bitmap.DecodePixelWidth = scaledMaxSize;
                bitmap.EndInit();
                
                bitmap.Freeze(); // 冻结以提高性能
                
                // 使用BitmapFrame获取原始帧
                // 从自己打开的流解码，返回前即关闭，文件随后可被删除或改名
                using var stream = File.OpenRead(imagePath);
                // Opens a separate stream and asks the decoder to delay frame creation. Only the
                // first frame's pixel size is read, and the stream closes when the method returns.
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                
                // A decoder with no frames gives (0, 0), which LoadImageSizeIfNeeded treats as
                // unsized.
                if (decoder.Frames.Count > 0)
                {
                    var frame = decoder.Frames[0];
                    
                    // 返回原始尺寸（PixelWidth/PixelHeight）
                    // 实际显示时会在UI层面进行转换
                    return (frame.PixelWidth, frame.PixelHeight);
                }
                
                return (0, 0);
            }
            catch
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// 获取SVG图片的宽度和高度
        /// </summary>
        /// <param name="svgPath">SVG文件路径</param>
        /// <returns>SVG图片的宽度和高度（像素）</returns>
        private (double Width, double Height) GetSvgSize(string svgPath)
        {
            try
            {
                // SKSvg turns the file into an SKPicture, and the picture's CullRect gives the
                // drawing bounds in SVG units.
                using var svg = new SKSvg();
                svg.Load(svgPath);
                
                // 获取SVG的实际尺寸
                if (svg.Picture != null)
                {
                    var bounds = svg.Picture.CullRect;
                    // Each side falls back to 100 on its own, e.g. bounds of 48 by 0 give (48,
                    // 100); a null picture or any exception gives (100, 100).
                    var width = bounds.Width > 0 ? bounds.Width : 100;
                    var height = bounds.Height > 0 ? bounds.Height : 100;
                    return (width, height);
                }
                
                // 如果无法获取尺寸，返回默认值
                return (100, 100);
            }
            catch
            {
                // 返回默认尺寸
                return (100, 100);
            }
        }
    }
}
