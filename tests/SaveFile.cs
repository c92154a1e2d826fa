using IxdeTor;

namespace ZendetiaLauncher.Tests;

// A small career save in the layout CareerSave reads: the FBCHUNKS header, the title, the save
// type, two BNRY blocks, the CRC, and the section table with the sections packed by the save
// code's own zstd. Tags beyond the given ones are empty; the last section is room, all zeros.
static class SaveFile
{
    public static byte[] Make(string title, params (string Tag, byte[] Data)[] given)
    {
        var sections = given.ToList();
        for (int i = 0; sections.Count < 9; i++) sections.Add(("x" + i, []));
        sections.Add(("room", new byte[1 << 20]));
        int n = sections.Count, pre = 14 + 8 * n;
        var index = new byte[pre];
        "BNRY"u8.CopyTo(index);
        index[13] = (byte)n;
        var raw = new MemoryStream();
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < 4; k++) index[14 + 8 * i + 3 - k] = k < sections[i].Tag.Length ? (byte)sections[i].Tag[k] : (byte)0;
            BitConverter.GetBytes(pre + (int)raw.Length).CopyTo(index, 14 + 8 * i + 4);
            raw.Write(sections[i].Data);
        }
        int last = BitConverter.ToInt32(index, 14 + 8 * (n - 1) + 4);
        var frame = SaveLimits.Zstd.Compress(raw.ToArray());

        var d = new MemoryStream();
        d.Write("FBCHUNKS\0\0"u8);
        d.Write(new byte[8]);
        d.Write(System.Text.Encoding.UTF8.GetBytes(title));
        d.Position = 18 + 64;
        d.Write("BNRY"u8);
        d.SetLength(18 + 128);
        d.Position = 18 + 128;
        d.Write("CAREER"u8);
        d.SetLength(18 + 128 + 64);
        int b2 = (int)d.Length;
        d.Position = b2;
        d.Write(index);
        d.Write(BitConverter.GetBytes((long)raw.Length));
        d.Write(BitConverter.GetBytes((long)frame.Length));
        d.Write(frame);
        d.Write(new byte[8 + (1 << 16)]);
        var save = d.ToArray();
        BitConverter.GetBytes(128).CopyTo(save, 10);
        BitConverter.GetBytes(save.Length - 18 - 128).CopyTo(save, 14);
        // The room-left field: what the stream keeps beyond the game's reserve after the last section.
        BitConverter.GetBytes(pre + (int)raw.Length - 63544 - last).CopyTo(save, 18 + 64 + 56);
        BitConverter.GetBytes(SaveLimits.Crc32(save, b2, save.Length - b2)).CopyTo(save, b2 - 32);
        return save;
    }

    // A competition engine (fcem) of 45 empty records per table, laid out as Fce reads it.
    public static byte[] Engine()
    {
        var s = new MemoryStream();
        s.Write(new byte[] { 1, 4, 0, 0, 0, (byte)'m', (byte)'e', (byte)'c', (byte)'f', 1, 1, 0, 0, 0, 0, 0, 0, 0 });
        foreach (var t in Fce.Tables)
        {
            s.WriteByte(1);
            if (t.Fmt == null) { s.Write(new byte[t.Size]); continue; }
            if (t.Name == "STANDINGS") s.WriteByte(1);
            if (t.Name == "STATISTICS") s.Write(new byte[] { 1, 1 });
            if (t.Name == "STANDINGS" || t.Name == "STATISTICS") s.Write(BitConverter.GetBytes(45));
            for (int i = 0; i < 45; i++) { var r = new byte[t.Size]; r[0] = 1; s.Write(r); }
        }
        return s.ToArray();
    }
}
