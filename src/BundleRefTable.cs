/*
 * Reads and writes a binary table of bundle ref rows (a path and a parent bundle index) and asset
 * lookup rows (a 64-bit hash, a bundle ref index and an asset path). Read parses the header and
 * then decodes each row's path with DecompressString, which follows chains of prefix references
 * through a shared string pool. Write rebuilds that pool with BuildStringTable, which shares
 * leading text through RadixPrefixTrie and repeated tails through SuffixMap, and then lays out the
 * header, name, pool, rows and a short trailer. Both directions use the same 32-bit string ref: a
 * 23-bit pool offset, a flag in bit 23, and a character count in the top byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace IxdeTor;

/// <summary>
/// BundleRefTable reader and writer.
///
/// BRT stores:
/// - ParentBundleIndex per bundle ref (NOT 1:1 with AssetLookups)
/// - AssetLookups: hash → bundle_ref_index + asset_path
/// </summary>
internal sealed class BundleRefTable
{
    /// <summary>
    /// Write sorts rows by Index and writes them back to back, so a lookup's BundleRefIndex names a
    /// row position only while the Index values run 0, 1, 2 without gaps.
    /// </summary>
    public sealed class BundleRef
    {
        public string Path;
        public int    ParentBundleIndex;
        public int    Index;
    }

    /// <summary>
    /// Hash is the key of AssetLookups. BundleRefIndex is a row position in the bundle ref section,
    /// not a key of BundleRefs.
    /// </summary>
    public sealed class AssetLookup
    {
        public ulong  Hash;
        public int    BundleRefIndex;
        public string AssetPath;
    }

    /// <summary>
    /// 64-bit FNV offset basis. With the prime in UpdateFnv it gives FNV-1a, applied here to string
    /// tails read from their last character backwards.
    /// </summary>
    private const ulong FNVBasis = 14695981039346656037UL;

    public string BrtName;
    public Guid   BrtInstanceGuid;
    public int    BundleHeapType;
    public uint   InitialHeapSize;
    public uint   AllowGrowRaw;
    /// <summary>
    /// Largest ParentBundleIndex seen by Read, or -1 when there are no bundle refs; Write does not
    /// read it.
    /// </summary>
    public int                        MaxParentBundleIndex;
    /// <summary>
    /// Set by Read when two asset lookups share an asset path under ordinal comparison; Write does
    /// not read it.
    /// </summary>
    public bool                       AssetLookupUsesPathAndName;
    public Dictionary<string, BundleRef>    BundleRefs;
    public Dictionary<ulong, AssetLookup>   AssetLookups;

    /// <summary>Parses a decompressed BRT buffer.</summary>
    public static BundleRefTable Read(byte[] data, FrostbiteGameProfile profile)
    {
        using MemoryStream ms = new(data, writable: false);
        using BigEndianReader r = new(ms, leaveOpen: false);

        // Header fields are little-endian: five 64-bit absolute offsets (name, lookups, string
        // pool, bundle refs, and one that is skipped), then the instance GUID and 16 skipped
        // bytes.
        ulong  asPointers        = r.ReadUInt64LE();
        ulong  assetLookupsOff   = r.ReadUInt64LE();
        ulong  stringTableOff    = r.ReadUInt64LE();
        ulong  bundleRefsOff     = r.ReadUInt64LE();
        r.ReadUInt64LE();
        Guid   brtInstanceGuid   = r.ReadGuidLE();
        r.ReadBytes(16);
        uint   assetLookupsCount = r.ReadUInt32LE();
        uint   brefsCount        = r.ReadUInt32LE();
        uint   tableCount        = r.ReadUInt32LE();
        // Only non-FC27 headers carry this extra 32-bit field, which is why Write uses a 0x60-byte
        // header for FC27 and a 0x70-byte header otherwise.
        if (!profile.IsFC27)
            r.ReadInt32LE();
        int    bundleHeapType    = r.ReadInt32LE();
        uint   initialHeapSize   = r.ReadUInt32LE();
        uint   allowGrowRaw      = r.ReadUInt32LE();
        r.Pad(16); // align to 96/112 bytes

        // Read brtName.
        r.Position = (long)asPointers;
        // The name sits at the first header offset; Write places it directly after the header and
        // ends it with a zero byte.
        string brtName = r.ReadNullTerminatedAscii();

        int    stringBase    = (int)stringTableOff;
        int    brRefsOff     = (int)bundleRefsOff;
        int    lookupsStart  = (int)assetLookupsOff;

        // Decoded strings are cached by raw 32-bit ref and shared by both row loops, so a repeated
        // ref decodes once; tableCount only sets the starting capacity.
        Dictionary<uint, string> stringCache = new((int)tableCount);
        // Paths compare ignoring case; a later row with an equal path takes the path key, and the
        // earlier entry stays under its path plus "\0" plus its Index, each keeping its own Index.
        Dictionary<string, BundleRef>  bundleRefs   = new((int)brefsCount, StringComparer.OrdinalIgnoreCase);
        Dictionary<ulong, AssetLookup> lookupDict   = new((int)assetLookupsCount);
        // scratch and chars are reused by every DecompressString call. chars is passed by ref
        // because that call may replace it with a larger array.
        List<(int, int)> scratch = new(64);
        char[] chars = new char[512];
        int    max   = -1;

        for (int i = 0; i < brefsCount; i++)
        {
            // Each bundle ref row is 8 bytes: a raw string ref, then the parent index. A ref of
            // 0xFFFFFFFF means no path and yields an empty string.
            int ofs = brRefsOff + i * 8;
            uint rawPtr    = FrostbiteHashes.ReadU32LE(data, ofs);
            int  parentIdx = (int)FrostbiteHashes.ReadU32LE(data, ofs + 4);
            string path    = rawPtr == uint.MaxValue
                ? ""
                : DecompressString(data, rawPtr, stringBase, stringCache,
                                   scratch, ref chars, data.Length);
            // Example: if rows 2 and 5 are both "A/B" (or "a/b"), afterwards "A/B" maps to Index 5
            // and "A/B\0" + "2" maps to Index 2, so Write still emits both rows.
            if (bundleRefs.TryGetValue(path, out BundleRef? prevRef))
                bundleRefs[path + "\0" + prevRef.Index] = prevRef;
            bundleRefs[path] = new BundleRef { Path = path, ParentBundleIndex = parentIdx, Index = i };
            if (parentIdx > max) max = parentIdx;
        }

        bool usesPathAndName = false;
        var seenAssetPaths = new HashSet<string>((int)assetLookupsCount, StringComparer.Ordinal);
        for (int i = 0; i < assetLookupsCount; i++)
        {
            // Each lookup row is 16 bytes: hash, bundle ref index, raw string ref. A repeated hash
            // overwrites the earlier row, so the dictionary can end up smaller than
            // assetLookupsCount.
            int ofs = lookupsStart + i * 16;
            ulong  hash        = FrostbiteHashes.ReadU64LE(data, ofs);
            int    bundleRefIdx= (int)FrostbiteHashes.ReadU32LE(data, ofs + 8);
            uint   rawPtr      = FrostbiteHashes.ReadU32LE(data, ofs + 12);
            string assetPath   = rawPtr == uint.MaxValue
                ? ""
                : DecompressString(data, rawPtr, stringBase, stringCache,
                                   scratch, ref chars, data.Length);
            lookupDict[hash] = new AssetLookup
            {
                Hash           = hash,
                BundleRefIndex = bundleRefIdx,
                AssetPath      = assetPath
            };
            // Any repeated path sets the flag, including two empty paths. Once the flag is set,
            // later paths are no longer added to the set.
            if (!usesPathAndName && !seenAssetPaths.Add(assetPath))
                usesPathAndName = true;
        }

        return new BundleRefTable
        {
            BrtName                    = brtName,
            BrtInstanceGuid            = brtInstanceGuid,
            BundleHeapType             = bundleHeapType,
            InitialHeapSize            = initialHeapSize,
            AllowGrowRaw               = allowGrowRaw,
            MaxParentBundleIndex       = max,
            AssetLookupUsesPathAndName = usesPathAndName,
            BundleRefs                 = bundleRefs,
            AssetLookups               = lookupDict
        };
    }

    /// <summary>
    /// The low 23 bits of a ref plus stBase locate a header. The header's first u32 is the ref of
    /// the string's prefix, where 0xFFFFFFFF ends the chain, and the ref's top byte is how many
    /// characters this link adds. The walk stops early at any cached ref, whose text becomes the
    /// base. maxSteps caps the walk, so a chain that loops back on itself throws instead of running
    /// forever.
    /// </summary>
    private static string DecompressString(byte[] data, uint rawRef, int stBase,
            Dictionary<uint, string> cache,
            List<(int offsetInStream, int length)> chain,
            ref char[] chars,
            int maxSteps)
    {
        if (cache.TryGetValue(rawRef, out string? cachedFinal))
            return cachedFinal;

        chain.Clear();
        string baseString = "";
        int totalLength = 0;
        uint cur = rawRef;
        int steps = 0;

        while (true)
        {
            if (cache.TryGetValue(cur, out string? cachedBase))
            {
                baseString = cachedBase;
                break;
            }

            if (++steps > maxSteps)
                throw new InvalidDataException("BundleRefTable string chain is cyclic.");

            int offsetInPool = (int)(cur & 0x7FFFFF);
            // If bit 23 is set, the link's characters follow its 4-byte header. If it is clear,
            // the header's second u32 is a pool-relative offset to characters stored elsewhere,
            // which is how Write encodes a shared tail.
            bool fullLength  = ((cur >> 16) & 0x80) != 0;
            int  suffixLen   = (int)(cur >>> 24);
            int  headerStart = stBase + offsetInPool;
            uint baseRef     = FrostbiteHashes.ReadU32LE(data, headerStart);
            int  dataStart   = fullLength ? headerStart + 4
                                          : stBase + (int)FrostbiteHashes.ReadU32LE(data, headerStart + 4);

            // Links are collected from the outermost ref inward. Because the prefix lies deeper in
            // the chain, the links are emitted in reverse below.
            chain.Add((dataStart, suffixLen));
            totalLength += suffixLen;

            if (baseRef == uint.MaxValue) break;
            cur = baseRef;
        }

        totalLength += baseString.Length;
        if (chars.Length < totalLength)
            chars = new char[Math.Max(totalLength, chars.Length * 2)];

        baseString.CopyTo(0, chars, 0, baseString.Length);
        int dst = baseString.Length;
        // Example: ref R adds 2 characters and its header holds prefix ref P, which adds 3 and
        // ends with 0xFFFFFFFF. The chain is [R's 2, P's 3], so the loop writes P's 3 characters,
        // then R's 2, giving a 5-character string.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            var (start, len) = chain[i];
            // Each byte becomes one char directly, so bytes above 127 become code points U+0080 to
            // U+00FF.
            for (int j = 0; j < len; j++)
                chars[dst++] = (char)data[start + j];
        }

        string final = new(chars, 0, totalLength);
        // Only the requested ref is cached; intermediate prefix refs are decoded again unless they
        // are requested themselves.
        cache[rawRef] = final;
        return final;
    }

    /// <summary>
    /// newResMeta gets the trailer offset and the trailer's 20-byte size in its first two u32
    /// fields; its other 8 bytes stay zero. The layout in order is: header, name with zero byte,
    /// pool padded to 16, bundle rows, lookup rows, trailer.
    /// </summary>
    public static byte[] Write(BundleRefTable brt, FrostbiteGameProfile profile,
                               out byte[] newResMeta)
    {
        bool fc27 = profile.IsFC27;

        // Bundle rows are written in Index order and lookups in ascending hash order, whatever
        // order the dictionaries hold them in.
        var refs    = brt.BundleRefs.Values.OrderBy(b => b.Index).ToArray();
        var lookups = brt.AssetLookups.Values.OrderBy(a => a.Hash).ToArray();

        // Preserve bundle-ref order first, then append previously unseen
        // AssetLookup-only paths.
        var allStrList   = new List<string>(refs.Length + lookups.Length);
        // Maps each distinct path (compared case-sensitively) to its position in allStrList, which
        // is also its index into the StringInfo array from BuildStringTable. Empty paths are left
        // out and written as 0xFFFFFFFF refs, which Read turns back into empty strings.
        var precomputeMap = new Dictionary<string, int>(refs.Length + lookups.Length,
                                                        StringComparer.Ordinal);
        foreach (var bp in refs)
        {
            if (string.IsNullOrEmpty(bp.Path) || precomputeMap.ContainsKey(bp.Path))
                continue;
            precomputeMap[bp.Path] = allStrList.Count;
            allStrList.Add(bp.Path);
        }
        foreach (var a in lookups)
        {
            if (string.IsNullOrEmpty(a.AssetPath) || precomputeMap.ContainsKey(a.AssetPath))
                continue;
            precomputeMap[a.AssetPath] = allStrList.Count;
            allStrList.Add(a.AssetPath);
        }
        var allStrings = allStrList.ToArray();

        // Written to the tableCount field: 0 for FC27, otherwise the number of distinct non-empty
        // asset paths. Read uses that field only as a cache size.
        int usedAssetStrings = fc27 ? 0 : lookups
            .Select(a => a.AssetPath)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.Ordinal)
            .Count();

        BuildStringTable(allStrings, out byte[] stBytes, out StringInfo[] sInfo);

        // Pads the pool to a multiple of 16; a 37-byte pool gets 11 padding bytes, 48 in all. The
        // zero-initialized output already holds those padding bytes.
        int stPad      = (16 - stBytes.Length % 16) % 16;
        int stLen      = stBytes.Length + stPad;

        // BundleRefs: 8 bytes each (raw string ref + parentIndex)
        byte[] brtPools = new byte[refs.Length * 8];
        for (int i = 0; i < refs.Length; i++)
        {
            var bp  = refs[i];
            int ofs = i * 8;
            if (!string.IsNullOrEmpty(bp.Path) && precomputeMap.TryGetValue(bp.Path, out int idx))
            {
                var info = sInfo[idx];
                // Direct entries set bit 23 so DecompressString reads the characters right after
                // the header; references leave it clear so it follows the stored offset. The
                // fourth byte is the character count that Read takes from the ref's top byte.
                uint raw = info.IsReference ? info.Offset : (info.Offset | 0x800000u);
                brtPools[ofs]     = (byte)(raw & 0xFF);
                brtPools[ofs + 1] = (byte)((raw >> 8) & 0xFF);
                brtPools[ofs + 2] = (byte)((raw >> 16) & 0xFF);
                brtPools[ofs + 3] = (byte)info.SuffixLength;
            }
            else
            {
                // No path: 0xFFFFFFFF, which Read maps to an empty string.
                brtPools[ofs]     = 0xFF;
                brtPools[ofs + 1] = 0xFF;
                brtPools[ofs + 2] = 0xFF;
                brtPools[ofs + 3] = 0xFF;
            }
            FrostbiteHashes.WriteU32LE(brtPools, ofs + 4, (uint)bp.ParentBundleIndex);
        }

        // AssetLookups: 16 bytes each
        byte[] brtNames = new byte[lookups.Length * 16];
        for (int i = 0; i < lookups.Length; i++)
        {
            var a   = lookups[i];
            int ofs = i * 16;
            FrostbiteHashes.WriteU64LE(brtNames, ofs, a.Hash);
            FrostbiteHashes.WriteU32LE(brtNames, ofs + 8, (uint)a.BundleRefIndex);
            // Uses the same ref encoding as the bundle rows, placed in the last 4 bytes of the
            // record.
            if (!string.IsNullOrEmpty(a.AssetPath) && precomputeMap.TryGetValue(a.AssetPath, out int idx))
            {
                var info = sInfo[idx];
                uint raw = info.IsReference ? info.Offset : (info.Offset | 0x800000u);
                brtNames[ofs + 12] = (byte)(raw & 0xFF);
                brtNames[ofs + 13] = (byte)((raw >> 8) & 0xFF);
                brtNames[ofs + 14] = (byte)((raw >> 16) & 0xFF);
                brtNames[ofs + 15] = (byte)info.SuffixLength;
            }
            else
            {
                brtNames[ofs + 12] = 0xFF;
                brtNames[ofs + 13] = 0xFF;
                brtNames[ofs + 14] = 0xFF;
                brtNames[ofs + 15] = 0xFF;
            }
        }

        // Header
        int headerSize       = fc27 ? 0x60 : 0x70;
        // Example for FC27 with name "abc", a 37-byte pool, 3 bundle refs and 2 lookups: name at
        // 96, pool at Align(100, 16) = 112, bundle refs at 112 + 48 = 160, lookups at 184, trailer
        // at 216, total 236 bytes.
        string brtNameStr    = brt.BrtName ?? "";
        int brtNameBytes     = brtNameStr.Length + 1;
        int brtNameOff       = headerSize;
        int stOff   = Align(brtNameOff + brtNameBytes, 16);
        int brprOff          = stOff + stLen;
        int alOff            = brprOff + brtPools.Length;
        int trailerOff       = alOff + brtNames.Length;

        byte[] total = new byte[trailerOff + 20];
        int wi = 0;
        // asPointers → start of brtName string.
        FrostbiteHashes.WriteU64LE(total, wi, (ulong)brtNameOff); wi += 8;
        FrostbiteHashes.WriteU64LE(total, wi, (ulong)alOff); wi += 8;
        FrostbiteHashes.WriteU64LE(total, wi, (ulong)stOff); wi += 8;
        FrostbiteHashes.WriteU64LE(total, wi, (ulong)brprOff); wi += 8;
        // This fifth offset points just past the name's zero byte; Read skips this field.
        FrostbiteHashes.WriteU64LE(total, wi, (ulong)(brtNameOff + brtNameBytes)); wi += 8;
        Buffer.BlockCopy(brt.BrtInstanceGuid.ToByteArray(), 0, total, wi, 16); wi += 16; // brtInstanceGuid
        // The skipped padding and any header bytes up to headerSize stay zero.
        wi += 16; // padding
        FrostbiteHashes.WriteU32LE(total, wi, (uint)brtNames.Length / 16); wi += 4; // assetLookupsCount
        FrostbiteHashes.WriteU32LE(total, wi, (uint)refs.Length); wi += 4; // brefsCount
        FrostbiteHashes.WriteU32LE(total, wi, (uint)usedAssetStrings); wi += 4; // tableCount
        if (!fc27) { FrostbiteHashes.WriteU32LE(total, wi, 0); wi += 4; }
        FrostbiteHashes.WriteU32LE(total, wi, (uint)brt.BundleHeapType); wi += 4;
        FrostbiteHashes.WriteU32LE(total, wi, brt.InitialHeapSize); wi += 4;
        FrostbiteHashes.WriteU32LE(total, wi, brt.AllowGrowRaw); wi += 4;

        // brtName at brtNameOff.
        for (int i = 0; i < brtNameStr.Length; i++) total[brtNameOff + i] = (byte)brtNameStr[i];
        // The loop above stores each char's low byte; this zero byte ends the name.
        total[brtNameOff + brtNameStr.Length] = 0;
        Buffer.BlockCopy(stBytes, 0, total, stOff, stBytes.Length);
        Buffer.BlockCopy(brtPools, 0, total, brprOff, brtPools.Length);
        Buffer.BlockCopy(brtNames, 0, total, alOff, brtNames.Length);

        // The trailer holds five u32 values, 0, 8, 16, 24 and 32: the byte positions of the five
        // 64-bit offset fields at the start of the header.
        for (int i = 0; i < 5; i++)
            FrostbiteHashes.WriteU32LE(total, trailerOff + i * 4, (uint)(i * 8));

        newResMeta = new byte[16];
        FrostbiteHashes.WriteU32LE(newResMeta, 0, (uint)trailerOff);
        FrostbiteHashes.WriteU32LE(newResMeta, 4, 5 * 4);
        return total;
    }

    /// <summary>
    /// Rounds up to the next multiple: Align(100, 16) is 112, and Align(112, 16) stays 112.
    /// </summary>
    private static int Align(int value, int alignment)
    {
        int mod = value % alignment;
        return mod == 0 ? value : value + (alignment - mod);
    }

    /// <summary>
    /// Returns the smallest power of two not below v, for example 48 becomes 64; any v of 1 or less
    /// gives 1.
    /// </summary>
    private static int RoundUpToPowerOf2(int v)
    {
        int n = 1;
        while (n < v) n <<= 1;
        return n;
    }

    /// <summary>
    /// One FNV-1a step over the char's low byte; the char's high byte is dropped.
    /// </summary>
    private static ulong UpdateFnv(ulong hash, char c) =>
        (hash ^ (byte)c) * 1099511628211UL;

    /// <summary>
    /// Key for a string tail: its length and its FNV hash. Equality compares only these two values,
    /// not the characters.
    /// </summary>
    private readonly struct SuffixKey : IEquatable<SuffixKey>
    {
        public readonly ushort Length;
        public readonly ulong  Hash;
        public SuffixKey(ushort length, ulong hash)
        { Length = length; Hash = hash; }

        public bool Equals(SuffixKey other) =>
            Length == other.Length && Hash == other.Hash;
        public override bool Equals(object? obj) =>
            obj is SuffixKey k && Equals(k);
        public override int GetHashCode() => Length * 397 ^ Hash.GetHashCode();
    }

    /// <summary>
    /// Hashes s[startIndex, startIndex + length) from the last character back to the first.
    /// BuildStringTable hashes a string's tail in the same order, so a tail of k characters
    /// produces the same key in both places.
    /// </summary>
    private static SuffixKey GetSuffixKey(string s, int startIndex, int length)
    {
        ulong hash = FNVBasis;
        for (int i = startIndex + length - 1; i >= startIndex; --i)
            hash = UpdateFnv(hash, s[i]);
        return new SuffixKey((ushort)length, hash);
    }

    /// <summary>
    /// Offset is the pool offset of the string's header; for a string wholly covered by an earlier
    /// one, it is that owner's Offset. SuffixLength goes into the ref's top byte. EmittedLength
    /// counts the leading characters supplied by the prefix ref. IsReference marks headers whose
    /// characters are stored elsewhere.
    /// </summary>
    private struct StringInfo
    {
        public uint Offset;
        public int  SuffixLength;
        public int  EmittedLength;
        public bool IsReference;
    }

    // Radix trie used for longest-prefix lookups.
    private sealed class RadixPrefixTrie
    {
        private const long _multiplier = -7046029254386353131L;

        /// <summary>
        /// Nodes hold no text: the edge into a node is read from _strings[Owner], between the
        /// parent's Depth and the node's Depth.
        /// </summary>
        private readonly string[] _strings;
        private readonly Node[]   _nodes;
        /// <summary>
        /// Child links live in one open-addressed table keyed by (node &lt;&lt; 16) | char, with -1
        /// marking an empty slot. _children holds the child node at the same slot.
        /// </summary>
        private readonly long[]   _keys;
        private readonly int[]    _children;
        private readonly int      _mask;
        /// <summary>
        /// Node 0 is the root and is left as a default Node with Depth 0.
        /// </summary>
        private int               _nodeCount = 1;

        public RadixPrefixTrie(string[] strings)
        {
            _strings  = strings;
            // Each Add creates at most two nodes, a split node and a leaf, so 2n + 1 nodes always
            // fit. The child table is at least 1.5 times that, rounded up to a power of two, so
            // Probe always has an empty slot to stop on.
            int maxNodes = 2 * strings.Length + 1;
            _nodes    = new Node[maxNodes];
            int childTableSize = RoundUpToPowerOf2(Math.Max(maxNodes + maxNodes / 2, 16));
            _keys     = new long[childTableSize];
            for (int i = 0; i < childTableSize; i++) _keys[i] = -1;
            _children = new int[childTableSize];
            _mask     = childTableSize - 1;
        }

        private int Probe(long key)
        {
            // Mixes the key with a multiply, keeps the high 32 bits and masks to the table size,
            // then probes linearly; it returns the key's slot or the first empty one.
            int h = (int)((((key >> 16) ^ key) * _multiplier) >>> 32) & _mask;
            while (true)
            {
                long k = _keys[h];
                if (k == key || k == -1) break;
                h = (h + 1) & _mask;
            }
            return h;
        }

        private int FindChild(int node, char c)
        {
            int h = Probe(((long)node << 16) | c);
            return _keys[h] == -1 ? -1 : _children[h];
        }

        private void SetChild(int node, char c, int child)
        {
            long key = ((long)node << 16) | c;
            int h    = Probe(key);
            _keys[h]     = key;
            _children[h] = child;
        }

        private int NewNode(int owner, int depth)
        {
            _nodes[_nodeCount] = new Node { Owner = owner, Depth = depth };
            return _nodeCount++;
        }

        /// <summary>
        /// At each node, the child is chosen by the next character and its edge is compared with
        /// the owner's text. A full match descends, s ending inside the edge adds nothing, and a
        /// mismatch splits the edge with a node owned by the old owner. Example: with "abcdef"
        /// present, adding "abcxy" creates a node at depth 3 whose children are 'd' (the old leaf)
        /// and 'x' (a new leaf of depth 5).
        /// </summary>
        public void Add(string s, int stringIndex)
        {
            int node        = 0;
            int strEnd      = 0;
            while (strEnd < s.Length)
            {
                int child = FindChild(node, s[strEnd]);
                if (child < 0)
                {
                    SetChild(node, s[strEnd], NewNode(stringIndex, s.Length));
                    return;
                }
                Node existing  = _nodes[child];
                int  checkEnd  = Math.Min(existing.Depth, s.Length);
                string existing_s = _strings[existing.Owner];
                int  charIdx = strEnd;
                // The comparison starts at strEnd; the character there already matched the child's
                // key.
                for (; charIdx < checkEnd && s[charIdx] == existing_s[charIdx]; ++charIdx) ;

                if (charIdx == existing.Depth)
                {
                    node   = child;
                    strEnd = existing.Depth;
                    continue;
                }
                else if (charIdx == s.Length)
                {
                    break; // string is prefix of existing
                }
                else
                {
                    int mid = NewNode(existing.Owner, charIdx);
                    SetChild(node, s[strEnd], mid);
                    SetChild(mid, existing_s[charIdx], child);
                    SetChild(mid, s[charIdx], NewNode(stringIndex, s.Length));
                    return;
                }
            }
        }

        /// <summary>
        /// Walks s for up to maxLen characters and returns the owner of the last edge entered, plus
        /// the number of characters matched, which may end inside that edge. s[0, length) equals
        /// the owner's first length characters. Example: with "abcdef" stored, "abcxyz" returns
        /// that owner and 3.
        /// </summary>
        public bool TryGetLongestPrefix(string s, int maxLen, out int ownerResult, out int length)
        {
            int node  = 0;
            int i     = 0;
            int owner = -1;
            int limit = Math.Min(s.Length, maxLen);
            while (i < limit)
            {
                int child = FindChild(node, s[i]);
                if (child < 0) break;
                Node cn   = _nodes[child];
                int ce    = Math.Min(cn.Depth, limit);
                string os = _strings[cn.Owner];
                for (; i < ce && s[i] == os[i]; ++i) ;
                owner = cn.Owner;
                if (i < cn.Depth) break;
                node  = child;
            }
            ownerResult = owner;
            length      = owner != -1 ? i : 0;
            return owner != -1;
        }

        private struct Node { public int Owner, Depth; }
    }

    /// <summary>
    /// Strings are handled from longest to shortest so shorter ones can reuse text already written.
    /// A string fully covered by the trie writes nothing and points at its owner. Otherwise it
    /// writes a 4-byte prefix ref or 0xFFFFFFFF, then either a 4-byte offset to an equal run
    /// already in the pool or its own remaining characters. Null entries keep a default StringInfo.
    /// </summary>
    private static void BuildStringTable(string[] allStrings, out byte[] tableBytes,
                                         out StringInfo[] infos)
    {
        int strCount = allStrings.Length;

        // Counting sort by descending length.
        int maxLen = 0;
        for (int i = 0; i < strCount; i++)
        {
            int l = allStrings[i]?.Length ?? 0;
            if (l > maxLen) maxLen = l;
        }

        int[] lenCounts = new int[maxLen + 1];
        for (int i = 0; i < strCount; i++) lenCounts[allStrings[i]?.Length ?? 0]++;

        int[] lenStart = new int[maxLen + 1];
        int sum = 0;
        // lenStart gives each length its first slot, longest first. For lengths [3, 5, 3], it is 0
        // for length 5 and 1 for length 3, so sorted becomes [1, 0, 2], with equal lengths keeping
        // their input order.
        for (int i = maxLen; i >= 0; i--) { lenStart[i] = sum; sum += lenCounts[i]; }

        int[] sorted  = new int[strCount];
        int[] lenFill = (int[])lenStart.Clone();
        for (int i = 0; i < strCount; i++)
        {
            int l = allStrings[i]?.Length ?? 0;
            sorted[lenFill[l]++] = i;
        }

        int totalChars = 0;
        for (int i = 0; i < strCount; i++)
            if (allStrings[i] != null) totalChars += allStrings[i].Length;

        // Starting size is every character plus 8 header bytes per string; the loop grows it if a
        // string needs more.
        byte[] workBuf = new byte[totalChars + strCount * 8];
        int    workOfs = 0;
        infos = new StringInfo[strCount];

        var   globalMap = new SuffixMap(strCount * 2);
        var   trie      = new RadixPrefixTrie(allStrings);

        foreach (int origIdx in sorted)
        {
            string str = allStrings[origIdx];
            if (str == null) continue;

            bool  maybePartial = false;
            int   suffLen      = 0;
            uint  offset       = 0;

            // Looks for the longest tail of 3 to 255 characters that equals a whole run already
            // written; suffOfs is where that run starts in the pool. Later matches overwrite
            // earlier ones, so the longest wins.
            if (str.Length >= 3 && globalMap.Count > 0)
            {
                int  strEnd = str.Length;
                ulong h     = FNVBasis;
                for (int k = 1; k <= Math.Min(strEnd, 255); ++k)
                {
                    h = UpdateFnv(h, str[strEnd - k]);
                    if (k >= 3)
                    {
                        var rk = new SuffixKey((ushort)k, h);
                        if (globalMap.TryGetValue(rk, out uint suffOfs))
                        {
                            maybePartial = true;
                            suffLen      = k;
                            offset       = suffOfs;
                        }
                    }
                }
            }

            int  ownerIdx     = -1;
            int  lcpLen       = 0;
            uint prefixOffset = uint.MaxValue;
            bool found;

            if (maybePartial)
            {
                // A tail is used only if the trie covers every character before it. Otherwise the
                // tail is dropped and the prefix search is redone over the whole string.
                int restLen  = str.Length - suffLen;
                found        = trie.TryGetLongestPrefix(str, restLen, out ownerIdx, out lcpLen);
                // prefixOffset becomes 0xFFFFFFFF when no owner is found.
                prefixOffset = (uint)(found ? (int)infos[ownerIdx].Offset : -1);
                if (lcpLen < restLen)
                {
                    maybePartial = false; suffLen = 0; offset = 0;
                    found        = trie.TryGetLongestPrefix(str, str.Length, out ownerIdx, out lcpLen);
                    prefixOffset = (uint)(found ? (int)infos[ownerIdx].Offset : -1);
                }
            }
            else
            {
                found        = trie.TryGetLongestPrefix(str, str.Length, out ownerIdx, out lcpLen);
                prefixOffset = (uint)(found ? (int)infos[ownerIdx].Offset : -1);
            }

            // termFound means the whole string is a prefix of an earlier string. emLen is how many
            // characters the prefix ref takes from the owner's own characters, beyond those the
            // owner itself inherits.
            bool termFound    = lcpLen == str.Length;
            int  fullLen      = lcpLen;
            int  ownerEmitted = found ? infos[ownerIdx].EmittedLength : 0;
            int  emLen        = fullLen;
            if (ownerEmitted > 0)
                emLen -= ownerEmitted;

            if (termFound)
            {
                // Nothing is written for this string: its ref is the owner's header with emLen
                // characters, the same form as a prefix ref.
                infos[origIdx] = new StringInfo
                {
                    Offset        = prefixOffset,
                    SuffixLength  = emLen,
                    IsReference   = false,
                    EmittedLength = fullLen
                };
                trie.Add(str, origIdx);
                continue;
            }

            // Example: after "abcdef" is written at 0 (header 0xFFFFFFFF, then six characters),
            // "abcxy" takes a prefix of 3 from it. It writes its header at 10 with ref 0x03800000,
            // then "xy", giving Offset 10 and SuffixLength 2.
            int suffixStart   = 0;
            int suffixEncLen  = 0;

            if (fullLen > 0)
            {
                if (maybePartial)
                {
                    suffixStart  = str.Length - suffLen;
                    suffixEncLen = suffLen;
                }
                else
                {
                    suffixStart  = fullLen;
                    suffixEncLen = str.Length - fullLen;
                }
            }
            else
            {
                suffixStart  = 0;
                suffixEncLen = str.Length;
            }

            // Upper bound on what this string writes (4 bytes, plus either 4 or suffixEncLen),
            // used to grow workBuf before writing.
            int headerSize = 8 + suffixEncLen * 3;
            if (workOfs + headerSize > workBuf.Length)
                Array.Resize(ref workBuf, Math.Max(workBuf.Length * 2, workOfs + headerSize));

            uint infoOfs = (uint)workOfs;

            // The prefix ref is the owner's header with bit 23 set and emLen in the top byte, the
            // form DecompressString follows. 0xFFFFFFFF ends the chain when there is no prefix.
            if (fullLen > 0)
            {
                uint raw = prefixOffset | 0x800000u;
                workBuf[workOfs++] = (byte)(raw & 0xFF);
                workBuf[workOfs++] = (byte)((raw >> 8) & 0xFF);
                workBuf[workOfs++] = (byte)((raw >> 16) & 0xFF);
                workBuf[workOfs++] = (byte)emLen;
            }
            else
            {
                workBuf[workOfs++] = 0xFF;
                workBuf[workOfs++] = 0xFF;
                workBuf[workOfs++] = 0xFF;
                workBuf[workOfs++] = 0xFF;
            }

            bool isRef;
            // A matched tail is stored as a 4-byte pool offset instead of characters, but only
            // when a prefix also covers the rest of the string.
            if (fullLen > 0 && maybePartial && suffixEncLen >= 3 && offset != 0)
            {
                workBuf[workOfs++] = (byte)(offset & 0xFF);
                workBuf[workOfs++] = (byte)((offset >> 8) & 0xFF);
                workBuf[workOfs++] = (byte)((offset >> 16) & 0xFF);
                workBuf[workOfs++] = (byte)((offset >> 24) & 0xFF);
                isRef = true;
            }
            else
            {
                // Registers the run under its length and hash, pointing at its first character. A
                // later string reuses it only when its own tail equals this whole run.
                if (suffixEncLen >= 3)
                    globalMap.Add(GetSuffixKey(str, suffixStart, suffixEncLen), (uint)workOfs);

                for (int j = 0; j < suffixEncLen; j++)
                    workBuf[workOfs++] = (byte)str[suffixStart + j];
                isRef = false;
            }

            infos[origIdx] = new StringInfo
            {
                Offset        = infoOfs,
                SuffixLength  = suffixEncLen,
                IsReference   = isRef,
                EmittedLength = fullLen
            };

            // Reference entries are kept out of the trie, so no later string takes one as its
            // prefix owner; their characters do not follow their header.
            if (!isRef)
                trie.Add(str, origIdx);
        }

        // Trims the buffer to the bytes actually written.
        if (workOfs < workBuf.Length)
            Array.Resize(ref workBuf, workOfs);
        tableBytes = workBuf;
    }

    // ── SuffixMap ──────────────────────────────────────────────────────────
    private sealed class SuffixMap
    {
        /// <summary>
        /// Open-addressed table with linear probing over parallel arrays. _occupied marks used
        /// slots, because any SuffixKey value is a valid key.
        /// </summary>
        private SuffixKey[] _keys;
        private uint[]      _vals;
        private bool[]      _occupied;
        private int         _mask;
        private int         _growThreshold;
        public  int         Count { get; private set; }

        public SuffixMap(int capacity)
        {
            // Size is a power of two, at least 256 and at least twice the requested capacity; for
            // 10 strings, capacity 20 gives 256.
            int sz = RoundUpToPowerOf2(Math.Max(capacity * 2, 256));
            _keys     = new SuffixKey[sz];
            _vals     = new uint[sz];
            _occupied = new bool[sz];
            _mask     = sz - 1;
            // The table grows once Count reaches 70% of the slots, so probing always finds a free
            // slot.
            _growThreshold = (int)(sz * 0.7);
        }

        public bool TryGetValue(SuffixKey key, out uint value)
        {
            int idx = key.GetHashCode() & _mask;
            while (true)
            {
                if (!_occupied[idx])         { value = 0; return false; }
                if (_keys[idx].Equals(key))  { value = _vals[idx]; return true; }
                idx = (idx + 1) & _mask;
            }
        }

        /// <summary>
        /// Adding an existing key replaces its value, so a tail keeps the last offset added.
        /// </summary>
        public void Add(SuffixKey key, uint value)
        {
            if (Count >= _growThreshold) Grow();
            int idx = key.GetHashCode() & _mask;
            while (_occupied[idx])
            {
                if (_keys[idx].Equals(key)) { _vals[idx] = value; return; }
                idx = (idx + 1) & _mask;
            }
            _keys[idx] = key; _vals[idx] = value; _occupied[idx] = true; ++Count;
        }

        /// <summary>
        /// Doubles the table and reinserts every occupied slot under the new mask.
        /// </summary>
        private void Grow()
        {
            int newSz = _keys.Length * 2;
            var nk    = new SuffixKey[newSz];
            var nv    = new uint[newSz];
            var no    = new bool[newSz];
            int nm    = newSz - 1;
            for (int i = 0; i < _keys.Length; i++)
            {
                if (!_occupied[i]) continue;
                int h = _keys[i].GetHashCode() & nm;
                while (no[h]) h = (h + 1) & nm;
                nk[h] = _keys[i]; nv[h] = _vals[i]; no[h] = true;
            }
            _keys = nk; _vals = nv; _occupied = no; _mask = nm;
            _growThreshold = (int)(newSz * 0.7);
        }
    }
}
