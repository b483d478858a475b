namespace Quavilia.Launcher.Core;

/// <summary>
/// Size is a long, so files larger than 2 GiB fit.
/// </summary>
public sealed record ReleaseFile(string Path, string Sha256, long Size, string Url);

public sealed record LauncherRelease(string Version, string Url, string Sha256);
