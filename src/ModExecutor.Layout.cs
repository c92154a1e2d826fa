/*
 * The layout side of the mod build: the mod data folder, the new CAS files that one catalog group
 * writes its payloads and rebuilt manifests into, and the layout.toc files that list them.
 * PrepareModDataDirectory clears the previous build's output. A catalog group places payloads
 * with EncodeCasLocation and reserves manifest slots with AllocateInCallerCas, both in the
 * catalog's open layered CAS file (OpenCallerCas); each new CAS file becomes a LayeredChunkEntry
 * that WriteModLayoutToc adds to the layout. Unchanged super bundle TOCs are hard-linked (or, where
 * a link fails, copied) into the mod folder. GetChunkRangeForBundle turns a chunk's logical range
 * for one bundle into the stored bytes that cover it, and ApplyShaderDatabasePatchToBundle copies
 * rows of the FC27 shader databases under the keys that mods register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// One CAS file that the build adds to an install chunk (catalog): written under
        /// Patch\Win32\&lt;catalog&gt;\cas_NN.cas of the mod data folder, numbered from the first
        /// number the game does not use. Size is the file's length once it is closed.
        /// </summary>
        internal sealed class LayeredChunkEntry
        {
            public uint InstallChunkIdx;
            public string CatalogName;
            public byte CasFileNumber;
            public bool InPatch;
            public long Size;
        }

        /// <summary>
        /// A stretch of the catalog's layered CAS file reserved by AllocateInCallerCas. Position is
        /// where the next write lands; CasFileNumber is the file the stretch lies in, which is the
        /// number a bundle record pointing at it must carry.
        /// </summary>
        internal sealed class CasSlot
        {
            private readonly BigEndianWriter writer;
            public readonly byte CasFileNumber;

            internal CasSlot(BigEndianWriter writer, byte casFileNumber)
            {
                this.writer = writer;
                CasFileNumber = casFileNumber;
            }

            public long Position => writer.Position;
            public void WriteInt32BE(int v) => writer.WriteInt32BE(v);
            public void WriteBytes(byte[] b) => writer.WriteBytes(b);
        }

        /// <summary>
        /// A new CAS file is started once the current one would grow past this size; a single
        /// payload larger than it still goes whole into a file of its own. Offsets in the TOC are
        /// 32-bit, so every file stays well below 4 GiB.
        /// </summary>
        private const long MaxLayeredCasFileSize = 0x40000000;

        /// <summary>
        /// The layered CAS of the catalog group being processed on this thread, set by
        /// OpenCallerCas; EncodeCasLocation and AllocateInCallerCas write into it.
        /// </summary>
        [ThreadStatic]
        private static CallerCas callerCas;

        /// <summary>
        /// The new CAS files of one catalog group and what places payloads in them. Files are opened
        /// lazily, so a group that writes nothing leaves no file. Each SHA-1 is written once: a
        /// later payload with the same SHA-1 gets the first location back.
        /// </summary>
        private sealed class CallerCas : IDisposable
        {
            private readonly uint catalogIdx;
            private readonly string catalogName;
            private readonly string casDir;
            private int nextCasNum;
            private readonly FileStream[] sourceStreams;
            private readonly Dictionary<byte[], byte[]> generatedPayloads;
            private readonly List<LayeredChunkEntry> layered;
            private readonly Dictionary<byte[], (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)> written;
            private readonly CallerCas outer;
            private FileStream stream;
            private BigEndianWriter writer;
            private LayeredChunkEntry current;

            internal CallerCas(uint catalogIdx, string catalogName, string casDir, int nextCasNum,
                FileStream[] sourceStreams, Dictionary<byte[], byte[]> generatedPayloads, List<LayeredChunkEntry> layered,
                Dictionary<byte[], (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)> written, CallerCas outer)
            {
                this.catalogIdx = catalogIdx;
                this.catalogName = catalogName;
                this.casDir = casDir;
                this.nextCasNum = nextCasNum;
                this.sourceStreams = sourceStreams;
                this.generatedPayloads = generatedPayloads;
                this.layered = layered;
                this.written = written;
                this.outer = outer;
            }

            /// <summary>
            /// Reserves size bytes at the end of the current file, first starting the next file
            /// when the current one would pass MaxLayeredCasFileSize.
            /// </summary>
            internal CasSlot Reserve(long size)
            {
                if (writer == null || (writer.Position > 0 && writer.Position + size > MaxLayeredCasFileSize))
                    StartNextFile();
                if (writer.Position + size > uint.MaxValue)
                    throw new InvalidOperationException($"Payload of {size} bytes does not fit CAS file {current.CasFileNumber} of catalog '{catalogName}'");
                return new CasSlot(writer, current.CasFileNumber);
            }

            /// <summary>
            /// Writes the payload of common (the mod file's bytes, or generatedPayloads by SHA-1
            /// when FileOffset is -1) unless a payload with the same SHA-1 is already written, and
            /// returns its location: this catalog, the patch side, the file and the offset.
            /// </summary>
            internal (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset) Place(CommonAssetIndex common)
            {
                if (common.Sha1 == null)
                    throw new InvalidOperationException($"EncodeCasLocation called with null Sha1 (FileOffset={common.FileOffset})");
                if (written.TryGetValue(common.Sha1, out var location))
                    return location;

                byte[] payload = StoredPayload(common, sourceStreams, generatedPayloads);
                var slot = Reserve(payload.Length);
                // The position is taken before the write, so it is the payload's first byte.
                uint offset = (uint)slot.Position;
                slot.WriteBytes(payload);
                location = (catalogIdx, slot.CasFileNumber, true, offset);
                written[common.Sha1] = location;
                return location;
            }

            private void StartNextFile()
            {
                CloseFile();
                // Numbers are a byte in the TOC, so cas_255 is the last file a catalog can have.
                if (nextCasNum > byte.MaxValue)
                    throw new InvalidOperationException($"No CAS file number left in catalog '{catalogName}'");
                byte casNum = (byte)nextCasNum++;
                Directory.CreateDirectory(casDir);
                // The same name GetCasFilePath gives, e.g. cas_07.cas.
                string path = Path.Combine(casDir, $"cas_{casNum:D2}.cas");
                if (File.Exists(path)) File.Delete(path);
                stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536);
                writer = new BigEndianWriter(stream, true);
                current = new LayeredChunkEntry { InstallChunkIdx = catalogIdx, CatalogName = catalogName, CasFileNumber = casNum, InPatch = true };
                layered.Add(current);
            }

            private void CloseFile()
            {
                if (stream == null) return;
                current.Size = stream.Length;
                writer.Dispose();
                stream.Dispose();
                writer = null;
                stream = null;
            }

            /// <summary>Closes the open file and hands the thread back to the group around this one, if any.</summary>
            public void Dispose()
            {
                CloseFile();
                if (callerCas == this)
                    callerCas = outer;
            }
        }

        /// <summary>
        /// Opens the layered CAS of one catalog group for this thread: new files go to newCasDir,
        /// numbered from nextCasNum, and are recorded in newLayeredCasFiles. writtenLocations is the
        /// group's SHA-1 dedup map. Disposing the result closes the file.
        /// </summary>
        private static IDisposable OpenCallerCas(uint catalogIdx, string catalogName, string newCasDir, int nextCasNum,
            FileStream[] sourceStreams, Dictionary<byte[], byte[]> generatedPayloads, List<LayeredChunkEntry> newLayeredCasFiles,
            Dictionary<byte[], (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)> writtenLocations)
        {
            return callerCas = new CallerCas(catalogIdx, catalogName, newCasDir, nextCasNum, sourceStreams, generatedPayloads,
                newLayeredCasFiles, writtenLocations, callerCas);
        }

        /// <summary>
        /// The location a TOC or bundle entry takes for the payload of common: the payload is
        /// placed in the catalog's layered CAS (once per SHA-1) and its install chunk, patch flag,
        /// CAS number and offset come back. MutableSuperBundleToc writes them as the 8-byte file
        /// id (WriteCasFileId) plus offset.
        /// </summary>
        private static (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset) EncodeCasLocation(CommonAssetIndex common)
        {
            if (callerCas == null)
                throw new InvalidOperationException("EncodeCasLocation needs the catalog's layered CAS (OpenCallerCas)");
            return callerCas.Place(common);
        }

        /// <summary>
        /// Reserves size bytes in the catalog's layered CAS, for a manifest and its 4-byte length
        /// prefix. The slot's CasFileNumber is the file it lies in.
        /// </summary>
        private static CasSlot AllocateInCallerCas(int size)
        {
            if (callerCas == null)
                throw new InvalidOperationException("AllocateInCallerCas needs the catalog's layered CAS (OpenCallerCas)");
            return callerCas.Reserve(size);
        }

        /// <summary>
        /// The stored (compressed) bytes of common: a payload the build made itself (FileOffset -1,
        /// filed in generatedPayloads by SHA-1), else the mod file's bytes.
        /// </summary>
        private static byte[] StoredPayload(CommonAssetIndex common, FileStream[] sourceStreams, Dictionary<byte[], byte[]> generatedPayloads)
        {
            if (common.FileOffset != -1)
                return ReadModPayload(sourceStreams, common);
            if (common.Sha1 == null || !generatedPayloads.TryGetValue(common.Sha1, out var payload))
                throw new InvalidOperationException($"Generated payload not found for Sha1={(common.Sha1 == null ? "null" : BitConverter.ToString(common.Sha1))}");
            return payload;
        }

        /// <summary>
        /// The stored bytes of a chunk that one bundle references. A chunk with a BundleRanges row
        /// for bundleHash (Item2 logical offset, Item3 logical size, 0 meaning to the end) gets the
        /// compressed blocks covering that range; any other chunk gets its whole payload. Ranges
        /// are cached by SHA-1 and range, since the payload has to be read to find them.
        /// </summary>
        private static void GetChunkRangeForBundle(
            ModChunkEntry chunk, ulong bundleHash, FileStream[] sourceStreams, Dictionary<byte[], byte[]> generatedPayloads,
            Dictionary<(byte[] Sha1, uint BundleOffset, uint BundleSize), (uint Offset, uint Size)> chunkRangeCache,
            out uint offset, out uint size)
        {
            int row = chunk.BundleRanges == null ? -1 : Array.FindIndex(chunk.BundleRanges, r => r.Item1 == bundleHash);
            if (row < 0)
            {
                offset = 0;
                size = (uint)chunk.Common.Length;
                return;
            }
            var range = chunk.BundleRanges[row];
            var key = (chunk.Common.Sha1, range.Item2, range.Item3);
            if (chunkRangeCache.TryGetValue(key, out var cached))
            {
                offset = cached.Offset;
                size = cached.Size;
                return;
            }

            byte[] payload = StoredPayload(chunk.Common, sourceStreams, generatedPayloads);

            // Block headers as FrostbiteStreamSize reads them: the low 24 bits of the first word
            // are the block's output size, the low 20 bits of the second the bytes after the
            // header. The span starts at the header of the block holding the first wanted byte and
            // ends after the block holding the last one.
            long wantStart = range.Item2;
            long wantEnd = range.Item3 == 0 ? long.MaxValue : (long)range.Item2 + range.Item3;
            int pos = 0, start = -1, end = -1;
            long logical = 0;
            while (pos + 8 <= payload.Length)
            {
                uint w1 = FrostbiteHashes.ReadU32BE(payload, pos), w2 = FrostbiteHashes.ReadU32BE(payload, pos + 4);
                int osz = (int)(w1 & 0xFFFFFFu), scid = (int)(w2 >> 24 & 0xFFu), sz = (int)(w2 & 0xFFFFFu);
                if (scid == 0 && sz == 0 && osz == 0x40000) sz = 0x40000;
                long blockEnd = logical + osz;
                int next = pos + 8 + sz;
                if (start < 0 && wantStart < blockEnd) start = pos;
                if (start >= 0)
                {
                    end = Math.Min(next, payload.Length);
                    if (blockEnd >= wantEnd) break;
                }
                logical = blockEnd;
                pos = next;
            }
            if (start < 0)
                throw new InvalidDataException($"Range {range.Item2}+{range.Item3} of bundle {bundleHash:X16} lies past the data of chunk {chunk.Id}");

            offset = (uint)start;
            size = (uint)(end - start);
            chunkRangeCache[key] = (offset, size);
        }

        /// <summary>
        /// Puts an unchanged super bundle TOC of the game into the mod data folder at the same
        /// place (Data or Patch, then Win32 and the name), as a hard link, or as a copy where no
        /// link can be made. The cache has a row for both sides of every super bundle, so a side
        /// without a TOC (most super bundles have no Patch one) links nothing.
        /// </summary>
        private static void LinkUnmodifiedToc(FrostbiteFileSystem fs, string modDataDir, string sbName, bool inPatch)
        {
            string source = fs.GetTocPath(sbName, inPatch);
            if (!File.Exists(source))
                return;
            string target = Path.Combine(modDataDir, inPatch ? "Patch" : "Data", "Win32", sbName.Replace('/', Path.DirectorySeparatorChar) + ".toc");
            LinkOrCopy(source, target);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateHardLinkW")]
        private static extern bool CreateHardLinkW(string newFileName, string existingFileName, IntPtr securityAttributes);

        [DllImport("libc", SetLastError = true, EntryPoint = "link")]
        private static extern int LibcLink(string oldPath, string newPath);

        /// <summary>
        /// Makes target a hard link of source, replacing any file at target (never writing into
        /// it, since that file may itself be a link to a game file). Another volume, or a file
        /// system without links, gets a copy.
        /// </summary>
        private static void LinkOrCopy(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target)) File.Delete(target);
            bool linked;
            try
            {
                linked = OperatingSystem.IsWindows() ? CreateHardLinkW(target, source, IntPtr.Zero) : LibcLink(source, target) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                linked = false;
            }
            if (!linked)
                File.Copy(source, target, false);
        }

        /// <summary>
        /// Readies the mod data folder for a new build: the previous build's Data and Patch trees
        /// and its Mods.json go (Mods.json first, so a build that fails from here on never looks
        /// built), and an empty Data folder is made for locale.ini. The swap's own files
        /// (_original, active.json) stay. While mods are swapped into the game, its files are not
        /// the game's own, so no build starts.
        /// </summary>
        private static void PrepareModDataDirectory(string gameDir, string modDataDir, Action<string> log)
        {
            if (string.Equals(Path.GetFullPath(gameDir).TrimEnd('\\', '/'), Path.GetFullPath(modDataDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The mod data folder cannot be the game folder", nameof(modDataDir));
            if (ModSwap.IsIn(gameDir))
                throw new InvalidOperationException(T.S(
                    "De mods staan nog in de spelmap; haal ze er eerst uit voor een nieuwe bouw.",
                    "The mods are still in the game folder; take them out before a new build."));

            Directory.CreateDirectory(modDataDir);
            string modsJson = Path.Combine(modDataDir, "Mods.json");
            bool hadBuild = File.Exists(modsJson);
            if (hadBuild) File.Delete(modsJson);
            foreach (string side in new[] { "Data", "Patch" })
            {
                // Deleting a hard link leaves the game's own file as it is.
                string dir = Path.Combine(modDataDir, side);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(Path.Combine(modDataDir, "Data"));
            if (hadBuild)
                log?.Invoke(T.S("De vorige bouw is uit de modmap verwijderd.", "The previous build was removed from the mod folder."));
        }

        /// <summary>
        /// Writes the game's layout.toc at sourceLayoutToc to targetLayoutToc with its signature
        /// header cleared (DbObject.WriteToBytes) and the new CAS files added to their install
        /// chunks. A CAS file is listed where the install chunk (by persistentIndex) already has a
        /// "files" list with an entry of the same side (Data or Patch) to follow: the new entry
        /// takes the next free id and that entry's path with the file name cas_NN.cas. The Data
        /// layout (isPatch false) lists only Data-side files.
        /// </summary>
        private static void WriteModLayoutToc(string sourceLayoutToc, string targetLayoutToc, bool isPatch, List<LayeredChunkEntry> layeredChunks)
        {
            DbObject layout = DbObject.ReadFromFile(sourceLayoutToc, out byte[] header)
                ?? throw new InvalidDataException($"Layout '{sourceLayoutToc}' could not be read");
            DbObject installChunks = layout.GetValue<DbObject>("installManifest", null)?.GetValue<DbObject>("installChunks", null);
            if (installChunks != null && installChunks.IsList)
            {
                var chunkObjects = installChunks.Items.OfType<DbObject>().Where(c => c.IsObject).ToList();
                // Ids of the file lists are numbered across all install chunks.
                int nextId = chunkObjects
                    .Select(c => c.GetValue<DbObject>("files", null))
                    .Where(f => f != null && f.IsList)
                    .SelectMany(f => f.Items.OfType<DbObject>())
                    .Select(f => f.GetValue<int>("id", -1))
                    .DefaultIfEmpty(-1).Max() + 1;

                foreach (var entry in layeredChunks)
                {
                    if (entry.InPatch && !isPatch) continue;
                    var installChunk = chunkObjects.FirstOrDefault(c => (uint)c.GetValue<int>("persistentIndex", 0) == entry.InstallChunkIdx);
                    DbObject files = installChunk?.GetValue<DbObject>("files", null);
                    if (files == null || !files.IsList) continue;

                    // A listed file of the same side, e.g. ".../Patch/Win32/<catalog>/cas_03.cas"
                    // for a patch-side entry.
                    string sideSegment = entry.InPatch ? "/patch/" : "/data/";
                    var pattern = files.Items.OfType<DbObject>()
                        .Select(f => f.GetValue<string>("path", null))
                        .LastOrDefault(p => p != null && p.EndsWith(".cas", StringComparison.OrdinalIgnoreCase)
                            && p.Replace('\\', '/').IndexOf(sideSegment, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (pattern == null) continue;

                    int slash = pattern.Replace('\\', '/').LastIndexOf('/');
                    string path = pattern.Substring(0, slash + 1) + $"cas_{entry.CasFileNumber:D2}.cas";
                    if (files.Items.OfType<DbObject>().Any(f => string.Equals(f.GetValue<string>("path", null), path, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var file = DbObject.CreateObject();
                    file.AddValue("id", nextId++);
                    file.AddValue("path", path);
                    files.Add(file);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetLayoutToc));
            if (File.Exists(targetLayoutToc)) File.Delete(targetLayoutToc);
            File.WriteAllBytes(targetLayoutToc, layout.WriteToBytes(header));
        }

        /// <summary>
        /// Copies rows of an FC27 shader database (manifest.ResEntries[resIndex], whose TOC entry
        /// is entries[ebxCount + resIndex]) under the new keys that mods register: each
        /// registration names a source key (RidFilter[SourceKeyIndex]) and its new key; it applies
        /// when the database holds the source key and lacks the new one, a later registration of
        /// the same new key winning. The database's streamable texture set lookup table in the same
        /// bundle gets the same copies. Rebuilt payloads are filed in generatedPayloads by SHA-1 and
        /// placed through encodeLocation. Returns whether the manifest changed.
        /// </summary>
        private static bool ApplyShaderDatabasePatchToBundle(
            FrostbiteFileSystem fs,
            PecmBundleManifest manifest,
            List<MutableSuperBundleToc.InlineReadBundleEntry> entries,
            int ebxCount,
            int resIndex,
            List<(ulong[] RidFilter, ShaderRegistration[] Regs)> shaderRegistrations,
            Dictionary<byte[], byte[]> generatedPayloads,
            Func<CommonAssetIndex, (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)> encodeLocation)
        {
            var database = manifest.ResEntries[resIndex];
            // The meta holds the database's offset, size and row table length (12 bytes read).
            if (database.ResMeta == null || database.ResMeta.Length < 12)
                return false;
            var dbEntry = entries[ebxCount + resIndex];
            byte[] data = ReadAndDecompressFromCas(
                fs.GetCasFilePath(dbEntry.InstallChunkPersistentIndex, dbEntry.CasFileNumber, dbEntry.InPatch),
                dbEntry.Offset, (int)dbEntry.Size, (int)database.OriginalSize);
            ulong[] keys = ShaderDatabasePatcher.ReadDatabaseKeys(data, database.ResMeta, out int[] rowOffsets);
            var copies = ShaderKeyCopies(keys, shaderRegistrations);
            if (copies.Count == 0)
                return false;

            byte[] newData = ShaderDatabasePatcher.WriteDatabaseWithCopies(data, database.ResMeta, keys, rowOffsets, copies, out byte[] newMeta);
            var dbCommon = StoreGeneratedPayload(newData, generatedPayloads);
            PointEntryAt(dbEntry, dbCommon, encodeLocation);
            database.Sha1 = dbCommon.Sha1;
            database.OriginalSize = dbCommon.OriginalSize;
            database.ResMeta = newMeta;

            // For example, "a_db" gives "a_streamabletexturesetlookuptable" (as the build drops
            // mods' own copies of that table).
            string lookupName = database.Name.EndsWith("_db", StringComparison.OrdinalIgnoreCase)
                ? database.Name.Substring(0, database.Name.Length - "_db".Length) + "_streamabletexturesetlookuptable"
                : null;
            int lookupIndex = lookupName == null ? -1 : manifest.ResEntries.FindIndex(r => string.Equals(r.Name, lookupName, StringComparison.OrdinalIgnoreCase));
            if (lookupIndex >= 0)
            {
                var lookup = manifest.ResEntries[lookupIndex];
                var lookupEntry = entries[ebxCount + lookupIndex];
                byte[] lookupData = ReadAndDecompressFromCas(
                    fs.GetCasFilePath(lookupEntry.InstallChunkPersistentIndex, lookupEntry.CasFileNumber, lookupEntry.InPatch),
                    lookupEntry.Offset, (int)lookupEntry.Size, (int)lookup.OriginalSize);
                ulong[] lookupKeys = ShaderDatabasePatcher.ReadLookupKeys(lookupData);
                var lookupCopies = ShaderKeyCopies(lookupKeys, shaderRegistrations);
                if (lookupCopies.Count > 0)
                {
                    var lookupCommon = StoreGeneratedPayload(ShaderDatabasePatcher.WriteLookupWithCopies(lookupData, lookupKeys, lookupCopies), generatedPayloads);
                    PointEntryAt(lookupEntry, lookupCommon, encodeLocation);
                    lookup.Sha1 = lookupCommon.Sha1;
                    lookup.OriginalSize = lookupCommon.OriginalSize;
                }
            }
            return true;
        }

        /// <summary>
        /// The copies that the registrations ask of a table with these keys: (new key, row of the
        /// source key), sorted by new key, as WriteDatabaseWithCopies and WriteLookupWithCopies
        /// need them.
        /// </summary>
        private static List<(ulong Hash, int SourceIndex)> ShaderKeyCopies(ulong[] keys, List<(ulong[] RidFilter, ShaderRegistration[] Regs)> shaderRegistrations)
        {
            var rowOfKey = new Dictionary<ulong, int>(keys.Length);
            for (int i = 0; i < keys.Length; i++)
                rowOfKey.TryAdd(keys[i], i);
            var copies = new SortedDictionary<ulong, int>();
            foreach (var (sourceKeys, regs) in shaderRegistrations)
            {
                foreach (var reg in regs)
                {
                    if (reg.SourceKeyIndex < 0 || reg.SourceKeyIndex >= sourceKeys.Length)
                        continue;
                    if (!rowOfKey.TryGetValue(sourceKeys[reg.SourceKeyIndex], out int row) || rowOfKey.ContainsKey(reg.NewKey))
                        continue;
                    copies[reg.NewKey] = row;
                }
            }
            return copies.Select(c => (c.Key, c.Value)).ToList();
        }

        /// <summary>Compresses a rebuilt payload and files it in generatedPayloads under its SHA-1 (FileOffset -1).</summary>
        private static CommonAssetIndex StoreGeneratedPayload(byte[] raw, Dictionary<byte[], byte[]> generatedPayloads)
        {
            byte[] compressed = OodleCompression.CompressFrostbiteStream(raw);
            byte[] sha1 = FrostbiteHashes.Sha1(compressed);
            generatedPayloads[sha1] = compressed;
            return new CommonAssetIndex
            {
                FileOffset = -1,
                Length = compressed.Length,
                OriginalSize = (uint)raw.Length,
                Sha1 = sha1,
                AddBundleNameHashes64 = Array.Empty<ulong>()
            };
        }

        private static void PointEntryAt(MutableSuperBundleToc.InlineReadBundleEntry entry, CommonAssetIndex common,
            Func<CommonAssetIndex, (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)> encodeLocation)
        {
            var loc = encodeLocation(common);
            entry.InstallChunkPersistentIndex = loc.InstallChunkIdx;
            entry.CasFileNumber = loc.CasFileNumber;
            entry.InPatch = loc.InPatch;
            entry.Offset = loc.Offset;
            entry.Size = (uint)common.Length;
        }
    }
}
