/*
 * Reads and writes a binary bank of datasets in which each column's rows are stored in one of five
 * encodings: a constant, an arithmetic sequence, shifted offsets from a base, a lookup table with
 * packed indices, or raw 8-byte words. Read parses the header and each dataset table and decodes
 * every column into a list of longs. It then turns pointer columns of the dataset whose id is the
 * hash of "Chunks" into Guids, and string columns into texts, using a shared data block. Write
 * builds the file in memory and reorders the rows of every dataset in place by its index columns.
 * It picks the cheapest encoding per column, emits index tables, and fills all reference slots
 * once every position is known. SplitRes and JoinRes cut a .res container into bank, id array and
 * trailer, and put them back together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>Banken in het SBle-formaat: tabellen met gecomprimeerde kolommen.
    /// Kolomtype Boolean, Int32, UInt32, Int64, UInt64, Float32, Float64, String,
    /// Pointer; bij Pointer in de dataset Chunks zijn de waarden guids (unieke id's).</summary>
    sealed class NewWaveBank
    {
        /// <summary>
        /// Format codes kept in a column entry's format byte: ReadDataSet switches on them, and
        /// Format chooses among them when writing.
        /// </summary>
        public const byte Constant = 0, IndexFormula = 1, ShiftedBase = 2,
            LookupTable = 3, Raw = 4;
        /// <summary>
        /// Type codes used by Normal and ToRaw. On disk, Pointer and String values are offsets into
        /// the shared data block.
        /// </summary>
        public const byte Boolean = 0, Int32 = 1, UInt32 = 2, Int64 = 3,
            UInt64 = 4, Float32 = 5, Float64 = 6, String = 7, Pointer = 8;
        /// <summary>
        /// Magic words that Read and ReadDataSet compare with the first uint of the bank and of
        /// each dataset, and that Write emits.
        /// </summary>
        private const uint Sble = 0x656c4253, Tesd = 0x44534554;

        /// <summary>
        /// Written in list order; the list index is part of every reference key Write creates for a
        /// dataset.
        /// </summary>
        public List<DataSet> DataSets = new List<DataSet>();
        /// <summary>
        /// Size comes from offset 4 when reading; Write does not use this field and stores the real
        /// output length there instead.
        /// </summary>
        public uint Size, BankId, ProjectId;
        /// <summary>
        /// Read as an Int32 at offset 20 and written back unchanged.
        /// </summary>
        public int SbsNames;

        /// <summary>
        /// One column's rows, held in exactly one list: Guids for resolved pointer columns, Texts
        /// for string columns, Values for everything else.
        /// </summary>
        public sealed class Column
        {
            /// <summary>
            /// Compared with the Djb2 hash of a name by DataSet.Get.
            /// </summary>
            public uint Id;
            /// <summary>
            /// Format is the encoding found on disk. When writing, Format treats it as a hint: Raw
            /// forces raw words, LookupTable forces a table, and ShiftedBase rules out a table.
            /// </summary>
            public byte Type, Format;
            public List<Guid> Guids;
            public List<string> Texts;
            public List<long> Values = new List<long>();

            /// <summary>
            /// Takes the first non-null list in the order Guids, Texts, Values, so a column whose
            /// Guids or Texts were set reports their length.
            /// </summary>
            public int Count => Guids?.Count ?? Texts?.Count ?? Values.Count;
        }

        public sealed class DataSet
        {
            /// <summary>
            /// Id is matched against Djb2 of a dataset name by NewWaveBank.Get.
            /// </summary>
            public uint Id, SampleGroup;
            /// <summary>
            /// ReadDataSet decodes this many values per column; AddRow adds one, and Write encodes
            /// only this many values of each numeric column.
            /// </summary>
            public int Rows;
            public byte Type;
            public List<Column> Columns = new List<Column>();
            /// <summary>
            /// Columns that exist only as index keys. ReadDataSet rebuilds them from the index
            /// tables when their id is not a regular column.
            /// </summary>
            public List<Column> IndexColumns = new List<Column>();
            /// <summary>
            /// For each index, its key column ids in order. The last id varies fastest in the
            /// combination numbering used by ReadDataSet and IndexBlocks.
            /// </summary>
            public List<List<uint>> Indexes = new List<List<uint>>();

            public Column Get(string name)
            {
                // Hashes the name with Djb2, so two names with the same hash find the same column.
                return Get(Djb2(name));
            }

            public Column Get(uint id)
            {
                // Searches regular columns first, so a regular column wins over an index column
                // with the same id. Returns null when neither exists.
                return Columns.Concat(IndexColumns).FirstOrDefault(c => c.Id == id);
            }

            /// <summary>
            /// Regular columns first, then index columns; AddRow and Write's row reordering walk
            /// this order.
            /// </summary>
            public IEnumerable<Column> All => Columns.Concat(IndexColumns);

            /// <summary>Voegt een rij toe; ontbrekende kolommen krijgen een lege waarde.</summary>
            public void AddRow(Dictionary<uint, object> values)
            {
                // Works on a copy so the caller's dictionary is untouched. Each matched id is
                // removed, so anything left over names an id with no column.
                var rest = new Dictionary<uint, object>(values);
                foreach (Column c in All)
                {
                    // A missing id leaves value null, which becomes Guid.Empty, an empty string or
                    // zero below.
                    rest.TryGetValue(c.Id, out object value);
                    rest.Remove(c.Id);
                    // Only pointer columns whose Guids were filled by Read take Guids; any other
                    // pointer column stores an integer through ToRaw.
                    if (c.Type == Pointer && c.Guids != null)
                        c.Guids.Add(value is Guid g ? g : Guid.Empty);
                    else if (c.Type == String)
                        c.Texts.Add(value as string ?? "");
                    else
                        c.Values.Add(value == null ? 0L : Normal(ToRaw(value, c.Type), c.Type));
                }
                // The ids that were left over are listed in hexadecimal.
                if (rest.Count > 0)
                    throw new KeyNotFoundException("geen kolommen " + string.Join(", ", rest.Keys.Select(k => k.ToString("x"))));
                Rows++;
            }
        }

        public DataSet Get(string name)
        {
            // Compares the hash of the name with each dataset's Id and returns null when none
            // matches.
            return DataSets.FirstOrDefault(d => d.Id == Djb2(name));
        }

        /// <summary>
        /// Starts at 5381 and, for each UTF-8 byte, multiplies by 33 and then xors in the byte,
        /// since * binds tighter than ^. The uint wraps on overflow in the default unchecked
        /// context.
        /// </summary>
        public static uint Djb2(string text)
        {
            uint hash = 5381;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                hash = hash * 33u ^ b;
            return hash;
        }

        /// <summary>
        /// Brings a raw 64-bit word into the form kept in Values. Boolean is 1 only for exactly 1.
        /// Int32 sign-extends the low 32 bits, so 0xFFFFFFFF gives -1. UInt32 and Float32 keep the
        /// low 32 bits zero-extended, which for Float32 is the bit pattern. Every other type keeps
        /// all 64 bits.
        /// </summary>
        private static long Normal(ulong raw, byte type)
        {
            switch (type)
            {
                case Boolean: return raw == 1 ? (long)1 : (long)0;
                case Int32:   return (int)(uint)raw;
                case UInt32:  return (long)raw & 0xFFFFFFFF;
                case Float32: return (long)raw & 0xFFFFFFFF;
                default:      return (long)raw;
            }
        }

        /// <summary>Kolomwaarde naar het op schijf geschreven woord – het spiegelbeeld
        /// van het inlezen hierboven.</summary>
        private static ulong ToRaw(object value, byte type)
        {
            switch (value)
            {
                case float f when type == Float32: return BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
                case double d when type == Float32: return BitConverter.ToUInt32(BitConverter.GetBytes((float)d), 0);
                case double d when type == Float64: return BitConverter.ToUInt64(BitConverter.GetBytes(d), 0);
                case bool b: return b ? (ulong)1 : (ulong)0;
                // A negative int is sign-extended, for example -1 becomes all ones, and Normal
                // then trims it to the column type.
                case int i: return (ulong)i;
                case uint ui: return ui;
                case long l: return (ulong)l;
                case ulong ul: return ul;
                default: throw new ArgumentException("waarde " + value?.GetType().Name + " voor kolomtype " + type);
            }
        }

        /// <summary>
        /// Reads the low 32 bits as an IEEE single, which undoes how Float32 values are stored.
        /// </summary>
        public static float AsFloat(long v)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes((uint)v), 0);
        }

        private static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }

        /// <summary>
        /// Throws unless the range from at to at + length lies inside the array. Using long keeps
        /// the sum from overflowing.
        /// </summary>
        private static void Within(byte[] b, long at, long length)
        {
            if (at < 0 || length < 0 || at + length > b.Length)
                throw new InvalidOperationException("verwijzing buiten het bestand");
        }

        /// <summary>
        /// Assembles w bytes little-endian into the low bits, for w from 1 to 8. It does no bounds
        /// check itself, so callers check with Within first.
        /// </summary>
        private static ulong ReadWidth(byte[] b, int p, int w)
        {
            ulong value = 0;
            for (int i = 0; i < w; i++)
                value |= (ulong)b[p + i] << (8 * i);
            return value;
        }

        /// <summary>
        /// Smallest of 1, 2, 4 or 8 bytes that holds v. Any negative value yields 1.
        /// </summary>
        private static int UWidth(long v)
        {
            if (v <= 0xFF) return 1;
            if (v <= 0xFFFF) return 2;
            if (v <= 0xFFFFFFFF) return 4;
            return 8;
        }

        /// <summary>
        /// Same widths as UWidth for an unsigned value; it never returns 3.
        /// </summary>
        private static int UWidthU(ulong v)
        {
            if (v <= 0xFF) return 1;
            if (v <= 0xFFFF) return 2;
            if (v <= 0xFFFFFFFF) return 4;
            return 8;
        }

        /// <summary>
        /// Width for a value whose 2- and 4-byte entries are read back sign-extended. One byte is
        /// chosen only for 0 to 255, because 1-byte lookup entries are read unsigned. Examples: 200
        /// gives 1, -1 gives 2, 40000 gives 4.
        /// </summary>
        private static int SWidth(long v)
        {
            if (v >= int.MinValue && v <= int.MaxValue)
            {
                if (v >= short.MinValue && v <= short.MaxValue)
                {
                    if (v >= 0 && v <= 0xFF) return 1;
                    return 2;
                }
                return 4;
            }
            return 8;
        }

        /// <summary>
        /// Number of significant bits of a positive value, for example 5 gives 3. Zero and negative
        /// values give 0.
        /// </summary>
        private static int BitLength(long v)
        {
            int n = 0;
            for (; v > 0; v >>= 1) n++;
            return n;
        }

        /// <summary>
        /// Header layout: magic at 0, size at 4, version byte at 9 (must be 0), dataset count at
        /// 10, bank id at 12, project id at 16, SbsNames at 20, table offset at 24 and data block
        /// offset at 32. The table holds one 8-byte slot per dataset, and the first uint of each
        /// slot is the dataset's file offset.
        /// </summary>
        public static NewWaveBank Read(byte[] b)
        {
            if (U32(b, 0) != Sble)
                throw new InvalidOperationException("geen little endian SBle-bank");
            var bank = new NewWaveBank { Size = U32(b, 4) };
            if (b[9] != 0) throw new InvalidOperationException("onbekende bankversie");
            int datasets = BitConverter.ToUInt16(b, 10);
            bank.BankId = U32(b, 12);
            bank.ProjectId = U32(b, 16);
            bank.SbsNames = BitConverter.ToInt32(b, 20);
            uint tablesAt = U32(b, 24), dataAt = U32(b, 32);
            // Tracks the lowest dataset offset that lies after the data block. The block is taken
            // to end there, or at the end of the file when no dataset follows it.
            uint nameAt = uint.MaxValue;
            for (int i = 0; i < datasets; i++)
            {
                uint p = U32(b, (int)tablesAt + 8 * i);
                if (dataAt < p && p < nameAt) nameAt = p;
                bank.DataSets.Add(ReadDataSet(b, (int)p));
            }
            int end = nameAt != uint.MaxValue ? (int)nameAt : b.Length;
            // A data offset of zero means there is no shared block.
            byte[] block = dataAt != 0
                ? b.Skip((int)dataAt).Take(end - (int)dataAt).ToArray()
                : Array.Empty<byte>();
            // Only the dataset whose Id equals this hash has its pointer columns turned into
            // Guids; pointer columns elsewhere keep their offsets in Values.
            uint chunks = Djb2("Chunks");
            foreach (DataSet ds in bank.DataSets)
            foreach (Column c in ds.All)
            {
                if (c.Type == Pointer && ds.Id == chunks)
                {
                    // Pointer values are offsets plus one into the block, matching Write's
                    // data.Count + 1. For example, value 1 takes bytes 0 to 15 as the Guid.
                    c.Guids = c.Values.Select(v => new Guid(block.Skip((int)v - 1).Take(16).ToArray())).ToList();
                    c.Values = new List<long>();
                }
                else if (c.Type == String)
                {
                    c.Texts = c.Values.Select(v =>
                    {
                        // Strings are NUL-terminated UTF-8 starting at the offset. If no zero byte
                        // follows, IndexOf gives -1 and GetString throws.
                        int n = Array.IndexOf(block, (byte)0, (int)v);
                        return Encoding.UTF8.GetString(block, (int)v, n - (int)v);
                    }).ToList();
                    c.Values = new List<long>();
                }
            }
            return bank;
        }

        /// <summary>
        /// Dataset layout relative to o: magic at 0, id at 8, sample group at 12, rows at 56,
        /// column count at 60, index count at 62, index table offset at 66, key-column table offset
        /// at 68 and type at 70. Column entries of 24 bytes start at 72.
        /// </summary>
        private static DataSet ReadDataSet(byte[] b, int o)
        {
            if (U32(b, o) != Tesd) throw new InvalidOperationException("verkeerde magic van een dataset");
            var ds = new DataSet
            {
                Id = U32(b, o + 8),
                SampleGroup = U32(b, o + 12),
                Rows = BitConverter.ToInt32(b, o + 56),
                Type = b[o + 70]
            };
            int numCols = BitConverter.ToUInt16(b, o + 60);
            int numIdxs = BitConverter.ToUInt16(b, o + 62);
            int colsAt = BitConverter.ToUInt16(b, o + 68);
            int idxsAt = BitConverter.ToUInt16(b, o + 66);
            int rows = ds.Rows;

            for (int i = 0; i < numCols; i++)
            {
                // Column entry: id at 0, type at 4, format at 5, ushort argument at 6, 64-bit
                // constant at 8, and absolute data offset at 16.
                int p = o + 72 + 24 * i;
                uint id = U32(b, p);
                byte type = b[p + 4], format = b[p + 5];
                ushort arg = BitConverter.ToUInt16(b, p + 6);
                ulong constant = BitConverter.ToUInt64(b, p + 8);
                int data = (int)U32(b, p + 16);
                var raws = new List<ulong>();
                switch (format)
                {
                    case Constant:
                        for (int r = 0; r < rows; r++) raws.Add(constant);
                        break;
                    case IndexFormula:
                        // The argument is a signed step, so row r is constant + step * r; for
                        // example, constant 10 and step -2 give 10, 8, 6.
                        short step = (short)arg;
                        for (int r = 0; r < rows; r++) raws.Add((ulong)((ulong)(long)(step * r) + constant));
                        break;
                    case ShiftedBase:
                    {
                        // The low byte of the argument is the shift and the high byte the width.
                        // Example: width 1, shift 8 and constant 0 turn stored 3 into 768.
                        int shift = arg & 0xFF, width = arg >> 8;
                        Within(b, data, (long)width * rows);
                        for (int r = 0; r < rows; r++)
                            raws.Add((ReadWidth(b, data + width * r, width) << shift) + constant);
                        break;
                    }
                    case LookupTable:
                    {
                        // The low byte is bits per index and the high byte the entry width. The
                        // constant is the entry count, and data holds the entries followed by the
                        // packed indices.
                        int indexBits = arg & 0xFF, entryWidth = arg >> 8;
                        // Bounding the entry count by the file length keeps the offset sum below
                        // within int range for 1-byte entries.
                        if (constant > (ulong)b.Length)
                            throw new InvalidOperationException("opzoektabel buiten het bestand");
                        int indexes = data + (int)constant * entryWidth;
                        Within(b, indexes, ((long)rows * indexBits + 7) / 8);
                        for (int r = 0; r < rows; r++)
                        {
                            // Index r starts at bit r * indexBits and stays within one byte for
                            // widths 1, 2, 4 and 8. Example: 2 bits and r = 5 read byte 1 shifted
                            // right by 2.
                            int idx = (b[indexes + r * indexBits / 8] >> (r * indexBits % 8)) & ((1 << indexBits) - 1);
                            ulong entry = ReadWidth(b, data + entryWidth * idx, entryWidth);
                            // Entries of 2 and 4 bytes are sign-extended; 1-byte entries stay
                            // unsigned, matching SWidth on the writing side.
                            if (entryWidth == 2) entry = (ulong)(long)(short)entry;
                            else if (entryWidth == 4) entry = (ulong)(long)(int)entry;
                            raws.Add(entry);
                        }
                        break;
                    }
                    case Raw:
                        Within(b, data, 8L * rows);
                        for (int r = 0; r < rows; r++) raws.Add(BitConverter.ToUInt64(b, data + 8 * r));
                        break;
                    default:
                        throw new InvalidOperationException("kolomformaat " + format);
                }
                var col = new Column { Id = id, Type = type, Format = format };
                // Pointer and string values stay as raw offsets so Read can resolve them in the
                // block.
                col.Values = raws.Select(v => type == Pointer || type == String ? (long)v : Normal(v, type)).ToList();
                ds.Columns.Add(col);
            }

            // Ids of regular columns, so index keys that repeat one do not create a second column.
            var known = new HashSet<uint>(ds.Columns.Select(c => c.Id));
            for (int i = 0; i < numIdxs; i++)
            {
                // Index entry of 32 bytes at the dataset-relative idxsAt: jump table offset at 0,
                // row-number block at 16, and at 24 either the jump table's entry width or a fixed
                // rows-per-combination step. The first key column's position is at 28 and the key
                // count at 31.
                int p = o + idxsAt + 32 * i;
                int tab = (int)U32(b, p), data = (int)U32(b, p + 16), lut = (int)U32(b, p + 24);
                int cols = BitConverter.ToUInt16(b, p + 28), dims = b[p + 31];
                var ids = new List<uint>();
                var values = new Dictionary<uint, List<long>>();
                for (int d = 0; d < dims; d++)
                {
                    // Key-column entries are 24 bytes each, and this index's keys start at
                    // position cols in that table.
                    int q = o + colsAt + 24 * (cols + d);
                    uint id = U32(b, q);
                    int width = BitConverter.ToInt32(b, q + 4), min = BitConverter.ToInt32(b, q + 8);
                    int treeAt = (int)U32(b, q + 16);
                    // The width word packs the tree entry width in its top byte and the
                    // distinct-value count in its low 24 bits.
                    int w = (width >> 24) & 0xFF, count = width & 0xFFFFFF;
                    if (w != 0 && treeAt != 0) Within(b, treeAt, (long)w * count);
                    var vs = new List<long>(count);
                    for (int v = 0; v < count; v++)
                        vs.Add(w != 0 && treeAt != 0 ? (long)ReadWidth(b, treeAt + w * v, w) + min : min + v);
                    values[id] = vs;
                    ids.Add(id);
                }
                ds.Indexes.Add(ids);
                // The number of key combinations is the product of the distinct counts; checked
                // throws OverflowException on overflow.
                long combos = 1;
                foreach (uint id in ids) combos = checked(combos * values[id].Count);
                // With a jump table there are combos + 1 entries of lut bytes. Without one, every
                // combination spans lut rows, so lut * combos may not exceed rows.
                if (tab != 0) Within(b, tab, checked(lut * (combos + 1)));
                else if (lut < 0 || checked(lut * combos) > rows)
                    throw new InvalidOperationException("indextabel buiten het aantal rijen");
                var table = new List<long>();
                for (long n = 0; n <= combos; n++)
                    table.Add(tab != 0 ? (long)ReadWidth(b, tab + lut * (int)n, lut) : lut * n);
                // The row-number block uses the same width as IndexBlocks writes, and without a
                // block sorted position r is row r.
                int rowWidth = UWidth(rows);
                if (data != 0) Within(b, data, (long)rowWidth * rows);
                var rowIndex = new List<int>(rows);
                for (int r = 0; r < rows; r++)
                    rowIndex.Add(data != 0 ? (int)ReadWidth(b, data + rowWidth * r, rowWidth) : r);
                // Mixed-radix place values with the last key fastest. Example: counts 2 and 3 give
                // factors 3 and 1, so combination 4 means key 0 at rank 1 and key 1 at rank 1.
                var factor = new long[ids.Count];
                for (int i2 = 0; i2 < ids.Count; i2++) factor[i2] = 1;
                for (int d = ids.Count - 2; d >= 0; d--) factor[d] = factor[d + 1] * values[ids[d + 1]].Count;
                var tuples = ids.ToDictionary(k => k, k => new List<long>());
                long total = 0;
                for (long r = 0; r < combos; r++)
                {
                    // Rows in bucket r, which receive combination r's key values in sorted order.
                    long span = table[(int)r + 1] - table[(int)r];
                    total += span;
                    if (span < 0 || total > rows)
                        throw new InvalidOperationException("indextabel buiten het aantal rijen");
                    for (int d = 0; d < ids.Count; d++)
                    {
                        List<long> vs = values[ids[d]];
                        long v = vs[(int)(r / factor[d] % vs.Count)];
                        for (long s = 0; s < span; s++) tuples[ids[d]].Add(v);
                    }
                }
                // Only ids that are not regular columns and got values become index columns; each
                // is added once.
                foreach (uint id in ids)
                    if (!known.Contains(id) && tuples[id].Count > 0)
                    {
                        var vs = new long[rows];
                        // Sorted position r belongs to original row rowIndex[r], so the values are
                        // scattered back into row order.
                        for (int r = 0; r < rows; r++) vs[rowIndex[r]] = tuples[id][r];
                        ds.IndexColumns.Add(new Column { Id = id, Type = Raw, Format = Raw, Values = vs.ToList() });
                        known.Add(id);
                    }
            }
            return ds;
        }

        // ---------------------------------------------------------- schrijven --
        public byte[] Write()
        {
            // Shared block for Guids and strings; the two dictionaries map each distinct item to
            // its offset so it is stored only once.
            var data = new List<byte>();
            var guids = new Dictionary<Guid, long>();
            var texts = new Dictionary<string, long>();
            // o is the output. refs maps the position of each 8-byte reference slot to a key that
            // pos resolves to a file offset once everything is laid out.
            var o = new List<byte>();
            var refs = new SortedDictionary<int, object>();
            // Reserves an 8-byte slot; a null key leaves it zero and records nothing.
            void Ref(object key) { if (key != null) refs[o.Count] = key; o.AddRange(new byte[8]); }
            // Appends zeros until the length is a multiple of the argument.
            void Pad(int id) { while (o.Count % id != 0) o.Add(0); }
            void U32w(uint lo) { o.AddRange(BitConverter.GetBytes(lo)); }
            // Het bestand bouwen we in het geheugen op: de afzonderlijke delen
            // (alle tabellen, dan alle data) worden achteraan aan elkaar geplakt,
            // zodat de offsets van de ene plaats niet afhangen van wat erachteraan komt.
            var pos = new Dictionary<object, int>();

            // Overwrites bytes already in o and cannot extend it, so each area must be reserved
            // before it is patched.
            void Put(int at, byte[] bytes)
            {
                for (int i = 0; i < bytes.Length; i++) o[at + i] = bytes[i];
            }

            // ---- kop: de banktafel
            U32w(Sble);
            U32w(0u);                       // grootte: achteraan ingevuld
            o.Add(4); o.Add(0);             // vaste waarde 4, bankversie = 0
            o.AddRange(BitConverter.GetBytes((ushort)DataSets.Count));
            U32w(BankId); U32w(ProjectId);
            o.AddRange(BitConverter.GetBytes(SbsNames));
            // These two slots sit at offsets 24 and 32, where Read looks for the table and the
            // data block.
            Ref("tables"); Ref("data");
            for (int i = 0; i < 5; i++) Ref(null);   // altijd nul, in de uitlezing niet gebruikt
            Pad(16);

            pos["tables"] = o.Count;
            // One 8-byte slot per dataset, matching Read's 8 * i stride.
            for (int i = 0; i < DataSets.Count; i++) Ref(("ds", i));

            for (int i = 0; i < DataSets.Count; i++)
            {
                DataSet ds = DataSets[i];
                Pad(16);
                int dsAt = o.Count;
                pos[("ds", i)] = dsAt;
                // Placeholder for the 72-byte dataset header, which is patched with Put once the
                // tables are sized.
                o.AddRange(new byte[72]);
                // rijen op de waarden van de indexkolommen sorteren
                if (ds.IndexColumns.Count > 0 && ds.Rows > 0)
                {
                    var key = ds.IndexColumns;
                    // The sort key is the index column values followed by the row number, which
                    // makes the order total. Every column is then reordered in place, so the
                    // bank's rows stay in this order after Write.
                    List<int> order = Enumerable.Range(0, ds.Rows)
                        .OrderBy(r => key.Select(c => c.Values[r]).Concat(new[] { (long)r }).ToArray(), new RowKey())
                        .ToList();
                    foreach (Column c in ds.All)
                    {
                        if (c.Guids != null)
                            c.Guids = order.Select(r => c.Guids[r]).ToList();
                        else if (c.Texts != null)
                            c.Texts = order.Select(r => c.Texts[r]).ToList();
                        else
                            c.Values = order.Select(r => c.Values[r]).ToList();
                    }
                }

                // ---- kolommen: voor iedere kolom de schrijfwijzen en de goedkoopste pakken
                var vals = new Dictionary<uint, List<long>>();   // opgeschreven waarden
                // Sorted distinct values per column, each value's rank in that list, and the
                // smallest and largest value (0, 0 when the column is empty).
                var uniq = new Dictionary<uint, List<long>>();
                var indexOf = new Dictionary<uint, Dictionary<long, int>>();
                var minmax = new Dictionary<uint, (long min, long max)>();
                void Prepare(uint id, List<long> v)
                {
                    vals[id] = v;
                    List<long> u = v.Distinct().OrderBy(x => x).ToList();
                    uniq[id] = u;
                    var ix = new Dictionary<long, int>();
                    for (int k = 0; k < u.Count; k++) ix[u[k]] = k;
                    indexOf[id] = ix;
                    minmax[id] = u.Count > 0 ? (u[0], u[u.Count - 1]) : (0L, 0L);
                }
                var matched = new Dictionary<uint, byte[]>();     // per kolom de geschreven data
                var trees = new List<(uint id, int width, byte[] tree)>(); // per kolom: width, tree
                // The encoding chosen for each column, which decides below whether it gets a data
                // area.
                var wanted = new Dictionary<uint, byte>();
                foreach (Column c in ds.Columns)
                {
                    List<long> v;
                    if (c.Type == Pointer && c.Guids != null)
                    {
                        v = new List<long>();
                        foreach (Guid g in c.Guids)
                        {
                            // Offsets are stored plus one, so a Guid reference is never zero; Read
                            // subtracts the one again.
                            if (!guids.TryGetValue(g, out long at)) { guids[g] = at = data.Count + 1; data.AddRange(g.ToByteArray()); }
                            v.Add(at);
                        }
                    }
                    else if (c.Type == String)
                    {
                        v = new List<long>();
                        foreach (string t in c.Texts)
                        {
                            // Texts are stored NUL-terminated at their plain offset, with equal
                            // strings sharing one copy.
                            if (!texts.TryGetValue(t, out long at)) { texts[t] = at = data.Count; data.AddRange(Encoding.UTF8.GetBytes(t)); data.Add(0); }
                            v.Add(at);
                        }
                    }
                    else v = c.Values.Take(ds.Rows).ToList();
                    Prepare(c.Id, v);
                    var (bits, bytes, format, match) = Format(c, v, uniq[c.Id], indexOf[c.Id]);
                    // Trees are recorded for every regular column, but only those referenced by a
                    // key-column entry are written.
                    trees.Add((c.Id, Tree(uniq[c.Id]).width, Tree(uniq[c.Id]).bytes));
                    if (match != null) matched[c.Id] = match;
                    wanted[c.Id] = format;
                    // ---- tabel: id, soort, vorm, argument, constante, data
                    U32w(c.Id);
                    o.Add(c.Type);
                    o.Add(format);
                    o.AddRange(BitConverter.GetBytes((ushort)(bits & 0xFFFF)));
                    o.AddRange(BitConverter.GetBytes(bytes));
                    Ref(format <= IndexFormula ? (object)null : ("col", i, c.Id));
                }

                // ---- indexen: per index de tabellen (sprongtabel, rijnummers) en daarna de indexkolommen
                int idxs = 0, idxc = 0;
                var tables = new List<(byte[] match, byte[] rows)>();
                var matchedIdxs = new List<Column>();
                {
                    if (ds.Indexes.Count > 0)
                    {
                        idxs = o.Count - dsAt;
                        int at = 0;
                        for (int t = 0; t < ds.Indexes.Count; t++)
                        {
                            // Resolves each key id through DataSet.Get, so a key can be a regular
                            // or an index column.
                            List<Column> cols = ds.Indexes[t].Select(ds.Get).ToList();
                            foreach (Column c in cols)
                                if (!vals.ContainsKey(c.Id))
                                {
                                    // Index-only columns are prepared from their Values, so
                                    // IndexBlocks can look up ranks for every key.
                                    Prepare(c.Id, c.Values.ToList());
                                    (int width, byte[] tree) tr = Tree(uniq[c.Id]);
                                    trees.Add((c.Id, tr.width, tr.tree));
                                }
                            (int width, byte[] lut, byte[] rowIndexes) = IndexBlocks(cols, vals, uniq, indexOf, ds.Rows);
                            tables.Add((lut, rowIndexes));
                            // These writes build the 32-byte index entry Read expects, with the
                            // 8-byte gap covering the unread offset 8.
                            Ref(lut != null ? (object)("match", i, t) : null);
                            Ref(null);
                            Ref(rowIndexes != null ? (object)("rows", i, t) : null);
                            U32w((uint)width);
                            o.AddRange(BitConverter.GetBytes((ushort)at));
                            o.Add(0);
                            o.Add((byte)cols.Count);
                            matchedIdxs.AddRange(cols);
                            // Running count of key columns, so each index points to its own slice
                            // of the key-column table.
                            at += cols.Count;
                        }
                        if (matchedIdxs.Count > 0)
                        {
                            idxc = o.Count - dsAt;
                            foreach (Column c in matchedIdxs)
                            {
                                (uint id, int width, byte[] tree) t2 = trees.Last(x => x.id == c.Id);
                                (long lo, long hi) bounds = minmax[c.Id];
                                U32w(c.Id);
                                // The distinct count must fit in 24 bits to leave the top byte for
                                // the tree width.
                                o.AddRange(BitConverter.GetBytes((t2.width << 24) | uniq[c.Id].Count));
                                o.AddRange(BitConverter.GetBytes((int)bounds.lo));
                                o.AddRange(BitConverter.GetBytes((int)bounds.hi));
                                Ref(t2.tree != null ? (object)("tree", i, c.Id) : null);
                            }
                        }
                    }

                    // Covers the header and all entry tables but not the data areas that follow.
                    int dsSize = o.Count - dsAt;
                    Put(dsAt, BitConverter.GetBytes(Tesd));
                    Put(dsAt + 4, BitConverter.GetBytes((ushort)dsSize));
                    Put(dsAt + 6, BitConverter.GetBytes((ushort)0));
                    Put(dsAt + 8, BitConverter.GetBytes(ds.Id));
                    Put(dsAt + 12, BitConverter.GetBytes(ds.SampleGroup));
                    // The zero key resolves to offset 0, and the data key links the shared block;
                    // the data slot is cleared again when the block is empty.
                    refs[dsAt + 16] = "zero";
                    refs[dsAt + 24] = "data";
                    Put(dsAt + 56, BitConverter.GetBytes(ds.Rows));
                    Put(dsAt + 60, BitConverter.GetBytes((ushort)ds.Columns.Count));
                    Put(dsAt + 62, BitConverter.GetBytes((ushort)ds.Indexes.Count));
                    Put(dsAt + 64, BitConverter.GetBytes((ushort)72));
                    Put(dsAt + 66, BitConverter.GetBytes((ushort)idxs));
                    Put(dsAt + 68, BitConverter.GetBytes((ushort)idxc));
                    o[dsAt + 70] = ds.Type;
                    o[dsAt + 71] = 0; // extra, altijd nul

                    // ---- data: per kolom de waarden, dan bomen en tabellen in dezelfde volgorde
                    // als zojuist in de tabellen aangewezen.
                    foreach (Column c in ds.Columns)
                        if (wanted[c.Id] > IndexFormula)
                        {
                            pos[("col", i, c.Id)] = o.Count;
                            if (wanted[c.Id] == Raw)
                                foreach (long x in vals[c.Id]) o.AddRange(BitConverter.GetBytes(x));
                            else
                                o.AddRange(matched[c.Id]);
                        }
                    var treeOrder = new List<uint>();
                    // Ids in first-recorded order; written holds every key referenced so far, so
                    // only trees some key entry points to are emitted.
                    foreach (var t in trees) if (!treeOrder.Contains(t.id)) treeOrder.Add(t.id);
                    var written = new HashSet<object>(refs.Values);
                    foreach (uint cid in treeOrder)
                    {
                        (uint id, int width, byte[] tree) = trees.Last(x => x.id == cid);
                        if (tree != null && written.Contains(("tree", i, cid)))
                        {
                            pos[("tree", i, cid)] = o.Count;
                            o.AddRange(tree);
                        }
                    }
                    // Each index's jump table, then its row-number block, in index order, each
                    // only when present.
                    for (int t = 0; t < tables.Count; t++)
                    {
                        if (tables[t].match != null)
                        {
                            pos[("match", i, t)] = o.Count;
                            o.AddRange(tables[t].match);
                        }
                        if (tables[t].rows != null)
                        {
                            pos[("rows", i, t)] = o.Count;
                            o.AddRange(tables[t].rows);
                        }
                    }
                }
            }

            // ---- losse data: verwijzingen en teksten
            if (data.Count > 0)
            {
                Pad(16);
                pos["data"] = o.Count;
                o.AddRange(data);
            }
            else foreach (int p in refs.Where(r => "data".Equals(r.Value)).Select(r => r.Key).ToList()) refs.Remove(p);

            // ---- tot slot: de verwijzingen krijgen hun plaats in het bestand
            Pad(16);
            // Resolves every slot in ascending position order, since refs is sorted. The first
            // uint gets the target offset and the second the position of the next slot, or
            // uint.MaxValue for the last.
            pos["zero"] = 0;
            List<int> keys = refs.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                int at = keys[i];
                uint end = i + 1 < keys.Count ? (uint)keys[i + 1] : uint.MaxValue;
                Put(at, BitConverter.GetBytes((uint)pos[refs[at]]));
                Put(at + 4, BitConverter.GetBytes(end));
            }
            // Stores the final length at offset 4, which Read loads into Size.
            Put(4, BitConverter.GetBytes((uint)o.Count));
            return o.ToArray();
        }

        /// <summary>
        /// Low width bytes of v's two's complement, least significant first; for example -1 at
        /// width 2 gives FF FF.
        /// </summary>
        private static byte[] LittleEndian(long v, int width)
        {
            var b = new byte[width];
            ulong u = (ulong)v;
            for (int i = 0; i < width; i++) b[i] = (byte)(u >> (8 * i));
            return b;
        }

        /// <summary>De goedkoopste schrijfwijze voor één kolom: vorm, argument,
        /// constante en de bijbehorende data.</summary>
        private static (int bits, ulong bytes, byte format, byte[] match) Format(
            Column c, List<long> values, List<long> uniq, Dictionary<long, int> indexOf)
        {
            // The number of values actually encoded; it drives every size comparison below.
            int rows = values.Count;
            // A column already in raw format stays raw; the first value, which becomes the
            // argument, is 1 for Boolean, 4 for 32-bit types and 8 otherwise.
            if (c.Format == Raw)
                return (c.Type == Boolean ? 1 : (c.Type == Int32 || c.Type == UInt32 || c.Type == Float32 ? 4 : 8), 0, Raw, null);
            if (rows == 0)
                return (0, 0, Constant, null);                       // z'n constante is dan alleen maar een plaatsaanduiding

            if (uniq.Count == 1)
                return (0, (ulong)uniq[0], Constant, null);          // altijd hetzelfde: een constante
            // A sequence needs all values distinct, and here rows is at least 2, so the step comes
            // from the first two. Example: 10, 8, 6 give step -2, argument 0xFFFE and constant 10.
            if (uniq.Count == rows)
            {
                long rowStep = values[1] - values[0];                // gewoon optellen?
                bool linear = true;
                for (int k = 0; k < rows - 1 && linear; k++) linear = values[k + 1] - values[k] == rowStep;
                if (linear && rowStep >= short.MinValue && rowStep <= short.MaxValue)
                    return ((int)(rowStep & 0xFFFF), (ulong)values[0], IndexFormula, null);
            }
            long min = uniq[0], max = uniq[uniq.Count - 1];      // anders: het bereik en een eventuele verschuiving
            // Lookup entries use the signed width of the extremes, so entries outside 0 to 255 get
            // at least 2 bytes.
            int signed = Math.Max(SWidth(min), SWidth(max));
            ulong union = 0;
            // The loop counts the trailing zero bits all distinct values share. Example: 0, 256
            // and 768 give shift 8.
            foreach (long u in uniq) union |= (ulong)u;
            int shift = 0;
            while (shift < 63 && (((long)union & (~0L << (shift + 1))) == (long)union)) shift++;
            long span = max - min;
            // For 0, 256, 768 the full span needs 2 bytes but 768 >>> 8 + 1 needs 1, so the
            // shifted form stores 0, 1, 3 in 1 byte each.
            int fullWidth = UWidthU((ulong)span), shiftWidth = UWidthU((ulong)((span >>> shift) + 1));
            if (fullWidth == 3) fullWidth = 4;
            if (shiftWidth == 3) shiftWidth = 4;
            int useShift = 0, width = fullWidth;
            if (shiftWidth < fullWidth) { // verschuiven pakt kleiner uit
                useShift = shift;
                width = shiftWidth;
            }
            // A table is considered only with fewer than 256 distinct values, so every index fits
            // one byte.
            if (uniq.Count < 256)            // opzoektabel, zolang die ruimte bespaart
            {
                // Bits per index are rounded up to a power of two so no index crosses a byte; for
                // example 5 distinct values need 3 bits, which become 4.
                int bitsPer = Math.Max(1, BitLength(uniq.Count - 1));
                int b = 1;
                while (b < bitsPer) b <<= 1;  // 1, 2, 4 of 8
                int by = (b * rows + 7) / 8;
                if (c.Format != ShiftedBase)
                    if (c.Format == LookupTable || uniq.Count * signed + by < rows * width)
                    {
                        var index = new byte[by];
                        // Packs 8 / b indices per byte, lowest bits first, in the layout
                        // ReadDataSet unpacks.
                        int dense = 8 / b;
                        for (int i = 0; i < by; i++)
                            for (int j = 0; j < dense; j++)
                                if (i * dense + j < rows)
                                    index[i] |= (byte)(indexOf[values[i * dense + j]] << (j * b));
                        var lut = uniq.SelectMany(v => LittleEndian(v, signed)).ToArray(); // eerst die tabel, dan de sprongen
                        // The argument holds entry width and index bits, and the constant is the
                        // entry count, so Read finds the indices right after the entries.
                        return ((signed << 8) | b, (ulong)uniq.Count, LookupTable, lut.Concat(index).ToArray());
                    }
            }
            // Stores each value's distance from min, shifted right, with the argument holding
            // width and shift and the constant holding min.
            var raw = values.SelectMany(v => LittleEndian((v - min) >>> useShift, width)).ToArray();
            return ((width << 8) | useShift, (ulong)min, ShiftedBase, raw);
        }

        /// <summary>De unieke waarden als afstand tot de kleinste; geen blok als ze
        /// opeenvolgend zijn.</summary>
        private static (int width, byte[] bytes) Tree(List<long> uniq)
        {
            bool consecutive = true;
            for (int k = 0; k < uniq.Count && consecutive; k++) consecutive = uniq[k] == uniq[0] + k;
            if (consecutive) return (0, null);
            long lo = uniq[0], hi = uniq[uniq.Count - 1];
            int width = UWidth(hi - lo);
            return (width, uniq.SelectMany(v => LittleEndian(v - lo, width)).ToArray());
        }

        /// <summary>Sprongtabel en blok met rijnummers voor één index. Is de stap overal
        /// gelijk, dan wordt alleen die stap geschreven.</summary>
        private static (int width, byte[] lut, byte[] rowIndexes) IndexBlocks(
            List<Column> cols, Dictionary<uint, List<long>> vals, Dictionary<uint, List<long>> uniq,
            Dictionary<uint, Dictionary<long, int>> indexOf, int rows)

        {
            // Numbers key combinations in the same mixed radix as ReadDataSet, with the last key
            // fastest.
            long combos = 1;
            foreach (Column c in cols) combos *= uniq[c.Id].Count;
            var factor = new long[cols.Count];               // per rij de stand van iedere sleutel ophalen
            for (int i = 0; i < cols.Count; i++) factor[i] = 1;
            for (int i = cols.Count - 2; i >= 0; i--) factor[i] = factor[i + 1] * uniq[cols[i + 1].Id].Count;
            // Sorts rows by key tuple and then row number. When the rows already stand in this
            // order, order is the identity and no row block is written.
            List<int> order = Enumerable.Range(0, rows)
                .OrderBy(r => cols.Select(c => vals[c.Id][r]).Concat(new[] { (long)r }).ToArray(), new RowKey())
                .ToList();
            // Counts the rows in each key combination by combining each key's rank with its place
            // value.
            var buckets = new long[combos];
            foreach (int r in order)
            {
                long index = 0;
                for (int d = 0; d < cols.Count; d++) index += indexOf[cols[d].Id][vals[cols[d].Id][r]] * factor[d];
                buckets[index]++;
            }
            var table = new List<long>();
            long sum = 0;
            // Prefix sums give combos + 1 entries, the last being the row total.
            foreach (long n in buckets) { table.Add(sum); sum += n; }
            table.Add(sum);
            int width;
            byte[] lut;
            // With no rows, both the width field and the table are empty.
            if (rows == 0) { width = 0; lut = null; }
            else
            {
            long step = table[1] - table[0];                 // altijd dezelfde stap: geen tabel nodig
            bool regular = true;
            for (int k = 0; k < table.Count - 1 && regular; k++) regular = table[k + 1] - table[k] == step;
            // Equal steps store only the step, which Read multiplies by the combination number.
            // Example: buckets 2, 2, 2 give 0, 2, 4, 6 and width 2.
            if (regular) { lut = null; width = (int)(step & 0xFFFFFF); }
            else
            {
                // Otherwise the width field is the entry width, chosen from the largest entry, the
                // total.
                width = UWidth(table[table.Count - 1]);
                lut = table.SelectMany(x => LittleEndian(x, width)).ToArray();
            }
            }
            byte[] rowIndexes = null;           // rijnummers in gesorteerde volgorde, tenzij die al klopt
            bool identity = true;
            for (int r = 0; r < rows && identity; r++) identity = order[r] == r;
            if (!identity)
            {
                int rw = UWidth(rows);
                // Position r holds the original row of sorted position r, at the width ReadDataSet
                // derives from the row count.
                rowIndexes = order.SelectMany(r => LittleEndian(r, rw)).ToArray();
            }
            return (width, lut, rowIndexes);
        }

        /// <summary>
        /// Lexicographic comparison over the first array's length; the keys built here always have
        /// equal lengths.
        /// </summary>
        private sealed class RowKey : IComparer<long[]>
        {
            public int Compare(long[] a, long[] b)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    int c = a[i].CompareTo(b[i]);
                    if (c != 0) return c;
                }
                return 0;
            }
        }
        // ------------------------------------- gedeeld met het .res-formaat ---

        /// <summary>Splitst een .res-bestand in het bankdeel, de id's en de 24 bytes
        /// die daarop volgen.</summary>
        public static (byte[] bank, int[] ids, byte[] trailer) SplitRes(byte[] res, byte[] meta)
        {
            // meta holds the trailer offset at 0 and the bank length at 8. The trailer's next 8
            // bytes give the id array offset and count.
            int trailerAt = (int)U32(meta, 0), bankLength = (int)U32(meta, 8);
            Within(res, (long)trailerAt + 24, 8);
            int idAt = (int)U32(res, trailerAt + 24), idCount = (int)U32(res, trailerAt + 28);
            Within(res, idAt, 4L * idCount);
            var ids = new int[idCount];
            for (int i = 0; i < idCount; i++) ids[i] = BitConverter.ToInt32(res, idAt + 4 * i);
            // The bank part is the file's first bankLength bytes, and the trailer is the 24 bytes
            // at its offset.
            return (res.Take(bankLength).ToArray(), ids, res.Skip(trailerAt).Take(24).ToArray());
        }

        /// <summary>Zet bankdeel, id's en trailer weer achter elkaar, op 8-bytegrenzen,
        /// en geeft de bijbehorende kop terug.</summary>
        public static (byte[] bytes, byte[] header) JoinRes(byte[] bank, int[] ids, byte[] trailer)
        {
            var o = new List<byte>(bank);
            int tableAt = bank.Length;
            while (o.Count % 8 != 0) o.Add(0);
            // The id offset is 0 when there are no ids; ids follow the bank after padding to 8
            // bytes.
            int ioAt = ids.Length != 0 ? o.Count : 0;
            foreach (int i in ids) o.AddRange(BitConverter.GetBytes(i));
            int miscAt = o.Count;
            while (o.Count % 8 != 0) o.Add(0);
            int constsAt = o.Count;
            o.AddRange(trailer);
            // Placed right after the trailer, so SplitRes finds them at trailer + 24 only when the
            // trailer is exactly 24 bytes.
            o.AddRange(BitConverter.GetBytes((uint)ioAt));
            o.AddRange(BitConverter.GetBytes((uint)ids.Length));
            var header = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)constsAt), 0, header, 0, 4);   // afstand tot de trailer achter in het bestand
            // The header's last four bytes stay zero; SplitRes reads only the first and third
            // fields.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)miscAt), 0, header, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)tableAt), 0, header, 8, 4);    // lengte van het bankdeel
            return (o.ToArray(), header);
        }
    }
}
