/*
 * Holds the result of one version query; DownloadAsync takes it back, and its BaseUrl is used for
 * the package download.
 */
namespace AutoListSi.Shell;

/// 版本查询结果：没有 Release 时 Error 说明原因。
internal sealed class UpdateCheckResult
{
    public string BaseUrl { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public string? Error { get; init; }
    public AppRelease? Release { get; init; }
}
