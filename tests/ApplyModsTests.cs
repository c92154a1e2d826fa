using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Applying the mods that are on: they are built into the game's mod data folder, which then
// counts as up to date until the list of mods changes, and the squad files without the league's
// teams go aside until the game starts without mods again. Putting that folder into the game
// (ModSwap) takes Windows file calls and is not run here.
[Collection("launcher data")]
public class ApplyModsTests
{
    // A squad file: the header, its title and a database whose teams table (qdZF) holds one team
    // of this league id in its league field (aQrQ, stored one above).
    static byte[] Squad(string title, int league)
    {
        var table = new EaTable { Short = "qdZF", RecSize = 4, RecBits = 32, Fields = [new EaField { Type = 3, Short = "aQrQ", Bit = 0, Bits = 16 }] };
        BitConverter.GetBytes(1).CopyTo(table.HdrRest, 4);
        table.Records.Add(BitConverter.GetBytes(league + 1));
        table.Valid = 1;
        var db = new EaDb();
        db.Tables.Add(table);
        db.Order.Add("qdZF");
        var head = new byte[64];
        "FBCHUNKS"u8.CopyTo(head);
        System.Text.Encoding.UTF8.GetBytes(title).CopyTo(head, 18);
        return [.. head, .. db.Build()];
    }

    [Fact]
    public void ApplyBuildsTheModsThatAreOnUntilTheListChanges()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        var env = launcher.Env();
        var was = BrinemexOptions.ModDisabled;
        var said = new List<string>();
        var squads = Directory.CreateDirectory(Path.Combine(work, "settings")).FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_SQUADS_DIR", squads);
        File.WriteAllBytes(Path.Combine(squads, "Squads20261230"), Squad("EA's squads", 10));
        File.WriteAllBytes(Path.Combine(squads, "Squads20261231"), Squad("BRINEMEX squads", 3300));

        new Setup(env, (level, text) => said.Add(text)).ApplyModsToGame();

        Assert.True(ModSwap.IsBuilt(env.GameDir));
        Assert.Contains("\"Name\":\"A\"", File.ReadAllText(Path.Combine(ModSwap.Dir(env.GameDir), "Mods.json")));
        Assert.True(ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)));
        Assert.False(BrinemexOptions.ModDisabled);
        Assert.Equal(["Squads20261231"], Directory.GetFiles(squads).Select(Path.GetFileName));
        AllOffTest.FakeMod(Path.Combine(work, "B.fifamod"), Env.Game);
        Remote.Execute(env, "local", [Path.Combine(work, "B.fifamod")], null, "test");
        Assert.False(ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)));

        new Setup(env, (level, text) => said.Add(text)).DisableModAndRestoreAntiCheat();
        Assert.True(BrinemexOptions.ModDisabled);
        Assert.Equal(["Squads20261230", "Squads20261231"], Directory.GetFiles(squads).Select(Path.GetFileName).Order());
        BrinemexOptions.ModDisabled = was;
        Environment.SetEnvironmentVariable("BRINEMEX_SQUADS_DIR", null);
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

    // Play without the game found says so and starts nothing, before any save or file is touched.
    [Fact]
    public void PlayWithoutTheGameSaysSo()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        File.Delete(launcher.Settings.GameExe!);
        var said = new List<(Level, string)>();

        Assert.False(launcher.Play((level, text) => said.Add((level, text))));

        Assert.Equal([(Level.Error, T.S("FC 27 is niet gevonden.", "FC 27 was not found."))], said);
    }

    // With the mod off Play only starts the game: nothing is built, fitted or put in. The empty
    // FC27.exe cannot start here, so the start is what fails, and Play says so.
    [Fact]
    public void PlayWithTheModOffOnlyStartsTheGame()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        var was = BrinemexOptions.ModDisabled;
        BrinemexOptions.ModDisabled = true;
        var said = new List<(Level Level, string Text)>();

        Assert.False(GameFolder.NothingStarts(() => launcher.Play((level, text) => said.Add((level, text)))));

        BrinemexOptions.ModDisabled = was;
        Assert.Equal(Level.Error, Assert.Single(said).Level);
        Assert.Contains(launcher.Settings.GameExe!, said[0].Text);
        Assert.False(Directory.Exists(ModSwap.Dir(launcher.Env().GameDir)));
    }

    // Play on a list that the build no longer matches builds the mods that are on first. Putting
    // them into the game folder next (ModSwap.In) takes Windows file calls, which stop the run here.
    [Fact]
    public void PlayOnAStaleListBuildsFirst()
    {
        var (work, launcher) = GameFolder.Make("A.fifamod");
        var env = launcher.Env();
        var was = BrinemexOptions.ModDisabled;
        BrinemexOptions.ModDisabled = false;
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", Directory.CreateDirectory(Path.Combine(work, "settings")).FullName);
        Environment.SetEnvironmentVariable("BRINEMEX_SQUADS_DIR", Path.Combine(work, "settings"));

        Assert.False(launcher.Play(null));

        BrinemexOptions.ModDisabled = was;
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", null);
        Environment.SetEnvironmentVariable("BRINEMEX_SQUADS_DIR", null);
        Assert.True(ModExecutor.IsUpToDate(env.GameDir, Setup.GetActiveModPaths(env)));
    }
}
