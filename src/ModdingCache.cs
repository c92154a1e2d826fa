/*
 * Builds, saves and reloads an index of the game's superbundles: for each one, the chunk ids its
 * TOC lists and, for each CAS bundle manifest, the hashes of its EBX and RES names and its chunk
 * ids, all stamped with the game's base, head and exe versions. LoadOrCreate returns the
 * process-wide copy if it matches, then a matching binary file on disk, and only otherwise calls
 * Build through BuildSettingAsideStrayPatchTocs. That wrapper retries Build after moving aside a
 * Patch TOC whose CAS reads fail. Build reads Patch TOCs before Data TOCs, plans each manifest as
 * a CAS read, merges nearby reads into block reads and parses manifests out of those blocks.
 * WriteToDisk and ReadFromDisk must keep the same field order, and the static cache is only
 * touched under s_cacheLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Pre-indexed file system for the patcher. Reads all bundle manifests from the CAS so later patch
    /// steps can find a patch that's present for many bundles without rereading the same manifest once
    /// per patch or once per bundle.
    /// </summary>
    internal sealed class ModdingCache
    {
        /// <summary>
        /// Summary of one bundle manifest: the bundle hash from FrostbiteHashes.BundleHash, one
        /// 64-bit hash per EBX and RES name (lowercased ASCII hashed as UTF-16) and the chunk
        /// GUIDs, each in manifest order.
        /// </summary>
        public sealed class BundleData
        {
            public string Name;
            public ulong Hash;
            public ulong[] EbxEntryHashes;
            public ulong[] ResEntryHashes;
            public Guid[] ChunkIds;
        }

        /// <summary>
        /// Build emits two rows per superbundle, one with InPatch true for the Patch TOC and one
        /// with InPatch false for the Data TOC. A row is emitted even when its TOC file is absent;
        /// it then has empty Chunks and CasBundles.
        /// </summary>
        public sealed class SuperBundleData
        {
            public string Name;
            public uint Hash;
            public bool InPatch;
            /// <summary>
            /// True on the patch row when a Patch TOC exists, and on the data row only when a Data
            /// TOC exists and no Patch TOC did, so at most one row per superbundle is the target.
            /// </summary>
            public bool IsTarget;
            public uint InstallChunkPersistentIndex;
            /// <summary>Every chunk the superbundle's TOC file lists.</summary>
            public Guid[] Chunks;
            /// <summary>
            /// Manifests planned from this row's TOC. The data row leaves out any bundle name
            /// already planned from a Patch TOC, and bundles whose catalog is unknown, whose CAS
            /// file is missing or empty, or whose manifest size is 4 bytes or less are absent too.
            /// </summary>
            public BundleData[] CasBundles;
        }

        internal sealed class StaleIndexException : InvalidOperationException
        {
            public StaleIndexException(string details)
                : base(T.S("De index van de spelbestanden klopt niet met het spel. ", "The index of the game files does not match the game. ") + details)
            {
            }
        }

        /// <summary>
        /// Thrown by Build when a TOC points at CAS bytes that can't be read or parsed as a
        /// manifest. Message holds only the fixed advice, so the specific cause travels in Details.
        /// Toc names the failing TOC and lets BuildSettingAsideStrayPatchTocs pick a file to set
        /// aside.
        /// </summary>
        internal sealed class GameFilesMismatchException : IOException
        {
            public readonly string Details;
            public readonly string Toc;

            public GameFilesMismatchException(string details, Exception inner, string toc = null)
                : base(T.S("Sluit het spel en de launcher, verifieer het spel in Steam of de EA-app en probeer het opnieuw.",
                           "Close the game and the launcher, verify the game in Steam or the EA app and try again."), inner)
            {
                Details = details;
                Toc = toc;
            }
        }

        /// <summary>
        /// Guards s_memoryCache, s_memoryCachePath and the cache file. LoadOrCreate holds it for a
        /// whole build, so a concurrent caller waits and then gets the finished copy instead of
        /// building a second time.
        /// </summary>
        private static readonly object s_cacheLock = new object();

        private const uint CacheMagic = 0x43444D4B;   // "KMDC" when written little-endian
        /// <summary>
        /// ReadFromDisk rejects a file with any other version byte, so raising this after a layout
        /// change makes old files rebuild instead of misparsing.
        /// </summary>
        private const byte CacheVersion = 2;
        /// <summary>
        /// Only one index is kept in memory, for one path. A call with another path or with changed
        /// versions replaces it.
        /// </summary>
        private static ModdingCache s_memoryCache;
        private static string s_memoryCachePath;
        public uint BaseVersion;
        public uint HeadVersion;
        public uint ExeChangelist;
        public SuperBundleData[] SuperBundles;
        /// <summary>
        /// Appended to moved Patch files. SetAsideStrayPatchToc's log message spells the same
        /// suffix out literally, so both must change together.
        /// </summary>
        internal const string StraySuffix = ".zendetia-oud";

        /// <summary>
        /// The memory copy is used only when the path (case-insensitive) and all three version
        /// numbers match; a disk file needs all three versions to match. Failures while building
        /// propagate to the caller.
        /// </summary>
        public static ModdingCache LoadOrCreate(FrostbiteFileSystem fs, string cacheFilePath, Action<string> log = null)
        {
            lock (s_cacheLock)
            {
                if (s_memoryCache != null
                    && string.Equals(s_memoryCachePath, cacheFilePath, StringComparison.OrdinalIgnoreCase)
                    && s_memoryCache.BaseVersion == fs.BaseVersion
                    && s_memoryCache.HeadVersion == fs.HeadVersion
                    && s_memoryCache.ExeChangelist == fs.ExeChangelist)
                {
                    return s_memoryCache;
                }

                // Any exception from ReadFromDisk, such as an index error on a truncated file, is
                // swallowed, so a bad or old file simply leads to a rebuild below.
                if (File.Exists(cacheFilePath))
                {
                    try
                    {
                        ModdingCache fromDisk = ReadFromDisk(cacheFilePath);
                        if (fromDisk != null
                            && fromDisk.BaseVersion == fs.BaseVersion
                            && fromDisk.HeadVersion == fs.HeadVersion
                            && fromDisk.ExeChangelist == fs.ExeChangelist)
                        {
                            s_memoryCache = fromDisk;
                            s_memoryCachePath = cacheFilePath;
                            return fromDisk;
                        }
                    }
                    catch
                    {
                    }
                }

                log?.Invoke("Spelbestanden indexeren (eenmalig per spelupdate)...");
                // Build runs inside the retry wrapper, so stray Patch TOCs found while reading
                // manifests are moved aside and the build is repeated.
                ModdingCache built = BuildSettingAsideStrayPatchTocs(fs.BasePath, () => Build(fs), log);
                // When ModSwap.IsIn reports the game directory, the index is returned without
                // being written to disk or kept in memory, so the next call builds again.
                if (ModSwap.IsIn(fs.BasePath))
                    return built;

                // Write failures are ignored and the index is still cached in memory. A partially
                // written file is later turned away by ReadFromDisk's checks or by its swallowed
                // exception.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
                    built.WriteToDisk(cacheFilePath);
                }
                catch
                {
                }
                s_memoryCache = built;
                s_memoryCachePath = cacheFilePath;
                return built;
            }
        }

        /// <summary>
        /// Clears the memory copy whatever its path, and deletes the file at the given path,
        /// ignoring delete errors. The next LoadOrCreate therefore rebuilds.
        /// </summary>
        public static void Forget(string cacheFilePath)
        {
            lock (s_cacheLock)
            {
                s_memoryCache = null;
                s_memoryCachePath = null;
                try
                {
                    if (File.Exists(cacheFilePath))
                        File.Delete(cacheFilePath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Requires a loaded memory copy, because s_memoryCache is dereferenced. The added chunk
        /// reaches the file only if sb is one of that copy's superbundles.
        /// </summary>
        internal static void AddChunkForTest(string cacheFilePath, SuperBundleData sb, Guid chunk)
        {
            lock (s_cacheLock)
            {
                sb.Chunks = sb.Chunks.Concat(new[] { chunk }).ToArray();
                s_memoryCache.WriteToDisk(cacheFilePath);
            }
        }

        private static ModdingCache Build(FrostbiteFileSystem fs)
        {
            int count = fs.SuperBundles.Count;
            // Records, by superbundle index, whether its Patch TOC existed; the data pass uses it
            // to decide IsTarget.
            bool[] hasPatchToc = new bool[count];
            var casFiles = new List<string>();
            var casFileIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // One planned manifest read per element, where CasFile indexes casFiles. Each entries
            // element points at a contiguous range of this list (FirstRead, ReadCount), so reads
            // may only ever be appended.
            var reads = new List<(string Bundle, string Toc, int CasFile, long Offset, int Size)>();
            var entries = new List<(FrostbiteFileSystem.SuperBundleInfo Info, bool InPatch, bool IsTarget, Guid[] Chunks, int FirstRead, int ReadCount)>();
            // Bundle names planned from any superbundle's Patch TOC; the data pass skips these
            // names in every Data TOC.
            var patchBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The patch pass must finish first so patchBundles is complete before any Data TOC is
            // filtered against it.
            for (int i = 0; i < count; i++)
            {
                int firstRead = reads.Count;
                string tocPath = fs.GetTocPath(fs.SuperBundles[i].Name, true);
                MutableSuperBundleToc toc = File.Exists(tocPath) ? MutableSuperBundleToc.Read(tocPath, fs.Profile, true) : null;
                hasPatchToc[i] = toc != null;
                Guid[] chunks = toc != null ? toc.Chunks.Keys.ToArray() : Array.Empty<Guid>();
                if (toc != null)
                {
                    PlanTocReads(fs, toc, tocPath, null, casFiles, casFileIndices, reads);
                    for (int r = firstRead; r < reads.Count; r++)
                        patchBundles.Add(reads[r].Bundle);
                }
                entries.Add((fs.SuperBundles[i], true, toc != null, chunks, firstRead, reads.Count - firstRead));
            }

            for (int i = 0; i < count; i++)
            {
                int firstRead = reads.Count;
                string tocPath = fs.GetTocPath(fs.SuperBundles[i].Name, false);
                MutableSuperBundleToc toc = File.Exists(tocPath) ? MutableSuperBundleToc.Read(tocPath, fs.Profile, true) : null;
                Guid[] chunks = toc != null ? toc.Chunks.Keys.ToArray() : Array.Empty<Guid>();
                if (toc != null)
                    PlanTocReads(fs, toc, tocPath, patchBundles, casFiles, casFileIndices, reads);
                // Example: if a superbundle has both TOCs, the patch row above got IsTarget true
                // and this row gets false; with only a Data TOC, this row is the target.
                entries.Add((fs.SuperBundles[i], false, toc != null && !hasPatchToc[i], chunks, firstRead, reads.Count - firstRead));
            }

            var manifests = new BundleData[reads.Count];
            // Read indices are sorted by CAS file and then offset so blocks can be read in order.
            // manifests stays indexed by original read index, so the FirstRead ranges in entries
            // still apply.
            int[] order = Enumerable.Range(0, reads.Count)
                .OrderBy(idx => reads[idx].CasFile)
                .ThenBy(idx => reads[idx].Offset)
                .ToArray();

            int openFile = -1;
            FileStream stream = null;
            try
            {
                int pos = 0;
                while (pos < order.Length)
                {
                    // Groups a run of sorted reads into one block read. A read joins while it is
                    // in the same CAS file, its gap past the current end is at most 64 KiB and the
                    // block spans at most 1 MiB. Example: head at 1000 with size 200 (end 1200),
                    // next at 1300 with size 100 gives gap 100 and span 400, so it joins; a read
                    // at 70000 has gap 68800 and starts a new block. A single manifest larger than
                    // 1 MiB is still read alone.
                    int start = pos;
                    var head = reads[order[start]];
                    long end = head.Offset + head.Size;
                    pos++;
                    for (; pos < order.Length; pos++)
                    {
                        var next = reads[order[pos]];
                        long newEnd = Math.Max(end, next.Offset + next.Size);
                        if (next.CasFile != head.CasFile || next.Offset - end > 65536L || newEnd - head.Offset > 1048576L)
                            break;
                        end = newEnd;
                    }

                    // Because reads are sorted by CAS file, each file is opened once and kept
                    // until the blocks move on to the next file.
                    if (head.CasFile != openFile)
                    {
                        stream?.Dispose();
                        openFile = head.CasFile;
                        stream = new FileStream(casFiles[openFile], FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                    }

                    // Fits in an int: the span is capped at 1 MiB unless the block is a single
                    // manifest, whose size is already an int.
                    int length = (int)(end - head.Offset);
                    byte[] buffer = new byte[length];
                    stream.Position = head.Offset;
                    try
                    {
                        // A short read is reported against the head read's TOC and bundle, even
                        // when a later read in the block ran past the end of the file.
                        ReadExact(stream, buffer, 0, length);
                    }
                    catch (EndOfStreamException ex)
                    {
                        throw GameFilesMismatch(fs, head.Toc, casFiles[openFile], head.Bundle, ex);
                    }

                    for (int k = start; k < pos; k++)
                    {
                        int idx = order[k];
                        var read = reads[idx];
                        // Offset of this manifest inside the block buffer. Example: head at 1000
                        // and read at 1300 gives slice offset 300.
                        int sliceOffset = (int)(read.Offset - head.Offset);
                        try
                        {
                            manifests[idx] = ParseBundleDataFromSlice(read.Bundle, buffer, sliceOffset, read.Size);
                        }
                        catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException || ex is ArgumentException)
                        {
                            throw GameFilesMismatch(fs, read.Toc, casFiles[openFile], read.Bundle, ex);
                        }
                    }
                }
            }
            finally
            {
                stream?.Dispose();
            }

            // Each row gets its own copy of its manifest range. Rows are ordered by install chunk
            // with the patch row before the data row, and OrderBy is stable, so ties keep the file
            // system's superbundle order.
            SuperBundleData[] superBundles = entries
                .Select(e =>
                {
                    var casBundles = new BundleData[e.ReadCount];
                    Array.Copy(manifests, e.FirstRead, casBundles, 0, e.ReadCount);
                    return new SuperBundleData
                    {
                        Name = e.Info.Name,
                        Hash = e.Info.NameHash,
                        InPatch = e.InPatch,
                        IsTarget = e.IsTarget,
                        InstallChunkPersistentIndex = e.Info.InstallChunkPersistentIndex,
                        Chunks = e.Chunks,
                        CasBundles = casBundles
                    };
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
        /// Retries build until it succeeds. After each GameFilesMismatchException it tries to set
        /// aside the failing TOC if it is a Patch TOC with a Data counterpart; otherwise it
        /// rethrows the exception.
        /// </summary>
        internal static ModdingCache BuildSettingAsideStrayPatchTocs(string gameDir, Func<ModdingCache> build, Action<string> log)
        {
            var setAside = new List<(string Toc, string DataToc, List<(string Original, string Moved)> Moves)>();
            while (true)
            {
                try
                {
                    return build();
                }
                catch (GameFilesMismatchException ex)
                {
                    log?.Invoke(ex.Details);

                    string failedToc = null;
                    try
                    {
                        // The full path is compared with stored DataToc values. If the path can't
                        // be resolved, failedToc stays null and matches no earlier entry.
                        if (!string.IsNullOrEmpty(ex.Toc))
                            failedToc = Path.GetFullPath(ex.Toc);
                    }
                    catch
                    {
                    }

                    // If the failing TOC is the Data TOC that an earlier set-aside switched the
                    // game to, that move didn't help. Its files are put back before rethrowing. A
                    // default tuple has Toc null, so no match means no put-back.
                    var earlier = setAside.FirstOrDefault(s => string.Equals(s.DataToc, failedToc, StringComparison.OrdinalIgnoreCase));
                    if (earlier.Toc != null)
                    {
                        PutBack(earlier.Moves, log);
                        throw;
                    }

                    // At most 8 TOCs are set aside per call. Files moved in earlier rounds stay
                    // moved when this or the null-moves branch below rethrows.
                    if (setAside.Count >= 8)
                        throw;

                    var moves = SetAsideStrayPatchToc(gameDir, ex.Toc, log, out string dataToc);
                    if (moves == null)
                        throw;
                    setAside.Add((ex.Toc, dataToc, moves));
                }
            }
        }

        /// <summary>
        /// Acts only on a TOC under gameDir\Patch that has a file at the same relative path under
        /// Data, and moves the .toc and the matching .sb. Example: gameDir\Patch\Win32\foo.toc
        /// gives relative Win32\foo.toc and dataToc gameDir\Data\Win32\foo.toc, and becomes
        /// foo.toc.zendetia-oud. Returns null when nothing was moved.
        /// </summary>
        private static List<(string Original, string Moved)> SetAsideStrayPatchToc(string gameDir, string toc, Action<string> log, out string dataToc)
        {
            dataToc = null;
            if (string.IsNullOrEmpty(gameDir) || string.IsNullOrEmpty(toc) || !File.Exists(toc))
                return null;

            string patchDir = Path.Combine(Path.GetFullPath(gameDir), "Patch");
            // The trailing separator keeps a sibling folder such as "Patch2" from passing the
            // prefix check.
            string prefix = patchDir + Path.DirectorySeparatorChar;
            string fullToc = Path.GetFullPath(toc);
            if (!fullToc.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;

            string relative = fullToc.Substring(prefix.Length);
            dataToc = Path.Combine(Path.GetFullPath(gameDir), "Data", relative);
            if (!File.Exists(dataToc))
                return null;
            if (ModSwap.IsIn(gameDir))
                return null;

            var moves = new List<(string Original, string Moved)>();
            try
            {
                foreach (string file in new[] { fullToc, Path.ChangeExtension(fullToc, ".sb") })
                {
                    if (!File.Exists(file))
                        continue;
                    string moved = file + StraySuffix;
                    // A file left from an earlier set-aside is deleted first, since File.Move
                    // fails when the destination exists.
                    if (File.Exists(moved))
                        File.Delete(moved);
                    File.Move(file, moved);
                    moves.Add((file, moved));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Invoke(T.S("Kon Patch\\" + relative + " niet opzij zetten: " + ex.Message,
                                "Could not set Patch\\" + relative + " aside: " + ex.Message));
                // Undoes the moves made before the failure, so the TOC and its .sb are not left
                // half moved.
                PutBack(moves, log);
                return null;
            }

            log?.Invoke(T.S(
                "Patch\\" + relative + " hoort niet bij deze versie van het spel (een restant dat verifiëren laat staan). Opzij gezet als " + Path.GetFileName(fullToc) + ".zendetia-oud; het spel neemt nu die uit Data.",
                "Patch\\" + relative + " does not belong to this version of the game (a leftover that verifying leaves in place). Set aside as " + Path.GetFileName(fullToc) + ".zendetia-oud; the game now uses the one in Data."));
            return moves;
        }

        /// <summary>
        /// A file is moved back only when its original name is free and the moved file exists, so
        /// repeated calls do no harm. Each failure is logged and the loop goes on.
        /// </summary>
        private static void PutBack(List<(string Original, string Moved)> moves, Action<string> log)
        {
            foreach (var move in moves)
            {
                try
                {
                    if (!File.Exists(move.Original) && File.Exists(move.Moved))
                        File.Move(move.Moved, move.Original);
                }
                catch (Exception ex)
                {
                    log?.Invoke("Kon " + Path.GetFileName(move.Original) + " niet terugzetten: " + ex.Message);
                }
            }
        }

        private static GameFilesMismatchException GameFilesMismatch(FrostbiteFileSystem fs, string toc, string cas, string bundle, Exception inner)
        {
            // Strips fs.BasePath and any leading separators, and leaves other paths and null
            // unchanged. Example: base C:\Game and p C:\Game\Patch\x.toc gives Patch\x.toc.
            string Rel(string p)
            {
                if (p == null || !p.StartsWith(fs.BasePath, StringComparison.OrdinalIgnoreCase))
                    return p;
                return p.Substring(fs.BasePath.Length).TrimStart('\\', '/');
            }

            return new GameFilesMismatchException(
                "Spelbestanden in " + fs.BasePath + " passen niet bij elkaar: " + Rel(toc) + " wijst naar een plek in " + Rel(cas)
                + " waar geen bundle staat (" + bundle + "; " + inner.GetType().Name + ": " + inner.Message + ").",
                inner, toc);
        }

        /// <summary>
        /// Groups the TOC's bundles by install chunk, CAS number and patch flag, and skips
        /// superseded names, unknown catalogs and missing or empty CAS files. It appends one read
        /// per remaining bundle, ordered by manifest offset.
        /// </summary>
        private static void PlanTocReads(FrostbiteFileSystem fs, MutableSuperBundleToc toc, string tocPath, HashSet<string> superseded,
            List<string> casFiles, Dictionary<string, int> casFileIndices, List<(string Bundle, string Toc, int CasFile, long Offset, int Size)> reads)
        {
            var groups = toc.InlineReadBundles.Values
                .Where(b => superseded == null || !superseded.Contains(b.Bundle.Name))
                .GroupBy(b => (b.InstallChunkPersistentIndex, b.CasFileNumber, b.InPatch))
                .OrderBy(g => g.Key.Item1)
                .ThenBy(g => g.Key.Item2);

            foreach (var group in groups)
            {
                if (!fs.Catalogs.ContainsKey(group.Key.Item1))
                    continue;

                string casPath = fs.GetCasFilePath(group.Key.Item1, group.Key.Item2, group.Key.Item3);
                // casFileIndices also caches -1 for unusable files, so each path is checked on
                // disk once per build.
                if (!casFileIndices.TryGetValue(casPath, out int casIndex))
                {
                    var info = new FileInfo(casPath);
                    casIndex = info.Exists && info.Length > 0L ? casFiles.Count : -1;
                    if (casIndex >= 0)
                        casFiles.Add(casPath);
                    casFileIndices[casPath] = casIndex;
                }
                if (casIndex < 0)
                    continue;

                foreach (var bundle in group.OrderBy(b => b.ManifestOffset))
                {
                    // Each read starts 4 bytes past ManifestOffset and is 4 bytes shorter.
                    // Example: offset 0x100 with size 0x40 becomes a read at 0x104 of 0x3C bytes;
                    // sizes of 4 or less add nothing.
                    if (bundle.ManifestSize > 4u)
                        reads.Add((bundle.Bundle.Name, tocPath, casIndex, bundle.ManifestOffset + 4L, (int)bundle.ManifestSize - 4));
                }
            }
        }

        /// <summary>
        /// The header is read at fixed offsets: a big-endian magic at 0, little-endian counts at 4,
        /// 8, 12 and 16, and at 20 a strings offset relative to the manifest start. Entries follow
        /// the 32-byte header and 20 bytes per SHA.
        /// </summary>
        private static BundleData ParseBundleDataFromSlice(string bundleName, byte[] buf, int offset, int length)
        {
            uint magic = FrostbiteHashes.ReadU32BE(buf, offset);
            if (magic != PecmBundleManifest.PecmMagic)
                throw new InvalidDataException(string.Format("Ongeldige PECM magic in bundle {0}: 0x{1:X8}", bundleName, magic));

            int shaCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 4);
            int ebxCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 8);
            int resCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 12);
            int chunkCount = (int)FrostbiteHashes.ReadU32LE(buf, offset + 16);
            int stringsOffset = (int)FrostbiteHashes.ReadU32LE(buf, offset + 20);

            int entriesStart = offset + 32 + shaCount * 20;
            // Skips 8 bytes per EBX and RES entry and then 28 more per RES entry (4 + 16 + 8).
            // Example: 2 SHAs, 3 EBX and 1 RES give entriesStart = offset + 72 and chunksStart =
            // offset + 72 + 32 + 28 = offset + 132.
            int chunksStart = entriesStart + (ebxCount + resCount) * 8 + resCount * 4 + resCount * 16 + resCount * 8;
            int stringsStart = offset + stringsOffset;

            ulong[] ebxHashes = new ulong[ebxCount];
            for (int i = 0; i < ebxCount; i++)
            {
                // The first 4 bytes of each 8-byte entry are the name's offset into the string
                // table; RES entries follow all EBX entries.
                int nameOffset = (int)FrostbiteHashes.ReadU32LE(buf, entriesStart + i * 8);
                ebxHashes[i] = HashNullTerminatedAsciiAt(buf, stringsStart + nameOffset);
            }

            ulong[] resHashes = new ulong[resCount];
            for (int i = 0; i < resCount; i++)
            {
                int nameOffset = (int)FrostbiteHashes.ReadU32LE(buf, entriesStart + (ebxCount + i) * 8);
                resHashes[i] = HashNullTerminatedAsciiAt(buf, stringsStart + nameOffset);
            }

            Guid[] chunkIds = new Guid[chunkCount];
            byte[] guidBytes = new byte[16];
            for (int i = 0; i < chunkCount; i++)
            {
                // Chunk records are 24 bytes and the GUID is their first 16. The Guid(byte[])
                // constructor reads the first three fields little-endian.
                Buffer.BlockCopy(buf, chunksStart + i * 24, guidBytes, 0, 16);
                chunkIds[i] = new Guid(guidBytes);
            }

            return new BundleData
            {
                Name = bundleName,
                Hash = FrostbiteHashes.BundleHash(bundleName),
                EbxEntryHashes = ebxHashes,
                ResEntryHashes = resHashes,
                ChunkIds = chunkIds
            };
        }

        /// <summary>
        /// Scans to a NUL byte or the buffer's end and lowercases only A–Z. Each byte is widened to
        /// UTF-16LE with a zero high byte before XxHash3_64. Example: "Ab" hashes the bytes 61 00
        /// 62 00.
        /// </summary>
        private static ulong HashNullTerminatedAsciiAt(byte[] buf, int pos)
        {
            int end = pos;
            while (end < buf.Length && buf[end] != 0)
                end++;

            int length = end - pos;
            byte[] utf16 = new byte[length * 2];
            for (int i = 0; i < length; i++)
            {
                byte ch = buf[pos + i];
                if (ch >= (byte)'A' && ch <= (byte)'Z')
                    ch += 32;
                utf16[i * 2] = ch;
            }
            return FrostbiteHashes.XxHash3_64(utf16);
        }

        /// <summary>
        /// Every number is written little-endian despite the writer's name. The flags byte holds
        /// InPatch in bit 0 and IsTarget in bit 1. FileMode.Create truncates any older file, and
        /// the field order must match ReadFromDisk exactly.
        /// </summary>
        private void WriteToDisk(string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (var writer = new BigEndianWriter(stream, false))
            {
                writer.WriteUInt32LE(CacheMagic);
                writer.WriteByte(CacheVersion);
                writer.WriteUInt32LE(BaseVersion);
                writer.WriteUInt32LE(HeadVersion);
                writer.WriteUInt32LE(ExeChangelist);
                writer.WriteInt32LE(SuperBundles.Length);
                foreach (SuperBundleData sb in SuperBundles)
                {
                    writer.WriteNullTerminatedAscii(sb.Name);
                    writer.WriteUInt32LE(sb.Hash);
                    writer.WriteByte((byte)((sb.InPatch ? 1 : 0) | (sb.IsTarget ? 2 : 0)));
                    writer.WriteUInt32LE(sb.InstallChunkPersistentIndex);
                    writer.WriteInt32LE(sb.Chunks.Length);
                    for (int i = 0; i < sb.Chunks.Length; i++)
                        writer.WriteGuidLE(sb.Chunks[i]);

                    writer.WriteInt32LE(sb.CasBundles.Length);
                    foreach (BundleData bundle in sb.CasBundles)
                    {
                        writer.WriteNullTerminatedAscii(bundle.Name);
                        writer.WriteUInt64LE(bundle.Hash);
                        writer.WriteInt32LE(bundle.EbxEntryHashes.Length);
                        for (int i = 0; i < bundle.EbxEntryHashes.Length; i++)
                            writer.WriteUInt64LE(bundle.EbxEntryHashes[i]);
                        writer.WriteInt32LE(bundle.ResEntryHashes.Length);
                        for (int i = 0; i < bundle.ResEntryHashes.Length; i++)
                            writer.WriteUInt64LE(bundle.ResEntryHashes[i]);
                        writer.WriteInt32LE(bundle.ChunkIds.Length);
                        for (int i = 0; i < bundle.ChunkIds.Length; i++)
                            writer.WriteGuidLE(bundle.ChunkIds[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a short file, a wrong magic or a wrong version. A truncated body throws
        /// instead, which LoadOrCreate swallows.
        /// </summary>
        private static ModdingCache ReadFromDisk(string path)
        {
            byte[] buf = File.ReadAllBytes(path);
            int pos = 0;

            uint ReadU32()
            {
                uint value = (uint)(buf[pos] | buf[pos + 1] << 8 | buf[pos + 2] << 16 | buf[pos + 3] << 24);
                pos += 4;
                return value;
            }

            int ReadI32()
            {
                return (int)ReadU32();
            }

            ulong ReadU64()
            {
                ulong low = ReadU32();
                ulong high = ReadU32();
                return high << 32 | low;
            }

            byte ReadU8()
            {
                return buf[pos++];
            }

            // Consumes the terminator when there is one, so the next field starts right after it.
            string ReadCStr()
            {
                int start = pos;
                while (pos < buf.Length && buf[pos] != 0)
                    pos++;
                string value = Encoding.ASCII.GetString(buf, start, pos - start);
                if (pos < buf.Length)
                    pos++;
                return value;
            }

            // Reads the first three fields little-endian and the last eight bytes in order, the
            // same layout as Guid.ToByteArray.
            Guid ReadGuid()
            {
                int a = buf[pos] | buf[pos + 1] << 8 | buf[pos + 2] << 16 | buf[pos + 3] << 24;
                short b = (short)(buf[pos + 4] | buf[pos + 5] << 8);
                short c = (short)(buf[pos + 6] | buf[pos + 7] << 8);
                var value = new Guid(a, b, c, buf[pos + 8], buf[pos + 9], buf[pos + 10], buf[pos + 11],
                                     buf[pos + 12], buf[pos + 13], buf[pos + 14], buf[pos + 15]);
                pos += 16;
                return value;
            }

            // 21 bytes is the fixed header: 4 magic, 1 version, 12 for the three version numbers
            // and 4 for the count.
            if (buf.Length < 21 || ReadU32() != CacheMagic)
                return null;
            if (ReadU8() != CacheVersion)
                return null;

            var cache = new ModdingCache
            {
                BaseVersion = ReadU32(),
                HeadVersion = ReadU32(),
                ExeChangelist = ReadU32()
            };

            int superBundleCount = ReadI32();
            cache.SuperBundles = new SuperBundleData[superBundleCount];
            for (int s = 0; s < superBundleCount; s++)
            {
                string name = ReadCStr();
                uint hash = ReadU32();
                byte flags = ReadU8();
                uint installChunk = ReadU32();

                int chunkCount = ReadI32();
                Guid[] chunks = new Guid[chunkCount];
                for (int i = 0; i < chunkCount; i++)
                    chunks[i] = ReadGuid();

                int bundleCount = ReadI32();
                BundleData[] bundles = new BundleData[bundleCount];
                for (int b = 0; b < bundleCount; b++)
                {
                    string bundleName = ReadCStr();
                    ulong bundleHash = ReadU64();

                    int ebxCount = ReadI32();
                    ulong[] ebxHashes = new ulong[ebxCount];
                    if (ebxCount > 0)
                    {
                        // Copies raw bytes into the ulong array; on a little-endian machine this
                        // yields the values written by WriteUInt64LE. BlockCopy throws
                        // ArgumentException when the file is too short.
                        Buffer.BlockCopy(buf, pos, ebxHashes, 0, ebxCount * 8);
                        pos += ebxCount * 8;
                    }

                    int resCount = ReadI32();
                    ulong[] resHashes = new ulong[resCount];
                    if (resCount > 0)
                    {
                        Buffer.BlockCopy(buf, pos, resHashes, 0, resCount * 8);
                        pos += resCount * 8;
                    }

                    int bundleChunkCount = ReadI32();
                    Guid[] chunkIds = new Guid[bundleChunkCount];
                    for (int i = 0; i < bundleChunkCount; i++)
                        chunkIds[i] = ReadGuid();

                    bundles[b] = new BundleData
                    {
                        Name = bundleName,
                        Hash = bundleHash,
                        EbxEntryHashes = ebxHashes,
                        ResEntryHashes = resHashes,
                        ChunkIds = chunkIds
                    };
                }

                cache.SuperBundles[s] = new SuperBundleData
                {
                    Name = name,
                    Hash = hash,
                    InPatch = (flags & 1) != 0,
                    IsTarget = (flags & 2) != 0,
                    InstallChunkPersistentIndex = installChunk,
                    Chunks = chunks,
                    CasBundles = bundles
                };
            }
            return cache;
        }

        /// <summary>
        /// FileStream.Read may return fewer bytes than asked, so it loops; a return of 0 means the
        /// file ended before count bytes were read.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = s.Read(buf, offset + total, count - total);
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
        }
    }
}
