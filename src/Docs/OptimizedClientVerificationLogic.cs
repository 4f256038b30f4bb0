/*
 * Runs calls to the licence server: checking an activation code, creating a payment order with its
 * QR code link, and polling that order until it is paid. Each call builds a JSON body with the
 * device fingerprint or order id, a UTC timestamp and the client version, then posts it through
 * PostWithTimeout on a client of this class with a 10-second timeout. Each call is wrapped in
 * ExecuteWithRetry, but the bodies turn bad responses into false or failed results rather than
 * exceptions, so a retry happens only when something outside those catches throws. Payment calls
 * pass their address through BackendUrl; the activation call does not.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Core.Services;
using EmojiTyping.Models;

namespace EmojiTyping.Docs
{
    /// <summary>
    /// 优化的客户端验证逻辑实现
    /// </summary>
    public class OptimizedClientVerificationLogic
    {
        private readonly ApiService _apiService;
        /// <summary>
        /// Separate from ApiService's client: its timeout is 10 seconds and no User-Agent header is
        /// set on it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Three attempts mean at most two waits of _retryDelay, so an operation that keeps
        /// throwing gives up after about 2 seconds of waiting plus the time of the attempts.
        /// </summary>
        private readonly int _maxRetryAttempts = 3;
        private readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(1);

        public OptimizedClientVerificationLogic()
        {
            _apiService = new ApiService("https://license-server.example/api/trial");
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(10);
        }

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
            return "1.0.0";
        }

        /// <summary>
        /// 验证通用激活码
        /// </summary>
        public async Task<bool> ValidateGeneralActivationCode(string activationCode)
        {
            return await ExecuteWithRetry(async () =>
            {
                // The fingerprint is read inside the retried block, so each attempt reads it
                // again.
                var fingerprint = HardwareFingerprintService.GetFingerprint();
                var requestData = new
                {
                    activationCode = activationCode,
                    deviceFingerprint = fingerprint,
                    timestamp = DateTime.UtcNow.ToString("O"),
                    clientVersion = GetCurrentVersion()
                };

                // The licence server keeps its built-in address whatever EMOJITYPING_BACKEND says.
                var response = await PostWithTimeout("https://license-server.example/api/trial/activate", requestData);

                // Null or empty means PostWithTimeout met a network error, a timeout or a
                // non-success status; this returns false and is not retried.
                if (string.IsNullOrEmpty(response))
                {
                    return false;
                }

                try
                {
                    using var result = JsonDocument.Parse(response);
                    // A body without a success property, or with a non-boolean one, throws here
                    // and is turned into false.
                    return result.RootElement.GetProperty("success").GetBoolean();
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// 发起支付流程
        /// </summary>
        public async Task<(bool, string?)> InitiatePaymentProcess(string productType, decimal price)
        {
            // Only the order id is kept; on failure the error message is dropped and the pair is
            // (false, null).
            var result = await InitiatePaymentProcessWithQrCode(productType, price);
            return (result.Success, result.Success ? result.OrderId : null);
        }

        /// <summary>
        /// 发起支付流程并返回完整结果（包含二维码URL）
        /// </summary>
        public async Task<PaymentOrderResult> InitiatePaymentProcessWithQrCode(string productType, decimal price)
        {
            return await ExecuteWithRetry(async () =>
            {
                var fingerprint = HardwareFingerprintService.GetFingerprint();
                var requestData = new
                {
                    productType = productType,
                    price = price,
                    currency = "CNY",
                    deviceFingerprint = fingerprint,
                    email = "", // 可选
                    timestamp = DateTime.UtcNow.ToString("O"),
                    clientVersion = GetCurrentVersion()
                };

                // Unlike activation, order creation goes through BackendUrl, so
                // EMOJITYPING_BACKEND can redirect it.
                var response = await PostWithTimeout(ApiService.BackendUrl("https://license-server.example/api/payment/create-order"), requestData);

                if (string.IsNullOrEmpty(response))
                {
                    return PaymentOrderResult.Failed("网络请求失败");
                }

                try
                {
                    using var result = JsonDocument.Parse(response);
                    
                    if (result.RootElement.GetProperty("success").GetBoolean())
                    {
                        var data = result.RootElement.GetProperty("data");
                        var orderId = data.GetProperty("orderId").GetString() ?? "";
                        var qrCodeUrl = data.GetProperty("qrCodeUrl").GetString() ?? "";
                        // orderId, qrCodeUrl and amount are required: a missing one throws
                        // KeyNotFoundException, caught below as a parse failure, while a JSON null
                        // string becomes empty.
                        var amount = data.GetProperty("amount").GetDecimal();
                        
                        // 解析过期时间
                        var expiresAt = DateTime.Now.AddMinutes(10);
                        // Without a usable expiresAt the order gets 10 minutes from now in local
                        // time; AssumeLocal makes a string with no zone count as local time.
                        if (data.TryGetProperty("expiresAt", out var expiresAtElement))
                        {
                            var expiresAtStr = expiresAtElement.GetString();
                            if (!string.IsNullOrEmpty(expiresAtStr) && DateTime.TryParse(expiresAtStr, null, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
                            {
                                expiresAt = parsed;
                            }
                        }
                        
                        return PaymentOrderResult.Succeeded(orderId, qrCodeUrl, amount, expiresAt);
                    }
                    else
                    {
                        var errorMessage = "创建订单失败";
                        // The server's message replaces the default text only when present and not
                        // null.
                        if (result.RootElement.TryGetProperty("message", out var msgElement))
                        {
                            errorMessage = msgElement.GetString() ?? errorMessage;
                        }
                        return PaymentOrderResult.Failed(errorMessage);
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures become a failed result carrying the exception message instead
                    // of a thrown exception, so they are not retried.
                    return PaymentOrderResult.Failed($"解析响应失败: {ex.Message}");
                }
            });
        }
        
        /// <summary>
        /// 查询支付状态
        /// </summary>
        public async Task<(bool, string?)> PollPaymentStatus(string orderId)
        {
            return await ExecuteWithRetry(async () =>
            {
                var requestData = new
                {
                    orderId = orderId,
                    timestamp = DateTime.UtcNow.ToString("O"),
                    clientVersion = GetCurrentVersion()
                };

                var response = await PostWithTimeout(ApiService.BackendUrl("https://license-server.example/api/payment/query-status"), requestData);

                if (string.IsNullOrEmpty(response))
                {
                    return (false, null);
                }

                try
                {
                    using var result = JsonDocument.Parse(response);
                    
                    if (result.RootElement.GetProperty("success").GetBoolean())
                    {
                        var data = result.RootElement.GetProperty("data");
                        // Lowercased before matching, so "PAID" also counts as paid; a missing
                        // status throws and becomes (false, null), while a JSON null becomes empty
                        // and lands in the default branch.
                        var status = data.GetProperty("status").GetString()?.ToLower() ?? "";
                        
                        // 转换支付状态
                        switch (status)
                        {
                            // Only paid leaves the switch; every other status returns (false,
                            // null), so the result alone does not tell pending from failed or
                            // expired.
                            case "paid":
                                // 支付成功，返回激活码
                                break;
                            case "failed":
                            case "expired":
                                // 支付失败或过期
                                return (false, null);
                            case "pending":
                            default:
                                // 仍在等待支付
                                return (false, null);
                        }
                        
                        // A paid order without activationCode throws and gives (false, null); a
                        // JSON null code gives (true, "").
                        var activationCode = data.GetProperty("activationCode").GetString() ?? "";
                        return (true, activationCode);
                    }
                    else
                    {
                        return (false, null);
                    }
                }
                catch (Exception)
                {
                    return (false, null);
                }
            });
        }

        /// <summary>
        /// 带超时的POST请求
        /// </summary>
        private async Task<string?> PostWithTimeout(string url, object requestData)
        {
            try
            {
                var json = JsonSerializer.Serialize(requestData);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await _httpClient.PostAsync(url, content);

                // A non-2xx status throws HttpRequestException, caught below, so the caller gets
                // null just as for a network failure.
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException with a
                // TimeoutException inside; other cancellations reach the general catch, which also
                // returns null.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 带重试的异步操作执行
        /// </summary>
        private async Task<T> ExecuteWithRetry<T>(Func<Task<T>> operation)
        {
            // Holds the latest exception, so the last failure rather than the first is rethrown.
            Exception? lastException = null;

            for (int attempt = 1; attempt <= _maxRetryAttempts; attempt++)
            {
                try
                {
                    // Any returned value ends the loop at once, whether it means success or
                    // failure; only an exception leads to another attempt.
                    return await operation();
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // No wait after the final attempt, so the failure is rethrown straight away.
                    if (attempt < _maxRetryAttempts)
                    {
                        // 等待后再重试
                        await Task.Delay(_retryDelay);
                    }
                }
            }

            // The fallback exception is reached only when no attempt ran, that is when
            // _maxRetryAttempts is below 1.
            throw lastException ?? new InvalidOperationException("操作失败");
        }

        public void Dispose()
        {
            // Later calls then fail inside PostWithTimeout and come back as false, (false, null)
            // or a failed order result.
            _httpClient?.Dispose();
        }
    }
}
