/*
 * Runs a scripted self-test in an empty work folder. It builds a fake FIFA Mod Manager folder with
 * a config and a game folder, and injects a catalogue of six parts. It then walks scenarios in a
 * fixed order, because each one builds on the files and config entries the last one left. A
 * scenario edits the config through Entry, then reads the outcome through the lambdas in Run:
 * Install, Enabled, Order and Changes. Each outcome goes through Check. The static log and failed
 * counter are shared by all of this, and failed decides Run's exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IxdeTor
{
    /// <summary>
    /// Checks for own test builds of a part. An own test build is a mod in the FIFA Mod Manager Mods folder that is named
    /// after the part's file. It stands in for the part while its release is off and stays on top of it while both are on.
    /// It keeps its place through "Bijwerken".
    /// Run it with an empty (or new) folder.
    /// </summary>
    internal static class OwnPartFileTest
    {
        /// <summary>
        /// Holds the lines passed to Report. Install and the AddCustomMods step clear it first, so
        /// checks on it see only the latest run. It is printed only when a check failed.
        /// </summary>
        private static readonly List<string> log = new List<string>();
        /// <summary>
        /// Counts FAIL checks; Run returns 0 only when it is still zero at the end.
        /// </summary>
        private static int failed;

        /// <summary>
        /// Prints one PASS or FAIL line per check and counts the failures; a failure does not stop
        /// the run.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) failed++;
        }

        /// <summary>
        /// Matches the report callback that launcher.Install and Setup take. The level's name comes
        /// first in each line, which the StartsWith("Error") check after Bijwerken relies on.
        /// </summary>
        private static void Report(Level level, string text) { log.Add(level + " " + text); }

        /// <summary>
        /// A catalogue part with one FIFA Mod Manager file per version, the newest first. An optional part is chosen.
        /// </summary>
        private static Part AddPart(PartGroup g, string id, string title, bool optional, params string[] files)
        {
            // Optional parts are also ticked in Catalog.Choices so the install treats them as
            // chosen.
            var p = new Part { Id = id, Group = g.Id, TitleNl = title, TitleEn = title, Optional = optional };
            // Appends in the given order, so the first file argument ends up at index 0 as the
            // newest version.
            foreach (var f in files) AddVersion(p, f, false);
            g.Parts.Add(p);
            if (optional) Catalog.Choices.SetPart(p, true);
            return p;
        }

        /// <summary>
        /// The version is the text after the last hyphen. For
        /// "BRINEMEX27-commentary-1.0.2.fifamod", v is "BRINEMEX27-commentary-1.0.2" and the
        /// version is "1.0.2". The index is taken on name but applied to v, which works because the
        /// extension holds no hyphen. With newest set, the version goes in front and becomes the
        /// newest; otherwise it is appended.
        /// </summary>
        internal static void AddVersion(Part p, string name, bool newest)
        {
            var v = Path.GetFileNameWithoutExtension(name);
            var pv = new PartVersion
            {
                Version = v.Substring(name.LastIndexOf('-') + 1),
                CanHave = true,
                File = new ReleaseFile { Name = name }
            };
            if (newest) p.Versions.Insert(0, pv);
            else p.Versions.Add(pv);
        }

        /// <summary>
        /// Called before every Install, so versions added later with AddVersion are also staged.
        /// Each file missing from the staged "1_FIFA Mod Manager" folder is created as a fake FC27
        /// mod. Its Size is then taken from the file on disk, so the release matches what is
        /// staged.
        /// </summary>
        private static Release AsRelease(Catalog cat)
        {
            var r = cat.AsRelease();
            foreach (var f in r.Files)
            {
                var staged = Path.Combine(Launcher.Staged(r), "1_FIFA Mod Manager", f.Name);
                if (!File.Exists(staged)) AllOffTest.FakeMod(staged, "FC27");
                f.Size = new FileInfo(staged).Length;
            }
            return r;
        }

        /// <summary>Drops a mod of the player's own into the FIFA Mod Manager Mods folder and enters it in the config.</summary>
        private static void AddOwnMod(string fmm, string fmmMods, string name, bool on = true)
        {
            // The entry is marked Custom, as the player's own mods are, unlike the release entries
            // switched off with custom false.
            AllOffTest.FakeMod(Path.Combine(fmmMods, name), "FC27");
            Entry(fmm, name, on, true);
        }

        /// <summary>
        /// Enters a mod in the FIFA Mod Manager config of the test game's profile.
        /// </summary>
        private static void Entry(string fmm, string name, bool enabled, bool custom)
        {
            var path = Path.Combine(fmm, "FIFA Mod Manager.json");
            var root = (JObject)Json.Parse(File.ReadAllText(path));
            // Walks Profiles, then FC27, then the first profile, then AppliedMods, in the shape
            // WriteFmmConfig wrote. The casts throw if the config has another shape.
            var mods = (List<object>)((JObject)((List<object>)((JObject)root["Profiles"])["FC27"])[0])["AppliedMods"];
            // The lookup ignores case, so an existing entry is updated in place and keeps its
            // place in the load order. Only a name not yet listed is appended at the end.
            var entry = mods.OfType<JObject>().FirstOrDefault(o => string.Equals(o["ModFilePath"] as string, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) mods.Add(entry = new JObject());
            entry["ModFilePath"] = name;
            entry["IsEnabled"] = enabled;
            // Custom is only ever set, never cleared, so passing false for an own mod leaves its
            // mark in place.
            if (custom) entry["Custom"] = true;
            // Rewrites the whole config, so the next Env.Detect sees the change.
            File.WriteAllText(path, Json.Write(root));
        }

        /// <summary>
        /// Returns 0 when all checks pass, 1 when any fail, and 2 without doing anything when the
        /// folder is not empty.
        /// </summary>
        internal static int Run(string work)
        {
            if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any())
            {
                Console.WriteLine("ERROR: give an empty (or new) folder: " + work);
                return 2;
            }
            // Made absolute so every path built from it, and the data folder put in the
            // environment, stays valid whatever the current directory.
            work = Path.GetFullPath(work);
            var data = Path.Combine(work, "data");
            Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", data);
            Environment.SetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY", "1");
            Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", "http://127.0.0.1:9"); // the catalogue is injected below; never the web
            Directory.CreateDirectory(data);
            // Dutch is needed because the checks look for the Dutch report words "blijft" and
            // "vervangt".
            BrinemexOptions.Language = "nl";

            var fmm = Path.Combine(work, "FMM");
            var game = Path.Combine(work, "Game");
            var fmmMods = Path.Combine(fmm, "Mods", "FC27");
            Directory.CreateDirectory(fmmMods);
            Directory.CreateDirectory(game);
            // An empty FC27.exe is enough, since PatchCarrier.With only tests that the file
            // exists.
            File.WriteAllBytes(Path.Combine(game, "FC27.exe"), new byte[0]);
            // A mod of the player's own that no part is named after; later checks expect it to
            // stay ticked and to load before the parts.
            AllOffTest.FakeMod(Path.Combine(fmmMods, "MijnEigenMod.fifamod"), "FC27");
            AllOffTest.WriteFmmConfig(fmm, new[] { "MijnEigenMod.fifamod" });

            var launcher = new Launcher { IgnoreRunning = true };
            launcher.Settings.FmmDir = fmm;
            launcher.Settings.GameExe = Path.Combine(game, "FC27.exe");
            launcher.Settings.LeDataDir = null;
            launcher.Settings.LeDir = null;

            // Two required parts (data, assets) and four optional ones. Commentary has two
            // versions, with 1.0.2 as the newest.
            var cat = new Catalog();
            var group = new PartGroup { Id = "brinemex" };
            cat.Groups.Add(group);

            AddPart(group, "data", "Clubs en selecties", false, "BRINEMEX27-data-2.0.fifamod");
            AddPart(group, "assets", "Tenues", false, "BRINEMEX27-assets-1.0.2.fifamod");
            var commentary = AddPart(group, "commentary", "Commentaar", true, "BRINEMEX27-commentary-1.0.2.fifamod", "BRINEMEX27-commentary-1.0.1.fifamod");
            AddPart(group, "scoreboard", "Scorebord", true, "BRINEMEX27-scoreboard-0.5.fifamod");
            AddPart(group, "chants", "Spreekkoren", true, "BRINEMEX27-chants-1.0.3.fifamod");
            AddPart(group, "kasteel", "Het Kasteel", true, "BRINEMEX27-kasteel-1.5.fifamod");
            Catalog.Current = cat;

            Func<Release> ToRelease = () => AsRelease(cat);
            // Detects again on every call, so each check sees the config and files as they are on
            // disk at that moment.
            Func<Env> Env0 = () => Env.Detect(launcher.Settings, null);
            Func<HashSet<string>> Enabled = () => Setup.Enabled(Env0());
            Func<List<string>> Order = () => Setup.GetActiveModPaths(Env0()).Select(Path.GetFileName).ToList();
            // Runs the install synchronously with a no-op progress callback and returns its
            // success flag.
            Func<bool> Install = () =>
            {
                var r = ToRelease();
                log.Clear();
                return launcher.Install(r, Report, (done, total) => { }, CancellationToken.None).GetAwaiter().GetResult();
            };
            // Gives one "id old>new" item per change, with "-" for a missing side; an empty string
            // means nothing to update. For example, "commentary ->1.0.3" means no version of the
            // part is on and 1.0.3 is offered.
            Func<string> Changes = () => string.Join(", ",
                cat.Changes(Env0()).Select(c => c.Item1.Id + " " + (c.Item2?.Version ?? "-") + ">" + (c.Item3?.Version ?? "-")));
            Func<string, bool> Own = n => File.Exists(Path.Combine(fmmMods, n));
            HashSet<string> on0 = null;
            // Captures on0 as a variable, so it sees the set assigned after the first install.
            // Calling it before that point would throw on null.
            Func<string, bool> Ticked = n => on0.Contains(n) && Own(n);

            // One install: every part's file is in the Mod Manager, ticked, and there is nothing left to update.
            bool ok = Install();
            on0 = Enabled();
            Check(ok && new[]
            {
                "BRINEMEX27-data-2.0.fifamod", "BRINEMEX27-assets-1.0.2.fifamod", "BRINEMEX27-commentary-1.0.2.fifamod",
                "BRINEMEX27-scoreboard-0.5.fifamod", "BRINEMEX27-chants-1.0.3.fifamod", "BRINEMEX27-kasteel-1.5.fifamod"
            }.All(Ticked), "install: every part's file is in FIFA Mod Manager, ticked");
            Check(Changes() == "", "install: nothing left to update: " + Changes());

            // Two own test builds, one named after the part's file, and the release of Commentaar switched off.
            AddOwnMod(fmm, fmmMods, "BRINEMEX27-motson-p1-commentary-en-test1.fifamod", true);
            AddOwnMod(fmm, fmmMods, "BRINEMEX27-commentary-v4-test1.fifamod", true);
            Entry(fmm, "BRINEMEX27-commentary-1.0.2.fifamod", false, false);
            Check(!File.Exists(Path.Combine(data, "overrides.json")), "the test builds have no mark (overrides.json)");
            // The result maps a part id to the file name that stands in for it.
            var stand = cat.OverridesOn(Env0());
            Check(stand.TryGetValue("commentary", out var now) && now == "BRINEMEX27-commentary-v4-test1.fifamod",
                "the own test build named after the part stands in for Commentaar while its release is off: " + (now ?? "-"));
            Check(!stand.Values.Contains("BRINEMEX27-motson-p1-commentary-en-test1.fifamod"),
                "a test build under another name (BRINEMEX27-motson-...) stands in for nothing");
            Check(Changes() == "", "no update offered for Commentaar (was: commentary ->1.0.2): " + Changes());

            // Bijwerken keeps the own test build, leaves the release off and keeps the order the mods go into the game.
            var order0 = string.Join(" | ", Order());
            bool okUpdate = Install();
            var on1 = Enabled();
            Check(okUpdate && !log.Any(l => l.StartsWith("Error")), "Bijwerken: no error");
            Check(on1.Contains("BRINEMEX27-commentary-v4-test1.fifamod") && Own("BRINEMEX27-commentary-v4-test1.fifamod"),
                "Bijwerken: the own test build stays, ticked");
            Check(!on1.Contains("BRINEMEX27-commentary-1.0.2.fifamod"), "Bijwerken: the release of Commentaar is not switched on again (was the bug)");
            Check(on1.Contains("BRINEMEX27-motson-p1-commentary-en-test1.fifamod") && on1.Contains("MijnEigenMod.fifamod"),
                "Bijwerken: the other mods of the player's own stay ticked");
            Check(log.Any(l => l.Contains("BRINEMEX27-commentary-v4-test1.fifamod") && l.Contains("blijft")), "Bijwerken: the report says the own test build stays");
            Check(string.Join(" | ", Order()) == order0, "Bijwerken: the order the mods go into the game is as before: " + string.Join(" | ", Order()) + " (was " + order0 + ")");
            Check(Changes() == "", "after Bijwerken: still nothing to update: " + Changes());

            // A newer release of the part while the own test build stands in for it.
            AddVersion(commentary, "BRINEMEX27-commentary-1.0.3.fifamod", true);
            Check(Changes() == "", "a newer release (1.0.3) of the part: no update offered while the own test build is on: " + Changes());
            bool okNewer = Install();
            var onNewer = Enabled();
            Check(okNewer && onNewer.Contains("BRINEMEX27-commentary-v4-test1.fifamod") && !onNewer.Contains("BRINEMEX27-commentary-1.0.3.fifamod")
                && !onNewer.Contains("BRINEMEX27-commentary-1.0.2.fifamod"),
                "Bijwerken with a newer release: the own test build stays, the release is not installed");

            // The own test build is switched off: the part is offered again.
            Entry(fmm, "BRINEMEX27-commentary-v4-test1.fifamod", false, true);
            Check(cat.OverridesOn(Env0()).Count == 0, "the own test build off: it stands in for nothing");
            Check(Changes() == "commentary ->1.0.3", "the own test build off: the part is offered again: " + Changes());
            bool okBack = Install();
            var onBack = Enabled();
            Check(okBack && onBack.Contains("BRINEMEX27-commentary-1.0.3.fifamod") && !onBack.Contains("BRINEMEX27-commentary-v4-test1.fifamod"),
                "Bijwerken then installs the release; the own test build stays off");
            Check(Own("BRINEMEX27-commentary-v4-test1.fifamod"), "the own test build is still in the list (off), not removed");

            // The installed release is no longer in the catalogue.
            commentary.Versions.RemoveAt(0);
            Check(cat.OverridesOn(Env0()).Count == 0 && cat.OnTop(Env0()).Count == 0, "a release the catalogue no longer lists stands in for nothing and is no mod on top");
            Check(Changes() == "commentary ->1.0.2", "a release the catalogue no longer lists: the part's version is offered: " + Changes());
            Check(Install() && Enabled().Contains("BRINEMEX27-commentary-1.0.2.fifamod") && !Enabled().Contains("BRINEMEX27-commentary-1.0.3.fifamod")
                && !Own("BRINEMEX27-commentary-1.0.3.fifamod"), "Bijwerken replaces it with the catalogue's version (1.0.2)");

            // The own test build switched on beside the release (both on): a mod on top.
            Entry(fmm, "BRINEMEX27-commentary-v4-test1.fifamod", true, true);
            AddVersion(commentary, "BRINEMEX27-commentary-1.0.3.fifamod", true);
            Check(cat.OverridesOn(Env0()).Count == 0, "a test build beside the release (both on) is a mod on top, not a stand-in");
            Check(Changes() == "commentary 1.0.2>1.0.3", "on top: the part's update is offered: " + Changes());
            var onTop = cat.OnTop(Env0());
            Check(onTop.TryGetValue("commentary", out var top) && top == "BRINEMEX27-commentary-v4-test1.fifamod",
                "on top: the catalogue names the own test build that stays above the part: " + (top ?? "-"));
            // Item2 is the card text; the checks expect it to name both the update and the test
            // build that stays.
            var topCard = Catalog.UpdateCard(cat.Changes(Env0()), false, onTop);
            Check(topCard.Item2.Contains("Commentaar v1.0.3") && topCard.Item2.Contains("BRINEMEX27-commentary-v4-test1") && topCard.Item2.Contains("blijft"),
                "on top: the card says the own test build stays: " + topCard.Item2);
            bool okTop = Install();
            var onT = Enabled();
            Check(okTop && onT.Contains("BRINEMEX27-commentary-1.0.3.fifamod") && !onT.Contains("BRINEMEX27-commentary-1.0.2.fifamod") && onT.Contains("BRINEMEX27-commentary-v4-test1.fifamod"),
                "on top: Bijwerken updates the release and leaves the test build ticked");
            Check(log.Any(l => l.Contains("BRINEMEX27-commentary-v4-test1.fifamod") && l.Contains("blijft")), "on top: the report says the own test build stays");
            var ord = Order();
            // Expects the test build to appear earlier in the load order than the release.
            Check(ord.IndexOf("BRINEMEX27-commentary-v4-test1.fifamod") >= 0 && ord.IndexOf("BRINEMEX27-commentary-v4-test1.fifamod") < ord.IndexOf("BRINEMEX27-commentary-1.0.3.fifamod"),
                "on top: the test build goes into the game before the release, the release wins: " + string.Join(" | ", ord));

            // The other parts too: their test build stands in while their release is off.
            foreach (var (release, test, part) in new[]
            {
                ("BRINEMEX27-scoreboard-0.5.fifamod", "BRINEMEX27-scoreboard-test107.fifamod", "scoreboard"),
                ("BRINEMEX27-chants-1.0.3.fifamod", "BRINEMEX27-chants-test6.fifamod", "chants"),
                ("BRINEMEX27-kasteel-1.5.fifamod", "BRINEMEX27-kasteel-test109.fifamod", "kasteel")
            })
            {
                AddOwnMod(fmm, fmmMods, test, true);
                Entry(fmm, release, false, false);
                Check(cat.OverridesOn(Env0()).TryGetValue(part, out var s) && s == test, part + ": the own test build stands in for the part while its release is off");
            }
            Check(Changes() == "", "scoreboard, chants, a stadium: no update offered: " + Changes());
            bool okAll = Install();
            var onA = Enabled();
            Check(okAll && new[] { "BRINEMEX27-scoreboard-test107.fifamod", "BRINEMEX27-chants-test6.fifamod", "BRINEMEX27-kasteel-test109.fifamod" }.All(onA.Contains)
                && !new[] { "BRINEMEX27-scoreboard-0.5.fifamod", "BRINEMEX27-chants-1.0.3.fifamod", "BRINEMEX27-kasteel-1.5.fifamod" }.Any(onA.Contains),
                "scoreboard, chants, a stadium: Bijwerken keeps the test builds and leaves the releases off");
            Check(onA.Contains("BRINEMEX27-data-2.0.fifamod") && onA.Contains("BRINEMEX27-assets-1.0.2.fifamod")
                && onA.Contains("BRINEMEX27-commentary-1.0.3.fifamod") && onA.Contains("BRINEMEX27-commentary-v4-test1.fifamod")
                && onA.Contains("MijnEigenMod.fifamod"), "the other parts and mods stay as they were");

            // An own data build: it goes into the game first of ZENDETIA's parts, after the player's own mods.
            AddOwnMod(fmm, fmmMods, "BRINEMEX27-data-test52.fifamod", true);
            Entry(fmm, "BRINEMEX27-data-2.0.fifamod", false, false);
            Check(Changes() == "", "data: no update offered while the own data build is on: " + Changes());
            bool okData = Install();
            var onD = Enabled();
            Check(okData && onD.Contains("BRINEMEX27-data-test52.fifamod") && !onD.Contains("BRINEMEX27-data-2.0.fifamod"), "data: Bijwerken keeps the own data build, the release stays out");
            var dataOrder = Order();
            // Expects the data build after MijnEigenMod but before the assets and commentary
            // releases.
            Check(new[] { "BRINEMEX27-assets-1.0.2.fifamod", "BRINEMEX27-commentary-1.0.3.fifamod" }
                .All(r => dataOrder.IndexOf(r) > dataOrder.IndexOf("BRINEMEX27-data-test52.fifamod"))
                && dataOrder.IndexOf("MijnEigenMod.fifamod") < dataOrder.IndexOf("BRINEMEX27-data-test52.fifamod"),
                "data: the own data build goes into the game first of ZENDETIA's parts, after the player's own mods: " + string.Join(" | ", dataOrder));

            // The chants' test build off: their release comes on again.
            Entry(fmm, "BRINEMEX27-chants-test6.fifamod", false, true);
            Check(Install() && Enabled().Contains("BRINEMEX27-chants-1.0.3.fifamod"), "the chants' release on again");

            // No catalogue: a file of a known part replaces its release in the list; a file that fits nothing replaces nothing.
            Catalog.Current = null;
            // The files sit outside the Mods folder and are handed over by full path.
            AllOffTest.FakeMod(Path.Combine(work, "own", "BRINEMEX27-chants-test7.fifamod"), "FC27");
            AllOffTest.FakeMod(Path.Combine(work, "own", "BRINEMEX27-kuip-commentary-en-test1.fifamod"), "FC27");
            // Cleared so the "vervangt" check sees only what AddCustomMods reports.
            log.Clear();
            new Setup(Env0(), Report) { IgnoreRunning = true }.AddCustomMods(new[]
            {
                Path.Combine(work, "own", "BRINEMEX27-chants-test7.fifamod"),
                Path.Combine(work, "own", "BRINEMEX27-kuip-commentary-en-test1.fifamod")
            });
            Catalog.Current = cat;
            var list = Enabled();
            Check(list.Contains("BRINEMEX27-chants-test7.fifamod") && !list.Contains("BRINEMEX27-chants-1.0.3.fifamod"),
                "without the catalogue: a test build of the chants replaces their release in the list");
            Check(log.Any(l => l.Contains("BRINEMEX27-chants-test7.fifamod") && l.Contains("vervangt")), "without the catalogue: the report says it stands in for the part");
            Check(list.Contains("BRINEMEX27-kuip-commentary-en-test1.fifamod") && list.Contains("BRINEMEX27-commentary-1.0.3.fifamod") && list.Contains("BRINEMEX27-commentary-v4-test1.fifamod"),
                "without the catalogue: a test build named after nothing in the list replaces nothing");
            Check(Changes() == "", "then with the catalogue: no update offered for the chants: " + Changes());

            Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " FAILED");
            // The report lines are printed only on failure.
            if (failed > 0) foreach (var l in log) Console.WriteLine("  log: " + l);
            return failed == 0 ? 0 : 1;
        }
    }
}
