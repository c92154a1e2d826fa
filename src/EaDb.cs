/*
 * Parses an EA database from bytes into tables and writes it back out. Parse checks the magic
 * bytes and the header CRC, then reads the directory of four-character table names and offsets.
 * Each table's span is found by sorting the offsets, so a table ends where the next begins. Each
 * table is then split into header, fields, slot records, an optional index and strings, after its
 * header and body CRCs are checked. SquadTable.Build and SquadDb.Build reverse this. Tables and
 * Order are linked only by Short, so every name in Order needs a table with that Short or Build
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// One table out of an EA database: a header, the field catalogue, fixed-size records, an
    /// optional index and a string area.
    /// </summary>
    internal sealed class SquadTable
    {
        public string Short;
        public int Flags, RecSize, RecBits;
        /// <summary>
        /// Both are stored as 16-bit values, so Build's checked casts throw OverflowException above
        /// 65535.
        /// </summary>
        public int Valid, Slots;
        /// <summary>
        /// Deleted and FirstDeleted are the first two 16-bit words of HdrRest (header bytes 20–23);
        /// a FirstDeleted of 0xFFFF means the chain is empty.
        /// </summary>
        public int Deleted => BitConverter.ToUInt16(HdrRest, 0);
        public int FirstDeleted => BitConverter.ToUInt16(HdrRest, 2);
        /// <summary>
        /// Build copies HdrRest back unchanged, including the raw field count Parse reads at its
        /// bytes 4–7, so that count is not recomputed from Fields.
        /// </summary>
        public byte[] HdrRest;          // 12 bytes after Slots/Valid: opaque to us
        public List<EaField> Fields = new List<EaField>();
        public List<byte[]> Records = new List<byte[]>();   // the first Valid slots, in table order
        public List<byte[]> Unused = new List<byte[]>();    // the slots beyond Valid
        public byte[] Index, Strings;
        /// <summary>The high bit of the last byte marks a deleted record.</summary>
        public static bool IsDeleted(byte[] rec) => (rec[rec.Length - 1] & 0x80) != 0;
        public IEnumerable<byte[]> Live => Records.Where(r => !IsDeleted(r));

        /// <summary>Walks the chain of deleted records from FirstDeleted, each linking to the next
        /// by its first two bytes, and checks that it holds exactly the Deleted records and that
        /// no other record is marked deleted.</summary>
        public bool ChainOk()
        {
            int n = 0;
            // Example: Deleted = 2, FirstDeleted = 5, Records[5] starts FF-less with 9, Records[9]
            // starts FF FF; the walk visits 5 and 9, n = 2, and passes if no other record is
            // flagged.
            for (int s = FirstDeleted; s != 0xFFFF; s = BitConverter.ToUInt16(Records[s], 0))
            {
                // The index check comes first, so a link into Unused or past the end fails instead
                // of throwing; the ++n bound stops a cyclic chain from looping forever.
                if (s >= Records.Count || !IsDeleted(Records[s]) || ++n > Deleted) return false;
            }
            return n == Deleted && Records.Count(IsDeleted) == n;
        }

        /// <summary>Writes the table back: the header and its CRC, then the body and its CRC.</summary>
        public byte[] Build()
        {
            var header = new byte[32];
            // Header layout: Flags, RecSize, RecBits, strings length, then Slots and Valid as
            // 16-bit values, then HdrRest from byte 20 to 31.
            BitConverter.GetBytes(Flags).CopyTo(header, 0); BitConverter.GetBytes(RecSize).CopyTo(header, 4);
            BitConverter.GetBytes(RecBits).CopyTo(header, 8); BitConverter.GetBytes(Strings.Length).CopyTo(header, 12);
            BitConverter.GetBytes(checked((ushort)Slots)).CopyTo(header, 16);
            BitConverter.GetBytes(checked((ushort)Valid)).CopyTo(header, 18); HdrRest.CopyTo(header, 20);
            // Records and Unused must account for exactly Valid and Slots.
            if (Records.Count != Valid || Records.Count + Unused.Count != Slots)
                throw new InvalidDataException(Short + ": records and slots do not add up");

            // The string area is padded up to a multiple of 8; for example, 13 bytes get -13 & 7 =
            // 3 zero bytes, making 16, while an empty area gets none.
            var body = new byte[Fields.Count * 16 + Slots * RecSize + (Index?.Length ?? 0)
                                + (Strings.Length == 0 ? 0 : Strings.Length + (-Strings.Length & 7))];
            int o = 0;
            foreach (var f in Fields)
            {
                // Each field entry is 16 bytes: Type, Bit, a name that should encode to four
                // bytes, then Bits.
                BitConverter.GetBytes(f.Type).CopyTo(body, o); BitConverter.GetBytes(f.Bit).CopyTo(body, o + 4);
                EaDb.Latin1.GetBytes(f.Short).CopyTo(body, o + 8); BitConverter.GetBytes(f.Bits).CopyTo(body, o + 12);
                o += 16;
            }
            // Slots are placed at a stride of RecSize, so each record must be exactly RecSize
            // bytes long or the layout shifts.
            foreach (var r in Records) { r.CopyTo(body, o); o += RecSize; }
            foreach (var r in Unused) { r.CopyTo(body, o); o += RecSize; }
            if (Index != null) { Index.CopyTo(body, o); o += Index.Length; }
            Strings.CopyTo(body, o);
            // 36 is the 32-byte header plus its CRC; the last 4 bytes hold the body CRC.
            var t = new byte[36 + body.Length + 4];
            header.CopyTo(t, 0); BitConverter.GetBytes(EaCrc.Crc(header)).CopyTo(t, 32);
            body.CopyTo(t, 36); BitConverter.GetBytes(EaCrc.Crc(body)).CopyTo(t, 36 + body.Length);
            return t;
        }
    }

    /// <summary>A whole EA database: its tables and the order of its directory.</summary>
    internal sealed class SquadDb
    {
        private const int IndexFlag = 0x100;
        static readonly byte[] Magic = { 0x44, 0x42, 0, 0x08, 0, 0, 0, 0 };
        /// <summary>
        /// The four bytes at file offset 12 are kept verbatim; offset 8 holds the total length,
        /// which Build recomputes.
        /// </summary>
        byte[] headRest;
        public List<string> Order = new List<string>();
        public List<SquadTable> Tables = new List<SquadTable>();
        public SquadTable Table(string shortName) => Tables.FirstOrDefault(t => t.Short == shortName);
        public static SquadDb Parse(byte[] d)
        {
            // 24 bytes covers the 8 magic bytes, the length, the kept bytes, the table count and
            // the header CRC.
            if (d.Length < 24) throw new InvalidDataException("not an EA DB");
            for (int i = 0; i < 8; i++) if (d[i] != Magic[i]) throw new InvalidDataException("not an EA DB");
            if (EaCrc.Crc(d, 0, 20, uint.MaxValue) != BitConverter.ToUInt32(d, 20)) throw new InvalidDataException("DB header CRC");
            var db = new SquadDb { headRest = CareerSave.Slice(d, 12, 4) };
            int count = BitConverter.ToInt32(d, 16);
            // The directory needs 8 bytes per table plus a 4-byte CRC after the 24-byte header.
            // Long arithmetic keeps a huge count from overflowing.
            if (count < 0 || 28L + 8L * count > d.Length) throw new InvalidDataException("DB directory does not fit");
            // Table offsets are relative to the end of the directory; with 3 tables, that is 24 +
            // 24 + 4 = 52.
            int at = 24 + 8 * count + 4;
            var dir = Enumerable.Range(0, count).Select(i => (Short: EaDb.Latin1.GetString(d, 24 + 8 * i, 4),
                                                               Ofs: BitConverter.ToInt32(d, 28 + 8 * i))).ToList();
            if (dir.Any(e => e.Ofs < 0 || e.Ofs > d.Length - at)) throw new InvalidDataException("DB directory offset");
            db.Order = dir.Select(e => e.Short).ToList();
            // Sorting gives each table's end. Order keeps the directory order, so Build can write
            // the directory the same way.
            var byOfs = dir.OrderBy(e => e.Ofs).ToList();
            for (int i = 0; i < byOfs.Count; i++)
            {
                int start = at + byOfs[i].Ofs, end = i + 1 < byOfs.Count ? at + byOfs[i + 1].Ofs : d.Length;
                var t = new SquadTable { Short = byOfs[i].Short };
                // 40 bytes is the minimum: a 32-byte header, its CRC and the body CRC.
                if (end - start < 40) throw new InvalidDataException(t.Short + ": table too short");
                t.Flags = BitConverter.ToInt32(d, start); t.RecSize = BitConverter.ToInt32(d, start + 4);
                t.RecBits = BitConverter.ToInt32(d, start + 8);
                int stringsLen = BitConverter.ToInt32(d, start + 12);
                t.Slots = BitConverter.ToUInt16(d, start + 16); t.Valid = BitConverter.ToUInt16(d, start + 18);
                t.HdrRest = CareerSave.Slice(d, start + 20, 12);
                // Both CRCs are checked before anything in the table is read.
                if (EaCrc.Crc(d, start, 32, uint.MaxValue) != BitConverter.ToUInt32(d, start + 32))
                    throw new InvalidDataException(t.Short + ": header CRC");
                // The body runs from start + 36 up to the last 4 bytes of the span, which hold its
                // CRC.
                if (EaCrc.Crc(d, start + 36, end - 4 - (start + 36), uint.MaxValue) != BitConverter.ToUInt32(d, end - 4))
                    throw new InvalidDataException(t.Short + ": body CRC");
                // The field count; with the index flag set, only its low byte counts.
                int rawCount = BitConverter.ToInt32(d, start + 24);
                // Example: a raw value of 0x103 has the index flag set and gives 3 fields.
                int nFields = (rawCount & IndexFlag) != 0 ? rawCount & 0xFF : rawCount;
                int q = start + 36;
                // Dividing the remaining space by 16 avoids multiplying a large count.
                if (nFields < 0 || nFields > (end - 4 - q) / 16) throw new InvalidDataException(t.Short + ": fields do not fit");
                for (int k = 0; k < nFields; k++, q += 16)
                    t.Fields.Add(new EaField { Type = BitConverter.ToInt32(d, q), Bit = BitConverter.ToInt32(d, q + 4),
                                               Short = EaDb.Latin1.GetString(d, q + 8, 4), Bits = BitConverter.ToInt32(d, q + 12) });
                if (t.Valid > t.Slots) throw new InvalidDataException(t.Short + ": more rows than slots");
                // The long cast keeps Slots × RecSize from overflowing int.
                if (t.RecSize < 0 || (long)t.Slots * t.RecSize > end - 4 - q)
                    throw new InvalidDataException(t.Short + ": records do not fit");
                for (int s = 0; s < t.Slots; s++)
                    (s < t.Valid ? t.Records : t.Unused).Add(CareerSave.Slice(d, q + s * t.RecSize, t.RecSize));
                q += t.Slots * t.RecSize;
                if ((rawCount & IndexFlag) != 0)
                {
                    // The index is 8 bytes plus 8 for each unit of the length byte at its offset 4.
                    if (end - 4 - q < 8) throw new InvalidDataException(t.Short + ": index does not fit");
                    // Example: a length byte of 5 gives an index of 8 + 40 = 48 bytes.
                    int maxKeyLen = d[q + 4];
                    if (8 + 8 * maxKeyLen > end - 4 - q) throw new InvalidDataException(t.Short + ": index does not fit");
                    t.Index = CareerSave.Slice(d, q, 8 + 8 * maxKeyLen);
                    q += t.Index.Length;
                }
                if (stringsLen < 0 || stringsLen > end - 4 - q) throw new InvalidDataException(t.Short + ": strings do not fit");
                t.Strings = CareerSave.Slice(d, q, stringsLen);
                // Skips the zero padding after the strings, the same padding Build writes.
                q += stringsLen + (stringsLen > 0 ? -stringsLen & 7 : 0);
                // Every byte between the fields and the body CRC must be accounted for, or the
                // table is rejected.
                if (q != end - 4) throw new InvalidDataException(t.Short + $": {end - 4 - q} bytes left after the table");
                db.Tables.Add(t);
            }
            return db;
        }
        /// <summary>Lays the tables out back to back in list order, and writes the header, the
        /// directory in its own order and the directory's CRC.</summary>
        public byte[] Build()
        {
            var bodies = new List<byte[]>();
            var ofs = new Dictionary<string, int>();
            int body = 0;
            foreach (var t in Tables)
            {
                var b = t.Build();
                ofs[t.Short] = body; bodies.Add(b); body += b.Length;
            }
            int total = 24 + 8 * Order.Count + 4 + body;
            var d = new byte[total];
            // The total length is written before the header CRC is computed, so the CRC covers it.
            Magic.CopyTo(d, 0); BitConverter.GetBytes(total).CopyTo(d, 8); headRest.CopyTo(d, 12);
            BitConverter.GetBytes(Order.Count).CopyTo(d, 16); BitConverter.GetBytes(EaCrc.Crc(d, 0, 20, uint.MaxValue)).CopyTo(d, 20);
            for (int i = 0; i < Order.Count; i++)
            { EaDb.Latin1.GetBytes(Order[i]).CopyTo(d, 24 + 8 * i); BitConverter.GetBytes(ofs[Order[i]]).CopyTo(d, 28 + 8 * i); }
            // The directory CRC covers only the 8 × count directory bytes and sits just before the
            // first table.
            BitConverter.GetBytes(EaCrc.Crc(d, 24, 8 * Order.Count, uint.MaxValue)).CopyTo(d, 24 + 8 * Order.Count);
            int at = 24 + 8 * Order.Count + 4;
            foreach (var b in bodies) { b.CopyTo(d, at); at += b.Length; }
            return d;
        }
    }
}
