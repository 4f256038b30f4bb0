/*
 * Runs the scan-to-pay flow around a QR-code order result. The order is saved through
 * PendingOrderService, announced with OrderCreated, and polled once a second for up to 600
 * attempts on a background task. Stopping relies on the shared _isPollingCancelled flag, which is
 * checked before each query and reset whenever a poll ends. ResumeFromPendingOrder restarts
 * polling for a saved order that has not expired. On success, the completion message says whether
 * the license service then confirms activation.
 */
using System;
using System.Threading.Tasks;
using EmojiTyping.Core.Licensing;
using EmojiTyping.Docs;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    public class PaymentService
    {
        private readonly OptimizedClientVerificationLogic _verificationLogic;
        private readonly LicensingService? _licensingService;
        /// <summary>
        /// Set by CancelPayment or StopPolling and cleared in the poll's finally block, so it stops
        /// whichever poll next checks it and then resets.
        /// </summary>
        private bool _isPollingCancelled;

        public event Action<bool, string>? PaymentCompleted;
        public event Action<PaymentOrderResult>? OrderCreated;

        public PaymentService(LicensingService? licensingService = null)
        {
            _verificationLogic = new OptimizedClientVerificationLogic();
            _licensingService = licensingService;
        }

        public async Task<bool> StartScanPurchase(string productType = "device_binding", decimal price = 29.90m)
        {
            var result = await StartScanPurchaseWithQrCode(productType, price);
            // Returns only the success flag of the QR-code variant; the order details go out
            // through OrderCreated.
            return result.Success;
        }

        public async Task<PaymentOrderResult> StartScanPurchaseWithQrCode(string productType = "device_binding", decimal price = 29.90m)
        {
            try
            {
                var orderResult = await _verificationLogic.InitiatePaymentProcessWithQrCode(productType, price);
                
                if (!orderResult.Success)
                {
                    OnPaymentCompleted(false, orderResult.ErrorMessage ?? "创建支付订单失败");
                    return orderResult;
                }

                // The order is saved and announced before polling starts, so OrderCreated handlers
                // already have it when any result arrives.
                PendingOrderService.SavePendingOrder(orderResult);
                OrderCreated?.Invoke(orderResult);

                _ = Task.Run(async () =>
                {
                    await StartPollingForPayment(orderResult.OrderId);
                });

                OnPaymentCompleted(true, "支付流程已启动，请扫描二维码完成支付");
                return orderResult;
            }
            catch (Exception ex)
            {
                var errorResult = PaymentOrderResult.Failed($"支付流程启动失败: {ex.Message}");
                OnPaymentCompleted(false, errorResult.ErrorMessage);
                return errorResult;
            }
        }

        public void ResumeFromPendingOrder(PaymentOrderResult order)
        {
            // An expired order is cleared instead of polled, so the next purchase creates a new
            // order.
            if (order.IsExpired)
            {
                OnPaymentCompleted(false, "订单已过期，请重新生成二维码");
                PendingOrderService.ClearPendingOrder();
                return;
            }

            OrderCreated?.Invoke(order);
            _ = Task.Run(async () =>
            {
                await StartPollingForPayment(order.OrderId);
            });
            OnPaymentCompleted(true, "已恢复未完成的支付订单，请扫描二维码完成支付");
        }

        public async Task StartPollingForPayment(string orderId)
        {
            try
            {
                int pollCount = 0;
                // 600 polls with 1000 ms between them give roughly ten minutes before the timeout.
                const int maxPollCount = 600;
                
                while (pollCount < maxPollCount)
                {
                    if (_isPollingCancelled)
                    {
                        OnPaymentCompleted(false, "支付已被用户取消");
                        return;
                    }
                    
                    var (success, activationCode) = await _verificationLogic.PollPaymentStatus(orderId);
                    
                    // Any result other than success with a code waits and polls again, even an
                    // explicit failure. An exception from a query ends the whole poll with an
                    // error.
                    if (success && !string.IsNullOrEmpty(activationCode))
                    {
                        // 只有服务器确认后才算激活成功
                        var isActivated = false;
                        // Without a licensing service, isActivated stays false, so the message
                        // reports unconfirmed activation even though payment succeeded.
                        if (_licensingService != null)
                        {
                            _licensingService.SaveLicense(activationCode);
                            isActivated = await _licensingService.IsActivatedAsync();
                        }
                        
                        PendingOrderService.ClearPendingOrder();
                        
                        OnPaymentCompleted(true, isActivated
                            ? $"支付成功！软件已自动激活。激活码: {activationCode}"
                            : $"支付成功，但激活未获服务器确认，请稍后用激活码重试。激活码: {activationCode}");
                        return;
                    }

                    if (pollCount < maxPollCount - 1)
                    {
                        await Task.Delay(1000);
                    }

                    pollCount++;
                }

                PendingOrderService.ClearPendingOrder();
                OnPaymentCompleted(false, "支付超时，请重新尝试");
            }
            catch (Exception ex)
            {
                OnPaymentCompleted(false, $"查询支付状态失败: {ex.Message}");
            }
            finally
            {
                // Reset on every exit path so the next poll starts uncancelled.
                _isPollingCancelled = false;
            }
        }

        public void CancelPayment()
        {
            // The poll sees the flag only on its next pass, after any query or delay in progress.
            // PaymentCompleted fires here at once and again when the poll stops.
            _isPollingCancelled = true;
            PendingOrderService.ClearPendingOrder();
            OnPaymentCompleted(false, "支付已被用户取消");
        }

        public void StopPolling()
        {
            // Stops polling without clearing the saved order or raising an event now; the poll
            // reports the cancellation on its next pass.
            _isPollingCancelled = true;
        }

        protected virtual void OnPaymentCompleted(bool success, string message)
        {
            PaymentCompleted?.Invoke(success, message);
        }
    }
}
