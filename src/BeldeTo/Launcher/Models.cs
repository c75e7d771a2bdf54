/*
 * Defines the JSON shapes for release data and the launcher's local state. These are the channel
 * and manifest records that ManifestClient downloads and checks, the file and archive entries they
 * carry, user settings, and a progress snapshot.
 */
using System.Text.Json.Serialization;

namespace BeldeTo.Launcher;

public sealed class ReleaseManifest
{
    /// <summary>
    /// An object manifest that lacks schemaVersion is read as 2, and only the bare-array form is
    /// given 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyName("releaseId")] public string ReleaseId { get; set; } = "compatibility";
    [JsonPropertyName("publishedUtc")] public DateTimeOffset PublishedUtc { get; set; }
    [JsonPropertyName("minimumLauncherVersion")] public string? MinimumLauncherVersion { get; set; }
    [JsonPropertyName("bootstrapArchive")] public ArchiveEntry? BootstrapArchive { get; set; }
    /// <summary>
    /// A missing files key leaves this list empty, and Validate then rejects it for having zero
    /// entries.
    /// </summary>
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
}
public sealed class ReleaseChannel
{
    [JsonPropertyName("releaseId")] public string ReleaseId { get; set; } = "";
    [JsonPropertyName("manifestUrl")] public string ManifestUrl { get; set; } = "";
    /// <summary>
    /// GetChannelAsync checks only that this is 64 characters long; the content is matched
    /// case-insensitively against the manifest hash.
    /// </summary>
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = "";
    [JsonPropertyName("publishedUtc")] public DateTimeOffset PublishedUtc { get; set; }
}
public sealed class ArchiveEntry
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}
public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    /// <summary>
    /// A null or empty value means Validate checks no digest for this file.
    /// </summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("modifiedUtc")] public string? ModifiedUtc { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}
public sealed class LauncherSettings
{
    /// <summary>
    /// By default the game is installed under the user's local application data, in BeldeTo\UO.
    /// </summary>
    public string GamePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeldeTo", "UO");
    public bool AutomaticUpdates { get; set; } = true;
    public int CheckIntervalMinutes { get; set; } = 10;
}
/// <summary>
/// Percent, byte counts and rate default to zero, so an update that gives only a state and message
/// reports no transfer figures.
/// </summary>
public sealed record UpdateProgress(LauncherState State, string Message, double Percent = 0, long DownloadedBytes = 0, long TotalBytes = 0, double BytesPerSecond = 0);
