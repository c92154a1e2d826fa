using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The remote verbs, run here as the launcher runs them without a window: on FIFA Mod Manager's
// list in a game setup made in a temporary folder (BRINEMEX_LAUNCHER_DATA keeps the launcher's
// settings there too).
[Collection("launcher data")]
public class RemoteVerbTests
{
    [Fact]
    public void VerbsSwitchAddAndRemoveModsInTheList()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(work, "data"));
        var mgr = Path.Combine(work, "FMM");
        var mods = Path.Combine(mgr, "Mods", Env.Game);
        Directory.CreateDirectory(Path.Combine(work, "Game"));
        File.WriteAllBytes(Path.Combine(work, "Game", "FC27.exe"), []);
        AllOffTest.FakeMod(Path.Combine(mods, "A.fifamod"), Env.Game);
        AllOffTest.FakeMod(Path.Combine(work, "B.fifamod"), Env.Game);
        AllOffTest.WriteFmmConfig(mgr, ["A.fifamod"]);
        var launcher = new Launcher { IgnoreRunning = true };
        launcher.Settings.FmmDir = mgr;
        launcher.Settings.GameExe = Path.Combine(work, "Game", "FC27.exe");
        var env = launcher.Env();

        Remote.Execute(env, "disable", ["A.fifamod"], null, "test");
        Assert.DoesNotContain("A.fifamod", Setup.Enabled(env));
        Remote.Execute(env, "local", [Path.Combine(work, "B.fifamod")], null, "test");
        Assert.Contains("B.fifamod", Setup.Enabled(env));
        Remote.Execute(env, "remove", ["A.fifamod"], null, "test");
        Assert.DoesNotContain(Setup.GetConfiguredMods(env), m => m.name == "A.fifamod");

        var unknown = Json.Write(Remote.Execute(env, "enable", ["C.fifamod"], null, "test"));
        Assert.Contains("\"error\"", unknown);
    }
}
