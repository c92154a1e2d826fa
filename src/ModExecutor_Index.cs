/*
 * Rewrites the table-of-contents files of one catalog's super bundles so that they load mod
 * content. Each super bundle is first classified by whether it is a target for added bundles or
 * chunks, owns a modified chunk, or holds an InlineRead bundle whose hash or EBX, resource or
 * chunk ids are modified. Super bundles with no work have their original TOC linked into the mod
 * folder. The rest are loaded, from the shared TOC cache when present, and then have chunk records
 * repointed, new chunks appended, bundle entries and manifests updated, and new bundles created.
 * Manifests that change are written with a 4-byte big-endian length prefix into slots from
 * AllocateInCallerCas. Payloads built on the fly, such as patched collector EBX and rebuilt bundle
 * reference tables, are filed in generatedPayloads by SHA-1, and their mod entries are marked with
 * FileOffset -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using BadMod;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Handles every super bundle of one catalog in a single pass and ends each one either by
        /// writing a rebuilt TOC or by linking the unchanged one. Throws StaleIndexException when
        /// the cached super-bundle data names a chunk or bundle that the TOC on disk lacks. It
        /// reads the mod lookup tables. It writes generatedPayloads, cachedTocs' TOC objects and
        /// the Common, ResMeta, ResType and ResRid values of modified entries as payloads are
        /// regenerated.
        /// </summary>
        private static void ProcessCatalogGroup(
            FrostbiteFileSystem fs,
            uint catalogIdx,
            string catalogName,
            List<ModdingCache.SuperBundleData> superBundles,
            FileStream[] sourceStreams,
            Dictionary<uint, Dictionary<ulong, string>> addedBundles,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<ulong, ModEbxEntry> modifiedEbx,
            Dictionary<ulong, ModResEntry> modifiedRes,
            Dictionary<Guid, ModChunkEntry> modifiedChunks,
            Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb,
            Dictionary<string, Dictionary<string, BrtAddition>> modifiedBrts,
            List<(ulong[] RidFilter, ShaderRegistration[] Regs)> shaderRegistrations,
            Dictionary<string, (Guid TocCollectorRef, uint TocLength, uint BundledManifestSize)> manifestSizesByCollectorEbx,
            Dictionary<byte[], byte[]> generatedPayloads,
            Dictionary<(uint Hash, bool InPatch), MutableSuperBundleToc> cachedTocs,
            string modDataDir,
            List<LayeredChunkEntry> newLayeredCasFiles)
        {
            // Pre-classify each super-bundle's work so unmodified ones can be skipped without touching the TOC.
            var workPlan = new List<(ModdingCache.SuperBundleData Sb, List<Guid> ModifiedChunkIds, List<int> TouchedBundleIndices, bool HasAddedContent)>();
            foreach (var sb in superBundles)
            {
                // Added bundles and added TOC chunks count only for target super bundles. A
                // non-target whose hash appears in either map gets no added content here or in
                // steps 2.5 and 4.
                bool hasAdded = (sb.IsTarget && addedBundles.ContainsKey(sb.Hash)) || (sb.IsTarget && addedTocChunksBySb.ContainsKey(sb.Hash));

                // These are the chunk ids of this super bundle that the mod replaces, in the order
                // of sb.Chunks. Each is repointed in the TOC's chunk table in step 2.
                var modChunkIds = new List<Guid>();
                foreach (var g in sb.Chunks)
                    if (modifiedChunks.ContainsKey(g))
                        modChunkIds.Add(g);

                // Indices into sb.CasBundles are kept rather than the bundles themselves. A bundle
                // counts as touched when its hash is in modifiedBundles, meaning it receives added
                // assets, or when any of its EBX, resource or chunk ids is modified. Each scan
                // stops at its first hit, and later scans run only while nothing has matched yet.
                var touchedBundleIdx = new List<int>();
                for (int i = 0; i < sb.CasBundles.Length; i++)
                {
                    var b = sb.CasBundles[i];
                    bool touched = modifiedBundles.ContainsKey(b.Hash);
                    if (!touched)
                        for (int j = 0; j < b.EbxEntryHashes.Length; j++)
                            if (modifiedEbx.ContainsKey(b.EbxEntryHashes[j])) { touched = true; break; }
                    if (!touched)
                        for (int j = 0; j < b.ResEntryHashes.Length; j++)
                            if (modifiedRes.ContainsKey(b.ResEntryHashes[j])) { touched = true; break; }
                    if (!touched)
                        for (int j = 0; j < b.ChunkIds.Length; j++)
                            if (modifiedChunks.ContainsKey(b.ChunkIds[j])) { touched = true; break; }
                    if (touched) touchedBundleIdx.Add(i);
                }

                workPlan.Add((sb, modChunkIds, touchedBundleIdx, hasAdded));
            }

            // Fast skip: no SB in this catalog touches any of our mods → link every TOC unmodified.
            if (!workPlan.Any(x => x.HasAddedContent || x.ModifiedChunkIds.Count > 0 || x.TouchedBundleIndices.Count > 0))
            {
                foreach (var sb in superBundles)
                {
                    // No TOC is opened or parsed on this path, so a catalog untouched by the mod
                    // costs only one link per super bundle.
                    LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                }
                return;
            }

            // Starting CAS number for new files in this catalog group.
            int nextCasNum = GetNextCasFileNumber(fs.BasePath, catalogName);

            string newCasDir = Path.Combine(modDataDir, "Patch", "Win32", catalogName.Replace('/', Path.DirectorySeparatorChar));
            int currentCasNum = 0;
            FileStream casStream = null;
            BinaryWriter casWriter = null;

            // Dedup: content-hash → (installChunkPersistentIndex, casFileNumber, inPatch, offset).
            var writtenLocations = new Dictionary<byte[], (uint InstallChunkIdx, byte CasFileNumber, bool InPatch, uint Offset)>(ByteArrayHashComparer.Instance);
            var chunkRangeCache = new Dictionary<(byte[] Sha1, uint BundleOffset, uint BundleSize), (uint Offset, uint Size)>();
            using var layeredCas = OpenCallerCas(catalogIdx, catalogName, newCasDir, nextCasNum, sourceStreams, generatedPayloads, newLayeredCasFiles, writtenLocations);

            try
            {
                // Super bundles are handled in the order of superBundles. Each iteration ends in
                // exactly one way: linking the original TOC or writing a rebuilt one under
                // modDataDir.
                foreach (var wp in workPlan)
                {
                    var sb = wp.Sb;
                    if (!wp.HasAddedContent && wp.ModifiedChunkIds.Count == 0 && wp.TouchedBundleIndices.Count == 0)
                    {
                        // Link the unmodified TOC into the mod dir.
                        LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                        continue;
                    }

                    // 1. Open the .toc.
                    string tocPath = fs.GetTocPath(sb.Name, sb.InPatch);
                    MutableSuperBundleToc toc;
                    // A TOC already parsed into cachedTocs for this hash and patch/data side is
                    // reused instead of being read again from tocPath.
                    if (!cachedTocs.TryGetValue((sb.Hash, sb.InPatch), out toc))
                        toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);

                    // Every step that changes the TOC or a manifest sets this. If it stays false,
                    // the super bundle is linked unchanged at the end even though the work plan
                    // selected it.
                    bool hasWork = false;

                    // 2. Patch Chunks.
                    foreach (var g in wp.ModifiedChunkIds)
                    {
                        var mod = modifiedChunks[g];
                        // The cached index said this super bundle owns the chunk, so its absence
                        // from the parsed TOC means that index no longer matches the files on
                        // disk.
                        if (!toc.Chunks.TryGetValue(g, out var tocChunk))
                            throw new ModdingCache.StaleIndexException($"Chunk {g} not in TOC '{tocPath}'");

                        // The chunk record is moved wholesale to the location EncodeCasLocation
                        // derives from the mod entry. Its size becomes the stored length
                        // mod.Common.Length, not OriginalSize.
                        var loc = EncodeCasLocation(mod.Common);
                        tocChunk.InstallChunkPersistentIndex = loc.InstallChunkIdx;
                        tocChunk.CasFileNumber = loc.CasFileNumber;
                        tocChunk.InPatch = loc.InPatch;
                        tocChunk.Offset = loc.Offset;
                        tocChunk.Size = (uint)mod.Common.Length;
                        hasWork = true;
                    }

                    // 2.5. Append new mod-only chunks to the TOC.
                    if (sb.IsTarget && addedTocChunksBySb.TryGetValue(sb.Hash, out var addedTocMap))
                    {
                        // Added chunks are keyed by GUID. An id already present in the TOC
                        // therefore has its record replaced instead of gaining a second one.
                        foreach (var kvp in addedTocMap)
                        {
                            var mod = kvp.Value;
                            var loc = EncodeCasLocation(mod.Common);
                            // New records use fixed load-plan flags and point at the encoded
                            // location of the mod payload, sized by its stored length.
                            toc.Chunks[kvp.Key] = new MutableSuperBundleToc.Chunk
                            {
                                Guid = kvp.Key,
                                LoadPlanFlags = 128,
                                InPatch = loc.InPatch,
                                InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                CasFileNumber = loc.CasFileNumber,
                                Offset = loc.Offset,
                                Size = (uint)mod.Common.Length
                            };
                            hasWork = true;
                        }
                    }

                    // 3. Patch each InlineRead bundle.
                    foreach (int bIdx in wp.TouchedBundleIndices)
                    {
                        // The bundle is chosen from the cached index by position, but its TOC
                        // record is found by name. A name missing from InlineReadBundles means the
                        // cache is stale, and the counts in the message help compare the two.
                        var bd = sb.CasBundles[bIdx];
                        if (!toc.InlineReadBundles.TryGetValue(bd.Name, out var lpBundle))
                            throw new ModdingCache.StaleIndexException($"Bundle '{bd.Name}' not in InlineReadBundles (count={toc.InlineReadBundles.Count}, bundles={toc.Bundles.Count}) of TOC '{tocPath}'");
                        // This is the bundle's own entry list, so the inserts below change the
                        // TOC's bundle directly. The list is flat: all EBX entries first, then
                        // resource entries, then chunk entries, each group in manifest order.
                        var newLpEntries = lpBundle.Entries;

                        // The manifest is stored behind a 4-byte length prefix, which this read
                        // skips. For example, with ManifestSize 1004 the slice starts at
                        // ManifestOffset + 4 and is 1000 bytes long.
                        byte[] manifestRaw = ReadCasSlice(
                            fs.GetCasFilePath(lpBundle.InstallChunkPersistentIndex, lpBundle.CasFileNumber, lpBundle.InPatch),
                            lpBundle.ManifestOffset + 4, (int)lpBundle.ManifestSize - 4);
                        var manifest = PecmBundleManifest.Read(manifestRaw, true);
                        // This is set when any entry or added asset changes the manifest. Only
                        // then is the manifest re-serialized and the bundle repointed at the new
                        // copy.
                        bool manifestDirty = false;

                        int ebxCount = bd.EbxEntryHashes.Length;
                        // EBX entries come first in the flat list, so j indexes the hash array,
                        // manifest.EbxEntries and newLpEntries alike.
                        for (int j = 0; j < ebxCount; j++)
                        {
                            ulong h64 = bd.EbxEntryHashes[j];
                            // Hash and name must both agree. A hash hit whose manifest entry at
                            // position j has a different name, compared case-insensitively, leaves
                            // that entry unchanged.
                            if (modifiedEbx.TryGetValue(h64, out var mod) &&
                                string.Equals(mod.Name, manifest.EbxEntries[j].Name, StringComparison.OrdinalIgnoreCase))
                            {
                                var existing = newLpEntries[j];

                                // EBX listed in manifestSizesByCollectorEbx carries TOC manifest
                                // figures that are rewritten inside the asset before it is stored.
                                // The current content is taken from one of three sources: the mod
                                // file when FileOffset is not -1, otherwise generatedPayloads by
                                // SHA-1, otherwise the vanilla data at the entry's existing CAS
                                // location. In each case it is decompressed to the expected
                                // original size.
                                if (manifestSizesByCollectorEbx.TryGetValue(mod.Name, out var vanillaMfst))
                                {
                                    // Decompress the current content, patch the collector EBX in place, then recompress.
                                    byte[] currentRaw = mod.Common.FileOffset != -1
                                        ? OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, mod.Common), (int)mod.Common.OriginalSize)
                                        : (mod.Common.Sha1 != null && generatedPayloads.TryGetValue(mod.Common.Sha1, out var genForPatch))
                                            ? OodleCompression.DecompressFrostbiteBytes(genForPatch, (int)mod.Common.OriginalSize)
                                            : ReadAndDecompressFromCas(
                                                fs.GetCasFilePath(existing.InstallChunkPersistentIndex, existing.CasFileNumber, existing.InPatch),
                                                existing.Offset, (int)existing.Size, (int)manifest.EbxEntries[j].OriginalSize);

                                    // The return value is not used, so the patched data is
                                    // whatever this call leaves in currentRaw. That buffer is then
                                    // recompressed.
                                    MutableChunkFileManifest.PatchCollectorEbxInPlace(
                                        currentRaw, vanillaMfst.TocCollectorRef, vanillaMfst.TocLength, vanillaMfst.BundledManifestSize);
                                    byte[] recompressed = OodleCompression.CompressFrostbiteStream(currentRaw);
                                    byte[] recSha1 = FrostbiteHashes.Sha1(recompressed);
                                    // The recompressed payload is filed under its own SHA-1, so
                                    // identical output produced for two bundles shares one entry.
                                    generatedPayloads[recSha1] = recompressed;
                                    // Point the entry at the patched payload.
                                    var commonRef = mod.Common;
                                    // FileOffset -1 marks the payload as living in
                                    // generatedPayloads, the same test the source selection above
                                    // relies on. Length becomes the compressed size and
                                    // OriginalSize the decompressed size. Common is copied, edited
                                    // and assigned back as a whole.
                                    commonRef.FileOffset = -1;
                                    commonRef.Length = recompressed.Length;
                                    commonRef.OriginalSize = (uint)currentRaw.Length;
                                    commonRef.Sha1 = recSha1;
                                    mod.Common = commonRef;
                                }

                                // The TOC entry takes the location and stored length, and the
                                // manifest takes the SHA-1 and decompressed size. Both come from
                                // the same mod.Common, so the two records describe one payload.
                                var loc = EncodeCasLocation(mod.Common);
                                existing.InstallChunkPersistentIndex = loc.InstallChunkIdx;
                                existing.CasFileNumber = loc.CasFileNumber;
                                existing.InPatch = loc.InPatch;
                                existing.Offset = loc.Offset;
                                existing.Size = (uint)mod.Common.Length;
                                manifest.EbxEntries[j].Sha1 = mod.Common.Sha1;
                                manifest.EbxEntries[j].OriginalSize = mod.Common.OriginalSize;
                                hasWork = true;
                                manifestDirty = true;
                            }
                        }

                        int resCount = bd.ResEntryHashes.Length;
                        for (int j = 0; j < resCount; j++)
                        {
                            // Resource entries follow the EBX entries in the flat list. For
                            // example, with 3 EBX entries, resource j = 1 is entry 4.
                            int globalJ = ebxCount + j;
                            ulong h64 = bd.ResEntryHashes[j];
                            if (modifiedRes.TryGetValue(h64, out var mod))
                            {
                                string resName = manifest.ResEntries[j].Name;
                                // The same name check as for EBX applies: a hash hit on a
                                // differently named resource leaves the entry alone.
                                if (!string.Equals(mod.Name, resName, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                var existing = newLpEntries[globalJ];

                                // On the FC27 profile, when shader registrations exist, resources
                                // named in FC27ShaderDatabaseNames are handled entirely by
                                // ApplyShaderDatabasePatchToBundle. It receives EncodeCasLocation
                                // so that locations are encoded the same way. The manifest is
                                // marked dirty only when that call reports a change, and the
                                // generic update below is skipped.
                                if (shaderRegistrations.Count > 0 && fs.Profile.IsFC27 &&
                                    Array.IndexOf(ShaderDatabasePatcher.FC27ShaderDatabaseNames, resName) >= 0)
                                {
                                    if (ApplyShaderDatabasePatchToBundle(
                                        fs, manifest, newLpEntries, ebxCount, j, shaderRegistrations,
                                        generatedPayloads, EncodeCasLocation))
                                        manifestDirty = true;
                                    continue;
                                }

                                // A resource named in modifiedBrts is rebuilt from the vanilla
                                // table at the entry's current CAS location, not from the mod
                                // payload. The additions are merged, the table is re-serialized,
                                // recompressed and filed in generatedPayloads by SHA-1, just like
                                // the collector EBX above.
                                if (modifiedBrts.TryGetValue(resName, out var additions))
                                {
                                    byte[] rawBrt = ReadAndDecompressFromCas(
                                        fs.GetCasFilePath(existing.InstallChunkPersistentIndex, existing.CasFileNumber, existing.InPatch),
                                        existing.Offset, (int)existing.Size, (int)manifest.ResEntries[j].OriginalSize);
                                    var brt = BundleRefTable.Read(rawBrt, fs.Profile);
                                    ApplyAdditionsToBrt(brt, additions);
                                    // Write returns the serialized table and, through newResMeta,
                                    // its matching resource metadata. Both replace the mod's own
                                    // values, and the type and RID are taken from the manifest
                                    // entry being replaced.
                                    byte[] newBrtDecompressed = BundleRefTable.Write(brt, fs.Profile, out byte[] newResMeta);
                                    byte[] newBrtCompressed = OodleCompression.CompressFrostbiteStream(newBrtDecompressed);
                                    byte[] newBrtSha1 = FrostbiteHashes.Sha1(newBrtCompressed);
                                    generatedPayloads[newBrtSha1] = newBrtCompressed;
                                    var newCommon = mod.Common;
                                    newCommon.FileOffset = -1;
                                    newCommon.Length = newBrtCompressed.Length;
                                    newCommon.OriginalSize = (uint)newBrtDecompressed.Length;
                                    newCommon.Sha1 = newBrtSha1;
                                    mod.Common = newCommon;
                                    mod.ResMeta = newResMeta;
                                    mod.ResType = manifest.ResEntries[j].ResType;
                                    mod.ResRid = manifest.ResEntries[j].ResRid;
                                }
                                else if (mod.Common.AddBundleNameHashes64.Length == 0)
                                {
                                    mod.ResType = manifest.ResEntries[j].ResType;
                                    mod.ResRid = manifest.ResEntries[j].ResRid;
                                }

                                var loc = EncodeCasLocation(mod.Common);
                                existing.InstallChunkPersistentIndex = loc.InstallChunkIdx;
                                existing.CasFileNumber = loc.CasFileNumber;
                                existing.InPatch = loc.InPatch;
                                existing.Offset = loc.Offset;
                                existing.Size = (uint)mod.Common.Length;
                                manifest.ResEntries[j].Sha1 = mod.Common.Sha1;
                                manifest.ResEntries[j].OriginalSize = mod.Common.OriginalSize;
                                manifest.ResEntries[j].ResType = mod.ResType;
                                manifest.ResEntries[j].ResRid = mod.ResRid;
                                // ResMeta reaches the manifest only when it is exactly 16 bytes
                                // long. Otherwise the manifest keeps the metadata it already had.
                                if (mod.ResMeta != null && mod.ResMeta.Length == 16)
                                    manifest.ResEntries[j].ResMeta = mod.ResMeta;
                                hasWork = true;
                                manifestDirty = true;
                            }
                        }

                        int chunkCount = bd.ChunkIds.Length;
                        for (int j = 0; j < chunkCount; j++)
                        {
                            // Chunk entries come last in the flat list. For example, with 3 EBX
                            // and 2 resource entries, chunk j = 0 is entry 5.
                            int globalJ = ebxCount + resCount + j;
                            Guid chunkId = bd.ChunkIds[j];
                            if (modifiedChunks.TryGetValue(chunkId, out var mod))
                            {
                                var existing = newLpEntries[globalJ];
                                var loc = EncodeCasLocation(mod.Common);
                                // The TOC entry points at loc.Offset plus the offset this returns
                                // for the bundle hash and uses the returned size, so it can cover
                                // a byte range inside the chunk's stored data. chunkRangeCache is
                                // passed through for reuse across bundles.
                                GetChunkRangeForBundle(mod, bd.Hash, sourceStreams, generatedPayloads, chunkRangeCache, out uint bundleOff, out uint bundleSize);
                                existing.InstallChunkPersistentIndex = loc.InstallChunkIdx;
                                existing.CasFileNumber = loc.CasFileNumber;
                                existing.InPatch = loc.InPatch;
                                existing.Offset = loc.Offset + bundleOff;
                                existing.Size = bundleSize;
                                // The manifest records the chunk's SHA-1 and logical range from
                                // the mod entry, which are separate from the per-bundle byte range
                                // written to the TOC entry.
                                manifest.ChunkEntries[j].Sha1 = mod.Common.Sha1;
                                manifest.ChunkEntries[j].LogicalOffset = mod.LogicalOffset;
                                manifest.ChunkEntries[j].LogicalSize = mod.LogicalSize;
                                hasWork = true;
                                manifestDirty = true;
                            }
                        }

                        if (modifiedBundles.TryGetValue(bd.Hash, out var addedAssets))
                        {
                            // Added assets go after the existing entries of their kind. Insert
                            // positions are computed before any insert and allow for the additions
                            // to earlier kinds. For example, with 3 EBX, 2 resource and 4 chunk
                            // entries, adding 1 EBX, 2 resources and 1 chunk inserts EBX at 3,
                            // resources at 3 + 1 + 2 = 6 and chunks at 3 + 1 + 2 + 2 + 4 = 12.
                            int ebxStartInsert = manifest.EbxEntries.Count;
                            int resStartInsert = manifest.EbxEntries.Count + addedAssets.Ebx.Count + manifest.ResEntries.Count;
                            int chunkStartInsert = manifest.EbxEntries.Count + addedAssets.Ebx.Count + manifest.ResEntries.Count + addedAssets.Res.Count + manifest.ChunkEntries.Count;

                            // Manifest entries are appended in the same order as the TOC entries
                            // are collected. Position k among a kind's manifest entries therefore
                            // stays matched to the same place in the flat entry list.
                            if (addedAssets.Ebx.Count > 0)
                            {
                                var toInsert = new List<MutableSuperBundleToc.InlineReadBundleEntry>(addedAssets.Ebx.Count);
                                foreach (var add in addedAssets.Ebx.Values)
                                {
                                    var loc = EncodeCasLocation(add.Common);
                                    toInsert.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                    {
                                        InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                        CasFileNumber = loc.CasFileNumber,
                                        InPatch = loc.InPatch,
                                        Offset = loc.Offset,
                                        Size = (uint)add.Common.Length
                                    });
                                    manifest.EbxEntries.Add(new PecmEbxEntry
                                    {
                                        Name = add.Name,
                                        Sha1 = add.Common.Sha1,
                                        OriginalSize = add.Common.OriginalSize
                                    });
                                }
                                newLpEntries.InsertRange(ebxStartInsert, toInsert);
                                hasWork = true;
                                manifestDirty = true;
                            }

                            if (addedAssets.Res.Count > 0)
                            {
                                var toInsert = new List<MutableSuperBundleToc.InlineReadBundleEntry>(addedAssets.Res.Count);
                                foreach (var add in addedAssets.Res.Values)
                                {
                                    var loc = EncodeCasLocation(add.Common);
                                    toInsert.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                    {
                                        InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                        CasFileNumber = loc.CasFileNumber,
                                        InPatch = loc.InPatch,
                                        Offset = loc.Offset,
                                        Size = (uint)add.Common.Length
                                    });
                                    manifest.ResEntries.Add(new PecmResEntry
                                    {
                                        Name = add.Name,
                                        Sha1 = add.Common.Sha1,
                                        OriginalSize = add.Common.OriginalSize,
                                        ResType = add.ResType,
                                        ResRid = add.ResRid,
                                        ResMeta = add.ResMeta
                                    });
                                }
                                newLpEntries.InsertRange(resStartInsert, toInsert);
                                hasWork = true;
                                manifestDirty = true;
                            }

                            if (addedAssets.Chunks.Count > 0)
                            {
                                var toInsert = new List<MutableSuperBundleToc.InlineReadBundleEntry>(addedAssets.Chunks.Count);
                                // A manifest without a chunk metadata list gets an empty one
                                // before the first added chunk's metadata is appended.
                                if (manifest.ChunkMeta == null)
                                    manifest.ChunkMeta = DbObject.CreateList();

                                foreach (var add in addedAssets.Chunks.Values)
                                {
                                    var loc = EncodeCasLocation(add.Common);
                                    GetChunkRangeForBundle(add, bd.Hash, sourceStreams, generatedPayloads, chunkRangeCache, out uint bundleOff, out uint bundleSize);
                                    toInsert.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                    {
                                        InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                        CasFileNumber = loc.CasFileNumber,
                                        InPatch = loc.InPatch,
                                        Offset = loc.Offset + bundleOff,
                                        Size = bundleSize
                                    });
                                    manifest.ChunkEntries.Add(new PecmChunkEntry
                                    {
                                        Id = add.Id,
                                        Sha1 = add.Common.Sha1,
                                        LogicalOffset = add.LogicalOffset,
                                        LogicalSize = add.LogicalSize
                                    });
                                    // Each added chunk gets one metadata object holding its H32,
                                    // under the profile's field name, plus an empty meta object.
                                    // These are appended after any existing metadata in insertion
                                    // order, not sorted.
                                    var metaEntry = DbObject.CreateObject();
                                    metaEntry.AddValue(fs.Profile.ChunkMetaHashFieldName, (long)add.H32);
                                    metaEntry.AddValue("meta", DbObject.CreateObject());
                                    manifest.ChunkMeta.Add(metaEntry);
                                }
                                newLpEntries.InsertRange(chunkStartInsert, toInsert);
                                hasWork = true;
                                manifestDirty = true;
                            }
                        }

                        // Any manifest change relocates the whole manifest. It is re-serialized,
                        // written to a freshly allocated slot, and the bundle record is repointed;
                        // the old copy is left where it was.
                        if (manifestDirty)
                        {
                            byte[] newManifestPayload;
                            using (var msMfst = new MemoryStream())
                            {
                                manifest.Write(msMfst, false);
                                newManifestPayload = msMfst.ToArray();
                            }
                            // ManifestSize counts the 4-byte length prefix + payload.
                            var newSlot = AllocateInCallerCas(newManifestPayload.Length + 4);
                            // The slot's position before writing becomes the manifest offset. The
                            // length prefix is written big-endian, matching the 4 bytes skipped
                            // when the manifest is read.
                            uint newManifestOffset = (uint)newSlot.Position;
                            newSlot.WriteInt32BE(newManifestPayload.Length);
                            newSlot.WriteBytes(newManifestPayload);
                            // The bundle record now points at the new slot on the patch side, with
                            // catalogIdx as its install chunk index. Its entries keep their own
                            // individual locations.
                            lpBundle.ManifestOffset = newManifestOffset;
                            lpBundle.ManifestSize = (uint)(newManifestPayload.Length + 4);
                            lpBundle.CasFileNumber = newSlot.CasFileNumber;
                            lpBundle.InPatch = true;
                            lpBundle.InstallChunkPersistentIndex = catalogIdx;
                            hasWork = true;
                        }
                    }

                    // 4. Add new InlineRead bundles.
                    if (sb.IsTarget && addedBundles.TryGetValue(sb.Hash, out var addedBndlsMap))
                    {
                        foreach (var kvp in addedBndlsMap)
                        {
                            ulong addedHash = kvp.Key;
                            string addedName = kvp.Value;
                            // An added bundle with no entry in modifiedBundles, or with no EBX,
                            // resources or chunks, is skipped and never reaches the TOC.
                            if (!modifiedBundles.TryGetValue(addedHash, out var bundleAssets) ||
                                (bundleAssets.Ebx.Count == 0 && bundleAssets.Res.Count == 0 && bundleAssets.Chunks.Count == 0))
                                continue;

                            // A new bundle starts from an empty manifest, with a chunk metadata
                            // list, and an empty entry list. Entries are added EBX first, then
                            // resources, then chunks, keeping the flat order used for existing
                            // bundles.
                            var manifest = new PecmBundleManifest { ChunkMeta = DbObject.CreateList() };
                            var newLpEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>();

                            foreach (var add in bundleAssets.Ebx.Values)
                            {
                                var loc = EncodeCasLocation(add.Common);
                                newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                {
                                    InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                    CasFileNumber = loc.CasFileNumber,
                                    InPatch = loc.InPatch,
                                    Offset = loc.Offset,
                                    Size = (uint)add.Common.Length
                                });
                                manifest.EbxEntries.Add(new PecmEbxEntry
                                {
                                    Name = add.Name,
                                    Sha1 = add.Common.Sha1,
                                    OriginalSize = add.Common.OriginalSize
                                });
                            }
                            foreach (var add in bundleAssets.Res.Values)
                            {
                                var loc = EncodeCasLocation(add.Common);
                                newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                {
                                    InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                    CasFileNumber = loc.CasFileNumber,
                                    InPatch = loc.InPatch,
                                    Offset = loc.Offset,
                                    Size = (uint)add.Common.Length
                                });
                                manifest.ResEntries.Add(new PecmResEntry
                                {
                                    Name = add.Name,
                                    Sha1 = add.Common.Sha1,
                                    OriginalSize = add.Common.OriginalSize,
                                    ResType = add.ResType,
                                    ResRid = add.ResRid,
                                    ResMeta = add.ResMeta
                                });
                            }
                            // Maps each added chunk id to its H32 so the metadata can be emitted
                            // in a different order from the chunk entries.
                            var chunkMetaByGuid = new Dictionary<Guid, ulong>(bundleAssets.Chunks.Count);
                            foreach (var add in bundleAssets.Chunks.Values)
                            {
                                var loc = EncodeCasLocation(add.Common);
                                GetChunkRangeForBundle(add, addedHash, sourceStreams, generatedPayloads, chunkRangeCache, out uint bundleOff, out uint bundleSize);
                                newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                                {
                                    InstallChunkPersistentIndex = loc.InstallChunkIdx,
                                    CasFileNumber = loc.CasFileNumber,
                                    InPatch = loc.InPatch,
                                    Offset = loc.Offset + bundleOff,
                                    Size = bundleSize
                                });
                                manifest.ChunkEntries.Add(new PecmChunkEntry
                                {
                                    Id = add.Id,
                                    Sha1 = add.Common.Sha1,
                                    LogicalOffset = add.LogicalOffset,
                                    LogicalSize = add.LogicalSize
                                });
                                chunkMetaByGuid[add.Id] = add.H32;
                            }

                            // Emit bundle-level chunkMeta sorted by raw GUID bytes.
                            var chunkGuidsInOrder = manifest.ChunkEntries.Select(c => c.Id).ToArray();
                            // Ordering uses CompareGuidByRawBytes on the raw GUID bytes rather
                            // than Guid's own comparison. Every id here came from the loop above,
                            // so each lookup finds its H32.
                            Array.Sort(chunkGuidsInOrder, CompareGuidByRawBytes);
                            foreach (var gid in chunkGuidsInOrder)
                            {
                                chunkMetaByGuid.TryGetValue(gid, out ulong h32);
                                var m = DbObject.CreateObject();
                                m.AddValue(fs.Profile.ChunkMetaHashFieldName, (long)h32);
                                m.AddValue("meta", DbObject.CreateObject());
                                manifest.ChunkMeta.Add(m);
                            }

                            byte[] manifestPayload;
                            using (var msMfst = new MemoryStream())
                            {
                                manifest.Write(msMfst, false);
                                manifestPayload = msMfst.ToArray();
                            }

                            // The manifest uses the same layout as rebuilt ones: a big-endian
                            // length prefix followed by the payload, with ManifestSize counting
                            // both.
                            var slot = AllocateInCallerCas(manifestPayload.Length + 4);
                            uint manifestOffset = (uint)slot.Position;
                            slot.WriteInt32BE(manifestPayload.Length);
                            slot.WriteBytes(manifestPayload);
                            // Bundle names are stored with a win32/ prefix, which is added only
                            // when missing, checked case-insensitively. For example, ui/menu
                            // becomes win32/ui/menu.
                            string internalName = addedName.StartsWith("win32/", StringComparison.OrdinalIgnoreCase) ? addedName : "win32/" + addedName;
                            var newBundle = new MutableSuperBundleToc.Bundle
                            {
                                Name = internalName,
                                Flags = SuperBundleTocBundleFlags.InlineRead
                            };
                            // The entries provider returns the same list that Entries is set to,
                            // so both views of the bundle see one list.
                            var lpBundle = new MutableSuperBundleToc.InlineReadBundle(
                                newBundle, null,
                                inPatch: true,
                                catalogIndex: catalogIdx,
                                casNumber: slot.CasFileNumber,
                                manifestOffset: manifestOffset,
                                manifestSize: (uint)(manifestPayload.Length + 4),
                                decodeFunc: () => newLpEntries)
                            {
                                Entries = newLpEntries
                            };
                            // Storing by name replaces any bundle of the same name in both maps
                            // rather than adding a duplicate.
                            toc.Bundles[internalName] = newBundle;
                            toc.InlineReadBundles[internalName] = lpBundle;
                            hasWork = true;
                        }
                    }

                    // 6. Write TOC.
                    #pragma warning disable CS0219
                    if (!hasWork)
                    {
                        // This is reached when no step changed anything, for example when every
                        // modified EBX in a touched bundle failed the name check. The original TOC
                        // is then linked, as for untouched super bundles.
                        LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                        continue;
                    }
                    // Zero XorKey before save.
                    if (toc.XorKey != null)
                        Array.Clear(toc.XorKey, 0, toc.XorKey.Length);
                    
                    // This flag reflects the addedBundles map for this target, not how many
                    // bundles step 4 actually created. It stays true even when every added bundle
                    // was skipped.
                    bool hasAddedBundles = sb.IsTarget && addedBundles.TryGetValue(sb.Hash, out var addedBndls) && addedBndls.Count > 0;
                    // The rebuilt TOC mirrors the game layout under modDataDir. For example, a
                    // patch-side super bundle named levels/menu is written to
                    // Patch\Win32\levels\menu.toc.
                    string newTocPath = Path.Combine(modDataDir, sb.InPatch ? "Patch" : "Data", "Win32", sb.Name.Replace('/', Path.DirectorySeparatorChar) + ".toc");
                    toc.Write(newTocPath, fs.Profile, hasAddedBundles);
                }
            }
            finally
            {
                casWriter?.Dispose();
                casStream?.Dispose();
            }
        }

        /// <summary>
        /// Merges bundle additions into a parsed bundle reference table. For each added bundle path
        /// it resolves a parent index, makes sure the target reference exists with that parent,
        /// and, unless the addition is reference-only, registers hash lookups that point at it. New
        /// references take the current count as their index, so they are numbered after the
        /// existing ones in the order they are created.
        /// </summary>
        private static void ApplyAdditionsToBrt(
            BundleRefTable brt,
            Dictionary<string, BrtAddition> additions)
        {
            // The index of the entry stored under the empty path, or 0 when there is none, is used
            // as the parent for additions with an empty parent path and for parent references
            // created below.
            int rootBundleIndex = brt.BundleRefs.TryGetValue("", out var rootBr) ? rootBr.Index : 0;

            foreach (var kvp in additions)
            {
                string bundlePath = kvp.Key;
                BrtAddition addition = kvp.Value;
                string targetBundleRefPath = addition.BundleRefPath;
                // A null parent path falls through both branches and keeps the table's
                // MaxParentBundleIndex as the parent.
                int inheritedParentIndex = brt.MaxParentBundleIndex;

                if (addition.ParentBundleRefPath == "")
                {
                    inheritedParentIndex = rootBundleIndex;
                }
                else if (!string.IsNullOrEmpty(addition.ParentBundleRefPath))
                {
                    // A missing parent reference is created on demand, with the default parent
                    // above, so the target can point at its index.
                    if (!brt.BundleRefs.TryGetValue(addition.ParentBundleRefPath, out var pbr))
                    {
                        pbr = new BundleRefTable.BundleRef { Path = addition.ParentBundleRefPath, ParentBundleIndex = rootBundleIndex, Index = brt.BundleRefs.Count };
                        brt.BundleRefs[addition.ParentBundleRefPath] = pbr;
                    }
                    inheritedParentIndex = pbr.Index;
                }

                // A new target reference takes the next index. An existing one keeps its index, so
                // lookups already pointing at it stay valid.
                if (!brt.BundleRefs.TryGetValue(targetBundleRefPath, out var tbr))
                {
                    tbr = new BundleRefTable.BundleRef { Path = targetBundleRefPath, ParentBundleIndex = inheritedParentIndex, Index = brt.BundleRefs.Count };
                    brt.BundleRefs[targetBundleRefPath] = tbr;
                }
                else if (tbr.ParentBundleIndex != inheritedParentIndex)
                {
                    // Re-parent an existing entry to the resolved parent index.
                    tbr.ParentBundleIndex = inheritedParentIndex;
                }

                // BundleRefOnly additions stop after the reference is in place. All others are
                // also registered for lookup by hash.
                if (!addition.BundleRefOnly)
                {
                    // The lookup key hashes the part after the last '/' or, when there is none,
                    // after the last '\'. For example, content/ui/menu hashes menu. A path with no
                    // separator, or ending in one, is hashed whole.
                    int slash = bundlePath.LastIndexOf('/');
                    if (slash < 0) slash = bundlePath.LastIndexOf('\\');
                    var leafNameForHash = (slash >= 0 && slash + 1 < bundlePath.Length) ? bundlePath.Substring(slash + 1) : bundlePath;
                    ulong leafHash = FrostbiteHashes.Fnv1_64(leafNameForHash);
                    // Existing lookups are never overwritten. When the leaf hash is already
                    // present, the full-path lookup below is skipped as well.
                    if (!brt.AssetLookups.ContainsKey(leafHash))
                    {
                        brt.AssetLookups[leafHash] = new BundleRefTable.AssetLookup
                        {
                            Hash = leafHash,
                            BundleRefIndex = tbr.Index,
                            AssetPath = bundlePath
                        };
                        // Tables flagged AssetLookupUsesPathAndName also get a lookup under the
                        // FNV-1 64 hash of the full path, pointing at the same reference and added
                        // only if that hash is free.
                        if (brt.AssetLookupUsesPathAndName)
                        {
                            ulong fullHash = FrostbiteHashes.Fnv1_64(bundlePath);
                            if (!brt.AssetLookups.ContainsKey(fullHash))
                            {
                                brt.AssetLookups[fullHash] = new BundleRefTable.AssetLookup
                                {
                                    Hash = fullHash,
                                    BundleRefIndex = tbr.Index,
                                    AssetPath = bundlePath
                                };
                            }
                        }
                    }
                }
            }
        }

    }
}
