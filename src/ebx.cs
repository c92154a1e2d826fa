using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// EBX-container: de RIFF-chunks EBXD (payload), EFIX (fixups) en EBXX (adreslijsten).
    /// </summary>
    internal sealed class RiffEbx
    {
        public byte[] FourCC;            // "EBX\0" of "EBXS"
        public int Pad;                  // aantal nul-pad-bytes voor de payload
        public byte[] Payload;           // inhoud van de EBXD-chunk
        // EFIX
        public byte[] Partition;
        public List<byte[]> Types = new List<byte[]>();
        public List<uint> Signatures;
        public int Exported;
        public List<int> InstanceOffsets;
        public List<int> PointerOffsets;
        public List<int> ResourceRefOffsets;
        public List<(byte[] A, byte[] B)> Imports = new List<(byte[], byte[])>();
        public List<int> ImportOffsets;
        public List<int> TypeInfoOffsets;
        public int ArrayOffset, BoxedOffset, StringOffset;
        public byte[] Rest;
        public byte[] Ebxx;              // adreslijsten
        public byte[] Trailer;
        public RiffEbx(byte[] data)
        {
            string cc = Encoding.ASCII.GetString(data, 0, 4);
            string form = Encoding.ASCII.GetString(data, 8, 4);
            if (cc != "RIFF" || (form != "EBX\0" && form != "EBXS"))
                throw new InvalidOperationException("geen RIFF EBX");
            FourCC = data.Skip(8).Take(4).ToArray();
            var chunks = new Dictionary<string, (int O, int L)>();
            int p = 12;
            while (p + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, p, 4);
                int size = BitConverter.ToInt32(data, p + 4);
                if (size < 0 || size > data.Length - p - 8)
                    throw new System.IO.InvalidDataException("EBX: chunk " + id + " van " + size + " bytes past niet in het bestand");
                chunks[id] = (p + 8, size);
                // RIFF chunk data is padded to an even length, and the pad byte is not counted in
                // size.
                p += 8 + size + (size & 1);
            }
            // Only EBXD, EFIX and EBXX are kept, and Build writes only these three. If one of them
            // is absent, the dictionary lookup throws.
            var ebxd = chunks["EBXD"];
            // The payload starts on a 16-byte file boundary. Chunk data at offset 20 gives a pad
            // of 12. Build writes the same number of zero bytes back.
            Pad = (16 - ebxd.O % 16) % 16;
            Payload = Slice(data, ebxd.O + Pad, ebxd.L - Pad);
            var efix = chunks["EFIX"];
            ParseFix(Slice(data, efix.O, efix.L));
            var eb = chunks["EBXX"];
            Ebxx = Slice(data, eb.O, eb.L);
            // Bytes left after the last chunk that do not fit an 8-byte header are kept verbatim.
            Trailer = p < data.Length ? Slice(data, p, data.Length - p) : Array.Empty<byte>();
        }
        static byte[] Slice(byte[] b, int start, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(b, start, r, 0, len);
            return r;
        }
        void ParseFix(byte[] f)
        {
            // The first 16 bytes are the partition id, so the counts start at 16.
            int q = 16;
            int I32() { int v = BitConverter.ToInt32(f, q); q += 4; return v; }
            List<int> Ints(int n) { var l = new List<int>(n); for (int i = 0; i < n; i++) l.Add(I32()); return l; }
            Partition = Slice(f, 0, 16);
            int nt = I32();
            for (int i = 0; i < nt; i++) { Types.Add(Slice(f, q, 16)); q += 16; }
            // Signatures are read as ints and cast to uint, which keeps every bit.
            Signatures = Ints(I32()).Select(v => (uint)v).ToList();
            Exported = I32();
            InstanceOffsets = Ints(I32());
            PointerOffsets = Ints(I32());
            ResourceRefOffsets = Ints(I32());
            int ni = I32();
            for (int i = 0; i < ni; i++) { Imports.Add((Slice(f, q, 16), Slice(f, q + 16, 16))); q += 32; }
            ImportOffsets = Ints(I32());
            TypeInfoOffsets = Ints(I32());
            ArrayOffset = I32(); BoxedOffset = I32(); StringOffset = I32();
            Rest = Slice(f, q, f.Length - q);
        }
        byte[] Fix()
        {
            var o = new List<byte>(Partition);
            void I32(int v) => o.AddRange(BitConverter.GetBytes(v));
            void Ints(List<int> l) { I32(l.Count); foreach (var v in l) I32(v); }
            I32(Types.Count);
            foreach (var t in Types) o.AddRange(t);
            I32(Signatures.Count);
            foreach (var s in Signatures) o.AddRange(BitConverter.GetBytes(s));
            I32(Exported);
            Ints(InstanceOffsets); Ints(PointerOffsets); Ints(ResourceRefOffsets);
            I32(Imports.Count);
            foreach (var (a, b) in Imports) { o.AddRange(a); o.AddRange(b); }
            Ints(ImportOffsets); Ints(TypeInfoOffsets);
            I32(ArrayOffset); I32(BoxedOffset); I32(StringOffset);
            o.AddRange(Rest);
            return o.ToArray();
        }
        public byte[] Build()
        {
            var body = new List<byte>();
            void Chunk(string cc, byte[] c)
            {
                body.AddRange(Encoding.ASCII.GetBytes(cc));
                body.AddRange(BitConverter.GetBytes(c.Length));
                body.AddRange(c);
                if ((c.Length & 1) != 0) body.Add(0);
            }
            Chunk("EBXD", new byte[Pad].Concat(Payload).ToArray());
            Chunk("EFIX", Fix());
            Chunk("EBXX", Ebxx);
            body.AddRange(Trailer);
            var r = new List<byte>(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 4-byte form type plus all chunks.
            r.AddRange(BitConverter.GetBytes(4 + body.Count));
            r.AddRange(FourCC);
            r.AddRange(body);
            return r.ToArray();
        }
        /// <summary>De strings zelf, per offset.</summary>
        public SortedDictionary<int, string> Strings()
        {
            var r = new SortedDictionary<int, string>();
            int q = StringOffset;
            while (q < Payload.Length)
            {
                // Strings are null-terminated and run to the end of the payload. Each one is keyed
                // by its start offset.
                int e = Array.IndexOf(Payload, (byte)0, q);
                if (e < 0) throw new InvalidOperationException("string zonder einde");
                r[q] = Encoding.UTF8.GetString(Payload, q, e - q);
                q = e + 1;
            }
            return r;
        }
        public static void WriteI32(byte[] b, int at, int v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, at, 4);
        public static void WriteU32(byte[] b, int at, uint v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, at, 4);
    }

    /// <summary>
    /// One 16-byte EBXX record.
    /// </summary>
    internal sealed class EbxArray
    {
        public int Offset, Count;
        public uint Hash;
        public ushort Flags, Type;
    }

