using IxdeTor;

namespace ZendetiaLauncher.Tests;

// A game and FIFA Mod Manager's list in a new temporary folder, these mods listed and on, and a
// launcher set to them; BRINEMEX_LAUNCHER_DATA keeps the launcher's own data there too. The
// game's layout names no superbundles, and its FC27.exe is an empty file.
static class GameFolder
{
    // What the tests write stays in their own temporary folders: for the test run, the user's
    // application-data folders (where Settings keeps settings.json) point into one. This is how
    // .NET finds them on Linux; on Windows they are the known folders, which this cannot move.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnHome()
    {
        // .NET names a folder only once it exists.
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }

    public static (string Work, Launcher Launcher) Make(params string[] listed)
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(work, "data"));
        Directory.CreateDirectory(Path.Combine(work, "Game"));
        File.WriteAllBytes(Path.Combine(work, "Game", "FC27.exe"), []);
        var layout = DbObject.CreateObject();
        layout.AddValue("superBundles", DbObject.CreateList());
        Directory.CreateDirectory(Path.Combine(work, "Game", "Data"));
        File.WriteAllBytes(Path.Combine(work, "Game", "Data", "layout.toc"), layout.WriteToBytes([1]));
        foreach (var name in listed) AllOffTest.FakeMod(Path.Combine(work, "FMM", "Mods", Env.Game, name), Env.Game);
        AllOffTest.WriteFmmConfig(Path.Combine(work, "FMM"), listed);
        var launcher = new Launcher { IgnoreRunning = true };
        launcher.Settings.FmmDir = Path.Combine(work, "FMM");
        launcher.Settings.GameExe = Path.Combine(work, "Game", "FC27.exe");
        return (work, launcher);
    }

    // Runs a job with no program on the PATH that opens files, so that starting a file that is no
    // program here (the empty FC27.exe, a downloaded launcher) fails instead of opening it.
    public static T NothingStarts<T>(Func<T> job)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        try { return job(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
