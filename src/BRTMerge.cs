/*
 * Merges the names of several tables into the last one. Each table is opened by putting its 16
 * meta bytes in front of its data, so header offsets can be read from one array and checked
 * against each other. Every name in the earlier tables is rebuilt from its chain of pieces and
 * hashed whole and without its folder. A name is kept only when neither hash is among the last
 * table's records or an earlier kept name. Kept names are appended as new strings, index slots and
 * records, the header is rewritten, and the array is split back into data and a new meta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor {

// Voegt de namen uit meerdere tabellen samen in de laatste tabel.
internal static class BrtMerge {

    public static bool IsTable(string resName) => resName != null &&
        resName.EndsWith("brt", StringComparison.OrdinalIgnoreCase);

    private static uint U32(byte[] d, int o) => BitConverter.ToUInt32(d, o);
    private static ulong U64(byte[] d, int o) => BitConverter.ToUInt64(d, o);

    // de tabel met de 16 bytes meta ervoor
    private sealed class Table {
        public byte[] D;            // de meta en het deel bij elkaar
        /// <summary>
        /// The string offset from byte 32, plus 16 for the meta and 4 more; Path steps back those 4
        /// to get the base that references count from.
        /// </summary>
        public int Start;           // waar de strings beginnen
        /// <summary>
        /// Positions in D, so each is its header value plus 16.
        /// </summary>
        public int IdxAt, RecAt, RelocAt;
        public int NIdx, NRec;
    }

    /// <summary>
    /// Header values come from fixed places: record count at 88, index count at 92, records at 24,
    /// index at 40, reloc at 0 and strings at 32.
    /// </summary>
    private static Table Open(byte[] data, byte[] meta) {
        if (meta == null || meta.Length != 16) throw new InvalidDataException("geen meta van 16 bytes");
        var b = new byte[16 + data.Length];
        Buffer.BlockCopy(meta, 0, b, 0, 16);
        Buffer.BlockCopy(data, 0, b, 16, data.Length);
        var t = new Table {
            D = b,
            NRec = (int)U32(b, 88), NIdx = (int)U32(b, 92),
            RecAt = (int)U64(b, 24) + 16, IdxAt = (int)U64(b, 40) + 16,
            RelocAt = (int)U32(b, 0) + 16,
            Start = (int)U64(b, 32) + 16 + 4,
        };
        // The parts must lie back to back: 8-byte index slots, then 16-byte records, then the
        // reloc part, whose length is stored at byte 4. For example, an index at 200 with 3 slots
        // puts the records at 224.
        if (t.IdxAt + 8 * t.NIdx != t.RecAt || t.RecAt + 16 * t.NRec != t.RelocAt
            || t.RelocAt != b.Length - (int)U32(b, 4))
            throw new InvalidDataException("de delen van de tabel staan niet waar ze verwacht worden");
        return t;
    }

    // telkens alle onderdelen van een verwijzing lezen, van achter naar voren
    private static string Path(Table t, uint reference) {
        // A reference holds a length in its top byte, an inline flag in bit 23 and an offset from
        // the base in its low 23 bits. At that offset lies the next reference, then either the
        // text itself or its offset. For 0x05800010 that is 5 bytes read at base + 0x14, with the
        // next reference at base + 0x10. 0xFFFFFFFF ends the chain.
        var parts = new List<string>();
        int basePos = t.Start - 4, hops = 0;
        while (reference != uint.MaxValue) {
            // After more than 257 links the chain counts as broken, so a looping chain throws
            // instead of running on.
            if (hops++ > 256) throw new InvalidDataException(
                $"verwijzing {reference:x8} niet te lezen");
            int at = basePos + (int)(reference & 0x7FFFFF);
            int len = (int)(reference >> 24);
            int strAt = (reference & 0x00800000) != 0
                ? at + 4                                  // direct achter het record
                : basePos + (int)U32(t.D, at + 4);
            parts.Add(Encoding.ASCII.GetString(t.D, strAt, len));
            reference = U32(t.D, at);
        }
        parts.Reverse();
        return string.Concat(parts);
    }

    // hele namen (de tabel bewaart ze achtervoegsel na achtervoegsel)
    private static IEnumerable<string> Paths(Table t) {
        for (int i = 1; i < t.NIdx; i++)                  // vak 0 is de wortel, ongebruikt
            yield return Path(t, U32(t.D, t.IdxAt + 8 * i));
    }

    // Een nieuw pad als vak + achtervoegsel, met twee records per pad.
    // data/meta gaan terug voor de nieuwe tabel.
    public static (byte[] data, byte[] meta) Merge(
            IList<(byte[] data, byte[] meta)> tables, out List<string> added) {
        // Only the last table is rebuilt; the earlier ones are just read. have starts with the
        // first 8 bytes of each record, the hash that records are sorted by.
        var last = Open(tables[tables.Count - 1].data, tables[tables.Count - 1].meta);
        var d = last.D;
        var have = new HashSet<ulong>();
        for (int i = 0; i < last.NRec; i++) have.Add(U64(d, last.RecAt + 16 * i));
        added = new List<string>();

        // wat niet in deze tabel staat, in de volgorde van de tabellen ervoor
        var want = new List<(string name, string path)>();
        for (int t = 0; t < tables.Count - 1; t++)
            foreach (var p in Paths(Open(tables[t].data, tables[t].meta))) {
                // twee hashes per bestand: de hele naam en de naam zonder map
                int slash = p.LastIndexOf('/');
                var full = p;
                var trimmed = p.Substring(slash + 1);
                ulong h1 = FrostbiteHashes.Fnv1_64(full, 0xCBF29CE484222325ul);
                ulong h2 = FrostbiteHashes.Fnv1_64(trimmed, 0xCBF29CE484222325ul);
                // Both hashes go into have, so a name found in two earlier tables is added once,
                // from the first.
                if (p.Length == 0 || have.Contains(h1) || have.Contains(h2)) continue;
                have.Add(h1); have.Add(h2);
                want.Add((trimmed, full));
            }
        // With nothing new, the last table is handed back as given and added stays empty.
        if (want.Count == 0) return (tables[tables.Count - 1].data,
                                     tables[tables.Count - 1].meta);

        // de eerste tekst in de tabel, om het begin ervan te hergebruiken
        int startLen = 0;
        // Every new name shares its start with this first printable run, not with the name added
        // before it.
        while (last.Start + startLen < last.IdxAt && d[last.Start + startLen] >= 32 && d[last.Start + startLen] < 127)
            startLen++;
        string startText = Encoding.ASCII.GetString(d, last.Start, startLen);

        // laatste echte tekst, de uitvulling is nul bytes
        int textEnd = last.IdxAt;
        while (textEnd > last.Start && d[textEnd - 1] == 0) textEnd--;

        // Text is copied up to its last non-zero byte; the old padding before the index is redone
        // below.
        var text = new List<byte>(d.Skip(last.Start).Take(textEnd - last.Start));
        var idx = Enumerable.Range(0, last.NIdx)
            .Select(i => d.Skip(last.IdxAt + 8 * i).Take(8).ToArray()).ToList();
        var rec = Enumerable.Range(0, last.NRec)
            .Select(i => d.Skip(last.RecAt + 16 * i).Take(16).ToArray()).ToList();

        // A shared start becomes a link with offset 0, the inline flag and length common, which
        // Path reads as the first common bytes of the first string. With no shared start, the link
        // is the end mark.
        foreach (var (name, path) in want) {
            int common = 0;
            while (common < startText.Length && common < path.Length && common < 255 && startText[common] == path[common]) common++;

            if (common > 0)                                   // het begin van het vorige hergebruiken
                text.AddRange(new byte[] { 0, 0, 0x80, (byte)common });
            else
                text.AddRange(BitConverter.GetBytes(uint.MaxValue));
            // Since the base is Start - 4, base + off lands on the link just written, with the
            // inline text 4 bytes on. With 100 bytes of text before, the link fills 100..103 and
            // off is 104.
            int off = text.Count;
            byte[] rest = Encoding.ASCII.GetBytes(path.Substring(common));
            // The entry keeps only two offset bytes and one length byte, hence these limits.
            if (rest.Length > 255 || off > 0xFFFF)
                throw new InvalidDataException($"{path}: past niet in de tabel");
            text.AddRange(rest);
            byte[] entry = { (byte)off, (byte)(off >> 8), 0x80, (byte)rest.Length };

            int entryIdx = idx.Count;
            idx.Add(entry.Concat(new byte[4]).ToArray());     // samengestelde berging: basis 0
            // een record voor de hele naam en een voor de kale naam, beide naar dezelfde index
            foreach (var p in new[] { path, name }) {
                // Each record holds the hash, the new slot number and the same 4-byte reference.
                rec.Add(BitConverter.GetBytes(FrostbiteHashes.Fnv1_64(p, 0xCBF29CE484222325ul))
                    .Concat(BitConverter.GetBytes((uint)entryIdx))
                    .Concat(entry).ToArray());
            }

            added.Add(path);
        }

        rec.Sort((a, b) => U64(a, 0).CompareTo(U64(b, 0)));

        // uitvulling tot een veelvoud van 8
        int pad = (8 - (last.Start + text.Count) % 8) % 8;
        // Padding counts the meta too, so for Start + text = 1234 it adds 6 bytes, and the index
        // stays on a multiple of 8 once the 16 meta bytes are cut off.
        text.AddRange(new byte[pad]);
        int idxAt = last.Start + text.Count;
        int recAt = idxAt + 8 * idx.Count;

        // alles in volgorde: strings, index, records, en daarachter het oude reloc-deel
        var nd = new List<byte>(d.Take(last.Start));
        foreach (var b in text) nd.Add(b);
        foreach (var b in idx.SelectMany(x => x)) nd.Add(b);
        foreach (var b in rec.SelectMany(x => x)) nd.Add(b);
        int relocAt = nd.Count;
        // The reloc part keeps its length, so the field at 4 stays valid; the string offset at 32
        // also stays, since Start does not move.
        nd.AddRange(d.Skip(last.RelocAt));
        byte[] newD = nd.ToArray();
        BitConverter.GetBytes((uint)(relocAt - 16)).CopyTo(newD, 0);            // reloc
        BitConverter.GetBytes((ulong)(recAt - 16)).CopyTo(newD, 24);            // records
        BitConverter.GetBytes((ulong)(idxAt - 16)).CopyTo(newD, 40);            // index
        BitConverter.GetBytes((uint)rec.Count).CopyTo(newD, 88);                // aantal records
        BitConverter.GetBytes((uint)idx.Count).CopyTo(newD, 92);                // aantal indexvakken
        // Only when the value at 16 is 0x70 is the count at 96 raised by the number of added
        // names.
        if (U64(d, 16) + 16 == 0x80)
            BitConverter.GetBytes(U32(d, 96) + (uint)added.Count).CopyTo(newD, 96);  // entry_count

        // The first 16 bytes become the new meta, the rest the data.
        var newMeta = new byte[16];
        Buffer.BlockCopy(newD, 0, newMeta, 0, 16);
        var outD = new byte[newD.Length - 16];
        Buffer.BlockCopy(newD, 16, outD, 0, outD.Length);
        return (outD, newMeta);
    }
}

}
