/*
 * Plain data types for checking for and downloading updates. UpdateInfo maps camelCase JSON names
 * through its JsonPropertyName attributes, UpdateCheckResult wraps the outcome of a check, and
 * DownloadProgressInfo carries byte counts with a percentage.
 */
using System.Text.Json.Serialization;

namespace EmojiTyping.Core.Services;

/// <summary>
///     更新信息模型
/// </summary>
public class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";

    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("changelog")] public string Changelog { get; set; } = "";

    [JsonPropertyName("releaseDate")] public string ReleaseDate { get; set; } = "";

    [JsonPropertyName("forceUpdate")] public bool ForceUpdate { get; set; }

    [JsonPropertyName("fileSize")] public long FileSize { get; set; }
}

/// <summary>
///     更新检查结果
/// </summary>
public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string CurrentVersion { get; set; } = "";
    public UpdateInfo UpdateInfo { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Derived rather than stored: a null or empty ErrorMessage means success, so setting any
    /// message marks the check as failed.
    /// </summary>
    public bool Success => string.IsNullOrEmpty(ErrorMessage);
}

/// <summary>
///     下载进度信息
/// </summary>
public class DownloadProgressInfo
{
    public double Percent { get; set; }
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
}
