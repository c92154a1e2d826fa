// Stand-in for the outside library OodleX, which is not served by NuGet. The Oodle codec is the
// game's own native library (oo2core_*.dll in the game folder): EnsureInitialized loads it from
// the folder that the caller passes, and compressed blocks go through it. Without it, a
// compressed block fails plainly; nothing is made up. The Frostbite block framing that the
// callers read (FrostbiteStreamSize) is done here: each block is two big-endian words, the low
// 24 bits of the first its output size, the top byte of the second its codec (0 = stored) and
// the low 20 bits the bytes that follow. CompressFrostbiteStream writes stored blocks.
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;

namespace OodleX
{
    public static unsafe class OodleCompression
    {
        const int BlockSize = 0x10000;
        static IntPtr decompress;

        public static void EnsureInitialized(string gameDir)
        {
            if (decompress != IntPtr.Zero || !Directory.Exists(gameDir)) return;
            foreach (var dll in Directory.GetFiles(gameDir, "oo2core_*.dll"))
                if (NativeLibrary.TryLoad(dll, out var lib) && NativeLibrary.TryGetExport(lib, "OodleLZ_Decompress", out decompress)) return;
        }

        public static byte[] CompressFrostbiteStream(byte[] data)
        {
            using var ms = new MemoryStream();
            Span<byte> head = stackalloc byte[8];
            for (int pos = 0; pos < data.Length || pos == 0; pos += BlockSize)
            {
                int n = Math.Min(BlockSize, data.Length - pos);
                BinaryPrimitives.WriteUInt32BigEndian(head, (uint)n);
                BinaryPrimitives.WriteUInt32BigEndian(head[4..], (uint)n);
                ms.Write(head);
                ms.Write(data, pos, n);
                if (n == 0) break;
            }
            return ms.ToArray();
        }

        public static byte[] DecompressFrostbiteBytes(byte[] comp, int size)
        {
            var output = new byte[size];
            int pos = 0, outPos = 0;
            while (pos + 8 <= comp.Length && outPos < size)
            {
                uint w1 = BinaryPrimitives.ReadUInt32BigEndian(comp.AsSpan(pos)), w2 = BinaryPrimitives.ReadUInt32BigEndian(comp.AsSpan(pos + 4));
                int osz = (int)(w1 & 0xFFFFFF), codec = (int)(w2 >> 24), csz = (int)(w2 & 0xFFFFF);
                if (codec == 0 && csz == 0 && osz == 0x40000) csz = 0x40000;
                if (pos + 8 + csz > comp.Length || outPos + osz > size) throw new InvalidDataException("Damaged Frostbite stream: a block runs past its end.");
                if (codec == 0) Array.Copy(comp, pos + 8, output, outPos, osz);
                else Native(comp, pos + 8, csz, output, outPos, osz);
                pos += 8 + csz;
                outPos += osz;
            }
            if (outPos != size) throw new InvalidDataException("Damaged Frostbite stream: " + outPos + " of " + size + " bytes.");
            return output;
        }

        static void Native(byte[] src, int at, int length, byte[] dst, int dstAt, int size)
        {
            if (decompress == IntPtr.Zero) throw new InvalidOperationException("A compressed block needs the game's Oodle library (oo2core_*.dll), which was not found in the game folder.");
            var fn = (delegate* unmanaged<byte*, long, byte*, long, int, int, int, byte*, long, void*, void*, void*, long, int, long>)decompress;
            long done;
            fixed (byte* s = &src[at]) fixed (byte* d = &dst[dstAt])
                done = fn(s, length, d, size, 1, 0, 0, null, 0, null, null, null, 0, 3);
            if (done != size) throw new InvalidDataException("The game's Oodle library could not decompress a block.");
        }
    }
}
