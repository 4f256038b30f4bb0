/*
 * Carries the result of creating a payment order: Failed builds a result with Success false and a
 * message, and Succeeded fills in the order id, QR code link, amount and expiry. The expiry checks
 * compare ExpiresAt with the local clock at each read, so RemainingTime shrinks and stays at zero
 * once that time has passed.
 */
using System;

namespace EmojiTyping.Models
{
    /// <summary>
    /// 支付订单创建结果
    /// </summary>
    public class PaymentOrderResult
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string OrderId { get; set; } = string.Empty;
        
        /// <summary>
        /// 二维码支付链接URL
        /// </summary>
        public string QrCodeUrl { get; set; } = string.Empty;
        
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal Amount { get; set; }
        
        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        
        /// <summary>
        /// 是否过期
        /// </summary>
        public bool IsExpired => DateTime.Now > ExpiresAt;
        
        /// <summary>
        /// 剩余时间
        /// </summary>
        public TimeSpan RemainingTime => IsExpired ? TimeSpan.Zero : (ExpiresAt - DateTime.Now);
        
        /// <summary>
        /// 创建订单时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        
        /// <summary>
        /// 结果状态
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// 错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Leaves OrderId and QrCodeUrl empty, Amount zero and ExpiresAt at DateTime.MinValue, so
        /// such a result reads as already expired.
        /// </summary>
        public static PaymentOrderResult Failed(string errorMessage)
        {
            return new PaymentOrderResult
            {
                Success = false,
                ErrorMessage = errorMessage
            };
        }
        
        /// <summary>
        /// CreatedAt is not passed in; it takes the local time at which this result is built.
        /// </summary>
        public static PaymentOrderResult Succeeded(string orderId, string qrCodeUrl, decimal amount, DateTime expiresAt)
        {
            return new PaymentOrderResult
            {
                Success = true,
                OrderId = orderId,
                QrCodeUrl = qrCodeUrl,
                Amount = amount,
                ExpiresAt = expiresAt
            };
        }
    }
}
