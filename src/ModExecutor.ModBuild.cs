using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        // ---- the mod build ------------------------------------------------------------------

        /// <summary>
        /// Gathers every mod's entries in mod order (a later mod replaces an earlier one's asset,
        /// identical data only unions the bundle lists), merges what several mods change at once
        /// and writes the mod data folder: locale.ini, the layout.toc files and Mods.json.
        /// </summary>
        /// <param name="sourceFiles">Paths that are kept open for reading while the mod data is built.</param>
        private static void ExecuteModBuild(
            FrostbiteFileSystem fs, ModdingCache cache, List<FifamodFile> mods, List<string> sourceFiles,
            string modDataDir, string modsJsonContent, Action<string> log)
        {
            LegacyMergeLimits.ForgetIds();
            // --- gather ---------------------------------------------------------------------
            Dictionary<uint, Dictionary<ulong, string>> added = new Dictionary<uint, Dictionary<ulong, string>>(); // superBundleHash -> (chunk file hash -> name)
            Dictionary<ulong, ModExecutor.AddedBundleAssets> bundleAssets = new Dictionary<ulong, ModExecutor.AddedBundleAssets>(); // winning entries per mod bundle (computed below)
            Dictionary<ulong, ModEbxEntry> finalEbx = new Dictionary<ulong, ModEbxEntry>();
            Dictionary<ulong, ModResEntry> finalRes = new Dictionary<ulong, ModResEntry>();
            Dictionary<Guid, ModChunkEntry> finalChunks = new Dictionary<Guid, ModChunkEntry>();
            Dictionary<uint, Dictionary<Guid, ModChunkEntry>> finalSb = new Dictionary<uint, Dictionary<Guid, ModChunkEntry>>();      // superBundleNameHash32 -> chunkId -> entry
            Dictionary<ulong, ModChunkEntry> legacyChunkToc = new Dictionary<ulong, ModChunkEntry>(); // legacyFileNameHash -> the winning entry
            Dictionary<ulong, FifamodFile> legacyProducer = new Dictionary<ulong, FifamodFile>();
            // Added legacy files - the `IsLegacyAdded` twin of the record above.
            Dictionary<ulong, ModChunkEntry> legacyAddedToc = new Dictionary<ulong, ModChunkEntry>(); // legacyFileNameHash -> the winning entry
            // Database patch chunks, collected in mod order and applied by `ApplyBrinemexDbPatches`.
            List<(FifamodFile Mod, ModChunkEntry Chunk)> brinemexDbCandidates = new List<(FifamodFile, ModChunkEntry)>();
            Dictionary<ulong, List<(FifamodFile Mod, ModChunkEntry Record)>> mergableChunkFiles = new Dictionary<ulong, List<(FifamodFile Mod, ModChunkEntry Record)>>();
            Dictionary<ulong, List<ModEbxEntry>> stadiumRegistrations = new Dictionary<ulong, List<ModEbxEntry>>();
            // ShaderDepots brought by several mods are merged by `MergeShaderDepots`.
            Dictionary<ulong, List<ModResEntry>> shaderDepotEntries = new Dictionary<ulong, List<ModResEntry>>();
            // Tables patched by several mods are merged by `MergeBrtTables`.
            Dictionary<ulong, List<ModResEntry>> brtTableEntries = new Dictionary<ulong, List<ModResEntry>>();
            // Later mods overwrite an entry of the same file.
            Dictionary<string, (Guid Id, bool Required, uint Size)> chunkFileManifests = new Dictionary<string, (Guid, bool, uint)>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Dictionary<string, BrtAddition>> brtResourceRecords = new Dictionary<string, Dictionary<string, BrtAddition>>(StringComparer.OrdinalIgnoreCase);
            List<(ulong[] SourceKeys, ShaderRegistration[] Registrations)> shaderRegistrations = new List<(ulong[], ShaderRegistration[])>();
            List<byte[]> localeIniAdditions = new List<byte[]>();
            Dictionary<byte[], byte[]> contentCache = new Dictionary<byte[], byte[]>(ModExecutor.ByteArrayHashComparer.Instance);
            // A null result skips the menu flow step later on.
            Dictionary<ulong, (string, Func<string, string>, byte[])> menuFlow = PrepareMenuFlow(fs, cache, mods, log);

            int modIdx = 0;
            foreach (FifamodFile mod in mods)
            {
                // The index is read before it is incremented, so the first mod reports PCache. The
                // multiplication comes before the division, and with no mods the loop never runs.
                ReportProgress(PCache + (PCollect - PCache) * modIdx++ / mods.Count);
                foreach (KeyValuePair<uint, List<(string, ulong)>> sbHash in mod.AddedBundles)
                {
                    Dictionary<ulong, string> resourceNames;
                    if (!added.TryGetValue(sbHash.Key, out resourceNames))
                    {
                        added[sbHash.Key] = resourceNames = new Dictionary<ulong, string>();
                    }
                    foreach ((string bundleName, ulong bundleFileHash) in sbHash.Value)
                    {
                        // A later mod naming the same bundle file hash replaces its name.
                        resourceNames[bundleFileHash] = bundleName;
                        ModExecutor.AddedBundleAssets oldBundle;
                        // Only player bundles are reset when a later mod adds a bundle file an
                        // earlier mod already filled. The reset runs before this mod's own entries
                        // are gathered, so the bundle ends up holding only this mod's assets.
                        if (bundleName.StartsWith("content/character/player/", StringComparison.OrdinalIgnoreCase) && bundleAssets.TryGetValue(bundleFileHash, out oldBundle))
                        {
                            // A later mod replacing this bundle file drops the earlier mod's version.
                            foreach (ModEbxEntry oldEbx in oldBundle.Ebx.Values)
                            {
                                // Only entries assigned to exactly one bundle lose their table
                                // additions, and they lose them in every table by name. Entries
                                // shared with other bundles keep theirs.
                                if (oldEbx.Common.AddBundleNameHashes64 != null && oldEbx.Common.AddBundleNameHashes64.Length == 1)
                                {
                                    foreach (Dictionary<string, BrtAddition> fm in brtResourceRecords.Values)
                                    {
                                        fm.Remove(oldEbx.Name);
                                    }
                                }
                            }
                            oldBundle.Ebx.Clear();
                            oldBundle.Res.Clear();
                            oldBundle.Chunks.Clear();
                        }
                    }
                }
                // EBX entries
                foreach (ModEbxEntry e in mod.EbxEntries)
                {
                    ModEbxEntry entry = e;
                    ulong nameHash = FrostbiteHashes.AssetNameHash(entry.Name);
                    ModEbxEntry winner = entry;
                    // A bundle-assignment-only entry carries no data. It only adds its bundles to
                    // the earlier winner. With no earlier winner it stays out of finalEbx but is
                    // still recorded in its bundles.
                    if (!entry.BundleAssignmentOnly)
                    {
                        ModEbxEntry earlier;
                        if (finalEbx.TryGetValue(nameHash, out earlier))
                        {
                            if (SameData(earlier.Common, entry.Common))
                            {
                                winner.Common = UnionBundles(winner.Common, earlier.Common);
                            }
                            // else: the later mod replaces this asset.
                        }
                        finalEbx[nameHash] = winner;
                        if (StadiumRegistration.KindOf(entry.Name) != StadiumRegistration.None)
                        {
                            List<ModEbxEntry> group;
                            if (!stadiumRegistrations.TryGetValue(nameHash, out group))
                            {
                                stadiumRegistrations[nameHash] = group = new List<ModEbxEntry>();
                            }
                            group.Add(entry);
                        }
                    }
                    else
                    {
                        ModEbxEntry earlier;
                        if (finalEbx.TryGetValue(nameHash, out earlier))
                        {
                            // Union keeps the earlier order and drops duplicates, e.g. {A,B} with
                            // {B,C} gives {A,B,C}.
                            ulong[] bundles = earlier.Common.AddBundleNameHashes64.Union(entry.Common.AddBundleNameHashes64).ToArray();
                            CommonAssetIndex merged = earlier.Common;
                            merged.AddBundleNameHashes64 = bundles;
                            earlier.Common = merged;
                            finalEbx[nameHash] = earlier;
                            winner = earlier;
                        }
                    }
                    foreach (ulong bundleHash in entry.Common.AddBundleNameHashes64)
                    {
                        ModExecutor.AddedBundleAssets entries;
                        if (!bundleAssets.TryGetValue(bundleHash, out entries))
                        {
                            bundleAssets[bundleHash] = entries = new ModExecutor.AddedBundleAssets();
                        }
                        // Keyed by name, so a later mod's entry for the same name in this bundle
                        // replaces the earlier one.
                        entries.Ebx[entry.Name] = winner;
                    }
                }
                // Resource entries - same layering as EBX entries.
                foreach (ModResEntry e in mod.ResEntries)
                {
                    ModResEntry entry = e;
                    ulong nameHash = FrostbiteHashes.AssetNameHash(entry.Name);
                    ModResEntry winner = entry;
                    if (!entry.BundleAssignmentOnly)
                    {
                        ModResEntry earlier;
                        if (finalRes.TryGetValue(nameHash, out earlier))
                        {
                            if (SameData(earlier.Common, entry.Common))
                            {
                                winner.Common = UnionBundles(winner.Common, earlier.Common);
                            }
                        }
                        finalRes[nameHash] = winner;
                        // A resource goes into at most one merge group. Entries without 16 bytes
                        // of ResMeta are only layered.
                        if (entry.ResType == ShaderDepot.ResType && entry.ResMeta != null && entry.ResMeta.Length == 16)
                        {
                            // Resolved after the whole mod set is in (`MergeShaderDepots`).
                            List<ModResEntry> group;
                            if (!shaderDepotEntries.TryGetValue(nameHash, out group))
                            {
                                shaderDepotEntries[nameHash] = group = new List<ModResEntry>();
                            }
                            group.Add(entry);
                        }
                        else if (BrtMerge.IsTable(entry.Name) && entry.ResMeta != null && entry.ResMeta.Length == 16)
                        {
                            // Resolved after the whole mod set is in (`MergeBrtTables`).
                            List<ModResEntry> group;
                            if (!brtTableEntries.TryGetValue(nameHash, out group))
                            {
                                brtTableEntries[nameHash] = group = new List<ModResEntry>();
                            }
                            group.Add(entry);
                        }
                    }
                    else if (finalRes.TryGetValue(nameHash, out ModResEntry earlierMine))
                    {
                        ulong[] bundles = earlierMine.Common.AddBundleNameHashes64.Union(entry.Common.AddBundleNameHashes64).ToArray();
                        CommonAssetIndex merged = earlierMine.Common;
                        merged.AddBundleNameHashes64 = bundles;
                        earlierMine.Common = merged;
                        finalRes[nameHash] = earlierMine;
                        winner = earlierMine;
                    }
                    foreach (ulong bundleHash in entry.Common.AddBundleNameHashes64)
                    {
                        ModExecutor.AddedBundleAssets payload;
                        if (!bundleAssets.TryGetValue(bundleHash, out payload))
                        {
                            bundleAssets[bundleHash] = payload = new ModExecutor.AddedBundleAssets();
                        }
                        payload.Res[entry.Name] = winner;
                    }
                    // Registrations are collected for every entry that carries them, whether or
                    // not it stays the winner. Mods without shader source keys add none.
                    if (entry.ShaderRegistrations != null && entry.ShaderRegistrations.Length != 0 && mod.ShaderSourceKeys.Length != 0)
                    {
                        shaderRegistrations.Add((mod.ShaderSourceKeys, entry.ShaderRegistrations));
                    }
                }
                // Chunk entries
                foreach (ModChunkEntry c in mod.ChunkEntries)
                {
                    ModChunkEntry chunk = c;
                    // A database patch: applied by `ApplyBrinemexDbPatches`, own candidate list.
                    if (IsBrinemexDbPatch(chunk))
                    {
                        brinemexDbCandidates.Add((mod, chunk));
                        // Database patches skip all layering, bundle assignment and legacy
                        // tracking.
                        continue;
                    }
                    if (chunk.LegacyFileNameHash != 0 && !chunk.IsLegacyAdded && legacyProducer.TryGetValue(chunk.LegacyFileNameHash, out FifamodFile earlierLegacyMod))
                    {
                        // The earlier mod matches this game version and this one is made for an older one.
                        bool earlierUnchanged = earlierLegacyMod.Header.Head == fs.HeadVersion || (earlierLegacyMod.Header.ExeChangelist != 0 && earlierLegacyMod.Header.ExeChangelist == fs.ExeChangelist);
                        // Zero Head or changelist means unknown, and unknown never counts as
                        // older.
                        bool currentAsksToTake = (mod.Header.Head != 0 && mod.Header.Head < fs.HeadVersion) || (mod.Header.ExeChangelist != 0 && mod.Header.ExeChangelist < fs.ExeChangelist);
                        // Files that LegacyMerge can merge are kept even when outdated, so both
                        // mods' versions reach the merge.
                        if (earlierUnchanged && currentAsksToTake && LegacyMerge.KindOf(chunk.LegacyFileName) == LegacyMerge.Kind.None)
                        {
                            log?.Invoke(T.S("Let op: verouderd bestand '" + (chunk.LegacyFileName ?? chunk.Id.ToString()) + "' uit " + Path.GetFileName(mod.Header.Path) + " overgeslagen (gemaakt voor oudere spelversie).", "Warning: skipped outdated file '" + (chunk.LegacyFileName ?? chunk.Id.ToString()) + "' from " + Path.GetFileName(mod.Header.Path) + " (made for an older game version)."));
                            continue;
                        }
                    }
                    ModChunkEntry winner = chunk;
                    if (!chunk.BundleAssignmentOnly)
                    {
                        // The same payload in an earlier mod: keep both mods' bundle and super bundle rows.
                        bool samePayload = finalChunks.TryGetValue(chunk.Id, out ModChunkEntry earlierChunk)
                            && SameData(earlierChunk.Common, chunk.Common)
                            && earlierChunk.LogicalOffset == chunk.LogicalOffset
                            && earlierChunk.LogicalSize == chunk.LogicalSize;
                        if (samePayload)
                        {
                            winner.Common = UnionBundles(winner.Common, earlierChunk.Common);
                            winner.AddSuperBundleNameHashes32 = winner.AddSuperBundleNameHashes32.Union(earlierChunk.AddSuperBundleNameHashes32).ToArray();
                            var earlierRows = winner.BundleRanges;
                            // This mod's rows come first. An earlier row is added only when its
                            // bundle (Item1) is not already listed, so on a shared bundle this
                            // mod's range is kept.
                            winner.BundleRanges = winner.BundleRanges.Concat(earlierChunk.BundleRanges.Where(r => !earlierRows.Any(m => m.Item1 == r.Item1))).ToArray();
                        }
                        finalChunks[chunk.Id] = winner;
                    }
                    else if (finalChunks.TryGetValue(chunk.Id, out ModChunkEntry existingChunk))
                    {
                        CommonAssetIndex merged = existingChunk.Common;
                        merged.AddBundleNameHashes64 = existingChunk.Common.AddBundleNameHashes64.Union(chunk.Common.AddBundleNameHashes64).ToArray();
                        existingChunk.Common = merged;
                        existingChunk.AddSuperBundleNameHashes32 = existingChunk.AddSuperBundleNameHashes32.Union(chunk.AddSuperBundleNameHashes32).ToArray();
                        existingChunk.BundleRanges = existingChunk.BundleRanges.Union(chunk.BundleRanges).ToArray();
                        finalChunks[chunk.Id] = existingChunk;
                        winner = existingChunk;
                    }
                    foreach (ulong bundleHash in chunk.Common.AddBundleNameHashes64)
                    {
                        ModExecutor.AddedBundleAssets payload;
                        if (!bundleAssets.TryGetValue(bundleHash, out payload))
                        {
                            bundleAssets[bundleHash] = payload = new ModExecutor.AddedBundleAssets();
                        }
                        payload.Chunks[chunk.Id] = winner;
                    }
                    // A zero hash means the chunk is not a legacy file.
                    if (chunk.LegacyFileNameHash != 0)
                    {
                        if (chunk.IsLegacyAdded)
                        {
                            legacyAddedToc[chunk.LegacyFileNameHash] = winner;
                            // An added file is merged only when its name carries the merge marker.
                            // A replaced file (below) is merged whenever it carries data.
                            if (LegacyMerge.IsMergeMarker(chunk.LegacyFileName))
                            {
                                List<(FifamodFile, ModChunkEntry)> addedList;
                                if (!mergableChunkFiles.TryGetValue(chunk.LegacyFileNameHash, out addedList))
                                {
                                    mergableChunkFiles[chunk.LegacyFileNameHash] = addedList = new List<(FifamodFile, ModChunkEntry)>();
                                }
                                // Keeps at most one contribution per mod, the last one it lists.
                                addedList.RemoveAll(v => v.Item1 == mod);
                                addedList.Add((mod, chunk));
                            }
                        }
                        else
                        {
                            legacyChunkToc[chunk.LegacyFileNameHash] = winner;
                            // The producer is the last mod that names the file, even by bundle
                            // assignment only. The outdated check above compares against this mod.
                            legacyProducer[chunk.LegacyFileNameHash] = mod;
                            if (!chunk.BundleAssignmentOnly)
                            {
                                List<(FifamodFile, ModChunkEntry)> list;
                                if (!mergableChunkFiles.TryGetValue(chunk.LegacyFileNameHash, out list))
                                {
                                    mergableChunkFiles[chunk.LegacyFileNameHash] = list = new List<(FifamodFile, ModChunkEntry)>();
                                }
                                list.RemoveAll(v => v.Item1 == mod);
                                list.Add((mod, chunk));
                            }
                        }
                    }
                    // Only chunks flagged for the TOC chunk table enter super bundle tables. They
                    // store the winner, which is re-pointed to the overall winner further down.
                    if (chunk.AddToTocChunkTable)
                    {
                        foreach (uint sbHash in chunk.AddSuperBundleNameHashes32)
                        {
                            Dictionary<Guid, ModChunkEntry> group;
                            if (!finalSb.TryGetValue(sbHash, out group))
                            {
                                finalSb[sbHash] = group = new Dictionary<Guid, ModChunkEntry>();
                            }
                            group[chunk.Id] = winner;
                        }
                    }
                }
                // An outdated mod does not replace a collector record an earlier mod already set.
                foreach (KeyValuePair<string, (Guid, bool, uint)> m in mod.ChunkFileManifestsByCollector)
                {
                    // An outdated mod can only add records for new files. A current mod overwrites
                    // any earlier record.
                    if (!chunkFileManifests.ContainsKey(m.Key) || !IsOutdated(fs, mod))
                    {
                        chunkFileManifests[m.Key] = m.Value;
                    }
                }
                foreach (KeyValuePair<string, Dictionary<string, BrtAddition>> tables in mod.BrtAdditions)
                {
                    Dictionary<string, BrtAddition> accumulated;
                    if (!brtResourceRecords.TryGetValue(tables.Key, out accumulated))
                    {
                        brtResourceRecords[tables.Key] = accumulated = new Dictionary<string, BrtAddition>(StringComparer.OrdinalIgnoreCase);
                    }
                    foreach (KeyValuePair<string, BrtAddition> a in tables.Value)
                    {
                        // A later mod overwrites an addition with the same key in the same table.
                        accumulated[a.Key] = a.Value;
                    }

                    ulong asset = FrostbiteHashes.AssetNameHash(tables.Key);
                    // A table that only receives additions still needs a resource entry. This
                    // placeholder has no data and no bundles, and an existing entry is left as it
                    // is.
                    if (!finalRes.ContainsKey(asset))
                    {
                        finalRes[asset] = new ModResEntry { Name = tables.Key, Common = new CommonAssetIndex { FileOffset = -1, AddBundleNameHashes64 = Array.Empty<ulong>() } };
                    }
                }
                // A mod's locale.ini lines, appended to the game's locale.ini below.
                if (mod.LocaleIniAdditions.Count > 0)
                {
                    localeIniAdditions.AddRange(mod.LocaleIniAdditions);
                }
            }
            // Every added bundle takes the overall winning entries of its assets.
            foreach (ModExecutor.AddedBundleAssets payload in bundleAssets.Values)
            {
                // The keys are copied first because assigning values while enumerating the
                // dictionary's own keys throws in .NET Framework.
                foreach (string name in payload.Ebx.Keys.ToList())
                {
                    ulong nameHash = FrostbiteHashes.AssetNameHash(name);
                    ModEbxEntry overall;
                    // Entries with FileOffset -1 are placeholders and never replace a bundle's own
                    // entry.
                    if (finalEbx.TryGetValue(nameHash, out overall) && overall.Common.FileOffset != -1)
                    {
                        payload.Ebx[name] = overall;
                    }
                }
                foreach (string name in payload.Res.Keys.ToList())
                {
                    ulong nameHash = FrostbiteHashes.AssetNameHash(name);
                    ModResEntry overall;
                    if (finalRes.TryGetValue(nameHash, out overall) && overall.Common.FileOffset != -1)
                    {
                        payload.Res[name] = overall;
                    }
                }
                foreach (Guid id in payload.Chunks.Keys.ToList())
                {
                    ModChunkEntry overall;
                    if (finalChunks.TryGetValue(id, out overall) && overall.Common.FileOffset != -1)
                    {
                        payload.Chunks[id] = overall;
                    }
                }
            }
            // The same for the super bundle chunk tables.
            foreach (Dictionary<Guid, ModChunkEntry> sbChunks in finalSb.Values)
            {
                foreach (Guid id in sbChunks.Keys.ToList())
                {
                    ModChunkEntry overall;
                    if (finalChunks.TryGetValue(id, out overall) && overall.Common.FileOffset != -1)
                    {
                        sbChunks[id] = overall;
                    }
                }
            }
            if (shaderRegistrations.Count > 0 && fs.Profile.IsFC27)
            {
                foreach (string databaseName in ShaderDatabasePatcher.FC27ShaderDatabaseNames)
                {
                    ulong nameHash = FrostbiteHashes.AssetNameHash(databaseName);
                    if (!finalRes.ContainsKey(nameHash))
                    {
                        finalRes[nameHash] = new ModResEntry { Name = databaseName, Common = new CommonAssetIndex { FileOffset = -1, AddBundleNameHashes64 = Array.Empty<ulong>() } };
                    }
                    // For example, "a_db" gives "a_streamabletexturesetlookuptable". The name must
                    // end in "_db", or Substring cuts the wrong part or throws.
                    string lookupTableName = databaseName.Substring(0, databaseName.Length - "_db".Length) + "_streamabletexturesetlookuptable";
                    finalRes.Remove(FrostbiteHashes.AssetNameHash(lookupTableName));
                }
            }
            // The array is created before the try so the finally block can close the streams
            // opened before a failure. Unopened slots stay null and are skipped.
            FileStream[] sources = new FileStream[sourceFiles.Count];
            try
            {
                // Every source stays open for reading through the whole build.
                for (int s = 0; s < sourceFiles.Count; s++)
                {
                    // Other readers may share the files, but no one can write to them while the
                    // build runs.
                    sources[s] = new FileStream(sourceFiles[s], FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                }
                // Only files changed by more than one mod are estimated, named by their first
                // contributor.
                double legacyMergeEstimate = LegacyMerge.EstimateSeconds(mergableChunkFiles.Values.Where(v => v.Count > 1).Select(v => v[0].Record.LegacyFileName));
                ProgressPlan(legacyMergeEstimate);
                ReportProgress(PCollect);
                Dictionary<string, (Guid Id, uint InitialOffset, uint Size)> toolCounterRequests = new Dictionary<string, (Guid, uint, uint)>(StringComparer.OrdinalIgnoreCase);
                Dictionary<(uint, bool), MutableSuperBundleToc> superBundleTocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
                // Each merge step runs only when some asset has two or more contributors. All
                // merges finish before the data folder is prepared and the catalogs are written.
                if (shaderDepotEntries.Values.Any(d => d.Count > 1))
                {
                    MergeShaderDepots(shaderDepotEntries, sources, finalRes, bundleAssets, contentCache, log);
                }
                if (brtTableEntries.Values.Any(d => d.Count > 1))
                {
                    MergeBrtTables(brtTableEntries, sources, finalRes, bundleAssets, contentCache, log);
                }
                if (stadiumRegistrations.Values.Any(r => r.Count > 1))
                {
                    MergeStadiumRegistrations(fs, cache, stadiumRegistrations, sources, finalEbx, bundleAssets, contentCache, log);
                }
                if (mergableChunkFiles.Values.Any(v => v.Count > 1))
                {
                    MergeLegacyFiles(fs, cache, mergableChunkFiles, sources, legacyChunkToc, finalChunks, finalSb, bundleAssets, chunkFileManifests, contentCache, superBundleTocs, log);
                }
                else
                {
                    LegacyMergeLimits.Write(0, null);
                }
                if (brinemexDbCandidates.Count > 0)
                {
                    ApplyBrinemexDbPatches(fs, cache, brinemexDbCandidates, sources, legacyChunkToc, finalChunks, finalSb, bundleAssets, chunkFileManifests, contentCache, superBundleTocs, log);
                }
                if (menuFlow != null)
                {
                    ApplyMenuFlow(menuFlow, sources, legacyChunkToc, legacyProducer, finalChunks, finalSb, bundleAssets, contentCache, log);
                }
                if (chunkFileManifests.Count > 0)
                {
                    // Preprocessing needs both a collector record and at least one legacy file.
                    if (legacyChunkToc.Count > 0 || legacyAddedToc.Count > 0)
                    {
                        PreprocessLegacyFiles(fs, cache, legacyChunkToc, legacyAddedToc, chunkFileManifests, finalEbx, finalChunks, contentCache, toolCounterRequests, superBundleTocs);
                    }
                }
                ReportProgress(PMerge);
                PrepareModDataDirectory(fs.BasePath, modDataDir, log);
                ReportProgress(PLink);
                if (localeIniAdditions.Count > 0)
                {
                    const string LocaleIniRelative = @"Data\locale.ini";
                    string localeIniTarget = Path.Combine(modDataDir, LocaleIniRelative);
                    string localeIniSource = Path.Combine(fs.BasePath, LocaleIniRelative);
                    // If the game has no locale.ini, the base is empty and the output starts with
                    // a line break.
                    byte[] baseContent = File.Exists(localeIniSource) ? File.ReadAllBytes(localeIniSource) : Array.Empty<byte>();
                    if (File.Exists(localeIniTarget))
                    {
                        File.Delete(localeIniTarget);
                    }
                    using (FileStream iniStream = new FileStream(localeIniTarget, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (baseContent.Length > 0)
                        {
                            iniStream.Write(baseContent, 0, baseContent.Length);
                        }
                        foreach (byte[] addition in localeIniAdditions)
                        {
                            // Each addition is preceded by CRLF, which ends the previous line. For
                            // example, base "a" with additions "b" and "c" gives "a\r\nb\r\nc".
                            iniStream.WriteByte(0x0D);
                            iniStream.WriteByte(0x0A);
                            iniStream.Write(addition, 0, addition.Length);
                        }
                    }
                }
                // One catalog group per install chunk; each writes its super bundles and adds its layout entries.
                List<ModExecutor.LayeredChunkEntry> layeredChunks = new List<ModExecutor.LayeredChunkEntry>();
                // Catalog groups whose install chunk index is missing from fs.Catalogs are skipped
                // below.
                List<IGrouping<uint, ModdingCache.SuperBundleData>> catalogGroups = cache.SuperBundles.GroupBy(sb => sb.InstallChunkPersistentIndex).ToList();
                int groupIdx = 0;
                foreach (IGrouping<uint, ModdingCache.SuperBundleData> catalogGroup in catalogGroups)
                {
                    ReportProgress(PLink + (PCatalogs - PLink) * groupIdx++ / catalogGroups.Count);
                    uint catalogIndex = catalogGroup.Key;
                    string catalogName;
                    if (fs.Catalogs.TryGetValue(catalogIndex, out catalogName))
                    {
                        ProcessCatalogGroup(fs, catalogIndex, catalogName, catalogGroup.ToList(), sources, added, bundleAssets, finalEbx, finalRes, finalChunks, finalSb, brtResourceRecords, shaderRegistrations, toolCounterRequests, contentCache, superBundleTocs, modDataDir, layeredChunks);
                    }
                }
                // Written after every catalog group has added its layered chunks. The Patch
                // layout.toc is written only when the game has one, with the same chunk list.
                WriteModLayoutToc(Path.Combine(fs.BasePath, "Data", "layout.toc"), Path.Combine(modDataDir, "Data", "layout.toc"), false, layeredChunks);
                string patchLayoutToc = Path.Combine(fs.BasePath, "Patch", "layout.toc");
                if (File.Exists(patchLayoutToc))
                {
                    WriteModLayoutToc(patchLayoutToc, Path.Combine(modDataDir, "Patch", "layout.toc"), true, layeredChunks);
                }
                // Mods.json is written last, so it is not written when an earlier step throws.
                File.WriteAllText(Path.Combine(modDataDir, "Mods.json"), modsJsonContent, Encoding.UTF8);
                // What the build worked out for the career saves (labels, database rows) is stored
                // only now; Play fits the saves to it.
                SaveLabels.Commit();
                DbLimits.Commit(null);
            }
            finally
            {
                for (int s = 0; s < sources.Length; s++)
                {
                    sources[s]?.Dispose();
                }
            }
        }

#if OLDER_MODEXECUTOR // older copies; the built ones are in the other ModExecutor files (README)
        /// <summary>
        /// A missing SHA-1 on either side always counts as different data, so the later mod
        /// replaces the asset.
        /// </summary>
        private static bool SameData(CommonAssetIndex a, CommonAssetIndex b)
        {
            return a.Sha1 != null && b.Sha1 != null && FrostbiteHashes.Sha1Equals(a.Sha1, b.Sha1) && a.OriginalSize == b.OriginalSize;
        }
#endif

#if OLDER_MODEXECUTOR // older copies; the built ones are in the other ModExecutor files (README)
        /// <summary>
        /// Null bundle lists count as empty. This entry's bundles come first, followed by the
        /// earlier ones it lacks.
        /// </summary>
        private static CommonAssetIndex UnionBundles(CommonAssetIndex mine, CommonAssetIndex earlier)
        {
            mine.AddBundleNameHashes64 = (mine.AddBundleNameHashes64 ?? Array.Empty<ulong>()).Union(earlier.AddBundleNameHashes64 ?? Array.Empty<ulong>()).ToArray();
            return mine;
        }
#endif
    }
}
