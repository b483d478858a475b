// Stand-in for the game's server, which cannot be had here. Two services on 127.0.0.1:
// - content, over HTTP (--http-port): /manifest.json built on each request from <content>/game,
//   /files/<path> from <content>/game, /launcher/Launcher.exe from <content>/launcher and
//   /news.html from <content>/news.html;
// - accounts, over TCP (--account-port), plain or TLS with --certificate FILE.pfx: the launcher's
//   frames (4-byte length, JSON, CRC-32 of both), "hello" and "session_create" against
//   <content>/accounts.json.
using System.IO.Hashing;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

static string? Value(string[] args, string key) { var i = Array.IndexOf(args, key); return i < 0 || i + 1 >= args.Length ? null : args[i + 1]; }
var content = Path.GetFullPath(Value(args, "--content") ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "content"));
var httpPort = int.Parse(Value(args, "--http-port") ?? "8080");
var accountPort = int.Parse(Value(args, "--account-port") ?? "7000");
var gameVersion = Value(args, "--game-version") ?? "1.0.0";
var launcherVersion = Value(args, "--launcher-version") ?? "1.0.1";
var certificateFile = Value(args, "--certificate");
var certificate = certificateFile is null ? null : new X509Certificate2(certificateFile, "");

var accounts = new TcpListener(IPAddress.Loopback, accountPort);
accounts.Start();
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
http.Start();
Console.WriteLine($"content: {content}");
Console.WriteLine($"http://127.0.0.1:{httpPort}/manifest.json  ·  contas em 127.0.0.1:{accountPort} ({(certificate is null ? "local://, sem TLS" : "TLS")})");
if (certificate is not null) Console.WriteLine($"CertificateSha256: {Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()))}");
_ = Task.Run(async () => { while (true) { var client = await accounts.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAccountAsync(client)); } });
while (true)
{
    var context = await http.GetContextAsync();
    _ = Task.Run(() => ServeHttp(context));
}

static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }

void ServeHttp(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        var origin = $"http://127.0.0.1:{httpPort}";
        string? file = null;
        if (path == "/manifest.json")
        {
            var game = Path.Combine(content, "game");
            var files = Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(full =>
            {
                var relative = full.Substring(game.Length + 1).Replace('\\', '/');
                return new { path = relative, sha256 = Hash(full), size = new FileInfo(full).Length,
                    url = origin + "/files/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)) };
            }).ToArray();
            var launcher = Path.Combine(content, "launcher", "Launcher.exe");
            var manifest = new
            {
                version = gameVersion, files,
                launcher = File.Exists(launcher) ? new { version = launcherVersion, url = origin + "/launcher/Launcher.exe", sha256 = Hash(launcher) } : null
            };
            var json = JsonSerializer.SerializeToUtf8Bytes(manifest);
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
            return;
        }
        if (path.StartsWith("/files/")) file = Path.Combine(content, "game", path.Substring(7));
        else if (path == "/launcher/Launcher.exe") file = Path.Combine(content, "launcher", "Launcher.exe");
        else if (path == "/news.html") file = Path.Combine(content, "news.html");
        file = file is null ? null : Path.GetFullPath(file);
        if (file is null || !file.StartsWith(content + Path.DirectorySeparatorChar) || !File.Exists(file)) { response.StatusCode = 404; return; }
        response.ContentType = file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
        using var input = File.OpenRead(file);
        response.ContentLength64 = input.Length;
        input.CopyTo(response.OutputStream);
    }
    catch (Exception error) { Console.Error.WriteLine(error.Message); response.StatusCode = 500; }
    finally { response.Close(); }
}

async Task ServeAccountAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        Stream stream = client.GetStream();
        if (certificate is not null)
        {
            var secure = new SslStream(stream, false);
            await secure.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
            stream = secure;
        }
        while (true)
        {
            var header = new byte[4];
            if (!await ReadAsync(stream, header)) return;
            var length = BitConverter.ToInt32(header, 0);
            if (length is < 2 or > 64 * 1024) return;
            var body = new byte[length + 4];
            if (!await ReadAsync(stream, body)) return;
            if (BitConverter.ToInt32(body, length) != Checksum(header.Concat(body.Take(length)).ToArray())) return;
            using var request = JsonDocument.Parse(Encoding.UTF8.GetString(body, 0, length));
            var reply = JsonSerializer.SerializeToUtf8Bytes(Answer(request.RootElement));
            var frame = BitConverter.GetBytes(reply.Length).Concat(reply).ToArray();
            frame = frame.Concat(BitConverter.GetBytes(Checksum(frame))).ToArray();
            await stream.WriteAsync(frame, 0, frame.Length);
        }
    }
    catch (Exception error) { Console.Error.WriteLine($"contas: {error.Message}"); }
}

object Answer(JsonElement request)
{
    var operation = request.TryGetProperty("operator", out var value) ? value.GetString() : null;
    if (operation == "hello")
        return request.TryGetProperty("protocol", out var protocol) && protocol.ValueKind == JsonValueKind.Number && protocol.GetInt32() == 4
            ? new { Ok = true } : new { Ok = false, Message = "Versão do protocolo não suportada. Atualiza o launcher." };
    if (operation != "session_create") return new { Ok = false, Message = "Operação desconhecida." };
    using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(content, "accounts.json")));
    var login = request.TryGetProperty("login", out var loginValue) ? loginValue.GetString() : null;
    var password = request.TryGetProperty("password", out var passwordValue) ? passwordValue.GetString() : null;
    foreach (var account in document.RootElement.EnumerateArray())
    {
        if (account.GetProperty("login").GetString() != login || account.GetProperty("password").GetString() != password) continue;
        var token = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(token);
        return new
        {
            Ok = true,
            Token = Convert.ToBase64String(token).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(12),
            Characters = account.GetProperty("characters").Clone()
        };
    }
    return new { Ok = false, Message = "ID de conta ou palavra-passe incorretos." };
}

static int Checksum(byte[] data) => unchecked((int)Crc32.HashToUInt32(data));

static async Task<bool> ReadAsync(Stream stream, byte[] buffer)
{
    for (var filled = 0; filled < buffer.Length;)
    {
        var read = await stream.ReadAsync(buffer, filled, buffer.Length - filled);
        if (read == 0) return false;
        filled += read;
    }
    return true;
}
