/*
 * Holds Type, Bit, Bits and Short for one table field, which EaTable.Build writes in the order
 * Type, Bit, Short, Bits.
 */
using System;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
namespace IxdeTor;

internal sealed class EaField
{
	public int Type;

	public int Bit;

	public int Bits;

	public string Short;
}
