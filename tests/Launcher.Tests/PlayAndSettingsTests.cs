namespace Quavilia.Launcher.Tests;

public sealed class PlayAndSettingsTests
{
    [Fact]
    public void Play_starts_the_engine_with_the_session_and_the_bundled_runtime()
    {
        var root = StandIn.Installation();
        var runtime = Path.Combine(root, "Windows3D", "Runtime");
        Directory.CreateDirectory(runtime);
        File.Copy(Path.Combine(StandIn.Content, "game", "Windows3D", "Runtime", "QuaviliaEngine.exe"), Path.Combine(runtime, "QuaviliaEngine.exe"));
        var token = new string('a', 43);
        var start = GameLaunch.Create(root, new Session("aria", token, false, DateTimeOffset.UtcNow.AddHours(1)));
        Assert.Equal(Path.Combine(runtime, "QuaviliaEngine.exe"), start.FileName);
        using (var engine = System.Diagnostics.Process.Start(start)!) Assert.True(engine.WaitForExit(60_000));
        var seen = File.ReadAllText(Path.Combine(root, "Windows3D", "engine-start.txt"));
        Assert.Contains($"--path {Path.Combine(root, "Windows3D")} -- --user aria --token {token}", seen);
        Assert.Contains("DOTNET_ROOT: " + Path.Combine(runtime, "dotnet"), seen);
        Assert.DoesNotContain("--token", GameLaunch.Create(root, AccountStore.Guest()).ArgumentList);
        Assert.Throws<InvalidOperationException>(() => GameLaunch.Create(root, new Session("aria", token, false, DateTimeOffset.UtcNow.AddMinutes(-1))));
    }

    [Fact]
    public void Settings_are_saved_and_loaded_back_and_only_a_bad_grass_quality_is_repaired()
    {
        var data = StandIn.TempDir();
        var file = Path.Combine(data, "settings.json");
        var saved = new LauncherSettings(1280, 720, false, "en", false, 1);
        saved.Save(data);
        Assert.Equal(saved, LauncherSettings.Load(data));
        File.WriteAllText(file, """{"Width":1600,"Height":900,"Language":"en","GrassQuality":5}""");
        Assert.Equal(new LauncherSettings(1600, 900, Language: "en", GrassQuality: 2), LauncherSettings.Load(data));
        File.WriteAllText(file, """{"Width":640,"Height":480}""");
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load(data));
        File.WriteAllText(file, "{");
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load(data));
    }
}
