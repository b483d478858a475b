/*
 * Builds the start information for the game engine process from an installation root and a
 * session. The user name is passed on the command line, along with the token for signed-in
 * players.
 */
using System.Diagnostics;
using Quavilia.Launcher.Core;
namespace Quavilia.Launcher;
static class GameLaunch
{
    internal static ProcessStartInfo Create(string installationRoot, Session session)
    {
        // A non-guest session with no expiry counts as expired, while guest sessions skip this
        // check entirely.
        if (!session.Guest && (string.IsNullOrWhiteSpace(session.Token) || session.ExpiresAt is not { } expiry || expiry <= DateTimeOffset.UtcNow)) throw new InvalidOperationException("A sessão expirou. Abre Conta e volta a iniciar sessão.");
        var root = Path.GetFullPath(installationRoot);
        // --path points at the game tree inside the installation root.
        var gameRoot = Path.Combine(root, "Windows3D");
        // Shell execution is off because the environment overrides below require it. ArgumentList
        // quotes each entry separately, so a user name with spaces stays one argument.
        var startInfo = new ProcessStartInfo(SafePaths.GameFile(root, "Windows3D/Runtime/QuaviliaEngine.exe")) { UseShellExecute = false, WorkingDirectory = gameRoot };
        // Pin the bundled runtime for this child process only.
        startInfo.Environment["DOTNET_ROOT"] = Path.Combine(gameRoot, "Runtime", "dotnet"); startInfo.Environment["DOTNET_ROOT_X64"] = startInfo.Environment["DOTNET_ROOT"]; startInfo.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0"; startInfo.ArgumentList.Add("--path"); startInfo.ArgumentList.Add(gameRoot); startInfo.ArgumentList.Add("--"); startInfo.ArgumentList.Add("--user"); startInfo.ArgumentList.Add(session.User);
        if (!session.Guest) { startInfo.ArgumentList.Add("--token"); startInfo.ArgumentList.Add(session.Token); }
        return startInfo;
    }
}
