using System;

namespace IxdeTor;

/// <summary>
/// Decodes null-terminated strings from a Huffman-coded bit stream. The tree is stored
/// as pairs of child entries; a negative entry is a leaf holding (-1 - symbol).
/// Bits are read least-significant first from 32-bit words.
/// </summary>
internal sealed class FrostbiteHuffmanDecoder
{
    private const int LookupBits = 11;

    private readonly int[] _table;
    private readonly uint[] _data;
    private readonly int[] _lookup;
    private char[] _chars = new char[256];

    public FrostbiteHuffmanDecoder(int[] table, uint[] data)
    {
        _table = table;
        _data = data;
        _lookup = BuildLookup(table);
    }

    // Each entry packs: bits 0..4 = bits consumed, bit 5 = "inner node, keep walking",
    // bits 6.. = symbol (leaf) or node index (inner node).
    private static int[] BuildLookup(int[] table)
    {
        int[] lookup = new int[1 << LookupBits];
        // The root is the last pair in the table.
        int root = table.Length / 2 - 1;
        for (int pattern = 0; pattern < lookup.Length; pattern++)
        {
            int node = root;
            int bits = 0;
            while (node >= 0 && bits < LookupBits)
            {
                node = table[node * 2 + ((pattern >> bits) & 1)];
                bits++;
            }
            // A leaf packs its symbol and the bits used. If 11 bits did not reach a leaf, the node
            // index is stored with bit 5 set, and ReadString walks on one bit at a time.
            lookup[pattern] = node < 0
                ? ((-1 - node) << 6) | bits
                : (node << 6) | 32 | bits;
        }
        return lookup;
    }

    public string ReadString(int bitIndex)
    {
        int length = 0;
        long bit = bitIndex;
        while (true)
        {
            int word = (int)(bit >> 5);
            // The next word is joined so a code crossing a 32-bit boundary still fills the window.
            // Past the last word, zero bits are used.
            ulong next = word + 1 < _data.Length ? _data[word + 1] : 0u;
            uint window = (uint)((_data[word] | (next << 32)) >> (int)(bit & 31));
            int entry = _lookup[window & ((1 << LookupBits) - 1)];
            bit += entry & 31;

            int symbol;
            if ((entry & 32) == 0)
            {
                symbol = entry >> 6;
            }
            else
            {
                int node = entry >> 6;
                do
                {
                    word = (int)(bit >> 5);
                    node = _table[node * 2 + (int)((_data[word] >> (int)(bit & 31)) & 1u)];
                    bit++;
                } while (node >= 0);
                symbol = -1 - node;
            }

            // Symbol 0 ends the string and is not stored.
            if (symbol == 0) break;

            // The buffer is an instance field that grows by doubling and is reused, so calls on
            // one decoder must not overlap.
            if (length == _chars.Length) Array.Resize(ref _chars, length * 2);
            _chars[length++] = (char)symbol;
        }
        return new string(_chars, 0, length);
    }
}
