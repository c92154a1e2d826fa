/*
 * Combines several mods' versions of one game asset into a single payload when they clash. Each
 * merge takes a group of mod entries under one asset name hash, decompresses every mod's payload
 * from the source streams and hands them to a format-specific merger. The stadium, commentary and
 * crowd merges also read the game's own copy through the cache and a table-of-contents dictionary
 * local to each call. The result is recompressed, hashed with SHA-1 and stored in
 * generatedPayloads. The entry in modifiedRes or modifiedEbx is rewritten, and each bundle in
 * modifiedBundles that lists the asset is repointed. The stadium, commentary and crowd merges log
 * failures as warnings and leave that entry as it was, with the crowd hook handling its whole
 * build as one unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrostbiteFileLib;
using FrostbiteFileLib.Legacy;
namespace IxdeTor
{
    sealed partial class ModExecutor
    {
        /// <summary>
        /// True only when both entries carry a SHA-1, the hashes match and the uncompressed sizes
        /// agree; an entry without a hash never counts as equal, so a group containing one is
        /// always merged.
        /// </summary>
        static bool SameData(CommonAssetIndex a, CommonAssetIndex b)
            => a.Sha1 != null && b.Sha1 != null && FrostbiteHashes.Sha1Equals(a.Sha1, b.Sha1) && a.OriginalSize == b.OriginalSize;
        /// <summary>
        /// Replaces mine's bundle list with the set union of both lists, treating null as empty;
        /// mine's hashes come first, then any new ones from earlier, e.g. {1,2} and {2,3} give
        /// {1,2,3}.
        /// </summary>
        static CommonAssetIndex UnionBundles(CommonAssetIndex mine, CommonAssetIndex earlier)
        {
            mine.AddBundleNameHashes64 = (mine.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Union(earlier.AddBundleNameHashes64 ?? Array.Empty<ulong>()).ToArray();
            return mine;
        }
        /// <summary>
        /// Each depots value lists the mods' entries for one asset, in the order they were
        /// collected. A merged depot replaces the entry stored under the same key in modifiedRes,
        /// so that key must already be present; if it is missing, the lookup throws into the catch
        /// and only a warning is logged.
        /// </summary>
        static void MergeShaderDepots(Dictionary<ulong, System.Collections.Generic.List<ModResEntry>> depots, System.IO.FileStream[] sourceStreams,
            Dictionary<ulong, ModResEntry> modifiedRes, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
        {
            foreach (var kv in depots)
            {
                // A single mod, or several mods shipping byte-identical data per SameData, leaves
                // nothing to merge, so the existing entry stays.
                if (kv.Value.Count < 2 || kv.Value.All(r => SameData(r.Common, kv.Value[0].Common))) continue;
                string name = kv.Value[0].Name;
                try
                {
                    // Each payload is decompressed to its recorded OriginalSize and paired with
                    // that mod's ResMeta, keeping the mods' order for ShaderDepot.Merge.
                    var payloads = kv.Value.Select(r => (OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, r.Common), (int)r.Common.OriginalSize), r.ResMeta)).ToList();
                    var (resData, resMeta) = ShaderDepot.Merge(payloads, out int extra);
                    var compressed = OodleCompression.CompressFrostbiteStream(resData);
                    var sha1 = FrostbiteHashes.Sha1(compressed);
                    // The new bytes are keyed by the SHA-1 of the compressed form, the same value
                    // written into Sha1 below.
                    generatedPayloads[sha1] = compressed;
                    var merged = modifiedRes[kv.Key];
                    var newCommon = merged.Common;
                    // FileOffset becomes -1 instead of an offset into a mod file, because the
                    // payload now exists only in generatedPayloads. Length is the compressed size
                    // and OriginalSize is the merged, uncompressed size.
                    newCommon.FileOffset = -1; newCommon.Length = compressed.Length; newCommon.OriginalSize = (uint)resData.Length; newCommon.Sha1 = sha1;
                    // The merged asset joins every bundle any of the mods added it to; for
                    // example, lists {A} and {A,B} give {A,B}.
                    newCommon.AddBundleNameHashes64 = kv.Value.SelectMany(r => r.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    merged.Common = newCommon; merged.ResMeta = resMeta; modifiedRes[kv.Key] = merged;
                    // Bundles that list the asset by name receive the same rewritten entry, so
                    // their copy matches the one in modifiedRes.
                    foreach (var add in modifiedBundles.Values) if (add.Res.ContainsKey(name)) add.Res[name] = merged;
                    log?.Invoke(T.S($"Stadions: shaderdepot {name} samengevoegd uit {kv.Value.Count} mods ({extra} materialen van de eerdere erbij)", $"Stadiums: shader depot {name} merged from {kv.Value.Count} mods ({extra} materials of the earlier ones added)"));
                }
                catch (Exception ex) { log?.Invoke(T.S($"Let op: shaderdepot {name} niet samengevoegd, alleen de materialen van de laatste mod werken: {ex.Message}", $"Warning: shader depot {name} not merged, only the last mod's materials work: {ex.Message}")); }
            }
        }
        /// <summary>
        /// Works like the shader depot merge, except that BrtMerge reports which parts it actually
        /// added.
        /// </summary>
        static void MergeBrtTables(Dictionary<ulong, List<ModResEntry>> tables, System.IO.FileStream[] sourceStreams,
            Dictionary<ulong, ModResEntry> modifiedRes, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
        {
            foreach (var kv in tables)
            {
                if (kv.Value.Count < 2 || kv.Value.All(r => SameData(r.Common, kv.Value[0].Common))) continue;
                string name = kv.Value[0].Name;
                try
                {
                    var payloads = kv.Value.Select(r => (OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, r.Common), (int)r.Common.OriginalSize), r.ResMeta)).ToList();
                    var (resData, resMeta) = BrtMerge.Merge(payloads, out var done);
                    // When BrtMerge added nothing from the other mods, the entry is left untouched
                    // and nothing is logged.
                    if (done.Count == 0) continue;
                    var compressed = OodleCompression.CompressFrostbiteStream(resData);
                    var sha1 = FrostbiteHashes.Sha1(compressed);
                    generatedPayloads[sha1] = compressed;
                    var merged = modifiedRes[kv.Key];
                    var newCommon = merged.Common;
                    newCommon.FileOffset = -1; newCommon.Length = compressed.Length; newCommon.OriginalSize = (uint)resData.Length; newCommon.Sha1 = sha1;
                    newCommon.AddBundleNameHashes64 = kv.Value.SelectMany(r => r.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    merged.Common = newCommon; merged.ResMeta = resMeta; modifiedRes[kv.Key] = merged;
                    foreach (var add in modifiedBundles.Values) if (add.Res.ContainsKey(name)) add.Res[name] = merged;
                    // Each added path is shortened to the text after its last '/', so "a/b/c" logs
                    // as "c"; a path without '/' is logged whole, because LastIndexOf returns -1
                    // and the substring starts at 0.
                    string what = string.Join(", ", done.Select(p => p.Substring(p.LastIndexOf('/') + 1)));
                    log?.Invoke(T.S($"Stadions: tabel {name} samengevoegd uit {kv.Value.Count} mods (erbij: {what})", $"Stadiums: table {name} merged from {kv.Value.Count} mods (added: {what})"));
                }
                catch (Exception ex) { log?.Invoke(T.S($"Let op: tabel {name} niet samengevoegd, alleen die van de laatste mod geldt: {ex.Message}", $"Warning: table {name} not merged, only the last mod's applies: {ex.Message}")); }
            }
        }
        // Stadions: de registratie van elk aangepast stadion, samengevoegd; de EBX die de mod
        // meebracht wordt vervangen door het samengevoegde resultaat.
        static Dictionary<ulong, (string Name, byte[] Data, List<string> AddedLighting)> MergeStadiumRegistrations(
            FrostbiteFileSystem fs, ModdingCache cache, Dictionary<ulong, List<ModEbxEntry>> registrations,
            System.IO.FileStream[] sourceStreams, Dictionary<ulong, ModEbxEntry> modifiedEbx,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
        {
            // Returned map: asset key to name, merged uncompressed EBX and the lighting names
            // collected while applying. The tocs dictionary lives across the loop, so each super
            // bundle table of contents is read at most once per call.
            var merged = new Dictionary<ulong, (string, byte[], List<string>)>();
            var tocs = new Dictionary<(uint stack, bool inPatch), MutableSuperBundleToc>();
            foreach (var kv in registrations)
            {
                // Unlike the depot and table merges, identical copies are not skipped here; any
                // group of two or more is rebuilt on top of the game's own registration.
                if (kv.Value.Count < 2) continue;
                string name = kv.Value[0].Name;
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The game's original is required, and its absence is thrown so the catch logs
                    // a warning for this stadium alone.
                    byte[] gameData = ReadGameEbx(fs, cache, tocs, name)
                        ?? throw new System.IO.InvalidDataException("niet gevonden in het spel");

                    // The kind is derived from the asset name once and used for every Apply step.
                    // The running result starts as the game's data, and gameData is also passed
                    // unchanged to each step next to the running result.
                    int kind = StadiumRegistration.KindOf(name);
                    byte[] result = gameData; var addedLighting = new List<string>(); // de mods in volgorde, elk bovenop het vorige resultaat
                    foreach (var c in kv.Value)
                    {
                        byte[] modded = OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, c.Common), (int)c.Common.OriginalSize);
                        result = StadiumRegistration.Apply(kind, result, gameData, modded, addedLighting);
                    }
                    // The result is recorded before recompression, so if a later step in this
                    // iteration throws, the stadium still appears in the returned map.
                    merged[kv.Key] = (name, result, addedLighting);

                    var compressed = OodleCompression.CompressFrostbiteStream(result);
                    var sha1 = FrostbiteHashes.Sha1(compressed);
                    generatedPayloads[sha1] = compressed;
                    var m = modifiedEbx[kv.Key];
                    var newCommon = m.Common;
                    newCommon.FileOffset = -1; newCommon.Length = compressed.Length; newCommon.OriginalSize = (uint)result.Length; newCommon.Sha1 = sha1;
                    newCommon.AddBundleNameHashes64 = kv.Value.SelectMany(e => e.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    // Only the EBX entry is replaced; with three mods adding bundles {A}, {B} and
                    // {A}, the entry ends with {A,B}.
                    m.Common = newCommon; modifiedEbx[kv.Key] = m;
                    foreach (var add in modifiedBundles.Values) if (add.Ebx.ContainsKey(name)) add.Ebx[name] = m;
                    log?.Invoke(T.S($"Stadions: {name} samengevoegd uit {kv.Value.Count} mods ({string.Join(", ", addedLighting)}) in {sw.ElapsedMilliseconds} ms",
                        $"Stadiums: {name} merged from {kv.Value.Count} mods ({string.Join(", ", addedLighting)}) in {sw.ElapsedMilliseconds} ms"));
                }
                catch (Exception ex) { log?.Invoke(T.S($"Let op: stadionregistratie {name} niet samengevoegd, alleen het stadion van de laatste mod werkt: {ex.Message}", $"Warning: stadium registration {name} not merged, only the last mod's stadium works: {ex.Message}")); }
            }
            return merged;
        }
        /// <summary>
        /// Unlike the other merges, banks are not skipped for having a single mod; every bank is
        /// rebuilt against the game's copy. The name is read before the try, so each list must hold
        /// at least one entry. The optional dump callback receives the uncompressed res data,
        /// ResMeta and patched EBX before they are compressed.
        /// </summary>
        static void MergeCommentaryBanks(FrostbiteFileSystem fs, ModdingCache cache, Dictionary<ulong, List<ModResEntry>> banks,
            HashSet<Guid> own, System.IO.FileStream[] sourceStreams, Dictionary<ulong, ModResEntry> modifiedRes,
            Dictionary<ulong, ModEbxEntry> modifiedEbx, Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads, Action<string> log, Action<string, byte[], byte[], byte[]> dump = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var tocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
            int done = 0, lines = 0;
            foreach (var kv in banks)
            {
                string name = kv.Value[0].Name;
                try
                {
                    ulong ebxHash = FrostbiteHashes.AssetNameHash(name);
                    // The bank's res cannot be merged without the mod's full EBX, so an entry that
                    // only assigns bundles counts as missing.
                    if (!modifiedEbx.TryGetValue(ebxHash, out var m) || m.BundleAssignmentOnly)
                        throw new System.IO.InvalidDataException("de mod heeft de EBX van de bank niet");
                    var game = ReadGameRes(fs, cache, tocs, name);
                    byte[] gameEbx = ReadGameEbx(fs, cache, tocs, name);
                    if (game.Item1 == null || gameEbx == null) throw new System.IO.InvalidDataException("niet in het spel");
                    var inputs = kv.Value.Select(r => (OodleCompression.DecompressFrostbiteBytes(ReadModPayload(sourceStreams, r.Common), (int)r.Common.OriginalSize), r.ResMeta)).ToList();
                    // Merge works from the game's res, ResMeta and EBX together with every mod's
                    // input and the own GUID set. It returns new res data, ResMeta and a patched
                    // EBX, and kept counts the lines taken from the mods.
                    var (resData, resMeta, ebxPatched) = CommentaryMerge.Merge(game.Item1, game.Item2, gameEbx, inputs, own, out int kept);
                    dump?.Invoke(name, resData, resMeta, ebxPatched);
                    var compressed = OodleCompression.CompressFrostbiteStream(resData);
                    var sha1 = FrostbiteHashes.Sha1(compressed);
                    generatedPayloads[sha1] = compressed;
                    var merged = modifiedRes[kv.Key];
                    var nc = merged.Common;
                    nc.FileOffset = -1; nc.Length = compressed.Length; nc.OriginalSize = (uint)resData.Length; nc.Sha1 = sha1;
                    nc.AddBundleNameHashes64 = kv.Value.SelectMany(r => r.Common.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Distinct().ToArray();
                    merged.Common = nc; merged.ResMeta = resMeta; modifiedRes[kv.Key] = merged;
                    foreach (var add in modifiedBundles.Values) if (add.Res.ContainsKey(name)) add.Res[name] = merged;
                    // The patched EBX is stored as a second generated payload; its entry keeps its
                    // existing bundle list, unlike the res entry above.
                    var vervang = OodleCompression.CompressFrostbiteStream(ebxPatched);
                    var vervangSha1 = FrostbiteHashes.Sha1(vervang);
                    generatedPayloads[vervangSha1] = vervang;
                    var vnc = m.Common;
                    vnc.FileOffset = -1; vnc.Length = vervang.Length; vnc.OriginalSize = (uint)ebxPatched.Length; vnc.Sha1 = vervangSha1;
                    m.Common = vnc; modifiedEbx[ebxHash] = m;
                    foreach (var add in modifiedBundles.Values) if (add.Ebx.ContainsKey(name)) add.Ebx[name] = m;
                    // The counters feed only the closing summary, which is written when at least
                    // one bank succeeded.
                    done++; lines += kept;
                }
                catch (Exception ex) { log?.Invoke(T.S($"Let op: commentaarbank {name} niet op die van het spel gezet, de kopie van de mod geldt: {ex.Message}", $"Warning: commentary bank {name} not put on the game's, the mod's copy applies: {ex.Message}")); }
            }
            if (done > 0) log?.Invoke(T.S($"Commentaar: {lines} zinnen van mods op {done} banken van het spel gezet in {sw.ElapsedMilliseconds} ms", $"Commentary: {lines} mod lines put on {done} of the game's banks in {sw.ElapsedMilliseconds} ms"));
        }
        // De res-gegevens en de ResMeta van een bank uit het spel zelf (de patch gaat voor de
        // hoofdgegevens), voor het samenvoegen.
        static (byte[], byte[]) ReadGameRes(FrostbiteFileSystem fs, ModdingCache cache, Dictionary<(uint, bool), MutableSuperBundleToc> tocs, string name)
        {
            // Patch super bundles are searched before base ones (true sorts first when
            // descending), and the first bundle whose manifest confirms the name wins.
            ulong nameHash = FrostbiteHashes.AssetNameHash(name);
            foreach (var sb in cache.SuperBundles.OrderByDescending(s => s.InPatch))
            {
                foreach (var b in sb.CasBundles)
                {
                    // The position in ResEntryHashes is the asset's res index within this bundle.
                    int resIdx = Array.IndexOf(b.ResEntryHashes, nameHash);
                    if (resIdx < 0) continue;
                    string tocPath = fs.GetTocPath(sb.Name, sb.InPatch);
                    if (!System.IO.File.Exists(tocPath)) continue;
                    // Tables of contents are cached by super bundle hash and patch flag, so banks
                    // sharing a super bundle reuse one read.
                    if (!tocs.TryGetValue((sb.Hash, sb.InPatch), out var toc))
                        tocs[(sb.Hash, sb.InPatch)] = toc = MutableSuperBundleToc.Read(tocPath, fs.Profile, false);
                    if (!toc.InlineReadBundles.TryGetValue(b.Name, out var rb)) continue;
                    var entries = rb.Entries;
                    var mf = PecmBundleManifest.Read(ReadCasSlice(fs.GetCasFilePath(rb.InstallChunkPersistentIndex, rb.CasFileNumber, rb.InPatch), rb.ManifestOffset + 4, (int)rb.ManifestSize - 4), false);
                    int ebxCount = b.EbxEntryHashes.Length;
                    // A bundle's entries hold all EBX first and then the res, so res index 2 in a
                    // bundle with 3 EBX is entry 5. The manifest's name at that index must match
                    // the asset name, ignoring case, before the entry is used; otherwise the
                    // search moves on.
                    if (ebxCount + resIdx >= entries.Count || resIdx >= mf.ResEntries.Count
                        || !string.Equals(mf.ResEntries[resIdx].Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var e = entries[ebxCount + resIdx];
                    return (ReadAndDecompressFromCas(fs.GetCasFilePath(e.InstallChunkPersistentIndex, e.CasFileNumber, e.InPatch), e.Offset, (int)e.Size, (int)mf.ResEntries[resIdx].OriginalSize), mf.ResEntries[resIdx].ResMeta);
                }
            }
            // (null, null) means no bundle in the game held this res, which the caller treats as
            // an error.
            return (null, null);
        }
        /// <summary>
        /// True for a legacy chunk whose file name IntroHook recognises as its manifest.
        /// </summary>
        static bool IsIntroManifest(ModChunkEntry chk) => chk.IsLegacy && IntroHook.IsManifest(chk.LegacyFileName);
        /// <summary>
        /// The crowd-card equivalent: a legacy chunk whose file name CrowdCardsHook accepts as a
        /// manifest.
        /// </summary>
        static bool IsCrowdManifest(ModChunkEntry chk) => chk.IsLegacy && CrowdCardsHook.IsManifest(chk.LegacyFileName);
        /// <summary>
        /// Gathers every crowd-card manifest into one entry table keyed by int, then builds the
        /// game's swarm-system EBX and, when needed, its runtime channel EBX. It returns these
        /// outputs by asset name, or null when there is nothing to build or any step fails. The
        /// whole build is one unit: a single failure drops the hook entirely.
        /// </summary>
        static Dictionary<string, byte[]> BuildCrowdCardsHook(FrostbiteFileSystem fs, ModdingCache cache, List<(FifamodFile, ModChunkEntry)> manifests, List<string> copies,
            System.IO.FileStream[] sourceStreams, Dictionary<ulong, ModEbxEntry> modifiedEbx,
            Dictionary<ulong, AddedBundleAssets> modifiedBundles,
            Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
        {
            var entries = new Dictionary<int, CrowdCardsHook.Entry>();
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Each manifest is decoded as UTF-8 and tagged with its mod file's name without
                // extension, so all manifests fill the same entries table.
                foreach (var (modFile, chk) in manifests)
                    CrowdCardsHook.ReadManifest(chk.LegacyFileName, System.Text.Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, chk)), System.IO.Path.GetFileNameWithoutExtension(modFile.Header.Path), entries);
                if (entries.Count == 0) return null;
                // Entries are split by mode; only the NoCards and Dynamic keys reach the builder.
                var noCards = entries.Where(kv => kv.Value.Mode == CrowdCardsHook.Mode.NoCards).Select(kv => kv.Key).ToList();
                var dynamic = entries.Where(kv => kv.Value.Mode == CrowdCardsHook.Mode.Dynamic).Select(kv => kv.Key).ToList();
                var tocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
                var outputs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                byte[] hook = CrowdCardsHook.Build(ReadGameEbx(fs, cache, tocs, CrowdCardsHook.EaFile)
                    ?? throw new System.IO.InvalidDataException(CrowdCardsHook.EaFile + " niet gevonden in het spel"), noCards, dynamic);
                if (hook == null) return null;
                outputs[CrowdCardsHook.EaFile] = hook;
                // The runtime channel is rebuilt only when at least one entry is dynamic.
                if (dynamic.Count > 0)
                {
                    byte[] chan = ReadGameEbx(fs, cache, tocs, CrowdCardsHook.EaChannelFile)
                        ?? throw new System.IO.InvalidDataException(CrowdCardsHook.EaChannelFile + " niet gevonden in het spel");
                    outputs[CrowdCardsHook.EaChannelFile] = CrowdCardsHook.BuildChannel(chan);
                }
                foreach (var kv in outputs)
                {
                    var name = kv.Key; var data = kv.Value;
                    ulong ebxHash = FrostbiteHashes.AssetNameHash(name);
                    var compressed = OodleCompression.CompressFrostbiteStream(data);
                    var sha1 = FrostbiteHashes.Sha1(compressed); generatedPayloads[sha1] = compressed;
                    // An existing EBX entry is reused, keeping its bundle list; otherwise a new
                    // one starts with an empty, non-null list.
                    var placeholder = modifiedEbx.TryGetValue(ebxHash, out var existing) ? existing : new ModEbxEntry { Name = name, Common = new CommonAssetIndex { AddBundleNameHashes64 = Array.Empty<ulong>() } };
                    var nc = placeholder.Common; nc.FileOffset = -1; nc.Length = compressed.Length; nc.OriginalSize = (uint)data.Length; nc.Sha1 = sha1;
                    placeholder.Common = nc; modifiedEbx[ebxHash] = placeholder;
                    foreach (var add in modifiedBundles.Values)
                    {
                        // Here bundle names are matched ignoring case, and the bundle's own
                        // spelling of the key is the one overwritten.
                        string clash = add.Ebx.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                        if (clash != null) add.Ebx[clash] = placeholder;
                    }
                }
                // The names in copies are logged once each, even if a mod was collected several
                // times.
                if (copies.Count > 0) log?.Invoke(T.S("Kaartjes: " + string.Join(", ", copies.Distinct()) + " brengt een eigen kopie van EA's crowd-bestanden mee; de samengevoegde versie gaat voor",
                    "Crowd cards: " + string.Join(", ", copies.Distinct()) + " carries its own copy of EA's crowd files; the merged hook wins"));
                log?.Invoke(T.S($"Kaartjes-schakelaar gebouwd ({CrowdCardsHook.Describe(entries)}) uit {manifests.Count} lijst(en) in {sw.ElapsedMilliseconds} ms",
                    $"Crowd-cards hook built ({CrowdCardsHook.Describe(entries)}) from {manifests.Count} list(s) in {sw.ElapsedMilliseconds} ms"));
                return outputs;
            }
            catch (Exception ex) { log?.Invoke(T.S($"Let op: kaartjes-schakelaar niet gebouwd ({CrowdCardsHook.Describe(entries)}): {ex.Message}", $"Warning: crowd-cards hook not built ({CrowdCardsHook.Describe(entries)}): {ex.Message}")); return null; }
        }
    }
}
