namespace EmojiTyping.Models;
/// <summary>
/// 云端试用/验证请求响应
/// </summary>
public class CloudTrialResponse
{
    /// <summary>
    /// This is kept as a string and may be null; no time parsing happens in this model.
    /// </summary>
    public string? TrialStartTime { get; set; }
}
