/*
 * Builds diagnostic output from a set of mod packages, either dumping merged results to a folder
 * or comparing rebuilt mod data with each mod's own payloads. Each method readies decompression
 * from the game directory, reads each package with FifamodFile.Read, and opens read-only streams
 * over the package and its part files so that payloads can be fetched by source index. The legacy
 * methods share one flow: detect the game profile, load or build the per-game cache, resolve
 * collectors per mod, then read legacy files by name hash through ReadGameLegacyFile with a shared
 * TOC cache. Streams are closed in finally blocks once every read is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        // Dump-modus: voeg de ShaderDepot-mods (en BRT-tabellen) van déze set samen
        // en schrijf de samengevoegde resultaten naar outDir, voor inspectie.

        public static void DumpMergedShaderDepots(string gameDir, System.Collections.Generic.IReadOnlyList<string> fifamodPaths, string outDir, System.Action<string> log)
        {
            // Decompression has to be ready before any payload below is decompressed.
            OodleCompression.EnsureInitialized(gameDir);
            // Groups decompressed (data, meta) pairs by resource name, ignoring case, in package
            // order, with one pair for each package entry that carries that name.
            var byName = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(byte[] data, byte[] meta)>>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fifamodPaths.Count; i++)
            {
                var mod = FifamodFile.Read(fifamodPaths[i], 0);
                // The order of the array has to match r.Common.SourceId: index 0 is the package
                // itself, followed by its part files in the order they are listed.
                var streams = new[] { fifamodPaths[i] }.Concat(mod.PartFiles).Select(f => new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)).ToArray();
                try
                {
                    foreach (var r in mod.ResEntries)
                    {
                        // 1932599365 = ShaderDepot
                        if (r.ResType != ShaderDepot.ResType && !BrtMerge.IsTable(r.Name)) continue;
                        // Entries that only assign bundles have no payload to read, so they are
                        // skipped.
                        if (r.BundleAssignmentOnly) continue;
                        var raw = new byte[r.Common.Length];
                        { var s = streams[r.Common.SourceId]; s.Position = r.Common.FileOffset; ReadExact(s, raw, 0, raw.Length); }
                        // The list is created the first time a name is seen, so later packages
                        // append after earlier ones and the merge sees them in package order.
                        if (!byName.TryGetValue(r.Name, out var list)) byName[r.Name] = list = new();
                        // Raw bytes are decompressed to OriginalSize here, so both merges work on
                        // plain data and never on compressed bytes.
                        list.Add((OodleCompression.DecompressFrostbiteBytes(raw, (int)r.Common.OriginalSize), r.ResMeta));
                    }
                }
                finally { foreach (var s in streams) s.Dispose(); }
            }
            System.IO.Directory.CreateDirectory(outDir);
            // Only names supplied by two or more packages are merged and written. For example,
            // three packages that share one table give a list of three pairs and produce one .bin
            // and one .meta file, while a name seen once produces nothing.
            foreach (var kv in byName.Where(k => k.Value.Count > 1))
            {
                // Slashes become underscores, so each resource path maps to a single flat file
                // name inside outDir.
                var baseName = System.IO.Path.Combine(outDir, kv.Key.Replace('/', '_'));
                // Tables are merged by BrtMerge and logged with their added keys. Shader depots
                // fall through to ShaderDepot and are logged with an entry count.
                if (BrtMerge.IsTable(kv.Key))
                {
                    var (tData, tMeta) = BrtMerge.Merge(kv.Value, out var added);
                    System.IO.File.WriteAllBytes(baseName + ".bin", tData);
                    System.IO.File.WriteAllBytes(baseName + ".meta", tMeta);
                    log($"{kv.Key}: {kv.Value.Count} mods, added: {string.Join(", ", added)}");
                    continue;
                }
                var (data, meta) = ShaderDepot.Merge(kv.Value, out var added2);
                System.IO.File.WriteAllBytes(baseName + ".bin", data);
                System.IO.File.WriteAllBytes(baseName + ".meta", meta);
                // The entry count is parsed again from the merged output, so it shows what was
                // actually written.
                log($"{kv.Key}: {kv.Value.Count} mods, {ShaderDepot.Entries(data, meta).Count} entries, {added2} added");
            }
        }

        // Vergelijkt de legacy-bestanden van déze set in de moddata met de payloads van de mods.
        public static void CheckLegacyInModData(string gameDir, string modDataDir, System.Collections.Generic.IReadOnlyList<string> fifamodPaths, System.Action<string> log)
        {
            // The profile is detected from the game and the packages, and it drives both file
            // systems and the name of the cache file.
            var detected = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var gameFs = new FrostbiteFileSystem(gameDir, detected);
            // The cache lives under AppData\cache as the lowercased game code plus .cache, the
            // same path the other methods here use.
            var gamePath = System.IO.Path.Combine(Backend.AppData, "cache", detected.GameCode.ToLowerInvariant() + ".cache");
            var gameCache = ModdingCache.LoadOrCreate(gameFs, gamePath, log);
            // A second file system reads the rebuilt mod data from modDataDir, while gameCache
            // still comes from the installed game.
            var userFs = new FrostbiteFileSystem(modDataDir, detected);
            // This is the flat list of every file to open. Its current count is passed to Read
            // before this package's files are added, and the list later becomes the streams array
            // that DecompressModPayload indexes.
            var mods = new System.Collections.Generic.List<string>();
            // Keyed by legacy name hash. A later package overwrites an earlier one, so each file
            // is compared only against the last mod that supplies it.
            var byHash = new System.Collections.Generic.Dictionary<ulong, (string mod, ModChunkEntry entry, bool added)>();
            var collectors = new System.Collections.Generic.Dictionary<string, (System.Guid manifest, bool inPatch, uint superBundle)>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var path in fifamodPaths)
            {
                var mod = FifamodFile.Read(path, (ushort)mods.Count);
                mods.Add(path); mods.AddRange(mod.PartFiles);
                foreach (var entry in mod.ChunkEntries)
                {
                    // Leaves out entries with no legacy name hash, bundle-only entries, and DB
                    // patch, patch, font and intro entries, so they are not part of this
                    // comparison.
                    if (entry.LegacyFileNameHash == 0 || entry.BundleAssignmentOnly || IsBrinemexDbPatch(entry) || BrinemexPatch.IsAny(entry.LegacyFileName) || BrinemexFont.Is(entry.LegacyFileName) || IsIntroManifest(entry))
                        continue;
                    byHash[entry.LegacyFileNameHash] = (System.IO.Path.GetFileNameWithoutExtension(path), entry, entry.IsLegacyAdded);
                }
                foreach (var col in mod.ChunkFileManifestsByCollector)
                {
                    // Een verouderde mod overschrijft een al bekende collector niet.
                    if (collectors.ContainsKey(col.Key) && IsOutdated(gameFs, mod)) continue;
                    // If no earlier package defines this collector, or this mod is current, the
                    // latest package's resolution is stored.
                    collectors[col.Key] = CollectorOf(gameFs, gameCache, mod, col.Key, col.Value, log);
                }
            }
            // Streams are opened in the order of mods, which matches the source indexes assigned
            // during reading, each with a 64 KiB buffer.
            var streams = mods.Select(f => new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1 << 16)).ToArray();
            try
            {
                // TOCs loaded during lookups are kept per (super bundle, patch) pair, so later
                // files in the same super bundle reuse them.
                var cachedTocs = new System.Collections.Generic.Dictionary<(uint superBundle, bool inPatch), MutableSuperBundleToc>();
                // The three counters per mod are: index 0 for ok, 1 for different, 2 for missing.
                var stats = new System.Collections.Generic.Dictionary<string, int[]>();
                // One shared counter limits the MISSING and DIFFERENT detail lines to 40 in total.
                // Counting in stats goes on after that.
                var shown = 0;
                // Ordering by legacy file name keeps the log output in a stable order from run to
                // run.
                foreach (var kv in byHash.OrderBy(k => k.Value.entry.LegacyFileName))
                {
                    var (modName, entry, isAdded) = kv.Value;
                    if (!stats.TryGetValue(modName, out var st)) stats[modName] = st = new[] { 0, 0, 0 };
                    var game = ReadGameLegacyFile(userFs, gameCache, collectors, cachedTocs, kv.Key);
                    if (game == null) { st[2]++; if (shown++ < 40) log("MISSING " + modName + ": " + entry.LegacyFileName + (isAdded ? " (added)" : "")); continue; }
                    // Any kind other than None counts as ok without a byte comparison. A null
                    // name is treated as empty when the kind is detected.
                    if (LegacyMerge.KindOf(entry.LegacyFileName ?? "") != LegacyMerge.Kind.None) { st[0] += 1; continue; }
                    var mod2 = DecompressModPayload(streams, entry);
                    // Trims the payload to LogicalSize when that size is set and smaller. For
                    // example, a 4096-byte payload with LogicalSize 4000 is compared over its
                    // first 4000 bytes, while a LogicalSize of 0 leaves the payload as it is.
                    if (mod2.Length > entry.LogicalSize && entry.LogicalSize > 0) System.Array.Resize(ref mod2, (int)entry.LogicalSize);
                    if (mod2.SequenceEqual(game)) st[0] += 1;
                    else
                    {
                        st[1]++;
                        if (shown++ < 40) log($"DIFFERENT {modName}: {entry.LegacyFileName} ({game.Length} vs {mod2.Length} bytes)");
                        // When this variable names a folder, both versions of each differing file
                        // are written there: .built holds the bytes from the mod data, and .mod
                        // holds the package payload.
                        var d = System.Environment.GetEnvironmentVariable("BRINEMEX_LEGACY_DUMP");
                        if (!string.IsNullOrEmpty(d))
                        {
                            System.IO.Directory.CreateDirectory(d);
                            // An entry without a name falls back to its hash as 16 hex digits.
                            var nm = (entry.LegacyFileName ?? kv.Key.ToString("x16")).Replace('/', '_');
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(d, nm + ".built"), game);
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(d, nm + ".mod"), mod2);
                        }
                    }
                }
                foreach (var kv in stats) log($"{kv.Key}: {kv.Value[0]} ok, {kv.Value[1]} different, {kv.Value[2]} missing");
            }
            finally { foreach (var s in streams) s.Dispose(); }
        }

        // Test van ResolveCollector tegen de echte speldata: welke super bundles kennen de EBX.
        public static int ProbeCollector(string gameDir, string name, System.Action<string> log)
        {
            // No packages are given, so the profile comes from the game alone.
            var detected = DetectGameProfile(gameDir, new string[0]);
            OodleCompression.EnsureInitialized(gameDir);
            var gameFs = new FrostbiteFileSystem(gameDir, detected);
            var gameCache = ModdingCache.LoadOrCreate(gameFs, System.IO.Path.Combine(Backend.AppData, "cache", detected.GameCode.ToLowerInvariant() + ".cache"), log);
            var hash = FrostbiteHashes.AssetNameHash(name);
            var hits = 0;
            foreach (var sb in gameCache.SuperBundles)
            {
                // Counts the CAS bundles whose EBX hash list contains the name's hash. The value
                // -1 marks a super bundle that has no bundle list in the cache, and both -1 and 0
                // are skipped.
                int n = sb.CasBundles?.Count(b => b.EbxEntryHashes != null && b.EbxEntryHashes.Contains(hash)) ?? -1;
                if (n <= 0) continue;
                hits++;
                log($"  {sb.Name} (patch {sb.InPatch}, hash {sb.Hash}): {n} bundles met de EBX");
            }
            // The count of super bundles without a bundle list is reported because those could not
            // be searched above.
            log($"{hits} super bundles met {name}; super bundles zonder bundellijst in de cache: {gameCache.SuperBundles.Count(s => s.CasBundles == null)} van {gameCache.SuperBundles.Length}");
            // Runs the real resolver for comparison with the scan. The method returns 0 when the
            // collector is found and 1 otherwise.
            var resolved = ResolveCollector(gameFs, gameCache, name, out var c);
            log(resolved ? $"gevonden: manifest {c.chunk}, patch {c.patch}, super bundle {c.sb}" : "niet gevonden");
            return resolved ? 0 : 1;
        }

        // Voegt alle legacy-chunks van déze set samen en schrijft ze naar outDir.
        // Met BRINEMEX_COMPDATA_DUMP=1 ook de compdata naar outDir\compdata.

        public static void DumpMergedLegacy(string gameDir, System.Collections.Generic.IReadOnlyList<string> fifamodPaths, string outDir, System.Action<string> log)
        {
            var detected = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var gameFs = new FrostbiteFileSystem(gameDir, detected);
            var gamePath = System.IO.Path.Combine(Backend.AppData, "cache", detected.GameCode.ToLowerInvariant() + ".cache");
            var gameCache = ModdingCache.LoadOrCreate(gameFs, gamePath, log);

            // Packages are read in two passes. All of them are read first, so that Prune and
            // ChangedLegacyFiles see the whole set before any entry is sorted.
            var mods = new System.Collections.Generic.List<string>();
            var byHash = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<(FifamodFile mod, ModChunkEntry entry)>>();
            var collectors = new System.Collections.Generic.Dictionary<string, (System.Guid manifest, bool inPatch, uint superBundle)>(System.StringComparer.OrdinalIgnoreCase);
            var names = new System.Collections.Generic.Dictionary<ulong, string>();
            // Holds the file names, without extension, of packages that IsOutdated reports, and is
            // passed to MergeAll.
            var outdatedModNames = new System.Collections.Generic.HashSet<string>();
            var brinemexPatch = new System.Collections.Generic.List<(FifamodFile mod, ModChunkEntry entry)>();
            var eaUpdates = new System.Collections.Generic.List<(FifamodFile mod, ModChunkEntry entry)>();
            var dbPatchChunks = new System.Collections.Generic.List<(FifamodFile mod, ModChunkEntry entry)>();
            var modFiles = new System.Collections.Generic.List<FifamodFile>();
            foreach (var path in fifamodPaths)
            {
                var mod = FifamodFile.Read(path, (ushort)mods.Count);
                modFiles.Add(mod);
                mods.Add(path); mods.AddRange(mod.PartFiles);
            }
            // Prune runs on the full list before sorting starts, using IsBrinemexDbPatch as its
            // test.
            PatchCarrier.Prune(modFiles, IsBrinemexDbPatch);
            var changedLegacy = ChangedLegacyFiles(modFiles);
            foreach (var mod in modFiles)
            {
                var modPath = mod.Header.Path;
                foreach (var entry in mod.ChunkEntries)
                {
                    // The order of the branches matters. Patch chunks, EA updates and DB patches
                    // go to their own lists first. Entries that AsAdded reports, except merge
                    // markers, are skipped. Only the remaining entries with a name hash and a
                    // payload reach byHash.
                    if (BrinemexPatch.IsAny(entry.LegacyFileName)) brinemexPatch.Add((mod, entry));
                    else if (IsEaUpdatePatch(entry)) eaUpdates.Add((mod, entry));
                    else if (IsBrinemexDbPatch(entry)) dbPatchChunks.Add((mod, entry));
                    else if (entry.LegacyFileNameHash != 0 && AsAdded(entry, changedLegacy) && !LegacyMerge.IsMergeMarker(entry.LegacyFileName))
                        continue;
                    else if (entry.LegacyFileNameHash != 0 && !entry.BundleAssignmentOnly)
                    {
                        if (!byHash.TryGetValue(entry.LegacyFileNameHash, out var list)) byHash[entry.LegacyFileNameHash] = list = new();
                        // Keeps at most one entry per package for each hash. A repeat from the
                        // same package replaces the earlier one and moves to the end of the list.
                        list.RemoveAll(x => ReferenceEquals(x.mod, mod));
                        list.Add((mod, entry));
                        names[entry.LegacyFileNameHash] = entry.LegacyFileName;
                    }
                }
                foreach (var col in mod.ChunkFileManifestsByCollector)
                {
                    // Een verouderde mod overschrijft een al bekende collector niet.
                    if (collectors.ContainsKey(col.Key) && IsOutdated(gameFs, mod)) continue;
                    collectors[col.Key] = CollectorOf(gameFs, gameCache, mod, col.Key, col.Value, log);
                }
                if (IsOutdated(gameFs, mod)) outdatedModNames.Add(System.IO.Path.GetFileNameWithoutExtension(modPath));
            }
            var streams = mods.Select(f => new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1 << 16)).ToArray();
            try
            {
                var cachedTocs = new System.Collections.Generic.Dictionary<(uint superBundle, bool inPatch), MutableSuperBundleToc>();
                // Each payload is wrapped in a function so that only the files MergeAll asks for
                // get decompressed. Each version keeps its mod name and file name, in package
                // order.
                var datas = byHash.ToDictionary(kv => kv.Key, kv => kv.Value.Select(v => ((string modName, string @file, System.Func<byte[]> data))(System.IO.Path.GetFileNameWithoutExtension(v.mod.Header.Path), v.entry.LegacyFileName, () => DecompressModPayload(streams, v.entry))).ToList());
                // Game files are read here through gameFs from the installed game, whereas
                // CheckLegacyInModData reads from the mod data.
                System.Func<ulong, byte[]> gameFile = h => ReadGameLegacyFile(gameFs, gameCache, collectors, cachedTocs, h);
                // Set on a static before MergeAll is called, so the merge can use the compdata
                // patch texts, decoded as UTF-8.
                LegacyMerge.CompdataPatches = brinemexPatch.Where(p => BrinemexPatch.IsCompdata(p.entry.LegacyFileName)).Select(p => (System.IO.Path.GetFileNameWithoutExtension(p.mod.Header.Path), p.entry.LegacyFileName, System.Text.Encoding.UTF8.GetString(DecompressModPayload(streams, p.entry)))).ToList();
                // The last callback supplies extra text patches only for the DB legacy path and
                // returns null for every other file.
                var result = LegacyMerge.MergeAll(datas, gameFile, outdatedModNames, log, null, file =>
                {
                    // Voor de spel-DB: de EA-updates, de DB-patches van de mods en de eigen patches van de gebruiker.
                    if (!string.Equals(file, DbLegacyPath, System.StringComparison.OrdinalIgnoreCase)) return null;
                    return eaUpdates.Select(p => ("ea-update:" + System.IO.Path.GetFileNameWithoutExtension(p.mod.Header.Path) + "|" + System.IO.Path.GetFileName(p.entry.LegacyFileName), System.Text.Encoding.UTF8.GetString(DecompressModPayload(streams, p.entry))))
                        .Concat(dbPatchChunks.Select(p => (System.IO.Path.GetFileName(p.mod.Header.Path) + ": " + p.entry.LegacyFileName, System.Text.Encoding.UTF8.GetString(DecompressModPayload(streams, p.entry)))))
                        .Concat(DbBundle.UserPatches()).ToList();
                });
                // Patch deltas run after the merge so they apply to the merged tables.
                if (brinemexPatch.Count > 0)
                {
                    // Tabel-bron voor de delta's: eerst het samengevoegde bestand, anders de laatste mod-versie ervan.
                    System.Func<string, byte[]> table = path =>
                    {
                        var h = FrostbiteHashes.Fnv1_64_Lower(path);
                        if (result.Files.TryGetValue(h, out var merged)) return merged;
                        // The last item in versions is the latest package's copy, because lists
                        // follow package order.
                        return datas.TryGetValue(h, out var versions) && versions.Count > 0 ? versions[versions.Count - 1].data() : null;
                    };
                    var brinemexMods = brinemexPatch.Select(p => (System.IO.Path.GetFileNameWithoutExtension(p.mod.Header.Path), p.entry.LegacyFileName, System.Text.Encoding.UTF8.GetString(DecompressModPayload(streams, p.entry)))).ToList();
                    // Names under data/loc/ that end in .db, taken from the names the packages
                    // supplied, are passed without duplicates to Apply.
                    var gameRevs = names.Values.Where(n => n.StartsWith("data/loc/", System.StringComparison.OrdinalIgnoreCase) && n.EndsWith(".db", System.StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
                    // The writer callback stores each output in result.Files and records its path
                    // in names, so the loop below can name the file.
                    BrinemexPatch.Apply(brinemexMods, table, (path, bytes) => { var h = FrostbiteHashes.Fnv1_64_Lower(path); result.Files[h] = bytes; names[h] = path; }, p => gameFile(FrostbiteHashes.Fnv1_64_Lower(p)), gameRevs, log);
                }
                System.IO.Directory.CreateDirectory(outDir);
                // Every key in result.Files needs an entry in names, and both byHash and the patch
                // writer fill it.
                foreach (var kv in result.Files)
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, names[kv.Key].Replace('/', '_')), kv.Value);
                // Compdata is written only when the variable is exactly "1" and the merge produced
                // compdata.
                if (System.Environment.GetEnvironmentVariable("BRINEMEX_COMPDATA_DUMP") == "1" && result.Compdata != null)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(outDir, "compdata"));
                    foreach (var kv in result.Compdata)
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, "compdata", kv.Key + ".txt"), kv.Value);
                }
                log($"{result.Files.Count} files, compids {result.Compids}");
            }
            finally { foreach (var s in streams) s.Dispose(); }
        }

        // Schrijft de voorbereide bestanden van de ingebouwde MenuFlow-mod naar outDir, ter inspectie.

        public static void DumpMenuFlow(string gameDir, string outDir, System.Action<string> log)
        {
            // MenuFlow.With gets the game directory and the list { "-" }, and the first built-in
            // entry is taken. A null result means MenuFlow is not active.
            var menu = MenuFlow.With(gameDir, new[] { "-" }).FirstOrDefault(MenuFlow.IsBuiltIn);
            if (menu == null) { log("MenuFlow is off (setting, or not FC 27)"); return; }
            var detected = DetectGameProfile(gameDir, new[] { menu });
            OodleCompression.EnsureInitialized(gameDir);
            var gameFs = new FrostbiteFileSystem(gameDir, detected);
            var gameCache = ModdingCache.LoadOrCreate(gameFs, System.IO.Path.Combine(Backend.AppData, "cache", detected.GameCode.ToLowerInvariant() + ".cache"), log);
            // Prepares MenuFlow with this single package only. A null result ends the dump without
            // writing anything.
            var files = PrepareMenuFlow(gameFs, gameCache, new System.Collections.Generic.List<FifamodFile> { FifamodFile.Read(menu, 0) }, log);
            if (files == null) return;
            System.IO.Directory.CreateDirectory(outDir);
            // The middle element of each value is not used; only the name and the data are
            // written, and each size is logged.
            foreach (var (name, _, data) in files.Values)
            {
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, name.Replace('/', '_')), data);
                log($"{name}: {data.Length} bytes");
            }
        }
    }
}
