/*
 * Repairs career saves in which a competition's table-update script asks for more places than the
 * competition has rows in COMPTEAMS. Find compares each own competition's highest requested place
 * count with its row count and asks ClubTeams for clubs from the competitions that feed it. Apply
 * inserts the new rows beside that competition's existing rows and trims the same number from the
 * table's end, so no table changes length. Bytes runs both on a parsed save, rebuilds it, reads it
 * back and throws unless only the intended rows changed. Sync does this for every career file in
 * the saves folder, with a backup, and Cli does it for one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    // Adds the missing places to a competition's own table (COMPTEAMS) in a career save. The clubs for the
    // new places are taken from the competitions that feed it.
    internal static class SaveOwnPlaces
    {
        // SCRIPTFUNCS type of the script that updates a competition's own table; its parameter is the number of places.
        internal const int UpdateTable = 15;

        /// <summary>
        /// Walks up the owner chain from an object until it reaches an object of class 3 and
        /// returns that id. It returns -1 when an id is unknown, when an object owns itself without
        /// being class 3, or after 12 steps. Example: stage 200 owned by 100, where 100 has class
        /// 3, gives 100.
        /// </summary>
        private static int CompOf(Dictionary<int, (int Cls, int OwnerId, string Code, string Name)> objs, int id)
        {
            for (int s = 0; s < 12 && objs.TryGetValue(id, out var o); s++)
            {
                if (o.Cls == 3) return id;
                // A self-owned object is a root, so the walk stops instead of looping on it.
                if (o.OwnerId == id) break;
                id = o.OwnerId;
            }
            return -1;
        }

        /// <summary>
        /// One competition whose own table has Have rows where Need are asked for; Teams may hold
        /// fewer clubs than the missing places, or none.
        /// </summary>
        internal sealed class Gap
        {
            public int Comp, Have, Need;
            public string Code;
            public List<long> Teams = new List<long>();
            public override string ToString()
                => $"{Code} ({Comp}): {Have} -> {Need} places [{string.Join(" ", Teams)}]";
        }

        internal static List<Gap> Find(Fce fce)
        {
            Dictionary<int, (int Cls, int OwnerId, string Code, string Name)> objs = fce.Objects();
            var owns = SaveAddLeague.OwnObjects(fce);
            // Counts COMPTEAMS rows per competition id, taken from the first column.
            var have = fce.Rows("COMPTEAMS")
                          .GroupBy(r => (int)Fce.L(r[0]))
                          .ToDictionary(g => g.Key, g => g.Count());

            // What the table scripts of the own competitions need.
            var need = new Dictionary<int, int>();
            foreach (var r in fce.Rows("SCRIPTFUNCS"))
            {
                // The third column is the competition and the sixth is the place count. Counts
                // outside 1..64 are ignored, and when several scripts name one competition the
                // largest wins: scripts for 16 and 20 give 20.
                if (Fce.L(r[1]) != UpdateTable) continue;
                int o = (int)Fce.L(r[2]), n = (int)Fce.L(r[5]);
                if (objs.TryGetValue(o, out var l) && l.Cls == 3 && owns.Contains(o) && n > 0 && n <= 64)
                    need[o] = System.Math.Max(need.TryGetValue(o, out var m) ? m : 0, n);
            }

            var gaps = new List<Gap>();
            // Sorting by id makes the gaps, and the order Apply inserts them in, stable from run
            // to run.
            foreach (var kv in need.OrderBy(k => k.Key))
            {
                // A competition with no COMPTEAMS rows at all counts as having 0.
                int got = have.TryGetValue(kv.Key, out var g) ? g : 0;
                if (got >= kv.Value) continue;
                var gap = new Gap { Comp = kv.Key, Have = got, Need = kv.Value, Code = objs[kv.Key].Code };
                gap.Teams = ClubTeams(fce, objs, kv.Key, kv.Value - got);
                gaps.Add(gap);
            }
            return gaps;
        }

        private static List<long> ClubTeams(Fce fce, Dictionary<int, (int Cls, int OwnerId, string Code, string Name)> objs,
                                            int comp, int count)
        {
            // Groups STANDINGS rows by their second column, which the ADVANCEMENT targets and
            // feeders below are looked up by.
            var places = fce.Rows("STANDINGS").GroupBy(r => (int)Fce.L(r[1])).ToDictionary(g => g.Key, g => g.ToList());
            // Keeps ADVANCEMENT rows as (source, target, slot) whose target lies inside comp and
            // whose source lies in another class-3 competition.
            var adv = fce.Rows("ADVANCEMENT").Select(r => ((int)Fce.L(r[0]), (int)Fce.L(r[1]), (int)Fce.L(r[2])))
                         .Where(a => CompOf(objs, a.Item2) == comp && CompOf(objs, a.Item1) != comp && CompOf(objs, a.Item1) > 0)
                         .ToList();
            var result = new List<long>();
            // Without feeders the list stays empty; Apply then writes a note and leaves the
            // competition alone.
            if (adv.Count == 0) return result;
            // Only the feeders with the fewest places count.
            int fewest = adv.Min(a => places.TryGetValue(a.Item2, out var l) ? l.Count : int.MaxValue);
            // Targets without standings rows count as int.MaxValue. Distinct (feeder, slot) pairs
            // are taken in slot order, so clubs fill the new places in that order.
            foreach (var a in adv.Where(a => (places.TryGetValue(a.Item2, out var l) ? l.Count : int.MaxValue) == fewest)
                                 .Select(a => (Feeder: a.Item1, Slot: a.Item3)).Distinct().OrderBy(a => a.Slot))
            {
                int feeder = a.Feeder, slot = a.Slot;
                // Slot is 1-based. For slot 3 this takes the third team of the feeder's
                // competition in COMPTEAMS order, or, failing that, the feeder's standings row
                // whose fourth column is 2.
                int league = CompOf(objs, feeder);
                var teams = fce.Rows("COMPTEAMS").Where(r => Fce.L(r[0]) == league).OrderBy(r => Fce.L(r[1]))
                               .Select(r => Fce.L(r[2])).ToList();
                // The team at that slot in its COMPTEAMS, else the team at that position in its standings.
                long club = slot - 1 < teams.Count ? teams[slot - 1] : -1;
                if (club <= 0 && places.TryGetValue(feeder, out var s))
                    club = s.Where(r => Fce.L(r[3]) == slot - 1).Select(r => Fce.L(r[2])).FirstOrDefault(t => t > 0);
                // Unknown and repeated clubs are skipped, so the result can be shorter than count.
                if (club > 0 && !result.Contains(club)) result.Add(club);
                if (result.Count == count) break;
            }
            return result;
        }

        /// <summary>
        /// Edits the packed COMPTEAMS row list in place and returns true if at least one gap was
        /// filled. The list must keep its original length, origin.
        /// </summary>
        internal static bool Apply(Fce fce, List<Gap> gaps, List<string> notes)
        {
            var rows = fce.T["COMPTEAMS"];
            int origin = rows.Count;
            bool changed = false;
            foreach (var g in gaps)
            {
                int missing = g.Need - g.Have;
                if (g.Teams.Count == 0) { notes.Add($"{g.Code}: no clubs found for its places"); continue; }
                // Used rows are read again for each gap because the previous insert shifted them.
                var used = fce.Used("COMPTEAMS");
                int last = used.Count > 0 ? used.Max() : -1;
                // The new rows take the unused rows after the last used one. With 100 rows and the
                // last used at 95 there are 4 free rows, so a gap of 5 is noted and skipped.
                if (origin - 1 - last < missing) { notes.Add($"{g.Code}: COMPTEAMS has no {missing} free rows"); continue; }
                // Inserts just after the last used row of a competition with an id up to g.Comp.
                // Failing that, it inserts before the first row with a higher id, or after the
                // last used row.
                int at = used.Where(i => Fce.L(fce.Unpack("COMPTEAMS", rows[i])[0]) <= g.Comp).Select(i => i + 1)
                             .DefaultIfEmpty(-1).Max();
                if (at < 0) at = used.Where(i => Fce.L(fce.Unpack("COMPTEAMS", rows[i])[0]) > g.Comp)
                                     .DefaultIfEmpty(last + 1).Min();

                var places = new List<byte[]>();
                // Each new row holds the competition, position Have+k, a club and 255. When there
                // are fewer clubs than places, the last club fills the rest.
                for (int k = 0; k < missing; k++)
                    places.Add(fce.Pack("COMPTEAMS", new object[] { (long)g.Comp, (long)(g.Have + k),
                                                                    g.Teams[Math.Min(k, g.Teams.Count - 1)], (long)255 }));
                rows.InsertRange(at, places);   // keep each competition's places together and in order
                // Dropping as many rows from the old end removes only free rows, since the insert
                // point is at most last+1 and the check above left enough rows after it.
                rows.RemoveRange(origin, missing);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns the repaired save, or null when there is nothing to fix or no gap could be
        /// filled; gaps is set in both cases.
        /// </summary>
        internal static byte[] Bytes(byte[] data, out List<Gap> gaps, List<string> notes)
        {
            var cs = new CareerSave(data);
            var fce = cs.Fce();
            gaps = Find(fce);
            if (gaps.Count == 0 || !Apply(fce, gaps, notes)) return null;
            // The rebuilt tables replace the "fcem" section before the whole save is built.
            cs.Sections["fcem"] = fce.Build();
            byte[] outb = cs.Build();

            // Both the input and the output are parsed again, so the checks below run on what was
            // actually written.
            var before = new CareerSave(data).Fce();
            var after = new CareerSave(outb).Fce();
            var still = Find(after).Where(g => g.Teams.Count > 0).ToList();
            // A gap that is left although no note explains it means the fix did not take.
            if (still.Count > 0 && still.Any(s => !notes.Any(n => n.StartsWith(s.Code + ":"))))
                throw new InvalidDataException("read back: still too few places: " + string.Join("; ", still));
            // Every table must keep its row count.
            foreach (var t in Fce.Tables) if (before.T[t.Name].Count != after.T[t.Name].Count)
                throw new InvalidDataException("read back: " + t.Name + " has another length");
            // COMPTEAMS rows of competitions that were not fixed must stay byte for byte the same
            // and in the same order.
            var fixedComps = new HashSet<long>(gaps.Select(g => (long)g.Comp));
            Func<Fce, List<string>> rowsOf = f => f.Used("COMPTEAMS").Select(i => f.T["COMPTEAMS"][i])
                .Where(r => !fixedComps.Contains(Fce.L(f.Unpack("COMPTEAMS", r)[0]))).Select(Convert.ToBase64String).ToList();
            if (!rowsOf(before).SequenceEqual(rowsOf(after)))
                throw new InvalidDataException("read back: other COMPTEAMS rows changed");
            // All other tables are compared row by row, byte for byte.
            foreach (var t in Fce.Tables.Where(s => s.Name != "COMPTEAMS"))
                for (int i = 0; i < before.T[t.Name].Count; i++)
                    if (!before.T[t.Name][i].SequenceEqual(after.T[t.Name][i]))
                        throw new InvalidDataException("read back: " + t.Name + " changed");
            return outb;
        }

        /// <summary>
        /// Errors in one save are reported and the loop goes on; the outer catch reports errors
        /// from reading the folder.
        /// </summary>
        public static void Sync(Action<Level, string> report)
        {
            try
            {
                if (!Directory.Exists(SaveLimits.SavesFolder)) return;
                foreach (string file in SaveLimits.CareerFiles(SaveLimits.SavesFolder))
                {
                    string name = Path.GetFileName(file), title = name;
                    try {
                        byte[] input = File.ReadAllBytes(file);
                        DateTime stamp = File.GetLastWriteTime(file);
                        // Until the title is read, error reports name the save by its file name.
                        title = new CareerSave(input).Title;
                        var notes = new List<string>();
                        byte[] output = Bytes(input, out var gaps, notes);
                        foreach (string n in notes) report(Level.Info, T.S($"Save \"{title}\": {n}", $"Save \"{title}\": {n}"));
                        // A null result leaves the file untouched; its notes have already been
                        // reported.
                        if (output == null) continue;
                        Directory.CreateDirectory(SaveLimits.BackupFolder);
                        string back = Path.Combine(SaveLimits.BackupFolder,
                            name + "_places_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                        // With overwrite false, an existing backup of that name throws, and the
                        // save is not changed.
                        File.Copy(file, back, false);
                        // The save is only overwritten once the whole output is on disk in the
                        // temporary file.
                        string tmp = file + ".zendetia-tmp";
                        File.WriteAllBytes(tmp, output);
                        File.Copy(tmp, file, true);
                        File.Delete(tmp);
                        // Passes the write time read before the change.
                        SaveLimits.KeepTime(file, stamp);
                        // Passes SaveLimits the file name with the checksums of the old and new
                        // save.
                        SaveLimits.FilledCrcChanged(name, new CareerSave(input).Crc, new CareerSave(output).Crc);
                        // Only gaps that got clubs are named as fixed.
                        string which = string.Join(", ", gaps.Where(g => g.Teams.Count > 0).Select(g => g.Code));
                        report(Level.Ok, T.S($"Save \"{title}\": plaatsen in de eigen stand van {which} toegevoegd "
                                           + "(anders sluit het spel bij het einde van die competitie). "
                                           + $"Het origineel staat in {back}.",
                                             $"Save \"{title}\": places added to the own table of {which} "
                                           + "(else the game closes when that competition ends). "
                                           + $"The original is in {back}."));
                        foreach (var g in gaps) report(Level.Info, "  " + g);
                    } catch (Exception ex) {
                        report(Level.Info, T.S($"Save \"{title}\": eigen stand van competities niet nagekeken ({ex.Message})",
                                               $"Save \"{title}\": competitions' own tables not checked ({ex.Message})"));
                    }
                }
            }
            catch (Exception ex)
            {
                report(Level.Info, T.S("Eigen standen van competities in de saves niet nagekeken: " + ex.Message,
                                       "Competitions' own tables in the saves not checked: " + ex.Message));
            }
        }

        // --save-own-places <save> [--out file.dat]: report (and write) the tables of a save.
        public static int Cli(string[] args, Action<string> log)
        {
            // The save path is the second argument; without it, or when the file is missing, the
            // usage is logged and 2 is returned.
            string save = args.Length > 1 ? args[1] : null;
            if (save == null || !File.Exists(save)) { log("--save-own-places <save> [--out file]"); return 2; }
            byte[] data = File.ReadAllBytes(save);
            var notes = new List<string>();
            byte[] output = Bytes(data, out var gaps, notes);
            log($"{Path.GetFileName(save)} \"{new CareerSave(data).Title}\": " + $"{gaps.Count} competition(s) with too few places in their own table");
            foreach (var g in gaps) log("  " + g);
            foreach (string n in notes) log("  note: " + n);
            int i = Array.IndexOf(args, "--out");
            // The output is written only when a fix was made and a file follows --out.
            if (output != null && i >= 0 && i + 1 < args.Length)
            {
                File.WriteAllBytes(args[i + 1], output);
                // The read-back count includes gaps that had no clubs and so stay open.
                var back = Find(new CareerSave(File.ReadAllBytes(args[i + 1])).Fce());
                log("written " + args[i + 1] + ", read back: " + (back.Count == 0 ? "no gaps" : back.Count + " gap(s) left"));
            }
            return 0;
        }
    }
}
