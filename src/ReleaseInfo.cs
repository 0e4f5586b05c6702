namespace Launcher;

/// <summary>
/// The update manifest: where the new exe lies, relative to the manifest or absolute, and its SHA-256.
/// </summary>
internal sealed class ReleaseInfo
{
    public string FileUrl { get; set; } = "";

    public string Sha256 { get; set; } = "";
}
