/*
 * Bundles one base database with a mod database and patch lines from two more mods, then checks
 * which formation and mentality ids end up in the result. Run reads the base database and
 * metadata, takes the next free formation and mentality ids, and gives KIARIKA's database a new
 * formation on that formation id. BRINEMEX's conflicting formation, a mentality pointing to it and
 * a repeat of KIARIKA's row then go in as patch lines. DbBundle.OutDir points at a temporary
 * folder during the run and is restored afterwards. Each check prints PASS or FAIL, and Run
 * returns 0 only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    // Tests which EA ids a mod's database rows and patch lines end up with once it is bundled into
    // the launcher.
    internal static class DbBundleIdsTest
    {
        /// <summary>
        /// Counts the failed checks; Run's return value and final summary depend on it.
        /// </summary>
        static int failed;
        static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) failed++;
        }
        /// <summary>
        /// Null becomes "%00", doubles use the round-trip "R" format, and other values use
        /// invariant text with separators percent-escaped. "%" is replaced first so the escapes
        /// added later are not escaped again. For example, "a=b|c" becomes "a%3Db%7Cc".
        /// </summary>
        static string Esc(object v)
        {
            if (v == null) return "%00";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture)
                .Replace("%", "%25").Replace("\t", "%09").Replace("\n", "%0A")
                .Replace("\r", "%0D").Replace("|", "%7C").Replace("=", "%3D");
        }
        // The EA-ready row: every column of the source row except the key and 'artificialkey',
        // in that row's order, with the values from set where it has them.
        static string Row(Dictionary<string, object> r, string key, Dictionary<string, object> set)
        {
            // Example: with columns formationid, formationname, teamid and artificialkey, and key
            // formationid, this yields "formationname=KIA-test|teamid=140014". Escaping keeps tabs
            // and newlines from splitting the patch line.
            return string.Join("|", r.Keys.Where(k => k != key && k != "artificialkey")
                .Select(k => k + "=" + Esc(set.TryGetValue(k, out var a) ? a : r[k])));
        }
        static EaRows Rows(EaDb db, Dictionary<string, EaMetaTable> meta, string table)
        {
            // Finds the table by the short name in the metadata. First throws if it is absent, and
            // Run's catch turns that into a failed check.
            return new EaRows(db.Tables.First(t => t.Short == meta[table].Short), meta[table]);
        }

        public static int Run(string dbPath, string metaPath)
        {
            // A fresh folder per run keeps the bundle's output files apart from other runs.
            string tmp = Path.Combine(Path.GetTempPath(), "zendetia-db-bundle-ids-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            // OutDir is static, so it is saved here and put back in finally.
            string savedOut = DbBundle.OutDir;
            DbBundle.OutDir = tmp;
            try
            {
                byte[] db = File.ReadAllBytes(dbPath);
                string meta = File.ReadAllText(metaPath);
                var metaTables = EaMeta.Parse(meta);
                var baseDb = EaDb.Parse(db);
                // The next free formation id and mentality id.
                var formations = Rows(baseDb, metaTables, "formations");
                var mentalities = Rows(baseDb, metaTables, "default_mentalities");
                // A base maximum of 500 gives 501. Max throws on an empty table.
                long formationId = formations.Rows.Max(r => Convert.ToInt64(r["formationid"], CultureInfo.InvariantCulture)) + 1;
                long mid = mentalities.Rows.Max(r => Convert.ToInt64(r["mentalityid"], CultureInfo.InvariantCulture)) + 1;
                // The first rows are templates that supply every other column value.
                var src = formations.Rows[0];
                var msrc = mentalities.Rows[0];

                // KIARIKA's database holds a new formation on that id for team 140014.
                string line = Row(src, "formationid", new Dictionary<string, object>
                    { ["formationname"] = "KIA-test", ["teamid"] = 140014L });
                // A second parse of the base bytes gives KIARIKA its own database to patch.
                var kiarika = EaDb.Parse(db);
                // Patch line: "I", the table, key=value and the row, separated by tabs and ending
                // in a newline.
                EaDbPatch.Apply(kiarika, metaTables, EaDbPatch.Read(string.Format(
                    "I\tformations\tformationid={0}\t{1}\n", formationId, line)));
                byte[] kiarikaDb = kiarika.Build();

                // BRINEMEX's own formation on the same id for team 1905, its mentality, and KIARIKA's line again.
                string brinemex = string.Format("I\tformations\tformationid={0}\t", formationId) + Row(src,
                    "formationid", new Dictionary<string, object> { ["formationname"] = "BRINEMEX-test", ["teamid"] = 1905L }) + "\n";
                // The mentality names formationId, the id BRINEMEX asked for. The checks expect it to
                // follow the formation to formationId + 1.
                string mentality = string.Format("I\tdefault_mentalities\tmentalityid={0}\t", mid) + Row(msrc,
                    "mentalityid", new Dictionary<string, object> { ["sourceformationid"] = formationId, ["teamid"] = 1905L }) + "\n";

                // KIARIKA arrives as a built database, so its row already holds formationId and
                // BRINEMEX's later claim on it must move.
                var modDb = new List<(string name, byte[] bytes)> { ("KIARIKA-test", kiarikaDb) };
                var lines = new List<(string mod, string text)>
                {
                    ("BRINEMEX-test.fifamod: brinemex_patch/db/formations.tsv", brinemex),
                    ("BRINEMEX-test.fifamod: brinemex_patch/db/default_mentalities.tsv", mentality),
                    // The same row in a third mod: the earlier renumbering must be reused, not repeated.
                    ("Same-test.fifamod: brinemex_patch/db/formations.tsv", string.Format(
                        "I\tformations\tformationid={0}\t{1}\n", formationId, line)),
                };
                var log = new List<string>();
                byte[] bundle = DbBundle.Build("data/db/fifa_ng_db.db", db, meta, modDb, null, lines, log);

                // Prints the renumbering lines for reading; they do not affect the result.
                foreach (string l in log.Where(l => l.Contains("vrij nummer")))
                    Console.WriteLine("     " + l.Trim());
                var out_ = EaDb.Parse(bundle);
                var outFormations = Rows(out_, metaTables, "formations").Rows;
                var kia = outFormations.Where(r => (string)r["formationname"] == "KIA-test").ToList();
                var brinemexRows = outFormations.Where(r => (string)r["formationname"] == "BRINEMEX-test").ToList();
                Check(kia.Count == 1 && Convert.ToInt64(kia[0]["formationid"]) == formationId
                    && Convert.ToInt64(kia[0]["teamid"]) == 140014L,
                    $"KIARIKA's formation stays on {formationId} for team 140014");
                // -1 marks a missing or duplicated row, so the message shows it.
                long brinemexFormationId = brinemexRows.Count == 1 ? Convert.ToInt64(brinemexRows[0]["formationid"]) : -1;
                Check(brinemexRows.Count == 1 && brinemexFormationId == formationId + 1 && Convert.ToInt64(brinemexRows[0]["teamid"]) == 1905L,
                    $"BRINEMEX's formation on a free id ({brinemexFormationId}, expected {formationId + 1}) for team 1905");
                var outM = Rows(out_, metaTables, "default_mentalities").Rows
                    .Where(r => Convert.ToInt64(r["mentalityid"]) == mid).ToList();
                Check(outM.Count == 1 && Convert.ToInt64(outM[0]["sourceformationid"]) == brinemexFormationId,
                    $"BRINEMEX's mentality points to its formation ({(outM.Count == 1 ? outM[0]["sourceformationid"] : "-")})");
                Check(outFormations.Count(r => (string)r["formationname"] == "KIA-test") == 1,
                    "the same row in a third mod stays one row");
                // Exactly one line means the third mod's repeat reused the earlier renumbering.
                Check(log.Count(l => l.Contains("vrij nummer")) == 1, "one renumber line in the log");
                string tsv = File.ReadAllText(Path.Combine(tmp, "data_db_fifa_ng_db.db.tsv"));
                // The trailing tab stops a longer id that starts with the same digits from
                // matching.
                Check(tsv.Contains("formationid=" + (formationId + 1) + "\t")
                    && tsv.Contains("sourceformationid=" + (formationId + 1)), "the bundle file shows the new ids");
            }
            catch (Exception e)
            {
                // Any exception counts as one failure, and the checks after it are skipped.
                Check(false, "exception: " + e);
            }
            finally
            {
                DbBundle.OutDir = savedOut;
                // Cleanup errors are ignored so they cannot change the result.
                try { Directory.Delete(tmp, true); } catch (Exception) { }
            }
            Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " FAILED");
            return failed == 0 ? 0 : 1;
        }
    }
}
