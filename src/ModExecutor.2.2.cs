/*
 * Combines resources that several mods replace at once, and offers test and diagnostic entry
 * points around a mod build. For shader depots, BRT tables and stadium registration EBX, each
 * merge method decompresses every mod's payload and folds them into one result. It then
 * recompresses the result, stores it in the generated-payload map under its SHA-1, and points the
 * modified entry, and every modified bundle holding that name, at it. ReadGameEbx finds an asset's
 * bytes through the cache's superbundle layout and a shared TOC cache, and it serves both the base
 * game and a built output folder. The public methods build mod data, dump merged depots, or
 * compare built legacy files against the mods that supplied them, and log the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Rewrites the modifiedRes entry of every resource id that more than one mod supplies so
        /// that it holds a merged shader depot. Each list is passed to ShaderDepot.Merge in its
        /// stored order as (data, meta) pairs. modifiedRes must already hold every key in depots,
        /// because it is indexed without a check. A failure on one depot is logged and the loop
        /// goes on with the next.
        /// </summary>
        private static void MergeShaderDepots(
            Dictionary<ulong, List<ModResEntry>> depots,
            FileStream[] sourceStreams,
            Dictionary<ulong, ModResEntry> modifiedRes,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads,
            Action<string> log)
        {
            foreach (var kv in depots)
            {
                // There is nothing to merge when only one mod supplies the depot, or when SameData
                // finds every copy's header equal to the first one.
                if (kv.Value.Count < 2 || kv.Value.All(r => SameData(r.Common, kv.Value[0].Common)))
                    continue;
                var resName = kv.Value[0].Name;
                try
                {
                    // Each payload is read from the mod's source streams and decompressed to its
                    // recorded OriginalSize before merging.
                    var parts = kv.Value
                        .Select(r => (
                            OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, r.Common), (int)r.Common.OriginalSize),
                            r.ResMeta))
                        .ToList();
                    var (merge, meta) = ShaderDepot.Merge(parts, out var added);
                    var payload = OodleCompression.CompressFrostbiteStream(merge);
                    var sha1 = FrostbiteHashes.Sha1(payload);
                    // The generated bytes are kept under the SHA-1 of the compressed payload, and
                    // the entry's Sha1 below refers to that key.
                    generatedPayloads[sha1] = payload;

                    var e = modifiedRes[kv.Key];
                    var common = e.Common;
                    // The header is rewritten to describe the generated payload: offset -1, the
                    // compressed length, the decompressed size and its SHA-1.
                    common.FileOffset = -1L;
                    common.Length = payload.Length;
                    common.OriginalSize = (uint)merge.Length;
                    common.Sha1 = sha1;
                    // Bundle additions of all contributing mods are joined without duplicates, in
                    // first-seen order; for example {A,B} and {B,C} give {A,B,C}.
                    common.AddBundleNameHashes64 = kv.Value.SelectMany(r => r.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    e.Common = common;
                    e.ResMeta = meta;
                    modifiedRes[kv.Key] = e;

                    // Bundles that already hold this resource by name get the merged entry too, so
                    // their copy does not keep the header from before the merge.
                    foreach (var bundle in modifiedBundles.Values)
                        if (bundle.Res.ContainsKey(resName))
                            bundle.Res[resName] = e;
                    if (log != null)
                        log(T.S(
                            "Stadions: shaderdepot " + resName + " samengevoegd uit " + kv.Value.Count + " mods (" + added + " materialen van de eerdere erbij)",
                            "Stadiums: shader depot " + resName + " merged from " + kv.Value.Count + " mods (" + added + " materials of the earlier ones added)"));
                }
                catch (Exception ex)
                {
                    // modifiedRes and the bundles are only rewritten after merge and compression
                    // succeed, so a failure there leaves their entries as they were.
                    if (log != null)
                        log(T.S(
                            "Let op: shaderdepot " + resName + " niet samengevoegd, alleen de materialen van de laatste mod werken: " + ex.Message,
                            "Warning: shader depot " + resName + " not merged, only the last mod's materials work: " + ex.Message));
                }
            }
        }

        /// <summary>
        /// Follows the same flow as MergeShaderDepots, but for BRT tables. BrtMerge.Merge returns
        /// the merged bytes and meta as a pair, and lists in added the items it brought in from
        /// other mods.
        /// </summary>
        private static void MergeBrtTables(
            Dictionary<ulong, List<ModResEntry>> tables,
            FileStream[] sourceStreams,
            Dictionary<ulong, ModResEntry> modifiedRes,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads,
            Action<string> log)
        {
            foreach (var kv in tables)
            {
                if (kv.Value.Count < 2 || kv.Value.All(r => SameData(r.Common, kv.Value[0].Common)))
                    continue;
                var resName = kv.Value[0].Name;
                try
                {
                    var parts = kv.Value
                        .Select(r => (
                            OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, r.Common), (int)r.Common.OriginalSize),
                            r.ResMeta))
                        .ToList();
                    var merge = BrtMerge.Merge(parts, out var added);
                    // When the merge adds nothing, no payload is generated and the existing entry
                    // in modifiedRes is kept.
                    if (added.Count == 0)
                        continue;

                    var payload = OodleCompression.CompressFrostbiteStream(merge.Item1);
                    var sha1 = FrostbiteHashes.Sha1(payload);
                    generatedPayloads[sha1] = payload;

                    var e = modifiedRes[kv.Key];
                    var common = e.Common;
                    common.FileOffset = -1L;
                    common.Length = payload.Length;
                    common.OriginalSize = (uint)merge.Item1.Length;
                    common.Sha1 = sha1;
                    common.AddBundleNameHashes64 = kv.Value.SelectMany(r => r.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    e.Common = common;
                    e.ResMeta = merge.Item2;
                    modifiedRes[kv.Key] = e;

                    foreach (var bundle in modifiedBundles.Values)
                        if (bundle.Res.ContainsKey(resName))
                            bundle.Res[resName] = e;
                    // Only the part after the last '/' of each added path is logged. For a path
                    // with no '/', LastIndexOf gives -1 and the whole path is kept; "x/y/z"
                    // becomes "z".
                    var names = string.Join(", ", added.Select(p => p.Substring(p.LastIndexOf('/') + 1)));
                    if (log != null)
                        log(T.S(
                                "Stadions: tabel " + resName + " samengevoegd uit " + kv.Value.Count + " mods (erbij: " + names + ")",
                                "Stadiums: table " + resName + " merged from " + kv.Value.Count + " mods (added: " + names + ")"));
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log(T.S(
                            "Let op: tabel " + resName + " niet samengevoegd, alleen die van de laatste mod geldt: " + ex.Message,
                            "Warning: table " + resName + " not merged, only the last mod's applies: " + ex.Message));
                }
            }
        }

        /// <summary>
        /// Merges stadium registration EBX that two or more mods replace, starting from the game's
        /// own copy and applying each mod in list order. Unlike the resource merges there is no
        /// same-data check, so identical copies also go through Apply. Returns, per EBX id, the
        /// name, the uncompressed merged bytes and the owners filled by StadiumRegistration.Apply.
        /// </summary>
        private static Dictionary<ulong, (string Name, byte[] Merged, List<string> Owners)> MergeStadiumRegistrations(
            FrostbiteFileSystem fs,
            ModdingCache cache,
            Dictionary<ulong, List<ModEbxEntry>> registrations,
            FileStream[] sourceStreams,
            Dictionary<ulong, ModEbxEntry> modifiedEbx,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads,
            Action<string> log)
        {
            var merged = new Dictionary<ulong, (string Name, byte[] Merged, List<string> Owners)>();
            // Shared across all registrations, so each superbundle TOC is read at most once per
            // call.
            var tocCache = new Dictionary<(uint Hash, bool InPatch), MutableSuperBundleToc>();
            foreach (var kv in registrations)
            {
                if (kv.Value.Count < 2)
                    continue;
                var name = kv.Value[0].Name;
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The game's copy is both the starting point and the base passed to every
                    // Apply. When it cannot be found, this registration goes to the catch below.
                    var baseBytes = ReadGameEbx(fs, cache, tocCache, name) ?? throw new InvalidDataException("niet gevonden in het spel");
                    var kind = StadiumRegistration.KindOf(name);
                    var merge = baseBytes;
                    var owners = new List<string>();
                    foreach (var mod in kv.Value)
                    {
                        var bytes = OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, mod.Common), (int)mod.Common.OriginalSize);
                        // Each mod is applied on top of the result so far, so mods A, B, C give
                        // Apply(C, Apply(B, Apply(A, base))), with base also passed each time.
                        merge = StadiumRegistration.Apply(kind, merge, baseBytes, bytes, owners);
                    }
                    merged[kv.Key] = (name, merge, owners);

                    var payload = OodleCompression.CompressFrostbiteStream(merge);
                    var sha1 = FrostbiteHashes.Sha1(payload);
                    generatedPayloads[sha1] = payload;
                    // From here the steps match the resource merges, applied to modifiedEbx and to
                    // the bundles' Ebx maps; there is no ResMeta to set.
                    var e = modifiedEbx[kv.Key];
                    var common = e.Common;
                    common.FileOffset = -1L;
                    common.Length = payload.Length;
                    common.OriginalSize = (uint)merge.Length;
                    common.Sha1 = sha1;
                    common.AddBundleNameHashes64 = kv.Value.SelectMany(mod => mod.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    e.Common = common;
                    modifiedEbx[kv.Key] = e;
                    foreach (var bundle in modifiedBundles.Values)
                        if (bundle.Ebx.ContainsKey(name))
                            bundle.Ebx[name] = e;
                    if (log != null)
                        log(T.S(
                            $"Stadions: {name} samengevoegd uit {kv.Value.Count} mods ({string.Join(", ", owners)}) in {sw.ElapsedMilliseconds} ms",
                            $"Stadiums: {name} merged from {kv.Value.Count} mods ({string.Join(", ", owners)}) in {sw.ElapsedMilliseconds} ms"));
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log(T.S(
                            "Let op: stadionregistratie " + name + " niet samengevoegd, alleen het stadion van de laatste mod werkt: " + ex.Message,
                            "Warning: stadium registration " + name + " not merged, only the last mod's stadium works: " + ex.Message));
                }
            }
            return merged;
        }

        /// <summary>
        /// Returns the decompressed bytes of a named EBX, or null when no bundle known to the cache
        /// holds it. Patch superbundles are searched first, because OrderByDescending puts true
        /// before false, and the first match wins. TOC and CAS paths come from fs, so the same
        /// cache can be pointed at the game or at a built folder. TOCs that have been read are kept
        /// in tocs, keyed by superbundle hash and patch flag.
        /// </summary>
        private static byte[] ReadGameEbx(
            FrostbiteFileSystem fs,
            ModdingCache cache,
            Dictionary<(uint Hash, bool InPatch), MutableSuperBundleToc> tocs,
            string name)
        {
            var hash = FrostbiteHashes.AssetNameHash(name);
            foreach (var super in cache.SuperBundles.OrderByDescending(s => s.InPatch))
                foreach (var bundle in super.CasBundles)
                {
                    // The position of the hash in the cached EBX hash array is used as the index
                    // into both the bundle's entries and its manifest, and both are checked below.
                    var entryIndex = Array.IndexOf(bundle.EbxEntryHashes, hash);
                    if (entryIndex < 0)
                        continue;
                    string tocPath = fs.GetTocPath(super.Name, super.InPatch);
                    // A superbundle whose TOC file is missing under this root is skipped, and the
                    // search goes on.
                    if (!File.Exists(tocPath))
                        continue;
                    if (!tocs.TryGetValue((super.Hash, super.InPatch), out var toc))
                        tocs[(super.Hash, super.InPatch)] = toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
                    if (!toc.InlineReadBundles.TryGetValue(bundle.Name, out var inlineBundle))
                        continue;
                    var entries = inlineBundle.Entries;
                    // The manifest is read from the bundle's CAS slice without its first 4 bytes:
                    // the offset is raised by 4 and the size lowered by 4.
                    var manifest = PecmBundleManifest.Read(ReadCasSlice(
                        fs.GetCasFilePath(inlineBundle.InstallChunkPersistentIndex, inlineBundle.CasFileNumber, inlineBundle.InPatch),
                        inlineBundle.ManifestOffset + 4, (int)inlineBundle.ManifestSize - 4), false);
                    // The index must exist in both lists and the manifest name must match the
                    // requested name ignoring case. Otherwise the hash hit is dropped and the
                    // search continues.
                    if (entryIndex >= entries.Count || entryIndex >= manifest.EbxEntries.Count ||
                        !string.Equals(manifest.EbxEntries[entryIndex].Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var entry = entries[entryIndex];
                    // Reads the entry's compressed bytes from its CAS file and decompresses them
                    // to the OriginalSize recorded in the manifest.
                    return ReadAndDecompressFromCas(
                        fs.GetCasFilePath(entry.InstallChunkPersistentIndex, entry.CasFileNumber, entry.InPatch),
                        entry.Offset, (int)entry.Size, (int)manifest.EbxEntries[entryIndex].OriginalSize);
                }
            return null;
        }

        /// <summary>
        /// Runs a full mod build into modDataDir, then reads back from the built files every
        /// stadium registration EBX the mods contain and writes each one to ebxDir. Oodle is
        /// initialised before the cache and the build use compression, and the read-back runs only
        /// once the build has returned.
        /// </summary>
        public static void BuildModDataForTest(
            string gameDir,
            IReadOnlyList<string> fifamodPaths,
            string modDataDir,
            string ebxDir,
            Action<string> log)
        {
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            var cacheDir = Path.Combine(Backend.AppData, "cache");
            var cachePath = Path.Combine(cacheDir, profile.GameCode.ToLowerInvariant() + ".cache");
            var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);

            var fifamodFiles = new List<FifamodFile>();
            var sourcePaths = new List<string>();
            foreach (var path in fifamodPaths)
            {
                // Each mod gets the index its main file will have in sourcePaths, and its numbered
                // parts are appended after it. With A (plus A.01 and A.02) and then B, A gets 0, B
                // gets 3, and sourcePaths is A, A.01, A.02, B.
                fifamodFiles.Add(FifamodFile.Read(path, (ushort)sourcePaths.Count));
                sourcePaths.Add(path);
                // Parts are probed as .01, .02 and so on, and probing stops at the first missing
                // number.
                for (int part = 1; File.Exists(string.Format("{0}.{1:D2}", path, part)); part++)
                    sourcePaths.Add(string.Format("{0}.{1:D2}", path, part));
            }
            ExecuteModBuild(
                fs,
                cache,
                fifamodFiles,
                sourcePaths,
                modDataDir,
                BuildModsManifestJson(fs, fifamodFiles),
                log);

            // The built folder is read with the game's cache, so the bundle layout comes from the
            // game while the TOC and CAS files come from modDataDir.
            var builtFs = new FrostbiteFileSystem(modDataDir, profile);
            var builtTocs = new Dictionary<(uint Hash, bool InPatch), MutableSuperBundleToc>();
            Directory.CreateDirectory(ebxDir);
            // Names are de-duplicated ignoring case, so an EBX supplied by several mods is read
            // back once.
            foreach (var name in fifamodFiles
                .SelectMany(m => m.EbxEntries)
                .Select(e => e.Name)
                .Where(n => StadiumRegistration.KindOf(n) != StadiumRegistration.Kind.None)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var bytes = ReadGameEbx(builtFs, cache, builtTocs, name);
                // The output name is the lower-cased asset name with '/' turned into '_', so
                // "a/B/c" gives "a_b_c.ebx". Names that are not found are only logged.
                if (bytes != null)
                    File.WriteAllBytes(Path.Combine(ebxDir, name.ToLowerInvariant().Replace('/', '_') + ".ebx"), bytes);
                if (log != null)
                    log(name + ": " + (bytes == null ? "niet gevonden" : bytes.Length + " bytes"));
            }
        }

        /// <summary>
        /// Collects, per resource name, the decompressed payload and meta of every mod that
        /// supplies a BRT table or a resource of the res type checked below. For each name with
        /// more than one supplier, it writes the merged bytes as .bin and the meta as .meta in
        /// outDir. There is no same-data check and no build. log is called without a null check, so
        /// a logger must be passed.
        /// </summary>
        public static void DumpMergedShaderDepots(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log)
        {
            OodleCompression.EnsureInitialized(gameDir);
            // Keyed by name ignoring case; each list keeps mod order, which is the order handed to
            // the merges.
            var depots = new Dictionary<string, List<(byte[] Data, byte[] Meta)>>(StringComparer.OrdinalIgnoreCase);
            for (int m = 0; m < fifamodPaths.Count; m++)
            {
                var fifamod = FifamodFile.Read(fifamodPaths[m], (ushort)m);
                using (var stream = new FileStream(fifamodPaths[m], FileMode.Open, FileAccess.Read, FileShare.Read))
                    foreach (var res in fifamod.ResEntries)
                    {
                        // Only entries with the res type checked here, or whose name
                        // BrtMerge.IsTable accepts, are taken; assignment-only entries are
                        // skipped.
                        if ((res.ResType != 1932599365u && !BrtMerge.IsTable(res.Name)) || res.BundleAssignmentOnly)
                            continue;
                        // The payload is read from the mod's main file at FileOffset for Length
                        // bytes, then decompressed to OriginalSize.
                        var payload = new byte[res.Common.Length];
                        stream.Position = res.Common.FileOffset;
                        ReadExact(stream, payload, 0, payload.Length);
                        if (!depots.TryGetValue(res.Name, out var list))
                            depots[res.Name] = list = new List<(byte[], byte[])>();
                        list.Add((OodleCompression.DecompressFrostbiteBytes(payload, (int)res.Common.OriginalSize), res.ResMeta));
                    }
            }
            Directory.CreateDirectory(outDir);
            foreach (var kv in depots.Where(k => k.Value.Count > 1))
            {
                var path = Path.Combine(outDir, kv.Key.Replace('/', '_'));
                // Tables and depots share one dictionary, so they are told apart by name.
                if (BrtMerge.IsTable(kv.Key))
                {
                    var (merge, meta) = BrtMerge.Merge(kv.Value, out var added);
                    File.WriteAllBytes(path + ".bin", merge);
                    File.WriteAllBytes(path + ".meta", meta);
                    log(string.Format("{0}: {1} mods, added: {2}", kv.Key, kv.Value.Count, string.Join(", ", added)));
                }
                else
                {
                    var (merge, meta) = ShaderDepot.Merge(kv.Value, out var added);
                    File.WriteAllBytes(path + ".bin", merge);
                    File.WriteAllBytes(path + ".meta", meta);
                    log(string.Format("{0}: {1} mods, {2} entries, {3} added", kv.Key, kv.Value.Count, ShaderDepot.Entries(merge, meta).Count, added));
                }
            }
        }

        /// <summary>
        /// Compares each legacy file, as the build in modDataDir serves it, with the payload of the
        /// mod that provides it. Results are counted per mod as ok, different or missing, and
        /// summarised at the end. At most 40 individual problems are logged in total.
        /// </summary>
        public static void CheckLegacyInModData(string gameDir, string modDataDir, IReadOnlyList<string> fifamodPaths, Action<string> log)
        {
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            var cache = ModdingCache.LoadOrCreate(fs, Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache"), log);
            var built = new FrostbiteFileSystem(modDataDir, profile);

            var sourcePaths = new List<string>();
            var allMods = new Dictionary<ulong, (string Name, ModChunkEntry Entry, bool Added)>();
            var manifests = new Dictionary<string, (Guid Id, bool InPatch, uint Index)>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in fifamodPaths)
            {
                var fifamodFile = FifamodFile.Read(path, (ushort)sourcePaths.Count);
                sourcePaths.Add(path);
                for (int part = 1; File.Exists(string.Format("{0}.{1:D2}", path, part)); part++)
                    sourcePaths.Add(string.Format("{0}.{1:D2}", path, part));
                // A later mod overwrites an earlier one for the same legacy hash, so each file is
                // checked against the last mod that provides it. Zero hashes and assignment-only
                // entries are left out, as are entries matched by IsBrinemexDbPatch.
                foreach (var e in fifamodFile.ChunkEntries)
                    if (e.LegacyFileNameHash != 0 && !e.BundleAssignmentOnly && !IsBrinemexDbPatch(e))
                        allMods[e.LegacyFileNameHash] = (Path.GetFileNameWithoutExtension(path), e, e.IsLegacyAdded);
                // For a collector key already seen, a later mod replaces the manifest only when
                // IsOutdated is false for it. The first mod to name a key always sets it.
                foreach (var m in fifamodFile.ChunkFileManifestsByCollector)
                    if (!manifests.ContainsKey(m.Key) || !IsOutdated(fs, fifamodFile))
                        manifests[m.Key] = m.Value;
            }
            // One stream per source path, split parts included, indexed like sourcePaths so
            // DecompressModPayload can reach any part. Each is opened with a 64 KiB buffer.
            var modStreams = new FileStream[sourcePaths.Count];
            try
            {
                for (int i = 0; i < modStreams.Length; i++)
                    modStreams[i] = new FileStream(sourcePaths[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
                var tocCache = new Dictionary<(uint Hash, bool InPatch), MutableSuperBundleToc>();
                // Per mod name, the three counters are [0] ok, [1] different and [2] missing.
                var kindStats = new Dictionary<string, int[]>();
                int reported = 0;
                // Sorted by legacy file name, so the report order does not depend on dictionary
                // order.
                foreach (var kv in allMods.OrderBy(k => k.Value.Entry.LegacyFileName))
                {
                    var (modName, entry, added) = kv.Value;
                    int[] stats;
                    if (!kindStats.TryGetValue(modName, out stats))
                        kindStats[modName] = stats = new int[3];
                    // Looked up in the built output through the game cache and the manifests
                    // collected above.
                    var built2 = ReadGameLegacyFile(built, cache, manifests, tocCache, kv.Key);
                    if (built2 == null)
                    {
                        stats[2]++;
                        // reported counts missing and different files together and keeps rising
                        // past 40, so only the first 40 are logged.
                        if (reported++ < 40)
                            log("MISSING " + modName + ": " + entry.LegacyFileName + (added ? " (added)" : ""));
                        continue;
                    }
                    // Files that LegacyMerge recognises are counted as ok once present, with no
                    // byte comparison.
                    if (LegacyMerge.KindOf(entry.LegacyFileName ?? "") != LegacyMerge.Kind.None)
                    {
                        stats[0]++;
                        continue;
                    }
                    var mod = DecompressModPayload(modStreams, entry);
                    // The decompressed payload is cut to LogicalSize when that is set and smaller.
                    // For example, 4096 bytes with a LogicalSize of 4000 keep 4000, while a
                    // LogicalSize of 0 leaves the payload whole.
                    if (mod.Length > entry.LogicalSize && entry.LogicalSize > 0)
                        Array.Resize(ref mod, (int)entry.LogicalSize);
                    if (mod.SequenceEqual(built2))
                        stats[0]++;
                    else
                    {
                        stats[1]++;
                        if (reported++ < 40)
                            log(string.Format("DIFFERENT {0}: {1} ({2} vs {3} bytes)", modName, entry.LegacyFileName, built2.Length, mod.Length));
                    }
                }
                // One summary line per mod name; mods with the same file name stem share a line.
                foreach (var kv in kindStats)
                    log(string.Format("{0}: {1} ok, {2} different, {3} missing", kv.Key, kv.Value[0], kv.Value[1], kv.Value[2]));
            }
            finally
            {
                // Streams that were never opened, because an earlier open threw, are null and are
                // skipped.
                foreach (var s in modStreams)
                    s?.Dispose();
            }
        }
    }
}
