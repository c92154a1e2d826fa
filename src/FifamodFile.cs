/*
 * Parses a mod container in one forward pass over a stream. The code checks the magic, then reads
 * a version byte that decides which optional sections exist. Header text follows, then a run of
 * sections that are either skipped or collected into the public lists and dictionaries. Ebx, res
 * and chunk records carry payload-relative offsets that Resolve turns into a source id and file
 * offset, inside the container or inside a numbered part file checked while the part table is
 * read. Bundle references read with ebx records are held back until the hash dictionary near the
 * end is read, then filed under the name it maps to. ReadHeader reads only the leading header
 * fields, and FilesOf lists the container followed by its consecutive part files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Reader for .fifamod container files.
    /// </summary>
    internal sealed class FifamodFile
    {
        public const string LuaPlaceholder = "-- {PLACEHOLDER FOR INSERT} --";

        /// <summary>
        /// Identity of the container being read: the caller's source id and the path. Records
        /// without parts point at this id, and part n is addressed as this id plus n.
        /// </summary>
        private struct ModSource { public ushort sourceId; public string path; }
        /// <summary>
        /// partStarts has one more slot than partCount. Slot 0 stays 0, slot k is where part k+1
        /// begins, and the last slot is the payload's total size. It stays null for a mod without
        /// parts.
        /// </summary>
        private struct PayloadLayout { public long[] partStarts; public uint dataOffset; public ushort partCount; }

        // Maps a payload-relative position to (sourceId, file offset). Without parts the payload lives in the container at dataOffset;
        // for a split mod part n (1-based) has sourceId + n and its data starts after a 12-byte part header.
        private static (ushort SourceId, long FileOffset) Resolve(long rel, int length, ref ModSource source, ref PayloadLayout layout)
        {
            // Container mode: the payload sits at dataOffset, so dataOffset 0x400 and rel 0x10
            // give file offset 0x410. Both are added as unsigned values.
            if (layout.partStarts == null)
                return (source.sourceId, (long)((ulong)layout.dataOffset + (ulong)rel));
            // Only the first partCount starts are searched. An exact hit gives that part's index;
            // a miss gives the complement of the insertion point, and one less than that is the
            // part containing rel.
            int p = Array.BinarySearch(layout.partStarts, 0, layout.partCount, rel);
            if (p < 0) p = ~p - 1;
            // A negative rel ends at -1, and a range running past the next part's start crosses a
            // boundary; both throw. Example: starts {0,100,250}, rel 120, length 30 gives p = 1,
            // and 150 ≤ 250 passes.
            if (p < 0 || rel + length > layout.partStarts[p + 1])
                throw new InvalidDataException(T.S(Path.GetFileName(source.path) + " heeft data buiten zijn delen.", Path.GetFileName(source.path) + " has data outside its parts."));
            // Continuing that example: source id + 2 and file offset 12 + 120 - 100 = 32, skipping
            // the part file's 12-byte header.
            return ((ushort)(source.sourceId + 1 + p), 12 + rel - layout.partStarts[p]);
        }

        public FifamodHeader Header;

        /// <summary>Autorun scripts, each with its file name and raw data.</summary>
        public List<(string FileName, byte[] Source)> AutorunScripts = new List<(string, byte[])>();

        /// <summary>Added bundles by name hash, each with its path and 64-bit value.</summary>
        public Dictionary<uint, List<(string Name, ulong Sha1Prefix)>> AddedBundles = new Dictionary<uint, List<(string, ulong)>>();

        /// <summary>
        /// Stays empty unless a version 3 container supplies shader source keys.
        /// </summary>
        public ulong[] ShaderSourceKeys = Array.Empty<ulong>();
        public List<ModEbxEntry> EbxEntries = new List<ModEbxEntry>();
        public List<ModResEntry> ResEntries = new List<ModResEntry>();
        public List<ModChunkEntry> ChunkEntries = new List<ModChunkEntry>();
        /// <summary>
        /// Collector names are matched case-insensitively, and a later entry with the same name
        /// replaces the earlier one.
        /// </summary>
        public Dictionary<string, (Guid Manifest, bool IsChunkCollector, uint ToSkip)> ChunkFileManifestsByCollector = new Dictionary<string, (Guid, bool, uint)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Bundle additions, keyed by resolved name then by ebx name.</summary>
        public Dictionary<string, Dictionary<string, BrtAddition>> BrtAdditions = new Dictionary<string, Dictionary<string, BrtAddition>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Non-empty locale .ini additions, as UTF-8 text.</summary>
        public List<byte[]> LocaleIniAdditions = new List<byte[]>();

        /// <summary>The payload part files of a split mod, in payload order.</summary>
        public List<string> PartFiles = new List<string>();

        /// <summary>Lua sources the mod rewrites, by source name, each with its (find, insert) changes.</summary>
        public List<(string File, List<(string Find, List<string> Insert)> Overlays)> LuaModifications = new List<(string, List<(string, List<string>)>)>();

        /// <summary>The path of numbered payload part <paramref name="part"/> of a mod.</summary>
        public static string PartPath(string modPath, int part)
        {
            // For example, "mods/x.fifamod" with part 2 gives "mods/x.fifamod.2".
            return string.Format("{0}.{1}", modPath, part);
        }

        /// <summary>Reads a .fifamod container file. A mod split in parts reads its numbered part files (<see cref="FilesOf"/>) as separate sources after the container.</summary>
        public static FifamodFile Read(string path, ushort sourceId)
        {
            var h = new ModSource { sourceId = sourceId, path = path };
            var layout = new PayloadLayout();
            var mod = new FifamodFile();

            // The file is opened read-only and shared for reading. The reader owns the stream and
            // closes it when disposed.
            using (var fs = new FileStream(h.path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BigEndianReader(fs, leaveOpen: false))
            {
                var magic = Encoding.ASCII.GetString(br.ReadBytes(4));
                // A wrong magic aborts before anything else is read, so no partial FifamodFile is
                // returned.
                if (magic != "FETM") throw new InvalidDataException("Geen geldig .fifamod bestand (" + h.path + "): magic=" + magic);
                // The version gates later sections: 2 and above adds the changelist, autorun
                // scripts and Lua changes, 3 and above adds an extra table, the part count and
                // shader keys.
                byte version = br.ReadByte();
                string game = br.ReadLengthPrefixedStringLE();
                // The game name is handed to FrostbiteGameProfile.ForGame; its result is not kept
                // here.
                FrostbiteGameProfile.ForGame(game);
                uint head = br.ReadUInt24LE();
                // Containers below version 2 carry no changelist, so 0 is stored.
                uint exeCl = version >= 2 ? br.ReadUInt32LE() : 0;
                string title = br.ReadLengthPrefixedStringLE();
                string author = br.ReadLengthPrefixedStringLE();
                byte iconWidth = br.ReadByte();
                byte iconHeight = br.ReadByte();
                string category = br.ReadLengthPrefixedStringLE();
                // The string between category and mod version is read only to move past it.
                br.ReadLengthPrefixedStringLE();
                string modVersion = br.ReadLengthPrefixedStringLE();
                string description = br.ReadLengthPrefixedStringLE();
                // The icon dimensions are read to keep the position right but are not stored.
                _ = iconWidth; _ = iconHeight;
                mod.Header = new FifamodHeader
                {
                    Path = h.path,
                    Magic = magic,
                    Version = version,
                    Game = game,
                    Head = head,
                    ExeChangelist = exeCl,
                    Title = title,
                    Author = author,
                    Category = category,
                    ModVersion = modVersion,
                    Description = description
                };

                // Eight more strings follow the header and are skipped in order.
                for (int i = 0; i < 8; i++) br.ReadLengthPrefixedStringLE();

                int len;
                // A length-prefixed blob is skipped. From version 2 a 64-bit value follows it, but
                // only when the blob is non-empty.
                len = br.Read7BitEncodedInt();
                if (len > 0)
                {
                    br.Skip(len);
                    if (version >= 2) br.ReadUInt64LE();
                }
                {
                    // A counted list of length-prefixed blobs, each skipped.
                    int n = br.Read7BitEncodedInt();
                    for (int i = 0; i < n; i++) { int cnt = br.Read7BitEncodedInt(); br.Skip(cnt); }
                }

                // Locale .ini additions.
                {
                    // Each entry is a name and a text. The name is discarded, null or empty texts
                    // are dropped, and the rest are kept as UTF-8 bytes.
                    int n = br.Read7BitEncodedInt();
                    for (int i = 0; i < n; i++) { br.ReadLengthPrefixedStringLE(); string add = br.ReadLengthPrefixedStringLE(); if (!string.IsNullOrEmpty(add)) mod.LocaleIniAdditions.Add(Encoding.UTF8.GetBytes(add)); }
                }
                {
                    // Each entry is a name followed by a length-prefixed blob; both are skipped.
                    int n = br.Read7BitEncodedInt();
                    for (int i = 0; i < n; i++) { br.ReadLengthPrefixedStringLE(); int cnt = br.Read7BitEncodedInt(); br.Skip(cnt); }
                }

                if (version >= 2)
                {
                    // Autorun scripts: file name and raw data.
                    {
                        int n = br.Read7BitEncodedInt();
                        // Script data is read verbatim with the length given and may be empty.
                        for (int i = 0; i < n; i++) { string fileName = br.ReadLengthPrefixedStringLE(); int dataLen = br.Read7BitEncodedInt(); byte[] data = br.ReadBytes(dataLen); mod.AutorunScripts.Add((fileName, data)); }
                    }

                    // Lua modifications: by source name, with their (find, insert) changes.
                    {
                        int n = br.Read7BitEncodedInt();
                        for (int i = 0; i < n; i++)
                        {
                            string name = br.ReadLengthPrefixedStringLE();
                            int m = br.Read7BitEncodedInt();
                            var changes = new List<(string Find, List<string> Insert)>(m);
                            for (int j = 0; j < m; j++)
                            {
                                string find = br.ReadLengthPrefixedStringLE();
                                int k = br.Read7BitEncodedInt();
                                var ins = new List<string>(k);
                                for (int x = 0; x < k; x++) ins.Add(br.ReadLengthPrefixedStringLE());
                                // A change with a blank find string or no insert lines is dropped.
                                if (!string.IsNullOrWhiteSpace(find) && ins.Count > 0) changes.Add((find, ins));
                            }
                            // A source is kept only when it has a non-blank name and at least one
                            // surviving change.
                            if (!string.IsNullOrWhiteSpace(name) && changes.Count > 0)
                                mod.LuaModifications.Add((name, changes));
                        }
                    }
                }
                else
                {
                    {
                        // Below version 2, two tables of fixed 9-byte records are skipped in place
                        // of the scripts and Lua changes: int, byte, int, then int, int, byte.
                        int n = br.Read7BitEncodedInt();
                        for (int i = 0; i < n; i++) { br.ReadInt32LE(); br.ReadByte(); br.ReadInt32LE(); }
                    }
                    {
                        int n = br.Read7BitEncodedInt();
                        for (int i = 0; i < n; i++) { br.ReadInt32LE(); br.ReadInt32LE(); br.ReadByte(); }
                    }
                }

                if (version >= 3)
                {
                    // Each entry is a string and a number, then k single bytes, then s rows. Each
                    // row holds a string and k pairs of 16-bit values, so k sets both counts.
                    int n = br.Read7BitEncodedInt();
                    for (int i = 0; i < n; i++)
                    {
                        br.ReadLengthPrefixedStringLE();
                        br.Read7BitEncodedInt();
                        int k = br.Read7BitEncodedInt();
                        for (int j = 0; j < k; j++) br.ReadByte();
                        int s = br.Read7BitEncodedInt();
                        for (int j = 0; j < s; j++) { br.ReadLengthPrefixedStringLE(); for (int x = 0; x < k; x++) { br.ReadUInt16LE(); br.ReadUInt16LE(); } }
                    }
                }

                // General data.
                layout.dataOffset = br.ReadUInt32LE();
                if (version >= 2) br.ReadInt64LE();                      // data size, unused here

                // Payload parts: the part table sits at the data offset; each part is checked for presence, size and fingerprint.
                layout.partCount = version >= 3 ? br.ReadUInt16LE() : (ushort)0;
                // Null tells Resolve to use container mode; it is replaced only when a version 3
                // container lists parts.
                layout.partStarts = null;
                if (layout.partCount > 0)
                {
                    // The part table sits at the data offset, away from the sections still to be
                    // read, so the current position is saved and restored afterwards.
                    long index = br.Position;
                    br.Position = layout.dataOffset;
                    // Slot 0 keeps its default 0, and each later slot adds the previous part's
                    // size: sizes 100 and 150 give {0,100,250}.
                    layout.partStarts = new long[layout.partCount + 1];
                    for (int k = 1; k <= layout.partCount; k++)
                    {
                        // Each table entry is 12 bytes: a 32-bit payload size then a 64-bit
                        // fingerprint.
                        uint size = br.ReadUInt32LE();
                        ulong fingerprint = br.ReadUInt64LE();
                        layout.partStarts[k] = layout.partStarts[k - 1] + size;
                        string partPath = PartPath(h.path, k);
                        // Each part is checked as soon as its entry is read, so a missing or
                        // mismatched part stops reading before any record resolves into it.
                        CheckPart(h.path, partPath, size, fingerprint);
                        mod.PartFiles.Add(partPath);
                    }
                    // Without this, the added-bundle section would be read from inside the part
                    // table.
                    br.Position = index;
                }

                // Added bundles.
                {
                    uint n = br.ReadUInt24LE();
                    for (uint i = 0; i < n; i++)
                    {
                        // Each added bundle is stored with its path stripped of the Win32 prefix
                        // and its 64-bit value.
                        string sbPath = FrostbiteHashes.StripWin32Prefix(br.ReadLengthPrefixedStringLE());
                        ulong prefix = br.ReadUInt64LE();
                        uint nameHash = br.ReadUInt32LE();
                        List<(string, ulong)> dest;
                        // Several bundles can share a name hash; each is appended to that hash's
                        // list.
                        if (!mod.AddedBundles.TryGetValue(nameHash, out dest)) mod.AddedBundles[nameHash] = dest = new List<(string, ulong)>();
                        dest.Add((sbPath, prefix));
                    }
                }

                // ebx.
                uint brtCount = br.ReadUInt24LE();
                // Bundle references wait here because the hash dictionary that names their target
                // comes after every record section.
                var brtUnresolved = new List<(uint Hash, string Name, BrtAddition Addition)>();
                for (uint i = 0; i < brtCount; i++)
                {
                    string name = br.ReadLengthPrefixedStringLE();
                    // Flag bits decide which optional fields follow, and they must be read in this
                    // order: 0x04 a reference block (0x40 adds a parent name inside it), then 0x10
                    // a list of 64-bit hashes. 0x20 and 0x80 only set booleans.
                    byte iFlags = br.ReadByte();
                    byte[] sha = br.ReadBytes(20);
                    long relOffset = br.Read7BitEncodedLong();
                    int length = br.Read7BitEncodedInt();
                    // The original size is read as a 7-bit encoded int and reinterpreted as
                    // unsigned.
                    uint originalSize = (uint)br.Read7BitEncodedInt();

                    if ((iFlags & 0x04) != 0)
                    {
                        uint hash = br.ReadUInt32LE();
                        string refName = br.ReadLengthPrefixedStringLE();
                        string refParentName = (iFlags & 0x40) != 0 ? br.ReadLengthPrefixedStringLE() : null;
                        bool refOnly = (iFlags & 0x80) != 0;
                        brtUnresolved.Add((hash, name, new BrtAddition { BundleRefPath = refName, ParentBundleRefPath = refParentName, BundleRefOnly = refOnly }));
                    }

                    bool hasAssignmentOnly = (iFlags & 0x20) != 0;
                    ulong[] baCommon = Array.Empty<ulong>();
                    if ((iFlags & 0x10) != 0)
                    {
                        int c = br.Read7BitEncodedInt();
                        baCommon = new ulong[c];
                        for (int j = 0; j < c; j++) baCommon[j] = br.ReadUInt64LE();
                    }

                    // A range that crosses a part boundary throws here and aborts the whole read.
                    var pair = Resolve(relOffset, length, ref h, ref layout);
                    mod.EbxEntries.Add(new ModEbxEntry
                    {
                        Name = name,
                        BundleAssignmentOnly = hasAssignmentOnly,
                        Common = new CommonAssetIndex
                        {
                            SourceId = pair.SourceId,
                            FileOffset = pair.FileOffset,
                            Length = length,
                            OriginalSize = originalSize,
                            Sha1 = sha,
                            AddBundleNameHashes64 = baCommon
                        }
                    });
                }

                // Version 3 containers place the shader source key list between the ebx and res
                // sections.
                if (version >= 3) // shader sources
                {
                    int n = br.Read7BitEncodedInt();
                    mod.ShaderSourceKeys = new ulong[n];
                    for (int i = 0; i < n; i++) mod.ShaderSourceKeys[i] = br.ReadUInt64LE();
                }

                // res.
                uint rcount = br.ReadUInt24LE();
                for (uint i = 0; i < rcount; i++)
                {
                    string name = br.ReadLengthPrefixedStringLE();
                    byte resFlags = br.ReadByte();
                    byte[] sha = br.ReadBytes(20);
                    long relOffset = br.Read7BitEncodedLong();
                    int length = br.Read7BitEncodedInt();
                    uint originalSize = (uint)br.Read7BitEncodedInt();

                    int c = br.Read7BitEncodedInt();
                    // A zero count uses the shared empty array.
                    ulong[] baCommon = c == 0 ? Array.Empty<ulong>() : new ulong[c];
                    for (int j = 0; j < c; j++) baCommon[j] = br.ReadUInt64LE();

                    uint rt = 0;
                    ulong rr = 0;
                    // Below version 2 the type and id are always present. From version 2 they
                    // appear only when the hash list is non-empty; otherwise both stay 0.
                    if (version < 2 || c > 0)
                    {
                        rt = br.ReadUInt32LE();
                        rr = br.ReadUInt64LE();
                    }

                    // The 16 metadata bytes are present for every res record.
                    byte[] rmeta = br.ReadBytes(16);

                    bool hasAssignmentOnly = (resFlags & 0x20) != 0;
                    // With flag 0x40 set, a 7-bit value and two 16-bit values are skipped.
                    if ((resFlags & 0x40) != 0) { br.Read7BitEncodedInt(); br.ReadUInt16LE(); br.ReadUInt16LE(); }
                    ShaderRegistration[] regs = Array.Empty<ShaderRegistration>();
                    if ((resFlags & 0x80) != 0)
                    {
                        int t = br.Read7BitEncodedInt();
                        regs = new ShaderRegistration[t];
                        for (int j = 0; j < t; j++)
                        {
                            ulong newKey = br.ReadUInt64LE();
                            // The index is stored as read and is not checked against
                            // ShaderSourceKeys here.
                            int srcIdx = br.Read7BitEncodedInt();
                            regs[j] = new ShaderRegistration { NewKey = newKey, SourceKeyIndex = srcIdx };
                        }
                    }

                    var pair = Resolve(relOffset, length, ref h, ref layout);
                    mod.ResEntries.Add(new ModResEntry
                    {
                        Name = name,
                        ResType = rt,
                        ResRid = rr,
                        ResMeta = rmeta,
                        BundleAssignmentOnly = hasAssignmentOnly,
                        Common = new CommonAssetIndex
                        {
                            SourceId = pair.SourceId,
                            FileOffset = pair.FileOffset,
                            Length = length,
                            OriginalSize = originalSize,
                            Sha1 = sha,
                            AddBundleNameHashes64 = baCommon
                        },
                        ShaderRegistrations = regs
                    });
                }

                // chunks.
                uint ccount = br.ReadUInt24LE();
                for (uint i = 0; i < ccount; i++)
                {
                    Guid id = br.ReadGuidLE();
                    byte[] sha = br.ReadBytes(20);
                    // Chunk flags are 16 bits, and their optional fields follow in this order:
                    // 0x08 logical offset, 0x10 logical size, 0x20 a 64-bit value, 0x02 a legacy
                    // hash and name, 0x80 a hash list, 0x04 a super bundle hash.
                    ushort cFlags = br.ReadUInt16LE();
                    long relOffset = br.Read7BitEncodedLong();
                    int length = br.Read7BitEncodedInt();
                    // An absent logical offset or size reads as 0.
                    uint logOff = (cFlags & 0x08) != 0 ? (uint)br.Read7BitEncodedInt() : 0;
                    uint logSize = (cFlags & 0x10) != 0 ? (uint)br.Read7BitEncodedInt() : 0;
                    ulong h32 = 0;
                    if ((cFlags & 0x20) != 0) h32 = br.ReadUInt64LE();
                    ulong legHash = 0;
                    string legName = null;
                    if ((cFlags & 0x02) != 0) { legHash = br.ReadUInt64LE(); legName = br.ReadLengthPrefixedStringLE(); }
                    ulong[] baCommon = Array.Empty<ulong>();
                    if ((cFlags & 0x80) != 0)
                    {
                        int c = br.Read7BitEncodedInt();
                        baCommon = new ulong[c];
                        for (int j = 0; j < c; j++) baCommon[j] = br.ReadUInt64LE();
                    }
                    // A hash of 0 is treated the same as no hash, so the entry gets an empty super
                    // bundle list.
                    uint sbHash = (cFlags & 0x04) != 0 ? br.ReadUInt32LE() : 0;

                    var pair = Resolve(relOffset, length, ref h, ref layout);
                    // OriginalSize takes the logical size, so it is 0 when flag 0x10 is clear.
                    // FirstMip -1 and empty BundleRanges are fixed values set by this reader.
                    mod.ChunkEntries.Add(new ModChunkEntry
                    {
                        Id = id,
                        Flags = cFlags,
                        LogicalOffset = logOff,
                        LogicalSize = logSize,
                        FirstMip = -1,
                        H32 = h32,
                        LegacyFileNameHash = legHash,
                        LegacyFileName = legName,
                        AddSuperBundleNameHashes32 = sbHash != 0 ? new[] { sbHash } : Array.Empty<uint>(),
                        BundleRanges = Array.Empty<(ulong, uint, uint)>(),
                        Common = new CommonAssetIndex
                        {
                            SourceId = pair.SourceId,
                            FileOffset = pair.FileOffset,
                            Length = length,
                            OriginalSize = logSize,
                            Sha1 = sha,
                            AddBundleNameHashes64 = baCommon
                        }
                    });
                }

                // cf.
                int n5 = br.Read7BitEncodedInt();
                for (int i = 0; i < n5; i++)
                {
                    string collectorName = br.ReadLengthPrefixedStringLE();
                    Guid manifest = br.ReadGuidLE();
                    bool isCollector = br.ReadByte() != 0;
                    uint toSkip = br.ReadUInt32LE();
                    mod.ChunkFileManifestsByCollector[collectorName] = (manifest, isCollector, toSkip);
                }

                // Hash dictionary.
                int hashCount = br.Read7BitEncodedInt();
                // The count is only a capacity hint; a repeated hash value overwrites the earlier
                // string.
                var hashDict = new Dictionary<uint, string>(hashCount);
                for (int i = 0; i < hashCount; i++)
                {
                    uint hv = br.ReadUInt32LE();
                    string s = br.ReadLengthPrefixedStringLE();
                    hashDict[hv] = s;
                }

                // Resolve the bundle additions through the hash dictionary.
                foreach (var (hash, addedEbx, addition) in brtUnresolved)
                {
                    string defName;
                    // A reference whose hash has no dictionary entry is dropped without error.
                    if (!hashDict.TryGetValue(hash, out defName)) continue;
                    Dictionary<string, BrtAddition> dict;
                    if (!mod.BrtAdditions.TryGetValue(defName, out dict)) mod.BrtAdditions[defName] = dict = new Dictionary<string, BrtAddition>(StringComparer.OrdinalIgnoreCase);
                    // The same ebx name added twice to one bundle name keeps the later addition.
                    dict[addedEbx] = addition;
                }
            }

            return mod;
        }

        /// <summary>The files of a mod: the .fifamod itself, then its numbered payload parts as long as they exist.</summary>
        public static IEnumerable<string> FilesOf(string modPath)
        {
            // The enumeration is lazy, and the container path is yielded first whether or not it
            // exists.
            yield return modPath;
            // The scan stops at the first missing number: with .1 and .2 present and .3 absent, it
            // yields the mod, .1 and .2.
            for (int k = 1; File.Exists(PartPath(modPath, k)); k++)
                yield return PartPath(modPath, k);
        }

        // A missing or mismatched part would otherwise surface as unreadable data further in.
        private static void CheckPart(string modPath, string partPath, uint payload, ulong fingerprint)
        {
            // Both names are used only in the error messages.
            string mod = Path.GetFileName(modPath);
            string part = Path.GetFileName(partPath);
            if (!File.Exists(partPath))
                throw new FileNotFoundException(T.S(mod + " mist zijn deel " + part + ". Zet alle bestanden van de mod in dezelfde map.", mod + " is missing its part " + part + ". Keep all of the mod's files in the same folder."), partPath);
            using (var s = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] t = new byte[12];
                // Checks short-circuit in order. The length must equal 12 plus the payload size
                // from the part table, so 100 payload bytes need a 112-byte file. Then 12 header
                // bytes must be read, the first 4 must equal the fixed constant and the next 8 the
                // fingerprint. BitConverter reads them in the platform's byte order.
                bool valid = s.Length == 12 + payload && s.Read(t, 0, 12) == 12 && BitConverter.ToUInt32(t, 0) == 0x53544546 && BitConverter.ToUInt64(t, 4) == fingerprint;
                if (!valid)
                    throw new IOException(T.S("Deel " + part + " is onvolledig of hoort niet bij deze versie van " + mod + ". Download de mod opnieuw.", "Part " + part + " is incomplete or does not belong to this version of " + mod + ". Download the mod again."));
            }
        }

        /// <summary>Reads the header of a container without parsing the rest.</summary>
        public static FifamodHeader ReadHeader(string path)
        {
            // Reads the same leading fields as Read, in the same order, so a change to the header
            // layout must be made in both.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BigEndianReader(fs, leaveOpen: false))
            {
                string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
                if (magic != "FETM") throw new InvalidDataException("Geen geldig .fifamod bestand (" + path + "): magic=" + magic);
                byte version = br.ReadByte();
                string game = br.ReadLengthPrefixedStringLE();
                uint head = br.ReadUInt24LE();
                uint exeCl = version >= 2 ? br.ReadUInt32LE() : 0;
                string title = br.ReadLengthPrefixedStringLE();
                string author = br.ReadLengthPrefixedStringLE();
                byte iw = br.ReadByte();
                byte ih = br.ReadByte();
                string category = br.ReadLengthPrefixedStringLE();
                br.ReadLengthPrefixedStringLE();
                string modVersion = br.ReadLengthPrefixedStringLE();
                string description = br.ReadLengthPrefixedStringLE();
                _ = iw; _ = ih;
                return new FifamodHeader { Path = path, Magic = magic, Version = version, Game = game, Head = head, ExeChangelist = exeCl, Title = title, Author = author, Category = category, ModVersion = modVersion, Description = description };
            }
        }
    }
}
