/*
 * Puts a league mod's competitions into a career save's competition engine (fcem), or takes them
 * back out. A mod is read as its legacy files (ReadMod for a .fifamod, ReadAny for a folder too);
 * its own competitions are those its compids names that the game's compdata does not. Run turns the
 * mod's compdata lines for those competitions into engine rows under new object ids, each row into
 * an empty slot or behind the table, and Remove empties the slots of a league's rows again, so
 * every other row keeps its slot and every other object its id. FitLimits brings each table to the
 * wanted limits. The clubs a competition takes that the save's teams table lacks go into the save's
 * databases (dbsg) from the mod's database files (its row patches under brinemex_patch/db/): each
 * table's rows of those clubs and of the players linked to them, behind the table; Remove takes the
 * rows of the clubs the mod brings and of the players who leave with them out again, off a table's
 * end or marked deleted in place. A save without databases gets its engine changed only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    public static class SaveAddLeague
    {
        /// <summary>Why a league cannot be taken out of a save; None is no reason the player could be shown.</summary>
        public enum Refusal { None, OwnCompetition, Playing, ClubsMoved, InOtherCompetition }

        /// <summary>The reasons by name, for case labels.</summary>
        public static class Why
        {
            public const Refusal OwnCompetition = Refusal.OwnCompetition, Playing = Refusal.Playing, ClubsMoved = Refusal.ClubsMoved, InOtherCompetition = Refusal.InOtherCompetition;
        }

        /// <summary>A removal the career does not allow, with the reason the player is shown.</summary>
        public sealed class Refused : Exception
        {
            public readonly Refusal Why;
            public Refused(Refusal why, string message) : base(message) { Why = why; }
        }

        /// <summary>One league mod: its legacy files by path, and its own competition codes.</summary>
        public sealed class Mod
        {
            public string Path, Name;
            public Dictionary<string, byte[]> Files;
            internal List<string> Competitions;
        }

        public sealed class Outcome
        {
            public byte[] Save;
            public List<string> Added = new List<string>(), NotDone = new List<string>();
            public int Clubs, Players;
            public string Title;
            public SaveLimits.Limits Limits;
        }

        public sealed class Removal
        {
            public byte[] Save;
            public List<string> Removed = new List<string>();
            public int Clubs, Players, Elsewhere, Newcomers;
            public string Title;
            public SaveLimits.Limits Limits;
        }

        /// <summary>A database table of a save, read through the meta of its long name.</summary>
        public sealed class Tab
        {
            internal readonly SquadTable T;
            readonly Dictionary<string, EaField> byName = new Dictionary<string, EaField>(StringComparer.Ordinal);
            readonly Dictionary<string, long> low = new Dictionary<string, long>(StringComparer.Ordinal);

            internal Tab(SquadDb db, Dictionary<string, EaMetaTable> meta, string longName)
            {
                if (!meta.TryGetValue(longName, out EaMetaTable mt) || (T = db.Table(mt.Short)) == null) throw new InvalidDataException(longName + ": not in this save");
                foreach (string n in mt.FieldOrder)
                {
                    var f = T.Fields.FirstOrDefault(x => mt.Fields[n].TryGetValue("shortname", out string s) && x.Short == s);
                    if (f == null) continue;
                    byName[n] = f;
                    low[n] = EaMeta.RangeLow(mt.Fields[n]);
                }
            }

            /// <summary>The records not marked deleted.</summary>
            public IEnumerable<byte[]> Live => T.Live;
            public bool Has(string field) => byName.ContainsKey(field);
            public long Int(byte[] rec, string field) { var f = byName[field]; return (long)EaRows.GetBits(rec, f.Bit, f.Bits) + low[field]; }

            /// <summary>A new record off its values by field name; fields without a value go into empty.</summary>
            public byte[] Encode(Func<string, string> value, HashSet<string> empty)
            {
                var rec = new byte[T.RecSize];
                foreach (var kv in byName)
                {
                    string v = value(kv.Key); var f = kv.Value;
                    if (v == null) { empty.Add(kv.Key); continue; }
                    ulong bits;
                    if (f.Type == 3) bits = (ulong)(long.Parse(v, CultureInfo.InvariantCulture) - low[kv.Key]);
                    else if (f.Type == 4) bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(v, CultureInfo.InvariantCulture)), 0);
                    else if (f.Type == 0) { var b = EaDb.Latin1.GetBytes(v); Buffer.BlockCopy(b, 0, rec, f.Bit / 8, Math.Min(b.Length, f.Bits / 8 - 1)); continue; }
                    else throw new InvalidDataException(kv.Key + ": a text field, which a save's table cannot take here");
                    if (f.Bits < 64 && bits >> f.Bits != 0) throw new InvalidDataException(kv.Key + ": " + v + " does not fit");
                    for (int k = 0; k < f.Bits; k++) if ((bits >> k & 1) != 0) rec[(f.Bit + k) >> 3] |= (byte)(1 << ((f.Bit + k) & 7));
                }
                return rec;
            }

            /// <summary>Puts the records behind the table's records, on its unused slots; says which slots and key values.</summary>
            public string Add(List<byte[]> rows, string keyField)
            {
                if (rows.Count > T.Unused.Count) throw new InvalidDataException(T.Short + ": room for " + T.Unused.Count + " records, " + rows.Count + " wanted");
                int first = T.Records.Count;
                T.Unused.RemoveRange(0, rows.Count);
                T.Records.AddRange(rows);
                T.Valid = T.Records.Count;
                var keys = rows.Select(r => Int(r, keyField)).ToList();
                return string.Format("slots {0}-{1}, {2} {3}-{4}", first, T.Records.Count - 1, keyField, keys.Min(), keys.Max());
            }

            /// <summary>
            /// Takes the live records that match out: those at the table's end come off it onto its unused slots, the
            /// others are marked deleted in place, each put at the head of the table's chain of deleted records.
            /// </summary>
            public string Take(Func<byte[], bool> match)
            {
                int off = 0, marked = 0;
                while (T.Records.Count > 0 && !SquadTable.IsDeleted(T.Records[T.Records.Count - 1]) && match(T.Records[T.Records.Count - 1]))
                {
                    T.Records.RemoveAt(T.Records.Count - 1);
                    T.Unused.Insert(0, new byte[T.RecSize]);
                    off++;
                }
                T.Valid = T.Records.Count;
                for (int i = 0; i < T.Records.Count; i++)
                {
                    var rec = T.Records[i];
                    if (SquadTable.IsDeleted(rec) || !match(rec)) continue;
                    BitConverter.GetBytes((ushort)(T.Deleted == 0 ? 0xFFFF : T.FirstDeleted)).CopyTo(rec, 0);
                    rec[rec.Length - 1] |= 0x80;
                    BitConverter.GetBytes((ushort)(T.Deleted + 1)).CopyTo(T.HdrRest, 0);
                    BitConverter.GetBytes((ushort)i).CopyTo(T.HdrRest, 2);
                    marked++;
                }
                return string.Format("{0} records off the table's end, {1} marked deleted", off, marked);
            }
        }

        // The game archives its files are read from (the crests' too); here, where no WPF type is loaded with it.
        internal static readonly string[] Collectors = { "core/chunkfiles/cfc_gamemodes", "core/chunkfiles/launch/cfc_gm_launch" };
        static readonly Dictionary<string, HashSet<string>> gameCodes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The database meta of the game that Env finds; empty when there is none.</summary>
        internal static Dictionary<string, EaMetaTable> BuiltInMeta()
        {
            string game = Env.Detect(Settings.Load(), null)?.GameDir;
            var files = game == null ? new Dictionary<string, byte[]>() : ModExecutor.ReadGameLegacyFiles(game, Collectors, new[] { DbLimits.MetaPath });
            return files.TryGetValue(DbLimits.MetaPath, out byte[] xml) ? EaMeta.Parse(System.Text.Encoding.UTF8.GetString(xml)) : new Dictionary<string, EaMetaTable>();
        }

        /// <summary>The engine's objects whose owner chain reaches a root (an object without an owner, or its own).</summary>
        internal static HashSet<int> OwnObjects(Fce fce)
        {
            var objs = fce.Objects();
            var own = new HashSet<int>();
            foreach (int id in objs.Keys)
            {
                int at = id;
                for (int depth = 0; depth < 12; depth++)
                {
                    int up = objs[at].parent;
                    if (up < 0 || up == at) { own.Add(id); break; }
                    if (!objs.ContainsKey(up)) break;
                    at = up;
                }
            }
            return own;
        }

        public static List<string> CompetitionsOf(Mod m) => m.Competitions;
        public static List<string> NewCompetitions(Mod m, HashSet<string> have) => m.Competitions.Where(c => !have.Contains(c)).ToList();
        /// <summary>The league's name where the file name is a known league mod's, else the file name.</summary>
        public static string LeagueName(Mod m) => LeagueMods.Of(System.IO.Path.GetFileName(m.Path))?.League ?? m.Name;
        public static string NewTitle(string title, string league) => title + " + " + league;
        public static string RemovedTitle(string title, string league) => title + " - " + league;

        /// <summary>A .fifamod's compdata and database files; null when it brings no compobj.</summary>
        public static Mod ReadMod(string path, string gameDir)
        {
            var names = FifamodFile.Read(path, 0).ChunkEntries.Where(c => c.IsLegacy && c.LegacyFileName != null).Select(c => c.LegacyFileName.Replace('\\', '/'))
                .Where(n => n.StartsWith(LegacyMerge.CompdataDir, StringComparison.OrdinalIgnoreCase) || n.StartsWith("brinemex_patch/db/", StringComparison.OrdinalIgnoreCase)).ToList();
            if (!names.Any(n => n.EndsWith("/compobj.txt", StringComparison.OrdinalIgnoreCase))) return null;
            return Make(path, ModExecutor.ReadModLegacyFiles(new[] { path }, gameDir, names), gameDir);
        }

        /// <summary>A .fifamod or a folder laid out as the game's files; null when it brings no competition of its own.</summary>
        public static Mod ReadAny(string path, string gameDir)
        {
            Mod m;
            if (Directory.Exists(path))
                m = Make(path, Directory.GetFiles(path, "*", SearchOption.AllDirectories).ToDictionary(f => System.IO.Path.GetRelativePath(path, f).Replace('\\', '/'), File.ReadAllBytes, StringComparer.OrdinalIgnoreCase), gameDir);
            else m = ReadMod(path, gameDir);
            return m != null && m.Competitions.Count > 0 ? m : null;
        }

        static Mod Make(string path, Dictionary<string, byte[]> files, string gameDir)
        {
            var m = new Mod { Path = path, Name = System.IO.Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\')), Files = files };
            HashSet<string> game = null;
            if (gameDir != null && !gameCodes.TryGetValue(gameDir, out game))
            {
                var g = ModExecutor.ReadGameLegacyFiles(gameDir, Collectors, new[] { LegacyMerge.CompdataDir + "compobj.txt", LegacyMerge.CompdataDir + "compids.txt" });
                game = g.Count == 2 ? new HashSet<string>(Codes(g)) : null;
                if (game != null) gameCodes[gameDir] = game;
            }
            m.Competitions = Codes(files).Where(c => game == null || !game.Contains(c)).Distinct().ToList();
            return m;
        }

        /// <summary>The lines of one compdata file of a mod, with the lines of its options that are on.</summary>
        static List<string[]> Lines(Dictionary<string, byte[]> files, string file, Func<string, string, bool> optionOn = null, string mod = null)
        {
            var text = files.Where(kv => kv.Key.EndsWith("compdata/" + file + ".txt", StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(file + ".txt", StringComparison.OrdinalIgnoreCase))
                .SelectMany(kv => System.Text.Encoding.UTF8.GetString(kv.Value).Split('\n')).ToList();
            if (optionOn != null)
                foreach (var kv in files.Where(kv => System.IO.Path.GetFileName(kv.Key).StartsWith(LegacyMerge.OptionPrefix, StringComparison.OrdinalIgnoreCase)))
                    if (optionOn(mod, System.IO.Path.GetFileNameWithoutExtension(kv.Key).Substring(LegacyMerge.OptionPrefix.Length)))
                        text.AddRange(System.Text.Encoding.UTF8.GetString(kv.Value).Split('\n').Where(l => l.StartsWith(file + ",", StringComparison.Ordinal)).Select(l => l.Substring(file.Length + 1)));
            return text.Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => l.Split(',')).ToList();
        }

        static List<string> Codes(Dictionary<string, byte[]> files)
        {
            var names = Lines(files, "compobj").Where(p => p.Length >= 5).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[2]);
            return Lines(files, "compids").Where(p => names.ContainsKey(p[0])).Select(p => names[p[0]]).ToList();
        }

        // Per table, the column that names the object a row belongs to.
        static readonly Dictionary<string, int> ObjectColumn = new Dictionary<string, int>
        {
            {"COMPOBJECTS", 1}, {"SETTINGS", 0}, {"ADVANCEMENT", 0}, {"SCHEDULING", 0}, {"STANDINGS", 1}, {"SCRIPTFUNCS", 0},
            {"COMPTEAMS", 0}, {"WEATHER", 0}, {"OBJECTIVES", 0}, {"STAGEADVANCE", 0}, {"COMPAVGS", 0},
        };

        /// <summary>Brings every table with a limit to the wanted limit: empty records behind it, or unused ones off its end.</summary>
        internal static void FitLimits(Fce fce, SaveLimits.Limits want, List<string> log)
        {
            foreach (var (marker, name, _) in LegacyMergeLimits.BuiltIn)
            {
                if (!want.Max.TryGetValue(marker, out int max)) continue;
                var rows = fce.T[name]; int target = max - Fce.RowsLess(name);
                var used = fce.Used(name);
                if (used.Count > 0 && used[used.Count - 1] >= target) throw new InvalidDataException(string.Format("{0}: row {1} in use, limit {2}", name, used[used.Count - 1], max));
                if (rows.Count == target) continue;
                log?.Add(string.Format("{0}: {1} -> {2}", name, fce.Limit(name), max));
                if (rows.Count > target) rows.RemoveRange(target, rows.Count - target);
                while (rows.Count < target) rows.Add(fce.Empty(name));
            }
        }

        /// <summary>Puts a row on the first empty slot behind the table's last used row, or behind the table.</summary>
        static void Put(Fce fce, string table, Func<int, byte[]> row)
        {
            var rows = fce.T[table]; var used = fce.Used(table); var empty = fce.Empty(table);
            int at = used.Count > 0 ? used[used.Count - 1] + 1 : 0;
            while (at < rows.Count && !CareerSave.Same(rows[at], empty)) at++;
            if (at == rows.Count) rows.Add(empty);
            rows[at] = row(at);
        }

        static long N(string s) => long.Parse(s.Trim(), CultureInfo.InvariantCulture);

        /// <summary>The rows the mods' database files (row patches under brinemex_patch/db/) insert, by table.</summary>
        static Dictionary<string, List<EaDbPatch.Op>> DbRows(List<Mod> mods) =>
            mods.SelectMany(m => m.Files.Where(kv => kv.Key.StartsWith(BrinemexPatch.DbFolder, StringComparison.OrdinalIgnoreCase) && kv.Key.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase)))
                .SelectMany(kv => EaDbPatch.Read(System.Text.Encoding.UTF8.GetString(kv.Value))).Where(op => op.Kind == "I")
                .GroupBy(op => op.Table).ToDictionary(g => g.Key, g => g.ToList());

        static List<EaDbPatch.Op> Of(Dictionary<string, List<EaDbPatch.Op>> rows, string table) => rows.TryGetValue(table, out var l) ? l : new List<EaDbPatch.Op>();
        /// <summary>A field's value in an inserted row; null when the row names none.</summary>
        static string Val(EaDbPatch.Op op, string field) => op.Key.Concat(op.Fields).Where(kv => kv.Key == field).Select(kv => kv.Value).LastOrDefault();
        static long IdOf(EaDbPatch.Op op, string field) { string v = Val(op, field); return v == null ? -1 : N(v); }

        /// <summary>The save's table of that name, from whichever of its databases holds it; null when none does.</summary>
        static Tab TabOf(List<SquadDb> dbs, Dictionary<string, EaMetaTable> meta, string name)
        {
            var db = meta.TryGetValue(name, out EaMetaTable mt) ? dbs.FirstOrDefault(d => d.Table(mt.Short) != null) : null;
            return db == null ? null : new Tab(db, meta, name);
        }

        /// <summary>
        /// Puts the mods' rows of these clubs, and of the players linked to them, into the save's tables that
        /// have them, behind each table; refused when a club has no row there, when a row's key stands in
        /// the save already, or when a field of the save's table gets no value. Returns the players that went in.
        /// </summary>
        static int PutIn(List<SquadDb> dbs, Dictionary<string, EaMetaTable> meta, Dictionary<string, List<EaDbPatch.Op>> rows, List<long> clubs, List<string> log)
        {
            var brought = new HashSet<long>(Of(rows, "teams").Select(op => IdOf(op, "teamid")));
            var missing = clubs.Where(c => !brought.Contains(c)).ToList();
            if (missing.Count > 0) throw new InvalidDataException("clubs not in this save nor in the mod's database: " + string.Join(", ", missing.Take(12)));
            var players = new HashSet<long>(Of(rows, "teamplayerlinks").Where(op => clubs.Contains(IdOf(op, "teamid"))).Select(op => IdOf(op, "playerid")));
            foreach (var kv in rows)
            {
                var ops = kv.Value.Where(op => clubs.Contains(IdOf(op, "teamid")) || players.Contains(IdOf(op, "playerid"))).ToList();
                var tab = ops.Count == 0 ? null : TabOf(dbs, meta, kv.Key);
                if (tab == null) continue;
                long next = tab.Has("artificialkey") ? tab.T.Records.Select(r => tab.Int(r, "artificialkey")).DefaultIfEmpty(0).Max() : 0;
                var taken = new Dictionary<string, HashSet<string>>();
                var recs = new List<byte[]>();
                var empty = new HashSet<string>();
                foreach (var op in ops)
                {
                    var key = op.Key.Select(k => k.Key).Where(tab.Has).ToList();
                    string names = string.Join("|", key);
                    if (!taken.TryGetValue(names, out var have)) taken[names] = have = new HashSet<string>(tab.Live.Select(r => string.Join("|", key.Select(k => tab.Int(r, k)))));
                    if (key.Count > 0 && have.Contains(string.Join("|", key.Select(k => N(Val(op, k))))))
                        throw new InvalidDataException(kv.Key + ": " + string.Join(", ", key.Select(k => k + " " + Val(op, k))) + " stands in this save for another row");
                    string ak = Val(op, "artificialkey") ?? (++next).ToString(CultureInfo.InvariantCulture);
                    recs.Add(tab.Encode(f => f == "artificialkey" ? ak : Val(op, f), empty));
                }
                if (empty.Count > 0) throw new InvalidDataException(kv.Key + ": fields without a value in the mod's rows: " + string.Join(", ", empty));
                log?.Add(kv.Key + ": " + recs.Count + " records added, " + tab.Add(recs, ops[0].Key.Select(k => k.Key).Concat(new[] { "teamid", "playerid" }).First(tab.Has)));
            }
            return players.Count;
        }

        /// <summary>
        /// Takes the rows of the clubs the mods' database files bring out of the save's tables that have
        /// them, and the rows of their players but for those the save links to a team the mods did not;
        /// sets the removal's player counts.
        /// </summary>
        static void TakeOut(List<SquadDb> dbs, Dictionary<string, EaMetaTable> meta, Dictionary<string, List<EaDbPatch.Op>> rows, HashSet<long> theirs, Removal r, List<string> log)
        {
            var clubs = new HashSet<long>(Of(rows, "teams").Select(op => IdOf(op, "teamid")).Where(theirs.Contains));
            var modLinks = new HashSet<(long, long)>(Of(rows, "teamplayerlinks").Select(op => (IdOf(op, "teamid"), IdOf(op, "playerid"))));
            var links = TabOf(dbs, meta, "teamplayerlinks");
            var saved = links == null ? new List<(long, long)>() : links.Live.Select(x => (links.Int(x, "teamid"), links.Int(x, "playerid"))).ToList();
            var mine = new HashSet<long>(modLinks.Where(l => clubs.Contains(l.Item1)).Select(l => l.Item2));
            var all = new HashSet<long>(saved.Where(l => clubs.Contains(l.Item1)).Select(l => l.Item2).Concat(mine));
            var stay = new HashSet<long>(saved.Where(l => !clubs.Contains(l.Item1) && !modLinks.Contains(l)).Select(l => l.Item2).Where(all.Contains));
            var leave = new HashSet<long>(all.Where(p => !stay.Contains(p)));
            var gone = new HashSet<long>();
            foreach (string name in rows.Keys)
            {
                var tab = TabOf(dbs, meta, name);
                if (tab == null) continue;
                Func<byte[], bool> match = x => tab.Has("teamid") && clubs.Contains(tab.Int(x, "teamid")) || tab.Has("playerid") && leave.Contains(tab.Int(x, "playerid"));
                if (tab.Has("playerid")) gone.UnionWith(tab.Live.Where(match).Select(x => tab.Int(x, "playerid")));
                log?.Add(name + ": " + tab.Take(match));
            }
            r.Players = gone.Count(leave.Contains);
            r.Newcomers = leave.Count(p => gone.Contains(p) && !mine.Contains(p));
            r.Elsewhere = stay.Count(mine.Contains);
        }

        /// <summary>
        /// Adds the mods' own competitions that the save lacks; refuses with InvalidDataException
        /// when it has them all. Their clubs that the save's teams table lacks go into the save's
        /// databases from the mods' database files, with their players.
        /// </summary>
        internal static Outcome Run(byte[] save, List<Mod> mods, Func<string, string, bool> optionOn, Dictionary<string, EaMetaTable> meta, SaveLimits.Limits want, string title, bool readBack, List<string> log, bool season)
        {
            var s = new CareerSave(save);
            var fce = s.Fce();
            var o = new Outcome();
            var paths = fce.Paths();
            var byPath = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var kv in paths) byPath[kv.Value] = kv.Key;
            int next = paths.Count == 0 ? 1 : paths.Keys.Max() + 1;
            var clubs = new HashSet<long>();
            foreach (var m in mods)
            {
                var objs = Lines(m.Files, "compobj", optionOn, m.Name).Where(p => p.Length >= 5).ToDictionary(p => (int)N(p[0]), p => p);
                string PathOf(int id, int depth) { var p = objs[id]; int up = (int)N(p[4]); return (p[1] == "4" || p[1] == "5") && objs.ContainsKey(up) && depth < 8 ? PathOf(up, depth + 1) + "/" + p[2] : p[2]; }
                var add = m.Competitions.Where(c => !byPath.ContainsKey(c)).ToList();
                o.NotDone.AddRange(m.Competitions.Except(add));
                var map = new Dictionary<int, int>();
                foreach (int id in objs.Keys.OrderBy(i => i))
                {
                    string p = PathOf(id, 0);
                    if (add.Any(c => p == c || p.StartsWith(c + "/", StringComparison.Ordinal))) map[id] = next++;
                }
                int Id(string v) { int id = (int)N(v); if (map.TryGetValue(id, out int n)) return n; if (objs.ContainsKey(id) && byPath.TryGetValue(PathOf(id, 0), out n)) return n; throw new InvalidDataException(m.Name + ": object " + id + " is not in this save"); }
                bool Mine(string[] p) => p.Length > 0 && map.ContainsKey((int)N(p[0]));
                foreach (int id in map.Keys)
                {
                    var p = objs[id];
                    Put(fce, "COMPOBJECTS", at => fce.Pack("COMPOBJECTS", at, map[id], N(p[1]), Id(p[4]), EaDb.Latin1.GetBytes(p[2]), EaDb.Latin1.GetBytes(p[3].Trim()), 255));
                }
                foreach (var p in Lines(m.Files, "settings", optionOn, m.Name).Where(Mine))
                {
                    int sid = Fce.SettingIds.TryGetValue(p[1], out int k) ? k : (int)N(p[1].Substring("setting_".Length));
                    long v = Fce.SettingWords.TryGetValue(p[1], out var words) && words.TryGetValue(p[2], out int w) ? w : N(p[2]);
                    Put(fce, "SETTINGS", at => fce.Pack("SETTINGS", Id(p[0]), sid, v, 255));
                }
                foreach (var p in Lines(m.Files, "advancement", optionOn, m.Name).Where(Mine)) Put(fce, "ADVANCEMENT", at => fce.Pack("ADVANCEMENT", Id(p[0]), Id(p[2]), N(p[1]), N(p[3]), 255));
                foreach (var p in Lines(m.Files, "schedule", optionOn, m.Name).Where(Mine)) Put(fce, "SCHEDULING", at => fce.Pack("SCHEDULING", new object[] { (long)Id(p[0]) }.Concat(p.Skip(1).Take(5).Select(x => (object)N(x))).Concat(new object[] { 255L }).ToArray()));
                // A place has no club yet (-1) until the season fills it.
                foreach (var p in Lines(m.Files, "standings", optionOn, m.Name).Where(Mine)) Put(fce, "STANDINGS", at => fce.Pack("STANDINGS", new object[] { at, Id(p[0]), -1L, N(p[1]) }.Concat(Enumerable.Repeat((object)0L, 11)).Concat(new object[] { 255L }).ToArray()));
                foreach (var p in Lines(m.Files, "tasks", optionOn, m.Name).Where(Mine))
                {
                    int f = Fce.Tasks.Where(t => t.Value.Item2 == p[2]).Select(t => t.Key).DefaultIfEmpty(-1).First();
                    if (f < 0) f = (int)N(p[2].Substring("func_".Length));
                    Put(fce, "SCRIPTFUNCS", at => fce.Pack("SCRIPTFUNCS", Id(p[0]), f, Id(p[3]), map.TryGetValue((int)N(p[4]), out int g) ? g : N(p[4]), N(p[5]), N(p[6]), 255));
                }
                foreach (var p in Lines(m.Files, "initteams", optionOn, m.Name).Where(Mine)) { clubs.Add(N(p[2])); Put(fce, "COMPTEAMS", at => fce.Pack("COMPTEAMS", Id(p[0]), N(p[1]), N(p[2]), 255)); }
                foreach (var p in Lines(m.Files, "weather", optionOn, m.Name).Where(Mine)) Put(fce, "WEATHER", at => fce.Pack("WEATHER", new object[] { (long)Id(p[0]) }.Concat(p.Skip(1).Take(8).Select(x => (object)N(x))).Concat(new object[] { 255L }).ToArray()));
                foreach (var p in Lines(m.Files, "objectives", optionOn, m.Name).Where(Mine))
                {
                    int ob = Array.IndexOf(Fce.Objectives, p[1]);
                    Put(fce, "OBJECTIVES", at => fce.Pack("OBJECTIVES", Id(p[0]), ob >= 0 ? ob : N(p[1]), N(p[2]), 255));
                }
                foreach (var p in Lines(m.Files, "compids", optionOn, m.Name).Where(Mine))
                {
                    Put(fce, "STAGEADVANCE", at => fce.Pack("STAGEADVANCE", Id(p[0]), 0, 0, 0, 0, 0, 255));
                    Put(fce, "COMPAVGS", at => fce.Pack("COMPAVGS", Id(p[0]), new byte[5], 255));
                }
                foreach (var kv in map) { byPath[PathOf(kv.Key, 0)] = kv.Value; }
                o.Added.AddRange(add);
            }
            if (o.Added.Count == 0) throw new InvalidDataException("the save has these competitions already: " + string.Join(", ", o.NotDone));
            var dbs = s.Databases();
            if (clubs.Count > 0 && dbs.Count > 1)
            {
                var teams = new Tab(dbs[1], meta, "teams");
                var have = new HashSet<long>(teams.Live.Select(r => teams.Int(r, "teamid")));
                var missing = clubs.Where(c => !have.Contains(c)).ToList();
                if (missing.Count > 0) { o.Players = PutIn(dbs, meta, DbRows(mods), missing, log); s.SetDatabases(dbs); }
            }
            if (want != null) FitLimits(fce, want, log);
            o.Clubs = clubs.Count;
            return Finish(s, fce, title, readBack, o.Added, log, (b, l, t) => { o.Save = b; o.Limits = l; o.Title = t; return o; });
        }

        static T Finish<T>(CareerSave s, Fce fce, string title, bool readBack, List<string> what, List<string> log, Func<byte[], SaveLimits.Limits, string, T> done)
        {
            s.Sections["fcem"] = fce.Build();
            byte[] b = s.Build(title);
            var back = new CareerSave(b);
            var engine = back.Fce();
            if (readBack && !CareerSave.Same(engine.Build(), s.Sections["fcem"])) throw new InvalidDataException("read back: another engine");
            log?.Add(string.Join(", ", what));
            return done(b, SaveLimits.InfoOf(engine).Limits, back.Title);
        }

        /// <summary>
        /// Takes the mods' competitions out of the save: their rows are emptied in place, and the rows
        /// of the clubs the mods' database files bring and of their players go out of the save's
        /// databases, but for players now at other clubs, who stay. Refused when the player's club
        /// plays in one, when the fixtures hold their matches, when its clubs differ from the mod's,
        /// or when they play in another competition's own table too.
        /// </summary>
        internal static Removal Remove(byte[] save, List<Mod> mods, Dictionary<string, EaMetaTable> meta, SaveLimits.Limits want, string title, bool readBack, List<string> log)
        {
            var s = new CareerSave(save);
            var fce = s.Fce();
            var r = new Removal();
            var paths = fce.Paths();
            var codes = mods.SelectMany(m => m.Competitions).Distinct().Where(c => paths.ContainsValue(c)).ToList();
            var gone = new HashSet<int>(paths.Where(kv => codes.Contains(kv.Value.Split('/')[0])).Select(kv => kv.Key));
            string league = string.Join(", ", codes);
            var teams = fce.Rows("COMPTEAMS");
            var theirs = new HashSet<long>(teams.Where(t => gone.Contains((int)Fce.L(t[0]))).Select(t => Fce.L(t[2])));
            var modClubs = new HashSet<long>(mods.SelectMany(m => Lines(m.Files, "initteams").Where(p => p.Length > 2).Select(p => N(p[2]))));
            if (theirs.Contains(SaveCrests.TeamOf(fce))) throw new Refused(Refusal.OwnCompetition, "the player's club plays in " + league);
            var slots = new HashSet<long>(fce.Rows("STANDINGS").Where(p => gone.Contains((int)Fce.L(p[1]))).Select(p => Fce.L(p[0])));
            if (fce.Rows("FIXTURES").Any(f => slots.Contains(Fce.L(f[5])) || slots.Contains(Fce.L(f[8])))) throw new Refused(Refusal.Playing, "the fixtures have matches of " + league);
            if (modClubs.Count > 0 && !theirs.SetEquals(modClubs)) throw new Refused(Refusal.ClubsMoved, "the clubs of " + league + " are not the mod's clubs any more");
            if (teams.Any(t => !gone.Contains((int)Fce.L(t[0])) && theirs.Contains(Fce.L(t[2])))) throw new Refused(Refusal.InOtherCompetition, "clubs of " + league + " are in another competition too");
            foreach (var kv in ObjectColumn)
            {
                var rows = fce.T[kv.Key];
                foreach (int i in fce.Used(kv.Key))
                    if (gone.Contains((int)Fce.L(fce.Unpack(kv.Key, rows[i])[kv.Value]))) rows[i] = fce.Empty(kv.Key);
            }
            var dbs = s.Databases();
            if (dbs.Count > 1) { TakeOut(dbs, meta, DbRows(mods), theirs, r, log); s.SetDatabases(dbs); }
            if (want != null) FitLimits(fce, want, log);
            r.Removed.AddRange(codes);
            r.Clubs = theirs.Count;
            return Finish(s, fce, title, readBack, codes, log, (b, l, t) => { r.Save = b; r.Limits = l; r.Title = t; return r; });
        }
    }
}
