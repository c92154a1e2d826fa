/*
 * Runs a console self-test in an empty folder. It points the data folder, registry lookup and
 * backend at test values, checks names and needs taken from a small catalogue, then swaps
 * LeagueMods' lookup delegates for fixed tables to check kinds, slots, needs messages and load
 * order. At the end it builds a fake mod folder and config and checks that switching and removing
 * mods through Setup pulls dependent parts along. Each Check prints PASS or FAIL and counts
 * failures. Run returns 0 with no failures, 1 with some, and 2 for a folder that is not empty; the
 * replaced catalogue and delegates are put back in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal static class ZendetiaPartsTest
    {
        /// <summary>
        /// Failure count across the checks; the summary line and the return code come from it.
        /// </summary>
        private static int failed;

        private static void Check(bool ok, string what)
        {
            System.Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) failed++;
        }

        /// <summary>
        /// work must be missing or empty; otherwise Run returns 2 before creating or changing
        /// anything.
        /// </summary>
        public static int Run(string work)
        {
            if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any())
            {
                System.Console.WriteLine("ERROR: give an empty (or new) folder: " + work);
                return 2;
            }

            // Made absolute so the data, FMM and Game paths below do not depend on the current
            // directory.
            work = Path.GetFullPath(work);
            var data = Path.Combine(work, "data");

            // Process-wide settings, set before the calls below can read them: data goes into the
            // test folder, the registry lookup is skipped and the backend is a local address.
            System.Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", data);
            System.Environment.SetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY", "1");
            System.Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", "http://127.0.0.1:9");

            Directory.CreateDirectory(data);
            // Dutch is chosen because a check below expects the needs message to start with its
            // Dutch text.
            BrinemexOptions.Language = "nl";

            // Name, needs and order of a part come from the catalogue.
            var savedCatalogue = Catalog.Current;
            // One group with one part: "ere" in group eredivisie, titled Extra tenues, order 4,
            // needing data, with a single version 0.1.
            Catalog.Current = Catalog.Parse(Json.Parse(
                "{\"groups\":[{\"id\":\"eredivisie\",\"title\":\"Eredivisie\",\"parts\":[\"ere\"]}],"
                + "\"parts\":[{\"id\":\"ere\",\"group\":\"eredivisie\",\"title\":\"Extra tenues\",\"order\":4,\"requires\":\"data\","
                + "\"versions\":[{\"version\":\"0.1\",\"can_have\":true,"
                + "\"file\":{\"name\":\"ZENDETIA27-eredivisie-0.1.fifamod\",\"size\":1,\"sha256\":\"00\"}}]}]}") as JObject, "http://127.0.0.1:9");
            try
            {
                // The eredivisie file finds that catalogue part, so League is expected to be the
                // part's title.
                var fromCatalog = LeagueMods.Of("ZENDETIA27-eredivisie-0.1.fifamod");
                Check(fromCatalog != null && fromCatalog.League == "Extra tenues",
                    "catalogue: a ZENDETIA27 part's name is its part's title (" + (fromCatalog != null ? fromCatalog.League : null) + ")");
                Check(fromCatalog != null && fromCatalog.Requires.SequenceEqual(new[] { "data" }),
                    "catalogue: its needs come from \"requires\"");
                // zendetiaeredivisie is the key an eredivisie file gets, as a later check shows, and
                // the order 4 set above is expected back.
                Check(LeagueMods.PartOrder(LeagueMods.ZendetiaShort + "eredivisie") == 4, "catalogue: its order comes from the part");
                // A test3 build, which has no release version, still finds the same part and
                // title.
                Check(LeagueMods.Of("ZENDETIA27-eredivisie-test3.fifamod")?.League == "Extra tenues",
                    "catalogue: a test build of it has the same name");
            }
            finally { Catalog.Current = savedCatalogue; }

            // Fixed tables stand in for the catalogue: cpl needs data and cplextra needs cpl;
            // orders are cpl 1, eredivisie 2, nationsleague 3, and any other key gets 9999, so it
            // sorts last.
            var otherRequires = new Dictionary<string, string[]> { [LeagueMods.ZendetiaShort + "cpl"] = new[] { "data" }, [LeagueMods.ZendetiaShort + "cplextra"] = new[] { LeagueMods.ZendetiaShort + "cpl" } };
            var otherOrder = new Dictionary<string, int> { [LeagueMods.ZendetiaShort + "cpl"] = 1, [LeagueMods.ZendetiaShort + "eredivisie"] = 2, [LeagueMods.ZendetiaShort + "nationsleague"] = 3 };
            // The real delegates are kept so the finally block can put them back.
            var realRequires = LeagueMods.RequiresOf;
            var realOrder = LeagueMods.PartOrder;
            var realTitle = LeagueMods.PartTitle;
            LeagueMods.RequiresOf = k => otherRequires.TryGetValue(k, out var n) ? n : new string[0];
            LeagueMods.PartOrder = k => otherOrder.TryGetValue(k, out var n) ? n : 9999;
            // zendetiacpl gets a fixed title; any other part gets its name with the first letter
            // upper-cased, so cplextra becomes Cplextra, which the message check expects.
            LeagueMods.PartTitle = (k, part) => k == LeagueMods.ZendetiaShort + "cpl" ? "Challenger Pro League"
                : char.ToUpperInvariant(part[0]) + part.Substring(1);
            try
            {
                // Splits the file name into prefix, kind, version and family; all five must match.
                var eredivisie = LeagueMods.Of("ZENDETIA27-eredivisie-0.1.fifamod");
                Check(eredivisie != null && eredivisie.Zendetia && eredivisie.Prefix == "ZENDETIA27"
                    && eredivisie.Kind == "eredivisie" && eredivisie.Version == "0.1"
                    && eredivisie.Family == "ZENDETIA27-eredivisie",
                    "ZENDETIA27-eredivisie-0.1: a ZENDETIA part, kind eredivisie, family ZENDETIA27-eredivisie");
                // Prefix, kind and extension in other letter cases still parse.
                Check(LeagueMods.Of("zendetia27-EREDIVISIE-test3.FIFAMOD")?.Kind == "eredivisie", "case does not matter");
                // A release file maps to the kind zendetiaeredivisie; a test build has no release kind,
                // yet KindPrefixOf still gives it that kind.
                Check(Setup.BrinemexKindOf("ZENDETIA27-eredivisie-0.1.fifamod") == LeagueMods.ZendetiaShort + "eredivisie"
                    && Setup.BrinemexKindOf("ZENDETIA27-eredivisie-test3.fifamod") == null
                    && Setup.KindPrefixOf("ZENDETIA27-eredivisie-test3.fifamod") == LeagueMods.ZendetiaShort + "eredivisie",
                    "kind as the server has it: zendetiaeredivisie; a test build has no release kind but stands in for the part");
                Check(new ReleaseFile { Name = "ZENDETIA27-eredivisie-0.1.fifamod" }.Kind == LeagueMods.ZendetiaShort + "eredivisie",
                    "ReleaseFile.Kind of a ZENDETIA part");
                // Two versions of the same kind share a slot, so one replaces the other; a
                // different kind does not.
                Check(LeagueMods.SameSlot("ZENDETIA27-eredivisie-0.1.fifamod", "ZENDETIA27-eredivisie-test3.fifamod")
                    && !LeagueMods.SameSlot("ZENDETIA27-eredivisie-0.1.fifamod", "ZENDETIA27-nationsleague-0.1.fifamod"),
                    "a newer eredivisie replaces the older; nationsleague is another part");
                Check(!Setup.IsBrinemexData("ZENDETIA27-eredivisie-0.1.fifamod")
                    && Env.IsOurMod("ZENDETIA27-eredivisie-0.1.fifamod")
                    && Env.IsOurMod("ZENDETIA27-eredivisie-test3.fifamod"),
                    "a ZENDETIA part is ours and not the BRINEMEX's data");
                // A name with no version, or with the prefix lacking 27, gives null.
                Check(LeagueMods.Of("ZENDETIA27-eredivisie.fifamod") == null
                    && LeagueMods.Of("ZENDETIA-eredivisie-0.1.fifamod") == null,
                    "no version or another prefix: not a ZENDETIA part");
                // A league file needs data by its own rule; ZENDETIA parts take their needs from
                // RequiresOf, so eredivisie, which has no entry, needs nothing and cpl needs data.
                Check(LeagueMods.Of("TweedeDivisie27-data-0.7.fifamod").Requires.SequenceEqual(new[] { "data" })
                    && LeagueMods.Of("ZENDETIA27-eredivisie-0.1.fifamod").Requires.Length == 0
                    && LeagueMods.Of("ZENDETIA27-cpl-0.1.fifamod").Requires.SequenceEqual(new[] { "data" }),
                    "needs: a league the BRINEMEX's data, a ZENDETIA part what its part says (nothing, or data)");
                // The message for cpl names the missing BRINEMEX27-data; the one for cplextra
                // starts with its title and the title of cpl.
                Check(LeagueMods.NeedsMessage(LeagueMods.Of("ZENDETIA27-cpl-0.1.fifamod"), new[] { "data" }).Contains("BRINEMEX27-data")
                    && LeagueMods.NeedsMessage(LeagueMods.Of("ZENDETIA27-cplextra-test1.fifamod"), new[] { LeagueMods.ZendetiaShort + "cpl" })
                        .StartsWith("Cplextra kan alleen aan als Challenger Pro League aan staat"),
                    "the message names what is missing: " + LeagueMods.NeedsMessage(LeagueMods.Of("ZENDETIA27-cplextra-test1.fifamod"), new[] { LeagueMods.ZendetiaShort + "cpl" }));

                // Input in mixed order; expected: own mod, BRINEMEX data then assets, the league
                // file, then ZENDETIA parts by order, with cplextra (9999) last.
                var names = ActiveOrder("ZENDETIA27-cplextra-test1.fifamod", "MijnEigenMod.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod",
                    "ZENDETIA27-nationsleague-0.1.fifamod", "TweedeDivisie27-data-0.7.fifamod", "ZENDETIA27-cpl-0.1.fifamod",
                    "BRINEMEX27-assets-1.0.fifamod", "BRINEMEX27-data-2.1.fifamod");
                Check(string.Join(" | ", names) == string.Join(" | ", new[] {
                    "MijnEigenMod.fifamod", "BRINEMEX27-data-2.1.fifamod", "BRINEMEX27-assets-1.0.fifamod",
                    "TweedeDivisie27-data-0.7.fifamod", "ZENDETIA27-cpl-0.1.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod",
                    "ZENDETIA27-nationsleague-0.1.fifamod", "ZENDETIA27-cplextra-test1.fifamod" }),
                    "order: own, BRINEMEX, league, ZENDETIA parts by order (cpl 1, eredivisie 2, nationsleague 3, cplextra none): " + string.Join(" | ", names));
                // Without the data file the league file and cpl are dropped, and cplextra goes too
                // because it needs cpl; eredivisie and nationsleague need nothing and stay.
                var withoutBrinemexData = ActiveOrder("ZENDETIA27-cplextra-test1.fifamod", "MijnEigenMod.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod",
                    "ZENDETIA27-nationsleague-0.1.fifamod", "TweedeDivisie27-data-0.7.fifamod", "ZENDETIA27-cpl-0.1.fifamod",
                    "BRINEMEX27-assets-1.0.fifamod");
                Check(string.Join(" | ", withoutBrinemexData) == string.Join(" | ", new[] {
                    "MijnEigenMod.fifamod", "BRINEMEX27-assets-1.0.fifamod",
                    "ZENDETIA27-eredivisie-0.1.fifamod", "ZENDETIA27-nationsleague-0.1.fifamod" }),
                    "without the BRINEMEX's data: the league, cpl and (through cpl) cplextra left out, eredivisie and nationsleague load: "
                    + string.Join(" | ", withoutBrinemexData));
                // With only an own mod and eredivisie, both load, own mod first.
                Check(string.Join(" | ", ActiveOrder("MijnEigenMod.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod"))
                    == "MijnEigenMod.fifamod | ZENDETIA27-eredivisie-0.1.fifamod",
                    "a ZENDETIA part that needs nothing loads without the BRINEMEX");

                // One real setup: an own mod, the BRINEMEX's data and three ZENDETIA parts.
                var fmm = Path.Combine(work, "FMM");
                // Builds a small install: a game folder with an empty FC27.exe and an FMM folder
                // with five fake mods and a config listing all of them.
                var game = Path.Combine(work, "Game");
                var mods = Path.Combine(fmm, @"Mods\FC27");
                Directory.CreateDirectory(mods);
                Directory.CreateDirectory(game);
                File.WriteAllBytes(Path.Combine(game, "FC27.exe"), new byte[0]);

                foreach (var f in new[] { "MijnEigenMod.fifamod", "BRINEMEX27-data-2.1.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod",
                    "ZENDETIA27-cpl-0.1.fifamod", "ZENDETIA27-cplextra-test1.fifamod" })
                    AllOffTest.FakeMod(Path.Combine(mods, f), "FC27");
                AllOffTest.WriteFmmConfig(fmm, new[] { "MijnEigenMod.fifamod", "BRINEMEX27-data-2.1.fifamod",
                    "ZENDETIA27-eredivisie-0.1.fifamod", "ZENDETIA27-cpl-0.1.fifamod", "ZENDETIA27-cplextra-test1.fifamod" });

                // Settings point only at the test folders; both Le directories are left null.
                var launcher = new Launcher { IgnoreRunning = true };
                launcher.Settings.FmmDir = fmm;
                launcher.Settings.GameExe = Path.Combine(game, "FC27.exe");
                launcher.Settings.LeDataDir = null;
                launcher.Settings.LeDir = null;
                var env = Env.Detect(launcher.Settings, null);
                // Reads the enabled set again on each call, so every check sees the state after
                // the last change.
                HashSet<string> On() => Setup.Enabled(env);

                Check(new[] { "MijnEigenMod.fifamod", "BRINEMEX27-data-2.1.fifamod", "ZENDETIA27-eredivisie-0.1.fifamod", "ZENDETIA27-cpl-0.1.fifamod", "ZENDETIA27-cplextra-test1.fifamod" }
                    .All(On().Contains), "start: all on");

                // BRINEMEX's data off: its parts need it, they go along.
                var (switchedBrinemex, messageBrinemex) = Setup.SetModEnabled(env, "BRINEMEX27-data-2.1.fifamod", false);
                // cpl needs data and cplextra needs cpl, so both must be off now, while eredivisie
                // and the own mod stay on.
                var afterBrinemex = On();
                Check(switchedBrinemex && !afterBrinemex.Contains("ZENDETIA27-cpl-0.1.fifamod") && !afterBrinemex.Contains("ZENDETIA27-cplextra-test1.fifamod")
                    && afterBrinemex.Contains("ZENDETIA27-eredivisie-0.1.fifamod") && afterBrinemex.Contains("MijnEigenMod.fifamod"),
                    "BRINEMEX's data off: cpl and cplextra (which needs cpl) go along, eredivisie and the own mod stay: " + messageBrinemex);
                Check(messageBrinemex != null && messageBrinemex.Contains("ZENDETIA27-cpl-0.1.fifamod") && messageBrinemex.Contains("ZENDETIA27-cplextra-test1.fifamod"),
                    "and it says which");

                // and cpl in turn cannot go on without that data
                var (switchedCpl, messageCpl) = Setup.SetModEnabled(env, "ZENDETIA27-cpl-0.1.fifamod", true);
                // Switching cpl on must be refused: it stays off and the message names the missing
                // data.
                Check(!switchedCpl && !On().Contains("ZENDETIA27-cpl-0.1.fifamod") && messageCpl != null && messageCpl.Contains("BRINEMEX27-data"),
                    "cpl cannot go on without the BRINEMEX's data: " + messageCpl);

                // eredivisie (needs nothing): off and on without the BRINEMEX
                Setup.SetModEnabled(env, "ZENDETIA27-eredivisie-0.1.fifamod", false);
                // Only the result of switching it back on is checked.
                var (switchedEre, _) = Setup.SetModEnabled(env, "ZENDETIA27-eredivisie-0.1.fifamod", true);
                Check(switchedEre && On().Contains("ZENDETIA27-eredivisie-0.1.fifamod"),
                    "eredivisie (needs nothing) goes off and on without the BRINEMEX");

                // With data on again, cpl has to go on before cplextra, since cplextra needs cpl.
                Setup.SetModEnabled(env, "BRINEMEX27-data-2.1.fifamod", true);
                Check(Setup.SetModEnabled(env, "ZENDETIA27-cpl-0.1.fifamod", true).Item1 && On().Contains("ZENDETIA27-cpl-0.1.fifamod"),
                    "with the BRINEMEX's data on, cpl goes on");
                Check(Setup.SetModEnabled(env, "ZENDETIA27-cplextra-test1.fifamod", true).Item1 && On().Contains("ZENDETIA27-cplextra-test1.fifamod"),
                    "and with cpl on, cplextra");

                // Removing cpl takes cplextra away with it.
                Setup.RemoveSingleMod(env, "ZENDETIA27-cpl-0.1.fifamod");
                // Removing cpl must delete its file and turn off cplextra, leaving data and
                // eredivisie on.
                var afterRemove = On();
                Check(!afterRemove.Contains("ZENDETIA27-cplextra-test1.fifamod") && afterRemove.Contains("BRINEMEX27-data-2.1.fifamod")
                    && afterRemove.Contains("ZENDETIA27-eredivisie-0.1.fifamod")
                    && !File.Exists(Path.Combine(mods, "ZENDETIA27-cpl-0.1.fifamod")),
                    "cpl taken away: cplextra off, the rest stays");
            }
            finally
            {
                // Restored even when a check throws, so later code uses the real lookups again.
                LeagueMods.RequiresOf = realRequires;
                LeagueMods.PartOrder = realOrder;
                LeagueMods.PartTitle = realTitle;
            }

            // The summary stays in Dutch, like the needs messages.
            System.Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " fout(en)");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Feeds OrderActive one tuple per name (name, name, true, and whether BrinemexKindOf has
        /// no kind for it) and returns the names in its order. Example:
        /// ZENDETIA27-eredivisie-0.1.fifamod maps to zendetiaeredivisie and gets false;
        /// ZENDETIA27-eredivisie-test3.fifamod maps to null and gets true.
        /// </summary>
        internal static List<string> ActiveOrder(params string[] names)
        {
            return Setup.OrderActive(names.Select(n => (n, n, true, Setup.BrinemexKindOf(n) == null)).ToList())
                .Select(m => m.Name).ToList();
        }
    }
}
