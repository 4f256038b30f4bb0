/*
 * Keeps at most one pending payment order as indented JSON in a fixed file under the user's local
 * application data folder. Saving overwrites the file, loading deletes it when the order reports
 * itself expired, and clearing deletes it. Every I/O or JSON failure is caught, so callers never
 * see an exception, only a null order.
 */
using System;
using System.IO;
using System.Text.Json;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 待支付订单服务
    /// </summary>
    public class PendingOrderService
    {
        /// <summary>
        /// Resolves to LocalApplicationData\EmojiTyping\pending_order.json; every method shares
        /// this one path, so a new save replaces any earlier order.
        /// </summary>
        private static readonly string PendingOrderFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EmojiTyping", "pending_order.json");

        /// <summary>
        /// 保存待支付订单
        /// </summary>
        public static void SavePendingOrder(PaymentOrderResult order)
        {
            try
            {
                // 确保目录存在
                string directory = Path.GetDirectoryName(PendingOrderFilePath);
                // The folder is created first so the write can succeed on first run; an existing
                // folder is left alone.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // 序列化订单
                string orderJson = JsonSerializer.Serialize(order, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // 保存到文件
                File.WriteAllText(PendingOrderFilePath, orderJson);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 加载待支付订单
        /// </summary>
        public static PaymentOrderResult LoadPendingOrder()
        {
            try
            {
                if (!File.Exists(PendingOrderFilePath))
                {
                    return null;
                }

                string orderJson = File.ReadAllText(PendingOrderFilePath);
                // A file holding the JSON literal null deserializes to null, which skips the
                // expiry check and is returned as null.
                var order = JsonSerializer.Deserialize<PaymentOrderResult>(orderJson);

                // 检查订单是否过期
                if (order != null && order.IsExpired)
                {
                    // The expired order is removed from disk, so later loads find no file and
                    // return null at once.
                    ClearPendingOrder();
                    return null;
                }

                return order;
            }
            catch (Exception)
            {
                // A read error or malformed JSON gives the same null as having no order at all.
                return null;
            }
        }

        /// <summary>
        /// 清除待支付订单
        /// </summary>
        public static void ClearPendingOrder()
        {
            try
            {
                if (File.Exists(PendingOrderFilePath))
                {
                    File.Delete(PendingOrderFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 验证订单是否有效
        /// </summary>
        public static bool HasValidPendingOrder()
        {
            // Goes through LoadPendingOrder, so this check can also delete an expired order file.
            var order = LoadPendingOrder();
            return order != null && !order.IsExpired;
        }
    }
}
