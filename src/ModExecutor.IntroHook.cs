/*
 * Builds the generated EBX for the stadium intro hook, and offers developer dumps of that hook,
 * the crowd-cards hook, a test mod build and merged commentary banks. BuildIntroHook decodes each
 * mod's intro manifest, drops intros whose asset no mod ships, and has IntroHook.Build produce EBX
 * from game files that ReadGameEbx finds. It then compresses each result, stores the payload in
 * generatedPayloads under its SHA-1, and points modifiedEbx and any bundle already holding that
 * name at it. The dump methods read the mods, open one stream per mod file and part file in
 * source-id order, run the build and write the results to a folder. ReadGameEbx shares a
 * dictionary of tables of contents, keyed by superbundle hash and patch flag, so each one is read
 * once per run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxdeTor {
    internal sealed partial class ModExecutor {

        // Intro van eigen stadions: de intro-lijsten uit de mods worden samen
        // opgebouwd tot één haak. Geen lijst → geen haak, en dan gelden de eigen
        // kopieën van de EA-bestanden in de mods.
        private static Dictionary<string, byte[]> BuildIntroHook(FrostbiteFileSystem fs, ModdingCache cache,
            List<FifamodFile> mods, List<(FifamodFile Mod, ModChunkEntry Entry)> manifests,
            Dictionary<string, List<string>> copies, FileStream[] sourceStreams,
            Dictionary<ulong, ModEbxEntry> modifiedEbx, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads, Action<string> log) {
            // Keyed by source and flags. It is declared before the try so the catch can still
            // describe what was collected when building fails.
            var entries = new Dictionary<(string Source, int Flags), IntroHook.Entry>();
            try {
                // The stopwatch times the whole build for the closing log line.
                var timer = Stopwatch.StartNew();
                foreach (var (mod, entry) in manifests) {
                    // The manifest payload is decompressed and decoded as UTF-8 JSON. The mod's
                    // file name without extension is passed as the source label.
                    string json = Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, entry));
                    IntroHook.ReadManifest(entry.LegacyFileName, json, Path.GetFileNameWithoutExtension(mod.Header.Path), entries);
                }
                // Alleen intro's waarvan de asset in een van de mods zit tellen mee.
                var assets = new HashSet<string>(
                    mods.SelectMany(m => m.EbxEntries).Where(e => !e.BundleAssignmentOnly).Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
                // ToList takes a snapshot first, because removing from entries while enumerating
                // it directly would throw. The asset set only holds EBX entries that are not
                // bundle-assignment-only and is case-insensitive.
                foreach (var kv in entries.Where(kv => !assets.Contains(kv.Value.Asset)).ToList()) {
                    entries.Remove(kv.Key);
                    if (log != null) log(T.S(
                        "Let op: intro " + kv.Value + " van " + kv.Value.Source + ": " + kv.Value.Asset + " zit in geen van de mods, overgeslagen",
                        "Warning: intro " + kv.Value + " of " + kv.Value.Source + ": " + kv.Value.Asset + " is in none of the mods, skipped"));
                }
                // Returns null rather than an empty map; the dump methods turn null into an error.
                if (entries.Count == 0) return null;

                // The TOC cache is shared by every ReadGameEbx call that IntroHook.Build makes
                // during this run.
                var tocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
                var built = new List<string>();
                // A game EBX that cannot be found throws InvalidDataException. The catch below
                // turns this into a logged warning and a null result, so no partial hook is
                // returned.
                var files = IntroHook.Build(name => ReadGameEbx(fs, cache, tocs, name)
                    ?? throw new InvalidDataException(name + " niet gevonden in het spel"), entries.Values, built);
                foreach (string line in built) if (log != null) log(T.S("Intro: " + line, "Intro: " + line));

                var compressedFiles = new Dictionary<string, byte[]>();
                foreach (var kv in files) {
                    compressedFiles[kv.Key] = OodleCompression.CompressFrostbiteStream(kv.Value);
                    string name = kv.Key;
                    byte[] ebx = kv.Value;
                    // When BRINEMEX_INTRO_DUMP is set, each uncompressed EBX is also written
                    // there, named by its last path segment plus .ebx.
                    string introDump = Environment.GetEnvironmentVariable("BRINEMEX_INTRO_DUMP");
                    if (!string.IsNullOrEmpty(introDump)) {
                        Directory.CreateDirectory(introDump);
                        File.WriteAllBytes(Path.Combine(introDump, name.Substring(name.LastIndexOf('/') + 1) + ".ebx"), ebx);
                    }
                }
                foreach (var kv in files) {
                    string name = kv.Key;
                    byte[] ebx = kv.Value;
                    ulong nameHash = FrostbiteHashes.AssetNameHash(name);
                    // The SHA-1 is taken over the compressed bytes and becomes the key in
                    // generatedPayloads. The dumps pass a ByteArrayHashComparer so that arrays
                    // with equal content match.
                    byte[] compressed = compressedFiles[name];
                    byte[] sha1 = FrostbiteHashes.Sha1(compressed);
                    generatedPayloads[sha1] = compressed;
                    ModEbxEntry entry;
                    // An existing entry, such as a mod's own copy of the EA file seeded by
                    // DumpIntroHook, is reused so its other fields are kept. Otherwise a fresh
                    // entry with no extra bundles is made.
                    entry = modifiedEbx.TryGetValue(nameHash, out var existing) ? existing
                        : new ModEbxEntry { Name = name, Common = new CommonAssetIndex { AddBundleNameHashes64 = Array.Empty<ulong>() } };
                    // The offset is set to -1 and the hash to the generated payload's SHA-1.
                    // Length is the compressed size and OriginalSize the uncompressed EBX size.
                    var common = entry.Common;
                    common.FileOffset = -1L;
                    common.Length = compressed.Length;
                    common.OriginalSize = (uint)ebx.Length;
                    common.Sha1 = sha1;
                    entry.Common = common;
                    modifiedEbx[nameHash] = entry;
                    // Bundels die deze EBX al bevatten krijgen de nieuwe ingang,
                    // anders houden ze de oude EBX.
                    foreach (var bundle in modifiedBundles.Values) {
                        // The lookup is case-insensitive and only the first matching key in each
                        // bundle is replaced.
                        string ebxName = bundle.Ebx.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                        if (ebxName != null) bundle.Ebx[ebxName] = entry;
                    }
                    // copies maps an EA file name to the mods that carry their own copy of it.
                    // This only affects the log.
                    if (copies.TryGetValue(name, out var ebxCopyMods) && log != null)
                        log(T.S("Intro: " + string.Join(", ", ebxCopyMods) + " brengt een eigen kopie van " + name.Substring(name.LastIndexOf('/') + 1) + " mee; de opgebouwde haak gaat voor",
                            "Intro: " + string.Join(", ", ebxCopyMods) + " carries its own copy of " + name.Substring(name.LastIndexOf('/') + 1) + "; the built hook wins"));
                }
                var withList = new HashSet<string>(manifests.Select(m => Path.GetFileNameWithoutExtension(m.Mod.Header.Path)), StringComparer.OrdinalIgnoreCase);
                // Mods that carry a rebuilt EA file but gave no intro manifest are each warned
                // once, thanks to Distinct.
                foreach (string m in copies
                            .Where(kv => files.ContainsKey(kv.Key)).SelectMany(kv => kv.Value).Distinct().Where(m => !withList.Contains(m)))
                    if (log != null) log(T.S(
                        "Let op: " + m + " brengt EA's intro-bestanden mee zonder intro-lijst; zijn luchtopname speelt nu niet (een nieuwe versie van die mod lost dat op)",
                        "Warning: " + m + " carries EA's intro files without an intro list; its aerial video does not play now (a new version of that mod fixes it)"));
                // manifests.Count counts manifest chunks, not mods, so a mod with several lists is
                // counted more than once.
                if (log != null) log(T.S(
                    "Intro van eigen stadions: haak gebouwd uit " + manifests.Count + " lijsten (" + IntroHook.Describe(entries.Values) + ") in " + timer.ElapsedMilliseconds + " ms",
                    "Own stadiums' intro: hook built from " + manifests.Count + " lists (" + IntroHook.Describe(entries.Values) + ") in " + timer.ElapsedMilliseconds + " ms"));
                return files;
            } catch (Exception ex) {
                // Every exception ends here and is logged, never rethrown. Changes already made to
                // generatedPayloads, modifiedEbx and the bundles before the exception stay in
                // place.
                if (log != null) log(T.S(
                    "Let op: intro van eigen stadions niet gebouwd (" + IntroHook.Describe(entries.Values) + "): " + ex.Message + ". De kopieën in de mods blijven.",
                    "Warning: own stadiums' intro not built (" + IntroHook.Describe(entries.Values) + "): " + ex.Message + ". The mods' copies stay."));
                return null;
            }
        }

        // De haak-EBX naar een map, zonder het spel te raken.
        public static void DumpIntroHook(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log) {
            // Oodle is set up before any compressed data is read. The cache file is named after
            // the lower-cased game code.
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
            var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);

            var mods = new List<FifamodFile>();
            var manifests = new List<(FifamodFile Mod, ModChunkEntry Entry)>();
            var eaCopies = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var modifiedEbx = new Dictionary<ulong, ModEbxEntry>();
            var sourcePaths = new List<string>();
            foreach (var path in fifamodPaths) {
                // The source id passed is the number of streams listed so far, so this mod's
                // SourceId values index straight into sourceStreams.
                var mod = FifamodFile.Read(path, (ushort)sourcePaths.Count);
                sourcePaths.Add(path);
                sourcePaths.AddRange(mod.PartFiles);
                mods.Add(mod);
                foreach (var entry in mod.ChunkEntries) if (IsIntroManifest(entry)) manifests.Add((mod, entry));
                // Each mod's own copy of an EA intro file is noted under that mod's name and
                // seeded into modifiedEbx. When several mods carry the same file, the last one
                // read is kept.
                foreach (var e in mod.EbxEntries) if (!e.BundleAssignmentOnly && IntroHook.IsEaFile(e.Name)) {
                    if (!eaCopies.TryGetValue(e.Name, out var copies)) eaCopies[e.Name] = copies = new List<string>();
                    copies.Add(Path.GetFileNameWithoutExtension(path));
                    modifiedEbx[FrostbiteHashes.AssetNameHash(e.Name)] = e;
                }
            }
            // Streams are opened only after every mod has been read, with a 64 KiB buffer, and the
            // finally block disposes them.
            var sourceStreams = OpenAll(sourcePaths, 65536);
            try {
                // Empty bundle and payload maps are passed, so the results only go to disk and the
                // game stays untouched.
                var files = BuildIntroHook(fs, cache, mods, manifests, eaCopies, sourceStreams, modifiedEbx,
                    new Dictionary<ulong, AddedBundleAssets>(), new Dictionary<byte[], byte[]>(ByteArrayHashComparer.Instance), log);
                // The builder swallows its own errors, so a null result is raised here as an
                // exception.
                if (files == null) throw new InvalidDataException("geen haak gebouwd");
                Directory.CreateDirectory(outDir);
                foreach (var kv in files) {
                    File.WriteAllBytes(Path.Combine(outDir, kv.Key.Substring(kv.Key.LastIndexOf('/') + 1) + ".ebx"), kv.Value);
                    // log is called without a null check here, so it must not be null.
                    log(kv.Key + " " + kv.Value.Length);
                }
            } finally { foreach (var s in sourceStreams) s.Dispose(); }
        }

        private static byte[] ReadGameEbx(FrostbiteFileSystem fs, ModdingCache cache,
            Dictionary<(uint, bool), MutableSuperBundleToc> tocs, string name) {
            // De patch gaat voor het basisspel.
            ulong nameHash = FrostbiteHashes.AssetNameHash(name);
            // Superbundles with InPatch true sort first, so a patched EBX is found before the base
            // game's copy.
            foreach (var sb in cache.SuperBundles.OrderByDescending(s => s.InPatch)) {
                foreach (var bundle in sb.CasBundles) {
                    // The position of the name hash in the bundle's hash list is used as the index
                    // into both the TOC entries and the bundle manifest.
                    int index = Array.IndexOf(bundle.EbxEntryHashes, nameHash);
                    if (index < 0) continue;
                    string tocPath = fs.GetTocPath(sb.Name, sb.InPatch);
                    if (!File.Exists(tocPath)) continue;
                    // A TOC is read once and then reused from tocs for every later name in the
                    // same run.
                    if (!tocs.TryGetValue((sb.Hash, sb.InPatch), out var toc))
                        tocs[(sb.Hash, sb.InPatch)] = toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
                    if (!toc.InlineReadBundles.TryGetValue(bundle.Name, out var r)) continue;
                    var entries = r.Entries;
                    // The manifest is read from the CAS file starting 4 bytes past ManifestOffset,
                    // with 4 bytes taken off its size.
                    var manifest = PecmBundleManifest.Read(ReadCasSlice(fs.GetCasFilePath(r.InstallChunkPersistentIndex, r.CasFileNumber, r.InPatch), r.ManifestOffset + 4L, (int)r.ManifestSize - 4), false);
                    // A hash hit only counts if the manifest names the same EBX at that index,
                    // compared case-insensitively, and the index is in range for both lists.
                    // Otherwise the search moves on to the next bundle.
                    if (index >= entries.Count || index >= manifest.EbxEntries.Count
                        || !string.Equals(manifest.EbxEntries[index].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    var e = entries[index];
                    // Size compressed bytes are read at the entry's offset and decompressed to the
                    // manifest's OriginalSize.
                    return ReadAndDecompressFromCas(fs.GetCasFilePath(e.InstallChunkPersistentIndex, e.CasFileNumber, e.InPatch), e.Offset, (int)e.Size, (int)manifest.EbxEntries[index].OriginalSize);
                }
            }
            // Returns null when no superbundle holds the name.
            return null;
        }
        /// <summary>
        /// Builds the mods into modDataDir, once more on a new index when the game's is stale, and
        /// gives the game's profile, the index and the mods as read.
        /// </summary>
        static (FrostbiteGameProfile Profile, ModdingCache Cache, List<FifamodFile> Mods) BuildInto(string gameDir, IReadOnlyList<string> fifamodPaths, string modDataDir, Action<string> log) {
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
            ModdingCache cache = null;
            var mods = new List<FifamodFile>();
            // The lambda reloads the cache and clears and refills mods and sources on every run,
            // so running it again starts from a clean state. cache and mods are captured for use
            // after it.
            AgainOnStaleIndex(gameDir, fifamodPaths, log, () => {
                cache = ModdingCache.LoadOrCreate(fs, cachePath, log);
                mods.Clear();
                var sources = new List<string>();
                foreach (var path in fifamodPaths) {
                    var mod = FifamodFile.Read(path, (ushort)sources.Count);
                    mods.Add(mod);
                    sources.Add(path);
                    sources.AddRange(mod.PartFiles);
                }
                ExecuteModBuild(fs, cache, mods, sources, modDataDir, BuildModsManifestJson(fs, mods), log);
            });
            return (profile, cache, mods);
        }
        public static void BuildModDataForTest(string gameDir, IReadOnlyList<string> fifamodPaths, string modDataDir, string ebxDir, Action<string> log) {
            // These overrides come from environment variables and are set on static members, so
            // they also apply to any later build in the same process.
            LuaScripts.DataDirOverride = Environment.GetEnvironmentVariable("BRINEMEX_LUA_DATA_DIR");
            LuaScripts.WriteData = !string.IsNullOrEmpty(LuaScripts.DataDirOverride);
            string banks = Environment.GetEnvironmentVariable("BRINEMEX_DB_BUNDLE_DIR");
            if (!string.IsNullOrEmpty(banks)) DbBundle.OutDir = banks;
            var (profile, cache, mods) = BuildInto(gameDir, fifamodPaths, modDataDir, log);

            // het spel NA de mod: de EBX van de stadions en van de haken.
            var modFs = new FrostbiteFileSystem(modDataDir, profile);
            var tocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
            Directory.CreateDirectory(ebxDir);
            // Candidates are the mods' EBX names of a stadium kind plus the EA files of both
            // hooks, with duplicates removed case-insensitively.
            foreach (string name in mods.SelectMany(m => m.EbxEntries).Select(e => e.Name)
                .Where(n => StadiumRegistration.KindOf(n) != StadiumRegistration.None)
                .Concat(IntroHook.EaFiles).Concat(CrowdCardsHook.EaFiles).Distinct(StringComparer.OrdinalIgnoreCase)) {
                byte[] ebx;
                // An IOException is tolerated only for the hooks' EA files and counts as not
                // found. For stadium EBX it propagates.
                try { ebx = ReadGameEbx(modFs, cache, tocs, name); }
                catch (IOException) when (IntroHook.IsEaFile(name) || CrowdCardsHook.IsEaFile(name)) { ebx = null; }
                // The name is lower-cased with slashes turned into underscores, for example A/b/C
                // becomes a_b_c.ebx.
                if (ebx != null) File.WriteAllBytes(Path.Combine(ebxDir, name.ToLowerInvariant().Replace('/', '_') + ".ebx"), ebx);
                log?.Invoke(name + ": " + (ebx == null ? "niet gevonden" : ebx.Length + " bytes"));
            }
        }

        // De kaartjes-haak-EBX naar een map, zonder het spel te raken.
        public static void DumpCrowdCardsHook(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log) {
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
            var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);
            var manifests = new List<(FifamodFile Mod, ModChunkEntry Entry)>();
            // holders gets the mod's name once for each EA crowd-cards file that mod carries, so a
            // mod can appear more than once.
            var holders = new List<string>();
            var modifiedEbx = new Dictionary<ulong, ModEbxEntry>();
            var sourcePaths = new List<string>();
            foreach (var path in fifamodPaths) {
                var mod = FifamodFile.Read(path, (ushort)sourcePaths.Count);
                sourcePaths.Add(path);
                sourcePaths.AddRange(mod.PartFiles);
                foreach (var entry in mod.ChunkEntries) if (IsCrowdManifest(entry)) manifests.Add((mod, entry));
                foreach (var e in mod.EbxEntries) if (!e.BundleAssignmentOnly && CrowdCardsHook.IsEaFile(e.Name)) {
                    holders.Add(Path.GetFileNameWithoutExtension(path));
                    modifiedEbx[FrostbiteHashes.AssetNameHash(e.Name)] = e;
                }
            }
            var sourceStreams = OpenAll(sourcePaths, 65536);
            try {
                var files = BuildCrowdCardsHook(fs, cache, manifests, holders, sourceStreams, modifiedEbx,
                    new Dictionary<ulong, AddedBundleAssets>(), new Dictionary<byte[], byte[]>(ByteArrayHashComparer.Instance), log);
                // Both null and an empty result count as failure.
                if (files == null || files.Count == 0) throw new InvalidDataException("geen kaartjes-haak gebouwd");
                Directory.CreateDirectory(outDir);
                foreach (var kv in files) {
                    File.WriteAllBytes(Path.Combine(outDir, kv.Key.Substring(kv.Key.LastIndexOf('/') + 1) + ".ebx"), kv.Value);
                    log(kv.Key + " " + kv.Value.Length);
                }
            } finally { foreach (var s in sourceStreams) s.Dispose(); }
        }

        public static void DumpCommentaryMerge(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log) {
            var profile = DetectGameProfile(gameDir, fifamodPaths);
            OodleCompression.EnsureInitialized(gameDir);
            var fs = new FrostbiteFileSystem(gameDir, profile);
            string cachePath = Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache");
            var cache = ModdingCache.LoadOrCreate(fs, cachePath, log);

            // Every chunk id from every mod is collected and passed to each merge.
            var chunkIds = new HashSet<Guid>();
            var madeBy = new Dictionary<string, List<(byte[] Uncompressed, byte[] ResMeta)>>(StringComparer.OrdinalIgnoreCase);
            var latestEbx = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in fifamodPaths) {
                // Source ids start at 0 for each mod, so res.Common.SourceId indexes this mod's
                // own stream array of the main file followed by its part files.
                var mod = FifamodFile.Read(path, 0);
                foreach (var c in mod.ChunkEntries) chunkIds.Add(c.Id);
                var streams = OpenAll(new[] { path }.Concat(mod.PartFiles).ToArray());
                try {
                    foreach (var ebx in mod.EbxEntries)
                        if (CommentaryMerge.IsBank(ebx.Name) && !ebx.BundleAssignmentOnly) latestEbx.Add(ebx.Name);
                    foreach (var res in mod.ResEntries) {
                        // Only bank resources that carry their own data and exactly 16 bytes of
                        // ResMeta are used.
                        if (!CommentaryMerge.IsBank(res.Name) || res.BundleAssignmentOnly || res.ResMeta == null || res.ResMeta.Length != 16) continue;
                        var payload = new byte[res.Common.Length];
                        var s = streams[res.Common.SourceId];
                        s.Position = res.Common.FileOffset;
                        ReadExact(s, payload, 0, payload.Length);
                        if (!madeBy.TryGetValue(res.Name, out var list)) madeBy[res.Name] = list = new List<(byte[], byte[])>();
                        // Each bank keeps one decompressed payload and its meta per mod resource,
                        // in the order of fifamodPaths.
                        list.Add((OodleCompression.DecompressFrostbiteBytes(payload, (int)res.Common.OriginalSize), res.ResMeta));
                    }
                } finally { foreach (var s in streams) s.Dispose(); }
            }
            Directory.CreateDirectory(outDir);
            var tocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
            int total = 0;
            var timer = Stopwatch.StartNew();
            foreach (var kvm in madeBy) {
                // A bank is merged only if some mod also ships its EBX in full.
                if (!latestEbx.Contains(kvm.Key)) { log(kvm.Key + ": no EBX in the mods"); continue; }
                var game = ReadGameRes(fs, cache, tocs, kvm.Key);
                byte[] gameEbx = ReadGameEbx(fs, cache, tocs, kvm.Key);
                // Banks missing from the game, in either the res or the EBX, are logged and
                // skipped.
                if (game.Item1 == null || gameEbx == null) { log(kvm.Key + ": not in the game"); continue; }
                // Merge returns the new res bytes, meta and bank EBX, and reports how many lines
                // it added.
                var (res, meta, bnk) = CommentaryMerge.Merge(game.Item1, game.Item2, gameEbx, kvm.Value, chunkIds, out int added);
                string baseName = Path.Combine(outDir, kvm.Key.ToLowerInvariant().Replace('/', '_'));
                File.WriteAllBytes(baseName + ".res", res);
                File.WriteAllBytes(baseName + ".meta", meta);
                File.WriteAllBytes(baseName + ".ebx", bnk);
                total += added;
                log(kvm.Key + ": " + kvm.Value.Count + " mod(s), " + added + " lines added");
            }
            // The summary line gives the number of banks that had mod payloads, including skipped
            // ones.
            log(madeBy.Count + " banks, " + total + " lines, " + timer.ElapsedMilliseconds + " ms");
        }
    }
}
