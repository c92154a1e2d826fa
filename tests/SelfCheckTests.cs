using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The program's own self-checks that run on plain .NET, each in a new work folder, as the
// --test-lands, --test-league-parts, --test-stray-patch-toc, --test-own-part-file,
// --test-zendetia-parts, --test-runtime-wait and --test-db-bundle-ids modes run them.
[Collection("launcher data")]
public class SelfCheckTests
{
    static string Work()
    {
        var w = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(w, "data"));
        return Path.Combine(w, "work");
    }

    [Fact]
    public void LandsPass() => Assert.Equal(0, LandsTest.Run(Work()));

    [Fact]
    public void StrayPatchTocPass() => Assert.Equal(0, StrayPatchTocTest.Run(Work()));

    [Fact]
    public void OwnPartFilePass() => Assert.Equal(0, OwnPartFileTest.Run(Work()));

    // The FAIL lines a self-check prints; what it sets for itself (its service address, the Live
    // Editor's registry, the language) is put back after it.
    static List<string> Failures(Func<string, int> run)
    {
        var work = Work();
        var output = new StringWriter();
        var console = Console.Out;
        var set = new[] { "BRINEMEX_BACKEND", "BRINEMEX_IGNORE_LE_REGISTRY" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        var language = BrinemexOptions.Language;
        Console.SetOut(output);
        try { run(work); }
        finally
        {
            Console.SetOut(console);
            foreach (var v in set) Environment.SetEnvironmentVariable(v.Key, v.Value);
            BrinemexOptions.Language = language;
        }
        return output.ToString().Split('\n').Where(l => l.StartsWith("FAIL")).ToList();
    }

    // One check names a path with a Windows separator, which only Windows takes as one; apart
    // from that path its scripts are the ones the check expects.
    [Fact]
    public void LeaguePartsPassButForTheWindowsPath()
    {
        var failed = Failures(LeaguePartsTest.Run);
        Assert.All(failed, l => Assert.EndsWith("a path stays inside: brinemex_stadion_927.lua,FET_brinemex_escape.lua,FET_other.lua,FET_thing.lua",
            l.Replace("..\\", "")));
        Assert.Equal(OperatingSystem.IsWindows() ? 0 : 1, failed.Count);
    }

    // Its last check builds the mods folder with a Windows separator, which only Windows takes
    // as two folders.
    [Fact]
    public void ZendetiaPartsPassButForTheWindowsPath()
    {
        var failed = Failures(ZendetiaPartsTest.Run);
        Assert.All(failed, l => Assert.Contains("cpl taken away", l));
        Assert.Equal(OperatingSystem.IsWindows() ? 0 : 1, failed.Count);
    }

    // The security self-check's damaged EBX files: a chunk whose length points back at its own
    // header (which once stepped nowhere, forever) or past the end of the file.
    [Fact(Timeout = 5000)]
    public async Task EbxChunkOutsideTheFileRefused() => await Task.Run(() =>
    {
        foreach (var size in new[] { -8, 100000 })
            Assert.Throws<InvalidDataException>(() => new RiffEbx(SecurityTest.EbxWithChunk(size)));
    });

    // Its checks read the launcher's Dutch texts.
    [Fact]
    public void RuntimeWaitPass()
    {
        var work = Work();
        var language = BrinemexOptions.Language;
        BrinemexOptions.Language = "nl";
        try { Assert.Equal(0, RuntimeWaitTest.Run(work)); }
        finally { BrinemexOptions.Language = language; }
    }

    // A game database of formations and default mentalities, written by the project's own
    // table writer, and its meta.
    [Fact]
    public void DbBundleIdsPass()
    {
        var work = Directory.CreateDirectory(Work()).FullName;
        var meta =
            "<database><table name=\"formations\" shortname=\"form\"><fields>"
            + "<field name=\"formationid\" shortname=\"fmid\" key=\"True\" /><field name=\"teamid\" shortname=\"tmid\" />"
            + "<field name=\"formationname\" shortname=\"fmnm\" /></fields></table>"
            + "<table name=\"default_mentalities\" shortname=\"dfmt\"><fields>"
            + "<field name=\"mentalityid\" shortname=\"mtid\" key=\"True\" /><field name=\"sourceformationid\" shortname=\"sfid\" />"
            + "<field name=\"teamid\" shortname=\"tmid\" /></fields></table></database>";
        var pool = EaMeta.Parse(meta);
        var db = new EaDb();
        void Table(string name, int recSize, EaField[] fields, params Dictionary<string, object>[] rows)
        {
            // The header's field count sits in HdrRest, which the writer keeps as it is.
            var t = new EaTable { Short = pool[name].Short, RecSize = recSize, RecBits = recSize * 8, Fields = fields.ToList() };
            BitConverter.GetBytes(fields.Length).CopyTo(t.HdrRest, 4);
            var r = new EaRows(t, pool[name]) { Rows = rows.ToList() };
            r.Save();
            db.Tables.Add(t);
            db.Order.Add(t.Short);
        }
        EaField Int(string shortName, int bit, int bits) => new EaField { Type = 3, Short = shortName, Bit = bit, Bits = bits };
        Table("formations", 22, [Int("fmid", 0, 16), Int("tmid", 16, 32), new EaField { Type = 0, Short = "fmnm", Bit = 48, Bits = 128 }],
            new Dictionary<string, object> { ["formationid"] = 1L, ["teamid"] = 10L, ["formationname"] = "4-4-2" },
            new Dictionary<string, object> { ["formationid"] = 2L, ["teamid"] = 11L, ["formationname"] = "4-3-3" });
        Table("default_mentalities", 8, [Int("mtid", 0, 16), Int("sfid", 16, 16), Int("tmid", 32, 32)],
            new Dictionary<string, object> { ["mentalityid"] = 1L, ["sourceformationid"] = 1L, ["teamid"] = 10L });
        File.WriteAllBytes(Path.Combine(work, "fifa_ng_db.db"), db.Build());
        File.WriteAllText(Path.Combine(work, "fifa_ng_db-meta.xml"), meta);

        Assert.Equal(0, DbBundleIdsTest.Run(Path.Combine(work, "fifa_ng_db.db"), Path.Combine(work, "fifa_ng_db-meta.xml")));
    }
}
