using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Completing a career save with a league mod of new clubs, and taking the league back out, as
// Play's save fitting runs it (SaveLimits.Fill -> SaveAddLeague.Run, Strip -> Remove), with the
// game's database meta handed in as Fill hands it. The save's databases are written by the
// project's own table writer; the mod is a folder of compdata and a database row patch.
[Collection("launcher data")]
public class SaveAddLeagueTests
{
    static readonly Dictionary<string, EaMetaTable> Meta = EaMeta.Parse(
        "<database><table name=\"teams\" shortname=\"tems\"><fields><field name=\"teamid\" shortname=\"tmid\" key=\"True\" />"
        + "<field name=\"teamname\" shortname=\"tmnm\" /></fields></table>"
        + "<table name=\"players\" shortname=\"plys\"><fields><field name=\"playerid\" shortname=\"plid\" key=\"True\" />"
        + "<field name=\"overallrating\" shortname=\"ovrr\" /></fields></table>"
        + "<table name=\"teamplayerlinks\" shortname=\"tpls\"><fields><field name=\"artificialkey\" shortname=\"arkk\" key=\"True\" />"
        + "<field name=\"teamid\" shortname=\"tmid\" /><field name=\"playerid\" shortname=\"plid\" /></fields></table></database>");

    // A career save holding the world and, in its second database, club 100 with player 500,
    // each table with room for ten records.
    static byte[] Save()
    {
        var engine = new Fce(SaveFile.Engine());
        engine.T["COMPOBJECTS"][0] = engine.Pack("COMPOBJECTS", 0, 1, 0, -1, "WORLD"u8.ToArray(), new byte[0], 1);
        var db = new EaDb();
        EaField Int(string shortName, int bit) => new EaField { Type = 3, Short = shortName, Bit = bit, Bits = 32 };
        void Table(string name, int recSize, EaField[] fields, Dictionary<string, object> row)
        {
            var t = new EaTable { Short = Meta[name].Short, RecSize = recSize, RecBits = recSize * 8, Fields = fields.ToList() };
            BitConverter.GetBytes(fields.Length).CopyTo(t.HdrRest, 4);
            BitConverter.GetBytes((ushort)0xFFFF).CopyTo(t.HdrRest, 2);
            new EaRows(t, Meta[name]) { Rows = [row] }.Save();
            while (t.Records.Count < 10) t.Records.Add(new byte[recSize]);
            db.Tables.Add(t);
            db.Order.Add(t.Short);
        }
        Table("teams", 21, [Int("tmid", 0), new EaField { Type = 0, Short = "tmnm", Bit = 32, Bits = 128 }], new() { ["teamid"] = 100L, ["teamname"] = "Old club" });
        Table("players", 9, [Int("plid", 0), Int("ovrr", 32)], new() { ["playerid"] = 500L, ["overallrating"] = 70L });
        Table("teamplayerlinks", 13, [Int("arkk", 0), Int("tmid", 32), Int("plid", 64)], new() { ["artificialkey"] = 1L, ["teamid"] = 100L, ["playerid"] = 500L });
        var save = new CareerSave(SaveFile.Make("My career", ("fcem", engine.Build()), ("dbsg", [])));
        save.SetDatabases([SquadDb.Parse(new EaDb().Build()), SquadDb.Parse(db.Build())]);
        return save.Build();
    }

