using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Quavilia.Launcher.Tests;

/// <summary>
/// Paths into the built tree, and the game server stand-in of stubs/GameServer started on free loopback ports.
/// </summary>
static class StandIn
{
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    static readonly string Configuration = Path.GetFileName(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));
    internal static readonly string Content = Path.Combine(Repo, "stubs", "content");

    internal static string Built(string project, string exe) => Path.Combine(Repo, project, "bin", Configuration, "net48", exe);

    internal static string TempDir()
    {
        var path = Path.Combine(Path.GetTempPath(), "quavilia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Installation()
    {
        var root = TempDir();
        Directory.CreateDirectory(Path.Combine(root, "Windows3D"));
        return root;
    }

    internal static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    internal static Process Start(string exe, params string[] args)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal sealed class Server : IDisposable
    {
        internal readonly int HttpPort = FreePort(), AccountPort = FreePort();
        readonly Process process;

        internal Server(params string[] extra)
        {
            process = Start(Built("stubs/GameServer", "GameServer.exe"),
                ["--content", Content, "--http-port", HttpPort.ToString(), "--account-port", AccountPort.ToString(), .. extra]);
            for (var attempt = 0; ; attempt++)
            {
                try { using var _ = new TcpClient("127.0.0.1", HttpPort); break; }
                catch (SocketException) when (attempt < 200) { Thread.Sleep(100); }
            }
        }

        internal string Url(string path) => $"http://127.0.0.1:{HttpPort}/{path}";

        public void Dispose() { process.Kill(); process.Dispose(); }
    }
}
