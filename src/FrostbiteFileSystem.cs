/*
 * Indexes an installed game's content from its layout.toc, taken from Patch when present and
 * otherwise from Data, when the object is constructed. Super bundles are registered only when a
 * .toc for them exists under Data or Patch. They are keyed by lowercase name without the Win32
 * prefix and by that name's hash, both pointing into the SuperBundles list. Install chunks map
 * persistent indexes to catalog paths and attach those indexes to the super bundles they list. For
 * catalogs with a Win32 folder they also add catalog-qualified entries for split super bundles.
 * The executable's ProductVersion supplies the changelist, and the path helpers combine these
 * lookups with fixed folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// Installed game's layout, made from layout.toc: super bundle names with their install chunk, catalogs and
    /// base/head versions come from it.
    /// </summary>
    internal sealed class FrostbiteFileSystem
    {
        /// <summary>
        /// A struct held in a list, so reading an element gives a copy; updates must be written
        /// back to the list, as Initialize does.
        /// </summary>
        public struct SuperBundleInfo
        {
            public string Name;
            public uint NameHash;
            // Persistent index of the install chunk the super bundle belongs to (0 if none is listed).
            public uint InstallChunkPersistentIndex;
        }

        public readonly string BasePath;
        public readonly FrostbiteGameProfile Profile;

        public uint BaseVersion;
        public uint HeadVersion;
        public uint ExeChangelist;

        /// <summary>
        /// Maps an install chunk's persistent index to its catalog path; GetCasFilePath depends on
        /// it.
        /// </summary>
        public readonly Dictionary<uint, string> Catalogs = new Dictionary<uint, string>();
        public readonly List<SuperBundleInfo> SuperBundles = new List<SuperBundleInfo>();
        /// <summary>
        /// Both maps hold positions in SuperBundles. The hash map is keyed by hash alone, so two
        /// names with the same hash leave the later index.
        /// </summary>
        public readonly Dictionary<string, int> SuperBundleNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<uint, int> SuperBundleHashToIndex = new Dictionary<uint, int>();

        public FrostbiteFileSystem(string gameDir, FrostbiteGameProfile profile)
        {
            BasePath = gameDir;
            Profile = profile;
            Initialize();
        }

        private void Initialize()
        {
            string exePath = Path.Combine(BasePath, Profile.ExeName);
            // A missing executable, or any failure reading its version, leaves ExeChangelist at 0
            // because exceptions are swallowed.
            if (File.Exists(exePath))
            {
                try
                {
                    string productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
                    ExeChangelist = ParseChangelist(productVersion);
                }
                catch { }
            }

            string layoutPath = Path.Combine(BasePath, "Patch", "layout.toc");
            // The Patch copy wins; when neither exists, reading the layout gets the Data path.
            if (!File.Exists(layoutPath)) layoutPath = Path.Combine(BasePath, "Data", "layout.toc");
            byte[] _;
            DbObject layout = DbObject.ReadFromFile(layoutPath, out _);

            // Missing keys give 0.
            BaseVersion = (uint)layout.GetValue<int>("base", 0);
            HeadVersion = (uint)layout.GetValue<int>("head", 0);

            DbObject superBundlesObj = layout.GetValue<DbObject>("superBundles", null);
            if (superBundlesObj != null && superBundlesObj.IsList)
            {
                foreach (DbObject obj in superBundlesObj.Items.OfType<DbObject>())
                {
                    string name = obj.GetValue<string>("name", null);
                    if (string.IsNullOrEmpty(name)) continue;
                    // Entries with no .toc directly under Data or Patch are skipped and never get
                    // an index or hash entry.
                    string tocRelPath = name.Replace('/', Path.DirectorySeparatorChar) + ".toc";
                    if (!File.Exists(Path.Combine(BasePath, "Data", tocRelPath))
                        && !File.Exists(Path.Combine(BasePath, "Patch", tocRelPath))) continue;
                    // The name is lowercased before hashing, so the stored name and hash do not
                    // depend on the case used in layout.toc.
                    string normalizedName = FrostbiteHashes.StripWin32Prefix(name).ToLowerInvariant();
                    uint nameHash = FrostbiteHashes.SuperBundleHash(normalizedName);
                    int idx = SuperBundles.Count;
                    SuperBundles.Add(new SuperBundleInfo { Name = normalizedName, NameHash = nameHash, InstallChunkPersistentIndex = 0 });
                    SuperBundleNameToIndex[normalizedName] = idx;
                    SuperBundleHashToIndex[nameHash] = idx;
                }
            }

            HashSet<int> assignedChunk = new HashSet<int>();
            DbObject installChunks = layout.GetValue<DbObject>("installManifest", null)?.GetValue<DbObject>("installChunks", null);
            if (installChunks != null && installChunks.IsList)
            {
                foreach (DbObject obj in installChunks.Items.OfType<DbObject>())
                {
                    string catalogPath = obj.GetValue<string>("name", null);
                    uint pIndex = (uint)obj.GetValue<int>("persistentIndex", 0);
                    // A repeated persistent index replaces the earlier catalog path.
                    Catalogs[pIndex] = catalogPath;

                    DbObject sbArr = obj.GetValue<DbObject>("superbundles", null);
                    if (sbArr != null && sbArr.IsList)
                    {
                        foreach (string sb in sbArr.Items.OfType<string>())
                        {
                            string normalizedSb = FrostbiteHashes.StripWin32Prefix(sb).ToLowerInvariant();
                            int idx;
                            // Names not registered above are ignored. A super bundle listed by
                            // several chunks ends with the last chunk's index.
                            if (SuperBundleNameToIndex.TryGetValue(normalizedSb, out idx))
                            {
                                assignedChunk.Add(idx);
                                SuperBundleInfo info = SuperBundles[idx];
                                info.InstallChunkPersistentIndex = pIndex;
                                SuperBundles[idx] = info;
                            }
                        }
                    }

                    // Split super bundles are only taken from catalogs present in Data/Win32 or Patch/Win32.
                    string dataWinPath = Path.Combine(BasePath, "Data", "Win32", catalogPath.Replace('/', Path.DirectorySeparatorChar));
                    string patchWinPath = Path.Combine(BasePath, "Patch", "Win32", catalogPath.Replace('/', Path.DirectorySeparatorChar));
                    // Catalogs with no folder under either Win32 directory contribute no split
                    // entries.
                    if (!Directory.Exists(dataWinPath) && !Directory.Exists(patchWinPath)) continue;

                    DbObject splits = obj.GetValue<DbObject>("splitSuperbundles", null);
                    if (splits != null && splits.IsList)
                    {
                        foreach (DbObject spl in splits.Items.OfType<DbObject>())
                        {
                            string splName = FrostbiteHashes.StripWin32Prefix(spl.GetValue<string>("superbundle", null)).ToLowerInvariant();
                            // A split super bundle keeps an install chunk already assigned and also gets an entry under its
                            // catalog-qualified name.
                            int idx;
                            if (SuperBundleNameToIndex.TryGetValue(splName, out idx))
                            {
                                SuperBundleInfo info = SuperBundles[idx];
                                // Only a super bundle with no chunk assigned yet is given this chunk's
                                // index.
                                if (assignedChunk.Add(idx))
                                {
                                    info.InstallChunkPersistentIndex = pIndex;
                                    SuperBundles[idx] = info;
                                }
                            }

                            // For catalog "Cat/Sub" and split "sb" this gives "cat/sub/sb", which
                            // is registered once with its own hash and this chunk's index.
                            string longName = catalogPath.ToLowerInvariant() + "/" + splName;
                            uint longHash = FrostbiteHashes.SuperBundleHash(longName);
                            if (!SuperBundleNameToIndex.ContainsKey(longName))
                            {
                                int idx2 = SuperBundles.Count;
                                SuperBundles.Add(new SuperBundleInfo { Name = longName, NameHash = longHash, InstallChunkPersistentIndex = pIndex });
                                SuperBundleNameToIndex[longName] = idx2;
                                SuperBundleHashToIndex[longHash] = idx2;
                            }
                        }
                    }
                }
            }
        }

        public string GetCasFilePath(uint installChunkPersistentIndex, byte casFileNumber, bool inPatch)
        {
            string catalogPath = Catalogs[installChunkPersistentIndex];  // KeyNotFoundException if the TOC doesn't list this chunk
            // D2 pads to two digits: 3 gives "cas_03.cas", while 123 stays "cas_123.cas".
            string fileName = $"cas_{casFileNumber:D2}.cas";
            return Path.Combine(BasePath, inPatch ? "Patch" : "Data", "Win32", catalogPath.Replace('/', Path.DirectorySeparatorChar), fileName);
        }

        public string GetTocPath(string sbName, bool inPatch)
        {
            // The name is used as given, with '/' turned into the platform separator and ".toc"
            // appended under Win32.
            return Path.Combine(BasePath, inPatch ? "Patch" : "Data", "Win32", sbName.Replace('/', Path.DirectorySeparatorChar) + ".toc");
        }

        /// <summary>The third dot-separated component of the executable's ProductVersion, or 0 when it is missing or not a number.</summary>
        public static uint ParseChangelist(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) return 0;
            string[] parts = productVersion.Split('.');
            // "1.0.12345.0" gives 12345; "1.0", or a third component such as "12a", gives 0.
            if (parts.Length >= 3 && uint.TryParse(parts[2], out uint cl))
                return cl;
            return 0;
        }
    }
}
