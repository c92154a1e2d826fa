/*
 * Rewrites the SuperBundle TOCs of one catalog so they point at modded data. It first works out
 * which TOC chunks and CAS bundles in each SuperBundle a mod touches. It then writes the new
 * payloads into fresh CAS files under the mod data directory, patches the bundle manifests and
 * their inline-read entry lists, and writes each changed TOC out; SuperBundles with nothing to
 * change go to LinkUnmodifiedToc instead. All writes in one call share one CAS stream, writer and
 * file number, passed by reference to WriteLayeredFile and AppendNewToCasFileWithGap, plus two
 * caches handed to those helpers. ApplyAdditionsToBrt supplies the bundle ref table edits used
 * when a RES entry matches a table named in modifiedBrts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace IxdeTor
{
    // Applies collected mod payloads to the game filesystem.
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Runs in two passes: first it classifies every SuperBundle of the catalog, then, only if
        /// at least one needs work, it opens CAS output and rewrites each TOC that needs it.
        /// cachedTocs is only read here, so a TOC that is not cached is parsed from disk.
        /// generatedPayloads is both read, to find payloads whose FileOffset is -1, and extended
        /// with newly compressed data, keyed by the SHA-1 of the compressed bytes.
        /// </summary>
        private static void ProcessCatalogGroup(FrostbiteFileSystem fs, uint catalogIdx, string catalogName, List<ModdingCache.SuperBundleData> superBundles, FileStream[] sourceStreams, Dictionary<uint, Dictionary<ulong, string>> addedBundles, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<ulong, ModEbxEntry> modifiedEbx, Dictionary<ulong, ModResEntry> modifiedRes, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<string, Dictionary<string, BrtAddition>> modifiedBrts, List<(ulong[] targetHashes, ShaderRegistration[] registrations)> shaderRegistrations, Dictionary<string, (Guid collectorEbxGuid, uint targetFileInfoOffset, uint targetOriginalSize)> manifestSizesByCollectorEbx, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<(uint hash, bool inPatch), MutableSuperBundleToc> cachedTocs, string modDataDir, List<LayeredChunkEntry> newLayeredCasFiles)
        {
            // Holds one record per SuperBundle, in input order: the modified TOC chunk ids it
            // owns, the CasBundles indices of bundles touched by any mod, and whether it is a
            // target that receives additions.
            var involvedSuperBundles = new List<(ModdingCache.SuperBundleData sb, List<Guid> modifiedChunkGuids, List<int> modifiedBundleIndices, bool isTargetCatalog)>();
                
                foreach (var sb in superBundles)
                {
                    // A target SuperBundle that receives added bundles or TOC chunks
                    // needs repacking so its TOC lists the new entries.
                    bool isTargetCatalog = sb.IsTarget
                        && (addedBundles.ContainsKey(sb.Hash) || addedTocChunksBySb.ContainsKey(sb.Hash));

                    // Only chunks listed directly in the SuperBundle TOC are collected here;
                    // chunks referenced from inside bundles are caught by the bundle scan below.
                    var involvedChunkGuids = new List<Guid>();
                    foreach (var chunkGuid in sb.Chunks)
                    {
                        if (modifiedChunks.ContainsKey(chunkGuid))
                            involvedChunkGuids.Add(chunkGuid);
                    }

                    var involvedBundleIndices = new List<int>();
                    for (int i = 0; i < sb.CasBundles.Length; i++)
                    {
                        var bundle = sb.CasBundles[i];
                        // A bundle counts as touched if a mod adds to it as a whole, or if any of
                        // its EBX, RES or chunk entries is modified. Each loop stops as soon as
                        // touched is true, so the later checks run only when the earlier ones
                        // found nothing.
                        bool touched = modifiedBundles.ContainsKey(bundle.Hash);
                        if (!touched)
                        {
                            for (int e = 0; e < bundle.EbxEntryHashes.Length && !touched; e++)
                                touched = modifiedEbx.ContainsKey(bundle.EbxEntryHashes[e]);
                        }
                        if (!touched)
                        {
                            for (int r = 0; r < bundle.ResEntryHashes.Length && !touched; r++)
                                touched = modifiedRes.ContainsKey(bundle.ResEntryHashes[r]);
                        }
                        if (!touched)
                        {
                            for (int c = 0; c < bundle.ChunkIds.Length && !touched; c++)
                                touched = modifiedChunks.ContainsKey(bundle.ChunkIds[c]);
                        }
                        if (touched)
                            involvedBundleIndices.Add(i);
                    }

                    involvedSuperBundles.Add((sb, involvedChunkGuids, involvedBundleIndices, isTargetCatalog));
                }

                // Fast path: when no SuperBundle in the catalog needs changes, every TOC is linked
                // unchanged and no CAS output is numbered or opened.
                if (!involvedSuperBundles.Any(x => x.isTargetCatalog || x.modifiedChunkGuids.Count > 0 || x.modifiedBundleIndices.Count > 0))
                {
                    foreach (var sb in superBundles)
                        LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                    return;
                }

                // Numbering of the new CAS files starts from what GetNextCasFileNumber returns for
                // the game's base path and this catalog. The files go under Patch/Win32/<catalog>
                // in the mod data directory, with the catalog's slashes turned into the OS
                // separator.
                int nextCasNum = GetNextCasFileNumber(fs.BasePath, catalogName);
                string casRelDir = catalogName.Replace('/', Path.DirectorySeparatorChar);
                string newCasDir = Path.Combine(modDataDir, "Patch", "Win32", casRelDir);

                // currentCasNum, casStream and casWriter form the shared output cursor. They start
                // empty and are opened or advanced inside the helpers that take them by ref. The
                // finally block disposes whatever is open at the end, including when an exception
                // is thrown.
                int currentCasNum = 0;
                FileStream? casStream = null;
                BigEndianWriter? casWriter = null;
                // Maps payload SHA-1 bytes to where they were written, using a comparer that
                // matches arrays by content. Every WriteLayeredFile call in this catalog receives
                // it, so all writes share one record of placed payloads. sliceCache is handed to
                // GetChunkRangeForBundle for chunk slice ranges.
                var writtenLocations = new Dictionary<byte[], (uint casNum, byte location, bool inPatch, uint offset)>(ByteArrayHashComparer.Instance);
                var sliceCache = new Dictionary<(byte[] sha1, uint offset, uint size), (uint offset, uint size)>();
                try
                {
                    foreach (var tuple in involvedSuperBundles)
                    {
                        var sb = tuple.sb;
                        
                        // SuperBundles with nothing to do are linked unchanged, the same as in the
                        // fast path.
                        if (!tuple.isTargetCatalog && tuple.modifiedChunkGuids.Count == 0 && tuple.modifiedBundleIndices.Count == 0)
                        {
                            LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                            continue;
                        }

                        // This is the game's TOC path in the base or patch tree. It is used when
                        // the TOC is not cached, and in the error message further down.
                        string tocPath = fs.GetTocPath(sb.Name, isPatch: sb.InPatch);
                        MutableSuperBundleToc toc;
                            
                            // A TOC already in cachedTocs under (hash, inPatch) is reused and
                            // edited in place; otherwise it is read fresh from tocPath.
                            if (!cachedTocs.TryGetValue((sb.Hash, sb.InPatch), out toc))
                            {
                                toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, isSuperBundle: false);
                            }
                            // Set by any change to the TOC or to one of its bundles. If it stays
                            // false, the TOC is linked instead of rewritten.
                            bool anyTocUpdate = false;

                            foreach (var chunkGuid in tuple.modifiedChunkGuids)
                            {
                                // Each modified TOC chunk is written to the new CAS output, and
                                // its existing TOC record is repointed to the returned catalog,
                                // file, patch flag and offset. Size is the stored Length, which
                                // for generated payloads is the compressed size and not
                                // OriginalSize.
                                var modChunk = modifiedChunks[chunkGuid];
                                var res = WriteLayeredFile(modChunk.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                var chunkTocEntry = toc.Chunks[chunkGuid];
                                chunkTocEntry.InstallChunkPersistentIndex = res.catalogIdx;
                                chunkTocEntry.CasFileNumber = res.casNum;
                                chunkTocEntry.InPatch = res.inPatch;
                                chunkTocEntry.Offset = res.offset;
                                chunkTocEntry.Size = (uint)modChunk.Common.Length;
                                anyTocUpdate = true;
                            }

                            // Chunks that mods add to the TOC of a target SuperBundle.
                            if (sb.IsTarget && addedTocChunksBySb.TryGetValue(sb.Hash, out var addedTocChunks))
                            {
                                // Added chunks get a fresh record. Because the indexer assigns,
                                // any record already under the same GUID is replaced.
                                foreach (var kv in addedTocChunks)
                                {
                                    var modChunk = kv.Value;
                                    var res = WriteLayeredFile(modChunk.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                    toc.Chunks[kv.Key] = new MutableSuperBundleToc.Chunk
                                    {
                                        Guid = kv.Key,
                                        LoadPlanFlags = 128,
                                        InPatch = res.inPatch,
                                        InstallChunkPersistentIndex = res.catalogIdx,
                                        CasFileNumber = res.casNum,
                                        Offset = res.offset,
                                        Size = (uint)modChunk.Common.Length
                                    };
                                    anyTocUpdate = true;
                                }
                            }

                            // Each touched bundle's manifest is read from its current CAS location
                            // and edited entry by entry. It is written back as a new manifest only
                            // if something changed.
                            foreach (int i in tuple.modifiedBundleIndices)
                            {
                                var bundleData = sb.CasBundles[i];
                                // Touched bundles must exist as inline-read bundles in this TOC.
                                // The exception reports both bundle counts and the TOC path.
                                if (!toc.InlineReadBundles.TryGetValue(bundleData.Name, out var ir))
                                {
                                    throw new InvalidOperationException(string.Format("Bundle '{0}' not in InlineReadBundles (count={1}, bundles={2}) of TOC '{3}'", bundleData.Name, toc.InlineReadBundles.Count, toc.Bundles.Count, tocPath));
                                }
                                // entriesList holds one location per manifest entry, ordered as
                                // all EBX, then all RES, then all chunks. All the index arithmetic
                                // below relies on that order.
                                var entriesList = ir.Entries;


                                var casFilePath = fs.GetCasFilePath(ir.InstallChunkPersistentIndex, ir.CasFileNumber, ir.InPatch);
                                // The stored manifest is preceded by a 4-byte length, so the read
                                // starts 4 bytes in and takes ManifestSize - 4 bytes. The rewrite
                                // further down writes the same framing.
                                var bundleManifestBytes = ReadCasSlice(casFilePath, ir.ManifestOffset + 4L, (int)ir.ManifestSize - 4);
                                var bundleManifest = PecmBundleManifest.Read(bundleManifestBytes, emitWriteWarnings: true);

                                bool changed = false;

                                for (int e = 0; e < bundleData.EbxEntryHashes.Length; e++)
                                {
                                    ulong hash = bundleData.EbxEntryHashes[e];
                                    // A modified EBX is applied only when its name matches,
                                    // ignoring case, the manifest entry at the same index. This
                                    // guards the positional link between EbxEntryHashes and
                                    // EbxEntries.
                                    if (modifiedEbx.TryGetValue(hash, out var modEbx) && string.Equals(modEbx.Name, bundleManifest.EbxEntries[e].Name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        var entryRef = entriesList[e];
                                        (Guid CollectorEbxGuid, uint TargetFileInfoOffset, uint TargetOriginalSize) msEntry;
                                        // An EBX named in manifestSizesByCollectorEbx has a size
                                        // field patched before it is written. The decompressed
                                        // body comes from the mod source, a generated payload, or
                                        // the bundle's current CAS data. It is patched in place,
                                        // recompressed and registered in generatedPayloads under
                                        // its new SHA-1.
                                        if (manifestSizesByCollectorEbx.TryGetValue(modEbx.Name, out msEntry))
                                        {
                                            byte[] rawData;
                                            // FileOffset -1 means the payload is not in a mod
                                            // source stream. It is then looked up in
                                            // generatedPayloads by SHA-1; if it is absent, the
                                            // bundle's current CAS entry is decompressed using the
                                            // manifest's original size.
                                            if (modEbx.Common.FileOffset != -1L)
                                            {
                                                byte[] bytes = ReadModPayload(sourceStreams, modEbx.Common);
                                                rawData = OodleCompression.DecompressFrostbiteBytes(bytes, (int)modEbx.Common.OriginalSize);
                                            }
                                            else
                                            {
                                                byte[] singleSource;
                                                if (modEbx.Common.Sha1 != null && generatedPayloads.TryGetValue(modEbx.Common.Sha1, out singleSource))
                                                {
                                                    rawData = OodleCompression.DecompressFrostbiteBytes(singleSource, (int)modEbx.Common.OriginalSize);
                                                }
                                                else
                                                {
                                                    rawData = ReadAndDecompressFromCas(fs.GetCasFilePath(entryRef.InstallChunkPersistentIndex, entryRef.CasFileNumber, entryRef.InPatch), entryRef.Offset, (int)entryRef.Size, (int)bundleManifest.EbxEntries[e].OriginalSize);
                                                }
                                            }

                                            MutableChunkFileManifest.PatchCollectorEbxInPlace(rawData, msEntry.CollectorEbxGuid, msEntry.TargetFileInfoOffset, msEntry.TargetOriginalSize);

                                            byte[] compressed = OodleCompression.CompressFrostbiteStream(rawData);
                                            byte[] newSha1 = FrostbiteHashes.Sha1(compressed);

                                            generatedPayloads[newSha1] = compressed;

                                            // The edited copy of Common describes the generated
                                            // payload. FileOffset -1 marks it as not coming from a
                                            // source stream, Length is the compressed size,
                                            // OriginalSize is the patched raw size, and Sha1 is
                                            // the key just added to generatedPayloads.
                                            var newCommon = modEbx.Common;
                                            newCommon.FileOffset = -1L;
                                            newCommon.Length = compressed.Length;
                                            newCommon.OriginalSize = (uint)rawData.Length;
                                            newCommon.Sha1 = newSha1;
                                            modEbx.Common = newCommon;
                                        }
                                        
                                        // The entry location gets the stored length, and the
                                        // manifest gets the SHA-1 and decompressed size, so both
                                        // views describe the same payload.
                                        var res = WriteLayeredFile(modEbx.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                        entryRef.InstallChunkPersistentIndex = res.catalogIdx;
                                        entryRef.CasFileNumber = res.casNum;
                                        entryRef.InPatch = res.inPatch;
                                        entryRef.Offset = res.offset;
                                        entryRef.Size = (uint)modEbx.Common.Length;
                                        
                                        bundleManifest.EbxEntries[e].Sha1 = modEbx.Common.Sha1;
                                        bundleManifest.EbxEntries[e].OriginalSize = modEbx.Common.OriginalSize;
                                        changed = true;
                                    }
                                }

                                for (int e = 0; e < bundleData.ResEntryHashes.Length; e++)
                                {
                                    ulong hash = bundleData.ResEntryHashes[e];
                                    if (modifiedRes.TryGetValue(hash, out var modRes))
                                    {
                                        // As with EBX, the RES is applied only when its name
                                        // matches the manifest entry at the same index, ignoring
                                        // case.
                                        if (string.Equals(modRes.Name, bundleManifest.ResEntries[e].Name, StringComparison.OrdinalIgnoreCase))
                                        {
                                        // RES locations follow all EBX locations in entriesList.
                                        // For example, with 3 EBX entries, RES index 2 maps to
                                        // entriesList[5].
                                        int TargetResIdx = bundleData.EbxEntryHashes.Length + e;
                                        var entryRef = entriesList[TargetResIdx];

                                            // On FC27 profiles, when shader registrations exist, a
                                            // RES whose name is one of the known shader database
                                            // names goes to ApplyShaderDatabasePatchToBundle. The
                                            // lambda lets that method write through the same
                                            // shared CAS cursor. This branch sets changed only
                                            // when the call returns true, and skips the generic
                                            // write below.
                                            if (shaderRegistrations.Count > 0 && fs.Profile.IsFC27 && Array.IndexOf(ShaderDatabasePatcher.FC27ShaderDatabaseNames, bundleManifest.ResEntries[e].Name) >= 0)
                                            {
                                                if (ApplyShaderDatabasePatchToBundle(fs, bundleManifest, entriesList, bundleData.EbxEntryHashes.Length, e, shaderRegistrations, generatedPayloads, f => WriteLayeredFile(f, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads)))
                                                {
                                                    changed = true;
                                                }
                                            }
                                            else
                                            {
                                                Dictionary<string, BrtAddition>? brtAdds;
                                                // A RES named in modifiedBrts is a bundle ref table.
                                                // The current table is read from CAS, extended by
                                                // ApplyAdditionsToBrt and serialised, which also
                                                // yields new ResMeta. It is then recompressed and
                                                // registered under its SHA-1, and its type and id
                                                // are copied from the manifest.
                                                if (modifiedBrts.TryGetValue(bundleManifest.ResEntries[e].Name, out brtAdds))
                                                {
                                                    var casPath = fs.GetCasFilePath(entryRef.InstallChunkPersistentIndex, entryRef.CasFileNumber, entryRef.InPatch);

                                                    var bytes = ReadAndDecompressFromCas(casPath, entryRef.Offset, (int)entryRef.Size, (int)bundleManifest.ResEntries[e].OriginalSize);

                                                    var table = BundleRefTable.Read(bytes, fs.Profile);

                                                    ApplyAdditionsToBrt(table, brtAdds);

                                                    byte[] resMeta;
                                                    byte[] newDataPayload = BundleRefTable.Write(table, fs.Profile, out resMeta);
                                                    byte[] compressed = OodleCompression.CompressFrostbiteStream(newDataPayload);
                                                    byte[] newSha1 = FrostbiteHashes.Sha1(compressed);
                                                    generatedPayloads[newSha1] = compressed;

                                                    var newCommon = modRes.Common;
                                                    newCommon.FileOffset = -1L;
                                                    newCommon.Length = compressed.Length;
                                                    newCommon.OriginalSize = (uint)newDataPayload.Length;
                                                    newCommon.Sha1 = newSha1;
                                                    modRes.Common = newCommon;
                                                    modRes.ResMeta = resMeta;
                                                    modRes.ResType = bundleManifest.ResEntries[e].ResType;
                                                    modRes.ResRid = bundleManifest.ResEntries[e].ResRid;
                                                }
                                                else if (modRes.Common.AddBundleNameHashes64.Length == 0)
                                                {
                                                    // Plain replacements keep the original resource type and id.
                                                    modRes.ResType = bundleManifest.ResEntries[e].ResType;
                                                    modRes.ResRid = bundleManifest.ResEntries[e].ResRid;
                                                }

                                                // Both the BRT rebuild and a plain replacement reach
                                                // this write. A RES that has AddBundleNameHashes64
                                                // entries and no BRT match keeps its own ResType and
                                                // ResRid.
                                                var res = WriteLayeredFile(modRes.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                                entryRef.InstallChunkPersistentIndex = res.catalogIdx;
                                                entryRef.CasFileNumber = res.casNum;
                                                entryRef.InPatch = res.inPatch;
                                                entryRef.Offset = res.offset;
                                                entryRef.Size = (uint)modRes.Common.Length;

                                                bundleManifest.ResEntries[e].Sha1 = modRes.Common.Sha1;
                                                bundleManifest.ResEntries[e].OriginalSize = modRes.Common.OriginalSize;
                                                bundleManifest.ResEntries[e].ResType = modRes.ResType;
                                                bundleManifest.ResEntries[e].ResRid = modRes.ResRid;
                                                // ResMeta is copied only when it is exactly 16 bytes
                                                // long; otherwise the manifest keeps its existing
                                                // meta.
                                                if (modRes.ResMeta != null && modRes.ResMeta.Length == 16)
                                                    bundleManifest.ResEntries[e].ResMeta = modRes.ResMeta;
                                                changed = true;
                                            }
                                        }
                                    }
                                }

                                for (int c = 0; c < bundleData.ChunkIds.Length; c++)
                                {
                                    Guid hash = bundleData.ChunkIds[c];
                                    if (modifiedChunks.TryGetValue(hash, out var modChunk))
                                    {
                                        // Chunk locations come after all EBX and RES locations.
                                        // For example, 3 EBX and 2 RES entries put chunk 1 at
                                        // entriesList[6].
                                        int TargetChunkIdx = bundleData.EbxEntryHashes.Length + bundleData.ResEntryHashes.Length + c;
                                        var entryRef = entriesList[TargetChunkIdx];
                                        var res = WriteLayeredFile(modChunk.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                        // The whole chunk is written once, then
                                        // GetChunkRangeForBundle picks the byte range this bundle
                                        // uses. The entry points at the write offset plus the
                                        // slice offset, with the slice size. For example, written
                                        // at 0x1000 with slice offset 0x200 and size 0x800, it
                                        // gets Offset 0x1200 and Size 0x800.
                                        GetChunkRangeForBundle(modChunk, bundleData.Hash, sourceStreams, generatedPayloads, sliceCache, out uint sliceOffset, out uint sliceSize);
                                        entryRef.InstallChunkPersistentIndex = res.catalogIdx;
                                        entryRef.CasFileNumber = res.casNum;
                                        entryRef.InPatch = res.inPatch;
                                        entryRef.Offset = res.offset + sliceOffset;
                                        entryRef.Size = sliceSize;

                                        bundleManifest.ChunkEntries[c].Sha1 = modChunk.Common.Sha1;
                                        bundleManifest.ChunkEntries[c].LogicalOffset = modChunk.LogicalOffset;
                                        bundleManifest.ChunkEntries[c].LogicalSize = modChunk.LogicalSize;
                                        changed = true;
                                    }
                                }

                                // Append mod-added EBX, RES and chunk entries to this bundle.
                                if (modifiedBundles.TryGetValue(bundleData.Hash, out var modBundle))
                                {
                                    // The counts are taken before any appends, so the insertion
                                    // points below are worked out from the original layout.
                                    int ebxBase = bundleManifest.EbxEntries.Count;
                                    int resBase = bundleManifest.ResEntries.Count;
                                    int chunkBase = bundleManifest.ChunkEntries.Count;
                                    if (modBundle.Ebx.Count > 0)
                                    {
                                        var newLpEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>(modBundle.Ebx.Count);
                                        foreach (var mEbx in modBundle.Ebx.Values)
                                        {
                                            var res = WriteLayeredFile(mEbx.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset, Size = (uint)mEbx.Common.Length });
                                            bundleManifest.EbxEntries.Add(new PecmEbxEntry { Name = mEbx.Name, Sha1 = mEbx.Common.Sha1, OriginalSize = mEbx.Common.OriginalSize });
                                        }
                                        // New EBX locations go right after the existing EBX ones,
                                        // at index ebxBase, which keeps the EBX, RES, chunk order.
                                        entriesList.InsertRange(ebxBase, newLpEntries);
                                        changed = true;
                                    }
                                    if (modBundle.Res.Count > 0)
                                    {
                                        // After the EBX insert, the RES block ends at ebxBase +
                                        // added EBX + resBase. For example, 3 EBX, 2 added EBX and
                                        // 4 RES give index 9.
                                        int resInsertIdx = ebxBase + modBundle.Ebx.Count + resBase;
                                        var newLpEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>(modBundle.Res.Count);
                                        foreach (var mRes in modBundle.Res.Values)
                                        {
                                            var res = WriteLayeredFile(mRes.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset, Size = (uint)mRes.Common.Length });
                                            bundleManifest.ResEntries.Add(new PecmResEntry { Name = mRes.Name, Sha1 = mRes.Common.Sha1, OriginalSize = mRes.Common.OriginalSize, ResType = mRes.ResType, ResRid = mRes.ResRid, ResMeta = mRes.ResMeta });
                                        }
                                        entriesList.InsertRange(resInsertIdx, newLpEntries);
                                        changed = true;
                                    }
                                    if (modBundle.Chunks.Count > 0)
                                    {
                                        // The chunk insertion point skips all EBX and RES entries,
                                        // both original and added, and then the original chunks.
                                        // For example, 3+2 EBX, 4+1 RES and 6 chunks give index
                                        // 16.
                                        int chunkInsertIdx = ebxBase + modBundle.Ebx.Count + resBase + modBundle.Res.Count + chunkBase;
                                        var newLpEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>(modBundle.Chunks.Count);
                                        // Each added chunk also needs a ChunkMeta row holding the
                                        // profile's hash field set to H32 and an empty meta
                                        // object. The list is created if the manifest had none,
                                        // and rows are appended in add order.
                                        if (bundleManifest.ChunkMeta == null)
                                            bundleManifest.ChunkMeta = DbObject.CreateList();

                                        foreach (var mChunk in modBundle.Chunks.Values)
                                        {
                                            var res = WriteLayeredFile(mChunk.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            GetChunkRangeForBundle(mChunk, bundleData.Hash, sourceStreams, generatedPayloads, sliceCache, out uint mSliceOffset, out uint mSliceSize);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset + mSliceOffset, Size = mSliceSize });
                                            bundleManifest.ChunkEntries.Add(new PecmChunkEntry { Id = mChunk.Id, Sha1 = mChunk.Common.Sha1, LogicalOffset = mChunk.LogicalOffset, LogicalSize = mChunk.LogicalSize });

                                            DbObject meta = DbObject.CreateObject();
                                            meta.AddValue(fs.Profile.ChunkMetaHashFieldName, (long)mChunk.H32);
                                            meta.AddValue("meta", DbObject.CreateObject());
                                            bundleManifest.ChunkMeta.Add(meta);
                                        }
                                        entriesList.InsertRange(chunkInsertIdx, newLpEntries);
                                        changed = true;
                                    }
                                }

                                if (changed)
                                {
                                    // A changed manifest is serialised and appended to the new CAS
                                    // output as a big-endian length followed by the bytes. The
                                    // inline-read bundle is then repointed there, marked InPatch
                                    // under this catalog index.
                                    using (var ms = new MemoryStream())
                                    {
                                        bundleManifest.Write(ms, emitWriteWarnings: false);
                                        var finalBytes = ms.ToArray();

                                        // The reserved size includes the 4-byte length prefix.
                                        // Position, and currentCasNum below, are read after the
                                        // call so they reflect wherever it left the writer.
                                        var pmw = AppendNewToCasFileWithGap(ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, finalBytes.Length + 4, newCasDir);
                                        uint pmwManifestOffset = (uint)pmw.Position;
                                        pmw.WriteInt32BE(finalBytes.Length);
                                        pmw.WriteBytes(finalBytes);

                                        ir.ManifestOffset = pmwManifestOffset;
                                        ir.ManifestSize = (uint)(finalBytes.Length + 4);
                                        ir.CasFileNumber = currentCasNum;
                                        ir.InPatch = true;
                                        ir.InstallChunkPersistentIndex = catalogIdx;
                                        anyTocUpdate = true;
                                    }
                                }
                            }

                            // Emit one InlineReadBundle TOC record per mod-added bundle.
                                if (tuple.isTargetCatalog && addedBundles.TryGetValue(sb.Hash, out var addedForSb))
                                {
                                    foreach (var kvp in addedForSb)
                                    {
                                        ulong bundleNameHash = kvp.Key;
                                        string bundleRelPath = kvp.Value;
                                        // An added bundle is emitted only if modifiedBundles holds
                                        // some EBX, RES or chunk content for its name hash. A
                                        // missing or empty group produces no TOC record.
                                        if (!modifiedBundles.TryGetValue(bundleNameHash, out var grp))
                                            continue;
                                        if (grp.Ebx.Count == 0 && grp.Res.Count == 0 && grp.Chunks.Count == 0)
                                            continue;

                                        // A new bundle is built from scratch in the same EBX, RES,
                                        // chunk order as existing ones, so newLpEntries is filled
                                        // by appending and needs no insertion arithmetic.
                                        var newManifest = new PecmBundleManifest { ChunkMeta = DbObject.CreateList() };
                                        var newLpEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>();
                                        foreach (var mEbx in grp.Ebx.Values)
                                        {
                                            var res = WriteLayeredFile(mEbx.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset, Size = (uint)mEbx.Common.Length });
                                            newManifest.EbxEntries.Add(new PecmEbxEntry { Name = mEbx.Name, Sha1 = mEbx.Common.Sha1, OriginalSize = mEbx.Common.OriginalSize });
                                        }
                                        foreach (var mRes in grp.Res.Values)
                                        {
                                            var res = WriteLayeredFile(mRes.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset, Size = (uint)mRes.Common.Length });
                                            newManifest.ResEntries.Add(new PecmResEntry { Name = mRes.Name, Sha1 = mRes.Common.Sha1, OriginalSize = mRes.Common.OriginalSize, ResType = mRes.ResType, ResRid = mRes.ResRid, ResMeta = mRes.ResMeta });
                                        }
                                        // H32 is collected per chunk id so the meta rows can be
                                        // written in sorted id order rather than insertion order.
                                        // An id not in the map yields 0.
                                        var chunkH32 = new Dictionary<Guid, ulong>(grp.Chunks.Count);
                                        foreach (var mChunk in grp.Chunks.Values)
                                        {
                                            var res = WriteLayeredFile(mChunk.Common, ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, sourceStreams, newCasDir, newLayeredCasFiles, writtenLocations, generatedPayloads);
                                            GetChunkRangeForBundle(mChunk, bundleNameHash, sourceStreams, generatedPayloads, sliceCache, out uint mSliceOffset, out uint mSliceSize);
                                            newLpEntries.Add(new MutableSuperBundleToc.InlineReadBundleEntry { InstallChunkPersistentIndex = res.catalogIdx, CasFileNumber = res.casNum, InPatch = res.inPatch, Offset = res.offset + mSliceOffset, Size = mSliceSize });
                                            newManifest.ChunkEntries.Add(new PecmChunkEntry { Id = mChunk.Id, Sha1 = mChunk.Common.Sha1, LogicalOffset = mChunk.LogicalOffset, LogicalSize = mChunk.LogicalSize });
                                            chunkH32[mChunk.Id] = mChunk.H32;
                                        }

                                        // Meta rows are sorted by chunk id.
                                        var sortedIds = newManifest.ChunkEntries.Select(c => c.Id).ToArray();
                                        // The sort compares GUIDs by their raw bytes through
                                        // CompareGuidByRawBytes.
                                        Array.Sort(sortedIds, CompareGuidByRawBytes);
                                        foreach (var id in sortedIds)
                                        {
                                            chunkH32.TryGetValue(id, out ulong h32);
                                            DbObject meta = DbObject.CreateObject();
                                            meta.AddValue(fs.Profile.ChunkMetaHashFieldName, (long)h32);
                                            meta.AddValue("meta", DbObject.CreateObject());
                                            newManifest.ChunkMeta.Add(meta);
                                        }

                                        // Append the bundle manifest to the CAS file.
                                        byte[] newManifestBytes;
                                        using (var ms = new MemoryStream())
                                        {
                                            newManifest.Write(ms, emitWriteWarnings: false);
                                            newManifestBytes = ms.ToArray();
                                        }
                                        var pmw = AppendNewToCasFileWithGap(ref casStream, ref casWriter, ref currentCasNum, nextCasNum, fs.Profile, casRelDir, newManifestBytes.Length + 4, newCasDir);
                                        uint manifestOffset = (uint)pmw.Position;
                                        pmw.WriteInt32BE(newManifestBytes.Length);
                                        pmw.WriteBytes(newManifestBytes);

                                        // TOC bundle names carry a win32/ prefix, which is added
                                        // only when it is missing, checked case-insensitively. For
                                        // example, 'ui/foo' becomes 'win32/ui/foo'.
                                        string tocBundlePath = bundleRelPath.StartsWith("win32/", StringComparison.OrdinalIgnoreCase) ? bundleRelPath : "win32/" + bundleRelPath;
                                        var newBnd = new MutableSuperBundleToc.Bundle { Name = tocBundlePath, Flags = SuperBundleTocBundleFlags.InlineRead };
                                        // The record is given the catalog index, the current CAS
                                        // number, the manifest offset and the framed manifest
                                        // size. The entry list is supplied both through the
                                        // delegate and by setting Entries directly.
                                        var newIr = new MutableSuperBundleToc.InlineReadBundle(newBnd, null, true, catalogIdx, currentCasNum, manifestOffset, (uint)(newManifestBytes.Length + 4), () => newLpEntries);
                                        newIr.Entries = newLpEntries;

                                        // Both maps are keyed by the same path, so an existing
                                        // bundle of that name is overwritten.
                                        toc.Bundles[tocBundlePath] = newBnd;
                                        toc.InlineReadBundles[tocBundlePath] = newIr;
                                        anyTocUpdate = true;
                                    }
                                }
                        
                        // The TOC may end up unchanged after all, for example when every modified
                        // EBX had a name mismatch, and is then linked like an untouched one.
                        if (!anyTocUpdate)
                        {
                            LinkUnmodifiedToc(fs, modDataDir, sb.Name, sb.InPatch);
                            continue;
                        }

                        if (toc.XorKey != null)
                        {
                            Array.Clear(toc.XorKey, 0, toc.XorKey.Length);
                        }

                        // wrappedTarget is true only for a target SuperBundle with at least one
                        // added bundle, and it is passed to Write. The output goes under Patch or
                        // Data to match the source, as <name>.toc.
                        bool wrappedTarget = sb.IsTarget && addedBundles.TryGetValue(sb.Hash, out var addedForWrap) && addedForWrap.Count > 0;
                        string outTocPath = Path.Combine(modDataDir, sb.InPatch ? "Patch" : "Data", "Win32", sb.Name.Replace('/', Path.DirectorySeparatorChar) + ".toc");
                        toc.Write(outTocPath, fs.Profile, wrappedTarget);
                    }
                }
                finally
                {
                    // The writer is disposed before the stream it writes to.
                    casWriter?.Dispose();
                    casStream?.Dispose();
                }
        }

        /// <summary>
        /// Merges requested additions into a bundle ref table in place. For each asset path it
        /// makes sure a bundle ref exists under the right parent. Unless the addition is ref-only,
        /// it then registers FNV-1 lookups from the asset name, and also from the full path when
        /// the table uses those, to that ref. New refs get Index equal to the current ref count, so
        /// indices follow insertion order.
        /// </summary>
        private static void ApplyAdditionsToBrt(BundleRefTable brt, Dictionary<string, BrtAddition> additions)
        {
            // The ref stored under the empty path is used as the root; if there is none, the root
            // index is 0.
            int rootBundleIndex = brt.BundleRefs.TryGetValue("", out var rootRef) ? rootRef.Index : 0;

            foreach (var kvp in additions)
            {
                string assetPath = kvp.Key;
                var add = kvp.Value;

                string bundleRefPath = add.BundleRefPath;
                // Choosing the parent: an empty ParentBundleRefPath means the root, and a null one
                // keeps MaxParentBundleIndex. Any other path uses that ref, which is created under
                // the root if it is missing.
                int parentIndex = brt.MaxParentBundleIndex;
                if (add.ParentBundleRefPath == "")
                {
                    parentIndex = rootBundleIndex;
                }
                else if (!string.IsNullOrEmpty(add.ParentBundleRefPath))
                {
                    BundleRefTable.BundleRef parentRef;
                    if (!brt.BundleRefs.TryGetValue(add.ParentBundleRefPath, out parentRef))
                    {
                        // A missing parent is created as a child of the root, with the next index.
                        parentRef = new BundleRefTable.BundleRef { Path = add.ParentBundleRefPath, ParentBundleIndex = rootBundleIndex, Index = brt.BundleRefs.Count };
                        brt.BundleRefs[add.ParentBundleRefPath] = parentRef;
                    }
                    parentIndex = parentRef.Index;
                }

                BundleRefTable.BundleRef refEntry;
                // An existing ref keeps its Index; only its parent may change.
                if (!brt.BundleRefs.TryGetValue(bundleRefPath, out refEntry))
                {
                    refEntry = new BundleRefTable.BundleRef { Path = bundleRefPath, ParentBundleIndex = parentIndex, Index = brt.BundleRefs.Count };
                    brt.BundleRefs[bundleRefPath] = refEntry;
                }
                else if (refEntry.ParentBundleIndex != parentIndex)
                {
                    // A BRT can be rebuilt for several mod actions (overlay, redirect,
                    // additional data). Later actions must be able to move the cumulative
                    // ref to the parent requested by the latest action.
                    refEntry.ParentBundleIndex = parentIndex;
                }

                // BundleRefOnly additions stop once the ref is placed and add no asset lookups.
                if (add.BundleRefOnly)
                    continue;

                // The asset name is the part after the last '/', or after the last '\' when there
                // is no '/'. A trailing separator keeps the whole path. For example,
                // 'ui/menus/main' gives 'main'.
                int lastSlashIndex = assetPath.LastIndexOf('/');
                if (lastSlashIndex < 0)
                    lastSlashIndex = assetPath.LastIndexOf('\\');

                string assetName = lastSlashIndex >= 0 && lastSlashIndex + 1 < assetPath.Length
                    ? assetPath.Substring(lastSlashIndex + 1)
                    : assetPath;
                ulong lookupHash = FrostbiteHashes.Fnv1_64(assetName, 0xCBF29CE484222325UL);
                // Existing lookups are never overwritten, so the first mapping for a hash wins.
                // The path-and-name lookup is only added together with a new name lookup.
                if (!brt.AssetLookups.ContainsKey(lookupHash))
                {
                    brt.AssetLookups[lookupHash] = new BundleRefTable.AssetLookup { Hash = lookupHash, BundleRefIndex = refEntry.Index, AssetPath = assetPath };
                    if (brt.AssetLookupUsesPathAndName)
                    {
                        ulong pathAndNameHash = FrostbiteHashes.Fnv1_64(assetPath, 0xCBF29CE484222325UL);
                        if (!brt.AssetLookups.ContainsKey(pathAndNameHash))
                            brt.AssetLookups[pathAndNameHash] = new BundleRefTable.AssetLookup { Hash = pathAndNameHash, BundleRefIndex = refEntry.Index, AssetPath = assetPath };
                    }
                }
            }
        }
    }
}
