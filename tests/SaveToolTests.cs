using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The save tools on a file that is no career save: each refuses it before touching anything
// (reading a real save needs the game's zstd library, which only Windows has).
public class SaveToolTests
{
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
