/*
 * Merges the data files that several mods change into one result, in mod order, on top of the
 * game's own version, so that what each mod adds, changes or removes relative to the game
 * survives. MergeAll walks every file hash the mods supply and sorts each file by KindOf. Database
 * files go through MergeDb, which calls Renumber and then MergeTable, or through a cached bundle
 * build that PrepareBundles runs in parallel. Competition files go through the patch route or
 * MergeCompdata, and the settings ini and league CSV go to MergeIni and MergeCsv. The set of
 * outdated mods and the database progress callback live in thread-static fields, so each MergeAll
 * call and each worker thread sets them before use. Merged files collect in a Result keyed by path
 * hash, and log lines that start with '!' are turned into warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace IxdeTor
{
    /// <summary>
    /// Zelfde resultaat als de Legacy merger: alle mods op de spelversie, op
    /// volgorde, wat elke mod verandert blijft.
    /// </summary>
    internal static class LegacyMerge
    {
        /// <summary>AES-CBC-sleutel en IV van versleutelde Frostbite-DB's.</summary>
        private static readonly byte[] LocKey = Hex("0000000000000000000000000000000000000000000000000000000000000000");
        /// <summary>
        /// Hex turns the 32-character string into 16 bytes, the AES block size that CBC needs for
        /// an IV; Aes uses this IV with LocKey for both directions.
        /// </summary>
        private static readonly byte[] LocIv = Hex("00000000000000000000000000000000");
        /// <summary>Sleutelkolommen waarvan nummers die een latere mod al voor iets anders gebruikt, worden verzet.</summary>
        private static readonly string[] RenumberKeys = { "nameid", "formationid" };

        /// <summary>
        /// Each name stands for &lt;name&gt;.txt directly under CompdataDir; KindOf, Read and
        /// MergeAll all rely on this list, and Read throws when the fallback set lacks any of these
        /// names.
        /// </summary>
        public static readonly string[] CompFiles = { "compobj", "compids", "settings", "tasks", "advancement", "schedule", "standings", "objectives", "weather", "initteams" };

        /// <summary>
        /// Settings keys whose third column (index 2) holds a competition index, so RefCols lets
        /// that value follow the renumbered compobj while other settings values stay literal.
        /// </summary>
        private static readonly HashSet<string> SettingRefs = new HashSet<string>
        {
            "rule_suspension", "schedule_forcecomp", "schedule_use_dates_comp", "advance_maxteamsstageref",
            "advance_standingskeep", "advance_standingsrank", "advance_pointskeep", "standings_checkrank",
        };

        /// <summary>
        /// Task names whose column 4 is also a competition index; RefCols handles the single backup
        /// variant separately, because it carries indexes in both columns 4 and 5.
        /// </summary>
        private static readonly HashSet<string> TaskP2 = new HashSet<string>
        {
            "UpdateTable", "FillFromCompTablePosBackupSameLeague", "FillFromCompTableBackupLeague", "FillFromCompTable",
        };

        /// <summary>Of een bestand een samenvoeg-markering in de compdata-map is (built_on.txt of option_&lt;naam&gt;.txt).</summary>
        public static bool IsMergeMarker(string legacyName)
        {
            // Null or empty names are never markers.
            if (string.IsNullOrEmpty(legacyName)) return false;
            var name = legacyName.ToLowerInvariant();
            var dir = CompdataDir.ToLowerInvariant();
            // Only files directly inside the compdata folder count: any further '/' after the
            // folder prefix means a subfolder, so a path like compdata/x/option_a.txt is rejected.
            if (!name.StartsWith(dir) || name.IndexOf('/', dir.Length) >= 0) return false;
            var file = name.Substring(dir.Length);
            // The comparison works on the lowercased name, so Option_Foo.TXT also counts as an
            // option marker.
            return file == BuiltOnFile || (file.StartsWith(OptionPrefix) && file.EndsWith(".txt"));
        }

        /// <summary>Waar mods samenvoeg-markeringen in neerzetten.</summary>
        public const string CompdataDir = "dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/";
        /// <summary>
        /// MergeAll reads each mod's copy of this marker as the name of the mod whose compdata it
        /// was built on and passes that map to the compdata merge.
        /// </summary>
        public const string BuiltOnFile = "built_on.txt";

        /// <summary>Of optie <c>option</c> van een mod aan staat (option_&lt;naam&gt;.txt).</summary>
        public static System.Func<string, string, bool> OptionOn = (mod, option) =>
        {
            // The package extension is put back before the lookup; an unknown mod gives null, and
            // then every one of its options counts as off.
            var parsed = LeagueMods.Of(mod + ".fifamod");
            return parsed != null && BrinemexOptions.LeagueOption(parsed.Prefix, option);
        };
        /// <summary>
        /// A marker named option_&lt;name&gt;.txt only takes effect when OptionOn says &lt;name&gt;
        /// is on for the mod that brings it.
        /// </summary>
        public const string OptionPrefix = "option_";

        /// <summary>
        /// Thread-static so that MergeDb reports only to the caller that set it: MergeAll assigns
        /// it just around MergeDb and clears it in a finally block, and worker threads in
        /// PrepareBundles see null.
        /// </summary>
        [ThreadStatic]
        private static Action<double> dbProgress;

        /// <summary>Compdata-wijzigingen per mod die op EA's eigen bestanden worden toegepast (zie <see cref="CompdataPatch"/>).</summary>
        public static List<(string Name, string Before, string Patch)> CompdataPatches;
        /// <summary>
        /// MergeAll resets this to false at the start of its compdata step and sets it true only
        /// when CompdataPatch.Merge returns without throwing; the MergeCompdata fallback leaves it
        /// false.
        /// </summary>
        public static bool CompdataPatched;

        /// <summary>Mods die voor een oudere versie zijn gemaakt (wat ze weghalen telt niet mee).</summary>
        [ThreadStatic]
        private static ISet<string> outdatedMods;

        /// <summary>
        /// Reads the thread-static set and falls back to a new empty set, so callers can call
        /// Contains without a null check; the fallback is not stored, so anything added to it is
        /// lost.
        /// </summary>
        private static ISet<string> Outdated
        {
            get => outdatedMods ?? new HashSet<string>();
            set => outdatedMods = value;
        }

        /// <summary>Geschatte rekentijd in seconden, voor de voortgangsbalk.</summary>
        public static double EstimateSeconds(IEnumerable<string> names)
        {
            // Weights per kind: the one main database matched by name costs 13 s, any other
            // database 2.5 s, each ini or csv 0.1 s, and compdata 0.5 s once however many compdata
            // files appear. Example: one main database, two other databases, three compdata files
            // and one ini give 13 + 5 + 0.1 + 0.5 = 18.6 s.
            double seconds = 0;
            bool compdata = false;
            foreach (var n in names)
            {
                // A null name is treated as empty, so KindOf gives None and it adds nothing.
                switch (KindOf(n ?? ""))
                {
                    case Kind.Db:
                        seconds += (n ?? "").EndsWith("fifa_ng_db.db", StringComparison.OrdinalIgnoreCase) ? 13 : 2.5;
                        break;
                    case Kind.Compdata:
                        compdata = true;
                        break;
                    case Kind.Ini:
                    case Kind.Csv:
                        seconds += 0.1;
                        break;
                    default:
                        break;
                }
            }
            // Compdata is merged in one step at the end of MergeAll, which is why it adds a single
            // fixed amount instead of an amount per file.
            return compdata ? seconds + 0.5 : seconds;
        }

        /// <summary>Legacy's bestandsnamen zijn case-insensitive; een vreemde schrijfwijze van dezelfde naam telt hier ook.</summary>
        public static Kind KindOf(string name)
        {
            // Null or empty names give None, so callers can pass a missing name without a check.
            if (string.IsNullOrEmpty(name)) return Kind.None;
            // The name is lowercased once, so every test below is case-insensitive.
            var n = name.ToLowerInvariant();
            // Any .db file under data/db/ or data/loc/, at any depth, counts as a database.
            if ((n.StartsWith("data/db/") || n.StartsWith("data/loc/")) && n.EndsWith(".db")) return Kind.Db;
            var dir = CompdataDir.ToLowerInvariant();
            // Only the exact CompFiles names directly under CompdataDir count; markers such as
            // built_on.txt or option files stay None.
            if (n.StartsWith(dir) && CompFiles.Any(f => n == dir + f + ".txt")) return Kind.Compdata;
            // The ini and csv tests match only the end of the path, so a file of that name in any
            // folder qualifies.
            if (n.EndsWith("/cmsettings.ini")) return Kind.Ini;
            if (n.EndsWith("le_cm_supported_leagues_and_teams.csv")) return Kind.Csv;
            return Kind.None;
        }

        /// <summary>The short names of the tables in a database file, in the file's order.</summary>
        internal static IEnumerable<string> DbTableNames(byte[] db) => EaDb.Parse(db).Order;

        private static byte[] Hex(string s)
        {
            // Reads two characters per byte in base 16; an odd trailing character is ignored,
            // because Length / 2 rounds down.
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        // MARK: - db

        public static string MetaPathOf(string dbName)
        {
            // Drops the last three characters, which are taken to be the .db extension, and
            // appends -meta.xml: data/db/x.db becomes data/db/x-meta.xml. A name shorter than
            // three characters throws.
            return dbName.Substring(0, dbName.Length - 3) + "-meta.xml";
        }

        /// <summary>Onversleuteld DB-bestand: begint met "DB\0\x08".</summary>
        internal static bool IsPlainDb(byte[] d)
        {
            // Anything that fails this four-byte check is treated as encrypted, including input
            // shorter than four bytes.
            return d.Length >= 4 && d[0] == (byte)'D' && d[1] == (byte)'B' && d[2] == 0 && d[3] == 8;
        }

        /// <summary>
        /// Runs the whole buffer through AES-CBC with PKCS7 padding in one TransformFinalBlock
        /// call. Encryption pads the output up to the next multiple of 16 bytes and decryption
        /// strips that padding again; input that does not decrypt to valid padding makes decryption
        /// throw CryptographicException.
        /// </summary>
        internal static byte[] Aes(byte[] d, bool encrypt)
        {
            using (var a = System.Security.Cryptography.Aes.Create())
            {
                a.Key = LocKey; a.IV = LocIv;
                a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                using (var t = encrypt ? a.CreateEncryptor() : a.CreateDecryptor())
                    return t.TransformFinalBlock(d, 0, d.Length);
            }
        }

        /// <summary>
        /// Leg een .db-bestand op de spelversie, in mod-volgorde. Is de eerste mod versleuteld, dan is het resultaat dat ook.
        /// Geeft null als er niets samen te voegen is.
        /// </summary>
        public static byte[] MergeDb(byte[] game, IList<(string Name, byte[] Data)> mods, string metaXml, List<string> log)
        {
            // Only the first mod decides the output format; the game file and later mods are
            // decrypted just when their own header is not plain. An empty mod list throws here.
            bool encrypted = !IsPlainDb(mods[0].Data);
            // Each input is decrypted as needed, so game and mods may mix plain and encrypted
            // files.
            Func<byte[], EaDb> parse = d => EaDb.Parse(IsPlainDb(d) ? d : Aes(d, false));
            var g = parse(game);
            var ms = mods.Select(m => parse(m.Data)).ToList();
            // Meta tables are keyed by short name, and when two share a short name only the first
            // is kept. Without XML the dictionary stays empty and metaOf falls back to Synthetic
            // for every table.
            var meta = metaXml != null
                ? EaMeta.Parse(metaXml).Values.GroupBy(t => t.Short).ToDictionary(x => x.Key, x => x.First())
                : new Dictionary<string, EaMetaTable>();

            // Tabellen die niet in het metabestand staan, worden op de bestanden zelf ingericht.
            var combined = ms[0];
            int merged = 0;
            // Edited rows per base table; only tables in here get Save before Build.
            var newRows = new Dictionary<EaTable, EaRows>();
            Func<EaTable, EaMetaTable> metaOf = t => meta.TryGetValue(t.Short, out var mm) ? mm : Synthetic(t);

            // Progress fractions: 0.15 before renumbering, then 0.25 up to 0.90 spread over the
            // base tables.
            dbProgress?.Invoke(0.15);
            // Renumbering runs over all databases before any table is merged, because MergeTable
            // needs each later mod's id map (remaps[i]) to rewrite that mod's rows and references.
            var remaps = Renumber(g, ms, metaOf, mods.Select(m => m.Name).ToList(), log);

            var tableList = combined.Tables.ToList();
            int ti = 0;
            foreach (var t0 in tableList)
            {
                // Example: with 40 tables, the eleventh table reports 0.25 + 0.65 * 10 / 40 =
                // 0.4125.
                dbProgress?.Invoke(0.25 + 0.65 * ti++ / tableList.Count);
                var gt = g.Tables.FirstOrDefault(t => t.Short == t0.Short);
                // Latere mods waarvan de tabel gelijk is aan die van het spel of van de eerste mod, vallen weg.
                var later = new List<(string Name, EaTable T, Dictionary<string, Dictionary<long, long>> Remap)>();
                // Index 0 is the base itself, so the comparison starts at the second mod.
                for (int i = 1; i < ms.Count; i++)
                {
                    var ti2 = ms[i].Tables.FirstOrDefault(t => t.Short == t0.Short);
                    if (ti2 == null) continue;
                    if (gt != null && SameTable(ti2, gt)) continue;
                    // Being identical to the base only means nothing new when renumbering left
                    // that mod's ids alone; with a remap its rows still need rewriting.
                    if (SameTable(ti2, t0) && remaps[i].Count == 0) continue;
                    later.Add((mods[i].Name, ti2, remaps[i]));
                }
                // No later mod changes this table, so the base's version stands unmerged.
                if (later.Count == 0) continue;
                // Rows are compared field by field, so game, base and every later mod must share
                // one layout; a table the game lacks also stops the merge of the whole database
                // here.
                if (gt == null || !SameLayout(gt, t0) || later.Any(l => !SameLayout(l.T, t0)))
                    throw new InvalidDataException($"tabel {t0.Short}: andere velden dan in het spel");
                if (t0.Fields.Count == 0) continue; // een tabel zonder velden is niets om te mergen
                newRows[t0] = MergeTable(t0, gt, later, metaOf(t0), log);
                merged++;
            }

            // Een tabel die een latere mod heeft en de eerste niet, zou zwijgend verdwijnen.
            foreach (var mod in ms.Skip(1))
                foreach (var t in mod.Tables)
                    if (!combined.Tables.Any(x => x.Short == t.Short))
                        throw new InvalidDataException($"tabel {t.Short} staat alleen in een latere mod");
            // Null means no table needed merging, including when later mods only repeat the game
            // or the base; MergeAll then stores no merged bytes for this file.
            if (merged == 0) return null;

            // Meer dan 65535 rijen: nieuwe rijen gaan naar een tabel met dezelfde velden.
            foreach (var kv in newRows.ToList())
            {
                // Example: a merged table with 65 600 rows has to move 65 600 - 65 535 = 65 rows.
                int move = kv.Value.Rows.Count - 65535;
                if (move <= 0) continue;
                var gameTable = g.Tables.First(t => t.Short == kv.Key.Short);
                // Signatures of the game's own rows; only rows that are not in the game may move,
                // so original rows stay in their own table.
                var gameRows = new HashSet<string>(new EaRows(gameTable, metaOf(gameTable)).Rows.Select(r => Sig(r, kv.Value.Fields.Select(f => f.Item2).ToList())));
                // The target is the first other base table with an identical layout; when there is
                // none the merge fails.
                EaTable target = combined.Tables.FirstOrDefault(t => t != kv.Key && SameLayout(t, kv.Key));
                if (target == null)
                    throw new InvalidDataException($"tabel {kv.Key.Short}: {kv.Value.Rows.Count} rijen, meer dan 65535");
                // When the target has no merged rows yet, its current rows are loaded so that
                // moved rows are appended after them.
                if (!newRows.TryGetValue(target, out var sr))
                    newRows[target] = sr = new EaRows(target, metaOf(target));
                var names = kv.Value.Fields.Select(f => f.Item2).ToList();
                // Reverse takes rows from the end of the list, which is where added rows sit,
                // until the overflow count is reached.
                var moved = kv.Value.Rows.Where(r => !gameRows.Contains(Sig(r, names))).Reverse().Take(move).ToList();
                // Fails when there are too few movable rows or when the target would itself pass
                // the limit.
                if (moved.Count < move || sr.Rows.Count + move > 65535)
                    throw new InvalidDataException($"tabel {kv.Key.Short}: {kv.Value.Rows.Count} rijen, meer dan 65535");
                // Dictionaries compare by reference in this set, so only the moved row objects are
                // removed, even if another row has the same content.
                var drop = new HashSet<Dictionary<string, object>>(moved);
                kv.Value.Rows = kv.Value.Rows.Where(r => !drop.Contains(r)).ToList();
                foreach (var r in moved)
                    sr.Rows.Add(Enumerable.Range(0, names.Count).ToDictionary(i => sr.Fields[i].Item2, i => r[names[i]]));
                log.Add($"  {move} nieuwe rijen van {kv.Key.Short} naar {target.Short} (vol)");
            }

            // Save writes each edited row list back into its table, and only after that does Build
            // serialise the whole base database.
            foreach (var kv in newRows) kv.Value.Save();
            var built = combined.Build();
            // Re-encrypting with the same key and IV gives the game the same format as the first
            // mod's file.
            return encrypted ? Aes(built, true) : built;
        }

        // MARK: - nummers die later weer binnenkomen

        /// <summary>
        /// <c>true</c> als een veld naar sleutel <paramref name="key"/> verwijst: het veld zelf, of bij nameid elk veld
        /// waarvan de naam op nameid eindigt.
        /// </summary>
        private static bool RefersTo(string field, string key)
        {
            // Example: with key nameid, both nameid and any field whose name ends in nameid match;
            // with formationid only the exact field matches. The comparison is case-sensitive.
            return field == key || (key == "nameid" && field.EndsWith("nameid", StringComparison.Ordinal));
        }

        /// <summary>
        /// Zet nummers die een mod gebruikt terwijl een eerdere mod hetzelfde nummer voor een andere rij gebruikt, op een
        /// nieuw nummer. Boven het hoogste nummer als daar ruimte is; anders krijgt dezelfde rij het nummer dat hij al had
        /// en de rest het eerste vrije nummer. Geeft per mod de nummering terug.
        /// </summary>
        internal static List<Dictionary<string, Dictionary<long, long>>> Renumber(EaDb game, List<EaDb> dbs, Func<EaTable, EaMetaTable> metaOf, List<string> mods, List<string> log)
        {
            // One map per database, index 0 included; inside it, per key column, old id to new id.
            var remaps = dbs.Select(_ => new Dictionary<string, Dictionary<long, long>>()).ToList();
            // Tables come from the game, so a table that only mods have is never renumbered.
            foreach (var gt in game.Tables)
            {
                var metaT = metaOf(gt);
                var gr = new EaRows(gt, metaT);
                var key = gr.Key;
                // Only tables whose key column is in RenumberKeys are handled; any other table
                // keeps its mods' ids unchanged.
                if (key == null || !RenumberKeys.Contains(key)) continue;
                var names = gr.Fields.Select(f => f.Item2).ToList();
                Func<Dictionary<string, object>, long> idOf = r => Convert.ToInt64(r[key], CultureInfo.InvariantCulture);
                // Ids the game already has never count as clashes, since a mod row with such an id
                // edits the game's row.
                var inGame = new HashSet<long>(gr.Rows.Select(idOf));
                // Maps each id that an earlier mod brought in, after renumbering, to the full
                // signature of its row; this map is shared by all mods within this table.
                var minted = new Dictionary<long, string>();
                // Highest id seen so far, raised by every mod row below, so fresh ids land above
                // anything any mod uses.
                long top = gr.Rows.Select(idOf).DefaultIfEmpty(0).Max();
                var field = gr.Fields.First(f => f.Item2 == key);
                long low = EaMeta.RangeLow(field.Item3);
                // Wat de codering van het veld aankan, of minder als het metabestand een lagere bovengrens geeft.
                long high = low + (field.Item1.Bits >= 62 ? 0x1FFFFFFFFFFFFFFFL : (1L << field.Item1.Bits) - 1);
                // A numeric rangehigh attribute in the meta can only lower the bound, never raise
                // it.
                if (field.Item3 != null && field.Item3.TryGetValue("rangehigh", out var rh) && long.TryParse(rh, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hv) && hv < high)
                    high = hv;
                // Signature without the key column: two rows with the same tie signature have the
                // same content, possibly under different ids.
                var tie = names.Where(n => n != key).ToList();
                // First id seen for each content, starting from the game's rows and later extended
                // with every mod's new rows; the no-room branch uses it to reuse an id for a row
                // that already exists.
                var usedBySig = new Dictionary<string, long>();
                foreach (var r in gr.Rows)
                {
                    var g = Sig(r, tie);
                    if (!usedBySig.ContainsKey(g)) usedBySig[g] = idOf(r);
                }

                for (int i = 0; i < dbs.Count; i++)
                {
                    var ct = dbs[i].Tables.FirstOrDefault(t => t.Short == gt.Short);
                    // A mod whose table differs in layout is left out of renumbering here; MergeDb
                    // rejects that layout anyway.
                    if (ct == null || !SameLayout(ct, gt)) continue;
                    // The mod's rows are read with the game table's meta, which fits because the
                    // layouts match.
                    var modRows = new EaRows(ct, metaT).Rows;
                    var map = new Dictionary<long, long>();
                    var incoming = new List<(long Old, string Sig, string TieSig)>();
                    foreach (var r in modRows)
                    {
                        var old = idOf(r);
                        top = Math.Max(top, old);
                        // Only ids absent from the game are candidates; each one keeps both
                        // signatures for the checks below.
                        if (!inGame.Contains(old)) incoming.Add((old, Sig(r, names), Sig(r, tie)));
                    }
                    // een nummer dat een eerdere mod voor een andere rij gebruikt, krijgt een ander nummer
                    foreach (var m in incoming)
                    {
                        // The first database never clashes. A later one clashes when an earlier
                        // mod brought in the same id for a row with different content. Example:
                        // mod 1 adds id 900 for row A and mod 2 adds id 900 for row B, so mod 2's
                        // map gets 900 with a placeholder of 0. The same id with the same content
                        // is no clash.
                        if (i > 0 && minted.TryGetValue(m.Old, out var otherSig) && otherSig != m.Sig) map[m.Old] = 0;
                    }
                    var pinned = new HashSet<long>();
                    // When there is room above top for every clashing id, each gets the next
                    // number in turn. Example: top 1200, three clashes and high 65535 give 1201,
                    // 1202 and 1203.
                    if (top + map.Count <= high)
                    {
                        foreach (var old in map.Keys.ToList()) map[old] = ++top;
                    }
                    else
                    {
                        // geen ruimte boven het hoogste nummer: dezelfde rij houdt zijn nummer, de rest krijgt het eerste vrije
                        var taken = new HashSet<long>(inGame);
                        // Game ids, ids that earlier mods brought in and this mod's own
                        // non-clashing ids are all blocked from reuse.
                        taken.UnionWith(minted.Keys);
                        taken.UnionWith(incoming.Where(m => !map.ContainsKey(m.Old)).Select(m => m.Old));
                        // The search for free ids starts at the bottom of the field's range and
                        // only moves upward, so ids handed out stay increasing.
                        long next = low;
                        foreach (var m in incoming)
                        {
                            if (!map.ContainsKey(m.Old)) continue;
                            // A clashing row whose content already exists under another id takes
                            // that id and is pinned, so it is not recorded again as newly added.
                            if (usedBySig.TryGetValue(m.TieSig, out var kept))
                            {
                                map[m.Old] = kept;
                                pinned.Add(m.Old);
                                continue;
                            }
                            while (next <= high && taken.Contains(next)) next++;
                            // When every id from low to high is taken, the whole database merge
                            // fails with this error.
                            if (next > high) throw new InvalidDataException($"tabel {metaT.Short}: geen vrije {key}s meer voor {mods[i]} (tot {high})");
                            taken.Add(next);
                            map[m.Old] = next;
                            // Raising top keeps later mods from reusing a number handed out here.
                            top = Math.Max(top, next);
                        }
                    }
                    // Records the final id of every incoming row except the pinned ones, so later
                    // mods see these ids as taken and their content as known.
                    foreach (var m in incoming)
                    {
                        if (pinned.Contains(m.Old)) continue;
                        long nw = map.TryGetValue(m.Old, out var mapped) ? mapped : m.Old;
                        minted[nw] = m.Sig;
                        if (!usedBySig.ContainsKey(m.TieSig)) usedBySig[m.TieSig] = nw;
                    }
                    if (map.Count > 0)
                    {
                        // Renumbering happens per key column, so a mod can collect a map for
                        // nameid and another for formationid in the same dictionary.
                        if (!remaps[i].TryGetValue(key, out var m2)) remaps[i][key] = m2 = new Dictionary<long, long>();
                        foreach (var kv in map) m2[kv.Key] = kv.Value;
                        log.Add(pinned.Count > 0
                            ? $"!  {metaT.Short}: {map.Count} {key}s van {mods[i]} kwamen al in een eerdere mod voor; {pinned.Count} zijn dezelfde rij en krijgen dat nummer, {map.Count - pinned.Count} een vrij nummer"
                            : $"!  {metaT.Short}: {map.Count} {key}s van {mods[i]} kwamen al in een eerdere mod voor; nieuwe nummers vanaf {map.Values.Min()}");
                    }
                }
            }
            return remaps;
        }

        /// <summary>
        /// Returns the row itself when nothing changes and makes a copy on the first rewritten
        /// field, so the passed row is never modified. Only long values are rewritten, and through
        /// RefersTo every field ending in nameid follows the nameid map. Example: a map of 900 to
        /// 1201 turns any such field holding 900 into 1201 and leaves 901 as it is.
        /// </summary>
        internal static Dictionary<string, object> Remapped(Dictionary<string, object> r, Dictionary<string, Dictionary<long, long>> remap)
        {
            if (remap.Count == 0) return r;
            Dictionary<string, object> copy = null;
            foreach (var kv in r)
                foreach (var rk in remap)
                    if (kv.Value is long id && RefersTo(kv.Key, rk.Key) && rk.Value.TryGetValue(id, out var nv))
                        (copy ?? (copy = new Dictionary<string, object>(r)))[kv.Key] = nv;
            return copy ?? r;
        }

        /// <summary>
        /// Builds a minimal meta table when the XML has none: field order as in the file and a
        /// shortname attribute per field, nothing else.
        /// </summary>
        internal static EaMetaTable Synthetic(EaTable t)
        {
            var mt = new EaMetaTable { Short = t.Short };
            foreach (var f in t.Fields)
            {
                mt.FieldOrder.Add(f.Short);
                mt.Fields[f.Short] = new Dictionary<string, string> { ["shortname"] = f.Short };
            }
            return mt;
        }

        /// <summary>
        /// Compares record size and then, pairwise in order, each field's short name, type, bit
        /// offset and bit width, so the same fields in another order count as a different layout.
        /// </summary>
        internal static bool SameLayout(EaTable a, EaTable b)
        {
            return a.RecSize == b.RecSize && a.Fields.Count == b.Fields.Count
                && a.Fields.Zip(b.Fields, (x, y) => x.Short == y.Short && x.Type == y.Type && x.Bit == y.Bit && x.Bits == y.Bits).All(v => v);
        }

        /// <summary>
        /// Byte equality of the string block and of every record in order, so the same rows in
        /// another order count as different.
        /// </summary>
        internal static bool SameTable(EaTable a, EaTable b)
        {
            return a.Records.Count == b.Records.Count && a.Strings.AsSpanEquals(b.Strings)
                && a.Records.Zip(b.Records, (x, y) => x.AsSpanEquals(y)).All(v => v);
        }

        /// <summary>
        /// Joins the values of the named fields in the given order, each followed by \x01, so
        /// values a,bc and ab,c give different signatures. Doubles use round-trip format, so values
        /// that differ only in their last digits stay distinct.
        /// </summary>
        internal static string Sig(Dictionary<string, object> r, List<string> names)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var n in names)
            {
                r.TryGetValue(n, out var v);
                sb.Append(v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "\x02").Append('\x01');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Merges one table's rows: it starts from the base mod's rows and applies, mod by mod,
        /// what each later mod changed relative to the game. With a unique key, rows are matched by
        /// key; otherwise by whole-row signature counts, much like a multiset difference. Rows that
        /// the game has and a mod lacks are removed, except for outdated mods.
        /// </summary>
        private static EaRows MergeTable(EaTable t0, EaTable gt, List<(string Name, EaTable T, Dictionary<string, Dictionary<long, long>> Remap)> later, EaMetaTable mt, List<string> log)
        {
            var rows = new EaRows(t0, mt);
            var names = rows.Fields.Select(f => f.Item2).ToList();
            var gameRows = new EaRows(gt, mt).Rows;
            var key = rows.Key;
            // Tables keyed by artificialkey may get a fresh key for a clashing new row instead of
            // losing one of the two rows.
            bool artificial = key == "artificialkey";

            Func<Dictionary<string, object>, string> keyVal = r => key == null ? null : Convert.ToString(r[key], CultureInfo.InvariantCulture);
            // Key matching needs the key to be unique in both the game and the base; each mod is
            // checked again before its key is used.
            bool useKey = key != null && Unique(gameRows, keyVal) && Unique(rows.Rows, keyVal);

            int changed = 0, added = 0, dropped = 0, newKeys = 0;
            var examples = new List<string>();
            foreach (var (name, ct, remap) in later)
            {
                // A mod's rows pass through its renumbering first, so keys and references use the
                // merged ids.
                var modRows = new EaRows(ct, mt).Rows.Select(r => Remapped(r, remap)).ToList();
                if (useKey && Unique(modRows, keyVal))
                {
                    var gameByKey = gameRows.ToDictionary(keyVal);
                    var firstByKey = new Dictionary<string, int>();
                    // Rebuilt for each mod because earlier mods changed the row list; on a
                    // repeated key the last index wins.
                    for (int i = 0; i < rows.Rows.Count; i++) firstByKey[keyVal(rows.Rows[i])] = i;
                    var keys = new HashSet<string>();
                    // Fresh artificial keys start above the current maximum; example: a maximum of
                    // 500 gives 501, then 502.
                    long nextKey = artificial ? rows.Rows.Select(r => Convert.ToInt64(r[key], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max() : 0;
                    foreach (var r in modRows)
                    {
                        var k = keyVal(r);
                        keys.Add(k);
                        bool inGame = gameByKey.TryGetValue(k, out var gr);
                        // A row equal to the game's row is not a change made by this mod.
                        if (inGame && Sig(gr, names) == Sig(r, names)) continue;
                        if (firstByKey.TryGetValue(k, out var ri))
                        {
                            string have = Sig(rows.Rows[ri], names);
                            if (have == Sig(r, names)) continue;
                            // A conflict means the base or an earlier mod already changed this key
                            // differently, or the key is new and another mod used it first.
                            bool conflict = !inGame || have != Sig(gr, names);
                            // A clashing new row with an artificial key keeps both rows: the mod's
                            // row is copied under a fresh key.
                            if (conflict && artificial && !inGame) { var c = new Dictionary<string, object>(r); c[key] = ++nextKey; rows.Rows.Add(c); newKeys++; added++; continue; }
                            // Otherwise the later mod wins; conflicts are counted and up to five
                            // keys are listed as examples.
                            if (conflict)
                            {
                                changed++;
                                if (examples.Count < 5) examples.Add(key + " " + k);
                            }
                            rows.Rows[ri] = r;
                        }
                        else { rows.Rows.Add(r); firstByKey[k] = rows.Rows.Count - 1; added++; }
                    }
                    var drop = new HashSet<int>();
                    // Game keys that the mod lacks count as removals, except for outdated mods,
                    // whose missing rows are never removed.
                    foreach (var kv in Outdated.Contains(name) ? new Dictionary<string, Dictionary<string, object>>() : gameByKey)
                    {
                        if (keys.Contains(kv.Key) || !firstByKey.TryGetValue(kv.Key, out var ri)) continue;
                        // A removal only drops the row when the merged row still equals the
                        // game's; if an earlier mod edited it, the edit stays and the clash is
                        // reported.
                        if (Sig(rows.Rows[ri], names) == Sig(kv.Value, names)) drop.Add(ri);
                        else
                        { changed++; if (examples.Count < 5) examples.Add(key + " " + kv.Key + " (weg in " + name + ")"); }
                    }
                    if (drop.Count > 0)
                    {
                        // Removal goes by index, so duplicate rows elsewhere are untouched.
                        rows.Rows = rows.Rows.Where((r, i) => !drop.Contains(i)).ToList();
                        dropped += drop.Count;
                    }
                }
                else
                {
                    // Example: the game has row X twice and the mod once, so one copy of X is
                    // removed from the merged rows.
                    var gameCount = Count(gameRows, names);
                    var modCount = Count(modRows, names);
                    var rowCount = Count(rows.Rows, names);
                    var remove = new Dictionary<string, int>();
                    foreach (var kv in gameCount)
                    {
                        modCount.TryGetValue(kv.Key, out var md);
                        if (md < kv.Value) remove[kv.Key] = kv.Value - md;
                    }
                    if (remove.Count > 0 && !Outdated.Contains(name))
                    {
                        var kept = new List<Dictionary<string, object>>();
                        foreach (var r in rows.Rows)
                        {
                            var s = Sig(r, names);
                            // Removes as many matching rows as the count says, starting with the
                            // earliest in the list.
                            if (remove.TryGetValue(s, out var n) && n > 0) { remove[s] = n - 1; dropped++; }
                            else kept.Add(r);
                        }
                        rows.Rows = kept;
                        rowCount = Count(rows.Rows, names);
                    }
                    // A mod row is added only when the mod has more copies of it than both the
                    // game and the current merged rows. Example: game 1, merged 1 and mod 2 add
                    // the second copy once.
                    var modSeen = new Dictionary<string, int>();
                    foreach (var r in modRows)
                    {
                        var s = Sig(r, names);
                        modSeen[s] = modSeen.TryGetValue(s, out var n) ? n + 1 : 1;
                        gameCount.TryGetValue(s, out var gc);
                        rowCount.TryGetValue(s, out var rc);
                        if (modSeen[s] > gc && modSeen[s] > rc) { rows.Rows.Add(r); rowCount[s] = rc + 1; added++; }
                    }
                }
            }

            // Logs one summary line per table, plus a warning line when later mods overwrote
            // different content.
            log.Add($"  {mt.Short}: +{added} -{dropped}" + (newKeys > 0 ? $", {newKeys} met nieuwe artificialkey" : ""));
            if (changed > 0)
                log.Add($"!  {mt.Short}: {changed} keer dezelfde id met andere inhoud, de latere mod wint ({string.Join(", ", examples)})");
            return rows;
        }

        private static bool Unique(List<Dictionary<string, object>> rows, Func<Dictionary<string, object>, string> k)
        {
            var seen = new HashSet<string>();
            // HashSet.Add returns false on a repeat, so All stops at the first duplicate key; a
            // second null key counts as a duplicate too.
            return rows.All(r => seen.Add(k(r)));
        }

        /// <summary>
        /// Multiset of row signatures: how often each exact row occurs.
        /// </summary>
        private static Dictionary<string, int> Count(List<Dictionary<string, object>> rows, List<string> names)
        {
            var c = new Dictionary<string, int>();
            foreach (var r in rows)
            {
                var s = Sig(r, names);
                c[s] = c.TryGetValue(s, out var n) ? n + 1 : 1;
            }
            return c;
        }

        /// <summary>
        /// Length check, then byte by byte; used on records, string blocks and whole files.
        /// </summary>
        private static bool AsSpanEquals(this byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // MARK: - compdata

        /// <summary>Kolommen waarmee een compdata-regel naar een compobj-index verwijst (kolom 0 altijd).</summary>
        internal static IEnumerable<int> RefCols(string file, string[] p)
        {
            // Because this is an iterator, columns are produced lazily and may lie beyond the
            // line's length, which ToSig checks before use.
            yield return 0;
            switch (file)
            {
                case "compobj":
                    // compobj column 4 holds the parent's index.
                    yield return 4;
                    break;
                case "settings":
                    // For settings, column 2 is an index only for the keys in SettingRefs.
                    if (p.Length > 2 && SettingRefs.Contains(p[1])) yield return 2;
                    break;
                case "tasks":
                    // For tasks, column 3 is always an index; columns 4 and 5 depend on the task
                    // name in column 2.
                    yield return 3;
                    if (p.Length > 2 && TaskP2.Contains(p[2])) yield return 4;
                    else if (p.Length > 2 && p[2] == "FillFromCompTableBackup")
                    {
                        yield return 4;
                        yield return 5;
                    }
                    break;
                case "advancement":
                    yield return 2;
                    break;
            }
        }

        private static List<string> Lines(byte[] d)
        {
            // Splits on '\n', trims a trailing '\r' and drops blank or whitespace-only lines, so
            // both line-end styles read alike; whitespace inside lines is kept.
            return Encoding.UTF8.GetString(d).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        }

        private static bool IsId(string s)
        {
            // A column counts as an index when it parses as a 32-bit integer after trimming; a
            // leading sign is allowed, so negative numbers count too.
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Compdata van één bron: de regels per bestand, de compobj-rijen en per index een naam die niet van de
        /// nummering afhangt (ouder, niveau en naam).
        /// </summary>
        private sealed class CompSet
        {
            /// <summary>
            /// Lines per CompFiles name, without blank lines.
            /// </summary>
            public Dictionary<string, List<string>> Lines = new Dictionary<string, List<string>>();
            /// <summary>
            /// compobj rows split on commas; only rows with at least five columns and a numeric
            /// first column.
            /// </summary>
            public List<string[]> Obj;
            /// <summary>
            /// Index to a name that does not depend on the numbering, used to match competitions
            /// across game and mods.
            /// </summary>
            public Dictionary<int, string> Sig = new Dictionary<int, string>();
        }

        /// <summary>
        /// Reads one source's competition files into a CompSet and gives each compobj row a name
        /// built from its parent's name, column 1 and column 2, so that rows from sources with
        /// different numbering can be matched.
        /// </summary>
        private static CompSet Read(Dictionary<string, byte[]> files, Dictionary<string, byte[]> fallback)
        {
            var c = new CompSet();
            // Files the source lacks come from the fallback, so every CompFiles name is present
            // afterwards.
            foreach (var f in CompFiles) c.Lines[f] = Lines(files.TryGetValue(f, out var d) ? d : fallback[f]);
            c.Obj = c.Lines["compobj"].Select(l => l.Split(',')).Where(p => p.Length >= 5 && IsId(p[0])).ToList();
            c.Obj.ToDictionary(p => int.Parse(p[0], CultureInfo.InvariantCulture)); // twee rijen met dezelfde index is kapot
            var occurrence = new Dictionary<string, int>();
            foreach (var p in c.Obj)
            {
                int id = int.Parse(p[0], CultureInfo.InvariantCulture);
                // A parent column that is not numeric becomes -1, which gives the row an empty
                // parent part.
                int parent = IsId(p[4]) ? int.Parse(p[4], CultureInfo.InvariantCulture) : -1;
                // The name is the parent's name, '/', column 1, ':' and column 2 trimmed. A parent
                // listed later in the file has no name yet and appears as ?<index>, so parents
                // must come before their children to get a stable name.
                string raw = (c.Sig.TryGetValue(parent, out var ps) ? ps : parent < 0 ? "" : "?" + parent) + "/" + p[1] + ":" + p[2].Trim();
                // Repeats of the same name get #2, #3 and so on in file order, so two identical
                // siblings still get distinct names.
                int occ = occurrence.TryGetValue(raw, out var n) ? n + 1 : 1;
                occurrence[raw] = occ;
                c.Sig[id] = occ == 1 ? raw : raw + "#" + occ;
            }
            return c;
        }

        /// <summary>
        /// Replaces each index column that names a known compobj row with \x01 plus that row's
        /// name, so lines from sources with different numbering compare equal; lines without a
        /// numeric first column stay as they are.
        /// </summary>
        private static string ToSig(CompSet c, string file, string line)
        {
            var p = line.Split(',');
            if (!IsId(p[0])) return line;
            foreach (var col in RefCols(file, p))
                if (col < p.Length && IsId(p[col]))
                {
                    int k = int.Parse(p[col].Trim(), CultureInfo.InvariantCulture);
                    if (c.Sig.TryGetValue(k, out var s)) p[col] = "\x01" + s;
                }
            return string.Join(",", p);
        }

        /// <summary>Samenvoegen ten opzichte van het spel; de eerste mod als basis.</summary>
        public static Dictionary<string, byte[]> MergeCompdata(Dictionary<string, byte[]> game, IList<(string Name, Dictionary<string, byte[]> Files)> mods, List<string> log, IDictionary<string, string> builtOn = null)
        {
            // The game is read with itself as fallback; each mod falls back to the game for files
            // it lacks.
            var g = Read(game, game);
            var vs = mods.Select(m => Read(m.Files, game)).ToList();
            var gSigs = new HashSet<string>(g.Sig.Values);
            // Marks later mods that name a base mod; those are merged relative to the first mod
            // instead of the game.
            var isCarrier = new bool[vs.Count];
            // Mods die op de compdata van een andere mod gebouwd zijn, worden ten opzichte daarvan samengevoegd.
            for (int i = 1; i < vs.Count; i++)
                if (builtOn != null && builtOn.TryGetValue(mods[i].Name, out var base0) && !string.IsNullOrWhiteSpace(base0))
                {
                    isCarrier[i] = true;
                    // Takes the file name only and strips the package extension without regard to
                    // case, so a path or an extension does not matter when comparing with the
                    // first mod's name.
                    Func<string, string> label = x => { x = Path.GetFileName(x.Trim()); return x.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) ? x.Substring(0, x.Length - ".fifamod".Length) : x; };
                    var b = label(base0);
                    var baseName = label(mods[0].Name);
                    log.Add("  " + mods[i].Name + ": gebouwd op de compdata van " + b + ", samengevoegd ten opzichte daarvan");
                    if (!String.Equals(b, baseName, StringComparison.OrdinalIgnoreCase))
                        log.Add("!  " + mods[i].Name + " is gebouwd op " + b + ", de eerste mod is " + baseName + ": wat die anders heeft in de compdata, wordt weer zoals in " + b + ". Een versie van " + mods[i].Name + " voor " + baseName + " is beter.");
                }

            // Ordered list of competition names; a competition's position here becomes its final
            // compobj index.
            var merged = new List<string>(vs[0].Obj.Select(p => vs[0].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)]));
            var fields = new Dictionary<string, string[]>();
            var parentOf = new Dictionary<string, string>();
            var modByCompObj = new Dictionary<string, string>();
            // Records a compobj row's columns under its name, and its parent's name from the same
            // source, so the parent index can be rebuilt after renumbering.
            Action<CompSet, string[]> add = (c, p) =>
            {
                var s = c.Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
                fields[s] = p;
                parentOf[s] = IsId(p[4]) && c.Sig.TryGetValue(int.Parse(p[4], CultureInfo.InvariantCulture), out var ps) ? ps : null;
            };
            foreach (var p in vs[0].Obj)
            {
                add(vs[0], p);
                var s = vs[0].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
                // Remembers which mod brought each competition the game lacks, for the duplicate
                // messages below.
                if (!gSigs.Contains(s)) modByCompObj[s] = mods[0].Name;
            }
            for (int i = 1; i < vs.Count; i++)
            {
                // A later mod without its own compobj would only repeat the game's rows, so it
                // adds no competitions.
                if (!mods[i].Files.ContainsKey("compobj")) continue;
                var add2 = new List<string>();
                var has = new HashSet<string>(merged);
                // Columns 1 to 3 of each game row by name: the part compared to spot edits.
                var gameRow = g.Obj.ToDictionary(p => g.Sig[int.Parse(p[0], CultureInfo.InvariantCulture)], p => string.Join(",", p.Skip(1).Take(3)));
                int dropped = 0, changed = 0;
                var droppedNames = new List<string>();
                foreach (var p in vs[i].Obj)
                {
                    var s = vs[i].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
                    if (!has.Contains(s))
                    {
                        // A competition not yet in the list is added when the game lacks it, or in
                        // any case for a carrier mod.
                        if (!gSigs.Contains(s) || isCarrier[i]) { add2.Add(s); has.Add(s); add(vs[i], p); modByCompObj[s] = mods[i].Name; }
                    }
                    else if (!gSigs.Contains(s) && !(isCarrier[i] && modByCompObj.TryGetValue(s, out var byo) && byo == mods[0].Name))
                    {
                        // A competition that an earlier mod already added counts as a duplicate
                        // and is not added again; for a carrier mod, rows that came from the first
                        // mod are exempt.
                        dropped++;
                        if (droppedNames.Count < 5) droppedNames.Add(p[2].Trim() + " (ook in " + modByCompObj[s] + ")");
                    }
                    else if (string.Join(",", p.Skip(1).Take(3)) != (isCarrier[i] ? string.Join(",", fields[s].Skip(1).Take(3)) : gameRow[s])) { add(vs[i], p); changed++; }
                }
                // Een landcompetitie die er onder een andere index al is, wordt gemeld.
                {
                    // Competitions whose column 2 starts with C are grouped by that value, so a
                    // newly added one with the same value under another name is reported.
                    var baseCountry = new Dictionary<string, string>();
                    foreach (var s in merged)
                    {
                        var cf = fields[s][2].Trim();
                        if (cf.StartsWith("C")) baseCountry[cf] = s;
                    }
                    foreach (var s in add2)
                    {
                        var cf = fields[s][2].Trim();
                        if (!cf.StartsWith("C") || !baseCountry.TryGetValue(cf, out var other) || other == s) continue;
                        dropped++;
                        if (droppedNames.Count < 5) droppedNames.Add(cf + " (ook in " + (modByCompObj.TryGetValue(other, out var om) ? om : "het spel") + ")");
                    }
                    // New competitions go before the last game competition whose column 1 is at
                    // most 3, or at the end when there is none. Example: if that row sits at
                    // position 40, the additions take positions 40 onward and that row moves after
                    // them.
                    int at = merged.FindLastIndex(s => int.TryParse(fields[s][1], out var d) && d <= 3 && gSigs.Contains(s));
                    if (at < 0) at = merged.Count;
                    merged.InsertRange(at, add2);
                    log.Add($"  compobj: {add2.Count} van {mods[i].Name} erbij" + (changed > 0 ? $", {changed} gewijzigd" : ""));
                    if (dropped > 0)
                        log.Add($"!  compobj: {dropped} competities zitten al in een eerdere mod of het spel: {string.Join(", ", droppedNames)}");
                }
            }

            var newId = new Dictionary<string, int>();
            for (int i = 0; i < merged.Count; i++) newId[merged[i]] = i;
            var h = new Dictionary<string, byte[]>();
            // Line ends follow the first mod's compobj, or the game's when it has none.
            string eol = Encoding.UTF8.GetString(mods[0].Files.TryGetValue("compobj", out var hco) ? hco : game["compobj"]).Contains("\r\n") ? "\r\n" : "\n";
            // Turns \x01-prefixed names back into indexes; a name that is no longer in the merged
            // list becomes -1.
            Func<string, string> remap = line =>
            {
                var p = line.Split(',');
                for (int i = 0; i < p.Length; i++)
                    if (p[i].StartsWith("\x01", StringComparison.Ordinal)) p[i] = newId.TryGetValue(p[i].Substring(1), out var k) ? k.ToString(CultureInfo.InvariantCulture) : "-1";
                return string.Join(",", p);
            };

            var objRows = merged.Select(s =>
            {
                var p = (string[])fields[s].Clone();
                p[0] = newId[s].ToString(CultureInfo.InvariantCulture);
                // The parent index is renumbered when the parent is in the merged list; otherwise
                // the old column is kept.
                p[4] = parentOf[s] != null && newId.TryGetValue(parentOf[s], out var np) ? np.ToString(CultureInfo.InvariantCulture) : p[4];
                return string.Join(",", p);
            });
            h["compobj"] = Encoding.UTF8.GetBytes(string.Join(eol, objRows) + eol);

            foreach (var f in CompFiles.Where(x => x != "compobj"))
            {
                // All lines become name-based, so the same line from game and mods compares equal
                // despite different indexes.
                var gameLines = g.Lines[f].Select(l => ToSig(g, f, l)).ToList();
                var baseS = vs[0].Lines[f].Select(l => ToSig(vs[0], f, l)).ToList();
                // The result starts as the base mod's lines.
                var added = new List<string>(baseS);
                int newOk = 0, fromGame = 0;
                for (int i = 1; i < vs.Count; i++)
                {
                    if (!mods[i].Files.ContainsKey(f)) continue;
                    var lines = vs[i].Lines[f].Select(l => ToSig(vs[i], f, l)).ToList();
                    // A carrier mod is compared with the first mod's lines, any other mod with the
                    // game's.
                    var against = isCarrier[i] ? baseS : gameLines;
                    var againstCount = lines.Count == 0 ? new Dictionary<string, int>() : Tally(against);
                    var modCount = Tally(lines);
                    // For each line the reference has more often than the mod, that many copies
                    // leave the result and are counted in fromGame; outdated mods remove nothing.
                    // Example: the reference has line L twice and the mod never, so up to two
                    // copies of L are removed.
                    foreach (var kv in Outdated.Contains(mods[i].Name) ? new Dictionary<string, int>() : Tally(against))
                    {
                        modCount.TryGetValue(kv.Key, out var have);
                        for (int k = have; k < kv.Value; k++) if (added.Remove(kv.Key)) fromGame++;
                    }
                    var rowCount = Tally(added);
                    var modSeen = new Dictionary<string, int>();
                    foreach (var s in lines)
                    {
                        modSeen[s] = modSeen.TryGetValue(s, out var n) ? n + 1 : 1;
                        againstCount.TryGetValue(s, out var gc2);
                        rowCount.TryGetValue(s, out var c2);
                        // A mod line is added only when its count in the mod exceeds both the
                        // reference count and the current result count.
                        if (modSeen[s] > gc2 && modSeen[s] > c2) { added.Add(s); rowCount[s] = c2 + 1; newOk++; }
                    }
                }
                var rows2 = added.Select(remap).ToList();
                // advancement keeps its merged order; in every other file, lines without a numeric
                // first column go first.
                if (f != "advancement")
                {
                    // regels zonder id vooraan, daarna op id en binnen dezelfde id op volgorde
                    var head = rows2.Where(l => !IsId(l.Split(',')[0])).ToList();
                    // Sorts by index; ThenBy on the original position keeps the order of lines
                    // with the same index.
                    var tail = rows2.Where(l => IsId(l.Split(',')[0])).Select((l, k) => (l, k)).OrderBy(x => int.Parse(x.l.Split(',')[0].Trim(), CultureInfo.InvariantCulture)).ThenBy(x => x.k).Select(x => x.l);
                    rows2 = head.Concat(tail).ToList();
                }
                // compids repeats the same id when several mods add it, so duplicate lines are
                // removed.
                if (f == "compids") rows2 = rows2.Distinct().ToList();
                h[f] = Encoding.UTF8.GetBytes(string.Join(eol, rows2) + eol);
                if (newOk > 0 || fromGame > 0) log.Add($"  {f}: +{newOk} -{fromGame}");
            }
            return h;
        }

        private static Dictionary<string, int> Tally(List<string> rows)
        {
            var h = new Dictionary<string, int>();
            foreach (var r in rows) h[r] = h.TryGetValue(r, out var n) ? n + 1 : 1;
            return h;
        }

        public static int CompidsCount(byte[] compids)
        {
            // Counts the non-blank lines that consist of one integer, i.e. the competition ids
            // listed.
            return Lines(compids).Count(IsId);
        }

        // MARK: - cmsettings.ini / CSV

        public static byte[] MergeIni(byte[] game, IList<(string Name, byte[] Data)> mods, List<string> log)
        {
            // Each line keeps the last [..] header seen, a key (the text before the first '=' when
            // that is past position 0 and the line is no // or ; comment) or null, and its raw
            // text.
            Func<byte[], List<(string Section, string Key, string Line)>> parse = d =>
            {
                var rows = new List<(string, string, string)>();
                string section = "";
                foreach (var l in Encoding.UTF8.GetString(d).Split('\n'))
                {
                    var t = l.TrimEnd('\r');
                    var s = t.Trim();
                    if (s.StartsWith("[") && s.Contains("]")) { section = s; rows.Add((section, null, t)); continue; }
                    int e = s.IndexOf('=');
                    rows.Add((section, e > 0 && !s.StartsWith("//") && !s.StartsWith(";") ? s.Substring(0, e).Trim() : null, t));
                }
                return rows;
            };
            // First value per section and key in the game.
            var gameValue = parse(game).Where(x => x.Key != null).GroupBy(x => (x.Section, x.Key)).ToDictionary(x => x.Key, x => x.First().Line);
            // The base mod's lines, comments and blank lines included, are the output's layout.
            var mergedRows = parse(mods[0].Data);

            int changed = 0;
            for (int i = 1; i < mods.Count; i++)
            {
                var ownRows = parse(mods[i].Data);
                for (int oi = 0; oi < ownRows.Count; oi++)
                {
                    var own = ownRows[oi];
                    if (own.Key == null) continue;
                    // A setting equal to the game's is not a change made by this mod.
                    if (gameValue.TryGetValue((own.Section, own.Key), out var v) && v.Trim() == own.Line.Trim()) continue;
                    int at = mergedRows.FindIndex(x => x.Section == own.Section && x.Key == own.Key);
                    if (at >= 0)
                    {
                        if (mergedRows[at].Line.Trim() != own.Line.Trim())
                        {
                            // True when the base or an earlier mod already changed this key from
                            // the game (or the game lacks it).
                            bool earlier = !gameValue.TryGetValue((own.Section, own.Key), out var gv) || gv.Trim() != mergedRows[at].Line.Trim();
                            // Two mods editing the same id list get their ids combined instead of
                            // one overwriting the other.
                            var union = earlier ? UnionList(gv, mergedRows[at].Line, own.Line) : null;
                            if (union != null)
                            {
                                mergedRows[at] = (own.Section, own.Key, union);
                                changed++;
                                log.Add("  " + own.Section + " " + own.Key + ": de id's van beide mods");
                            }
                            else
                            {
                                if (earlier)
                                    log.Add("!  " + own.Section + " " + own.Key + ": ook gewijzigd in een eerdere mod, " + mods[i].Name + " wint");
                                mergedRows[at] = own;
                                changed++;
                            }
                        }
                        continue;
                    }
                    // Nieuwe instelling: na de instelling die er in de mod voor staat, of direct na de kop van de groep.
                    int last = -1;
                    // Walks back through this mod's own lines in the same section to the nearest
                    // setting or the section header, and inserts right after its counterpart in
                    // the merged rows.
                    for (int k = oi - 1; k >= 0 && ownRows[k].Section == own.Section; k--)
                    {
                        if (ownRows[k].Key == null)
                        {
                            // Blank and comment lines are passed over in the walk back.
                            if (ownRows[k].Line.Trim() != own.Section) continue;
                            last = mergedRows.FindIndex(x => x.Section == own.Section && x.Key == null && x.Line.Trim() == own.Section);
                            break;
                        }
                        last = mergedRows.FindIndex(x => x.Section == own.Section && x.Key == ownRows[k].Key);
                        break;
                    }
                    if (last >= 0) { mergedRows.Insert(last + 1, own); changed++; continue; }
                    // Anders aan het eind van de groep, voor de lege regels daar.
                    int end = mergedRows.FindLastIndex(x => x.Section == own.Section);
                    if (end < 0) { mergedRows.Add((own.Section, null, own.Section)); end = mergedRows.Count - 1; }
                    while (end > 0 && mergedRows[end].Line.Trim().Length == 0 && mergedRows[end - 1].Section == own.Section) end--;
                    // The while loop above steps back over blank lines at the end of the section,
                    // so the new setting stays before them.
                    mergedRows.Insert(end + 1, own);
                    changed++;
                }
            }
            if (changed > 0) log.Add($"  {changed} instellingen van latere mods");
            string eol = Encoding.UTF8.GetString(mods[0].Data).Contains("\r\n") ? "\r\n" : "\n";
            // No line end is appended, unlike MergeCsv and MergeCompdata; a source ending in a
            // line end already gives a final empty row from the split.
            return Encoding.UTF8.GetBytes(string.Join(eol, mergedRows.Select(x => x.Line)));
        }

        /// <summary>
        /// Twee mods die dezelfde id-lijst wijzigen: de id's van de eerdere die de latere niet uit het spel weghaalt,
        /// plus de nieuwe id's van de latere. Null als een van de drie geen id-lijst is.
        /// </summary>
        private static string UnionList(string game, string earlier, string later)
        {
            // A list needs at least two comma-separated integers after '='; a // comment after
            // them is kept as the tail.
            Func<string, (string Head, List<string> Ids, string Tail)?> parse = l =>
            {
                if (l == null) return null;
                int c = l.IndexOf('=');
                if (c < 0) return null;
                var rest = l.Substring(c + 1);
                int comment = rest.IndexOf("//", StringComparison.Ordinal);
                var tail = comment >= 0 ? rest.Substring(comment) : "";
                if (comment >= 0) rest = rest.Substring(0, comment);
                var ids = rest.Split(',').Select(x => x.Trim()).ToList();
                return ids.Count < 2 || !ids.All(IsId) ? null : ((string Head, List<string> Ids, string Tail)?)(l.Substring(0, c + 1), ids, tail);
            };
            var g = parse(game);
            var e = parse(earlier);
            var w = parse(later);
            if (!g.HasValue || !e.HasValue || !w.HasValue) return null;
            // Keeps the earlier mod's ids except game ids the later mod dropped, then adds the
            // later mod's ids the game lacks. Example: game 1,2,3, earlier 1,2,3,7 and later 1,3,9
            // give 1, 3, 7, 9.
            var ids = e.Value.Ids.Where(x => w.Value.Ids.Contains(x) || !g.Value.Ids.Contains(x)).ToList();
            ids.AddRange(w.Value.Ids.Where(x => !g.Value.Ids.Contains(x) && !ids.Contains(x)));
            // The key part and comment come from the earlier line.
            return e.Value.Head + " " + string.Join(", ", ids) + (e.Value.Tail.Length > 0 ? " " + e.Value.Tail : "");
        }

        public static byte[] MergeCsv(IList<(string Name, byte[] Data)> mods, IEnumerable<string> extraRows, List<string> log)
        {
            var rows = Lines(mods[0].Data);
            // Rows are unique by first column, trimmed; all the base mod's lines, header included,
            // stay.
            var have = new HashSet<string>(rows.Select(l => l.Split(',')[0].Trim()));
            int added = 0;
            // Later mods' headers are skipped and their lines, then the extra rows, are added only
            // for a new first-column value.
            foreach (var l in mods.Skip(1).SelectMany(m => Lines(m.Data).Skip(1)).Concat(extraRows ?? Enumerable.Empty<string>()))
                if (have.Add(l.Split(',')[0].Trim())) { rows.Add(l); added++; }
            if (added > 0) log.Add($"  {added} regels erbij");
            string eol = Encoding.UTF8.GetString(mods[0].Data).Contains("\r\n") ? "\r\n" : "\n";
            return Encoding.UTF8.GetBytes(string.Join(eol, rows) + eol);
        }

        // MARK: - de hele installatie

        /// <summary>Uitkomst van <see cref="MergeAll"/>: de samengevoegde bestanden per hash en wat als bundel is toegepast.</summary>
        public sealed class Result
        {
            /// <summary>
            /// Number of competition ids in the merged compids file.
            /// </summary>
            public int Compids;
            public Dictionary<string, byte[]> Compdata;
            /// <summary>
            /// Merged bytes keyed by the path hash of each file.
            /// </summary>
            public Dictionary<ulong, byte[]> Files = new Dictionary<ulong, byte[]>();
            /// <summary>
            /// Hashes whose bytes came from a database bundle rather than a row merge.
            /// </summary>
            public HashSet<ulong> Bundled = new HashSet<ulong>();
        }

        /// <summary>Eén .db-bestand, klaar om (mogelijk bij een ander bestand tegelijk) te worden samengevoegd; zie PrepareBundles.</summary>
        private sealed class DbJob
        {
            public string File, Meta;
            public byte[] Game;
            /// <summary>
            /// Bundle output, filled by a worker thread.
            /// </summary>
            public byte[] Result;
            public List<(string Name, byte[] Data)> Datas;
            public IList<(string Name, string Xml)> Extra;
            public List<string> Lines = new List<string>();
            /// <summary>
            /// Exception caught on a worker thread; MergeAll rethrows it so that the file falls
            /// back to a plain merge.
            /// </summary>
            public Exception Error;
            /// <summary>
            /// True when the bundle came from the cache, so the log can say nothing changed.
            /// </summary>
            public bool Cached;
        }

        public enum Kind
        {
            /// <summary>
            /// Files that are not merged by content; MergeAll warns that only the last mod's copy
            /// counts.
            /// </summary>
            None,
            Db,
            Compdata,
            Ini,
            Csv,
        }

        /// <summary>
        /// Een bestand dat alleen de patch-drager meebrengt: EA's bestand, en als er databasebundels bij horen die daarop.
        /// </summary>
        private static void CarrierOnly(ulong hash, string file, Kind kind, Func<ulong, byte[]> game, Func<string, IList<(string Name, string Xml)>> dbExtra, Result r, Action<string> log)
        {
            // Without the game's copy there is nothing to bring in, so only a warning is logged.
            var data = game(hash);
            if (data == null)
            {
                log?.Invoke(T.S("Let op: " + file + " niet in het spel gevonden", "Warning: " + file + " not found in the game"));
                return;
            }
            r.Files[hash] = data;
            // A bundle applies only to databases and only while bundles are enabled.
            var extra = kind == Kind.Db && DbBundle.Enabled ? dbExtra?.Invoke(file) : null;
            if (extra == null || extra.Count == 0) return;
            var lines = new List<string>();
            try
            {
                var metaXml = game(FrostbiteHashes.Fnv1_64(MetaPathOf(file)));
                // The bundle is built on the game's file with an empty mod list.
                r.Files[hash] = BundleCached(file, data, metaXml != null ? Encoding.UTF8.GetString(metaXml) : null, new List<(string Name, byte[] Data)>(), Outdated, extra, lines, out _);
                r.Bundled.Add(hash);
                var txtPath = Path.Combine(DbBundle.Dir, file.Replace('/', '_') + ".tsv");
                log?.Invoke(T.S("Database-bundel toegepast op EA's bestand: " + file + " (uit het spel); de wijzigingen staan in " + txtPath,
                    "Database bundle applied to EA's file: " + file + " (from the game); the changes are in " + txtPath));
                foreach (var l in lines) log?.Invoke(l.StartsWith("!") ? T.S("Let op:", "Warning:") + l.Substring(1) : l);
            }
            catch (Exception ex)
            {
                // On any failure the game's file is stored unchanged.
                r.Files[hash] = data;
                log?.Invoke(T.S("Let op: " + file + " niet als bundel op EA's bestand: " + ex.Message + "; EA's bestand ongewijzigd",
                    "Warning: " + file + " not as a bundle on EA's file: " + ex.Message + "; EA's file unchanged"));
            }
        }

        /// <summary>
        /// De database-bestanden die als bundel worden toegepast, alle tegelijk, met <see cref="BuildCache.Parallel"/>
        /// bestanden naast elkaar; de grootste eerst.
        /// </summary>
        private static Dictionary<ulong, DbJob> PrepareBundles(Dictionary<ulong, List<(string Mod, string Name, Func<byte[]> Raw)>> versions, Func<List<(string Mod, string Name, Func<byte[]> Raw)>, bool> bundles, Func<ulong, byte[]> game, Func<string, IList<(string Name, string Xml)>> dbExtra)
        {
            // Builds the database bundle jobs before the main loop of MergeAll and runs them in
            // parallel, so the loop only has to pick up each finished result or its error.
            var result = new Dictionary<ulong, DbJob>();
            foreach (var kv in versions)
            {
                // The patch carrier's own copy is left out of the versions to merge.
                var v = kv.Value.Where(x => x.Mod != PatchCarrier.ModName).ToList();
                if (v.Count == 0 || KindOf(v[0].Name) != Kind.Db || !bundles(v)) continue;
                var file = v[0].Name ?? kv.Key.ToString("x16");
                try
                {
                    var g = game(kv.Key);
                    // A file the game lacks gets no job; MergeAll's main path handles it.
                    if (g == null) continue;
                    var metaXml = game(FrostbiteHashes.Fnv1_64(MetaPathOf(file)));
                    result[kv.Key] = new DbJob
                    {
                        File = file, Game = g,
                        Meta = metaXml == null ? null : Encoding.UTF8.GetString(metaXml),
                        Datas = v.Select(x => (Name: x.Mod, Data: x.Raw())).ToList(), Extra = dbExtra == null ? null : dbExtra(file),
                    };
                }
                catch (Exception) { /* de normale weg pakt het straks of meldt waarom niet */ }
            }
            if (result.Count == 0) return result;
            // Copied on this thread because outdatedMods is thread-static; each worker assigns it
            // and the DbBundle settings again before building.
            var outdated = Outdated;
            var outDir = DbBundle.OutDir;
            var enabled = DbBundle.Enabled;
            // Largest total input first, so the longest jobs start early.
            Parallel.ForEach(result.Values.OrderByDescending(j => j.Datas.Sum(d => (long)d.Data.Length)),
                new ParallelOptions { MaxDegreeOfParallelism = BuildCache.Parallel },
                j =>
                {
                    outdatedMods = outdated; DbBundle.OutDir = outDir; DbBundle.Enabled = enabled;
                    try { j.Result = BundleCached(j.File, j.Game, j.Meta, j.Datas, outdated, j.Extra, j.Lines, out j.Cached); }
                    catch (Exception ex) { j.Error = ex; }
                });
            return result;
        }

        /// <summary>
        /// Resultaat van één bundel, uit de cache als alles hetzelfde is: de basis, de mods in dezelfde volgorde,
        /// de spelversie en welke mods als verouderd tellen. Anders <see cref="DbBundle.Build"/>.
        /// </summary>
        private static byte[] BundleCached(string file, byte[] game, string metaXml, IList<(string Name, byte[] Data)> datas, ISet<string> outdated, IList<(string Name, string Xml)> extra, List<string> lines, out bool cached)
        {
            cached = false;
            var path = Path.Combine(DbBundle.Dir, file.Replace('/', '_') + ".tsv");
            var sidecar = Path.Combine(DbBundle.Dir, file.Replace('/', '_') + ".ea_update.tsv");
            // The key covers the bundle folder, the game bytes, the meta XML, each mod name and
            // its data in order, the names of outdated mods, and each extra name and XML; any
            // change means a rebuild.
            var key = new BuildCache.KeyBuilder("bundle", file).Add(DbBundle.Dir).Add(game).Add(metaXml);
            foreach (var (name, data) in datas) key.Add(name).Add(data);
            key.Add(datas.Select(d => d.Name).Where(m => outdated != null && outdated.Contains(m)));
            foreach (var (name, xml) in extra ?? new List<(string, string)>()) key.Add(name).Add(xml);
            var hash = key.Done();
            // A cache hit returns its stored bytes and log lines without building.
            if (BuildCache.Get("bundle", file, hash) is var hit && hit != null)
            {
                // een sidecar die niet bij het gecachte resultaat hoort, gaat weg
                if (!hit.Side.Any(s => s.Item1 == sidecar) && File.Exists(sidecar)) try { File.Delete(sidecar); } catch (Exception) { }
                lines.AddRange(hit.Lines);
                cached = true;
                return hit.Data;
            }
            var l = new List<string>();
            var data0 = DbBundle.Build(file, game, metaXml, datas, outdated, extra, l);
            lines.AddRange(l);
            var e = new BuildCache.Entry { Data = data0, Lines = l };
            // Records the written .tsv files with the entry, so a later hit can tell whether the
            // sidecar belongs to it.
            foreach (var side in new[] { BuildCache.Side(path), BuildCache.Side(sidecar) }) if (side != null) e.Side.Add(side.Value);
            BuildCache.Put("bundle", file, hash, e);
            return data0;
        }

        public static Result MergeAll(Dictionary<ulong, List<(string Mod, string Name, Func<byte[]> Raw)>> versions, Func<ulong, byte[]> game, ISet<string> outdated, Action<string> log, Action<double> progress = null, Func<string, IList<(string Name, string Xml)>> dbExtra = null)
        {
            // Every database is bundled while bundles are enabled, even with a single version.
            Func<List<(string Mod, string Name, Func<byte[]> Raw)>, bool> bundles = v => DbBundle.Enabled && KindOf(v[0].Name) == Kind.Db;
            // Only files that need work count: two or more versions, or a bundle; the minimum of
            // 0.1 keeps the division below from dividing by zero.
            double total = Math.Max(0.1, EstimateSeconds(versions.Values.Where(v => v.Count > 1 || bundles(v)).Select(v => v[0].Name)));
            double done = 0;
            var result = new Result();
            // Stored in the thread-static field for this thread; the merges and bundle builds read
            // it from there.
            Outdated = outdated ?? new HashSet<string>();
            Action<string, string, List<string>> report = (what, who, entries) =>
            {
                log?.Invoke(T.S("Mods samengevoegd: " + what + " (" + who + ")", "Mods merged: " + what + " (" + who + ")"));
                foreach (var l in entries) log?.Invoke(l.StartsWith("!") ? T.S("Let op:", "Warning:") + l.Substring(1) : l);
            };

            // Warns once per outdated mod that takes part in a merge.
            foreach (var m in versions.Values.Where(v => v.Count > 1 || KindOf(v[0].Name) == Kind.Csv || bundles(v)).SelectMany(v => v.Select(x => x.Mod)).Distinct().Where(Outdated.Contains))
                log?.Invoke(T.S("Let op: " + m + " is gemaakt voor een oudere versie van het spel: van zijn database en compdata telt wat hij toevoegt of wijzigt, niet wat hij weghaalt (dat is EA's update). Een nieuwe versie van die mod is beter.",
                    "Warning: " + m + " was made for an older version of the game: of its database and compdata, what it adds or changes counts, not what it removes (that is EA's update). A new version of that mod is better."));

            bool compdataByMods = false;
            // Bundles are built up front in parallel; the loop below only picks up each result or
            // its error.
            var dbJobs = PrepareBundles(versions, bundles, game, dbExtra);
            foreach (var kv in versions)
            {
                var v = kv.Value;
                var name = v[0].Name ?? kv.Key.ToString("x16");
                var kind = KindOf(v[0].Name);
                dbJobs.TryGetValue(kv.Key, out var dbJob);
                // Compdata files are merged together after the loop; here it is only noted whether
                // mods or the carrier bring any.
                if (kind == Kind.Compdata)
                {
                    if (v.Count <= 1 && !v.Any(x => x.Mod == PatchCarrier.ModName)) continue;
                    compdataByMods = true;
                    continue;
                }
                // Without the carrier's copy, no version left means the carrier alone brings this
                // file.
                if (v.Any(x => x.Mod == PatchCarrier.ModName))
                {
                    v = v.Where(x => x.Mod != PatchCarrier.ModName).ToList();
                    if (v.Count == 0)
                    {
                        CarrierOnly(kv.Key, name, kind, game, dbExtra, result, log);
                        continue;
                    }
                }
                // A single version needs no merge, unless it is the CSV or goes through a bundle.
                if (v.Count < 2 && kind != Kind.Csv && !bundles(v)) continue;
                progress?.Invoke(Math.Min(1, done / total));
                // done already includes this file's cost, so progress reports the start of its
                // share before the work.
                done += EstimateSeconds(new[] { v[0].Name });
                var titles = string.Join(", ", v.Select(x => x.Mod));
                var last = v[v.Count - 1].Mod;
                var bundleLines = new List<string>();
                try
                {
                    var datas = dbJob != null ? dbJob.Datas : v.Select(x => (Name: x.Mod, Data: x.Raw())).ToList();
                    // Identical copies need no merge, but a bundle still applies them to the
                    // game's file.
                    bool allSame = v.Count > 1 && datas.Skip(1).All(d => d.Data.AsSpanEquals(datas[0].Data));
                    if (allSame && !bundles(v) && kind != Kind.Csv) continue;
                    byte[] merged = null;
                    bool bundled = false;
                    if (kind == Kind.Db)
                    {
                        // A missing game file throws, and the outer catch logs that only the last
                        // mod counts.
                        var g = dbJob != null ? dbJob.Game : game(kv.Key) ?? throw new InvalidDataException("niet in het spel");
                        string meta;
                        if (dbJob != null) meta = dbJob.Meta;
                        else
                        {
                            var x = game(FrostbiteHashes.Fnv1_64(MetaPathOf(name)));
                            meta = x != null ? Encoding.UTF8.GetString(x) : null;
                        }
                        if (bundles(v))
                            try
                            {
                                // Without a prepared job the bundle is built here on this thread.
                                if (dbJob == null) merged = BundleCached(name, g, meta, datas, Outdated, dbExtra == null ? null : dbExtra(name), bundleLines, out _);
                                else { bundleLines.AddRange(dbJob.Lines); if (dbJob.Error != null) throw dbJob.Error; merged = dbJob.Result; }
                                bundled = true;
                            }
                            catch (Exception ex)
                            {
                                bundleLines.Clear();
                                log?.Invoke(T.S("Let op: " + name + " niet als bundel op EA's bestand (" + titles + "): " + ex.Message + "; samengevoegd zoals voorheen",
                                    "Warning: " + name + " not as a bundle on EA's file (" + titles + "): " + ex.Message + "; merged as before"));
                                // With a single version or identical copies the plain merge has
                                // nothing to do, so the file gets no merged bytes.
                                if (v.Count < 2 || allSame) continue;
                            }
                        if (!bundled)
                        {
                            // De voortgang loopt tijdens het samenvoegen binnen het stuk dat dit bestand kost.
                            double from = done - EstimateSeconds(new[] { v[0].Name });
                            double span = done - from;
                            dbProgress = progress == null ? (Action<double>)null : f => progress(Math.Min(1, (from + span * f) / total));
                            try { merged = MergeDb(g, datas, meta, bundleLines); }
                            finally { dbProgress = null; }
                        }
                    }
                    else if (kind == Kind.Ini) merged = MergeIni(game(kv.Key) ?? throw new InvalidDataException("niet in het spel"), datas, bundleLines);
                    else if (kind == Kind.Csv)
                    {
                        // The league rows built into the assembly are appended after the mods'
                        // rows.
                        merged = MergeCsv(datas, OwnWhitelistRows(), bundleLines);
                        // No log line means nothing was added, so no merged bytes are stored.
                        if (bundleLines.Count == 0) continue;
                    }
                    else
                    {
                        log?.Invoke(T.S("Let op: " + name + " zit in " + titles + "; alleen die van " + last + " telt",
                            "Warning: " + name + " is in " + titles + "; only that of " + last + " counts"));
                        continue;
                    }
                    if (merged != null) result.Files[kv.Key] = merged;
                    if (bundled)
                    {
                        result.Bundled.Add(kv.Key);
                        var txtPath = Path.Combine(DbBundle.Dir, name.Replace('/', '_') + ".tsv");
                        bool fromCache = dbJob != null && dbJob.Cached;
                        log?.Invoke(T.S("Database-bundel toegepast op EA's bestand: " + name + " (" + titles + ")" + (fromCache ? ", niets veranderd: van de vorige keer" : "") + "; de wijzigingen staan in " + txtPath,
                            "Database bundle applied to EA's file: " + name + " (" + titles + ")" + (fromCache ? ", nothing changed: from last time" : "") + "; the changes are in " + txtPath));
                        foreach (var l in bundleLines) log?.Invoke(l.StartsWith("!") ? T.S("Let op:", "Warning:") + l.Substring(1) : l);
                    }
                    else report(name, titles, bundleLines);
                }
                catch (Exception ex)
                {
                    log?.Invoke(T.S("Let op: " + name + " niet samengevoegd (" + titles + "): " + ex.Message + "; alleen die van " + last + " telt",
                        "Warning: " + name + " not merged (" + titles + "): " + ex.Message + "; only that of " + last + " counts"));
                }
            }
            progress?.Invoke(Math.Min(1, done / total));

            // The first callback gives each file's current bytes: the merged result, else the last
            // non-carrier mod's copy, else null; the setter stores replacement bytes in the
            // result.
            DbLimits.Apply(h =>
            {
                if (result.Files.TryGetValue(h, out var have)) return have;
                if (!versions.TryGetValue(h, out var entries)) return null;
                var own = entries.Where(x => x.Mod != PatchCarrier.ModName).ToList();
                return own.Count > 0 ? own[own.Count - 1].Raw() : null;
            }, game, h => versions.ContainsKey(h), (h, b) => result.Files[h] = b, log);

            CompdataPatched = false;
            var compdataPatches = (CompdataPatches ?? new List<(string, string, string)>()).ToList(); var optionsOff = new List<string>();
            // A patch whose Before file name starts with option_ applies only when that option is
            // on for its mod; the others are listed as off.
            compdataPatches = compdataPatches.Where(p => {
                var option = Path.GetFileNameWithoutExtension(p.Before ?? "");
                if (!option.StartsWith(OptionPrefix, StringComparison.OrdinalIgnoreCase)) return true;
                if (OptionOn(p.Name, option.Substring(OptionPrefix.Length))) return true;
                optionsOff.Add(p.Name + ": " + option.Substring(OptionPrefix.Length));
                return false;
            }).ToList();
            // Nothing to do when no mod brings compdata and no patch remains.
            if (!compdataByMods && compdataPatches.Count == 0) return result;
            // Compdata paths are hashed in lowercase.
            var compFull = CompFiles.Select(f => (Hash: FrostbiteHashes.Fnv1_64_Lower(CompdataDir + f + ".txt"), File: f)).ToList();
            var mods = new List<string>();
            foreach (var kv in versions)
                foreach (var v in kv.Value) if (!mods.Contains(v.Mod)) mods.Add(v.Mod);
            // Mods other than the carrier that bring any compdata file, in first-seen order.
            var compdataMods = mods.Where(m => m != PatchCarrier.ModName && compFull.Any(f => versions.TryGetValue(f.Hash, out var vv) && vv.Any(v => v.Mod == m))).ToList();
            var title = string.Join(", ", compdataMods);
            var lines = new List<string>();
            // Een compdata-bestand dat alleen de patch-drager meebrengt, is EA's bestand.
            foreach (var f in compFull)
            {
                if (!versions.TryGetValue(f.Hash, out var carriers) || carriers.Count == 0) continue;
                // A compdata file that only the carrier brings gets the game's copy.
                if (carriers.All(v => v.Mod == PatchCarrier.ModName)) { var carried = game(f.Hash); if (carried != null) result.Files[f.Hash] = carried; }
            }
            try
            {
                var g = new Dictionary<string, byte[]>();
                // The merge needs every game compdata file, so a missing one aborts the whole
                // compdata step.
                foreach (var f in compFull) g[f.File] = game(f.Hash) ?? throw new InvalidDataException(f.File + ".txt niet in het spel");
                // Per mod, only the files it brings; Read fills in the rest from the game.
                var mods2 = compdataMods.Select(m => (Name: m, Files: compFull.Where(f => versions.TryGetValue(f.Hash, out var vv) && vv.Any(v => v.Mod == m)).ToDictionary(f => f.File, f => versions[f.Hash].First(v => v.Mod == m).Raw()))).ToList();
                foreach (var kv in versions)
                    foreach (var v in kv.Value)
                    {
                        var name = v.Name ?? "";
                        // Only option markers are applied here; built_on.txt is read further down.
                        if (!IsMergeMarker(name) || name.EndsWith("/" + BuiltOnFile, StringComparison.OrdinalIgnoreCase)) continue;
                        var option = Path.GetFileNameWithoutExtension(name).Substring(OptionPrefix.Length);
                        if (!OptionOn(v.Mod, option)) continue;
                        var into = mods2.Where(x => x.Name == v.Mod).Select(x => x.Files).FirstOrDefault();
                        if (into == null) continue;
                        var applied = 0; var skipped = 0;
                        foreach (var l in Lines(v.Raw()))
                        {
                            int cm = l.IndexOf(',');
                            var file = cm > 0 ? l.Substring(0, cm) : null;
                            if (file == null || !CompFiles.Contains(file) || !into.TryGetValue(file, out var old)) { skipped++; continue; }
                            string text = Encoding.UTF8.GetString(old);
                            var nl = text.Contains("\r\n") ? "\r\n" : "\n";
                            into[file] = Encoding.UTF8.GetBytes((text.Length == 0 || text.EndsWith("\n") ? text : text + nl) + l.Substring(cm + 1) + nl);
                            applied++;
                        }
                        lines.Add($"  {v.Mod}: optie {option} aan ({applied} regels)");
                        if (skipped > 0) lines.Add($"!  {v.Mod}: {skipped} regels van optie {option} niet toegepast (bestand niet in de mod)");
                    }
                var builtOn = new Dictionary<string, string>();
                // Each mod's built_on text, trimmed, keyed by mod name.
                if (versions.TryGetValue(FrostbiteHashes.Fnv1_64_Lower(CompdataDir + BuiltOnFile), out var onList))
                    foreach (var x in onList) builtOn[x.Mod] = Encoding.UTF8.GetString(x.Raw()).Trim();
                Dictionary<string, byte[]> merged;
                try
                {
                    // Mods that bring only patches also appear in the title and in the merge.
                    foreach (var x in compdataPatches.Select(p => p.Name).Distinct()) if (!compdataMods.Contains(x)) compdataMods.Add(x);
                    title = string.Join(", ", compdataMods);
                    foreach (var m in optionsOff) lines.Add("  " + m + ": optie uit");
                    merged = CompdataPatch.Merge(g, mods2, builtOn, compdataPatches, Outdated, lines); // wijzigingen op EA's eigen bestanden
                    CompdataPatched = true;
                }
                catch (Exception ex)
                {
                    // On failure the plain merge runs with the same files and built_on map.
                    lines.Add("!  compdata niet als wijzigingen op EA's bestanden (" + ex.Message + "); samengevoegd zoals voorheen");
                    merged = MergeCompdata(g, mods2, lines, builtOn);
                }
                var unbrought = new List<string>();
                foreach (var f in compFull)
                {
                    // Only files that some mod brings are written out; changes to other files are
                    // reported below.
                    if (versions.ContainsKey(f.Hash)) result.Files[f.Hash] = merged[f.File];
                    else if (!AsSpanEquals(merged[f.File], g[f.File])) unbrought.Add(f.File + ".txt");
                }
                if (unbrought.Count > 0)
                    lines.Add("!  compdata: " + string.Join(", ", unbrought) + " veranderd, maar geen mod brengt dat bestand mee; die wijziging gaat niet in het spel");
                result.Compdata = merged;
                // The count is taken from the final compids file.
                result.Compids = CompidsCount(merged["compids"]);
                lines.Add($"  {result.Compids} competities in compids.txt");
                report("compdata", title, lines);
            }
            catch (Exception ex)
            {
                log?.Invoke(T.S("Let op: compdata niet samengevoegd (" + title + "): " + ex.Message + "; alleen die van de laatste mod telt",
                    "Warning: compdata not merged (" + title + "): " + ex.Message + "; only the last mod's counts"));
            }
            return result;
        }

        private static IEnumerable<string> OwnWhitelistRows()
        {
            // Reads the embedded league list; a missing resource gives no rows and the header line
            // is skipped.
            using (var s = typeof(LegacyMerge).Assembly.GetManifestResourceStream("le/mods/legacy/data/LE_CM_SUPPORTED_LEAGUES_AND_TEAMS.csv"))
            {
                if (s == null) return Enumerable.Empty<string>();
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return Lines(ms.ToArray()).Skip(1).ToList();
                }
            }
        }
    }
}
