/*
 * Turns an ordered list of mod packages into a finished mod data folder. The first phase walks the
 * mods in order and fills shared lookup tables of EBX, RES and chunk entries, added bundles,
 * legacy files and special patch lists. In these tables a later mod's entry replaces an earlier
 * one, and identical data from several mods gets its bundle lists united. Bundle and TOC views are
 * then refreshed from the final indexes. The second phase opens the source files and runs the
 * merge and patch steps on these shared tables in a fixed order. It then prepares the output
 * folder and writes the locale file, catalogs, layout tables and Mods.json, closing the source
 * streams whatever happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IxdeTor.WinForms;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>
        /// Mods are handled in list order, so that order decides which mod wins a conflict.
        /// sourceFiles are opened in list order into the stream array that every merge step
        /// receives. log may be null, since the warnings raised here go through a null check.
        /// </summary>
        private static void ExecuteModBuild(FrostbiteFileSystem fs, ModdingCache cache, List<FifamodFile> mods,
            List<string> sourceFiles, string modDataDir, string modsJsonContent, Action<string> log)
        {
            var u = new uz();
            LegacyMergeLimits.ForgetIds();
            // Per added-bundle key, the bundle-name hashes it lists with their names; a later
            // mod's name for the same hash overwrites the earlier one before this goes to
            // ProcessCatalogGroup.
            var addedBundleFiles = new Dictionary<uint, Dictionary<ulong, string>>();
            // Per bundle-name hash, the EBX, RES and chunk entries placed in that bundle, keyed by
            // asset name or chunk id.
            var allAddedBundles = new Dictionary<ulong, AddedBundleAssets>();
            // Winning entry per asset name hash or chunk id; entries with FileOffset -1 are
            // placeholders created in this method without mod data.
            var ebxIndex = new Dictionary<ulong, ModEbxEntry>();
            var resIndex = new Dictionary<ulong, ModResEntry>();
            var chunkIndex = new Dictionary<Guid, ModChunkEntry>();
            // Chunks to add to each superbundle's TOC chunk table, filled only for chunks flagged
            // AddToTocChunkTable.
            var chunkIndexByToc = new Dictionary<uint, Dictionary<Guid, ModChunkEntry>>();
            // Legacy-file chunks not routed as added, keyed by legacy file name hash; chunkSource
            // records which mod supplied each one and feeds the outdated-file check.
            var chunkByLda = new Dictionary<ulong, ModChunkEntry>();
            var chunkSource = new Dictionary<ulong, FifamodFile>();
            // Legacy-file chunks that AsAdded routes as added, keyed the same way.
            var chunkByLew = new Dictionary<ulong, ModChunkEntry>();
            // Computed once from all mods before indexing, so AsAdded sees the full set even for
            // the first mod.
            var changedLegacyFiles = ChangedLegacyFiles(mods);
            u.brinemexDbPatches = new List<(FifamodFile, ModChunkEntry)>();
            var brinemexPatches = new List<(FifamodFile, ModChunkEntry)>();
            var brinemexFonts = new List<(FifamodFile, ModChunkEntry)>();
            // Per legacy file hash, at most one (mod, chunk) pair per mod; a group with more than
            // one pair makes MergeLegacyFiles run.
            var chunkLegacyGroups = new Dictionary<ulong, List<(FifamodFile Mod, ModChunkEntry E)>>();
            // Every version of a stadium registration per name hash, kept so several mods'
            // versions can be merged instead of the last one simply winning.
            var ebxLegacyGroups = new Dictionary<ulong, List<ModEbxEntry>>();
            var introFiles = new List<(FifamodFile, ModChunkEntry)>();
            // Per EA intro file name, the names of the mods that ship it, compared without case.
            var introEaMods = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var crowdFiles = new List<(FifamodFile, ModChunkEntry)>();                         // crowd-kaartjes
            var crowdEaModNames = new List<string>();
            // RES entries grouped per name hash for the shader depot, BRT table and commentary
            // bank merges; only entries with a 16-byte ResMeta qualify.
            var resDataGroups = new Dictionary<ulong, List<ModResEntry>>();
            var resTableGroups = new Dictionary<ulong, List<ModResEntry>>();          // BRT-tabellen
            var resBankGroups = new Dictionary<ulong, List<ModResEntry>>();           // commentary-bankjes
            // Per collector name, the bundle reference chosen by CollectorOf for that mod.
            var csvBundleRef = new Dictionary<string, (Guid Id, bool Base, uint Sbm)>(StringComparer.OrdinalIgnoreCase);
            // Per table name, BRT additions by key, compared without case; a later mod overwrites
            // the same key.
            var brtAdds = new Dictionary<string, Dictionary<string, BrtAddition>>(StringComparer.OrdinalIgnoreCase);
            var shaderAuto = new List<(ulong[] Keys, ShaderRegistration[] Regs)>();
            var localeLines = new List<byte[]>();
            // Keyed on the content of the byte array, not its reference, and shared by every merge
            // and catalog step.
            var blobCache = new Dictionary<byte[], byte[]>(ByteArrayHashComparer.Instance);
            // Runs before indexing; a null result makes the build skip ApplyMenuFlow later.
            var flowPlats = PrepareMenuFlow(fs, cache, mods, log);
            int pDone = 0;
            foreach (var mod in mods)
            {
                // The indexing loop takes 0.04 of the progress scale after PCache. With 4 mods,
                // the third reports PCache + 0.02; with no mods the loop body never runs, so there
                // is no division by zero.
                ReportProgress(PCache + 0.04 * pDone++ / mods.Count);
                foreach (var kv in mod.AddedBundles)
                {
                    if (!addedBundleFiles.TryGetValue(kv.Key, out var files))
                        addedBundleFiles[kv.Key] = files = new Dictionary<ulong, string>();
                    foreach (var (name, hash) in kv.Value)
                    {
                        files[hash] = name;
                        // A later mod that adds a player bundle already filled by an earlier mod
                        // replaces it instead of merging. The earlier EBX, RES and chunk lists are
                        // emptied, and BRT additions keyed by an earlier EBX name are dropped from
                        // every table when that EBX went into exactly one bundle.
                        if (name.StartsWith("content/character/player/", StringComparison.OrdinalIgnoreCase)
                            && allAddedBundles.TryGetValue(hash, out var oldProps))
                        {
                            foreach (var oldEbx in oldProps.Ebx.Values)
                                if (oldEbx.Common.AddBundleNameHashes64 != null && oldEbx.Common.AddBundleNameHashes64.Length == 1)
                                    foreach (var byCid in brtAdds.Values) byCid.Remove(oldEbx.Name);
                            oldProps.Ebx.Clear();
                            oldProps.Res.Clear();
                            oldProps.Chunks.Clear();
                        }
                    }
                }

                foreach (var entry in mod.EbxEntries)
                {
                    var ebx = entry;
                    var hash = FrostbiteHashes.AssetNameHash(ebx.Name);
                    var merged = ebx;
                    // A data-bearing entry replaces the indexed one. Only when the data is the
                    // same are the two bundle lists united, so the asset stays in every bundle
                    // either mod put it in.
                    if (!ebx.BundleAssignmentOnly)
                    {
                        if (ebxIndex.TryGetValue(hash, out var prev) && SameData(prev.Common, ebx.Common))
                            merged.Common = UnionBundles(merged.Common, prev.Common);
                        ebxIndex[hash] = merged;
                        // Stadium registrations are grouped before the index keeps only the
                        // latest, so MergeStadiumRegistrations can see every mod's version.
                        if (StadiumRegistration.KindOf(ebx.Name) != StadiumRegistration.Kind.None)
                        {
                            if (!ebxLegacyGroups.TryGetValue(hash, out var sgrps))
                                ebxLegacyGroups[hash] = sgrps = new List<ModEbxEntry>();
                            sgrps.Add(ebx);
                        }
                        if (IntroHook.IsEaFile(ebx.Name))
                        {
                            if (!introEaMods.TryGetValue(ebx.Name, out var lst))
                                introEaMods[ebx.Name] = lst = new List<string>();
                            lst.Add(Path.GetFileNameWithoutExtension(mod.Header.Path));
                        }
                        if (CrowdCardsHook.IsEaFile(ebx.Name))
                            crowdEaModNames.Add(Path.GetFileNameWithoutExtension(mod.Header.Path));
                    }
                    else if (ebxIndex.TryGetValue(hash, out var prev))
                    {
                        var u2 = prev.Common.AddBundleNameHashes64.Union(ebx.Common.AddBundleNameHashes64).ToArray();
                        var c = prev.Common; c.AddBundleNameHashes64 = u2; prev.Common = c;
                        ebxIndex[hash] = prev; merged = prev;
                    }
                    // Only the bundles this mod lists are touched; they point at the merged entry,
                    // and the refresh after the loop swaps in the final winner.
                    foreach (var bundle in ebx.Common.AddBundleNameHashes64)
                    {
                        if (!allAddedBundles.TryGetValue(bundle, out var props))
                            allAddedBundles[bundle] = props = new AddedBundleAssets();

                        props.Ebx[ebx.Name] = merged;
                    }
                }

                foreach (var entry in mod.ResEntries)
                {
                    var res = entry;
                    var hash = FrostbiteHashes.AssetNameHash(res.Name);
                    var merged = res;
                    if (!res.BundleAssignmentOnly)
                    {
                        if (resIndex.TryGetValue(hash, out var prev) && SameData(prev.Common, res.Common))
                            merged.Common = UnionBundles(merged.Common, prev.Common);
                        resIndex[hash] = merged;
                        // The else-if order matters: an entry that counts as a shader depot is
                        // never checked as a BRT table or commentary bank.
                        if (res.ResType == 1932599365u && res.ResMeta != null && res.ResMeta.Length == 16)      // shaderblokdepot
                        {
                            if (!resDataGroups.TryGetValue(hash, out var dgs))
                                resDataGroups[hash] = dgs = new List<ModResEntry>();
                            dgs.Add(res);
                        }
                        else if (BrtMerge.IsTable(res.Name) && res.ResMeta != null && res.ResMeta.Length == 16)
                        {
                            if (!resTableGroups.TryGetValue(hash, out var tgs))
                                resTableGroups[hash] = tgs = new List<ModResEntry>();
                            tgs.Add(res);
                        }
                        else if (CommentaryMerge.IsBank(res.Name) && res.ResMeta != null && res.ResMeta.Length == 16)
                        {
                            if (!resBankGroups.TryGetValue(hash, out var cbg))
                                resBankGroups[hash] = cbg = new List<ModResEntry>();
                            cbg.Add(res);
                        }
                    }
                    else
                    {
                        if (resIndex.TryGetValue(hash, out var prev))
                        {
                            var u2 = prev.Common.AddBundleNameHashes64.Union(res.Common.AddBundleNameHashes64).ToArray();
                            var c = prev.Common; c.AddBundleNameHashes64 = u2; prev.Common = c;
                            resIndex[hash] = prev; merged = prev;
                        }
                    }
                    foreach (var bundle in res.Common.AddBundleNameHashes64)
                    {
                        if (!allAddedBundles.TryGetValue(bundle, out var props))
                            allAddedBundles[bundle] = props = new AddedBundleAssets();

                        props.Res[res.Name] = merged;
                    }
                    // Shader registrations count only when the mod also carries source keys; an
                    // empty key array drops them.
                    if (res.ShaderRegistrations != null && res.ShaderRegistrations.Length > 0 && mod.ShaderSourceKeys.Length > 0)
                        shaderAuto.Add((mod.ShaderSourceKeys, res.ShaderRegistrations));
                }

                foreach (var entry in mod.ChunkEntries)
                {
                    var chunk = entry;
                    // Database, brinemex, font, intro and crowd chunks leave the normal index
                    // here; each goes to its own list and later step.
                    if (IsBrinemexDbPatch(chunk))
                    {
                        u.brinemexDbPatches.Add((mod, chunk));
                        continue;
                    }
                    if (BrinemexPatch.IsAny(chunk.LegacyFileName))
                    {
                        brinemexPatches.Add((mod, chunk));
                        continue;
                    }
                    if (BrinemexFont.Is(chunk.LegacyFileName))
                    {
                        brinemexFonts.Add((mod, chunk));
                        continue;
                    }
                    if (IsIntroManifest(chunk)) { introFiles.Add((mod, chunk)); continue; }
                    if (IsCrowdManifest(chunk)) { crowdFiles.Add((mod, chunk)); continue; }

                    // A legacy file is skipped when an earlier mod already supplied it for the
                    // current head or exe changelist and this mod targets an older one. For
                    // example, with a game head of 10, an earlier mod with Head 10 and this mod
                    // with Head 8, this chunk is dropped. Added files, mergeable kinds and mods
                    // with Head and ExeChangelist both 0 are never skipped.
                    if (chunk.LegacyFileNameHash != 0 && !chunk.IsLegacyAdded
                        && chunkSource.TryGetValue(chunk.LegacyFileNameHash, out var gameSide)
                        && (gameSide.Header.Head == fs.HeadVersion || (gameSide.Header.ExeChangelist != 0 && gameSide.Header.ExeChangelist == fs.ExeChangelist))
                        && ((mod.Header.Head != 0 && mod.Header.Head < fs.HeadVersion)
                            || (mod.Header.ExeChangelist != 0 && mod.Header.ExeChangelist < fs.ExeChangelist))
                        && LegacyMerge.KindOf(chunk.LegacyFileName) == LegacyMerge.Kind.None)
                    {
                        log?.Invoke(T.S("Let op: verouderd bestand '" + (chunk.LegacyFileName ?? chunk.Id.ToString())
                            + "' uit " + Path.GetFileName(mod.Header.Path) + " overgeslagen (gemaakt voor oudere spelversie).",
                            "Warning: skipped outdated file '" + (chunk.LegacyFileName ?? chunk.Id.ToString())
                            + "' from " + Path.GetFileName(mod.Header.Path) + " (made for an older game version)."));
                        continue;
                    }

                    var datachnk = chunk;
                    if (!chunk.BundleAssignmentOnly)
                    {
                        // Chunks count as the same data only when offset and size also match. The
                        // incoming chunk's bundle ranges win, and the earlier mod's ranges are
                        // kept only for bundles (Item1) this chunk does not cover.
                        if (chunkIndex.TryGetValue(chunk.Id, out var prev)
                            && SameData(prev.Common, chunk.Common)
                            && prev.LogicalOffset == chunk.LogicalOffset
                            && prev.LogicalSize == chunk.LogicalSize)
                        {
                            datachnk.Common = UnionBundles(datachnk.Common, prev.Common);
                            datachnk.AddSuperBundleNameHashes32 = datachnk.AddSuperBundleNameHashes32.Union(prev.AddSuperBundleNameHashes32).ToArray();
                            var mine = datachnk.BundleRanges;
                            datachnk.BundleRanges = mine.Concat(prev.BundleRanges.Where(r => !mine.Any(m => m.Item1 == r.Item1))).ToArray();
                        }
                        chunkIndex[chunk.Id] = datachnk;
                    }
                    else if (chunkIndex.TryGetValue(chunk.Id, out var prev))
                    {
                        var u2 = prev.Common.AddBundleNameHashes64.Union(chunk.Common.AddBundleNameHashes64).ToArray();
                        var c = prev.Common; c.AddBundleNameHashes64 = u2; prev.Common = c;
                        prev.AddSuperBundleNameHashes32 = prev.AddSuperBundleNameHashes32.Union(chunk.AddSuperBundleNameHashes32).ToArray();
                        prev.BundleRanges = prev.BundleRanges.Union(chunk.BundleRanges).ToArray();
                        chunkIndex[chunk.Id] = prev; datachnk = prev;
                    }

                    foreach (var bundle in chunk.Common.AddBundleNameHashes64)
                    {
                        if (!allAddedBundles.TryGetValue(bundle, out var props))
                            allAddedBundles[bundle] = props = new AddedBundleAssets();

                        props.Chunks[chunk.Id] = datachnk;
                    }

                    if (chunk.LegacyFileNameHash != 0)
                    {
                        // Added legacy files go to chunkByLew and take part in legacy merging only
                        // when their name is a merge marker.
                        if (AsAdded(chunk, changedLegacyFiles))
                        {
                            chunkByLew[chunk.LegacyFileNameHash] = datachnk;
                            if (LegacyMerge.IsMergeMarker(chunk.LegacyFileName))
                            {
                                if (!chunkLegacyGroups.TryGetValue(chunk.LegacyFileNameHash, out var grls))
                                    chunkLegacyGroups[chunk.LegacyFileNameHash] = grls = new List<(FifamodFile, ModChunkEntry)>();
                                // Removing this mod's earlier pair first keeps one pair per mod,
                                // so a mod shipping the same legacy file twice counts once and its
                                // last chunk wins.
                                grls.RemoveAll(v => ReferenceEquals(v.Mod, mod));
                                grls.Add((mod, chunk));
                            }
                        }
                        else
                        {
                            // chunkSource is updated even for assignment-only chunks, so later
                            // outdated checks compare against the mod that touched the file last.
                            chunkByLda[chunk.LegacyFileNameHash] = datachnk;
                            chunkSource[chunk.LegacyFileNameHash] = mod;
                            if (!chunk.BundleAssignmentOnly)
                            {
                                if (!chunkLegacyGroups.TryGetValue(chunk.LegacyFileNameHash, out var grls))
                                    chunkLegacyGroups[chunk.LegacyFileNameHash] = grls = new List<(FifamodFile, ModChunkEntry)>();
                                grls.RemoveAll(v => ReferenceEquals(v.Mod, mod));
                                grls.Add((mod, chunk));
                            }
                        }
                    }

                    if (chunk.AddToTocChunkTable)
                    {
                        // The same chunk entry is listed in the TOC of every superbundle it names.
                        foreach (var toc in chunk.AddSuperBundleNameHashes32)
                        {
                            if (!chunkIndexByToc.TryGetValue(toc, out var list))
                                chunkIndexByToc[toc] = list = new Dictionary<Guid, ModChunkEntry>();

                            list[chunk.Id] = datachnk;
                        }
                    }
                }
                foreach (var kv in mod.ChunkFileManifestsByCollector)
                    if (!csvBundleRef.ContainsKey(kv.Key) || !IsOutdated(fs, mod))
                        csvBundleRef[kv.Key] = CollectorOf(fs, cache, mod, kv.Key, kv.Value, log);
                foreach (var kv in mod.BrtAdditions)
                {
                    if (!brtAdds.TryGetValue(kv.Key, out var byCid)) brtAdds[kv.Key] = byCid = new Dictionary<string, BrtAddition>(StringComparer.OrdinalIgnoreCase);
                    foreach (var add in kv.Value) byCid[add.Key] = add.Value;
                    var tableHash = FrostbiteHashes.AssetNameHash(kv.Key);
                    // A BRT table that no mod ships as a resource still gets an index entry, as a
                    // placeholder with FileOffset -1 and no bundles.
                    if (!resIndex.ContainsKey(tableHash))
                        resIndex[tableHash] = new ModResEntry { Name = kv.Key, Common = new CommonAssetIndex { FileOffset = -1, AddBundleNameHashes64 = Array.Empty<ulong>() } };
                }
                if (mod.LocaleIniAdditions.Count > 0) localeLines.AddRange(mod.LocaleIniAdditions);
            }

            // Bundle lists were filled mod by mod. This pass points each listed asset at its final
            // index entry, so if mod A put X in a bundle and mod B later replaced X's data, the
            // bundle now carries B's X. Placeholders with FileOffset -1 never replace a listed
            // entry.
            foreach (var bundle in allAddedBundles.Values)
            {
                foreach (var ebx in bundle.Ebx.Keys.ToList())
                {
                    var hash = FrostbiteHashes.AssetNameHash(ebx);
                    if (ebxIndex.TryGetValue(hash, out var e1) && e1.Common.FileOffset != -1)
                        bundle.Ebx[ebx] = e1;
                }
                foreach (var res in bundle.Res.Keys.ToList())
                {
                    var hash = FrostbiteHashes.AssetNameHash(res);
                    if (resIndex.TryGetValue(hash, out var r1) && r1.Common.FileOffset != -1)
                        bundle.Res[res] = r1;
                }
                foreach (var id in bundle.Chunks.Keys.ToList())
                {
                    if (chunkIndex.TryGetValue(id, out var c1) && c1.Common.FileOffset != -1)
                        bundle.Chunks[id] = c1;
                }
            }

            // The same refresh for TOC chunk tables, so each superbundle lists the final chunk
            // data.
            foreach (var superBundle in chunkIndexByToc.Values)
            {
                foreach (var id in superBundle.Keys.ToList())
                {
                    if (chunkIndex.TryGetValue(id, out var c1) && c1.Common.FileOffset != -1)
                        superBundle[id] = c1;
                }
            }

            // On the FC27 profile, when shader registrations were collected, every shader database
            // gets a placeholder index entry if none exists. Its lookup table, named by swapping
            // the trailing "_db" for "_streamabletexturesetlookuptable" (for example "x_db" gives
            // "x_streamabletexturesetlookuptable"), is removed from the index.
            if (shaderAuto.Count > 0 && fs.Profile.IsFC27)
                foreach (var dbName in ShaderDatabasePatcher.FC27ShaderDatabaseNames)
                {
                    var pHash = FrostbiteHashes.AssetNameHash(dbName);
                    if (!resIndex.ContainsKey(pHash))
                        resIndex[pHash] = new ModResEntry { Name = dbName, Common = new CommonAssetIndex { FileOffset = -1, AddBundleNameHashes64 = Array.Empty<ulong>() } };
                    var pTable = dbName.Substring(0, dbName.Length - "_db".Length) + "_streamabletexturesetlookuptable";
                    resIndex.Remove(FrostbiteHashes.AssetNameHash(pTable));
                }

            // The array exists before the try so the finally can always walk it; slots not yet
            // opened when a constructor throws stay null and are skipped.
            u.sourceStreams = new FileStream[sourceFiles.Count];
            try
            {
                var eaState = new vd();
                eaState.epp = u;
                for (int n = 0; n < sourceFiles.Count; n++)
                    u.sourceStreams[n] = new FileStream(sourceFiles[n], FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                // The time estimate covers only legacy files supplied by more than one mod, named
                // by their first contributor.
                ProgressPlan(LegacyMerge.EstimateSeconds(chunkLegacyGroups.Values.Where(v => v.Count > 1).Select(v => v[0].E.LegacyFileName)));
                ReportProgress(PCollect);
                var csvAddExplicitTables = new Dictionary<string, (Guid, uint, uint)>(StringComparer.OrdinalIgnoreCase);
                // Shared by the legacy merge, the patch steps, preprocessing and catalog writing,
                // so a superbundle TOC changed by one step is what the next step sees.
                var sharedData = new Dictionary<ValueTuple<uint, bool>, MutableSuperBundleToc>();
                // Each merge runs only when there is something to combine: depots, tables and
                // stadium registrations need more than one contributor, while intro, crowd and
                // commentary steps run for any entry.
                if (resDataGroups.Values.Any(d => d.Count > 1))
                    MergeShaderDepots(resDataGroups, u.sourceStreams, resIndex, allAddedBundles, blobCache, log);
                if (resTableGroups.Values.Any(d => d.Count > 1))
                    MergeBrtTables(resTableGroups, u.sourceStreams, resIndex, allAddedBundles, blobCache, log);
                if (ebxLegacyGroups.Values.Any(r => r.Count > 1))
                    MergeStadiumRegistrations(fs, cache, ebxLegacyGroups, u.sourceStreams, ebxIndex, allAddedBundles, blobCache, log);
                if (introFiles.Count > 0)
                    BuildIntroHook(fs, cache, mods, introFiles, introEaMods, u.sourceStreams, ebxIndex, allAddedBundles, blobCache, log);
                if (crowdFiles.Count > 0)
                    BuildCrowdCardsHook(fs, cache, crowdFiles, crowdEaModNames, u.sourceStreams, ebxIndex, allAddedBundles, blobCache, log);
                if (resBankGroups.Count > 0)
                    MergeCommentaryBanks(fs, cache, resBankGroups, new HashSet<Guid>(chunkIndex.Keys), u.sourceStreams, resIndex, ebxIndex, allAddedBundles, blobCache, log, null);
                var cTmp = new HashSet<ulong>();
                // EA update patches are split out of the database patch list before the legacy
                // merge, so ApplyBrinemexDbPatches never receives them.
                eaState.eaUpdates = u.brinemexDbPatches.Where(p => IsEaUpdatePatch(p.Item2)).ToList();
                u.brinemexDbPatches.RemoveAll(p => IsEaUpdatePatch(p.Item2));
                // Compdata patches and the CompdataPatched flag are set before MergeLegacyFiles,
                // which reads this static state.
                LegacyMerge.CompdataPatches = brinemexPatches.Where(p => BrinemexPatch.IsCompdata(p.Item2.LegacyFileName)).Select(u.epg).ToList();
                LegacyMerge.CompdataPatched = false;
                // The legacy merge runs when there are compdata patches, or any legacy file has
                // several contributors, comes from a built-in patch carrier, or is a database file
                // while DbBundle is enabled. Otherwise the limits are written with zero and the
                // returned hash set stays empty.
                if (LegacyMerge.CompdataPatches.Count > 0 || chunkLegacyGroups.Values.Any(v => v.Count > 1 || v.Any(x => PatchCarrier.IsBuiltIn(x.Mod.Header.Path)) || (DbBundle.Enabled && v.Count > 0 && LegacyMerge.KindOf(v[0].E.LegacyFileName) == LegacyMerge.Kind.Db)))
                    cTmp = MergeLegacyFiles(fs, cache, chunkLegacyGroups, u.sourceStreams, chunkByLda, chunkIndex, chunkIndexByToc, allAddedBundles, csvBundleRef, blobCache, sharedData, log, eaState.epq, PackageSquads(mods));
                else
                    LegacyMergeLimits.Write(0, null);
                // The database counts as installed only if the merge returned the FNV hash of its
                // lower-cased legacy path. Only then are the user TSVs applied, and only otherwise
                // do the standalone database patches run.
                bool cDbInst = cTmp.Contains(FrostbiteHashes.Fnv1_64_Lower(DbLegacyPath));
                if (!cDbInst && DbBundle.Enabled && DbBundle.UserPatches().Count > 0 && log != null)
                    log(T.S("Let op: eigen TSV's in db_patch niet toegepast: geen database in de mods, of de bundel lukte niet",
                        "Warning: own TSVs in db_patch not applied: no database in the mods, or the bundle failed"));
                // The patch steps run in this order: brinemex patches, database patches, fonts,
                // Lua changes, then menu flow, each getting the same chunk maps and caches.
                if (brinemexPatches.Count > 0)
                    ApplyBrinemexPatches(fs, cache, brinemexPatches, u.sourceStreams, chunkByLda, chunkIndex, chunkIndexByToc, allAddedBundles, csvBundleRef, brtAdds, blobCache, sharedData, log);
                if (u.brinemexDbPatches.Count > 0 && !cDbInst)
                    ApplyBrinemexDbPatches(fs, cache, u.brinemexDbPatches, u.sourceStreams, chunkByLda, chunkIndex, chunkIndexByToc, allAddedBundles, csvBundleRef, blobCache, sharedData, log);
                if (brinemexFonts.Count > 0)
                    ApplyBrinemexFonts(brinemexFonts, u.sourceStreams, chunkByLda, chunkByLew, chunkIndex, chunkIndexByToc, allAddedBundles, blobCache, log);
                if (mods.Any(m => m.LuaModifications.Count > 0))
                    ApplyLuaModifications(mods, u.sourceStreams, chunkByLda, chunkIndex, chunkIndexByToc, allAddedBundles, blobCache, log);
                if (flowPlats != null)
                    ApplyMenuFlow(flowPlats, u.sourceStreams, chunkByLda, chunkSource, chunkIndex, chunkIndexByToc, allAddedBundles, blobCache, log);
                // Runs after every patch step above, reading the database meta legacy file through
                // the same maps and caches.
                LuaScripts.WriteDbMeta(CurrentLegacyFile(fs, cache, DbMetaLegacyPath, u.sourceStreams, chunkByLda, csvBundleRef, blobCache, sharedData), log);
                // Records the names of every legacy file from both maps, added ones included.
                LuaScripts.WriteLegacyFiles(chunkByLda.Values.Concat(chunkByLew.Values).Select(c => c.LegacyFileName), log);
                if (csvBundleRef.Count > 0)
                {
                    // Preprocessing needs both collectors and legacy files. It is the only step
                    // here that receives csvAddExplicitTables, which catalog processing then
                    // reads.
                    if (chunkByLda.Count > 0 || chunkByLew.Count > 0)
                        PreprocessLegacyFiles(fs, cache, chunkByLda, chunkByLew, csvBundleRef, ebxIndex, chunkIndex, blobCache, csvAddExplicitTables, sharedData);
                }
                ReportProgress(PMerge);
                // The folder is prepared only after all merging is done, and before any file in it
                // is written.
                PrepareModDataDirectory(fs.BasePath, modDataDir, log);
                ReportProgress(PLink);
                if (localeLines.Count > 0)
                {
                    // Rebuilt from the game's own locale.ini each time; each added line is
                    // preceded by CRLF. A base "a" with additions "b" and "c" gives "a\r\nb\r\nc";
                    // without a base file the output starts with CRLF.
                    string lTarget = Path.Combine(modDataDir, "Data", "locale.ini");
                    string lBase = Path.Combine(fs.BasePath, "Data", "locale.ini");
                    var lOrig = File.Exists(lBase) ? File.ReadAllBytes(lBase) : Array.Empty<byte>();
                    if (File.Exists(lTarget)) File.Delete(lTarget);
                    using (var lOut = new FileStream(lTarget, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (lOrig.Length > 0) lOut.Write(lOrig, 0, lOrig.Length);
                        foreach (var ln in localeLines)
                        {
                            lOut.WriteByte(0x0d); lOut.WriteByte(0x0a);
                            lOut.Write(ln, 0, ln.Length);
                        }
                    }
                }

                var layoutToc = new List<ModExecutor.LayeredChunkEntry>();
                // Superbundles are grouped by install chunk; a group whose catalog id has no
                // catalog name is skipped, though it still advances progress across the PLink to
                // PCatalogs span.
                var superBundleGroups = cache.SuperBundles.GroupBy(sb => sb.InstallChunkPersistentIndex).ToList();
                int cg = 0;
                foreach (var grp in superBundleGroups)
                {
                    ReportProgress(PLink + (PCatalogs - PLink) * cg++ / superBundleGroups.Count);
                    var catalogId = grp.Key;
                    if (!fs.Catalogs.TryGetValue(catalogId, out var catalogName))
                        continue;
                    ProcessCatalogGroup(fs, catalogId, catalogName, grp.ToList(),
                        u.sourceStreams, addedBundleFiles, allAddedBundles, ebxIndex, resIndex, chunkIndex, chunkIndexByToc, brtAdds, shaderAuto, csvAddExplicitTables, blobCache, sharedData, modDataDir, layoutToc);
                }

                // Catalog processing filled layoutToc, which is written into the data layout. The
                // patch layout is written too, with the patch flag set, only when the game has
                // one.
                var modLayout = Path.Combine(modDataDir, "Data", "layout.toc");
                WriteModLayoutToc(Path.Combine(fs.BasePath, "Data", "layout.toc"), modLayout, false, layoutToc);
                var basePatchToc = Path.Combine(fs.BasePath, "Patch", "layout.toc");
                if (File.Exists(basePatchToc))
                    WriteModLayoutToc(basePatchToc, Path.Combine(modDataDir, "Patch", "layout.toc"), true, layoutToc);

                // Mods.json and the two commits are reached only when every earlier step
                // succeeded; any exception skips them.
                File.WriteAllText(Path.Combine(modDataDir, "Mods.json"), modsJsonContent, Encoding.UTF8);
                SaveLabels.Commit();
                DbLimits.Commit(null);
            }
            finally
            {
                // Closes every source stream that was opened, whether the build finished or
                // failed.
                for (int n = 0; n < u.sourceStreams.Length; n++)
                    u.sourceStreams[n]?.Dispose();
            }
        }
    }
}
