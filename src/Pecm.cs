/*
 * Parses a PECM manifest byte array into three entry lists plus an optional chunk metadata object,
 * and writes those lists back to a stream in the same layout. Read checks a 32-byte header,
 * confirms that the declared tables fit in the array, then walks parallel tables. In the SHA-1
 * table, EBX hashes come first, then resource hashes, then chunk hashes; the name/size table holds
 * EBX records followed by resource records. Write builds the tables and string table in one buffer
 * with a blank header and appends the chunk metadata. It then seeks back to fill in the header, so
 * the stream must be seekable. All offsets count from the first header byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace IxdeTor
{
    // ----------------------------------------------------------------
    // PECM manifest.
    //
    // PECM is a simple header containing SHA-1
    // lists for the EBX, RES and chunks in a bundle, along with names and other
    // small pieces of per-entry metadata.
    // ----------------------------------------------------------------

    internal sealed class PecmEbxEntry
    {
        /// <summary>
        /// Write copies exactly 20 bytes from this array, so a shorter array makes Buffer.BlockCopy
        /// throw.
        /// </summary>
        public byte[] Sha1;
        /// <summary>
        /// Stored as NUL-terminated ASCII in the string table; Write uses Encoding.ASCII, which
        /// turns non-ASCII characters into '?'.
        /// </summary>
        public string Name;
        public uint OriginalSize;
    }

    /// <summary>
    /// Its hash and name/size record use the index EbxEntries.Count plus its own index, because
    /// resources follow the EBX entries in both shared tables.
    /// </summary>
    internal sealed class PecmResEntry
    {
        public byte[] Sha1;
        public string Name;
        public uint OriginalSize;
        /// <summary>
        /// One little-endian 32-bit value per resource, in the table right after the name/size
        /// records.
        /// </summary>
        public uint ResType;
        /// <summary>
        /// Exactly 16 bytes per resource are read and written; Write throws if this array is
        /// shorter.
        /// </summary>
        public byte[] ResMeta;
        public ulong ResRid;
    }

    /// <summary>
    /// Chunks have no name, so each one appears only in the SHA-1 table and in its own 24-byte
    /// record.
    /// </summary>
    internal sealed class PecmChunkEntry
    {
        public byte[] Sha1;
        /// <summary>
        /// Read uses new Guid(byte[]) and Write uses ToByteArray, which share a byte order, so the
        /// 16 bytes round-trip unchanged.
        /// </summary>
        public Guid Id;
        public uint LogicalOffset;
        public uint LogicalSize;
    }

    internal sealed class PecmBundleManifest
    {
        /// <summary>
        /// This is the only big-endian header field; every other header field is little-endian.
        /// </summary>
        public const uint PecmMagic = 0xD68E799D;
        public readonly List<PecmEbxEntry> EbxEntries = new List<PecmEbxEntry>();
        public readonly List<PecmResEntry> ResEntries = new List<PecmResEntry>();
        public readonly List<PecmChunkEntry> ChunkEntries = new List<PecmChunkEntry>();
        /// <summary>
        /// Starts as an empty list, so ChunkMeta is non-null even when no metadata is read.
        /// </summary>
        public DbObject ChunkMeta = DbObject.CreateList();

        public static PecmBundleManifest Read(byte[] data, bool readChunkMeta = true)
        {

            // The header is eight 32-bit fields, so fewer than 32 bytes cannot hold it.
            if (data.Length < 0x20)
                throw new InvalidDataException("PECM manifest is kleiner dan 32 bytes.");
            uint magic = FrostbiteHashes.ReadU32BE(data, 0);
            if (magic != PecmMagic)
                throw new InvalidDataException($"Ongeldige PECM magic 0x{magic:X8}");

            int totalSha1Count = (int)FrostbiteHashes.ReadU32LE(data, 4);
            int ebxCount = (int)FrostbiteHashes.ReadU32LE(data, 8);
            int resCount = (int)FrostbiteHashes.ReadU32LE(data, 12);
            int chunkCount = (int)FrostbiteHashes.ReadU32LE(data, 16);
            // Name offsets from the size records are added to this value to locate each name.
            int stringTableOffset = (int)FrostbiteHashes.ReadU32LE(data, 20);
            int chunkMetaOffset = (int)FrostbiteHashes.ReadU32LE(data, 24);
            int chunkMetaSize = (int)FrostbiteHashes.ReadU32LE(data, 28);

            if (totalSha1Count < 0 || ebxCount < 0 || resCount < 0 || chunkCount < 0)
                throw new InvalidDataException("PECM manifest bevat ongeldige aantallen.");
            // Uses 64-bit arithmetic so large counts cannot wrap before the check. Each resource
            // adds 8 size bytes plus 4 type, 16 meta and 8 RID bytes. Example: 1 EBX, 1 resource,
            // 0 chunks and totalSha1Count 2 give 32+40+16+28 = 116.
            long tablesEnd = 0x20L + (long)totalSha1Count * 20
                + ((long)ebxCount + resCount) * 8
                + (long)resCount * (4 + 16 + 8)
                + (long)chunkCount * 24;
            // Hash slots are indexed by the three counts, not by totalSha1Count, so both ends must
            // fit.
            long sha1End = 0x20L + ((long)ebxCount + resCount + chunkCount) * 20;
            if (tablesEnd > data.Length || sha1End > data.Length)
                throw new InvalidDataException("PECM manifest is afgekapt of beschadigd.");

            int sha1Pos = 0x20;
            // The name/size table starts after totalSha1Count hashes, even though entries index
            // hashes by the sum of the three counts.
            int sizesPos = sha1Pos + (totalSha1Count * 20);
            int tupelPos = sizesPos + ((ebxCount + resCount) * 8);
            int resMetaPos = tupelPos + (resCount * 4);
            int ridPos = resMetaPos + (resCount * 16);
            // Continuing the example: sizesPos 72, tupelPos 88, resMetaPos 92, ridPos 108,
            // chunkRidPos 116, which equals tablesEnd.
            int chunkRidPos = ridPos + (resCount * 8);

            var result = new PecmBundleManifest();
            for (int i = 0; i < ebxCount; i++)
            {
                byte[] sha = new byte[20]; Buffer.BlockCopy(data, sha1Pos + i * 20, sha, 0, 20);
                // In each 8-byte record, the first 4 bytes are the name offset and the next 4 are
                // OriginalSize.
                int nameOffset = (int)FrostbiteHashes.ReadU32LE(data, sizesPos + i*8);
                uint originalSize = FrostbiteHashes.ReadU32LE(data, sizesPos + i*8 + 4);


                result.EbxEntries.Add(new PecmEbxEntry
                {
                    Sha1 = sha,
                    Name = ReadNullAsciiAt(data, stringTableOffset + nameOffset),
                    OriginalSize = originalSize,
                });
            }
            for (int i = 0; i < resCount; i++)
            {
                // Shared hash and name/size index; resources come after the ebxCount EBX records.
                int sha1Idx = ebxCount + i;
                byte[] sha = new byte[20]; Buffer.BlockCopy(data, sha1Pos + sha1Idx * 20, sha, 0, 20);
                int nameOffset = (int)FrostbiteHashes.ReadU32LE(data, sizesPos + sha1Idx*8);
                uint originalSize = FrostbiteHashes.ReadU32LE(data, sizesPos + sha1Idx*8 + 4);
                uint resType = FrostbiteHashes.ReadU32LE(data, tupelPos + i*4);
                byte[] resMeta = new byte[16]; Buffer.BlockCopy(data, resMetaPos + i*16, resMeta, 0, 16);
                ulong resRid = FrostbiteHashes.ReadU64LE(data, ridPos + i*8);
                result.ResEntries.Add(new PecmResEntry
                {
                    Sha1 = sha,
                    Name = ReadNullAsciiAt(data, stringTableOffset + nameOffset),
                    OriginalSize = originalSize,
                    ResType = resType,
                    ResMeta = resMeta,
                    ResRid = resRid,
                });
            }
            for (int i = 0; i < chunkCount; i++)
            {
                int sha1Idx = ebxCount + resCount + i;
                byte[] sha = new byte[20]; Buffer.BlockCopy(data, sha1Pos + sha1Idx * 20, sha, 0, 20);
                // Each chunk record is 24 bytes: a 16-byte GUID, then LogicalOffset, then
                // LogicalSize.
                int offset = chunkRidPos + i * 24;
                byte[] guid = new byte[16]; Buffer.BlockCopy(data, offset, guid, 0, 16);
                uint logicalOffset = FrostbiteHashes.ReadU32LE(data, offset + 16);
                uint logicalSize = FrostbiteHashes.ReadU32LE(data, offset + 20);
                result.ChunkEntries.Add(new PecmChunkEntry
                {
                    Sha1 = sha,
                    Id = new Guid(guid),
                    LogicalOffset = logicalOffset,
                    LogicalSize = logicalSize,
                });
            }
            if (readChunkMeta)
            {

                // With no chunks or a zero size, the metadata is skipped and ChunkMeta keeps its
                // empty default.
                if (chunkCount > 0 && chunkMetaSize > 0)
                {
                    // The long sum keeps a large offset plus size from wrapping past the bounds
                    // check.
                    if (chunkMetaOffset < 0 || (long)chunkMetaOffset + chunkMetaSize > data.Length)
                        throw new InvalidDataException("PECM chunk meta valt buiten het manifest.");
                    result.ChunkMeta = DbObject.ReadUnnamedOrNamedFromSlice(data, chunkMetaOffset, chunkMetaSize);
                }
        }
            return result;
        }

        /// <summary>
        /// Returns the bytes from pos up to the next NUL or the array end, so the final name needs
        /// no terminator. A pos equal to data.Length yields "". Example: bytes 'a','b',0 at pos
        /// give "ab".
        /// </summary>
        private static string ReadNullAsciiAt(byte[] data, int pos)
        {
            if (pos < 0 || pos > data.Length)
                throw new InvalidDataException("PECM naam-offset valt buiten het manifest.");
            int end = pos;
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.ASCII.GetString(data, pos, end - pos);
        }

        /// <summary>
        /// Writes at the stream's current position. Returns the position just past the body and
        /// chunk metadata, taken before any end padding.
        /// </summary>
        public long Write(Stream stream, bool padEnd = true)
        {
            uint ebxCount = (uint)EbxEntries.Count;
            uint resCount = (uint)ResEntries.Count;
            uint chunkCount = (uint)ChunkEntries.Count;
            uint totalSha1 = ebxCount + resCount + chunkCount;

            // Build the NUL-terminated string table.
            int stringTableSize = 0;
            // Each name costs its ASCII byte count plus one NUL.
            for (int i = 0; i < EbxEntries.Count; i++)
                stringTableSize += Encoding.ASCII.GetByteCount(EbxEntries[i].Name) + 1;
            for (int i = 0; i < ResEntries.Count; i++)
                stringTableSize += Encoding.ASCII.GetByteCount(ResEntries[i].Name) + 1;

            // Covers the header, all hashes, 8 bytes per EBX entry, 36 per resource (8 + 4 + 16 +
            // 8) and 24 per chunk. For 1 EBX, 1 resource and 0 chunks this is 116, matching Read's
            // tablesEnd.
            int manifestSize = 0x20 + (int)totalSha1 * 20 + (int)ebxCount * 8 + (int)resCount * 36 + (int)chunkCount * 24;
            int bodySize = manifestSize + stringTableSize;
            // The first 32 bytes stay zero here and are replaced once the chunk metadata size is
            // known.
            byte[] body = new byte[bodySize];

            // Hashes go in EBX, resource, chunk order; Read pairs each hash with its entry by that
            // order.
            int p = 0x20;
            // EBX SHA-1s
            for (int i = 0; i < EbxEntries.Count; i++)
            {
                Buffer.BlockCopy(EbxEntries[i].Sha1, 0, body, p, 20);
                p += 20;
            }
            for (int i = 0; i < ResEntries.Count; i++)
            {
                Buffer.BlockCopy(ResEntries[i].Sha1, 0, body, p, 20);
                p += 20;
            }
            // chunk SHA-1s
            for (int i = 0; i < ChunkEntries.Count; i++)
            {
                Buffer.BlockCopy(ChunkEntries[i].Sha1, 0, body, p, 20);
                p += 20;
            }

            // size tupels
            uint nameOffset = 0;
            // Name offsets are running totals into the string table: names "a" and "bc" get
            // offsets 0 and 2, since each name is followed by one NUL. The string table below must
            // use the same order.
            for (int i = 0; i < EbxEntries.Count; i++)
            {
                FrostbiteHashes.WriteU32LE(body, p, nameOffset);
                p += 4;
                FrostbiteHashes.WriteU32LE(body, p, EbxEntries[i].OriginalSize);
                p += 4;
                nameOffset += (uint)(Encoding.ASCII.GetByteCount(EbxEntries[i].Name) + 1);
            }
            for (int i = 0; i < ResEntries.Count; i++)
            {
                FrostbiteHashes.WriteU32LE(body, p, nameOffset);
                p += 4;
                FrostbiteHashes.WriteU32LE(body, p, ResEntries[i].OriginalSize);
                p += 4;
                nameOffset += (uint)(Encoding.ASCII.GetByteCount(ResEntries[i].Name) + 1);
            }
            // One type value per resource, placed where Read's tupelPos expects it.
            for (int i = 0; i < ResEntries.Count; i++)
            {
                FrostbiteHashes.WriteU32LE(body, p, ResEntries[i].ResType);
                p += 4;
            }

            // res meta
            for (int i = 0; i < ResEntries.Count; i++)
            {
                Buffer.BlockCopy(ResEntries[i].ResMeta, 0, body, p, 16);
                p += 16;
            }

            // RIDs
            for (int i = 0; i < ResEntries.Count; i++)
            {
                FrostbiteHashes.WriteU64LE(body, p, ResEntries[i].ResRid);
                p += 8;
            }
            // chunk ids
            for (int i = 0; i < ChunkEntries.Count; i++)
            {
                Buffer.BlockCopy(ChunkEntries[i].Id.ToByteArray(), 0, body, p, 16);
                p += 16;
                FrostbiteHashes.WriteU32LE(body, p, ChunkEntries[i].LogicalOffset);
                p += 4;
                FrostbiteHashes.WriteU32LE(body, p, ChunkEntries[i].LogicalSize);
                p += 4;
            }

            // string table
            for (int i = 0; i < EbxEntries.Count; i++)
            {
                // ASCII gives one byte per character, so n matches the count used for
                // stringTableSize and the buffer fills exactly.
                int n = Encoding.ASCII.GetBytes(EbxEntries[i].Name, 0, EbxEntries[i].Name.Length, body, p);
                p += n;
                body[p++] = 0;
            }
            for (int i = 0; i < ResEntries.Count; i++)
            {
                int n = Encoding.ASCII.GetBytes(ResEntries[i].Name, 0, ResEntries[i].Name.Length, body, p);
                p += n;
                body[p++] = 0;
            }

            // Kept so the header can be rewritten later and so offsets count from the manifest
            // start.
            long bodyStart = stream.Position;
            stream.Write(body, 0, body.Length);

            // chunk meta (optional)
            uint chunkMetaOffset = 0;
            uint chunkMetaSize = 0;
            // Written only when there are chunks, mirroring Read, which skips chunk metadata when
            // chunkCount is 0.
            if (chunkCount > 0 && ChunkMeta != null)
            {
                // The metadata starts right after the string table, so its offset equals bodySize.
                chunkMetaOffset = (uint)bodySize;
                DbObject.WriteNamedElement(stream, "chunkMeta", ChunkMeta);
                // The size is whatever WriteNamedElement emitted: bytes written since bodyStart
                // minus the body.
                chunkMetaSize = (uint)(stream.Position - bodyStart) - chunkMetaOffset;
            }

            long end = stream.Position;

            // Seeks back over the zeroed header.
            stream.Position = bodyStart;
            using (var wr = new BigEndianWriter(stream, true))
            {
                wr.WriteUInt32BE(PecmMagic);
                wr.WriteUInt32LE(totalSha1);
                wr.WriteUInt32LE(ebxCount);
                wr.WriteUInt32LE(resCount);
                wr.WriteUInt32LE(chunkCount);
                // String table offset; with no EBX or resource entries there are no names, and
                // all-ones is written instead.
                wr.WriteUInt32LE((ebxCount != 0 || resCount != 0) ? (uint)manifestSize : 0xFFFFFFFFu);
                wr.WriteUInt32LE(chunkMetaOffset);
                wr.WriteUInt32LE(chunkMetaSize);
                // Returns to the end so that padding and later writes follow the manifest instead
                // of overwriting it.
                wr.Position = end;

                if (padEnd)
                    wr.WritePadding(4);
            }
            // The returned end excludes any padding written above.
            return end;
        }
    }
}
