/*
 * Carries metadata for one published client build, used to offer, download and verify an update.
 */
namespace ObtaLia.Shared;

public sealed class ClientUpdateInfo
{
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a site-relative path, not an absolute URL.
    /// </summary>
    public string DownloadUrl { get; set; } = "/download/OBTALIA_CLIENT.exe";

    public string Sha256 { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public DateTimeOffset PublishedUtc { get; set; } = DateTimeOffset.UtcNow;

    public bool Mandatory { get; set; }

    public string ReleaseNotes { get; set; } = string.Empty;
}
