/*
 * Hosts a WPF window for browsing a local image library by category, picking images to hand back
 * to the caller, importing images by file dialog or drag and drop, and managing categories and
 * deletions. The category-to-images map is loaded from ImageLibraryService on a worker thread. The
 * category radio buttons are then rebuilt, and the current category's list is bound to the image
 * grid. Two selection lists are kept side by side: images to return through ImagesSelected on
 * confirm, and images marked for deletion in manage mode. Both lists match entries by ImagePath
 * rather than by object identity. A file system watcher on the library folder starts the same
 * reload path, but only after the first load in the Loaded handler has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EmojiTyping.Core.Helpers;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;
using Microsoft.Win32;

namespace EmojiTyping.UI.Windows
{
    public partial class ImagePickerWindow : Window
    {
        /// <summary>
        /// Images the user has picked to return, matched by ImagePath. This list object itself is
        /// what ImagesSelected receives on confirm.
        /// </summary>
        private List<EmojiItem> _selectedImages = new List<EmojiItem>();
        /// <summary>
        /// Manage-mode marks for deletion. Cleared whenever manage mode is switched on or off, and
        /// after each delete run.
        /// </summary>
        private List<EmojiItem> _selectedForDeletion = new List<EmojiItem>();
        /// <summary>
        /// Category name mapped to its images. Each reload replaces the whole map on a worker
        /// thread. The lists stored here are the ones bound to the grid, and their counts feed the
        /// button labels.
        /// </summary>
        private Dictionary<string, List<EmojiItem>> _builtInCategories = new Dictionary<string, List<EmojiItem>>();
        private bool _isManageMode = false;
        /// <summary>
        /// An empty string means no category is chosen. CreateCategoryFilters replaces it with the
        /// first sorted name when it is empty or gone from the map. Import and drop fall back to
        /// "我的图片" while it is empty.
        /// </summary>
        private string _currentCategory = "";
        /// <summary>
        /// Stays false until the first background load in the Loaded handler completes, so watcher
        /// events raised before then start no refresh.
        /// </summary>
        private bool _isInitialized = false;
        private FileSystemWatcher? _fileWatcher;

        /// <summary>
        /// Raised by Confirm_Click only when at least one image is picked.
        /// </summary>
        public event EventHandler<List<EmojiItem>>? ImagesSelected;

        public ImagePickerWindow()
        {
            InitializeComponent();
            this.Loaded += ImagePickerWindow_Loaded;
            this.Closed += ImagePickerWindow_Closed;
            // The watcher is created here, before the window is shown. Any event it raises before
            // the first load finishes is dropped by the _isInitialized check.
            InitializeFileWatcher();
        }

        /// <summary>
        /// 初始化文件系统监听器，监测ImageLibrary文件夹变化
        /// </summary>
        private void InitializeFileWatcher()
        {
            try
            {
                string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageLibrary");
                // Without an existing ImageLibrary folder no watcher is made. Later changes then
                // appear only through the reloads that import, delete and category actions start
                // themselves.
                if (!Directory.Exists(libraryPath))
                    return;

                // Subdirectories are included so changes inside each category folder are seen.
                // LastWrite makes content writes raise Changed, in addition to creates, deletes
                // and renames.
                _fileWatcher = new FileSystemWatcher
                {
                    Path = libraryPath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true
                };

                _fileWatcher.Created += OnFileSystemChanged;
                _fileWatcher.Deleted += OnFileSystemChanged;
                _fileWatcher.Renamed += OnFileSystemChanged;
                _fileWatcher.Changed += OnFileSystemChanged;
            }
            catch (Exception)
            {
                // 文件监控初始化失败，程序将继续运行，但依赖手动刷新
            }
        }

        /// <summary>
        /// 当ImageLibrary文件系统发生变化时调用（延迟后刷新）
        /// </summary>
        private void OnFileSystemChanged(object sender, FileSystemEventArgs e)
        {
            // 使用DispatcherPriority.Background确保在UI线程执行，并添加延迟
            Dispatcher.BeginInvoke(new System.Action(async () =>
            {
                // 延迟500ms，避免文件操作过程中触发
                await System.Threading.Tasks.Task.Delay(500);
                // The async lambda yields at the delay, so the dispatcher is not blocked for the
                // 500 ms. Every watcher event queues its own delayed refresh, so a burst of file
                // changes runs RefreshLibraryAsync once per event.
                if (_isInitialized)
                {
                    await RefreshLibraryAsync();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 刷新图库数据
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLibraryAsync()
        {
            // 强制刷新图库缓存
            ImageLibraryService.Instance.RefreshLibrary();

            // 在后台线程重新加载数据
            await System.Threading.Tasks.Task.Run(() =>
            {
                // Swaps the whole dictionary reference, so the UI thread sees either the old map
                // or the new one, never a partly filled one.
                _builtInCategories = ImageLibraryService.Instance.GetImagesByCategory();
            });

            // 重新生成分类标签
            CreateCategoryFilters();

            // 重新加载当前分类的图片
            if (!string.IsNullOrEmpty(_currentCategory) && _builtInCategories.ContainsKey(_currentCategory))
            {
                // If the panel exists, CreateCategoryFilters has already moved _currentCategory to
                // the first sorted name when the old one vanished. The else branch is therefore
                // reached only when the library has no categories.
                await LoadCategoryImagesAsync(_currentCategory);
            }
            else
            {
                // 当前分类不存在时清空显示
                ImageGrid.ItemsSource = null;
                _currentCategory = "";
            }
        }

        /// <summary>
        /// 窗口关闭时释放资源
        /// </summary>
        private void ImagePickerWindow_Closed(object? sender, EventArgs e)
        {
            // 释放文件监控资源
            if (_fileWatcher != null)
            {
                // Event raising is stopped before disposal. Clearing the field makes the null
                // check skip this block if Closed runs again.
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }

            // 释放动画图片资源
            // Clears the shared thumbnail cache every time this window closes.
            AnimatedImageHelper.ClearThumbnailCache();
        }

        /// <summary>
        /// Runs after the window is loaded: it clears the grid, loads every category on a worker
        /// thread, builds the category buttons, then loads the chosen category or hides the loading
        /// overlay.
        /// </summary>
        private async void ImagePickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 检查管理员权限，显示警告
            if (DragDropHelper.IsRunningAsAdministrator())
            {
                AdminDragDropWarning.Visibility = Visibility.Visible;
            }

            // 立即清空并禁用ItemsSource，确保窗口不显示上次打开的图片
            ImageGrid.ItemsSource = new List<EmojiItem>();
            ImageGrid.UpdateLayout();

            // 显示加载提示
            ShowLoading(true);

            // 完全使用异步线程加载数据，避免阻塞UI
            await Task.Run(() =>
            {
                // 加载所有分类
                _builtInCategories = ImageLibraryService.Instance.GetImagesByCategory();
            });

            // Set only after the map is filled, which opens the gate for watcher-driven refreshes.
            _isInitialized = true;

            // 创建分类标签
            CreateCategoryFilters();

            // 加载当前分类的图片
            if (!string.IsNullOrEmpty(_currentCategory))
            {
                // _currentCategory starts empty, but CreateCategoryFilters has just set it to the
                // first sorted category when any exist. So this branch runs whenever the library
                // has categories, and LoadCategoryImagesAsync hides the overlay.
                await LoadCategoryImagesAsync(_currentCategory);
            }
            else
            {
                // Reached when there are no categories. Nothing else would hide the overlay shown
                // above.
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Switches the overlay between Visible and Collapsed, and does nothing when the overlay
        /// element is absent.
        /// </summary>
        private void ShowLoading(bool show)
        {
            if (LoadingOverlay != null)
                LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Binds the cached list for the category from _builtInCategories, scrolls to the top,
        /// hides the overlay and queues a border refresh.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCategoryImagesAsync(string categoryName)
        {
            // An unknown category returns before the overlay is shown and leaves the grid as it
            // was.
            if (!_builtInCategories.ContainsKey(categoryName))
                return;

            // 显示加载图标
            ShowLoading(true);

            // 在后台线程获取分类图片，避免UI卡顿
            await System.Threading.Tasks.Task.Run(() =>
            {
                var images = ImageLibraryService.Instance.GetImagesByCategory(categoryName);
                if (images != null)
                {
                    _ = images.Count;
                }
            });

            // 回到UI线程更新界面
            Dispatcher.Invoke(() =>
            {
                // The grid is bound to the very list held in the cached map, the same one whose
                // count labels the category button.
                var images = _builtInCategories[categoryName];

                // 绑定数据
                ImageGrid.ItemsSource = images;
                ImageGrid.UpdateLayout();

                // 滚动到顶部
                var scrollViewer = FindVisualChild<ScrollViewer>(ImageGrid);
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToVerticalOffset(0);
                }

                // 隐藏加载图标
                ShowLoading(false);

                // 刷新边框状态（高亮已选中的图片）
                Dispatcher.BeginInvoke(new System.Action(() => RefreshImageBorders()), System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        /// <summary>
        /// Rebuilds the category radio buttons from the current map, sorted by name with the
        /// default string comparer. It also makes sure _currentCategory names an existing category
        /// whenever one exists.
        /// </summary>
        private void CreateCategoryFilters()
        {
            if (CategoryButtonsPanel == null) return;

            // Clearing first drops the old buttons, together with their handlers, on every
            // rebuild.
            CategoryButtonsPanel.Children.Clear();

            var sortedCategories = _builtInCategories.Keys.OrderBy(k => k).ToList();

            // With no categories the panel stays empty and _currentCategory keeps its old value.
            // Callers handle that case with their own ContainsKey check.
            if (sortedCategories.Count == 0) return;

            // 如果当前分类为空或不存在，选择第一个分类
            if (string.IsNullOrEmpty(_currentCategory) || !_builtInCategories.ContainsKey(_currentCategory))
            {
                _currentCategory = sortedCategories[0];
            }

            // 创建分类按钮
            var radioButtons = new List<RadioButton>();
            for (int i = 0; i < sortedCategories.Count; i++)
            {
                string category = sortedCategories[i];
                // Each label shows the name and list size; for example, a category "Cats" with 12
                // images reads "Cats (12)". Tag keeps the bare name for the handler.
                int count = _builtInCategories[category].Count;

                var radioButton = new RadioButton
                {
                    Content = $"{category} ({count})",
                    GroupName = "CategoryFilter",
                    IsChecked = (category == _currentCategory),
                    Style = (System.Windows.Style)FindResource("FilterButtonStyle"),
                    Margin = new Thickness(0, 0, 8, 8),
                    Tag = category
                };

                radioButtons.Add(radioButton);
                CategoryButtonsPanel.Children.Add(radioButton);
            }

            // 注册事件处理器
            foreach (var rb in radioButtons)
            {
                // Handlers are attached only after every button has its IsChecked set. Checking
                // the current category during creation therefore raises no handled Checked and
                // starts no second load.
                rb.Checked += CategoryFilter_Checked;
            }
        }

        /// <summary>
        /// Fires when the user picks another category. The choice is recorded before loading so
        /// that later reloads, imports and drops target it.
        /// </summary>
        private async void CategoryFilter_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton && radioButton.Tag is string categoryName)
            {
                _currentCategory = categoryName;
                await LoadCategoryImagesAsync(categoryName);
            }
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs the same reload as RefreshLibraryAsync without calling RefreshLibrary on the
        /// service first, and it shows and hides the overlay itself. Being async void, it lets
        /// callers continue as soon as the worker step starts.
        /// </summary>
        private async void ReloadCategories()
        {
            // 显示加载提示
            ShowLoading(true);

            // 重新加载分类数据
            await Task.Run(() =>
            {
                _builtInCategories = ImageLibraryService.Instance.GetImagesByCategory();
            });

            // 重新生成分类标签
            CreateCategoryFilters();

            // 加载当前分类
            if (!string.IsNullOrEmpty(_currentCategory) && _builtInCategories.ContainsKey(_currentCategory))
            {
                // After a delete clears _currentCategory, CreateCategoryFilters has picked the
                // first sorted name, so the else branch runs only when no categories remain.
                await LoadCategoryImagesAsync(_currentCategory);
            }
            else
            {
                // 隐藏加载图标
                ShowLoading(false);
                ImageGrid.ItemsSource = null;
                _currentCategory = "";
            }
        }

        /// <summary>
        /// Imports each chosen file into the current category, or "我的图片" when none is chosen. A
        /// null result and a thrown exception both count as failures, and later files are still
        /// tried. For example, five files where one returns null and one throws give 3 successes
        /// and 2 failures: a success box, a reload, then an error box.
        /// </summary>
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = ImageLibraryService.GetFileDialogFilter(),
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                int successCount = 0;
                int failedCount = 0;
                foreach (var filePath in openFileDialog.FileNames)
                {
                    try
                    {
                        // 导入到当前分类
                        string category = string.IsNullOrEmpty(_currentCategory) ? "我的图片" : _currentCategory;
                        var imageItem = ImageLibraryService.Instance.ImportImage(filePath, category);
                        if (imageItem != null)
                        {
                            successCount++;
                        }
                        else
                        {
                            failedCount++;
                        }
                    }
                    catch (Exception)
                    {
                        // 导入失败
                        failedCount++;
                    }
                }

                if (successCount > 0)
                {
                    CuteMessageBox.Success(this, $"成功导入 {successCount} 张图片。", "成功");
                    // The reload starts only when something was imported. It is not awaited, so
                    // the error box below can appear while the reload is still running.
                    ReloadCategories();
                }

                if (failedCount > 0)
                {
                    CuteMessageBox.Error(this, $"有 {failedCount} 张图片导入失败。", "导入失败");
                }
            }
        }

        /// <summary>
        /// Toggles manage mode and clears the deletion marks in both directions, so marks never
        /// carry over. UpdateSelectionMarks then hides the mark on every realized item.
        /// </summary>
        private void ManageButton_Click(object sender, RoutedEventArgs e)
        {
            _isManageMode = !_isManageMode;

            if (_isManageMode)
            {
                if (ManageButton != null)
                    ManageButton.Content = "完成";
                if (DeleteButton != null)
                {
                    DeleteButton.Visibility = Visibility.Visible;
                    DeleteButton.Content = "删除(0)";
                }
                _selectedForDeletion.Clear();
            }
            else
            {
                if (ManageButton != null)
                    ManageButton.Content = "管理图片";
                if (DeleteButton != null)
                    DeleteButton.Visibility = Visibility.Collapsed;
                _selectedForDeletion.Clear();
            }

            // 更新所有图片的选中标记显示
            UpdateSelectionMarks();
        }

        /// <summary>
        /// 打开图片当前分类的文件夹
        /// </summary>
        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentCategory))
            {
                CuteMessageBox.Warning(this, "请先选择一个分类。", "提示");
                return;
            }

            try
            {
                string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageLibrary");
                // The folder lives under ImageLibrary beside the executable; for example, category
                // "Cats" maps to <base>\ImageLibrary\Cats.
                string categoryPath = Path.Combine(libraryPath, _currentCategory);

                // A missing folder is reported instead of started. UseShellExecute with a folder
                // path lets the shell open it in the default file manager.
                if (!Directory.Exists(categoryPath))
                {
                    CuteMessageBox.Warning(this, $"分类「{_currentCategory}」的文件夹不存在。", "打开失败");
                    return;
                }

                // 使用系统默认文件管理器打开文件夹
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = categoryPath,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                // Any exception from building the path or starting the process is shown as a
                // warning instead of closing the window.
                CuteMessageBox.Warning(this, $"打开文件夹失败：{ex.Message}", "错误");
            }
        }

        /// <summary>
        /// Builds a fresh context menu on every click. "Create" is always present, while rename and
        /// delete are added only when a category is current. Their headers embed the name as it was
        /// when the menu opened.
        /// </summary>
        private void ManageCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4)
            };

            var createMenuItem = new MenuItem
            {
                Header = "📁 创建新分类",
                FontSize = 13,
                Padding = new Thickness(12, 8, 12, 8)
            };
            createMenuItem.Click += (s, args) =>
            {
                var dialog = new CuteInputDialog(this, "创建新分类", "请输入分类名称：", "");
                if (dialog.ShowDialog() == true)
                {
                    string categoryName = dialog.InputText;
                    // Whitespace-only names are rejected here. The service signals a duplicate or
                    // another failure by returning false.
                    if (string.IsNullOrWhiteSpace(categoryName))
                    {
                        CuteMessageBox.Warning(this, "分类名称不能为空。", "创建失败");
                        return;
                    }

                    if (ImageLibraryService.Instance.CreateCategory(categoryName))
                    {
                        CuteMessageBox.Success(this, $"已创建分类「{categoryName}」。", "成功");
                        ReloadCategories();
                    }
                    else
                    {
                        CuteMessageBox.Warning(this, $"分类「{categoryName}」已存在或创建失败。", "创建失败");
                    }
                }
            };
            menu.Items.Add(createMenuItem);

            // 只有当有当前分类时，才显示重命名和删除选项
            if (!string.IsNullOrEmpty(_currentCategory))
            {
                menu.Items.Add(new Separator());

                var renameMenuItem = new MenuItem
                {
                    Header = $"✏️ 重命名「{_currentCategory}」",
                    FontSize = 13,
                    Padding = new Thickness(12, 8, 12, 8)
                };
                renameMenuItem.Click += (s, args) =>
                {
                    var dialog = new CuteInputDialog(this, "重命名分类", "请输入新的分类名称：", _currentCategory);
                    if (dialog.ShowDialog() == true)
                    {
                        string newName = dialog.InputText;
                        if (string.IsNullOrWhiteSpace(newName))
                        {
                            CuteMessageBox.Warning(this, "分类名称不能为空。", "重命名失败");
                            return;
                        }

                        // The lambda reads _currentCategory at click time. On success the field
                        // takes the new name before the reload, so CreateCategoryFilters keeps the
                        // renamed category selected instead of falling back to the first one.
                        if (ImageLibraryService.Instance.RenameCategory(_currentCategory, newName))
                        {
                            CuteMessageBox.Success(this, $"已将「{_currentCategory}」重命名为「{newName}」。", "成功");
                            _currentCategory = newName;
                            ReloadCategories();
                        }
                        else
                        {
                            CuteMessageBox.Warning(this, $"重命名失败，分类「{newName}」可能已存在。", "重命名失败");
                        }
                    }
                };
                menu.Items.Add(renameMenuItem);

                var deleteMenuItem = new MenuItem
                {
                    Header = $"🗑️ 删除「{_currentCategory}」",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 71, 87)),
                    FontSize = 13,
                    Padding = new Thickness(12, 8, 12, 8)
                };
                deleteMenuItem.Click += (s, args) =>
                {
                    // The count comes from the cached map. A count of zero gives the shorter
                    // message without the image count.
                    int imageCount = _builtInCategories.ContainsKey(_currentCategory) ? _builtInCategories[_currentCategory].Count : 0;
                    string message = imageCount > 0
                        ? $"确认删除分类「{_currentCategory}」吗？\n\n这将删除该分类下的 {imageCount} 张图片。"
                        : $"确认删除分类「{_currentCategory}」吗？";

                    if (CuteMessageBox.Confirm(this, message, "删除分类"))
                    {
                        if (ImageLibraryService.Instance.DeleteCategory(_currentCategory))
                        {
                            CuteMessageBox.Success(this, $"已删除分类「{_currentCategory}」。", "成功");
                            // Clearing the field lets CreateCategoryFilters pick the first sorted
                            // category after the reload, or leaves the grid empty if none remain.
                            _currentCategory = "";
                            ReloadCategories();
                        }
                        else
                        {
                            CuteMessageBox.Warning(this, "删除失败。", "删除失败");
                        }
                    }
                };
                menu.Items.Add(deleteMenuItem);
            }

            // Anchors the menu to the clicked button. If the sender is not a Button, the target is
            // null.
            menu.PlacementTarget = sender as System.Windows.Controls.Button;
            menu.IsOpen = true;
        }

        /// <summary>
        /// 更新所有图片的选中标记显示
        /// </summary>
        private void UpdateSelectionMarks()
        {
            if (ImageGrid == null)
                return;

            // Visits only realized item containers, because ContainerFromIndex yields null for
            // items that have none. A mark is visible only in manage mode for a path that is in
            // _selectedForDeletion.
            for (int i = 0; i < ImageGrid.Items.Count; i++)
            {
                var container = ImageGrid.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container != null)
                {
                    // 遍历容器中的所有子元素
                    var imageGrid = FindVisualChild<Grid>(container);
                    if (imageGrid != null)
                    {
                        // Looks up "SelectionMark" through the first Grid found in the item's
                        // visual tree.
                        var selectionMark = imageGrid.FindName("SelectionMark") as Border;
                        if (selectionMark != null)
                        {
                            var imageItem = ImageGrid.Items[i] as EmojiItem;
                            if (imageItem != null)
                            {
                                // Matching is by path, so the same image from a freshly reloaded
                                // list still counts as marked.
                                bool isSelected = _selectedForDeletion.Any(img => img.ImagePath == imageItem.ImagePath);
                                selectionMark.Visibility = _isManageMode && isSelected ? Visibility.Visible : Visibility.Collapsed;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 更新删除按钮的显示
        /// </summary>
        private void UpdateDeleteButton()
        {
            if (DeleteButton == null)
                return;

            // The label shows the count, and colors switch between red with white text when at
            // least one image is marked and grey otherwise; three marks, for example, give "删除(3)"
            // in red.
            int count = _selectedForDeletion.Count;
            DeleteButton.Content = $"删除({count})";

            if (count > 0)
            {
                DeleteButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 71, 87));
                DeleteButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            }
            else
            {
                DeleteButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));
                DeleteButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(153, 153, 153));
            }
        }

        /// <summary>
        /// Finds the strategies that use each marked image and asks for confirmation only when any
        /// are in use. It then strips those images from the strategies, deletes the files, clears
        /// the marks, drops deleted paths from the pick list and reloads.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedForDeletion.Count == 0)
                return;

            // 检查使用情况，统计被使用的图片
            var strategyService = new StrategyService();
            var allStrategies = strategyService.GetAllStrategies();

            // 统计每个图片被哪些策略使用
            var deletedImagePaths = new HashSet<string>(_selectedForDeletion.Select(img => img.ImagePath));
            var usageInfo = new List<(EmojiItem Image, List<string> UsedBy)>();

            foreach (var imageItem in _selectedForDeletion)
            {
                var usedBy = new List<string>();

                foreach (var strategy in allStrategies)
                {
                    if (strategy.EmojiItems != null)
                    {
                        // Only items of type Image with the same path count as a use. An image
                        // used by two strategies lists both names, such as "「a.png」 - A, B".
                        bool isUsed = strategy.EmojiItems.Any(item =>
                            item.Type == EmojiItemType.Image && item.ImagePath == imageItem.ImagePath);

                        if (isUsed)
                            usedBy.Add(strategy.Name);
                    }
                }

                // Unused images stay out of usageInfo. When none are in use, deletion goes ahead
                // without a confirmation box.
                if (usedBy.Count > 0)
                {
                    usageInfo.Add((imageItem, usedBy));
                }
            }

            // 如果有使用中的图片，显示警告
            if (usageInfo.Count > 0)
            {
                var message = $"将删除 {_selectedForDeletion.Count} 张图片，其中 {usageInfo.Count} 张图片正被主题使用：\n\n";

                foreach (var (image, strategyNames) in usageInfo)
                {
                    message += $"「{image.ImageName}」 - {string.Join(", ", strategyNames)}\n";
                }

                message += "\n这些图片将从对应主题的配置中移除。\n\n确认删除？";

                if (!CuteMessageBox.Confirm(this, message, "删除图片"))
                    return;

                // 从所有主题中移除被删除的图片
                RemoveImagesFromStrategies(_selectedForDeletion, allStrategies, strategyService);
            }

            // 执行删除操作
            int failedCount = 0;
            // Iterates a copy of the marked list. Each failed delete adds to the error count, and
            // the remaining files are still attempted.
            foreach (var imageItem in _selectedForDeletion.ToList())
            {
                if (!ImageLibraryService.Instance.DeleteUserImage(imageItem.ImagePath))
                {
                    failedCount++;
                }
            }

            if (failedCount > 0)
            {
                CuteMessageBox.Error(this, $"有 {failedCount} 张图片删除失败。", "删除失败");
            }

            // 清空选中状态
            _selectedForDeletion.Clear();
            UpdateDeleteButton();
            // 已删除的图片同时移出待返回的选择，确认时不再交回已删除的文件
            _selectedImages.RemoveAll(img => deletedImagePaths.Contains(img.ImagePath));
            UpdateSelectedPanel();
            // The reload runs even if every delete failed, so counts and grid match the folder
            // afterwards.
            ReloadCategories();
        }

        /// <summary>
        /// 从所有策略中移除指定的图片
        /// </summary>
        private void RemoveImagesFromStrategies(List<EmojiItem> imagesToRemove, List<EmojiStrategy> allStrategies, StrategyService strategyService)
        {
            // Removes Image items whose path is in the set from every strategy, and saves through
            // UpdateStrategy only those whose item count dropped. For example, a strategy with 10
            // items, 2 of them matching, ends with 8 and is saved, while one with no match is left
            // unsaved.
            bool hasChanges = false;

            // 只比较图片路径，忽略 IsFavorite 等其他属性
            var imagePathsToRemove = new HashSet<string>(imagesToRemove.Select(img => img.ImagePath));

            // 遍历所有策略
            foreach (var strategy in allStrategies)
            {
                if (strategy.EmojiItems == null || strategy.EmojiItems.Count == 0)
                    continue;

                // 记录原始数量
                int originalCount = strategy.EmojiItems.Count;

                // 移除所有匹配的图片（只根据路径匹配，不关心 IsFavorite）
                strategy.EmojiItems.RemoveAll(item =>
                    item.Type == EmojiItemType.Image && imagePathsToRemove.Contains(item.ImagePath));

                // 如果数量发生变化，标记需要保存
                if (strategy.EmojiItems.Count < originalCount)
                {
                    strategyService.UpdateStrategy(strategy);
                    hasChanges = true;
                }
            }

            // hasChanges is reported only to debug output.
            System.Diagnostics.Debug.WriteLine(
                $"[RemoveImagesFromStrategies] Images={imagesToRemove.Count}, " +
                $"Strategies={allStrategies.Count}, HasChanges={hasChanges}");
        }

        /// <summary>
        /// 查找UI树中的第一个指定类型的子元素（支持ControlTemplate中的元素）
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            // 遍历视觉树的所有层级
            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            // Searches depth-first in pre-order: each child is tested, then its descendants,
            // before the next sibling. A Grid inside the first child therefore wins over a Grid
            // that is the second child.
            for (int i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                // 递归查找子元素
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            // Returned when no element of type T exists anywhere below parent.
            return null;
        }

        /// <summary>
        /// Handles clicks on an item's Border, whose Tag holds the EmojiItem. In manage mode it
        /// toggles the deletion mark. Otherwise it toggles the pick and repaints only this border,
        /// using the same pink 2-pixel and grey 1-pixel look that RefreshImageBorders applies.
        /// </summary>
        private void ImageItem_Click(object? sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is EmojiItem imageItem)
            {
                if (_isManageMode)
                {
                    // 管理模式：切换删除选中状态
                    if (_selectedForDeletion.Any(img => img.ImagePath == imageItem.ImagePath))
                    {
                        // RemoveAll by path clears every entry with that path, so the mark cannot
                        // linger through a second copy.
                        _selectedForDeletion.RemoveAll(img => img.ImagePath == imageItem.ImagePath);
                    }
                    else
                    {
                        _selectedForDeletion.Add(imageItem);
                    }
                    UpdateDeleteButton();
                    UpdateSelectionMarks();
                }
                else
                {
                    // 正常模式：切换选中状态
                    if (_selectedImages.Any(img => img.ImagePath == imageItem.ImagePath))
                    {
                        _selectedImages.RemoveAll(img => img.ImagePath == imageItem.ImagePath);
                        border.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 222, 227));
                        border.BorderThickness = new Thickness(1);
                    }
                    else
                    {
                        _selectedImages.Add(imageItem);
                        border.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 143, 171));
                        border.BorderThickness = new Thickness(2);
                    }

                    UpdateSelectedPanel();
                }
            }
        }

        private void UpdateSelectedPanel()
        {
            if (SelectedPanel == null || SelectedImagesPanel == null || SelectedCountText == null)
                return;

            // Rebinding to null and then to a fresh copy makes the panel rebuild, since a plain
            // List raises no change notifications. The copy also keeps later edits to
            // _selectedImages from reaching the panel until the next call.
            SelectedCountText.Text = $"({_selectedImages.Count})";
            SelectedImagesPanel.ItemsSource = null;
            SelectedImagesPanel.ItemsSource = new List<EmojiItem>(_selectedImages);
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // The remove button carries the picked EmojiItem in its Tag. Grid borders are
            // repainted because the grid item itself was not the click source.
            if (sender is Button button && button.Tag is EmojiItem imageItem)
            {
                _selectedImages.RemoveAll(img => img.ImagePath == imageItem.ImagePath);
                UpdateSelectedPanel();
                RefreshImageBorders();
            }
        }

        private void ClearSelected_Click(object sender, RoutedEventArgs e)
        {
            _selectedImages.Clear();
            UpdateSelectedPanel();
            RefreshImageBorders();
        }

        /// <summary>
        /// Repaints each realized item's ImageBorder from _selectedImages: pink 2-pixel for picked
        /// paths and grey 1-pixel for the rest. This keeps the grid in step with the pick list
        /// after category switches, removals or clears.
        /// </summary>
        private void RefreshImageBorders()
        {
            if (ImageGrid == null)
                return;

            for (int i = 0; i < ImageGrid.Items.Count; i++)
            {
                var container = ImageGrid.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container != null)
                {
                    // 查找 ImageBorder（直接作为 Grid 的子元素）
                    var imageGrid = FindVisualChild<Grid>(container);
                    if (imageGrid != null)
                    {
                        // 遍历所有子元素找到 ImageBorder
                        var imageBorder = imageGrid.Children.OfType<Border>()
                            .FirstOrDefault(b => b.Name == "ImageBorder");

                        if (imageBorder != null)
                        {
                            var imageItem = imageBorder.Tag as EmojiItem;
                            if (imageItem != null)
                            {
                                if (_selectedImages.Any(img => img.ImagePath == imageItem.ImagePath))
                                {
                                    imageBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 143, 171));
                                    imageBorder.BorderThickness = new Thickness(2);
                                }
                                else
                                {
                                    imageBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 222, 227));
                                    imageBorder.BorderThickness = new Thickness(1);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedImages.Count > 0)
            {
                // Passes the live _selectedImages list to subscribers. With nothing picked, the
                // window closes without raising the event.
                ImagesSelected?.Invoke(this, _selectedImages);
            }
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without raising ImagesSelected, so the caller receives nothing.
            this.Close();
        }

        // ========== 拖放处理 ==========

        /// <summary>
        /// 数据拖离窗口时隐藏拖入遮罩
        /// </summary>
        private void Window_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Hides the overlay without any position check, unlike the grid handler below.
            ShowDragDropOverlay(false);
            e.Handled = true;
        }

        /// <summary>
        /// 图片网格区域拖入时
        /// </summary>
        private void ImageGridBorder_DragEnter(object sender, DragEventArgs e)
        {
            // Accepted data gets Copy as the allowed effect, and the overlay shows the target
            // category. Refused data gets None.
            var canAccept = CanAcceptDragData(e.Data);
            if (canAccept)
            {
                e.Effects = DragDropEffects.Copy;
                ShowDragDropOverlay(true);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// 图片网格区域拖离时
        /// </summary>
        private void ImageGridBorder_DragLeave(object sender, DragEventArgs e)
        {
            // 检查是否真的离开了边界
            var border = sender as FrameworkElement;
            // DragLeave also fires when the pointer moves onto a child inside the border, so the
            // overlay is hidden only outside the bounds. For a 300×200 border, (-3, 40) hides it
            // and (120, 40) keeps it.
            if (border != null)
            {
                var position = e.GetPosition(border);
                if (position.X < 0 || position.Y < 0 ||
                    position.X > border.ActualWidth || position.Y > border.ActualHeight)
                {
                    ShowDragDropOverlay(false);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// 图片网格区域拖动时
        /// </summary>
        private void ImageGridBorder_DragOver(object sender, DragEventArgs e)
        {
            // Repeated on every move so the effect stays Copy or None for the same data.
            var canAccept = CanAcceptDragData(e.Data);
            if (canAccept)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// 图片网格区域放下时
        /// </summary>
        private async void ImageGridBorder_Drop(object sender, DragEventArgs e)
        {
            // 获取目标分类
            var targetCategory = string.IsNullOrEmpty(_currentCategory) ? "我的图片" : _currentCategory;

            // Tries three sources in order: files, then a bitmap, then image URLs found in HTML.
            // Each later source runs only when nothing has been imported yet, so a drop that
            // carries both files and HTML imports just the files.
            int successCount = 0;
            int failedCount = 0;

            try
            {
                // 1. 尝试处理文件拖放 (FileDrop)
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        // Non-image files are skipped and count as neither success nor failure.
                        // Dropping a.png, b.txt and c.gif, where c.gif's import returns null,
                        // gives 1 success and 1 failure.
                        var imageFiles = files.Where(IsImageFile).ToList();
                        foreach (var file in imageFiles)
                        {
                            var imageItem = ImageLibraryService.Instance.ImportImage(file, targetCategory);
                            if (imageItem != null)
                                successCount++;
                            else
                                failedCount++;
                        }
                    }
                }

                // 2. 尝试处理位图拖放 (Bitmap)
                if (successCount == 0 && e.Data.GetDataPresent(DataFormats.Bitmap))
                {
                    var bitmap = e.Data.GetData(DataFormats.Bitmap) as System.Windows.Media.Imaging.BitmapSource;
                    if (bitmap != null)
                    {
                        // 保存位图到临时文件
                        var tempPath = SaveBitmapToTemp(bitmap);
                        if (!string.IsNullOrEmpty(tempPath))
                        {
                            var imageItem = ImageLibraryService.Instance.ImportImage(tempPath, targetCategory);
                            if (imageItem != null)
                                successCount++;

                            // 删除临时文件
                            try { File.Delete(tempPath); } catch { }
                        }
                    }
                }

                // 3. 尝试处理HTML拖放 (网页图片拖拽)
                if (successCount == 0 && e.Data.GetDataPresent(DataFormats.Html))
                {
                    var htmlData = e.Data.GetData(DataFormats.Html) as string;
                    if (!string.IsNullOrEmpty(htmlData))
                    {
                        // 从HTML中提取图片URL
                        var imageUrls = ExtractImageUrlsFromHtml(htmlData);
                        foreach (var url in imageUrls)
                        {
                            if (IsImageUrl(url))
                            {
                                // URLs are downloaded one after another. The handler awaits each
                                // download, then imports it and deletes its temp file before the
                                // next one.
                                var tempPath = await DownloadImageFromUrlAsync(url);
                                if (!string.IsNullOrEmpty(tempPath))
                                {
                                    var imageItem = ImageLibraryService.Instance.ImportImage(tempPath, targetCategory);
                                    if (imageItem != null)
                                        successCount++;

                                    // 删除临时文件
                                    try { File.Delete(tempPath); } catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 拖放处理失败，其余项目不再导入
                CuteMessageBox.Error(this, $"拖放导入失败：{ex.Message}", "导入失败");
            }

            // 隐藏拖入遮罩
            ShowDragDropOverlay(false);

            // Successes counted before an exception are still reported and still trigger a reload.
            if (successCount > 0)
            {
                CuteMessageBox.Success(this, $"成功导入 {successCount} 张图片到【{targetCategory}】分类。", "成功");
                ReloadCategories();
            }

            if (failedCount > 0)
            {
                CuteMessageBox.Error(this, $"有 {failedCount} 张图片导入失败。", "导入失败");
            }

            e.Handled = true;
        }

        /// <summary>
        /// 显示或隐藏拖入遮罩
        /// </summary>
        private void ShowDragDropOverlay(bool show)
        {
            if (DragDropOverlay == null || DragDropHintText == null)
                return;

            if (show)
            {
                // 提示语："松开鼠标左键 添加图片到【分类】中"
                var category = string.IsNullOrEmpty(_currentCategory) ? "我的图片" : _currentCategory;
                // Uses the same fallback name as the drop handler, so the hint names the category
                // the images will land in.
                DragDropHintText!.Text = $"松开鼠标左键 添加图片到【{category}】中";
                DragDropOverlay!.Visibility = Visibility.Visible;
            }
            else
            {
                DragDropOverlay!.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 检查是否可以接受拖放数据
        /// </summary>
        private bool CanAcceptDragData(IDataObject data)
        {
            // Accepts when any offered format is in the list, or when its lowercase name contains
            // image, png, jpeg, jpg, gif or bitmap. A format named "PNG" passes the substring
            // test, while data offering only "Text" is refused.
            var formats = data.GetFormats();
            if (formats == null || formats.Length == 0)
                return false;

            string[] supportedFormats = new[]
            {
                DataFormats.FileDrop,
                DataFormats.Bitmap,
                DataFormats.Html,
                "HTML Format",
                "text/html",
                "UniformResourceLocatorW",
                "UniformResourceLocator"
            };

            foreach (var format in formats)
            {
                if (supportedFormats.Contains(format))
                    return true;

                // 尝试匹配其他可能的格式
                var lowerFormat = format.ToLowerInvariant();
                if (lowerFormat.Contains("image") ||
                    lowerFormat.Contains("png") ||
                    lowerFormat.Contains("jpeg") ||
                    lowerFormat.Contains("jpg") ||
                    lowerFormat.Contains("gif") ||
                    lowerFormat.Contains("bitmap"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 检查是否是图片文件
        /// </summary>
        private bool IsImageFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            // The extension check ignores case: "Photo.JPG" gives ".jpg" and passes, while a file
            // name without an extension fails.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(ext);
        }

        /// <summary>
        /// 将位图保存到临时文件
        /// </summary>
        private string? SaveBitmapToTemp(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            try
            {
                // A GUID in the name keeps repeated drops from colliding in the temp folder. Any
                // failure while encoding or writing returns null, and the drop handler then skips
                // the import.
                var tempPath = Path.Combine(Path.GetTempPath(), $"drag_{Guid.NewGuid()}.png");
                // WPF drop data hands bitmaps over as a BitmapSource, so it is written out with
                // the PNG encoder.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var stream = File.Create(tempPath))
                {
                    encoder.Save(stream);
                }
                return tempPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从HTML中提取图片URL
        /// </summary>
        private List<string> ExtractImageUrlsFromHtml(string html)
        {
            var urls = new List<string>();

            try
            {
                // 简单的正则匹配图片URL
                var regex = new Regex(@"https?://[^""'<>\s]+\.(?:jpg|jpeg|png|gif|bmp|webp)", RegexOptions.IgnoreCase);
                var matches = regex.Matches(html);

                foreach (Match match in matches)
                {
                    urls.Add(match.Value);
                }
            }
            catch
            {
                // 解析失败，忽略
            }

            return urls;
        }

        /// <summary>
        /// 检查是否是图片URL
        /// </summary>
        private bool IsImageUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            var lowerUrl = url.ToLowerInvariant();
            // Every URL from ExtractImageUrlsFromHtml ends in one of these six extensions and so
            // passes. The test ignores case.
            return lowerUrl.EndsWith(".jpg") ||
                   lowerUrl.EndsWith(".jpeg") ||
                   lowerUrl.EndsWith(".png") ||
                   lowerUrl.EndsWith(".gif") ||
                   lowerUrl.EndsWith(".bmp") ||
                   lowerUrl.EndsWith(".webp");
        }

        /// <summary>
        /// 从URL下载图片到临时文件
        /// </summary>
        private async Task<string?> DownloadImageFromUrlAsync(string url)
        {
            try
            {
                // Each download uses its own HttpClient with a 30-second timeout. A network,
                // timeout or write error returns null, and the caller skips that URL.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                var imageBytes = await client.GetByteArrayAsync(url);

                // 确定文件扩展名
                var extension = ".png";
                var lowerUrl = url.ToLowerInvariant();
                if (lowerUrl.Contains(".jpg") || lowerUrl.Contains(".jpeg"))
                    extension = ".jpg";
                else if (lowerUrl.Contains(".gif"))
                    extension = ".gif";

                var tempPath = Path.Combine(Path.GetTempPath(), $"download_{Guid.NewGuid()}{extension}");
                await File.WriteAllBytesAsync(tempPath, imageBytes);
                return tempPath;
            }
            catch
            {
                return null;
            }
        }
    }
}
