using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The save tools on a small career save that the test packs, and on a file that is no save.
[Collection("launcher data")]
public class SaveToolTests
{
    static string Save(string title, params (string, byte[])[] sections)
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(work, "data"));
        File.WriteAllBytes(Path.Combine(work, "Career20261231"), SaveFile.Make(title, sections));
        return Path.Combine(work, "Career20261231");
    }

    [Fact]
    public void SaveLimitsConvertsTheEngineAndWritesTheSaveBack()
    {
        var save = Save("My career", ("fcem", SaveFile.Engine()), ("dbsg", []));
        var log = new List<string>();

        Assert.Equal(0, SaveLimits.Cli(["--save-limits", save, "--to", "60,50", "--out", save + ".out"], log.Add));

        Assert.StartsWith("Career20261231 \"My career\": COMPAVGS 45, STAGEADVANCE 45", log[0]);
        Assert.Equal("  written back: identical", log[2]);
        var after = new CareerSave(File.ReadAllBytes(save + ".out"));
        Assert.Equal((60, 50), (after.Fce().Limit("COMPAVGS"), after.Fce().Limit("STAGEADVANCE")));
        Assert.Equal(File.ReadAllBytes(save).Length, after.Data.Length);
    }

    [Fact]
    public void ToolsRefuseAFileThatIsNoCareerSave()
    {
        var save = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Career20261231");
        File.WriteAllBytes(save, new byte[64]);
        var log = new List<string>();

        Assert.Throws<InvalidDataException>(() => SaveLimits.Cli(["--save-limits", save], log.Add));
        Assert.Throws<InvalidDataException>(() => SavePlaces.Cli(["--save-places", save], log.Add));
        Assert.Throws<InvalidDataException>(() => SaveOwnPlaces.Cli(["--save-own-places", save], log.Add));
        Assert.Throws<InvalidDataException>(() => DbLimits.Cli(["--db-limits-save", save, "--rows", save], log.Add));
        Assert.Equal(0, SaveCrests.Cli(["--save-crests", save], log.Add));
        Assert.Contains(save + ": not an FC career save", log);
        Assert.Equal(new byte[64], File.ReadAllBytes(save));
    }
}
