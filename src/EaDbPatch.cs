/*
 * Reads tab-separated patch text into operations and applies them to the tables of a parsed
 * database image. Read turns each line into an Op. Apply first rewrites custom playernames inserts
 * as dcplayernames inserts and repoints the name fields of players operations, then groups
 * operations by table and runs them against an EaRows view of each table, finding rows through
 * signature indexes built lazily per set of key fields. Rows added beyond 65535 in a table move to
 * a table of the same layout, every loaded table is saved back, and the byte-level Apply then
 * rebuilds the image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    /// <summary>
    /// Applies patch files to a loaded database, including the custom-name remap to
    /// dcplayernames. Pure logic, no UI and no file access.
    /// </summary>
    internal static class EaDbPatch
    {
        /// <summary>One operation from a patch file.</summary>
        public sealed class Op
        {
            /// <summary>
            /// Read drops lines of kind S, so an Op never carries it; Fields stays null for N and
            /// Count is set only for N.
            /// </summary>
            public string Kind;                                         // I, U, D, N
            public string Table;
            public List<KeyValuePair<string, string>> Key;
            public List<KeyValuePair<string, string>> Fields;
            public int Count;                                           // N only
        }

        /// <summary>Reverses the %XX escapes of the patch writer.</summary>
        static string Unesc(string s)
        {
            // Each %XX becomes the single char with that hex code, for example %41 becomes 'A'.
            // Pairs splits on '|' and '=' before calling this, so an escaped separator inside a
            // value survives the split.
            return Regex.Replace(s, "%([0-9A-Fa-f]{2})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>Parses the key and field lists. The same name twice keeps its last value.</summary>
        static List<KeyValuePair<string, string>> Pairs(string s)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var pair in s.Split('|'))
            {
                // Splitting at the first '=' lets a value contain further '=' characters even
                // unescaped.
                int i = pair.IndexOf('=');
                if (i < 0) throw new FormatException("no '=' in " + pair);
                string name = pair.Substring(0, i);
                string value = Unesc(pair.Substring(i + 1));
                // A repeated name overwrites the earlier value in place, so the pair keeps the
                // position of its first occurrence.
                int at = list.FindIndex(p => p.Key == name);
                if (at >= 0) list[at] = new KeyValuePair<string, string>(name, value);
                else list.Add(new KeyValuePair<string, string>(name, value));
            }
            return list;
        }

        public static List<Op> Read(string text)
        {
            var ops = new List<Op>();
            // A leading byte order mark would otherwise become part of the first line's kind.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // CRLF is handled before lone CR, so each line break counts once and no empty lines
            // appear in between.
            foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split('\t');
                // The column count is checked before the S test, so even a short S line throws.
                if (p.Length < 3) throw new FormatException("bad patch line: " + line);
                string fields = p.Length > 3 ? p[3] : "";
                if (p[0] == "S") continue;
                var op = new Op { Kind = p[0], Table = p[1], Key = Pairs(p[2]) };
                // For N the fourth column is the target row count; if that column is missing,
                // fields is "" and int.Parse throws a FormatException.
                if (p[0] == "N") op.Count = int.Parse(fields, CultureInfo.InvariantCulture);
                else op.Fields = Pairs(fields);
                ops.Add(op);
            }
            return ops;
        }

        /// <summary>
        /// A field value from the patch file, typed the way this database stores it - numbers
        /// by storage type, strings as strings, and "\0" for a string field as null.
        /// </summary>
        static object Typed(EaRows rows, string name, string text)
        {
            var pair = rows.Fields.FirstOrDefault(f => f.name == name);
            // A default tuple from FirstOrDefault has a null Def, which is how a field unknown to
            // this table shows up.
            if (pair.f == null) return null;                          // the caller filters by name first
            if (text == "\0" && EaRows.IsString(pair.f.Type)) return null;
            // Int and Float parse with the invariant culture, so a malformed number throws instead
            // of being kept as text.
            if (pair.f.Type == DbfType.Int) return long.Parse(text, CultureInfo.InvariantCulture);
            if (pair.f.Type == DbfType.Float) return double.Parse(text, CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>
        /// One value against another of the same column. Floats get a tolerance, because the
        /// patch file carries them as text.
        /// </summary>
        static bool Same(object a, object b)
        {
            // If either side is a double, both are compared as doubles within 0.0001, so a stored
            // 1.5 matches a patch value parsed from "1.50001".
            if (a is double || b is double)
                return Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) -
                                Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 0.0001;
            return object.Equals(a, b);
        }

        /// <summary>Two rows, field by field.</summary>
        static bool RowEquals(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
                if (!b.TryGetValue(kv.Key, out object v) || !object.Equals(kv.Value, v)) return false;
            return true;
        }

        /// <summary>A value's signature for the index: n for null, i for a whole number, f for a fraction, s for text.</summary>
        static string Sig(object v)
        {
            if (v == null) return "n";
            if (v is long) return "i" + ((long)v).ToString(CultureInfo.InvariantCulture);
            if (v is double d)
            {
                // a whole double signs the same as the long of that value
                if (d == Math.Floor(d) && Math.Abs(d) < 9e15)
                    return "i" + ((long)d).ToString(CultureInfo.InvariantCulture);
                return "f" + d.ToString("R", CultureInfo.InvariantCulture);
            }
            return "s" + v;
        }

        /// <summary>
        /// Every name in ks must be a key of r, or the lookup throws; the \x01 separator keeps the
        /// values of adjacent fields apart.
        /// </summary>
        internal static string Sig(Dictionary<string, object> r, string[] ks)
        {
            return string.Join("\x01", ks.Select(k => Sig(r[k])));
        }

        /// <summary>
        /// Applies operations to the loaded tables, grouped by table and in file order within
        /// each table.
        /// </summary>
        public static List<string> Apply(EaDb db, Dictionary<string, EaMetaTable> meta, List<Op> ops)
        {
            var log = new List<string>();

            // The custom-name remap, ahead of the rest: playernames inserts with a name id from
            // 44000 up become dcplayernames rows, and the player records that point at those ids
            // are pointed at the dcplayernames ids instead.
            if (meta.TryGetValue("dcplayernames", out var nameMeta))
            {
                var named = new List<Op>();
                foreach (var op in ops)
                    if (op.Table == "playernames" && op.Kind == "I")
                    {
                        // A missing nameid yields a default pair whose Key is null, which the next
                        // test rejects.
                        var key = op.Key.FirstOrDefault(kv => kv.Key == "nameid");
                        if (key.Key != null && long.TryParse(key.Value, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out long id) && id >= 44000) named.Add(op);
                    }
                if (named.Count > 0)
                {
                    var drows = new EaRows(db.Table(nameMeta.Short), nameMeta);
                    long next;
                    // New ids start at the low end of the nameid range that EaMeta.RangeLow
                    // reports for the meta's declaration, or at 46000 without one, and the loop
                    // below raises this past every id already stored.
                    if (nameMeta.Fields.TryGetValue("nameid", out var taken)) next = EaMeta.RangeLow(taken);
                    else next = 46000;
                    var existing = new Dictionary<string, long>(StringComparer.Ordinal);
                    foreach (var r in drows.Rows)
                    {
                        long id = Convert.ToInt64(r["nameid"], CultureInfo.InvariantCulture);
                        if (id >= next) next = id + 1;
                        // Only the first row carrying a label is kept, so a name stored twice
                        // always reuses the lower-positioned row's id.
                        if (r.TryGetValue("name", out object n) && n is string label && !existing.ContainsKey(label))
                            existing[label] = id;
                    }
                    var remap = new Dictionary<string, string>(StringComparer.Ordinal);
                    var rebuilt = new List<Op>(ops.Count);
                    // If every name is reused, high stays at next - 1 and the log shows an empty
                    // range such as (46002..46001).
                    long low = next, high = next - 1;
                    foreach (var op in ops)
                    {
                        if (op.Table == "playernames" && op.Kind == "I")
                        {
                            var key = op.Key.FirstOrDefault(kv => kv.Key == "nameid");
                            if (key.Key != null && long.TryParse(key.Value, NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out long id) && id >= 44000)
                            {
                                // An insert without a name field is keyed under "". Example:
                                // stored ids 46000 and 46001 make next 46002; two inserts named
                                // "Smith" with nameids 44000 and 44001 produce one dcplayernames
                                // insert for 46002, and both old ids map to 46002.
                                string label = op.Fields?.FirstOrDefault(kv => kv.Key == "name").Value ?? "";
                                if (!existing.TryGetValue(label, out long nid))
                                {
                                    nid = next++;
                                    existing[label] = nid;
                                    high = nid;
                                    rebuilt.Add(new Op { Kind = "I", Table = "dcplayernames",
                                        Key = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("nameid",
                                            nid.ToString(CultureInfo.InvariantCulture)) },
                                        Fields = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("name", label) } });
                                }
                                remap[key.Value] = nid.ToString(CultureInfo.InvariantCulture);
                                // The original playernames insert is dropped; only the
                                // dcplayernames insert, and only for a new label, takes its place
                                // in the list.
                                continue;                               // playernames keeps nothing from the player's pick
                            }
                        }
                        rebuilt.Add(op);
                    }
                    // the name fields of a player record, any of which the patch can write
                    var via = new HashSet<string>(StringComparer.Ordinal)
                        { "firstnameid", "lastnameid", "commonnameid", "playerjerseynameid" };
                    foreach (var op in rebuilt)
                    {
                        // Only the Fields of players operations are rewritten; their keys and the
                        // operations of other tables keep the old ids.
                        if (op.Table != "players" || op.Fields == null) continue;
                        for (int i = 0; i < op.Fields.Count; i++)
                        {
                            var f = op.Fields[i];
                            // The lookup is textual, so a field value must spell the old id
                            // exactly as the playernames key did.
                            if (via.Contains(f.Key) && remap.TryGetValue(f.Value, out string nid))
                                op.Fields[i] = new KeyValuePair<string, string>(f.Key, nid);
                        }
                    }
                    ops = rebuilt;
                    log.Add($"playernames -> dcplayernames: {remap.Count} names remapped ({low}..{high})");
                }
            }

            // group by table, keeping order within a table
            var groups = new List<(string, List<Op>)>();
            foreach (var o in ops)
            {
                // Groups keep the order of each table's first appearance; all operations of one
                // table run before those of the next, whatever their interleaving in the file.
                int i = groups.FindIndex(x => x.Item1 == o.Table);
                if (i < 0) groups.Add((o.Table, new List<Op> { o }));
                else groups[i].Item2.Add(o);
            }

            var stats = new SortedDictionary<string, (int ins, int upd, int del)>(StringComparer.Ordinal);
            var pending = new List<(string, EaRows, HashSet<Dictionary<string, object>>)>();

            foreach (var (tname, tops) in groups)
            {
                // A table unknown to the meta is skipped whole, but logged with its operation
                // count.
                if (!meta.TryGetValue(tname, out var m)) { log.Add($"{tname}: not in this DB's meta, {tops.Count} operations left out"); continue; }
                var rows = new EaRows(db.Table(m.Short), m);
                // Rows present before patching, compared by reference; the overflow step uses this
                // set to tell patch-added rows from original ones.
                var untouched = new HashSet<Dictionary<string, object>>(rows.Rows);
                var names = new HashSet<string>(rows.Fields.Select(f => f.name));

                // A field a patch names that this table does not have is left out of that
                // operation; the rest of the operation still applies.
                var skipped = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var op in tops)
                    foreach (var kv in (op.Key ?? new List<KeyValuePair<string, string>>()).Concat(op.Fields ?? new List<KeyValuePair<string, string>>()))
                        if (!names.Contains(kv.Key)) skipped.Add(kv.Key);
                if (skipped.Count > 0) log.Add($"{tname}: fields not in this DB, left out: {string.Join(", ", skipped)}");

                // Rows without artificialkey count as 0, and an empty table starts at 0, so the
                // first generated key there is 1.
                long maxkey = rows.Rows.Count == 0 ? 0 : rows.Rows.Max(r => r.TryGetValue("artificialkey", out object v) ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L);
                int ins = 0, upd = 0, del = 0;

                // rows are indexed per set of key fields, each index built on first use
                var index = new Dictionary<string, (string[] ks, Dictionary<string, List<Dictionary<string, object>>> m)>();
                // Key fields the table lacks are dropped, so a key can shrink to nothing. An empty
                // key has the empty signature that every row shares, and then Match returns every
                // row.
                List<KeyValuePair<string, object>> TypedKey(Op o)
                {
                    return o.Key.Where(kv => names.Contains(kv.Key)).Select(kv => new KeyValuePair<string, object>(kv.Key, Typed(rows, kv.Key, kv.Value))).ToList();
                }

                // Defaults per storage type: null for compressed strings, "" for strings, the low
                // end of an int field's range but at least 0, otherwise 0d. Key and field values
                // then override them.
                Dictionary<string, object> NewRow(List<KeyValuePair<string, object>> key, List<KeyValuePair<string, object>> fields)
                {
                    var row = new Dictionary<string, object>();
                    foreach (var (def, name, decl) in rows.Fields)
                        row[name] = def.Type == DbfType.CompressedString ? null
                                  : def.Type == DbfType.String ? ""
                                  : def.Type == DbfType.Int ? (object)Math.Max(0L, EaMeta.RangeLow(decl)) : 0d;
                    foreach (var kv in key.Concat(fields)) row[kv.Key] = kv.Value;
                    if (names.Contains("artificialkey") && !key.Any(kv => kv.Key == "artificialkey") &&
                        !fields.Any(kv => kv.Key == "artificialkey")) row["artificialkey"] = ++maxkey;
                    else if (row.TryGetValue("artificialkey", out var ak) && ak is long)
                        maxkey = Math.Max(maxkey, (long)ak);
                    // NewRow does not touch the cached indexes; each caller passes the new row to
                    // Index.
                    rows.Rows.Add(row);
                    ins++;
                    return row;
                }

                List<Dictionary<string, object>> Match(List<KeyValuePair<string, object>> key)
                {
                    // Sorting the key names lets the same set of key fields, in any order, share
                    // one cached index.
                    var order = key.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
                    string ksig = string.Join("\x01", order);
                    if (!index.TryGetValue(ksig, out var ix))
                    {
                        var built = new Dictionary<string, List<Dictionary<string, object>>>();
                        foreach (var r in rows.Rows)
                        {
                            string v = Sig(r, order);
                            if (!built.TryGetValue(v, out var l)) built[v] = l = new List<Dictionary<string, object>>();
                            l.Add(r);
                        }
                        index[ksig] = ix = (order, built);
                    }
                    var kd = key.ToDictionary(kv => kv.Key, kv => kv.Value);
                    string sig = string.Join("\x01", ix.ks.Select(k => Sig(kd[k])));
                    // A copy is returned so callers can Drop rows while walking the result.
                    if (ix.m.TryGetValue(sig, out var found)) return found.ToList();
                    // a floating point key written as text some other way first differs from the value stored
                    if (key.Any(kv => kv.Value is double)) return rows.Rows.Where(r => key.All(kv => Same(r[kv.Key], kv.Value))).ToList();
                    return new List<Dictionary<string, object>>();
                }
                void Drop(Dictionary<string, object> row)
                {
                    // A row is found in each built index by its current signature, so it must
                    // still hold the values it was indexed under.
                    foreach (var ix in index.Values)
                        if (ix.m.TryGetValue(Sig(row, ix.ks), out var l)) l.Remove(row);
                    rows.Rows.Remove(row);
                }
                void Index(Dictionary<string, object> row)
                {
                    foreach (var ix in index.Values)
                    {
                        string v = Sig(row, ix.ks);
                        if (!ix.m.TryGetValue(v, out var l)) ix.m[v] = l = new List<Dictionary<string, object>>();
                        l.Add(row);
                    }
                }

                foreach (var o in tops)
                {
                    var key = TypedKey(o);
                    var fields = (o.Fields ?? new List<KeyValuePair<string, string>>()).Where(kv => names.Contains(kv.Key)).Select(kv => new KeyValuePair<string, object>(kv.Key, Typed(rows, kv.Key, kv.Value))).ToList();
                    if (o.Kind == "I" || o.Kind == "U")
                    {
                        var hits = Match(key);
                        if (hits.Count == 0 && o.Kind == "I")
                        {
                            Index(NewRow(key, fields));
                            continue;
                        }
                        if (hits.Count == 0) { log.Add($"{tname}: update finds no row with " + string.Join("|", o.Key.Select(kv => $"{kv.Key}={kv.Value}"))); continue; }
                        foreach (var r in hits)
                        {
                            // A row whose key fields change moves to its new bucket in each built index.
                            var was = index.Values.Select(ix => Sig(r, ix.ks)).ToArray();
                            foreach (var kv in fields)
                                if (!Same(r[kv.Key], kv.Value)) { r[kv.Key] = kv.Value; upd++; }
                            int at = 0;
                            foreach (var ix in index.Values)
                            {
                                string old = was[at++], now = Sig(r, ix.ks);
                                if (old == now) continue;
                                if (ix.m.TryGetValue(old, out var l)) l.Remove(r);
                                if (!ix.m.TryGetValue(now, out l)) ix.m[now] = l = new List<Dictionary<string, object>>();
                                l.Add(r);
                            }
                        }
                    }
                    else if (o.Kind == "D")
                    {
                        var hits = Match(key);
                        foreach (var r in hits) { Drop(r); del++; }
                    }
                    else if (o.Kind == "N")
                    {
                        // pin the row count, in either direction
                        var hits = Match(key);
                        // Pins the row count in either direction. Example: Count 3 with 5 hits
                        // drops the last 2 hits; Count 3 with 1 hit adds 2 rows holding only the
                        // key values and defaults.
                        foreach (var extra in hits.Skip(o.Count)) { Drop(extra); del++; }
                        for (int i = hits.Count; i < o.Count; i++)
                            Index(NewRow(key, new List<KeyValuePair<string, object>>()));
                    }
                }
                pending.Add((tname, rows, new HashSet<Dictionary<string, object>>(untouched)));
                stats[tname] = (ins, upd, del);
            }

            // A table holds at most 65535 records. The rows a patch added beyond that go to a
            // table of the same layout, preferably one with room for all of them.
            for (int pi = 0; pi < pending.Count; pi++)
            {
                var (tname, rows, untouched) = pending[pi];
                // Example: 65600 rows after patching gives over = 65, the number of rows that must
                // move.
                int over = rows.Rows.Count - 65535;
                if (over <= 0) continue;
                // A table already loaded is measured by its current, patched row count; any other
                // by its stored record count.
                int remaining(EaTable x) { int j = pending.FindIndex(q => ReferenceEquals(q.Item2.T, x)); return j < 0 ? x.Records.Count : pending[j].Item2.Rows.Count; }
                // Among other tables of the same layout, the one with the most free room comes
                // first and must fit all overflow rows; failing that, any same-layout table is
                // taken, and the check below throws if it cannot hold them.
                var sib = db.Tables.Where(x => !ReferenceEquals(x, rows.T) && LegacyMerge.SameLayout(x, rows.T))
                            .OrderByDescending(x => 65535 - remaining(x))
                            .FirstOrDefault(x => remaining(x) + over <= 65535)
                         ?? db.Tables.FirstOrDefault(x => !ReferenceEquals(x, rows.T) && LegacyMerge.SameLayout(x, rows.T));
                if (sib == null) throw new FormatException($"{tname}: {rows.Rows.Count} rijen, meer dan 65535");
                int sidx = pending.FindIndex(x => ReferenceEquals(x.Item2.T, sib));
                // A sibling not yet loaded is opened through the meta entry whose Short matches
                // and joined to pending. The loop then also checks it for overflow, and the final
                // save writes it back.
                if (sidx < 0)
                {
                    var sm = meta.FirstOrDefault(kv => kv.Value.Short == sib.Short);
                    if (sm.Value == null)
                        throw new FormatException(tname + ": vol, en " + sib.Short + " staat niet in de meta");
                    var sr = new EaRows(sib, sm.Value);
                    pending.Add((sm.Key, sr, new HashSet<Dictionary<string, object>>(sr.Rows)));
                    sidx = pending.Count - 1;
                }
                var sr3 = pending[sidx].Item2;
                var fnames = rows.Fields.Select(f => f.name).ToList();
                // the overflow are the last records the patch added to the table
                var over2 = rows.Rows.Where(r => !untouched.Contains(r)).Reverse().Take(over).ToList();
                if (over2.Count < over || sr3.Rows.Count + over > 65535)
                    throw new FormatException($"{tname}: {rows.Rows.Count} rijen, meer dan 65535");
                var drop = new HashSet<Dictionary<string, object>>(over2);
                rows.Rows = rows.Rows.Where(r => !drop.Contains(r)).ToList();
                foreach (var r in over2)
                    sr3.Rows.Add(Enumerable.Range(0, fnames.Count).ToDictionary(i => sr3.Fields[i].name, i => r[fnames[i]]));
                log.Add($"  {over} nieuwe rijen van {tname} naar {pending[sidx].Item1} (vol)");
            }

            // Each loaded table is saved, including siblings that only received overflow rows.
            foreach (var (tname, rows, _) in pending) rows.Save();
            // Stats are listed in ordinal table-name order, as inserts, changed fields and
            // deletes.
            foreach (var kv in stats)
                log.Add($"{kv.Key,-26} +{kv.Value.ins,-5} ~{kv.Value.upd,-5} -{kv.Value.del}");
            return log;
        }

        /// <summary>Applies patch texts to a database image and returns the new image.</summary>
        public static byte[] Apply(byte[] dbBytes, string metaXml, IEnumerable<string> patches, List<string> log)
        {
            var db = EaDb.Parse(dbBytes);
            var meta = EaMeta.Parse(metaXml);
            var ops = new List<Op>();
            // The operations of all patches are joined in the given order, so one Apply call
            // groups them by table across patches.
            foreach (var p in patches) ops.AddRange(Read(p));
            var l = Apply(db, meta, ops);
            // The log argument may be null, in which case the messages are discarded.
            log?.AddRange(l);
            return db.Build();
        }
    }
}
