/*
 * Holds the launcher's display, language, play and grass options, loads them from settings.json in
 * a data folder and writes them back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavilia.Launcher;

/// <summary>
/// JsonPropertyName fixes the JSON key as GrassQuality, whatever naming policy Program.Json
/// applies.
/// </summary>
sealed record LauncherSettings(int Width = 1920, int Height = 1080, bool Fullscreen = true, string Language = "pt", bool MinimizeOnPlay = true, [property: JsonPropertyName("GrassQuality")] int GrassQuality = 2)
{
    internal static LauncherSettings Load(string data)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(data, "settings.json")), Program.Json);
            // Missing, corrupted, or undersized window dimensions produce the same
            // launcher default as any other recoverable settings file error.
            if (loaded is null || loaded.Width < 800 || loaded.Height < 600 || loaded.Language is not ("pt" or "en")) return new();
            // Only an out-of-range grass quality is repaired in place; for example, 7 becomes 2
            // while the other loaded values are kept.
            return loaded with { GrassQuality = loaded.GrassQuality is >= 0 and <= 2 ? loaded.GrassQuality : 2 };
        }
        catch { return new(); }
    }
    internal void Save(string data) => Program.AtomicText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(this, Program.Json));
}
