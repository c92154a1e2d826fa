/*
 * Loads a table-of-contents byte image into editable dictionaries of bundles, chunks and
 * inline-read load plans, and serializes them back. Read skips two leading words, keeps a 256-byte
 * signature and a 289-byte key, then follows big-endian header offsets measured from TocBodyOffset
 * to bundle records, names, chunk records and embedded load plans. Bundle names come either from a
 * Huffman decoder or from null-terminated ASCII. Write reserves the header, emits the body
 * sections and load plans, and then seeks back to fill in the header and the bundle records. Write
 * also updates NameOffset, Offset and Size on the shared Bundle objects as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// Mutable form of a .toc file.
    /// </summary>
    internal sealed class MutableSuperBundleToc
    {
        /// <summary>
        /// Equals 4 + 4 + 256 + 289 = 553 bytes of preamble, rounded up to the next multiple of 4.
        /// Read adds this to every body-relative offset, and Write measures its offsets from the
        /// same point.
        /// </summary>
        public const int TocBodyOffset = 556;

        /// <summary>
        /// Holds 256 bytes as read. Write emits them back, or 256 zero bytes when this is null.
        /// </summary>
        public byte[] Signature;
        /// <summary>
        /// Holds 289 bytes as read. Write puts 289 zero bytes in this slot whatever this field
        /// holds.
        /// </summary>
        public byte[] XorKey;
        /// <summary>
        /// The CompressedStrings bit decides whether names are Huffman-packed words and whether the
        /// header carries three extra words.
        /// </summary>
        public SuperBundleTocFlags Flags;
        /// <summary>
        /// Holds the packed 32-bit words of encoded names when names are compressed. Otherwise it
        /// is empty, and it is also emptied after a headerAndManifestsOnly read.
        /// </summary>
        public uint[] Names;
        /// <summary>
        /// Holds pairs of child entries per tree branch, as built by GenerateHuffmanEncodedNames. A
        /// negative value is -1 minus a symbol; a non-negative value is another pair's index.
        /// </summary>
        public int[] NamesDecodeTable;

        /// <summary>
        /// Reads the whole file into memory and parses it with the byte-array overload.
        /// </summary>
        public static MutableSuperBundleToc Read(string path, FrostbiteGameProfile profile, bool headerAndManifestsOnly = false)
        {
            var bytes = File.ReadAllBytes(path);
            return Read(bytes, profile, headerAndManifestsOnly);
        }

        /// <summary>
        /// Sections are visited in this order: header, name tables, bundle records, chunk records,
        /// then inline load plans. Each section read moves the stream to its own absolute position.
        /// When headerAndManifestsOnly is set, the raw load-plan bytes are not copied and the name
        /// tables are dropped before returning.
        /// </summary>
        public static MutableSuperBundleToc Read(byte[] tocBytes, FrostbiteGameProfile profile, bool headerAndManifestsOnly = false)
        {
            var result = new MutableSuperBundleToc();

            using var ms = new MemoryStream(tocBytes, writable: false);
            using var r = new BigEndianReader(ms, false);

            // The two leading words are skipped without any check.
            r.ReadUInt32LE();
            r.ReadUInt32LE();

            result.Signature = r.ReadBytes(256);
            result.XorKey = r.ReadBytes(289);

            // Moves from 553 to 556, so the header starts exactly at TocBodyOffset.
            r.Pad(4);

            // Twelve header words follow, which is 48 bytes, plus three more when names are
            // compressed. This matches the 48 or 60 bytes that Write reserves. Several local names
            // here differ from what Write stores in the same slots, so go by slot order.
            r.ReadUInt32BE();
            // Second word: Write stores the position of the 16-byte bundle records here.
            uint tocBodyOffset = r.ReadUInt32BE();
            uint bundlesCount = r.ReadUInt32BE();
            r.ReadUInt32BE();
            // Fifth word: Write stores the position of the 20-byte GUID-and-index records here.
            uint chunkHashesOffset = r.ReadUInt32BE();
            uint chunksCount = r.ReadUInt32BE();
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            // Ninth word: the name data, meaning packed words when compressed or ASCII strings
            // otherwise.
            uint namesOffset = r.ReadUInt32BE();
            // Tenth word: the position of the 16-byte chunk location records.
            uint chunkEntriesOffset = r.ReadUInt32BE();

            r.ReadUInt32BE();

            result.Flags = (SuperBundleTocFlags)r.ReadUInt32BE();

            uint stringsCount = 0, decodeTableCount = 0, bundlesOffset = 0;
            bool compressed = (result.Flags & SuperBundleTocFlags.CompressedStrings) != 0;
            if (compressed)
            {
                stringsCount = r.ReadUInt32BE();
                decodeTableCount = r.ReadUInt32BE();
                // The fifteenth word is where Write puts the decode table, even though it is named
                // bundlesOffset here.
                bundlesOffset = r.ReadUInt32BE();
            }

            FrostbiteHuffmanDecoder decoder = null;

            if (compressed)
            {
                // Checks against the buffer before allocating. The 4ul multiplication keeps the
                // size in 64 bits, so a large count cannot wrap.
                EnsureRange(tocBytes, TocBodyOffset + (long)namesOffset, stringsCount * 4ul);
                r.Position = TocBodyOffset + namesOffset;
                result.Names = new uint[stringsCount];
                for (uint i = 0; i < stringsCount; i++)
                {
                    result.Names[i] = r.ReadUInt32BE();
                }

                EnsureRange(tocBytes, TocBodyOffset + (long)bundlesOffset, decodeTableCount * 4ul);
                r.Position = TocBodyOffset + bundlesOffset;
                result.NamesDecodeTable = new int[decodeTableCount];
                for (uint i = 0; i < decodeTableCount; i++)
                {
                    result.NamesDecodeTable[i] = r.ReadInt32BE();
                }

                // With an empty decode table no decoder is made, so names fall through to the
                // ASCII lookup below even when Flags says compressed.
                if (decodeTableCount > 0)
                {
                    decoder = new FrostbiteHuffmanDecoder(result.NamesDecodeTable, result.Names);
                }
            }
            else
            {
                result.Names = Array.Empty<uint>();
                result.NamesDecodeTable = Array.Empty<int>();
            }

            // Bundle records are 16 bytes each: a name reference, a size word with flags, and a
            // 64-bit body-relative offset.
            r.Position = TocBodyOffset + tocBodyOffset;
            for (uint i = 0; i < bundlesCount; i++)
            {
                uint nameOrOffset = r.ReadUInt32BE();
                uint size = r.ReadUInt32BE();
                ulong offset = r.ReadUInt64BE();

                string name;
                if (decoder != null)
                {
                    // For compressed tables, Write fills this field with the bit position that
                    // GenerateHuffmanEncodedNames gives for the name's start in Names.
                    name = decoder.ReadString((int)nameOrOffset);
                }
                else
                {
                    // The saved position is restored afterward, so the next 16-byte record is read
                    // from the right place.
                    var save = r.Position;
                    r.Position = TocBodyOffset + namesOffset + nameOrOffset;
                    name = r.ReadNullTerminatedAscii();
                    r.Position = save;
                }

                // The top two bits of the size word are flags and the low 30 bits are the size.
                // For example, 0x80000010 gives Size 16 and Flags 0x80000000, and SizeWithFlags
                // joins them again.
                var bundle = new Bundle
                {
                    Name = name,
                    NameOffset = nameOrOffset,
                    Size = size & 0x3FFFFFFFu,
                    Flags = (SuperBundleTocBundleFlags)(size & 0xC0000000u),
                    Offset = offset
                };

                // Keys compare case-insensitively, so a later record whose name differs only in
                // case replaces an earlier one.
                result.Bundles[bundle.Name] = bundle;
            }

            if (chunksCount > 0)
            {
                // Each GUID-and-index record is 20 bytes: a 16-byte GUID plus one 32-bit word.
                EnsureRange(tocBytes, TocBodyOffset + (long)chunkHashesOffset, chunksCount * 20ul);
            }

            var chunkIdentifiers = new Dictionary<uint, (Guid Guid, byte Flags)>((int)chunksCount);

            if (chunksCount > 0)
            {
                r.Position = TocBodyOffset + chunkHashesOffset;
                for (uint i = 0; i < chunksCount; i++)
                {
                    var guid = r.ReadReversedGuidLE();
                    uint chunkIdAndFlags = r.ReadUInt32BE();
                    // The low 24 bits are a key that Write sets to the byte offset of the chunk's
                    // 16-byte location record divided by 4, so record k gets 4k. The top 8 bits
                    // are load-plan flags.
                    uint id = chunkIdAndFlags & 0xFFFFFF;
                    byte flags = (byte)(chunkIdAndFlags >> 24);
                    // An index that repeats replaces the earlier GUID.
                    chunkIdentifiers[id] = (guid, flags);
                }
            }

            r.Position = TocBodyOffset + chunkEntriesOffset;
            for (uint i = 0; i < chunksCount; i++)
            {
                // This rebuilds the same key from the current stream position. For example, the
                // third location record starts at byte 32, so its key is 8. If no GUID record
                // carries that key, the lookup throws.
                long actualI = (r.Position - TocBodyOffset - (long)chunkEntriesOffset) / 4;
                var (guid, loadPlanFlags) = chunkIdentifiers[(uint)actualI];
                // Each location record is an 8-byte CAS file id followed by a 32-bit offset and a
                // 32-bit size.
                ReadCasFileId(r, out bool inPatch, out uint catalog, out byte cas);
                uint h1 = r.ReadUInt32BE();
                uint h2 = r.ReadUInt32BE();

                // Chunks are keyed by GUID, so a repeated GUID keeps only its last record.
                result.Chunks[guid] = new Chunk
                {
                    Guid = guid,
                    LoadPlanFlags = loadPlanFlags,
                    InPatch = inPatch,
                    InstallChunkPersistentIndex = catalog,
                    CasFileNumber = cas,
                    Offset = h1,
                    Size = h2
                };
            }

            // Load plans are parsed only when the image extends past the end of the decode table.
            // When names are not compressed, both terms are zero, so the test reduces to 556 <
            // length.
            if (TocBodyOffset + bundlesOffset + decodeTableCount * 4ul < (ulong)tocBytes.Length)
            {
                // Only bundles with InlineRead set carry an embedded load plan at their offset.
                // Sorting by offset only fixes the visiting order.
                var bundlesInTheOrderOfReading = result.Bundles.Values.OrderBy(b => b.Offset).ToList();
                for (int i = 0; i < bundlesInTheOrderOfReading.Count; i++)
                {
                    var sb = bundlesInTheOrderOfReading[i];
                    if ((sb.Flags & SuperBundleTocBundleFlags.InlineRead) == 0) continue;
                    long sbStart = TocBodyOffset + (long)sb.Offset;
                    r.Position = sbStart;
                    // The load plan starts with a 36-byte header. Write stores the flag-byte
                    // position in word 3, the entry count in word 4 and the entry-record position
                    // in word 5, all relative to the plan start.
                    r.ReadUInt32BE();
                    r.ReadUInt32BE();
                    uint locofs = r.ReadUInt32BE();
                    uint locsize = r.ReadUInt32BE();
                    uint manifestoffs = r.ReadUInt32BE();
                    r.ReadUInt32BE();
                    r.ReadUInt32BE();
                    r.ReadUInt32BE();
                    r.ReadInt32BE();

                    int locSize = (int)locsize;

                    byte[] rawLp = null;
                    if (!headerAndManifestsOnly)
                    {
                        // The flag bytes end the plan, so their position plus the entry count
                        // gives its whole length. For example, 100 + 5 copies 105 bytes.
                        ulong lpLength = (ulong)locofs + locsize;
                        EnsureRange(tocBytes, sbStart, lpLength);
                        int len = (int)lpLength;
                        rawLp = new byte[len];
                        Buffer.BlockCopy(tocBytes, (int)sbStart, rawLp, 0, len);
                    }

                    // The record at word 5 is entry 0. It always carries its own CAS file id
                    // followed by the manifest start and size.
                    r.Position = sbStart + manifestoffs;
                    ReadCasFileId(r, out bool manifestInPatch, out uint manifestCatalog, out byte manifestCas);
                    uint manifestStart = r.ReadUInt32BE();
                    uint manifestSize = r.ReadUInt32BE();

                    // The entry list is decoded lazily by a closure over the copied bytes. When
                    // the bytes were not copied there is no decoder, and Entries must be assigned
                    // before it is read.
                    var entry = new InlineReadBundle(sb, rawLp, manifestInPatch, manifestCatalog, manifestCas,
                        manifestStart, manifestSize,
                        rawLp != null ? (() => DecodeLoadPlanEntries(rawLp)) : (Func<List<InlineReadBundleEntry>>)null);
                    result.InlineReadBundles[sb.Name] = entry;
                }
            }

            if (headerAndManifestsOnly)
            {
                // After this, a Write with compressed names emits no name words unless
                // regenerateCompressedStrings rebuilds them.
                result.Names = Array.Empty<uint>();
                result.NamesDecodeTable = Array.Empty<int>();
            }

            return result;
        }

        /// <summary>
        /// Decodes one copied load plan into its entries, dropping entry 0, which is the manifest.
        /// Each entry is an offset and size of 8 bytes. A nonzero flag byte means an 8-byte CAS id
        /// comes first; a zero flag byte means the entry reuses the previous id. For example, flags
        /// 0x80, 0, 0x80 yield two entries, and the first of them inherits entry 0's id.
        /// </summary>
        private static List<InlineReadBundleEntry> DecodeLoadPlanEntries(byte[] rawLp)
        {
            using var ms = new MemoryStream(rawLp, writable: false);
            using var r = new BigEndianReader(ms, false);
            r.Position = 0;

            r.ReadUInt32BE();
            r.ReadUInt32BE();
            // Word 3 holds the position of the one-byte-per-entry flag array.
            uint typedRegion = r.ReadUInt32BE();
            uint globalChunkCount = r.ReadUInt32BE();
            // Word 5 holds the position of the entry records.
            uint footerPos = r.ReadUInt32BE();
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            r.ReadInt32BE();

            EnsureRange(rawLp, typedRegion, globalChunkCount);
            int n = (int)globalChunkCount;
            r.Position = typedRegion;
            byte[] unk = r.ReadBytes(n);

            r.Position = footerPos;
            bool prevInPatch = false;
            uint prevCatalog = 0;
            byte prevCas = 0;
            // The capacity is n - 1 because entry 0 is skipped. Math.Max keeps it from going
            // negative when n is 0.
            var entries = new List<InlineReadBundleEntry>(Math.Max(0, n - 1));
            for (int i = 0; i < n; i++)
            {
                if (unk[i] != 0)
                {
                    ReadCasFileId(r, out prevInPatch, out prevCatalog, out prevCas);
                }
                uint offset = r.ReadUInt32BE();
                uint size = r.ReadUInt32BE();

                if (i > 0)
                {
                    entries.Add(new InlineReadBundleEntry
                    {
                        InPatch = prevInPatch,
                        InstallChunkPersistentIndex = prevCatalog,
                        CasFileNumber = prevCas,
                        Offset = offset,
                        Size = size
                    });
                }
            }

            return entries;
        }

        /// <summary>
        /// Checks that offset lies in the buffer and that length fits in the bytes after it. The
        /// first test guarantees the subtraction cannot wrap. For example, with 100 bytes, offset
        /// 96 and length 8, the check fails because 8 &gt; 4, so it throws.
        /// </summary>
        private static void EnsureRange(byte[] data, long offset, ulong length)
        {
            if (offset < 0 || (ulong)offset > (ulong)data.Length || length > (ulong)data.Length - (ulong)offset)
            {
                throw new InvalidDataException("The table of contents is truncated or malformed.");
            }
        }

        /// <summary>
        /// Creates any missing parent directory and removes an existing file before writing a fresh
        /// one.
        /// </summary>
        public void Write(string path, FrostbiteGameProfile profile, bool regenerateCompressedStrings = false)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (File.Exists(path)) File.Delete(path);

            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var w = new BigEndianWriter(fs, false);
            Write(w, profile, regenerateCompressedStrings);
        }

        /// <summary>
        /// Offsets are recorded relative to tocBodyStart, and forward references are patched
        /// afterward by seeking. The writer must therefore be seekable. Bundle records are written
        /// up to three times: once in place, then again after name offsets are known, then again
        /// after load-plan offsets are known.
        /// </summary>
        public void Write(BigEndianWriter writer, FrostbiteGameProfile profile, bool regenerateCompressedStrings = false)
        {
            writer.WriteInt32BE(0x00D1CE01);
            writer.WriteUInt32BE(0);
            writer.WriteBytes(Signature ?? new byte[256]);
            // The key slot is written as 289 zero bytes, and the padding after it brings the
            // header to the same 556-byte base that Read uses.
            writer.WriteBytes(new byte[289]);
            writer.WritePadding(4);

            long tocBodyStart = writer.Position;

            // The header words go at the body start. Offsets measured from here match Read's
            // TocBodyOffset base.
            long tocBodyOffsetSlot = writer.Position;

            bool compressed = (Flags & SuperBundleTocFlags.CompressedStrings) != 0;

            // Without regeneration, the existing Names words and each bundle's NameOffset are
            // written as they are. Bundles that were renamed or added therefore need this flag.
            if (compressed && regenerateCompressedStrings)
            {
                var (encodedWords, decodeTable, nameToOffset) =
                    GenerateHuffmanEncodedNames(Bundles.Values.Select(b => b.Name));

                Names = encodedWords;
                NamesDecodeTable = decodeTable;
                foreach (var item in nameToOffset)
                {
                    Bundles[item.Key].NameOffset = item.Value;
                }
            }

            // This value goes into header word 11, which Read skips.
            uint chunkHashesOffsetPlaceholder = (uint)(Chunks.Count * 4);

            // Reserves 12 or 15 zero words that are filled in at the end, once every offset is
            // known.
            writer.WriteEmpty(compressed ? 60 : 48);

            // Writing serialized table
            PerfectHashTable.Build(Bundles.Select(kv => (kv.Key, kv.Value)).ToList(), PerfectHashTable.HashAsciiIgnoreCase,
                out int[] tocBodyHashtable, out Bundle[] sortedBundles);
            // Written as header word 1, which Read skips.
            uint tocBodyOffset = (uint)(writer.Position - tocBodyStart);
            for (int i = 0; i < tocBodyHashtable.Length; i++)
            {
                writer.WriteInt32BE(tocBodyHashtable[i]);
            }

            // Pads the body-relative position up to a multiple of 8. For example, 70 needs (8 - 6)
            // % 8 = 2 bytes, and 72 needs none.
            int paddingToReservedCount = (int)((8 - (writer.Position - tocBodyStart) % 8) % 8);
            writer.WriteEmpty(paddingToReservedCount);
            // Writing Bundle Values or placeholder
            long bundleValuesPos = writer.Position;
            uint bundlesOffset = (uint)(writer.Position - tocBodyStart);
            // Load-plan offsets and sizes are not final yet, so 16 bytes per bundle are reserved
            // here and filled in after the plans are written.
            if (InlineReadBundles.Count > 0)
            {
                writer.WriteEmpty(sortedBundles.Length * 16);
            }
            else
            {
                // In the uncompressed case these records carry stale NameOffsets and are rewritten
                // below once the strings are placed.
                WriteBundleValues(writer, sortedBundles);
            }

            // Write the 16 bytes EID hashes
            var eidHashesData = new byte[Chunks.Count * 16];
            int ehPos = 0;
            var chunkKeys = new List<(Guid k, (Guid g, uint loadPlanIndex) v)>(Chunks.Count);
            foreach (var kv in Chunks.Values)
            {
                // This is the record's byte offset divided by 4, the same key Read recomputes.
                // Load-plan flags occupy the top byte.
                uint now = (uint)ehPos / 4;
                uint entry = now | (uint)kv.LoadPlanFlags << 24;
                WriteCasFileIdToSpan(eidHashesData, ehPos, kv.InPatch, kv.InstallChunkPersistentIndex, kv.CasFileNumber);
                ehPos += 8;
                FrostbiteHashes.WriteU32BE(eidHashesData, ehPos, kv.Offset);
                ehPos += 4;
                FrostbiteHashes.WriteU32BE(eidHashesData, ehPos, kv.Size);
                ehPos += 4;
                chunkKeys.Add((kv.Guid, (kv.Guid, entry)));
            }
            PerfectHashTable.Build(chunkKeys, PerfectHashTable.HashGuid, out int[] hashTable, out var guidToBundleOffset);
            // Actual Writing
            uint hashTableOffset = (uint)(writer.Position - tocBodyStart);
            for (int i = 0; i < hashTable.Length; i++)
            {
                writer.WriteInt32BE(hashTable[i]);
            }

            // Header word 5 points here. Read takes these 20-byte records to map each key back to
            // its GUID.
            uint entryTableOffset = (uint)(writer.Position - tocBodyStart);
            for (int i = 0; i < guidToBundleOffset.Length; i++)
            {
                writer.WriteReversedGuidLE(guidToBundleOffset[i].Item1);
                writer.WriteUInt32BE(guidToBundleOffset[i].Item2);
            }

            // These three values all share the same position. Only bundlesOffsetOfs, header word
            // 10, is what Read uses to find the location records.
            uint chunkHashesOffset = (uint)(writer.Position - tocBodyStart);
            uint namesOffset = (uint)(writer.Position - tocBodyStart);
            uint bundlesOffsetOfs = (uint)(writer.Position - tocBodyStart);
            writer.WriteBytes(eidHashesData);

            uint stringsOffset = (uint)(writer.Position - tocBodyStart);
            if (compressed)
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    writer.WriteUInt32BE(Names[i]);
                }
            }
            else
            {
                // Writing strings
                foreach (var b in Bundles.Values)
                {
                    // The offset is measured from the start of the strings. Read adds it to header
                    // word 9 to find the name.
                    b.NameOffset = (uint)(writer.Position - tocBodyStart - stringsOffset);
                    writer.WriteNullTerminatedAscii(b.Name);
                }

                // Now that name offsets are known, the reserved bundle records are rewritten, and
                // the stream returns to the end.
                long afterStrings = writer.Position;
                writer.Position = bundleValuesPos;
                WriteBundleValues(writer, sortedBundles);
                writer.Position = afterStrings;
            }

            // Header word 15 holds this value, the decode table position, which Read names
            // bundlesOffset.
            uint bundleNameOffset = (uint)(writer.Position - tocBodyStart);

            if (compressed)
            {
                for (int i = 0; i < NamesDecodeTable.Length; i++)
                {
                    writer.WriteInt32BE(NamesDecodeTable[i]);
                }
            }

            // Entry 0 always gets a nonzero flag byte, so its CAS id is written. Read only tests
            // the flag bytes for zero. On IsFC27 profiles, 0x04 is added to entry 0's flag.
            byte lpHeader = 0x80;
            byte lpEntryFlags = profile.IsFC27 ? (byte)(lpHeader | 0x04) : lpHeader;

            if (InlineReadBundles.Count > 0)
            {
                foreach (var ib in InlineReadBundles.Values.OrderBy(b => b.Bundle.Offset))
                {
                    // A plan that was never decoded and whose manifest fields are unchanged is
                    // copied byte for byte. Its internal offsets are relative to its own start, so
                    // moving it is safe for Read.
                    if (ib.TryGetUnchangedLoadPlan(out var unchanged))
                    {
                        PadToLoadPlanPage(writer, tocBodyStart, unchanged.Length, profile.IsFC27);
                        ib.Bundle.Offset = (ulong)(writer.Position - tocBodyStart);
                        writer.WriteBytes(unchanged);
                        ib.Bundle.Size = (uint)unchanged.Length;
                        continue;
                    }

                    var entries = ib.Entries;
                    // The count includes entry 0, the manifest, in addition to the listed entries.
                    int n = entries.Count + 1;

                    var unkBytes = new byte[n];
                    unkBytes[0] = lpEntryFlags;

                    int persistentChunkCount = 1; // entry 0 always carries its own id
                    bool pIn = ib.InPatch;
                    uint pCatalog = ib.InstallChunkPersistentIndex;
                    byte pCas = ib.CasFileNumber;
                    for (int i = 0; i < entries.Count; i++)
                    {
                        var e = entries[i];
                        // An entry writes its own CAS id only when the id differs from the
                        // previous entry's, starting from the manifest id. Otherwise its flag byte
                        // is zero.
                        bool changes = (e.InPatch != pIn) || (e.InstallChunkPersistentIndex != pCatalog) || (e.CasFileNumber != pCas);
                        unkBytes[i + 1] = changes ? lpHeader : (byte)0;
                        if (changes)
                        {
                            persistentChunkCount++;
                        }
                        pIn = e.InPatch;
                        pCatalog = e.InstallChunkPersistentIndex;
                        pCas = e.CasFileNumber;
                    }

                    // This is the exact plan size. For example, 3 entries with 2 ids give 36 + 24
                    // + 16 + 3 = 79 bytes.
                    long serializedSize =
                        36 +                      // load-plan header block
                        n * 8L +                  // typed entries (8 bytes each, fully serialized)
                        persistentChunkCount * 8L + // CAS file ids
                        n;                               // unk1 flag bytes

                    PadToLoadPlanPage(writer, tocBodyStart, serializedSize, profile.IsFC27);

                    long lpStart = writer.Position;
                    ib.Bundle.Offset = (ulong)(lpStart - tocBodyStart);

                    // The 32 bytes hold the 8 header words, which are patched below. The ninth
                    // word is the entry count.
                    writer.WriteEmpty(32);
                    writer.WriteInt32BE(n);

                    // This is always 36, the first byte after the header.
                    uint tvs = (uint)(writer.Position - lpStart);
                    WriteCasFileId(writer, ib.InPatch, ib.InstallChunkPersistentIndex, ib.CasFileNumber);
                    writer.WriteUInt32BE(ib.ManifestOffset);
                    writer.WriteUInt32BE(ib.ManifestSize);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        var e = entries[i];
                        if (unkBytes[i + 1] != 0)
                        {
                            WriteCasFileId(writer, e.InPatch, e.InstallChunkPersistentIndex, e.CasFileNumber);
                        }
                        writer.WriteUInt32BE(e.Offset);
                        writer.WriteUInt32BE(e.Size);
                    }
                    uint fvs = (uint)(writer.Position - lpStart);
                    writer.WriteBytes(unkBytes);

                    long endPos = writer.Position;
                    // The header words are filled in the layout Read expects: word 3 is the flag
                    // position, word 4 the count, and word 5 the record position. Words 6 and 7
                    // repeat word 5.
                    writer.Position = lpStart;
                    writer.WriteUInt32BE(0);
                    writer.WriteUInt32BE(0);
                    writer.WriteUInt32BE(fvs);
                    writer.WriteUInt32BE((uint)n);
                    writer.WriteUInt32BE(tvs);
                    writer.WriteUInt32BE(tvs);
                    writer.WriteUInt32BE(tvs);
                    writer.WriteUInt32BE(0);
                    writer.Position = endPos;
                    ib.Bundle.Size = (uint)(endPos - lpStart);
                }

                // Every bundle now has its final Offset and Size, so the reserved records are
                // written one last time.
                long saved = writer.Position;
                writer.Position = bundleValuesPos;
                WriteBundleValues(writer, sortedBundles);
                writer.Position = saved;
            }

            long bodyEnd = writer.Position;

            // Fills the reserved header in slot order. Read interprets these slots by position.
            writer.Position = tocBodyOffsetSlot;
            writer.WriteUInt32BE(tocBodyOffset);
            writer.WriteUInt32BE(bundlesOffset);
            writer.WriteUInt32BE((uint)Bundles.Count);
            writer.WriteUInt32BE(hashTableOffset);
            writer.WriteUInt32BE(entryTableOffset);
            writer.WriteUInt32BE((uint)Chunks.Count);
            writer.WriteUInt32BE(chunkHashesOffset);
            writer.WriteUInt32BE(namesOffset);
            writer.WriteUInt32BE(stringsOffset);
            writer.WriteUInt32BE(bundlesOffsetOfs);
            writer.WriteUInt32BE(chunkHashesOffsetPlaceholder);
            writer.WriteUInt32BE((uint)Flags);
            if (compressed)
            {
                writer.WriteUInt32BE((uint)Names.Length);
                writer.WriteUInt32BE((uint)NamesDecodeTable.Length);
                writer.WriteUInt32BE(bundleNameOffset);
            }
            writer.Position = bodyEnd;
        }

        /// <summary>
        /// Takes effect only for IsFC27 profiles. A plan that would cross a 4096-byte boundary,
        /// measured from the body start, is moved to the next boundary. For example, at offset 4000
        /// a 200-byte plan gets 96 zero bytes first. A plan already at a boundary is never padded,
        /// even when larger than a page.
        /// </summary>
        private static void PadToLoadPlanPage(BigEndianWriter writer, long tocBodyStart, long serializedSize, bool padEnabled)
        {
            if (!padEnabled) return;
            long offsetInPage = (writer.Position - tocBodyStart) % 4096;
            if (offsetInPage != 0 && serializedSize > 4096 - offsetInPage)
            {
                writer.WriteEmpty((int)(4096 - offsetInPage));
            }
        }

        /// <summary>
        /// Writes 16 bytes per bundle in the order PerfectHashTable produced: name reference, size
        /// with flags, and offset.
        /// </summary>
        private static void WriteBundleValues(BigEndianWriter writer, Bundle[] bundles)
        {
            for (int i = 0; i < bundles.Length; i++)
            {
                var b = bundles[i];
                writer.WriteUInt32BE(b.NameOffset);
                writer.WriteUInt32BE(b.SizeWithFlags);
                writer.WriteUInt64BE(b.Offset);
            }
        }

        /// <summary>
        /// The 8-byte id layout is: byte 1 is the patch flag, bytes 2 to 5 are a big-endian catalog
        /// index, and byte 7 is the CAS number. Bytes 0 and 6 are ignored.
        /// </summary>
        public static void ReadCasFileId(BigEndianReader r, out bool inPatch, out uint catalogIndex, out byte casNumber)
        {
            var buf = r.ReadBytes(8);
            inPatch = buf[1] != 0;
            catalogIndex = FrostbiteHashes.ReadU32BE(buf, 2);
            casNumber = buf[7];
        }

        public static void WriteCasFileId(BigEndianWriter w, bool inPatch, uint catalogIndex, byte casNumber)
        {
            // A new array starts zeroed, so bytes 0 and 6 are written as zero.
            var buf = new byte[8];
            buf[1] = inPatch ? (byte)1 : (byte)0;
            FrostbiteHashes.WriteU32BE(buf, 2, catalogIndex);
            buf[7] = casNumber;
            w.WriteBytes(buf);
        }

        public static void WriteCasFileIdToSpan(byte[] buf, int offset, bool inPatch, uint catalogIndex, byte casNumber)
        {
            // Clears the slot first, so bytes 0 and 6 end up zero even if the buffer held other
            // data.
            for (int i = 0; i < 8; i++) buf[offset + i] = 0;
            buf[offset + 1] = inPatch ? (byte)1 : (byte)0;
            FrostbiteHashes.WriteU32BE(buf, offset + 2, catalogIndex);
            buf[offset + 7] = casNumber;
        }

        /// <summary>
        /// A branch has Children holding indexes into the shared node list and Symbol set to
        /// uint.MaxValue. LeafCount counts the leaves below the node.
        /// </summary>
        private sealed class HuffmanNode
        {
            public uint Symbol;
            public uint SymbolCount;
            public uint LeafCount;
            public uint[] Children;
            public bool IsLeaf => Children == null;
        }

        /// <summary>
        /// Default has no node list, so two branches with equal count and leaf count compare equal.
        /// It is used only to sort the initial leaves, which never reach that step.
        /// </summary>
        private sealed class HuffmanNodeComparer : IComparer<HuffmanNode>
        {
            private readonly IList<HuffmanNode> _nodes;

            public HuffmanNodeComparer(IList<HuffmanNode> nodes)
            {
                _nodes = nodes;
            }

            public static readonly HuffmanNodeComparer Default = new HuffmanNodeComparer(null);

            public int Compare(HuffmanNode x, HuffmanNode y)
            {
                if (x == null && y == null) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                // frontier/queue sort order: SymbolCount asc; branch before leaf; leaf Symbol asc; branch LeafCount asc; children left-first
                int result = x.SymbolCount.CompareTo(y.SymbolCount);
                if (result != 0) return result;
                result = -x.IsLeaf.CompareTo(y.IsLeaf);
                if (result != 0) return result;
                if (x.IsLeaf) return x.Symbol.CompareTo(y.Symbol);

                result = x.LeafCount.CompareTo(y.LeafCount);
                if (result != 0) return result;

                if (_nodes == null) return 0;
                // The tie is broken recursively by comparing the left children, which are looked
                // up through the node list.
                return Compare(_nodes[(int)x.Children[0]], _nodes[(int)y.Children[0]]);
            }
        }

        /// <summary>
        /// Value holds the path bits with the first branch in bit 0, and Length holds the number of
        /// bits.
        /// </summary>
        private struct HuffmanCode
        {
            public HuffmanCode(uint value, int length) { Value = value; Length = length; }

            public uint Value;
            public int Length;
        }

        /// <summary>
        /// Returns packed words, a decode table, and each name's starting bit position. Names must
        /// be 7-bit ASCII, because a character of 128 or more gets no code and the lookup below
        /// throws. Codes are assumed to fit in 32 bits.
        /// </summary>
        private static (uint[] encodedWords, int[] decodeTable, Dictionary<string, uint> nameToOffset)
            GenerateHuffmanEncodedNames(IEnumerable<string> strings)
        {
            // 128-symbol ASCII alphabet; symbol 0 is also the terminator.
            uint[] symbolCounts = new uint[128];
            var names = strings as IList<string> ?? strings.ToList();
            for (int i = 0; i < names.Count; i++)
            {
                string s = names[i];
                for (int j = 0; j < s.Length; j++)
                {
                    char c = s[j];
                    if (c < 128) symbolCounts[c]++;
                }
                // Each name adds one terminator, so symbol 0 always has a code when there is any
                // name.
                symbolCounts[0]++;
            }

            // Build nodes from non-zero symbols; ensure there is at least one node.
            var nodes = new List<HuffmanNode>();
            for (uint i = 0; i < 128; i++)
            {
                uint count = symbolCounts[i];
                if (count == 0) continue;
                nodes.Add(new HuffmanNode { Symbol = i, SymbolCount = count, LeafCount = 1 });
            }
            // With no names, a single dummy leaf keeps the tree and code steps well-defined.
            if (nodes.Count == 0)
            {
                nodes.Add(new HuffmanNode { Symbol = 0, SymbolCount = 1, LeafCount = 1 });
            }

            // Leaves sit at indexes 0 to n-1. Branches are appended after them, which is what the
            // decode table layout relies on.
            nodes.Sort(HuffmanNodeComparer.Default);

            // Build a binary Huffman tree (frontier = sorted nodes, queue = merged nodes, same order)
            var comparer = new HuffmanNodeComparer(nodes);
            int frontierCount = nodes.Count;
            int frontierPos = 0;
            int queuePos = frontierCount;
            var children = new uint[2];
            // This is a two-queue merge: the sorted leaves form the frontier and the appended
            // branches form the queue. Each pass takes the two smallest nodes and appends their
            // parent. The loop stops at one node, leaving n leaves and n - 1 branches, with the
            // root last.
            while ((nodes.Count - queuePos) + (frontierCount - frontierPos) > 1)
            {
                for (int i = 0; i < 2; i++)
                {
                    bool takeFrontier;
                    if (frontierPos < frontierCount)
                    {
                        if (queuePos < nodes.Count)
                        {
                            int cmp = comparer.Compare(nodes[frontierPos], nodes[queuePos]);
                            // Ties go to the frontier for the first child
                            takeFrontier = cmp < 0 || (cmp == 0 && i == 0);
                        }
                        else
                        {
                            takeFrontier = true;
                        }
                    }
                    else
                    {
                        takeFrontier = false;
                    }

                    // The chosen index is kept as a child reference, so nodes are never removed
                    // from the list.
                    children[i] = (uint)(takeFrontier ? frontierPos++ : queuePos++);
                }

                var left = nodes[(int)children[0]];
                var right = nodes[(int)children[1]];
                nodes.Add(new HuffmanNode
                {
                    Symbol = uint.MaxValue,
                    SymbolCount = left.SymbolCount + right.SymbolCount,
                    LeafCount = left.LeafCount + right.LeafCount,
                    Children = new uint[] { children[0], children[1] }
                });
            }

            // With 2n - 1 nodes this equals n, the index of the first branch. For example, 3
            // leaves give 5 nodes, base 3, and a 4-entry table. Symbol 0 encodes as -1, and 'a'
            // (97) encodes as -98.
            int decodeTableBase = (nodes.Count + 1) / 2;
            var decodeTable = new List<int>((nodes.Count - decodeTableBase) * 2);
            for (int i = decodeTableBase; i < nodes.Count; i++)
            {
                var node = nodes[i];
                foreach (var child in node.Children)
                {
                    var childNode = nodes[(int)child];
                    int val = childNode.IsLeaf
                        ? (-1 - (int)childNode.Symbol)    // leaf = -1 - symbol
                        : ((int)child - decodeTableBase); // internal = node index - base
                    decodeTable.Add(val);
                }
            }

            // DFS from the root to assign each symbol a prefix code (LSB-first within each value)
            var codes = new Dictionary<uint, HuffmanCode>();
            // A single leaf has no branches, so it gets a one-bit zero code.
            if (nodes.Count == 1 && nodes[0].IsLeaf)
            {
                codes[nodes[0].Symbol] = new HuffmanCode(0, 1);
            }
            else if (nodes.Count > 0)
            {
                var stack = new Stack<(HuffmanNode node, HuffmanCode path)>();
                stack.Push((nodes[nodes.Count - 1], new HuffmanCode(0, 0)));
                while (stack.Count > 0)
                {
                    var (node, path) = stack.Pop();
                    for (uint childIndex = 0; childIndex < 2; childIndex++)
                    {
                        var child = nodes[(int)node.Children[childIndex]];
                        // Child 1 sets the bit at the current depth. For example, root, then child
                        // 1, then child 0 gives Value 1 with Length 2.
                        var next = new HuffmanCode(path.Value | (childIndex << path.Length), path.Length + 1);
                        if (child.IsLeaf)
                        {
                            codes[child.Symbol] = next;
                        }
                        else
                        {
                            stack.Push((child, next));
                        }
                    }
                }
            }

            // Encode each name as symbol codes + a terminator code, concatenated LSB-first.
            const int InitialCapacity = 4096;
            // The current word is wordCount - 1, so the count starts at 1 with word 0 open. The
            // buffer doubles whenever it runs short.
            uint[] encodedWords = new uint[InitialCapacity];
            int wordCount = 1;

            int bitCount = 0; // bits used in the current word

            void WriteBits(HuffmanCode code)
            {
                int newBitCount = bitCount + code.Length;
                int currentWordPos = wordCount - 1;

                // A code that crosses 32 bits is joined with the current word as a 64-bit value
                // and split across two words. For example, at bit 30 a 5-bit code puts 2 bits in
                // the current word and 3 in the next, leaving bitCount at 3.
                if (newBitCount > 32)
                {
                    // Straddles current boundary: combine the current word with the code, allocate next
                    if (wordCount + 1 >= encodedWords.Length)
                    {
                        Array.Resize(ref encodedWords, encodedWords.Length * 2);
                    }

                    // The next word is cleared before combining, because resized or reused space
                    // may hold old bits.
                    encodedWords[currentWordPos + 1] = 0;
                    ulong combined = ((ulong)encodedWords[currentWordPos + 1] << 32) | encodedWords[currentWordPos];
                    combined |= (ulong)code.Value << bitCount;
                    encodedWords[currentWordPos] = (uint)(combined & 0xFFFFFFFF);
                    encodedWords[currentWordPos + 1] = (uint)((combined >> 32) & 0xFFFFFFFF);
                    wordCount++;
                }
                else
                {
                    // Entirely in current word
                    encodedWords[currentWordPos] |= code.Value << bitCount;
                }

                bitCount = newBitCount & 0x1F;
                // Exactly filling a word also opens a new one, so the next code starts at bit 0.
                if (bitCount == 0)
                {
                    if (wordCount + 1 >= encodedWords.Length)
                    {
                        Array.Resize(ref encodedWords, encodedWords.Length * 2);
                    }
                    wordCount++;
                }
            }

            var nameOffsetsRaw = new Dictionary<string, uint>(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // The start position in bits is (word index × 32) + bit. For example, word 2 at
                // bit 5 gives 69. Write stores this value as the bundle's NameOffset.
                uint currentRawOffset = (uint)((wordCount - 1) * 32 + bitCount);

                for (int j = 0; j < name.Length; j++)
                {
                    char b = name[j];
                    WriteBits(codes[(uint)b]);
                }

                WriteBits(codes[0]); // terminator

                nameOffsetsRaw[name] = currentRawOffset;
            }

            // Copies the used words. After an exact word fill, the last word is zero.
            uint[] outWords = new uint[wordCount];
            Array.Copy(encodedWords, 0, outWords, 0, wordCount);

            return (outWords, decodeTable.ToArray(), nameOffsetsRaw);
        }

        /// <summary>One bundle's entry inside the table of contents.</summary>
        public sealed class Bundle
        {
            /// <summary>
            /// Holds the name exactly as it was read or set. The Bundles key may differ from it
            /// only in case.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Holds either a bit position into Names or a byte offset into the ASCII strings,
            /// depending on Flags.
            /// </summary>
            public uint NameOffset;
            /// <summary>
            /// Only the low 30 bits belong here, because SizeWithFlags ORs the flags into the top
            /// two.
            /// </summary>
            public uint Size;
            /// <summary>
            /// Measured from the body start. For inline-read bundles, Write replaces it with the
            /// new position of the plan.
            /// </summary>
            public ulong Offset;
            public SuperBundleTocBundleFlags Flags;

            public uint SizeWithFlags => Size | (uint)Flags;
        }

        /// <summary>One file chunk in the table of contents.</summary>
        public sealed class Chunk
        {
            public Guid Guid;
            /// <summary>
            /// The top byte of the GUID record's index word.
            /// </summary>
            public byte LoadPlanFlags;
            public bool InPatch;
            public uint InstallChunkPersistentIndex;
            public byte CasFileNumber;
            /// <summary>
            /// Offset and size come from the chunk's 16-byte location record and are written back
            /// unchanged.
            /// </summary>
            public uint Offset;
            public uint Size;
        }

        public sealed class InlineReadBundleEntry
        {
            public bool InPatch;
            public uint InstallChunkPersistentIndex;
            public byte CasFileNumber;
            public uint Offset;
            public uint Size;
        }

        public sealed class InlineReadBundle
        {
            /// <summary>
            /// This is the same object that is stored in Bundles, so changes Write makes to Offset
            /// and Size appear in both dictionaries.
            /// </summary>
            public Bundle Bundle;
            /// <summary>
            /// These five public fields describe entry 0, the manifest. Write emits them as the
            /// first record of a rebuilt plan.
            /// </summary>
            public bool InPatch;
            public uint InstallChunkPersistentIndex;
            public byte CasFileNumber;
            public uint ManifestOffset;
            public uint ManifestSize;

            /// <summary>
            /// These snapshots of the values seen at read time let TryGetUnchangedLoadPlan detect
            /// edits.
            /// </summary>
            private readonly byte[] _originalLoadPlanBytes;
            private readonly bool _origInPatch;
            private readonly uint _origCatalog;
            private readonly byte _origCas;
            private readonly uint _origOffset;
            private readonly uint _origSize;

            private List<InlineReadBundleEntry> _entries;
            private readonly Func<List<InlineReadBundleEntry>> _decodeFunc;

            public InlineReadBundle(Bundle bundle, byte[] originalLoadPlanBytes, bool inPatch,
                uint catalogIndex, byte casNumber, uint manifestOffset, uint manifestSize,
                Func<List<InlineReadBundleEntry>> decodeFunc)
            {
                Bundle = bundle;
                _originalLoadPlanBytes = originalLoadPlanBytes;
                _origInPatch = inPatch;
                _origCatalog = catalogIndex;
                _origCas = casNumber;
                _origOffset = manifestOffset;
                _origSize = manifestSize;
                InPatch = inPatch;
                InstallChunkPersistentIndex = catalogIndex;
                CasFileNumber = casNumber;
                ManifestOffset = manifestOffset;
                ManifestSize = manifestSize;
                _decodeFunc = decodeFunc;
            }

            public List<InlineReadBundleEntry> Entries
            {
                // The first read decodes and caches the entries. After that the original bytes are
                // never reused, even if nothing was changed.
                get => _entries ?? (_entries = _decodeFunc());
                set => _entries = value;
            }

            /// <summary>Returns the original load-plan bytes when neither the entries were accessed
            /// nor the manifest location was changed.</summary>
            public bool TryGetUnchangedLoadPlan(out byte[] bytes)
            {
                bytes = null;
                // Any access to Entries, or a missing copy of the bytes, forces Write to rebuild
                // the plan.
                if (_entries != null || _originalLoadPlanBytes == null) return false;
                if (_origInPatch != InPatch || _origCatalog != InstallChunkPersistentIndex
                    || _origCas != CasFileNumber || _origOffset != ManifestOffset || _origSize != ManifestSize)
                {
                    return false;
                }
                bytes = _originalLoadPlanBytes;
                return true;
            }
        }

        /// <summary>
        /// Bundle names are matched case-insensitively.
        /// </summary>
        public readonly Dictionary<string, Bundle> Bundles = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<Guid, Chunk> Chunks = new Dictionary<Guid, Chunk>();
        /// <summary>
        /// Keyed by bundle name, case-insensitively, like Bundles. Write emits one load plan per
        /// value here.
        /// </summary>
        public readonly Dictionary<string, InlineReadBundle> InlineReadBundles = new Dictionary<string, InlineReadBundle>(StringComparer.OrdinalIgnoreCase);
    }
}
