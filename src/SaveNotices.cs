/*
 * Turns the competition codes each save slot lists as extra and missing into short paired Dutch
 * and English advice about which league mods to switch. CompetitionMods maps each code to the mod
 * file that adds it and whether that file is on, reading each file through a cache. For builds
 * that map lazily, sorts each save's codes into mods to switch on, mods to switch off, mods the
 * launcher can add, and codes with no known mod. It then merges saves with identical advice into
 * one sentence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal static class SaveNotices
    {
        /// <summary>
        /// An entry stays valid only while the file's UTC write time and length both match; a
        /// change in either rereads the file.
        /// </summary>
        private static readonly Dictionary<string, (DateTime w, long s, List<string> codes)> cache
            = new Dictionary<string, (DateTime, long, List<string>)>(StringComparer.OrdinalIgnoreCase);

        private static List<string> CodesOf(string path, string gameDir)
        {
            var fi = new FileInfo(path);
            // The cached list instance itself is returned, so callers only read it.
            if (cache.TryGetValue(path, out var c) && c.w == fi.LastWriteTimeUtc && c.s == fi.Length) return c.codes;
            List<string> r;
            // Any read or parse failure gives an empty list, which is cached too, so a broken file
            // is not reread until its time or size changes.
            try { r = SaveAddLeague.NewCompetitions(SaveAddLeague.ReadMod(path, gameDir), new HashSet<string>()); }
            catch (Exception) { r = new List<string>(); }
            cache[path] = (fi.LastWriteTimeUtc, fi.Length, r);
            return r;
        }

        /// <summary>The competition codes the given mod files add: which mod each comes from, and whether the file
        /// it's in is on or off now. A code several files add is taken from a file that is on first, and among those
        /// from the file modified most recently.</summary>
        internal static Dictionary<string, ModOf> CompetitionMods(IEnumerable<(string name, string path, bool on)> mods, string gameDir)
        {
            var comp = new Dictionary<string, ModOf>(StringComparer.Ordinal);
            // True sorts before false when descending, so files that are on come first, newest
            // first within each group. Together with the ContainsKey check, the first file to
            // claim a code wins. Example: if an off file changed today and an on file changed last
            // year both add X, X maps to the on file.
            foreach (var m in mods.Where(m => File.Exists(m.path)).OrderByDescending(m => m.on).ThenByDescending(m => File.GetLastWriteTimeUtc(m.path)))
                foreach (var code in CodesOf(m.path, gameDir))
                    if (!comp.ContainsKey(code))
                        comp[code] = new ModOf { Mod = Path.GetFileNameWithoutExtension(m.name), On = m.on };
            return comp;
        }

        /// <summary>The competition codes the .fifamod files you have installed add: which mod each comes from, and
        /// whether that mod is on or off now.</summary>
        internal static Dictionary<string, ModOf> CompetitionMods(Env env)
            => CompetitionMods(Setup.GetConfiguredMods(env).Select(m => (m.Item1, m.Item2, m.Item3)), env?.GameDir);

        private static string List(IEnumerable<string> xs, string and)
        {
            var v = xs.ToList();
            // Example: A, B, C with "and" gives "A, B and C"; a single item gives "A"; an empty
            // list gives "".
            return v.Count > 1 ? string.Join(", ", v.Take(v.Count - 1)) + " " + and + " " + v[v.Count - 1] : string.Join("", v);
        }

        /// <summary>Describes why the given save slots won't load with the mods of now. Empty when every slot loads.</summary>
        internal static List<(string nl, string en)> For(IEnumerable<SaveLimits.Candidate> saves,
            Func<Dictionary<string, ModOf>> codeMods)
        {
            // The map stays null until a save has a concrete difference, so codeMods runs at most
            // once per call and not at all when no save needs it.
            Dictionary<string, ModOf> comp = null;
            var lines = new List<(string nl, string en, List<string> titles)>();
            foreach (var s in saves)
            {
                string nl, en;
                if (s.Extra == null || s.Missing == null || s.Extra.Count + s.Missing.Count == 0)
                {
                    nl = "ze zijn gemaakt met andere competitie-mods; ze laden weer als die mods weer zo staan";
                    en = "they were made with other league mods; they load again once those mods are back as they were";
                }
                else
                {
                    if (comp == null)
                    {
                        // A throwing or null delegate leaves an empty map, so every code then
                        // falls into the unknown group.
                        try { comp = codeMods?.Invoke(); } catch (Exception) { /* a corrupt mod file doesn't hide the rest */ }
                        comp = comp ?? new Dictionary<string, ModOf>();
                    }
                    var off = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    var on = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    var automatic = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    var other = new SortedSet<string>(StringComparer.Ordinal);
                    // A code the save has that comes from a mod now off means that mod should be
                    // switched on.
                    foreach (var code in s.Extra)
                        if (comp.TryGetValue(code, out var m) && !m.On) off.Add(m.Mod);
                        else other.Add(code);
                    foreach (var code in s.Missing)
                        if (comp.TryGetValue(code, out var m) && m.On) (LeagueMods.Of(m.Mod + ".fifamod")?.Kind == "data" ? automatic : on).Add(m.Mod);
                        else other.Add(code);
                    // When launcher-added mods would be the only advice, they move to the
                    // switch-off group. Example: only Missing X from an on data mod D gives "zet D
                    // uit".
                    if (off.Count + on.Count + other.Count == 0) { on.UnionWith(automatic); automatic.Clear(); }
                    var fix = new List<string>(); var fixEn = new List<string>();
                    if (off.Count > 0) { fix.Add("zet " + List(off, "en") + " aan"); fixEn.Add("switch " + List(off, "and") + " on"); }
                    if (on.Count > 0) { fix.Add("zet " + List(on, "en") + " uit"); fixEn.Add("switch " + List(on, "and") + " off"); }
                    if (automatic.Count > 0) { fix.Add(List(automatic, "en") + " kan de launcher er daarna bij zetten"); fixEn.Add("the launcher can then add " + List(automatic, "and")); }
                    if (other.Count > 0) { fix.Add("competitie " + List(other, "en") + " komt van een mod die niet in je lijst staat"); fixEn.Add("competition " + List(other, "and") + " comes from a mod that is not in your list"); }
                    nl = "om ze te spelen: " + string.Join("; ", fix);
                    en = "to play them: " + string.Join("; ", fixEn);
                }
                // Saves are grouped by exact Dutch text; with no match the default tuple has null
                // titles, which starts a new group.
                var line = lines.FirstOrDefault(x => x.nl == nl);
                if (line.titles == null) lines.Add((nl, en, new List<string> { s.Title }));
                else line.titles.Add(s.Title);
            }
            return lines.Select(g =>
            {
                // At most six titles are quoted; eight titles give six quoted ones followed by "
                // (+2)".
                var shown = string.Join(", ", g.titles.Take(6).Select(t => "\"" + t + "\"")) + (g.titles.Count > 6 ? $" (+{g.titles.Count - 6})" : "");
                // For one save, the plural phrases are rewritten to singular in both languages.
                return g.titles.Count == 1
                    ? ("Carrière " + shown + " laadt niet met je mods van nu: " + g.nl.Replace("om ze te spelen", "om hem te spelen").Replace("ze zijn gemaakt", "hij is gemaakt").Replace("ze laden weer", "hij laadt weer") + ".",
                       "Career " + shown + " does not load with your mods of now: " + g.en.Replace("to play them", "to play it").Replace("they were made", "it was made").Replace("they load again", "it loads again") + ".")
                    : ($"{g.titles.Count} carrières laden niet met je mods van nu ({shown}): {g.nl}.",
                       $"{g.titles.Count} careers do not load with your mods of now ({shown}): {g.en}.");
            }).ToList();
        }

        /// <summary>
        /// Mod is the file name without extension; On tells whether that file is currently on.
        /// </summary>
        internal sealed class ModOf { public string Mod; public bool On; }
    }
}
