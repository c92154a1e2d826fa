using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    #region manifest

    /// <summary>
    /// The PECM bundle manifest which describes the sha1s, sizes and other attributes of all entries
    /// in a bundle.
    /// </summary>
    internal sealed class PecmBundleManifest
    {
        public const uint PecmMagic = 0xd68e799d; // unsigned

        #region parsing

        /// <summary>
        /// Reads a PECM manifest from a byte array.
        /// </summary>
        /// <param name="data">The manifest bytes.</param>
        /// <param name="readChunkMeta">If <c>false</c>, does not read the chunk metadata.</param>
        /// <returns>The deserialized manifest.</returns>
        /// <exception cref="InvalidDataException">Thrown when the data is not a valid PECM bundle manifest.</exception>
        public static PecmBundleManifest Read(byte[] data, bool readChunkMeta = true)
        {
            if (data.Length < 32)
                throw new InvalidDataException("PECM manifest is kleiner dan 32 bytes.");

            // The magic is the only big-endian field. Every other header field and table value is
            // little-endian, and Write follows the same split.
            uint magic = FrostbiteHashes.ReadU32BE(data, 0);
            if (magic != PecmMagic)
                throw new InvalidDataException($"Ongeldige PECM magic 0x{magic:X8}");

            // Header layout: magic, total entry count, EBX count, RES count, chunk count, names
            // offset, chunk metadata offset, chunk metadata size. That is eight 32-bit fields, 32
            // bytes in all.
            int totalEntryCount    = (int)FrostbiteHashes.ReadU32LE(data, 4);
            int ebxCount           = (int)FrostbiteHashes.ReadU32LE(data, 8);
            int resCount           = (int)FrostbiteHashes.ReadU32LE(data, 12);
            int chunkCount         = (int)FrostbiteHashes.ReadU32LE(data, 16);
            int namesOffset        = (int)FrostbiteHashes.ReadU32LE(data, 20);
            int chunkMetaOffset    = (int)FrostbiteHashes.ReadU32LE(data, 24);
            int chunkMetaSize      = (int)FrostbiteHashes.ReadU32LE(data, 28);

            // A stored value above int.MaxValue turns negative after the cast, so this check also
            // rejects counts that are too large.
            if (totalEntryCount < 0 || ebxCount < 0 || resCount < 0 || chunkCount < 0)
                throw new InvalidDataException("PECM manifest bevat ongeldige aantallen.");

            // The sums are done in long so that huge counts cannot overflow before the length
            // comparison. Each RES entry takes 28 bytes after its name/size pair: a 4-byte type,
            // 16 bytes of meta and an 8-byte RID.
            long shaEnd    = 32L + ((long)ebxCount + resCount + chunkCount) * 20;
            long tablesEnd = 32L
                           + (long)totalEntryCount * 20
                           + ((long)ebxCount + resCount) * 8
                           + (long)resCount * 28
                           + (long)chunkCount * 24;
            if (shaEnd > data.Length || tablesEnd > data.Length)
                throw new InvalidDataException("PECM manifest is te klein voor het opgegeven aantal entries.");

            // The tables follow each other with no gaps. With 2 EBX, 1 RES, 1 chunk and a total of
            // 4, the name/size pairs start at 112, the RES types at 136, the RES meta at 140, the
            // RIDs at 156 and the chunk records at 164.
            int shaSrcPos     = 32;                                        // struct_sha1 array  (20 bytes  each)
            int ebxMetaSrcPos = shaSrcPos + totalEntryCount * 20;          // struct_sha1_size   ( 8 bytes  each: name_offset, orig_size)
            int resNmSrcPos   = ebxMetaSrcPos + (ebxCount + resCount) * 8; // uint32_t           ( 4 bytes  each)
            int resMetaSrcPos = resNmSrcPos + resCount * 4;                // res_meta           (16 bytes  each)
            int resRidSrcPos  = resMetaSrcPos + resCount * 16;             // uint64_t           ( 8 bytes  each)
            // chunks — begint na de res entries
            int chkSrcSzPos   = resRidSrcPos + resCount * 8;               // sha1 + chunk_sz    (24 bytes  each)

            var manifest = new PecmBundleManifest();

            // EBX entries
            for (int i = 0; i < ebxCount; i++)
            {
                byte[] sha = new byte[20];
                Buffer.BlockCopy(data, shaSrcPos + i * 20, sha, 0, 20);

                // Name offsets are relative to the names offset in the header, not to the start of
                // the buffer.
                int nameOffset   = (int)FrostbiteHashes.ReadU32LE(data, ebxMetaSrcPos + i * 8);
                uint origSize    = FrostbiteHashes.ReadU32LE(data, ebxMetaSrcPos + i * 8 + 4);

                manifest.EbxEntries.Add(new PecmEbxEntry
                {
                    Sha1          = sha,
                    Name          = ReadNullAsciiAt(data, namesOffset + nameOffset),
                    OriginalSize  = origSize,
                });
            }

            // Res entries
            for (int i = 0; i < resCount; i++)
            {
                // The SHA1 array and the name/size table both hold every EBX entry first and then
                // every RES entry. The RES-only tables are indexed by i alone.
                int hashIdx = ebxCount + i;

                byte[] sha = new byte[20];
                Buffer.BlockCopy(data, shaSrcPos + hashIdx * 20, sha, 0, 20);

                int nameOffset = (int)FrostbiteHashes.ReadU32LE(data, ebxMetaSrcPos + hashIdx * 8);
                uint origSize  = FrostbiteHashes.ReadU32LE(data, ebxMetaSrcPos + hashIdx * 8 + 4);
                uint resType   = FrostbiteHashes.ReadU32LE(data, resNmSrcPos   + i * 4);

                byte[] resMeta = new byte[16];
                Buffer.BlockCopy(data, resMetaSrcPos + i * 16, resMeta, 0, 16);

                ulong resRid = FrostbiteHashes.ReadU64LE(data, resRidSrcPos + i * 8);

                manifest.ResEntries.Add(new PecmResEntry
                {
                    Sha1         = sha,
                    Name         = ReadNullAsciiAt(data, namesOffset + nameOffset),
                    OriginalSize = origSize,
                    ResType      = resType,
                    ResMeta      = resMeta,
                    ResRid       = resRid,
                });
            }

            // Chunk entries
            for (int i = 0; i < chunkCount; i++)
            {
                byte[] sha = new byte[20];
                // Chunks have a SHA1 slot after all EBX and RES hashes, but no name/size pair.
                Buffer.BlockCopy(data, shaSrcPos + (ebxCount + resCount + i) * 20, sha, 0, 20);

                int off = chkSrcSzPos + i * 24;
                byte[] chunkGuid = new byte[16];
                Buffer.BlockCopy(data, off, chunkGuid, 0, 16);
                uint logOffset  = FrostbiteHashes.ReadU32LE(data, off + 16);
                uint logSize    = FrostbiteHashes.ReadU32LE(data, off + 20);

                manifest.ChunkEntries.Add(new PecmChunkEntry
                {
                    Sha1          = sha,
                    Id            = new Guid(chunkGuid),
                    LogicalOffset = logOffset,
                    LogicalSize   = logSize,
                });
            }

            // Chunk metadata (BER-encoded DbObject)
            if (readChunkMeta && chunkCount > 0 && chunkMetaSize > 0)
            {
                if (chunkMetaOffset < 0 || (long)chunkMetaOffset + chunkMetaSize > data.Length)
                    throw new InvalidDataException("PECM chunk metadata valt buiten het manifest.");
                manifest.ChunkMeta = DbObject.ReadUnnamedOrNamedFromSlice(data, chunkMetaOffset, chunkMetaSize);
            }

            return manifest;
        }
        // Helper: leest een null-terminated ASCII-string op absolute positie in de buffer.
        private static string ReadNullAsciiAt(byte[] data, int pos)
        {
            // A position equal to the length is accepted. If no terminator follows, the name runs
            // to the end of the buffer.
            if (pos < 0 || pos > data.Length)
                throw new InvalidDataException("PECM naam-offset valt buiten het manifest.");
            int end = pos;
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.ASCII.GetString(data, pos, end - pos);
        }

        #endregion

        #region generation

        /// <summary>
        /// Writes the manifest to the given stream.
        /// </summary>
        /// <param name="stream">The stream in which to write the bundle manifest.</param>
        /// <param name="padEnd">If <c>true</c>, ensures that the file will end on a
        /// padding boundary.</param>
        /// <returns>The stream position after the written manifest.</returns>
        public long Write(Stream stream, bool padEnd = true)
        {
            uint ebxCount   = (uint)EbxEntries.Count;
            uint resCount   = (uint)ResEntries.Count;
            uint chunkCount = (uint)ChunkEntries.Count;
            uint totalCount = ebxCount + resCount + chunkCount;

            // Bepaal names blob-grootte
            int namesOffset = 0;
            // Each name takes its ASCII byte count plus one terminating zero. For example, "a/b"
            // takes 4 bytes.
            for (int i = 0; i < EbxEntries.Count; i++) namesOffset += Encoding.ASCII.GetByteCount(EbxEntries[i].Name) + 1;
            for (int i = 0; i < ResEntries.Count; i++) namesOffset += Encoding.ASCII.GetByteCount(ResEntries[i].Name) + 1;

            // This must match the table layout that Read expects. With 2 EBX, 1 RES and 1 chunk:
            // 32 + 4*20 + 2*8 + 36 + 24 = 188. Each RES entry takes 36 bytes: an 8-byte name/size
            // pair, a 4-byte type, 16 bytes of meta and an 8-byte RID.
            int allDataLen  = 32
                            + (int)totalCount * 20
                            + (int)ebxCount   *  8
                            + (int)resCount   * 36
                            + (int)chunkCount * 24;
            int rawDataLen  = allDataLen + namesOffset;

            // The first 32 bytes stay zero here. The header is written over them at the end, once
            // the chunk metadata size is known.
            var raw  = new byte[rawDataLen];
            int wPos = 32;

            // SHA1 entries
            for (int i = 0; i < EbxEntries.Count; i++)       { Buffer.BlockCopy(EbxEntries[i].Sha1, 0, raw, wPos, 20); wPos += 20; }
            // BlockCopy throws if a Sha1 is shorter than 20 bytes. The same applies to a ResMeta
            // shorter than 16 bytes.
            for (int i = 0; i < ResEntries.Count; i++)       { Buffer.BlockCopy(ResEntries[i].Sha1, 0, raw, wPos, 20); wPos += 20; }
            for (int i = 0; i < ChunkEntries.Count; i++)     { Buffer.BlockCopy(ChunkEntries[i].Sha1, 0, raw, wPos, 20); wPos += 20; }

            // name offsets + original sizes
            uint nameOffset = 0;
            // Offsets accumulate in the same order in which the names are written below: all EBX
            // names, then all RES names. Changing one order without the other breaks the name
            // lookup in Read.
            for (int i = 0; i < EbxEntries.Count; i++)
            {
                FrostbiteHashes.WriteU32LE(raw, wPos, nameOffset); wPos += 4;
                FrostbiteHashes.WriteU32LE(raw, wPos, EbxEntries[i].OriginalSize); wPos += 4;
                nameOffset += (uint)(Encoding.ASCII.GetByteCount(EbxEntries[i].Name) + 1);
            }
            for (int i = 0; i < ResEntries.Count; i++)
            {
                FrostbiteHashes.WriteU32LE(raw, wPos, nameOffset); wPos += 4;
                FrostbiteHashes.WriteU32LE(raw, wPos, ResEntries[i].OriginalSize); wPos += 4;
                nameOffset += (uint)(Encoding.ASCII.GetByteCount(ResEntries[i].Name) + 1);
            }

            for (int i = 0; i < ResEntries.Count; i++)   { FrostbiteHashes.WriteU32LE(raw, wPos, ResEntries[i].ResType); wPos += 4; }
            for (int i = 0; i < ResEntries.Count; i++)   { Buffer.BlockCopy(ResEntries[i].ResMeta, 0, raw, wPos, 16);   wPos += 16; }
            for (int i = 0; i < ResEntries.Count; i++)   { FrostbiteHashes.WriteU64LE(raw, wPos, ResEntries[i].ResRid); wPos += 8; }
            for (int i = 0; i < ChunkEntries.Count; i++)
            {
                Buffer.BlockCopy(ChunkEntries[i].Id.ToByteArray(), 0, raw, wPos, 16); wPos += 16;
                FrostbiteHashes.WriteU32LE(raw, wPos, ChunkEntries[i].LogicalOffset);       wPos += 4;
                FrostbiteHashes.WriteU32LE(raw, wPos, ChunkEntries[i].LogicalSize);         wPos += 4;
            }

            // Names
            for (int i = 0; i < EbxEntries.Count; i++)
            {
                int n = Encoding.ASCII.GetBytes(EbxEntries[i].Name, 0, EbxEntries[i].Name.Length, raw, wPos);
                wPos += n;
                raw[wPos++] = 0;
            }
            for (int i = 0; i < ResEntries.Count; i++)
            {
                int n = Encoding.ASCII.GetBytes(ResEntries[i].Name, 0, ResEntries[i].Name.Length, raw, wPos);
                wPos += n;
                raw[wPos++] = 0;
            }

            // Schrijf de data naar de uiteindelijke stream
            long posStart = stream.Position;
            stream.Write(raw, 0, raw.Length);

            // ChunkMeta (alleen als er chunks zijn)
            uint chunkMetaOffset = 0;
            uint chunkMetaSize   = 0;
            if (chunkCount > 0 && ChunkMeta != null)
            {
                // The chunk metadata offset is counted from the start of this manifest. It equals
                // the end of the names blob.
                chunkMetaOffset = (uint)rawDataLen;
                DbObject.WriteNamedElement(stream, "chunkMeta", ChunkMeta);
                // The size is taken from how far the stream advanced, so it depends on the stream
                // reporting its Position.
                chunkMetaSize = (uint)(stream.Position - posStart - chunkMetaOffset);
            }

            // Header
            long posEnd = stream.Position;
            // Seeking back means the stream must support seeking.
            stream.Position = posStart;
            using (var bew = new BigEndianWriter(stream, true))
            {
                bew.WriteUInt32BE(PecmMagic);
                bew.WriteUInt32LE((uint)totalCount);
                bew.WriteUInt32LE(ebxCount);
                bew.WriteUInt32LE(resCount);
                bew.WriteUInt32LE(chunkCount);
                // When there are no EBX or RES entries there are no names, and 0xffffffff is
                // stored in place of a names offset.
                bew.WriteUInt32LE(ebxCount != 0 || resCount != 0 ? (uint)allDataLen : 0xffffffff);
                bew.WriteUInt32LE(chunkMetaOffset);
                bew.WriteUInt32LE(chunkMetaSize);
                // Padding is written after the manifest end. The returned value is the position
                // before that padding.
                bew.Position = posEnd;
                if (padEnd) bew.WritePadding(4);
            }

            return posEnd;
        }

        #endregion

        /// <summary>
        /// The list of EBX entries.
        /// </summary>
        public readonly List<PecmEbxEntry> EbxEntries = new List<PecmEbxEntry>();

        /// <summary>
        /// The list of RES entries.
        /// </summary>
        public readonly List<PecmResEntry> ResEntries = new List<PecmResEntry>();

        /// <summary>
        /// The list of chunk entries.
        /// </summary>
        public readonly List<PecmChunkEntry> ChunkEntries = new List<PecmChunkEntry>();

        /// <summary>
        /// The chunk metadata.
        /// </summary>
        public DbObject ChunkMeta = DbObject.CreateList();
    }
    #endregion

    #region entries

    /// <summary>
    /// An entry in the PECM bundle manifest which defines a EBX asset.
    /// </summary>
    internal sealed class PecmEbxEntry
    {
        /// <summary>
        /// Gets or sets the 20-byte SHA1 hash of the entry data.
        /// </summary>
        public byte[] Sha1;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name;

        /// <summary>
        /// Gets or sets the original size of the entry.
        /// </summary>
        public uint OriginalSize;
    }
    /// <summary>
    /// An entry in the PECM bundle manifest which defines a RES asset.
    /// </summary>
    internal sealed class PecmResEntry
    {
        /// <summary>
        /// Gets or sets the 20-byte SHA1 hash of the entry data.
        /// </summary>
        public byte[] Sha1;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name;

        /// <summary>
        /// Gets or sets the original size of the entry.
        /// </summary>
        public uint OriginalSize;

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public uint ResType;

        /// <summary>
        /// Gets or sets the meta data.
        /// </summary>
        public byte[] ResMeta;

        /// <summary>
        /// Gets or sets the resource RID.
        /// </summary>
        public ulong ResRid;
    }

    /// <summary>
    /// An entry in the PECM bundle manifest which defines a chunk.
    /// </summary>
    internal sealed class PecmChunkEntry
    {
        /// <summary>
        /// Gets or sets the 20-byte SHA1 hash of the entry data.
        /// </summary>
        public byte[] Sha1;

        /// <summary>
        /// Gets or sets the chunk identifier.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Gets or sets the logical offset.
        /// </summary>
        public uint LogicalOffset;

        /// <summary>
        /// Gets or sets the logical size.
        /// </summary>
        public uint LogicalSize;
    }
    #endregion
}
