/*
 * Supports modding legacy files that are listed in chunk-file manifests, which collector EBX
 * assets reference through superbundle TOCs. PreprocessLegacyFiles loads each collector's manifest
 * chunk from CAS, points records for modified legacy files at their mod chunks, adds new records
 * to one named collector, and stores each changed manifest as a recompressed payload with matching
 * chunk and EBX entries. ReadGameLegacyFile takes the same TOC-to-manifest path to recover a
 * legacy file's game bytes. Both share cachedTocs, keyed by superbundle hash and patch flag, so a
 * TOC is read from disk at most once while the same dictionary is passed. When a collector's
 * stored manifest chunk id is absent from its TOC, TryResolveCollectorManifestChunkId searches the
 * collector's EBX data for a GUID that the TOC does hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IxdeTor
{
	internal sealed partial class ModExecutor
	{
		/// <summary>
		/// Reads the mod's compressed payload and decompresses it to a known output size, taken
		/// from the entry or derived from the stream's block headers.
		/// </summary>
		private static byte[] DecompressModPayload(FileStream[] sourceStreams, ModChunkEntry chk)
		{
			byte[] payload = ReadModPayload(sourceStreams, chk.Common);
			int logicalSize = (int)chk.LogicalSize;
			// The uint-to-int cast makes sizes above int.MaxValue negative, so they also fall back
			// to summing block headers.
			if (logicalSize <= 0)
			{
				logicalSize = FrostbiteStreamSize(payload);
			}
			return OodleCompression.DecompressFrostbiteBytes(payload, logicalSize);
		}

		/// <summary>
		/// Sums the decompressed sizes of all blocks. Each block starts with two big-endian words:
		/// the low 24 bits of the first give the block's decompressed size, and in the second the
		/// top byte is flags and the low 20 bits the compressed length that follows. For example,
		/// blocks of 0x10000 and 0x8000 return 98304. The walk stops once fewer than 8 header bytes
		/// remain.
		/// </summary>
		private static int FrostbiteStreamSize(byte[] comp)
		{
			int offset = 0;
			int totalSize = 0;
			while (offset + 8 <= comp.Length)
			{
				uint header = FrostbiteHashes.ReadU32BE(comp, offset);
				uint blockInfo = FrostbiteHashes.ReadU32BE(comp, offset + 4);
				int blockSize = (int)(header & 0xFFFFFFu);
				byte flags = (byte)((blockInfo >> 24) & 0xFF);
				int compressedSize = (int)(blockInfo & 0xFFFFF);
				// A full 262144-byte block with zero flags and zero compressed length is taken to
				// occupy 262144 payload bytes, so the offset skips the whole block rather than
				// only its header.
				if (flags == 0 && compressedSize == 0 && blockSize == 262144)
				{
					compressedSize = 262144;
				}
				totalSize += blockSize;
				// Even when compressedSize is 0 the offset grows by 8, so the loop always ends.
				offset += 8 + compressedSize;
			}
			return totalSize;
		}

		/// <summary>
		/// Visits collectors in dictionary order and returns a copy of the first manifest record
		/// for nameHash whose byte range fits inside its decompressed data chunk; returns null if
		/// none does. In each tuple, Item1 is the manifest chunk id, Item2 the patch flag and Item3
		/// the superbundle hash.
		/// </summary>
		private static byte[] ReadGameLegacyFile(FrostbiteFileSystem fs, ModdingCache cache, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs, ulong nameHash)
		{
			foreach (KeyValuePair<string, (Guid, bool, uint)> collector in collectors)
			{
				(Guid, bool, uint) collectorInfo = collector.Value;
				if (fs.SuperBundleHashToIndex.TryGetValue(collectorInfo.Item3, out var sbIndex))
				{
					FrostbiteFileSystem.SuperBundleInfo superBundleInfo = fs.SuperBundles[sbIndex];
					string tocPath = fs.GetTocPath(superBundleInfo.Name, collectorInfo.Item2);
					if (!File.Exists(tocPath))
					{
						continue;
					}
					if (!cachedTocs.TryGetValue((collectorInfo.Item3, collectorInfo.Item2), out var toc))
					{
						toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
						cachedTocs[(collectorInfo.Item3, collectorInfo.Item2)] = toc;
					}
					Guid manifestChunkId = collectorInfo.Item1;
					// When the stored id is missing from the TOC, the id found in the collector's
					// EBX replaces it and must also be in the TOC.
					if (!toc.Chunks.TryGetValue(manifestChunkId, out var manifestChunk) && (!TryResolveCollectorManifestChunkId(fs, cache, toc, collectorInfo.Item3, collectorInfo.Item2, collector.Key, out manifestChunkId) || !toc.Chunks.TryGetValue(manifestChunkId, out manifestChunk)))
					{
						continue;
					}
					string casFilePath = fs.GetCasFilePath(manifestChunk.InstallChunkPersistentIndex, manifestChunk.CasFileNumber, manifestChunk.InPatch);
					MutableChunkFileManifest chunkFileManifest = MutableChunkFileManifest.Read(ReadAndDecompressFromCas(casFilePath, manifestChunk.Offset, (int)manifestChunk.Size, 0));
					if (!chunkFileManifest.RecordsByHash.TryGetValue(nameHash, out var record))
					{
						continue;
					}
					MutableSuperBundleToc.Chunk dataChunk = null;
					// The data chunk may belong to another superbundle, so cached TOCs are tried
					// first, then TOCs of cached superbundles that list the chunk, which are read
					// and cached on demand.
					if (!toc.Chunks.TryGetValue(record.ChunkId, out dataChunk))
					{
						dataChunk = cachedTocs.Values.Select((MutableSuperBundleToc t) => (!t.Chunks.TryGetValue(record.ChunkId, out var found)) ? null : found).FirstOrDefault((MutableSuperBundleToc.Chunk ch) => ch != null);
					}
					if (dataChunk == null)
					{
						foreach (ModdingCache.SuperBundleData sbData in cache.SuperBundles.Where((ModdingCache.SuperBundleData s) => s.Chunks != null && s.Chunks.Contains(record.ChunkId)))
						{
							string otherTocPath = fs.GetTocPath(sbData.Name, sbData.InPatch);
							if (!File.Exists(otherTocPath))
							{
								continue;
							}
							if (!cachedTocs.TryGetValue((sbData.Hash, sbData.InPatch), out var otherToc))
							{
								otherToc = MutableSuperBundleToc.Read(otherTocPath, fs.Profile, false);
								cachedTocs[(sbData.Hash, sbData.InPatch)] = otherToc;
							}
							if (otherToc.Chunks.TryGetValue(record.ChunkId, out dataChunk))
							{
								break;
							}
						}
					}
					if (dataChunk != null)
					{
						string dataCasFilePath = fs.GetCasFilePath(dataChunk.InstallChunkPersistentIndex, dataChunk.CasFileNumber, dataChunk.InPatch);
						byte[] sourceData = ReadAndDecompressFromCas(dataCasFilePath, dataChunk.Offset, (int)dataChunk.Size, 0);
						// The sum is taken in ulong so a large offset plus size cannot wrap; a
						// record that does not fit moves on to the next collector.
						if ((long)((ulong)record.Offset + (ulong)record.Size) <= sourceData.Length)
						{
							byte[] fileData = new byte[record.Size];
							Buffer.BlockCopy(sourceData, (int)record.Offset, fileData, 0, (int)record.Size);
							return fileData;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Rewrites collector manifests for modified and added legacy files, adding each changed
		/// manifest to generatedPayloads, modifiedChunks, manifestSizesByCollectorEbx and, if
		/// absent, modifiedEbx. Collectors whose superbundle or TOC file is missing, or whose
		/// manifest chunk cannot be found, are skipped.
		/// </summary>
		private static void PreprocessLegacyFiles(FrostbiteFileSystem fs, ModdingCache cache, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<ulong, ModChunkEntry> addedLegacyFiles, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<ulong, ModEbxEntry> modifiedEbx, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<string, (Guid, uint, uint)> manifestSizesByCollectorEbx, Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs)
		{
			foreach (KeyValuePair<string, (Guid, bool, uint)> collector in collectors)
			{
				string collectorName = collector.Key;
				(Guid, bool, uint) collectorInfo = collector.Value;
				if (!fs.SuperBundleHashToIndex.TryGetValue(collectorInfo.Item3, out var sbIndex))
				{
					continue;
				}
				FrostbiteFileSystem.SuperBundleInfo superBundleInfo = fs.SuperBundles[sbIndex];
				string tocPath = fs.GetTocPath(superBundleInfo.Name, collectorInfo.Item2);
				if (!File.Exists(tocPath))
				{
					continue;
				}
				if (!cachedTocs.TryGetValue((collectorInfo.Item3, collectorInfo.Item2), out var toc))
				{
					toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
					cachedTocs[(collectorInfo.Item3, collectorInfo.Item2)] = toc;
				}
				if (!toc.Chunks.TryGetValue(collectorInfo.Item1, out var manifestChunk))
				{
					if (!TryResolveCollectorManifestChunkId(fs, cache, toc, collectorInfo.Item3, collectorInfo.Item2, collectorName, out var resolvedId) || !toc.Chunks.TryGetValue(resolvedId, out manifestChunk))
					{
						continue;
					}
					// collectorInfo is a local copy, so the resolved id is used below as the chunk
					// key without changing the collectors dictionary.
					collectorInfo.Item1 = resolvedId;
				}
				string casFilePath = fs.GetCasFilePath(manifestChunk.InstallChunkPersistentIndex, manifestChunk.CasFileNumber, manifestChunk.InPatch);
				MutableChunkFileManifest chunkFileManifest = MutableChunkFileManifest.Read(ReadAndDecompressFromCas(casFilePath, manifestChunk.Offset, (int)manifestChunk.Size, 0));
				bool changed = false;
				// The keys are copied first because the loop writes records back into
				// RecordsByHash.
				foreach (ulong recordHash in chunkFileManifest.RecordsByHash.Keys.ToArray())
				{
					if (modifiedLegacyFiles.TryGetValue(recordHash, out var modChunk))
					{
						MutableChunkFileManifest.FileRecord record = chunkFileManifest.RecordsByHash[recordHash];
						record.ChunkId = modChunk.Id;
						// A redirected record covers the whole mod chunk from offset 0 at its
						// logical size, with the compressed offsets cleared.
						record.Offset = 0u;
						record.Size = modChunk.LogicalSize;
						record.CompressedStartOffset = 0u;
						record.CompressedEndOffset = 0u;
						chunkFileManifest.RecordsByHash[recordHash] = record;
						changed = true;
					}
				}
				// Added files go only into this collector, matched case-insensitively; an added
				// hash that already has a record overwrites it.
				if (string.Equals(collectorName, "CORE/ChunkFiles/launch/CFC_GM_Launch", StringComparison.OrdinalIgnoreCase) && addedLegacyFiles.Count > 0)
				{
					foreach (KeyValuePair<ulong, ModChunkEntry> addedLegacyFile in addedLegacyFiles)
					{
						ulong addedHash = addedLegacyFile.Key;
						ModChunkEntry addedChunk = addedLegacyFile.Value;
						// Under the FC27 profile the record is written with no name; otherwise a
						// missing file name becomes an empty string.
						chunkFileManifest.RecordsByHash[addedHash] = new MutableChunkFileManifest.FileRecord
						{
							NameHash = addedHash,
							Name = (fs.Profile.IsFC27 ? null : (addedChunk.LegacyFileName ?? string.Empty)),
							ChunkId = addedChunk.Id,
							Offset = 0u,
							Size = addedChunk.LogicalSize,
							CompressedStartOffset = 0u,
							CompressedEndOffset = 0u
						};
						changed = true;
					}
				}
				if (changed)
				{
					byte[] manifestData = chunkFileManifest.Write(out var uncompressedSize, out var compressedSize);
					byte[] compressed = OodleCompression.CompressFrostbiteStream(manifestData);
					byte[] sha1 = FrostbiteHashes.Sha1(compressed);
					generatedPayloads[sha1] = compressed;
					// The manifest is written back as a chunk whose payload is located by its
					// SHA-1; if this entry reaches DecompressModPayload, its zero LogicalSize
					// makes the size come from the block headers.
					modifiedChunks[collectorInfo.Item1] = new ModChunkEntry
					{
						Id = collectorInfo.Item1,
						LogicalOffset = 0u,
						LogicalSize = 0u,
						Common = new CommonAssetIndex
						{
							FileOffset = -1L,
							Length = compressed.Length,
							OriginalSize = (uint)manifestData.Length,
							Sha1 = sha1,
							AddBundleNameHashes64 = Array.Empty<ulong>()
						},
						AddSuperBundleNameHashes32 = Array.Empty<uint>(),
						BundleRanges = Array.Empty<(ulong, uint, uint)>()
					};
					// Keeps the sizes reported by Write together with the chunk id, keyed by
					// collector name.
					manifestSizesByCollectorEbx[collectorName] = (collectorInfo.Item1, uncompressedSize, compressedSize);
					ulong collectorHash = FrostbiteHashes.AssetNameHash(collectorName);
					// A bare EBX entry is added only when no entry exists, so an EBX edit already
					// made by a mod is kept.
					if (!modifiedEbx.ContainsKey(collectorHash))
					{
						modifiedEbx[collectorHash] = new ModEbxEntry
						{
							Name = collectorName,
							Common = new CommonAssetIndex
							{
								FileOffset = -1L,
								AddBundleNameHashes64 = Array.Empty<ulong>()
							}
						};
					}
				}
			}
		}

		/// <summary>
		/// Looks through the superbundle's cached CAS bundles for the collector EBX, reads its data
		/// from CAS and returns the first non-empty 16-byte GUID in it that names a chunk in the
		/// TOC.
		/// </summary>
		private static bool TryResolveCollectorManifestChunkId(FrostbiteFileSystem fs, ModdingCache cache, MutableSuperBundleToc toc, uint sbHash, bool inPatch, string collectorEbxName, out Guid manifestChunkId)
		{
			manifestChunkId = Guid.Empty;
			ulong collectorHash = FrostbiteHashes.AssetNameHash(collectorEbxName);
			ModdingCache.SuperBundleData superBundleData = cache.SuperBundles.FirstOrDefault((ModdingCache.SuperBundleData s) => s.Hash == sbHash && s.InPatch == inPatch);
			if (superBundleData.CasBundles == null)
			{
				return false;
			}
			ModdingCache.BundleData[] casBundles = superBundleData.CasBundles;
			foreach (ModdingCache.BundleData bundleData in casBundles)
			{
				int ebxIndex = Array.IndexOf(bundleData.EbxEntryHashes, collectorHash);
				// The EBX hash's position in the cached bundle is reused as the index into the TOC
				// bundle's entries and the bundle manifest's EBX list.
				if (ebxIndex < 0 || !toc.InlineReadBundles.TryGetValue(bundleData.Name, out var bundle) || ebxIndex >= bundle.Entries.Count)
				{
					continue;
				}
				// The first 4 bytes of the stored manifest are skipped before parsing.
				PecmBundleManifest pecmBundleManifest = PecmBundleManifest.Read(ReadCasSlice(fs.GetCasFilePath(bundle.InstallChunkPersistentIndex, bundle.CasFileNumber, bundle.InPatch), bundle.ManifestOffset + 4L, (int)bundle.ManifestSize - 4), false);
				// The name at that index must equal the collector name, so a hash match at a stale
				// position is rejected.
				if (ebxIndex >= pecmBundleManifest.EbxEntries.Count || !string.Equals(pecmBundleManifest.EbxEntries[ebxIndex].Name, collectorEbxName, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = bundle.Entries[ebxIndex];
				byte[] ebxData = ReadAndDecompressFromCas(fs.GetCasFilePath(inlineReadBundleEntry.InstallChunkPersistentIndex, inlineReadBundleEntry.CasFileNumber, inlineReadBundleEntry.InPatch), inlineReadBundleEntry.Offset, (int)inlineReadBundleEntry.Size, (int)pecmBundleManifest.EbxEntries[ebxIndex].OriginalSize);
				byte[] guidBytes = new byte[16];
				// Tries a GUID at every byte offset, stopping 24 bytes before the end; for 100
				// bytes of data, offsets 0 through 76 are checked.
				for (int j = 0; j <= ebxData.Length - 24; j++)
				{
					Buffer.BlockCopy(ebxData, j, guidBytes, 0, 16);
					Guid guid = new Guid(guidBytes);
					if (!(guid == Guid.Empty) && toc.Chunks.ContainsKey(guid))
					{
						manifestChunkId = guid;
						return true;
					}
				}
			}
			return false;
		}
	}
}
