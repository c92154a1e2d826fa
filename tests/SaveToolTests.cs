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

    // An engine holding these competition objects (id, kind, parent, name).
    static Fce Tree(params (int Id, int Kind, int Parent, string Name)[] objects)
    {
        var engine = new Fce(SaveFile.Engine());
        for (int i = 0; i < objects.Length; i++)
            engine.T["COMPOBJECTS"][i] = engine.Pack("COMPOBJECTS", 0, objects[i].Id, objects[i].Kind, objects[i].Parent,
                System.Text.Encoding.ASCII.GetBytes(objects[i].Name), new byte[0], 1);
        return engine;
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

    // Only the save's own objects change: LOST, whose owner is not in the save, keeps its labels.
    [Fact]
    public void SaveLabelsGivesTheSavesOwnLeagueTodaysLabels()
    {
        var engine = Tree((1, 0, -1, "WORLD"), (3, 3, 1, "NED1"), (4, 3, 99, "LOST"));
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var compdata = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(save)!, "compdata")).FullName;
        File.WriteAllText(Path.Combine(compdata, "compobj.txt"), "1,0,WORLD,World,-1\n3,3,NED1,Eredivisie,1\n4,3,LOST,Lost,1\n");
        File.WriteAllText(Path.Combine(compdata, "settings.txt"), "3,info_label_slot_champ,1\n4,info_label_slot_champ,1\n");
        var log = new List<string>();

        Assert.Equal(0, SaveLabels.Cli(["--save-labels", save, "--compdata", compdata, "--out", save + ".out"], log.Add));

        Assert.Contains("Career20261231 \"My career\": 1 object(s) with other labels", log);
        Assert.Contains("written " + save + ".out, read back: the same labels as today's", log);
        var settings = new CareerSave(File.ReadAllBytes(save + ".out")).Fce().Rows("SETTINGS").Select(r => (Fce.L(r[0]), Fce.L(r[1]), Fce.L(r[2])));
        Assert.Equal([(3L, 50L, 1L)], settings);
        // The folder left out after the last option is wrong use, said as such.
        Assert.Equal(2, SaveLabels.Cli(["--save-labels", save, "--compdata"], log.Add));
        Assert.StartsWith("--save-labels <save>", log[^1]);
    }

    // A league mod as a folder of compdata files: NED1 (object 3) under the save's WORLD.
    static string League(string work, string settings)
    {
        var compdata = Directory.CreateDirectory(Path.Combine(work, "NED1", "compdata")).FullName;
        File.WriteAllText(Path.Combine(compdata, "compobj.txt"), "1,0,WORLD,World,-1\n3,3,NED1,Eredivisie,1\n4,5,G1,Group,3\n");
        File.WriteAllText(Path.Combine(compdata, "compids.txt"), "3\n");
        File.WriteAllText(Path.Combine(compdata, "settings.txt"), settings);
        return Path.GetDirectoryName(compdata)!;
    }

    // Play completes a save with a league mod (SaveLimits.Fill's call); the labels tool then finds
    // the league's own settings as its writers write them, and changes its labels only.
    [Fact]
    public void SaveLabelsTakesALeagueThatTheSaveAddPutIn()
    {
        var save = Save("My career", ("fcem", Tree((1, 0, -1, "WORLD")).Build()), ("dbsg", []));
        var work = Path.GetDirectoryName(save)!;
        var mod = SaveAddLeague.ReadAny(League(work, "3,match_matchimportance,5\n3,info_label_slot_champ,1\n"), null);
        var added = SaveAddLeague.Run(File.ReadAllBytes(save), [mod], (m, o) => false, [], null, "My career + NED1", true, [], true);
        File.WriteAllBytes(save, added.Save);
        var today = Directory.CreateDirectory(Path.Combine(work, "today")).FullName;
        File.WriteAllText(Path.Combine(today, "compobj.txt"), "1,0,WORLD,World,-1\n3,3,NED1,Eredivisie,1\n");
        File.WriteAllText(Path.Combine(today, "settings.txt"), "3,match_matchimportance,5\n3,info_label_slot_champ,2\n");
        var log = new List<string>();

        Assert.Equal(0, SaveLabels.Cli(["--save-labels", save, "--compdata", today, "--out", save + ".out"], log.Add));

        Assert.Contains("written " + save + ".out, read back: the same labels as today's", log);
    }

    // A league whose matches stand in the save's fixtures (a fixture between two of its group's
    // places) is not taken out, and the save-remove self-check says why.
    [Fact]
    public void RemovingALeagueIsRefusedWhileTheFixturesHoldItsMatches()
    {
        var engine = Tree((1, 0, -1, "WORLD"), (3, 3, 1, "NED1"), (4, 5, 3, "G1"));
        foreach (var place in new[] { 0, 1 })
            engine.T["STANDINGS"][place] = engine.Pack("STANDINGS", place, 4, 500 + place, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 255);
        engine.T["FIXTURES"][0] = engine.Pack("FIXTURES", 0, 3, 0, 20270101, 0, 0, 0, 0, 1, 0, 0, 0, 255);
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var mod = League(Path.GetDirectoryName(save)!, "");
        var log = new List<string>();

        Assert.Equal(0, SaveAddLeagueTest.RunRemove(["--test-save-remove-league", "--mod", mod, save], log.Add));

        Assert.Contains("      \"My career\": geweigerd (Playing): the fixtures have matches of NED1", log);
    }

    [Fact]
    public void SavePlacesSwapsAGroupOutsideItsCompetitionWithTheDrawGroup()
    {
        // NED1's league group 14 holds places 0-1 and its draw group 12 places 2-3; group 21, of
        // NED1's league stage but numbered after the next competition, holds places 40-41.
        var engine = Tree((1, 0, -1, "WORLD"), (10, 3, 1, "NED1"), (11, 4, 10, "DRAW"), (12, 5, 11, "G1"),
            (13, 4, 10, "LEAGUE"), (14, 5, 13, "G1"), (20, 3, 1, "NED2"), (21, 5, 13, "G2"));
        engine.T["SETTINGS"][0] = engine.Pack("SETTINGS", 11, Fce.SettingIds["match_stagetype"], 4, 255);
        foreach (var (place, group) in new[] { (0, 14), (1, 14), (2, 12), (3, 12), (40, 21), (41, 21) })
            engine.T["STANDINGS"][place] = engine.Pack("STANDINGS", place, group, 100 + place, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1);
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var log = new List<string>();

        Assert.Equal(0, SavePlaces.Cli(["--save-places", save, "--out", save + ".out"], log.Add));

        Assert.Contains("  NED1: NED1/LEAGUE/G2 (places 40-41) <-> NED1/DRAW/G1 (2-3)", log);
        Assert.Contains("written " + save + ".out, read back: nothing left to swap", log);
        var standings = new CareerSave(File.ReadAllBytes(save + ".out")).Fce().Rows("STANDINGS").ToDictionary(r => Fce.L(r[0]), r => (Fce.L(r[1]), Fce.L(r[2])));
        Assert.Equal((21L, 140L), standings[2]);
        Assert.Equal((12L, 103L), standings[41]);
    }

    [Fact]
    public void SaveOwnPlacesFillsACupsTableFromTheLeagueThatFeedsIt()
    {
        // The cup's table script asks for 2 places; its table has none, and the league's first two
        // clubs advance into it.
        var engine = Tree((1, 0, -1, "WORLD"), (10, 3, 1, "NED1"), (20, 3, 1, "CUP"), (21, 4, 20, "FINAL"), (22, 5, 21, "G1"));
        engine.T["SCRIPTFUNCS"][0] = engine.Pack("SCRIPTFUNCS", 0, SaveOwnPlaces.UpdateTable, 20, 0, 0, 2, 1);
        engine.T["COMPTEAMS"][0] = engine.Pack("COMPTEAMS", 10, 0, 501, 255);
        engine.T["COMPTEAMS"][1] = engine.Pack("COMPTEAMS", 10, 1, 502, 255);
        engine.T["ADVANCEMENT"][0] = engine.Pack("ADVANCEMENT", 10, 22, 1, 0, 1);
        engine.T["ADVANCEMENT"][1] = engine.Pack("ADVANCEMENT", 10, 22, 2, 0, 1);
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var log = new List<string>();

        Assert.Equal(0, SaveOwnPlaces.Cli(["--save-own-places", save, "--out", save + ".out"], log.Add));

        Assert.Contains("  CUP (20): 0 -> 2 places [501 502]", log);
        Assert.Contains("written " + save + ".out, read back: no gaps", log);
        var teams = new CareerSave(File.ReadAllBytes(save + ".out")).Fce().Rows("COMPTEAMS").Select(r => (Fce.L(r[0]), Fce.L(r[1]), Fce.L(r[2])));
        Assert.Equal([(10L, 0L, 501L), (10L, 1L, 502L), (20L, 0L, 501L), (20L, 1L, 502L)], teams);
    }

    // Play's first step: the career saves that today's competitions (NED1 alone here) no longer
    // load with the launcher's limits are offered, and the one chosen is converted in place with a
    // backup, gaining the COMPAVGS row it lacked; a damaged save is reported, not offered. The
    // saves then get the labels the last build stored for today's competitions.
    [Fact]
    public void PlayFitsTheChosenSavesToTodaysLimits()
    {
        var (work, launcher) = GameFolder.Make();
        var engine = Tree((1, 0, -1, "WORLD"), (10, 3, 1, "NED1"));
        engine.T["STAGEADVANCE"][0] = engine.Pack("STAGEADVANCE", 10, 0, 0, 0, 0, 0, 1);
        var saves = Directory.CreateDirectory(Path.Combine(work, "saves")).FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", saves);
        File.WriteAllBytes(Path.Combine(saves, "CmMgrC20261231"), SaveFile.Make("My career", ("fcem", engine.Build()), ("dbsg", [])));
        File.WriteAllBytes(Path.Combine(saves, "CmMgrC20261230"), new byte[4096]);
        Directory.CreateDirectory(Backend.AppData);
        File.WriteAllText(LegacyMergeLimits.IdsPath, "10\n");
        File.WriteAllText(LegacyMergeLimits.CodesPath, "NED1\n");
        SaveLabels.Write(new() { ["compobj"] = "1,0,WORLD,World,-1\n10,3,NED1,Eredivisie,1\n"u8.ToArray(), ["settings"] = "10,info_label_slot_champ,1\n"u8.ToArray() }, SaveLabels.FilePath);
        var offered = new List<string>();
        launcher.AskSaves = (list, want) => { offered.AddRange(list.Select(c => c.Name)); return list.Select(c => c.Path).ToHashSet(); };
        var said = new List<(Level, string)>();

        launcher.FitSaves(launcher.Env(), (level, text) => said.Add((level, text)));

        Assert.Equal(["CmMgrC20261231"], offered);
        Assert.Contains(said, m => m.Item1 == Level.Info && m.Item2.Contains("CmMgrC20261230"));
        Assert.Contains(said, m => m.Item1 == Level.Ok && m.Item2.Contains("\"My career\""));
        var info = SaveLimits.InfoOf(new CareerSave(File.ReadAllBytes(Path.Combine(saves, "CmMgrC20261231"))).Fce());
        Assert.Empty(info.Limits.Differ(SaveLimits.Current()));
        Assert.Empty(info.MissingAvgs);
        Assert.Contains(new CareerSave(File.ReadAllBytes(Path.Combine(saves, "CmMgrC20261231"))).Fce().Rows("SETTINGS"), r => Fce.L(r[0]) == 10 && Fce.L(r[1]) == 50);
        Assert.Single(Directory.GetFiles(SaveLimits.BackupFolder, "CmMgrC20261231_45_45_*"));
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", null);
    }

    // A .fifamod for the game whose legacy files are these, each a stored Frostbite block.
    static void LegacyMod(string path, params (string Name, string Text)[] files)
    {
        var payloads = files.Select(f => OodleX.OodleCompression.CompressFrostbiteStream(System.Text.Encoding.UTF8.GetBytes(f.Text))).ToList();
        var head = new MemoryStream();
        var w = new BigEndianWriter(head, true);
        void Text(string t) { var b = System.Text.Encoding.UTF8.GetBytes(t); w.Write7BitEncodedInt(b.Length); w.WriteBytes(b); }
        w.WriteBytes("FETM"u8.ToArray());
        w.WriteByte(1);
        Text(Env.Game);
        w.WriteEmpty(3 + 1 + 1 + 2 + 4 + 8 + 4 + 2);                 // head, title to description, eight strings, four empty lists, two for version 1
        long dataOffset = head.Position;
        w.WriteEmpty(4 + 3 * 3);                                        // the data offset, no added bundles, ebx or res
        w.WriteBytes(BitConverter.GetBytes(files.Length), 0, 3);
        for (int i = 0, at = 0; i < files.Length; at += payloads[i].Length, i++)
        {
            w.WriteGuidLE(Guid.NewGuid());
            w.WriteEmpty(20);
            w.WriteUInt16LE(0x02);                                      // a legacy file
            w.Write7BitEncodedInt(at);
            w.Write7BitEncodedInt(payloads[i].Length);
            w.WriteUInt64LE(0);
            Text(files[i].Name);
        }
        w.WriteEmpty(2);                                                // no collectors, no hashes
        BitConverter.GetBytes((uint)head.Length).CopyTo(head.GetBuffer(), dataOffset);
        foreach (var p in payloads) w.WriteBytes(p);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, head.ToArray());
    }

    // Play with a league's mod off: a career save that holds the league (NEW1 beside today's NED1)
    // is offered to have it taken out, its mod read from the release's staging folder, which is
    // the only file left of a switched-off part. The league leaves as a new save; the old one stays.
    [Fact]
    public void PlayTakesALeagueThatIsOffOutOfAChosenSaveAsANewSave()
    {
        var (work, launcher) = GameFolder.Make();
        var engine = Tree((1, 0, -1, "WORLD"), (10, 3, 1, "NED1"), (2, 3, 1, "NEW1"));
        engine.T["STAGEADVANCE"][0] = engine.Pack("STAGEADVANCE", 10, 0, 0, 0, 0, 0, 1);
        engine.T["STAGEADVANCE"][1] = engine.Pack("STAGEADVANCE", 2, 0, 0, 0, 0, 0, 1);
        var saves = Directory.CreateDirectory(Path.Combine(work, "saves")).FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", saves);
        var old = Path.Combine(saves, "CmMgrC20261231");
        File.WriteAllBytes(old, SaveFile.Make("My career", ("fcem", engine.Build()), ("dbsg", [])));
        Directory.CreateDirectory(Backend.AppData);
        File.WriteAllText(LegacyMergeLimits.IdsPath, "10\n");
        File.WriteAllText(LegacyMergeLimits.CodesPath, "NED1\n");
        var release = new Release { PostId = "tweede", Version = "0.1" };
        LegacyMod(Path.Combine(Launcher.Staged(release), Env.ModsFolder, "TweedeDivisie27-data-0.1.fifamod"),
            (LegacyMerge.CompdataDir + "compobj.txt", "1,0,WORLD,World,-1\n2,3,NEW1,New league,1\n"), (LegacyMerge.CompdataDir + "compids.txt", "2\n"));
        var offered = new List<SaveLimits.Candidate>();
        launcher.AskSaves = (list, want) => { offered.AddRange(list); return list.Select(c => c.Path).ToHashSet(); };
        var said = new List<(Level, string)>();

        launcher.FitSaves(launcher.Env(), (level, text) => said.Add((level, text)));

        var offer = Assert.Single(offered);
        Assert.True(offer.CanStrip);
        Assert.Equal(["Tweede Divisie"], offer.Removes);
        Assert.Contains(said, m => m.Item1 == Level.Ok && m.Item2.Contains("Tweede Divisie"));
        var made = new CareerSave(File.ReadAllBytes(Assert.Single(Directory.GetFiles(saves, "CmMgrC*"), f => f != old)));
        var codes = made.Fce().Objects().Values.Select(o => o.Item3);
        Assert.Contains("NED1", codes);
        Assert.DoesNotContain("NEW1", codes);
        Assert.Contains("NEW1", new CareerSave(File.ReadAllBytes(old)).Fce().Objects().Values.Select(o => o.Item3));
        Environment.SetEnvironmentVariable("BRINEMEX_SAVES_DIR", null);
    }

    // A save whose bytes no longer match its CRC is refused; a conversion that needs more room than
    // the save's data has left, or that would cut a table below a row in use, writes nothing.
    [Fact]
    public void SaveLimitsRefusesADamagedSaveAndOneWithoutRoom()
    {
        var engine = new Fce(SaveFile.Engine());
        engine.T["COMPAVGS"][10] = engine.Pack("COMPAVGS", 7, new byte[5], 255);
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var bytes = File.ReadAllBytes(save);
        var log = new List<string>();

        var cut = Assert.Throws<InvalidDataException>(() => SaveLimits.Cli(["--save-limits", save, "--to", "5,45", "--out", save + ".out"], log.Add));
        Assert.StartsWith("COMPAVGS: row 10 in use", cut.Message);
        var full = Assert.Throws<InvalidDataException>(() => SaveLimits.Cli(["--save-limits", save, "--to", "60,90000", "--out", save + ".out"], log.Add));
        Assert.Equal("no room left in the save's data", full.Message);
        Assert.False(File.Exists(save + ".out"));
        bytes[^10] ^= 1;
        File.WriteAllBytes(save, bytes);
        var said = new StringWriter();
        var console = Console.Out;
        Console.SetOut(said);
        try { Assert.Equal(1, Program.Main(["--save-limits", save])); }
        finally { Console.SetOut(console); }
        Assert.Contains("CRC32 of the save does not match", said.ToString());
    }

    // The crests tool names each save's club (its first active team); the crest itself is a
    // picture that only the window's WPF can decode, and with no mod or game holding one it says so.
    [Fact]
    public void SaveCrestsNamesTheSavesClub()
    {
        var engine = new Fce(SaveFile.Engine());
        engine.T["ACTIVETEAMS"][0] = engine.Pack("ACTIVETEAMS", 0, 245, 1);
        var save = Save("My career", ("fcem", engine.Build()), ("dbsg", []));
        var log = new List<string>();

        Assert.Equal(0, SaveCrests.Cli(["--save-crests", save], log.Add));

        Assert.Contains(log, l => l.StartsWith("Career20261231 \"My career\": "));
        Assert.Contains("Career20261231: club 245, crest not found", log);
    }

    [Fact]
    public void ToolsRefuseAFileThatIsNoCareerSave()
    {
        var save = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Career20261231");
        File.WriteAllBytes(save, new byte[64]);
        var log = new List<string>();

        Assert.Throws<InvalidDataException>(() => SaveLimits.Cli(["--save-limits", save], log.Add));
        Assert.Equal(0, SaveCrests.Cli(["--save-crests", save], log.Add));
        Assert.Contains(save + ": not an FC career save", log);
        Assert.Equal(new byte[64], File.ReadAllBytes(save));
    }
}
