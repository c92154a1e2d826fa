using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Applying the mods that are on: they are built into the game's mod data folder, which then
// counts as up to date until the list of mods changes. Putting that folder into the game
// (ModSwap) takes Windows file calls and is not run here.
[Collection("launcher data")]
public class ApplyModsTests
{
    [Fact]
    public void ApplyBuildsTheModsThatAreOnUntilTheListChanges()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        var env = launcher.Env();
        var said = new List<string>();

        new Setup(env, (level, text) => said.Add(text)).ApplyModsToGame();

        Assert.True(ModSwap.IsBuilt(env.GameDir));
        Assert.Contains("\"Name\":\"A\"", File.ReadAllText(Path.Combine(ModSwap.Dir(env.GameDir), "Mods.json")));
        Assert.True(ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)));
        Assert.False(BrinemexOptions.ModDisabled);
        AllOffTest.FakeMod(Path.Combine(work, "B.fifamod"), Env.Game);
        Remote.Execute(env, "local", [Path.Combine(work, "B.fifamod")], null, "test");
        Assert.False(ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)));

        new Setup(env, (level, text) => said.Add(text)).DisableModAndRestoreAntiCheat();
        Assert.True(BrinemexOptions.ModDisabled);
    }

    [Fact]
    public void ApplyWithNoModsOnBuildsNothing()
    {
        var (work, launcher) = GameFolder.Make();
        var said = new List<string>();

        new Setup(launcher.Env(), (level, text) => said.Add(level + " " + text)).ApplyModsToGame();

        Assert.Equal([Level.Warn + " " + T.S("Er staan geen mods aan.", "No mods are on.")], said);
        Assert.False(ModSwap.IsBuilt(launcher.Env().GameDir));
    }
}
