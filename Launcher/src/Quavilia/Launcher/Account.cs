/*
 * Handles account sign-in for the launcher. Online login is offered only when a client-server.json
 * file exists, looked for first under the installation's Windows3D folder and then beside the
 * launcher. LoginAsync checks the input, loads connection settings from that file and gets a token
 * grant from the authenticator. It then saves the trimmed user name to account-profile.json and
 * returns a Session. ReadUsername reads that name back, and guest sessions need no file or token.
 */
using System.Text.Json;

namespace Quavilia.Launcher;

sealed record Session(string User, string Token, bool Guest, DateTimeOffset? ExpiresAt = null);

sealed class AccountStore
{
    readonly string directory, installationRoot; readonly Net.IAccountAuthenticator authenticator;
    internal AccountStore(string directory, string installationRoot, Net.IAccountAuthenticator? authenticator = null)
    { this.directory = directory; this.installationRoot = installationRoot; this.authenticator = authenticator ?? new Net.AccountAuthenticator(); }
    // Select online authentication only when an explicit server contract is
    // present in the installation or beside the launcher.
    string? ConfigPath => new[] { Path.Combine(installationRoot, "Windows3D", "client-server.json"), Path.Combine(AppContext.BaseDirectory, "client-server.json") }.FirstOrDefault(File.Exists);
    internal bool OnlineLogin => ConfigPath != null;
    /// <summary>
    /// Any read or parse failure, including a missing file or a missing user property, yields an
    /// empty name.
    /// </summary>
    internal string ReadUsername() { try { using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "account-profile.json"))); return document.RootElement.GetProperty("user").GetString() ?? ""; } catch { return ""; } }
    internal async Task<Session> LoginAsync(string user, string password, CancellationToken token)
    {
        // The length limit applies to the trimmed name but the control-character check applies to
        // the raw one, so "  ana  " passes and is used as "ana".
        if (string.IsNullOrWhiteSpace(user) || user.Trim().Length > 24 || user.Any(char.IsControl) || password.Length is < 1 or > 128) throw new InvalidDataException("Preenche o ID de conta (até 24 caracteres) e a palavra-passe (até 128 caracteres).");
        var serverConfig = ConfigPath ?? throw new InvalidDataException("Falta client-server.json. Configura o servidor ou entra como convidado.");
        var connection = Net.ServerConnectionSettings.Load(serverConfig);
        var grant = await authenticator.CreateSessionAsync(connection, user.Trim(), password, token);
        // The profile is written only after authentication returns, so a failed login leaves any
        // previously saved name in place.
        Directory.CreateDirectory(directory);
        Program.AtomicText(Path.Combine(directory, "account-profile.json"), JsonSerializer.Serialize(new { user = user.Trim() }, Program.Json));
        return new(user.Trim(), grant.Token, false, grant.ExpiresAt);
    }
    // A guest session carries no token.
    internal static Session Guest() => new("Convidado", "", true);
    internal Session UseGuest() => Guest();
}
