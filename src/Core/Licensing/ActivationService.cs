using System.Diagnostics;
using EmojiTyping.Core.Constants;

namespace EmojiTyping.Core.Licensing
{
    /// <summary>
    /// 激活服务 - 打开带有设备指纹的购买页面
    /// </summary>
    public class ActivationService
    {
        /// <summary>
        /// 获取购买链接，附带本机指纹，便于网页购买后恢复到本机
        /// </summary>
        public string GetPurchaseUrl()
        {
            return $"{ApiConstants.PurchaseUrl}?deviceFingerprint={HardwareFingerprintService.GetFingerprint()}";
        }

        /// <summary>
        /// 在浏览器中打开购买页面
        /// </summary>
        public void OpenPurchasePage()
        {
            Process.Start(new ProcessStartInfo(GetPurchaseUrl()) { UseShellExecute = true });
        }
    }
}
