/*
 * Parses text patches of tab-separated I/U/D/N lines and applies them to the tables of an EaDb,
 * returning the changed database bytes or log lines. Read turns each line into an Op, and Apply
 * then works in three stages. First, playernames inserts with nameid 44000 or more are moved into
 * dcplayernames, and players references to them are rewritten. Next, the ops are grouped by table
 * in order of first appearance and run against an EaRows copy of each table, using lazily built
 * hash indexes on the key columns. Last, each table is saved and a per-table count of inserts,
 * changed fields and deletions is logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeTor
{
/// <summary>
/// Szöveges dbpatch beolvasása és alkalmazása egy EA adatbázis tábláin.
/// Műveletek: I (beszúrás), U (módosítás), D (törlés), N (sorszám beállítása).
/// </summary>
internal static class EaDbPatch
{
    /// <summary>
    /// One parsed patch line. Key and Fields hold raw unescaped text, and Apply converts them to
    /// typed values per table.
    /// </summary>
    public sealed class Op
    {
        /// <summary>
        /// Lines of kind S are dropped by Read, and kinds other than I, U, D and N pass through but
        /// match no branch in Apply.
        /// </summary>
        public string Kind;                               // I, U, D, N
        public string Table;
        public List<KeyValuePair<string, string>> Key;    // kulcsmezők a sor azonosításához
        public List<KeyValuePair<string, string>> Fields; // I/U: beállítandó mezők
        /// <summary>
        /// Filled only for N, from the fourth column.
        /// </summary>
        public int Count;                                 // N: cél sorszám – a többletet töröljük, a hiányt üres sorral pótoljuk
    }

    // ---- szöveges formátum (dbpatch) ----------------------------------------

    static string Unesc(string s)
    {
        // Each %XX hex escape becomes the single char with that code, so "%7C" yields '|'. This
        // lets values carry the '|', tab or line-break characters that the format uses as
        // separators.
        return Regex.Replace(s, "%([0-9A-Fa-f]{2})", m =>
            ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }

    /// <summary>
    /// Parses "k1=v1|k2=v2" into ordered pairs. Only the first '=' splits a segment, so values may
    /// contain '='. Only the value is unescaped, and null or empty input gives an empty list.
    /// </summary>
    static List<KeyValuePair<string, string>> Pairs(string s)
    {
        var list = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(s)) return list;
        foreach (var seg in s.Split('|'))
        {
            int eq = seg.IndexOf('=');
            // A segment without '=', including the empty segment left by a trailing '|', rejects
            // the whole patch.
            if (eq < 0) throw new FormatException("no '=' in " + seg);
            var k = seg.Substring(0, eq);
            var v = Unesc(seg.Substring(eq + 1));
            // A repeated key keeps its first position but takes the later value, so "a=1|b=2|a=3"
            // gives [a=3, b=2].
            int ex = list.FindIndex(p => p.Key == k);
            if (ex >= 0) list[ex] = new KeyValuePair<string, string>(k, v);
            else list.Add(new KeyValuePair<string, string>(k, v));
        }
        return list;
    }

    /// <summary>A dbpatch szöveg beolvasása.</summary>
    public static List<Op> Read(string text)
    {
        var ops = new List<Op>();
        // A leading byte-order mark would otherwise become part of the first kind code.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Blank lines, including the one left by a trailing newline, are ignored.
            if (line.Length == 0) continue;
            var f = line.Split('\t');
            // The column-count check runs before the S skip, so S lines also need at least three
            // columns.
            if (f.Length < 3) throw new FormatException("bad patch line: " + line);
            var c = f.Length > 3 ? f[3] : "";
            if (f[0] == "S") continue; // az S sorokat kihagyjuk

            var op = new Op { Kind = f[0], Table = f[1], Key = Pairs(f[2]) };
            // An N line without a numeric fourth column throws here because c is then "".
            if (f[0] == "N") op.Count = int.Parse(c, CultureInfo.InvariantCulture);
            else op.Fields = Pairs(c);
            ops.Add(op);
        }
        return ops;
    }

    // ---- értékek típusa és összevetése --------------------------------------

    static object Typed(EaRows rows, string name, string text)
    {
        // rows.Fields tuples carry the field metadata in Item1, the column name in Item2 and range
        // data in Item3. A missing name gives the default tuple with a null Item1.
        var f = rows.Fields.FirstOrDefault(x => x.Item2 == name);
        if (f.Item1 == null) return null;
        // Numeric text that does not parse throws, which aborts the whole Apply.
        if (f.Item1.Type == 3) return long.Parse(text, CultureInfo.InvariantCulture);
        if (f.Item1.Type == 4) return double.Parse(text, CultureInfo.InvariantCulture);
        return text;
    }

    static bool Same(object a, object b)
    {
        // When either side is a double, values are compared numerically within 0.0001, so long 5
        // and double 5.00005 count as the same.
        if (a is double || b is double)
            return Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) -
                            Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 0.0001;
        return object.Equals(a, b);
    }

    /// <summary>
    /// Content equality used to find a row in buckets and in rows.Rows. It uses object.Equals, not
    /// Same, so long 5 and double 5.0 differ here.
    /// </summary>
    static bool RowEquals(Dictionary<string, object> a, Dictionary<string, object> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach (var kv in a)
        {
            object o;
            if (!b.TryGetValue(kv.Key, out o) || !object.Equals(kv.Value, o)) return false;
        }
        return true;
    }

    // ---- a patch alkalmazása -------------------------------------------------

    /// <summary>A műveletek alkalmazása a táblákon; visszaadja a naplósorokat.</summary>
    public static List<string> Apply(EaDb db, Dictionary<string, EaMetaTable> meta, List<Op> ops)
    {
        var log = new List<string>();

        // ---- 0. remap: playernames -> dcplayernames ----------------------------
        // A 44000 feletti playernames-beszúrások a dcplayernames táblába kerülnek.
        EaMetaTable dcpn;
        // The remap runs only when this database's meta knows dcplayernames. Otherwise playernames
        // inserts go through unchanged.
        if (meta.TryGetValue("dcplayernames", out dcpn))
        {
            var highNames = new List<Op>();
            foreach (var op in ops)
            {
                if (op.Table != "playernames" || op.Kind != "I") continue;
                var nid = op.Key.FirstOrDefault(kv => kv.Key == "nameid");
                long id;
                if (nid.Key != null &&
                    long.TryParse(nid.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) &&
                    id >= 44000)
                    highNames.Add(op);
            }

            if (highNames.Count > 0)
            {
                var dcRows = new EaRows(db.Table(dcpn.Short), dcpn);

                long next;
                Dictionary<string, string> ni;
                // Numbering starts at the meta range low bound of nameid, or 46000 without it, and
                // is raised past the largest existing nameid.
                next = (dcpn.Fields.TryGetValue("nameid", out ni)) ?
                          EaMeta.RangeLow(ni) : 46000;

                // a már meglévő nevek nameid-je újra felhasználható, az új nevek
                // a legnagyobb meglévő nameid után kapnak helyet
                var taken = new Dictionary<string, long>(StringComparer.Ordinal);
                // taken maps each existing name to the first nameid seen for it, so an inserted
                // name already present reuses that id.
                foreach (var er in dcRows.Rows)
                {
                    var n = Convert.ToInt64(er["nameid"], CultureInfo.InvariantCulture);
                    if (n >= next) next = n + 1;
                    object nv;
                    if (er.TryGetValue("name", out nv) && nv is string && !taken.ContainsKey((string)nv))
                        taken[(string)nv] = n;
                }
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                var newOps = new List<Op>(ops.Count);
                // When every name is reused, no id is allocated and last stays first - 1, so the
                // logged range reads like 46010..46009.
                long first = next, last = next - 1;
                foreach (var op in ops)
                {
                    if (op.Table == "playernames" && op.Kind == "I")
                    {
                        var nid = op.Key.FirstOrDefault(kv => kv.Key == "nameid");
                        long ln;
                        if (nid.Key != null &&
                            long.TryParse(nid.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ln) &&
                            ln >= 44000)
                        {
                            // A missing name field or null Fields yields "", and all such inserts
                            // then share one dcplayernames row.
                            var nm = op.Fields?.FirstOrDefault(kv => kv.Key == "name").Value ?? "";
                            long newId;
                            // Example: existing ids 46000 and 46001 make next 46002. Inserts 44010
                            // "A" and 44011 "A" both map to 46002, and only one dcplayernames
                            // insert is made.
                            if (!taken.TryGetValue(nm, out newId))
                            {
                                newId = next++;
                                taken[nm] = newId;
                                last = newId;
                                newOps.Add(new Op
                                {
                                    Kind = "I", Table = "dcplayernames",
                                    Key = new List<KeyValuePair<string, string>> {
                                        new KeyValuePair<string, string>(
                                            "nameid", newId.ToString(CultureInfo.InvariantCulture)) },
                                    Fields = new List<KeyValuePair<string, string>> {
                                        new KeyValuePair<string, string>("name", nm) }
                                });
                            }
                            // map is keyed on the nameid exactly as written in the patch, so the
                            // players rewrite matches only that same text.
                            map[nid.Value] = newId.ToString(CultureInfo.InvariantCulture);
                            // The original playernames op is dropped. The dcplayernames insert
                            // takes its place in the sequence.
                            continue;
                        }
                    }
                    newOps.Add(op);
                }
                // a players hivatkozásai az új nameid-re
                var refs = new HashSet<string>(StringComparer.Ordinal)
                                { "firstnameid", "lastnameid", "commonnameid", "playerjerseynameid" };
                // Only Fields of players ops are rewritten, for any kind, and Key values are left
                // as they were.
                foreach (var op in newOps)
                {
                    if (op.Table != "players" || op.Fields == null) continue;
                    for (int i = 0; i < op.Fields.Count; i++)
                    {
                        var kv = op.Fields[i];
                        string to;
                        if (refs.Contains(kv.Key) && map.TryGetValue(kv.Value, out to))
                            op.Fields[i] = new KeyValuePair<string, string>(kv.Key, to);
                    }
                }
                ops = newOps;
                log.Add(string.Format(
                    "playernames -> dcplayernames: {0} names remapped ({1}..{2})",
                    map.Count, first, last));
            }
        }
        // Tables keep the order in which they first appear, and ops keep their patch order within
        // a table. Interleaved ops of different tables therefore no longer run interleaved.
        var byTable = new List<KeyValuePair<string, List<Op>>>();
        foreach (var op in ops)
        {
            int k = byTable.FindIndex(x => x.Key == op.Table);
            if (k < 0) byTable.Add(new KeyValuePair<string, List<Op>>(op.Table, new List<Op> { op }));
            else byTable[k].Value.Add(op);
        }

        // Ordinal-sorted per-table counters: rows inserted, fields changed and rows deleted.
        var report = new SortedDictionary<string, int[]>(StringComparer.Ordinal); // +,~,-

        foreach (var grp in byTable)
        {
            var tname = grp.Key;
            var buf = grp.Value;

            EaMetaTable m;
            // A table missing from meta is skipped whole and never loaded or saved.
            if (!meta.TryGetValue(tname, out m))
            {
                log.Add(string.Format("{0}: not in this DB's meta, {1} operations left out", tname, buf.Count));
                continue;
            }

            var rows = new EaRows(db.Table(m.Short), m);
            var names = new HashSet<string>(rows.Fields.Select(f => f.Item2));

            var unknown = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var o in buf)
                foreach (var kv in o.Key.Concat(o.Fields ?? new List<KeyValuePair<string, string>>()))
                    if (!names.Contains(kv.Key)) unknown.Add(kv.Key);
            // Unknown columns are only logged here. The op loop drops them silently.
            if (unknown.Count > 0)
                log.Add(tname + ": fields not in this DB, left out: " + string.Join(", ", unknown));

            // Highest artificialkey in the table, or 0. Rows without the column count as 0.
            long maxkey = rows.Rows.Count == 0 ? 0 : rows.Rows.Max(r =>
            {
                object v;
                return r.TryGetValue("artificialkey", out v) ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L;
            });
            int ins = 0, upd = 0, del = 0;

            Func<List<KeyValuePair<string, object>>, List<Dictionary<string, object>>> findRows = null;
            Func<List<KeyValuePair<string, object>>, List<KeyValuePair<string, object>>, Dictionary<string, object>> makeRow = null;

            // Builds a full row with defaults by field type code (13 null, 0 "", 3 the range low
            // bound but at least 0, others 0.0). It then overlays key and fields and appends the
            // row to rows.Rows.
            makeRow = (key, fields) =>
            {
                var r = new Dictionary<string, object>();
                foreach (var f in rows.Fields)
                    r[f.Item2] = f.Item1.Type == 13 ? null
                               : f.Item1.Type == 0 ? (object)""
                               : f.Item1.Type == 3 ? (object)Math.Max(0L, EaMeta.RangeLow(f.Item3))
                               : 0.0;
                // Fields come after key, so a column named in both takes the field value.
                foreach (var kv in key.Concat(fields)) r[kv.Key] = kv.Value;
                // With no explicit artificialkey the row gets maxkey + 1. An explicit long one
                // raises maxkey so that later generated keys stay above it.
                if (names.Contains("artificialkey") &&
                    !key.Any(k => k.Key == "artificialkey") &&
                    !fields.Any(k => k.Key == "artificialkey"))
                    r["artificialkey"] = ++maxkey;
                else if (r.TryGetValue("artificialkey", out var ak) && ak is long)
                    maxkey = Math.Max(maxkey, (long)ak);
                rows.Rows.Add(r);
                ins++;
                return r;
            };

            // kulcsoszlopok szerinti hash-index
            var index = new Dictionary<string, Tuple<string[], Dictionary<string, List<Dictionary<string, object>>>>>();

            // One index per set of key column names, found by their ordinal-sorted signature and
            // built from rows.Rows on first use. An empty key gives signature "" for every row and
            // so matches all rows.
            Func<List<KeyValuePair<string, object>>, Tuple<Dictionary<string, List<Dictionary<string, object>>>, string>> indexOf = key =>
            {
                var cols = key.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
                var sig = string.Join("\x0001", cols);
                Tuple<string[], Dictionary<string, List<Dictionary<string, object>>>> ix;
                if (!index.TryGetValue(sig, out ix))
                {
                    var dict = new Dictionary<string, List<Dictionary<string, object>>>();
                    foreach (var r in rows.Rows)
                    {
                        var k = string.Join("\x0001", cols.Select(c => Sig(r[c])));
                        List<Dictionary<string, object>> l;
                        if (!dict.TryGetValue(k, out l)) dict[k] = l = new List<Dictionary<string, object>>();
                        l.Add(r);
                    }
                    index[sig] = ix = Tuple.Create(cols, dict);
                }
                var kd = key.ToDictionary(kv => kv.Key, kv => kv.Value);
                // Returns the bucket dictionary and the lookup string for this key's values,
                // joined in the same sorted column order as the rows were.
                return Tuple.Create(ix.Item2, string.Join("\x0001", cols.Select(c => Sig(kd[c]))));
            };

            // Returns a copy of the bucket so that callers can change the indexes while iterating.
            // A miss with a double key value falls back to a linear scan using the Same tolerance.
            findRows = key =>
            {
                var e = indexOf(key);
                var ix = e.Item1; var id = e.Item2;
                List<Dictionary<string, object>> hit;
                if (!ix.TryGetValue(id, out hit))
                {
                    // valós kulcsnál tűréssel keresünk
                    if (key.Any(kv => kv.Value is double))
                        return rows.Rows.Where(r => key.All(kv => Same(r[kv.Key], kv.Value))).ToList();
                }
                return hit == null ? new List<Dictionary<string, object>>() : hit.ToList();
            };

            // Removes the row by content from every index bucket and then from rows.Rows, taking
            // the first equal entry each time.
            Action<Dictionary<string, object>> removeRow = row =>
            {
                foreach (var ix in index.Values)
                {
                    var k = string.Join("\x0001", ix.Item1.Select(c => Sig(row[c])));
                    List<Dictionary<string, object>> l;
                    if (ix.Item2.TryGetValue(k, out l))
                    {
                        int i = l.FindIndex(x => RowEquals(x, row));
                        if (i >= 0) l.RemoveAt(i);
                    }
                }
                rows.Rows.RemoveAt(rows.Rows.FindIndex(x => RowEquals(x, row)));
            };

            // Adds the row to every index already built. Indexes built later scan rows.Rows and
            // pick it up there.
            Action<Dictionary<string, object>> indexRow = row =>
            {
                foreach (var ix in index.Values)
                {
                    var k = string.Join("\x0001", ix.Item1.Select(c => Sig(row[c])));
                    List<Dictionary<string, object>> l;
                    if (!ix.Item2.TryGetValue(k, out l)) ix.Item2[k] = l = new List<Dictionary<string, object>>();
                    l.Add(row);
                }
            };

            foreach (var op in buf)
            {
                // csak a táblában létező mezők, típusosan
                var key = op.Key.Where(kv => names.Contains(kv.Key))
                               .Select(kv => new KeyValuePair<string, object>(kv.Key, Typed(rows, kv.Key, kv.Value))).ToList();
                var fields = (op.Fields ?? new List<KeyValuePair<string, string>>())
                               .Where(kv => names.Contains(kv.Key))
                               .Select(kv => new KeyValuePair<string, object>(kv.Key, Typed(rows, kv.Key, kv.Value))).ToList();

                if (op.Kind == "I" || op.Kind == "U")
                {
                    var hit = findRows(key);
                    if (hit.Count == 0 && op.Kind == "I") indexRow(makeRow(key, fields));
                    else if (hit.Count == 0)
                        log.Add(tname + ": update finds no row with " +
                                string.Join("|", op.Key.Select(kv => kv.Key + "=" + kv.Value)));
                    foreach (var row in hit)
                    {
                        // A changed row is taken out of every bucket under its old values before
                        // they are overwritten, then re-indexed with the new ones. List.Remove
                        // here works by reference.
                        bool changed = fields.Any(kv => !Same(row[kv.Key], kv.Value));
                        if (changed)
                            foreach (var ix in index.Values)
                            {
                                List<Dictionary<string, object>> l;
                                if (ix.Item2.TryGetValue(string.Join("\x0001", ix.Item1.Select(c => Sig(row[c]))), out l)) l.Remove(row);
                            }
                        foreach (var kv in fields)
                        {
                            // upd counts changed fields, not rows: a U changing one field on three
                            // matched rows adds 3.
                            if (!Same(row[kv.Key], kv.Value)) { row[kv.Key] = kv.Value; upd++; }
                        }
                        if (changed) indexRow(row);
                    }
                }
                else if (op.Kind == "D")
                {
                    var hit = findRows(key);
                    foreach (var row in hit) { removeRow(row); del++; }
                }
                else if (op.Kind == "N")
                {
                    var hit = findRows(key);
                    // Example: Count 2 with five matches deletes the last three. Count 4 with one
                    // match adds three rows holding only key values and defaults.
                    foreach (var row in hit.Skip(op.Count)) { removeRow(row); del++; }
                    for (int i = hit.Count; i < op.Count; i++) indexRow(makeRow(key, new List<KeyValuePair<string, object>>()));
                }
            }

            // Every loaded table is saved, even when no op changed it.
            rows.Save();
            report[tname] = new[] { ins, upd, del };
        }

        // Prints counts in sorted table order after the remap and skip messages, e.g. "players +3
        // ~0 -1" with padding.
        foreach (var kv in report)
            log.Add(string.Format(CultureInfo.InvariantCulture, "{0,-26} +{1,-5} ~{2,-5} -{3}",
                                  kv.Key, kv.Value[0], kv.Value[1], kv.Value[2]));
        return log;
    }

    /// <summary>Kulcsérték-szignatúra: az egész értékű számok egyeznek, típusjelölő előtaggal.</summary>
    static string Sig(object v)
    {
        // Type-tagged key text. long 5 and double 5.0 both give "i5", while 5.5 gives "f5.5" and
        // string "5" gives "s5", so strings never match numbers.
        return v == null ? "n" : v is long ? "i" + ((long)v).ToString(CultureInfo.InvariantCulture) : v is double d && d == Math.Floor(d) && Math.Abs(d) < 9e15 ? "i" + ((long)d).ToString(CultureInfo.InvariantCulture) : v is double dd ? "f" + dd.ToString("R", CultureInfo.InvariantCulture) : "s" + v;
    }

    /// <summary>Patch-szövegeket alkalmaz egy adatbázis bájtjain és visszaadja a módosított bájtokat.</summary>
    public static byte[] Apply(byte[] dbBytes, string metaXml, IEnumerable<string> patches, List<string> log = null)
    {
        // Whole-buffer entry point. The database and meta are parsed, changed in memory and
        // rebuilt into new bytes.
        var db = EaDb.Parse(dbBytes);
        var meta = EaMeta.Parse(metaXml);
        var ops = new List<Op>();
        // All patches are read into one op list, so the remap and the table grouping run once
        // across every patch.
        foreach (var p in patches) ops.AddRange(Read(p));
        var l = Apply(db, meta, ops);
        if (log != null) log.AddRange(l);
        return db.Build();
    }
}
}