#if OLDER_EBX_EDITOR // an older copy of EbxEditor; EbxEditor.cs is built (README)
    /// <summary>
    /// Bouwt aan de payload met invoegpunten. Iedere relatieve pointer houdt zijn veld bij;
    /// na het invoegen van bytes worden alle offsets opnieuw berekend.
    /// </summary>
    internal sealed class EbxEditor
    {
        readonly RiffEbx e;
        /// <summary>veld -> doel</summary>
        public Dictionary<int, int> Rel;
        /// <summary>Velden in volgorde van eerste voorkomen.</summary>
        public List<int> FieldOrder;
        public List<EbxArray> Arrays = new List<EbxArray>(), Boxed = new List<EbxArray>();
        readonly byte[] ebxxRest;

        public EbxEditor(RiffEbx ebx)
        {
            e = ebx;
            Rel = new Dictionary<int, int>();
            FieldOrder = new List<int>();
            foreach (var f in e.PointerOffsets)
            {
                if (!Rel.ContainsKey(f)) FieldOrder.Add(f);
                // Rel holds absolute targets: the field offset plus the stored relative value. For
                // example, field 0x40 holding 0x20 targets 0x60. A duplicate field offset adds
                // nothing to FieldOrder.
                Rel[f] = f + BitConverter.ToInt32(e.Payload, f);
            }
            int na = BitConverter.ToInt32(e.Ebxx, 0), nb = BitConverter.ToInt32(e.Ebxx, 4);
            EbxArray Read(int i) => new EbxArray
            {
                Offset = (int)BitConverter.ToUInt32(e.Ebxx, 8 + 16 * i), Count = BitConverter.ToInt32(e.Ebxx, 12 + 16 * i),
                Hash = BitConverter.ToUInt32(e.Ebxx, 16 + 16 * i), Flags = BitConverter.ToUInt16(e.Ebxx, 20 + 16 * i), Type = BitConverter.ToUInt16(e.Ebxx, 22 + 16 * i)
            };
            for (int i = 0; i < na; i++) Arrays.Add(Read(i));
            for (int i = 0; i < nb; i++) Boxed.Add(Read(na + i));
            int k = 8 + 16 * (na + nb);
            ebxxRest = e.Ebxx.Skip(k).ToArray();
        }

        /// <summary>
        /// Rounds up to a multiple of 16: 24 gives 32, 32 stays 32.
        /// </summary>
        static int Pad16(int n) => (n + 15) & ~15;

        /// <summary>Voegt n nul-bytes in op pos en schuift alles er achter op.</summary>
        public void Insert(int pos, int n)
        {
            var b = new byte[e.Payload.Length + n];
            Buffer.BlockCopy(e.Payload, 0, b, 0, pos);
            Buffer.BlockCopy(e.Payload, pos, b, pos + n, e.Payload.Length - pos);
            e.Payload = b;
            // Positions before pos stay put, and positions at or after pos move by n. With pos 100
            // and n 16, 99 stays and 100 becomes 116.
            int A(int x) => x < pos ? x : x + n;
            // Keys and targets shift together. The relative values in the payload are only
            // rewritten in Done, so the payload bytes are stale until then.
            Rel = Rel.ToDictionary(kv => A(kv.Key), kv => A(kv.Value));
            FieldOrder = FieldOrder.Select(A).ToList();
            e.InstanceOffsets = e.InstanceOffsets.Select(A).ToList();
            e.ResourceRefOffsets = e.ResourceRefOffsets.Select(A).ToList();
            e.ImportOffsets = e.ImportOffsets.Select(A).ToList();
            e.TypeInfoOffsets = e.TypeInfoOffsets.Select(A).ToList();
            e.ArrayOffset = A(e.ArrayOffset); e.BoxedOffset = A(e.BoxedOffset); e.StringOffset = A(e.StringOffset);
            foreach (var a in Arrays.Concat(Boxed)) a.Offset = A(a.Offset);
        }

        /// <summary>Kopieert size bytes van src naar dst, vertaalt pointers mee.</summary>
        public void CopyFields(int src, int size, int dst, Dictionary<int, int> retarget = null)
        {
            Buffer.BlockCopy(e.Payload, src, e.Payload, dst, size);
            foreach (var kv in Rel.ToList())
                if (kv.Key >= src && kv.Key < src + size)
                {
                    int nk = dst + kv.Key - src;
                    if (!Rel.ContainsKey(nk)) FieldOrder.Add(nk);
                    // Retarget maps an old absolute target to a new one. Targets it does not list
                    // keep pointing where the source pointed.
                    Rel[nk] = retarget != null && retarget.TryGetValue(kv.Value, out int t) ? t : kv.Value;
                }
            // Each offset list keeps the originals and adds the copies, then is sorted again.
            // InstanceOffsets is left to the caller.
            e.ResourceRefOffsets = e.ResourceRefOffsets.Concat(e.ResourceRefOffsets.Where(x => src <= x && x < src + size).Select(x => dst + x - src)).ToList();
            e.ResourceRefOffsets.Sort();
            e.ImportOffsets = e.ImportOffsets.Concat(e.ImportOffsets.Where(x => src <= x && x < src + size).Select(x => dst + x - src)).ToList();
            e.ImportOffsets.Sort();
            e.TypeInfoOffsets = e.TypeInfoOffsets.Concat(e.TypeInfoOffsets.Where(x => src <= x && x < src + size).Select(x => dst + x - src)).ToList();
            e.TypeInfoOffsets.Sort();
        }

        public EbxArray ArrayAt(int data) => Arrays.First(a => a.Offset == data);

        public void AppendElement(EbxArray array, int element, int stride, Dictionary<int, int> retarget)
        {
            // The new element goes right after the last one, padded to 16 bytes, so a stride of 24
            // inserts 32. The count lives in the 4 bytes before array.Offset.
            int pos = array.Offset + array.Count * stride;
            Insert(pos, Pad16(stride));
            CopyFields(array.Offset + element * stride, stride, pos, retarget);
            array.Count++;
            RiffEbx.WriteI32(e.Payload, array.Offset - 4, array.Count);
        }

        public EbxArray CopyArray(EbxArray array, int stride)
        {
            int pos = e.BoxedOffset;
            if (pos % 16 != 0) throw new InvalidOperationException($"arraygebied eindigt op {pos}, niet op 16 uitgelijnd");
            // The new array is placed at the end of the array area, with a 16-byte header whose
            // last 4 bytes hold the count. Count 3 with stride 8 inserts 16 + 32 = 48 bytes, and
            // the data starts at pos + 16.
            Insert(pos, 16 + Pad16(array.Count * stride));
            int dst = pos + 16;
            CopyFields(array.Offset, array.Count * stride, dst);
            RiffEbx.WriteI32(e.Payload, dst - 4, array.Count);
            var r = new EbxArray { Offset = dst, Count = array.Count, Hash = array.Hash, Flags = array.Flags, Type = array.Type };
            Arrays.Add(r);
            return r;
        }

        /// <summary>Voegt een kopie van een instantie in voor het arraygebied en geeft de nieuwe offset.</summary>
        public int AddInstance(int src, int size)
        {
            // The source must lie before ArrayOffset. Insert shifts everything from pos on, so a
            // source at or after pos would be read at its old, now shifted position.
            int pos = e.ArrayOffset;
            Insert(pos, size);
            CopyFields(src, size, pos);
            e.InstanceOffsets.Add(pos);
            return pos;
        }

        public int AddString(string text)
        {
            // The string goes at the end of the payload, after the string area. The enlarged array
            // is zero-filled, so the terminator is already in place.
            int pos = e.Payload.Length;
            var t = Encoding.UTF8.GetBytes(text);
            var b = new byte[pos + t.Length + 1];
            Buffer.BlockCopy(e.Payload, 0, b, 0, pos);
            Buffer.BlockCopy(t, 0, b, pos, t.Length);
            e.Payload = b;
            return pos;
        }

        void SortImports()
        {
            // Importposities lopen parallel met de importlijst, dus na het sorteren
            // moeten alle verwijzingen mee. Oplopend op de bytes van partitie+guid.
            byte[] Key(int i) => e.Imports[i].A.Concat(e.Imports[i].B).ToArray();
            var order = Enumerable.Range(0, e.Imports.Count).ToList();
            // Ties fall back to the original index because List.Sort is not stable. Equal keys
            // keep their relative order.
            order.Sort((x, y) => { int c = CompareBytes(Key(x), Key(y)); return c != 0 ? c : x.CompareTo(y); });
            var map = new Dictionary<long, long>();
            for (int i = 0; i < order.Count; i++) map[order[i]] = i;
            e.Imports = order.Select(i => e.Imports[i]).ToList();
            foreach (int o in e.ImportOffsets)
            {
                // Import references are 8-byte values with the low bit set and the import index in
                // the upper bits. For example, 7 is index 3; if index 3 sorts to 0, 1 is written
                // back.
                ulong v = BitConverter.ToUInt64(e.Payload, o);
                if ((v & 1) != 0)
                    Buffer.BlockCopy(BitConverter.GetBytes((map[(long)(v >> 1)] << 1) | 1), 0, e.Payload, o, 8);
            }
        }

        static int CompareBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }

        public RiffEbx Done()
        {
            SortImports();
            // Relative values are written as target minus field and may be negative.
            foreach (var kv in Rel) RiffEbx.WriteI32(e.Payload, kv.Key, kv.Value - kv.Key);
            // The list is rebuilt from Rel, so it is sorted and has no duplicates.
            e.PointerOffsets = Rel.Keys.OrderBy(k => k).ToList();
            var r = new List<byte>();
            // EBXX layout: two counts, then one 16-byte record per array (offset, count, hash,
            // flags, type). Arrays come before boxed entries, matching the constructor's read
            // order.
            r.AddRange(BitConverter.GetBytes(Arrays.Count)); r.AddRange(BitConverter.GetBytes(Boxed.Count));
            foreach (var a in Arrays.Concat(Boxed))
            {
                r.AddRange(BitConverter.GetBytes((uint)a.Offset)); r.AddRange(BitConverter.GetBytes(a.Count));
                r.AddRange(BitConverter.GetBytes(a.Hash)); r.AddRange(BitConverter.GetBytes(a.Flags)); r.AddRange(BitConverter.GetBytes(a.Type));
            }
            r.AddRange(ebxxRest);
            e.Ebxx = r.ToArray();
            return e;
        }

        /// <summary>Controleert dat iedere pointer op het begin van een instantie, array of string landt.</summary>
        public void Check()
        {
            var starts = new HashSet<int>(e.InstanceOffsets);
            foreach (var a in Arrays.Concat(Boxed)) starts.Add(a.Offset);
            int p = e.StringOffset;
            // When no terminator is found, IndexOf gives -1 and p becomes 0, which ends the loop.
            while (p < e.Payload.Length) { starts.Add(p); p = Array.IndexOf(e.Payload, (byte)0, p) + 1; if (p == 0) break; }
            // Doelen die door meer velden gedeeld worden, worden niet gecontroleerd;
            // gekopieerde pointers houden het doel van hun bron.
            var shared = new HashSet<int>(Rel.Values.GroupBy(t => t).Where(g => g.Count() > 1).Select(g => g.Key));
            var bad = Rel.Where(kv => !starts.Contains(kv.Value) && !shared.Contains(kv.Value)).ToList();
            if (bad.Count > 0) throw new InvalidOperationException($"{bad.Count} velden wijzen nergens heen, eerste {bad[0].Key} -> {bad[0].Value}");
        }
    }
#endif
}
