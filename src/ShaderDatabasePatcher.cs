/*
 * Adds copies of existing rows, under new hashes, to two hash-sorted tables: a shader database
 * whose key rows follow the region named in its metadata, and a lookup of 16-byte records. The
 * Read methods return the keys, and for the database each row's start offset. The Write methods
 * merge a list of (new hash, source row) copies into the existing rows in hash order. Both expect
 * keys and copies in ascending hash order, because the merge only moves forward.
 */
using System;
using System.Collections.Generic;

namespace IxdeTor;

internal static class ShaderDatabasePatcher
{
    /// <summary>
    /// Key rows start at meta offset plus meta size: a u32 count, then rows of a u64 key, a u32
    /// count n and n four-byte values, 12 + 4n bytes each. rowOffsets has one extra entry marking
    /// the end of the last row. Example: rows with n = 0 and n = 2 starting at 100 give offsets
    /// 100, 112 and 132.
    /// </summary>
    public static ulong[] ReadDatabaseKeys(byte[] data, byte[] meta, out int[] rowOffsets)
    {
        uint databaseOffset = FrostbiteHashes.ReadU32LE(meta, 0);
        uint databaseSize = FrostbiteHashes.ReadU32LE(meta, 4);
        FrostbiteHashes.ReadU32LE(meta, 8);

        FrostbiteHashes.ReadU32LE(data, 0);
        int keysOffset = (int)(databaseOffset + databaseSize);
        int keyCount = (int)FrostbiteHashes.ReadU32LE(data, keysOffset);
        keysOffset += 4;
        ulong[] keys = new ulong[keyCount];
        rowOffsets = new int[keyCount + 1];
        for (int i = 0; i < keyCount; i++)
        {
            rowOffsets[i] = keysOffset;
            keys[i] = FrostbiteHashes.ReadU64LE(data, keysOffset);
            int reservation = (int)FrostbiteHashes.ReadU32LE(data, keysOffset + 8);
            keysOffset += 12 + reservation * 4;
        }
        rowOffsets[keyCount] = keysOffset;
        return keys;
    }

    public static byte[] WriteDatabaseWithCopies(
        byte[] data,
        byte[] meta,
        ulong[] keys,
        int[] rowOffsets,
        IReadOnlyList<(ulong Hash, int SourceIndex)> copies,
        out byte[] newMeta)
    {
        // extra is the sum of the source rows' sizes.
        int extra = 0;
        for (int i = 0; i < copies.Count; i++)
        {
            var copy = copies[i];
            extra += rowOffsets[copy.SourceIndex + 1] - rowOffsets[copy.SourceIndex];
        }

        byte[] output = new byte[data.Length + extra];
        int keyCountOffset = rowOffsets[0] - 4;
        Buffer.BlockCopy(data, 0, output, 0, keyCountOffset);
        FrostbiteHashes.WriteU32LE(output, keyCountOffset, (uint)(keys.Length + copies.Count));

        int dst = keyCountOffset + 4;
        int keyIndex = 0;
        for (int c = 0; c < copies.Count; c++)
        {
            var copy = copies[c];
            int firstNewKey = keyIndex;
            // Existing rows with smaller keys go first; a copy whose hash equals an existing key
            // is placed before that key.
            while (keyIndex < keys.Length && keys[keyIndex] < copy.Hash)
                keyIndex++;

            int copyBytes = rowOffsets[keyIndex] - rowOffsets[firstNewKey];
            if (copyBytes > 0)
            {
                Buffer.BlockCopy(data, rowOffsets[firstNewKey], output, dst, copyBytes);
                dst += copyBytes;
            }

            int src = rowOffsets[copy.SourceIndex];
            int rowBytes = rowOffsets[copy.SourceIndex + 1] - src;
            Buffer.BlockCopy(data, src, output, dst, rowBytes);
            // The copied row keeps its values but gets the new hash in its first 8 bytes.
            FrostbiteHashes.WriteU64LE(output, dst, copy.Hash);
            dst += rowBytes;
        }

        // The tail is everything from the first unplaced row to the end of data, including any
        // bytes after the last row.
        int tailBytes = data.Length - rowOffsets[keyIndex];
        if (tailBytes > 0)
            Buffer.BlockCopy(data, rowOffsets[keyIndex], output, dst, tailBytes);

        newMeta = (byte[])meta.Clone();
        // The third meta u32 becomes the byte count from the key count field to the end of the
        // output.
        FrostbiteHashes.WriteU32LE(newMeta, 8, (uint)(output.Length - keyCountOffset));
        return output;
    }

    public static ulong[] ReadLookupKeys(byte[] data)
    {
        // Records are 16 bytes with the key first; a trailing partial record is ignored.
        int count = data.Length / 16;
        ulong[] keys = new ulong[count];
        for (int i = 0; i < count; i++)
            keys[i] = FrostbiteHashes.ReadU64LE(data, i * 16);
        return keys;
    }

    public static byte[] WriteLookupWithCopies(
        byte[] data,
        ulong[] keys,
        IReadOnlyList<(ulong Hash, int SourceIndex)> copies)
    {
        byte[] output = new byte[data.Length + copies.Count * 16];
        int dst = 0;
        int keyIndex = 0;
        for (int c = 0; c < copies.Count; c++)
        {
            var copy = copies[c];
            int firstNewKey = keyIndex;
            while (keyIndex < keys.Length && keys[keyIndex] < copy.Hash)
                keyIndex++;

            int copyBytes = (keyIndex - firstNewKey) * 16;
            if (copyBytes > 0)
            {
                Buffer.BlockCopy(data, firstNewKey * 16, output, dst, copyBytes);
                dst += copyBytes;
            }

            FrostbiteHashes.WriteU64LE(output, dst, copy.Hash);
            // The new record takes the new hash and the source record's second 8 bytes.
            Buffer.BlockCopy(data, copy.SourceIndex * 16 + 8, output, dst + 8, 8);
            dst += 16;
        }

        int tailBytes = data.Length - keyIndex * 16;
        if (tailBytes > 0)
            Buffer.BlockCopy(data, keyIndex * 16, output, dst, tailBytes);

        return output;
    }

    public static readonly string[] FC27ShaderDatabaseNames =
    {
        "content/common/configs/bundles/launch_sba_win32_shaderstate_db",
        "fc/fcgame/fcgame_win32_shaderstate_db",
        "sandbox/craniumui/brt/craniumviewfallbackconfig_win32_shaderstate_db",
        "fc/fc_gameconfig_win32_shaderstate_db"
    };
}
