using System.Text.Json;
using Quavilia.Launcher.Core;

namespace Quavilia.Launcher.Tests;

/// <summary>
/// Launcher.exe started as the user starts it, under the display that xvfb-run gives.
/// </summary>
public sealed class LauncherProcessTests
{
    static readonly string Launcher = StandIn.Built("Launcher", "Launcher.exe");

    [Fact]
    public void Start_with_render_preview_saves_the_window_and_exits()
    {
        var root = StandIn.Installation();
        var png = Path.Combine(root, "preview.png");
        using var process = StandIn.Start(Launcher, "--installation-root", root, "--data-directory", Path.Combine(root, "data"),
            "--manifest-url", "http://127.0.0.1:9/manifest.json", "--news-url", "http://127.0.0.1:9/news.html", "--render-preview", png);
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal(0, process.ExitCode);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
    }

    [Fact]
    public void Update_fills_an_empty_installation_and_caches_the_manifest_and_the_news()
    {
        using var server = new StandIn.Server();
        var root = StandIn.Installation();
        var data = Path.Combine(root, "data");
        var news = Path.Combine(data, "news.txt");
        using var process = StandIn.Start(Launcher, "--installation-root", root, "--data-directory", data,
            "--manifest-url", server.Url("manifest.json"), "--news-url", server.Url("news.html"));
        string[] cache = [];
        try
        {
            for (var waited = 0; waited < 60_000 && !(File.Exists(news) && cache.Length == 1); waited += 200)
            {
                Thread.Sleep(200);
                cache = Directory.Exists(data) ? Directory.GetFiles(data, "manifest-*.json") : [];
            }
        }
        finally { process.Kill(); }
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(Assert.Single(cache)), Program.Json)!;
        Assert.Contains(manifest.Files, file => file.Path == "Windows3D/Runtime/QuaviliaEngine.exe");
        foreach (var file in manifest.Files)
            Assert.Equal(file.Sha256, StandIn.Hash(SafePaths.GameFile(root, file.Path)));
        var text = File.ReadAllText(news);
        Assert.Contains("Servidor de testes aberto", text);
        Assert.Contains("Reparações & melhorias", text);
        Assert.DoesNotContain("<", text);
        Assert.DoesNotContain("color:", text);
    }
}
