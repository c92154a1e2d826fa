/*
 * Reads the header of a .fifamod file into a ModFile. After a 4-byte magic check it reads a format
 * version byte, length-prefixed UTF-8 strings, a few fixed-width fields and an optional icon.
 * Unused fields are still read so the following ones line up, and a truncated file throws.
 */
using System;
using System.IO;
using System.Text;

namespace IxdeTor;

/// <summary>Een .fifamod-bestand.</summary>
public sealed class ModFile
{
    public string Path;
    public string Name;
    public string Title, Author, Category, Version, Game, Description;
    public uint Head, ExeChangelist;
    public byte[] IconBytes;

    public static ModFile Read(string path)
    {
        using var f = File.OpenRead(path);
        using var r = new BinaryReader(f);
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "FETM")
            throw new InvalidDataException(System.IO.Path.GetFileName(path) + T.S(" is geen .fifamod", " is not a .fifamod"));

        var m = new ModFile { Path = path, Name = System.IO.Path.GetFileName(path) };
        byte ver = r.ReadByte();
        m.Game = Str(r);
        var head = r.ReadBytes(3);
        // Three bytes, little-endian: for example, 01 02 03 gives 0x030201.
        m.Head = (uint)(head[0] | head[1] << 8 | head[2] << 16);
        // Only format version 2 and later carry this field; older files get 0.
        m.ExeChangelist = ver >= 2 ? r.ReadUInt32() : 0;
        m.Title = Str(r);
        m.Author = Str(r);
        r.ReadBytes(2);
        m.Category = Str(r);
        Str(r);
        m.Version = Str(r);
        m.Description = Str(r);
        for (int i = 0; i < 8; i++) Str(r);
        int iconLen = Int7(r);
        // An icon of zero length or over 10 MiB is not read, and IconBytes stays null.
        if (iconLen > 0 && iconLen <= 10 * 1024 * 1024) m.IconBytes = r.ReadBytes(iconLen);
        return m;
    }

    static int Int7(BinaryReader r)
    {
        int v = 0, shift = 0;
        byte b;
        // Low seven bits come first and a set high bit means more bytes follow. For example, 0xAC
        // 0x02 gives 44 + 2×128 = 300.
        do { b = r.ReadByte(); v |= (b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
        return v;
    }

    static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(Int7(r)));
}
