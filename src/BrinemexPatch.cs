/*
 * Applies tab-separated patch rows to the competition data files and to the language databases of
 * a mod set, reporting problems as log lines instead of stopping. Apply is the entry point. It
 * reads the allowed compdata files and compobj.txt through the get and game callbacks.
 * ApplyCompdata maps competition paths to ids with CompobjPaths and places rows with InsertAt, and
 * only changed files go back through set. Loc patches are then grouped per language database, run
 * in parallel through ApplyLocCached and ApplyLoc, and logged afterwards in a fixed order.
 * Warnings travel as strings starting with '!', and SelfTest drives the same functions on built-in
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>brinemex_patch/: eigen regels in de mods van de gebruiker.
    /// compdata/: regels in de compdata, met competities als paden uit compobj.txt in plaats van id's.
    /// loc/: teksten in de taaldatabases.
    /// Wat niet past wordt gemeld en overgeslagen.</summary>
    static class BrinemexPatch
    {
        /// <summary>
        /// Folder prefixes inside a mod, with forward slashes. IsPatch compares names against them
        /// without regard to case, so the names passed in must use '/' as well.
        /// </summary>
        public const string Root = "brinemex_patch/";
        public const string DbFolder = Root + "db/";
        public const string EaUpdateFolder = Root + "ea_update/";
        public const string CompdataFolder = Root + "compdata/";
        public const string LocFolder = Root + "loc/";

        public static bool IsCompdata(string name) { return IsPatch(name, CompdataFolder); }
        public static bool IsLoc(string name) { return IsPatch(name, LocFolder); }
        public static bool IsAny(string name) { return IsCompdata(name) || IsLoc(name); }
        /// <summary>
        /// A patch needs both the folder prefix and a .tsv ending, and a null name is no patch.
        /// Files in subfolders match too, which LocLanguage relies on.
        /// </summary>
        static bool IsPatch(string name, string folder)
        {
            return name != null && name.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>De taal van een loc-patch: de submap na loc/, anders null.</summary>
        public static string LocLanguage(string name)
        {
            // The caller must pass a name that starts with LocFolder. Example:
            // "brinemex_patch/loc/dut_nl/x.tsv" leaves "dut_nl/x.tsv", and the slash gives "dut_nl".
            // "brinemex_patch/loc/x.tsv" has no slash and gives null, so Apply uses that file for every
            // language.
            var rest = name.Substring(LocFolder.Length);
            var slash = rest.IndexOf('/');
            return slash > 0 ? rest.Substring(0, slash).ToLowerInvariant() : null;
        }

        /// <summary>De toegestane bestanden in de compdata en hun aantal kolommen.</summary>
        public static readonly Dictionary<string, int> Files = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {"settings", 3}, {"advancement", 4}, {"tasks", 7},
        };

        static string[] SplitLines(string text)
        {
            // CRLF is turned into LF before splitting, so no line carries '\r'. A text ending in a
            // newline gives a final empty element, which ApplyCompdata drops.
            return text.Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>De datarijen van een tsv: regelnummer, kolommen; lege regels en regels die met #
        /// beginnen niet.</summary>
        static IEnumerable<(int, string[])> Rows(string text)
        {
            // n counts every physical line, comments and blanks included, so the numbers in
            // warnings match the lines the user sees in the tsv.
            int n = 0;
            foreach (var line in SplitLines(text))
            {
                n++;
                var row = line.TrimEnd('\r');
                if (row.Trim().Length == 0 || row.TrimStart().StartsWith("#")) continue;
                // Each cell is trimmed, so spaces around the tabs are ignored. Empty cells stay as
                // empty strings.
                yield return (n, row.Split('\t').Select(x => x.Trim()).ToArray());
            }
        }

        static bool IsNumber(string s)
        {
            long n;
            // Accepts an optional sign and surrounding whitespace under the invariant culture. It
            // is used to tell numeric ids from paths.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>Het pad van elk kaartje in compobj.txt: de naam van een ronde of een groep eraan
        /// vast, tot de competitie toe. null als een pad twee keer voorkomt.</summary>
        public static Dictionary<string, string> CompobjPaths(string compobj)
        {
            // Rows are keyed by the id text. The header and short lines fail the first-character
            // digit test. When an id repeats, its last row wins.
            var rows = new Dictionary<string, string[]>();
            foreach (var line in SplitLines(compobj))
            {
                var c = line.Split(',');
                if (c.Length < 5 || c[0].Length == 0 || !char.IsDigit(c[0][0])) continue; // geen kop
                rows[c[0]] = c; // id,entity_type,code,name_code,parent_id
            }
            var memo = new Dictionary<string, string>();
            // pathOf is declared before it is assigned so the lambda can call itself. memo keeps
            // each id's path, so a shared parent is built only once.
            Func<string, int, string> pathOf = null;
            pathOf = (id, depth) =>
            {
                string p;
                if (memo.TryGetValue(id, out p)) return p;
                var c = rows[id];
                p = c[2].Trim(); // code: NATION, C10, S1, G1...
                // Only rounds (type 4) and groups (type 5) prepend their parent's path, so a
                // competition (type 3) ends the chain with its own code. The self-parent check and
                // the depth limit of 8 stop loops in bad data. Example: 12 (G1, parent 11) leads
                // to 11 (S1, parent 10), then to 10 (C10, type 3), which gives "C10/S1/G1".
                if ((c[1] == "4" || c[1] == "5") && rows.ContainsKey(c[4]) && c[4] != id && depth < 8)
                    p = pathOf(c[4], depth + 1) + "/" + p;
                memo[id] = p;
                return p;
            };
            var paths = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in rows.Keys)
            {
                var et = rows[id][1];
                if (et != "3" && et != "4" && et != "5") continue;
                var p = pathOf(id, 0);
                // A path met a second time is set to null and stays null on any later hit, so
                // ApplyCompdata reports it as ambiguous instead of picking one id. Example: ids 32
                // and 33 both give "C30/S1/G1". Keys are compared ordinally, so case matters.
                paths[p] = paths.ContainsKey(p) ? null : id; // twee keer: onduidelijk, overslaan
            }
            return paths;
        }

        /// <summary>De nieuwe inhoud van elk bestand in compdata/ dat door de patches verandert,
        /// plus wat er is gedaan. Niet pas-bare regels worden overgeslagen en gemeld, de rest gaat
        /// door; bestanden die niet veranderen zitten niet in de uitkomst.</summary>
        public static Dictionary<string, string> ApplyCompdata(string compobj, Dictionary<string, string> files,
            IList<(string, string)> patches, List<string> log)
        {
            // texts holds, per file, the lines, the newline string and whether the text ended in a
            // newline. stats holds the added, removed and already-present counts. Both fill
            // lazily, only for files a valid row touches. All patches edit the same lists in
            // order, so a later patch sees what an earlier one added or removed.
            var paths = CompobjPaths(compobj);
            var texts = new Dictionary<string, (List<string>, string, bool)>(StringComparer.OrdinalIgnoreCase);
            var stats = new Dictionary<string, (int, int, int)>(StringComparer.OrdinalIgnoreCase);
            foreach (var patch in patches)
            {
                string file = patch.Item1;
                foreach (var pr in Rows(patch.Item2))
                {
                    int row = pr.Item1;
                    var c = pr.Item2;
                    // The file named in messages is the first element of the patch pair, which
                    // Apply fills with the owning mod's name.
                    string where = string.Format("{0}, regel {1}", file, row);
                    if (c.Length < 3 || (c[0] != "+" && c[0] != "-"))
                    { log.Add("!  " + where + ": verwacht '+' of '-', het bestand en de kolommen van het bestand"); continue; }
                    bool add = c[0] == "+";
                    var name = c[1].ToLowerInvariant();
                    // Example: "Settings.txt" becomes "settings", matching the keys of Files.
                    if (name.EndsWith(".txt")) name = name.Substring(0, name.Length - 4);
                    int refs;
                    if (!Files.TryGetValue(name, out refs))
                    { log.Add("!  " + where + ": bestand '" + c[1] + "' wordt (nog) niet ondersteund; wel: " + string.Join(", ", Files.Keys)); continue; }
                    string text;
                    if (!files.TryGetValue(name, out text))
                    { log.Add("!  " + where + ": " + name + ".txt zit niet in de mods eronder"); continue; }
                    // row2 holds the data columns only. A '+' row must have exactly the file's
                    // column count. A '-' row may be shorter, and then matches lines by prefix,
                    // but it may never be longer.
                    var row2 = c.Skip(2).ToArray();
                    if (add && row2.Length != refs)
                    { log.Add(string.Format("!  {0}: een '+'-regel voor {1} heeft {2} kolommen, deze {3}", where, name, refs, row2.Length)); continue; }
                    if (row2.Length > refs)
                    { log.Add(string.Format("!  {0}: {1} heeft {2} kolommen, deze regel {3}", where, name, refs, row2.Length)); continue; }
                    if (add && row2.Contains("*")) { log.Add("!  " + where + ": '*' alleen bij '-'"); continue; }
                    // De kolommen met een pad krijgen het id uit compobj.txt; '*' blijft staan, een getal
                    // ook, met een waarschuwing.
                    string bad = null;
                    // Distinct keeps a column listed twice from being translated twice, which
                    // would turn the new id into a false id warning. Columns beyond a short '-'
                    // row and '*' cells are left as they are.
                    foreach (var i in LegacyMerge.RefCols(name, row2).Distinct())
                    {
                        if (i >= row2.Length || row2[i] == "*") continue;
                        if (IsNumber(row2[i])) { log.Add(string.Format("!  {0}: kolom {1} is een id ({2}), geen pad; ids verschillen per set", where, i + 1, row2[i])); continue; }
                        string p;
                        // An unknown or ambiguous path rejects the whole row, and break stops at
                        // the first bad column.
                        if (!paths.TryGetValue(row2[i], out p)) { bad = row2[i] + " staat niet in compobj.txt"; break; }
                        if (p == null) { bad = row2[i] + " staat meer dan eens in compobj.txt"; break; }
                        row2[i] = p;
                    }
                    if (bad != null) { log.Add("!  " + where + ": " + bad); continue; }
                    // After translation the first column must be numeric, because InsertAt parses
                    // it with long.Parse.
                    if (!IsNumber(row2[0])) { log.Add("!  " + where + ": de eerste kolom moet een competitie zijn"); continue; }
                    (List<string>, string, bool) t;
                    if (!texts.TryGetValue(name, out t))
                    {
                        // The empty piece left by a trailing newline is dropped so the later join
                        // adds no blank line. The newline style is CRLF if any CRLF occurs, else
                        // LF. Example: "a\r\nb\r\n" gives lines a and b, CRLF and trailing true,
                        // and is rebuilt exactly.
                        bool trailing = text.EndsWith("\n");
                        var lines = SplitLines(text).ToList();
                        if (trailing && lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
                        texts[name] = t = (lines, text.Contains("\r\n") ? "\r\n" : "\n", trailing);
                    }
                    (int, int, int) s;
                    // For a file's first row, TryGetValue leaves s at (0,0,0).
                    stats.TryGetValue(name, out s);
                    if (add)
                    {
                        var line = string.Join(",", row2);
                        // The duplicate test compares whole joined lines exactly. Running the same
                        // patch again therefore adds nothing and counts the row as already
                        // present.
                        if (t.Item1.Contains(line)) s = (s.Item1, s.Item2, s.Item3 + 1); // er stond al
                        else
                        {
                            t.Item1.Insert(InsertAt(t.Item1, row2[0]), line);
                            s = (s.Item1 + 1, s.Item2, s.Item3);
                        }
                    }
                    else
                    {
                        int before = t.Item1.Count;
                        // Every matching line goes, not just the first. Fields are trimmed and '*'
                        // matches anything. Lines with fewer fields than the pattern never match,
                        // and extra fields are ignored. Example: the pattern 12,num_games removes
                        // 12,num_games,2 but leaves 22,num_games,1.
                        t.Item1.RemoveAll(l =>
                        {
                            var f = l.Split(',');
                            if (f.Length < row2.Length) return false;
                            for (int i = 0; i < row2.Length; i++)
                                if (row2[i] != "*" && f[i].Trim() != row2[i]) return false;
                            return true;
                        });
                        // A '-' row that removes nothing is warned about, and it adds zero to the
                        // removed count.
                        if (t.Item1.Count == before)
                            log.Add("!  " + where + ": niets te verwijderen in " + name);
                        s = (s.Item1, s.Item2 + (before - t.Item1.Count), s.Item3);
                    }
                    stats[name] = s;
                }
            }
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in texts)
            {
                var s = stats[kv.Key];
                log.Add(string.Format("  {0}: {1} regels erbij, {2} weg", kv.Key, s.Item1, s.Item2)
                    + (s.Item3 > 0 ? string.Format(", {0} stonden er al", s.Item3) : ""));
                // Files where every row was already present are logged but left out of the result,
                // so the caller writes nothing for them.
                if (s.Item1 + s.Item2 > 0)
                    result[kv.Key] = string.Join(kv.Value.Item2, kv.Value.Item1) + (kv.Value.Item3 ? kv.Value.Item2 : "");
            }
            return result;
        }

        /// <summary>Waar een nieuwe regel komt: achter de regels van dezelfde groep, anders op de plek
        /// in de volgorde van de id's.</summary>
        static int InsertAt(List<string> lines, string id)
        {
            // The first choice is after the last line whose first field equals id as text, which
            // keeps a group's rows together. Example: a new settings row for 12 goes after
            // 12,info_label_slot_releg,17.
            int last = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                int comma = lines[i].IndexOf(',');
                if (comma > 0 && lines[i].Substring(0, comma) == id) last = i;
            }
            if (last >= 0) return last + 1;
            long n = long.Parse(id, CultureInfo.InvariantCulture);
            for (int i = 0; i < lines.Count; i++)
            {
                int comma = lines[i].IndexOf(',');
                long v;
                if (comma > 0 && long.TryParse(lines[i].Substring(0, comma), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out v) && v > n) return i;
            }
            return lines.Count;
        }

        /// <summary>De CRC-32 voor de hashid: reflectie, poly 0xEDB88320, elke byte in hoofdletters
        /// (&amp; 0xDF), aan het eind xor 0x80000000.</summary>
        static uint[] MakeCrc()
        {
            // Builds the 256-entry lookup table for the reflected polynomial, one entry per byte
            // value with eight shift steps each.
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : (c >> 1);
                table[i] = c;
            }
            return table;
        }
        /// <summary>
        /// Built once when the class is initialized and only read afterwards, so the parallel loc
        /// jobs share it.
        /// </summary>
        static readonly uint[] Crc = MakeCrc();
        public static int LanguageHash(string key)
        {
            // Starts at 0 rather than all ones and has no final inversion; the only final step is
            // the top-bit xor. Each UTF-8 byte has bit 0x20 cleared first, so ASCII letters hash
            // the same in either case. The unchecked cast keeps the 32-bit pattern as a signed
            // int.
            uint crc = 0;
            foreach (var b in Encoding.UTF8.GetBytes(key))
                crc = (crc >> 8) ^ Crc[((b & 0xDF) ^ (int)crc) & 0xFF];
            return unchecked((int)(crc ^ 0x80000000));
        }

        /// <summary>De database met de teksten erin en aangepast, null als er niets veranderde.
        /// De layout van LanguageStrings komt uit metaXml. Een nieuwe regel komt in de laatste tabel,
        /// of als die vol is (65535 regels) in de eerste tabel die dat niet is.</summary>
        public static byte[] ApplyLoc(byte[] db, string metaXml, IList<(string, string)> patches, List<string> log)
        {
            // A database that LegacyMerge.IsPlainDb rejects goes through LegacyMerge.Aes with
            // false before parsing. The built result goes back through it with true at the end, so
            // the caller gets bytes in the same form it passed in.
            bool legacy = !LegacyMerge.IsPlainDb(db);
            var ea = EaDb.Parse(legacy ? LegacyMerge.Aes(db, false) : db);
            var meta = EaMeta.Parse(metaXml);
            var loc = new List<EaRows>();
            // LanguageStrings tables are taken from the meta in ordinal name order, and only if
            // the database holds a table with the same short name. This order decides which table
            // a lookup checks first and which table counts as the last one for new rows.
            foreach (var kv in meta.Where(kv => kv.Key.StartsWith("LanguageStrings", StringComparison.Ordinal))
                                     .OrderBy(kv => kv.Key, StringComparer.Ordinal))
                if (ea.Tables.Any(t => t.Short == kv.Value.Short))
                    loc.Add(new EaRows(ea.Table(kv.Value.Short), kv.Value));
            // Apply catches this throw through ApplyLocCached and reports it as the job's error.
            if (loc.Count == 0) throw new InvalidDataException("geen LanguageStrings in de database");
            // ook de andere tabellen met dezelfde layout als de eerste, met de velden van die eerste
            var first = loc[0];
            // Tables the meta does not list as LanguageStrings, but whose layout
            // LegacyMerge.SameLayout matches with the first one, are added too. They reuse the
            // first table's field order and fields, so their rows can be searched and edited.
            foreach (var t in ea.Tables)
                if (!loc.Any(x => x.T == t) && LegacyMerge.SameLayout(t, first.T))
                {
                    var fm = meta.First(kv => kv.Value.Short == first.T.Short).Value;
                    loc.Add(new EaRows(t, new EaMetaTable { Short = t.Short, FieldOrder = fm.FieldOrder, Fields = fm.Fields }));
                }

            int changed = 0, added = 0, removed = 0, had = 0;
            foreach (var patch in patches)
                foreach (var pr in Rows(patch.Item2))
                {
                    int row = pr.Item1;
                    var c = pr.Item2;
                    string where = string.Format("{0}, regel {1}", patch.Item1, row);
                    if (c.Length < 2 || (c[0] != "+" && c[0] != "-"))
                    { log.Add("!  " + where + ": verwacht '+' of '-', sleutel (tekst)"); continue; }
                    string key = c[1];
                    // Finds the first row with this stringid across the tables in loc order. A key
                    // present in several tables has only that first row changed or removed.
                    var found = loc.Select(t => new { t, r = t.Rows.FirstOrDefault(r => (r["stringid"] as string) == key) })
                                   .FirstOrDefault(x => x.r != null);
                    if (c[0] == "-")
                    {
                        if (found == null) log.Add("!  " + where + ": " + key + " staat er niet in");
                        else { found.t.Rows.Remove(found.r); removed++; }
                        continue;
                    }
                    if (c.Length < 3) { log.Add("!  " + where + ": bij '+' hoort een tekst"); continue; }
                    string text = c[2];
                    if (found != null)
                    {
                        // Applying the same text again counts as had and leaves changed at zero,
                        // so an unchanged database returns null.
                        if (found.r["sourcetext"] as string == text) had++; // zo stond het er al
                        else { found.r["sourcetext"] = text; changed++; }
                        continue;
                    }
                    // New rows go to the last table. When it holds 65535 rows or more, the first
                    // table with room takes them. If no table has room, the last table is used
                    // anyway.
                    var host = loc.Last();
                    if (host.Rows.Count >= 65535)
                        host = loc.FirstOrDefault(t => t.Rows.Count < 65535) ?? host;
                    if (host.Rows.Count == 0) { log.Add("!  " + where + ": geen tabel om " + key + " in te zetten"); continue; }
                    // The new row copies every field of the host's first row and then overwrites
                    // the three that identify the string, so an empty table cannot host one.
                    // hashid is converted to the runtime type of the existing hashid value.
                    var nr = new Dictionary<string, object>(host.Rows[0]);
                    nr["stringid"] = key;
                    nr["sourcetext"] = text;
                    nr["hashid"] = Convert.ChangeType(LanguageHash(key), host.Rows[0]["hashid"].GetType(), CultureInfo.InvariantCulture);
                    host.Rows.Add(nr);
                    added++;
                }
            log.Add(string.Format("  teksten: {0} gewijzigd, {1} erbij, {2} weg", changed, added, removed)
                + (had > 0 ? string.Format(", {0} al zo", had) : ""));
            // null tells the caller not to write. Otherwise every EaRows, changed or not, is saved
            // back before ea.Build.
            if (changed + added + removed == 0) return null;
            foreach (var t in loc) t.Save();
            var plain = ea.Build();
            return legacy ? LegacyMerge.Aes(plain, true) : plain;
        }

        /// <summary>
        /// patches are (owner, file name, content) triples. get reads a file from the mods and set
        /// writes one back. game reads from the base game and serves only as a fallback for
        /// compobj.txt and metadata. Problems from reading and applying are reported through log.
        /// </summary>
        public static void Apply(IList<(string, string, string)> patches,
            Func<string, byte[]> get, Action<string, byte[]> set, Func<string, byte[]> game,
            IEnumerable<string> languageDbs, Action<string> log)
        {
            // Base path of the compdata folder. File names are appended to it for get, game and
            // set.
            const string comp = "dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/";
            // eerst de compdata
            var compAll = patches.Where(p => IsCompdata(p.Item2)).Select(p => (p.Item1, p.Item3)).ToList();
            // The whole compdata step is skipped when LegacyMerge.CompdataPatched is set.
            if (compAll.Count > 0 && !LegacyMerge.CompdataPatched)
            {
                // owners lists each contributing mod once, for the messages below.
                var owners = string.Join(", ", compAll.Select(p => p.Item1).Distinct());
                try
                {
                    var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Only the names in Files are read. Missing ones are left out of files, and
                    // ApplyCompdata then warns for each row that needs them.
                    foreach (var name in Files.Keys)
                    {
                        var b = get(comp + name + ".txt");
                        if (b != null) files[name] = Encoding.UTF8.GetString(b);
                    }
                    // compobj.txt is taken from the mods first, and from the game only if the mods
                    // lack it.
                    var own = get(comp + "compobj.txt") ?? game(comp + "compobj.txt");
                    // Without any editable file or without a compobj, nothing is applied and a
                    // single warning names the owners.
                    if (files.Count == 0 || own == null)
                        log(T.S("Let op: geen compdata in de mods, eigen compdata-regels niet toegepast (" + owners + "). Zet BRINEMEX27-data eronder.",
                                "Warning: no compdata in the mods, own compdata rows not applied (" + owners + "). Put BRINEMEX27-data below it."));
                    else
                    {
                        var notes = new List<string>();
                        var changed = ApplyCompdata(Encoding.UTF8.GetString(own), files, compAll, notes);
                        foreach (var kv in changed) set(comp + kv.Key + ".txt", Encoding.UTF8.GetBytes(kv.Value));
                        log(T.S("Compdata: eigen regels toegepast (" + owners + ")", "Compdata: own rows applied (" + owners + ")"));
                        // Notes starting with '!' are warnings; the '!' is replaced by a warning
                        // label and the rest of the text is kept.
                        foreach (var n in notes) log(n.StartsWith("!") ? T.S("Let op:", "Warning:") + n.Substring(1) : n);
                    }
                }
                catch (Exception ex)
                {
                    log(T.S("Let op: eigen compdata-regels niet toegepast (" + owners + "): " + ex.Message,
                            "Warning: own compdata rows not applied (" + owners + "): " + ex.Message));
                }
            }
            // dan de teksten, per taal
            var loc = patches.Where(p => IsLoc(p.Item2)).ToList();
            if (loc.Count == 0) return;
            // per taaldatabase: de tsv's zonder submap en die in de submap van die taal
            var jobs = new List<LocJob>();
            // Jobs are built one database at a time on the calling thread, so all get calls happen
            // here and all set calls happen later. Only ApplyLocCached runs in parallel.
            foreach (var path in languageDbs)
            {
                // The language is the database file name without extension, lowercased. It is
                // compared with the lowercased subfolder that LocLanguage returns.
                var lang = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                var mine = loc.Where(p => LocLanguage(p.Item2) == null || LocLanguage(p.Item2) == lang)
                              .Select(p => (p.Item1, p.Item3)).ToList();
                // A database that no patch applies to is skipped and never read.
                if (mine.Count == 0) continue;
                var j = new LocJob { Path = path, Lang = lang, Mine = mine, Names = string.Join(", ", mine.Select(p => p.Item1).Distinct()) };
                try
                {
                    j.Db = get(path);
                    var mp = LegacyMerge.MetaPathOf(path);
                    var me = get(mp) ?? game(mp);
                    // A missing database or metadata file drops the language without a log line,
                    // because continue skips jobs.Add.
                    if (j.Db == null || me == null) continue;
                    j.Meta = Encoding.UTF8.GetString(me);
                }
                catch (Exception e) { j.Error = e; }
                jobs.Add(j);
            }
            // de talen tegelijk, zo veel als BuildCache.Parallel toestaat
            System.Threading.Tasks.Parallel.ForEach(jobs.Where(j => j.Error == null),
                new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = BuildCache.Parallel },
                j =>
                {
                    try { j.Done = ApplyLocCached(j.Path, j.Db, j.Meta, j.Mine, j.Lines, out j.Cached); }
                    catch (Exception e) { j.Error = e; }
                });
            // De uitkomsten pas daarna, achter elkaar terug in `jobs` volgorde, zodat
            // het logboek niet van thread-volgorde afhangt.
            foreach (var j in jobs)
            {
                if (j.Error != null) { log(T.S("Let op: eigen teksten niet toegepast in " + j.Lang + " (" + j.Names + "): " + j.Error.Message, "Warning: own strings not applied in " + j.Lang + " (" + j.Names + "): " + j.Error.Message)); continue; }
                // Done is null when nothing changed, so the database is not rewritten.
                if (j.Done != null) set(j.Path, j.Done);
                var cached = j.Cached ? T.S(", niets veranderd: van de vorige keer", ", nothing changed: from last time") : "";
                log(T.S("Teksten " + j.Lang + ": eigen teksten toegepast (" + j.Names + ")" + cached, "Strings " + j.Lang + ": own strings applied (" + j.Names + ")" + cached));
                foreach (var n in j.Lines) log(n.StartsWith("!") ? T.S("Let op:", "Warning:") + n.Substring(1) : n);
            }
        }

        /// <summary>ApplyLoc voor een taaldatabase, via de cache: dezelfde database met dezelfde
        /// patches geeft de uitkomst van de vorige keer terug.</summary>
        static byte[] ApplyLocCached(string dbPath, byte[] db, string metaXml, IList<(string, string)> mine, List<string> lines, out bool cached)
        {
            // in de sleutel: de database, de layout en elke patch met zijn inhoud
            var key = new BuildCache.KeyBuilder("loc", dbPath).Add(db).Add(metaXml);
            // Owner names and contents are added in patch order. Reordering, renaming or editing
            // any patch gives a new key, and so does any change to the database bytes or the meta
            // text.
            foreach (var p in mine) { key.Add(p.Item1); key.Add(p.Item2); }
            var k = key.Done();
            var hit = BuildCache.Get("loc", dbPath, k);
            // A hit replays the stored notes, so the log reads like a fresh run apart from the
            // cached remark.
            if (hit != null)
            {
                cached = true;
                lines.AddRange(hit.Lines);
                // An empty stored array stands for the null that ApplyLoc returned when nothing
                // changed.
                return hit.Data.Length > 0 ? hit.Data : null;
            }
            cached = false;
            // Notes go into a separate list so exactly these lines are stored with the entry. If
            // ApplyLoc throws, the exception reaches the caller and nothing is cached.
            var n = new List<string>();
            var data = ApplyLoc(db, metaXml, mine, n);
            lines.AddRange(n);
            BuildCache.Put("loc", dbPath, k, new BuildCache.Entry { Data = data ?? new byte[0], Lines = n });
            return data;
        }

        /// <summary>Losse proeven op een nagebouwde compdata en de teksten, te draaien zonder het
        /// spel.</summary>
        public static int SelfTest(Action<string> say)
        {
            // ck prints each check as "ok" or "FOUT" and counts the failures. The method returns 1
            // if any check failed, else 0.
            int bad = 0;
            Action<bool, string> ck = (ok, what) => { say((ok ? "ok    " : "FOUT  ") + what); if (!ok) bad++; };
            // drie competities; onder C30 hebben twee groepen hetzelfde pad
            const string compobj =
                "id,type,code,name,parent\n" +
                "3,2,NATION,N,0\n" +
                "10,3,C10,TrophyName_10,3\n" +
                "11,4,S1,Stage,10\n" +
                "12,5,G1, ,11\n" +
                "20,3,C20,TrophyName_20,3\n" +
                "21,4,S1,Stage,20\n" +
                "22,5,G1, ,21\n" +
                "23,4,S2,Stage,20\n" +
                "24,5,G1, ,23\n" +
                "25,5,G2, ,23\n" +
                "30,3,C30,TrophyName_30,3\n" +
                "31,4,S1,Stage,30\n" +
                "32,5,G1, ,31\n" +
                "33,5,G1, ,31\n";
            // Of the fixtures, only settings has a header line. It shows that InsertAt passes over
            // the header and that removals never match it.
            const string settings =
                "id,field,value\n" +
                "10,asset_id,10\n" +
                "12,num_games,2\n" +
                "12,info_slot_champ,1\n" +
                "12,info_label_slot_releg,17\n" +
                "22,num_games,1\n";
            const string advancement =
                "12,1,22,1\n" +
                "12,2,22,2\n" +
                "22,1,24,1\n";
            const string tasks =
                "10,start,FillFromLeague,12,10,0,0\n" +
                "20,end,UpdateTable,10,24,1,4\n" +
                "20,end,UpdateTable,10,25,2,5\n";
            // orig builds a new dictionary on each call, so every case starts from the same files.
            Func<Dictionary<string, string>> orig = () => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"settings", settings}, {"advancement", advancement}, {"tasks", tasks},
            };
            // L splits on '\n' only. On LF output this gives the lines plus a final empty element
            // for the trailing newline.
            Func<string, List<string>> L = text => text.Split('\n').ToList();

            // de paden uit compobj.txt: dezelfde ronde- en groepsnaam onder twee competities onderscheiden
            var paths = CompobjPaths(compobj);
            string p;
            ck(paths.TryGetValue("C10/S1/G1", out p) && p == "12", "pad C10/S1/G1 -> 12");
            ck(paths.TryGetValue("C20/S1/G1", out p) && p == "22", "pad C20/S1/G1 -> 22 (dezelfde S1 en G1 onder een andere competitie)");
            ck(paths.TryGetValue("C20", out p) && p == "20", "pad van een competitie: C20 -> 20");
            // C30/S1/G1 is produced by both 32 and 33, so its value is null.
            ck(paths.TryGetValue("C30/S1/G1", out p) && p == null, "een pad dat twee keer voorkomt is onbruikbaar");

            // settings: regels erbij en weg
            const string patch = "# label\n" +
                "+\tsettings\tC10/S1/G1\tinfo_label_slot_releg_group\t5\n" +
                "+\tsettings\tC10/S1/G1\tinfo_label_slot_releg_group\t6\n" +
                "+\tsettings\tC10/S1/G1\tinfo_label_slot_releg_group\t5\n" +
                "-\tsettings\tC10/S1/G1\tinfo_label_slot_releg\t17\n";
            var log = new List<string>();
            // Trace: each '+' row becomes 12,info_label_slot_releg_group,5 or ,6 and goes after
            // the last line starting with 12. The third row equals the first and is counted as
            // already present. The '-' row removes 12,info_label_slot_releg,17.
            var outFiles = ApplyCompdata(compobj, orig(), new[] { ("test", patch) }, log);
            var s = L(outFiles["settings"]);
            ck(s.Contains("12,info_label_slot_releg_group,5") && s.Contains("12,info_label_slot_releg_group,6"), "settings: twee regels erbij");
            ck(s.Count(l => l == "12,info_label_slot_releg_group,5") == 1, "settings: dezelfde regel niet dubbel");
            ck(!s.Contains("12,info_label_slot_releg,17"), "settings: regel weg");
            ck(s.IndexOf("12,info_label_slot_releg_group,5") > s.IndexOf("12,info_slot_champ,1")
                && s.IndexOf("12,info_label_slot_releg_group,5") < s.IndexOf("22,num_games,1"),
                "settings: bij de regels van dezelfde groep");
            ck(s.Contains("22,num_games,1") && s.Contains("10,asset_id,10"), "settings: de rest blijft");
            ck(!outFiles.ContainsKey("advancement") && !outFiles.ContainsKey("tasks"), "alleen het bestand van de patch verandert");
            ck(!log.Any(l => l.StartsWith("!")), "geen waarschuwingen");

            // regeleinden blijven staan
            var crlf = ApplyCompdata(compobj, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "settings", settings.Replace("\n", "\r\n") } },
                new[] { ("test", patch) }, new List<string>());
            // With CRLF input, the output must use CRLF everywhere and keep the final CRLF.
            ck(crlf["settings"].Contains("\r\n") && !crlf["settings"].Replace("\r\n", "").Contains("\n") && crlf["settings"].EndsWith("\r\n"),
                "regeleinden (CRLF) blijven");

            // een '-'-regel korter dan de rij pakt alles met dat begin weg, bij die comp/groep
            var short_ = ApplyCompdata(compobj, orig(),
                new[] { ("test", "-\tsettings\tC10/S1/G1\tnum_games\n") }, new List<string>());
            ck(!short_["settings"].Contains("12,num_games,2") && short_["settings"].Contains("22,num_games,1"),
                "settings: een kortere '-'-regel haalt alles weg wat zo begint, alleen bij die groep");

            // advancement: comp/ronde -> comp/ronde, paden aan beide kanten
            log.Clear();
            // Both the source and target group columns are paths here. The new 12,3,22,3 must
            // follow 12,2,22,2, the last line of group 12.
            var adv = ApplyCompdata(compobj, orig(), new[] { ("test",
                "+\tadvancement\tC10/S1/G1\t3\tC20/S1/G1\t3\n" +
                "-\tadvancement\tC20/S1/G1\t1\tC20/S2/G1\t1\n") }, log);
            var advL = L(adv["advancement"]);
            ck(advL.Contains("12,3,22,3") && advL.IndexOf("12,3,22,3") == advL.IndexOf("12,2,22,2") + 1,
                "advancement: regel erbij met beide paden vertaald, achter die van groep 12");
            ck(!advL.Contains("22,1,24,1") && advL.Contains("12,1,22,1"), "advancement: regel weg, de rest blijft");
            ck(!log.Any(l => l.StartsWith("!")), "advancement: geen waarschuwingen");

            // tasks: competitie-, competitie/groep- en groep-pad, en * bij '-'
            log.Clear();
            // Expected: C10 becomes 10 and C20/S2/G2 becomes 25. In FillFromLeague, the column
            // after the group path keeps 10 as a plain number. The '-' row, with '*' and one
            // column short, removes 20,end,UpdateTable,10,25,2,5.
            var tk = ApplyCompdata(compobj, orig(), new[] { ("test",
                "+\ttasks\tC20\tend\tUpdateTable\tC10\tC20/S2/G2\t1\t6\n" +
                "+\ttasks\tC20\tstart\tFillFromLeague\tC20/S1/G1\t10\t0\t0\n" +
                "-\ttasks\tC20\tend\tUpdateTable\t*\tC20/S2/G2\t2\n") }, log);
            var tkL = L(tk["tasks"]);
            ck(tkL.Contains("20,end,UpdateTable,10,25,1,6"), "tasks: UpdateTable met competitie en groep als pad");
            ck(tkL.Contains("20,start,FillFromLeague,22,10,0,0"), "tasks: FillFromLeague, kolom 5 blijft een getal (competitie-asset)");
            ck(!tkL.Contains("20,end,UpdateTable,10,25,2,5") && tkL.Contains("20,end,UpdateTable,10,24,1,4"),
                "tasks: '-' met * en een kortere regel");
            ck(!log.Any(l => l.StartsWith("!")), "tasks: geen waarschuwingen");

            // de waarschuwingen (onbekend pad, niets weg, ander bestand, te weinig kolommen, dubbel pad, * bij +)
            log.Clear();
            // One warning per row, in order: unknown path C99, nothing to remove, unsupported file
            // schedule, a '+' with too few columns, the ambiguous path C30/S1/G1, and '*' in a '+'
            // row.
            ApplyCompdata(compobj, orig(), new[] { ("test",
                "+\tsettings\tC99/S1/G1\tx\t1\n" +
                "-\tsettings\tC10/S1/G1\tnope\t1\n" +
                "+\tschedule\tC10/S1/G1\t1\t1\t1\t1\t1\n" +
                "+\tsettings\tC10/S1/G1\n" +
                "+\tadvancement\tC30/S1/G1\t1\tC10/S1/G1\t1\n" +
                "+\ttasks\tC20\tend\tUpdateTable\t*\tC20/S2/G2\t1\t6\n") }, log);
            ck(log.Count(l => l.StartsWith("!")) == 6, "zes waarschuwingen (onbekend pad, niets weg, ander bestand, te weinig kolommen, dubbel pad, * bij +): " + log.Count(l => l.StartsWith("!")));
            // een id in plaats van een pad: even goed, met een waarschuwing
            var idLog = new List<string>();
            // 12 is numeric, so it is kept as the id and gives exactly one warning.
            var byId = ApplyCompdata(compobj, orig(), new[] { ("test", "+\tsettings\t12\tx\t1\n") }, idLog);
            ck(byId["settings"].Contains("12,x,1") && idLog.Count(l => l.StartsWith("!")) == 1, "een id in plaats van een pad werkt, met een waarschuwing");
            // ontbrekende compdata in de mods: melden, niets doen
            var missingLog = new List<string>();
            // tasks is not among the files passed, so the single row gives one warning and no
            // output.
            ApplyCompdata(compobj, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "settings", settings } }, new[] { ("test", "+\ttasks\tC20\tend\tUpdateTable\tC10\tC20/S2/G2\t1\t6\n") }, missingLog);
            ck(missingLog.Count(l => l.StartsWith("!")) == 1, "een bestand dat niet in de mods zit: waarschuwing");

            // hashid van de drie bestaande groep-labels
            ck(LanguageHash("CM_Standings_Label_Champion") == -2119383172, "hashid Champion");
            ck(LanguageHash("CM_Standings_Label_ChampionshipGroup") == -1649411698, "hashid ChampionshipGroup");
            ck(LanguageHash("CM_Standings_Label_RelegationGroup") == -891226064, "hashid RelegationGroup");

            // de taal uit de submap
            ck(LocLanguage("brinemex_patch/loc/dut_nl/x.tsv") == "dut_nl" && LocLanguage("brinemex_patch/loc/x.tsv") == null, "taal uit de map");

            // De hele compdata als patch: het verschil tussen twee standen, en weer terug.
            var chain = "0,0,FIFA,FIFA,-1\n" +
                "1,2,NETH,NationName_34,0\n" +
                "2,3,C10,T10,1\n3,4,S1,Stage,2\n4,5,G1, ,3\n" +
                "5,3,C20,T20,1\n6,4,S1,Stage,5\n7,5,G1, ,6\n";
            var mod = new Dictionary<string, List<string>> {
                {"compobj", CompdataPatch.Lines(chain)},
                {"settings", CompdataPatch.Lines("4,num_games,2\n7,num_games,1\n7,standings_checkrank,4\n")},
                {"advancement", CompdataPatch.Lines("4,1,7,1\n")},
            };
            var reconTo = new Dictionary<string, List<string>> {
                {"compobj", CompdataPatch.Lines("0,0,FIFA,FIFA,-1\n1,2,NETH,NationName_34,0\n" +
                    "2,3,C10,T10,1\n3,4,S1,Stage,2\n4,5,G1, ,3\n" +
                    "5,3,C30,T30,1\n6,4,S1,Stage,5\n7,5,G1, ,6\n" +
                    "8,3,C20,T20,1\n9,4,S1,Stage,8\n10,5,G1, ,9\n")},
                {"settings", CompdataPatch.Lines("4,num_games,2\n7,num_games,4\n10,num_games,1\n10,standings_checkrank,4\n")},
                {"advancement", CompdataPatch.Lines("4,1,10,1\n4,2,7,1\n")},
            };
            var notes = new List<string>();
            // mod holds C10 and C20 as ids 2 and 5. reconTo puts C30 at 5 to 7 and moves C20 to 8
            // to 10. The check expects three compobj rows in the diff, one of them a '+' for C30
            // whose seventh column is C10/S1/G1.
            var d = CompdataPatch.Diff(mod, reconTo, true);
            ck(d.Count(c => c[1] == "compobj") == 3 && d.Any(c => c[0] == "+" && c[1] == "compobj" && c[2] == "C30" && c[6] == "C10/S1/G1"),
                "hele compdata: C30 als patch, na C10/S1/G1 (" + string.Join(" | ", d.Where(c => c[1] == "compobj").Select(c => string.Join(" ", c))) + ")");
            // Applying the diff to mod must rebuild reconTo's compobj exactly, and its settings
            // and advancement as sets with the shifted ids.
            var backMod = CompdataPatch.Apply(mod,
                new List<(string, List<string[]>)> { ("mod", d) }, notes);
            ck(backMod["compobj"].SequenceEqual(reconTo["compobj"]), "hele compdata: compobj terug zoals de mod, C20 krijgt id 8");
            ck(backMod["settings"].OrderBy(x => x).SequenceEqual(reconTo["settings"].OrderBy(x => x)),
                "hele compdata: settings met de nieuwe ids (" + string.Join(" ", backMod["settings"]) + ")");
            ck(backMod["advancement"].OrderBy(x => x).SequenceEqual(reconTo["advancement"].OrderBy(x => x)), "hele compdata: advancement verwijst naar de nieuwe ids (" + string.Join(" ", backMod["advancement"]) + ")");
            ck(!notes.Any(l => l.StartsWith("!")), "hele compdata: geen meldingen");

            // Een patch erop: niet dubbel, een korte '-' haalt weg, en de hele competitie mag weg.
            var hand = CompdataPatch.Parse("+\tsettings\tC30/S1/G1\tnum_games\t4\n-\tsettings\tC20/S1/G1\tstandings_checkrank\n+\tsettings\tC10/S1/G1\tinfo_slot_champ\t1\n", "hand", notes);
            var both = CompdataPatch.Apply(mod, new List<(string, List<string[]>)> { ("mod", d), ("hand", hand) }, notes);
            ck(both["settings"].Count(x => x == "7,num_games,4") == 1 && !both["settings"].Any(x => x.StartsWith("10,standings_checkrank"))
                && both["settings"].Contains("4,info_slot_champ,1"),
                "patch erop: niet dubbel, korte '-' weg, nieuwe regel erbij (" + string.Join(" ", both["settings"]) + ")");
            // Removing all three C30 entries must give back mod's compobj and drop the settings
            // rows for C30's group, 7,num_games,4 in the new numbering.
            var gone = CompdataPatch.Parse("-\tcompobj\tC30\n-\tcompobj\tC30/S1\n-\tcompobj\tC30/S1/G1\n", "weg", notes);
            notes.Clear();
            var back = CompdataPatch.Apply(mod, new List<(string, List<string[]>)> { ("mod", d), ("weg", gone) }, notes);
            ck(back["compobj"].SequenceEqual(mod["compobj"]) && !back["settings"].Any(x => x.StartsWith("7,num_games,4")),
                "competitie weg: ids terug, regels die haar noemen weggelaten (" + string.Join(" ", back["settings"]) + ")");
            var bothDbs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { { "compobj", mod["compobj"] }, { "settings", mod["settings"] }, { "advancement", mod["advancement"] } };
            bothDbs["standings"] = CompdataPatch.Lines("4,0\n4,1\n7,0\n7,1\n");
            // Een nieuwe groep in C10/S1: zijn standings komen achter die van zijn ronde.
            var g2 = CompdataPatch.Parse("+\tcompobj\tC10/S1/G2\t5\t \tC10/S1\tC20/S1/G1\n+\tstandings\tC10/S1/G2\t0\n+\tstandings\tC10/S1/G2\t1\n", "g2", notes);
            notes.Clear();
            var backG2 = CompdataPatch.Apply(bothDbs, new List<(string, List<string[]>)> { ("g2", g2) }, notes);
            ck(backG2["compobj"].Last() == "8,5,G2, ,3" && backG2["standings"].SequenceEqual(new[] { "4,0", "4,1", "8,0", "8,1", "7,0", "7,1" }),
                "standings: nieuwe groep achter zijn ronde (" + string.Join(" ", backG2["standings"]) + ")");
            say(bad == 0 ? "alles goed" : bad + " fout(en)");
            return bad > 0 ? 1 : 0;
        }

        /// <summary>
        /// State for one language database. It is filled on the calling thread, changed by one
        /// parallel task, then read in order. Error set means the rest is ignored, and Done null
        /// means no write. Names lists the distinct owners for the log, and Lines holds the notes
        /// from ApplyLoc or from the cache.
        /// </summary>
        sealed class LocJob
        {
            public string Path, Lang, Names, Meta;
            public List<(string, string)> Mine;
            public byte[] Db, Done;
            public Exception Error;
            public bool Cached;
            public List<string> Lines = new List<string>();
        }
    }
}
