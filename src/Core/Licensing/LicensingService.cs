using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EmojiTyping.Core.Constants;
using EmojiTyping.Core.Services;
using EmojiTyping.Docs;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Licensing
{
    /// <summary>
    /// 授权服务 - 管理试用期和激活状态
    /// </summary>
    public class LicensingService
    {
        /// <summary>
        /// 试用时长（分钟）
        /// </summary>
        private const double TrialMinutes = 60;

        private static readonly string DefaultDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EmojiTyping");

        private readonly string _licenseFilePath;
        private readonly ApiService _apiService = new ApiService(ApiConstants.CloudApiUrl);
        private readonly OptimizedClientVerificationLogic _verificationLogic = new OptimizedClientVerificationLogic();
        private DateTime _trialStartTime;
        private string? _activationCode;

        /// <summary>
        /// 服务器确认过的许可证；只有它存在时才算已激活
        /// </summary>
        private LicenseInfo? _licenseInfo;

        public LicensingService() : this(DefaultDataFolder)
        {
        }

        /// <summary>
        /// 从指定文件夹读取试用起始时间和已保存的激活码
        /// </summary>
        internal LicensingService(string dataFolder)
        {
            _licenseFilePath = Path.Combine(dataFolder, "license.json");
            var data = LoadData();
            _activationCode = data?.ActivationCode;
            if (data?.TrialStartTime is DateTime startTime)
            {
                _trialStartTime = startTime.ToUniversalTime();
            }
            else
            {
                // 首次运行：从现在开始试用
                _trialStartTime = DateTime.UtcNow;
                SaveData();
            }

            // 在后台与云端核对试用起始时间
            _ = Task.Run(SyncTrialStartTimeAsync);
        }

        /// <summary>
        /// 是否已激活（只读本地内存，可在UI线程调用）
        /// </summary>
        public bool IsActivated()
        {
            return _licenseInfo != null;
        }

        /// <summary>
        /// 是否已激活；尚未确认时询问服务器
        /// </summary>
        public async Task<bool> IsActivatedAsync()
        {
            if (IsActivated()) return true;

            var fingerprint = HardwareFingerprintService.GetFingerprint();
            var code = _activationCode;
            if (!string.IsNullOrEmpty(code) && await _verificationLogic.ValidateGeneralActivationCode(code))
            {
                var licenseInfo = new LicenseInfo
                {
                    ActivationCode = code,
                    ActivationDate = DateTime.UtcNow,
                    IsActive = true,
                    DeviceFingerprint = fingerprint
                };
                RecordLicense(licenseInfo);
                _ = _apiService.SyncLicenseToCloudAsync(licenseInfo);
                return true;
            }

            // 在别处购买的许可证从云端恢复
            var restored = await _apiService.RestoreLicenseFromCloudAsync(fingerprint);
            if (restored != null)
            {
                RecordLicense(restored);
            }
            return IsActivated();
        }

        /// <summary>
        /// 记录服务器确认过的许可证
        /// </summary>
        internal void RecordLicense(LicenseInfo licenseInfo)
        {
            _licenseInfo = licenseInfo;
        }

        /// <summary>
        /// 获取已使用的试用分钟数
        /// </summary>
        public double GetUsedMinutes()
        {
            return (DateTime.UtcNow - _trialStartTime).TotalMinutes;
        }

        /// <summary>
        /// 试用期是否已过（未激活且已满60分钟）
        /// </summary>
        public bool IsTrialExpired()
        {
            return !IsActivated() && GetUsedMinutes() >= TrialMinutes;
        }

        /// <summary>
        /// 获取剩余试用小时数（向上取到0.1小时）
        /// </summary>
        public double GetRemainingTrialHours()
        {
            var remainingMinutes = TrialMinutes - GetUsedMinutes();
            return remainingMinutes > 0 ? Math.Ceiling(remainingMinutes / 6) / 10 : 0;
        }

        /// <summary>
        /// 生成简短设备码（取自硬件指纹，格式 XXXX-XXXX）
        /// </summary>
        public string GenerateDeviceCode()
        {
            var fingerprint = HardwareFingerprintService.GetFingerprint();
            return $"{fingerprint[..4]}-{fingerprint[4..8]}";
        }

        /// <summary>
        /// 保存激活码并请服务器确认；确认前仍为未激活
        /// </summary>
        public void SaveLicense(string activationCode)
        {
            _activationCode = activationCode;
            SaveData();
            _ = IsActivatedAsync();
        }

        /// <summary>
        /// 与云端核对试用起始时间，较早者为准
        /// </summary>
        private async Task SyncTrialStartTimeAsync()
        {
            var fingerprint = HardwareFingerprintService.GetFingerprint();
            var cloudStartTime = (await _apiService.CheckTrialStartTimeAsync(fingerprint))?.ToUniversalTime();
            if (cloudStartTime is DateTime cloudTime && cloudTime < _trialStartTime)
            {
                _trialStartTime = cloudTime;
                SaveData();
            }
            else if (cloudStartTime != _trialStartTime)
            {
                await _apiService.SyncTrialStartTimeAsync(fingerprint, _trialStartTime);
            }
        }

        private LicenseData? LoadData()
        {
            try
            {
                if (File.Exists(_licenseFilePath))
                {
                    return JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(_licenseFilePath));
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private void SaveData()
        {
            // 与 PendingOrderService 一样，写入失败时忽略
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
                var json = JsonSerializer.Serialize(new LicenseData
                {
                    TrialStartTime = _trialStartTime,
                    ActivationCode = _activationCode
                }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_licenseFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 本地保存的数据：试用起始时间（UTC）和待确认的激活码
        /// </summary>
        private class LicenseData
        {
            public DateTime? TrialStartTime { get; set; }
            public string? ActivationCode { get; set; }
        }
    }
}
