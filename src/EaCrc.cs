/*
 * Computes a CRC-32 most significant bit first with polynomial 0x04C11DB7 through a lookup table
 * built once, starting from all ones with no final XOR; EaTable.Build uses it to checksum each
 * header and body.
 */
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
namespace IxdeTor;

internal static class EaCrc
{

	private static readonly uint[] Table = MakeTable();

	private static uint[] MakeTable()
	{
		uint[] array = new uint[256];
		for (uint num = 0u; num < 256; num++)
		{
			uint num2 = num << 24;
			for (int i = 0; i < 8; i++)
			{
				num2 = (((num2 & 0x80000000u) != 0) ? ((num2 << 1) ^ 0x4C11DB7u) : (num2 << 1));
			}
			array[num] = num2;
		}
		return array;
	}

	public static uint Crc(byte[] data, int offset, int count, uint c = uint.MaxValue)
	{
		for (int i = offset; i < offset + count; i++)
		{
			// Passing a previous result as c continues the checksum over more data.
			c = (c << 8) ^ Table[(c >> 24) ^ data[i]];
		}
		return c;
	}

	public static uint Crc(byte[] data)
	{
		return Crc(data, 0, data.Length, uint.MaxValue);
	}
}
