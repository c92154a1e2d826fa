using System.Text;
using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The competition data that installing mods merges into the game's (LegacyMerge's compdata step).
public class CompdataTests
{
    // The game's files: every compdata file, empty but for the two given.
    static Dictionary<string, byte[]> Game(string settings)
        => LegacyMerge.CompFiles.ToDictionary(f => f, f => Encoding.UTF8.GetBytes(f == "compobj" ? Compobj : f == "settings" ? settings : ""));

    static Dictionary<string, byte[]> Files(params (string name, string text)[] files)
        => files.ToDictionary(f => f.name, f => Encoding.UTF8.GetBytes(f.text));

    static string[] Lines(Dictionary<string, byte[]> files, string name)
        => Encoding.UTF8.GetString(files[name]).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    const string Compobj = "0,0,FIFA,FIFA,-1\n1,3,C10,T10,0\n2,3,C20,T20,0\n";

    // A row the mod holds twice where the game holds it once comes out twice.
    [Fact]
    public void AModsRowTwiceOverTheGamesOnceStaysTwice()
    {
        var game = Game("1,num_games,2\n");
        var mod = Files(("compobj", Compobj), ("settings", "1,num_games,2\n1,num_games,2\n2,num_games,4\n"));

        var merged = CompdataPatch.Merge(game, [("Mod", mod)], null, null, null, []);

        Assert.Equal(["1,num_games,2", "1,num_games,2", "2,num_games,4"], Lines(merged, "settings").OrderBy(l => l, StringComparer.Ordinal));
    }

    // The plain merge (when the merge as changes fails) keeps the fields that name no
    // competition as they are and moves the ids of those that do.
    [Fact]
    public void ThePlainMergeKeepsTheFieldsThatNameNoCompetition()
    {
        var game = Game("1,num_games,2\n");
        var mod = Files(("compobj", Compobj + "3,3,C30,T30,0\n"), ("settings", "1,num_games,2\n3,num_games,4\n"));

        var merged = LegacyMerge.MergeCompdata(game, [("Mod", mod)], []);

        Assert.Contains("3,num_games,4", Lines(merged, "settings"));
        Assert.DoesNotContain(Lines(merged, "settings"), l => l.Contains("-1"));
    }
}
