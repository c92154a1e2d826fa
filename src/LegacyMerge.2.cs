using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace IxdeTor {
// Merging of several mods of one version into one.
// Databases here (game and all mods), compdata below; ini and csv are straightforward text files.

internal static class LegacyMerge
{
    // --- The databases (data/db/*.db and data/loc/*.db) ---
    // The first mod's database is the base; every table a later mod changed against the game is merged
    // into it row by row. A table that only a later mod has, or that has other fields than the game's,
    // stops the merge of that database.

    public const string CompdataDir = "dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/";

    // A mod that is set to build on another mod; the name is the other mod, with or without ".fifamod".
    public const string BuiltOnFile = "built_on.txt";
    // An option inside a mod: option_<name>.txt in the compdata folder, whose lines ("file,row") are
    // added to the mod's compdata while the launcher has the option ticked.
    public const string OptionPrefix = "option_";

    // True for built_on.txt and the option files directly in the compdata folder.
    public static bool IsMergeMarker(string legacyName)
    {
        if (string.IsNullOrEmpty(legacyName)) return false;
        string n = legacyName.ToLowerInvariant(), dir = CompdataDir.ToLowerInvariant();
        // Only files directly in the compdata folder; anything past another '/' is in a subfolder.
        if (!n.StartsWith(dir) || n.IndexOf('/', dir.Length) >= 0) return false;
        string file = n.Substring(dir.Length);
        // && binds tighter than ||: built_on.txt, or option_*.txt.
        return file == BuiltOnFile || file.StartsWith(OptionPrefix) && file.EndsWith(".txt");
    }

    public enum Kind { None, Db, Compdata, Ini, Csv }

    // A mod that is made for an old version of the game: its database and compdata still count
    // toward the merge (what it adds or changes), but what it removes does not.
    [System.ThreadStatic] static System.Collections.Generic.ISet<string> outdatedMods;
    /// <summary>
    /// Returns an empty set, never null, when MergeAll has not set one on this thread.
    /// </summary>
    static System.Collections.Generic.ISet<string> Outdated
    {
        get { return outdatedMods ?? new System.Collections.Generic.HashSet<string>(); }
        set { outdatedMods = value; }
    }

    public static Kind KindOf(string name)
    {
        if (string.IsNullOrEmpty(name)) return Kind.None;
        string n = name.ToLowerInvariant();
        if ((n.StartsWith("data/db/") || n.StartsWith("data/loc/")) && n.EndsWith(".db")) return Kind.Db;
        string dir = CompdataDir.ToLowerInvariant();
        if (n.StartsWith(dir) && CompFiles.Any(f => n == dir + f + ".txt")) return Kind.Compdata;
        if (n.EndsWith("/cmsettings.ini")) return Kind.Ini;
        if (n.EndsWith("le_cm_supported_leagues_and_teams.csv")) return Kind.Csv;
        return Kind.None;
    }

    // The *-meta.xml that goes with a database.
    public static string MetaPathOf(string dbName)
    {
        // Assumes a ".db" ending of three characters. Example: "data/db/fifa_ng_db.db" gives
        // "data/db/fifa_ng_db-meta.xml".
        return dbName.Substring(0, dbName.Length - 3) + "-meta.xml";
    }

    private static readonly byte[] LocKey = Hex("0000000000000000000000000000000000000000000000000000000000000000");
    private static readonly byte[] LocIv = Hex("00000000000000000000000000000000");

    private static byte[] Hex(string s)
    {
        return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
    }

    /// <summary>
    /// Anything that does not start with these four bytes is taken as encrypted and decrypted.
    /// </summary>
    private static bool IsPlainDb(byte[] d) { return d.Length >= 4 && d[0] == 'D' && d[1] == 'B' && d[2] == 0 && d[3] == 8; }

    private static byte[] Aes(byte[] d, bool encrypt)
    {
        using (System.Security.Cryptography.Aes a = System.Security.Cryptography.Aes.Create()) {
            a.Key = LocKey; a.IV = LocIv; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
            using (ICryptoTransform x = encrypt ? a.CreateEncryptor() : a.CreateDecryptor()) return x.TransformFinalBlock(d, 0, d.Length);
        }
    }

    [System.ThreadStatic] static System.Action<double> dbProgress;

    public static byte[] MergeDb(byte[] game, IList<(string Name, byte[] Data)> mods, string metaXml, List<string> log)
    {
        // Whether the result is encrypted follows the first mod only. Each input is decrypted on
        // its own, so plain and encrypted inputs can be mixed.
        bool encrypted = !IsPlainDb(mods[0].Data);
        Func<byte[], EaDb> parse = d => EaDb.Parse(IsPlainDb(d) ? d : Aes(d, false));
        EaDb baseDb = parse(game);
        List<EaDb> dbs = mods.Select(m => parse(m.Data)).ToList();
        // Tables are keyed by short name; with a repeated short name the first wins. A table
        // without meta gets a Synthetic one.
        Dictionary<string, EaMetaTable> meta = metaXml != null
            ? EaMeta.Parse(metaXml).Values.GroupBy(t => t.Short).ToDictionary(g => g.Key, g => g.First())
            : new Dictionary<string, EaMetaTable>();

        // The first mod's parsed database is modified in place and built at the end.
        EaDb combined = dbs[0];
        int tables = 0;
        Dictionary<EaTable, EaRows> changed = new Dictionary<EaTable, EaRows>();

        Func<EaTable, EaMetaTable> metaOf = t => meta.TryGetValue(t.Short, out EaMetaTable m) ? m : Synthetic(t);

        dbProgress?.Invoke(0.15);
        // One remap per mod and table where that mod's new ids were already used for something else
        // by an earlier mod. Applied wherever those ids point, so that table and the ones that link
        // to it keep agreeing on who is who after the merge.
        List<Dictionary<string, Dictionary<long, long>>> remaps = Renumber(baseDb, dbs, metaOf, mods.Select(m => m.Name).ToList(), log);

        List<EaTable> mine = combined.Tables.ToList();
        int ti = 0;
        foreach (EaTable t in mine) {
            // Progress runs from 0.25 to 0.90 over the first mod's tables. Example: table 4 of 10
            // gives 0.25 + 0.65 * 4 / 10 = 0.51.
            dbProgress?.Invoke(0.25 + 0.65 * ti++ / mine.Count);
            EaTable g = baseDb.Tables.FirstOrDefault(x => x.Short == t.Short);
            List<(string Name, EaTable Table, Dictionary<string, Dictionary<long, long>> Remap)> later = new List<(string, EaTable, Dictionary<string, Dictionary<long, long>>)>();
            for (int i = 1; i < dbs.Count; i++) {
                EaTable other = dbs[i].Tables.FirstOrDefault(x => x.Short == t.Short);
                if (other == null) continue;
                if (g != null && SameTable(other, g)) continue;
                // A copy of the table that is already there, EA's included, changes nothing and is not
                // a reason to rewrite a table the game has loaded unchanged.
                if (SameTable(other, t) && remaps[i].Count == 0) continue;
                later.Add((mods[i].Name, other, remaps[i]));
            }
            if (later.Count == 0) continue;
            // Every table a later mod changed must match both the game's and the first mod's
            // layout, or the whole database is left unmerged.
            if (g == null || !SameLayout(g, t) || later.Any(l => !SameLayout(l.Table, t)))
                throw new InvalidDataException("tabel " + t.Short + ": andere velden dan in het spel");
            if (t.Fields.Count == 0) continue;
            changed[t] = MergeTable(t, g, later, metaOf(t), log);
            tables++;
        }
        // Tables that only a later mod adds.
        foreach (EaTable t in dbs.Skip(1).SelectMany(d => d.Tables)) {
            // This runs after the tables are merged, and throwing discards that work.
            if (!combined.Tables.Any(x => x.Short == t.Short))
                throw new InvalidDataException("tabel " + t.Short + " staat alleen in een latere mod");
        }

        // null means nothing to write; MergeAll then stores no file but still logs.
        if (tables == 0) return null;

        foreach (KeyValuePair<EaTable, EaRows> kv in changed.ToList()) {
            // A table over the limit moves its last added rows into another table of the same layout.
            const int limit = 65535;
            if (kv.Value.Rows.Count <= limit) continue;
            int over = kv.Value.Rows.Count - limit;
            EaTable gt = baseDb.Tables.First(t => t.Short == kv.Key.Short);

            // The rows the game's own table has stay where they are.
            HashSet<string> gameRows = new HashSet<string>(new EaRows(gt, metaOf(gt)).Rows.Select(r => Sig(r, kv.Value.Fields.Select(f => f.Short).ToList())));
            // The first other table of the merged database with the same layout takes the
            // overflow, whatever its name; which one that is depends on the table order.
            EaTable fourTable = combined.Tables.FirstOrDefault(x => x != kv.Key && SameLayout(x, kv.Key));
            if (fourTable == null) throw new InvalidDataException($"tabel {kv.Key.Short}: {kv.Value.Rows.Count} rijen, meer dan {limit}");
            if (!changed.TryGetValue(fourTable, out EaRows four)) changed[fourTable] = four = new EaRows(fourTable, metaOf(fourTable));
            List<string> names = kv.Value.Fields.Select(f => f.Short).ToList();
            // Only rows the game's own table lacks may move, taken from the end of the table.
            // Reverse puts the newest first, so they land in the other table newest first.
            // Example: 65540 rows gives 5 over, so the last 5 non-game rows move.
            List<Dictionary<string, object>> fits = kv.Value.Rows.Where(r => !gameRows.Contains(Sig(r, names))).Reverse().Take(over).ToList();
            if (fits.Count < over || four.Rows.Count + over > limit)
                throw new InvalidDataException($"tabel {kv.Key.Short}: {kv.Value.Rows.Count} rijen, meer dan {limit}");
            // A HashSet of rows compares the dictionaries by reference, so only these exact row
            // objects leave the table; another row with equal content stays.
            HashSet<Dictionary<string, object>> drop = new HashSet<Dictionary<string, object>>(fits);
            kv.Value.Rows = kv.Value.Rows.Where(r => !drop.Contains(r)).ToList();
            foreach (Dictionary<string, object> r in fits)
                four.Rows.Add(four.Fields.Select((f, i) => new { f.Short, Value = r[names[i]] }).ToDictionary(x => x.Short, x => x.Value));
            log.Add($"  {over} nieuwe rijen van {kv.Key.Short} naar {fourTable.Short} (vol)");
        }

        // Rows are written back into their tables before Build.
        foreach (EaRows r in changed.Values) r.Save();

        byte[] b = combined.Build();
        return encrypted ? Aes(b, true) : b;
    }

    // A row's link to another table names that table with that table's own key field; EA's metas
    // all spell it the same way.
    static bool RefersTo(string field, string key)
    {
        // Example: "languagenameid" refers to nameid. Any other key must match the field name
        // exactly.
        return field == key || (key == "nameid" && field.EndsWith("nameid", StringComparison.Ordinal));
    }

    // New ids in the tables where one id is one thing (nameid, formationid) that an earlier mod
    // already used for a different row are moved above the highest id, and every other table that
    // means that id is remapped with it. The same row keeps its id, so the mods still agree with
    // each other.
    static List<Dictionary<string, Dictionary<long, long>>> Renumber(EaDb game, List<EaDb> dbs, Func<EaTable, EaMetaTable> metaOf, List<string> mods, List<string> log)
    {
        // One remap dictionary per mod in mod order; the first mod's stays empty.
        var result = dbs.Select(_ => new Dictionary<string, Dictionary<long, long>>()).ToList();
        foreach (EaTable gt in game.Tables) {
            EaMetaTable meta = metaOf(gt);
            EaRows gr = new EaRows(gt, meta);
            string key = gr.Key;
            if (key == null || !RenumberKeys.Contains(key)) continue;
            List<string> names = gr.Fields.Select(f => f.Short).ToList();
            Func<Dictionary<string, object>, long> idOf = r => Convert.ToInt64(r[key], CultureInfo.InvariantCulture);
            // Ids the game has are never renumbered.
            HashSet<long> used = new HashSet<long>(gr.Rows.Select(idOf));
            Dictionary<long, string> owner = new Dictionary<long, string>();
            long next = gr.Rows.Select(idOf).DefaultIfEmpty(0).Max();
            for (int mi = 0; mi < dbs.Count; mi++) {
                EaTable mt = dbs[mi].Tables.FirstOrDefault(x => x.Short == gt.Short);
                // A mod whose table has another layout is left out of renumbering.
                if (mt == null || !SameLayout(mt, gt)) continue;
                var mr = new EaRows(mt, meta).Rows;
                Dictionary<long, long> remap = new Dictionary<long, long>();
                List<(long Id, string Sig)> news = new List<(long, string)>();
                foreach (Dictionary<string, object> r in mr) {
                    long id = idOf(r);
                    // next also grows with ids the game already has, so a new number never equals
                    // any id of the game or of the mods read so far.
                    next = System.Math.Max(next, id);
                    if (!used.Contains(id)) news.Add((id, Sig(r, names)));
                }
                foreach ((long Id, string Sig) n in news) {
                    // The first mod keeps all its ids. Later, an id is moved only when an earlier
                    // mod used it for a row with other content; the same id with the same content
                    // is the same row.
                    if (mi == 0 || !owner.TryGetValue(n.Id, out string s) || s == n.Sig) continue;
                    remap[n.Id] = 0;
                }
                // Placeholders first, then numbers above every id seen so far in the game and in
                // this and earlier mods. Example: game max 500, mods max 520, two clashes give 521
                // and 522.
                foreach (long id in remap.Keys.ToList()) remap[id] = ++next;
                foreach ((long Id, string Sig) n in news)
                    owner[remap.TryGetValue(n.Id, out long m) ? m : n.Id] = n.Sig;
                if (remap.Count > 0) {
                    result[mi][key] = remap;
                    log.Add($"!  {meta.Short}: {remap.Count} {key}s van {mods[mi]} kwamen al in een eerdere mod voor; nieuwe nummers vanaf {remap.Values.Min()}");
                }
            }
        }
        return result;
    }

    // A row with ids remapped as above; unchanged rows are returned as they are.
    static Dictionary<string, object> Remapped(Dictionary<string, object> r, Dictionary<string, Dictionary<long, long>> remap)
    {
        if (remap.Count == 0) return r;
        Dictionary<string, object> c = null;
        foreach (KeyValuePair<string, object> f in r)
            foreach (KeyValuePair<string, Dictionary<long, long>> kv in remap)
                if (f.Value is long id && RefersTo(f.Key, kv.Key) && kv.Value.TryGetValue(id, out long x)) {
                    // The row is copied on the first change, so the mod's parsed row is never
                    // modified; with no match the same instance is returned.
                    if (c == null) c = new Dictionary<string, object>(r);
                    c[f.Key] = x;
                }
        return c ?? r;
    }

    /// <summary>
    /// Used when the game has no meta for the table: only the short names, in the table's own field
    /// order.
    /// </summary>
    static EaMetaTable Synthetic(EaTable t)
    {
        EaMetaTable m = new EaMetaTable { Short = t.Short };
        foreach (EaField f in t.Fields) {
            m.FieldOrder.Add(f.Short);
            m.Fields[f.Short] = new Dictionary<string, string> { ["shortname"] = f.Short };
        }
        return m;
    }

    // Same recsize and fields with the same positions.
    static bool SameLayout(EaTable a, EaTable b)
    {
        // Fields are compared by position, so the same fields in another order count as another
        // layout.
        return a.RecSize == b.RecSize && a.Fields.Count == b.Fields.Count
            && a.Fields.Zip(b.Fields, (x, y) => x.Short == y.Short && x.Type == y.Type && x.Bit == y.Bit && x.Bits == y.Bits).All(v => v);
    }

    // The same strings and records, byte for byte.
    static bool SameTable(EaTable a, EaTable b)
    {
        return a.Records.Count == b.Records.Count && a.Strings.AsSpanEquals(b.Strings)
            && a.Records.Zip(b.Records, (x, y) => x.AsSpanEquals(y)).All(v => v);
    }

    static string Sig(Dictionary<string, object> r, List<string> names)
    {
        StringBuilder b = new StringBuilder();
        // Values are joined in the order of names with invariant culture. Doubles use "R", so two
        // rows match only when the values are identical.
        foreach (string n in names) { r.TryGetValue(n, out object v); b.Append(v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "\x02").Append('\x01'); }
        return b.ToString();
    }

    // Merges the later mods' versions of one table into the first mod's. With a unique key the rows
    // are matched by id: a row the game has unchanged is skipped, a new id is added, a changed row
    // replaces the earlier one (with a new artificialkey where the id is new to the game), and a game
    // row the mod left out is removed unless the mod is outdated. Without a unique key the rows are
    // counted by content.
    static EaRows MergeTable(EaTable t0, EaTable gt, List<(string Mod, EaTable Table, Dictionary<string, Dictionary<long, long>> Remap)> later, EaMetaTable mt, List<string> log)
    {
        EaRows target = new EaRows(t0, mt);
        List<string> names = target.Fields.Select(f => f.Short).ToList();
        List<Dictionary<string, object>> gameRows = new EaRows(gt, mt).Rows;
        string key = target.Key;
        bool artificial = key == "artificialkey";
        // Rows are matched by key only where the key is unique in the game's and the first mod's table.
        Func<Dictionary<string, object>, string> idOf = r => key == null ? null : Convert.ToString(r[key], CultureInfo.InvariantCulture);
        bool ownUnique = key != null && Unique(gameRows, idOf) && Unique(target.Rows, idOf);

        int changed = 0, dropped = 0;
        int converted = 0, added = 0;
        List<string> samples = new List<string>();
        foreach ((string Name, EaTable Table, Dictionary<string, Dictionary<long, long>> Remap) m in later) {
            List<Dictionary<string, object>> rows = new EaRows(m.Table, mt).Rows.Select(r => Remapped(r, m.Remap)).ToList();
            // Matching by id also needs this mod's rows to be unique; otherwise this mod goes
            // through the count-based path below.
            if (ownUnique && Unique(rows, idOf)) {
                var old = gameRows.ToDictionary(idOf);
                Dictionary<string, int> row = new Dictionary<string, int>();
                // Rebuilt for each mod, because the previous mod may have added or dropped rows.
                for (int i = 0; i < target.Rows.Count; i++) row[idOf(target.Rows[i])] = i;
                HashSet<string> covered = new HashSet<string>();
                // With artificialkey, new keys continue above the highest key in the merge so far.
                // Example: highest 1200 gives 1201, 1202, and so on.
                long next = artificial ? target.Rows.Select(r => Convert.ToInt64(r[key], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max() : 0;
                foreach (Dictionary<string, object> r in rows) {
                    string id = idOf(r);
                    covered.Add(id);
                    bool wasOld = old.TryGetValue(id, out Dictionary<string, object> prev);
                    // A row the game has as it is changes nothing.
                    if (wasOld && Sig(prev, names) == Sig(r, names)) continue;
                    if (!row.TryGetValue(id, out int i)) {
                        target.Rows.Add(r);
                        row[id] = target.Rows.Count - 1;
                        added++;
                        continue;
                    }
                    string was = Sig(target.Rows[i], names), want = Sig(r, names);
                    if (was == want) continue;
                    // True when the id is new to the game, or when the first mod or an earlier
                    // later mod already changed the game's row.
                    bool differsFromGame = !wasOld || was != Sig(prev, names);
                    // Two mods that each added a row under the same new artificialkey keep both rows.
                    if (differsFromGame && artificial && !wasOld) {
                        Dictionary<string, object> fresh = new Dictionary<string, object>(r);
                        fresh[key] = ++next;
                        target.Rows.Add(fresh);
                        converted++;
                        added++;
                        continue;
                    }
                    // It counts as a conflict only when the merge already held something other
                    // than the game's row; replacing an untouched game row is silent.
                    if (differsFromGame) { changed++; if (samples.Count < 5) samples.Add(key + " " + id); }
                    target.Rows[i] = r;
                }
                // A game row the mod left out is removed, unless the mod is outdated or an earlier mod changed it.
                HashSet<int> drop = new HashSet<int>();
                foreach (KeyValuePair<string, Dictionary<string, object>> g in Outdated.Contains(m.Name) ? new Dictionary<string, Dictionary<string, object>>() : old) {
                    if (covered.Contains(g.Key) || !row.TryGetValue(g.Key, out int i)) continue;
                    // A game row the merge still has as the game has it is dropped. If an earlier
                    // mod changed it, the change stays and counts as a conflict.
                    if (Sig(target.Rows[i], names) == Sig(g.Value, names)) {
                        drop.Add(i);
                    } else {
                        changed++;
                        if (samples.Count < 5) samples.Add(key + " " + g.Key + " (weg in " + m.Name + ")");
                    }
                }
                if (drop.Count > 0) {
                    // drop holds indices into target.Rows before filtering; row is rebuilt from
                    // the new list for the next mod.
                    target.Rows = target.Rows.Where((r, i) => !drop.Contains(i)).ToList();
                    dropped += drop.Count;
                }
                continue;
            }
            Dictionary<string, int> gc = Count(gameRows, names), bc = Count(rows, names), row0 = Count(target.Rows, names);
            Dictionary<string, int> n = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kv in gc) {
                bc.TryGetValue(kv.Key, out int have);
                // n says how many copies of each game row this mod has fewer of than the game.
                if (have < kv.Value) n[kv.Key] = kv.Value - have;
            }
            // Game rows this mod has fewer of were removed by it, unless the mod is outdated.
            if (n.Count > 0 && !Outdated.Contains(m.Name)) {
                List<Dictionary<string, object>> keep = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> r in target.Rows) {
                    string s = Sig(r, names);
                    // Removals take the first matching rows in merge order, c of each signature.
                    if (n.TryGetValue(s, out int c) && c > 0) { n[s] = c - 1; dropped++; }
                    else keep.Add(r);
                }
                target.Rows = keep;
                row0 = Count(target.Rows, names);
            }
            // A row is added where the mod has it more often than both the game and the merge so far.
            Dictionary<string, int> cnt = new Dictionary<string, int>();
            foreach (Dictionary<string, object> r in rows) {
                string s = Sig(r, names);
                cnt[s] = cnt.TryGetValue(s, out int c) ? c + 1 : 1;
                gc.TryGetValue(s, out int over); row0.TryGetValue(s, out int inMerged);
                // Example: the game and the merge each have a row twice and the mod has it three
                // times. Only the third copy is added, since 3 > 2 on both counts.
                if (cnt[s] > over && cnt[s] > inMerged) { target.Rows.Add(r); row0[s] = inMerged + 1; added++; }
            }
        }
        log.Add($"  {mt.Short}: +{added} -{dropped}" + (converted > 0 ? $", {converted} met nieuwe artificialkey" : ""));
        if (changed > 0) log.Add($"!  {mt.Short}: {changed} keer dezelfde id met andere inhoud, de latere mod wint ({string.Join(", ", samples)})");
        return target;
    }

    static bool Unique(List<Dictionary<string, object>> rows, Func<Dictionary<string, object>, string> k)
    {
        HashSet<string> seen = new HashSet<string>();
        return rows.All(r => seen.Add(k(r)));
    }

    static Dictionary<string, int> Count(List<Dictionary<string, object>> rows, List<string> names)
    {
        var d = new Dictionary<string, int>();
        foreach (Dictionary<string, object> r in rows) { string s = Sig(r, names); d[s] = d.TryGetValue(s, out int c) ? c + 1 : 1; }
        return d;
    }

    static bool AsSpanEquals(this byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private static readonly HashSet<string> RenumberKeys = new HashSet<string> { "nameid", "formationid" };

    public sealed class Result
    {
        public Dictionary<ulong, byte[]> Files = new Dictionary<ulong, byte[]>();
        public int Compids;
        public Dictionary<string, byte[]> Compdata;
    }

    // --- compdata ---

    // The files of the compdata that are merged.
    public static readonly string[] CompFiles = { "compobj", "compids", "settings", "tasks", "advancement", "schedule", "standings", "objectives", "weather", "initteams" };

    // The settings and tasks whose columns refer to a competition id.
    static readonly HashSet<string> SettingRefs = new HashSet<string> { "rule_suspension", "schedule_forcecomp", "schedule_use_dates_comp", "advance_maxteamsstageref", "advance_standingskeep", "advance_standingsrank", "advance_pointskeep", "standings_checkrank" };
    static readonly HashSet<string> TaskP2 = new HashSet<string> { "UpdateTable", "FillFromCompTablePosBackupSameLeague", "FillFromCompTableBackupLeague", "FillFromCompTable" };

    // Whether the launcher has an option of a mod ticked.
    public static System.Func<string, string, bool> OptionOn = (mod, option) => {
        var info = LeagueMods.Of(mod + ".fifamod");
        return info != null && BrinemexOptions.LeagueOption(info.Prefix, option);
    };

    // The columns of a line that hold a competition id.
    private static IEnumerable<int> RefCols(string file, string[] p)
    {
        // Column 0 is a competition id in every file; the other files only have ids in the columns
        // listed here.
        yield return 0;
        switch (file) {
            case "compobj": yield return 4; yield break;
            case "settings":
                // Only settings whose name in column 1 is in SettingRefs have an id in column 2.
                if (p.Length <= 2 || !SettingRefs.Contains(p[1])) yield break; yield return 2; yield break;
            case "tasks":
                yield return 3;
                if (p.Length > 2 && TaskP2.Contains(p[2])) { yield return 4; yield break; }
                // FillFromCompTableBackup has ids in columns 4 and 5, and the TaskP2 tasks in
                // column 4.
                if (p.Length > 2 && p[2] == "FillFromCompTableBackup") { yield return 4; yield return 5; }
                yield break;
            case "advancement":
                yield return 2; yield break;
        }
    }

    /// <summary>
    /// Carriage returns are stripped and blank lines dropped.
    /// </summary>
    private static List<string> Lines(byte[] d) => Encoding.UTF8.GetString(d).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
    private static bool IsId(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

    private sealed class CompSet
    {
        public Dictionary<string, List<string>> Lines = new Dictionary<string, List<string>>();
        public Dictionary<int, string> Sig = new Dictionary<int, string>();
        public List<string[]> Obj;
    }

    // A competition's signature: its parent's signature, its type and its name, numbered when repeated.
    private static CompSet Read(Dictionary<string, byte[]> files, Dictionary<string, byte[]> fallback)
    {
        CompSet c = new CompSet();
        // A file the mod lacks is read as the game's, so it has the game's competitions and lines.
        foreach (string f in CompFiles) c.Lines[f] = Lines(files.TryGetValue(f, out byte[] d) ? d : fallback[f]);
        c.Obj = c.Lines["compobj"].Select(l => l.Split(',')).Where(p => p.Length >= 5 && IsId(p[0])).ToList();
        // Duplicate competition ids throw, and then the compdata is not merged.
        Dictionary<int, string[]> byId = c.Obj.ToDictionary(p => int.Parse(p[0], CultureInfo.InvariantCulture));
        var seen = new Dictionary<string, int>();
        foreach (string[] p in c.Obj) {
            int id = int.Parse(p[0], CultureInfo.InvariantCulture);
            // The parent's signature is known only when the parent came earlier in compobj.
            // Otherwise the path is "?" plus the parent number, and for a negative or non-numeric
            // parent it is empty.
            int level = IsId(p[4]) ? int.Parse(p[4], CultureInfo.InvariantCulture) : -1;
            string path = c.Sig.TryGetValue(level, out string parent) ? parent : level < 0 ? "" : "?" + level;
            string k = path + "/" + p[1] + ":" + p[2].Trim();
            // Signatures match between mods only when repeated competitions come in the same
            // order. The second one with the same path, column 1 and name gets "#2".
            int n = seen.TryGetValue(k, out int p0) ? p0 + 1 : 1;
            seen[k] = n;
            c.Sig[id] = n == 1 ? k : k + "#" + n;
        }
        return c;
    }

    // The competition ids in a line are replaced by the competitions' signatures, marked with \x01.
    private static string ToSig(CompSet c, string file, string line)
    {
        string[] p = line.Split(',');
        if (!IsId(p[0])) return line;
        foreach (int k in RefCols(file, p))
            if (k < p.Length && IsId(p[k])) { int id = int.Parse(p[k].Trim(), CultureInfo.InvariantCulture); if (c.Sig.TryGetValue(id, out string s)) p[k] = "\x01" + s; }
        return string.Join(",", p);
    }

    // builtOn: per mod, the mod it was built on (from its built_on.txt); such a mod is merged against
    // the first mod's compdata instead of the game's.
    public static Dictionary<string, byte[]> MergeCompdata(Dictionary<string, byte[]> game, IList<(string Mod, Dictionary<string, byte[]> Files)> mods, List<string> log, IDictionary<string, string> builtOn = null)
    {
        CompSet gs = Read(game, game);
        List<CompSet> mc = mods.Select(m => Read(m.Files, game)).ToList();
        HashSet<string> gSigs = new HashSet<string>(gs.Sig.Values);
        bool[] builtAgainst = new bool[mc.Count];
        for (int i = 1; i < mc.Count; i++)
            if (builtOn != null && builtOn.TryGetValue(mods[i].Mod, out string onValue) && !string.IsNullOrWhiteSpace(onValue)) {
                builtAgainst[i] = true;
                Func<string, string> name = x => {
                    x = Path.GetFileName(x.Trim());
                    return x.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) ? x.Substring(0, x.Length - ".fifamod".Length) : x;
                };
                string on = name(onValue), baseMod = name(mods[0].Mod);
                log.Add("  " + mods[i].Mod + ": gebouwd op de compdata van " + on + ", samengevoegd ten opzichte daarvan");
                if (!string.Equals(on, baseMod, StringComparison.OrdinalIgnoreCase))
                    log.Add("!  " + mods[i].Mod + " is gebouwd op " + on + ", de eerste mod is " + baseMod + ": wat die anders heeft in de compdata, wordt weer zoals in " + on + ". Een versie van " + mods[i].Mod + " voor " + baseMod + " is beter.");
            }

        // The competitions in merged order, starting with the first mod's; fields and parent go by signature.
        List<string> order = mc[0].Obj.Select(p => mc[0].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)]).ToList();
        Dictionary<string, string[]> fields = new Dictionary<string, string[]>();
        Dictionary<string, string> parentOf = new Dictionary<string, string>();
        Dictionary<string, string> owner = new Dictionary<string, string>();
        Action<CompSet, string[]> add = (c, p) => {
            string sig = c.Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
            fields[sig] = p;
            parentOf[sig] = IsId(p[4]) && c.Sig.TryGetValue(int.Parse(p[4], CultureInfo.InvariantCulture), out string par) ? par : null;
        };
        foreach (string[] p in mc[0].Obj) {
            add(mc[0], p);
            string sig = mc[0].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
            if (!gSigs.Contains(sig)) owner[sig] = mods[0].Mod;
        }

        for (int i = 1; i < mc.Count; i++) {
            // Without its own compobj the mod adds no competitions, but its other compdata files
            // are still merged below.
            if (!mods[i].Files.ContainsKey("compobj")) continue;
            List<string> added = new List<string>();
            HashSet<string> seen = new HashSet<string>(order);
            Dictionary<string, string> gByLevel = gs.Obj.ToDictionary(p => gs.Sig[int.Parse(p[0], CultureInfo.InvariantCulture)], p => string.Join(",", p.Skip(1).Take(3)));
            int uncovered = 0, changed = 0;
            List<string> sample = new List<string>();
            foreach (string[] p in mc[i].Obj) {
                string sig = mc[i].Sig[int.Parse(p[0], CultureInfo.InvariantCulture)];
                if (!seen.Contains(sig)) {
                    // A game competition the first mod dropped is only brought back by a mod built
                    // on the first mod. Anything new to the game is always added.
                    if (!gSigs.Contains(sig) || builtAgainst[i]) { added.Add(sig); seen.Add(sig); add(mc[i], p); owner[sig] = mods[i].Mod; }
                    continue;
                }
                bool imports = builtAgainst[i] && owner.TryGetValue(sig, out string own) && own == mods[0].Mod;
                // Another mod's own competition that this mod has too: the earlier version stays
                // and the clash is only reported.
                if (!gSigs.Contains(sig) && !imports) {
                    uncovered++;
                    if (sample.Count < 5) sample.Add(p[2].Trim() + " (ook in " + owner[sig] + ")");
                    continue;
                }
                // Only columns 1 to 3 are compared. A mod built on the first mod is compared with
                // the merge so far, any other with the game.
                if (string.Join(",", p.Skip(1).Take(3)) == (builtAgainst[i] ? string.Join(",", fields[sig].Skip(1).Take(3)) : gByLevel[sig])) continue;
                add(mc[i], p);
                changed++;
            }
            // New competitions of this mod whose name (C...) an earlier one already has.
            Dictionary<string, string> byName = new Dictionary<string, string>();
            foreach (string sig in order) { string n = fields[sig][2].Trim(); if (n.StartsWith("C")) byName[n] = sig; }
            foreach (string sig in added) { string n = fields[sig][2].Trim(); if (n.StartsWith("C") && byName.TryGetValue(n, out string o) && o != sig) { uncovered++; if (sample.Count < 5) sample.Add(n + " (ook in " + (owner.TryGetValue(o, out string w) ? w : "het spel") + ")"); } }
            // New competitions go in before the last game competition whose column 1 is at most 3,
            // and at the end when there is none. Example: that competition at index 12 means the
            // new ones take 12 onward.
            int from = order.FindLastIndex(s => int.TryParse(fields[s][1], out int lv) && lv <= 3 && gSigs.Contains(s));
            if (from < 0) from = order.Count;
            order.InsertRange(from, added);
            log.Add($"  compobj: {added.Count} van {mods[i].Mod} erbij" + (changed > 0 ? $", {changed} gewijzigd" : ""));
            if (uncovered > 0) log.Add($"!  compobj: {uncovered} competities zitten al in een eerdere mod of het spel: {string.Join(", ", sample)}");
        }

        Dictionary<string, int> newId = new Dictionary<string, int>();
        // Every competition is renumbered to its position in the merged order, from 0. Example:
        // the third one gets id 2.
        for (int i = 0; i < order.Count; i++) newId[order[i]] = i;
        Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
        string eol = Encoding.UTF8.GetString(mods[0].Files.TryGetValue("compobj", out byte[] co0) ? co0 : game["compobj"]).Contains("\r\n") ? "\r\n" : "\n";
        Func<string, string> mapSig = line => {
            string[] p = line.Split(',');
            // A signature whose competition is not in the merge becomes -1.
            for (int k = 0; k < p.Length; k++) if (p[k].StartsWith("\x01", StringComparison.Ordinal)) p[k] = newId.TryGetValue(p[k].Substring(1), out int id) ? id.ToString(CultureInfo.InvariantCulture) : "-1";
            return string.Join(",", p);
        };
        result["compobj"] = Encoding.UTF8.GetBytes(string.Join(eol, order.Select(s => {
            string[] p = (string[])fields[s].Clone();
            p[0] = newId[s].ToString(CultureInfo.InvariantCulture);
            // Without a known parent, column 4 keeps its original text.
            p[4] = parentOf[s] != null && newId.TryGetValue(parentOf[s], out int pr) ? pr.ToString(CultureInfo.InvariantCulture) : p[4];
            return string.Join(",", p);
        })) + eol);
        foreach (string f in CompFiles.Where(x => x != "compobj")) {
            // Game lines in signature form, so lines match even when the mods number competitions
            // differently.
            List<string> glines = gs.Lines[f].Select(l => ToSig(gs, f, l)).ToList();
            List<string> mine = mc[0].Lines[f].Select(l => ToSig(mc[0], f, l)).ToList();
            // A snapshot of the first mod's lines, the base for mods built on it, not the merge so
            // far.
            List<string> first = new List<string>(mine);
            int added = 0, dupes = 0;
            for (int i = 1; i < mods.Count; i++) {
                if (!mods[i].Files.ContainsKey(f)) continue;
                List<string> mrows = mc[i].Lines[f].Select(l => ToSig(mc[i], f, l)).ToList();
                // A mod built on the first mod is compared with that, any other with the game.
                List<string> before = builtAgainst[i] ? first : glines;
                Dictionary<string, int> beforeC = mrows.Count == 0 ? new Dictionary<string, int>() : Tally(before), mineC = Tally(mrows);
                // Lines the mod has fewer of than its base were removed by it, unless the mod is outdated.
                foreach (KeyValuePair<string, int> kv in Outdated.Contains(mods[i].Mod) ? new Dictionary<string, int>() : Tally(before)) {
                    mineC.TryGetValue(kv.Key, out int ms);
                    // Remove takes the first equal line. A mod with an empty file removes every
                    // base line unless it is outdated.
                    for (int k = ms; k < kv.Value; k++) if (mine.Remove(kv.Key)) dupes++;
                }
                // Lines it has more often than both its base and the merge so far are added.
                Dictionary<string, int> left = Tally(mine), plus = new Dictionary<string, int>();
                foreach (string l in mrows) {
                    plus[l] = plus.TryGetValue(l, out int p) ? p + 1 : 1;
                    beforeC.TryGetValue(l, out int b); left.TryGetValue(l, out int ms2);
                    // The same counting rule as for database rows. Example: base 1, merge 1, mod 2
                    // copies adds one.
                    if (plus[l] > b && plus[l] > ms2) { mine.Add(l); left[l] = ms2 + 1; added++; }
                }
            }
            List<string> outRows = mine.Select(mapSig).ToList();
            // Lines without an id first, then the rest by id, keeping their order within one id.
            if (f != "advancement") {
                List<string> unknown = outRows.Where(l => !IsId(l.Split(',')[0])).ToList();
                // The index k keeps lines with the same id in their merged order.
                IEnumerable<string> knownSorted = outRows.Where(l => IsId(l.Split(',')[0])).Select((l, k) => new { l, k }).OrderBy(x => int.Parse(x.l.Split(',')[0].Trim(), CultureInfo.InvariantCulture)).ThenBy(x => x.k).Select(x => x.l);
                outRows = unknown.Concat(knownSorted).ToList();
            }
            // compids.txt lists each line once.
            if (f == "compids") outRows = outRows.Distinct().ToList();
            result[f] = Encoding.UTF8.GetBytes(string.Join(eol, outRows) + eol);
            if (added > 0 || dupes > 0) log.Add($"  {f}: +{added} -{dupes}");
        }
        return result;
    }
    private static Dictionary<string, int> Tally(List<string> rows)
    {
        Dictionary<string, int> d = new Dictionary<string, int>();
        foreach (string l in rows) d[l] = d.TryGetValue(l, out int c) ? c + 1 : 1;
        return d;
    }

    /// <summary>
    /// Counts lines that are a single integer as a whole.
    /// </summary>
    public static int CompidsCount(byte[] compids) => Lines(compids).Count(l => IsId(l));

    // --- The small files ---

    public static byte[] MergeIni(byte[] game, IList<(string Mod, byte[] Data)> mods, List<string> log)
    {
        Func<byte[], List<(string Section, string Key, string Line)>> parse = d => {
            var items = new List<(string, string, string)>();
            string section = "";
            foreach (string raw in Encoding.UTF8.GetString(d).Split('\n')) {
                string line = raw.TrimEnd('\r');
                string t = line.Trim();
                if (t.StartsWith("[") && t.Contains("]")) { section = t; items.Add((section, null, line)); continue; }
                int eq = t.IndexOf('=');
                // Comment lines starting with "//" or ";" get no key, so they are copied from the
                // first mod but never merged.
                items.Add((section, eq > 0 && !t.StartsWith("//") && !t.StartsWith(";") ? t.Substring(0, eq).Trim() : null, line));
            }
            return items;
        };
        // The first occurrence wins when a file has one key twice.
        var gameMap = parse(game).Where(x => x.Key != null).GroupBy(x => (x.Section, x.Key)).ToDictionary(x => x.Key, x => x.First().Line);
        // The output is the first mod's file; only later mods' changed keys are applied to it.
        List<(string Section, string Key, string Line)> merged = parse(mods[0].Data);
        int changedIni = 0;
        for (int i = 1; i < mods.Count; i++) {
            foreach ((string Section, string Key, string Line) item in parse(mods[i].Data).Where(x => x.Key != null)) {
                // A later line equal to the game's is ignored, so it never undoes an earlier mod's
                // change.
                if (gameMap.TryGetValue((item.Section, item.Key), out string g) && g.Trim() == item.Line.Trim()) continue;
                int at = merged.FindIndex(x => x.Section == item.Section && x.Key == item.Key);
                // A new key goes last in its section, before the section's trailing blank lines.
                if (at < 0) {
                    int n = merged.FindLastIndex(x => x.Section == item.Section);
                    // A section the first mod lacks is appended with its header line at the end of
                    // the file.
                    if (n < 0) { merged.Add((item.Section, null, item.Section)); n = merged.Count - 1; }
                    while (n > 0 && merged[n].Line.Trim().Length == 0 && merged[n - 1].Section == item.Section) n--;
                    merged.Insert(n + 1, item); changedIni++; continue;
                }
                if (merged[at].Line.Trim() == item.Line.Trim()) continue;
                // A key an earlier mod changed as well: two lists of ids are combined, otherwise the later mod wins.
                bool both = g == null || g.Trim() != merged[at].Line.Trim();
                string union = both ? UnionList(g, merged[at].Line, item.Line) : null;
                if (union != null) {
                    merged[at] = (item.Section, item.Key, union);
                    log.Add("  " + item.Section + " " + item.Key + ": de id's van beide mods");
                } else {
                    if (both) log.Add("!  " + item.Section + " " + item.Key + ": ook gewijzigd in een eerdere mod, " + mods[i].Mod + " wint");
                    merged[at] = item;
                }
                changedIni++;
            }
        }
        if (changedIni > 0) log.Add($"  {changedIni} instellingen van latere mods");

        string eol = Encoding.UTF8.GetString(mods[0].Data).Contains("\r\n") ? "\r\n" : "\n";
        // No eol is added: a file ending in a newline leaves a last empty item that restores it.
        return Encoding.UTF8.GetBytes(string.Join(eol, merged.Select(x => x.Line)));
    }

    // When two mods each changed the same list of ids: the earlier mod's list without the game's ids
    // the later mod dropped, plus the later mod's new ids.
    private static string UnionList(string game, string earlier, string later)
    {
        // A line of at least two comma-separated ids, with an optional "//" comment.
        Func<string, (string Value, List<string> Ids, string Comment)?> x = line => {
            if (line == null) return null;
            int eq = line.IndexOf('=');
            if (eq < 0) return null;
            string v = line.Substring(eq + 1);
            int tail = v.IndexOf("//", StringComparison.Ordinal);
            string comment = tail >= 0 ? v.Substring(tail) : "";
            if (tail >= 0) v = v.Substring(0, tail);
            List<string> list = v.Split(',').Select(s => s.Trim()).ToList();
            // Single values and lists with a non-integer entry give null, and then the later line
            // wins.
            if (list.Count < 2 || !list.All(IsId)) return null;
            return (line.Substring(0, eq + 1), list, comment);
        };
        var g = x(game);
        var e = x(earlier);
        var l = x(later);
        if (g == null || e == null || l == null) return null;
        // Example: game 1,2,3; earlier 1,2,3,7; later 1,3,9. The earlier list loses 2 and keeps 7,
        // then 9 is added, giving "1, 3, 7, 9".
        List<string> ids = e.Value.Ids.Where(v => l.Value.Ids.Contains(v) || !g.Value.Ids.Contains(v)).ToList();
        ids.AddRange(l.Value.Ids.Where(v => !g.Value.Ids.Contains(v) && !ids.Contains(v)));
        // The key part and any "//" comment come from the earlier line; the ids are rewritten as
        // ", "-separated after a space.
        return e.Value.Value + " " + string.Join(", ", ids) + (e.Value.Comment.Length > 0 ? " " + e.Value.Comment : "");
    }

    public static byte[] MergeCsv(IList<(string Mod, byte[] Data)> mods, IEnumerable<string> extraRows, List<string> log)
    {
        // Lines of later mods (without their header) and the extra rows are added where their first column is new.
        List<string> rows = Lines(mods[0].Data);
        // The first mod's header is in seen, and later headers are skipped. Extra rows come last
        // and only with a new first column.
        HashSet<string> seen = new HashSet<string>(rows.Select(l => l.Split(',')[0].Trim()));
        int added = 0;
        foreach (string l in mods.Skip(1).SelectMany(m => Lines(m.Data).Skip(1)).Concat(extraRows ?? Enumerable.Empty<string>())) {
            if (!seen.Add(l.Split(',')[0].Trim())) continue;
            rows.Add(l); added++;
        }
        if (added > 0) log.Add($"  {added} regels erbij");

        string eol = Encoding.UTF8.GetString(mods[0].Data).Contains("\r\n") ? "\r\n" : "\n";
        return Encoding.UTF8.GetBytes(string.Join(eol, rows) + eol);
    }

    // --- Everything together ---

    public static double EstimateSeconds(IEnumerable<string> names)
    {
        double s = 0;
        bool hasCompdata = false;
        foreach (string name in names) {
            Kind k = KindOf(name ?? "");
            if (k == Kind.Db) s += (name ?? "").EndsWith("fifa_ng_db.db", StringComparison.OrdinalIgnoreCase) ? 13 : 2.5;
            else if (k == Kind.Compdata) hasCompdata = true;
            else if (k != Kind.None) s += 0.1;
        }
        // The whole compdata counts once, however many files of it there are.
        return hasCompdata ? s + 0.5 : s;
    }

    // The merged files, keyed by the hash of their name.
    public static Result MergeAll(Dictionary<ulong, List<(string Mod, string Name, Func<byte[]> Data)>> versions, Func<ulong, byte[]> game,
        ISet<string> outdated, Action<string> log, Action<double> progress = null)
    {
        // Progress is measured against an estimate of the whole merge in seconds.
        double total = System.Math.Max(0.1, EstimateSeconds(
            versions.Values.Where(v => v.Count > 1).Select(v => v[0].Name)));
        double done = 0;
        Result result = new Result();
        // Thread-static and left set after return; MergeDb and MergeCompdata on this thread read
        // it.
        Outdated = outdated ?? new HashSet<string>();
        foreach (string outdatedMod in versions.Values.Where(v => v.Count > 1 || KindOf(v[0].Name) == Kind.Csv).SelectMany(v => v.Select(x => x.Mod)).Distinct().Where(Outdated.Contains))
            log?.Invoke(T.S("Let op: " + outdatedMod + " is gemaakt voor een oudere versie van het spel: van zijn database en compdata telt wat hij toevoegt of wijzigt, niet wat hij weghaalt (dat is EA's update). Een nieuwe versie van die mod is beter.", "Warning: " + outdatedMod + " was made for an older version of the game: of its database and compdata, what it adds or changes counts, not what it removes (that is EA's update). A new version of that mod is better."));
        Action<string, string, List<string>> say = (title, mods, lines) => {
            log?.Invoke(T.S("Mods samengevoegd: " + title + " (" + mods + ")", "Mods merged: " + title + " (" + mods + ")"));
            foreach (string n in lines)
                log?.Invoke(n.StartsWith("!") ? T.S("Let op:", "Warning:") + n.Substring(1) : n);
        };
        bool compdataMerged = false;
        foreach (KeyValuePair<ulong, List<(string Mod, string Name, Func<byte[]> Data)>> v in versions) {
            List<(string Mod, string Name, Func<byte[]> Data)> mods = v.Value;
            string name = mods[0].Name ?? v.Key.ToString("x16");
            Kind kind = KindOf(mods[0].Name);
            // Compdata files are merged together below once any of them is in more than one mod.
            if (kind == Kind.Compdata) { if (mods.Count > 1) compdataMerged = true; continue; }
            // The csv is merged even for one mod, so the built-in rows are added.
            if (mods.Count < 2 && kind != Kind.Csv) continue;
            progress?.Invoke(System.Math.Min(1, done / total));
            done += EstimateSeconds(new[] { mods[0].Name });
            string which = string.Join(", ", mods.Select(x => x.Mod));
            string keep = mods[mods.Count - 1].Mod;
            List<string> touched = new List<string>();
            try {
                List<(string Mod, byte[] Data)> datas = mods.Select(m => (m.Mod, m.Data())).ToList();
                // Identical copies need no merging.
                if (mods.Count > 1 && datas.Skip(1).All(d => d.Data.AsSpanEquals(datas[0].Data))) continue;
                byte[] r;
                if (kind == Kind.Db) {
                    byte[] g = game(v.Key) ?? throw new InvalidDataException("niet in het spel");
                    byte[] meta = game(FrostbiteHashes.Fnv1_64(MetaPathOf(name), 0xcbf29ce484222325ul));
                    // slice is where this file starts and weight its estimate. Example: total 20,
                    // start 5, weight 13 and halfway gives (5 + 6.5) / 20 = 0.575.
                    double slice = done - EstimateSeconds(new[] { mods[0].Name }), weight = done - slice;
                    dbProgress = progress == null ? (Action<double>)null : f => progress(System.Math.Min(1, (slice + weight * f) / total));
                    try { r = MergeDb(g, datas, meta != null ? Encoding.UTF8.GetString(meta) : null, touched); }
    finally { dbProgress = null; }
                } else if (kind == Kind.Ini) {
                    r = MergeIni(game(v.Key) ?? throw new InvalidDataException("niet in het spel"), datas, touched);
                } else if (kind == Kind.Csv) {
                    r = MergeCsv(datas, OwnWhitelistRows(), touched);
                    if (touched.Count == 0) continue; // nothing added
                } else {
                    // For other kinds, the last mod's copy is what stays.
                    log?.Invoke(T.S("Let op: " + name + " zit in " + which + "; alleen die van " + keep + " telt", "Warning: " + name + " is in " + which + "; only that of " + keep + " counts"));
                    continue;
                }
                if (r != null) result.Files[v.Key] = r;
                say(name, which, touched);
            } catch (System.Exception x) {
                // On any failure the file is not stored.
                log?.Invoke(T.S("Let op: " + name + " niet samengevoegd (" + which + "): " + x.Message + "; alleen die van " + keep + " telt", "Warning: " + name + " not merged (" + which + "): " + x.Message + "; only that of " + keep + " counts"));
            }
        }
        progress?.Invoke(System.Math.Min(1, done / total));
        if (!compdataMerged) return result;

        List<(ulong Id, string Name)> all = CompFiles.Select(f => (FrostbiteHashes.Fnv1_64_Lower(CompdataDir + f + ".txt"), f)).ToList();
        // The mods that have a file of the compdata, in the order they come in.
        var mergedMods = new List<string>();
        // The first mod of the compdata merge is the first mod met across versions in enumeration
        // order.
        foreach (var versionMods in versions.Values) foreach (var m in versionMods) if (!mergedMods.Contains(m.Mod)) mergedMods.Add(m.Mod);
        List<string> mergedMods2 = mergedMods.Where(m => all.Any(f => versions.TryGetValue(f.Id, out List<(string Mod, string Name, Func<byte[]> Data)> have) && have.Any(x => x.Mod == m))).ToList();
        string modNames = string.Join(", ", mergedMods2);
        List<string> touched2 = new List<string>();
        try {
            Dictionary<string, byte[]> before = new Dictionary<string, byte[]>();
            // Every compdata file must be in the game; Read uses these for files a mod lacks.
            foreach ((ulong Id, string Name) f in all) before[f.Name] = game(f.Id) ?? throw new InvalidDataException(f.Name + ".txt niet in het spel");
            List<(string Mod, Dictionary<string, byte[]> Files)> mods2 = mergedMods2
                .Select(m => (m, all.Where(f => versions.TryGetValue(f.Id, out List<(string Mod, string Name, Func<byte[]> Data)> have) && have.Any(x => x.Mod == m)).ToDictionary(f => f.Name, f => versions[f.Id].First(x => x.Mod == m).Data()))).ToList();
            // An option the launcher has ticked adds each of its lines "file,row" to that compdata file of the mod.
            foreach (List<(string Mod, string Name, Func<byte[]> Data)> list in versions.Values)
                foreach ((string Mod, string Name, Func<byte[]> Data) o in list) {
                    string marker = o.Name ?? "";
                    if (!IsMergeMarker(marker) || marker.EndsWith("/built_on.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    string option = Path.GetFileNameWithoutExtension(marker).Substring(OptionPrefix.Length);
                    if (!OptionOn(o.Mod, option)) continue;
                    Dictionary<string, byte[]> files = mods2.Where(x => x.Mod == o.Mod).Select(x => x.Files).FirstOrDefault();
                    if (files == null) continue;
                    int applied = 0, skipped = 0;
                    foreach (string line in Lines(o.Data())) {
                        int comma = line.IndexOf(',');
                        string file = comma > 0 ? line.Substring(0, comma) : null;
                        // A line needs "file," with a compdata file that this mod itself has.
                        if (file == null || !CompFiles.Contains(file) || !files.TryGetValue(file, out byte[] data)) { skipped++; continue; }
                        string text = Encoding.UTF8.GetString(data);
                        string eol = text.Contains("\r\n") ? "\r\n" : "\n";
                        // The option is applied before merging, so its lines merge like the mod's
                        // own. A previous line without an ending gets one first.
                        files[file] = Encoding.UTF8.GetBytes((text.Length == 0 || text.EndsWith("\n") ? text : text + eol) + line.Substring(comma + 1) + eol);
                        applied++;
                    }
                    touched2.Add($"  {o.Mod}: optie {option} aan ({applied} regels)");
                    if (skipped > 0) touched2.Add($"!  {o.Mod}: {skipped} regels van optie {option} niet toegepast (bestand niet in de mod)");
                }
            // Per mod, the mod it was built on, from its built_on.txt.
            Dictionary<string, string> builtOn = new Dictionary<string, string>();
            if (versions.TryGetValue(FrostbiteHashes.Fnv1_64_Lower(CompdataDir + BuiltOnFile), out List<(string Mod, string Name, Func<byte[]> Data)> onList))
                foreach (var o in onList)
                    builtOn[o.Mod] = System.Text.Encoding.UTF8.GetString(o.Data()).Trim();
            Dictionary<string, byte[]> merged = MergeCompdata(before, mods2, touched2, builtOn);
            foreach ((ulong Id, string Name) f in all)
                if (versions.ContainsKey(f.Id))
                    result.Files[f.Id] = merged[f.Name];
            result.Compdata = merged;
            result.Compids = CompidsCount(merged["compids"]);
            touched2.Add($"  {result.Compids} competities in compids.txt");
            say("compdata", modNames, touched2);
        } catch (System.Exception e3) {
            // On failure no compdata file is stored.
            log?.Invoke(T.S("Let op: compdata niet samengevoegd (" + modNames + "): " + e3.Message + "; alleen die van de laatste mod telt", "Warning: compdata not merged (" + modNames + "): " + e3.Message + "; only the last mod's counts"));
        }
        return result;
    }
    private static IEnumerable<string> OwnWhitelistRows()
    {
        using (Stream s = typeof(LegacyMerge).Assembly.GetManifestResourceStream("le/mods/legacy/data/LE_CM_SUPPORTED_LEAGUES_AND_TEAMS.csv")) {
            // Without the resource no extra rows are added; its header line is skipped.
            if (s == null) return Enumerable.Empty<string>();
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return Lines(m.ToArray()).Skip(1).ToList(); }
        }
    }
}
}
