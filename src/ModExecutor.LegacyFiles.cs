/*
 * Finds where the game keeps its collector assets, reads original legacy files out of the game's
 * archives, and merges the legacy-file versions that several mods supply into new compressed
 * payloads. ResolveCollector locates a collector's manifest chunk, and LiveCollector caches that
 * result per install and name. ReadGameLegacyFile uses that manifest to pull one file's bytes by
 * name hash. MergeLegacyFiles builds, per file, a chain of lazily decompressed mod versions and
 * splices squad files into the database chain. It then merges each chain over the game's own file
 * and writes every result into all maps that hold that chunk through SetLegacyPayload. The toc
 * dictionaries passed between these calls let each toc be parsed once per run.
 */
using diskutil;
using BrinemexStyleLibV1;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Prefers the location found in the installed game over the one the mod declares. The
        /// declared triple is returned only when the live lookup fails, and in that case a warning
        /// is logged if a log callback exists.
        /// </summary>
        private static (Guid, bool, uint) CollectorOf(FrostbiteFileSystem fs, ModdingCache cache, FifamodFile mod, string name, (Guid, bool, uint) said, Action<string> log)
        {
            if (LiveCollector(fs, cache, name, out var live))
            {
                // A differing chunk id is logged only when the debug environment variable is
                // exactly "1" and a log callback exists. The live value is returned either way.
                if (live.Item1 != said.Item1 && Environment.GetEnvironmentVariable("BRINEMEX_DEBUG_COLLECTORS") == "1" && log != null)
                    log($"collector {name}: {Path.GetFileNameWithoutExtension(mod.Header.Path)} {said.Item1} -> spel {live.Item1}");
                return live;
            }
            // The warning text depends on whether the mod is the built-in patch carrier, which
            // gets its own wording instead of the mod's file name.
            if (log != null)
                log(PatchCarrier.IsBuiltIn(mod.Header.Path)
                    ? T.S("Let op: de plek van " + name + " in het spel niet gevonden; de patch-drager gebruikt zijn eigen",
                          "Warning: the place of " + name + " in the game not found; the patch carrier uses its own")
                    : T.S("Let op: de plek van " + name + " in het spel niet gevonden; " + Path.GetFileNameWithoutExtension(mod.Header.Path) + " gebruikt zijn eigen",
                          "Warning: the place of " + name + " in the game not found; " + Path.GetFileNameWithoutExtension(mod.Header.Path) + " uses its own"));
            return said;
        }
        private static bool LiveCollector(FrostbiteFileSystem fs, ModdingCache cache, string name, out (Guid, bool, uint) collector)
        {
            // The key joins base path, head version, exe changelist and name, so another install
            // or a game update resolves again instead of reusing an old location.
            var key = fs.BasePath + "|" + fs.HeadVersion + "|" + fs.ExeChangelist + "|" + name;
            // ResolveCollector runs inside the lock, so each key is scanned once while other
            // callers wait. A failed lookup is stored as false as well, so a missing collector is
            // not rescanned on every call.
            lock (liveCollectors)
            {
                if (!liveCollectors.TryGetValue(key, out var hit))
                    liveCollectors[key] = hit = (ResolveCollector(fs, cache, name, out var c), c);
                collector = hit.Item2;
                return hit.Item1;
            }
        }
        /// <summary>
        /// Returns whatever original game files could be read, keyed case-insensitively by the
        /// requested path. The result is empty when there is no game directory, when access is
        /// being swapped, when no collector resolves, or when setup throws. A path that fails or is
        /// not found is simply absent.
        /// </summary>
        internal static Dictionary<string, byte[]> ReadGameLegacyFiles(string gameDir,
            IEnumerable<string> collectorNames, IEnumerable<string> paths)
        {
            var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (string.IsNullOrEmpty(gameDir) || ModSwap.IsIn(gameDir))
                    return result; // De toegang tot het spel wordt verwisseld, of er is er geen.

                var profile = DetectGameProfile(gameDir, null);
                // Initialized before the file system and cache are built, since every later
                // archive read here goes through Oodle decompression.
                OodleCompression.EnsureInitialized(gameDir);
                var fs = new FrostbiteFileSystem(gameDir, profile);
                // The cache file is named after the lower-cased game code, so each game profile
                // keeps its own cache under the app data folder.
                var cache = ModdingCache.LoadOrCreate(fs, Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache"), null);

                // De plek van de verzamelbestanden; zonder een enkele valt er niets te lezen.
                var collectors = new Dictionary<string, (Guid, bool, uint)>(StringComparer.OrdinalIgnoreCase);
                // Each name is resolved on its own: a name that throws or does not resolve is
                // dropped, and a repeated name overwrites the earlier entry.
                foreach (var cn in collectorNames)
                    try { if (ResolveCollector(fs, cache, cn, out var loc)) collectors[cn] = loc; }
                    catch (Exception) { }
                if (collectors.Count == 0)
                    return result;

                // Keyed by superbundle hash and patch flag, and shared across all requested paths,
                // so a toc read for one path is reused for the next.
                var tocCache = new Dictionary<(uint, bool), MutableSuperBundleToc>();
                foreach (var p in paths)
                    try
                    {
                        // Files are looked up by the Fnv1_64_Lower hash of the path, so the path
                        // has to be spelled as the game's manifest hashes it.
                        var bytes = ReadGameLegacyFile(fs, cache, collectors, tocCache, FrostbiteHashes.Fnv1_64_Lower(p));
                        if (bytes != null) result[p] = bytes;
                    }
                    catch (Exception) { }
            }
            catch (Exception) { }
            return result;
        }
        /// <summary>
        /// For each mod, collects the legacy chunks whose name is among the wanted paths and
        /// decompresses them. Mods are visited in order and each write replaces the previous one,
        /// so for a path offered by two mods the later mod's bytes remain.
        /// </summary>
        internal static Dictionary<string, byte[]> ReadModLegacyFiles(IEnumerable<string> modPaths, string gameDir,
            IEnumerable<string> paths)
        {
            var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Chunk names are compared after backslashes become forward slashes, so callers pass
            // forward-slash paths and results are keyed in that form.
            var want = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            try
            {
                // If initialization throws, an empty result comes back before any mod is opened.
                if (!string.IsNullOrEmpty(gameDir))
                    OodleCompression.EnsureInitialized(gameDir);
            }
            catch (Exception) { return result; }
            foreach (var modPath in modPaths)
                try
                {
                    var theirs = FifamodFile.Read(modPath, 0).ChunkEntries
                        .Where(c => c.IsLegacy && c.LegacyFileName != null && want.Contains(c.LegacyFileName.Replace('\\', '/')))
                        .ToList();
                    // A mod with no wanted chunk is skipped without opening its files.
                    if (theirs.Count == 0)
                        continue;
                    // Every file of the mod is opened read-only with read sharing, and the whole
                    // array goes to DecompressModPayload for each chunk.
                    var src = OpenAll(FifamodFile.FilesOf(modPath).ToArray());
                    try
                    {
                        foreach (var chk in theirs)
                            try { result[chk.LegacyFileName.Replace('\\', '/')] = DecompressModPayload(src, chk); }
                            catch (Exception) { }
                    }
                    finally
                    {
                        // Runs even when a payload fails, so every stream opened for this mod is
                        // closed before the next mod.
                        foreach (var s in src)
                            s.Dispose();
                    }
                }
                catch (Exception) { }
            return result;
        }
        /// <summary>
        /// Finds a superbundle and chunk id for a collector using only its own decompressed ebx.
        /// Printable runs in the data become candidate superbundle names, and aligned 16-byte
        /// windows become candidate chunk ids. The first candidate id found in the toc of a
        /// superbundle of one of those names wins, and the result carries that superbundle's name
        /// hash.
        /// </summary>
        internal static bool ResolveCollector(FrostbiteFileSystem fs, ModdingCache cache, string name, out (Guid chunk, bool patch, uint sb) collector)
        {
            collector = default;
            // De inhoud van het verzamelbestand verraadt de superbundle waarin zijn manifest staat.
            var data = ReadEbxByName(fs, cache, name);
            if (data == null)
                return false;
            // De leesbare woorden in het verzamelbestand (kandidaat-superbundle-namen)
            var names = new List<string>();
            var sb = new StringBuilder();
            foreach (var c in data)
                if (c >= 32 && c < 127)
                    sb.Append((char)c);
                else
                {
                    // Only runs of three or more bytes in 32..126 become candidates: a 3-byte run
                    // is kept and a 2-byte run dropped. A run is flushed only by a non-printable
                    // byte, so a run that ends at the end of the data is not added.
                    if (sb.Length > 2)
                        names.Add(sb.ToString());
                    sb.Clear();
                }
            // De kandidaat-chunk-id's: elke 16 byte op een grens van 4
            var guids = new List<Guid>();
            var gb = new byte[16];
            // The windows overlap because the step is 4 and the width 16. A 40-byte buffer gives
            // offsets 0, 4, … 24, which is seven candidates, and all-zero ones are skipped.
            for (int i = 0; i + 16 <= data.Length; i += 4)
            {
                Buffer.BlockCopy(data, i, gb, 0, 16);
                var gv = new Guid(gb);
                if (gv != Guid.Empty)
                    guids.Add(gv);
            }
            // The search order is names in file order, then superbundles with that name, then the
            // patch toc before the base toc, then candidate ids in offset order. The first hit
            // returns at once.
            foreach (var n in names)
                foreach (var fsb in fs.SuperBundles.Where(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase)))
                    foreach (var patch in new[] { true, false })
                    {
                        var tp = fs.GetTocPath(fsb.Name, patch);
                        if (!File.Exists(tp))
                            continue;
                        // Tocs read here are not cached, so every candidate superbundle costs a
                        // fresh toc read.
                        var tocF = MutableSuperBundleToc.Read(tp, fs.Profile, false);
                        foreach (var g in guids)
                            if (tocF.Chunks.ContainsKey(g))
                            {
                                collector = (g, patch, FrostbiteHashes.SuperBundleHash(fsb.Name));
                                return true;
                            }
                    }
            return false;
        }
        // De uitgepakte ebx van een asset, op naam gezocht in de bundels die de cache kent
        private static byte[] ReadEbxByName(FrostbiteFileSystem fs, ModdingCache cache, string name)
        {
            var h = FrostbiteHashes.AssetNameHash(name);
            // Superbundles in the patch are searched before base ones, so a patched ebx is found
            // ahead of the original.
            foreach (var sb in cache.SuperBundles.Where(s => s.CasBundles != null).OrderBy(s => s.InPatch ? 0 : 1))
                foreach (var bnd in sb.CasBundles)
                {
                    // The position in EbxEntryHashes is used as an index into both the inline
                    // bundle's entries and the manifest's ebx entries. The checks below bound it
                    // against both lists.
                    var ei = bnd.EbxEntryHashes == null ? -1 : Array.IndexOf(bnd.EbxEntryHashes, h);
                    if (ei < 0)
                        continue;
                    var tp = fs.GetTocPath(sb.Name, sb.InPatch);
                    if (!File.Exists(tp))
                        continue;
                    var tok = MutableSuperBundleToc.Read(tp, fs.Profile, false);
                    MutableSuperBundleToc.InlineReadBundle ib;
                    if (!tok.InlineReadBundles.TryGetValue(bnd.Name, out ib) || ei >= ib.Entries.Count)
                        continue;
                    // The manifest is read from its recorded offset plus 4, with its size reduced
                    // by the same 4 bytes.
                    var man = PecmBundleManifest.Read(ReadCasSlice(fs.GetCasFilePath(ib.InstallChunkPersistentIndex, ib.CasFileNumber, ib.InPatch), ib.ManifestOffset + 4, (int)ib.ManifestSize - 4), false);
                    // The name check skips a bundle whose entry at that index matched the hash but
                    // carries another name.
                    if (ei >= man.EbxEntries.Count || !string.Equals(man.EbxEntries[ei].Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var e = ib.Entries[ei];
                    // The ebx entry's OriginalSize from the manifest is passed as the expected
                    // decompressed size.
                    return ReadAndDecompressFromCas(fs.GetCasFilePath(e.InstallChunkPersistentIndex, e.CasFileNumber, e.InPatch), e.Offset, (int)e.Size, (int)man.EbxEntries[ei].OriginalSize);
                }
            return null;
        }
        // De legacy-bestanden die de mods wijzigen (niet toevoegen)
        private static HashSet<ulong> ChangedLegacyFiles(IEnumerable<FifamodFile> mods)
        {
            // Entries with a zero name hash and entries that only assign bundles are left out, so
            // neither counts as a change.
            return new HashSet<ulong>(mods.SelectMany(m => m.ChunkEntries)
                .Where(c => c.LegacyFileNameHash != 0 && !c.IsLegacyAdded && !c.BundleAssignmentOnly)
                .Select(c => c.LegacyFileNameHash));
        }
        // Een toevoeging telt niet als toevoeging, zodra een mod hetzelfde bestand wijzigt
        private static bool AsAdded(ModChunkEntry chk, HashSet<ulong> changed)
        {
            // Example: mod A adds file X and mod B modifies X. X is then in the changed set, so
            // A's entry is not treated as an addition.
            return chk.IsLegacyAdded && !changed.Contains(chk.LegacyFileNameHash);
        }
        private static void SetLegacyPayload(ulong hash, byte[] raw,
            Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks,
            Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads)
        {
            // The new payload is keyed by its SHA-1 in generatedPayloads, and the chunk's Common
            // now records that hash, the compressed length and the raw size.
            var payload = OodleCompression.CompressFrostbiteStream(raw);
            var pHash = FrostbiteHashes.Sha1(payload);
            generatedPayloads[pHash] = payload;
            // The hash must already be in modifiedLegacyFiles. Callers store only hashes they have
            // checked there.
            var chk = modifiedLegacyFiles[hash];
            chk.LogicalSize = (uint)raw.Length;
            var com = chk.Common;
            com.FileOffset = -1;
            com.Length = payload.Length;
            com.OriginalSize = (uint)raw.Length;
            com.Sha1 = pHash;
            chk.Common = com;
            // The updated entry is written back here and into every other map that already holds
            // the same chunk id, so all views agree on size and hash. No map gains a new entry.
            modifiedLegacyFiles[hash] = chk;
            if (modifiedChunks.ContainsKey(chk.Id))
                modifiedChunks[chk.Id] = chk;
            foreach (Dictionary<Guid, ModChunkEntry> toc in addedTocChunksBySb.Values)
                if (toc.ContainsKey(chk.Id))
                    toc[chk.Id] = chk;
            foreach (var ba in modifiedBundles.Values)
                if (ba.Chunks.ContainsKey(chk.Id))
                    ba.Chunks[chk.Id] = chk;
        }
        // Voegt de versies van legacy-bestanden die meerdere mods aanbieden samen, met het
        // bestand uit het spel als basis, en legt het resultaat in de payloads van de mods.
        private static HashSet<ulong> MergeLegacyFiles(FrostbiteFileSystem fs, ModdingCache cache,
            Dictionary<ulong, List<(FifamodFile mod, ModChunkEntry chk)>> versions, FileStream[] sourceStreams,
            Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles,
            Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<byte[], byte[]> generatedPayloads,
            Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs, Action<string> log, Func<string, IList<(string, string)>> dbExtra = null,
            List<(string modName, string path, List<string> names)> squads = null)
        {
            // Het oorspronkelijke legacy-bestand uit het spel
            Func<ulong, byte[]> readGame = (hash) => ReadGameLegacyFile(fs, cache, collectors, cachedTocs, hash);
            // Used only for hashes already present in modifiedLegacyFiles, as the check after
            // MergeAll ensures.
            Action<ulong, byte[]> store = (hash, raw) => SetLegacyPayload(hash, raw, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);

            // Per bestand de versies van de mods op volgorde, elk pas uitgepakt wanneer nodig
            var mergeInput = versions.ToDictionary(kv => kv.Key, kv => kv.Value.Select(v => (name: Path.GetFileNameWithoutExtension(v.mod.Header.Path), chunk: v.chk.LegacyFileName,
                get: (Func<byte[]>)(() => DecompressModPayload(sourceStreams, v.chk)))).ToList());
            var dbHash = FrostbiteHashes.Fnv1_64_Lower(DbLegacyPath);
            // Een squad-bestand gaat in de keten van de database, achter de laatste mod die het
            // noemt (of achteraan als geen mod het noemt)
            foreach (var (modName, path, names) in squads ?? new List<(string, string, List<string>)>())
            {
                // A squad file can only join an existing database chain. Without a mod supplying
                // the database, the squad is logged and skipped.
                if (!mergeInput.TryGetValue(dbHash, out var chain))
                {
                    if (log != null)
                        log(T.S("Let op: squad-bestand van " + modName + " niet toegepast: geen mod met de database van het spel",
                              "Warning: squad file of " + modName + " not applied: no mod with the game's database"));
                    continue;
                }
                // Example: the chain is [A, B, C] and the squad names B. FindLastIndex gives 1, so
                // cut is 2 and the squad goes between B and C. If no name matches, -1 + 1 is 0 and
                // cut becomes 3, so the squad is appended.
                var sub = new HashSet<string>(names.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
                int cut = chain.FindLastIndex(x => sub.Contains(x.name)) + 1;
                if (cut == 0) cut = chain.Count;
                // This yields null while access is being swapped. Otherwise it reads the game's file.
                Func<byte[]> gameDb = () => ModSwap.IsIn(fs.BasePath) ? null
                    : ReadGameLegacyFile(fs, cache, collectors, cachedTocs, dbHash);
                // Lazy, so the table names are gathered once and only when a wrapped entry is
                // first read. It is the union over every version in the chain plus the game
                // database, with unreadable versions ignored.
                var squadTables = new Lazy<HashSet<string>>(() =>
                {
                    var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var v in chain)
                        try { all.UnionWith(LegacyMerge.DbTableNames(v.get())); } catch (Exception) { }
                    try { all.UnionWith(LegacyMerge.DbTableNames(gameDb())); } catch (Exception) { }
                    return all;
                });
                for (int i = 0; i < cut; i++)
                {
                    // The original getter is taken out before the entry is replaced, so the new
                    // closure calls the mod's own decompressor and not itself.
                    var (_, _, get) = chain[i];
                    if (sub.Contains(chain[i].name))
                        chain[i] = (chain[i].name, chain[i].chunk, () => MergeUnder.Merge(get(), gameDb(), _ => -1, m => { },
                            MergeUnder.Provenance(get(), FileStream.Null, 0, path, path, squadTables.Value)).What);
                }
                // Each squad iteration sees the chain as earlier squads left it, so their inserted
                // entries count toward this squad's cut. The squad file is read from disk only
                // when its getter runs.
                chain.Insert(cut, (modName + " (squad)", DbLegacyPath,
                    () => LegacySquadRepair.WithSquadFile(gameDb, File.ReadAllBytes(path))));
                if (log != null)
                    log(T.S("Squad-bestand van " + modName + " gaat in de database (" + Path.GetFileName(path) + "), onder de BRINEMEX",
                            "Squad file of " + modName + " goes into the database (" + Path.GetFileName(path) + "), under the BRINEMEX"));
            }

            // De mods die voor een oudere versie van het spel gemaakt zijn
            var outdatedModNames = new HashSet<string>(versions.Values.SelectMany(v => v).Where(v => IsOutdated(fs, v.mod))
                .Select(v => Path.GetFileNameWithoutExtension(v.mod.Header.Path)));
            // The fraction f from MergeAll is mapped into the progress range between PCollect and
            // PLegacy. With f = 0.5, progress sits halfway between them.
            var r = LegacyMerge.MergeAll(mergeInput, readGame, outdatedModNames, log, f => ReportProgress(PCollect + (PLegacy - PCollect) * f), dbExtra);
            // Merged files for hashes not in modifiedLegacyFiles are not stored.
            foreach (var kv in r.Files)
                if (modifiedLegacyFiles.ContainsKey(kv.Key))
                    store(kv.Key, kv.Value);

            // Bestanden die alleen de patch-drager levert en die niet samen te voegen waren:
            // het bestand van het spel blijft
            foreach (var kv in versions)
                if (kv.Value.Count > 0 && kv.Value.All(v => PatchCarrier.IsBuiltIn(v.mod.Header.Path))
                    && !r.Files.ContainsKey(kv.Key) && modifiedLegacyFiles.TryGetValue(kv.Key, out var chk))
                {
                    // Every version comes from the patch carrier and the merge produced nothing,
                    // so the chunk is removed from all maps and the game's own file stays. The
                    // Count check keeps an empty list from passing All.
                    modifiedLegacyFiles.Remove(kv.Key);
                    modifiedChunks.Remove(chk.Id);
                    foreach (var toc in addedTocChunksBySb.Values) toc.Remove(chk.Id);
                    foreach (var ba in modifiedBundles.Values) ba.Chunks.Remove(chk.Id);
                    if (log != null)
                        log(T.S("Let op: " + chk.LegacyFileName + " niet uit het spel te lezen; EA's bestand blijft",
                                "Warning: " + chk.LegacyFileName + " could not be read from the game; EA's file stays"));
                }
            // De competitielimieten die de samengevoegde compdata nodig heeft
            var limits = LegacyMergeLimits.Write(r.Compids, r.Compdata);
            // The labels the merged compdata gives its competitions, stored when the build is done.
            SaveLabels.Write(r.Compdata);
            if (limits != null && log != null)
                log(T.S("Competitielimieten verhoogd voor de samengevoegde compdata: " + limits + " (compdata_limits.txt, geldt bij de volgende start van het spel)",
                        "Competition limits raised for the merged compdata: " + limits + " (compdata_limits.txt, applies at the next game start)"));
            // Returns the hashes MergeAll reports as bundled, kept only if they were merged and
            // are still among the modified files after the removals above.
            return new HashSet<ulong>(r.Bundled.Where(h => r.Files.ContainsKey(h) && modifiedLegacyFiles.ContainsKey(h)));
        }
        /// <summary>
        /// Opens each file read-only with read sharing, in order. When one cannot be opened, the
        /// ones already open are closed before the exception goes on.
        /// </summary>
        private static FileStream[] OpenAll(IReadOnlyList<string> paths, int bufferSize = 4096)
        {
            var streams = new FileStream[paths.Count];
            try
            {
                for (int i = 0; i < streams.Length; i++)
                    streams[i] = new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
            }
            catch
            {
                foreach (var s in streams) s?.Dispose();
                throw;
            }
            return streams;
        }
        private static byte[] DecompressModPayload(FileStream[] sourceStreams, ModChunkEntry chk)
        {
            var comp = ReadModPayload(sourceStreams, chk.Common);
            // A LogicalSize of zero, or one that turns negative as an int, makes the size come
            // from the stream's block headers instead.
            int size = (int)chk.LogicalSize; if (size <= 0) size = FrostbiteStreamSize(comp);
            return OodleCompression.DecompressFrostbiteBytes(comp, size);
        }
        // De uitgepakte grootte van een gecomprimeerde Frostbite-stroom (uit de blokkoppen)
        private static int FrostbiteStreamSize(byte[] comp)
        {
            // Each block starts with two big-endian words. The low 24 bits of the first give the
            // block's output size, and the low 20 bits of the second give the bytes that follow
            // the header. Example: words 0x00010000 and 0x00000800 add 65536 to the total and
            // advance 8 + 2048 bytes.
            int pos = 0, total = 0;
            while (pos + 8 <= comp.Length)
            {
                uint w1 = FrostbiteHashes.ReadU32BE(comp, pos), w2 = FrostbiteHashes.ReadU32BE(comp, pos + 4);
                int osz = (int)(w1 & 0xFFFFFFu), scid = (int)(w2 >> 24 & 0xFFu), sz = (int)(w2 & 0xFFFFFu);
                // A header whose top byte and length are zero and whose size is 0x40000 is treated
                // as 0x40000 bytes of payload.
                if (scid == 0 && sz == 0 && osz == 0x40000) sz = 0x40000;
                total += osz;
                pos += 8 + sz;
            }
            return total;
        }
        // Een legacy-bestand uit het spel zelf, via de chunk-manifest van de verzamelbestanden
        private static byte[] ReadGameLegacyFile(FrostbiteFileSystem fs, ModdingCache cache,
            Dictionary<string, (Guid collector, bool patch, uint sbHash)> collectors, Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs, ulong nameHash)
        {
            // Per verzamelbestand: zijn manifest-chunk in de toc van zijn superbundle
            foreach (var wanted in collectors)
            {
                (Guid chunk, bool patch, uint sbHash) collector = wanted.Value;
                // A collector whose superbundle hash the file system does not know is skipped.
                if (!fs.SuperBundleHashToIndex.TryGetValue(collector.sbHash, out var sbIx))
                    continue;
                var tPath = fs.GetTocPath(fs.SuperBundles[sbIx].Name, collector.patch);
                if (!File.Exists(tPath))
                    continue;
                if (!cachedTocs.TryGetValue((collector.sbHash, collector.patch), out var toc))
                    cachedTocs[(collector.sbHash, collector.patch)] = toc = MutableSuperBundleToc.Read(tPath, fs.Profile, false);
                Guid collChunk = collector.chunk;
                // When the stored chunk id is not in the toc, TryResolveCollectorManifestChunkId
                // supplies another id. If that also misses, the next collector is tried.
                if (!toc.Chunks.TryGetValue(collChunk, out var chk))
                    // De chunk staat niet op de opgegeven plek: opnieuw opzoeken
                    if (!TryResolveCollectorManifestChunkId(fs, cache, toc, collector.sbHash, collector.patch, wanted.Key, out collChunk) || !toc.Chunks.TryGetValue(collChunk, out chk))
                        continue;
                var chkPath = fs.GetCasFilePath(chk.InstallChunkPersistentIndex, chk.CasFileNumber, chk.InPatch);
                var manifestData = ReadAndDecompressFromCas(chkPath, chk.Offset, (int)chk.Size);
                var cfm = MutableChunkFileManifest.Read(manifestData);
                // The record is found by the file's name hash. A manifest without it passes on to
                // the next collector.
                if (!cfm.RecordsByHash.TryGetValue(nameHash, out var rec))
                    continue;

                // Stap 1: de chunk in deze toc of in een al gelezen toc
                MutableSuperBundleToc.Chunk targetChunk = null;
                // The current toc is tried first, then any toc already read, taking the first one
                // that holds the chunk.
                if (!toc.Chunks.TryGetValue(rec.ChunkId, out targetChunk))
                    targetChunk = cachedTocs.Values.Select(t => { MutableSuperBundleToc.Chunk tc; return t.Chunks.TryGetValue(rec.ChunkId, out tc) ? tc : null; }).FirstOrDefault(ch => ch != null);

                // Stap 2: anders in de superbundles die volgens de cache deze chunk bevatten
                if (targetChunk == null)
                {
                    // Tocs read here are added to cachedTocs, so later files and later calls
                    // within the same run reuse them.
                    foreach (var sbc in cache.SuperBundles.Where(s => s.Chunks != null && s.Chunks.Contains(rec.ChunkId)))
                    {
                        var scPath = fs.GetTocPath(sbc.Name, sbc.InPatch);
                        if (!File.Exists(scPath)) continue;
                        if (!cachedTocs.TryGetValue((sbc.Hash, sbc.InPatch), out var stoc))
                            cachedTocs[(sbc.Hash, sbc.InPatch)] = stoc = MutableSuperBundleToc.Read(scPath, fs.Profile, false);
                        if (stoc.Chunks.TryGetValue(rec.ChunkId, out targetChunk)) break;
                    }
                }

                if (targetChunk == null)
                    continue;
                var bytes = ReadAndDecompressFromCas(fs.GetCasFilePath(targetChunk.InstallChunkPersistentIndex, targetChunk.CasFileNumber, targetChunk.InPatch), targetChunk.Offset, (int)targetChunk.Size);
                // The sum is computed in long so a large offset plus size cannot wrap. A record
                // that runs past the decompressed chunk is skipped.
                if ((long)rec.Offset + rec.Size > bytes.Length)
                    continue;
                // The first collector whose manifest yields an in-range record supplies the bytes.
                // Null means no collector could.
                var fileData = new byte[(int)rec.Size];
                Buffer.BlockCopy(bytes, (int)rec.Offset, fileData, 0, (int)rec.Size);
                return fileData;
            }
            return null;
        }
    }
}
