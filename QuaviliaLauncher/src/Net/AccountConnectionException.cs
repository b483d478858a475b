/*
 * Logs a user in to the account server and turns the reply into a checked session grant.
 * AccountAuthenticator opens a connection, sends one session_create request and requires a success
 * reply. It then checks the token's shape and expiry before copying the character list. A missing
 * field, wrong value type or bad token becomes an AccountConnectionException with reason Protocol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Launcher.Net;

public enum AccountError { Unavailable, CertificateMismatch, Rejected, Protocol }

public interface IAccountAuthenticator
{
    Task<SessionGrant> CreateSessionAsync(ServerConnectionSettings settings, string user, string password, CancellationToken token);
}

/// <summary>
/// This derives from IOException, so generic IO handlers still catch it. Reason lets the UI tell
/// the cases apart.
/// </summary>
public sealed class AccountConnectionException(AccountError reason, string message, Exception? inner = null)
    : IOException(message, inner)
{
    public AccountError Reason { get; } = reason;
}

public sealed record SessionGrant(string Token, DateTimeOffset ExpiresAt, System.Text.Json.JsonElement[] Characters);

public sealed class AccountAuthenticator : IAccountAuthenticator
{
    public async Task<SessionGrant> CreateSessionAsync(
        ServerConnectionSettings settings, string user, string password, CancellationToken token)
    {
        // Await using closes the connection when the method ends, whether it returns or throws.
        await using var connection = await AccountProtocolConnection.ConnectAsync(settings, token);
        using var reply = await connection.ExchangeAsync(new { @operator = "session_create", login = user, password }, token);
        // This runs outside the try, so a refusal keeps reason Rejected instead of becoming
        // Protocol.
        AccountProtocolConnection.RequireSuccess(reply.RootElement);
        try
        {
            // A missing property throws KeyNotFoundException and a wrong value kind throws
            // InvalidOperationException, and the catch below maps both.
            var value = reply.RootElement.GetProperty("Token").GetString() ?? "";
            var expires = reply.RootElement.GetProperty("ExpiresAt").GetDateTimeOffset();
            // Token rule: 43 base64url characters. Adding one "=" makes 44, which decodes to
            // exactly 32 bytes. A grant that has already expired is rejected too.
            if (value.Length != 43 || value.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character != '-' && character != '_') || Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=").Length != 32
                || expires <= DateTimeOffset.UtcNow)
                throw new FormatException();
            // Each character is cloned because the reply document is disposed on return, and only
            // the clones stay valid afterwards.
            return new(value, expires,
                reply.RootElement.GetProperty("Characters").EnumerateArray().Select(character => character.Clone()).ToArray());
        }
        catch (Exception exception) when (exception is FormatException or KeyNotFoundException or InvalidOperationException)
        {
            throw new AccountConnectionException(AccountError.Protocol,
                "O servidor devolveu uma sessão inválida. Atualiza o launcher ou contacta o suporte.", exception);
        }
    }
}
