using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The remote verbs, run here as the launcher runs them without a window, on a mod list in a
// temporary folder.
[Collection("launcher data")]
public class RemoteVerbTests
{
    [Fact]
    public void VerbsSwitchAddAndRemoveModsInTheList()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        AllOffTest.FakeMod(Path.Combine(work, "B.fifamod"), Env.Game);
        var env = launcher.Env();

        Remote.Execute(env, "disable", ["A.fifamod"], null, "test");
        Assert.DoesNotContain("A.fifamod", Setup.Enabled(env));
        Remote.Execute(env, "local", [Path.Combine(work, "B.fifamod")], null, "test");
        Assert.Contains("B.fifamod", Setup.Enabled(env));
        Remote.Execute(env, "remove", ["A.fifamod"], null, "test");
        Assert.DoesNotContain(Setup.GetConfiguredMods(env), m => m.name == "A.fifamod");

        var option = LeagueMods.Options[0];
        Remote.Execute(env, "option", [option.Prefix, option.Name, "off"], null, "test");
        Assert.False(BrinemexOptions.LeagueOption(option.Prefix, option.Name));
        Remote.Execute(env, "option", [option.Prefix, option.Name, "on"], null, "test");
        Assert.True(BrinemexOptions.LeagueOption(option.Prefix, option.Name));
    }

    // The serving launcher runs in a folder of its own (the game's here), so a folder given
    // relative to the caller's reaches it as its mods' full paths.
    [Fact]
    public void AVerbIsForwardedToTheLauncherThatServesIt()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        var env = launcher.Env();
        Remote.Serve((verb, items) => { Environment.CurrentDirectory = env.GameDir; return Task.FromResult(Remote.Execute(env, verb, items, null, "test")); });
        AllOffTest.FakeMod(Path.Combine(work, "new", "B.fifamod"), Env.Game);
        var answer = Path.Combine(work, "answer.json");
        var here = Environment.CurrentDirectory;
        Environment.CurrentDirectory = work;
        int code;
        try { Assert.True(Remote.TryForward(["--local", "new", "--out", answer], out code)); }
        finally { Environment.CurrentDirectory = here; }

        Assert.Equal(0, code);
        Assert.Contains("B.fifamod", Setup.Enabled(env));
        Assert.Contains("\"ok\": true", File.ReadAllText(answer));
    }

    // Run here, as the program does when no launcher serves the pipe: the launcher's own mods
    // folder (no FIFA Mod Manager set) and its saved game; the exit code says whether it went well.
    [Fact]
    public void RunHereListsTheModsAndFailsOnAnUnknownOne()
    {
        var (work, launcher) = GameFolder.Make();
        launcher.Settings.Save();
        var mods = Path.Combine(Backend.AppData, "mods");
        AllOffTest.FakeMod(Path.Combine(mods, "Mods", Env.Game, "A.fifamod"), Env.Game);
        AllOffTest.WriteFmmConfig(mods, ["A.fifamod"]);
        var answer = Path.Combine(work, "answer.json");

        Assert.Equal(0, Remote.RunHere(["--list", "--out", answer]));
        Assert.Contains("\"name\": \"A.fifamod\"", File.ReadAllText(answer));
        Assert.Equal(1, Remote.RunHere(["--enable", "C.fifamod"]));
    }
}
