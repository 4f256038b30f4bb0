/*
 * Wraps one HttpClient, with a 30-second timeout and a User-Agent built from the assembly version,
 * for all of this class's requests except GetPublicUrlContentAsync, which builds a client per
 * call. Trial calls use the address passed to the constructor after BackendUrl has applied
 * EMOJITYPING_BACKEND, while licence calls use that address exactly as passed. Every public method
 * catches all exceptions and reports failure as null or false instead of throwing, so a caller
 * cannot tell a network error, a timeout and a non-success status apart. Dispose releases the
 * shared client, and calls on it afterwards fail in the same quiet way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EmojiTyping.Core.Constants;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// API服务 - 统一管理所有网络请求
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Shared by every request of this instance except GetPublicUrlContentAsync, so the default
        /// headers set on it in the constructor apply to each of those requests.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Trial base address after BackendUrl rewriting; the trial methods append /check and /sync
        /// to it.
        /// </summary>
        private readonly string _cloudApiUrl;
        /// <summary>
        /// The built-in address, kept by the licence calls (/license/sync, /license/restore) whatever
        /// EMOJITYPING_BACKEND says.
        /// </summary>
        private readonly string _licenseApiUrl;
        /// <summary>
        /// Kept so GetPublicUrlContentAsync can send the same User-Agent from its own separate
        /// client.
        /// </summary>
        private readonly string _userAgent;
        
        /// <summary>
        /// 获取当前应用的版本号
        /// </summary>
        private static string GetCurrentVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                if (version != null)
                {
                    return $"{version.Major}.{version.Minor}.{version.Build}";
                }
            }
            catch
            {
                // 如果获取版本失败，返回默认值
            }
            // Reached when the version is null or reading it throws.
            return "1.0.0";
        }

        public ApiService(string cloudApiUrl)
        {
            _httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(30) // 统一设置30秒超时
            };
            _userAgent = $"EmojiTyping/{GetCurrentVersion()}";
            _httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgent);
            // Only the trial address is rewritten; the licence address on the next line takes the
            // argument unchanged.
            _cloudApiUrl = BackendUrl(cloudApiUrl);
            _licenseApiUrl = cloudApiUrl;
        }

        /// <summary>
        /// The setting EMOJITYPING_BACKEND (environment variable), such as http://127.0.0.1:5080 for the
        /// stand-in in stubs/BackendServer, replaces the scheme and host of a backend address. Unset, the
        /// address stands. ApiService and UpdateService read it when they are created, the other callers
        /// at each request. The licence confirmation (/api/trial/activate, /license/sync,
        /// /license/restore) never goes through it.
        /// </summary>
        public static string BackendUrl(string url) =>
            Environment.GetEnvironmentVariable("EMOJITYPING_BACKEND") is { Length: > 0 } backend
                ? backend.TrimEnd('/') + new Uri(url).PathAndQuery
                : url;

        /// <summary>
        /// 检查云端试用期起始时间
        /// </summary>
        public async Task<DateTime?> CheckTrialStartTimeAsync(string fingerprint)
        {
            try
            {
                var url = $"{_cloudApiUrl}/check?deviceFingerprint={fingerprint}";
                var response = await _httpClient.GetAsync(url);
                
                // A non-success status falls through to the final null, the same result as a
                // missing start time or a failed call.
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    // A body that is not valid JSON for CloudTrialResponse throws here and is
                    // caught below, giving null.
                    var cloudResponse = JsonSerializer.Deserialize<CloudTrialResponse>(jsonResponse);
                    
                    if (cloudResponse?.TrialStartTime != null)
                    {
                        // DateTime.Parse reads the text with the current culture; a value it
                        // cannot read throws and the method returns null.
                        return DateTime.Parse(cloudResponse.TrialStartTime);
                    }
                }
            }
            catch (Exception)
            {
                // 记录错误但不影响主程序
            }
            
            return null;
        }

        /// <summary>
        /// 同步试用期起始时间到云端
        /// </summary>
        public async Task<bool> SyncTrialStartTimeAsync(string fingerprint, DateTime trialStartTime)
        {
            try
            {
                // The start time is sent in the round-trip "O" form, which keeps fractional
                // seconds and the time-zone kind of the value.
                var request = new
                {
                    deviceFingerprint = fingerprint,
                    trialStartTime = trialStartTime.ToString("O") // ISO 8601格式
                };
                
                var jsonRequest = JsonSerializer.Serialize(request);
                var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                
                var url = $"{_cloudApiUrl}/sync";
                var response = await _httpClient.PostAsync(url, content);

                // True only for a 2xx status; the response body is never read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                // 记录错误但不影响主程序
                return false;
            }
        }

        /// <summary>
        /// 同步许可证到云端
        /// </summary>
        public async Task<bool> SyncLicenseToCloudAsync(LicenseInfo licenseInfo)
        {
            try
            {
                // The activation date uses the same round-trip "O" form as the trial sync, and
                // isActive is sent as a JSON boolean.
                var requestData = new
                {
                    deviceFingerprint = licenseInfo.DeviceFingerprint,
                    activationCode = licenseInfo.ActivationCode,
                    activationDate = licenseInfo.ActivationDate.ToString("O"),
                    isActive = licenseInfo.IsActive
                };

                var json = JsonSerializer.Serialize(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var url = $"{_licenseApiUrl}/license/sync";
                var response = await _httpClient.PostAsync(url, content);

                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从云端恢复许可证信息
        /// </summary>
        public async Task<LicenseInfo?> RestoreLicenseFromCloudAsync(string fingerprint)
        {
            try
            {
                var url = $"{_licenseApiUrl}/license/restore?deviceFingerprint={fingerprint}";
                var response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // The parsed document is disposed at the end of this block, so every needed
                    // value is copied into LicenseInfo before then.
                    using var result = JsonDocument.Parse(json);
                    var root = result.RootElement;

                    // Expects a body shaped like
                    // {"success":true,"data":{"found":true,"data":{licence fields}}}; a false flag
                    // or a missing level gives null, and a flag that is not a JSON boolean makes
                    // GetBoolean throw, which is caught and also gives null.
                    if (root.TryGetProperty("success", out var success) && success.GetBoolean()
                        && root.TryGetProperty("data", out var data)
                        && data.TryGetProperty("found", out var found) && found.GetBoolean()
                        && data.TryGetProperty("data", out var licenseData))
                    {
                        // Missing string fields become empty, a missing activationDate becomes
                        // DateTime.MinValue and a missing isActive counts as false; a date string
                        // GetDateTime cannot read throws and ends in null.
                        var licenseInfo = new LicenseInfo
                        {
                            DeviceFingerprint = licenseData.TryGetProperty("deviceFingerprint", out var fingerprintElement)
                                ? fingerprintElement.GetString() ?? ""
                                : "",
                            ActivationCode = licenseData.TryGetProperty("activationCode", out var codeElement)
                                ? codeElement.GetString() ?? ""
                                : "",
                            ActivationDate = licenseData.TryGetProperty("activationDate", out var dateElement)
                                ? dateElement.GetDateTime()
                                : DateTime.MinValue,
                            IsActive = licenseData.TryGetProperty("isActive", out var activeElement) && activeElement.GetBoolean()
                        };

                        // A record is returned only when it is active and bound to the fingerprint
                        // that was asked for; a record for another device, or one with isActive
                        // false, gives null.
                        if (licenseInfo.IsActive && licenseInfo.DeviceFingerprint == fingerprint)
                        {
                            return licenseInfo;
                        }
                    }

                    return null;
                }

                // On a non-success status the body is read and discarded, and the result stays
                // null.
                await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 获取远程版本信息
        /// </summary>
        public async Task<string?> GetRemoteVersionInfoAsync(string url)
        {
            try
            {
                // The URL is used as given, without BackendUrl, and the body comes back as raw
                // text for the caller to parse.
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        public async Task<byte[]?> DownloadFileAsync(string url, IProgress<DownloadProgressInfo>? progress = null)
        {
            try
            {
                // 只等响应头，正文分块读取以便报告进度
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode)
                {
                    // The whole file is buffered in memory. Null means either a failure or a
                    // non-success status. TotalBytes and Percent stay 0 when the server sends no
                    // Content-Length.
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var memory = new System.IO.MemoryStream();
                    // Reads in 81920-byte chunks and reports after each one, so a 200000-byte file
                    // arriving in full chunks gives reports at 81920 bytes (40.96%), 163840
                    // (81.92%) and 200000 (100%).
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        memory.Write(buffer, 0, read);
                        progress?.Report(new DownloadProgressInfo
                        {
                            DownloadedBytes = memory.Length,
                            TotalBytes = total,
                            Percent = total > 0 ? memory.Length * 100.0 / total : 0
                        });
                    }
                    // ToArray copies the buffered bytes into a new array exactly as long as the
                    // download.
                    return memory.ToArray();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 发起HTTP GET请求
        /// </summary>
        public async Task<string?> GetAsync(string url, params (string, string)[] headers)
        {
            try
            {
                HttpResponseMessage response;
                // The request message is disposed when the method ends; the shared client is not.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var (name, value) in headers)
                {
                    // Per-call headers go on this request only, so overlapping calls on one
                    // instance never see each other's headers, and a name such as User-Agent
                    // replaces the default for this request without removing it.
                    request.Headers.TryAddWithoutValidation(name, value);
                }

                response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    // Only a success status returns the body; any other status gives null and the
                    // body is not read.
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 发起HTTP POST请求
        /// </summary>
        public async Task<string?> PostAsync(string url, object data, string contentType = "application/json", params (string, string)[] headers)
        {
            try
            {
                HttpResponseMessage response;
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }

                // The data object is always serialized as JSON; contentType only sets the media
                // type of the Content-Type header, with UTF-8 as the charset.
                request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, contentType);
                response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 发起HTTP PUT请求
        /// </summary>
        public async Task<string?> PutAsync(string url, object data, string contentType = "application/json", params (string, string)[] headers)
        {
            try
            {
                HttpResponseMessage response;
                using var request = new HttpRequestMessage(HttpMethod.Put, url);
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }

                // Same body handling as PostAsync: JSON text labelled with the given media type.
                request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, contentType);
                response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 发起HTTP DELETE请求
        /// </summary>
        public async Task<bool> DeleteAsync(string url, params (string, string)[] headers)
        {
            try
            {
                HttpResponseMessage response;
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                foreach (var (name, value) in headers)
                {
                    request.Headers.TryAddWithoutValidation(name, value);
                }

                response = await _httpClient.SendAsync(request);

                // Only the status counts; the response body is ignored.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Afterwards the shared client throws ObjectDisposedException, which each method
            // catches, so those calls return null or false; GetPublicUrlContentAsync still works
            // because it builds its own client.
            _httpClient?.Dispose();
        }

        /// <summary>
        /// 获取公开URL的内容
        /// </summary>
        public async Task<string?> GetPublicUrlContentAsync(string url, CancellationToken cancellationToken = default)
        {
            try
            {
                // A new client per call, disposed at the end, with ApiConstants.ApiTimeoutSeconds
                // as its timeout rather than the shared 30 seconds, and the same User-Agent
                // string.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(ApiConstants.ApiTimeoutSeconds);
                httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgent);

                // Cancelling the token throws an OperationCanceledException, caught below, so
                // cancellation also returns null.
                var response = await httpClient.GetAsync(url, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync(cancellationToken);
                }

                return null;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
