using Quavilia.Launcher.Core;

namespace Quavilia.Launcher.Tests;

public sealed class UpdateTests : IDisposable
{
    const string DataFile = "Windows3D/Data/kingdoms.txt";
    readonly StandIn.Server server = new();
    readonly HttpClient http = new();
    readonly string root = StandIn.Installation(), downloads = Path.Combine(StandIn.TempDir(), "downloads");

    sealed class Reports : IProgress<PatchProgress>
    {
        internal readonly List<PatchProgress> All = [];
        public void Report(PatchProgress value) => All.Add(value);
    }

    ReleaseFile Served(string path)
    {
        var full = Path.Combine(StandIn.Content, "game", path);
        return new(path, StandIn.Hash(full), new FileInfo(full).Length, server.Url("files/" + path));
    }

    [Fact]
    public async Task A_changed_file_is_listed_offline_and_repaired()
    {
        var manifest = new ReleaseManifest("1.0.0", [Served(DataFile)], null);
        var target = SafePaths.GameFile(root, DataFile);
        var patcher = new Patcher(http, downloads);
        // The first apply installs the file, so the write below alters an existing installed copy.
        await patcher.ApplyAsync(root, manifest, new Reports(), default);
        File.WriteAllText(target, "alterado");
        // DiffAsync is static and takes no HttpClient, so it finds the altered file without
        // network access.
        Assert.Equal(DataFile, Assert.Single(await Patcher.DiffAsync(root, manifest, default)).Path);
        var reports = new Reports();
        await patcher.ApplyAsync(root, manifest, reports, default);
        Assert.Equal(manifest.Files[0].Sha256, StandIn.Hash(target));
        Assert.Contains(reports.All, report => report.Path == DataFile && report.Bytes == report.Total);
        Assert.Equal("", reports.All.Last().Path);
    }

    [Fact]
    public async Task A_download_with_another_hash_fails_and_leaves_nothing()
    {
        // Any hash other than the served file's must make verification fail before the file
        // reaches the installation.
        var manifest = new ReleaseManifest("1.0.0", [Served(DataFile) with { Sha256 = new string('0', 64) }], null);
        await Assert.ThrowsAsync<InvalidDataException>(() => new Patcher(http, downloads).ApplyAsync(root, manifest, new Reports(), default));
        Assert.False(File.Exists(SafePaths.GameFile(root, DataFile)));
        Assert.Empty(Directory.GetFiles(downloads));
    }

    [Fact]
    public void Validate_refuses_a_path_that_leaves_the_root_and_a_repeated_path()
    {
        var file = Served(DataFile);
        Assert.Throws<InvalidDataException>(() => Patcher.Validate(root, new("1.0.0", [file with { Path = "../fora.txt" }], null)));
        // Paths differing only in letter case count as duplicates, so two entries cannot target
        // the same file on a case-insensitive file system.
        Assert.Throws<InvalidDataException>(() => Patcher.Validate(root, new("1.0.0", [file, file with { Path = DataFile.ToUpperInvariant() }], null)));
    }

    [Fact]
    public async Task Self_update_keeps_a_checked_newer_launcher_and_refuses_another_hash()
    {
        var file = Served(DataFile);
        // SelfUpdater writes next to the running assembly, so finally removes both files to keep
        // other tests unaffected.
        var candidate = Path.Combine(AppContext.BaseDirectory, "Launcher.new.exe");
        var receipt = Path.Combine(AppContext.BaseDirectory, "launcher-update.json");
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdater.DownloadAsync(http, new("99.0.0", file.Url, new string('0', 64)), default));
            Assert.False(File.Exists(candidate) || File.Exists(receipt));
            Assert.True(await SelfUpdater.DownloadAsync(http, new("99.0.0", file.Url, file.Sha256), default));
            Assert.Equal(file.Sha256, StandIn.Hash(candidate));
            Assert.Contains("99.0.0", File.ReadAllText(receipt));
        }
        finally { File.Delete(candidate); File.Delete(receipt); }
    }

    [Fact]
    public void Self_update_helper_waits_for_the_old_launcher_then_swaps_in_the_new_one_and_starts_it()
    {
        var folder = StandIn.TempDir();
        var root = StandIn.Installation();
        // The launcher runs from a copy of its build folder, so swapping executables never touches
        // the build output.
        foreach (var built in Directory.GetFiles(Path.GetDirectoryName(StandIn.Built("Launcher", "Launcher.exe"))!))
            File.Copy(built, Path.Combine(folder, Path.GetFileName(built)));
        var launcher = Path.Combine(folder, "Launcher.exe");
        File.Copy(launcher, Path.Combine(folder, "Launcher.new.exe"));
        File.Copy(launcher, Path.Combine(folder, "Launcher.update-helper.exe"));
        // The candidate is a copy of the launcher, so the receipt's hash matches it.
        File.WriteAllText(Path.Combine(folder, "launcher-update.json"), $"{{\"sha256\":\"{StandIn.Hash(launcher)}\",\"version\":\"99.0.0\"}}");
        string[] Preview(string png) => ["--installation-root", root, "--data-directory", Path.Combine(root, "data"), "--render-preview", Path.Combine(root, png)];
        using var old = StandIn.Start(launcher, Preview("old.png"));
        using var helper = StandIn.Start(Path.Combine(folder, "Launcher.update-helper.exe"), ["--apply-self-update", old.Id.ToString(), .. Preview("new.png")]);
        Assert.True(helper.WaitForExit(60_000));
        Assert.Equal(0, helper.ExitCode);
        Assert.True(old.HasExited);
        Assert.True(File.Exists(Path.Combine(folder, "Launcher.previous.exe")) && !File.Exists(Path.Combine(folder, "launcher-update.json")));
        // The helper starts the new launcher and exits without waiting for it, so its preview is
        // polled for up to 60 seconds.
        for (var waited = 0; waited < 60_000 && !File.Exists(Path.Combine(root, "new.png")); waited += 200) Thread.Sleep(200);
        Assert.True(File.Exists(Path.Combine(root, "new.png")));
    }

    public void Dispose() { http.Dispose(); server.Dispose(); }
}
