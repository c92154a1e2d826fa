/*
 * Runs a console self-test inside an empty work folder. It first checks how file names map to
 * kinds and the launcher version gate. It then builds a fake mod-manager folder and game, and runs
 * a sequence of installs of staged releases through Launcher: first install, update, a hand-added
 * test build, parts switched off, and a swapped-in catalog. Each step reads the resulting enabled
 * list, the load order and the Mods folder. Check prints PASS or FAIL and counts failures, and log
 * keeps the report of the latest install for printing on failure. Finally it exercises
 * LuaScripts.FromMods and returns 0, 1, or 2 for a folder that is not empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace IxdeTor
{
    /// <summary>A league's mods next to the community's release: telling its files apart, putting a release's file into
    /// FIFA Mod Manager's Mods, ordering them with the community's files, and switching them off.</summary>
    internal static class LeaguePartsTest
    {
        /// <summary>
        /// Counted by Check and read at the end for the summary and exit code. It is not reset
        /// inside Run.
        /// </summary>
        static int failed;
        static void Check(bool ok, string what) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (!ok) failed++; }
        /// <summary>
        /// Holds each report line as "&lt;level&gt; &lt;text&gt;". Install clears it, so the checks
        /// after an install only see that install's report.
        /// </summary>
        static readonly List<string> log = new List<string>();
        static void Report(Level level, string text) => log.Add(level + " " + text);

        // A staged release with the named files, each wanted as the caller says.
        internal static Release StagedRelease(Func<string, bool> wanted, params string[] names)
        {
            // An empty Version and CanView are set on the staged release the installs below
            // consume.
            var r = new Release { PostId = "zendetia", Version = "", Title = "Lowlands Mod Team", CanView = true };
            foreach (var n in names)
            {
                // Each file sits in the release's staging folder under "1_FIFA Mod Manager". A
                // file already there from an earlier call is reused, so the staged files from the
                // same names persist across installs.
                var path = Path.Combine(Launcher.Staged(r), "1_FIFA Mod Manager", n);
                if (!File.Exists(path)) AllOffTest.FakeMod(path, "FC27");
                var f = new ReleaseFile { Name = n, Size = new FileInfo(path).Length };
                // The lambda captures this iteration's n, because a foreach variable is fresh per
                // iteration, so each file asks wanted about its own name.
                f.WantedBy = () => wanted(n);
                r.Files.Add(f);
            }
            return r;
        }

        public static int Run(string work)
        {
            // Refuses a folder with anything in it and returns 2, since the test creates and
            // deletes files there.
            if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any()) { Console.WriteLine("ERROR: give an empty (or new) folder: " + work); return 2; }
            work = Path.GetFullPath(work);
            var data = Path.Combine(work, "data");
            // Set before any Launcher or Setup object is made below; the data folder is created
            // right after.
            Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", data);
            Environment.SetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY", "1");
            Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", "http://127.0.0.1:9");
            Directory.CreateDirectory(data);
            // Dutch, because a later check searches the install report for the Dutch word
            // "blijft".
            BrinemexOptions.Language = "nl";

            Check(Setup.BrinemexKindOf("TweedeDivisie27-data-0.1.fifamod") == "tweededata" && Setup.BrinemexKindOf("TweedeDivisie27-assets-0.1.fifamod") == "tweedeassets", "a league's release: its own kind (tweededata, tweedeassets)");
            Check(Setup.BrinemexKindOf("BRINEMEX27-data-1.5.fifamod") == "data", "the BRINEMEX's data keeps kind data");
            // A test build has no release kind, yet KindPrefixOf still yields the part's kind,
            // tweededata.
            Check(Setup.BrinemexKindOf("TweedeDivisie27-data-test12.fifamod") == null && Setup.KindPrefixOf("TweedeDivisie27-data-test12.fifamod") == "tweededata", "a league's test build: no release kind, the part's kind as a stand-in");
            Check(!Setup.IsBrinemexData("TweedeDivisie27-data-0.1.fifamod") && !Setup.IsBrinemexData("TweedeDivisie27-data-test12.fifamod")
                && Setup.IsBrinemexData("BRINEMEX27-data-1.5.fifamod"), "a league's data is not the BRINEMEX's data");
            Check(new ReleaseFile { Name = "TweedeDivisie27-data-0.1.fifamod" }.Kind == "tweededata"
                && new ReleaseFile { Name = "BRINEMEX27-data-1.5.fifamod" }.Kind == "data", "ReleaseFile.Kind");
            Check(Env.IsOurMod("TweedeDivisie27-data-0.1.fifamod") && Env.IsOurMod("TweedeDivisie27-data-test12.fifamod")
                && Env.IsOurMod("BRINEMEX27-data-1.5.fifamod") && !Env.IsOurMod("MijnEigenMod.fifamod"), "IsOurMod: the BRINEMEX's and a league's, not the player's own");

            // needs.launcher, derived from the running build.
            var av = typeof(Catalog).Assembly.GetName().Version;
            // With an assembly version 4.2.0, cur is "4.2" and next is "4.2.1". Build is -1 when
            // unset, which Math.Max turns into 0, giving a next of "4.2.1" as well.
            string cur = $"{av.Major}.{av.Minor}", next = $"{av.Major}.{av.Minor}.{Math.Max(av.Build, 0) + 1}";
            Check(!Catalog.LauncherTooOld(cur) && !Catalog.LauncherTooOld("4.0.0") && !Catalog.LauncherTooOld("3.2")
                && Catalog.LauncherTooOld(next) && Catalog.LauncherTooOld($"{av.Major + 1}"),
                $"needs.launcher: this launcher ({av.ToString(3)}) is new enough for {cur}, 4.0.0 and 3.2, not for {next} or {av.Major + 1}");

            // Only TweedeDivisie27 is in the league table, so Eredivisie27 is rejected.
            Check(Setup.BrinemexKindOf("Eredivisie27-data-0.1.fifamod") == null && !Env.IsOurMod("Eredivisie27-data-0.1.fifamod"),
                "another prefix is not ours");

            // FIFA Mod Manager setup: Mods, the game, one settings file.
            var mgr = Path.Combine(work, "FMM");
            var game = Path.Combine(work, "Game");
            var fmmMods = Path.Combine(mgr, "Mods", "FC27");
            Directory.CreateDirectory(fmmMods);
            Directory.CreateDirectory(game);
            File.WriteAllBytes(Path.Combine(game, "FC27.exe"), new byte[0]);
            // The player's own mod is written and configured before any install, so the checks can
            // show it survives untouched.
            AllOffTest.FakeMod(Path.Combine(fmmMods, "MijnEigenMod.fifamod"), "FC27");   // the player's own, until now the only mod here
            AllOffTest.WriteFmmConfig(mgr, new[] { "MijnEigenMod.fifamod" });

            var launcher = new Launcher { IgnoreRunning = true };
            launcher.Settings.FmmDir = mgr; launcher.Settings.GameExe = Path.Combine(game, "FC27.exe");
            // Both LE folders are cleared so only the mod-manager folder is in play.
            launcher.Settings.LeDataDir = null; launcher.Settings.LeDir = null;

            // Reassigned after each install or switch; Ticked always reads the latest value.
            HashSet<string> on = null;
            // Blocks on the async install with a no-op progress callback and no cancellation, and
            // returns its success flag.
            bool Install(Release r)
            {
                log.Clear();
                return launcher.Install(r, Report, (a, b) => { }, CancellationToken.None, null).GetAwaiter().GetResult();
            }
            HashSet<string> Enabled() => Setup.Enabled(Env.Detect(launcher.Settings, null));
            List<string> OrderOfMods() => Setup.GetActiveModPaths(Env.Detect(launcher.Settings, null)).Select(Path.GetFileName).ToList();
            bool InFmm(string n) => File.Exists(Path.Combine(fmmMods, n));
            // Ticked needs both the enabled entry and the file in Mods, since either can be left
            // behind without the other.
            bool Ticked(string n) => on.Contains(n) && InFmm(n);

            bool installed = Install(StagedRelease(n => true, "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            on = Enabled();
            Check(installed && !log.Any(l => l.StartsWith("Error")), "install with the league's parts: no error");
            Check(new[] { "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod" }.All(Ticked), "the BRINEMEX's and the league's files are in FIFA Mod Manager, ticked");
            Check(on.Contains("MijnEigenMod.fifamod"), "the player's own mod stays ticked");
            // The league's data comes before its assets, matching OrderKey's "0data"/"1assets"
            // split.
            Check(string.Join(" | ", OrderOfMods()) == string.Join(" | ", new[] { "MijnEigenMod.fifamod", "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod" }),
                "order: the player's own, the BRINEMEX's parts, the league's data and assets: " + string.Join(" | ", OrderOfMods()));
            // Item4 of the configured-mod entry must be false for the league's file.
            Check(!Setup.GetConfiguredMods(Env.Detect(launcher.Settings, null)).First(m => m.Item1 == "TweedeDivisie27-data-0.1.fifamod").Item4, "the league's release is not a mod of the player's own");

            // An update to the league's data: the new release's file comes in, the superseded one goes.
            installed = Install(StagedRelease(n => true, "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            on = Enabled();
            Check(installed && on.Contains("TweedeDivisie27-data-0.2.fifamod") && InFmm("TweedeDivisie27-data-0.2.fifamod"),
                "update: the league's data 0.2 is in, ticked");
            // Files in the same league and kind share one slot, so the new version has to push the
            // old one out of both the list and Mods.
            Check(!on.Contains("TweedeDivisie27-data-0.1.fifamod") && !InFmm("TweedeDivisie27-data-0.1.fifamod"), "update: 0.1 is out of the list and out of Mods (two would add the league twice)");
            Check(on.Contains("BRINEMEX27-data-1.5.fifamod") && on.Contains("TweedeDivisie27-assets-0.1.fifamod") && on.Contains("MijnEigenMod.fifamod"), "update: the others stay");
            Check(string.Join(" | ", OrderOfMods()) == string.Join(" | ", new[] { "MijnEigenMod.fifamod", "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod" }), "update: same order: " + string.Join(" | ", OrderOfMods()));

            // A test build of the league's data the user adds by hand: it takes the place of the release (same league and kind).
            AllOffTest.FakeMod(Path.Combine(work, "own", "TweedeDivisie27-data-test12.fifamod"), "FC27");
            log.Clear();
            // Added the way a player's own mod is added, through Setup rather than an install.
            new Setup(Env.Detect(launcher.Settings, null), Report) { IgnoreRunning = true }.AddCustomMods(new[] { Path.Combine(work, "own", "TweedeDivisie27-data-test12.fifamod") });
            on = Enabled();
            // test12 and 0.2 share league and kind, so adding the test build turns the release
            // off.
            Check(on.Contains("TweedeDivisie27-data-test12.fifamod") && !on.Contains("TweedeDivisie27-data-0.2.fifamod"), "a test build of the league's data replaces the release in the list (same league and kind)");

            // The league's parts off.
            installed = Install(StagedRelease(n => !n.StartsWith("TweedeDivisie27"), "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            on = Enabled();
            Check(installed && !on.Contains("TweedeDivisie27-data-0.2.fifamod") && !on.Contains("TweedeDivisie27-assets-0.1.fifamod") && !InFmm("TweedeDivisie27-data-0.2.fifamod") && !InFmm("TweedeDivisie27-assets-0.1.fifamod"), "the league's parts off: its release files are out");
            // A hand-added build is not a release file, so switching the league off leaves it in
            // place.
            Check(on.Contains("TweedeDivisie27-data-test12.fifamod") && InFmm("TweedeDivisie27-data-test12.fifamod"), "the league's parts off: the player's own test build stays, ticked");
            Check(on.Contains("BRINEMEX27-data-1.5.fifamod") && on.Contains("BRINEMEX27-assets-1.4.fifamod") && on.Contains("MijnEigenMod.fifamod"), "the league's parts off: the BRINEMEX and the player's own mod stay");

            // A league's test build without its mark still stands in for the release.
            try { File.Delete(Path.Combine(Backend.AppData, "overrides.json")); } catch (Exception) { }
            // A catalog whose only part, tweededata, lists 0.2 as its file. It is set as current
            // just for the next install and restored right after, so later checks see the previous
            // catalog.
            var catalog = new Catalog();
            var group = new PartGroup { Id = "tweede" };
            var part = new Part { Id = "tweededata", Group = "tweede" };
            part.Versions.Add(new PartVersion { Version = "0.2", CanHave = true, File = new ReleaseFile { Name = "TweedeDivisie27-data-0.2.fifamod" } });
            group.Parts.Add(part);
            catalog.Groups.Add(group);
            var previous = Catalog.Current;
            Catalog.Current = catalog;
            // Every file is wanted here, yet test12 must keep 0.2 out.
            installed = Install(StagedRelease(n => true, "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            Catalog.Current = previous;
            on = Enabled();
            Check(installed && on.Contains("TweedeDivisie27-data-test12.fifamod") && !on.Contains("TweedeDivisie27-data-0.2.fifamod") && !InFmm("TweedeDivisie27-data-0.2.fifamod"),
                "a league's test build without a mark still stands in for its release: the release is not installed beside it");
            // "blijft" is the Dutch report line saying the player's own build stays.
            Check(log.Any(l => l.Contains("TweedeDivisie27-data-test12.fifamod") && l.Contains("blijft")), "the report says the own test build stays");
            // Switching the BRINEMEX's data off must also take test12 off, since a league's mod
            // requires data.
            Check(Setup.SetModEnabled(Env.Detect(launcher.Settings, null), "BRINEMEX27-data-1.5.fifamod", false).Item1 && !Enabled().Contains("TweedeDivisie27-data-test12.fifamod"), "the BRINEMEX's data off: the league's mod goes off with it");

            // The mods' scripts: brinemex_* under its own name, the others as FET_<name>, a path stays inside.
            var autorun = Path.Combine(work, "autorun");
            var lines = new List<string>();
            // UTF-8 without a byte-order mark, so the bytes are just the text.
            var script = new UTF8Encoding(false).GetBytes("-- brinemex_stadion_927");
            // Four scripts. A brinemex_ name keeps its name, and a name already starting with FET_
            // stays as it is. Other names become FET_<name>. The name with a path ends up as
            // FET_brinemex_escape.lua inside autorun, not beside the work folder.
            LuaScripts.FromMods(new[] { (Mod: "BRINEMEX27-goffert-test5", Name: "brinemex_stadion_927.lua", Bytes: script),
                (Mod: "SomeMod", Name: "FET_thing.lua", Bytes: script),
                (Mod: "SomeMod", Name: "../brinemex_escape.lua", Bytes: script),
                (Mod: "SomeMod", Name: "other.lua", Bytes: script) }, lines.Add, autorun, false);
            // Sorted without case so the joined string can be compared exactly.
            var got = Directory.GetFiles(autorun).Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            Check(string.Join(",", got) == "brinemex_stadion_927.lua,FET_brinemex_escape.lua,FET_other.lua,FET_thing.lua" && !File.Exists(Path.Combine(work, "brinemex_escape.lua")), "a mod's brinemex_*.lua goes into the runtime's autorun under its name, its other scripts as FET_<name>, a path stays inside: " + string.Join(",", got));
            Check(lines.Count(l => l.Contains("brinemex_stadion_927.lua")) == 1 && lines.Any(l => l.Contains("brinemex_stadion_927.lua") && l.Contains("BRINEMEX27-goffert-test5")), "the report names the script and its mod");
            lines.Clear();
            // The same brinemex_ script with the same bytes again, and no other mod's scripts. It must
            // not be reported again, and the earlier FET_ files must be removed.
            LuaScripts.FromMods(new[] { (Mod: "BRINEMEX27-goffert-test5", Name: "brinemex_stadion_927.lua", Bytes: script) }, lines.Add, autorun, false);
            Check(!lines.Any(l => l.Contains("brinemex_stadion_927.lua")) && Directory.GetFiles(autorun, "FET_*.lua").Length == 0, "the same script again: not written again; the FET_ scripts of a mod that is off go out");
            // An empty input must still leave the brinemex_ script in autorun.
            LuaScripts.FromMods(new (string, string, byte[])[0], lines.Add, autorun, false);
            Check(File.Exists(Path.Combine(autorun, "brinemex_stadion_927.lua")), "the mod off (no script in the build): the script stays (it takes the club back)");

            Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " FAILED");
            // The last install's report is printed only when something failed.
            if (failed > 0) foreach (var l in log) Console.WriteLine("  log: " + l);
            return failed == 0 ? 0 : 1;
        }
    }
}
