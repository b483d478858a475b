using System.Net;
using System.Net.Sockets;
using System.Text;
using Quavilia.Launcher.Net;

namespace Quavilia.Launcher.Tests;

public sealed class SignInTests
{
    [Fact]
    public async Task Sign_in_gets_a_session_from_the_account_service_and_remembers_the_name()
    {
        using var server = new StandIn.Server();
        var root = StandIn.Installation();
        File.WriteAllText(Path.Combine(root, "Windows3D", "client-server.json"), $$"""{"ServerAddress": "local://127.0.0.1:{{server.AccountPort}}"}""");
        var store = new AccountStore(Path.Combine(root, "data"), root);
        var session = await store.LoginAsync(" aria ", "quavilia-1", default);
        Assert.Equal("aria", session.User);
        Assert.Equal(43, session.Token.Length);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow.AddHours(11));
        Assert.Equal("aria", store.ReadUsername());
        var refused = await Assert.ThrowsAsync<AccountConnectionException>(() => store.LoginAsync("brenn", "errada", default));
        Assert.Equal(AccountError.Rejected, refused.Reason);
        Assert.Equal("aria", store.ReadUsername());
    }

    [Fact]
    public void Settings_refuse_local_mode_to_another_host_and_a_missing_pin()
    {
        Assert.Throws<InvalidDataException>(() => ServerConnectionSettings.Parse("local://quavilia.example:7000", ""));
        Assert.Throws<InvalidDataException>(() => ServerConnectionSettings.Parse("127.0.0.1:7000", ""));
    }

    [Fact]
    public async Task A_reply_with_a_wrong_checksum_is_refused()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[1024], 0, 1024);
            var body = Encoding.UTF8.GetBytes("""{"Ok":true}""");
            var frame = BitConverter.GetBytes(body.Length).Concat(body).Concat(BitConverter.GetBytes(12345)).ToArray();
            await stream.WriteAsync(frame, 0, frame.Length);
            await stream.ReadAsync(new byte[1], 0, 1);
        });
        var settings = new ServerConnectionSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "", true);
        var error = await Assert.ThrowsAsync<AccountConnectionException>(() => AccountProtocolConnection.ConnectAsync(settings));
        Assert.Equal(AccountError.Unavailable, error.Reason);
        Assert.IsType<IOException>(error.InnerException);
        listener.Stop();
    }

    [Fact]
    public async Task Tls_connects_only_to_the_pinned_certificate()
    {
        var folder = StandIn.TempDir();
        var pfx = Path.Combine(folder, "server.pfx");
        Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=127.0.0.1",
            "-keyout", Path.Combine(folder, "key.pem"), "-out", Path.Combine(folder, "cert.pem"));
        Run("openssl", "pkcs12", "-export", "-legacy", "-in", Path.Combine(folder, "cert.pem"), "-inkey", Path.Combine(folder, "key.pem"), "-out", pfx, "-passout", "pass:");
        var pin = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, "").GetRawCertData()));
        using var server = new StandIn.Server("--certificate", pfx);
        var pinned = new ServerConnectionSettings("127.0.0.1", server.AccountPort, pin, false);
        await using (await AccountProtocolConnection.ConnectAsync(pinned)) { }
        var other = await Assert.ThrowsAsync<AccountConnectionException>(() => AccountProtocolConnection.ConnectAsync(pinned with { CertificateSha256 = new string('A', 64) }));
        Assert.Equal(AccountError.CertificateMismatch, other.Reason);
    }

    static void Run(string file, params string[] args)
    {
        using var process = StandIn.Start(file, args);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
