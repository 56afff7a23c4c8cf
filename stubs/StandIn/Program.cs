// Stand-in for the game and the launcher installer, which can't be had here. Copied into a game folder as
// StarfallHunters.exe and StarfallSiege/Binaries/Win64/StarfallSiege.exe, it is the game; served as the launcher
// installer, it is StarfallHuntersSetup. Either way it records in ~/starfall-stand-ins.log that it ran, as which file,
// from which folder, and the version in version.txt beside it, if there is one.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        var path = typeof(Program).Assembly.Location;
        var version = Path.Combine(Path.GetDirectoryName(path), "version.txt");
        var line = $"{DateTime.Now:u} {Path.GetFileName(path)} ran from {Path.GetDirectoryName(path)}"
            + (File.Exists(version) ? $", version {File.ReadAllText(version).Trim()}" : "");
        File.AppendAllText(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "starfall-stand-ins.log"),
            line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
