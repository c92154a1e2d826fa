/*
 * Parses a .fifamod mod package. It checks a magic value and reads a header of title, author,
 * category and version strings, then a version-dependent index of autorun scripts, added bundles,
 * EBX, resource and chunk entries, chunk-file manifests and a superbundle hash table. ReadHeader
 * reads only the header and stops. Read walks the whole index in one forward pass over a single
 * stream, skipping the sections it does not keep by reading and discarding them or by advancing
 * Position. Payload bytes are never loaded; each asset entry gets a CommonAssetIndex that holds
 * the caller's sourceId and an absolute offset into the file. Every read must stay in this order,
 * because each field's position depends on the size of all earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeTor
{
    internal sealed class FifamodFile
    {
        public FifamodHeader Header;
        /// <summary>
        /// Autorun scripts kept whole in memory as filename and raw bytes; only version 2 and later
        /// files fill this list.
        /// </summary>
        public List<(string Filename, byte[] Blob)> AutorunScripts = new List<(string, byte[])>();
        /// <summary>
        /// Keyed by the resource index read with each added bundle. One index can collect several
        /// bundle names, each with its 64-bit hash, in file order.
        /// </summary>
        public Dictionary<uint, List<(string Name, ulong H64)>> AddedBundles = new Dictionary<uint, List<(string, ulong)>>();
        /// <summary>
        /// Stays empty for files below version 3, which have no global shader key table.
        /// </summary>
        public ulong[] ShaderSourceKeys = Array.Empty<ulong>();
        public List<ModEbxEntry> EbxEntries = new List<ModEbxEntry>();
        public List<ModResEntry> ResEntries = new List<ModResEntry>();
        public List<ModChunkEntry> ChunkEntries = new List<ModChunkEntry>();
        /// <summary>
        /// Keyed case-insensitively by collector path; if a path repeats, the last record read
        /// replaces the earlier one.
        /// </summary>
        public Dictionary<string, (Guid Id, bool FullPath, uint VarCount)> ChunkFileManifestsByCollector = new Dictionary<string, (Guid, bool, uint)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The outer key is a superbundle name from the trailing hash table and the inner key is an
        /// EBX name, both case-insensitive. Read fills this only at the very end, once the hash
        /// table has been read.
        /// </summary>
        public Dictionary<string, Dictionary<string, BrtAddition>> BrtAdditions = new Dictionary<string, Dictionary<string, BrtAddition>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the second string of each autorun-files record, UTF-8 encoded; records whose
        /// string is empty are skipped.
        /// </summary>
        public List<byte[]> LocaleIniAdditions = new List<byte[]>();

        /// <summary>Lees uitsluitend de header van een .fifamod (zonder payload).</summary>
        public static FifamodHeader ReadHeader(string path)
        {
            // FileShare.Read lets other readers keep the file open while the header is parsed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var r = new BigEndianReader(fs, false))
            {
                string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "FETM") throw new InvalidDataException("Geen geldig .fifamod bestand (" + path + "): magic=" + magic);
                byte version = r.ReadByte();
                string game = r.ReadLengthPrefixedStringLE();
                uint head = r.ReadUInt24LE();
                // The executable changelist field exists only from version 2 on; older files
                // report 0.
                uint exeCl = version >= 2 ? (uint)r.ReadUInt32LE() : 0;
                string title = r.ReadLengthPrefixedStringLE();
                string author = r.ReadLengthPrefixedStringLE();
                r.ReadByte(); r.ReadByte();
                string category = r.ReadLengthPrefixedStringLE();
                r.ReadLengthPrefixedStringLE();
                string modVersion = r.ReadLengthPrefixedStringLE();
                string description = r.ReadLengthPrefixedStringLE();
                // The stream is disposed on return, so nothing after the description is read here.
                return new FifamodHeader { Path = path, Magic = magic, Version = version, Game = game, Head = head, ExeChangelist = exeCl, Title = title, Author = author, Category = category, ModVersion = modVersion, Description = description };
            }
        }

        /// <summary>Header + index-parsing → offsets worden op absolute fileoffsets gezet.</summary>
        public static FifamodFile Read(string path, ushort sourceId)
        {
            var file = new FifamodFile();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var r = new BigEndianReader(fs, false))
            {
                string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "FETM") throw new InvalidDataException("Geen geldig .fifamod bestand (" + path + "): magic=" + magic);
                byte version = r.ReadByte();
                string game = r.ReadLengthPrefixedStringLE();
                FrostbiteGameProfile.ForGame(game); // valideer
                uint head = r.ReadUInt24LE();
                uint exeCl = version >= 2 ? (uint)r.ReadUInt32LE() : 0;
                string title = r.ReadLengthPrefixedStringLE();
                string author = r.ReadLengthPrefixedStringLE();
                r.ReadByte(); r.ReadByte(); // tag
                string category = r.ReadLengthPrefixedStringLE();
                r.ReadLengthPrefixedStringLE(); // website
                string modVersion = r.ReadLengthPrefixedStringLE();
                string description = r.ReadLengthPrefixedStringLE();
                file.Header = new FifamodHeader { Path = path, Magic = magic, Version = version, Game = game, Head = head, ExeChangelist = exeCl, Title = title, Author = author, Category = category, ModVersion = modVersion, Description = description };

                // 8 onbruikte laatste velden
                for (int i = 0; i < 8; i++) r.ReadLengthPrefixedStringLE();

                // The shader PDB block is a varint length whose bytes are skipped. Version 2 and
                // later add a trailing 64-bit value, which is read only when the length is
                // positive.
                int shaderPdb = r.Read7BitEncodedInt();
                if (shaderPdb > 0)
                {
                    r.Position += shaderPdb;
                    if (version >= 2) r.ReadUInt64LE();
                }
                int localizedStrings = r.Read7BitEncodedInt();
                // Each localized string is a varint length plus that many bytes, skipped without
                // decoding.
                for (int i = 0; i < localizedStrings; i++) { int sLen = r.Read7BitEncodedInt(); r.Position += sLen; }
                int autorunFiles = r.Read7BitEncodedInt();
                for (int i = 0; i < autorunFiles; i++)
                {
                    r.ReadLengthPrefixedStringLE(); // naam
                    string content = r.ReadLengthPrefixedStringLE();
                    if (!string.IsNullOrEmpty(content)) file.LocaleIniAdditions.Add(Encoding.UTF8.GetBytes(content));
                }
                int installManifestFiles = r.Read7BitEncodedInt();
                for (int i = 0; i < installManifestFiles; i++)
                {
                    // Each install-manifest record is a name followed by a length-prefixed blob;
                    // both are discarded.
                    r.ReadLengthPrefixedStringLE();
                    int dbLen = r.Read7BitEncodedInt();
                    r.Position += dbLen;
                }

                // Autorun-scripts
                if (version >= 2)
                {
                    int scriptCount = r.Read7BitEncodedInt();
                    for (int i = 0; i < scriptCount; i++)
                    {
                        string filename = r.ReadLengthPrefixedStringLE();
                        // The size is checked against the bytes left in the file before ReadBytes
                        // allocates. For example, with 50 bytes remaining a size of 80 throws
                        // InvalidDataException.
                        int scriptSize = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 1);
                        byte[] scriptData = r.ReadBytes(scriptSize);
                        file.AutorunScripts.Add((filename, scriptData));
                    }
                }

                // Version 2 and later store a collector tree of names, files and categories, which
                // is read and discarded. Older files instead hold fixed 9-byte records (int, byte,
                // int) for added resources and for added chunks.
                if (version >= 2)
                {
                    int collectorCount = r.Read7BitEncodedInt();
                    for (int i = 0; i < collectorCount; i++)
                    {
                        r.ReadLengthPrefixedStringLE();
                        int fileCount = r.Read7BitEncodedInt();
                        for (int j = 0; j < fileCount; j++)
                        {
                            r.ReadLengthPrefixedStringLE();
                            int catCount = r.Read7BitEncodedInt();
                            for (int k = 0; k < catCount; k++)
                                r.ReadLengthPrefixedStringLE();
                        }
                    }
                }
                else
                {
                    int addedResourceIndicesCount = r.Read7BitEncodedInt();
                    for (int i = 0; i < addedResourceIndicesCount; i++) { r.ReadInt32LE(); r.ReadByte(); r.ReadInt32LE(); }
                    int addedChunkIndicesCount = r.Read7BitEncodedInt();
                    for (int i = 0; i < addedChunkIndicesCount; i++) { r.ReadInt32LE(); r.ReadInt32LE(); r.ReadByte(); }
                }

                // The version 3 block of GUIDs, nested GUIDs, ushort lists and a trailing varint
                // is read only to move past it.
                if (version >= 3)
                {
                    int ptChunkCount = r.Read7BitEncodedInt();
                    for (int i = 0; i < ptChunkCount; i++)
                    {
                        r.ReadGuidLE();
                        int ptSBCount = r.Read7BitEncodedInt();
                        for (int j = 0; j < ptSBCount; j++)
                        {
                            r.ReadGuidLE();
                            int ptBundleCount = r.Read7BitEncodedInt();
                            for (int k = 0; k < ptBundleCount; k++) r.ReadUInt16LE();
                            r.Read7BitEncodedInt();
                        }
                    }
                }

                // dataOffset is the base added to every entry's relative offset below. For
                // example, a dataOffset of 4096 and an entry offset of 32 give a FileOffset of
                // 4128.
                uint dataOffset = r.ReadUInt32LE();
                if (version >= 2) r.ReadInt64LE();
                if (version >= 3) r.ReadUInt16LE();
                // The counts of this and the next tables are 24-bit values rather than varints,
                // which caps each table at 16,777,215 entries.
                int addedBundleTypeCount = (int)r.ReadUInt24LE();
                for (int i = 0; i < addedBundleTypeCount; i++)
                {
                    string bundleName = FrostbiteHashes.StripWin32Prefix(r.ReadLengthPrefixedStringLE());
                    ulong h64 = r.ReadUInt64LE();
                    uint resourceIndex = r.ReadUInt32LE();
                    if (!file.AddedBundles.TryGetValue(resourceIndex, out var list))
                        file.AddedBundles[resourceIndex] = list = new List<(string, ulong)>();
                    list.Add((bundleName, h64));
                }

                int ebxHandlerCount = (int)r.ReadUInt24LE();
                // EBX handlers that carry a superbundle hash are held here, because the
                // hash-to-name table they resolve against only comes at the end of the file.
                var ebxHandlers = new List<(uint Bi, string Name, BrtAddition Brt)>();
                for (int i = 0; i < ebxHandlerCount; i++)
                {
                    string name = r.ReadLengthPrefixedStringLE();
                    byte flags = r.ReadByte();
                    byte[] sha1 = r.ReadBytes(20);
                    long offset = r.Read7BitEncodedLong();
                    int size = r.Read7BitEncodedInt();
                    uint originalSize = (uint)r.Read7BitEncodedInt();
                    // Flag 4 adds a superbundle hash, a bundle ref path and, when flag 0x40 is
                    // also set, a parent path; flag 0x80 sets BundleRefOnly.
                    if ((flags & 4) != 0)
                    {
                        uint bi = r.ReadUInt32LE();
                        string bundleRefPath = r.ReadLengthPrefixedStringLE();
                        string parentBundleRefPath = (flags & 0x40) != 0 ? r.ReadLengthPrefixedStringLE() : null;
                        bool bundleRefOnly = (flags & 0x80) != 0;
                        ebxHandlers.Add((bi, name, new BrtAddition { BundleRefPath = bundleRefPath, ParentBundleRefPath = parentBundleRefPath, BundleRefOnly = bundleRefOnly }));
                    }
                    bool bundleAssignmentOnly = (flags & 32) != 0;
                    ulong[] addBundles = Array.Empty<ulong>();
                    // Flag 16 adds a varint count of 64-bit bundle name hashes, checked against
                    // the remaining bytes at 8 bytes per item.
                    if ((flags & 16) != 0)
                    {
                        int count = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 8);
                        addBundles = new ulong[count];
                        for (int j = 0; j < count; j++) addBundles[j] = r.ReadUInt64LE();
                    }
                    // One entry is added for each handler whatever its flags, with its offset made
                    // absolute by adding dataOffset.
                    file.EbxEntries.Add(new ModEbxEntry { Name = name, BundleAssignmentOnly = bundleAssignmentOnly, Common = new CommonAssetIndex { SourceId = sourceId, FileOffset = dataOffset + offset, Length = size, OriginalSize = originalSize, Sha1 = sha1, AddBundleNameHashes64 = addBundles } });
                }

                if (version >= 3)
                {
                    int globalShaderKeyCount = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 8);
                    file.ShaderSourceKeys = new ulong[globalShaderKeyCount];
                    for (int i = 0; i < globalShaderKeyCount; i++) file.ShaderSourceKeys[i] = r.ReadUInt64LE();
                }

                int resHandlerCount = (int)r.ReadUInt24LE();
                for (int i = 0; i < resHandlerCount; i++)
                {
                    string name = r.ReadLengthPrefixedStringLE();
                    byte flags = r.ReadByte();
                    byte[] sha1 = r.ReadBytes(20);
                    long offset = r.Read7BitEncodedLong();
                    int size = r.Read7BitEncodedInt();
                    uint originalSize = (uint)r.Read7BitEncodedInt();

                    // Unlike EBX entries, resource entries always carry the add-bundle count, even
                    // when it is 0.
                    int addBundleCount = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 8);
                    ulong[] addBundleHashes = addBundleCount == 0 ? Array.Empty<ulong>() : new ulong[addBundleCount];
                    for (int j = 0; j < addBundleCount; j++) addBundleHashes[j] = r.ReadUInt64LE();

                    uint resType = 0; ulong resRid = 0;
                    // Type and rid are present only in version 1 files or when the entry lists
                    // bundles; otherwise both stay 0.
                    if (version < 2 || addBundleCount > 0)
                    {
                        resType = r.ReadUInt32LE();
                        resRid = r.ReadUInt64LE();
                    }

                    // The 16 meta bytes are present in every resource record.
                    byte[] meta = r.ReadBytes(16);
                    bool bundleAssignmentOnly = (flags & 32) != 0;

                    // resource-meta inspector (skippen)
                    if ((flags & 64) != 0) { r.Read7BitEncodedInt(); r.ReadUInt16LE(); r.ReadUInt16LE(); }

                    // shader-handler-keys
                    ShaderRegistration[] shaders = Array.Empty<ShaderRegistration>();
                    // Flag 128 adds shader registrations; each one is a 64-bit key followed by a
                    // varint index.
                    if ((flags & 128) != 0)
                    {
                        int shaderCount = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 8);
                        shaders = new ShaderRegistration[shaderCount];
                        for (int j = 0; j < shaderCount; j++)
                        {
                            ulong newKey = r.ReadUInt64LE();
                            int sourceIdx = r.Read7BitEncodedInt();
                            shaders[j] = new ShaderRegistration { NewKey = newKey, SourceKeyIndex = sourceIdx };
                        }
                    }

                    file.ResEntries.Add(new ModResEntry { Name = name, ResType = resType, ResRid = resRid, ResMeta = meta, BundleAssignmentOnly = bundleAssignmentOnly, Common = new CommonAssetIndex { SourceId = sourceId, FileOffset = dataOffset + offset, Length = size, OriginalSize = originalSize, Sha1 = sha1, AddBundleNameHashes64 = addBundleHashes }, ShaderRegistrations = shaders });
                }

                // Chunk flags pick optional fields in a fixed order: 8 logical offset, 16 logical
                // size, 32 H32, 2 legacy hash and name, 128 bundle hashes, 4 superbundle hash.
                // Misreading any one of them misaligns every later record.
                int chunkCount = (int)r.ReadUInt24LE();
                for (int i = 0; i < chunkCount; i++)
                {
                    Guid chunkId = r.ReadGuidLE();
                    byte[] sha1 = r.ReadBytes(20);
                    ushort chunkFlags = r.ReadUInt16LE();
                    long offset = r.Read7BitEncodedLong();
                    int size = r.Read7BitEncodedInt();
                    // Logical offset and size are read as int varints and cast to uint; absent
                    // fields are 0.
                    uint logicalOffset = (uint)((chunkFlags & 8) != 0 ? r.Read7BitEncodedInt() : 0);
                    uint logicalSize = (uint)((chunkFlags & 16) != 0 ? r.Read7BitEncodedInt() : 0);
                    ulong h32 = 0;
                    if ((chunkFlags & 32) != 0) h32 = r.ReadUInt64LE();

                    ulong legacyNameHash = 0;
                    string legacyFileName = null;
                    if ((chunkFlags & 2) != 0)
                    {
                        legacyNameHash = r.ReadUInt64LE();
                        legacyFileName = r.ReadLengthPrefixedStringLE();
                    }

                    ulong[] addBundles = Array.Empty<ulong>();
                    if ((chunkFlags & 128) != 0)
                    {
                        int count = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 8);
                        addBundles = new ulong[count];
                        for (int j = 0; j < count; j++) addBundles[j] = r.ReadUInt64LE();
                    }
                    // A superbundle hash of 0 means none, and the entry then gets an empty array
                    // below.
                    uint addSuperBundleHash = (uint)((chunkFlags & 4) != 0 ? (int)r.ReadUInt32LE() : 0);

                    // OriginalSize comes from logicalSize, so it is 0 when flag 16 is absent.
                    // FirstMip of -1 and empty BundleRanges are the starting values set here.
                    file.ChunkEntries.Add(new ModChunkEntry { Id = chunkId, Flags = chunkFlags, LogicalOffset = logicalOffset, LogicalSize = logicalSize, FirstMip = -1, H32 = h32, LegacyFileNameHash = legacyNameHash, LegacyFileName = legacyFileName, AddSuperBundleNameHashes32 = addSuperBundleHash != 0 ? new[] { addSuperBundleHash } : Array.Empty<uint>(), BundleRanges = Array.Empty<(ulong, uint, uint)>(), Common = new CommonAssetIndex { SourceId = sourceId, FileOffset = dataOffset + offset, Length = size, OriginalSize = logicalSize, Sha1 = sha1, AddBundleNameHashes64 = addBundles } });
                }

                int chunkFileCount = r.Read7BitEncodedInt();
                for (int i = 0; i < chunkFileCount; i++)
                {
                    string collectorPath = r.ReadLengthPrefixedStringLE();
                    Guid chunkId = r.ReadGuidLE();
                    bool fullPath = r.ReadByte() != 0;
                    uint varCount = r.ReadUInt32LE();
                    file.ChunkFileManifestsByCollector[collectorPath] = (chunkId, fullPath, varCount);
                }

                // The check assumes at least 4 bytes per entry, the hash alone. If a hash repeats,
                // the later name overwrites the earlier one.
                int superBundleHashCount = CheckedCount(r.Read7BitEncodedInt(), fs.Length - r.Position, 4);
                var hashToName = new Dictionary<uint, string>(superBundleHashCount);
                for (int i = 0; i < superBundleHashCount; i++)
                {
                    uint hash = r.ReadUInt32LE();
                    string name = r.ReadLengthPrefixedStringLE();
                    hashToName[hash] = name;
                }

                // Handlers whose hash is missing from the table are dropped. If the same
                // superbundle and name appear twice, the later BrtAddition wins.
                foreach (var (bi, name, brt) in ebxHandlers)
                {
                    if (hashToName.TryGetValue(bi, out var sbName))
                    {
                        if (!file.BrtAdditions.TryGetValue(sbName, out var dict))
                            file.BrtAdditions[sbName] = dict = new Dictionary<string, BrtAddition>(StringComparer.OrdinalIgnoreCase);
                        dict[name] = brt;
                    }
                }
            }
            return file;
        }

        /// <summary>
        /// Rejects negative counts and any count that could not fit in the remaining bytes at
        /// bytesPerItem each, using integer division. For example, 100 bytes left at 8 per item
        /// allows at most 12.
        /// </summary>
        private static int CheckedCount(int count, long remainingBytes, int bytesPerItem)
        {
            if (count < 0 || count > remainingBytes / bytesPerItem)
                throw new InvalidDataException("Ongeldig aantal in .fifamod: " + count);
            return count;
        }
    }
}
