using System;
using System.IO;

namespace Quavilia.Launcher.Core;

public static class SafePaths
{
    /// <summary>
    /// Called before every write, so a symbolic link or junction cannot send it elsewhere.
    /// </summary>
    public static void RejectLinks(string path)
    {
        if (IsLink(path)) throw new IOException($"O caminho é uma ligação simbólica e foi recusado: {path}");
    }

    /// <summary>
    /// The full path of a '/'-separated manifest path, which must stay under root with no link on the way.
    /// </summary>
    public static string GameFile(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException($"Caminho inválido no manifesto: {relative}");
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"O caminho sai da pasta de instalação: {relative}");
        for (var current = full; current.Length > fullRoot.Length; current = Path.GetDirectoryName(current)!)
            if (IsLink(current)) throw new InvalidDataException($"O caminho passa por uma ligação simbólica: {relative}");
        return full;
    }

    private static bool IsLink(string path) =>
        (File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
}
