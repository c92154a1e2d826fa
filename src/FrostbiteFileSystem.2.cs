/*
 * Builds an in-memory view of a Frostbite game install from its layout.toc: base and head
 * versions, the executable changelist, install-chunk catalogs and the superbundles whose toc
 * exists on disk. All of this happens in the constructor through Initialize. It first registers
 * superbundles, then walks the install chunks to give each superbundle a persistent catalog index
 * and to add split-superbundle entries. The SuperBundles list and its name and hash maps share
 * indices. GetCasFilePath and GetTocPath build paths under Data or Patch from Catalogs and
 * superbundle names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal sealed class FrostbiteFileSystem
    {
        public readonly string BasePath;
        public readonly FrostbiteGameProfile Profile;
        public uint BaseVersion;
        public uint HeadVersion;
        public uint ExeChangelist;

        /// <summary>
        /// Maps a persistent index to a catalog name; a later chunk with the same index overwrites
        /// the earlier name.
        /// </summary>
        public readonly Dictionary<uint, string> Catalogs = new Dictionary<uint, string>();
        public readonly List<SuperBundleInfo> SuperBundles = new List<SuperBundleInfo>();
        public readonly Dictionary<string, int> SuperBundleNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// If two names share a hash, the later registration replaces the mapping.
        /// </summary>
        public readonly Dictionary<uint, int> SuperBundleHashToIndex = new Dictionary<uint, int>();

        public FrostbiteFileSystem(string gameDir, FrostbiteGameProfile profile)
        {
            BasePath = gameDir;
            Profile = profile;
            // Every field is filled before the constructor returns; an exception from reading
            // layout.toc leaves it unconstructed.
            Initialize();
        }

        private void Initialize()
        {
            string exePath = Path.Combine(BasePath, Profile.ExeName);
            if (File.Exists(exePath))
            {
                // Any exception while reading the version info leaves ExeChangelist at 0.
                try
                {
                    string productVersion = FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
                    ExeChangelist = ParseChangelist(productVersion);
                }
                catch { /* geen changelist kunnen bepalen */ }
            }

            // The Patch layout is preferred, and Data is used only when no Patch layout.toc
            // exists.
            string tocPath = Path.Combine(BasePath, "Patch", "layout.toc");
            if (!File.Exists(tocPath)) tocPath = Path.Combine(BasePath, "Data", "layout.toc");

            var tocFile = DbObject.ReadFromFile(tocPath, out byte[] _);
            BaseVersion = (uint)tocFile.GetValue<int>("base", 0);
            HeadVersion = (uint)tocFile.GetValue<int>("head", 0);

            var sbList = tocFile.GetValue<DbObject>("superBundles", null);
            if (sbList != null && sbList.IsList)
            {
                foreach (var item in sbList.Items.OfType<DbObject>())
                {
                    string name = item.GetValue<string>("name", null);
                    if (string.IsNullOrEmpty(name)) continue;
                    string tocRelative = name.Replace('/', Path.DirectorySeparatorChar) + ".toc";
                    bool presentOnDisk = File.Exists(Path.Combine(BasePath, "Data", tocRelative))
                                      || File.Exists(Path.Combine(BasePath, "Patch", tocRelative));
                    // A superbundle is registered only if its toc exists under Data or Patch. For
                    // example, a name "a/b" is looked up as Data/a/b.toc or Patch/a/b.toc.
                    if (!presentOnDisk) continue;

                    string normalized = FrostbiteHashes.StripWin32Prefix(name).ToLowerInvariant();
                    uint hash = FrostbiteHashes.SuperBundleHash(normalized);
                    // idx is taken before Add, so the list position and both map entries stay the
                    // same number.
                    int idx = SuperBundles.Count;
                    SuperBundles.Add(new SuperBundleInfo { Name = normalized, NameHash = hash, InstallChunkPersistentIndex = 0 });
                    SuperBundleNameToIndex[normalized] = idx;
                    SuperBundleHashToIndex[hash] = idx;
                }
            }

            var installManifest = tocFile.GetValue<DbObject>("installManifest", null);
            // Records which superbundles were given a chunk by a direct listing, so the split
            // listings below do not override them.
            var assignedChunk = new HashSet<int>();
            var installChunks = installManifest?.GetValue<DbObject>("installChunks", null);
            if (installChunks != null && installChunks.IsList)
            {
                foreach (var chunk in installChunks.Items.OfType<DbObject>())
                {
                    string catName = chunk.GetValue<string>("name", null);
                    uint persistentIdx = (uint)chunk.GetValue<int>("persistentIndex", 0);
                    Catalogs[persistentIdx] = catName;

                    var superbundles = chunk.GetValue<DbObject>("superbundles", null);
                    if (superbundles != null && superbundles.IsList)
                    {
                        // Direct listings always overwrite, so a later chunk naming the same
                        // superbundle takes its index.
                        foreach (string sbName in superbundles.Items.OfType<string>())
                        {
                            string normalized = FrostbiteHashes.StripWin32Prefix(sbName).ToLowerInvariant();
                            if (SuperBundleNameToIndex.TryGetValue(normalized, out int idx))
                            {
                                assignedChunk.Add(idx);
                                var sb = SuperBundles[idx];
                                sb.InstallChunkPersistentIndex = persistentIdx;
                                SuperBundles[idx] = sb;
                            }
                        }
                    }

                    string dataCatPath = Path.Combine(BasePath, "Data", "Win32", catName.Replace('/', Path.DirectorySeparatorChar));
                    string patchCatPath = Path.Combine(BasePath, "Patch", "Win32", catName.Replace('/', Path.DirectorySeparatorChar));
                    // When the catalog directory exists in neither location, its Catalogs entry
                    // and direct assignments are kept but its split listings are skipped.
                    if (!Directory.Exists(dataCatPath) && !Directory.Exists(patchCatPath)) continue;

                    var splitSuperbundles = chunk.GetValue<DbObject>("splitSuperbundles", null);
                    if (splitSuperbundles != null && splitSuperbundles.IsList)
                    {
                        foreach (var split in splitSuperbundles.Items.OfType<DbObject>())
                        {
                            string sbName = FrostbiteHashes.StripWin32Prefix(split.GetValue<string>("superbundle", null)).ToLowerInvariant();
                            if (SuperBundleNameToIndex.TryGetValue(sbName, out int idx))
                            {
                                var sb = SuperBundles[idx];
                                // A split listing only fills an index that no chunk has set yet.
                                // It never replaces one that is already set, 0 included.
                                if (assignedChunk.Add(idx))
                                {
                                    sb.InstallChunkPersistentIndex = persistentIdx;
                                    SuperBundles[idx] = sb;
                                }
                            }
                            // The split entry is registered under "catalog/superbundle",
                            // lowercased, even when the base superbundle was not found. For
                            // example, catalog "c" and superbundle "s" give "c/s". An existing
                            // entry with that name is left unchanged.
                            string splitFullName = (catName + "/" + sbName).ToLowerInvariant();
                            uint splitHash = FrostbiteHashes.SuperBundleHash(splitFullName);
                            if (!SuperBundleNameToIndex.ContainsKey(splitFullName))
                            {
                                int idx2 = SuperBundles.Count;
                                SuperBundles.Add(new SuperBundleInfo { Name = splitFullName, NameHash = splitHash, InstallChunkPersistentIndex = persistentIdx });
                                SuperBundleNameToIndex[splitFullName] = idx2;
                                SuperBundleHashToIndex[splitHash] = idx2;
                            }
                        }
                    }
                }
            }
        }

        public string GetCasFilePath(uint installChunkPersistentIndex, byte casFileNumber, bool inPatch)
        {
            // The Dictionary indexer throws KeyNotFoundException when the index has no catalog.
            string category = Catalogs[installChunkPersistentIndex].Replace('/', Path.DirectorySeparatorChar);
            // The D2 format pads to two digits, so file number 3 gives cas_03.cas and 12 gives
            // cas_12.cas.
            return Path.Combine(BasePath, inPatch ? "Patch" : "Data", "Win32", category, $"cas_{casFileNumber:D2}.cas");
        }

        public string GetTocPath(string sbName, bool inPatch)
        {
            return Path.Combine(BasePath, inPatch ? "Patch" : "Data", "Win32", sbName.Replace('/', Path.DirectorySeparatorChar) + ".toc");
        }

        /// <summary>
        /// Takes the third dot-separated part: "1.0.12345.0" gives 12345. Null, empty, fewer than
        /// three parts or a non-numeric part all give 0.
        /// </summary>
        public static uint ParseChangelist(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) return 0;
            var parts = productVersion.Split('.');
            if (parts.Length >= 3 && uint.TryParse(parts[2], out uint changelist)) return changelist;
            return 0;
        }

        public struct SuperBundleInfo
        {
            public string Name;
            public uint NameHash;
            public uint InstallChunkPersistentIndex;
        }
    }
}
