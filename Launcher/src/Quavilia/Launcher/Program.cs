/*
 * Starts the launcher for an installation folder that contains Windows3D, allows one running
 * launcher per installation, and hands itself over to a newer build when one is waiting. Main
 * resolves the installation and data folders, takes a named mutex plus a file lock keyed on that
 * installation, applies any pending self-update, and then runs MainWindow. SelfUpdater saves a
 * newer launcher as Launcher.new.exe, capped in size and checked by SHA-256, and writes a JSON
 * receipt beside it. On a later start, a helper copy of the running executable waits for the
 * launcher to exit, checks the receipt and hash again, swaps the files and relaunches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Quavilia.Launcher.Core;

namespace Quavilia.Launcher;
internal static class Program {
  internal const string ManifestUrl = "https://203.0.113.10/quavilia/manifest.json";
  internal const string NewsUrl = "http://203.0.113.10/quavilia/news.html";
  internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
  /// <summary>
  /// Keeps three parts, so "1.4.2" is compared with the receipt's Version; a remote "1.4.2" is not
  /// newer and is ignored.
  /// </summary>
  internal static string CurrentVersion => typeof(Program).Assembly.GetName().Version!.ToString(3);
  [STAThread] private static int Main(string[] args) {
    ApplicationConfiguration.Initialize();
    try {
      // Checked before any root lookup or instance lock, because the helper only swaps files and
      // must not block on the lock held by the exiting launcher.
      if (args.Contains("--apply-self-update")) return SelfUpdater.Apply(args);
      var rootArg = Value(args, "--installation-root");
      var root = rootArg is null ? FindRoot(AppContext.BaseDirectory) : Path.GetFullPath(rootArg);
      if (!Directory.Exists(Path.Combine(root, "Windows3D"))) throw new DirectoryNotFoundException("Não foi encontrada a pasta Windows3D junto do launcher.");
      // Offline runs also skip the pending self-update further down.
      var offline = args.Contains("--no-update") || args.Contains("--render-preview");
      var dataArg = Value(args, "--data-directory");
      var dataRoot = dataArg is not null ? Path.GetFullPath(dataArg) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KingdomsOfQuavilia");
      Directory.CreateDirectory(dataRoot);
      // Upper-casing the path makes two spellings that differ only in case share one lock; the
      // name keeps the first 20 hex characters, which is 10 bytes of the hash.
      var instance = "QuaviliaLauncher-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0, 20);
      using var mutex = new Mutex(true, "Local\\" + instance, out var created);
      // Mono keeps named mutexes inside one process; a lock on a file of the same name holds across processes there too.
      using var instanceLock = new FileStream(Path.Combine(Path.GetTempPath(), instance + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
      // Reaching here with created false means the mutex already existed; a failed lock on byte 0
      // means another process holds it.
      try { if (created) instanceLock.Lock(0, 1); } catch (IOException) { created = false; }
      if (!created) { MessageBox.Show("O launcher já está aberto para esta instalação.", "Kingdoms of Quavilia"); return 0; }
      // Returning ends this process, which releases the mutex and the file lock; the helper waits
      // for that exit before replacing Launcher.exe.
      if (!offline && SelfUpdater.TryApplyPending()) return 0;
      var manifestUrl = Value(args, "--manifest-url") ?? ManifestUrl;
      var newsUrl = Value(args, "--news-url") ?? NewsUrl;
      if (!Patcher.IsWebUrl(manifestUrl) || !Patcher.IsWebUrl(newsUrl)) throw new InvalidDataException("URL inválido.");
      Application.Run(new MainWindow(root, dataRoot, offline, Value(args, "--render-preview"), manifestUrl, newsUrl)); return 0;
    } catch (Exception error) { MessageBox.Show(error.Message, "Kingdoms of Quavilia", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
  }
  /// <summary>
  /// Reads the token after the first occurrence of key; for ["--data-directory"] with nothing after
  /// it, the result is null.
  /// </summary>
  internal static string? Value(string[] args, string key) { var i = Array.IndexOf(args, key); return i < 0 || i + 1 >= args.Length ? null : args[i + 1]; }
  /// <summary>
  /// Checks start itself first, then each parent up to the drive root.
  /// </summary>
  internal static string FindRoot(string start) { for (var d = new DirectoryInfo(start); d is not null; d = d.Parent) if (Directory.Exists(Path.Combine(d.FullName, "Windows3D"))) return d.FullName; throw new DirectoryNotFoundException("Coloca a pasta Launcher ao lado da pasta Windows3D."); }
  /// <summary>
  /// The temp file sits in the same folder, so the overwriting move replaces the target in one step
  /// and readers see either the old text or the new text.
  /// </summary>
  internal static void AtomicText(string path, string text) { var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, path, true); }
}
internal static class SelfUpdater {
  private sealed record Pending(string Sha256, string Version);
  private static string Folder => AppContext.BaseDirectory;
  private static string Candidate => Path.Combine(Folder, "Launcher.new.exe");
  private static string Receipt => Path.Combine(Folder, "launcher-update.json");
  internal static async Task<bool> DownloadAsync(HttpClient http, LauncherRelease? release, CancellationToken token) {
    // No release, an unparsable version, or one not above CurrentVersion means there is nothing to
    // do.
    if (release is null || !Version.TryParse(release.Version, out var remote) || remote <= Version.Parse(Program.CurrentVersion)) return false;
    if (!Patcher.IsHash(release.Sha256) || !Patcher.IsWebUrl(release.Url)) throw new InvalidDataException("Atualização do launcher inválida.");
    var temp = Candidate + ".download"; SafePaths.RejectLinks(temp); SafePaths.RejectLinks(Candidate); SafePaths.RejectLinks(Receipt);
    try {
      // Reading headers only lets the body stream, so the size cap below applies before the whole
      // file is buffered.
      using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode();
      using (var input = await response.Content.ReadAsStreamAsync(token)) using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true)) {
        long count = 0; var buffer = new byte[128 * 1024]; int read;
        // The cap is 268,435,456 bytes; the chunk that crosses it is counted before it is written,
        // so it never reaches disk.
        while ((read = await input.ReadAsync(buffer, token)) != 0) { count += read; if (count > 256L * 1024 * 1024) throw new InvalidDataException("Launcher demasiado grande."); await output.WriteAsync(buffer.AsMemory(0, read), token); }
      }
      // Convert.ToHexString yields upper case, hence the case-insensitive match against the
      // release's hash.
      if (!Hash(temp).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 do launcher incorreto.");
      // The candidate is moved into place before the receipt is written; TryApplyPending acts only
      // when both files exist.
      File.Move(temp, Candidate, true); Program.AtomicText(Receipt, JsonSerializer.Serialize(new Pending(release.Sha256, release.Version), Program.Json)); return true;
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  internal static bool TryApplyPending() {
    if (!File.Exists(Candidate) || !File.Exists(Receipt)) return false;
    var pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(Receipt), Program.Json) ?? throw new InvalidDataException("Registo de atualização inválido.");
    // After a successful swap the running version equals the receipt's, so leftover files are
    // ignored here.
    if (!Version.TryParse(pending.Version, out var remote) || remote <= Version.Parse(Program.CurrentVersion)) return false;
    if (!Patcher.IsHash(pending.Sha256) || !Hash(Candidate).Equals(pending.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A atualização pendente do launcher foi alterada. Remove Launcher.new.exe e volta a tentar.");
    var helper = Path.Combine(Folder, "Launcher.update-helper.exe"); SafePaths.RejectLinks(helper); SafePaths.RejectLinks(Path.Combine(Folder, "Launcher.exe")); SafePaths.RejectLinks(Path.Combine(Folder, "Launcher.previous.exe"));
    // The helper runs from its own file, so Launcher.exe is not the running image when Apply
    // replaces it.
    File.Copy(typeof(SelfUpdater).Assembly.Location, helper, true);
    // Argument layout is flag, this process id, then the original arguments; Apply drops the first
    // two before relaunching.
    var psi = new System.Diagnostics.ProcessStartInfo(helper) { UseShellExecute = false, WorkingDirectory = Folder, CreateNoWindow = true }; psi.ArgumentList.Add("--apply-self-update"); psi.ArgumentList.Add(Environment.ProcessId.ToString()); foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
    if (System.Diagnostics.Process.Start(psi) is null) throw new IOException("Não foi possível iniciar a atualização."); return true;
  }
  internal static int Apply(string[] args) {
    // Exit code 2 means a bad process id or that this executable is not running as the helper.
    if (!int.TryParse(Program.Value(args, "--apply-self-update"), out var processId) || !string.Equals(Path.GetFileName(typeof(SelfUpdater).Assembly.Location), "Launcher.update-helper.exe", StringComparison.OrdinalIgnoreCase)) return 2;
    // GetProcessById throws ArgumentException when the process has already exited, and that is
    // treated as done; code 3 means it was still running after 30 seconds.
    try { using var process = System.Diagnostics.Process.GetProcessById(processId); if (!SpinWait.SpinUntil(() => process.HasExited, 30000)) return 3; } catch (ArgumentException) { }
    var executable = Path.Combine(Folder, "Launcher.exe"); SafePaths.RejectLinks(executable); SafePaths.RejectLinks(Candidate); SafePaths.RejectLinks(Receipt);
    var pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(Receipt), Program.Json) ?? throw new InvalidDataException("Registo inválido.");
    // The helper is a copy of the old launcher, so CurrentVersion here is the version being
    // replaced; code 5 means not newer, code 4 means a hash mismatch.
    if (!Version.TryParse(pending.Version, out var remote) || remote <= Version.Parse(Program.CurrentVersion)) return 5;
    if (!Patcher.IsHash(pending.Sha256) || !Hash(Candidate).Equals(pending.Sha256, StringComparison.OrdinalIgnoreCase)) return 4;
    SafePaths.RejectLinks(Path.Combine(Folder, "Launcher.previous.exe"));
    // The old executable is kept as Launcher.previous.exe; the receipt is deleted only after the
    // swap, so a failed swap leaves the update pending.
    File.Replace(Candidate, executable, Path.Combine(Folder, "Launcher.previous.exe"), true); File.Delete(Receipt);
    var psi = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Folder }; foreach (var arg in args.Skip(2)) psi.ArgumentList.Add(arg); System.Diagnostics.Process.Start(psi); return 0;
  }
  private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
}
