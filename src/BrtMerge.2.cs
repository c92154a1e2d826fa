/*
 * Merges older file tables into the newest one. Open joins a table's 16 meta bytes and its data,
 * reads the block offsets and counts from the header, and checks that the blocks sit where the
 * header says. Merge reads every path of each older table through Paths and Path. It keeps the
 * paths whose full-path hash and file-name hash are both absent from the newest table, and adds
 * their text to that table's string pool with one index entry and two records per path. It then
 * rebuilds the byte layout, patches the header offsets and counts, and returns data and meta
 * separately again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    // Voegt de bestanden uit oudere bestandstabellen (`.brt`) toe aan de
    // nieuwste tabel.
    //
    // Een tabel begint met 16 bytes meta, gevolgd door de gegevens:
    //   records van 16 bytes:      hash van het pad + index + verwijzing
    //   verwijzingen van 8 bytes:  naar de paden in de string pool
    //   string pool
    internal static class BrtMerge
    {
        /// <summary>
        /// True for any name ending in "brt" in any case, with or without a dot before it; null
        /// gives false.
        /// </summary>
        public static bool IsTable(string resName)
        {
            return resName != null && resName.EndsWith("brt", System.StringComparison.OrdinalIgnoreCase);
        }

        static uint U32(byte[] d, int o) { return System.BitConverter.ToUInt32(d, o); }
        static ulong U64(byte[] d, int o) { return System.BitConverter.ToUInt64(d, o); }

        /// <summary>
        /// All positions here are absolute in D, meaning the header offset plus 16 for the meta
        /// placed in front; Start lies 4 bytes past the stored pool offset.
        /// </summary>
        sealed class Table
        {
            public byte[] D;
            public int Start, IdxAt, RecAt, RelocAt, NIdx, NRec;
        }

        static Table Open(byte[] data, byte[] meta)
        {
            if (meta == null || meta.Length != 16) throw new InvalidDataException("geen meta van 16 bytes");
            // Meta goes first, so every header offset, which counts from the start of the data,
            // becomes a D position by adding 16.
            var d = new byte[16 + data.Length];
            Buffer.BlockCopy(meta, 0, d, 0, 16);
            Buffer.BlockCopy(data, 0, d, 16, data.Length);
            var t = new Table
            {
                D = d,
                NRec = (int)U32(d, 88), NIdx = (int)U32(d, 92),
                RecAt = (int)U64(d, 24) + 16, IdxAt = (int)U64(d, 40) + 16,
                RelocAt = (int)U32(d, 0) + 16,
                Start = (int)U64(d, 32) + 16 + 4,
            };
            // The index block must end where the records begin, the records must end where the
            // trailing block begins, and that block must run to the end of D with the length held
            // at meta byte 4.
            if (t.IdxAt + 8 * t.NIdx != t.RecAt || t.RecAt + 16 * t.NRec != t.RelocAt || t.RelocAt != d.Length - (int)U32(d, 4))
                throw new InvalidDataException("de delen van de tabel staan niet waar ze verwacht worden");
            return t;
        }

        // Een verwijzing wijst naar een stuk van het pad en naar het voorgaande
        // stuk, tot 0xffffffff.
        static string Path(Table t, uint reference)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Every reference offset counts from dir, 4 bytes before Start.
            int dir = t.Start - 4, hops = 0;
            while (reference != uint.MaxValue)
            {
                // A chain of more than 257 pieces throws, so a reference chain that loops cannot
                // run forever.
                if (hops++ > 256) throw new InvalidDataException($"verwijzing {reference:x8} niet te lezen");
                // Bits 0 to 22 give the piece's offset, bit 23 says its text follows inline 4
                // bytes later, and the top byte is its length; for example, 0x05800010 reads 5
                // inline bytes at dir+0x14, and the reference at dir+0x10 leads to the previous
                // piece.
                int r = dir + (int)(reference & 0x7fffff);
                int len = (int)(reference >> 24);
                int ptr = (reference & 0x00800000) != 0 ? r + 4 : dir + (int)U32(t.D, r + 4);
                parts.Add(Encoding.ASCII.GetString(t.D, ptr, len));
                reference = U32(t.D, r);
            }
            // Pieces are collected from last to first, so they are reversed before joining.
            parts.Reverse();
            return string.Concat(parts);
        }

        // De eerste verwijzing wordt overgeslagen.
        static System.Collections.Generic.IEnumerable<string> Paths(Table t)
        {
            for (int i = 1; i < t.NIdx; i++)
                yield return Path(t, U32(t.D, t.IdxAt + 8 * i));
        }

        // Alle blokken in volgorde, mét de nieuwe bestanden (ouder eerst).
        public static (byte[] data, byte[] meta) Merge(IList<(byte[] data, byte[] meta)> tables, out List<string> added)
        {
            // Tables come oldest first and there must be at least one; only the last, the newest,
            // is rewritten.
            var last = Open(tables[tables.Count - 1].data, tables[tables.Count - 1].meta);
            var D = last.D;
            var known = new HashSet<ulong>();
            // The first 8 bytes of each record are its hash.
            for (int i = 0; i < last.NRec; i++) known.Add(U64(D, last.RecAt + 16 * i));

            added = new List<string>();
            var paths = new List<(string Name, string Path)>();
            for (int t = 0; t < tables.Count - 1; t++)
            {
                var T = Open(tables[t].data, tables[t].meta);
                foreach (var path in Paths(T))
                {
                    string name = path.Substring(path.LastIndexOf('/') + 1);
                    ulong hp = FrostbiteHashes.Fnv1_64(path), hn = FrostbiteHashes.Fnv1_64(name);
                    // Both hashes are added, so a path seen in two older tables is taken once, and
                    // a path is skipped if either its full path or its file name already has a
                    // record.
                    if (path.Length == 0 || known.Contains(hp) || known.Contains(hn)) continue;
                    known.Add(hp); known.Add(hn);
                    paths.Add((name, path));
                }
            }
            // With nothing new, the newest table's own arrays come back unchanged.
            if (paths.Count == 0) return (tables[tables.Count - 1].data, tables[tables.Count - 1].meta);

            int startLen = 0;
            while (last.Start + startLen < last.IdxAt && D[last.Start + startLen] >= 32 && D[last.Start + startLen] < 127) startLen++;
            string startStr = Encoding.ASCII.GetString(D, last.Start, startLen);

            int poolEnd = last.IdxAt;
            while (poolEnd > last.Start && D[poolEnd - 1] == 0) poolEnd--;
            var pool = new List<byte>(D.Skip(last.Start).Take(poolEnd - last.Start));
            var idx = Enumerable.Range(0, last.NIdx).Select(i => D.Skip(last.IdxAt + 8 * i).Take(8).ToArray()).ToList();
            var recs = Enumerable.Range(0, last.NRec).Select(i => D.Skip(last.RecAt + 16 * i).Take(16).ToArray()).ToList();

            foreach (var name in paths)
            {
                string path = name.Path;

                int common = 0;
                while (common < startStr.Length && common < path.Length && common < 255 && startStr[common] == path[common]) common++;
                // As a little-endian value, {0,0,128,common} is a reference with offset 0, the
                // inline flag set and length common, so it reads the first common characters at
                // Start; with nothing shared, 0xffffffff ends the chain instead.
                pool.AddRange(common > 0 ? new byte[] { 0, 0, 128, (byte)common } : BitConverter.GetBytes(uint.MaxValue));
                int ptr = pool.Count;
                byte[] suffix = Encoding.ASCII.GetBytes(path.Substring(common));
                // The suffix length must fit in one byte and ptr in the two bytes written below.
                if (suffix.Length > 255 || ptr > 0xffff) throw new InvalidDataException(path + ": past niet in de tabel");
                pool.AddRange(suffix);

                // The offset ptr points at the 4 bytes just added to the pool, so Path first reads
                // the suffix inline after them and then follows them to the shared prefix.
                byte[] meta = { (byte)ptr, (byte)(ptr >> 8), 0x80, (byte)suffix.Length };
                int overlap = idx.Count;
                // An index entry is this reference followed by 4 zero bytes; overlap is its
                // position, stored in both records.
                idx.Add(meta.Concat(new byte[4]).ToArray());
                foreach (string p in new[] { path, name.Name })
                    recs.Add(BitConverter.GetBytes(FrostbiteHashes.Fnv1_64(p)).Concat(BitConverter.GetBytes((uint)overlap)).Concat(meta).ToArray());
                added.Add(path);
            }

            // Records op hash sorteren.
            recs.Sort((a, b) => U64(a, 0).CompareTo(U64(b, 0)));

            // Pool wordt naar 8 bytes opgevuld; de blokken erachter verschuiven mee.
            int pad = (8 - (last.Start + pool.Count) % 8) % 8;
            // For example, if Start plus the pool length is 1234, that is 2 past a multiple of 8,
            // so pad is 6 and the index starts at 1240.
            pool.AddRange(new byte[pad]);
            // newRelocAt is where the records start and is written below as the record offset.
            int newIdxAt = last.Start + pool.Count, newRelocAt = newIdxAt + 8 * idx.Count;

            // The header before the pool is copied unchanged and then patched.
            var bytes = new List<byte>(D.Take(last.Start));
            bytes.AddRange(pool);
            foreach (var i in idx) bytes.AddRange(i);
            foreach (var r in recs) bytes.AddRange(r);
            int relocAt = bytes.Count;
            // The trailing block is copied as it is, so the length at meta byte 4 stays correct.
            bytes.AddRange(D.Skip(last.RelocAt));

            var outd = bytes.ToArray();
            // Offsets are stored as counted from the start of the data, hence minus 16.
            BitConverter.GetBytes((uint)(relocAt - 16)).CopyTo(outd, 0);
            BitConverter.GetBytes((ulong)(newRelocAt - 16)).CopyTo(outd, 24);
            BitConverter.GetBytes((ulong)(newIdxAt - 16)).CopyTo(outd, 40);
            BitConverter.GetBytes((uint)recs.Count).CopyTo(outd, 88);
            BitConverter.GetBytes((uint)idx.Count).CopyTo(outd, 92);
            // The counter at 96 is raised by the number of new paths only when the 64-bit value at
            // the start of the data is 112.
            if (U64(D, 16) + 16 == 128)
                BitConverter.GetBytes(U32(D, 96) + (uint)paths.Count).CopyTo(outd, 96);

            // Gegevens en de 16 bytes meta apart teruggeven.
            return (outd.Skip(16).ToArray(), outd.Take(16).ToArray());
        }
    }
}
