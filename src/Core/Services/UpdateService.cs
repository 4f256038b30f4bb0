using System;
using System.Text.Json;
using System.Threading.Tasks;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 更新服务 - 当前版本、版本比较与更新检查
    /// </summary>
    public class UpdateService
    {
        private readonly ApiService _apiService;
        private readonly string[] _urls;

        /// <summary>
        /// 当前程序版本（Major.Minor.Build，例如 "2.3.4"）
        /// </summary>
        public static string CurrentVersion { get; } = GetAssemblyVersion();

        /// <summary>
        /// The version file is read from url first and from backupUrl when the first fails.
        /// </summary>
        public UpdateService(ApiService apiService, string url = ApiConstants.UpdateCheckUrl, string backupUrl = ApiConstants.UpdateCheckUrlBackup)
        {
            _apiService = apiService;
            _urls = new[] { ApiService.BackendUrl(url), ApiService.BackendUrl(backupUrl) };
        }

        private static string GetAssemblyVersion()
        {
            var version = typeof(UpdateService).Assembly.GetName().Version;
            return version == null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// 比较两个版本号：a 较新返回正数，相同返回 0，较旧返回负数
        /// </summary>
        /// <remarks>
        /// Parts are compared as numbers, so "1.10.0" is newer than "1.9.0". A leading "v" is
        /// ignored, and a missing or non-numeric part counts as 0, so "1.2" equals "1.2.0".
        /// </remarks>
        public static int CompareVersions(string a, string b)
        {
            var partsA = a.Trim().TrimStart('v', 'V').Split('.');
            var partsB = b.Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int.TryParse(i < partsA.Length ? partsA[i] : "0", out var x);
                int.TryParse(i < partsB.Length ? partsB[i] : "0", out var y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// 检查更新：读取版本文件（先主地址，失败再用备用地址），与当前版本比较
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            var result = new UpdateCheckResult { CurrentVersion = CurrentVersion };

            foreach (var url in _urls)
            {
                var json = await _apiService.GetRemoteVersionInfoAsync(url);
                if (string.IsNullOrEmpty(json)) continue;

                try
                {
                    var info = JsonSerializer.Deserialize<UpdateInfo>(json);
                    // A file without a version counts as a failed fetch, so the backup is tried.
                    if (info == null || string.IsNullOrWhiteSpace(info.Version)) continue;

                    result.UpdateInfo = info;
                    result.HasUpdate = CompareVersions(info.Version, CurrentVersion) > 0;
                    return result;
                }
                catch (JsonException)
                {
                    // 版本文件格式错误，尝试下一个地址
                }
            }

            result.ErrorMessage = "无法获取版本信息，请检查网络连接后重试";
            return result;
        }
    }
}
