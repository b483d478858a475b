// Stand-in for the game engine (QuaviliaEngine.exe), which cannot be had here. It shows what the
// launcher started it with, writes the same to engine-start.txt in its working folder, waits a few
// seconds so the launcher's minimize and restore can be seen, and exits.
var text = $"args: {string.Join(" ", args)}\nDOTNET_ROOT: {Environment.GetEnvironmentVariable("DOTNET_ROOT")}\n";
Console.Write(text);
File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "engine-start.txt"), text);
Thread.Sleep(TimeSpan.FromSeconds(3));
