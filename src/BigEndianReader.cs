using System;
using System.IO;
using System.Text;

namespace IxdeTor;

/// <summary>
/// Binary reader beside <see cref="BigEndianWriter"/>: reads what the writer writes (big- and
/// little-endian scalars, guids, null-terminated ASCII, 7-bit encoded ints, padding), plus the
/// 24-bit counts and 7-bit length-prefixed UTF-8 strings of the mod containers.
/// </summary>
internal sealed class BigEndianReader : IDisposable
{
        public readonly Stream BaseStream;
        private readonly bool _leaveOpen;
        private readonly byte[] _buf = new byte[16];

        public BigEndianReader(Stream stream, bool leaveOpen = false)
        {
            BaseStream = stream;
            _leaveOpen = leaveOpen;
        }

        public long Position
        {
            get => BaseStream.Position;
            set => BaseStream.Position = value;
        }

        #region byte/bytes

        public byte ReadByte()
        {
            int b = BaseStream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        public byte[] ReadBytes(int count)
        {
            byte[] b = new byte[count];
            BaseStream.ReadExactly(b, 0, count);
            return b;
        }

        // Moves forward; a length back or past the end is refused and the position stays.
        public void Skip(long count)
        {
            if (count < 0 || Position + count > BaseStream.Length) throw new InvalidDataException("Length " + count + " at " + Position + " runs outside the data.");
            Position += count;
        }
        #endregion

        private byte[] Fill(int count)
        {
            BaseStream.ReadExactly(_buf, 0, count);
            return _buf;
        }

        #region little-endian scalars

        public ushort ReadUInt16LE() { var b = Fill(2); return (ushort)(b[0] | b[1] << 8); }
        public uint ReadUInt24LE() { var b = Fill(3); return (uint)(b[0] | b[1] << 8 | b[2] << 16); }
        public uint ReadUInt32LE() { var b = Fill(4); return (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24); }
        public int ReadInt32LE() => (int)ReadUInt32LE();
        public ulong ReadUInt64LE() { ulong lo = ReadUInt32LE(); return lo | (ulong)ReadUInt32LE() << 32; }
        public long ReadInt64LE() => (long)ReadUInt64LE();
        #endregion

        #region big-endian scalars

        public uint ReadUInt32BE() { var b = Fill(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
        public int ReadInt32BE() => (int)ReadUInt32BE();
        public ulong ReadUInt64BE() { ulong hi = ReadUInt32BE(); return hi << 32 | ReadUInt32BE(); }
        #endregion

        #region guid

        public Guid ReadGuidLE() => new Guid(ReadBytes(16));
        public Guid ReadReversedGuidLE()
        {
            byte[] b = ReadBytes(16);
            Array.Reverse(b, 0, 16);
            return new Guid(b);
        }
        #endregion

        #region strings and 7bit ints

        public string ReadNullTerminatedAscii()
        {
            var sb = new StringBuilder();
            for (byte c = ReadByte(); c != 0; c = ReadByte()) sb.Append((char)c);
            return sb.ToString();
        }

        // A 7-bit encoded byte length, then that many UTF-8 bytes.
        public string ReadLengthPrefixedStringLE() => Encoding.UTF8.GetString(ReadBytes(Read7BitEncodedInt()));

        public int Read7BitEncodedInt() => (int)Read7BitEncodedLong();

        public long Read7BitEncodedLong()
        {
            ulong v = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return (long)v;
            }
            throw new InvalidDataException("A 7-bit encoded number runs too long.");
        }
        #endregion

        // Skips to the next multiple of alignment. No-op when already aligned.
        public void Pad(int alignment)
        {
            long rem = Position % alignment;
            if (rem != 0) Position += alignment - rem;
        }

        public void Dispose() { if (!_leaveOpen) BaseStream.Dispose(); }
}
