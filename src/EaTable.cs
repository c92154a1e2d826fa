/*
 * Holds one database table in memory and serializes it. Build writes a 32-byte header and its CRC,
 * then a body of field descriptors, the fixed-size records and, when present, the string block,
 * followed by the body's CRC. HasStrings decides whether the string block is written, while its
 * unpadded length goes into the header either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
namespace IxdeTor;

internal sealed class EaTable
{
	public string Short;

	public int Flags;

	public int RecSize;

	public int RecBits;

	public byte[] HdrRest = new byte[12];

	public ushort Valid;

	public List<EaField> Fields = new List<EaField>();

	public List<byte[]> Records = new List<byte[]>();

	public byte[] Strings = Array.Empty<byte>();

	public bool HasStrings
	{
		get
		{
			// Flag bits 0x60 force a string block even when Strings is empty.
			if ((Flags & 0x60) == 0)
			{
				return Strings.Length != 0;
			}
			return true;
		}
	}

	public byte[] Build()
	{
		List<byte> list = new List<byte>(32);
		list.AddRange(BitConverter.GetBytes(Flags));
		list.AddRange(BitConverter.GetBytes(RecSize));
		list.AddRange(BitConverter.GetBytes(RecBits));
		list.AddRange(BitConverter.GetBytes(Strings.Length));
		// The checked cast throws an OverflowException when there are more than 65535 records.
		list.AddRange(BitConverter.GetBytes(checked((ushort)Records.Count)));
		list.AddRange(BitConverter.GetBytes(Valid));
		list.AddRange(HdrRest);
		byte[] array = list.ToArray();
		// Each field descriptor takes 16 bytes, so Short must encode to exactly four Latin-1
		// bytes; the string block is padded to a multiple of 8, e.g. 13 bytes give 13 + 3 = 16,
		// and the new array leaves the padding zero.
		int num = Fields.Count * 16 + Records.Count * RecSize;
		if (HasStrings)
		{
			num += Strings.Length + ((-Strings.Length) & 7);
		}
		byte[] array2 = new byte[num];
		int p = 0;
		foreach (EaField field in Fields)
		{
			Put(array2, ref p, BitConverter.GetBytes(field.Type));
			Put(array2, ref p, BitConverter.GetBytes(field.Bit));
			Put(array2, ref p, EaDb.Latin1.GetBytes(field.Short));
			Put(array2, ref p, BitConverter.GetBytes(field.Bits));
		}
		foreach (byte[] record in Records)
		{
			Put(array2, ref p, record);
		}
		if (HasStrings)
		{
			Put(array2, ref p, Strings);
		}
		byte[] array3 = new byte[array.Length + 4 + array2.Length + 4];
		Buffer.BlockCopy(array, 0, array3, 0, array.Length);
		Buffer.BlockCopy(BitConverter.GetBytes(EaCrc.Crc(array)), 0, array3, array.Length, 4);
		Buffer.BlockCopy(array2, 0, array3, array.Length + 4, array2.Length);
		Buffer.BlockCopy(BitConverter.GetBytes(EaCrc.Crc(array2)), 0, array3, array.Length + 4 + array2.Length, 4);
		return array3;
	}

	private static void Put(byte[] dst, ref int p, byte[] src)
	{
		Buffer.BlockCopy(src, 0, dst, p, src.Length);
		p += src.Length;
	}
}
