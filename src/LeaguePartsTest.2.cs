namespace IxdeTor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// Self-test for a league's packages. First their own kind names and "belongs to
    /// the BRINEMEX". Then an install: the league's parts end up in FIFA Mod Manager, ticked
    /// and in their place in the order. An update replaces the old version. A league
    /// part taken off keeps the player's own mods. The BRINEMEX's data switched off takes the
    /// league with it. Everything runs in the given folder, with its own data folder.
    static class LeaguePartsTest
    {
        /// <summary>
        /// Cleared before each step, so what is printed on failure comes from the last step that
        /// reported.
        /// </summary>
        static readonly List<string> log = new List<string>();

        /// A release of the launcher's own: every file is in its FIFA Mod Manager folder,
        /// wanted as the switch says.
        internal static Release Release(Func<string, bool> wanted, params string[] names)
        {
            var r = new Release { PostId = "zendetia", Version = "", Title = "Lowland Pitch Collective", CanView = true };
            foreach (var n in names)
            {
                // Created only when missing, so later calls with the same name reuse the staged
                // file.
                var p = Path.Combine(Launcher.Staged(r), "1_FIFA Mod Manager", n);
                if (!File.Exists(p)) AllOffTest.FakeMod(p, "FC27");
                var f = new ReleaseFile { Name = n, Size = new FileInfo(p).Length };
                // Asked later by the install, not here; the switch decides per file name.
                f.WantedBy = () => wanted(n);
                r.Files.Add(f);
            }
            return r;
        }

        /// <summary>
        /// Counted over the whole run; any failure gives exit code 1.
        /// </summary>
        static int failed;
        static void Check(bool ok, string what) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (!ok) failed++; }
        static void Report(Level level, string text) => log.Add(level + " " + text);

        public static int Run(string work)
        {
            // Refused because the run writes files there. Exit code 2 tells a bad folder apart
            // from failed checks (1).
            if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any()) { Console.WriteLine("ERROR: give an empty (or new) folder: " + work); return 2; }
            work = Path.GetFullPath(work);
            var data = Path.Combine(work, "data");
            // Set before the Launcher below is made, so the launcher's data goes to this scratch
            // folder.
            Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", data);
            Environment.SetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY", "1");
            // A local address, so no outside backend is reached.
            Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", "http://127.0.0.1:9");
            Directory.CreateDirectory(data);
            BrinemexOptions.Language = "nl";

            // The kinds, the names, "belongs to the BRINEMEX".
            Check(Setup.BrinemexKindOf("TweedeDivisie27-data-0.1.fifamod") == "tweededata" && Setup.BrinemexKindOf("TweedeDivisie27-assets-0.1.fifamod") == "tweedeassets", "a league's release: its own kind (tweededata, tweedeassets)");
            Check(Setup.BrinemexKindOf("BRINEMEX27-data-1.5.fifamod") == "data", "the BRINEMEX's data keeps kind data");
            Check(Setup.BrinemexKindOf("TweedeDivisie27-data-test12.fifamod") == null && Setup.KindPrefixOf("TweedeDivisie27-data-test12.fifamod") == "tweededata", "a league's test build: no release kind, the part's kind as a stand-in");
            Check(!Setup.IsBrinemexData("TweedeDivisie27-data-0.1.fifamod") && !Setup.IsBrinemexData("TweedeDivisie27-data-test12.fifamod") && Setup.IsBrinemexData("BRINEMEX27-data-1.5.fifamod"), "a league's data is not the BRINEMEX's data");
            var lr = new ReleaseFile { Name = "TweedeDivisie27-data-0.1.fifamod" };
            Check(lr.Kind == "tweededata" && new ReleaseFile { Name = "BRINEMEX27-data-1.5.fifamod" }.Kind == "data", "ReleaseFile.Kind");
            Check(Env.IsOurMod("TweedeDivisie27-data-0.1.fifamod") && Env.IsOurMod("TweedeDivisie27-data-test12.fifamod") && Env.IsOurMod("BRINEMEX27-data-1.5.fifamod") && !Env.IsOurMod("MijnEigenMod.fifamod"), "IsOurMod: the BRINEMEX's and a league's, not the player's own");
            // Eredivisie27 has no row in the league table, so it gets no kind and is not ours.
            Check(Setup.BrinemexKindOf("Eredivisie27-data-0.1.fifamod") == null && !Env.IsOurMod("Eredivisie27-data-0.1.fifamod"), "another prefix is not ours");

            // A scratch FIFA Mod Manager folder and game, with a mod of the player's own
            // in the list; then the BRINEMEX's and the league's parts installed, all wanted.
            var fmm = Path.Combine(work, "FMM");
            var game = Path.Combine(work, "Game");
            var fmmMods = Path.Combine(fmm, "Mods", "FC27");
            Directory.CreateDirectory(fmmMods);
            Directory.CreateDirectory(game);
            File.WriteAllBytes(Path.Combine(game, "FC27.exe"), new byte[0]);
            AllOffTest.FakeMod(Path.Combine(fmmMods, "MijnEigenMod.fifamod"), "FC27");
            // The player's mod is listed first, so the order check below shows the launcher's
            // parts are put ahead of it.
            AllOffTest.WriteFmmConfig(fmm, new[] { "MijnEigenMod.fifamod" });

            var launcher = new Launcher { IgnoreRunning = true };
            launcher.Settings.FmmDir = fmm;
            launcher.Settings.GameExe = Path.Combine(game, "FC27.exe");
            launcher.Settings.LeDataDir = null;
            launcher.Settings.LeDir = null;
            bool Do(Release r)
            {
                log.Clear();
                // Blocks on the async install. Progress is ignored and nothing cancels it.
                return launcher.Install(r, Report, (done, total) => { }, System.Threading.CancellationToken.None, null).GetAwaiter().GetResult();
            }
            // Detected afresh on each call, so it reads the state the last step left.
            HashSet<string> On() => Setup.Enabled(Env.Detect(launcher.Settings));
            List<string> Order() => Setup.GetActiveModPaths(Env.Detect(launcher.Settings)).Select(Path.GetFileName).ToList();
            // This is about the file in the Mods folder, which is separate from being ticked in
            // the list.
            bool FmmOn(string n) => File.Exists(Path.Combine(fmmMods, n));

            var allOn = Do(Release(n => true, "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            var on = On();
            // Each log line starts with its level, so this looks for any Error report.
            Check(allOn && !log.Any(l => l.StartsWith("Error")), "install with the league's parts: no error");
            Check(new[] { "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod" }.All(n => on.Contains(n) && FmmOn(n)), "the BRINEMEX's and the league's files are in FIFA Mod Manager, ticked");
            Check(on.Contains("MijnEigenMod.fifamod"), "the player's own mod stays ticked");
            // This also catches the league placed ahead of the BRINEMEX, or its assets ahead of its
            // data.
            Check(string.Join(" | ", Order()) == string.Join(" | ", new[] { "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.1.fifamod", "TweedeDivisie27-assets-0.1.fifamod", "MijnEigenMod.fifamod" }), "order: the BRINEMEX's parts, the league's data and assets, the player's own: " + string.Join(" | ", Order()));
            Check(Setup.GetConfiguredMods(Env.Detect(launcher.Settings)).First(m => m.Name == "TweedeDivisie27-data-0.1.fifamod").OurBrinemexMod, "the league's release is not a mod of the player's own");

            // An update: the new parts in, the replaced versions out (the list and Mods),
            // the rest as it was.
            var upd = Do(Release(n => true, "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            on = On();
            Check(upd && on.Contains("TweedeDivisie27-data-0.2.fifamod") && FmmOn("TweedeDivisie27-data-0.2.fifamod"), "update: the league's data 0.2 is in, ticked");
            Check(!on.Contains("TweedeDivisie27-data-0.1.fifamod") && !FmmOn("TweedeDivisie27-data-0.1.fifamod"), "update: 0.1 is out of the list and out of Mods (two would add the league twice)");
            Check(on.Contains("BRINEMEX27-data-1.5.fifamod") && on.Contains("TweedeDivisie27-assets-0.1.fifamod") && on.Contains("MijnEigenMod.fifamod"), "update: the others stay");
            Check(string.Join(" | ", Order()) == string.Join(" | ", new[] { "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod", "MijnEigenMod.fifamod" }), "update: same order: " + string.Join(" | ", Order()));

            // The player places their own test build of the league's data: AddCustomMods
            // takes over from the release.
            AllOffTest.FakeMod(Path.Combine(work, "own", "TweedeDivisie27-data-test12.fifamod"), "FC27");
            log.Clear();
            // The build comes from outside the Mods folder. It has the same league and kind as
            // data 0.2, so it takes that slot.
            new Setup(Env.Detect(launcher.Settings), Report) { IgnoreRunning = true }
                .AddCustomMods(new[] { Path.Combine(work, "own", "TweedeDivisie27-data-test12.fifamod") });
            on = On();
            Check(on.Contains("TweedeDivisie27-data-test12.fifamod") && !on.Contains("TweedeDivisie27-data-0.2.fifamod"), "a test build of the league's data replaces the release in the list (same league and kind)");

            // The league's parts off: its release files go, the player's own test build
            // stays.
            var lo = Do(Release(n => !n.StartsWith("TweedeDivisie27"), "BRINEMEX27-data-1.5.fifamod", "BRINEMEX27-assets-1.4.fifamod", "TweedeDivisie27-data-0.2.fifamod", "TweedeDivisie27-assets-0.1.fifamod"));
            on = On();
            Check(lo && !on.Contains("TweedeDivisie27-data-0.2.fifamod") && !on.Contains("TweedeDivisie27-assets-0.1.fifamod") && !FmmOn("TweedeDivisie27-data-0.2.fifamod") && !FmmOn("TweedeDivisie27-assets-0.1.fifamod"), "the league's parts off: its release files are out");
            // The test build is no release file, so switching the league's release parts off
            // leaves it in place.
            Check(on.Contains("TweedeDivisie27-data-test12.fifamod") && FmmOn("TweedeDivisie27-data-test12.fifamod"), "the league's parts off: the player's own test build stays, ticked");
            Check(on.Contains("BRINEMEX27-data-1.5.fifamod") && on.Contains("BRINEMEX27-assets-1.4.fifamod") && on.Contains("MijnEigenMod.fifamod"), "the league's parts off: the BRINEMEX and the player's own mod stay");

            // The BRINEMEX's data off takes the league with it.
            Check(Setup.SetModEnabled(Env.Detect(launcher.Settings), "BRINEMEX27-data-1.5.fifamod", false).Ok && !On().Contains("TweedeDivisie27-data-test12.fifamod"), "the BRINEMEX's data off: the league's mod goes off with it");

            Console.WriteLine(failed == 0 ? "ALL PASS" : $"{failed} FAILED");
            if (failed > 0) foreach (var l in log) Console.WriteLine("  log: " + l);
            // Exit code 0 when all checks pass, 1 when any failed.
            return failed == 0 ? 0 : 1;
        }
    }
}
