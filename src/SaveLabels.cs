/*
 * Reads the competition data of the installed mods, derives a slash-joined path for each
 * competition object with the label settings it should carry, stores them in a tab-separated text
 * file, and rewrites the SETTINGS table of career saves so that each of the save's own objects
 * with a matching path carries those labels. FromCompdata builds the wanted labels. Write, Commit
 * and Read persist them, and Write either writes at once or keeps the text in a static pending
 * field until Commit or Forget. Plan compares a save with the wanted labels, Apply rewrites the
 * table without changing its row count, and Bytes runs both and then reads the rebuilt save back
 * as a check. Sync does this for every career save and keeps a backup, and Cli does it for one
 * save from the command line.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Text; using System.Text.RegularExpressions;
namespace IxdeTor {
    internal static class SaveLabels {
        public static string FilePath { get { return Path.Combine(Backend.AppData, "compdata_labels.txt"); } }

        /// <summary>
        /// A setting counts as a label when its name starts with info_label_ or is
        /// info_override_slot_labels; null is never a label.
        /// </summary>
        public static bool IsLabel(string name) { return name != null && (name.StartsWith("info_label_", StringComparison.Ordinal) || name == "info_override_slot_labels"); }
        /// <summary>
        /// This overload maps a numeric setting id to its name through Fce.Settings; an unknown id
        /// is not a label.
        /// </summary>
        private static bool IsLabel(int setting) { string s; return Fce.Settings.TryGetValue(setting, out s) && IsLabel(s); }

        /// <summary>
        /// Parses compobj lines as id, type, name, an unused field and a parent id, and settings
        /// lines as object, name and value. Returns, for each competition path, the label settings
        /// as (setting id, value) pairs, and in Full the object's complete numeric settings list.
        /// Label names whose value can't be turned into a number are listed once in notes when
        /// notes is given.
        /// </summary>
        public static Labels FromCompdata(string compobj, string settings, List<string> notes = null) {
            var objs = new Dictionary<int, (int, string, int)>();
            foreach (var l in compobj.Split('\n'))
            {
                // Lines with fewer than five fields, or with a non-numeric id, type or parent, are
                // skipped; a repeated id keeps its last line.
                var f = l.Trim().Split(',');
                int id, typ, upper;
                if (f.Length >= 5 && int.TryParse(f[0], out id) && int.TryParse(f[1], out typ) && int.TryParse(f[4].Trim(), out upper))
                    objs[id] = (typ, f[2].Trim(), upper);
            }
            var path = new Dictionary<int, string>();
            Func<int, int, string> of = null;
            // Prefixes the parent's path for objects of type 4 or 5 whose parent exists, and
            // memoizes the result in path; the depth limit of 8 stops a parent cycle from
            // recursing forever. Example: id 3 of type 1 named A and id 12 of type 5 named B with
            // parent 3 give the paths A and A/B.
            of = (i, depth) =>
            {
                string known;
                if (path.TryGetValue(i, out known)) return known;
                var o = objs[i];
                return path[i] = (o.Item1 == 4 || o.Item1 == 5) && objs.ContainsKey(o.Item3) && depth < 8
                    ? of(o.Item3, depth + 1) + "/" + o.Item2 : o.Item2;
            };
            foreach (var id in objs.Keys) { of(id, 0); }
            // A path shared by two or more ids can't name one object, so it gets no entry and all
            // its settings lines are skipped below.
            var ambiguous = new HashSet<string>(path.Values.GroupBy(p => p).Where(g => g.Count() > 1).Select(g => g.Key));
            var labels = new Labels();
            foreach (var kv in path) if (!ambiguous.Contains(kv.Value)) { labels[kv.Value] = new List<(int, int)>(); labels.Full[kv.Value] = new List<(int, int)>(); }
            var novName = new HashSet<string>();
            foreach (var l in settings.Split('\n'))
            {
                var f = l.Trim().Split(new[] { ',' });
                int obj; string p;
                List<(int, int)> today;
                // A settings line needs at least object, name and value, and its object must have
                // an unambiguous path.
                if (f.Length < 3 || !int.TryParse(f[0], out obj) || !path.TryGetValue(obj, out p) || !labels.TryGetValue(p, out today)) continue;
                var name = f[1].Trim();
                // The value keeps any further commas, so a value such as 1,2 is joined back
                // together rather than cut.
                var value = string.Join(",", f.Skip(2)).Trim();

                int sid;
                bool num = Fce.SettingIds.TryGetValue(name, out sid);
                int val = 0;
                // A setting is numeric only when its name has a known id and its value is either
                // an integer or a word listed for that name in Fce.SettingWords.
                num = num && (int.TryParse(value, out val) ||
                    Fce.SettingWords.TryGetValue(name, out var names) && names.TryGetValue(value, out val));
                List<(int, int)> full;
                // Full holds the object's complete settings in file order; a single setting that
                // is not numeric sets it to null, and it stays null because later lines then fail
                // the null check.
                if (labels.Full.TryGetValue(p, out full) && full != null)
                {
                    if (num) full.Add((sid, val));
                    else labels.Full[p] = null;
                }
                if (!IsLabel(name)) continue;
                // Non-numeric label names are only collected for the note and are never added to
                // the wanted list.
                if (!num) novName.Add(name);
                else today.Add((sid, val));
            }
            if (novName.Count > 0 && notes != null) notes.Add("label settings without a number in the save, left alone: " + string.Join(", ", novName));
            return labels;
        }

        /// <summary>
        /// Decodes UTF-8 and drops a leading byte order mark, so the first field of the first line
        /// still parses as a number.
        /// </summary>
        static string Text(byte[] d) { var t = Encoding.UTF8.GetString(d); return t.Length > 0 && t[0] == '\uFEFF' ? t.Substring(1) : t; }

        /// <summary>
        /// Writes one line per path: the path, a tab, comma-separated id=value label pairs, and a
        /// third tab column with the full settings only when the label list is non-empty and Full
        /// is not null. Returns an empty string when either entry is missing. Example: path A/B
        /// with label 7=1 and full settings 2=5,7=1 gives A/B, tab, 7=1, tab, 2=5,7=1.
        /// </summary>
        static string Make(Dictionary<string, byte[]> compdata) {
            byte[] obj, set;
            if (compdata == null || !compdata.TryGetValue("compobj", out obj) || obj == null || !compdata.TryGetValue("settings", out set) || set == null) return "";
            var labels = FromCompdata(Text(obj), Text(set));
            Func<List<(int, int)>, string> join = l => string.Join(",", l.Select(x => x.Item1 + "=" + x.Item2));
            return string.Join("\n", labels.Select(kv => kv.Key + "\t" + join(kv.Value) + (kv.Value.Count > 0 && labels.Full.TryGetValue(kv.Key, out var f) && f != null ? "\t" + join(f) : ""))) + "\n";
        }

        /// <summary>
        /// Text that Write made without a file, held until Commit writes it or Forget drops it;
        /// both reset it to empty.
        /// </summary>
        private static string pending = "";

        /// <summary>
        /// Any error while building the text yields an empty text rather than an exception. Without
        /// a file the text goes to pending; with a file it is written at once without a byte order
        /// mark, after the folder is created.
        /// </summary>
        public static void Write(Dictionary<string, byte[]> compdata, string file = null) {
            string text;
            try { text = Make(compdata); } catch (Exception) { text = ""; }
            if (file == null) { pending = text; return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }
        public static void Commit() {
            // Errors while writing are swallowed. An empty pending text still writes an empty
            // file, which Read then treats as no labels.
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, pending ?? "", new UTF8Encoding(false)); } catch (Exception) { }
            pending = "";
        }
        /// <summary>
        /// Clears the pending text and deletes the stored labels file, ignoring errors, so a later
        /// Sync finds no labels and changes nothing.
        /// </summary>
        public static void Forget() {
            pending = "";
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }

        /// <summary>
        /// Reads the format Make writes back into Labels. Returns null when the file is missing,
        /// holds no usable line, or can't be read. Pairs that are not two integers joined by = are
        /// skipped, and a line without a third column gets no Full entry.
        /// </summary>
        public static Labels Read(string file = null) {
            try {
                file = file ?? FilePath;
                if (!File.Exists(file)) return null;
                var labels = new Labels();
                Func<string, List<(int, int)>> parse = text =>
                {
                    var l = new List<(int, int)>();
                    foreach (var pair in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=');
                        int a, b;
                        if (kv.Length == 2 && int.TryParse(kv[0], out a) && int.TryParse(kv[1], out b)) l.Add((a, b));
                    }
                    return l;
                };
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    var f = line.Split('\t');
                    if (f.Length < 2 || f[0].Length == 0) continue;
                    // A repeated path keeps its last line.
                    labels[f[0]] = parse(f[1]);
                    if (f.Length > 2 && f[2].Length > 0) labels.Full[f[0]] = parse(f[2]);      // older files have no third column
                }
                return labels.Count > 0 ? labels : null;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds a key that ignores order by sorting the pairs by id and then by value, so two
        /// lists match as multisets, duplicates included. Example: 7=1,2=5 and 2=5,7=1 both give
        /// 2=5;7=1.
        /// </summary>
        static string Key(List<(int, int)> l) { return string.Join(";", l.OrderBy(x => x.Item1).ThenBy(x => x.Item2).Select(x => x.Item1 + "=" + x.Item2)); }

        /// <summary>
        /// One object whose label settings differ: its id, its path, the labels the save has and
        /// the labels it should get.
        /// </summary>
        public sealed class Change
        {
            public int Object; public string Path;
            public List<(int, int)> Was, Now;
            /// <summary>
            /// Shows each pair as setting name and value, falls back to #id for an unknown id, and
            /// shows - for an empty list.
            /// </summary>
            static string Show(List<(int, int)> l) { return l.Count == 0 ? "-" : string.Join(", ", l.Select(x => (Fce.Settings.TryGetValue(x.Item1, out var name) ? name : "#" + x.Item1) + " " + x.Item2)); }
            public override string ToString() { return Path + " (" + Object + "): " + Show(Was) + " -> " + Show(Now); }
        }

        /// <summary>
        /// Maps a path to its wanted label settings. Full maps a path to all of that object's
        /// settings in compdata order, or to null when some could not be converted. Both compare
        /// paths ordinally.
        /// </summary>
        internal sealed class Labels : Dictionary<string, List<(int, int)>>
        {
            public readonly Dictionary<string, List<(int, int)>> Full = new Dictionary<string, List<(int, int)>>(StringComparer.Ordinal);
            public Labels() : base(StringComparer.Ordinal) { }
        }

        /// <summary>
        /// Lists, in ascending object order, the save's own objects whose labels differ from
        /// today's wanted labels. An object is only considered when exactly one own object holds
        /// its path and that path is present in today; an object with no label rows compares as an
        /// empty list.
        /// </summary>
        public static List<Change> Plan(Fce fce, Dictionary<string, List<(int, int)>> today) {
            var own = SaveAddLeague.OwnObjects(fce);
            var paths = fce.Paths();
            // A path held by two own objects is left out, since the wanted labels could not be
            // told apart between them.
            var unique = new HashSet<string>(paths.Where(kv => own.Contains(kv.Key)).GroupBy(kv => kv.Value).Where(g => g.Count() == 1).Select(g => g.Key));
            var saved = new Dictionary<int, List<(int, int)>>();
            var generated = new Dictionary<int, List<(int, int)>>();
            // generated collects every setting of each object in row order; saved collects only
            // the label settings.
            foreach (var r in fce.Rows("SETTINGS"))
            {
                var obj = (int)Fce.L(r[0]);
                var id = (int)Fce.L(r[1]);
                List<(int, int)> all;
                if (!generated.TryGetValue(obj, out all)) generated[obj] = all = new List<(int, int)>();
                all.Add((id, (int)Fce.L(r[2])));
                if (!IsLabel(id)) continue;
                List<(int, int)> l;
                if (!saved.TryGetValue(obj, out l)) saved[obj] = l = new List<(int, int)>();
                l.Add((id, (int)Fce.L(r[2])));
            }
            var full = (today as Labels)?.Full;
            var changes = new List<Change>();
            foreach (var obj in own.OrderBy(i => i))
            {
                string path;
                if (!paths.TryGetValue(obj, out path) || !unique.Contains(path)) continue;
                List<(int, int)> today2;
                if (!today.TryGetValue(path, out today2)) continue;
                List<(int, int)> then;
                var was = saved.TryGetValue(obj, out then) ? then : new List<(int, int)>();
                var changed = Key(was) != Key(today2);

                List<(int, int)> stored;
                List<(int, int)> goods;
                // Even with equal labels, the object counts as changed when Full has the same
                // settings as the save but in another order, so Apply can lay the rows out in
                // compdata order. Example: save 7=1,2=5 against full 2=5,7=1 gives equal keys but
                // different sequences.
                if (!changed && today2.Count > 0 && full != null && full.TryGetValue(path, out goods) && goods != null && generated.TryGetValue(obj, out stored) && Key(stored) == Key(goods) && !stored.SequenceEqual(goods)) changed = true;
                if (changed) changes.Add(new Change { Object = obj, Path = path, Was = was, Now = today2 });
            }
            return changes;
        }

        /// <summary>
        /// These readers take the object id as a little-endian 16-bit value at bytes 1 and 2, the
        /// setting id at byte 3 and the value as a 32-bit integer from byte 4, and they treat a row
        /// as used when its last byte is not zero.
        /// </summary>
        static int IdOf(byte[] row) { return row[1] | row[2]<<8; }

        static bool Used(byte[] row) { return row[row.Length - 1] != 0; }

        static (int, int) SV(byte[] row) { return ((int)row[3], BitConverter.ToInt32(row, 4)); }

        /// <summary>
        /// Rewrites the SETTINGS rows of each changed object and keeps the table at its original
        /// row count. Each object's used rows are removed and a new block is put in their place.
        /// </summary>
        public static void Apply(Fce fce, List<Change> changes, Dictionary<string, List<(int, int)>> today = null) {
            var rows = new List<byte[]>(fce.T["SETTINGS"]);
            var before = rows.Count;
            var full = (today as Labels)?.Full;
            foreach (var c in changes)
            {
                var move = rows.Where(r => Used(r) && IdOf(r) == c.Object).ToList();
                // The object's non-label rows are kept as they are.
                var rest = move.Where(r => !IsLabel(r[3])).ToList();
                List<byte[]> labels = null;
                List<(int, int)> stored;
                if (full != null && full.TryGetValue(c.Path, out stored) && stored != null)
                {
                    // When the kept non-label rows and the wanted labels together match Full as
                    // multisets, the whole block is rebuilt from Full in its order. Otherwise the
                    // kept rows come first and the wanted labels follow them.
                    if (Key(rest.Select(SV).ToList()) == Key(stored.Where(x => !IsLabel(x.Item1)).ToList())
                     && Key(stored.Where(x => IsLabel(x.Item1)).ToList()) == Key(c.Now))
                        labels = stored.Select(x => fce.Pack("SETTINGS", new object[] { (long)c.Object, (long)x.Item1, (long)x.Item2, 255L })).ToList();
                }
                if (labels == null) labels = rest.Concat(c.Now.Select(x => fce.Pack("SETTINGS", new object[] { (long)c.Object, (long)x.Item1, (long)x.Item2, 255L }))).ToList();

                // The index of the first old row is taken before removal; rows ahead of it are not
                // removed, so it still marks where the block belonged.
                var at = rows.FindIndex(r => Used(r) && IdOf(r) == c.Object);
                rows.RemoveAll(r => Used(r) && IdOf(r) == c.Object);
                if (at >= 0) at = Math.Min(at, rows.Count);
                else
                {
                    // An object without rows goes before the first used row whose object id is
                    // higher and not 0xFFFF, or else after the last used row. Example: used rows
                    // of objects 10, 30 and 50 put object 40 at the row of 50.
                    var insteadOwn = -1; var insteadNext = -1; var lastUsed = -1;
                    for (var i = 0; i < rows.Count; i++) if (Used(rows[i]))
                    {
                        var id = IdOf(rows[i]); lastUsed = i;
                        if (id == c.Object) insteadOwn = i;
                        else if (id > c.Object && id != 0xFFFF && insteadNext < 0) insteadNext = i;
                    }
                    at = insteadOwn >= 0 ? insteadOwn + 1 : insteadNext >= 0 ? insteadNext : lastUsed + 1;
                }
                rows.InsertRange(at, labels);
            }
            // Growth may only use unused rows at the end. Rows past the original count are dropped
            // while unused; a used one there means the table is full, and the apply throws before
            // fce.T is assigned.
            if (rows.Count > before)
            {
                for (var i = rows.Count - 1; i >= before; i--)
                {
                    if (Used(rows[i])) throw new InvalidDataException("SETTINGS: no room for " + (rows.Count - before) + " more row(s) (limit " + before + ")");
                    rows.RemoveAt(i);
                }
            }
            while (rows.Count < before) rows.Add(fce.Empty("SETTINGS"));
            fce.T["SETTINGS"] = rows;
        }

        /// <summary>
        /// True when the names of the own objects listed in STAGEADVANCE form the same set as codes
        /// and their count equals codes.Count; an object missing from Objects counts as ?.
        /// </summary>
        internal static bool SameCompetitions(Fce fce, ICollection<string> codes)
        {
            var own = SaveAddLeague.OwnObjects(fce);
            var objs = fce.Objects();
            var mine = fce.Rows("STAGEADVANCE").Select(r => (int)Fce.L(r[0])).Where(own.Contains).Select(i => { (int, int, string, string) o; return objs.TryGetValue(i, out o) ? o.Item3 : "?"; }).ToList();
            return mine.Count == codes.Count && new HashSet<string>(mine).SetEquals(codes);
        }

        /// <summary>
        /// Returns the rebuilt save bytes, or null when codes are given and the save's competitions
        /// differ, or when no object needs a change; changes receives the planned list. The rebuilt
        /// save is read back and must show no further change, the same row count in every table,
        /// and the same used non-label SETTINGS rows, compared byte for byte as sorted Base64
        /// strings; otherwise InvalidDataException is thrown.
        /// </summary>
        internal static byte[] Bytes(byte[] data, Dictionary<string, List<(int, int)>> today, ICollection<string> codes, out List<Change> changes) {
            var save = new CareerSave(data);
            var fce = save.Fce();
            changes = new List<Change>();
            if (codes != null && !SameCompetitions(fce, codes)) return null;
            changes = Plan(fce, today);
            if (changes.Count == 0) return null;
            Apply(fce, changes, today);
            save.Sections["fcem"] = fce.Build();
            var built = save.Build(null);

            var check = new CareerSave(built).Fce();
            if (Plan(check, today).Count > 0) throw new InvalidDataException("read back: the labels still differ");
            // The original bytes are parsed again for the comparison, because Apply changed the
            // tables of the first fce.
            var mine = new CareerSave(data).Fce();
            foreach (var spec in Fce.Tables) if (mine.T[spec.Name].Count != check.T[spec.Name].Count) throw new InvalidDataException("read back: " + spec.Name + " has another length");
            Func<Fce, List<string>> outside = f => f.Used("SETTINGS").Select(i => f.T["SETTINGS"][i]).Where(r => !IsLabel(r[3])).Select(Convert.ToBase64String).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (!outside(mine).SequenceEqual(outside(check))) throw new InvalidDataException("read back: other settings changed");
            return built;
        }

        /// <summary>
        /// Names the distinct top-level path segments, at most six, followed by a count of the
        /// rest. Example: eight segments give six names and (+2).
        /// </summary>
        static string Where(List<Change> changes) {
            var paths = changes.Select(c => c.Path.Split('/')[0]).Distinct().ToList();
            return string.Join(", ", paths.Take(6)) + (paths.Count > 6 ? " (+" + (paths.Count - 6) + ")" : "");
        }

        /// <summary>
        /// Brings every career save in the saves folder in line with the stored labels and reports
        /// through report. A failure in one save is reported and the loop goes on; an error outside
        /// the loop ends the run with one info message.
        /// </summary>
        public static void Sync(Action<Level, string> report) {
            try
            {
                var want = Read();
                if (want == null || !Directory.Exists(SaveLimits.SavesFolder)) {
                    // The note about the missing labels file is only given when
                    // LegacyMergeLimits.IdsPath exists.
                    if (File.Exists(LegacyMergeLimits.IdsPath)) report(Level.Info, T.S("Labels in de stand van lopende carrières niet nagekeken: geen compdata_labels.txt", "Standings labels of running careers not checked: no compdata_labels.txt"));
                    return;
                }
                var done = 0; var good = 0;
                foreach (var path in SaveLimits.CareerFiles(SaveLimits.SavesFolder)) {
                    var name = Path.GetFileName(path); var title = name;
                    try
                    {
                        var data = File.ReadAllBytes(path);
                        var now = File.GetLastWriteTime(path);
                        title = new CareerSave(data).Title;
                        List<Change> changes;
                        // codes is null here, so every save is planned against the labels without
                        // a competition check.
                        var built = Bytes(data, want, null, out changes);
                        if (built == null) { good++; continue; }
                        done++;
                        Directory.CreateDirectory(SaveLimits.BackupFolder);
                        // The backup is made before the save is touched; File.Copy without
                        // overwrite throws if that name exists, which skips this save.
                        var backup = Path.Combine(SaveLimits.BackupFolder, name + "_labels_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                        File.Copy(path, backup, false);
                        // Older label backups of this save are deleted, so only the newest one is
                        // kept.
                        foreach (var old in Directory.GetFiles(SaveLimits.BackupFolder, name + "_labels_*").Where(f => !String.Equals(f, backup, StringComparison.OrdinalIgnoreCase)))
                            try { File.Delete(old); } catch (Exception) { }
                        // The new bytes go to a temporary file first and are then copied over the
                        // save, so a failed write of the new bytes leaves the save as it was.
                        var tmp = path + ".zendetia-tmp";
                        File.WriteAllBytes(tmp, built);
                        File.Copy(tmp, path, true);
                        File.Delete(tmp);
                        // The save's last-write time is set back to the value read earlier, and
                        // the old and new checksums are passed on to SaveLimits.
                        SaveLimits.KeepTime(path, now);
                        SaveLimits.FilledCrcChanged(name, new CareerSave(data).Crc, new CareerSave(built).Crc);
                        report(Level.Ok, T.S("Save \"" + title + "\": labels in de stand bijgewerkt naar die van je mods (" + Where(changes) + "). Het origineel staat in " + backup + ".", "Save \"" + title + "\": standings labels updated to those of your mods (" + Where(changes) + "). The original is in " + backup + "."));
                        // At most ten changes are listed per save.
                        foreach (var c in changes.Take(10)) report(Level.Ok, "  " + c);
                    }
                    catch (Exception ex) { report(Level.Info, T.S("Save \"" + title + "\": labels in de stand niet bijgewerkt (" + ex.Message + ")", "Save \"" + title + "\": standings labels not updated (" + ex.Message + ")")); }
                }
                if (done + good > 0) report(Level.Info, T.S("Labels in de stand van lopende carrières: " + done + " save(s) bijgewerkt, " + good + " al goed.", "Standings labels of running careers: " + done + " save(s) updated, " + good + " already right."));
            }
            catch (Exception ex) { report(Level.Info, T.S("Labels in de stand van de saves niet nagekeken: " + ex.Message, "Standings labels of the saves not checked: " + ex.Message)); }
        }

        /// <summary>
        /// Looks for the file itself first, then for a file whose name ends in _compdata_ plus the
        /// name, ignoring case; returns null when neither exists.
        /// </summary>
        static string Find(string dir, string file) {
            var p = Path.Combine(dir, file);
            if (File.Exists(p)) return p;
            return Directory.GetFiles(dir, "*" + file).FirstOrDefault(f => Path.GetFileName(f).EndsWith("_compdata_" + file, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks one save from the command line: args[1] is the save, the labels come from a
        /// compdata folder or a labels file, and --out writes the patched save. Returns 2 on wrong
        /// use or when compdata files are missing, and 0 otherwise.
        /// </summary>
        public static int Cli(string[] args, Action<string> log) {
            var save = args.Length > 1 ? args[1] : null;
            var d = Array.IndexOf(args, "--compdata");
            var f = Array.IndexOf(args, "--labels");
            var o = Array.IndexOf(args, "--out");
            if (save == null || !File.Exists(save) || d < 0 && f < 0 || (d >= 0 ? d : f) + 1 >= args.Length) { log("--save-labels <save> (--compdata <folder> | --labels <compdata_labels.txt>) [--out file]"); return 2; }

            Dictionary<string, List<(int, int)>> today;
            List<string> competitions = null;
            if (d >= 0)
            {
                var folder = args[d + 1];
                var compobj = Find(folder, "compobj.txt");
                var settings = Find(folder, "settings.txt");
                var compids = Find(folder, "compids.txt");
                if (compobj == null || settings == null) { log("no compobj.txt or settings.txt in " + folder); return 2; }
                // With compids.txt present, the first field of each of its lines is mapped through
                // the compobj ids to competition names, and Bytes then leaves the save alone
                // unless its own competitions are exactly these.
                if (compids != null)
                {
                    var code = new Dictionary<string, string>();
                    foreach (var l in Text(File.ReadAllBytes(compobj)).Split('\n'))
                    {
                        var t = l.Split(',');
                        if (t.Length >= 5) code[t[0].Trim()] = t[2].Trim();
                    }                                                      // `object -> competition_name`
                    competitions = Text(File.ReadAllBytes(compids)).Split('\n').Select(l => l.Split(',')[0].Trim()).Where(code.ContainsKey).Select(l => code[l]).ToList();
                }
                var lost = new List<string>();
                today = FromCompdata(Text(File.ReadAllBytes(compobj)), Text(File.ReadAllBytes(settings)), lost);
                foreach (var n in lost) log("  " + n);
                log(string.Format("today: {0} objects, {1} label settings ({2}, {3})", today.Count, today.Sum(x => x.Value.Count), Path.GetFileName(compobj), Path.GetFileName(settings)));
                var write = Array.IndexOf(args, "--write-labels");
                // --write-labels writes the labels file from the same compdata and reads it back;
                // the read-back labels replace today, so the rest of the run goes through the file
                // format.
                if (write >= 0 && write + 1 < args.Length)
                {
                    Write(new Dictionary<string, byte[]> { { "compobj", File.ReadAllBytes(compobj) }, { "settings", File.ReadAllBytes(settings) } }, args[write + 1]);
                    var back = Read(args[write + 1]) ?? new Labels();
                    // Compares the label lists in order, path by path; Full is not compared.
                    var same = back.Count == today.Count && today.All(kv => { List<(int, int)> l; return back.TryGetValue(kv.Key, out l) && l.SequenceEqual(kv.Value); });
                    log("written " + args[write + 1] + ", read back: " + (same ? "the same" : "DIFFERENT"));
                    today = back;
                }
            }
            else
            {
                today = Read(args[f + 1]) ?? throw new InvalidDataException("no labels in " + args[f + 1]);
            }
            var original = File.ReadAllBytes(save);
            List<Change> changes;
            var result = Bytes(original, today, competitions, out changes);
            // SameCompetitions is called again only to choose the message, since Bytes returns
            // null both for other competitions and for no change.
            log(Path.GetFileName(save) + " \"" + new CareerSave(original).Title + "\": " + (competitions != null && !SameCompetitions(new CareerSave(original).Fce(), competitions) ? "other competitions than today's, left alone" : changes.Count + " object(s) with other labels"));
            foreach (var c in changes) log("  " + c);
            if (result != null && o >= 0 && o + 1 < args.Length)
            {
                File.WriteAllBytes(args[o + 1], result);
                // The written save is planned again; null means no object differs from today's
                // labels any more.
                var again = Bytes(File.ReadAllBytes(args[o + 1]), today, competitions, out changes);
                log("written " + args[o + 1] + (again == null ? ", read back: the same labels as today's" : ", read back: still " + changes.Count + " different"));
            }
            return 0;
        }
    }
}
