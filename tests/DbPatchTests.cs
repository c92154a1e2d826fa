using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// A mod's database row patch laid on the game's database (EaDbPatch.Apply, as the mods'
// database bundle applies it): each operation sees the rows as the operations before it left them.
public class DbPatchTests
{
    const string MetaXml = "<database><table name=\"players\" shortname=\"plys\"><fields><field name=\"playerid\" shortname=\"plid\" key=\"True\" />"
        + "<field name=\"overallrating\" shortname=\"ovrr\" /></fields></table>"
        + "<table name=\"teamplayerlinks\" shortname=\"tpls\"><fields><field name=\"artificialkey\" shortname=\"arkk\" key=\"True\" />"
        + "<field name=\"playerid\" shortname=\"plid\" /></fields></table></database>";

    // Player 500 (rating 70) and his link with key 1.
    static byte[] Db()
    {
        var meta = EaMeta.Parse(MetaXml);
        var db = new EaDb();
        EaField Int(string shortName, int bit) => new EaField { Type = 3, Short = shortName, Bit = bit, Bits = 32 };
        foreach (var (name, fields, row) in new[] {
            ("players", new[] { Int("plid", 0), Int("ovrr", 32) }, new Dictionary<string, object> { ["playerid"] = 500L, ["overallrating"] = 70L }),
            ("teamplayerlinks", new[] { Int("arkk", 0), Int("plid", 32) }, new Dictionary<string, object> { ["artificialkey"] = 1L, ["playerid"] = 500L }) })
        {
            var t = new EaTable { Short = meta[name].Short, RecSize = 4 * fields.Length, RecBits = 32 * fields.Length, Fields = fields.ToList() };
            BitConverter.GetBytes(fields.Length).CopyTo(t.HdrRest, 4);
            BitConverter.GetBytes((ushort)0xFFFF).CopyTo(t.HdrRest, 2);
            new EaRows(t, meta[name]) { Rows = [row] }.Save();
            db.Tables.Add(t);
            db.Order.Add(t.Short);
        }
        return db.Build();
    }

    static List<Dictionary<string, object>> Rows(byte[] db, string name)
    {
        var meta = EaMeta.Parse(MetaXml)[name];
        return new EaRows(EaDb.Parse(db).Table(meta.Short), meta).Rows;
    }

    [Fact]
    public void AnOperationFindsTheRowsAsTheOperationsBeforeItLeftThem()
    {
        var log = new List<string>();
        var patch = "U\tplayers\tplayerid=500\tplayerid=600\n"
            + "U\tplayers\tplayerid=600\toverallrating=80\n"
            + "I\tteamplayerlinks\tartificialkey=5\tplayerid=600\n"
            + "I\tteamplayerlinks\tplayerid=700\tplayerid=700\n";

        var db = EaDbPatch.Apply(Db(), MetaXml, [patch], log);

        // The renumbered player is found under his new id.
        Assert.Equal([(600L, 80L)], Rows(db, "players").Select(r => ((long)r["playerid"], (long)r["overallrating"])));
        // A new link's key comes after the one an earlier insert gave.
        Assert.Equal([1L, 5L, 6L], Rows(db, "teamplayerlinks").Select(r => (long)r["artificialkey"]));
    }
}
