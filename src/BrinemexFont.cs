/*
 * Builds a TrueType font from one installed on the PC, following small JSON requests, and hands
 * the new bytes to game paths. Apply runs each request in turn: Parse checks the JSON into a
 * Request, and InstalledFonts gathers candidate .ttf/.otf paths from the font folders and the
 * registry when no list is passed. Find then picks a path, trying listed file names first and
 * needing a name-table match for every other file. Make clones the tables, writes the metric
 * fields and advances, rebuilds the name table, and reassembles the file through WriteTables.
 * SelfTest drives the same path against a sample font and checks the output bytes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    internal static class BrinemexFont
    {
        // A parser for mods that swap a built-in font. A mod JSON names a font
        // that is already installed on the PC ("find"), picks tables and values
        // to rewrite ("set"), and lists the game paths to put the rewritten
        // TrueType file on ("targets"). Tables are copied unchanged apart from
        // the edits in "set" and the new name table; hdmx, LTSH, VDMX and DSIG
        // are dropped.
        //
        // This is a TrueType-only parser: fonts with CFF outlines are passed
        // over. "head", "hhea" and "OS/2" are plain fields in every TTF and can
        // always be edited. The glyph outlines are inherited from the installed
        // font. The name table gets the new family in ID 1/2/3/4/6; IDs 16/17
        // are dropped. An advance for a glyph without its own hmtx entry grows
        // the long-metrics part of hmtx up to that glyph.

        public const string Folder = "brinemex_font/";

        /// <summary>
        /// True for a non-null name that starts with Folder and ends in .json, both compared
        /// without case, so "Brinemex_Font/EQ_B.JSON" counts while "brinemex_font/readme.txt" does
        /// not.
        /// </summary>
        public static bool Is(string name)
        {
            return name != null && name.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        }

        // Known editable fields and what to check on write (offset, signed, minimum OS/2 version)
        private static readonly Dictionary<string, Dictionary<string, (int offset, bool signed, int minLength)>> Known
            = new Dictionary<string, Dictionary<string, (int, bool, int)>>(StringComparer.Ordinal)
        {
            { "head", new Dictionary<string, (int, bool, int)>(StringComparer.Ordinal) { { "unitsPerEm", (18, false, 0) } } },
            { "hhea", new Dictionary<string, (int, bool, int)>(StringComparer.Ordinal) {
                { "ascent", (4, true, 0) }, { "descent", (6, true, 0) }, { "lineGap", (8, true, 0) } } },
            { "OS/2", new Dictionary<string, (int, bool, int)>(StringComparer.Ordinal) {
                { "xAvgCharWidth", (2, true, 0) },
                { "sTypoAscender", (68, true, 0) }, { "sTypoDescender", (70, true, 0) }, { "sTypoLineGap", (72, true, 0) },
                { "usWinAscent", (74, false, 0) }, { "usWinDescent", (76, false, 0) },
                { "sxHeight", (86, true, 2) }, { "sCapHeight", (88, true, 2) } } }
        };

        /// <summary>
        /// Carries one parsed request from Parse to Find, Make and Apply; SetStyle starts as
        /// "Regular", so a request without set.style still puts a style into the new name table.
        /// </summary>
        public sealed class Request
        {
            public string Source;               // label for the log, usually the file name
            public List<string> Targets = new List<string>();     // game paths, "data/ui/fonts/..."
            public string Family, Style;        // whose file is wanted
            public List<string> Files = new List<string>();   // fallback file names, lower priority than the name
            public string SetFamily, SetStyle = "Regular";      // name table ID 1/2
            /// <summary>
            /// Set from set.unitsPerEm or from a set.head block; Parse limits it to 16..16384 and
            /// Make writes it at head offset 18.
            /// </summary>
            public int? UnitsPerEm;
            /// <summary>
            /// Only hhea and OS/2 entries land here, each already checked against Known and its
            /// 16-bit range.
            /// </summary>
            public List<(string table, string field, int value)> Fields = new List<(string, string, int)>();
            /// <summary>
            /// Code point and width pairs in JSON order; Make writes them one by one, so two keys
            /// that reach the same glyph leave the later width.
            /// </summary>
            public List<(int cp, int width)> Advances = new List<(int, int)>();
            /// <summary>
            /// Label for the log: the family alone when Style is null or empty, else family and
            /// style joined by a space, e.g. "Arial Bold".
            /// </summary>
            public string What => Style == null || Style.Length == 0 ? Family : Family + " " + Style;
        }

        /// <summary>
        /// Unknown keys at every level throw a FormatException instead of being ignored, so a
        /// misspelled field such as lineGapp stops the whole request; keys starting with an
        /// underscore and "comment" are let through at the top level only.
        /// </summary>
        public static Request Parse(string source, string json)
        {
            JObject o = Json.Parse(json) as JObject ?? throw new FormatException("geen JSON-object");
            var r = new Request { Source = source };
            foreach (var k in o.Items)
                if (k.Key != "targets" && k.Key != "find" && k.Key != "set" && !k.Key.StartsWith("_") && k.Key != "comment")
                    throw new FormatException("onbekend veld '" + k.Key + "'");
            r.Targets = Strings(o["targets"], "targets").Select(t => t.Replace('\\', '/')).ToList();
            // A missing targets key gives an empty list from Strings and ends here.
            if (r.Targets.Count == 0) throw new FormatException("targets: geen bestanden");

            JObject f = o["find"] as JObject ?? throw new FormatException("find ontbreekt");
            r.Family = f["family"] as string;
            // A missing style becomes the empty string, which IsRegular treats like Regular when
            // matching.
            r.Style = f["style"] as string ?? "";
            r.Files = Strings(f["files"], "find.files");
            // A family or at least one file name is needed; with file names only, Find can accept
            // nothing but those listed files, because NameMatches refuses an empty family.
            if (string.IsNullOrWhiteSpace(r.Family) && r.Files.Count == 0)
                throw new FormatException("find: family of files nodig");

            JObject set = o["set"] as JObject ?? throw new FormatException("set ontbreekt");
            foreach (var section in set.Items)
            {
                // Sections are handled in JSON order; set.unitsPerEm and a head block both write
                // UnitsPerEm, so the later one wins.
                switch (section.Key)
                {
                    // A non-string family becomes null here and is rejected after the loop.
                    case "family": r.SetFamily = section.Value as string; break;
                    case "style": r.SetStyle = section.Value as string ?? throw new FormatException("set.style: tekst verwacht"); break;
                    case "unitsPerEm": r.UnitsPerEm = Int(section.Value, "set.unitsPerEm"); break;
                    case "advance":
                        // Each key of the advance object is a code point in the forms CodePoint
                        // accepts and each value a whole number; the width range is checked after
                        // the loop.
                        JObject adv = section.Value as JObject ?? throw new FormatException("set.advance: object verwacht");
                        foreach (var kv in adv.Items)
                            r.Advances.Add((CodePoint(kv.Key), Int(kv.Value, "set.advance." + kv.Key)));
                        break;
                    default:
                        // Any other section must name a table in Known, e.g. "hhea" or "OS/2", and
                        // may hold only that table's fields.
                        if (!Known.TryGetValue(section.Key, out var fields))
                            throw new FormatException("set: onbekend veld '" + section.Key + "'");
                        JObject obj = section.Value as JObject ?? throw new FormatException("set." + section.Key + ": object verwacht");
                        foreach (var kv in obj.Items)
                        {
                            if (!fields.ContainsKey(kv.Key))
                                throw new FormatException("set." + section.Key + ": onbekend veld '" + kv.Key + "'");
                            int v = Int(kv.Value, "set." + section.Key + "." + kv.Key);
                            // head has one field, unitsPerEm, so its value goes to UnitsPerEm
                            // rather than Fields and gets the same 16..16384 check.
                            if (section.Key == "head") r.UnitsPerEm = v;
                            else r.Fields.Add((section.Key, kv.Key, v));
                        }
                        break;
                }
            }
            if (string.IsNullOrWhiteSpace(r.SetFamily)) throw new FormatException("set.family ontbreekt");
            if (r.UnitsPerEm.HasValue && (r.UnitsPerEm < 16 || r.UnitsPerEm > 16384))
                throw new FormatException("set.unitsPerEm: 16..16384");
            foreach (var (table, field, value) in r.Fields)
            {
                // Signed fields must fit a short and unsigned ones 0..65535: sTypoDescender -250
                // passes, while usWinDescent -1 or sCapHeight 40000 throws.
                var (_, signed, _) = Known[table][field];
                if (signed ? (value < short.MinValue || value > short.MaxValue) : (value < 0 || value > ushort.MaxValue))
                    throw new FormatException(string.Format("set.{0}.{1}: {2} past niet", table, field, value));
            }
            // Advances are unsigned 16-bit values in hmtx, so 0..65535.
            foreach (var (_, width) in r.Advances)
                if (width < 0 || width > ushort.MaxValue) throw new FormatException(string.Format("set.advance: {0} past niet", width));
            return r;
        }

        /// <summary>
        /// Accepts "U+" followed by hex digits, e.g. "U+0020" gives 32, or the character itself,
        /// e.g. "0" gives 48; a surrogate pair of two chars gives one code point above 0xFFFF.
        /// Anything else throws.
        /// </summary>
        private static int CodePoint(string key)
        {
            if (key.StartsWith("U+", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int hex)) return hex;
            if (key.Length == 1 || (key.Length == 2 && char.IsSurrogatePair(key, 0)))
                return char.ConvertToUtf32(key, 0);
            throw new FormatException("set.advance: '" + key + "' is geen teken (U+0020 of het teken zelf)");
        }

        /// <summary>
        /// Only a JNumber whose text parses as a whole int in the invariant culture is accepted, so
        /// 12.5 or a value beyond int range throws; the self test relies on 12.5 failing.
        /// </summary>
        private static int Int(object v, string what)
        {
            if (v is JNumber n && int.TryParse(n.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            throw new FormatException(what + ": een geheel getal verwacht");
        }

        /// <summary>
        /// Lets a field be one string or a list; a missing field gives an empty list, and a list
        /// with any non-string item throws.
        /// </summary>
        private static List<string> Strings(object v, string what)
        {
            if (v == null) return new List<string>();
            if (v is string s) return new List<string> { s };
            if (v is List<object> list && list.All(x => x is string)) return list.Cast<string>().ToList();
            throw new FormatException(what + ": een lijst met teksten verwacht");
        }

        // ---- SFNT container -------------------------------------------------------

        private static ushort U16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }
        /// <summary>
        /// Big-endian reads at byte offset o, the order every sfnt integer uses; S16 takes the same
        /// two bytes as signed, so FE D4 reads as -300.
        /// </summary>
        private static short S16(byte[] b, int o) { return (short)((b[o] << 8) | b[o + 1]); }
        private static uint U32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        /// <summary>
        /// W16 keeps only the low 16 bits of v, so -300 is stored as FE D4 and 65535 as FF FF;
        /// signed and unsigned fields share it.
        /// </summary>
        private static void W16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        private static void W32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        /// <summary>
        /// Splits an sfnt file into its tables in directory order, copying each table's bytes; the
        /// version is returned so WriteTables can put it back unchanged. Directory checksums are
        /// not checked here.
        /// </summary>
        public static (uint version, List<(string tag, byte[] data)> tables) ReadTables(byte[] font)
        {
            if (font.Length < 12) throw new InvalidDataException("geen lettertype");
            uint version = U32(font, 0);
            // The value the message names a .ttc collection is refused; this reader walks only a
            // single table directory.
            if (version == 0x74746366) throw new InvalidDataException("een lettertypecollectie (.ttc)");
            // numTables sits at offset 4; 16-byte records start at offset 12, each holding tag,
            // checksum, offset and length.
            int count = U16(font, 4);
            var list = new List<(string, byte[])>();
            for (int i = 0; i < count; i++)
            {
                int rec = 12 + 16 * i;
                if (rec + 16 > font.Length) throw new InvalidDataException("tabellenlijst afgekapt");
                string tag = Encoding.ASCII.GetString(font, rec, 4);
                // Offset and length are widened to long so their sum cannot wrap around and slip
                // past the bounds check.
                long off = U32(font, rec + 8), len = U32(font, rec + 12);
                if (off + len > font.Length) throw new InvalidDataException("tabel " + tag + " buiten het bestand");
                var data = new byte[len];
                Buffer.BlockCopy(font, (int)off, data, 0, (int)len);
                list.Add((tag, data));
            }
            return (version, list);
        }

        /// <summary>
        /// Sums the data as big-endian 32-bit words with wrap-around, padding the last partial word
        /// with zeros; five bytes are read as two words, the second being the fifth byte followed
        /// by three zeros.
        /// </summary>
        private static uint Checksum(byte[] data)
        {
            uint sum = 0;
            int n = data.Length & ~3;
            for (int i = 0; i < n; i += 4) sum += U32(data, i);
            if (n < data.Length)
            {
                var last = new byte[4];
                Buffer.BlockCopy(data, n, last, 0, data.Length - n);
                sum += U32(last, 0);
            }
            return sum;
        }

        /// <summary>
        /// Rebuilds an sfnt file: header, directory sorted by tag, each table padded to a 4-byte
        /// boundary, and finally the head checksum adjustment. The input arrays are left as they
        /// were, because head is cloned before its adjustment is zeroed.
        /// </summary>
        public static byte[] WriteTables(uint version, IEnumerable<(string tag, byte[] data)> tables)
        {
            var list = tables.OrderBy(t => t.tag, StringComparer.Ordinal).ToList();   // directory order is required
            int n = list.Count;
            int p = 1, es = 0;
            // p is the largest power of two not above n and es is its log2: for 15 tables p = 8
            // and es = 3, so the header holds searchRange 128, entrySelector 3 and rangeShift 15 *
            // 16 - 128 = 112.
            while (p * 2 <= n) { p *= 2; es++; }
            int dir = 12 + 16 * n;
            // Each table takes its length rounded up to 4, e.g. a 54-byte head takes 56; the
            // padding stays zero because the array is new.
            int size = dir + list.Sum(t => ((t.data.Length + 3) & ~3));
            var f = new byte[size];
            W32(f, 0, version);
            W16(f, 4, n); W16(f, 6, p * 16); W16(f, 8, es); W16(f, 10, n * 16 - p * 16);
            int o = dir;
            int head = -1;
            for (int i = 0; i < n; i++)
            {
                var (tag, data) = list[i];
                // head's adjustment at offset 8 is zeroed before its checksum is taken, and the
                // table's place in the file is kept so the adjustment can be written once the
                // whole file is known.
                if (tag == "head") { data = (byte[])data.Clone(); W32(data, 8, 0); head = o; }
                int rec = 12 + 16 * i;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(tag), 0, f, rec, 4);
                W32(f, rec + 4, Checksum(data));
                W32(f, rec + 8, (uint)o);
                W32(f, rec + 12, (uint)data.Length);
                Buffer.BlockCopy(data, 0, f, o, data.Length);
                o += (data.Length + 3) & ~3;
            }
            // With the adjustment still zero, the whole file is summed, and the constant minus
            // that sum is stored with unsigned wrap-around, so the file then sums to the constant
            // ChecksumsValid expects. head's directory checksum stays right because it was
            // computed with the field zeroed.
            if (head >= 0) W32(f, head + 8, 0xB1B0AFBA - Checksum(f));
            return f;
        }

        /// <summary>
        /// Recomputes each directory checksum the way WriteTables stored it, with head's adjustment
        /// zeroed, then checks the whole-file sum. Offsets are used as read, so it expects a
        /// well-formed file such as WriteTables' output.
        /// </summary>
        public static bool ChecksumsValid(byte[] font)
        {
            int count = U16(font, 4);
            for (int i = 0; i < count; i++)
            {
                int rec = 12 + 16 * i;
                string tag = Encoding.ASCII.GetString(font, rec, 4);
                int off = (int)U32(font, rec + 8), len = (int)U32(font, rec + 12);
                var data = new byte[len];
                Buffer.BlockCopy(font, off, data, 0, len);
                if (tag == "head") W32(data, 8, 0);
                if (Checksum(data) != U32(font, rec + 4)) return false;
            }
            return Checksum(font) == 0xB1B0AFBA;
        }

        // ---- name table -----------------------------------------------------------

        public static List<(int platform, int encoding, int language, int name, string text)> Names(byte[] name)
        {
            var list = new List<(int, int, int, int, string)>();
            // A missing table, or one shorter than its 6-byte header, gives an empty list.
            if (name == null || name.Length < 6) return list;
            // Header: format at 0, record count at 2, and the start of string storage at 4; each
            // record's string offset counts from that start.
            int count = U16(name, 2), storage = U16(name, 4);
            for (int i = 0; i < count; i++)
            {
                int rec = 6 + 12 * i;
                // A record list that is cut short ends the scan, while a single string running
                // past the end is only skipped.
                if (rec + 12 > name.Length) break;
                int plat = U16(name, rec), enc = U16(name, rec + 2), lang = U16(name, rec + 4), nid = U16(name, rec + 6),
                    len = U16(name, rec + 8), off = storage + U16(name, rec + 10);
                if (off + len > name.Length) continue;
                string text;
                // Unicode and Windows platforms store UTF-16 big-endian; Macintosh Roman records
                // (platform 1, encoding 0) are read with a single-byte code page, and any other
                // platform or encoding is left out.
                if (plat == 0 || plat == 3) text = Encoding.BigEndianUnicode.GetString(name, off, len);
                else if (plat == 1 && enc == 0) text = CodePagesEncodingProvider.Instance.GetEncoding(10000)!.GetString(name, off, len);
                else continue;
                list.Add((plat, enc, lang, nid, text));
            }
            return list;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "PF Beau Sans Pro", "PF BeauSans Pro" and
        /// "pf-beau-sans-pro" all become "pfbeausanspro"; null gives "".
        /// </summary>
        private static string Norm(string s) { return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()); }

        /// <summary>
        /// Empty, Regular, Normal and Roman, in any spelling Norm folds together, count as the
        /// plain style and add nothing to a name.
        /// </summary>
        private static bool IsRegular(string style) { return Norm(style) == "" || Norm(style) == "regular" || Norm(style) == "normal" || Norm(style) == "roman"; }

        /// <summary>
        /// Builds every normalized family-plus-style string the name table can express and checks
        /// whether the wanted one is among them. Family "PF Beau Sans Pro" with style "Bold" gives
        /// want "pfbeausansprobold", which matches records 1 = "PF Beau Sans Pro" with 2 = "Bold",
        /// or a full name 4 = "PF Beau Sans Pro Bold".
        /// </summary>
        public static bool NameMatches(byte[] name, string family, string style)
        {
            if (string.IsNullOrWhiteSpace(family)) return false;
            string want = Norm(family + (IsRegular(style) ? "" : style));
            var recs = Names(name);
            Func<int, IEnumerable<string>> from = id => recs.Where(x => x.name == id).Select(x => x.text);
            var produced = new HashSet<string>();
            // Typographic names 16/17 and legacy names 1/2 are paired separately; each family
            // string is combined with each subfamily string of its pair across all languages, and
            // a family with no subfamily record counts as Regular.
            foreach (var pair in new[] { (16, 17), (1, 2) })
                foreach (string fam in from(pair.Item1))
                {
                    var subs = from(pair.Item2).ToList();
                    if (subs.Count == 0) subs.Add("Regular");
                    foreach (string sub in subs) produced.Add(Norm(fam + (IsRegular(sub) ? "" : sub)));
                }
            // A typographic family without typographic subfamilies is also paired with the legacy
            // subfamily, e.g. 16 = "Arial" with 2 = "Bold".
            foreach (string fam in from(16))
                if (!from(17).Any())
                    foreach (string sub in from(2)) produced.Add(Norm(fam + (IsRegular(sub) ? "" : sub)));
            // Full name 4 and PostScript name 6 are taken whole and with a trailing "regular" cut
            // off, so "Arial-Regular" yields both "arialregular" and "arial", and family Arial
            // with style Regular matches.
            foreach (string fam in from(4).Concat(from(6)))
            {
                produced.Add(Norm(fam));
                produced.Add(Norm(Regex.Replace(fam, "(?i)[ -]?regular$", "")));
            }
            return produced.Contains(want);
        }

        // One Postscript name without characters that are not allowed there
        private static string PostScript(string s)
        {
            // Keeps printable ASCII from 0x21 to 0x7E except the ten listed delimiters and stops
            // at 63 characters, so "EQ B (x)" becomes "EQBx".
            return new string(s.Where(c => c > 0x20 && c < 0x7F && "[](){}<>/%".IndexOf(c) < 0).Take(63).ToArray());
        }

        // A copy of the name table with the family renamed. IDs 16/17 and 21/22
        // are dropped, so every lookup falls back to ID 1/2.
        private static byte[] NewNames(byte[] name, string family, string style)
        {
            // A missing or very short table is treated as format 0.
            int format = name != null && name.Length >= 2 ? U16(name, 0) : 0;
            // Drops every record the new names replace and, for a format-1 table, the records with
            // language IDs from 0x8000 up, since those refer to language tags that the format-0
            // output cannot hold.
            var keep = Names(name).Where(x => !new[] { 1, 2, 3, 4, 6, 16, 17, 21, 22 }.Contains(x.name) && (format == 0 || x.language < 0x8000)).ToList();
            // face is the full name, e.g. "EQ_B" for Regular or "EQ_B Bold", and post the
            // PostScript form, e.g. "EQ_B-Bold".
            string face = IsRegular(style) ? family : family + " " + style;
            string post = PostScript(family) + (IsRegular(style) ? "" : "-" + PostScript(style));
            // Adds IDs 1, 2, 3, 4 and 6 for the Windows Unicode US-English entry and again for the
            // Macintosh Roman entry, ten records in all; ID 3 gets the same text as ID 4.
            foreach (var plat in new[] { new { p = 3, e = 1, l = 0x0409 }, new { p = 1, e = 0, l = 0 } })
                foreach (var v in new[] { new { n = 1, s = family }, new { n = 2, s = style }, new { n = 3, s = face },
                                          new { n = 4, s = face }, new { n = 6, s = post } })
                    keep.Add((plat.p, plat.e, plat.l, v.n, v.s));
            // Records are sorted by platform, encoding, language and name ID, the order the name
            // table format requires.
            keep = keep.OrderBy(x => x.platform).ThenBy(x => x.encoding).ThenBy(x => x.language).ThenBy(x => x.name).ToList();
            var storage = new MemoryStream();
            // stringOffset is the end of the record list, 6 + 12 * count, e.g. 162 for 13 records;
            // each record's offset is the storage length before its bytes are added, and no
            // strings are shared.
            var table = new byte[6 + 12 * keep.Count];
            W16(table, 0, 0); W16(table, 2, keep.Count); W16(table, 4, table.Length);
            for (int i = 0; i < keep.Count; i++)
            {
                var (p, e, l, n, s) = keep[i];
                // Macintosh records become single bytes with characters above 255 replaced by '?';
                // the others are UTF-16 big-endian, matching how Names reads them back.
                byte[] raw = p == 1 ? CodePagesEncodingProvider.Instance.GetEncoding(10000)!.GetBytes(new string(s.Select(c => c < 256 ? c : '?').ToArray()))
                                    : Encoding.BigEndianUnicode.GetBytes(s);
                int rec = 6 + 12 * i;
                W16(table, rec, p); W16(table, rec + 2, e); W16(table, rec + 4, l); W16(table, rec + 6, n);
                W16(table, rec + 8, raw.Length); W16(table, rec + 10, (int)storage.Length);
                storage.Write(raw, 0, raw.Length);
            }
            return table.Concat(storage.ToArray()).ToArray();
        }

        // ---- cmap and glyf --------------------------------------------------------

        public static int Glyph(byte[] cmap, int cp)
        {
            // Collects the Unicode subtables (platform 0, or platform 3 with encoding 1 or 10) in
            // format 4 or 12 and tries format 12 first, as it also covers code points above
            // 0xFFFF.
            int count = U16(cmap, 2);
            var subs = new List<(int pri, int off)>();
            for (int i = 0; i < count; i++)
            {
                int plat = U16(cmap, 4 + 8 * i), enc = U16(cmap, 6 + 8 * i), off = (int)U32(cmap, 8 + 8 * i);
                if (off + 2 > cmap.Length) continue;
                int fmt = U16(cmap, off);
                bool unicode = plat == 0 || (plat == 3 && (enc == 1 || enc == 10));
                if (unicode && (fmt == 4 || fmt == 12)) subs.Add((fmt == 12 ? 0 : 1, off));
            }
            foreach (var (_, off) in subs.OrderBy(s => s.pri))
            {
                int g = U16(cmap, off) == 12 ? Format12(cmap, off, cp) : Format4(cmap, off, cp);
                // Glyph 0 counts as not found, so a subtable that maps the code point to 0 gives
                // way to the next one; -1 comes back if none maps it.
                if (g > 0) return g;
            }
            return -1;
        }

        /// <summary>
        /// Walks the segments in order and stops at the first whose end code is at or above cp; if
        /// that segment starts after cp, cp is unmapped.
        /// </summary>
        private static int Format4(byte[] c, int off, int cp)
        {
            if (cp > 0xFFFF) return -1;
            // Offset 6 holds twice the segment count; end codes start at offset 14, followed by a
            // 2-byte pad, then the start codes, deltas and range offsets, each array 2 * seg bytes
            // long.
            int seg = U16(c, off + 6) / 2;
            int endC = off + 14, startC = endC + 2 * seg + 2, delta = startC + 2 * seg, rangeOff = delta + 2 * seg;
            for (int i = 0; i < seg; i++)
            {
                if (cp > U16(c, endC + 2 * i)) continue;
                int start = U16(c, startC + 2 * i);
                if (cp < start) return -1;
                int d = S16(c, delta + 2 * i), ro = U16(c, rangeOff + 2 * i);
                // Without a range offset the glyph is cp plus delta modulo 65536, e.g. cp 0x41
                // with delta -29 gives glyph 36.
                if (ro == 0) return (cp + d) & 0xFFFF;
                // A range offset counts from the address of its own entry, so the glyph id lies at
                // that address plus ro plus 2 * (cp - start); a non-zero id found there still gets
                // the delta added.
                int pos = rangeOff + 2 * i + ro + 2 * (cp - start);
                if (pos + 2 > c.Length) return -1;
                int g = U16(c, pos);
                return g == 0 ? 0 : (g + d) & 0xFFFF;
            }
            return -1;
        }

        /// <summary>
        /// 12-byte groups start at offset 16, each holding start code, end code and start glyph; cp
        /// inside a group maps to the start glyph plus its distance from the start code, so a group
        /// 0x4E00..0x9FFF starting at glyph 500 gives 0x4E01 glyph 501.
        /// </summary>
        private static int Format12(byte[] c, int off, int cp)
        {
            long groups = U32(c, off + 12);
            for (long i = 0; i < groups; i++)
            {
                int g = off + 16 + (int)(12 * i);
                // A group count larger than the table allows stops at the table's end.
                if (g + 12 > c.Length) break;
                uint s = U32(c, g), e = U32(c, g + 4), sg = U32(c, g + 8);
                if (cp >= (long)s && cp <= (long)e) return (int)(sg + (cp - (long)s));
            }
            return -1;
        }

        // ---- the edit -------------------------------------------------------------

        public static byte[] Make(byte[] source, Request r)
        {
            // Every check comes before any edit: CFF fonts and fonts without a required table, or
            // with a short head, hhea or maxp, throw InvalidDataException, which Apply reports as
            // the reason.
            var (ver, tables) = ReadTables(source);
            if (ver == 0x4F54544F || tables.Any(t => t.tag == "CFF " || t.tag == "CFF2"))
                throw new InvalidDataException("OpenType met CFF, geen TrueType");
            // Each table is cloned, so edits never reach the arrays ReadTables returned; a
            // repeated tag makes ToDictionary throw.
            var t = tables.ToDictionary(x => x.tag, x => (byte[])x.data.Clone(), StringComparer.Ordinal);
            foreach (string need in new[] {"glyf", "head", "hhea", "hmtx", "maxp", "cmap", "name"})
                if (!t.ContainsKey(need)) throw new InvalidDataException("geen tabel " + need);
            // head and hhea must hold their full fixed headers and maxp must reach its glyph count
            // at offset 4.
            if (t["head"].Length < 54 || t["hhea"].Length < 36 || t["maxp"].Length < 6)
                throw new InvalidDataException("head, hhea of maxp te kort");

            if (r.UnitsPerEm.HasValue) W16(t["head"], 18, r.UnitsPerEm.Value);
            foreach (var (table, field, value) in r.Fields)
            {
                if (!t.TryGetValue(table, out byte[] d)) throw new InvalidDataException("geen tabel " + table);
                var (off, _, min) = Known[table][field];
                // Each field needs its two bytes inside the table, and an OS/2 field needs the
                // minimum version from Known: sxHeight and sCapHeight need version 2, so a
                // version-1 OS/2 throws.
                if (d.Length < off + 2 || (table == "OS/2" && U16(d, 0) < min))
                    throw new InvalidDataException(string.Format("{0} heeft geen {1} (versie {2})", table, field, U16(d, 0)));
                W16(d, off, value);
            }

            // maxp offset 4 holds the glyph count, the bound for every glyph id and for the hmtx
            // layout.
            int glyphs = U16(t["maxp"], 4);
            foreach (var (cp, width) in r.Advances)
            {
                int g = Glyph(t["cmap"], cp);
                // A code point that maps to nothing, to glyph 0 or to an id past the glyph count
                // fails the whole request.
                if (g <= 0 || g >= glyphs) throw new InvalidDataException(string.Format("geen teken U+{0:X4} in het lettertype", cp));
                // hhea offset 34 counts the long (advance, lsb) entries at the front of hmtx; each
                // later glyph has only a 2-byte lsb and reuses the last long entry's advance.
                int n = U16(t["hhea"], 34);
                byte[] h = t["hmtx"];
                // hmtx must be at least as long as the layout these two counts imply.
                if (n == 0 || h.Length < 4 * n + 2 * (glyphs - n)) throw new InvalidDataException("hmtx te kort");
                if (g >= n)
                {
                    // Extend the table before touching the value, so an advance on
                    // a glyph without its own entry never drags a neighbour along.
                    int last = U16(h, 4 * (n - 1));
                    // With 10 glyphs, n = 3 and g = 5, grown is 4 * 6 + 2 * 4 = 32 bytes; entries
                    // 3, 4 and 5 get glyph 2's advance with their own lsbs, and the lsbs of glyphs
                    // 6 to 9 move from offset 18 to offset 24.
                    var grown = new byte[4 * (g + 1) + 2 * (glyphs - g - 1)];
                    Buffer.BlockCopy(h, 0, grown, 0, 4 * n);
                    for (int z = n; z <= g; z++) { W16(grown, 4 * z, last); W16(grown, 4 * z + 2, S16(h, 4 * n + 2 * (z - n))); }
                    Buffer.BlockCopy(h, 4 * n + 2 * (g + 1 - n), grown, 4 * (g + 1), 2 * (glyphs - g - 1));
                    t["hmtx"] = h = grown;
                    // numberOfHMetrics becomes g + 1 to match the new layout.
                    W16(t["hhea"], 34, g + 1);
                }
                // The new advance goes into glyph g's long entry; its lsb is left as it was.
                W16(h, 4 * g, width);
                // hhea offset 10 holds the widest advance; it is raised when the new width exceeds
                // it and is never lowered.
                if (width > U16(t["hhea"], 10)) W16(t["hhea"], 10, width);
            }

            // The name table is rebuilt for every request, using set.family and set.style.
            t["name"] = NewNames(t["name"], r.SetFamily, r.SetStyle);
            // hdmx, LTSH and VDMX hold per-size data derived from the metrics being edited, and a
            // DSIG signature would not match the changed bytes, so all four are dropped.
            foreach (string tag in new[] { "hdmx", "LTSH", "VDMX", "DSIG" }) t.Remove(tag);
            // WriteTables sorts the tags, so the dictionary order does not matter.
            return WriteTables(ver, t.Select(kv => (kv.Key, kv.Value)));
        }

        // ---- files ----------------------------------------------------------------

        public static List<string> InstalledFonts()
        {
            // Candidates come from the Windows font folder, the per-user font folder under local
            // application data, and the registry font list under both the machine and user hives.
            string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            var files = new List<string>();
            foreach (string dir in new[] { system, user })
                try { if (Directory.Exists(dir)) files.AddRange(Directory.EnumerateFiles(dir)); } catch { }
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (RegistryView view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default })
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                        {
                            // This continue moves to the next view after the using blocks have
                            // disposed their keys.
                            if (key == null) continue;
                            foreach (string n in key.GetValueNames())
                            {
                                string v = key.GetValue(n) as string;
                                // Bare file names from the user hive resolve against the user font
                                // folder and those from the machine hive against the Windows font
                                // folder.
                                if (v != null && v.Length > 0) files.Add(Path.IsPathRooted(v) ? v : Path.Combine(hive == RegistryHive.CurrentUser ? user : system, v));
                            }
                        }
                    }
                    catch { }
            // Only .ttf and .otf paths are kept, made absolute and deduplicated without case; a
            // path that GetFullPath rejects is dropped.
            return files.Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                .Select(f => { try { return Path.GetFullPath(f); } catch { return null; } })
                .Where(f => f != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // What a file looks like from its first bytes: the table tags and the name table
        private static (uint version, bool isGlyf, bool isCff, byte[] name)? Peek(string path)
        {
            // Reads only the 12-byte header, the table directory and, when it is at most 4 MiB and
            // lies inside the file, the name table; any I/O error, short read or unlisted version
            // returns null.
            try
            {
                // FileShare.ReadWrite lets the file open even while another process has it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var head = new byte[12];
                    if (fs.Read(head, 0, 12) != 12) return null;
                    uint ver = U32(head, 0);
                    // Only the three listed version values are accepted; any other file is not a
                    // candidate.
                    if (ver != 0x00010000 && ver != 0x74727565 && ver != 0x4F54544F) return null;
                    int count = U16(head, 4);
                    var dir = new byte[16 * count];
                    if (fs.Read(dir, 0, dir.Length) != dir.Length) return null;
                    bool glyf = false, cff = false;
                    byte[] name = null;
                    for (int i = 0; i < count; i++)
                    {
                        string tag = Encoding.ASCII.GetString(dir, 16 * i, 4);
                        if (tag == "glyf") glyf = true;
                        if (tag == "CFF " || tag == "CFF2") cff = true;
                        if (tag == "name")
                        {
                            long off = U32(dir, 16 * i + 8), len = U32(dir, 16 * i + 12);
                            if (len <= 4 * 1024 * 1024 && off + len <= fs.Length)
                            {
                                name = new byte[len];
                                fs.Position = off;
                                if (fs.Read(name, 0, name.Length) != name.Length) name = null;
                            }
                        }
                    }
                    // name is null when the font has no readable name table, and NameMatches then
                    // finds no records.
                    return (ver, glyf, cff, name);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first usable candidate or null. Files listed in find.files come first and
        /// are taken without a name check, while every other file must match through NameMatches; a
        /// CFF match adds a note and the search goes on. In SelfTest the listed Gevraagd.otf is CFF
        /// and noted, and then "eigen naam.ttf" matches by its name table.
        /// </summary>
        public static string Find(Request r, IList<string> files, List<string> notes)
        {
            // Only the file name part is compared, without case, so "C:\Windows\Fonts\ARIAL.TTF"
            // matches a listed "arial.ttf".
            var wanted = new HashSet<string>(r.Files, StringComparer.OrdinalIgnoreCase);
            var pass = files.Where(f => wanted.Contains(Path.GetFileName(f)))
                .Concat(files.Where(f => !wanted.Contains(Path.GetFileName(f))));
            // byName is true for files not in the list, and only those must pass NameMatches.
            foreach (var path in pass.Select(f => (f, byName: !wanted.Contains(Path.GetFileName(f)))))
            {
                var f = Peek(path.f);
                if (f == null) continue;
                if (path.byName && !NameMatches(f.Value.name, r.Family, r.Style)) continue;
                // A match without glyf, or with a CFF table or the CFF version value, is noted and
                // passed over.
                if (!f.Value.isGlyf || f.Value.isCff || f.Value.version == 0x4F54544F) { notes.Add(T.S(Path.GetFileName(path.f) + " overgeslagen: OpenType met CFF, geen TrueType", Path.GetFileName(path.f) + " passed over: OpenType with CFF, not TrueType")); continue; }
                return path.f;
            }
            return null;
        }

        // requests: (source label, JSON text) per mod file
        public static void Apply(IList<(string source, string json)> requests, Func<string, bool> hasTarget,
                                 Action<string, byte[]> set, Action<string> log, IList<string> files = null)
        {
            // Each request is handled on its own, so a failure in one is logged and the rest still
            // run; log may be null, while hasTarget and set are called as given.
            foreach (var entry in requests)
            {
                Request r;
                // A request that does not parse is logged with the parser's message and skipped.
                try { r = Parse(entry.source, entry.json); }
                catch (Exception e) { if (log != null) log(T.S("Let op: " + entry.source + " niet gelezen: " + e.Message, "Warning: " + entry.source + " not read: " + e.Message)); continue; }
                // Targets hasTarget refuses are reported; a request with no accepted target does
                // no font work at all.
                var granted = r.Targets.Where(hasTarget).ToList();
                var denied = r.Targets.Except(granted).ToList();
                if (denied.Count > 0 && log != null) log(T.S("Let op: " + entry.source + ": niet in de mods: " + string.Join(", ", denied), "Warning: " + entry.source + ": not in the mods: " + string.Join(", ", denied)));
                if (granted.Count == 0) continue;
                var notes = new List<string>();
                string path = null;
                byte[] wanted = null;
                string failed = null;
                try
                {
                    // files is assigned here, so the installed font list is built at most once per
                    // call and reused by later requests.
                    if (files == null) files = InstalledFonts();
                    path = Find(r, files, notes);
                    // When Find returns null, wanted stays null and the not-found message follows;
                    // an exception from reading or Make is kept in failed so the message can name
                    // the file and the reason.
                    if (path != null) wanted = Make(File.ReadAllBytes(path), r);
                }
                catch (Exception e) { failed = e.Message; wanted = null; }
                // Notes from Find are logged whether or not a font was found.
                foreach (string n in notes)
                    if (log != null) log("  " + r.SetFamily + ": " + n);
                if (wanted == null)
                {
                    if (log != null) log(failed == null
                        ? T.S("Lettertype " + r.SetFamily + ": " + r.What + " niet gevonden op deze pc: vervanglettertype van de mod", "Font " + r.SetFamily + ": " + r.What + " not found on this pc: the mod's stand-in font")
                        : T.S("Lettertype " + r.SetFamily + ": " + r.What + " (" + Path.GetFileName(path) + ") niet bruikbaar (" + failed + "): vervanglettertype van de mod", "Font " + r.SetFamily + ": " + r.What + " (" + Path.GetFileName(path) + ") not usable (" + failed + "): the mod's stand-in font"));
                    continue;
                }
                // Every accepted target receives the same byte array.
                foreach (string target in granted) set(target, wanted);
                if (log != null) log(T.S(string.Format("Lettertype {0}: {1} van deze pc gebruikt ({2}, {3} bestanden)", r.SetFamily, r.What, Path.GetFileName(path), granted.Count), string.Format("Font {0}: {1} of this pc used ({2}, {3} files)", r.SetFamily, r.What, Path.GetFileName(path), granted.Count)));
            }
        }

        // ---- self test ------------------------------------------------------------

        private static int Lsb(Dictionary<string, byte[]> t, int i, int nh)
        {
            // Reads glyph i's left side bearing from either part of hmtx: the long entry when i <
            // nh, else the short list, so nh = 3 and i = 5 read offset 12 + 4 = 16.
            return i < nh ? S16(t["hmtx"], 4 * i + 2) : S16(t["hmtx"], 4 * nh + 2 * (i - nh));
        }

        /// <summary>
        /// Runs Parse, Find, NameMatches, Apply and Make against the given TrueType file, writing
        /// fixtures and results under outDir; each check prints one line, and the result is 0 when
        /// all pass, else 1. The font needs name records 1 and 2 and cmap entries for space and
        /// '0'.
        /// </summary>
        public static int SelfTest(string ttf, string outDir, Action<string> say)
        {
            int bad = 0;
            Action<bool, string> expect = (ok, what) => { say((ok ? "ok    " : "FOUT  ") + what); if (!ok) bad++; };
            byte[] src = File.ReadAllBytes(ttf);
            var tables = ReadTables(src).tables;
            byte[] name = tables.First(x => x.tag == "name").data;
            var recs = Names(name);
            // Family and style prefer typographic names 16/17 and fall back to 1/2; the request's
            // find block uses them.
            string family = recs.Where(x => x.name == 16).Select(x => x.text).FirstOrDefault() ?? recs.First(x => x.name == 1).text;
            string style = recs.Where(x => x.name == 17).Select(x => x.text).FirstOrDefault() ?? recs.First(x => x.name == 2).text;
            say("bron: " + Path.GetFileName(ttf) + " = " + family + " " + style);

            Directory.CreateDirectory(outDir);
            string fonts = Path.Combine(outDir, "fonts");
            Directory.CreateDirectory(fonts);
            // The fonts folder is emptied first, so only the three fixtures below are candidates.
            foreach (string f in Directory.GetFiles(fonts)) File.Delete(f);
            File.WriteAllBytes(Path.Combine(fonts, "eigen naam.ttf"), src);
            // Gevraagd.otf is listed in the request but built with the CFF version value, a dummy
            // CFF table and no glyf or loca, so Find must note it and move on; andere.ttf carries
            // another family and style and must not match.
            var cff = tables.Where(t => t.tag != "glyf" && t.tag != "loca").Concat(new[] { ("CFF ", new byte[16]) });
            File.WriteAllBytes(Path.Combine(fonts, "Gevraagd.otf"), WriteTables(0x4F54544F, cff));
            File.WriteAllBytes(Path.Combine(fonts, "andere.ttf"), WriteTables(0x00010000, tables.Select(x => x.tag == "name" ? (x.tag, NewNames(x.data, "Iets Anders", "Bold")) : x)));

            // The request as it would be written by a mod author
            string json =
@"{
  ""targets"": [""data/ui/fonts/EQ_B.ttf"", ""data/ui/fonts/Japanese/EQ_B.ttf"", ""data/ui/fonts/Weg/EQ_B.ttf""],
  ""find"": {""family"": """ + family + @""", ""style"": """ + style + @""", ""files"": [""Gevraagd.otf"", ""Bestaat-niet.ttf""]},
  ""set"": {""family"": ""EQ_B"", ""unitsPerEm"": 1234,
          ""hhea"": {""ascent"": 1100, ""descent"": -300, ""lineGap"": 0},
          ""OS/2"": {""sTypoAscender"": 1000, ""sTypoDescender"": -250, ""sTypoLineGap"": 20, ""usWinAscent"": 1150, ""usWinDescent"": 320},
          ""advance"": {""U+0020"": 170, ""0"": 777}}
}
".Replace("\r\n", "\n");
            File.WriteAllText(Path.Combine(outDir, "brinemex_font_test.json"), json);

            var r = Parse("test", json);
            // The 8 fields are the three hhea and five OS/2 entries; UnitsPerEm comes from
            // set.unitsPerEm.
            expect(r.Targets.Count == 3 && r.UnitsPerEm == 1234 && r.Fields.Count == 8 && r.Advances.Count == 2, "json gelezen");
            // Each altered JSON must throw a FormatException: an unknown field, a missing
            // set.family, and a non-integer unitsPerEm.
            foreach (var bad2 in new[] {
                (json.Replace("\"lineGap\"", "\"lineGapp\""), "een onbekend veld"),
                (json.Replace("\"family\": \"EQ_B\", ", ""), "set.family ontbreekt"),
                (json.Replace("1234", "12.5"), "upm geen geheel getal") })
            {
                bool threw = false;
                try { Parse("test", bad2.Item1); } catch (FormatException) { threw = true; }
                expect(threw, "json fout: " + bad2.Item2);
            }

            var log = new List<string>();
            // Sorting makes the candidate order the same on every run.
            var files = Directory.GetFiles(fonts).OrderBy(f => f, StringComparer.Ordinal).ToList();
            string found = Find(r, files, log);
            // Gevraagd.otf comes first as a listed file and is noted as CFF, so "eigen naam.ttf"
            // must then be found by its name table; the listed Bestaat-niet.ttf is not among the
            // files.
            expect(found != null && Path.GetFileName(found) == "eigen naam.ttf", "gevonden op de naamtabel onder een andere bestandsnaam: " + Path.GetFileName(found ?? "-"));
            expect(log.Count == 1 && log[0].Contains("Gevraagd.otf"), "CFF-bestand overgeslagen met een melding");
            // The same family with another style must find nothing.
            expect(Find(new Request { Family = family, Style = style == "Bold" ? "Light" : "Bold" }, files, new List<string>()) == null,
                "een andere stijl wordt niet gevonden");

            // A family whose name is spelled in several ways still matches
            expect(NameMatches(NewNames(name, family + " " + style, "Regular"), family, style), "familie 'X SemiBold' met stijl Regular telt ook");
            // Norm folds case and spaces, so an uppercased family without spaces, or one with
            // doubled spaces, still matches.
            expect(NameMatches(name, family.Replace(" ", "").ToUpperInvariant(), style.ToLowerInvariant())
                && NameMatches(name, family.Replace(" ", "  "), style), "spaties en hoofdletters tellen niet ('PF Beau Sans Pro' = 'PF BeauSans Pro')");

            // Apply the request the way the mod-loading code does
            var notes = new List<string>();
            var written = new Dictionary<string, byte[]>();
            // hasTarget refuses paths containing /Weg/, so two of the three targets are written
            // and the third is reported.
            Apply(new[] { ("test.fifamod: brinemex_font/eq_b.json", json) }, p => !p.Contains("/Weg/"), (p, b) => written[p] = b, notes.Add, files);
            foreach (string note in notes) say("  log: " + note);
            expect(written.Count == 2 && notes.Any(l => l.Contains("gebruikt") || l.Contains(" used")), "twee targets geschreven, regel 'gebruikt' in het verslag");
            expect(notes.Any(l => l.Contains("data/ui/fonts/Weg/EQ_B.ttf")), "een target dat niet in de mods zit wordt gemeld");

            var missNotes = new List<string>();
            var nothing = new Dictionary<string, byte[]>();
            // With andere.ttf as the only candidate nothing matches, so nothing is written and the
            // not-found message is logged.
            Apply(new[] { ("test", json) }, p => true, (p, b) => nothing[p] = b, missNotes.Add,
                new List<string> { Path.Combine(fonts, "andere.ttf") });   // wrong family and wrong style
            expect(nothing.Count == 0 && missNotes.Any(l => l.Contains("niet gevonden") || l.Contains("not found")), "niet gevonden: niets geschreven, regel 'vervanglettertype'");

            // Takes one written font, or builds it with Make if Apply wrote none, so the checks
            // below still run.
            byte[] made = written.Values.FirstOrDefault() ?? Make(src, r);
            expect(ChecksumsValid(made), "checksums en checkSumAdjustment geldig");
            var m = ReadTables(made).tables.ToDictionary(x => x.tag, x => x.data);
            expect(U16(m["head"], 18) == 1234, "head.unitsPerEm = 1234");
            expect(S16(m["hhea"], 4) == 1100 && S16(m["hhea"], 6) == -300 && S16(m["hhea"], 8) == 0, "hhea ascent/descent/lineGap");
            expect(S16(m["OS/2"], 68) == 1000 && S16(m["OS/2"], 70) == -250 && S16(m["OS/2"], 72) == 20
                && U16(m["OS/2"], 74) == 1150 && U16(m["OS/2"], 76) == 320, "OS/2 typo- en win-metrics");
            // Looks up the glyphs for space and '0' in the output cmap to check their advances.
            int spc = Glyph(m["cmap"], 0x20), zero = Glyph(m["cmap"], '0');
            expect(U16(m["hmtx"], 4 * spc) == 170 && U16(m["hmtx"], 4 * zero) == 777, "advance spatie 170, '0' 777");
            var newRecs = Names(m["name"]);
            // ID 1 must appear exactly twice, once for Windows and once for Macintosh.
            expect(newRecs.Where(x => x.name == 1).All(x => x.text == "EQ_B") && newRecs.Count(x => x.name == 1) == 2, "naam ID 1 = EQ_B (Windows en Mac)");
            expect(newRecs.Any(x => x.name == 4 && x.text == "EQ_B") && newRecs.Any(x => x.name == 6 && x.text == "EQ_B") && !newRecs.Any(x => x.name == 16 || x.name == 17), "ID 4 en 6 = EQ_B, geen 16/17");
            // The glyph outlines must come through byte for byte.
            expect(m["glyf"].SequenceEqual(tables.First(x => x.tag == "glyf").data), "glyf ongewijzigd");
            expect(!m.ContainsKey("DSIG") && !m.ContainsKey("hdmx"), "DSIG en hdmx weg");

            // A font whose space glyph has no hmtx entry of its own: setting its
            // advance must grow the table without shifting any left side bearing.
            var copy = tables.ToDictionary(x => x.tag, x => (byte[])x.data.Clone());
            // Rebuilds hmtx so that only the first m0 glyphs have long entries, where m0 is the
            // space glyph's id but at least 1; the space glyph and every glyph after it keep only
            // their lsb.
            int nh = U16(copy["hhea"], 34), gl = U16(copy["maxp"], 4), sp = Glyph(copy["cmap"], 0x20);
            int m0 = Math.Max(1, sp), z0 = gl - m0;
            var hmtx = new byte[4 * m0 + 2 * z0];
            Buffer.BlockCopy(copy["hmtx"], 0, hmtx, 0, 4 * m0);
            // Each lsb is copied from whichever part of the source hmtx held it.
            for (int i = m0; i < gl; i++) W16(hmtx, 4 * m0 + 2 * (i - m0), i < nh ? S16(copy["hmtx"], 4 * i + 2) : S16(copy["hmtx"], 4 * nh + 2 * (i - nh)));
            copy["hmtx"] = hmtx;
            W16(copy["hhea"], 34, m0);
            // Makes a font with only an advance for the space, so Make must grow hmtx up to the
            // space glyph.
            var ext = ReadTables(Make(WriteTables(0x00010000, copy.Select(kv => (kv.Key, kv.Value))), new Request { SetFamily = "EQ_B", Advances = { (0x20, 170) } })).tables;
            var m2 = ext.ToDictionary(x => x.tag, x => x.data);
            // le is the last glyph's lsb after the edit and lsb2 the same lsb before it; they are
            // equal only if growing hmtx shifted no lsb.
            int le = Lsb(m2, gl - 1, U16(m2["hhea"], 34)), lsb2 = S16(hmtx, 4 * m0 + 2 * (gl - 1 - m0));
            // numberOfHMetrics must become sp + 1, the space advance 170, and the hmtx length must
            // fit the new count exactly.
            expect(sp >= 1 && U16(m2["hhea"], 34) == Math.Max(m0, sp + 1) && U16(m2["hmtx"], 4 * sp) == 170
                && le == lsb2 && m2["hmtx"].Length == 4 * U16(m2["hhea"], 34) + 2 * (gl - U16(m2["hhea"], 34)),
                "advance van een glyph zonder eigen advance (glyph " + sp + ", numberOfHMetrics " + m0 + " -> " + U16(m2["hhea"], 34) + ")");

            foreach (var kv in written)
            {
                // Output paths drop the data/ui/fonts/ prefix, so data/ui/fonts/Japanese/EQ_B.ttf
                // is written to Japanese/EQ_B.ttf under outDir with the platform's separator.
                string path = Path.Combine(outDir, kv.Key.Substring("data/ui/fonts/".Length).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, kv.Value);
            }
            say(bad == 0 ? "alles goed" : bad + " fout");
            return bad == 0 ? 0 : 1;
        }
    }
}
