/*
 * Dumps merged legacy files, built-in menu-flow files and merged stadium registrations to a folder
 * without touching the game, and holds the helpers the install path uses to merge legacy files,
 * rebuild the database with row patches, patch menu-flow files and swap in new payloads. Each dump
 * method does the same setup: detect the game profile, initialise Oodle, open the Frostbite file
 * system and load or create the per-game cache. It then reads every mod together with its numbered
 * part files, opening one read stream per file in parse order, and disposes them in a finally.
 * SetLegacyPayload keeps rebuilt payloads in generatedPayloads keyed by the SHA-1 of the
 * compressed bytes and marks the entry with FileOffset -1. The readers check that marker before
 * falling back to the mod streams. PrepareMenuFlow must run before ApplyMenuFlow, which only
 * replaces files already present in modifiedLegacyFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
/// <summary>
/// Oprullen van het fifamod bestand.
/// </summary>
internal sealed partial class ModExecutor
{
    // Schrijft de samengevoegde legacy-bestanden van de opgegeven mods weg, zonder het spel aan te passen.
    public static void DumpMergedLegacy(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log)
    {
        var profile = DetectGameProfile(gameDir, fifamodPaths);
        OodleCompression.EnsureInitialized(gameDir);
        var fs = new FrostbiteFileSystem(gameDir, profile);
        // The cache file is the lowercased game code plus ".cache" under AppData/cache, so each
        // game profile gets its own cache.
        string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
        var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);
        var parsedMods = new List<string>();
        var versions = new Dictionary<ulong, List<(FifamodFile Mod, ModChunkEntry Entry)>>();
        var collectors = new Dictionary<string, (Guid Id, bool Cas, uint TocSbIndex)>(StringComparer.OrdinalIgnoreCase);
        var legacyNames = new Dictionary<ulong, string>();
        var outdatedModNames = new HashSet<string>();
        foreach (var path in fifamodPaths)
        {
            // The index passed is parsedMods.Count before this mod is added, which is the position
            // its main file will have in parsedMods and therefore in streams.
            var mod = FifamodFile.Read(path, (ushort)parsedMods.Count);
            parsedMods.Add(path);
            // Part files path.01, path.02 and so on are added in order until the first missing
            // one. For example, with .01 and .02 present, the main file gets index n and the parts
            // get n+1 and n+2.
            for (int suffix = 1; File.Exists(path + "." + suffix.ToString("D2")); suffix++) parsedMods.Add(path + "." + suffix.ToString("D2"));
            foreach (var chk in mod.ChunkEntries)
            {
                // Entries without a legacy file-name hash are not legacy files and cannot be
                // merged by name, so they are skipped.
                if (chk.LegacyFileNameHash == 0) continue;
                // Added legacy files take part only when named as a merge marker. Database row
                // patches are handled by ApplyBrinemexDbPatches instead.
                if (chk.IsLegacyAdded && !LegacyMerge.IsMergeMarker(chk.LegacyFileName)) continue;
                // Bundle-assignment-only entries and BRINEMEX database row patches carry no merged
                // file content here, so they are skipped.
                if (chk.BundleAssignmentOnly || IsBrinemexDbPatch(chk)) continue;
                List<(FifamodFile Mod, ModChunkEntry Entry)> list;
                if (!versions.TryGetValue(chk.LegacyFileNameHash, out list)) versions[chk.LegacyFileNameHash] = list = new List<(FifamodFile Mod, ModChunkEntry Entry)>();
                // Each mod keeps at most one version per legacy file. A later entry from the same
                // mod replaces its earlier one, and the list stays in mod order.
                list.RemoveAll(v => ReferenceEquals(v.Mod, mod));
                list.Add((mod, chk));
                // The last name seen for a hash becomes the output file name in the dump loop
                // below.
                legacyNames[chk.LegacyFileNameHash] = chk.LegacyFileName;
            }
            foreach (var kv in mod.ChunkFileManifestsByCollector)
                if (!collectors.ContainsKey(kv.Key) || !IsOutdated(fs, mod)) collectors[kv.Key] = kv.Value;
            if (IsOutdated(fs, mod)) outdatedModNames.Add(Path.GetFileNameWithoutExtension(path));
        }
        // streams is indexed exactly like parsedMods, and the payload readers rely on that order.
        var streams = new FileStream[parsedMods.Count];
        try
        {
            for (int i = 0; i < streams.Length; i++)
                streams[i] = new FileStream(parsedMods[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            var cachedTocs = new Dictionary<(uint TocSbIndex, bool Cas), MutableSuperBundleToc>();
            // Each version becomes (mod name, legacy name, lazy reader). A payload is decompressed
            // only when MergeAll calls its reader, so the merge must run inside this try while the
            // streams are open.
            var mergeInput = versions.ToDictionary(kv => kv.Key, kv => kv.Value.Select(v =>
            {
                var entry = v.Entry;
                return (Path.GetFileNameWithoutExtension(v.Mod.Header.Path), entry.LegacyFileName, (Func<byte[]>)(() => DecompressModPayload(streams, entry)));
            }).ToList());
            // The game's own copy of each file is read through ReadGameLegacyFile. cachedTocs is
            // shared across those calls, and no progress callback is passed.
            var merged = LegacyMerge.MergeAll(mergeInput, h => ReadGameLegacyFile(fs, cache, collectors, cachedTocs, h), outdatedModNames, log, null);
            Directory.CreateDirectory(outDir);
            // Slashes in the legacy name become underscores, so "data/db/x.ini" is written as
            // "data_db_x.ini". legacyNames holds a name for every merged hash.
            foreach (var file in merged.Files) File.WriteAllBytes(Path.Combine(outDir, legacyNames[file.Key].Replace('/', '_')), file.Value);
            log($"{merged.Files.Count} files, compids {merged.Compids}");
        }
        finally { foreach (var s in streams) s?.Dispose(); }
    }

    // Een BRINEMEX-rij is het tekstbestand data/db/brinemex_patch/*.tsv.
    private static bool IsBrinemexDbPatch(ModChunkEntry chk)
    {
        // A BRINEMEX row patch must be a legacy entry whose name starts with BrinemexDbPatchFolder
        // and ends with ".tsv", both compared case-insensitively.
        return chk.IsLegacy && chk.LegacyFileName != null
            && chk.LegacyFileName.StartsWith(BrinemexDbPatchFolder, StringComparison.OrdinalIgnoreCase)
            && chk.LegacyFileName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);
    }

    // Eigen databaserij: het hele database-bestand wordt opnieuw gebouwd met de rij erin.
    private static void ApplyBrinemexDbPatches(FrostbiteFileSystem fs, ModdingCache cache,
        List<(FifamodFile Mod, ModChunkEntry Entry)> patches, FileStream[] sourceStreams,
        Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks,
        Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb,
        Dictionary<ulong, AddedBundleAssets> modifiedBundles,
        Dictionary<string, (Guid Id, bool Cas, uint TocSbIndex)> collectors,
        Dictionary<byte[], byte[]> generatedPayloads,
        Dictionary<(uint TocSbIndex, bool Cas), MutableSuperBundleToc> cachedTocs, Action<string> log)
    {
        // This builds the "file.fifamod: legacy/name" list that the log messages use. The fallback
        // path below narrows it.
        string names = string.Join(", ", patches.Select(p => Path.GetFileName(p.Mod.Header.Path) + ": " + p.Entry.LegacyFileName));
        ulong dbHash = FrostbiteHashes.Fnv1_64_Lower(DbLegacyPath);
        ModChunkEntry dbEntry;
        // Rows are only applied to a database that some mod supplies; the game's own database is
        // never rebuilt here.
        if (!modifiedLegacyFiles.TryGetValue(dbHash, out dbEntry))
        {
            if (log != null) log(T.S("Let op: geen database in de mods, rijen niet toegepast (" + names + "). Zet BRINEMEX27-data eronder.", "Warning: no database in the mods, rows not applied (" + names + "). Put BRINEMEX27-data below it."));
            return;
        }
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A negative FileOffset together with a hit in generatedPayloads means an earlier step
            // has already replaced the database. That payload is decompressed to LogicalSize;
            // otherwise the mod's stored payload is read.
            byte[] dbRaw = dbEntry.Common.FileOffset < 0 && generatedPayloads.TryGetValue(dbEntry.Common.Sha1, out byte[] genDb)
                ? OodleCompression.DecompressFrostbiteBytes(genDb, (int)dbEntry.LogicalSize)
                : DecompressModPayload(sourceStreams, dbEntry);
            ulong metaHash = FrostbiteHashes.Fnv1_64_Lower(DbMetaLegacyPath);
            // The meta XML comes from a mod when one changes it, otherwise from the game. A
            // missing meta throws, and the outer catch logs it.
            byte[] meta = modifiedLegacyFiles.TryGetValue(metaHash, out ModChunkEntry metaEntry)
                ? metaEntry.Common.FileOffset < 0 && generatedPayloads.TryGetValue(metaEntry.Common.Sha1, out byte[] genMeta)
                    ? OodleCompression.DecompressFrostbiteBytes(genMeta, (int)metaEntry.LogicalSize)
                    : DecompressModPayload(sourceStreams, metaEntry)
                : ReadGameLegacyFile(fs, cache, collectors, cachedTocs, metaHash);
            if (meta == null) throw new InvalidDataException("data/db/fifa_ng_db-meta.xml niet gevonden in het spel");
            // Each patch is decoded as UTF-8 text. rows[i] belongs to patches[i], and the per-mod
            // fallback depends on that.
            var rows = patches.Select(p => System.Text.Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, p.Entry))).ToList();
            var done = new List<string>();
            string metaXml = System.Text.Encoding.UTF8.GetString(meta);
            byte[] newDb;
            try
            {
                // Whatever EaDbPatch.Apply records in done is logged line by line after a
                // successful rebuild.
                newDb = EaDbPatch.Apply(dbRaw, metaXml, rows, done); // eerst alle rijen samen
            }
            catch (Exception combined)
            {
                // De rijen van de mods kunnen elkaar uitsluiten: dan per mod apart toepassen.
                done.Clear();
                // The fallback restarts from the mods' database and applies each mod's rows on top
                // of the previous result. For example, with three patches where the second throws,
                // the result is Apply(Apply(raw, r0), r2), and ownDone holds the first and third.
                newDb = dbRaw;
                var ownDone = new List<string>();
                for (int pi = 0; pi < patches.Count; pi++)
                {
                    string own = Path.GetFileName(patches[pi].Mod.Header.Path) + ": " + patches[pi].Entry.LegacyFileName;
                    try
                    {
                        // A separate list keeps the partial output of a failed attempt out of
                        // done.
                        var ownApplied = new List<string>();
                        newDb = EaDbPatch.Apply(newDb, metaXml, new[] { rows[pi] }, ownApplied);
                        done.AddRange(ownApplied);
                        ownDone.Add(own);
                    }
                    catch (Exception one)
                    {
                        if (log != null) log(T.S("Let op: eigen databaserijen van " + own + " niet toegepast: " + one.Message + "; die van de andere mods wel", "Warning: own database rows of " + own + " not applied: " + one.Message + "; those of the other mods are"));
                    }
                }
                // When no mod's rows could be applied, the combined error is rethrown so the outer
                // catch logs it with all names.
                if (ownDone.Count == 0) throw combined;
                names = string.Join(", ", ownDone);
            }
            // If the BRINEMEX_DBPATCH_DUMP environment variable holds a path, the rebuilt database
            // is also written there.
            string dump = Environment.GetEnvironmentVariable("BRINEMEX_DBPATCH_DUMP");
            if (!string.IsNullOrEmpty(dump)) File.WriteAllBytes(dump, newDb);
            SetLegacyPayload(dbHash, newDb, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
            if (log != null) log(T.S($"Database: eigen rijen toegepast ({names}) in {sw.ElapsedMilliseconds} ms", $"Database: own rows applied ({names}) in {sw.ElapsedMilliseconds} ms"));
            foreach (string d in done) if (log != null) log("  " + d);
        }
        catch (Exception ex)
        {
            // Any failure before SetLegacyPayload leaves the database entry as the mods supplied
            // it.
            if (log != null) log(T.S("Let op: eigen databaserijen niet toegepast (" + names + "): " + ex.Message, "Warning: own database rows not applied (" + names + "): " + ex.Message));
        }
    }

    /// <summary>
    /// The built-in menu-flow mod's files are read from the game and patched. The result maps each
    /// name hash to its name, patch and patched bytes. It returns null when there is no built-in
    /// mod or when anything fails.
    /// </summary>
    private static Dictionary<ulong, (string Name, Func<string, string> Patch, byte[] Raw)> PrepareMenuFlow(FrostbiteFileSystem fs, ModdingCache cache,
        List<FifamodFile> mods, Action<string> log)
    {
        var builtin = mods.FirstOrDefault(m => MenuFlow.IsBuiltIn(m.Header.Path));
        if (builtin == null) return null;
        try
        {
            // Only the built-in mod's collectors are used, so the game files are located through
            // its manifests alone.
            var builtinCollectors = new Dictionary<string, (Guid Id, bool Cas, uint TocSbIndex)>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in builtin.ChunkFileManifestsByCollector) builtinCollectors[kv.Key] = kv.Value;
            var cachedTocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
            var files = new Dictionary<ulong, (string Name, Func<string, string> Patch, byte[] Raw)>();
            foreach (var f in MenuFlow.Files)
            {
                ulong h = FrostbiteHashes.Fnv1_64_Lower(f.Name);
                // A null result for any file throws, so one unpatchable file disables menu-flow
                // for all files.
                byte[] raw = MenuFlow.Apply(f.Patch, ReadGameLegacyFile(fs, cache, builtinCollectors, cachedTocs, h));
                if (raw == null) throw new InvalidDataException(f.Name);
                files[h] = (f.Name, f.Patch, raw);
            }
            return files;
        }
        catch (Exception ex)
        {
            // On failure the built-in mod is removed from the caller's list before null is
            // returned.
            mods.Remove(builtin);
            if (log != null) log(T.S("Let op: het verbinden met EA in de menu's wordt deze keer niet overgeslagen (het spel is veranderd: " + ex.Message + "). Een nieuwe launcher lost dat op.", "Warning: connecting to EA in the menus is not skipped this time (the game has changed: " + ex.Message + "). A new launcher will fix that."));
            return null;
        }
    }

    /// <summary>
    /// The prepared menu-flow patch is applied to each file that the selected mods actually modify.
    /// </summary>
    private static void ApplyMenuFlow(Dictionary<ulong, (string Name, Func<string, string> Patch, byte[] Raw)> files,
        FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<ulong, FifamodFile> modifiedLegacySourceMod,
        Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb,
        Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
    {
        int done = 0;
        foreach (var f in files)
        {
            ModChunkEntry entry;
            // Files that no mod put into modifiedLegacyFiles are left alone.
            if (!modifiedLegacyFiles.TryGetValue(f.Key, out entry)) continue;
            // By default the patched game version is used.
            byte[] data = f.Value.Raw;
            // Een eigen menu-mod voor hetzelfde bestand: de aanpassing komt op de versie van die mod.
            if (modifiedLegacySourceMod.TryGetValue(f.Key, out FifamodFile source) && !MenuFlow.IsBuiltIn(source.Header.Path))
            {
                byte[] own;
                try
                {
                    // Another mod ships its own copy of this file, so that copy is decoded (from a
                    // generated payload if one exists) and the same patch is applied to it.
                    byte[] ownRaw = entry.Common.FileOffset < 0 && generatedPayloads.TryGetValue(entry.Common.Sha1, out byte[] genOwn)
                        ? OodleCompression.DecompressFrostbiteBytes(genOwn, (int)entry.LogicalSize)
                        : DecompressModPayload(sourceStreams, entry);
                    own = MenuFlow.Apply(f.Value.Patch, ownRaw); // Apply geeft null als het bestand niet meer klopt
                }
                catch { own = null; }
                // If the patch does not fit that copy, or throws, the mod's version stays
                // unchanged and is not counted.
                if (own == null)
                {
                    if (log != null) log(T.S(Path.GetFileName(source.Header.Path) + " heeft een eigen " + Path.GetFileName(f.Value.Name) + ": daar blijft het verbinden met EA zoals die mod het heeft.", Path.GetFileName(source.Header.Path) + " has its own " + Path.GetFileName(f.Value.Name) + ": connecting to EA stays there as that mod has it."));
                    continue;
                }
                data = own;
            }
            SetLegacyPayload(f.Key, data, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
            done++;
        }
        // The summary is logged once, and only if at least one file was replaced.
        if (done > 0 && log != null) log(T.S("De menu's wachten niet op de servers van EA (Instellingen).", "The menus do not wait for EA's servers (Settings)."));
    }

    /// <summary>
    /// For example, a mod with Head 100 on a game with HeadVersion 105 is outdated. With Head 0
    /// only the ExeChangelist comparison can mark it.
    /// </summary>
    private static bool IsOutdated(FrostbiteFileSystem fs, FifamodFile mod)
    {
        // Een versie 0 is onbekend en telt niet als verouderd
        return (mod.Header.Head != 0 && mod.Header.Head < fs.HeadVersion)
            || (mod.Header.ExeChangelist != 0 && mod.Header.ExeChangelist < fs.ExeChangelist);
    }

    // Zet een eigen (niet gecomprimeerde) lading voor een legacy-bestand en werkt elke verwijzing naar dat chunk bij.
    private static void SetLegacyPayload(ulong hash, byte[] raw,
        Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks,
        Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
        Dictionary<byte[], byte[]> generatedPayloads)
    {
        // The raw bytes are compressed, and the SHA-1 of the compressed bytes becomes both the
        // entry's hash and the generatedPayloads key.
        byte[] compressed = OodleCompression.CompressFrostbiteStream(raw);
        byte[] sha1 = FrostbiteHashes.Sha1(compressed);
        generatedPayloads[sha1] = compressed;
        // The dictionary indexer throws if hash is absent. Every caller shown checks
        // modifiedLegacyFiles first.
        ModChunkEntry entry = modifiedLegacyFiles[hash];
        entry.LogicalSize = (uint)raw.Length;
        // Common is copied to a local, edited and assigned back, and entry is stored back under
        // hash.
        CommonAssetIndex c = entry.Common;
        c.FileOffset = -1; // uit een eigen lading
        c.Length = compressed.Length;
        c.OriginalSize = (uint)raw.Length;
        c.Sha1 = sha1;
        entry.Common = c;
        modifiedLegacyFiles[hash] = entry;
        // The same Id is updated only where it already appears in the other maps. No new
        // references are added.
        if (modifiedChunks.ContainsKey(entry.Id)) modifiedChunks[entry.Id] = entry;
        foreach (var m in addedTocChunksBySb.Values) if (m.ContainsKey(entry.Id)) m[entry.Id] = entry;
        foreach (var b in modifiedBundles.Values) if (b.Chunks.ContainsKey(entry.Id)) b.Chunks[entry.Id] = entry;
    }

    private static void MergeLegacyFiles(FrostbiteFileSystem fs, ModdingCache cache,
        Dictionary<ulong, List<(FifamodFile Mod, ModChunkEntry Entry)>> versions, FileStream[] sourceStreams,
        Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks,
        Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
        Dictionary<string, (Guid Id, bool Cas, uint TocSbIndex)> collectors, Dictionary<byte[], byte[]> generatedPayloads,
        Dictionary<(uint TocSbIndex, bool Cas), MutableSuperBundleToc> cachedTocs, Action<string> log)
    {
        // This is the install-time counterpart of DumpMergedLegacy. It uses the caller's streams
        // and writes the results into the modified-file maps.
        Func<ulong, byte[]> read = h => ReadGameLegacyFile(fs, cache, collectors, cachedTocs, h);
        Action<ulong, byte[]> setPayload = (h, raw) => SetLegacyPayload(h, raw, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
        var mergeInput = versions.ToDictionary(kv => kv.Key, kv => kv.Value.Select(v =>
        {
            var entry = v.Entry;
            return (Path.GetFileNameWithoutExtension(v.Mod.Header.Path), entry.LegacyFileName, (Func<byte[]>)(() => DecompressModPayload(sourceStreams, entry)));
        }).ToList());
        // Outdated status is computed from the mods that take part in the merge.
        var outdatedModNames = new HashSet<string>(versions.Values.SelectMany(v => v).Where(v => IsOutdated(fs, v.Mod)).Select(v => Path.GetFileNameWithoutExtension(v.Mod.Header.Path)));
        // Merge progress f from 0 to 1 is mapped onto the range PCollect to PLegacy, so f = 0.5
        // reports the midpoint.
        var merged = LegacyMerge.MergeAll(mergeInput, read, outdatedModNames, log, f => ReportProgress(PCollect + (PLegacy - PCollect) * f));
        foreach (var f in merged.Files)
            if (modifiedLegacyFiles.ContainsKey(f.Key)) setPayload(f.Key, f.Value);
        // A non-null result from LegacyMergeLimits.Write is logged.
        string limits = LegacyMergeLimits.Write(merged.Compids, merged.Compdata);
        if (limits != null && log != null) log(T.S("Competitielimieten verhoogd voor de samengevoegde compdata: " + limits + " (compdata_limits.txt, geldt bij de volgende start van het spel)", "Competition limits raised for the merged compdata: " + limits + " (compdata_limits.txt, applies at the next game start)"));
    }

    // Schrijft de aangepaste menubestanden van de ingebouwde mod weg.
    public static void DumpMenuFlow(string gameDir, string outDir, Action<string> log)
    {
        // MenuFlow.With is given "-" as its mod list, and the built-in mod is picked from the
        // result. Null means menu-flow is off.
        string mod = MenuFlow.With(gameDir, new[] { "-" }).FirstOrDefault(MenuFlow.IsBuiltIn);
        if (mod == null) { log("MenuFlow is off (setting, or not FC 27)"); return; }
        var profile = DetectGameProfile(gameDir, new[] { mod });
        OodleCompression.EnsureInitialized(gameDir);
        var fs = new FrostbiteFileSystem(gameDir, profile);
        string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
        var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);
        // Only the built-in mod is parsed, at index 0. No streams are opened because
        // PrepareMenuFlow reads only from the game.
        var parsed = new List<FifamodFile> { FifamodFile.Read(mod, 0) };
        var prepared = PrepareMenuFlow(fs, cache, parsed, log);
        // A null result means there is nothing to write, and any failure has already been logged.
        if (prepared == null) return;
        Directory.CreateDirectory(outDir);
        foreach (var f in prepared.Values) { File.WriteAllBytes(Path.Combine(outDir, f.Name.Replace('/', '_')), f.Raw); log(f.Name + ": " + f.Raw.Length + " bytes"); }
    }

    // Schrijft de samengevoegde stadionregistraties van de opgegeven mods weg als .ebx-bestanden.
    public static void DumpStadiumRegistrations(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log)
    {
        var profile = DetectGameProfile(gameDir, fifamodPaths);
        OodleCompression.EnsureInitialized(gameDir);
        var fs = new FrostbiteFileSystem(gameDir, profile);
        string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
        var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);
        var versions = new Dictionary<ulong, List<ModEbxEntry>>();
        var gameEntries = new Dictionary<ulong, ModEbxEntry>();
        var parsedMods = new List<string>();
        foreach (var f in fifamodPaths)
        {
            var mod = FifamodFile.Read(f, (ushort)parsedMods.Count);
            parsedMods.Add(f);
            for (int suffix = 1; File.Exists(f + "." + suffix.ToString("D2")); suffix++) parsedMods.Add(f + "." + suffix.ToString("D2"));
            foreach (var e in mod.EbxEntries)
            {
                // Assignment-only entries and entries whose StadiumRegistration.KindOf is 0 are
                // skipped.
                if (e.BundleAssignmentOnly || StadiumRegistration.KindOf(e.Name) == 0) continue;
                // Versions are keyed by asset-name hash and every version is kept, not one per
                // mod. gameEntries ends up holding the last entry seen.
                ulong key = FrostbiteHashes.AssetNameHash(e.Name);
                List<ModEbxEntry> list;
                if (!versions.TryGetValue(key, out list)) versions[key] = list = new List<ModEbxEntry>();
                list.Add(e);
                gameEntries[key] = e;
            }
        }
        var streams = new FileStream[parsedMods.Count];
        try
        {
            for (int i = 0; i < streams.Length; i++)
                streams[i] = new FileStream(parsedMods[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            // The merge gets an empty bundle map and a payload map that compares byte arrays by
            // content.
            var merged = MergeStadiumRegistrations(fs, cache, versions, streams, gameEntries, new Dictionary<ulong, AddedBundleAssets>(), new Dictionary<byte[], byte[]>(ByteArrayHashComparer.Instance), log);
            Directory.CreateDirectory(outDir);
            // Output names are lowercased, slashes become underscores and ".ebx" is appended.
            foreach (var f in merged.Values) File.WriteAllBytes(Path.Combine(outDir, f.Name.ToLowerInvariant().Replace('/', '_') + ".ebx"), f.Payload);
        }
        finally { foreach (var s in streams) s?.Dispose(); }
    }
}
}
