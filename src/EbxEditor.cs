/*
 * Edits an asset payload in place while keeping its relative pointers, import links and array
 * table consistent. The constructor turns every relative pointer into an absolute target in Rel
 * and reads the array and boxed records from the Ebxx block. Insert, CopyFields and the Add
 * methods then change bytes and shift offsets, working only on these absolute values. Done must be
 * called last: it sorts the imports, writes every pointer back as a relative value and rebuilds
 * Ebxx. Check can be run at any time to confirm that each pointer lands on a known start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Holds absolute pointer targets while editing, so that byte insertions only need to shift
    /// numbers and never re-derive relative values until Done.
    /// </summary>
    internal sealed class EbxEditor
    {
        /// <summary>
        /// The wrapped asset, changed in place; Done returns this same object.
        /// </summary>
        readonly RiffEbx e;
        // instantieoffset → payloadoffset waar het naar wijst
        public Dictionary<int, int> Rel;
        // in welke volgorde velden voor het eerst zijn gezet
        public List<int> FieldOrder;
        /// <summary>
        /// Bytes of Ebxx after the array and boxed records, kept unparsed and appended unchanged by
        /// Done.
        /// </summary>
        readonly byte[] ebxxRest;
        /// <summary>
        /// The offset 20 and the two flag values that SetExportedFlag reads and writes.
        /// </summary>
        public const int InstanceFlags = 20;
        public const uint ExportedFlags = 0xB100u;
        public const uint LocalFlags = 0xA000u;
        /// <summary>
        /// Each record's Offset is the absolute start of its element data, and the element count
        /// sits in the four bytes before that start.
        /// </summary>
        public List<EbxArray> Arrays = new List<EbxArray>();
        public List<EbxArray> Boxed = new List<EbxArray>();

        /// <summary>
        /// For a pointer field at 100 holding 40, Rel gets 100 → 140. If an offset appears twice in
        /// PointerOffsets, the last one wins and FieldOrder records it only once. Ebxx begins with
        /// the array count and the boxed count, followed by one 16-byte record for each.
        /// </summary>
        public EbxEditor(RiffEbx ebx)
        {
            e = ebx;
            Rel = new Dictionary<int, int>();
            FieldOrder = new List<int>();
            foreach (var f in e.PointerOffsets)
            {
                if (!Rel.ContainsKey(f))
                    FieldOrder.Add(f);
                Rel[f] = f + BitConverter.ToInt32(e.Payload, f);
            }
            int an = (int)BitConverter.ToUInt32(e.Ebxx, 0), bn = (int)BitConverter.ToUInt32(e.Ebxx, 4);
            for (int i = 0; i < an; i++) Arrays.Add(Read(i));
            for (int i = 0; i < bn; i++) Boxed.Add(Read(an + i));
            int rest = 8 + 16 * (an + bn);
            ebxxRest = e.Ebxx.Skip(rest).ToArray();
        }

        /// <summary>
        /// Record i sits at 8 + 16·i and holds an int offset, an int count, a uint hash and two
        /// ushorts, 16 bytes in all, matching the layout Done writes.
        /// </summary>
        EbxArray Read(int i) => new EbxArray
        {
            Offset = (int)BitConverter.ToUInt32(e.Ebxx, 8 + 16 * i),
            Count = BitConverter.ToInt32(e.Ebxx, 12 + 16 * i),
            Hash = BitConverter.ToUInt32(e.Ebxx, 16 + 16 * i),
            Flags = BitConverter.ToUInt16(e.Ebxx, 20 + 16 * i),
            Type = BitConverter.ToUInt16(e.Ebxx, 22 + 16 * i),
        };

        // Naar boven afronden op een veelvoud van 16.
        public static int Pad16(int n) => (n + 15) & ~15;

        /// <summary>
        /// Opens n zero bytes at pos and moves every tracked offset at or after pos by n. A value
        /// equal to pos is also moved, so whatever started at pos still starts there. For example,
        /// with pos 100 and n 32, 99 stays 99 and 100 becomes 132. The relative ints stored in the
        /// payload are left stale until Done.
        /// </summary>
        public void Insert(int pos, int n)
        {
            int Shift(int x) => x < pos ? x : x + n;

            var np = new byte[e.Payload.Length + n];
            Buffer.BlockCopy(e.Payload, 0, np, 0, pos);
            Buffer.BlockCopy(e.Payload, pos, np, pos + n, e.Payload.Length - pos);
            e.Payload = np;
            Rel = Rel.ToDictionary(kv => Shift(kv.Key), kv => Shift(kv.Value));
            FieldOrder = FieldOrder.Select(Shift).ToList();
            e.InstanceOffsets = e.InstanceOffsets.Select(Shift).ToList();
            e.ResourceRefOffsets = e.ResourceRefOffsets.Select(Shift).ToList();
            e.ImportOffsets = e.ImportOffsets.Select(Shift).ToList();
            e.TypeInfoOffsets = e.TypeInfoOffsets.Select(Shift).ToList();
            e.ArrayOffset = Shift(e.ArrayOffset);
            e.BoxedOffset = Shift(e.BoxedOffset);
            e.StringOffset = Shift(e.StringOffset);
            foreach (var a in Arrays.Concat(Boxed))
                a.Offset = Shift(a.Offset);
        }

        /// <summary>
        /// Copies size bytes from src to dst. Each pointer field inside the source range gets a
        /// twin at the same distance from dst. The twin keeps the original target unless retarget
        /// maps it to a new one. Resource, import and type-info offsets in the range are duplicated
        /// the same way. Instance offsets are not copied.
        /// </summary>
        public void CopyFields(int src, int size, int dst, Dictionary<int, int> retarget = null)
        {
            Buffer.BlockCopy(e.Payload, src, e.Payload, dst, size);
            foreach (var kv in Rel.ToList())
                if (kv.Key >= src && kv.Key < src + size)
                {
                    int f = dst + kv.Key - src;
                    if (!Rel.ContainsKey(f))
                        FieldOrder.Add(f);
                    Rel[f] = retarget != null && retarget.TryGetValue(kv.Value, out var t) ? t : kv.Value;
                }
            e.ResourceRefOffsets = Copied(e.ResourceRefOffsets);
            e.ImportOffsets = Copied(e.ImportOffsets);
            e.TypeInfoOffsets = Copied(e.TypeInfoOffsets);
            List<int> Copied(List<int> l)
            {
                // ToList takes a snapshot before AddRange, so the list is never read while it is
                // growing.
                l.AddRange(l.Where(x => src <= x && x < src + size).ToList().Select(x => dst + x - src));
                l.Sort();
                return l;
            }
        }

        // De array die precies op data start.
        public EbxArray ArrayAt(int data) => Arrays.First(a => a.Offset == data);

        /// <summary>
        /// Appends a copy of element number element to the end of the array, padding the gap to 16.
        /// For example, with Offset 200, Count 3 and stride 24, end is 272 and 32 bytes are
        /// inserted there. The source, 200 + element·24, lies before end, so the insert does not
        /// move it.
        /// </summary>
        public void AppendElement(EbxArray array, int element, int stride, Dictionary<int, int> retarget = null)
        {
            int end = array.Offset + array.Count * stride;
            Insert(end, Pad16(stride));
            CopyFields(array.Offset + element * stride, stride, end, retarget);
            array.Count++;
            // Keeps the count stored in the payload, just before the data, equal to array.Count.
            RiffEbx.WriteI32(e.Payload, array.Offset - 4, array.Count);
        }

        /// <summary>
        /// The new block goes at BoxedOffset. Because Insert also moves BoxedOffset, the block ends
        /// up at the end of the array area, ahead of the boxed data.
        /// </summary>
        public EbxArray CopyArray(EbxArray array, int stride)
        {
            int at = e.BoxedOffset;
            if (at % 16 != 0)
                throw new InvalidOperationException($"arraygebied eindigt op {at}, niet op 16 uitgelijnd");
            // The 16 extra bytes make room for the header whose last int, at data-4, holds the
            // count.
            Insert(at, 16 + Pad16(array.Count * stride));
            int data = at + 16;
            CopyFields(array.Offset, array.Count * stride, data, null);
            RiffEbx.WriteI32(e.Payload, data - 4, array.Count);
            var copy = new EbxArray { Offset = data, Count = array.Count, Hash = array.Hash, Flags = array.Flags, Type = array.Type };
            Arrays.Add(copy);
            return copy;
        }

        /// <summary>
        /// Places the copy at ArrayOffset, which Insert then pushes past it, so the new instance
        /// becomes the last one before the arrays. The size is inserted as given, without padding.
        /// </summary>
        public int AddInstance(int src, int size, bool local = false)
        {
            int at = e.ArrayOffset;
            Insert(at, size);
            CopyFields(src, size, at, null);
            if (local)
                SetExportedFlag(e.Payload, at, false);
            e.InstanceOffsets.Add(at);
            return at;
        }

        /// <summary>
        /// Changes the uint at inst+20 only when it holds the opposite value, so any other flag
        /// value is left as it is.
        /// </summary>
        public static void SetExportedFlag(byte[] payload, int inst, bool exported)
        {
            uint from = exported ? LocalFlags : ExportedFlags, to = exported ? ExportedFlags : LocalFlags;
            if (BitConverter.ToUInt32(payload, inst + InstanceFlags) == from)
                RiffEbx.WriteU32(payload, inst + InstanceFlags, to);
        }

        /// <summary>
        /// Keeps exported instances ordered by the GUID stored in front of them, starting the
        /// search at index 1. The new GUID and instance go before the first exported instance whose
        /// GUID is not smaller. If there is none, they go at the first non-exported instance or,
        /// failing that, at ArrayOffset. For size 40, n = 16 + 48 = 64.
        /// </summary>
        public int AddExportedInstance(int src, int size, byte[] guid)
        {
            int k = 1;
            while (k < e.Exported && CompareBytes(Guid16(e.InstanceOffsets[k]), guid) < 0)
                k++;
            int at;
            if (k < e.Exported)
                at = e.InstanceOffsets[k] - 16;
            else
                at = e.Exported < e.InstanceOffsets.Count
                    ? e.InstanceOffsets[e.Exported]
                    : e.ArrayOffset;
            int n = 16 + Pad16(size);
            Insert(at, n);
            // src is moved by n because the insert moved the source instance along with everything
            // else.
            if (src >= at)
                src += n;
            Buffer.BlockCopy(guid, 0, e.Payload, at, 16);
            CopyFields(src, size, at + 16, null);
            SetExportedFlag(e.Payload, at + 16, true);
            e.InstanceOffsets.Insert(k, at + 16);
            e.Exported++;
            return at + 16;
        }

        // De 16 bytes GUID die vóór de instance staan.
        public byte[] Guid16(int inst)
        {
            var g = new byte[16];
            Buffer.BlockCopy(e.Payload, inst - 16, g, 0, 16);
            return g;
        }

        // Een import met dezelfde partitie en dezelfde instance GUID wordt hergebruikt
        public int AddImport(byte[] partition, byte[] instance)
        {
            for (int k = 0; k < e.Imports.Count; k++)
                if (e.Imports[k].Item1.SequenceEqual(partition) && e.Imports[k].Item2.SequenceEqual(instance))
                    return k;
            // Cloned so that later changes to the caller's arrays do not alter the stored import.
            e.Imports.Add(((byte[])partition.Clone(), (byte[])instance.Clone()));
            return e.Imports.Count - 1;
        }

        // Het laagste bit van het veld geeft aan dat het een import-referentie is.
        public void SetImport(int field, int index)
        {
            Rel.Remove(field);
            Buffer.BlockCopy(BitConverter.GetBytes(((ulong)index << 1) | 1u), 0, e.Payload, field, 8);
            if (!e.ImportOffsets.Contains(field))
            {
                e.ImportOffsets.Add(field);
                e.ImportOffsets.Sort();
            }
        }

        /// <summary>
        /// target is an absolute payload offset; Done turns it into a relative value.
        /// </summary>
        public void Set(int field, int target)
        {
            if (!Rel.ContainsKey(field))
                FieldOrder.Add(field);
            Rel[field] = target;
        }

        /// <summary>
        /// The new array is one byte longer than the text and starts zeroed, so the string gets a
        /// zero terminator. The returned offset is where the string starts.
        /// </summary>
        public int AddString(string text)
        {
            int at = e.Payload.Length;
            byte[] b = Encoding.UTF8.GetBytes(text);
            var np = new byte[at + b.Length + 1];
            Buffer.BlockCopy(e.Payload, 0, np, 0, at);
            Buffer.BlockCopy(b, 0, np, at, b.Length);
            e.Payload = np;
            return at;
        }

        /// <summary>
        /// Sorts imports by partition and then instance bytes, using the old index as a tie-break
        /// so the order is stable. Every import link whose low bit is set is then rewritten to the
        /// new index. For example, if old import 2 sorts first, the link 5 becomes 1.
        /// </summary>
        void SortImports()
        {
            var order = Enumerable.Range(0, e.Imports.Count).ToList();
            order.Sort((x, y) =>
            {
                int s = CompareBytes(ImportKey(x), ImportKey(y));
                return s != 0 ? s : x.CompareTo(y);
            });
            var remap = new Dictionary<long, long>();
            for (int k = 0; k < order.Count; k++)
                remap[order[k]] = k;
            e.Imports = order.Select(i => e.Imports[i]).ToList();
            foreach (int field in e.ImportOffsets)
            {
                ulong link = BitConverter.ToUInt64(e.Payload, field);
                if ((link & 1) == 0)
                    continue;
                Buffer.BlockCopy(BitConverter.GetBytes((remap[(long)(link >> 1)] << 1) | 1L), 0, e.Payload, field, 8);
            }
        }

        /// <summary>
        /// Compares bytes as unsigned values, and a shorter prefix sorts first.
        /// </summary>
        static int CompareBytes(byte[] a, byte[] b)
        {
            for (int k = 0; k < Math.Min(a.Length, b.Length); k++)
                if (a[k] != b[k])
                    return a[k].CompareTo(b[k]);
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// SortImports runs before the pointers are written because it only touches import fields,
        /// which are not in Rel. Each field then receives target minus field, so 100 → 140 is
        /// written as 40.
        /// </summary>
        public RiffEbx Done()
        {
            SortImports();
            foreach (var kv in Rel)
                RiffEbx.WriteI32(e.Payload, kv.Key, kv.Value - kv.Key);
            e.PointerOffsets = Rel.Keys.OrderBy(k => k).ToList();
            var f = new List<byte>();
            f.AddRange(BitConverter.GetBytes(Arrays.Count));
            f.AddRange(BitConverter.GetBytes(Boxed.Count));
            foreach (var a in Arrays.Concat(Boxed))
            {
                f.AddRange(BitConverter.GetBytes(a.Offset));
                f.AddRange(BitConverter.GetBytes(a.Count));
                f.AddRange(BitConverter.GetBytes(a.Hash));
                f.AddRange(BitConverter.GetBytes(a.Flags));
                f.AddRange(BitConverter.GetBytes(a.Type));
            }
            f.AddRange(ebxxRest);
            e.Ebxx = f.ToArray();
            return e;
        }

        /// <summary>
        /// Collects the valid targets: instance starts, array data starts, and ArrayOffset+16 when
        /// the int at ArrayOffset+12 is zero. It also adds every string start, found by walking
        /// zero terminators from StringOffset. Any pointer to some other place throws, unless at
        /// least two fields share that target.
        /// </summary>
        public void Check()
        {
            var starts = new HashSet<int>(e.InstanceOffsets);
            foreach (var a in Arrays.Concat(Boxed))
                starts.Add(a.Offset);
            if (e.ArrayOffset + 16 <= e.Payload.Length && BitConverter.ToInt32(e.Payload, e.ArrayOffset + 12) == 0)
                starts.Add(e.ArrayOffset + 16);
            int x = e.StringOffset;
            while (x < e.Payload.Length)
            {
                starts.Add(x);
                x = Array.IndexOf(e.Payload, (byte)0, x) + 1;
                // IndexOf returns -1 when no terminator is left, which makes x zero and stops the
                // walk.
                if (x == 0)
                    break;
            }
            // Velden die naar dezelfde positie wijzen delen data
            var shared = new HashSet<int>(Rel.Values.GroupBy(t => t).Where(g => g.Count() > 1).Select(g => g.Key));
            var stray = Rel.Where(kv => !starts.Contains(kv.Value) && !shared.Contains(kv.Value)).ToList();
            if (stray.Count > 0)
                throw new InvalidOperationException($"{stray.Count} velden wijzen nergens heen, eerste {stray[0].Key} -> {stray[0].Value}");
        }

        // Partitie en instance van een import achter elkaar.
        byte[] ImportKey(int i) => e.Imports[i].Item1.Concat(e.Imports[i].Item2).ToArray();
    }
}
