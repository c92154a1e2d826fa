/*
 * Builds, stores and reloads an index of the game files for modding: for each superbundle, the
 * chunk GUIDs from its toc and, for each bundle that toc lists, the hashed ebx and res names and
 * the chunk ids read from the bundle manifest in its CAS file. LoadOrCreate is the entry point. It
 * returns the session copy or a disk copy only when the base, head and exe versions all match the
 * file system. Otherwise it calls Build and saves the result. Build plans the manifest reads of
 * the patch tocs first, then those of the base tocs, dropping bundles a patch toc already named.
 * It sorts these reads by file and position, merges neighbouring ones into block reads and parses
 * each slice. WriteToDisk and ReadFromDisk use the same field order, and one static lock
 * serialises loading and building within the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Gecachete indeling van de spelbestanden, zodat modden na de eerste keer direct is:
    /// per superbundle de chunks uit het toc plus de manifests van de in het toc
    /// geschreven bundels. De cache geldt voor één basis-, head- en exe-versie.
    /// </summary>
    internal sealed class ModdingCache
    {
        /// <summary>
        /// Guards the static session fields and the whole build, so a second caller waits and then
        /// gets the result the first one stored.
        /// </summary>
        private static readonly object s_cacheLock = new object();
        private const uint CacheMagic = 0x43444D4B; // "KMDC"
        /// <summary>
        /// ReadFromDisk returns null for any other version byte, so a change to the WriteToDisk
        /// layout needs a new value here.
        /// </summary>
        private const byte CacheVersion = 1;

        // Sessiecache: zo hoeft hetzelfde proces niet opnieuw te indexeren.
        // Geldig alleen voor hetzelfde cachepad en dezelfde versies (zie LoadOrCreate).
        private static ModdingCache s_memoryCache;
        /// <summary>
        /// Compared case-insensitively with the requested cache path.
        /// </summary>
        private static string s_memoryCachePath;

        /// <summary>
        /// Build copies these three versions from the file system, and a stored copy is reused only
        /// when all three still equal the current ones.
        /// </summary>
        public uint BaseVersion;
        public uint HeadVersion;
        public uint ExeChangelist;
        /// <summary>
        /// Holds two entries per superbundle, one from the patch pass (InPatch true) and one from
        /// the base pass. They are sorted by install chunk index, with the patch entry before the
        /// base entry.
        /// </summary>
        public SuperBundleData[] SuperBundles;

        /// <summary>
        /// Manifest of one bundle as read from CAS, with every ebx and res name reduced to a 64-bit
        /// hash.
        /// </summary>
        public sealed class BundleData
        {
            public string Name;
            /// <summary>
            /// Computed with FrostbiteHashes.BundleHash over Name.
            /// </summary>
            public ulong Hash;
            /// <summary>
            /// In manifest order; each value is XxHash3 over the lower-cased name as UTF-16 LE, see
            /// HashNullTerminatedAsciiAt.
            /// </summary>
            public ulong[] EbxEntryHashes;
            public ulong[] ResEntryHashes;
            /// <summary>
            /// In manifest order, taken from the 16-byte GUID at the start of each 24-byte chunk
            /// record.
            /// </summary>
            public Guid[] ChunkIds;
        }

        public sealed class SuperBundleData
        {
            public string Name;
            public uint Hash;
            public bool InPatch;
            /// <summary>
            /// The patch entry is the target when a patch toc exists. The base entry is the target
            /// only when its base toc exists and there is no patch toc, so at most one of the two
            /// entries is the target.
            /// </summary>
            public bool IsTarget;
            /// <summary>
            /// Copied from the file system's superbundle info and used as the primary sort key.
            /// </summary>
            public uint InstallChunkPersistentIndex;
            public Guid[] Chunks;           // chunk-GUIDs uit het toc
            /// <summary>
            /// For base entries, this leaves out every bundle whose name appeared in any patch toc.
            /// </summary>
            public BundleData[] CasBundles; // bundels met hun eigen manifest in CAS
        }

        /// <summary>
        /// Geeft de cache uit het geheugen of van schijf als die bij de versies van de
        /// spelbestanden past; anders wordt hij opnieuw opgebouwd en opgeslagen.
        /// </summary>
        public static ModdingCache LoadOrCreate(
            FrostbiteFileSystem fs, string cacheFilePath, Action<string> log = null)
        {
            // Eén build tegelijk per proces.
            lock (s_cacheLock)
            {
                // Sessiecache: zelfde cachepad en dezelfde versies als eerder.
                if (s_memoryCache != null
                    && string.Equals(s_memoryCachePath, cacheFilePath, StringComparison.OrdinalIgnoreCase)
                    && s_memoryCache.BaseVersion == fs.BaseVersion
                    && s_memoryCache.HeadVersion == fs.HeadVersion
                    && s_memoryCache.ExeChangelist == fs.ExeChangelist)
                {
                    // Session hit: no disk I/O and no version check against the file on disk.
                    return s_memoryCache;
                }
                if (File.Exists(cacheFilePath))
                {
                    // A truncated or corrupt file makes the readers throw. That exception is
                    // swallowed and control falls through to a rebuild, just as for a version
                    // mismatch or a null result.
                    try
                    {
                        ModdingCache cache = ReadFromDisk(cacheFilePath);
                        if (cache != null
                            && cache.BaseVersion == fs.BaseVersion
                            && cache.HeadVersion == fs.HeadVersion
                            && cache.ExeChangelist == fs.ExeChangelist)
                        {
                            // The disk copy becomes the session copy, so the next call with the
                            // same path returns before touching the disk.
                            s_memoryCache = cache;
                            s_memoryCachePath = cacheFilePath;
                            return cache;
                        }
                    }
                    catch
                    {
                    }
                }

                if (log != null)
                {
                    log("Spelbestanden indexeren (eenmalig per spelupdate)...");
                }

                ModdingCache fresh;
                try
                {
                    fresh = Build(fs);
                }
                catch (GameFilesMismatchException gfe)
                {
                    if (log != null)
                    {
                        log(gfe.Details);
                    }
                    throw;
                }

                try
                {
                    // A failure to create the directory or write the file ends up in the empty
                    // catch below, and the in-memory result is still returned.
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
                    fresh.WriteToDisk(cacheFilePath);
                }
                catch
                {
                    // Cache is een optimalisatie; zonder opslaan blijft hij in het geheugen.
                }

                // Stored even when saving failed, so the process will not rebuild until the
                // versions or the cache path change.
                s_memoryCache = fresh;
                s_memoryCachePath = cacheFilePath;

                return fresh;
            }
        }

        /// <summary>
        /// Spelbestanden kloppen niet bij elkaar: het toc wijst naar een plek in een
        /// cas-bestand waar geen (goede) bundle staat.
        /// </summary>
        internal sealed class GameFilesMismatchException : IOException
        {
            /// <summary>
            /// Technical description built by GameFilesMismatch, kept apart from the base Message
            /// that is meant for the user.
            /// </summary>
            public readonly string Details;

            public GameFilesMismatchException(string details, Exception inner)
                : base(T.S("Sluit het spel en de launcher, verifieer het spel in Steam of de EA-app en probeer het opnieuw.", "Close the game and the launcher, verify the game in Steam or the EA app and try again."), inner)
            {
                Details = details;
            }
        }

        private static GameFilesMismatchException GameFilesMismatch(
            FrostbiteFileSystem fs, string toc, string cas, string bundle, Exception inner)
        {
            // Strips BasePath and any leading separators, case-insensitively. With BasePath
            // "C:\Game", "C:\Game\Data\a.cas" becomes "Data\a.cas". A null path or one outside
            // BasePath is returned unchanged.
            string Rel(string p)
            {
                if (p == null || !p.StartsWith(fs.BasePath, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
                return p.Substring(fs.BasePath.Length).TrimStart('\\', '/');
            }

            return new GameFilesMismatchException(
                "Spelbestanden in " + fs.BasePath + " passen niet bij elkaar: " + Rel(toc)
                + " wijst naar een plek in " + Rel(cas) + " waar geen bundle staat ("
                + bundle + "; " + inner.GetType().Name + ": " + inner.Message + ").",
                inner);
        }

        // Eerst de patch-tocs per superbundle, daarna de basis-tocs zonder de bundels die
        // een patch-toc al levert.
        private static ModdingCache Build(FrostbiteFileSystem fs)
        {
            // Each superbundle gets one patch pass and one base pass, giving tocEntries 2 ×
            // nSuperBundles entries.
            int nSuperBundles = fs.SuperBundles.Count;

            // bevonden[i]: superbundle i heeft een patch-toc.
            bool[] bevonden = new bool[nSuperBundles];

            // filesToRead holds each existing, non-empty CAS path once, and its index is the
            // FileIdx in reads. indexFile maps every path checked to that index, or to -1 when the
            // file is missing or empty.
            var filesToRead = new List<string>();
            var indexFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Een leesoperatie per bundlemanifest — we plannen ze allemaal vooraf en
            // lezen ze daarna in volgorde van schijfpositie.
            var reads = new List<(string Name, string TocPath, int FileIdx, long Position, int Length)>();

            // ReadStart and ReadCount pick out this toc's part of reads, and manifests later uses
            // the same indices.
            var tocEntries = new List<(FrostbiteFileSystem.SuperBundleInfo Sb, bool InPatch, bool IsTarget, Guid[] Chunks, int ReadStart, int ReadCount)>();
            // Filled from every patch toc before the base pass starts, so a base toc drops a
            // bundle even when a different superbundle's patch toc listed it.
            var tocPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // bundelnamen uit de patch-tocs

            for (int sbIndex = 0; sbIndex < nSuperBundles; sbIndex++)
            {
                // reads only grows, so everything from readStart up to the new reads.Count belongs
                // to this toc.
                int readStart = reads.Count;
                string patchTocPath = fs.GetTocPath(fs.SuperBundles[sbIndex].Name, true);
                MutableSuperBundleToc patchToc = File.Exists(patchTocPath)
                    ? MutableSuperBundleToc.Read(patchTocPath, fs.Profile, true)
                    : null;
                bevonden[sbIndex] = patchToc != null;
                // Without a toc the chunk list is empty, not null, so WriteToDisk can take its
                // Length.
                Guid[] chunks = patchToc != null ? patchToc.Chunks.Keys.ToArray() : Array.Empty<Guid>();

                if (patchToc != null)
                {
                    PlanTocReads(fs, patchToc, patchTocPath, null, filesToRead, indexFile, reads);
                    for (int i = readStart; i < reads.Count; i++)
                    {
                        tocPaths.Add(reads[i].Name);
                    }
                }

                // InPatch is true for every entry of this pass, even when no patch toc exists;
                // that entry then has no chunks and ReadCount 0.
                tocEntries.Add((fs.SuperBundles[sbIndex], true, patchToc != null, chunks, readStart, reads.Count - readStart));
            }

            for (int sbIndex = 0; sbIndex < nSuperBundles; sbIndex++)
            {
                int readStart = reads.Count;
                string originalTocPath = fs.GetTocPath(fs.SuperBundles[sbIndex].Name, false);
                MutableSuperBundleToc originalToc = File.Exists(originalTocPath)
                    ? MutableSuperBundleToc.Read(originalTocPath, fs.Profile, true)
                    : null;
                Guid[] chunks = originalToc != null ? originalToc.Chunks.Keys.ToArray() : Array.Empty<Guid>();

                if (originalToc != null)
                {
                    PlanTocReads(fs, originalToc, originalTocPath, tocPaths, filesToRead, indexFile, reads);
                }

                // The base entry is the target only when its toc exists and no patch toc was found
                // for the same index.
                tocEntries.Add((fs.SuperBundles[sbIndex], false, originalToc != null && !bevonden[sbIndex], chunks, readStart, reads.Count - readStart));
            }

            // Indexed like reads, so the Skip/Take below maps each toc entry to its own manifests.
            var manifests = new BundleData[reads.Count];

            // Op schijfpositie lezen, in samengevoegde blokken per bestand. Fouten
            // (EndOfStreamException, InvalidDataException, …) betekenen hier dat de bestanden
            // en paden in het toc niet kloppen.
            var order = Enumerable.Range(0, reads.Count)
                .OrderBy(idx => reads[idx].FileIdx)
                .ThenBy(idx => reads[idx].Position)
                .ToArray();
            FileStream stream = null;
            int streamFile = -1;
            try
            {
                // A block grows while the next read is in the same file, starts at most 64 KiB
                // past the current end and keeps the total span within 1 MiB. Example: reads at 0
                // (100 bytes) and 50000 (200 bytes) form one 50200-byte block, while a read at
                // 200000 starts a new block.
                for (int i = 0; i < order.Length; )
                {
                    int first = i;
                    var (_, _, fileIdx, startPos, _) = reads[order[first]];
                    long end = startPos + reads[order[first]].Length;
                    i++;
                    while (i < order.Length)
                    {
                        var next = reads[order[i]];
                        // Math.Max keeps end from shrinking when a read lies inside an earlier
                        // one.
                        long nextEnd = Math.Max(end, next.Position + next.Length);
                        if (next.FileIdx != fileIdx ||
                            next.Position - end > 64 * 1024 ||
                            nextEnd - startPos > 1024 * 1024)
                        {
                            break;
                        }
                        end = nextEnd;
                        i++;
                    }

                    // All reads of one file are contiguous in order, so each file is opened once
                    // and the previous stream is closed first.
                    if (fileIdx != streamFile)
                    {
                        if (stream != null)
                        {
                            stream.Dispose();
                        }
                        streamFile = fileIdx;
                        stream = new FileStream(filesToRead[fileIdx], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
                    }

                    byte[] block = new byte[(int)(end - startPos)];
                    stream.Position = startPos;
                    try
                    {
                        // A short read means the toc points beyond the end of the CAS file. The
                        // error names the first read of the block.
                        ReadExact(stream, block, 0, block.Length);
                    }
                    catch (EndOfStreamException eex)
                    {
                        throw GameFilesMismatch(fs, reads[order[first]].TocPath, filesToRead[fileIdx], reads[order[first]].Name, eex);
                    }

                    for (int j = first; j < i; j++)
                    {
                        int mi = order[j];
                        var (name, tocPath, _, pos, len) = reads[mi];
                        // A read's place in the block is its file position minus the block start.
                        int offset = (int)(pos - startPos);
                        try
                        {
                            manifests[mi] = ParseBundleDataFromSlice(name, block, offset, len);
                        }
                        catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException || ex is ArgumentException)
                        {
                            throw GameFilesMismatch(fs, tocPath, filesToRead[fileIdx], name, ex);
                        }
                    }
                }
            }
            finally
            {
                // Runs on mismatch errors too, so the last CAS file is not left open.
                if (stream != null)
                {
                    stream.Dispose();
                }
            }

            // Each entry takes its own manifests through ReadStart and ReadCount. The stable sort
            // keeps superbundle order within equal keys and puts patch entries before base
            // entries.
            SuperBundleData[] superBundles = tocEntries
                .Select(p => new SuperBundleData
                {
                    Name = p.Sb.Name,
                    Hash = p.Sb.NameHash,
                    InPatch = p.InPatch,
                    IsTarget = p.IsTarget,
                    InstallChunkPersistentIndex = p.Sb.InstallChunkPersistentIndex,
                    Chunks = p.Chunks,
                    CasBundles = manifests.Skip(p.ReadStart).Take(p.ReadCount).ToArray()
                })
                .OrderBy(s => s.InstallChunkPersistentIndex)
                .ThenBy(s => s.InPatch ? 0 : 1)
                .ToArray();

            return new ModdingCache
            {
                BaseVersion = fs.BaseVersion,
                HeadVersion = fs.HeadVersion,
                ExeChangelist = fs.ExeChangelist,
                SuperBundles = superBundles
            };
        }

        /// <summary>
        /// Plant per bundel uit het toc een leesoperatie van zijn manifest in het CAS-bestand.
        /// Bundels uit <paramref name="superseded"/>, installaties zonder catalogus en
        /// ontbrekende of lege CAS-bestanden worden overgeslagen.
        /// </summary>
        private static void PlanTocReads(
            FrostbiteFileSystem fs, MutableSuperBundleToc toc, string tocPath,
            HashSet<string> superseded,
            List<string> casFiles, Dictionary<string, int> casFileIndices,
            List<(string Name, string TocPath, int FileIdx, long Position, int Length)> reads)
        {
            // superseded is null in the patch pass, which keeps every bundle of the toc.
            IEnumerable<MutableSuperBundleToc.InlineReadBundle> own = toc.InlineReadBundles.Values
                .Where(b => superseded == null || !superseded.Contains(b.Bundle.Name));

            // One group per CAS file, identified by install chunk, CAS number and patch flag.
            var grouped = own
                .GroupBy(b => (b.InstallChunkPersistentIndex, b.CasFileNumber, b.InPatch))
                .OrderBy(g => g.Key.InstallChunkPersistentIndex)
                .ThenBy(g => g.Key.CasFileNumber);

            foreach (var g in grouped)
            {
                if (!fs.Catalogs.ContainsKey(g.Key.InstallChunkPersistentIndex))
                {
                    continue; // geen catalogus voor deze installatie
                }

                string casPath = fs.GetCasFilePath(g.Key.InstallChunkPersistentIndex, g.Key.CasFileNumber, g.Key.InPatch);
                // The -1 for missing or empty files is cached too, so each path is checked only
                // once per build.
                if (!casFileIndices.TryGetValue(casPath, out int fileIdx))
                {
                    FileInfo fi = new FileInfo(casPath);
                    // Example: with three files known, a new existing non-empty file gets index 3;
                    // a 0-byte file gets -1 and is never read.
                    fileIdx = fi.Exists && fi.Length > 0 ? casFiles.Count : -1; // ontbreekt of is 0 bytes
                    if (fileIdx >= 0)
                    {
                        casFiles.Add(casPath);
                    }
                    casFileIndices[casPath] = fileIdx;
                }

                if (fileIdx < 0)
                {
                    continue;
                }

                foreach (MutableSuperBundleToc.InlineReadBundle bundle in g.OrderBy(b => b.ManifestOffset))
                {
                    // The read skips the first 4 bytes of the manifest. With ManifestOffset 1000
                    // and ManifestSize 500, it reads 496 bytes from position 1004; a size of 4 or
                    // less leaves nothing to read.
                    if (bundle.ManifestSize <= 4)
                    {
                        continue;
                    }

                    reads.Add((bundle.Bundle.Name, tocPath, fileIdx, bundle.ManifestOffset + 4L, (int)bundle.ManifestSize - 4));
                }
            }
        }

        private static BundleData ParseBundleDataFromSlice(string bundleName, byte[] buf, int offset, int length)
        {
            // Read big-endian, unlike the little-endian fields after it. A mismatch throws
            // InvalidDataException, which Build reports as a game-files mismatch.
            uint manifestMagic = FrostbiteHashes.ReadU32BE(buf, offset);
            if (manifestMagic != 0xD68E799D)
            {
                throw new InvalidDataException($"Ongeldige PECM magic in bundle {bundleName}: 0x{manifestMagic:X8}");
            }
            int totalCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 4);
            int ebxCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 8);
            int resCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 12);
            int chunkCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 16);
            int stringOffset = (int)FrostbiteHashes.ReadU32LE(buf, offset + 20);
            // The header is 32 bytes, followed by totalCount 20-byte entries and then 8-byte index
            // entries. With totalCount 3, idxBase is offset + 92.
            int idxBase = offset + 32 + totalCount * 20;
            // String offsets in the index entries are relative to this base, and stringOffset
            // itself is relative to the start of the slice.
            int stringsBase = offset + stringOffset;

            var ebxEntryHashes = new ulong[ebxCount];
            for (int i = 0; i < ebxCount; i++)
            {
                // Ebx index entries come first; the res entries follow them, which is why the res
                // loop adds ebxCount.
                int soff = (int)FrostbiteHashes.ReadU32LE(buf, idxBase + i * 8);
                ebxEntryHashes[i] = HashNullTerminatedAsciiAt(buf, stringsBase + soff);
            }
            var resEntryHashes = new ulong[resCount];
            for (int i = 0; i < resCount; i++)
            {
                int soff = (int)FrostbiteHashes.ReadU32LE(buf, idxBase + (ebxCount + i) * 8);
                resEntryHashes[i] = HashNullTerminatedAsciiAt(buf, stringsBase + soff);
            }
            // Skips the index entries and then 4 + 16 + 8 bytes for each res entry. With 2 ebx and
            // 1 res, chunkBase is idxBase + 24 + 28.
            int chunkBase = idxBase + (ebxCount + resCount) * 8
                          + resCount * 4 + resCount * 16 + resCount * 8;
            var chunkIds = new Guid[chunkCount];
            var gbuf = new byte[16];
            for (int i = 0; i < chunkCount; i++)
            {
                Buffer.BlockCopy(buf, chunkBase + i * 24, gbuf, 0, 16);
                // Guid(byte[]) reads the first three fields little-endian and the last 8 bytes as
                // they are.
                chunkIds[i] = new Guid(gbuf);
            }

            return new BundleData
            {
                Name = bundleName,
                Hash = FrostbiteHashes.BundleHash(bundleName),
                EbxEntryHashes = ebxEntryHashes,
                ResEntryHashes = resEntryHashes,
                ChunkIds = chunkIds
            };
        }

        // XxHash3 over de naam in kleine letters als UTF-16 LE, direct uit de buffer.
        private static ulong HashNullTerminatedAsciiAt(byte[] buf, int pos)
        {
            // Scans to the NUL or to the end of the whole buffer, not just this slice.
            int end = pos;
            while (end < buf.Length && buf[end] != 0)
            {
                end++;
            }
            int len = end - pos;
            var lower = new byte[len * 2];
            for (int i = 0; i < len; i++)
            {
                byte b = buf[pos + i];
                // Only A–Z are lowered; every other byte is copied as it is. "Ab" becomes the
                // bytes 61 00 62 00.
                if (b >= (byte)'A' && b <= (byte)'Z')
                {
                    b = (byte)(b + 0x20);
                }
                lower[i * 2] = b;
                // lower[i * 2 + 1] blijft nul (ASCII, UTF-16 LE)
            }
            return FrostbiteHashes.XxHash3_64(lower);
        }

        private void WriteToDisk(string path)
        {
            // FileMode.Create truncates an existing cache file.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (BigEndianWriter writer = new BigEndianWriter(fs, false))
            {
                // The header is magic (4), version (1), three versions (12) and a count (4), 21
                // bytes in total, which is the minimum ReadFromDisk accepts.
                writer.WriteUInt32LE(CacheMagic);
                writer.WriteByte(CacheVersion);
                writer.WriteUInt32LE(BaseVersion);
                writer.WriteUInt32LE(HeadVersion);
                writer.WriteUInt32LE(ExeChangelist);
                writer.WriteInt32LE(SuperBundles.Length);

                foreach (SuperBundleData sb in SuperBundles)
                {
                    // Each name is written NUL-terminated, and ReadCStr reads up to the NUL and
                    // then skips it.
                    writer.WriteNullTerminatedAscii(sb.Name);
                    writer.WriteUInt32LE(sb.Hash);
                    // Bit 0 is InPatch and bit 1 is IsTarget; ReadFromDisk decodes them with the
                    // same masks.
                    writer.WriteByte((byte)((sb.InPatch ? 1 : 0) | (sb.IsTarget ? 2 : 0)));
                    writer.WriteUInt32LE(sb.InstallChunkPersistentIndex);
                    writer.WriteInt32LE(sb.Chunks.Length);
                    for (int i = 0; i < sb.Chunks.Length; i++)
                    {
                        writer.WriteGuidLE(sb.Chunks[i]);
                    }

                    writer.WriteInt32LE(sb.CasBundles.Length);
                    foreach (BundleData b in sb.CasBundles)
                    {
                        writer.WriteNullTerminatedAscii(b.Name);
                        writer.WriteUInt64LE(b.Hash);
                        writer.WriteInt32LE(b.EbxEntryHashes.Length);
                        for (int i = 0; i < b.EbxEntryHashes.Length; i++)
                        {
                            writer.WriteUInt64LE(b.EbxEntryHashes[i]);
                        }
                        writer.WriteInt32LE(b.ResEntryHashes.Length);
                        for (int i = 0; i < b.ResEntryHashes.Length; i++)
                        {
                            writer.WriteUInt64LE(b.ResEntryHashes[i]);
                        }
                        writer.WriteInt32LE(b.ChunkIds.Length);
                        for (int i = 0; i < b.ChunkIds.Length; i++)
                        {
                            writer.WriteGuidLE(b.ChunkIds[i]);
                        }
                    }
                }
            }
        }

        private static ModdingCache ReadFromDisk(string path)
        {
            byte[] buf = File.ReadAllBytes(path);
            int pos = 0;

            // These readers are little-endian and advance pos without bounds checks. Reading past
            // the end throws, and LoadOrCreate catches that and rebuilds.
            uint ReadU32() { uint v = (uint)(buf[pos] | (buf[pos + 1] << 8) | (buf[pos + 2] << 16) | (buf[pos + 3] << 24)); pos += 4; return v; }
            int ReadI32() { return (int)ReadU32(); }
            ulong ReadU64() { uint lo = (uint)(buf[pos] | (buf[pos + 1] << 8) | (buf[pos + 2] << 16) | (buf[pos + 3] << 24)); int hi = buf[pos + 4] | (buf[pos + 5] << 8) | (buf[pos + 6] << 16) | (buf[pos + 7] << 24); pos += 8; return ((ulong)(uint)hi << 32) | lo; }
            string ReadCStr() { int start = pos; while (pos < buf.Length && buf[pos] != 0) { pos++; } string s = Encoding.ASCII.GetString(buf, start, pos - start); if (pos < buf.Length) { pos++; } return s; }
            // Reads the first three fields little-endian and then eight single bytes, the same
            // byte order as Guid.ToByteArray.
            Guid ReadGuid() { int a = buf[pos] | (buf[pos + 1] << 8) | (buf[pos + 2] << 16) | (buf[pos + 3] << 24); short b = (short)(buf[pos + 4] | (buf[pos + 5] << 8)); short c = (short)(buf[pos + 6] | (buf[pos + 7] << 8)); var g = new Guid(a, b, c, buf[pos + 8], buf[pos + 9], buf[pos + 10], buf[pos + 11], buf[pos + 12], buf[pos + 13], buf[pos + 14], buf[pos + 15]); pos += 16; return g; }

            // Short-circuit order matters: the length check comes first, then the magic, and only
            // then is the version byte consumed.
            if (buf.Length < 21 || ReadU32() != CacheMagic || buf[pos++] != CacheVersion)
            {
                return null;
            }

            // Versions are read in the order WriteToDisk wrote them: base, head, then exe.
            var cache = new ModdingCache { BaseVersion = ReadU32(), HeadVersion = ReadU32(), ExeChangelist = ReadU32() };
            int sbCount = ReadI32();
            cache.SuperBundles = new SuperBundleData[sbCount];
            for (int i = 0; i < sbCount; i++)
            {
                string name = ReadCStr();
                uint hash = ReadU32();
                byte flags = buf[pos++];
                uint install = ReadU32();
                int chunkCount = ReadI32();
                var chunks = new Guid[chunkCount];
                for (int c = 0; c < chunkCount; c++) chunks[c] = ReadGuid();
                int bundleCount = ReadI32();
                var casBundles = new BundleData[bundleCount];
                for (int b = 0; b < bundleCount; b++)
                {
                    string bName = ReadCStr();
                    ulong bHash = ReadU64();
                    // Één blokkopie per array in plaats van per element te lezen.
                    int ebxCount = ReadI32();
                    var ebxHashes = new ulong[ebxCount];
                    if (ebxCount > 0)
                    {
                        // Copies ebxCount × 8 raw bytes straight into the ulong array and then
                        // moves pos past them.
                        Buffer.BlockCopy(buf, pos, ebxHashes, 0, ebxCount * 8);
                        pos += ebxCount * 8;
                    }
                    int resCount = ReadI32();
                    var resHashes = new ulong[resCount];
                    if (resCount > 0)
                    {
                        Buffer.BlockCopy(buf, pos, resHashes, 0, resCount * 8);
                        pos += resCount * 8;
                    }
                    int chunkIdCount = ReadI32();
                    var chunkIds = new Guid[chunkIdCount];
                    for (int c = 0; c < chunkIdCount; c++) chunkIds[c] = ReadGuid();
                    casBundles[b] = new BundleData { Name = bName, Hash = bHash, EbxEntryHashes = ebxHashes, ResEntryHashes = resHashes, ChunkIds = chunkIds };
                }
                // Flags use the same bit masks as WriteToDisk: 1 for InPatch, 2 for IsTarget.
                cache.SuperBundles[i] = new SuperBundleData { Name = name, Hash = hash, InPatch = (flags & 1) != 0, IsTarget = (flags & 2) != 0, InstallChunkPersistentIndex = install, Chunks = chunks, CasBundles = casBundles };
            }

            return cache;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are in. A
        /// return of 0 throws EndOfStreamException, which Build reports as a game-files mismatch.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buf, offset + read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
        }
    }
}
