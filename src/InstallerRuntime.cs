using System;

namespace IxdeTor
{
    [Flags]
    internal enum SuperBundleTocFlags : uint
    {
        None = 0,
        HasBaseBundles = 1 << 0,
        HasBaseChunks = 1 << 1,
        CompressedStrings = 1 << 2,
    }

    [Flags]
    internal enum SuperBundleTocBundleFlags : uint
    {
        None = 0,
        InlineRead = 1u << 30,
        /// <summary>
        /// Bit 31 is written 1u because 1 &lt;&lt; 31 as an int is negative and does not fit a uint
        /// enum.
        /// </summary>
        MemoryResident = 1u << 31,
        /// <summary>
        /// All combines both bundle flags; it is not a general every-bit mask.
        /// </summary>
        All = InlineRead | MemoryResident,
    }

    internal struct CommonAssetIndex
    {
        public ushort SourceId;
        public long FileOffset;
        public int Length;
        public uint OriginalSize;
        public byte[] Sha1;
        public ulong[] AddBundleNameHashes64;
    }

    internal struct BrtAddition
    {
        public string BundleRefPath;
        public string ParentBundleRefPath;
        public bool BundleRefOnly;
    }

    internal struct ModEbxEntry
    {
        public string Name;
        public bool BundleAssignmentOnly;
        public CommonAssetIndex Common;
    }

    internal struct ShaderRegistration
    {
        public ulong NewKey;
        public int SourceKeyIndex;
    }

    internal struct ModResEntry
    {
        public string Name;
        public uint ResType;
        public ulong ResRid;
        public byte[] ResMeta;
        public bool BundleAssignmentOnly;
        public CommonAssetIndex Common;
        public ShaderRegistration[] ShaderRegistrations;
    }

    internal struct ModChunkEntry
    {
        public Guid Id;
        public ushort Flags;
        public uint LogicalOffset;
        public uint LogicalSize;
        public int FirstMip;
        public ulong H32;
        public ulong LegacyFileNameHash;
        public string LegacyFileName;
        public uint[] AddSuperBundleNameHashes32;
        public (ulong, uint, uint)[] BundleRanges;
        public CommonAssetIndex Common;
        /// <summary>Flag 0x02: the chunk is a legacy file, with its name hash and name.</summary>
        public bool IsLegacy => (Flags & 0x02) != 0;
        /// <summary>Flag 0x04: the chunk names a super bundle whose toc chunk table it enters.</summary>
        public bool AddToTocChunkTable => (Flags & 0x04) != 0;
        /// <summary>Flag 0x01 on a legacy chunk: a file the game does not have, added rather than replaced.</summary>
        public bool IsLegacyAdded => IsLegacy && (Flags & 0x01) != 0;
        /// <summary>Flag 0x40: the chunk only joins bundles and brings no data of its own.</summary>
        public bool BundleAssignmentOnly => (Flags & 0x40) != 0;
    }

    /// <summary>The leading fields of a .fifamod container (FifamodFile.ReadHeader).</summary>
    internal sealed class FifamodHeader
    {
        public string Path, Magic, Game, Title, Author, Category, ModVersion, Description;
        public byte Version;
        public uint Head, ExeChangelist;
    }

    /// <summary>
    /// The underlying type is byte, so every value must stay within 0 to 255; gaps between the
    /// values are not filled.
    /// </summary>
    internal enum DbType : byte
    {
        Invalid = 0x00,
        List = 0x01,
        Object = 0x02,
        Boolean = 0x06,
        String = 0x07,
        Int = 0x08,
        Long = 0x09,
        Float = 0x0B,
        Double = 0x0C,
        Guid = 0x0F,
        Sha1 = 0x10,
        ByteArray = 0x13
    }
}
