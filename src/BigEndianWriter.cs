using System;
using System.IO;
using System.Text;

namespace IxdeTor;

/// <summary>
/// Binary writer with big- and little-endian scalars, null-terminated strings,
/// 7-bit encoded ints and padding, sharing one scratch buffer.
/// </summary>
internal sealed class BigEndianWriter : IDisposable
{
        public readonly Stream BaseStream;
        private readonly bool _leaveOpen;
        /// <summary>
        /// The shared scratch buffer means one writer must not be used from several threads at
        /// once.
        /// </summary>
        private readonly byte[] _buf = new byte[16];   // one reusable primitive scratch

        public BigEndianWriter(Stream stream, bool leaveOpen = false)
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

        public void WriteByte(byte v) => BaseStream.WriteByte(v);
        public void WriteBytes(byte[] b) => BaseStream.Write(b, 0, b.Length);
        public void WriteBytes(byte[] b, int o, int c) => BaseStream.Write(b, o, c);
        public void WriteEmpty(int count) { for (int i = 0; i < count; i++) BaseStream.WriteByte(0); }
        #endregion

        #region little-endian scalars
        // Used for the scalar values inside db payloads, which are little-endian.

        public void WriteUInt16LE(ushort v)
        {
            _buf[0] = (byte)v; _buf[1] = (byte)(v >> 8);
            BaseStream.Write(_buf, 0, 2);
        }
        public void WriteInt16LE(short v) => WriteUInt16LE((ushort)v);
        public void WriteUInt32LE(uint v)
        {
            _buf[0] = (byte)v; _buf[1] = (byte)(v >> 8); _buf[2] = (byte)(v >> 16); _buf[3] = (byte)(v >> 24);
            BaseStream.Write(_buf, 0, 4);
        }
        public void WriteInt32LE(int v) => WriteUInt32LE((uint)v);
        /// <summary>
        /// The low word is written first. The big-endian variant below writes the high word first.
        /// </summary>
        public void WriteUInt64LE(ulong v) { WriteUInt32LE((uint)v); WriteUInt32LE((uint)(v >> 32)); }
        public void WriteInt64LE(long v) => WriteUInt64LE((ulong)v);
        #endregion

        #region big-endian scalars

        public void WriteUInt16BE(ushort v)
        {
            _buf[0] = (byte)(v >> 8); _buf[1] = (byte)v;
            BaseStream.Write(_buf, 0, 2);
        }
        public void WriteInt16BE(short v) => WriteUInt16BE((ushort)v);
        public void WriteUInt32BE(uint v)
        {
            _buf[0] = (byte)(v >> 24); _buf[1] = (byte)(v >> 16); _buf[2] = (byte)(v >> 8); _buf[3] = (byte)v;
            BaseStream.Write(_buf, 0, 4);
        }
        public void WriteInt32BE(int v) => WriteUInt32BE((uint)v);
        public void WriteUInt64BE(ulong v) { WriteUInt32BE((uint)(v >> 32)); WriteUInt32BE((uint)v); }
        public void WriteInt64BE(long v) => WriteUInt64BE((ulong)v);
        #endregion

        #region guid

        // WriteGuidLE writes the .NET Guid.ToByteArray() layout as is;
        // WriteReversedGuidLE writes the same 16 bytes in reverse order.
        public void WriteGuidLE(Guid g) => WriteBytes(g.ToByteArray());
        public void WriteReversedGuidLE(Guid g)
        {
            byte[] b = g.ToByteArray();
            Array.Reverse(b, 0, 16);
            WriteBytes(b);
        }
        #endregion

        #region strings and 7bit ints

        // Null-terminated ASCII; a null/empty string writes just the terminator byte.
        public void WriteNullTerminatedAscii(string? s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                byte[] b = Encoding.ASCII.GetBytes(s);
                BaseStream.Write(b, 0, b.Length);
            }
            BaseStream.WriteByte(0);
        }

        // .NET BinaryWriter.Write7BitEncodedInt: 7 bits per byte, low 7 first,
        // bit 7 set meaning "more bytes follow".
        public void Write7BitEncodedInt(int value)
        {
            uint v = (uint)value;
            while (v >= 0x80u)
            {
                BaseStream.WriteByte((byte)(v | 0x80u));
                v >>= 7;
            }
            BaseStream.WriteByte((byte)v);
        }
        #endregion

        // Pads with zero bytes up to the next multiple of alignment. No-op when already aligned.
        public void WritePadding(int alignment)
		{
			// This needs a stream that reports Position. For example, Position 5 with alignment 4
			// writes 3 zero bytes.
			long rem = Position % alignment;
			if (rem != 0)
			{
				int pad = (int)(alignment - rem);
				for (int i = 0; i < pad; i++) BaseStream.WriteByte(0);
			}
		}

		/// <summary>
		/// WriteNamedElement relies on leaveOpen, so the caller's stream survives disposal of the
		/// writer.
		/// </summary>
		public void Dispose() { if (!_leaveOpen) BaseStream.Dispose(); }
	}
