/*
 * Collects user feedback, sends it to a backend and keeps a local history file of at most 50
 * recent records, newest first. The constructor fixes the file path under the app's Config folder
 * and loads the history. SubmitFeedbackAsync first applies a rate limit based on the history's
 * LastSubmitTime, then validates the text, builds a record with device, version and activation
 * details, sends it and saves it whether or not the send worked. RetryPendingFeedbacksAsync later
 * resends every record still marked unsent. All methods share the single in-memory _historyData,
 * which SaveHistory writes back in full each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using EmojiTyping.Core.Constants;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    public class FeedbackService
    {
        private readonly string _feedbackFilePath;
        private readonly ApiService _apiService;
        /// <summary>
        /// Assigned by LoadHistory during construction, so it is never null once the constructor
        /// returns.
        /// </summary>
        private FeedbackHistoryData _historyData = null!;
        /// <summary>
        /// Set when the history file failed to load and could not be copied aside either; saves are
        /// then skipped for this run so the empty history never overwrites it.
        /// </summary>
        private bool _saveBlocked;

        /// <summary>
        /// 距离上次提交X分钟内不允许再次提交
        /// </summary>
        public int RateLimitMinutes => ApiConstants.FeedbackRateLimitMinutes;

        public FeedbackService()
        {
            // The history lives beside the executable, and CreateDirectory does nothing if the
            // folder already exists.
            var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            Directory.CreateDirectory(configDir);
            _feedbackFilePath = Path.Combine(configDir, "feedback_history.json");
            _apiService = new ApiService("https://app-backend.example/api/trial");
            LoadHistory();
        }

        /// <summary>
        /// 获取距离下次可提交的时间
        /// </summary>
        public TimeSpan GetTimeUntilNextSubmit()
        {
            if (_historyData.LastSubmitTime == null)
                return TimeSpan.Zero;

            // If the limit were 10 minutes and 3.5 had passed, this yields 6.5 remaining. A clock
            // set backwards makes elapsed negative and the wait longer than the gap.
            var elapsed = DateTime.Now - _historyData.LastSubmitTime.Value;
            var requiredGap = TimeSpan.FromMinutes(RateLimitMinutes);

            if (elapsed >= requiredGap)
                return TimeSpan.Zero;

            return requiredGap - elapsed;
        }

        /// <summary>
        /// 检查是否可以提交
        /// </summary>
        public bool CanSubmit()
        {
            return GetTimeUntilNextSubmit() == TimeSpan.Zero;
        }

        /// <summary>
        /// 提交反馈
        /// </summary>
        public async Task<(bool success, string message)> SubmitFeedbackAsync(FeedbackType type, string content, string? contact = null)
        {
            var timeUntilNext = GetTimeUntilNextSubmit();
            if (timeUntilNext > TimeSpan.Zero)
            {
                // Ceiling rounds 6.5 minutes up to 7 and 0.2 up to 1, so the message never says 0.
                var remainingMinutes = (int)Math.Ceiling(timeUntilNext.TotalMinutes);
                return (false, $"提交过于频繁，请在 {remainingMinutes} 分钟后再试");
            }

            // Rejected input returns before LastSubmitTime is touched, so it does not start the
            // rate limit. The length limits count the raw text, before Trim.
            if (string.IsNullOrWhiteSpace(content))
                return (false, "请输入反馈内容");

            if (content.Length < 5)
                return (false, "反馈内容至少需要5个字符");

            if (content.Length > 1000)
                return (false, "反馈内容不能超过1000个字符");

            var record = new FeedbackRecord
            {
                Type = type,
                Content = content.Trim(),
                Contact = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim(),
                DeviceFingerprint = GetDeviceFingerprint(),
                AppVersion = GetCurrentVersion(),
                IsActivated = GetActivationStatus(),
                SubmitTime = DateTime.Now
            };

            try
            {
                // SendToServerAsync turns its own exceptions into a false result, so a failed send
                // usually arrives here and not in the catch below.
                var result = await SendToServerAsync(record);
                record.IsSent = result.success;
                record.ServerResponse = result.message;

                _historyData.Records.Insert(0, record);
                _historyData.LastSubmitTime = DateTime.Now;

                // Records are inserted at index 0, so Take(50) keeps the newest and drops the
                // oldest.
                if (_historyData.Records.Count > 50)
                {
                    _historyData.Records = _historyData.Records.Take(50).ToList();
                }

                SaveHistory();

                if (result.success)
                {
                    return (true, "感谢您的反馈！我们会认真查看");
                }
                else
                {
                    // A failed send is still reported as success to the user, because the record
                    // stays marked unsent for RetryPendingFeedbacksAsync.
                    return (true, "反馈已保存，稍后会自动重试发送");
                }
            }
            catch (Exception ex)
            {
                record.IsSent = false;
                record.ServerResponse = "发送失败: " + ex.Message;

                _historyData.Records.Insert(0, record);
                _historyData.LastSubmitTime = DateTime.Now;
                SaveHistory();

                return (true, "反馈已保存，稍后会自动重试发送");
            }
        }

        /// <summary>
        /// 获取反馈历史
        /// </summary>
        public List<FeedbackRecord> GetHistory()
        {
            return _historyData.Records;
        }

        /// <summary>
        /// 重新发送未成功发送的反馈
        /// </summary>
        public async Task RetryPendingFeedbacksAsync()
        {
            // ToList takes a snapshot of the same record objects, so updates inside the loop land
            // in the history that is saved afterward. A record whose send throws keeps its old
            // state.
            var pending = _historyData.Records.Where(r => !r.IsSent).ToList();

            foreach (var record in pending)
            {
                try
                {
                    var result = await SendToServerAsync(record);
                    record.IsSent = result.success;
                    record.ServerResponse = result.message;
                }
                catch (Exception)
                {
                }
            }

            SaveHistory();
        }

        private async Task<(bool success, string message)> SendToServerAsync(FeedbackRecord record)
        {
            try
            {
                // Type is sent as the lowercased enum name. SubmitTime uses the round-trip "O"
                // format, which keeps the full precision and the kind.
                var requestData = new
                {
                    id = record.Id,
                    type = record.Type.ToString().ToLower(),
                    content = record.Content,
                    contact = record.Contact,
                    deviceFingerprint = record.DeviceFingerprint,
                    appVersion = record.AppVersion,
                    isActivated = record.IsActivated,
                    submitTime = record.SubmitTime.ToString("O")
                };

                var url = ApiService.BackendUrl("https://app-backend.example/api/trial/feedback/submit");

                var response = await _apiService.PostAsync(url, requestData);

                // Any non-empty response body counts as accepted, and its content is not
                // inspected.
                if (!string.IsNullOrEmpty(response))
                {
                    return (true, "提交成功");
                }

                return (false, "服务器无响应");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        private void LoadHistory()
        {
            _historyData = new FeedbackHistoryData();

            try
            {
                // A missing file simply leaves the empty history; no backup is made.
                if (File.Exists(_feedbackFilePath))
                {
                    var json = File.ReadAllText(_feedbackFilePath);
                    // A missing or corrupt file starts an empty history, which also clears the
                    // rate limit. A corrupt one is first copied to feedback_history.json.bak.
                    _historyData = JsonSerializer.Deserialize<FeedbackHistoryData>(json) ?? new FeedbackHistoryData();
                }
            }
            catch (Exception)
            {
                _historyData = new FeedbackHistoryData();
                // Overwrites any earlier .bak. If even the copy fails, later saves are blocked for
                // this run.
                try { File.Copy(_feedbackFilePath, _feedbackFilePath + ".bak", true); }
                catch (Exception) { _saveBlocked = true; }
            }
        }

        private void SaveHistory()
        {
            if (_saveBlocked) return;
            try
            {
                var json = JsonSerializer.Serialize(_historyData, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Rewrites the whole file each time. Write errors are swallowed, so memory and
                // disk can differ until a later save succeeds.
                File.WriteAllText(_feedbackFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        private string? GetDeviceFingerprint()
        {
            try
            {
                // Any failure sends and stores the record with a null fingerprint.
                return HardwareFingerprintService.GetFingerprint();
            }
            catch
            {
                return null;
            }
        }

        private static string GetCurrentVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                    return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch { }
            return "1.0.0.0";
        }

        private static bool GetActivationStatus()
        {
            try
            {
                return AppIsActivated();
            }
            catch { }
            return false;

            // A method of its own, so that where WPF can't load (as in the tests) the catch above gets it.
            static bool AppIsActivated()
            {
                // App.Current being null or not this App type yields false, as does a missing
                // LicensingService.
                var app = App.Current as App;
                if (app?.LicensingService != null)
                    return app.LicensingService.IsActivated();
                return false;
            }
        }
    }
}
