/*
 * Merges several mods of a game database into one by turning each mod's copy into row-level text
 * operations against the game's own file, then replaying them all. Build reads the game file and
 * every mod, passing non-plain bytes through LegacyMerge.Aes first. It adds tables that only mods
 * carry and applies the publisher's update patches to a separate base. It then runs Diff per mod
 * with the per-mod remap from LegacyMerge.Renumber. The ops go through WholeRows and Conflicts,
 * loose patches get colliding numbers moved by RenumberPatches and Rewrite, and Line serialises
 * everything into one tab-separated bundle. That bundle is saved under Dir, read back through
 * EaDbPatch onto the database, and rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    // 4.0: DB-bundel = wat mods veranderen, t.o.v. wat het spel na toepassen heeft.
    //
    // Waarom: de backend patcht de database bestand voor bestand en de voorfilter
    // zegt "bestand wijkt af" als twee mods er ergens anders aan hebben gewijzigd.
    // Dan ging dat hele bestand apart, dus niet met mods die het eigenlijke gedeelte
    // wel hebben. Dit maakt er per mod een lijst van wijzigingen van (tekst, per
    // aangeraakte rij) die de backend op EA's eigen bestand toepast; dan zet elke
    // mod alleen wat ze zelf doet en botsingen worden regel-voor-regel gemeld.
    internal static class DbBundle
    {
        /// <summary>
        /// ThreadStatic fields start at their default on every thread, so storing the inverse makes
        /// Enabled true on a thread that never set it.
        /// </summary>
        [ThreadStatic] private static bool disabled;
        /// <summary>
        /// Per-thread output folder; while it is null, Dir falls back to the db_bundle folder under
        /// the app data path.
        /// </summary>
        [ThreadStatic] public static string OutDir;
        public static bool Enabled { get => !disabled; set => disabled = !value; }
        public static string Dir => OutDir ?? Path.Combine(Backend.AppData, "db_bundle");

        /// <summary>
        /// Lists one mod's changes as bundle lines, with an empty mod name, no remap, deletions
        /// allowed and no layout substitution. The bytes are parsed as given, and a mod table that
        /// the game file lacks makes Diff throw.
        /// </summary>
        public static string DiffText(byte[] game, string metaXml, byte[] mod)
        {
            var g = EaDb.Parse(game);
            var m = EaDb.Parse(mod);
            var ml = EaMeta.Parse(metaXml);
            // Several long names can share one short name; grouping keeps the first, so lookups by
            // short name have exactly one answer.
            var byShort = ml.GroupBy(kv => kv.Value.Short).ToDictionary(x => x.Key, x => x.First());
            EaMetaTable metaOf(EaTable t) => byShort.TryGetValue(t.Short, out var kv) ? kv.Value : LegacyMerge.Synthetic(t);
            string longOf(string s) => byShort.TryGetValue(s, out var kv) ? kv.Key : s;
            var ops = Diff("", g, m, new Dictionary<string, Dictionary<long, long>>(), false, metaOf, longOf);
            var sb = new StringBuilder();
            // Each op becomes one line ending in a bare '\n', the same form Build writes.
            foreach (var o in ops) sb.Append(Line(o)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Fallback composite keys by long table name, used when a table's own key is missing, is
        /// artificialkey or is not present on both sides; for example a teamplayerlinks row is
        /// identified by its teamid and playerid together.
        /// </summary>
        private static readonly Dictionary<string, string[]> LinkKeys = new(StringComparer.Ordinal)
        {
            ["teamplayerlinks"] = new[] { "teamid", "playerid" },
            ["leagueteamlinks"] = new[] { "leagueid", "teamid" },
            ["teamkits"] = new[] { "teamkitid" },
        };
        public const string EaUpdateFolder = "data/db/brinemex_ea_update/";
        /// <summary>
        /// Extra entries whose name starts with this prefix are treated by Build as publisher
        /// updates; the rest of the name is read as "who|when".
        /// </summary>
        public const string EaPrefix = "ea-update:";
        /// <summary>
        /// Key fields whose new numbers in loose patches may be moved when they collide. Each value
        /// lists the fields in other tables that hold the same number and must follow, e.g. a moved
        /// formationid also rewrites sourceformationid. An empty list means only the key column of
        /// the table itself is rewritten.
        /// </summary>
        private static readonly Dictionary<string, string[]> PatchRenumber = new(StringComparer.Ordinal)
        {
            ["formationid"] = new[] { "formationid", "sourceformationid" },
            ["dynamicimageid"] = new[] { "dynamicimageid" },
            ["mentalityid"] = new string[0],
        };
        public static string UserPatchDir => Path.Combine(Backend.AppData, "db_patch");

        /// <summary>
        /// Returns each .tsv in the patch folder as ("db_patch/" + file name, UTF-8 text), ordered
        /// case-insensitively by path. A missing folder gives an empty list, and an IO error
        /// returns whatever was read before it.
        /// </summary>
        public static List<(string, string)> UserPatches()
        {
            var list = new List<(string, string)>();
            try
            {
                if (!Directory.Exists(UserPatchDir)) return list;
                foreach (var f in Directory.GetFiles(UserPatchDir, "*.tsv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    list.Add(("db_patch/" + Path.GetFileName(f), File.ReadAllText(f, Encoding.UTF8)));
            }
            catch (Exception) { }
            return list;
        }
        // Erkenning van de map zelf: bestanden toegevoegd of weggehaald.
        public static string UserPatchStamp()
        {
            try
            {
                if (!Directory.Exists(UserPatchDir)) return "";
                return string.Join(";", Directory.GetFiles(UserPatchDir, "*.tsv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => { var fi = new FileInfo(f); return $"{fi.Name}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}"; }));
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Comparison form of a value: null becomes the \x02 marker so it never equals an empty
        /// string, and doubles use round-trip "R" with the invariant culture, so 0.1 reads "0.1" on
        /// any system locale.
        /// </summary>
        private static string V(object v) => v == null ? "\x02" : v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)!;
        /// <summary>
        /// Bundle encoding of a value: it percent-escapes the characters that split lines, columns
        /// (tab), pairs (|) and name from value (=), plus % itself, so the text splits back
        /// unambiguously; e.g. "a=b|c" becomes "a%3Db%7Cc".
        /// </summary>
        private static string Esc(object v)
        {
            if (v == null) return "%00";
            if (v is long l) return l.ToString(CultureInfo.InvariantCulture);
            if (v is double dd) return dd.ToString("R", CultureInfo.InvariantCulture);
            // Values that are not null, long or double are expected to be strings here.
            var s = (string)v;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
                switch (c)
                {
                    case '%': sb.Append("%25"); break;
                    case '\t': sb.Append("%09"); break;
                    case '\n': sb.Append("%0A"); break;
                    case '\r': sb.Append("%0D"); break;
                    case '|': sb.Append("%7C"); break;
                    case '=': sb.Append("%3D"); break;
                    case '\0': sb.Append("%00"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }
        private static string Pairs(List<KeyValuePair<string, object>> p)
            => string.Join("|", p.Select(kv => kv.Key + "=" + Esc(kv.Value)));
        /// <summary>
        /// N lines carry the wanted row count as the fourth column, D lines only the key, and I/U
        /// lines key and fields, e.g. "U\tplayers\tplayerid=5\toverallrating=80".
        /// </summary>
        private static string Line(Op o)
        {
            if (o.Kind == "N") return "N\t" + o.Table + "\t" + Pairs(o.Key) + "\t" + o.Count.ToString(CultureInfo.InvariantCulture);
            if (o.Kind == "D") return "D\t" + o.Table + "\t" + Pairs(o.Key);
            return o.Kind + "\t" + o.Table + "\t" + Pairs(o.Key) + "\t" + Pairs(o.Fields);
        }
        /// <summary>
        /// One change by one mod. Key identifies the row and Fields holds the values to set. All,
        /// filled only for U, holds every compared field so WholeRows can widen a partial update to
        /// the full row.
        /// </summary>
        private sealed class Op
        {
            public string Mod, Kind, Table;
            public int Count;
            public List<KeyValuePair<string, object>> Key = new(), Fields = new();
            public List<KeyValuePair<string, object>> All;
        }

        private static List<Op> Diff(string mod, EaDb game, EaDb db, Dictionary<string, Dictionary<long, long>> remap,
            bool outdated, Func<EaTable, EaMetaTable> metaOf, Func<string, string> longOf, Func<EaTable, EaTable, EaTable> pick = null)
        {
            var ops = new List<Op>();
            foreach (var mt in db.Tables)
            {
                // A table the game file lacks throws, so Build adds mod-only tables to its bases
                // before diffing.
                var gt = game.Tables.FirstOrDefault(t => t.Short == mt.Short)
                    ?? throw new InvalidDataException("tabel " + mt.Short + " staat niet in het spel");
                if (pick != null) gt = pick(mt, gt);
                if (mt.Short == "DbIl") continue;
                // An unchanged table yields no ops only when there is no remap; with a remap the
                // rows must still be compared, because renumbering can change them.
                if (remap.Count == 0 && LegacyMerge.SameTable(mt, gt)) continue;
                // Metadata comes from the game table, so both sides are decoded with the same
                // field names.
                var meta = metaOf(gt);
                var gr = new EaRows(gt, meta);
                var mr = new EaRows(mt, meta);
                // alleen velden die zowel in EA's tabel als in die van de mod staan
                var present = new HashSet<string>(mr.Fields.Select(f => f.Item2));
                var common = gr.Fields.Select(f => f.Item2).Where(present.Contains).ToList();
                // artificialkey is never compared, so a table whose only shared field is
                // artificialkey yields nothing.
                var cmp = common.Where(n => n != "artificialkey").ToList();
                if (cmp.Count == 0) continue;
                var longName = longOf(gt.Short);
                // Mod rows are renumbered before comparison, so rows moved by LegacyMerge.Renumber
                // appear with their new ids in every op.
                var modRows = mr.Rows.Select(r => LegacyMerge.Remapped(r, remap)).ToList();
                // herkenning: eigen sleutel, anders een koppel-sleutel; twee rijen met
                // dezelfde sleutel tellen als geen bruikbare sleutel
                string[] key = null;
                // The table's own key is preferred; the link-table pair is used only when all of
                // its fields are shared.
                if (gr.Key != null && gr.Key != "artificialkey" && common.Contains(gr.Key)) key = new[] { gr.Key };
                else if (LinkKeys.TryGetValue(longName, out var lk) && lk.All(common.Contains)) key = lk;
                // Joins the key values with \x01, e.g. teamid 1 and playerid 7 give "1\x017".
                Func<Dictionary<string, object>, string> kof = r => string.Join("\x01", key.Select(k => V(r[k])));
                // A key that repeats on either side cannot pair rows, so such tables fall back to
                // matching by content.
                if (key == null || !Unique(gr.Rows, kof) || !Unique(modRows, kof))
                {
                    // rijen zonder bruikbare sleutel: vergelijken op inhoud, en
                    // tellen hoe vaak die inhoud voorkomt
                    Func<Dictionary<string, object>, string> rowid = r => string.Join("\x01", cmp.Select(f => V(r[f])));
                    var cnt = new Dictionary<string, (int, Dictionary<string, object>)>();
                    // Each entry stores the count and the last row with that content.
                    foreach (var r in gr.Rows) { var k = rowid(r); cnt[k] = (cnt.TryGetValue(k, out var x) ? x.Item1 + 1 : 1, r); }
                    var mcnt = new Dictionary<string, (int, Dictionary<string, object>)>();
                    var mOrder = new List<string>();
                    foreach (var r in modRows)
                    {
                        var k = rowid(r);
                        // mOrder keeps the first appearance of each content, so the ops follow the
                        // mod's row order.
                        if (!mcnt.ContainsKey(k)) mOrder.Add(k);
                        mcnt[k] = (mcnt.TryGetValue(k, out var x) ? x.Item1 + 1 : 1, r);
                    }
                    // Mod contents come first, then contents only the game has, so each distinct
                    // content is visited once.
                    foreach (var k in mOrder.Concat(cnt.Keys.Where(x => !mcnt.ContainsKey(x))))
                    {
                        cnt.TryGetValue(k, out var gc); mcnt.TryGetValue(k, out var mc);
                        // Equal counts need nothing. For example, a content found twice in the
                        // game and three times in the mod gives N with Count 3; a game-only
                        // content has a default mc and gives Count 0.
                        if (gc.Item1 == mc.Item1) continue;
                        if (outdated && mc.Item1 < gc.Item1) continue;   // verouderde mod: geen rijen weghalen
                        // The default tuple has a null row, so the game row is used for contents
                        // the mod no longer has.
                        var row = mc.Item2 ?? gc.Item2;
                        // N ops use all compared fields as their key, because no smaller set
                        // identifies the row.
                        ops.Add(new Op { Mod = mod, Kind = "N", Table = longName, Count = mc.Item1, Key = cmp.Select(f => new KeyValuePair<string, object>(f, row[f])).ToList() });
                    }
                    continue;
                }
                var keyset = new HashSet<string>(key);
                // Key fields are left out of Fields because the op already carries them in Key.
                var cmpFields = cmp.Where(n => !keyset.Contains(n)).ToList();   // de sleutel zit al in Key
                // Game keys are distinct here (checked by Unique above), so ToDictionary meets no
                // duplicates.
                var gmap = gr.Rows.ToDictionary(kof);
                var ids = new HashSet<string>();
                foreach (var r in modRows)
                {
                    var id = kof(r); ids.Add(id);
                    var key_ = key.Select(f => new KeyValuePair<string, object>(f, r[f])).ToList();
                    // A key the game lacks becomes an insert carrying every compared non-key
                    // field.
                    if (!gmap.TryGetValue(id, out var g)) { ops.Add(new Op { Mod = mod, Kind = "I", Table = longName, Key = key_, Fields = cmpFields.Select(f => new KeyValuePair<string, object>(f, r[f])).ToList() }); continue; }
                    // Fields are compared by their V form, so a U carries only what changed, while
                    // All keeps the whole row for WholeRows.
                    var fl = cmpFields.Where(f => V(g[f]) != V(r[f])).Select(f => new KeyValuePair<string, object>(f, r[f])).ToList();
                    if (fl.Count > 0) ops.Add(new Op { Mod = mod, Kind = "U", Table = longName, Key = key_, Fields = fl,
                        All = cmpFields.Select(f => new KeyValuePair<string, object>(f, r[f])).ToList() });
                }
                // Game rows whose key the mod no longer has become deletes, except for outdated
                // mods.
                if (!outdated)
                    foreach (var r in gr.Rows)
                        if (!ids.Contains(kof(r)))
                            ops.Add(new Op { Mod = mod, Kind = "D", Table = longName, Key = key.Select(f => new KeyValuePair<string, object>(f, r[f])).ToList() });
            }
            return ops;
        }

        /// <summary>
        /// Field order does not matter: each field only needs a match in name, type, bit offset and
        /// width, along with the same record size and field count.
        /// </summary>
        private static bool SameLayout(EaTable a, EaTable b)
            => a.RecSize == b.RecSize && a.Fields.Count == b.Fields.Count
               && a.Fields.All(f => b.Fields.Any(x => x.Short == f.Short && x.Type == f.Type && x.Bit == f.Bit && x.Bits == f.Bits));
        /// <summary>
        /// True only when the layouts differ, the field counts match, every game field exists in
        /// the mod with the same type and at least the same width, and at least one is strictly
        /// wider; e.g. a 10-bit field that is 12 bits in the mod. Bit offsets are not checked.
        /// </summary>
        private static bool Wider(EaTable mod, EaTable game)
        {
            if (SameLayout(mod, game) || mod.Fields.Count != game.Fields.Count) return false;
            bool any = false;
            foreach (var gf in game.Fields)
            {
                var mf = mod.Fields.FirstOrDefault(f => f.Short == gf.Short);
                if (mf == null || mf.Type != gf.Type || mf.Bits < gf.Bits) return false;
                if (mf.Bits > gf.Bits) any = true;
            }
            return any;
        }

        /// <summary>
        /// HashSet.Add returns false on a repeat, so All stops at the first duplicate key.
        /// </summary>
        private static bool Unique(List<Dictionary<string, object>> rows, Func<Dictionary<string, object>, string> k)
        {
            var seen = new HashSet<string>();
            return rows.All(r => seen.Add(k(r)));
        }

        /// <summary>
        /// Walks ops in mod order. When a U hits a row that a different, earlier mod last inserted
        /// or updated, it is widened to its All fields, so the later mod's whole row wins instead
        /// of a mix of both. A D clears the row's owner, and N ops take no part.
        /// </summary>
        private static void WholeRows(List<Op> ops)
        {
            var filled = new Dictionary<string, string>();
            foreach (var o in ops)
            {
                if (o.Kind == "N") continue;
                var iid = o.Table + "\x01" + string.Join("|", o.Key.Select(kv => kv.Key + "=" + V(kv.Value)));
                if (o.Kind == "U" && o.All != null && filled.TryGetValue(iid, out var fr) && fr != o.Mod) o.Fields = o.All;
                if (o.Kind == "D") filled.Remove(iid); else filled[iid] = o.Mod;
            }
        }

        /// <summary>
        /// Checks ops in order for four clashes between different mods: different N counts for one
        /// row, a delete of a row another mod inserted or updated, an insert or update of a row
        /// another mod deleted, and one field set to different values. Nothing is changed; clashes
        /// are only counted per table for the log, and the later mod still wins when the bundle is
        /// applied.
        /// </summary>
        private static void Conflicts(List<Op> ops, List<string> log)
        {
            var setBy = new Dictionary<string, (string mod, string val)>();
            var insBy = new Dictionary<string, string>();
            var delBy = new Dictionary<string, string>();
            var cntSig = new Dictionary<string, (string mod, int count)>();
            var perTable = new SortedDictionary<string, (int n, List<string> sample)>(StringComparer.Ordinal);
            foreach (var o in ops)
            {
                var iid = o.Table + "\x01" + string.Join("|", o.Key.Select(kv => kv.Key + "=" + V(kv.Value)));
                // Messages show at most the first three key pairs to keep log lines short.
                var key = string.Join("|", o.Key.Take(3).Select(kv => kv.Key + "=" + V(kv.Value)));
                if (o.Kind == "N")
                {
                    // Two mods asking for the same count of a row agree, so only a different count
                    // from a different mod is reported.
                    if (cntSig.TryGetValue(iid, out var pc) && pc.mod != o.Mod && pc.count != o.Count)
                        Conflict(o, $"rij x{o.Count} ({pc.mod}: x{pc.count})");
                    cntSig[iid] = (o.Mod, o.Count);
                }
                else if (o.Kind == "D")
                {
                    if (insBy.TryGetValue(iid, out var by) && by != o.Mod) Conflict(o, key + " weg (aangepast door " + by + ")");
                    // A delete clears the insert record, so a later delete by yet another mod is
                    // not reported against it.
                    delBy[iid] = o.Mod; insBy.Remove(iid);
                }
                else
                {
                    if (delBy.TryGetValue(iid, out var by) && by != o.Mod) Conflict(o, key + " terug (weg in " + by + ")");
                    foreach (var kv in o.Fields)
                    {
                        var sid = iid + "\x01" + kv.Key; var val = V(kv.Value);
                        // For example, mod A setting overallrating to 80 and mod B to 82 logs
                        // "overallrating (A: 80 -> 82)", with the null marker shown as "leeg".
                        if (setBy.TryGetValue(sid, out var p) && p.mod != o.Mod && p.val != val)
                            Conflict(o, key + " " + kv.Key + " (" + p.mod + ": " + p.val.Replace("\x02", "leeg") + " -> " + val.Replace("\x02", "leeg") + ")");
                        setBy[sid] = (o.Mod, val);
                    }
                    insBy[iid] = o.Mod;
                }
            }
            // One line per table in ordinal order, with the total and up to three samples.
            foreach (var kv in perTable)
                log.Add($"!  {kv.Key}: {kv.Value.n} keer door meerdere mods anders gezet, de latere mod wint ({string.Join("; ", kv.Value.sample)})");

            void Conflict(Op op, string what)
            {
                if (!perTable.TryGetValue(op.Table, out var cur)) cur = (0, new List<string>());
                if (cur.sample.Count < 3) cur.sample.Add(what);
                perTable[op.Table] = (cur.n + 1, cur.sample);
            }
        }

        /// <summary>
        /// Normalises a value for RowSig: null, the null marker and a NUL string all become "",
        /// numbers are rounded to four decimals so 0.30000000000000004 and 0.3 both give "0.3", and
        /// other text stays as it is.
        /// </summary>
        private static string SigVal(string s)
        {
            if (s == null || s == "\x02" || s == "\0") return "";
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return s;
            return Math.Round(d, 4).ToString("R", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Fields are sorted by name, so two rows written in a different field order still get the
        /// same signature.
        /// </summary>
        private static string RowSig(IEnumerable<KeyValuePair<string, string>> fields)
            => string.Join("|", fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + SigVal(kv.Value)));
        /// <summary>
        /// Takes the mod name from an entry like "Kits: patch.tsv" (giving "Kits") and drops the
        /// mod-file extension the code checks for. Entries with no ": ", or starting with it,
        /// return null and are never renumbered.
        /// </summary>
        private static string PatchMod(string name)
        {
            int i = name.IndexOf(": ", StringComparison.Ordinal);
            if (i <= 0) return null;
            var mod = name.Substring(0, i);
            return mod.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) ? mod.Substring(0, mod.Length - 8) : mod;
        }
        /// <summary>
        /// Loose patches insert rows with their own key numbers. When such a number is already used
        /// for a different new row by the mod ops or by another mod's patch, this mod's rows get a
        /// free number and its patch texts are rewritten to match. It returns a new list, so the
        /// caller's list is not modified.
        /// </summary>
        private static List<(string, string)> RenumberPatches(IList<(string entry, string text)> extra, List<Op> ops, EaDb game, Dictionary<string, EaMetaTable> metaLong, List<string> log)
        {
            var outp = (extra ?? new List<(string, string)>()).ToList();
            if (outp.Count == 0) return outp;
            // Patches that cannot be read become null and are passed through untouched; Build
            // reports them later.
            var read = outp.Select(e => { try { return EaDbPatch.Read(e.text); } catch (Exception) { return null; } }).ToList();
            var tabs = new Dictionary<string, string>(StringComparer.Ordinal);   // tabel -> sleutelveld
            var gameKeys = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
            var rng = new Dictionary<string, (long lo, long hi)>(StringComparer.Ordinal);
            var used = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var op in read.Where(r => r != null).SelectMany(r => r))
            {
                // Only single-key inserts on a key listed in PatchRenumber count, and the first
                // such insert decides the key field for its table.
                if (op.Kind != "I" || tabs.ContainsKey(op.Table) || op.Key.Count != 1 || !PatchRenumber.ContainsKey(op.Key[0].Key)) continue;
                if (!metaLong.TryGetValue(op.Table, out var mt)) continue;
                var gt = game.Tables.FirstOrDefault(t => t.Short == mt.Short);
                if (gt == null) continue;
                var gr = new EaRows(gt, mt);
                // The patch must insert by the table's real key, or the table is not renumbered.
                if (gr.Key != op.Key[0].Key) continue;
                tabs[op.Table] = gr.Key;
                gameKeys[op.Table] = new HashSet<long>(gr.Rows.Select(r => Convert.ToInt64(r[gr.Key], CultureInfo.InvariantCulture)));
                // used starts at the largest game number, or 0 for an empty table, and only grows.
                used[op.Table] = gameKeys[op.Table].DefaultIfEmpty().Max();
                var fld = gr.Fields.First(f => f.Item2 == gr.Key);
                // The usable range runs from the metadata's low bound over the field's bit width,
                // e.g. 10 bits from 0 gives 0..1023. Fields of 62 bits or more use a fixed cap, so
                // the shift cannot overflow.
                long lo = EaMeta.RangeLow(fld.Item3), hi = lo + (fld.Item1.Bits >= 62 ? 2305843009213693951L : ((1L << fld.Item1.Bits) - 1));
                // A metadata rangehigh can only narrow the range, never widen it.
                if (fld.Item3 != null && fld.Item3.TryGetValue("rangehigh", out var rh) && long.TryParse(rh, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h) && h < hi) hi = h;
                rng[op.Table] = (lo, hi);
            }
            if (tabs.Count == 0) return outp;
            var newSigs = new Dictionary<string, Dictionary<long, (string mod, string sig)>>(StringComparer.Ordinal);
            var claimed = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
            foreach (var t in tabs.Keys)
            {
                newSigs[t] = new Dictionary<long, (string, string)>();
                // Game numbers are taken from the start, so a new number never reuses one.
                claimed[t] = new HashSet<long>(gameKeys[t]);
            }
            // New rows from the mod ops claim their numbers first and register their signatures as
            // the first owners of those numbers.
            foreach (var op in ops)
            {
                if (op.Kind != "I" || !tabs.TryGetValue(op.Table, out var kf) || op.Key.Count != 1 || op.Key[0].Key != kf) continue;
                long nv = Convert.ToInt64(op.Key[0].Value, CultureInfo.InvariantCulture);
                claimed[op.Table].Add(nv);
                used[op.Table] = Math.Max(used[op.Table], nv);
                // Numbers the game already has are edits of existing rows, not new rows, so no
                // signature is kept for them.
                if (gameKeys[op.Table].Contains(nv)) continue;
                newSigs[op.Table][nv] = (op.Mod, RowSig(op.Fields.Select(kv => new KeyValuePair<string, string>(kv.Key, V(kv.Value)))));
            }
            // Every patch insert is claimed before any renumbering, so a moved row cannot land on
            // a number that a later patch uses.
            for (int i = 0; i < read.Count; i++)
            {
                if (read[i] == null) continue;
                foreach (var op in read[i])
                {
                    if (op.Kind != "I" || !tabs.TryGetValue(op.Table, out var k) || op.Key.Count != 1 || op.Key[0].Key != k) continue;
                    var key = op.Key[0];
                    if (long.TryParse(key.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nv))
                    {
                        claimed[op.Table].Add(nv); used[op.Table] = Math.Max(used[op.Table], nv);
                    }
                }
            }
            // Mods are handled in order of first appearance, so an earlier mod's patch rows keep
            // their numbers and later ones move.
            foreach (var mod in outp.Select(e => PatchMod(e.entry)).Where(m => m != null).Distinct().ToList())
            {
                var file = Enumerable.Range(0, outp.Count).Where(i => PatchMod(outp[i].entry) == mod && read[i] != null).ToList();
                var change = new Dictionary<string, Dictionary<long, long>>(StringComparer.Ordinal);
                var colliding = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                var pend = new List<(string tab, long nv, string sig)>();
                foreach (var i in file)
                    foreach (var op in read[i])
                    {
                        if (op.Kind != "I" || !tabs.TryGetValue(op.Table, out var k) || op.Key.Count != 1 || op.Key[0].Key != k) continue;
                        var key = op.Key[0];
                        // Non-numeric keys and numbers the game already has are never moved.
                        if (!long.TryParse(key.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nv) || gameKeys[op.Table].Contains(nv)) continue;
                        pend.Add((op.Table, nv, RowSig(op.Fields)));
                    }
                foreach (var (table, nv, sig) in pend)
                {
                    // A move is needed only when another mod holds the number with different
                    // content; the same mod or identical content keeps it. E.g. mod A inserts
                    // formationid 900 with one signature and mod B's patch inserts 900 with
                    // another, so B's row moves.
                    if (!newSigs[table].TryGetValue(nv, out var first) || first.mod == mod || first.sig == sig) continue;
                    if (!change.TryGetValue(table, out var nm)) change[table] = nm = new Dictionary<long, long>();
                    if (!nm.ContainsKey(nv))
                    {
                        // The next number above the largest used; past the high bound it scans up
                        // from the low bound for the first unclaimed one. E.g. used 1023 with high
                        // 1023 gives 1024, which is too large, so the scan starts at the low
                        // bound.
                        long k2 = used[table] + 1;
                        if (k2 > rng[table].hi) { k2 = rng[table].lo; while (k2 <= rng[table].hi && claimed[table].Contains(k2)) k2++; }
                        // With no free number the row keeps its number and the clash is logged;
                        // that row then replaces the earlier one.
                        if (k2 > rng[table].hi) { log.Add($"!  {table}: geen vrije {tabs[table]} meer voor {mod} ({nv} botst met {first.mod}); die rij overschrijft die van {first.mod}"); continue; }
                        nm[nv] = k2; claimed[table].Add(k2); used[table] = Math.Max(used[table], k2);
                        if (!colliding.TryGetValue(table, out var c)) colliding[table] = c = new HashSet<string>();
                        c.Add(first.mod);
                    }
                }
                // This mod's rows are registered at their final numbers, so later mods are checked
                // against them.
                foreach (var (table, nv, sig) in pend)
                {
                    long tgt = change.TryGetValue(table, out var nm) && nm.TryGetValue(nv, out var x) ? x : nv;
                    newSigs[table][tgt] = (mod, sig);
                }
                if (change.Count == 0) continue;
                foreach (var tc in change)
                    log.Add($"!  {tc.Key}: {tc.Value.Count} nieuwe rijen van {mod} hadden een {tabs[tc.Key]} die {string.Join(", ", colliding[tc.Key])} " +
                            "al voor een andere rij gebruikt; ze krijgen een vrij nummer (" + string.Join(", ", tc.Value.Select(x => $"{x.Key}->{x.Value}")) + ")");
                // Every patch file of this mod gets the same map, so references in its other rows
                // follow the moved numbers.
                foreach (var i in file) outp[i] = (outp[i].entry, Rewrite(outp[i].text, change, tabs));
            }
            return outp;
        }
        /// <summary>
        /// Rewrites key numbers line by line. Blank lines, '#' lines, S lines and lines with fewer
        /// than three columns stay as they are. The third column (key pairs) is rewritten, and the
        /// fourth (field pairs) too unless the line is N, where it holds a count.
        /// </summary>
        private static string Rewrite(string text, Dictionary<string, Dictionary<long, long>> map, Dictionary<string, string> keyOf)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f.Length < 3 || f[0] == "S") continue;
                var table = f[1];
                // Picks the map for a field. In a renumbered table only its own key column uses
                // that table's map. Elsewhere the fields listed in PatchRenumber follow it, except
                // the key column of another renumbered table with the same key name, which keeps
                // its own numbering.
                Dictionary<long, long> For(string field)
                {
                    foreach (var kv in map)
                    {
                        var key = keyOf[kv.Key];
                        if (table == kv.Key) { if (field != key) continue; return kv.Value; }
                        if ((keyOf.TryGetValue(table, out var mk) && mk == key && field == key)
                            || !PatchRenumber[key].Contains(field)) continue;
                        return kv.Value;
                    }
                    return null;
                }
                string Pairs(string s)
                {
                    if (string.IsNullOrEmpty(s)) return s;
                    var p = s.Split('|');
                    for (int k = 0; k < p.Length; k++)
                    {
                        int e = p[k].IndexOf('=');
                        if (e <= 0) continue;
                        var m = For(p[k].Substring(0, e));
                        // Only numeric values found in the map change, e.g. with 900->1024,
                        // "formationid=900" becomes "formationid=1024".
                        if (m != null && long.TryParse(p[k].Substring(e + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                            && m.TryGetValue(n, out var to)) p[k] = p[k].Substring(0, e + 1) + to.ToString(CultureInfo.InvariantCulture);
                    }
                    return string.Join("|", p);
                }
                f[2] = Pairs(f[2]);
                if (f.Length > 3 && f[0] != "N") f[3] = Pairs(f[3]);
                lines[i] = string.Join("\t", f);
            }
            // CRLF was folded to '\n' above, so the result uses bare newlines.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Bestand database: wat alle mods (mods) in volgorde veranderen, t.o.v. EA's eigen bestand.
        /// Geeft de herbouwde database terug; extra = losse patches, waaronder updates van EA.
        /// </summary>
        public static byte[] Build(string file, byte[] game, string metaXml, IList<(string entry, byte[] data)> mods,
            ISet<string> outdated, IList<(string entry, string text)> extra, List<string> log)
        {
            // identische kopieën tellen maar een keer
            var uniq = new List<(string entry, byte[] data)>();
            // Length is compared before content; the first copy keeps its position and entry name.
            foreach (var m in mods) if (!uniq.Any(u => u.data.Length == m.data.Length && u.data.SequenceEqual(m.data))) uniq.Add(m);
            mods = uniq;
            // Remembers the input form, so the result is converted back the same way at the end.
            bool wasCompressed = !LegacyMerge.IsPlainDb(game);
            EaDb parse(byte[] d) => EaDb.Parse(LegacyMerge.IsPlainDb(d) ? d : LegacyMerge.Aes(d, false));
            var g = parse(game);
            var modDbs = mods.Select(m => parse(m.data)).ToList();
            // Re-parses the metadata on each call; it is used only for log text.
            string longName(string s)
            {
                if (metaXml != null)
                {
                    var long0 = EaMeta.Parse(metaXml).FirstOrDefault(kv => kv.Value.Short == s).Key;
                    if (long0 != null) return long0;
                }
                return s;
            }
            // tabellen die een mod heeft maar het spel niet: toevoegen
            var newTables = new List<EaTable>();
            var layoutBase = new Dictionary<string, EaTable>();   // een breder veld in de tabel van een mod (zie Wider)
            // The first mod to carry a table the game lacks supplies it, and the first mod with a
            // wider version of a game table becomes that table's base.
            for (int i = 0; i < modDbs.Count; i++) foreach (var mt in modDbs[i].Tables)
            {
                var ct = g.Tables.FirstOrDefault(t => t.Short == mt.Short);
                if (ct == null) { if (!newTables.Any(t => t.Short == mt.Short)) { newTables.Add(mt); log.Add($"  tabel {mt.Short} komt uit {mods[i].entry}: nieuw in de database ({mt.Records.Count} rijen)"); } }
                else if (Wider(mt, ct) && !layoutBase.ContainsKey(mt.Short)) { layoutBase[mt.Short] = mt; log.Add($"  tabel {longName(mt.Short)}: {mods[i].entry} heeft andere velden (breedte) dan het spel; die tabel van {mods[i].entry} is de basis"); }
            }
            // Tables are cloned so a base never shares record arrays with a mod; the short name is
            // also added to Order so the table is written out.
            EaDb addNew(EaDb db) { foreach (var nt in newTables) if (!db.Tables.Any(t => t.Short == nt.Short)) { db.Tables.Add(CloneTable(nt)); db.Order.Add(nt.Short); } return db; }
            // The wider base is used only for mods whose table has exactly the base's layout;
            // other mods diff against the game table.
            EaTable pick(EaTable mt, EaTable gt) { if (!layoutBase.TryGetValue(mt.Short, out var b) || !SameLayout(b, mt)) return gt; return b; }
            g = addNew(g);
            // diffBase is a separate parse, so applying the bundle to g later cannot change what
            // the mods were compared with.
            var diffBase = addNew(parse(game));
            // g takes the wider layout, so mod values that need the extra width fit when applied.
            for (int i = 0; i < g.Tables.Count; i++) if (layoutBase.TryGetValue(g.Tables[i].Short, out var base0)) g.Tables[i] = CloneTable(base0);
            var metaLong = metaXml != null ? EaMeta.Parse(metaXml) : new Dictionary<string, EaMetaTable>();
            var byShort = metaLong.GroupBy(kv => kv.Value.Short).ToDictionary(x => x.Key, x => x.First());
            var meta = new Dictionary<string, EaMetaTable>(metaLong);
            // Tables without metadata borrow a deep copy of the field metadata of another table
            // with the same layout, or get LegacyMerge.Synthetic. They are registered with the
            // short name as their long name.
            foreach (var t in g.Tables) if (!byShort.ContainsKey(t.Short))
            {
                var syn = g.Tables.FirstOrDefault(o => !ReferenceEquals(o, t)
                    && metaLong.Values.Any(m => m.Short == o.Short) && LegacyMerge.SameLayout(o, t));
                var m2 = syn != null
                    ? new EaMetaTable { Short = t.Short, FieldOrder = byShort[syn.Short].Value.FieldOrder.ToList(),
                        Fields = byShort[syn.Short].Value.Fields.ToDictionary(kv => kv.Key, kv => new Dictionary<string, string>(kv.Value)) }
                    : LegacyMerge.Synthetic(t);
                meta[t.Short] = m2; byShort[t.Short] = new KeyValuePair<string, EaMetaTable>(t.Short, m2);
            }
            EaMetaTable metaOf(EaTable t) => byShort.TryGetValue(t.Short, out var kv) ? kv.Value : LegacyMerge.Synthetic(t);
            string longOf(string s) => byShort.TryGetValue(s, out var kv) ? kv.Key : s;
            var log2 = new List<string>();
            // remap[i] holds mod i's renumbered ids and is passed to its Diff below.
            var remap = LegacyMerge.Renumber(g, modDbs, metaOf, mods.Select(m => m.entry).ToList(), log2);
            log.AddRange(log2);
            // EA-updates eerst, apart van de mods
            var updLines = new System.Text.StringBuilder();
            EaDb afterUpd = null; var upSeen = new HashSet<string>();
            var extraKept = new List<(string, string)>();
            foreach (var (entry, text) in extra ?? (IList<(string, string)>)new List<(string, string)>())
            {
                if (!entry.StartsWith(EaPrefix, StringComparison.Ordinal)) { extraKept.Add((entry, text)); continue; }
                var p = entry.Substring(EaPrefix.Length);
                int bar = p.IndexOf('|');
                // Without '|' both who and when are the whole rest of the entry name.
                var who = bar < 0 ? p : p.Substring(0, bar);
                var when = bar < 0 ? p : p.Substring(bar + 1);
                try
                {
                    var norm = text.Replace("\r\n", "\n").TrimEnd('\n');
                    // Identical update texts, after normalising line endings, are applied only
                    // once.
                    if (!upSeen.Add(norm)) continue;
                    var patch = EaDbPatch.Read(text);
                    // The first update starts from a fresh parse with the new tables, and each
                    // later one stacks on the result.
                    var baseDb = afterUpd ?? addNew(parse(game));
                    EaDbPatch.Apply(baseDb, meta, patch);
                    afterUpd = baseDb;
                    updLines.Append("# ---- EA-update uit ").Append(who).Append(" (").Append(when).Append(") ----\n").Append(norm).Append('\n');
                    log.Add($"  EA-update uit {who}: {patch.Count} wijzigingen van EA zelf, apart in {file.Replace('/', '_')}.ea_update.tsv");
                }
                catch (Exception ex) { log.Add("!  EA-update van " + who + " (" + when + ") niet apart gezet: " + ex.Message + "; die telt niet mee"); }
            }
            // A failed update was neither applied nor kept, so it drops out entirely.
            extra = extraKept;
            // per mod de wijzigingen t.o.v. EA's bestand met update; geeft dat er meer dan
            // t.o.v. EA's bestand zonder update, dan telt die laatste
            var ops = new List<Op>();
            for (int i = 0; i < mods.Count; i++)
            {
                var useUpd = afterUpd != null;
                var oOut = outdated != null && outdated.Contains(mods[i].entry);
                // Diffed against the updated base; when updates exist, it is also diffed against
                // the plain base below.
                var o = Diff(mods[i].entry, useUpd ? afterUpd : diffBase, modDbs[i], remap[i], oOut, metaOf, longOf, pick);
                if (useUpd)
                {
                    var oBase = Diff(mods[i].entry, diffBase, modDbs[i], remap[i], oOut, metaOf, longOf, pick);
                    // Fewer ops against the plain file means the mod was made on the file before
                    // the update. For example, 3 ops plain against 40 on top of the update keeps
                    // the 3, so the mod does not undo the update's changes.
                    if (oBase.Count < o.Count)
                    {
                        log.Add($"  {mods[i].entry}: {oBase.Count} wijzigingen t.o.v. EA's eigen bestand (daarop gemaakt, zonder EA's update; " +
                            $"bovenop de update waren het er {o.Count}); EA's update blijft");
                        ops.AddRange(oBase);
                        continue;
                    }
                }
                ops.AddRange(o);
                log.Add(useUpd ? $"  {mods[i].entry}: {o.Count} eigen wijzigingen bovenop EA's update"
                               : $"  {mods[i].entry}: {o.Count} wijzigingen t.o.v. EA");
            }
            // WholeRows runs first, so the conflict checks see widened updates. RenumberPatches
            // gets the updated base, so rows the update added count as game numbers.
            WholeRows(ops);
            Conflicts(ops, log);
            extra = RenumberPatches(extra, ops, afterUpd ?? diffBase, metaLong, log);
            var sb = new StringBuilder();
            sb.Append("# ZENDETIA Launcher 4.0: DB-bundel voor ").Append(file).Append(", toegepast op EA's eigen bestand\n");
            sb.Append("# I = rij erbij (of velden bij), U = velden aanpassen, D = rij weg, N = precies zoveel van deze rij\n");
            // GroupBy keeps the first-appearance order of mods and each mod's op order.
            foreach (var grp in ops.GroupBy(o => o.Mod))
            {
                sb.Append("# ---- ").Append(grp.Key).Append(" ----\n");
                foreach (var o in grp) sb.Append(Line(o)).Append('\n');
            }
            foreach (var (entry, text) in extra ?? new List<(string, string)>())
            {
                // Patches that fail to read are logged and left out of the bundle.
                try { EaDbPatch.Read(text); }
                catch (Exception ex) { log.Add("!  " + entry + " niet toegepast: " + ex.Message); continue; }
                sb.Append("# ---- ").Append(entry).Append(" ----\n");
                sb.Append(text.Replace("\r\n", "\n").TrimEnd('\n')).Append('\n');
            }
            var bundle = sb.ToString();
            var bundlePath = Path.Combine(Dir, file.Replace('/', '_') + ".ea_update.tsv");
            // Write errors are ignored and the build goes on; an update file left from an earlier
            // run is deleted when there are no updates now.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, file.Replace('/', '_') + ".tsv"), bundle, new UTF8Encoding(false));
                if (updLines.Length > 0) File.WriteAllText(bundlePath,
                    "# ZENDETIA Launcher 4.0: wat EA zelf veranderde (online update), voor " + file + "; eerst toegepast\n" + updLines, new UTF8Encoding(false));
                else if (File.Exists(bundlePath)) File.Delete(bundlePath); }
            catch (Exception) { }
            // The saved bundle excludes the updates, but the applied text puts them first so the
            // mods' ops land on top of them.
            bundle = updLines + bundle;   // toepassen in volgorde: eerst EA, dan de mods
            var applied = EaDbPatch.Apply(g, meta, EaDbPatch.Read(bundle));
            log.AddRange(applied.Select(l => "  " + l.TrimStart()));
            var outb = g.Build();
            // Output is converted back through LegacyMerge.Aes only when the game input was not
            // plain.
            if (!wasCompressed) return outb;
            return LegacyMerge.Aes(outb, true);
        }
        /// <summary>
        /// Copies every byte array so edits to the clone leave the source untouched; the Fields
        /// list is new, but its elements are shared.
        /// </summary>
        internal static EaTable CloneTable(EaTable nt) => new()
        {
            Short = nt.Short,
            Flags = nt.Flags,
            RecSize = nt.RecSize,
            RecBits = nt.RecBits,
            Valid = nt.Valid,
            HdrRest = (byte[])nt.HdrRest.Clone(),
            Fields = nt.Fields.ToList(),
            Records = nt.Records.Select(r => (byte[])r.Clone()).ToList(),
            Strings = (byte[])nt.Strings.Clone(),
        };
    }
}