    // A league NEW1 of clubs 9001 and 9002, with their rows and those of their three players;
    // player 7999 of the row patch plays for neither.
    static SaveAddLeague.Mod Mod(params string[] moreRows)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "compdata"));
        Directory.CreateDirectory(Path.Combine(dir, "brinemex_patch", "db"));
        File.WriteAllText(Path.Combine(dir, "compdata", "compobj.txt"), "1,0,WORLD,World,-1\n2,3,NEW1,New league,1\n3,4,S1,Stage,2\n4,5,G1,Group,3\n");
        File.WriteAllText(Path.Combine(dir, "compdata", "compids.txt"), "2\n");
        File.WriteAllText(Path.Combine(dir, "compdata", "initteams.txt"), "4,0,9001\n4,1,9002\n");
        File.WriteAllLines(Path.Combine(dir, "brinemex_patch", "db", "league.tsv"), new[] {
            "I\tteams\tteamid=9001\tteamname=Club A", "I\tteams\tteamid=9002\tteamname=Club B",
            "I\tplayers\tplayerid=7001\toverallrating=60", "I\tplayers\tplayerid=7002\toverallrating=61",
            "I\tplayers\tplayerid=7003\toverallrating=62", "I\tplayers\tplayerid=7999\toverallrating=63",
            "I\tteamplayerlinks\tteamid=9001|playerid=7001", "I\tteamplayerlinks\tteamid=9001|playerid=7002",
            "I\tteamplayerlinks\tteamid=9002|playerid=7003" }.Concat(moreRows));
        return SaveAddLeague.ReadAny(dir, null)!;
    }

    static SaveAddLeague.Tab Tab(byte[] save, string name) => new(new CareerSave(save).Databases()[1], Meta, name);
    static List<long> Live(byte[] save, string name, string field) { var t = Tab(save, name); return t.Live.Select(r => t.Int(r, field)).ToList(); }
    static List<byte[]> Records(byte[] save, string name) => Tab(save, name).T.Records;

    [Fact]
    public void ALeaguesClubsAndPlayersGoIntoTheSaveAndOutAgainButForAPlayerWhoMoved()
    {
        var save = Save();
        var mods = new List<SaveAddLeague.Mod> { Mod() };

        var added = SaveAddLeague.Run(save, mods, (m, o) => false, Meta, null, "My career + NEW1", true, new List<string>(), true);

        Assert.Equal(("NEW1", 2, 3), (string.Join(", ", added.Added), added.Clubs, added.Players));
        Assert.Equal([100, 9001, 9002], Live(added.Save, "teams", "teamid"));
        Assert.Equal([500, 7001, 7002, 7003], Live(added.Save, "players", "playerid"));
        Assert.Equal([1, 2, 3, 4], Live(added.Save, "teamplayerlinks", "artificialkey"));
        Assert.Equal([100, 9001, 9001, 9002], Live(added.Save, "teamplayerlinks", "teamid"));
        foreach (var name in Meta.Keys) Assert.Equal(Records(save, name)[0], Records(added.Save, name)[0]);
        Assert.Throws<InvalidDataException>(() => SaveAddLeague.Run(added.Save, mods, (m, o) => false, Meta, null, null, false, new List<string>(), true));

        // Player 7003 moves from club 9002 to club 100 in the career.
        var career = new CareerSave(added.Save);
        var dbs = career.Databases();
        var links = new SaveAddLeague.Tab(dbs[1], Meta, "teamplayerlinks");
        links.T.Records[3] = links.Encode(f => f == "teamid" ? "100" : links.Int(links.T.Records[3], f).ToString(), new HashSet<string>());
        career.SetDatabases(dbs);
        var moved = career.Build();

        var removed = SaveAddLeague.Remove(moved, mods, Meta, null, "My career", true, new List<string>());

        Assert.Equal((2, 2, 1, 0), (removed.Clubs, removed.Players, removed.Elsewhere, removed.Newcomers));
        Assert.Equal(Records(save, "teams").Select(Convert.ToBase64String), Records(removed.Save, "teams").Select(Convert.ToBase64String));
        Assert.Equal([500, 7003], Live(removed.Save, "players", "playerid"));
        Assert.Equal([100, 100], Live(removed.Save, "teamplayerlinks", "teamid"));
        Assert.Equal(Records(moved, "players")[3], Records(removed.Save, "players")[3]);
        Assert.All(new CareerSave(removed.Save).Databases()[1].Tables, t => Assert.True(t.ChainOk()));
        foreach (var name in Meta.Keys) Assert.Equal(Records(save, name)[0], Records(removed.Save, name)[0]);
    }

    // Player 500 is the save's own; a league that brings a player of that id is not added.
    [Fact]
    public void ALeagueIsNotAddedWhenARowsKeyStandsInTheSave()
    {
        var save = Save();
        var mods = new List<SaveAddLeague.Mod> { Mod("I\tplayers\tplayerid=500\toverallrating=50", "I\tteamplayerlinks\tteamid=9002|playerid=500") };

        var refused = Assert.Throws<InvalidDataException>(() => SaveAddLeague.Run(save, mods, (m, o) => false, Meta, null, null, true, new List<string>(), true));

        Assert.Equal("players: playerid 500 stands in this save for another row", refused.Message);
    }
}
