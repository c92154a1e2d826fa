// Stand-in for the outside library FrostbiteFileLib, which is not served by NuGet: only the
// members that the files of src/ call, written from those callers. SHA-1 and XXH3 come from the
// framework and System.IO.Hashing; the names are hashed with 64-bit and 32-bit FNV-1.
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;

namespace FrostbiteFileLib
{
    public static class FrostbiteHashes
    {
        public const ulong Fnv64Basis = 0xCBF29CE484222325UL;
        const ulong Fnv64Prime = 0x100000001B3UL;
        const uint Fnv32Basis = 0x811C9DC5u, Fnv32Prime = 0x01000193u;

        public static ulong Fnv1_64(byte[] data, ulong seed = Fnv64Basis)
        {
            ulong h = seed;
            foreach (byte b in data) h = (h * Fnv64Prime) ^ b;
            return h;
        }

        public static ulong Fnv1_64(string text, ulong seed = Fnv64Basis) => Fnv1_64(Encoding.UTF8.GetBytes(text), seed);

        public static ulong Fnv1_64_Lower(string text) => Fnv1_64(text.ToLowerInvariant());

        static uint Fnv1_32(string text)
        {
            uint h = Fnv32Basis;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) h = (h * Fnv32Prime) ^ b;
            return h;
        }

        // A superbundle's name hash, over the lowercased name.
        public static uint SuperBundleHash(string name) => Fnv1_32(name.ToLowerInvariant());

        // A bundle's name hash, over the lowercased name.
        public static ulong BundleHash(string name) => Fnv1_64_Lower(name);

        // An EBX or RES name's hash: the lowercased ASCII name as UTF-16 LE, as ModdingCache stores them.
        public static ulong AssetNameHash(string name) => XxHash3_64(Encoding.Unicode.GetBytes(name.ToLowerInvariant()));

        public static ulong XxHash3_64(byte[] data) => XxHash3.HashToUInt64(data);

        public static byte[] Sha1(byte[] data) => SHA1.HashData(data);

        public static bool Sha1Equals(byte[]? a, byte[]? b) => a != null && b != null && a.AsSpan().SequenceEqual(b);

        // Drops the "win32/" platform folder that layout names may start with.
        public static string StripWin32Prefix(string name) =>
            name.StartsWith("win32/", StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name;

        public static uint ReadU32LE(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
        public static ulong ReadU64LE(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));
        public static uint ReadU32BE(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
        public static void WriteU32LE(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), v);
        public static void WriteU64LE(byte[] b, int at, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(at), v);
        public static void WriteU32BE(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(at), v);
    }
}

namespace FrostbiteFileLib.Legacy
{
}
