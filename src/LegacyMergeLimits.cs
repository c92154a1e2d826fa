using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    // Vaste limieten van het spel voor competitiedata: per limiet wordt geteld hoeveel regels de
    // compdata heeft, met een buffer erbij. Wat erover gaat komt in een bestand, met per limiet het
    // getal dat nodig is.
    internal static class LegacyMergeLimits
    {
        // id, titel, echte limiet, het onderdeel van compdata dat telt en de buffer
        private static readonly (int Id, string Titel, int Limit, string Soort, int Amt)[] Limits =
        {
            (0x0004, "COMPAVGS", 116, "compids", 1),
            (0x0200, "STAGEADVANCE", 125, "compids", 10),
            (0x0008, "COMPOBJECTS", 3000, "compobj", 50),
            (0x0002, "ADVANCEMENT", 5500, "advancement", 200),
            (0x0040, "SCHEDULING", 10000, "schedule", 300),
            (0x0100, "SETTINGS", 7000, "settings", 300),
            (0x0400, "STANDINGS", 8000, "standings", 300),
            (0x0080, "SCRIPTFUNCS", 1020, "tasks", 50),
            (0x0010, "COMPTEAMS", 500, "initteams", 20),
            (0x1000, "WEATHER", 420, "weather", 20),
            (0x2000, "OBJECTIVES", 900, "objectives", 30),
        };

        /// <summary>
        /// Only written when at least one limit is exceeded. Otherwise Write deletes it, so an old
        /// file never outlives the data it described.
        /// </summary>
        public static string FilePath => Path.Combine(Backend.AppData, "compdata_limits.txt");
        // alle ids uit compids, een regel op
        public static string IdsPath => Path.Combine(Backend.AppData, "compdata_ids.txt");
        // de code uit compobj bij elk id uit compids, in dezelfde volgorde
        public static string CodesPath => Path.Combine(Backend.AppData, "compdata_codes.txt");

        /// <summary>Id, title and the game's own limit of each limit that the merge counts.</summary>
        public static IEnumerable<(int Id, string Titel, int Limit)> BuiltIn => Limits.Select(l => (l.Id, l.Titel, l.Limit));

        /// <summary>
        /// Errors are swallowed. A missing file or a failed delete leaves things as they are.
        /// </summary>
        public static void ForgetIds() { try { if (File.Exists(IdsPath)) File.Delete(IdsPath); if (File.Exists(CodesPath)) File.Delete(CodesPath); } catch (Exception) { } }

        // de ids uit compids; null als er geen bestand is of het niet te lezen is
        public static List<int> Ids()
        {
            try
            {
                if (!File.Exists(IdsPath)) return null;
                // Blank lines are skipped. A single line that is not a number throws, and the
                // catch turns the whole result into null rather than a partial list.
                return File.ReadAllLines(IdsPath).Select(l => l.Trim()).Where(l => l.Length > 0)
                    .Select(int.Parse).ToList();
            }
            catch (Exception) { return null; }
        }

        // de codes van die competities; null als er geen bestand is of het niet te lezen is
        public static List<string> Codes()
        {
            try { return File.Exists(CodesPath) ? File.ReadAllLines(CodesPath).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : null; }
            catch (Exception) { return null; }
        }

        // de limieten die met deze data worden overschreden, met het getal dat nodig is
        public static List<(int Id, string Titel, int Limiet)> Compute(int compids, Dictionary<string, byte[]> compdata)
        {
            var res = new List<(int, string, int)>();
            // Null data gives an empty list, which makes Write delete the limits file.
            if (compdata == null) return res;
            foreach (var l in Limits)
            {
                int n;
                // COMPAVGS and STAGEADVANCE count the passed-in compids, not lines. The other
                // kinds count non-blank lines, and a kind that is missing or null is skipped
                // rather than counted as zero.
                if (l.Soort == "compids") n = compids;
                else if (compdata.TryGetValue(l.Soort, out var raw) && raw != null) n = Encoding.UTF8.GetString(raw).Split('\n').Count(x => x.Trim().Length > 0);
                else continue;
                // The reported number includes the buffer. For example, COMPAVGS with n=116 gives
                // 117 > 116, reported as 117; n=115 gives 116, which is not over.
                if (n + l.Amt > l.Limit) res.Add((l.Id, l.Titel, n + l.Amt));
            }
            return res;
        }

        // schrijft de ids en het bestand met limieten; null als er geen limiet wordt overschreden
        public static string Write(int compids, Dictionary<string, byte[]> compdata)
        {
            try
            {
                // The ids file is only rewritten when compids is present. Otherwise an earlier ids
                // file stays.
                if (compdata != null && compdata.TryGetValue("compids", out var cids) && cids != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(IdsPath));
                    // Keeps the first comma field of each line, and only fields that parse as an
                    // int.
                    File.WriteAllText(IdsPath, string.Join("\n", Encoding.UTF8.GetString(cids).Split('\n').Select(l => l.Split(',')[0].Trim()).Where(l => int.TryParse(l, out _))) + "\n");
                    // With compobj beside it, each id's code too (compobj lines: id, kind, code, ...).
                    if (compdata.TryGetValue("compobj", out var objs) && objs != null)
                    {
                        var code = Encoding.UTF8.GetString(objs).Split('\n').Select(l => l.Split(',')).Where(f => f.Length > 2).GroupBy(f => f[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[2].Trim());
                        File.WriteAllText(CodesPath, string.Join("\n", File.ReadAllLines(IdsPath).Select(id => code.TryGetValue(id, out var c) ? c : "?")) + "\n");
                    }
                }
                var res = Compute(compids, compdata);
                // Any exception also returns null.
                if (res.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return null; }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Id as four hex digits. For example, (0x0200, 135) becomes "0200 135".
                File.WriteAllText(FilePath, string.Join("\n", res.Select(l => $"{l.Id:X4} {l.Limiet}")) + "\n");
                return string.Join(", ", res.Select(l => $"{l.Titel} {l.Limiet}"));
            }
            catch (Exception) { return null; }
        }
    }
}
