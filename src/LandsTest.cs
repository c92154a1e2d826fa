/*
 * Runs an offline self-check of the catalogue and choice logic and reports the result as an exit
 * code. It accepts only a missing or empty folder, then points the app's data folder and backend
 * at a local folder and a loopback address through environment variables. It parses a small inline
 * JSON catalogue, installs it as Catalog.Current, and checks lands, short names, dependencies,
 * stadium fields and switching. The checks run in a fixed order because the Catalog.Choices state
 * set by one step carries into the next. Each Check prints PASS or FAIL and counts failures in a
 * static field.
 */
using System;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// The lands and the competitions. An empty folder is given; in it the app's working
    /// folder is made and a small catalogue is read. No internet is needed.
    /// </summary>
    internal static class LandsTest
    {
        /// <summary>
        /// Failure count that Check raises and Run turns into the return value: 0 when it is zero,
        /// otherwise 1.
        /// </summary>
        private static int failed;

        private static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) failed++;
        }

        public static int Run(string work)
        {
            // Builds one version object for a part with the given file name: version 1.0, can_have
            // true, size 1 and a fixed sha256 text.
            string V(string name)
            {
                return "{\"version\":\"1.0\",\"can_have\":true,\"file\":{\"name\":\"" + name + "\",\"size\":1,\"sha256\":\"00\"}}";
            }
            // A folder that does not exist, or exists with no entries, passes; any file or
            // subfolder returns 2 before anything is written.
            if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any())
            {
                Console.WriteLine("ERROR: give an empty (or new) folder: " + work);
                return 2;
            }
            var data = Path.Combine(Path.GetFullPath(work), "data");
            // The variables are set before the catalogue is parsed or any choice is read.
            Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", data);
            Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", "http://127.0.0.1:9");
            Directory.CreateDirectory(data);
            BrinemexOptions.Language = "nl";
            // Two groups have no land or short field, cpl has a lower-case land, and eigen carries
            // needs_group and short. Part "later" starts with no versions so that a release can be
            // simulated further on.
            var cat = Catalog.Parse(Json.Parse(
                "{\"groups\":[" +
                "{\"id\":\"keuken-kampioen-divisie\",\"title\":\"Keuken Kampioen Divisie\",\"parts\":[\"data\",\"chants\"]}," +
                "{\"id\":\"tweede-divisie\",\"title\":\"Tweede Divisie\",\"parts\":[\"td\"]}," +
                "{\"id\":\"cpl\",\"title\":\"Challenger Pro League\",\"land\":\"be\",\"parts\":[]}," +
                "{\"id\":\"eigen\",\"title\":\"Eigen\",\"land\":\"NL\",\"needs_group\":\"cpl\",\"short\":\"EIG\",\"parts\":[]}," +
                "{\"id\":\"stadions\",\"title\":\"Stadions\",\"parts\":[\"kasteel\",\"nieuw\",\"later\"]}" +
                "],\"parts\":[" +
                "{\"id\":\"data\",\"group\":\"keuken-kampioen-divisie\",\"title\":\"Data\",\"versions\":[" + V("BRINEMEX27-data-1.0.fifamod") + "]}," +
                "{\"id\":\"chants\",\"group\":\"keuken-kampioen-divisie\",\"title\":\"Spreekkoren\",\"optional\":true,\"versions\":[" + V("BRINEMEX27-chants-1.0.fifamod") + "]}," +
                "{\"id\":\"td\",\"group\":\"tweede-divisie\",\"title\":\"Data\",\"versions\":[" + V("TweedeDivisie27-data-1.0.fifamod") + "]}," +
                "{\"id\":\"kasteel\",\"group\":\"stadions\",\"title\":\"Het Kasteel (Sparta Rotterdam)\",\"optional\":true,\"versions\":[" + V("BRINEMEX27-kasteel-1.0.fifamod") + "]}," +
                "{\"id\":\"nieuw\",\"group\":\"stadions\",\"title\":\"Nieuw Stadion\",\"club\":\"FC Nieuw\",\"league\":\"tweede-divisie\",\"optional\":true,\"versions\":[" + V("BRINEMEX27-nieuw-1.0.fifamod") + "]}," +
                "{\"id\":\"later\",\"group\":\"stadions\",\"title\":\"Later (Club)\",\"optional\":true,\"versions\":[]}" +
                "]}") as JObject, "http://127.0.0.1:9");
            // First throws when an id is missing, so a mistyped id ends the run with an exception
            // instead of a FAIL line.
            PartGroup G(string id) { return cat.Groups.First(g => g.Id == id); }
            Part P(string id) { return cat.Parts.First(p => p.Id == id); }
            // The checks go through Catalog.Current, so the parsed catalogue is installed here and
            // the previous one is put back in finally even if a check throws.
            var prev = Catalog.Current;
            Catalog.Current = cat;
            try
            {
                Check(G("keuken-kampioen-divisie").Land == "NL" && G("tweede-divisie").Land == "NL",
                    "land: the BRINEMEX and the Tweede Divisie by their id NL");
                Check(G("cpl").Land == "BE", "land: the catalogue's own, in capitals (be -> BE)");
                Check(G("stadions").Land == "" && G("stadions").IsStadiums,
                    "land: the stadiums none, as the stadium list");
                Check(G("tweede-divisie").NeedsGroup == "keuken-kampioen-divisie",
                    "needs: the Tweede Divisie plays on the BRINEMEX by its id");
                Check(G("eigen").NeedsGroup == "cpl" && G("eigen").Short == "EIG",
                    "needs and short name from the catalogue");
                Check(G("keuken-kampioen-divisie").Short == "BRINEMEX", "short name: BRINEMEX by its id");

                // Nothing has been switched yet, so this expects the Tweede Divisie to be wanted
                // with the BRINEMEX in its starting state.
                Check(Catalog.Choices.Wanted(P("td")), "Tweede Divisie wanted with the BRINEMEX on");
                // Turning off the group that td needs must make td unwanted while leaving td's own
                // group switch on, as the next checks verify.
                Catalog.Choices.SetGroup("keuken-kampioen-divisie", false);
                Check(!Catalog.Choices.Wanted(P("td")) && !Catalog.Choices.Wanted(P("data")),
                    "BRINEMEX off: the Tweede Divisie off too");
                Check(Catalog.Choices.GroupOn("tweede-divisie"), "BRINEMEX off: the Tweede Divisie's own switch kept");
                Catalog.Choices.SetGroup("keuken-kampioen-divisie", true);
                Check(Catalog.Choices.Wanted(P("td")), "BRINEMEX on again: the Tweede Divisie back");

                // The title "Het Kasteel (Sparta Rotterdam)" is expected to split into the name
                // before the brackets and the club inside them.
                var kn = P("kasteel").NameAndClub;
                Check(kn.Item1 == "Het Kasteel" && kn.Item2 == "Sparta Rotterdam",
                    "stadium: name and club from the title (" + kn.Item1 + " / " + kn.Item2 + ")");
                // Kasteel has no league field, so "Eredivisie" has to come from its id.
                Check(P("kasteel").League == "Eredivisie", "stadium: its competition by its id");
                Check(P("nieuw").NameAndClub.Item2 == "FC Nieuw" && P("nieuw").League == "tweede-divisie",
                    "stadium: club and competition from the catalogue");
                Catalog.Choices.SetPart(P("kasteel"), true);
                Check(Catalog.Choices.Wanted(P("kasteel")) && !Catalog.Choices.Wanted(P("nieuw")),
                    "stadiums: on only when switched on");

                // Records the current wanted state of every stadium that already has a version.
                // After auto mode is switched on, that state is written back, so stadiums already
                // out stay as they were. "later" has no version yet and is left out.
                var outNow = G("stadions").Parts.Where(p => p.Versions.Count > 0)
                    .ToDictionary(p => p, p => Catalog.Choices.Wanted(p));
                Catalog.Choices.SetAuto("stadions", true);
                foreach (var kv in outNow) Catalog.Choices.SetPart(kv.Key, kv.Value);
                Check(Catalog.Choices.Wanted(P("kasteel")) && !Catalog.Choices.Wanted(P("nieuw")),
                    "auto on: the stadiums out already stay as they were");
                // Giving "later" a version makes it released, and with auto on it must be wanted
                // without any switch.
                P("later").Versions.Add(new PartVersion { Version = "1.0", CanHave = true });
                Check(Catalog.Choices.Wanted(P("later")), "auto on: a stadium that comes out later is on by itself");
                // An explicit off must win over auto mode.
                Catalog.Choices.SetPart(P("later"), false);
                Check(!Catalog.Choices.Wanted(P("later")), "auto on: switched off, it stays off");
                // The group switch overrides the part switches, so kasteel, although switched on,
                // is no longer wanted.
                Catalog.Choices.SetGroup("stadions", false);
                Check(!Catalog.Choices.Wanted(P("kasteel")), "the stadiums' group off: none wanted");
            }
            finally
            {
                Catalog.Current = prev;
            }
            Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " FAILED");
            // Returns 1 when any check failed and 0 when all passed.
            return failed != 0 ? 1 : 0;
        }
    }
}
