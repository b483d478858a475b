/*
 * Opens a TCP connection to the account server and, unless the settings are in local test mode,
 * wraps it in TLS accepted only when the server certificate's SHA-256 matches the configured
 * fingerprint. A hello handshake must succeed before the connection is handed out. Callers then
 * use ExchangeAsync, which sends one length-prefixed, checksummed JSON frame and reads one reply
 * frame. RequireSuccess turns a reply without Ok true into an AccountConnectionException, and
 * after DisposeAsync every further exchange throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Launcher.Net;

public sealed partial class AccountProtocolConnection : IAsyncDisposable
{
    public const int ProtocolVersion = 4;
    /// <summary>
    /// Upper bound for a reply payload (256 KiB); requests are capped separately at 64 KiB in
    /// ExchangeAsync.
    /// </summary>
    public const int MaximumFrame = 256 * 1024;
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 32 };
    private readonly TcpClient tcp = new();
    /// <summary>
    /// Lets only one exchange run at a time, so one request's reply cannot be read by another
    /// caller.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    private Stream? stream;
    private bool closed;

    private AccountProtocolConnection() { }

    public static async Task<AccountProtocolConnection> ConnectAsync(
        ServerConnectionSettings settings, CancellationToken token = default)
    {
        var connection = new AccountProtocolConnection();
        // The linked source cancels on either the caller's token or a 10-second limit covering
        // connect, TLS and hello.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var certificateMismatch = false;
        try
        {
            // Rebuilds an address string and runs it back through Parse so the checks apply to
            // settings not made by Parse; IPv6 hosts are re-bracketed so the port separator stays
            // unambiguous.
            var checkedSettings = ServerConnectionSettings.Parse(
                (settings.LocalTest ? "local://" : "") + (settings.Host.Contains(':') ? $"[{settings.Host}]" : settings.Host) + $":{settings.Port}",
                settings.CertificateSha256);
            await connection.tcp.ConnectAsync(checkedSettings.Host, checkedSettings.Port, timeout.Token);
            connection.stream = connection.tcp.GetStream();
            if (!checkedSettings.LocalTest)
            {
                var expected = Convert.FromHexString(checkedSettings.CertificateSha256);
                var secure = new SslStream(connection.stream, leaveInnerStreamOpen: false, (_, certificate, _, _) =>
                {
                    // A missing certificate or any hash difference rejects the handshake, and the
                    // flag is recorded so the catch block can report a pin mismatch rather than a
                    // generic failure.
                    var matches = certificate is not null && CryptographicOperations.FixedTimeEquals(
                        expected, SHA256.HashData(certificate.GetRawCertData()));
                    certificateMismatch = !matches;
                    return matches;
                });
                connection.stream = secure;
                await secure.AuthenticateAsClientAsync(checkedSettings.Host, null, SslProtocols.Tls12 | SslProtocols.Tls13, false)
                    .WaitAsync(timeout.Token);
            }
            using var hello = await connection.ExchangeAsync(new { @operator = "hello", protocol = ProtocolVersion }, timeout.Token);
            RequireSuccess(hello.RootElement);
            return connection;
        }
        catch (Exception exception)
        {
            await connection.DisposeAsync();
            // Only the caller's own cancellation surfaces as OperationCanceledException; hitting
            // the 10-second limit falls through and is reported as Unavailable.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            if (certificateMismatch)
                throw new AccountConnectionException(AccountError.CertificateMismatch,
                    "O certificado do servidor é diferente do esperado. A ligação foi recusada; confirma " +
                    "client-server.json com o responsável do jogo.", exception);
            // Rejections from RequireSuccess and invalid settings from Parse keep their own
            // exception types instead of being wrapped.
            if (exception is AccountConnectionException or InvalidDataException) throw;
            throw new AccountConnectionException(AccountError.Unavailable,
                "Não foi possível ligar ao servidor de contas. Verifica a ligação ou tenta mais tarde.", exception);
        }
    }

    public static void RequireSuccess(JsonElement reply)
    {
        if (reply.TryGetProperty("Ok", out var ok) && ok.ValueKind == JsonValueKind.True) return;
        var message = reply.TryGetProperty("Message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
            ? messageValue.GetString() ?? "" : "";
        throw new AccountConnectionException(AccountError.Rejected,
            string.IsNullOrWhiteSpace(message) ? "O servidor recusou o pedido de autenticação." : message);
    }

    public async Task<JsonDocument> ExchangeAsync<T>(T request, CancellationToken token = default)
    {
        await serial.WaitAsync(token);
        try
        {
            if (closed || stream is null) throw new ObjectDisposedException(nameof(AccountProtocolConnection));
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
            // Frame layout is a 4-byte length, the JSON payload, then a 4-byte checksum over
            // length and payload; a 10-byte payload gives an 18-byte frame with the checksum over
            // the first 14 bytes.
            if (bytes.Length > 64 * 1024) throw new IOException("Pedido demasiado grande.");
            var frame = new byte[4 + bytes.Length + 4];
            // BitConverter writes the length and checksum in the machine's byte order.
            BitConverter.GetBytes(bytes.Length).CopyTo(frame, 0);
            bytes.CopyTo(frame, 4);
            BitConverter.GetBytes(AccountFrame.Checksum(frame, 0, 4 + bytes.Length)).CopyTo(frame, 4 + bytes.Length);
            await stream.WriteAsync(frame, token);
            await stream.FlushAsync(token);
            var header = new byte[4];
            await Exactly(stream, header, token);
            var length = BitConverter.ToInt32(header);
            // Rejects a reply length below 2 or above MaximumFrame before allocating the buffer
            // for it.
            if (length is < 2 or > MaximumFrame) throw new IOException();
            var reply = new byte[length + 4];
            await Exactly(stream, reply, token);
            // The reply checksum covers the header bytes plus the payload, matching how requests
            // are built.
            if (BitConverter.ToInt32(reply, length) != AccountFrame.Checksum(header.Concat(reply.Take(length)).ToArray()))
                throw new IOException();
            return JsonDocument.Parse(reply.AsMemory(0, length));
        }
        finally { serial.Release(); }
    }

    public ValueTask DisposeAsync()
    {
        // Disposing the SslStream also closes the network stream beneath it because
        // leaveInnerStreamOpen is false.
        closed = true;
        stream?.Dispose();
        tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
