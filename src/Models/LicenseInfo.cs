/*
 * Holds one licence record: activation date and code, active flag and the device fingerprint it
 * belongs to.
 */
using System;

namespace EmojiTyping.Models
{
    /// <summary>
    /// 许可证信息模型
    /// </summary>
    public class LicenseInfo
    {
        public DateTime ActivationDate { get; set; }
        public string ActivationCode { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string DeviceFingerprint { get; set; } = string.Empty;
    }
}
