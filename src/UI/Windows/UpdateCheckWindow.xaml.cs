using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using EmojiTyping.Core.Constants;
using EmojiTyping.Core.Services;

namespace EmojiTyping.UI.Windows
{
    /// <summary>
    /// 检查更新窗口：打开即检查；有新版本时可下载并打开安装文件
    /// </summary>
    public partial class UpdateCheckWindow : Window
    {
        private readonly ApiService _apiService = new ApiService(ApiConstants.CloudApiUrl);
        private UpdateInfo? _updateInfo;

        public UpdateCheckWindow()
        {
            InitializeComponent();
            CurrentVersionText.Text = "当前版本：v" + UpdateService.CurrentVersion;
            Loaded += async (s, e) => await CheckAsync();
            // Disposing the client on close also stops a download still running.
            Closed += (s, e) => _apiService.Dispose();
        }

        private async Task CheckAsync()
        {
            var result = await new UpdateService(_apiService).CheckForUpdateAsync();
            if (!result.Success)
            {
                StatusText.Text = result.ErrorMessage;
                return;
            }

            if (!result.HasUpdate)
            {
                StatusText.Text = "当前已是最新版本";
                return;
            }

            // When HasUpdate is true, UpdateInfo is taken as set.
            _updateInfo = result.UpdateInfo;
            StatusText.Text = "发现新版本";
            NewVersionText.Text = "最新版本：v" + _updateInfo.Version;
            ChangelogText.Text = _updateInfo.Changelog;
            UpdatePanel.Visibility = Visibility.Visible;
            DownloadButton.Visibility = Visibility.Visible;
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_updateInfo == null) return;

            // The button stays disabled while a download runs, so only one runs at a time; every
            // failure path enables it again.
            DownloadButton.IsEnabled = false;
            DownloadProgressBar.Visibility = Visibility.Visible;
            StatusText.Text = "正在下载…";
            // Progress<T> 在界面线程上回调；没有文件大小时进度条显示为不确定
            var progress = new Progress<DownloadProgressInfo>(p =>
            {
                DownloadProgressBar.IsIndeterminate = p.TotalBytes <= 0;
                DownloadProgressBar.Value = p.Percent;
            });

            var data = await _apiService.DownloadFileAsync(_updateInfo.DownloadUrl, progress);
            if (data == null)
            {
                StatusText.Text = "下载失败，请稍后重试";
                DownloadButton.IsEnabled = true;
                return;
            }

            try
            {
                // 保存到临时目录，文件名取自下载地址
                var fileName = Path.GetFileName(new Uri(_updateInfo.DownloadUrl).LocalPath);
                // A URL ending in a slash gives an empty name, so a name built from the version is
                // used instead.
                if (string.IsNullOrEmpty(fileName)) fileName = $"EmojiTyping_{_updateInfo.Version}.exe";
                var path = Path.Combine(Path.GetTempPath(), fileName);
                await File.WriteAllBytesAsync(path, data);
                // UseShellExecute is needed to open the file with its associated program rather
                // than starting it directly.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                StatusText.Text = "下载完成，已打开安装文件";
            }
            catch (Exception ex)
            {
                // This also catches a malformed URL and write errors, and a retry downloads the
                // file again.
                StatusText.Text = "打开安装文件失败：" + ex.Message;
                DownloadButton.IsEnabled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
