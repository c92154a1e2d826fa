/*
 * Reads and rewrites a career save. The constructor checks the chunk header and lengths, finds
 * both BNRY blocks and the zstd frame, and verifies the CRC32 stored 32 bytes before the second
 * block. It then builds one stream from the uncompressed bytes plus the unpacked frame and cuts it
 * into named sections by the table at stream offset 14. Callers change Sections, then Build lays
 * them out in a stream of the same length and repacks it. The result goes into an array the size
 * of the original file, with the free-space field, optional title and CRC renewed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxdeTor {
// Een FC career save: een FBCHUNKS-bestand met twee BNRY-blokken, waarvan het tweede
// een zstd-gepakte sectietabel met secties bevat.
internal sealed class CareerSave {

    public readonly byte[] Data;    // het originele bestand
    public readonly string Title;
    public readonly string SaveType;
    public readonly uint Crc;
    /// <summary>
    /// b1 and b2 are the block positions, frame the zstd start, crcPos where the CRC32 sits, pre
    /// the stream bytes kept uncompressed between b2 and the two size fields before the frame.
    /// </summary>
    private readonly int b1, b2, frame, crcPos, pre, streamLen, tablePos;
    private readonly long rawSize;
    private readonly byte[] frameBytes, trailer, index, stream;

    public readonly List<string> Tags = new List<string>();
    public readonly Dictionary<string, byte[]> Sections = new Dictionary<string, byte[]>(StringComparer.Ordinal);

    /// <summary>
    /// Used both to check and to rewrite the free-space field, so the two agree.
    /// </summary>
    private const int TailReserve = 63544;

    // Magic header bytes for 'zstd' compression frames
    private static readonly byte[] FrameMagic = { 0x28, 0xB5, 0x2F, 0xFD };
    private static readonly byte[] Bnry = { 0x42, 0x4E, 0x52, 0x59 };
    // het freespace-veld in het eerste BNRY-blok
    private const int FreePos = 56;                  

    public CareerSave(byte[] d) {
        Data = d;
        // The file needs at least 4096 bytes and must start with FBCHUNKS; the chunk lengths at 10
        // and 14 must fill the file after an 18-byte header.
        if (d.Length < 4096 || Encoding.ASCII.GetString(d, 0, 8) != "FBCHUNKS")
            throw new InvalidDataException("not an FC career save");
        int l1 = BitConverter.ToInt32(d, 10), l2 = BitConverter.ToInt32(d, 14);
        if (l1 < 0 || l2 < 0 || 18L + l1 + l2 != d.Length) throw new InvalidDataException("chunk lengths do not match the file");
        Title = Text(d, 18, Encoding.UTF8);
        int chunk2 = 18 + l1;
        SaveType = Text(d, chunk2, EaDb.Latin1);
        b1 = IndexOf(d, Bnry, 0);
        b2 = IndexOf(d, Bnry, chunk2);
        frame = b2 < 0 ? -1 : IndexOf(d, FrameMagic, b2);
        // The CRC needs 32 bytes before the second block, and the raw and packed sizes need 16
        // bytes between that block and the frame.
        if (b1 < 0 || b2 < 32 || frame < b2 + 16) throw new InvalidDataException("no BNRY blocks or no zstd frame");
        crcPos = b2 - 32;
        Crc = BitConverter.ToUInt32(d, crcPos);
        if (Crc != SaveLimits.Crc32(d, b2, d.Length - b2)) throw new InvalidDataException(
            "CRC32 of the save does not match (damaged, or another layout)");
        rawSize = BitConverter.ToInt64(d, frame - 16);
        long fcsize = BitConverter.ToInt64(d, frame - 8);
        // Raw size is at most 64 MiB; the frame and the 8 bytes after it must lie inside the file.
        if (rawSize <= 0 || rawSize > (64 << 20) || fcsize <= 0 || frame + fcsize + 8 > d.Length) throw new InvalidDataException("sizes");
        frameBytes = Slice(d, frame, (int)fcsize);
        trailer = Slice(d, frame + (int)fcsize, 8);
        byte[] raw = SaveLimits.Zstd.Decompress(d, frame, (int)fcsize, (int)rawSize);
        pre = frame - 16 - b2;
        stream = new byte[pre + raw.Length];          // het ongepakte begin en de uitgepakte rest
        Buffer.BlockCopy(d, b2, stream, 0, pre);
        Buffer.BlockCopy(raw, 0, stream, pre, raw.Length);
        streamLen = stream.Length;

        // De sectietabel, info over alle verschillende delen
        int n = stream[13];
        var offs = new List<int>();
        for (int i = 0; i < n; i++) {
            // Each 8-byte entry holds a tag stored back to front with NULs trimmed, then an int32
            // offset: bytes m e c f give fcem.
            Tags.Add(new string(Enumerable.Range(0, 4).Select(k => (char)stream[14 + 8 * i + 3 - k]).ToArray()).Trim('\0'));
            offs.Add(BitConverter.ToInt32(stream, 14 + 8 * i + 4));
        }

        // Offsets must not decrease, equal ones allowed; the first follows the table and the last
        // lies inside the stream.
        if (n < 10 || !offs.SequenceEqual(offs.OrderBy(x => x)) || offs[0] < 14 + 8 * n || offs[n - 1] >= stream.Length)
            throw new InvalidDataException("section table not as expected");
        tablePos = 14;
        index = Slice(stream, 0, offs[0]);
        for (int i = 0; i < n; i++) {
            if (Sections.ContainsKey(Tags[i])) throw new InvalidDataException("section " + Tags[i] + " twice");
            // Each section runs to the next offset; the last runs to the stream end, so it also
            // holds the zero-filled room left over.
            Sections[Tags[i]] = Slice(stream, offs[i], (i + 1 < n ? offs[i + 1] : stream.Length) - offs[i]);
        }

        uint free = BitConverter.ToUInt32(d, b1 + FreePos);
        // Checked only when an audd section exists: the field must equal stream length minus
        // TailReserve minus the last section's offset.
        if (Sections.ContainsKey("audd") && (int)free != stream.Length - TailReserve - offs[n - 1])
            throw new InvalidDataException("room-left field not as expected");
    }

    /// <summary>
    /// Reads up to the first zero byte, or to the end of the array.
    /// </summary>
    private static string Text(byte[] d, int at, Encoding e) {
        int z = Array.IndexOf(d, (byte)0, at);
        return e.GetString(d, at, (z < 0 ? d.Length : z) - at);
    }
    internal static byte[] Slice(byte[] a, int at, int len) {
        var r = new byte[len]; Buffer.BlockCopy(a, at, r, 0, len); return r;
    }
    internal static int IndexOf(byte[] a, byte[] pat, int from) {
        // A negative start counts as 0; -1 means not found.
        for (int i = Math.Max(from, 0); i <= a.Length - pat.Length; i++) {
            int k = 0; while (k < pat.Length && a[i + k] == pat[k]) k++;
            if (k == pat.Length) return i;
        }
        return -1;
    }
    internal static bool Same(byte[] a, byte[] b) {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    public Fce Fce() => new Fce(Sections["fcem"]);

    /// <summary>
    /// dbsg is a run of int32 length plus database bytes; SetDatabases writes the same framing
    /// back.
    /// </summary>
    public List<SquadDb> Databases() {
        byte[] g = Sections["dbsg"];
        var r = new List<SquadDb>();
        for (int p = 0; p < g.Length; ) {
            int len = BitConverter.ToInt32(g, p);
            r.Add(SquadDb.Parse(Slice(g, p + 4, len)));
            p += 4 + len;
        }
        return r;
    }
    public void SetDatabases(IEnumerable<SquadDb> dbs) {
        using (var ms = new MemoryStream()) {
            foreach (var d in dbs) { byte[] b = d.Build(); ms.Write(BitConverter.GetBytes(b.Length), 0, 4); ms.Write(b, 0, b.Length); }
            Sections["dbsg"] = ms.ToArray();
        }
    }

    // Bouwt het hele bestand opnieuw, title is optioneel
    public byte[] Build(string title = null) {
        int n = Tags.Count;
        // The stream length never changes, so the last section gets only the room the others
        // leave. With stream 1000, index 100 and the others 700, keep is 200. A 250-byte last
        // section then passes only if bytes 200 to 249 are zero, and those bytes are dropped.
        int before = Enumerable.Take(Tags, n - 1).Sum(t => Sections[t].Length);
        byte[] last = Sections[Tags[n - 1]];
        // De lege ruimte aan het eind van de save kan maar zoveel veranderen
        int keep = streamLen - index.Length - before;
        if (keep < 0) throw new InvalidDataException("no room left in the save's data");
        if (keep < last.Length)
            for (int i = keep; i < last.Length; i++)
                if (last[i] != 0) throw new InvalidDataException("no room left in the save's data");

        // A shorter last section leaves the end of e zero.
        var e = new byte[streamLen];
        Buffer.BlockCopy(index, 0, e, 0, index.Length);
        int at = index.Length;
        int lastAt = 0;
        for (int i = 0; i < n; i++) {
            // Offsets are written into the copied table, which sits inside index at 14.
            BitConverter.GetBytes(at).CopyTo(e, tablePos + 8 * i + 4);
            if (i + 1 < n) {
                byte[] s = Sections[Tags[i]]; Buffer.BlockCopy(s, 0, e, at, s.Length); at += s.Length;
            } else { lastAt = at; Buffer.BlockCopy(last, 0, e, at, Math.Min(last.Length, keep)); }
        }

        bool unchanged = true;
        for (int i = 0; i < pre && unchanged; i++) unchanged = e[i] == stream[i];
        // If the uncompressed bytes changed, index and first section together must still cover
        // them.
        if (!unchanged && index.Length + Sections[Tags[0]].Length < pre)
            throw new InvalidDataException("the first section may not shrink below the uncompressed part");
        // An unchanged stream keeps the original frame; otherwise only the part after pre is
        // packed again. rawSize stays valid because the stream keeps its length.
        byte[] zs = Same(e, stream) ? frameBytes : SaveLimits.Zstd.Compress(Slice(e, pre, e.Length - pre));
        // The result has the original file size; bytes after the trailer stay zero.
        var r = new byte[Data.Length];
        if (b2 + pre + 16 + zs.Length + 8 > r.Length) throw new InvalidDataException(
            "the save does not fit in the file's size any more");
        // Het begin ongewijzigd, dan het ongepakte deel, de groottes en het gepakte frame
        Buffer.BlockCopy(Data, 0, r, 0, b2);
        Buffer.BlockCopy(e, 0, r, b2, pre);
        BitConverter.GetBytes(rawSize).CopyTo(r, b2 + pre);
        BitConverter.GetBytes((long)zs.Length).CopyTo(r, b2 + pre + 8);
        Buffer.BlockCopy(zs, 0, r, b2 + pre + 16, zs.Length);
        Buffer.BlockCopy(trailer, 0, r, b2 + pre + 16 + zs.Length, 8);
        // The free-space field follows the new offset of the last section.
        BitConverter.GetBytes((uint)(streamLen - TailReserve - lastAt)).CopyTo(r, b1 + FreePos);

        if (title != null) {
            byte[] o = Encoding.UTF8.GetBytes(Title);
            byte[] t = Encoding.UTF8.GetBytes(FitTitle(title, o.Length));
            // The title is overwritten in place at its original byte length, padded with zeros,
            // and must lie before the first block.
            int at2 = IndexOf(r, o, 18);
            if (at2 < 0 || at2 >= b1) throw new InvalidDataException("the save's title not found");
            for (int i = 0; i < o.Length; i++) r[at2 + i] = i < t.Length ? t[i] : (byte)0;
        }
        // CRC32 over alles vanaf het tweede BNRY-blok
        BitConverter.GetBytes(SaveLimits.Crc32(r, b2, r.Length - b2)).CopyTo(r, crcPos);
        return r;
    }

    // Knipt de titel af tot hij in het gegeven aantal UTF-8-bytes past
    public static string FitTitle(string title, int bytes) {
        // Drops characters from the end until the UTF-8 form fits, then trailing whitespace: Señor
        // in 5 bytes becomes Seño.
        while (title.Length > 0 && Encoding.UTF8.GetByteCount(title) > bytes)
            title = title.Substring(0, title.Length - 1);
        return title.TrimEnd();
    }
}

}
