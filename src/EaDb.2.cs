/*
 * Reads and writes a binary database container made of named tables, and converts each table's
 * packed records to and from rows of named values. EaDb.Parse splits the file into a table
 * directory and per-table fields, records and string heap, and EaDb.Build lays them out again with
 * fresh offsets and checksums. EaMeta reads XML metadata that gives each short field name a long
 * name, a key flag and a low bound. EaRows combines a table with its metadata to decode rows; Save
 * re-encodes them into the table's records and heap, and EaDb.Build then serialises the result.
 * String heaps can be Huffman-coded by EaHuffman, whose tree is stored at the start of the heap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>EA .db container holding the data tables.</summary>
    internal sealed class EaDb
    {
        /// <summary>
        /// Code page 28591 maps each byte to one char and back, so 4-byte table and field short
        /// names round-trip unchanged.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Parse rejects input unless the first 8 bytes match this exactly, and Build writes it
        /// back as the first 8 bytes of the header.
        /// </summary>
        private static readonly byte[] Magic = { 0x44, 0x42, 0, 8, 0, 0, 0, 0 };

        /// <summary>
        /// Table short names in the order of the file's directory; this can differ from Tables,
        /// which Parse fills in heap-offset order.
        /// </summary>
        public List<string> Order = new List<string>();
        public List<EaTable> Tables = new List<EaTable>();
        /// <summary>
        /// Header bytes 12 to 15, kept as read and written back unchanged by Build.
        /// </summary>
        public byte[] HeadRest = new byte[4];

        /// <summary>
        /// Throws InvalidOperationException when no table has this short name.
        /// </summary>
        public EaTable Table(string shortName) => Tables.First(t => t.Short == shortName);

        public static EaDb Parse(byte[] data)
        {
            // File layout: 8 magic bytes, total length at 8, HeadRest at 12, table count at 16, a
            // checksum at 20, then one 8-byte directory entry per table (4-byte name, 4-byte heap
            // offset) and a 4-byte checksum; Parse reads no checksum.
            for (int k = 0; k < 8; k++) if (data[k] != Magic[k]) throw new FormatException("not an EA DB file");
            var db = new EaDb();
            Buffer.BlockCopy(data, 12, db.HeadRest, 0, 4);
            int nt = BitConverter.ToInt32(data, 16);
            // Table offsets count from the end of the directory checksum; with 3 tables the heaps
            // start at 24 + 24 + 4 = 52.
            int globalHdr = 24 + 8 * nt + 4;
            var order = new List<(string name, int off)>();
            for (int i = 0; i < nt; i++)
                order.Add((Latin1.GetString(data, 24 + 8 * i, 4), BitConverter.ToInt32(data, 28 + 8 * i)));
            db.Order = order.Select(e => e.name).ToList();
            // Tables are read in offset order, so Tables ends up in on-disk order while Order
            // keeps the directory order.
            foreach (var (name, off) in order.OrderBy(e => e.off))
            {
                int p = globalHdr + off;
                var t = new EaTable { Short = name };
                // Table header: flags, record size, record bits, string heap size, record count
                // (16-bit), valid count (16-bit); HdrRest copies the 12 bytes from p+20, which
                // also take in the field count at p+24.
                t.Flags = BitConverter.ToInt32(data, p);
                t.RecSize = BitConverter.ToInt32(data, p + 4);
                t.RecBits = BitConverter.ToInt32(data, p + 8);
                int subsize = BitConverter.ToInt32(data, p + 12);
                int nrec = BitConverter.ToUInt16(data, p + 16);
                t.Valid = BitConverter.ToUInt16(data, p + 18);
                Buffer.BlockCopy(data, p + 20, t.HdrRest, 0, 12);
                int nf = BitConverter.ToInt32(data, p + 24);
                // Field descriptors start 36 bytes into the table, 16 bytes each: type, bit
                // offset, 4-byte short name, bit width.
                int off2 = p + 36;
                for (int i = 0; i < nf; i++, off2 += 16)
                    t.Fields.Add(new EaField
                    {
                        Type = BitConverter.ToInt32(data, off2),
                        Bit = BitConverter.ToInt32(data, off2 + 4),
                        Short = Latin1.GetString(data, off2 + 8, 4),
                        Bits = BitConverter.ToInt32(data, off2 + 12),
                    });
                // Records follow the descriptors back to back, each RecSize bytes.
                for (int r = 0; r < nrec; r++)
                {
                    var rec = new byte[t.RecSize];
                    Buffer.BlockCopy(data, off2 + r * t.RecSize, rec, 0, t.RecSize);
                    t.Records.Add(rec);
                }
                off2 += nrec * t.RecSize;
                // The heap size is clamped to the bytes left in the file, so a heap that runs past
                // the end is cut short, not an exception.
                int strlen = Math.Max(0, Math.Min(subsize, data.Length - off2));
                t.Strings = new byte[strlen];
                Buffer.BlockCopy(data, off2, t.Strings, 0, strlen);
                db.Tables.Add(t);
            }
            return db;
        }

        /// <summary>
        /// Each table's bytes come from EaTable.Build, and heap offsets are recomputed in Tables
        /// order, so tables may be reordered or resized before calling this.
        /// </summary>
        public byte[] Build()
        {
            var heaps = new List<byte[]>();
            var heapOff = new Dictionary<string, int>();
            int pos = 0;
            foreach (var t in Tables)
            {
                byte[] h = t.Build();
                heapOff[t.Short] = pos;
                heaps.Add(h);
                pos += h.Length;
            }
            var order = new byte[8 * Order.Count];
            for (int i = 0; i < Order.Count; i++)
            {
                Buffer.BlockCopy(Latin1.GetBytes(Order[i]), 0, order, 8 * i, 4);
                // Every name in Order must belong to a table in Tables, or the dictionary lookup
                // throws, and must give at least 4 Latin-1 bytes for the copy.
                Buffer.BlockCopy(BitConverter.GetBytes(heapOff[Order[i]]), 0, order, 8 * i + 4, 4);
            }
            // 0x10 + 8 covers the 20-byte header plus its 4-byte checksum; the directory, its
            // checksum and all heaps follow.
            int total = 0x10 + 8 + order.Length + 4 + pos;
            var head = new byte[20];
            Buffer.BlockCopy(Magic, 0, head, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(total), 0, head, 8, 4);
            Buffer.BlockCopy(HeadRest, 0, head, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(Order.Count), 0, head, 16, 4);
            var outp = new byte[total];
            int o = 0;
            void Put(byte[] src) { Buffer.BlockCopy(src, 0, outp, o, src.Length); o += src.Length; }
            Put(head);
            // The header checksum covers all 20 bytes written above, total length included, so
            // everything in head must be final before this call.
            Put(BitConverter.GetBytes(EaCrc.Crc(head)));
            Put(order);
            Put(BitConverter.GetBytes(EaCrc.Crc(order)));
            foreach (var h in heaps) Put(h);
            return outp;
        }
    }

    /// <summary>A meta.xml table node: shortname/field order/per-field meta-attributes.</summary>
    internal sealed class EaMetaTable
    {
        public string Short;
        public List<string> FieldOrder = new List<string>();
        public Dictionary<string, Dictionary<string, string>> Fields = new Dictionary<string, Dictionary<string, string>>();
    }

    internal static class EaMeta
    {
        /// <summary>
        /// Needs name="..." to come directly before shortname="..."; the lazy body match stops at
        /// the first closing table tag, so tables cannot nest.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TableRx =
            new System.Text.RegularExpressions.Regex("<table name=\"([^\"]+)\" shortname=\"([^\"]+)\"[^>]*>(.*?)</table>",
                System.Text.RegularExpressions.RegexOptions.Singleline);
        private static readonly System.Text.RegularExpressions.Regex FieldRx = new System.Text.RegularExpressions.Regex("<field[^>]*/>");
        private static readonly System.Text.RegularExpressions.Regex AttrRx = new System.Text.RegularExpressions.Regex("(\\w+)=\"([^\"]*)\"");

        /// <summary>
        /// Returns metadata keyed by the table's long name; when two tables share a long name the
        /// later one wins.
        /// </summary>
        public static Dictionary<string, EaMetaTable> Parse(string xml)
        {
            // single pass over the document: a <table>'s name="X" is followed by arbitrary
            // content, and a regex per lookup name would rescan from the top each time
            var metas = new Dictionary<string, EaMetaTable>();
            foreach (System.Text.RegularExpressions.Match tm in TableRx.Matches(xml))
            {
                var mt = new EaMetaTable { Short = tm.Groups[2].Value };
                foreach (System.Text.RegularExpressions.Match fm in FieldRx.Matches(tm.Groups[3].Value))
                {
                    var d = new Dictionary<string, string>();
                    foreach (System.Text.RegularExpressions.Match a in AttrRx.Matches(fm.Value)) d[a.Groups[1].Value] = a.Groups[2].Value;
                    // A field element without a name attribute throws KeyNotFoundException here.
                    string n = d["name"];
                    // A repeated field name keeps the position of its first appearance, but its
                    // attributes are taken from the last one.
                    if (!mt.Fields.ContainsKey(n)) mt.FieldOrder.Add(n);
                    mt.Fields[n] = d;
                }
                metas[tm.Groups[1].Value] = mt;
            }
            return metas;
        }

        /// <summary>
        /// With no rangelow attribute the bound is 0, so stored values are used as they are.
        /// </summary>
        public static long RangeLow(Dictionary<string, string> a) =>
            a.TryGetValue("rangelow", out var v) ? long.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>String codec: Huffman coding over the table's own string heap.</summary>
    internal sealed class EaHuffman
    {
        public readonly byte[] Tree;
        /// <summary>
        /// Each node holds two children, bit 0 then bit 1, each as a (kind, value) byte pair: kind
        /// 0 is a leaf carrying a byte value, any other kind is the index of the next node, and
        /// node 0 is the root.
        /// </summary>
        private readonly byte[][] _nodes;
        private readonly Dictionary<byte, (ulong code, int len)> _codes = new Dictionary<byte, (ulong, int)>();

        public EaHuffman(byte[] tree)
        {
            Tree = tree;
            // Any bytes past the last whole 4-byte node are ignored.
            int n = tree.Length / 4;
            _nodes = new byte[n][];
            for (int i = 0; i < n; i++)
            {
                _nodes[i] = new byte[4];
                Buffer.BlockCopy(tree, 4 * i, _nodes[i], 0, 4);
            }
            if (n == 0) return;
            // Depth-first walk from the root that records, for each leaf byte, its bit path read
            // from the root down.
            var stack = new List<(int node, ulong code, int len)> { (0, 0, 0) };
            while (stack.Count > 0)
            {
                var (node, code, len) = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                for (int b = 0; b < 2; b++)
                {
                    byte kind = _nodes[node][2 * b], val = _nodes[node][2 * b + 1];
                    ulong c = (code << 1) | (uint)b;
                    // Codes are kept in a ulong, so a path deeper than 64 bits is rejected.
                    if (len + 1 > 64) throw new FormatException("Huffman code longer than 64 bits");
                    if (kind == 0) _codes[val] = (c, len + 1);
                    else stack.Add((kind, c, len + 1));
                }
            }
        }

        /// <summary>builder: frequency Huffman over the UTF-8 bytes in <paramref name="strings"/></summary>
        public static EaHuffman Build(IEnumerable<string> strings)
        {
            var counts = new SortedDictionary<int, long>();
            // Frequencies are counted over UTF-8 bytes, not chars, since Decode and Encode work on
            // bytes.
            foreach (var s in strings) foreach (byte B in Encoding.UTF8.GetBytes(s)) counts[B] = counts.TryGetValue(B, out var c) ? c + 1 : 1;
            // With fewer than 2 distinct bytes, space and 'a' are added with count 1 so the root
            // is an internal node; for "aaa" the tree gets leaves 'a' (count 3) and space (count
            // 1).
            if (counts.Count < 2) { if (!counts.ContainsKey(32)) counts[32] = 1; if (!counts.ContainsKey(97)) counts[97] = 1; }
            // Ties on count are broken by a unique sequence number, so no two entries compare
            // equal and the SortedSet never drops one.
            var heap = new SortedSet<(long, int, HNode)>(System.Collections.Generic.Comparer<(long, int, HNode)>.Create(
                (x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2)));
            int seq = 0;
            foreach (var kv in counts) heap.Add((kv.Value, seq++, new HNode { Leaf = true, Value = (byte)kv.Key }));
            while (heap.Count > 1)
            {
                var a = heap.Min; heap.Remove(a);
                var b = heap.Min; heap.Remove(b);
                heap.Add((a.Item1 + b.Item1, ++seq, new HNode { A = a.Item3, B = b.Item3 }));
            }
            var internal2 = new List<HNode>();
            // Breadth-first order puts the root at index 0, which is why kind 0 can mean leaf: no
            // child ever points back to the root.
            var q = new Queue<HNode>(); q.Enqueue(heap.Min.Item3);
            while (q.Count > 0)
            {
                var n = q.Dequeue();
                if (n.Leaf) continue;
                internal2.Add(n); q.Enqueue(n.A); q.Enqueue(n.B);
            }
            // 256 distinct byte values give at most 255 internal nodes, each of which must fit a
            // one-byte index.
            if (internal2.Count > 255) throw new FormatException("Huffman tree too big for one-byte node indexes");
            var idx = new Dictionary<HNode, int>();
            for (int i = 0; i < internal2.Count; i++) idx[internal2[i]] = i;
            var tree = new List<byte>();
            foreach (var n in internal2)
                foreach (var ch in new[] { n.A, n.B })
                {
                    tree.Add(ch.Leaf ? (byte)0 : (byte)idx[ch]);
                    tree.Add(ch.Leaf ? ch.Value : (byte)0);
                }
            return new EaHuffman(tree.ToArray());
        }

        private sealed class HNode { public bool Leaf; public byte Value; public HNode A, B; }

        /// <summary>
        /// The length prefix is the number of decoded UTF-8 bytes, one byte or two big-endian; bits
        /// are read from the most significant bit of each byte, and every leaf returns the walk to
        /// the root.
        /// </summary>
        public string Decode(byte[] block, int off, bool isLong)
        {
            int len = isLong ? (block[off] << 8 | block[off + 1]) : block[off];
            var outp = new byte[len];
            int got = 0, node = 0, databit = 0, p = off + (isLong ? 2 : 1);
            while (got < len)
            {
                int bit = (block[p + databit / 8] >> (7 - databit % 8)) & 1;
                databit++;
                byte k = _nodes[node][2 * bit], v = _nodes[node][2 * bit + 1];
                if (k == 0) { outp[got++] = v; node = 0; }
                else node = k;
            }
            return Encoding.UTF8.GetString(outp);
        }

        public byte[] Encode(string s, bool isLong)
        {
            var enc = Encoding.UTF8.GetBytes(s);
            // The byte count must fit the prefix: 255 for short strings, 65535 for long ones.
            if (enc.Length > (isLong ? 65535 : 255)) throw new FormatException("string too long: " + s);
            long bits = 0;
            foreach (var ch in enc)
            {
                // A null return tells Save the tree lacks a code for some byte and must be
                // rebuilt.
                if (!_codes.TryGetValue(ch, out var c)) return null; // needs a rebuild
                bits += c.len;
            }
            // Data bytes are bits / 8 + 1: 12 bits take 2 bytes and 16 bits take 3.
            int blen = (int)(bits / 8 + 1);
            int hdr = isLong ? 2 : 1;
            var block = new byte[hdr + blen];
            if (isLong) { block[0] = (byte)(enc.Length >> 8); block[1] = (byte)enc.Length; }
            else block[0] = (byte)enc.Length;
            long p = 0;
            foreach (var ch in enc)
            {
                var (code, len) = _codes[ch];
                // Code bits are written from the most significant bit down, matching Decode's read
                // order.
                for (int j = len - 1; j >= 0; j--, p++)
                    if ((code >> j & 1) != 0) block[hdr + p / 8] |= (byte)(0x80 >> (int)(p % 8));
            }
            return block;
        }
    }

    /// <summary>A table's decoded rows: every field resolved to a meta name, Huffman trees prepared.</summary>
    internal sealed class EaRows
    {
        public readonly EaTable T;
        /// <summary>
        /// Only table fields whose short name appears in the metadata are listed here, so other
        /// fields are neither decoded nor written by Save.
        /// </summary>
        public readonly List<(EaField f, string name, Dictionary<string, string> m)> Fields = new List<(EaField, string, Dictionary<string, string>)>();
        /// <summary>
        /// Long name of the first metadata field whose key attribute is exactly "True", or null if
        /// none is.
        /// </summary>
        public readonly string Key;
        public List<Dictionary<string, object>> Rows;
        /// <summary>
        /// String fields in bit-offset order; Save lays out each row's strings in the heap in this
        /// order.
        /// </summary>
        private readonly List<(EaField f, string name, Dictionary<string, string> m)> _strFields;
        private readonly EaHuffman _huff;

        public EaRows(EaTable table, EaMetaTable meta)
        {
            T = table;
            var byShort = new Dictionary<string, (string name, Dictionary<string, string> m)>();
            foreach (var nm in meta.FieldOrder) byShort[meta.Fields[nm]["shortname"]] = (nm, meta.Fields[nm]);
            foreach (var f in table.Fields)
                if (byShort.TryGetValue(f.Short, out var x)) Fields.Add((f, x.name, x.m));
            Key = meta.FieldOrder.FirstOrDefault(n => meta.Fields[n].TryGetValue("key", out var k) && k == "True");
            _strFields = Fields.Where(x => IsString(x.f.Type)).OrderBy(x => x.f.Bit).ToList();
            // Huffman-coded string heaps start with the coding tree, which ends where
            // the first referenced string begins.
            if ((table.Flags & 64) != 0 && table.Strings.Length > 0)
            {
                var refs = new SortedSet<ulong>();
                foreach (var rec in table.Records)
                    foreach (var fld in Fields)
                        if (IsString(fld.f.Type)) refs.Add(GetBits(rec, fld.f.Bit, 32));
                refs.Remove(0xFFFFFFFF);
                int treeLen = Math.Min(refs.Count > 0 ? (int)refs.Min : 0, table.Strings.Length);
                var tree = new byte[treeLen];
                Buffer.BlockCopy(table.Strings, 0, tree, 0, treeLen);
                _huff = new EaHuffman(tree);
            }
            Rows = table.Records.Select(Decode).ToList();
        }

        public static bool IsString(int type) => type == 13 || type == 14;

        /// <summary>
        /// Reads up to 8 little-endian bytes starting at byte bit / 8, shifts by bit % 8 and keeps
        /// the low n bits; for bit 13 and n 4 it reads from byte 1, shifts by 5 and masks with 0xF.
        /// </summary>
        public static ulong GetBits(byte[] rec, int bit, int n)
        {
            int o = bit >> 3;
            ulong v = 0;
            for (int k = 0; k < 8 && o + k < rec.Length; k++) v |= (ulong)rec[o + k] << (8 * k);
            v >>= bit & 7;
            return n < 64 ? v & ((1UL << n) - 1) : v;
        }

        /// <summary>
        /// ORs rather than stores, so the record must start zeroed; up to 9 bytes are touched
        /// because a shift of up to 7 can push a 64-bit value into a ninth byte.
        /// </summary>
        private static void OrBits(byte[] rec, int bit, ulong value)
        {
            int o = bit >> 3, s = bit & 7;
            for (int k = 0; k < 9 && o + k < rec.Length; k++)
            {
                // The guard avoids shifting a ulong by 64 or more, since C# masks the shift count
                // and would bring the whole value back.
                ulong part = k == 0 ? value << s : (8 * k - s >= 64 ? 0UL : value >> (8 * k - s));
                rec[o + k] |= (byte)part;
                // Stops once no higher bits of the value remain.
                if (k > 0 && (value >> (8 * k - s)) == 0) break;
            }
        }

        private Dictionary<string, object> Decode(byte[] rec)
        {
            var row = new Dictionary<string, object>();
            foreach (var (f, name, m) in Fields)
            {
                if (f.Type == 3) // integer
                    row[name] = (long)GetBits(rec, f.Bit, f.Bits) + EaMeta.RangeLow(m);
                else if (f.Type == 4) // float
                    row[name] = (double)BitConverter.ToSingle(BitConverter.GetBytes((uint)GetBits(rec, f.Bit, 32)), 0);
                else if (f.Type == 0) // fixed-width char array
                {
                    int o = f.Bit / 8;
                    // The width is clamped to the record end, and the text stops at the first zero
                    // byte, if any.
                    int n = Math.Max(0, Math.Min(f.Bits / 8, rec.Length - o));
                    int nul = Array.IndexOf(rec, (byte)0, o, n);
                    row[name] = Encoding.UTF8.GetString(rec, o, (nul < 0 ? o + n : nul) - o);
                }
                else if (IsString(f.Type))
                {
                    ulong off = GetBits(rec, f.Bit, 32);
                    bool isLong = f.Type == 14;
                    // 0xFFFFFFFF is the null marker, matching what Save writes for a null string.
                    if (off == 0xFFFFFFFF) row[name] = null;
                    else if (_huff != null) row[name] = _huff.Decode(T.Strings, (int)off, isLong);
                    else
                    {
                        var blk = T.Strings;
                        int p = (int)off;
                        int n = isLong ? (blk[p] << 8 | blk[p + 1]) : blk[p];
                        int hdr = isLong ? 2 : 1;
                        // An uncoded string is a length prefix then raw UTF-8, with the length
                        // clamped so a bad prefix cannot read past the heap.
                        row[name] = Encoding.UTF8.GetString(blk, p + hdr, Math.Min(n, blk.Length - p - hdr));
                    }
                }
            }
            return row;
        }

        /// <summary>key comparer: numbers numerically, strings ordinally</summary>
        private sealed class KeyComparer : System.Collections.Generic.IComparer<object>
        {
            public static readonly KeyComparer Instance = new KeyComparer();
            /// <summary>
            /// Two strings compare ordinally and two longs numerically; other pairs go through
            /// double, so a long and a double compare by value, null counts as 0 and a non-numeric
            /// string throws FormatException.
            /// </summary>
            public int Compare(object x, object y) =>
                x is string a && y is string b ? string.CompareOrdinal(a, b) :
                x is long a2 && y is long b2 ? a2.CompareTo(b2) :
                Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDouble(y, System.Globalization.CultureInfo.InvariantCulture));
        }

        public void Save()
        {
            var t = T;
            // OrderBy is stable, so rows with equal keys keep their relative order.
            if (Key != null) Rows = Rows.OrderBy(r => r[Key], KeyComparer.Instance).ToList();
            // string heap
            var strs = new List<string>();
            foreach (var row in Rows)
                foreach (var (f, name, m) in _strFields)
                    if (row[name] != null) strs.Add((string)row[name]);
            var heap = new List<byte>();
            EaHuffman H = null;
            // The old tree is reused if every distinct string encodes with it; otherwise one is
            // built from all current strings, and because the tree starts the heap the first
            // string offset equals its length, as the constructor expects.
            if ((t.Flags & 64) != 0)
            {
                H = _huff;
                if (H == null && strs.Count > 0) H = EaHuffman.Build(strs);
                else if (H != null)
                    foreach (var s in new System.Collections.Generic.HashSet<string>(strs))
                        if (H.Encode(s, true) == null) { H = EaHuffman.Build(strs); break; }
                if (H != null) heap.AddRange(H.Tree);
            }
            var offs = new List<Dictionary<string, int>>();
            foreach (var row in Rows)
            {
                var ofs = new Dictionary<string, int>();
                foreach (var (f, name, m) in _strFields)
                {
                    if (row[name] == null) continue;
                    // Offsets are heap positions at the moment each string is appended; equal
                    // strings are stored again, not shared.
                    ofs[name] = heap.Count;
                    string s = (string)row[name];
                    bool isLong = f.Type == 14;
                    if (H != null) heap.AddRange(H.Encode(s, isLong));
                    else
                    {
                        var enc = Encoding.UTF8.GetBytes(s);
                        if (isLong) { heap.Add((byte)(enc.Length >> 8)); heap.Add((byte)enc.Length); }
                        else heap.Add(checked((byte)enc.Length));
                        heap.AddRange(enc);
                    }
                }
                offs.Add(ofs);
            }
            var recs = new List<byte[]>(Rows.Count);
            for (int j = 0; j < Rows.Count; j++)
            {
                var row = Rows[j];
                var ofs = offs[j];
                // Each record starts zeroed, which OrBits relies on.
                var rec = new byte[t.RecSize];
                // fixed-width char fields are written after the bit-packed fields
                var charw = new List<(EaField f, byte[] bytes)>();
                foreach (var (f, name, m) in Fields)
                {
                    row.TryGetValue(name, out var val);
                    if (f.Type == 3)
                    {
                        long d = Convert.ToInt64(val, System.Globalization.CultureInfo.InvariantCulture) - EaMeta.RangeLow(m);
                        // The value minus rangelow must fit the field width: a 5-bit field with
                        // rangelow 0 takes 0 to 31, and 32 throws.
                        if (d < 0 || (f.Bits < 63 && d >= (1L << f.Bits)))
                            throw new FormatException($"{name} = {val} does not fit in {f.Bits} bits");
                        OrBits(rec, f.Bit, (ulong)d);
                    }
                    else if (f.Type == 4)
                        OrBits(rec, f.Bit, BitConverter.ToUInt32(BitConverter.GetBytes((float)Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture)), 0));
                    else if (IsString(f.Type)) OrBits(rec, f.Bit, val == null ? 0xFFFFFFFFUL : (ulong)ofs[name]);
                    else if (f.Type == 0)
                        charw.Add((f, Encoding.UTF8.GetBytes(val as string ?? "")));
                }
                foreach (var (f, bytes) in charw)
                {
                    int w = f.Bits / 8, o = f.Bit / 8;
                    // Text longer than the field width is cut to w bytes.
                    for (int k = 0; k < w && o + k < rec.Length; k++) rec[o + k] = k < bytes.Length ? bytes[k] : (byte)0;
                }
                recs.Add(rec);
            }
            t.Records = recs;
            // Throws OverflowException past 65535 rows, the limit of the 16-bit count.
            t.Valid = checked((ushort)recs.Count);
            t.Strings = heap.ToArray();
        }
    }
}
