using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeTor
{
    // Shader-depots samenvoegen. Een depot heeft een hoofd met per sleutel een verwijzing naar een
    // record (offset, versie, lengte) en een meta met het aantal items; de diepste laag wint.
    // Records worden op 16 bytes uitgelijnd.
    internal static class ShaderDepot
    {
        public const uint ResType = 0x73312045u;

        // (sleutel, record) paren van een depot: sleutel 8 B, dan recordpositie 8 B (16 B per item).
        public static List<(ulong key, long rec)> Entries(byte[] depot, byte[] meta)
        {
            // The item count is the 32-bit value at byte 12 of meta. Item i's key sits at 16 +
            // 16*i in the depot, with its record position 8 bytes later; for item 2 that is 48 and
            // 56.
            int n = BitConverter.ToInt32(meta, 12);
            var list = new List<(ulong, long)>(n);
            for (int i = 0; i < n; i++)
                list.Add((BitConverter.ToUInt64(depot, 16 + 16 * i),
                          BitConverter.ToInt64(depot, 16 + 16 * i + 8)));
            return list;
        }

        // Samenvoegen, de diepste laag wint. Records worden gededupliceerd op hun positie in de
        // depot. Geeft de depot terug + het aantal sleutels uit de overige lagen.
        public static (byte[] head, byte[] meta) Merge(IList<(byte[] head, byte[] meta)> depots, out int added)
        {
            // The list must not be empty. The last depot is the deepest layer and is read first,
            // so its keys claim the set and the same key in a shallower layer is dropped.
            var keys = new HashSet<ulong>();
            var recOf = new Dictionary<(int depot, long rec), int>();
            var items = new List<(ulong key, int rec)>();
            var recs = new List<(byte[] data, ulong version)>();

            void Take(int di, ulong key, long rec)
            {
                if (!keys.Add(key)) return;               // de diepste laag wint
                // A record that several keys share within one depot is copied once. Equal
                // positions in different depots stay separate records.
                if (!recOf.TryGetValue((di, rec), out var ri))
                {
                    var src = depots[di].head;
                    long off = BitConverter.ToInt64(src, (int)rec);
                    ulong ver = BitConverter.ToUInt64(src, (int)rec + 8);
                    long len = BitConverter.ToInt64(src, (int)rec + 16);
                    // A record header holds offset, version and length, 8 bytes each. The bytes it
                    // names must lie inside that depot's head.
                    if (off < 0 || len < 0 || off + len > src.Length)
                        throw new InvalidDataException(string.Format("record at {0} out of the depot", rec));
                    var bytes = new byte[len];
                    Buffer.BlockCopy(src, (int)off, bytes, 0, (int)len);
                    recOf[(di, rec)] = ri = recs.Count;
                    recs.Add((bytes, ver));
                }
                items.Add((key, ri));
            }

            int diepste = depots.Count - 1;
            foreach (var (key, rec) in Entries(depots[diepste].head, depots[diepste].meta)) Take(diepste, key, rec);
            // Items up to here come from the deepest layer; added counts the rest.
            int eigen = items.Count;
            for (int di = diepste - 1; di >= 0; di--)
                foreach (var (key, rec) in Entries(depots[di].head, depots[di].meta)) Take(di, key, rec);
            added = items.Count - eigen;

            var wanted = new List<int>(); var seen = new HashSet<int>();
            // Records are written in order of first use, so the deepest layer's records come
            // first.
            foreach (var it in items) if (seen.Add(it.rec)) wanted.Add(it.rec);

            int n = items.Count, pos = 16 + 16 * n;
            var data = new MemoryStream(); var w = new BinaryWriter(data);
            // The header is 16 bytes (16, then 0), then the item table, record bytes, padding and
            // 24-byte record headers. With n = 3 the table spans 16..64 and record bytes start at
            // 64.
            w.Write(16L); w.Write(0L); w.Write(new byte[16 * n]);         // header + sorteervlak
            var dataPos = new Dictionary<int, long>();
            foreach (int ri in wanted) { dataPos[ri] = data.Position; w.Write(recs[ri].data); }
            Pad(w);
            var recPos = new Dictionary<int, long>();
            foreach (int ri in wanted)
            {
                recPos[ri] = data.Position;
                w.Write(dataPos[ri]); w.Write(recs[ri].version); w.Write((long)recs[ri].data.Length);
            }
            // Items invullen en de lijst met pointerposities opbouwen, afgesloten met 0.
            var struc = new List<uint>(); var wr = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                data.Position = 16 + 16 * i; w.Write(items[i].key); w.Write(recPos[items[i].rec]);
                // The pointer list holds each record header's data-offset field once, plus every
                // item's record field.
                if (wr.Add(items[i].rec)) struc.Add((uint)recPos[items[i].rec]);
                struc.Add((uint)(16 + 16 * i + 8));
            }
            struc.Add(0);
            // The item loop left the position inside the table, so jump to the end before padding.
            data.Position = data.Length; Pad(w);
            long strucPos = data.Position;
            foreach (uint v in struc) w.Write(v);
            w.Flush();

            // Other meta fields stay as in the deepest layer. Offset 0 holds the pointer list
            // position, 4 its byte size including the 0 terminator, and 12 the item count.
            var meta = (byte[])depots[diepste].meta.Clone();
            BitConverter.GetBytes((uint)strucPos).CopyTo(meta, 0);
            BitConverter.GetBytes((uint)(4 * struc.Count)).CopyTo(meta, 4);
            BitConverter.GetBytes((uint)n).CopyTo(meta, 12);
            return (data.ToArray(), meta);
        }

        /// <summary>
        /// Zero-fills to the next multiple of 16: at position 40 it writes 8 bytes, at 48 none.
        /// </summary>
        private static void Pad(BinaryWriter w) { long z = (16 - w.BaseStream.Position % 16) % 16; if (z > 0) w.Write(new byte[z]); }
    }
}
