/*
 * Holds one release manifest from the update backend; Version defaults to an empty string, while
 * every other text field may be null.
 */
namespace AutoListSi.Shell;

/// 后端发布的版本清单。
internal sealed class AppRelease
{
    public string Version { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public string? Sha256 { get; init; }
    public long Size { get; init; }
    public string? DownloadUrl { get; init; }
    public string? ReleasedAt { get; init; }
}
