/*
 * Runs a scan-to-pay purchase. It creates an order through OptimizedClientVerificationLogic, then
 * polls the order's status on a background task once a second for up to 120 attempts. When payment
 * succeeds, it saves the activation code through the optional LicensingService. Progress and
 * results go out through two events, raised on whichever thread is running at the time. One
 * CancellationTokenSource covers the current poll; starting a new purchase, CancelPayment and
 * Dispose each cancel and drop it, which ends that poll with a cancelled result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Docs;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 优化的支付服务 - 支持请求取消和更精细的状态管理
    /// </summary>
    public class OptimizedPaymentService
    {
        private readonly OptimizedClientVerificationLogic _verificationLogic;
        private readonly LicensingService? _licensingService;
        /// <summary>
        /// Null when no poll is running; a new source is created for each purchase.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        public event Action<bool, string>? PaymentCompleted;
        public event Action<string>? PaymentStatusChanged;

        public OptimizedPaymentService(LicensingService? licensingService = null)
        {
            _verificationLogic = new OptimizedClientVerificationLogic();
            _licensingService = licensingService;
        }

        /// <summary>
        /// 启动扫码支付流程 - 支持取消机制
        /// </summary>
        public async Task<bool> StartScanPurchase(string productType = "device_binding", decimal price = 29.90m)
        {
            try
            {
                // 取消之前的轮询（如果有的话）
                CancelPreviousPolling();
                
                OnPaymentStatusChanged("正在创建支付订单...");

                var (success, orderId) = await _verificationLogic.InitiatePaymentProcess(productType, price);

                if (!success || string.IsNullOrEmpty(orderId))
                {
                    OnPaymentCompleted(false, "创建支付订单失败");
                    return false;
                }

                OnPaymentStatusChanged("支付订单创建成功，正在等待支付...");

                // 创建取消令牌
                _cancellationTokenSource = new CancellationTokenSource();

                // 启动后台轮询任务
                _ = Task.Run(async () =>
                {
                    // The poll runs fire-and-forget, so its outcome reaches callers only through
                    // the events, never through this method's return value.
                    await StartPollingForPayment(orderId, _cancellationTokenSource.Token);
                });

                // True here only means the order exists and polling has started. The final outcome
                // arrives later through another PaymentCompleted.
                OnPaymentCompleted(true, "支付流程已启动，请扫描二维码完成支付");
                return true;
            }
            catch (OperationCanceledException)
            {
                OnPaymentCompleted(false, "支付流程已被取消");
                return false;
            }
            catch (Exception ex)
            {
                OnPaymentCompleted(false, $"支付流程启动失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 启动支付状态轮询 - 支持取消机制
        /// </summary>
        public async Task StartPollingForPayment(string orderId, CancellationToken cancellationToken)
        {
            try
            {
                // 120 attempts with 1000 ms between them, and no delay after the last, give about
                // two minutes plus query time.
                int maxAttempts = 120; // 最多轮询120次
                int attempt = 0;

                while (attempt < maxAttempts)
                {
                    // 检查是否被取消
                    cancellationToken.ThrowIfCancellationRequested();

                    // An exception from one query is swallowed and costs only that attempt.
                    // Cancellation is checked only at the top of the loop and during the delay.
                    try
                    {
                        OnPaymentStatusChanged($"正在查询支付状态 ({attempt + 1}/{maxAttempts})...");

                        var (success, activationCode) = await _verificationLogic.PollPaymentStatus(orderId);

                        // Each query has three outcomes: success with a code activates and stops;
                        // failure stops at once as incomplete; success without a code means the
                        // payment is pending and polling continues.
                        if (success && !string.IsNullOrEmpty(activationCode))
                        {
                            OnPaymentStatusChanged("支付成功，正在激活软件...");

                            // 保存授权信息
                            if (_licensingService != null)
                            {
                                _licensingService.SaveLicense(activationCode);
                            }

                            OnPaymentCompleted(true, $"支付成功！软件已自动激活。激活码: {activationCode}");
                            return;
                        }
                        else if (!success)
                        {
                            OnPaymentCompleted(false, "支付未完成或已取消");
                            return;
                        }

                        // 支付未完成，等待后继续查询
                        OnPaymentStatusChanged("支付处理中，请稍候...");
                    }
                    catch (Exception)
                    {
                        // 查询失败，继续尝试
                    }

                    // 每1000毫秒查询一次，支持取消
                    if (attempt < maxAttempts - 1)
                    {
                        try
                        {
                            // The token ends the delay as soon as cancellation is requested, and
                            // the rethrow reaches the outer handler, which reports the
                            // cancellation.
                            await Task.Delay(1000, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            // 重新抛出取消异常
                            throw;
                        }
                    }

                    attempt++;
                }

                OnPaymentCompleted(false, "支付超时，请重新尝试");
            }
            catch (OperationCanceledException)
            {
                OnPaymentCompleted(false, "支付查询已被取消");
            }
            catch (Exception ex)
            {
                OnPaymentCompleted(false, $"查询支付状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 取消支付流程
        /// </summary>
        public void CancelPayment()
        {
            CancelPreviousPolling();
            OnPaymentStatusChanged("支付已取消");
        }

        /// <summary>
        /// 取消之前的轮询任务
        /// </summary>
        private void CancelPreviousPolling()
        {
            // Cancel comes before Dispose so the running poll sees the request; the field is then
            // cleared so a later call does nothing.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }

        /// <summary>
        /// 支付完成事件触发
        /// </summary>
        protected virtual void OnPaymentCompleted(bool success, string message)
        {
            PaymentCompleted?.Invoke(success, message);
        }

        /// <summary>
        /// 支付状态变更事件触发
        /// </summary>
        protected virtual void OnPaymentStatusChanged(string status)
        {
            PaymentStatusChanged?.Invoke(status);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            CancelPreviousPolling();
        }
    }
}
