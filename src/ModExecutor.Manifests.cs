/*
 * Rewrites the game's chunk-file manifests so that changed and added legacy files resolve to mod
 * chunks. PreprocessLegacyFiles walks each collector. It opens the collector's superbundle TOC,
 * which is parsed once per (hash, inPatch) pair and kept in cachedTocs. It then locates the
 * manifest chunk, first by the given id and otherwise through TryResolveCollectorManifestChunkId,
 * which scans the collector's EBX payload. The edited manifest is recompressed and SHA-1 hashed,
 * then recorded in generatedPayloads, modifiedChunks, manifestSizesByCollectorEbx and modifiedEbx
 * for later stages.
 */
using OodleX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Collectors whose superbundle hash is unknown, whose TOC file is absent, or whose
        /// manifest chunk cannot be found are skipped silently; only manifests that actually change
        /// produce output entries.
        /// </summary>
        private static void PreprocessLegacyFiles(FrostbiteFileSystem fs, ModdingCache cache, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<ulong, ModChunkEntry> addedLegacyFiles, Dictionary<string, (Guid id, bool inPatch, uint sbHash)> collectors, Dictionary<ulong, ModEbxEntry> modifiedEbx, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<string, (Guid id, uint payloadSize, uint manifestSize)> manifestSizesByCollectorEbx, Dictionary<(uint Key, bool InPatch), MutableSuperBundleToc> cachedTocs)
        {
            foreach (var kvp in collectors)
            {
                string ebxName = kvp.Key;
                var val = kvp.Value;
                uint sbHash = val.sbHash;
                if (fs.SuperBundleHashToIndex.TryGetValue(sbHash, out int sbIdx))
                {
                    var sb = fs.SuperBundles[sbIdx];
                    string sbName = sb.Name;
                    bool inPatch = val.inPatch;

                    string tocPath = fs.GetTocPath(sbName, inPatch);
                    if (!File.Exists(tocPath)) continue;

                    // Collectors sharing a superbundle and patch flag reuse one parsed TOC instead
                    // of reading the file again.
                    if (!cachedTocs.TryGetValue((sbHash, inPatch), out var mutableToc))
                    {
                        mutableToc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
                        cachedTocs[(sbHash, inPatch)] = mutableToc;
                    }

                    if (!mutableToc.Chunks.TryGetValue(val.id, out var chunk))
                    {
                        if (!TryResolveCollectorManifestChunkId(fs, cache, mutableToc, sbHash, inPatch, ebxName, out Guid inferredId) ||
                            !mutableToc.Chunks.TryGetValue(inferredId, out chunk))
                        {
                            continue;
                        }

                        // Only the local tuple copy is changed, so later steps in this iteration
                        // use the inferred id.
                        val.id = inferredId;
                    }

                    byte[] chunkPayload = ReadAndDecompressFromCas(fs.GetCasFilePath(chunk.InstallChunkPersistentIndex, chunk.CasFileNumber, chunk.InPatch), chunk.Offset, (int)chunk.Size, 0);

                    MutableChunkFileManifest manifest = MutableChunkFileManifest.Read(chunkPayload);

                    bool needsUpdate = false;
                    // The keys are copied first because the loop stores records back into the
                    // dictionary. On .NET Framework, setting a value through the indexer while
                    // enumerating Keys throws InvalidOperationException.
                    foreach (ulong hash in manifest.RecordsByHash.Keys.ToArray())
                    {
                        if (modifiedLegacyFiles.TryGetValue(hash, out var mod))
                        {
                            // The record is read, edited and stored back under the same hash. With
                            // offset 0 and the mod's logical size, it covers the mod chunk from
                            // its start. The compressed offsets are zeroed.
                            var rec = manifest.RecordsByHash[hash];
                            rec.ChunkId = mod.Id;
                            rec.Offset = 0;
                            rec.Size = mod.LogicalSize;
                            rec.CompressedStartOffset = 0;
                            rec.CompressedEndOffset = 0;
                            manifest.RecordsByHash[hash] = rec;
                            needsUpdate = true;
                        }
                    }

                    // Added files go only into the launch collector; a record whose hash already
                    // exists there is overwritten.
                    if (string.Equals(ebxName, "CORE/ChunkFiles/launch/CFC_GM_Launch", StringComparison.OrdinalIgnoreCase) && addedLegacyFiles.Count > 0)
                    {
                        foreach (var added in addedLegacyFiles)
                        {
                            ulong h = added.Key;
                            ModChunkEntry m = added.Value;
                            manifest.RecordsByHash[h] = new MutableChunkFileManifest.FileRecord
                            {
                                NameHash = h,
                                Name = fs.Profile.IsFC27 ? null : (m.LegacyFileName ?? string.Empty),
                                ChunkId = m.Id,
                                Offset = 0,
                                Size = m.LogicalSize,
                                CompressedStartOffset = 0,
                                CompressedEndOffset = 0
                            };
                            needsUpdate = true;
                        }
                    }

                    if (needsUpdate)
                    {
                        // Write reports the uncompressed and compressed sizes, which are stored
                        // per collector below.
                        byte[] patchedPayload = manifest.Write(out uint uncSize, out uint compSize);
                        byte[] compressedNewPayload = OodleCompression.CompressFrostbiteStream(patchedPayload);
                        byte[] newSha1 = FrostbiteHashes.Sha1(compressedNewPayload);
                        // The compressed payload is keyed by its own SHA-1, the same hash placed
                        // in the chunk entry.
                        generatedPayloads[newSha1] = compressedNewPayload;

                        // FileOffset -1 with Length set to the compressed size and OriginalSize
                        // set to the uncompressed size describes a generated payload rather than
                        // one read from a mod file.
                        modifiedChunks[val.id] = new ModChunkEntry
                        {
                            Id = val.id,
                            LogicalOffset = 0,
                            LogicalSize = 0,
                            Common = new CommonAssetIndex { FileOffset = -1, Length = compressedNewPayload.Length, OriginalSize = (uint)patchedPayload.Length, Sha1 = newSha1, AddBundleNameHashes64 = Array.Empty<ulong>() },
                            AddSuperBundleNameHashes32 = Array.Empty<uint>(),
                            BundleRanges = Array.Empty<(ulong, uint, uint)>()
                        };

                        manifestSizesByCollectorEbx[ebxName] = (val.id, uncSize, compSize);

                        ulong collectorNameHash = FrostbiteHashes.AssetNameHash(ebxName);
                        // An existing entry for the collector EBX is kept as is, so a mod's own
                        // change to that asset is not replaced.
                        if (!modifiedEbx.ContainsKey(collectorNameHash))
                        {
                            modifiedEbx[collectorNameHash] = new ModEbxEntry
                            {
                                Name = ebxName,
                                Common = new CommonAssetIndex { FileOffset = -1, AddBundleNameHashes64 = Array.Empty<ulong>() }
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a chunk id for the collector's manifest when the TOC does not list the expected
        /// one. It locates a cached bundle that contains the collector EBX, confirms the EBX by
        /// name in that bundle's manifest, and decompresses it. It then takes the first 16-byte
        /// window that forms a non-empty Guid present in the TOC's chunks.
        /// </summary>
        private static bool TryResolveCollectorManifestChunkId(FrostbiteFileSystem fs, ModdingCache cache, MutableSuperBundleToc toc, uint sbHash, bool inPatch, string collectorEbxName, out Guid manifestChunkId)
        {
            manifestChunkId = Guid.Empty;

            ulong collectorHash = FrostbiteHashes.AssetNameHash(collectorEbxName);
            var sbData = cache.SuperBundles.FirstOrDefault(s => s.Hash == sbHash && s.InPatch == inPatch);
            // A null CasBundles means there is nothing to scan, so no id can be found.
            if (sbData.CasBundles == null)
            {
                return false;
            }

            foreach (var bundle in sbData.CasBundles)
            {
                // The EBX position in the cached hash list is used as the index into both the
                // inline bundle entries and the manifest's EbxEntries; the range checks below skip
                // bundles where it does not fit.
                int ebxIdx = Array.IndexOf(bundle.EbxEntryHashes, collectorHash);
                if (ebxIdx < 0)
                {
                    continue;
                }

                if (!toc.InlineReadBundles.TryGetValue(bundle.Name, out var inlineBundle))
                {
                    continue;
                }

                var entries = inlineBundle.Entries;
                if (ebxIdx >= entries.Count)
                {
                    continue;
                }

                // The first 4 bytes of the manifest region are skipped, and the length is
                // shortened by the same amount.
                byte[] manifestData = ReadCasSlice(
                    fs.GetCasFilePath(inlineBundle.InstallChunkPersistentIndex, inlineBundle.CasFileNumber, inlineBundle.InPatch),
                    inlineBundle.ManifestOffset + 4,
                    (int)inlineBundle.ManifestSize - 4);
                var manifest = PecmBundleManifest.Read(manifestData, false);
                // The name comparison confirms that this index really is the collector, since two
                // names could share a hash.
                if (ebxIdx >= manifest.EbxEntries.Count || !string.Equals(manifest.EbxEntries[ebxIdx].Name, collectorEbxName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var entry = entries[ebxIdx];
                // The EBX entry's original size is passed as the expected decompressed length.
                byte[] payload = ReadAndDecompressFromCas(
                    fs.GetCasFilePath(entry.InstallChunkPersistentIndex, entry.CasFileNumber, entry.InPatch),
                    entry.Offset,
                    (int)entry.Size,
                    (int)manifest.EbxEntries[ebxIdx].OriginalSize);

                byte[] candidateBytes = new byte[16];
                // The scan moves one byte at a time and stops while 24 bytes remain. For a 40-byte
                // payload, i runs from 0 to 16; a payload shorter than 24 bytes is not scanned,
                // and the next bundle is tried.
                for (int i = 0; i <= payload.Length - 24; i++)
                {
                    Buffer.BlockCopy(payload, i, candidateBytes, 0, 16);
                    // Guid(byte[]) reads its first three fields little-endian, which matches how
                    // the TOC's chunk keys compare.
                    Guid candidate = new Guid(candidateBytes);
                    if (candidate == Guid.Empty || !toc.Chunks.ContainsKey(candidate))
                    {
                        continue;
                    }

                    manifestChunkId = candidate;
                    return true;
                }
            }

            // No bundle yielded a matching id, so the caller skips this collector.
            return false;
        }

    }
}
