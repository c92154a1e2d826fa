using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The database limits tool (--db-limits): a career table seeded from another table gets room for
// the source's rows plus headroom, written into the meta it gives back.
public class DbLimitsTests
{
    [Fact]
    public void CareerCopyGetsRoomForItsSourceRows()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        var db = new EaDb();
        db.Tables.Add(new EaTable { Short = "dfmt", Valid = 500 });
        db.Order.Add("dfmt");
        File.WriteAllBytes(Path.Combine(work, "db.db"), db.Build());
        File.WriteAllText(Path.Combine(work, "meta.xml"),
            "<database><table name=\"default_mentalities\" shortname=\"dfmt\" maxinsert=\"0\" maxdelete=\"0\"></table>"
            + "<table name=\"cm_default_mentalities\" shortname=\"cdfm\" maxinsert=\"100\" maxdelete=\"100\"></table></database>");
        var log = new List<string>();

        var code = DbLimits.Cli(["--db-limits", Path.Combine(work, "db.db"), Path.Combine(work, "meta.xml"), "--out-meta", Path.Combine(work, "out.xml")], log.Add);

        Assert.Equal(0, code);
        Assert.Contains("cm_default_mentalities: room 100 -> 530 (500 default_mentalities)", log);
        Assert.Contains("shortname=\"cdfm\" maxinsert=\"530\" maxdelete=\"530\"", File.ReadAllText(Path.Combine(work, "out.xml")));
        Assert.Contains("shortname=\"dfmt\" maxinsert=\"0\"", File.ReadAllText(Path.Combine(work, "out.xml")));
    }
}
