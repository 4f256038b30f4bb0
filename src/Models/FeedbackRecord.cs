/*
 * Holds feedback entries and their history: each record carries the text, type, optional contact,
 * device and version details and whether it was sent, and the history groups records with the last
 * submission time.
 */
namespace EmojiTyping.Models
{
    /// <summary>
    /// 反馈记录模型
    /// </summary>
    public class FeedbackRecord
    {
        /// <summary>
        /// A new GUID in the "N" form: 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public FeedbackType Type { get; set; } = FeedbackType.Other;
        public string Content { get; set; } = "";
        public string? Contact { get; set; }
        public DateTime SubmitTime { get; set; } = DateTime.Now;
        public string DeviceFingerprint { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public bool IsActivated { get; set; }
        public bool IsSent { get; set; }
        public string? ServerResponse { get; set; }
    }

    /// <summary>
    /// 反馈历史数据
    /// </summary>
    public class FeedbackHistoryData
    {
        public List<FeedbackRecord> Records { get; set; } = new();
        public DateTime? LastSubmitTime { get; set; }
    }
}
