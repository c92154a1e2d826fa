/*
 * Merges mods' competition data into the game's by turning each source into '+' and '-' changes
 * and replaying them in order. Merge decodes the files and builds one change set per mod with
 * Diff, comparing the mod's files with the game's or, for a mod marked as built on another, with
 * the first mod's files. Parse adds a further set from each mod's hand-written patch lines. Apply
 * replays every set on one model keyed by folder path: Obj gives each compobj row a path, and
 * ToPaths rewrites reference columns to those paths. At the end, competitions are renumbered by
 * place and references are mapped back to numbers.
 */
namespace IxdeTor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

static class CompdataPatch
{
    /// <summary>
    /// True when the trimmed text parses as a whole number, negative numbers included; rows whose
    /// first column fails this are not treated as data rows.
    /// </summary>
    static bool IsId(string s) { long t; return long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out t); }

    // The file as its non-empty rows.
    public static List<string> Lines(string text) => text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();

    // The competition objects: their rows by folder path, the path of each id and the paths in reading order.
    sealed class Obj
    {
        public readonly List<string> Order = new();                        // the folder paths, in reading order
        public readonly Dictionary<string, string[]> Rows = new(StringComparer.Ordinal);   // folder path + its row without its number
        public readonly Dictionary<string, string> PathOf = new(StringComparer.Ordinal);   // its folder path, by id

        /// <summary>
        /// Reads rows of at least five columns whose first column is a number: id, type, folder, a
        /// fourth column and parent id. Shorter rows are ignored, a repeated id makes ToDictionary
        /// throw, and two rows that end on the same path throw below.
        /// </summary>
        public Obj(IEnumerable<string> lines)
        {
            var rows = lines.Select(l => l.Split(',')).Where(p => p.Length >= 5 && IsId(p[0])).ToList();
            var byId = rows.ToDictionary(p => p[0].Trim());
            var memo = new Dictionary<string, string>();
            // Builds paths recursively and memoises them per id. For example, id 3 of type 4 with
            // folder "B" under id 1 with folder "A" gives "A/B", while other types keep their bare
            // folder. The depth cap stops a parent chain that loops back on itself.
            string path(string id, int depth)
            {
                if (memo.TryGetValue(id, out var m)) return m;
                var p = byId[id]; var folder = p[2].Trim(); var type = p[1].Trim(); var parent = p[4].Trim();
                // A folder of type 4 or 5 sits under its parent's path.
                if ((type == "4" || type == "5") && byId.ContainsKey(parent) && parent != id && depth < 8)
                    folder = path(parent, depth + 1) + "/" + folder;
                return memo[id] = folder;
            }
            // Every path is known before any row is stored, so a parent id can be turned into its
            // path below; a parent id with no row stays as raw text.
            foreach (var p in rows) PathOf[p[0].Trim()] = path(p[0].Trim(), 0);
            foreach (var p in rows)
            {
                var fp = PathOf[p[0].Trim()];
                if (Rows.ContainsKey(fp)) throw new InvalidOperationException("compobj: " + fp + " staat er meer dan eens in");
                var parentPath = PathOf.TryGetValue(p[4].Trim(), out var sp) ? sp : p[4].Trim();
                // This is the stored layout that Diff and Apply rely on: path, type, the untrimmed
                // fourth column and parent path. Columns past the fifth are dropped.
                Rows[fp] = new[] { fp, p[1].Trim(), p[3], parentPath };
                Order.Add(fp);
            }
        }
    }

    // Whether a field reads like a path rather than a number.
    static bool LooksLikePath(string s) => s.Length > 1 && (s[0] == 'C' || s[0] == 'S' || s[0] == 'G') && char.IsDigit(s[1]);

    // A row with its reference columns named by the objects' paths instead of their ids.
    static string[] ToPaths(string file, string line, Obj o)
    {
        var p = line.Split(',');
        if (!IsId(p[0])) return p;
        // LegacyMerge.RefCols picks the id columns. A value there is swapped only when it is a
        // known id, so other numbers stay numbers.
        foreach (var c in LegacyMerge.RefCols(file, p).Distinct())
            if (c < p.Length && o.PathOf.TryGetValue(p[c].Trim(), out var path)) p[c] = path;
        return p;
    }

    /// <summary>
    /// Rows count as equal only when every column matches exactly, spaces included.
    /// </summary>
    static string Key(string[] p) => string.Join(",", p);

    // A mod's compdata as the changes to make to another's, by matching the competition
    // objects on their folder: the folder names what a competition is, its number doesn't.
    // Rows that come out the same in both are left off; compobj is done first.
    public static List<string[]> Diff(Dictionary<string, List<string>> bas, Dictionary<string, List<string>> mod, bool keepRemovals = true)
    {
        var changes = new List<string[]>();
        var bo = new Obj(bas["compobj"]);
        // A mod without its own compobj is read against the base's objects, so it yields no
        // compobj changes.
        var mo = mod.TryGetValue("compobj", out var mc) ? new Obj(mc) : bo;
        var tpaths = new HashSet<string>(mo.Order);
        // Without keepRemovals nothing of the base is taken off.
        if (keepRemovals)
            foreach (var path in bo.Order.Where(p => !tpaths.Contains(p))) changes.Add(new[] { "-", "compobj", path });
        // This list simulates the order Apply will hold once those removals are made; with
        // keepRemovals off, it keeps every base path.
        var order = bo.Order.Where(p => tpaths.Contains(p) || !keepRemovals).ToList();
        var baseRow = order.ToDictionary(p => p, p => bo.Rows[p]);
        string? prev = null;
        foreach (var path in mo.Order)
        {
            var row = mo.Rows[path];
            // A path is emitted when it is new, when its row differs or when its predecessor
            // changed, and the order is then moved as Apply will move it. Example: for base A,B,C
            // and mod B,A,C, '+B' after "" gives B,A,C. A then follows B and C follows A, so B is
            // the only change.
            var at = order.IndexOf(path);
            var was = at > 0 ? order[at - 1] : null;
            if (!baseRow.TryGetValue(path, out var b) || !b.SequenceEqual(row) || was != prev)
            {
                // These seven fields are exactly what Parse demands of '+ compobj'; an empty last
                // field means the front.
                changes.Add(new[] { "+", "compobj", path, row[1], row[2], row[3], prev ?? "" });
                if (at >= 0) order.RemoveAt(at);
                order.Insert(prev != null ? order.IndexOf(prev) + 1 : 0, path);
                baseRow[path] = row;
            }
            prev = path;
        }
        foreach (var file in LegacyMerge.CompFiles)
        {
            if (file == "compobj" || !mod.TryGetValue(file, out var modL)) continue;
            // Rows are compared as counts of path-translated keys, so the same row under a
            // different numbering still matches.
            var bas_ = Tally((bas.TryGetValue(file, out var b0) ? b0 : new List<string>()).Select(l => Key(ToPaths(file, l, bo))));
            var modKeys = modL.Select(l => Key(ToPaths(file, l, mo))).ToList();
            var mod_ = Tally(modKeys);
            if (keepRemovals)
                foreach (var kv in bas_)
                {
                    mod_.TryGetValue(kv.Key, out var n);
                    // One '-' is emitted per missing copy; a row twice in the base and once in the
                    // mod gives a single removal.
                    for (int i = n; i < kv.Value; i++) changes.Add(new[] { "-", file }.Concat(kv.Key.Split(',')).ToArray());
                }
            var add = new Dictionary<string, int>();
            foreach (var kv in mod_) { bas_.TryGetValue(kv.Key, out var n); if (kv.Value > n) add[kv.Key] = kv.Value; }
            // Additions follow the mod's own row order, and each key with a surplus over the base
            // is listed as often as the mod holds it, so Apply brings it up to that count.
            foreach (var k in modKeys)
            {
                if (add.TryGetValue(k, out var n) && n > 0) { changes.Add(new[] { "+", file }.Concat(k.Split(',')).ToArray()); add[k] = n - 1; }
            }
        }
        return changes;
    }

    static Dictionary<string, int> Tally(IEnumerable<string> rows)
    {
        var m = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var l in rows) m[l] = m.TryGetValue(l, out var n) ? n + 1 : 1;
        return m;
    }

    // One change per line, tab-separated: '+' or '-', the file and its columns. Empty
    // lines and lines starting with '#' are skipped; a line that doesn't fit is logged.
    public static List<string[]> Parse(string text, string source, List<string> log)
    {
        var changes = new List<string[]>();
        int no = 0;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // The counter also counts blank and comment lines, so the logged line numbers match
            // the text.
            no++;
            if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
            var f = raw.Split('\t');
            for (int i = 0; i < f.Length; i++)
                if (f.Length <= 1 || f[1].Trim() != "compobj" || i != 4) f[i] = f[i].Trim();
            var w = f.Length > 1 ? f[1].ToLowerInvariant() : "";
            if (w.EndsWith(".txt")) w = w.Substring(0, w.Length - 4);
            if (f.Length > 1) f[1] = w;
            var at = source + ", regel " + no;
            // Only the first failing check is logged; the bad line is dropped and parsing goes on.
            if (f.Length < 3 || (f[0] != "+" && f[0] != "-"))
                log.Add("!  " + at + ": verwacht '+' of '-', het bestand en de kolommen");
            else if (!LegacyMerge.CompFiles.Contains(w))
                log.Add("!  " + at + ": '" + w + "' is geen compdata-bestand");
            else if (w == "compobj" && f[0] == "+" && f.Length != 7)
                log.Add("!  " + at + ": '+ compobj' wil pad, type, naam, ouder en de rij ervoor");
            else if (f[0] == "+" && f.Contains("*"))
                log.Add("!  " + at + ": '*' alleen bij '-'");
            else changes.Add(f);
        }
        return changes;
    }

    // Applies each set of changes in turn to the game's compdata, the competition objects
    // first, then the rows of the other files. Returns the files with every competition
    // renumbered by its place and every reference to it moved along.
    public static Dictionary<string, List<string>> Apply(Dictionary<string, List<string>> game,
        IList<(string label, List<string[]> changes)> sets, List<string> log)
    {
        // The game must hold compobj. Every change set meets this one path-keyed model, which is
        // renumbered only at the end.
        var go = new Obj(game["compobj"]);
        var rows = go.Order.ToDictionary(p => p, p => go.Rows[p], StringComparer.Ordinal);
        var order = new List<string>(go.Order);
        var lines = LegacyMerge.CompFiles.Where(f => f != "compobj" && game.ContainsKey(f))
            .ToDictionary(f => f, f => game[f].Select(l => ToPaths(f, l, go)).ToList());
        foreach (var (label, changes) in sets)
        {
            int added = 0, removed = 0, rowsAdded = 0, rowsRemoved = 0, already = 0, miss = 0;
            foreach (var c in changes.Where(c => c[1] == "compobj"))
            {
                var path = c[2];
                if (c[0] == "-")
                {
                    // Missed compobj and row removals share one counter; only the first five are
                    // named.
                    if (rows.Remove(path)) { order.Remove(path); removed++; }
                    else if (++miss <= 5) log.Add("!  " + label + ": compobj " + path + " staat er niet in");
                }
                else
                {
                    // A '+' for a path already present replaces and moves it. An empty predecessor
                    // puts the path first; a missing predecessor puts it last with a log line.
                    if (rows.ContainsKey(path)) order.Remove(path);
                    rows[path] = new[] { path, c[3], c[4], c[5] };
                    var below = c[6];
                    if (below.Length > 0 && !rows.ContainsKey(below))
                    {
                        log.Add("!  " + label + ": compobj " + path + " hoort na " + below + ", dat er niet in staat; achteraan");
                        order.Add(path);
                    }
                    else order.Insert(below.Length > 0 ? order.IndexOf(below) + 1 : 0, path);
                    added++;
                }
            }
            // These are the places after this set's compobj changes, which InsertAt uses.
            var pos = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < order.Count; i++) pos[order[i]] = i;
            var added2 = new Dictionary<string, int>(StringComparer.Ordinal);
            var before = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var c in changes.Where(c => c[1] != "compobj"))
            {
                if (!lines.TryGetValue(c[1], out var L)) lines[c[1]] = L = new();
                var want = c.Skip(2).ToArray();
                if (c[0] == "-")
                {
                    // A '-' with '*', or one that is a prefix of a longer row, removes every
                    // match; otherwise only the first row of the same length is removed. For
                    // example, '- f X' removes both X,1 and X,2.
                    bool removeAll = want.Contains("*") || (L.Count > 0 && L.Any(p => p.Length > want.Length && Matches(p, want)));
                    int n = L.Count;
                    if (removeAll) L.RemoveAll(p => Matches(p, want));
                    else { int i = L.FindIndex(p => p.Length == want.Length && Matches(p, want)); if (i >= 0) L.RemoveAt(i); }
                    if (L.Count == n && ++miss <= 5) log.Add("!  " + label + ": " + c[1] + " " + string.Join(",", want) + " staat er niet in");
                    rowsRemoved += n - L.Count;
                }
                else
                {
                    var key = Key(want);
                    var fk = c[1] + "\t" + key;
                    added2.TryGetValue(fk, out var n);
                    // The n-th '+' of a row in this set is met by the n-th copy present before the
                    // set, so replaying a mod over data that holds its row does not double it.
                    if (!before.TryGetValue(fk, out var had)) before[fk] = had = L.Count(p => Key(p) == key);
                    added2[fk] = n + 1;
                    if (had > n) { already++; continue; }
                    L.Insert(InsertAt(L, want, pos, c[1] == "standings"), want);
                    rowsAdded++;
                }
            }
            log.Add("  " + label + $": compobj +{added} -{removed}, regels +{rowsAdded} -{rowsRemoved}" +
                    (already > 0 ? $", {already} stonden er al" : "") + (miss > 5 ? $", {miss} niet gevonden" : ""));
        }
        // The id is the competition's number within this file; references move to it.
        var newId = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ids run from 0 in the final order, not in the game's old numbering.
        for (int i = 0; i < order.Count; i++) newId[order[i]] = i.ToString(CultureInfo.InvariantCulture);
        var result = new Dictionary<string, List<string>> { ["compobj"] = order.Select(path =>
        {
            var r = rows[path]; var name = path.Substring(path.LastIndexOf('/') + 1);
            // The folder becomes the path's last segment again; a parent that maps to no path is
            // written as it stands.
            return string.Join(",", newId[path], r[1], name, r[2], newId.TryGetValue(r[3], out var x) ? x : r[3]);
        }).ToList() };
        // A row that names a competition that isn't there is left out, and logged.
        int gone = 0;
        foreach (var entry in lines)
        {
            var f = entry.Key;
            var keep = new List<string>();
            foreach (var l in entry.Value)
            {
                var p = (string[])l.Clone();
                bool maybe = IsId(p[0]) || newId.ContainsKey(p[0]) || LooksLikePath(p[0]);
                bool ok = true;
                if (maybe) foreach (var c in LegacyMerge.RefCols(f, p).Distinct())
                    if (c < p.Length)
                    {
                        // A reference that is still a number is kept; any other unmapped text is a
                        // path that is gone and drops the row.
                        if (newId.TryGetValue(p[c], out var nid)) p[c] = nid;
                        else if (!IsId(p[c])) ok = false; // a path that no longer resolves
                    }
                if (!ok) { if (++gone <= 5) log.Add("!  " + f + ": " + string.Join(",", l) + " noemt een competitie die er niet (meer) is; weggelaten"); continue; }
                keep.Add(string.Join(",", p));
            }
            result[f] = keep;
        }
        if (gone > 5) log.Add($"!  {gone} regels noemden een competitie die er niet (meer) is; weggelaten");
        return result;
    }

    // A change lines up in what it named; what it leaves out, it leaves to the others.
    static bool Matches(string[] p, string[] want)
    {
        // Extra row columns are ignored, '*' matches anything, and only the row's side is trimmed.
        if (p.Length < want.Length) return false;
        for (int i = 0; i < want.Length; i++)
            if (want[i] != "*" && p[i].Trim() != want[i]) return false;
        return true;
    }

    // Where a new row goes: after the last row of the same competition, or failing that
    // before the first row whose competition comes later in compobj.
    static int InsertAt(List<string[]> lines, string[] row, Dictionary<string, int> pos, bool siblings = false)
    {
        // Column 0 is taken as the competition, so a new row goes after the last row with the same
        // value.
        for (int i = lines.Count - 1; i >= 0; i--)
            if (lines[i][0] == row[0]) return i + 1;
        int slash = row[0].LastIndexOf('/');
        // For standings, after the last row of a competition in the same folder.
        if (siblings && slash > 0)
        {
            var dir = row[0].Substring(0, slash + 1);
            for (int i = lines.Count - 1; i >= 0; i--)
                if (lines[i][0].StartsWith(dir, StringComparison.Ordinal) && lines[i][0].IndexOf('/', dir.Length) < 0) return i + 1;
        }
        // Example: with the order A,B,C and rows A,A,C, a new B row lands at index 2, before C. If
        // no later competition is found, the row goes last.
        if (pos.TryGetValue(row[0], out var p))
            for (int i = 0; i < lines.Count; i++)
                if (pos.TryGetValue(lines[i][0], out var q) && q > p) return i;
        return lines.Count;
    }

    // The game's compdata with every mod's compdata and patch lines merged in, in order.
    // A mod that names another it builds on is diffed against the first mod's merged
    // compdata; an outdated mod's removals are not taken over. Files that come out
    // unchanged keep their original bytes.
    public static Dictionary<string, byte[]> Merge(Dictionary<string, byte[]> game,
        IList<(string name, Dictionary<string, byte[]> files)> mods,
        IDictionary<string, string>? builtOn, IList<(string mod, string label, string text)>? patches,
        ISet<string>? outdated, List<string> log)
    {
        Func<byte[], List<string>> lines = d => Lines(Encoding.UTF8.GetString(d));
        var cur = game.ToDictionary(kv => kv.Key, kv => lines(kv.Value));
        var sets = new List<(string, List<string[]>)>();
        Dictionary<string, List<string>>? last = null;
        // Listed mods come first, then names that only have patches. Each name is handled once,
        // and its diff set comes before its patch set.
        var modNames = mods.Select(m => m.name)
            .Concat((patches ?? new List<(string, string, string)>()).Select(p => p.mod)).Distinct().ToList();
        foreach (var mod in modNames)
        {
            var m = mods.ToList().FindIndex(x => x.name == mod);
            if (m >= 0)
            {
                var files = mods[m].files.ToDictionary(kv => kv.Key, kv => lines(kv.Value));
                var bas = cur;
                // last holds the game's files with the first mod's files laid over them, not
                // applied results. The first mod is never diffed against it.
                if (m > 0 && last != null && builtOn != null && builtOn.TryGetValue(mod, out var onMod) && !string.IsNullOrWhiteSpace(onMod))
                {
                    bas = last;
                    log.Add("  " + mod + ": gebouwd op de compdata van " + onMod.Trim() + ", zijn wijzigingen daartegen");
                }
                var mergedBy = cur.ToDictionary(kv => kv.Key, kv => files.TryGetValue(kv.Key, out var f) ? f
                    : bas.TryGetValue(kv.Key, out var b) ? b : kv.Value);
                last ??= mergedBy;
                // For an outdated mod, Diff is called without removals, so only its additions and
                // changes are taken.
                bool whole = outdated == null || !outdated.Contains(mod);
                var changes = Diff(bas, files, whole);
                sets.Add((mod + " (hele compdata als wijzigingen)", changes));
            }
            var own = (patches ?? new List<(string, string, string)>()).Where(p => p.mod == mod).ToList();
            if (own.Count > 0)
                sets.Add((mod + ": " + string.Join(", ", own.Select(p => p.label)),
                    own.SelectMany(p => Parse(p.text, mod + ": " + p.label, log)).ToList()));
        }
        if (sets.Count == 0) return game.ToDictionary(kv => kv.Key, kv => kv.Value);
        var merged = Apply(cur, sets, log);
        var result = new Dictionary<string, byte[]>();
        // Only compdata files the game itself has are written back.
        foreach (var f in LegacyMerge.CompFiles)
        {
            if (!game.ContainsKey(f)) continue;
            // A file whose lines come out the same is the file again; otherwise it keeps
            // the line ending it was read with.
            var eol = Encoding.UTF8.GetString(game[f]).Contains("\r\n") ? "\r\n" : "\n";
            var fm = f == "compobj" ? merged["compobj"]
                : merged.TryGetValue(f, out var o) ? o : cur[f];
            // A file whose lines are unchanged keeps its exact original bytes; a changed file is
            // written with a final line ending.
            result[f] = fm.SequenceEqual(cur[f]) ? game[f]
                : Encoding.UTF8.GetBytes(string.Join(eol, fm) + eol);
        }
        return result;
    }
}
