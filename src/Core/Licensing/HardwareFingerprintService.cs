using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace EmojiTyping.Core.Licensing
{
    /// <summary>
    /// 硬件指纹服务 - 为本机生成稳定的设备标识
    /// </summary>
    public static class HardwareFingerprintService
    {
        /// <summary>
        /// 获取本机硬件指纹（32位大写十六进制，可直接放入URL）
        /// </summary>
        public static string GetFingerprint()
        {
            var source = new StringBuilder();
            try
            {
                // 通过WMI读取处理器、主板和BIOS的序列号
                source.Append(QueryWmi("Win32_Processor", "ProcessorId"));
                source.Append(QueryWmi("Win32_BaseBoard", "SerialNumber"));
                source.Append(QueryWmi("Win32_BIOS", "SerialNumber"));
            }
            catch (Exception)
            {
                // WMI不可用时使用下面的备用值
            }

            if (source.Length == 0)
            {
                // 备用值：计算机名和处理器数量
                source.Append(Environment.MachineName).Append('|').Append(Environment.ProcessorCount);
            }

            // 十六进制只含URL安全字符
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString()));
            return Convert.ToHexString(hash)[..32];
        }

        /// <summary>
        /// 读取WMI类中第一个非空的属性值
        /// </summary>
        private static string QueryWmi(string className, string propertyName)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (var item in searcher.Get())
            {
                var value = item[propertyName]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }
    }
}
