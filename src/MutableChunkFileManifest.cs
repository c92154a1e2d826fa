/*
 * Reads and writes a binary manifest that locates name-hashed files inside chunks, alongside a
 * list of root names and tables of cache indices and cache records, all of which refer to chunks
 * by index into one shared GUID array. Read follows the 80-byte header's counts and absolute
 * offsets to each table and turns chunk indices back into GUIDs. Write does the reverse: it sorts
 * records by hash, deduplicates GUIDs, rebuilds the string table, and lists the position of every
 * 8-byte offset in a trailing table of 4-byte entries. The data and table sizes it returns are
 * what PatchCollectorEbxInPlace stores next to the manifest's chunk GUID in another buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// Beheert het bewerkbare manifest en de reeks mutable data chunks.
    /// </summary>
    internal sealed class MutableChunkFileManifest
    {
        /// <summary>
        /// On disk this is 16 bytes: an 8-byte offset to the name, then Start and Count, which
        /// Write copies back unchanged.
        /// </summary>
        public struct CacheIndex
        {
            public string Name;
            public uint Start;
            public uint Count;
        }

        /// <summary>
        /// On disk this is 8 bytes, with the GUID stored as an index into the chunk-id array.
        /// </summary>
        public struct CacheRecord
        {
            public uint Size;
            public Guid ChunkId;
        }

        /// <summary>
        /// On disk this is 28 bytes (0x1c). Read leaves Name unset and Write does not store it.
        /// </summary>
        public struct FileRecord
        {
            public ulong NameHash;
            public string Name;
            public uint CompressedStartOffset;
            public uint CompressedEndOffset;
            public uint Offset;
            public uint Size;
            public Guid ChunkId;
        }

        /// <summary>
        /// All offsets are absolute from the start of rawBytes, and any chunk index outside the
        /// GUID array throws.
        /// </summary>
        public static MutableChunkFileManifest Read(byte[] rawBytes)
        {
            var manifest = new MutableChunkFileManifest();
            using (var ms = new System.IO.MemoryStream(rawBytes, false))
            using (var r = new BigEndianReader(ms, false))
            {
                // Each count is a uint32 followed by the int64 offset of its table.
                uint sile = r.ReadUInt32LE();
                long strp = r.ReadInt64LE();
                uint sife = r.ReadUInt32LE();
                long fmle = r.ReadInt64LE();
                uint sich = r.ReadUInt32LE();
                long chli = r.ReadInt64LE();
                uint sice = r.ReadUInt32LE();
                long cmpe = r.ReadInt64LE();
                long chnk = r.ReadInt64LE();
                // These are the string-table offset and two zero words that Write emits. Strings
                // are reached through their own offsets, so they are skipped.
                r.ReadInt64LE();
                r.ReadInt64LE();
                r.ReadInt64LE();

                r.Position = strp;
                manifest.Roots = new string[sile];
                for (int i = 0; i < sile; i++)
                    manifest.Roots[i] = ReadIndirectString(r);

                // This is the size of the trailing fixup table: 4 bytes for each of the six header
                // offsets, each root and each cache index. With 2 roots and 1 index that is
                // (2+1+6)*4 = 36.
                long chdp = (sile + sich + 6) * 4;
                // The GUIDs run from chnk up to the fixup table, 16 bytes each.
                int cidc = (int)((rawBytes.Length - chdp - chnk) / 16);

                r.Position = chnk;
                var chunkIds = new Guid[cidc];
                for (int i = 0; i < cidc; i++)
                    chunkIds[i] = r.ReadGuidLE();

                r.Position = fmle;
                for (int i = 0; i < sife; i++)
                {
                    ulong nameHash = r.ReadUInt64LE();
                    uint cs = r.ReadUInt32LE();
                    uint ce = r.ReadUInt32LE();
                    uint crs = r.ReadUInt32LE();
                    uint s = r.ReadUInt32LE();
                    int cidx = r.ReadInt32LE();
                    // Records are keyed by hash, so a repeated hash keeps only the later record.
                    manifest.RecordsByHash[nameHash] = new FileRecord
                    {
                        NameHash = nameHash,
                        CompressedStartOffset = cs,
                        CompressedEndOffset = ce,
                        Offset = crs,
                        Size = s,
                        ChunkId = chunkIds[cidx]
                    };
                }

                r.Position = chli;
                manifest.CacheIndices = new CacheIndex[sich];
                for (int i = 0; i < sich; i++)
                {
                    // Initializers run in order, and ReadIndirectString returns to just past its
                    // 8-byte offset, so Start and Count are read from the right place.
                    manifest.CacheIndices[i] = new CacheIndex
                    {
                        Name = ReadIndirectString(r),
                        Start = r.ReadUInt32LE(),
                        Count = r.ReadUInt32LE()
                    };
                }

                r.Position = cmpe;
                manifest.CacheRecords = new CacheRecord[sice];
                for (int i = 0; i < sice; i++)
                {
                    uint size = r.ReadUInt32LE();
                    int cidx = r.ReadInt32LE();
                    manifest.CacheRecords[i] = new CacheRecord { Size = size, ChunkId = chunkIds[cidx] };
                }
            }
            return manifest;
        }

        /// <summary>
        /// Jumps to the offset, reads the string, then restores the position so the table can be
        /// read in sequence.
        /// </summary>
        static string ReadIndirectString(BigEndianReader r)
        {
            long offset = r.ReadInt64LE();
            long returnPos = r.Position;
            r.Position = offset;
            string s = r.ReadNullTerminatedAscii();
            r.Position = returnPos;
            return s;
        }

        public byte[] Write(out uint dataSize, out uint fixupSize)
        {
            using (var ms = new System.IO.MemoryStream())
            using (var writer = new BigEndianWriter(ms, false))
            {
                // Collects the position of every 8-byte offset field, in write order. The header's
                // six come first, which the Read count of six relies on.
                var offsetPositions = new List<uint>(6);
                void WriteOffset(long val)
                {
                    offsetPositions.Add((uint)writer.Position);
                    writer.WriteInt64LE(val);
                }

                // Sorting makes the output order independent of dictionary order.
                var files = RecordsByHash.Values.OrderBy(e => e.NameHash).ToArray();

                // Placeholder header. The real values are written over it once the positions are
                // known, so the recorded offset positions stay valid.
                writer.WriteInt32LE(Roots.Length);    WriteOffset(0);
                writer.WriteInt32LE(files.Length);     WriteOffset(0);
                writer.WriteInt32LE(CacheIndices.Length); WriteOffset(0);
                writer.WriteInt32LE(CacheRecords.Length); WriteOffset(0);
                WriteOffset(0); // chunk ids
                WriteOffset(0); // string table
                writer.WriteInt64LE(0);
                writer.WriteInt64LE(0);

                var allStrings = new List<string>(Roots.Length + CacheIndices.Length);
                allStrings.AddRange(Roots);
                allStrings.AddRange(CacheIndices.Select(c => c.Name));
                
                // Uses one byte per character plus a terminator, which holds because ASCII encodes
                // each char as one byte.
                var byteStrings = new byte[allStrings.Sum(s => s.Length + 1)];
                int stringOffset = 0;
                var allStringOffsets = new Dictionary<string, int>(allStrings.Count);
                foreach (var s in allStrings)
                {
                    // A repeated string keeps only its last offset here, although both copies are
                    // still written to the table.
                    allStringOffsets[s] = stringOffset;
                    int lenInBytes = System.Text.Encoding.ASCII.GetBytes(s, 0, s.Length, byteStrings, stringOffset);
                    byteStrings[stringOffset + lenInBytes] = 0; 
                    stringOffset += lenInBytes + 1;
                }

                // Predicts where the strings will land by copying the padding steps of the writes
                // below, so any layout change has to be made in both places. Example: 80 + 2
                // roots*8 = 96; plus 3 files*28 gives 180, padded to 192; plus 1 index*16 + 2
                // records*8 gives 224.
                long stringTableOffset = writer.Position + (Roots.Length * 8);
                while (stringTableOffset % 16 != 0) stringTableOffset++;
                stringTableOffset += files.Length * 0x1c;
                while (stringTableOffset % 16 != 0) stringTableOffset++;
                stringTableOffset += (CacheIndices.Length * 0x10) + (CacheRecords.Length * 8);
                while (stringTableOffset % 16 != 0) stringTableOffset++;

                // Write dynamic roots offsets to the string table
                long rootsArrayOffset = writer.Position;
                foreach (var root in Roots)
                {
                    WriteOffset(stringTableOffset + allStringOffsets[root]);
                }
                writer.WritePadding(16);

                // Collect unique chunk IDs
                long chunkArrayOffset = writer.Position;
                // GUIDs get indices in first-seen order, file records before cache records.
                var chunkIdList = new List<Guid>(files.Length + CacheRecords.Length);
                var chunkIdIndices = new Dictionary<Guid, int>(files.Length + CacheRecords.Length);
                foreach (var entry in files)
                {
                    if (!chunkIdIndices.ContainsKey(entry.ChunkId))
                    {
                        chunkIdIndices[entry.ChunkId] = chunkIdList.Count;
                        chunkIdList.Add(entry.ChunkId);
                    }
                }
                foreach (var cacheEntry in CacheRecords)
                {
                    if (!chunkIdIndices.ContainsKey(cacheEntry.ChunkId))
                    {
                        chunkIdIndices[cacheEntry.ChunkId] = chunkIdList.Count;
                        chunkIdList.Add(cacheEntry.ChunkId);
                    }
                }

                // This record is 28 bytes, which is the 0x1c used in the prediction.
                foreach (var entry in files)
                {
                    writer.WriteUInt64LE(entry.NameHash);
                    writer.WriteUInt32LE(entry.CompressedStartOffset);
                    writer.WriteUInt32LE(entry.CompressedEndOffset);
                    writer.WriteUInt32LE(entry.Offset);
                    writer.WriteUInt32LE(entry.Size);
                    writer.WriteInt32LE(chunkIdIndices[entry.ChunkId]);
                }
                writer.WritePadding(16);

                long chIdxArrayOffset = writer.Position;
                foreach (var idx in CacheIndices)
                {
                    WriteOffset(stringTableOffset + allStringOffsets[idx.Name]);
                    writer.WriteUInt32LE(idx.Start);
                    writer.WriteUInt32LE(idx.Count);
                }

                // Cache records follow the indices with no padding between them, as the prediction
                // assumes.
                long cmpArrayOffset = writer.Position;
                foreach (var cacheEntry in CacheRecords)
                {
                    writer.WriteUInt32LE(cacheEntry.Size);
                    writer.WriteInt32LE(chunkIdIndices[cacheEntry.ChunkId]);
                }
                writer.WritePadding(16);

                writer.WriteBytes(byteStrings);
                writer.WritePadding(16);

                long chunkIdsArrayOffset = writer.Position;
                foreach (var cGuid in chunkIdList)
                {
                    writer.WriteGuidLE(cGuid);
                }

                // Every recorded position is written as a uint32. The table's length is what Read
                // recomputes from the root and index counts.
                long fixupStart = writer.Position;
                foreach (uint offsetPos in offsetPositions)
                {
                    writer.WriteUInt32LE(offsetPos);
                }
                long finalFileSize = writer.Position;

                writer.Position = 0;
                // The second offset is the position after the root array, where the file records
                // begin. It is what Read uses as the file-record offset.
                writer.WriteInt32LE(Roots.Length); writer.WriteInt64LE(rootsArrayOffset);
                writer.WriteInt32LE(files.Length); writer.WriteInt64LE(chunkArrayOffset);
                writer.WriteInt32LE(CacheIndices.Length); writer.WriteInt64LE(chIdxArrayOffset);
                writer.WriteInt32LE(CacheRecords.Length); writer.WriteInt64LE(cmpArrayOffset);
                writer.WriteInt64LE(chunkIdsArrayOffset);
                writer.WriteInt64LE(stringTableOffset);
                writer.WriteInt64LE(0);
                writer.WriteInt64LE(0);

                // The data size covers everything before the fixup table.
                dataSize = (uint)fixupStart;
                fixupSize = (uint)(finalFileSize - fixupStart);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Finds the first 16 bytes equal to the GUID in Guid.ToByteArray layout and overwrites the
        /// 8 bytes after them. Returns false when there is no match.
        /// </summary>
        public static bool PatchCollectorEbxInPlace(byte[] rawCollectorEbx, Guid manifestChunkId, uint dataSize, uint fixupSize)
        {
            byte[] searchBytes = manifestChunkId.ToByteArray();
            // The bound leaves room for the GUID and both 4-byte fields.
            for (int i = 0; i <= rawCollectorEbx.Length - 24; i++)
            {
                bool match = true;
                for (int j = 0; j < 16; j++)
                {
                    if (rawCollectorEbx[i + j] != searchBytes[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    // The fixup size comes before the data size, the reverse of Write's out
                    // parameters.
                    FrostbiteHashes.WriteU32LE(rawCollectorEbx, i + 16, fixupSize);
                    FrostbiteHashes.WriteU32LE(rawCollectorEbx, i + 20, dataSize);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty defaults let Write run on a fresh manifest without null checks.
        /// </summary>
        public readonly Dictionary<ulong, FileRecord> RecordsByHash = new Dictionary<ulong, FileRecord>();
        public string[] Roots = Array.Empty<string>();
        public CacheIndex[] CacheIndices = Array.Empty<CacheIndex>();
        public CacheRecord[] CacheRecords = Array.Empty<CacheRecord>();
    }
}
