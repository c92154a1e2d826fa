/*
 * Rewrites a career save so that a competition's own league groups hold standings places inside
 * the block spanned by the groups numbered within the competition's id range. Plan reads the
 * object, STANDINGS, SETTINGS and FIXTURES tables of the save's Fce and pairs the places of the
 * outside groups with those of one draw group of the same size. FixmRecords and FindStale then
 * find fixm's records of the fixtures and the earlier-season results among the moved teams, and
 * Apply writes the swapped rows back. Bytes runs these steps in that order, rebuilds the save and
 * throws unless a read-back shows the same teams, dates and untouched tables. Sync and Cli feed it
 * every save in the saves folder or one named file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// Puts the standings places of a save's own league groups back inside
    /// their competition's block of places. A block of groups that lies
    /// outside it is swapped one for one with a draw group's block of the
    /// same size, the fixtures and fixm's records follow the teams to their
    /// new places, and fixtures of an earlier season among those teams are
    /// removed.
    /// </summary>
    internal static class SavePlaces
    {
        /// <param name="notes">Why a competition was left alone.</param>
        public static List<Swap> Plan(Fce fce, List<string> notes = null)
        {
            Dictionary<int, (int Type, int Parent, string Name, string Comment)> objs = fce.Objects();
            var own = SaveAddLeague.OwnObjects(fce);
            var paths = fce.Paths();
            var standings = fce.T["STANDINGS"];
            // Per group the places it holds in the table.
            var placesOf = new Dictionary<int, List<int>>();
            foreach (int p in fce.Used("STANDINGS"))
            {
                var r = fce.Unpack("STANDINGS", standings[p]);
                // One standings row whose column 0 disagrees with its place stops the whole plan,
                // so no competition of this save is swapped.
                if (Fce.L(r[0]) != p) { notes?.Add($"STANDINGS: place {p} says {Fce.L(r[0])}; left alone"); return new List<Swap>(); }
                // Column 1 names the group object that the place belongs to, and placesOf is keyed
                // by it.
                int comp = (int)Fce.L(r[1]);
                if (!placesOf.TryGetValue(comp, out var l)) placesOf[comp] = l = new List<int>();
                l.Add(p);
            }
            // The objects whose SETTINGS give match_stagetype 4.
            var setup = new HashSet<int>(fce.Rows("SETTINGS").Where(r =>
                Fce.L(r[1]) == Fce.SettingIds["match_stagetype"] && Fce.L(r[2]) == 4).Select(r => (int)Fce.L(r[0])));
            var fx = fce.Rows("FIXTURES");
            // the places that already play in a fixture - a draw group with
            // one of them cannot be given the block.
            var inFixtures = new HashSet<int>(fx.SelectMany(r => new[] { (int)Fce.L(r[5]), (int)Fce.L(r[8]) }));
            var order = objs.Keys.OrderBy(i => i).ToList();
            // The competition a group belongs to: the first object of type 3
            // up its chain of parents.
            Func<int, int> compOf =
                g => { for (int z = g, k = 0; k < 12 && objs.ContainsKey(z); k++) { if (objs[z].Type == 3) return z; if (objs[z].Parent == z) break; z = objs[z].Parent; } return -1; };
            // The compOf walk gives -1 after 12 steps, at an object that is its own parent, or
            // when a parent is missing from objs, and such groups are dropped here; the rest are
            // type-5 own groups with places, grouped per competition with ids ascending.
            var g5 = objs.Where(o => o.Value.Type == 5 && own.Contains(o.Key) && placesOf.ContainsKey(o.Key))
                .GroupBy(o => compOf(o.Key)).Where(g => g.Key >= 0).ToDictionary(g => g.Key, g => g.Select(o => o.Key).OrderBy(i => i).ToList());
            var swaps = new List<Swap>();
            foreach (var kv in g5.OrderBy(k => k.Key))
            {
                int comp = kv.Key;
                // The competition's ids run up to the next object of type below 4; FirstOrDefault
                // gives 0 only when there is none, since every candidate is greater than comp, and
                // the range is then left open.
                int end = order.FirstOrDefault(i => i > comp && objs[i].Type < 4);
                if (end == 0) end = int.MaxValue;
                // lo and hi come from the places of me itself, so a group of me never counts as
                // outside; outside groups are those numbered beyond the range. Example: groups 102
                // and 103 with places 10-17 and 18-25 give lo 10 and hi 25.
                var me = kv.Value.Where(g => g > comp && g < end).ToList();
                if (me.Count == 0) continue;
                int lo = me.Min(g => placesOf[g].Min()), hi = me.Max(g => placesOf[g].Max());
                // The groups whose places all lie outside the competition's block.
                var outside = kv.Value.Where(g => !setup.Contains(objs[g].Parent) && placesOf[g].All(p => p < lo || p > hi)).ToList();
                if (outside.Count == 0) continue;
                // A non-draw group with only some of its places outside lo..hi cannot be swapped
                // as a whole, so the competition is skipped with a note.
                if (kv.Value.Any(g => !setup.Contains(objs[g].Parent) && !outside.Contains(g) && placesOf[g].Any(p => p < lo || p > hi)))
                { notes?.Add(paths[comp] + ": a group lies half outside; left alone"); continue; }
                // Every group swaps one for one, so one block is needed.
                int need = outside.Sum(g => placesOf[g].Count);
                // near is the highest place held by a non-outside group sharing a parent with an
                // outside group, or lo when none does; candidate draw groups are ranked by how far
                // their lowest place lies from it.
                var parents = new HashSet<int>(outside.Select(g => objs[g].Parent));
                // take the run closest to the places of the outside groups' siblings
                int near = kv.Value.Where(g => !outside.Contains(g) && parents.Contains(objs[g].Parent))
                             .Select(g => placesOf[g].Max()).DefaultIfEmpty(lo).Max();
                // A draw group qualifies only with exactly need places forming an unbroken run,
                // e.g. need 8 with places 26-33, since 33 - 26 = 7.
                var block = me.Where(g => setup.Contains(objs[g].Parent) && placesOf[g].Count == need
                              && placesOf[g].Max() - placesOf[g].Min() == need - 1
                              // no place of the draw group may play in a fixture
                              && !placesOf[g].Any(inFixtures.Contains))
                              .OrderBy(g => Math.Abs(placesOf[g].Min() - near)).ToList();
                // Without a qualifying draw group the competition keeps its places and only a note
                // is added.
                if (block.Count == 0)
                { notes?.Add($"{paths[comp]}: {outside.Count} group(s) outside its places ({need}), no draw group of {need} places to swap with; left alone"); continue; }
                // OrderBy is stable and kv.Value is sorted, so on equal distance the lower group
                // id is taken.
                int target = block[0];
                // from lists the outside groups' places group by group in ascending id, each
                // group's places ascending, and pairs index for index with the target's sorted
                // places.
                var from = outside.SelectMany(g => placesOf[g].OrderBy(p => p)).ToList();
                var to = placesOf[target].OrderBy(p => p).ToList();
                var sw = new Swap { Competition = paths[comp], Target = paths[target],
                    Groups = outside.Select(g => paths[g]).ToList(), From = from, To = to };
                // The map runs both ways: from 40,41 and to 26,27 give 40→26, 41→27, 26→40 and
                // 27→41, so the draw group's rows land where the outside groups were.
                for (int i = 0; i < need; i++) { sw.Move[from[i]] = to[i]; sw.Move[to[i]] = from[i]; }
                swaps.Add(sw);
            }
            return swaps;
        }

        /// <summary>fixm's records of a used FIXTURES row with the same
        /// date and teams, as (home offset, away offset, fixture row).</summary>
        internal static List<(int homeOff, int awayOff, int match)> FixmRecords(CareerSave save, Fce fce)
        {
            var hits = new List<(int, int, int)>();
            if (!save.Sections.TryGetValue("fixm", out var fixm)) return hits;
            var fixtures = fce.T["FIXTURES"];
            // Every byte offset from 47 on is tried as the start of a date; the home place lies 47
            // bytes before it, the away place 35 bytes before and the fixture row 4 bytes before,
            // each read as a 16-bit value.
            for (int so = 47; so + 4 <= fixm.Length; so++)
            {
                uint d = BitConverter.ToUInt32(fixm, so);
                // Only values between 20000101 and 21000101 are taken as yyyymmdd dates, which
                // rules out most offsets before any fixture row is looked up.
                if (d < 20_000_101u || d > 21_000_101u) continue;
                int match = BitConverter.ToUInt16(fixm, so - 4);
                int home = BitConverter.ToUInt16(fixm, so - 47), away = BitConverter.ToUInt16(fixm, so - 35);
                // A candidate is dropped when its row number lies past the table or that FIXTURES
                // row's last byte is zero; a hit needs date, home and away all equal to the
                // unpacked row.
                if (match >= fixtures.Count || fixtures[match][fixtures[match].Length - 1] == 0) continue;
                var f = fce.Unpack("FIXTURES", fixtures[match]);
                // The tuple keeps the offsets rather than the values, so Apply can rewrite the
                // places where they stand.
                if (Fce.L(f[3]) == d && Fce.L(f[5]) == home && Fce.L(f[8]) == away) hits.Add((so - 47, so - 35, match));
            }
            return hits;
        }

        /// <summary>
        /// Splits a yyyymmdd number, e.g. 20240315 into 2024, 3 and 15; a number that is no valid
        /// date makes the DateTime constructor throw.
        /// </summary>
        private static DateTime Day(long d) => new DateTime((int)(d / 10000), (int)(d / 100 % 100), (int)(d % 100));

        /// <summary>Which fixtures are an earlier season's leftovers: both
        /// teams at a swap's old places, with a result, not in fixm's
        /// records, and dated more than 400 days before the newest fixture
        /// that shares its column 1 value.</summary>
        private static void FindStale(Fce fce, List<SavePlaces.Swap> swaps, ICollection<int> fixmRows)
        {
            var fx = fce.T["FIXTURES"];
            var rows = fce.Used("FIXTURES").Select(i => (i, f: fce.Unpack("FIXTURES", fx[i]))).ToList();
            // The newest date is kept per column 1 value; a newest fixture on 2025-05-20 puts the
            // cut-off at 2024-04-15, and only fixtures before it become stale.
            var latest = rows.GroupBy(x => Fce.L(x.f[1])).ToDictionary(g => g.Key, g => g.Max(x => Day(Fce.L(x.f[3]))));
            foreach (var sw in swaps)
            {
                var from = new HashSet<int>(sw.From);
                foreach (var x in rows)
                {
                    int row = x.i;
                    var f = x.f;
                    int home = (int)Fce.L(f[5]), away = (int)Fce.L(f[8]);
                    // A fixture is kept when either team lies outside the swap's old places, when
                    // column 11 is zero, or when fixm refers to its row.
                    if (!from.Contains(home) || !from.Contains(away) || Fce.L(f[11]) == 0 || fixmRows.Contains(row)) continue;
                    if (Day(Fce.L(f[3])) < latest[Fce.L(f[1])].AddDays(-400)) sw.Stale.Add(row);
                }
            }
        }

        /// <summary>The standings rows swap places, the fixtures and fixm's
        /// records follow the teams to their new places, and the stale
        /// fixtures are emptied.</summary>
        public static void Apply(Fce fce, List<Swap> swaps, CareerSave save = null,
            List<(int, int, int)> records = null)
        {
            // standings
            var st = fce.T["STANDINGS"];
            var move = new Dictionary<int, int>();
            // All swaps' moves merge into one map; a place that appears in several swaps takes the
            // last swap's target.
            foreach (var w in swaps) foreach (var kv in w.Move) move[kv.Key] = kv.Value;
            // Every moving row is unpacked before any is written, because the moves are pairwise
            // exchanges and writing in place would overwrite a row still to be read.
            var old = move.Keys.ToDictionary(p => p, p => fce.Unpack("STANDINGS", st[p]));
            foreach (var kv in move)
            {
                var r = (object[])old[kv.Key].Clone();
                // Column 0 must equal the place, which Plan checks on its next read.
                r[0] = (long)kv.Value;
                st[kv.Value] = fce.Pack("STANDINGS", r);
            }
            // fixtures and records
            var fx = fce.T["FIXTURES"];
            foreach (int i in fce.Used("FIXTURES"))
            {
                var f = fce.Unpack("FIXTURES", fx[i]);
                int home = (int)Fce.L(f[5]), away = (int)Fce.L(f[8]);
                // Rows where neither team moves keep their packed bytes.
                if (!move.ContainsKey(home) && !move.ContainsKey(away)) continue;
                if (move.TryGetValue(home, out int a)) f[5] = (long)a;
                if (move.TryGetValue(away, out int b)) f[8] = (long)b;
                fx[i] = fce.Pack("FIXTURES", f);
            }
            // Emptying follows the remap loop, which may have rewritten these same rows, so the
            // empty row is what remains.
            foreach (var w in swaps) foreach (int i in w.Stale)
            {
                var z = fce.Empty("FIXTURES");
                // The empty row carries its own index in bytes 1 and 2, low byte first; row 300
                // gives 44 and 1.
                z[1] = (byte)i; z[2] = (byte)(i >> 8);
                fx[i] = z;
            }
            // fixm's records take the teams' new places
            if (save != null && records != null && records.Count > 0)
            {
                // fixm is changed on a copy that is put back whole; at each record's home and away
                // offsets a little-endian 16-bit place is read and sent through the same move map.
                var fixm = (byte[])save.Sections["fixm"].Clone();
                foreach ((int homeOff, int awayOff, int match) in records)
                {
                    foreach (int o in new[] { homeOff, awayOff })
                    {
                        int d = fixm[o] | fixm[o + 1] << 8;
                        if (move.TryGetValue(d, out int d2)) { fixm[o] = (byte)d2; fixm[o + 1] = (byte)(d2 >> 8); }
                    }
                }
                save.Sections["fixm"] = fixm;
            }
        }

        /// <summary>
        /// Returns null when Plan finds nothing to swap, with swaps then empty; otherwise the
        /// rebuilt save bytes. Any failed read-back check throws InvalidDataException.
        /// </summary>
        internal static byte[] Bytes(byte[] data, out List<Swap> swaps, List<string> notes = null)
        {
            var save = new CareerSave(data);
            var fce = save.Fce();
            swaps = Plan(fce, notes);
            if (swaps.Count == 0) return null;
            // Records are found before Apply, because they are matched on the fixtures' old teams;
            // their rows are exempt from stale removal.
            var records = FixmRecords(save, fce);
            FindStale(fce, swaps, records.Select(r => r.match).ToList());
            var removed = new HashSet<long>(swaps.SelectMany(s => s.Stale).Select(i => (long)i));
            // the save as it was, to compare with what is read back
            var before = new CareerSave(data).Fce();
            Apply(fce, swaps, save, records);
            save.Sections["fcem"] = fce.Build();
            var built = save.Build(null);
            // The rebuilt bytes are parsed anew, so the checks see what the file will hold.
            var after = new CareerSave(built); var probe = after.Fce();
            if (Plan(probe, null).Count > 0) throw new InvalidDataException("read back: groups still outside their competition's places");
            foreach (var t in Fce.Tables)
                if (before.T[t.Name].Count != probe.T[t.Name].Count) throw new InvalidDataException("read back: " + t.Name + " has another length");
            // Rows are compared as sorted strings of column 1 onward with byte arrays blanked; a
            // swap changes only column 0 and the row index, so both sides must hold the same rows.
            Func<Fce, List<string>> standings = f => f.Rows("STANDINGS").Select(r => string.Join(",", r.Skip(1).Select(x => x is byte[] ? "" : x.ToString()))).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (!standings(before).SequenceEqual(standings(probe))) throw new InvalidDataException("read back: the standings changed");
            // the teams and the dates of the surviving fixtures may not change
            Func<Fce, List<string>> teams = f =>
            {
                // Home and away places are replaced by the team in standings columns 1-3 at that
                // place, so a fixture that followed its teams compares equal; column 2 and the
                // removed rows are left out.
                var team = f.Rows("STANDINGS").ToDictionary(r => Fce.L(r[0]), r => string.Format("{0}:{1}:{2}", Fce.L(r[1]), Fce.L(r[2]), Fce.L(r[3])));
                return f.Rows("FIXTURES").Where(r => !removed.Contains(Fce.L(r[0])))
                    .Select(r => string.Format("{0},{1},{2},{3},{4},{5},{6},", r[0], r[1], r[3], r[4], team.TryGetValue(Fce.L(r[5]), out var a) ? a : "-", r[6], r[7]) +
                        string.Format("{0},{1},{2},{3}", team.TryGetValue(Fce.L(r[8]), out var b) ? b : "-", r[9], r[10], r[11])).ToList();
            };
            if (!teams(before).SequenceEqual(teams(probe))) throw new InvalidDataException("read back: the fixtures changed");
            if (probe.Used("FIXTURES").Any(i => removed.Contains(i))) throw new InvalidDataException("read back: a removed fixture is still there");
            var after2 = FixmRecords(after, probe);
            // fixm's records must still find the same fixture rows at the same home offsets, in
            // the same order.
            if (!records.Select(r => (r.homeOff, r.match)).SequenceEqual(after2.Select(r => (r.homeOff, r.match)))) throw new InvalidDataException("read back: fixm's matches changed");
            // everything else in that file, byte for byte
            foreach (string n in new[] { "COMPOBJECTS", "SETTINGS", "ADVANCEMENT", "SCHEDULING", "SCRIPTFUNCS", "STAGEADVANCE", "COMPTEAMS" })
                for (int i = 0; i < before.T[n].Count; i++) if (!CareerSave.Same(before.T[n][i], probe.T[n][i])) throw new InvalidDataException("read back: " + n + " changed");
            return built;
        }

        /// <summary>Puts the places right in every career save of the
        /// saves folder, keeping the newest backup of each changed save.</summary>
        public static void Sync(Action<Level, string> report)
        {
            try
            {
                // A missing saves folder ends the run without any report.
                if (!Directory.Exists(SaveLimits.SavesFolder)) return;
                int changed = 0;
                foreach (string path in SaveLimits.CareerFiles(SaveLimits.SavesFolder))
                {
                    string file = Path.GetFileName(path);
                    string title = file;
                    try
                    {
                        byte[] data = File.ReadAllBytes(path);
                        // The original write time is put back after the rewrite through KeepTime.
                        DateTime written = File.GetLastWriteTime(path);
                        title = new CareerSave(data).Title;
                        var notes = new List<string>();
                        byte[] result = Bytes(data, out var swaps, notes);
                        // Saves with nothing to swap stay untouched and are not counted.
                        if (result == null) continue;
                        changed++;
                        Directory.CreateDirectory(SaveLimits.BackupFolder);
                        string backup = Path.Combine(SaveLimits.BackupFolder, string.Format("{0}_places_{1:yyyyMMdd-HHmmss}", file, DateTime.Now));
                        // The backup is made before the save is overwritten; with overwrite false
                        // a name clash throws, and the per-save catch reports it.
                        File.Copy(path, backup, false);
                        // only the newest backup of this save is kept
                        foreach (string older in Directory.GetFiles(SaveLimits.BackupFolder, file + "_places_*")
                                     .Where(f => !string.Equals(f, backup, StringComparison.OrdinalIgnoreCase)))
                        {
                            // A backup that cannot be deleted stays, and the loop carries on.
                            try { File.Delete(older); } catch (Exception) { }
                        }
                        // The result goes to a temporary file beside the save, is copied over the
                        // save, and the temporary file is then deleted.
                        string tmp = path + ".zendetia-tmp";
                        File.WriteAllBytes(tmp, result);
                        File.Copy(tmp, path, true);
                        File.Delete(tmp);
                        SaveLimits.KeepTime(path, written);
                        // The CRCs of the old and the new bytes are both passed to
                        // FilledCrcChanged.
                        SaveLimits.FilledCrcChanged(file, new CareerSave(data).Crc, new CareerSave(result).Crc);
                        string comps = string.Join(", ", swaps.Select(s => s.Competition).Distinct());
                        int stale = swaps.Sum(s => s.Stale.Count);
                        // T.S takes the same message in Dutch and in English.
                        report(Level.Ok, T.S(
                            "Save \"" + title + "\": plaatsen in de stand van " + comps + " goed gezet" + (stale > 0 ? string.Format(", {0} uitslag(en) van een vorig seizoen weggehaald", stale) : "") + ". Het origineel staat in " + backup + ".",
                            "Save \"" + title + "\": standings places of " + comps + " put right" + (stale > 0 ? string.Format(", {0} result(s) of an earlier season removed", stale) : "") + ". The original is in " + backup + "."));
                        foreach (var sw in swaps) report(Level.Info, "  " + sw?.ToString());
                    }
                    catch (Exception ex)
                    {
                        // A failure in one save is reported at Info level, and the next save is
                        // still handled.
                        report(Level.Info, T.S("Save \"" + title + "\": plaatsen in de stand niet nagekeken (" + ex.Message + ")",
                            "Save \"" + title + "\": standings places not checked (" + ex.Message + ")"));
                    }
                }
                if (changed > 0)
                    report(Level.Info, T.S(string.Format("Plaatsen in de stand van lopende carrières: {0} save(s) goed gezet.", changed),
                        string.Format("Standings places of running careers: {0} save(s) put right.", changed)));
            }
            catch (Exception ex)
            {
                // Catches failures around the loop itself, such as listing the career files.
                report(Level.Info, T.S("Plaatsen in de stand van de saves niet nagekeken: " + ex.Message,
                    "Standings places of the saves not checked: " + ex.Message));
            }
        }

        /// <summary>--save-places &lt;save&gt; [--out file], or --sync for all saves.</summary>
        public static int Cli(string[] args, Action<string> log)
        {
            // args[0] is not read here; args[1] is either --sync or the save's path.
            if (args.Length > 1 && args[1] == "--sync")
            {
                Sync((l, m) => log(m));
                return 0;
            }
            string path = args.Length > 1 ? args[1] : null;
            int outAt = Array.IndexOf(args, "--out");
            if (path == null || !File.Exists(path))
            {
                log("--save-places <save> [--out file]");
                // Returns 2 when no existing save is named and 0 otherwise, even when nothing was
                // swapped; exceptions from Bytes are not caught here.
                return 2;
            }
            byte[] data = File.ReadAllBytes(path);
            var notes = new List<string>();
            byte[] result = Bytes(data, out var swaps, notes);
            log(string.Format("{0} \"{1}\": {2} swap(s)", Path.GetFileName(path), new CareerSave(data).Title, swaps.Count));
            foreach (var sw in swaps) log("  " + sw?.ToString());
            foreach (string n in notes) log("  note: " + n);
            // Writes only when there is a result and a file name follows --out.
            if (result != null && outAt >= 0 && outAt + 1 < args.Length)
            {
                File.WriteAllBytes(args[outAt + 1], result);
                // Running Bytes again on the written file shows whether anything is left to swap.
                var again = Bytes(File.ReadAllBytes(args[outAt + 1]), out var left, null);
                log("written " + args[outAt + 1] + ", read back: " + (again == null ? "nothing left to swap" : string.Format("still {0} swap(s)", left.Count)));
            }
            return 0;
        }

        /// <summary>
        /// One planned exchange: the competition, its outside groups and the draw group as paths,
        /// the places on both sides, the two-way place map and the fixture rows found stale.
        /// </summary>
        public sealed class Swap
        {
            public string Competition;
            public List<string> Groups = new List<string>();
            public string Target;
            public List<int> From = new List<int>();
            public List<int> To = new List<int>();
            public Dictionary<int, int> Move = new Dictionary<int, int>();
            public List<int> Stale = new List<int>();
            /// <summary>
            /// More than three groups print as first, "..", last; From and To are never empty for a
            /// planned swap, because each outside group holds at least one place.
            /// </summary>
            public override string ToString() =>
                Competition + ": " + string.Join(", ", Groups.Count > 3 ? new[] { Groups[0], "..", Groups[Groups.Count - 1] } : Groups.ToArray()) + " " +
                $"(places {From.Min()}-{From.Max()}) <-> {Target} ({To.Min()}-{To.Max()})" +
                (Stale.Count > 0 ? $"; {Stale.Count} fixture(s) of an earlier season removed" : "");
        }
    }
}
