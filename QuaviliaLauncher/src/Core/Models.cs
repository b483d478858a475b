namespace Quavilia.Launcher.Core;

/// <summary>
/// Size is a long, so files larger than 2 GiB fit.
/// </summary>
public sealed record ReleaseFile(string Path, string Sha256, long Size, string Url);

public sealed record LauncherRelease(string Version, string Url, string Sha256);

public sealed record ReleaseManifest(string Version, ReleaseFile[] Files, LauncherRelease? Launcher);

/// <summary>
/// Bytes written so far of the Total still to fetch. An empty Path marks the last verification.
/// </summary>
public sealed record PatchProgress(string Path, long Bytes, long Total, double BytesPerSecond);
