/*
 * Models a tree of nodes, each either an object holding ordered name/value entries or a list
 * holding unnamed items, and converts it to and from a tagged byte stream. Reading strips an
 * optional 556-byte header found by a big-endian magic, then ReadValue recurses through tag byte,
 * optional NUL-terminated name and payload, ending each container at a zero tag. Writing recurses
 * through WriteValue, which serializes each container's children into a scratch stream first so
 * their byte count can precede them. Key lookups scan linearly with ordinal ignore-case
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeTor;

/// <summary>
/// DbObject data model with its reader and writer for the typed name/value record format.
///
/// DbType byte: low 5 bits = type, high bit = "unnamed" marker.
/// Scalar values are little-endian; the embedded .db header magic is big-endian.
/// </summary>
file enum DbType
    {
        /// <summary>
        /// Tag value 0 ends a container's children; ReadValue returns null for it before reading
        /// any name.
        /// </summary>
        Null = 0,
        List = 1,
        Object = 2,
        Boolean = 6,
        String = 7,
        Int = 8,
        Long = 9,
        Float = 11,
        Double = 12,
        Guid = 15,
        Sha1 = 16,
        ByteArray = 19         // 7-bit length prefix, RAW bytes (NOT string-encoded)
    }

/// Ordered name/value record list. A list node has unnamed children (Key == null).
internal sealed class DbObject
    {
        /// <summary>
        /// Exactly one of _elements and _list is non-null, fixed by the constructor; entries keep
        /// insertion order and may repeat a key.
        /// </summary>
        private readonly List<KeyValuePair<string, object?>>? _elements; 
        private readonly List<object?>? _list;
 
        public bool IsList => _list != null;
        public bool IsObject => _elements != null;
 
        public DbObject(bool isObject = true)
        {
            if (isObject) _elements = new List<KeyValuePair<string, object?>>();
            else _list = new List<object?>();
        }

        public static DbObject CreateObject() => new DbObject(true);
        public static DbObject CreateList()   => new DbObject(false);
 
        /// <summary>
        /// Properties yields null on a list node and Items yields null on an object node, so
        /// callers test IsList or IsObject first.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object?>> Properties => _elements!;
        public List<object?> Items => _list!;
 
        public int Count => IsList ? _list!.Count : _elements!.Count;
 
        public bool ContainsKey(string key)
        {
            if (_elements == null) return false;
            for (int i = 0; i < _elements.Count; i++)
                if (string.Equals(_elements[i].Key, key, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Only the first case-insensitive match counts: a null value, or one that is not T and
        /// that Convert.ChangeType cannot convert, gives defaultValue without looking at later
        /// duplicates. A stored int 5 read as long becomes 5L; a stored "abc" read as int fails
        /// inside ChangeType and yields defaultValue.
        /// </summary>
        public T? GetValue<T>(string key, T? defaultValue = default)
        {
            if (_elements != null)
                for (int i = 0; i < _elements.Count; i++)
                {
                    var kv = _elements[i];
                    if (!string.Equals(kv.Key, key, System.StringComparison.OrdinalIgnoreCase)) continue;
                    var obj = kv.Value;
                    if (obj == null) break;
                    if (obj is T typed) return typed;
                    try { return (T?)System.Convert.ChangeType(obj, typeof(T)); }
                    catch { break; }
                }
            return defaultValue;
        }

        /// <summary>
        /// Appends without checking for an existing key, so duplicates can arise; GetValue,
        /// SetValue and Remove act on the first one.
        /// </summary>
        public void AddValue(string key, object? value)
            => _elements!.Add(new KeyValuePair<string, object?>(key, value));

        /// <summary>
        /// Replaces the first match in place, keeping its position but taking the new key spelling,
        /// and appends when there is none.
        /// </summary>
        public void SetValue(string key, object? value)
        {
            for (int i = 0; i < _elements!.Count; i++)
                if (string.Equals(_elements[i].Key, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    _elements[i] = new KeyValuePair<string, object?>(key, value);
                    return;
                }
            _elements.Add(new KeyValuePair<string, object?>(key, value));
        }
 
        /// <summary>
        /// Removes only the first match; a list node returns false.
        /// </summary>
        public bool Remove(string key)
        {
            if (_elements == null) return false;
            for (int i = 0; i < _elements.Count; i++)
                if (string.Equals(_elements[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    _elements.RemoveAt(i);
                    return true;
                }
            return false;
        }

        public void Add(object? item) => _list!.Add(item);

        #region Read

        /// Reads a .db / profile.json file. Path variant that also surfaces the header bytes.
        public static DbObject? ReadFromFile(string path, out byte[]? headerBytes)
            => ReadFromBytes(File.ReadAllBytes(path), out headerBytes);
 
        /// Bytes variant: detects the embedded-header magic (0x00D1CE00/01/03) and strips
        /// the 556-byte header before decoding.
        public static DbObject? ReadFromBytes(byte[] data, out byte[]? headerBytes)
        {
            headerBytes = null;
            int offset = 0;
            // The header is only looked for when the data is at least 556 bytes long; shorter
            // input is decoded from offset 0.
            if (data.Length >= 556)
            {
                // Read big-endian, so bytes 00 D1 CE 01 give 0x00D1CE01.
                uint magic = FrostbiteHashes.ReadU32BE(data, 0);
                if (magic is 0x00D1CE00u or 0x00D1CE01u or 0x00D1CE03u)
                {
                    headerBytes = new byte[556];
                    Buffer.BlockCopy(data, 0, headerBytes, 0, 556);
                    offset = 556;
                }
            }
            using var ms = new MemoryStream(data, offset, data.Length - offset, false);
            using var r = new BigEndianReader(ms);
            // The root is read with named false, so no name follows its tag; a zero tag or a
            // non-container root returns null.
            return ReadValue(r, out _, named: false) as DbObject;
        }
 
        /// Decodes a DbType-tagged object node starting at data[offset]. The root is
        /// read as named when bit7=0 and as unnamed when bit7=1.
        public static DbObject? ReadUnnamedOrNamedFromSlice(byte[] data, int offset, int count)
        {
            using var ms = new MemoryStream(data, offset, count, false);
            using var r = new BigEndianReader(ms);
            // Bit 7 of the first byte decides: tag 0x02 has a name after it, 0x82 does not.
            bool named = (data[offset] & 0x80) == 0;
            return ReadValue(r, out _, named) as DbObject;
        }
 
        /// <summary>
        /// Returns the decoded value, or null for a zero tag, which is how container loops find
        /// their end. named only permits reading a name; a tag with bit 7 set still has none, and
        /// fieldName is then empty.
        /// </summary>
        private static object? ReadValue(BigEndianReader r, out string? fieldName, bool named = false)
        {
            byte tag = r.ReadByte();
            // Only the low 5 bits select the type; bits 5 and 6 are ignored.
            var type = (DbType)(byte)(tag & 0x1F);
            if (type == DbType.Null) { fieldName = null; return null; }
 
            fieldName = named && (tag & 0x80) == 0 ? r.ReadNullTerminatedAscii() : "";
 
            switch (type)
            {
                case DbType.List:
                    {
                        // The byte count is read and discarded; the loop relies on the zero tag
                        // instead, so the count is never checked.
                        r.Read7BitEncodedInt(); // byte count; children stream until a null tag
                        var list = DbObject.CreateList();
                        object? child;
                        string? childName;
                        while ((child = ReadValue(r, out childName)) != null) list.Add(child);
                        return list;
                    }
                case DbType.Object:
                    {
                        r.Read7BitEncodedInt();
                        var obj = DbObject.CreateObject();
                        object? child;
                        string? childName;
                        while ((child = ReadValue(r, out childName, named: true)) != null)
                            obj.AddValue(childName!, child);
                        return obj;
                    }
                // Only the byte value 1 reads as true.
                case DbType.Boolean: return r.ReadByte() == 1;
                case DbType.String:
                    {
                        int len = r.Read7BitEncodedInt();     // count INCLUDES the trailing NUL
                        var b = r.ReadBytes(len);
                        // For bytes 68 69 00 with len 3, n is 2 and the result is "hi"; a last
                        // byte other than 0 is kept, and len 0 gives an empty string.
                        int n = len > 0 && b[len - 1] == 0 ? len - 1 : len;
                        return Encoding.ASCII.GetString(b, 0, n);
                    }
                case DbType.Int: return r.ReadInt32LE();
                case DbType.Long: return r.ReadInt64LE();
                case DbType.Float: return BitConverter.ToSingle(r.ReadBytes(4), 0);
                case DbType.Double: return BitConverter.ToDouble(r.ReadBytes(8), 0);
                case DbType.Guid: return r.ReadGuidLE();
                // No length prefix; exactly 20 bytes are taken.
                case DbType.Sha1: return new Sha1Value(r.ReadBytes(20));
                case DbType.ByteArray:
                    {
                        int len = r.Read7BitEncodedInt();
                        return r.ReadBytes(len);
                    }
                default: throw new InvalidDataException("Onbekend DbType: " + type);
            }
        }

        #endregion


        #region Write
        
        /// <summary>Writes the db back out. When headerBytes is provided, a 556-byte
        /// header (magic 0x00D1CE01 followed by zero bytes) is written first.</summary>
        public byte[] WriteToBytes(byte[]? headerBytes = null)
        {
            using var ms = new MemoryStream();
            using var w = new BigEndianWriter(ms);
            // Only whether headerBytes is non-empty matters; its contents are not copied, and 4
            // magic bytes plus 552 zeros give the 556 bytes ReadFromBytes strips.
            if (headerBytes is { Length: > 0 })
            {
                w.WriteUInt32BE(0x00D1CE01u);
                w.WriteBytes(new byte[556 - 4]);
            }
            // The root gets a null name, so its tag carries bit 7 and no name, matching the
            // unnamed root ReadFromBytes expects.
            WriteValue(w, null, this);
            return ms.ToArray();
        }
 
        /// <summary>Writes a single named element to the stream, leaving the stream open.</summary>
        public static void WriteNamedElement(Stream stream, string name, object? value)
		{
			using BigEndianWriter w = new BigEndianWriter(stream, leaveOpen: true);
			// leaveOpen keeps the caller's stream usable after the writer is disposed; no zero tag
			// follows the element.
			WriteValue(w, name, value);
		}
 
        private static void WriteValue(BigEndianWriter w, string? name, object? value)
        {
            // A null name sets bit 7 and suppresses the name bytes; every branch below ORs this
            // flag into its type tag.
            byte flag = name == null ? (byte)0x80 : (byte)0;
 
            if (value is DbObject dbObj)
            {
                if (dbObj.IsList)
                {
                    w.WriteByte((byte)((byte)DbType.List | flag));
                    if (name != null) w.WriteNullTerminatedAscii(name);
                    // Children go to a scratch stream because their byte count, including the
                    // closing zero tag, is written before them. A list holding only the int 5
                    // gives inner bytes 88 05 00 00 00 00, so the prefix is 06.
                    byte[] inner;
                    using (var ms = new MemoryStream())
                    using (var sub = new BigEndianWriter(ms))
                    {
                        // List items are written unnamed, matching the reader, which reads no
                        // names for list children.
                        foreach (var item in dbObj.Items) WriteValue(sub, null, item);
                        sub.WriteByte(0x00);
                        inner = ms.ToArray();
                    }
                    w.Write7BitEncodedInt(inner.Length);
                    w.WriteBytes(inner);
                }
                else
                {
                    w.WriteByte((byte)((byte)DbType.Object | flag));
                    if (name != null) w.WriteNullTerminatedAscii(name);
                    // child bytes are always named, regardless of list-ness of the parent
                    byte[] inner;
                    using (var ms = new MemoryStream())
                    using (var sub = new BigEndianWriter(ms))
                    {
                        foreach (var kv in dbObj.Properties) WriteValue(sub, kv.Key, kv.Value);
                        sub.WriteByte(0x00);
                        inner = ms.ToArray();
                    }
                    w.Write7BitEncodedInt(inner.Length);
                    w.WriteBytes(inner);
                }
                return;
            }
 
            if (value is bool b)
            {
                w.WriteByte((byte)((byte)DbType.Boolean | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteByte((byte)(b ? 1 : 0));
                return;
            }
            if (value is string s)
            {
                w.WriteByte((byte)((byte)DbType.String | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                // Appending the NUL makes the prefix count it: "hi" gives prefix 3 and bytes 68 69
                // 00. Non-ASCII characters are encoded as '?' by Encoding.ASCII.
                var sb = Encoding.ASCII.GetBytes(s + '\0');
                w.Write7BitEncodedInt(sb.Length);
                w.WriteBytes(sb);
                return;
            }
            if (value is int i)
            {
                w.WriteByte((byte)((byte)DbType.Int | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteInt32LE(i);
                return;
            }
            // A uint shares the Int tag, so it reads back as a signed int; 0xFFFFFFFF comes back
            // as -1, and a ulong likewise returns as long.
            if (value is uint ui)
            {
                w.WriteByte((byte)((byte)DbType.Int | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteUInt32LE(ui);
                return;
            }
            if (value is long l)
            {
                w.WriteByte((byte)((byte)DbType.Long | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteInt64LE(l);
                return;
            }
            if (value is ulong ul)
            {
                w.WriteByte((byte)((byte)DbType.Long | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteUInt64LE(ul);
                return;
            }
            if (value is float f)
            {
                w.WriteByte((byte)((byte)DbType.Float | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteBytes(BitConverter.GetBytes(f));
                return;
            }
            if (value is double d)
            {
                w.WriteByte((byte)((byte)DbType.Double | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteBytes(BitConverter.GetBytes(d));
                return;
            }
            if (value is Guid g)
            {
                w.WriteByte((byte)((byte)DbType.Guid | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                w.WriteGuidLE(g);
                return;
            }
            if (value is Sha1Value s1)
            {
                w.WriteByte((byte)((byte)DbType.Sha1 | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                // Bytes must hold exactly 20 bytes to read back in step, since no length is
                // written and the reader always takes 20.
                w.WriteBytes(s1.Bytes);
                return;
            }
            if (value is byte[] bytes)
            {
                w.WriteByte((byte)((byte)DbType.ByteArray | flag));
                if (name != null) w.WriteNullTerminatedAscii(name);
                // Unlike strings, the prefix counts only the raw bytes and no terminator is added.
                w.Write7BitEncodedInt(bytes.Length);
                w.WriteBytes(bytes);
                return;
            }
 
            // Null values, including null list items and property values, and any unlisted type
            // such as short or decimal end here with an exception.
            throw new InvalidOperationException("Niet-ondersteund DbObject veld: " + value?.GetType().ToString());
        }
        #endregion
    }
 
    /// <summary>Wraps raw SHA1 bytes (DbType.Sha1) so the writer can dispatch them.</summary>
    internal sealed class Sha1Value
    {
        public readonly byte[] Bytes;
        public Sha1Value(byte[] bytes) { Bytes = bytes; }
    }
