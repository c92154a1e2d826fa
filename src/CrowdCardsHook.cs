/*
 * Turns per-stadium manifest lines into edits of two binary crowd asset files. ReadManifest
 * collects stadium ids and modes into a shared dictionary, where a later line overrides an earlier
 * one. BuildChannel adds an IsNoCardsTifo Boolean property to the channel file, and Build rewires
 * the swarm file's fan-card property connections through new comparison and AND/OR nodes. Each
 * build starts from the input bytes, runs the editor's Check, rebuilds, and throws unless
 * re-parsing the result and rebuilding it gives the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>Past de crowd-bestanden aan zodat de fankaarten per stadion uit
    /// staan (nocards) of afhangen van de tifo-vlag bij Spawn_Complete (dynamic).</summary>
    internal static class CrowdCardsHook
    {
        /// <summary>
        /// IsManifest uses this as a case-insensitive path prefix, so only .tsv files under this
        /// folder count as manifests.
        /// </summary>
        public const string Folder = "data/brinemex_crowd/";
        public const string EaFile = "content/common/components/crowd/crowd_default_swarmsys";
        public const string EaChannelFile = "content/common/components/crowd/crowdruntimechannel";
        /// <summary>
        /// Lists the swarm file and the channel file together; IsEaFile matches a name against
        /// exactly these two paths.
        /// </summary>
        public static readonly string[] EaFiles = { EaFile, EaChannelFile };

        /// <summary>
        /// NoCards always hides fan cards for a stadium; Dynamic hides them only when the tifo flag
        /// is set at Spawn_Complete.
        /// </summary>
        public enum Mode { NoCards, Dynamic }

        // hashes
        private static readonly uint FStadiumID = H("StadiumID");
        private const uint FSpawnComplete = 646170966u;
        private const uint FHideCards = 935370293u;
        public const uint FIsNoCardsTifo = 520899841u;
        private static readonly uint FUseHomeFanCards = H("UseHomeFanCards");
        private static readonly uint FUseAwayFanCards = H("UseAwayFanCards");
        private static readonly uint FUseCustomHomeFanCards = H("UseCustomHomeFanCards");
        private static readonly uint FUseCustomCrests = H("UseCustomCrests");
        private static readonly uint FA = H("A");
        private static readonly uint FEq = H("A=B");
        private static readonly uint FNeq = H("A!=B");
        private static readonly uint FIn1 = H("In1");
        private static readonly uint FIn2 = H("In2");
        private static readonly uint FOut = H("Out");
        private static readonly uint FIn = H("In");
        private static readonly uint FBool = H("Bool");
        private static readonly uint FOnTrue = H("OnTrue");
        private static readonly uint FOnFalse = H("OnFalse");
        private static readonly uint FSetTrue = H("SetTrue");
        private static readonly uint FSetFalse = H("SetFalse");
        private static readonly uint FValue = H("Value");

        private const int ChannelSlotIndex = 3;
        /// <summary>
        /// HashChannelProperties is the array hash BuildChannel uses to find the Properties array;
        /// HashOutputProperties is the hash given to the one-element boxed array that Build creates
        /// for the dynamic branch.
        /// </summary>
        private const uint HashChannelProperties = 3669072019u;
        private const uint HashOutputProperties = 3048120706u;
        private const string ChanPartitionHex = "8348f40823183d4e84484449235cd388";
        private const string ChanPrimaryHex = "755fc9a9ed177f48925f3227bce9f41c";

        // type-GUIDs en signaturen
        private const string GuidCompareInt = "f7e6a7eae688681d9fbbd6dfb47fc103";
        private const string GuidCompareBool = "c62c5cac9ea931efbc8282d273eac9e3";
        private const string GuidBoolEntity = "ec476f0fd88bd773ba3b3c2b5bca8834";
        private const string GuidOrOp = "08c1fadff6435ae77201048d93fc1803";
        private const string GuidAndEntity = "cd5261e15bc3c7b7433aade5e59ffbeb";
        private const uint SigAndEntity = 3832080202u;
        private const string GuidOrEntity = "56722e27012c4e0d582cd1e0895c4403";
        private const uint SigOrEntity = 555849008u;
        // SchematicChannelConnectionEntityData
        private const string GuidSchematicChannel = "961b1c8cb311542b71e6a7733c0f3f7a";
        private const uint SigSchematicChannel = 1111103156u;

        /// <summary>
        /// Case-insensitive exact comparison; null or any other path returns false.
        /// </summary>
        public static bool IsEaFile(string name)
        {
            return string.Equals(name, EaFile, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, EaChannelFile, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null returns false instead of throwing; the name must both start with Folder and end
        /// with .tsv, ignoring case.
        /// </summary>
        public static bool IsManifest(string legacyName)
        {
            return legacyName != null
                && legacyName.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)
                && legacyName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>id-lijst uit een manifest-tekst; bij dubbele ids wint de
        /// laatst gelezen regel.</summary>
        public static void ReadManifest(string legacyName, string text, string source, Dictionary<int, Entry> into)
        {
            // CR characters are removed first, so CRLF and LF files both split cleanly on '\n'.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                // A byte-order mark is trimmed before whitespace, so the first line of a
                // BOM-prefixed file still parses; blank lines and lines starting with '#' are
                // skipped.
                string line = raw.Trim('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A null separator splits on any whitespace run, so tabs or spaces both work;
                // columns after the second are ignored.
                string[] p = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) throw new FormatException(legacyName + ": onbekende regel '" + line + "' (verwacht: nocards|dynamic <stadiumid>)");
                Mode mode;
                if (string.Equals(p[0], "nocards", StringComparison.OrdinalIgnoreCase)) mode = Mode.NoCards;
                else if (string.Equals(p[0], "dynamic", StringComparison.OrdinalIgnoreCase)) mode = Mode.Dynamic;
                else throw new FormatException(legacyName + ": onbekende regel '" + line + "' (verwacht: nocards|dynamic <stadiumid>)");
                // int.Parse throws on a non-numeric or out-of-range id, so one bad line aborts the
                // whole manifest.
                int id = int.Parse(p[1]);
                // The indexer overwrites, so for a duplicate id the last line read wins, also
                // across manifests that fill the same dictionary, and Source then names that later
                // manifest.
                into[id] = new Entry(mode, source);
            }
        }

        /// <summary>
        /// Pairs the chosen mode with the manifest name it came from.
        /// </summary>
        public readonly struct Entry
        {
            public readonly Mode Mode;
            // manifestnaam
            public readonly string Source;
            public Entry(Mode mode, string source) { Mode = mode; Source = source; }
        }

        /// <summary>
        /// Removes duplicates and sorts, e.g. {7, 3, 7} gives "3, 7".
        /// </summary>
        public static string Describe(IEnumerable<int> stadiums)
        {
            return string.Join(", ", stadiums.Distinct().OrderBy(x => x));
        }

        /// <summary>Beschrijving van de selectie voor het bericht.</summary>
        public static string Describe(Dictionary<int, Entry> entries)
        {
            // Splits the ids by mode, each group sorted; for nocards {3, 7} and dynamic {12} the
            // result is "uit: 3, 7; per tifo: 12", and an empty dictionary gives an empty string.
            List<int> nocards = entries.Where(kv => kv.Value.Mode == Mode.NoCards).Select(kv => kv.Key).OrderBy(x => x).ToList();
            List<int> dyn = entries.Where(kv => kv.Value.Mode == Mode.Dynamic).Select(kv => kv.Key).OrderBy(x => x).ToList();
            List<string> parts = new List<string>();
            if (nocards.Count > 0) parts.Add("uit: " + string.Join(", ", nocards));
            if (dyn.Count > 0) parts.Add("per tifo: " + string.Join(", ", dyn));
            return string.Join("; ", parts);
        }

        // ------------------------------------------------------------------ EA

        private static uint H(string name)
        {
            // A djb2-style hash: start at 5381, then for each UTF-8 byte multiply by 33 and XOR
            // the byte, with uint overflow wrapping.
            uint h = 5381;
            foreach (byte b in Encoding.UTF8.GetBytes(name)) h = h * 33 ^ b;
            return h;
        }

        /// <summary>
        /// Gives lowercase hex without dashes, the same form as the GUID constants, so plain string
        /// equality can compare type GUIDs; FromHex reverses it and expects an even-length string.
        /// </summary>
        private static string HexOf(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        private static byte[] FromHex(string hex) { var b = new byte[hex.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16); return b; }
        /// <summary>
        /// These read and write fixed-width integers at a byte offset using BitConverter, in the
        /// machine's byte order.
        /// </summary>
        private static uint U32(byte[] p, int o) { return BitConverter.ToUInt32(p, o); }
        private static ulong U64(byte[] p, int o) { return BitConverter.ToUInt64(p, o); }
        private static void W16(byte[] p, int o, ushort v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 2); }
        private static void W32(byte[] p, int o, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 4); }
        private static void WI32(byte[] p, int o, int v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 4); }
        private static void W64(byte[] p, int o, ulong v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 8); }

        /// <summary>
        /// Linear search over the type table; -1 means the GUID is absent, and callers decide
        /// whether that is fatal.
        /// </summary>
        private static int FindTypeIndex(RiffEbx x, string guidHex)
        {
            for (int i = 0; i < x.Types.Count; i++)
                if (HexOf(x.Types[i]) == guidHex) return i;
            return -1;
        }

        /// <summary>Donor: de (reeds aanwezige) instantie van een type in
        /// crowd_default_swarmsys om opmaak en typespecifieke velden te kopiëren.</summary>
        private static int FindDonor(RiffEbx x, int tix, string label)
        {
            // An instance's first two bytes hold its type index, so this returns the first
            // instance of that type; template later copies its layout.
            foreach (int o in x.InstanceOffsets)
                if (BitConverter.ToUInt16(x.Payload, o) == tix) return o;
            throw new InvalidOperationException("crowd_default_swarmsys mist donor-instance voor " + label);
        }

        /// <summary>Schuift type-verwijzingen vanaf index from één plaats op.</summary>
        private static void ShiftTypeInfo(RiffEbx x, int from)
        {
            // Only 64-bit words whose low two bits equal 2 hold a type index, in the upper bits;
            // those at or above from move up by one. Example: w = (5<<2)|2 = 22 with from = 5
            // becomes (6<<2)|2 = 26.
            foreach (int o in x.TypeInfoOffsets)
            {
                ulong w = U64(x.Payload, o);
                if ((w & 3) == 2 && (w >> 2) >= (ulong)from)
                    W64(x.Payload, o, (((w >> 2) + 1) << 2) | 2);
            }
        }

        /// <summary>crowdruntimechannel met een extra Boolean-eigenschap
        /// IsNoCardsTifo als vierde Properties-element; een reeds gebouwd
        /// bestand komt ongewijzigd terug.</summary>
        public static byte[] BuildChannel(byte[] channelRaw)
        {
            // Reads the channel file and finds the Properties array by its hash; fewer than three
            // elements is an error.
            var x = new RiffEbx(channelRaw);
            var ed = new EbxEditor(x);
            EbxArray props = ed.Arrays.FirstOrDefault(a => a.Hash == HashChannelProperties);
            if (props == null || props.Count < 3)
                throw new InvalidOperationException("crowdruntimechannel mist Properties-array (minstens 3 velden)");
            // Elements are 12 bytes with the property hash at +8; if any already holds
            // IsNoCardsTifo the input array itself is returned, so running this twice is harmless.
            for (int i = 0; i < props.Count; i++)
                if (U32(x.Payload, props.Offset + 12 * i + 8) == FIsNoCardsTifo) return channelRaw; // al gebouwd
            // The add path requires exactly three properties, with element 2 carrying the value
            // that the existing comment calls Boolean.
            if (props.Count != 3)
                throw new InvalidOperationException(string.Format("crowdruntimechannel heeft {0} Properties (verwacht {1})", props.Count, 3));
            if (U32(x.Payload, props.Offset + 24) != 278475969u) // Properties[2] Name
                throw new InvalidOperationException("crowdruntimechannel Properties[2] is geen Boolean");

            ed.AppendElement(props, 2, 12, new Dictionary<int, int>()); // Name, Type, Value kopiëren van element 2
            // Offset of the newly appended last element, e.g. with Count now 4 it is Offset + 36,
            // whose three words are then overwritten.
            int slot = props.Offset + 12 * (props.Count - 1);
            W32(x.Payload, slot, 278475969u); // Name = Boolean
            W32(x.Payload, slot + 4, 0u);
            W32(x.Payload, slot + 8, FIsNoCardsTifo);
            ed.Check();
            byte[] result = ed.Done().Build();
            // Round-trip check: parsing and rebuilding the output must reproduce it byte for byte.
            if (!new RiffEbx(result).Build().SequenceEqual(result)) throw new InvalidOperationException("crowdruntimechannel: leest niet terug");
            return result;
        }

        /// <summary>
        /// Overload with nocards ids only; no dynamic branch is built.
        /// </summary>
        public static byte[] Build(byte[] swarmRaw, IEnumerable<int> stadiumIds)
        {
            return Build(swarmRaw, stadiumIds, Array.Empty<int>());
        }

        /// <summary>Bouwt een variant met twee takken:
        /// - nocardsIds: fankaarten altijd uit
        /// - dynamicIds: fankaarten uit zodra bij Spawn_Complete de tifo-vlag
        ///   IsNoCardsTifo aan staat
        /// Niet genoemde stadions blijven zoals in het origineel.
        /// Beide lijsten leeg = null.</summary>
        public static byte[] Build(byte[] swarmRaw, IEnumerable<int> nocardsIds, IEnumerable<int> dynamicIds)
        {
            // Both lists are deduplicated and sorted so node order does not depend on input order;
            // if both are empty the result is null, not the input bytes.
            List<int> noC = nocardsIds.Distinct().OrderBy(s => s).ToList();
            List<int> dyn = dynamicIds.Distinct().OrderBy(s => s).ToList();
            if (noC.Count == 0 && dyn.Count == 0) return null; // niets te bouwen
            var x = new RiffEbx(swarmRaw);

            // The int-compare and template types must already exist; the bool-compare and bool
            // types are needed only when dynamic ids are present.
            int cmp = FindTypeIndex(x, GuidCompareInt);
            if (cmp < 0) throw new InvalidOperationException("crowd_default_swarmsys mist CompareIntEntityData");
            int orTix = FindTypeIndex(x, GuidOrOp);
            if (orTix < 0) throw new InvalidOperationException("crowd_default_swarmsys mist 40-byte template-type");
            int cmpBool = FindTypeIndex(x, GuidCompareBool);
            int boolEnt = FindTypeIndex(x, GuidBoolEntity);
            if (dyn.Count > 0 && (cmpBool < 0 || boolEnt < 0))
                throw new InvalidOperationException("crowd_default_swarmsys mist CompareBoolEntityData of BoolEntityData");

            var inserted = new List<int>();
            // Adds a type only if its GUID is absent. The new index is Signatures.Count; the GUID
            // goes into Types at that position, and type-info references at or above it move up.
            // Instance headers are not renumbered, so any instance already at or above that index
            // makes this throw.
            Func<string, uint, int> registerType = (guidHex, sig) =>
            {
                int existing = FindTypeIndex(x, guidHex);
                if (existing >= 0) return existing;
                int tix = x.Signatures.Count;
                if (x.InstanceOffsets.Any(o => BitConverter.ToUInt16(x.Payload, o) >= tix))
                    throw new InvalidOperationException(string.Format("crowd_default_swarmsys: instance met type >= {0}", tix));
                x.Types.Insert(tix, FromHex(guidHex));
                x.Signatures.Add(sig);
                ShiftTypeInfo(x, tix);
                inserted.Add(tix);
                return tix;
            };
            // The AND type is always registered, because the final rerouting uses AND nodes. The
            // channel-connection type is needed only for the dynamic branch, and the OR type only
            // when two or more dynamic stadiums must be ORed together.
            int andTix = registerType(GuidAndEntity, SigAndEntity);
            // SchematicChannelConnectionEntityData wordt enkel geregistreerd als de
            // dynamische tak gevraagd wordt
            int schTix = dyn.Count > 0 ? registerType(GuidSchematicChannel, SigSchematicChannel) : -1;
            int orEntTix = dyn.Count > 1 ? registerType(GuidOrEntity, SigOrEntity) : -1;

            var ed = new EbxEditor(x);
            // Array and boxed-array type fields at or above each inserted index shift up by one as
            // well; 65535 marks an array without a type and is left alone.
            foreach (int tIns in inserted)
                foreach (var arr in ed.Arrays.Concat(ed.Boxed))
                    if (arr.Type != 65535 && arr.Type >= tIns) arr.Type++;

            // Donors are located once; each template call copies its bytes into a new instance.
            int cmpDonor = FindDonor(x, cmp, "CompareIntEntityData");
            int tplDonor = FindDonor(x, orTix, "OrOperationEntityData");
            int cmpBoolDonor = dyn.Count > 0 ? FindDonor(x, cmpBool, "CompareBoolEntityData") : -1;
            int boolDonor = dyn.Count > 0 ? FindDonor(x, boolEnt, "BoolEntityData") : -1;

            EbxArray props = null; int propsHost = -1;
            // The property-connection array is the first array with at least 10 entries of 32
            // bytes that holds an entry whose source field (+24) and target field (+20) are both
            // UseHomeFanCards and whose pointer at +0 resolves; that target instance becomes
            // propsHost.
            foreach (var arr in ed.Arrays)
            {
                if (arr.Count < 10) continue;
                for (int i = 0; i < arr.Count; i++)
                {
                    int s = arr.Offset + 32 * i;
                    if (s + 32 > x.Payload.Length) break;
                    uint n = U32(x.Payload, s + 20);
                    int host;
                    if (U32(x.Payload, s + 24) == FUseHomeFanCards && n == FUseHomeFanCards
                        && ed.Rel.TryGetValue(s, out host)) { props = arr; propsHost = host; break; }
                }
                if (props != null) break;
            }
            if (props == null || propsHost < 0)
                throw new InvalidOperationException("crowd_default_swarmsys: UseHomeFanCards-verbinding niet gevonden");

            EbxArray objects = null;
            // The objects array is the first other array with at least 10 entries in which every
            // 8-byte element resolves to an instance and one of them is the int-compare donor.
            foreach (var arr in ed.Arrays)
            {
                if (ReferenceEquals(arr, props) || arr.Count < 10) continue;
                bool allLinked = true; bool hasCmpRef = false;
                for (int i = 0; i < arr.Count; i++)
                {
                    int host;
                    if (!ed.Rel.TryGetValue(arr.Offset + 8 * i, out host)) { allLinked = false; break; }
                    if (host == cmpDonor) hasCmpRef = true;
                }
                if (allLinked && hasCmpRef) { objects = arr; break; }
            }
            if (objects == null)
                throw new InvalidOperationException("crowd_default_swarmsys: Objects-array niet gevonden");

            EbxArray events = null; int eventsHost = -1; int spawnSrc = -1;
            if (dyn.Count > 0)
            {
                // The event array holds a 32-byte entry with +16 equal to 2, target event
                // HideCards and source event OnFalse; its target at +8 becomes eventsHost, which
                // later receives the new HideCards event.
                foreach (var arr in ed.Arrays)
                {
                    if (ReferenceEquals(arr, props) || ReferenceEquals(arr, objects) || arr.Count < 10) continue;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        int s = arr.Offset + 32 * i;
                        if (s + 32 > x.Payload.Length) break;
                        uint st = U32(x.Payload, s + 16);
                        uint emH = U32(x.Payload, s + 20);
                        uint sgnH = U32(x.Payload, s + 24);
                        int host;
                        if (st == 2 && emH == FHideCards && sgnH == FOnFalse
                            && ed.Rel.TryGetValue(s + 8, out host)) { events = arr; eventsHost = host; break; }
                    }
                    if (events != null) break;
                }
                if (events == null || eventsHost < 0)
                    throw new InvalidOperationException("crowd_default_swarmsys: EventConnections / HideCards niet gevonden");
                // The Spawn_Complete source is the instance behind the first event entry whose
                // source event at +24 is Spawn_Complete; the new chain listens to it.
                for (int i = 0; i < events.Count; i++)
                {
                    int s = events.Offset + 32 * i;
                    if (U32(x.Payload, s + 16) != 2) continue;
                    if (U32(x.Payload, s + 24) != FSpawnComplete) continue;
                    int host;
                    if (ed.Rel.TryGetValue(s, out host)) { spawnSrc = host; break; }
                }
                if (spawnSrc < 0)
                    throw new InvalidOperationException("crowd_default_swarmsys: Spawn_Complete-bron niet gevonden");
            }

            // Collects the ids stored at +24 of all instances; newUid counts up from the seed,
            // skips taken values and marks each value it returns as used, so new instances never
            // repeat an id.
            var usedUids = new HashSet<uint>(x.InstanceOffsets.Select(o => U32(x.Payload, o + 24)));
            uint nextUid = 1263280385u; // 0x4B4B4D01
            Func<uint> newUid = () =>
            {
                while (usedUids.Contains(nextUid)) nextUid++;
                usedUids.Add(nextUid);
                return nextUid++;
            };

            // hulpfunctie: veld van import naar interne verwijzing omzetten
            Action<int, int> redirect = (field, target) =>
            {
                x.ImportOffsets.Remove(field);
                Buffer.BlockCopy(new byte[8], 0, x.Payload, field, 8);
                ed.Set(field, target);
            };
            // hulpfunctie: nieuwe instantie uit donor
            Func<int, int, int, int> template = (donor, size, copyBytes) =>
            {
                if (copyBytes < 0) copyBytes = size;
                int off = x.ArrayOffset;
                ed.Insert(off, EbxEditor.Pad16(size));
                ed.CopyFields(donor, copyBytes, off, null);
                EbxEditor.SetExportedFlag(x.Payload, off, false);
                W32(x.Payload, off + 20, 0xA000u);
                W32(x.Payload, off + 24, newUid());
                x.InstanceOffsets.Add(off);
                ed.AppendElement(objects, 0, 8, new Dictionary<int, int>());
                redirect(objects.Offset + 8 * (objects.Count - 1), off);
                return off;
            };
            // Appends a property connection with the same layout the searches read: source at +0,
            // target at +8, 2 at +16, target field at +20, source field at +24, zero at +28.
            Action<int, int, uint, uint> link = (src, tgt, sf, tf) =>
            {
                ed.AppendElement(props, 0, 32, new Dictionary<int, int>());
                int slot = props.Offset + 32 * (props.Count - 1);
                redirect(slot, src);
                redirect(slot + 8, tgt);
                W32(x.Payload, slot + 16, 2); W32(x.Payload, slot + 20, tf); W32(x.Payload, slot + 24, sf); W32(x.Payload, slot + 28, 0);
            };
            // Same 32-byte layout as link, appended to the event array with event hashes instead
            // of field hashes.
            Action<int, int, uint, uint> event_ = (src, tgt, se, te) =>
            {
                ed.AppendElement(events, 0, 32, new Dictionary<int, int>());
                int slot = events.Offset + 32 * (events.Count - 1);
                redirect(slot, src);
                redirect(slot + 8, tgt);
                W32(x.Payload, slot + 16, 2); W32(x.Payload, slot + 20, te); W32(x.Payload, slot + 24, se); W32(x.Payload, slot + 28, 0);
            };
            Func<int, uint, ushort, ushort, int> boxedField = (value, arrHash, arrFlags, arrType) =>
            {
                // Pads the boxed section offset to 16, then places a count of 1 just before the
                // value. Example: off ending in 0x4 gives pad 12 and inserts 44 bytes, with the
                // value at off + 28.
                int off = x.BoxedOffset;
                int pad = (-off) & 15;
                ed.Insert(off, pad + 32);
                int payload = off + pad + 16;
                WI32(x.Payload, payload - 4, 1);
                WI32(x.Payload, payload, value);
                ed.Arrays.Add(new EbxArray { Offset = payload, Count = 1, Hash = arrHash, Flags = arrFlags, Type = arrType });
                return payload;
            };

            // bouwblok: CompareIntEntityData (A=StadiumID, B=stadion)
            Func<int, int> cmpIntNode = bVal =>
            {
                // Creates an int-compare node whose B value at +44 is the stadium id; A is left at
                // zero and fed by the StadiumID link the caller adds.
                int n = template(cmpDonor, 48, -1);
                W32(x.Payload, n + 32, 0);
                x.Payload[n + 36] = 1; x.Payload[n + 37] = 1; x.Payload[n + 38] = 1; x.Payload[n + 39] = 0;
                WI32(x.Payload, n + 40, 0); WI32(x.Payload, n + 44, bVal);
                return n;
            };
            Func<int, int, uint, int, uint, int> andNode = (tix, src1, sf1, src2, sf2) =>
            {
                // The 40-byte template donor is retyped by overwriting its type index, so one
                // donor serves both AND and OR nodes; the two sources feed In1 and In2.
                int n = template(tplDonor, 40, -1);
                W16(x.Payload, n, (ushort)tix);
                W32(x.Payload, n + 32, 0);
                WI32(x.Payload, n + 36, 2);
                link(src1, n, sf1, FIn1);
                link(src2, n, sf2, FIn2);
                return n;
            };
            Func<int, uint, int, uint, int> andOp = (src1, sf1, src2, sf2) =>
                andNode(andTix, src1, sf1, src2, sf2);

            // OR-conditie voor de dynamische tak.
            Func<int, uint, int, uint, int> orOp = (src1, sf1, src2, sf2) =>
                andNode(orEntTix, src1, sf1, src2, sf2);

            // ---- nocards: A!=B per stadion, samengevoegd met AND ----
            (int, uint) acc = (-1, 0);
            foreach (int stId in noC)
            {
                int cN = cmpIntNode(stId);
                link(propsHost, cN, FStadiumID, FA);
                acc = acc.Item1 < 0 ? (cN, FNeq) : (andOp(acc.Item1, acc.Item2, cN, FNeq), FOut);
            }
            int sN = -1;

            // ---- Dynamische tak: IsNoCardsTifo AND (stadion = een van de ids) ----
            if (dyn.Count > 0)
            {
                // 80-byte channel-connection node: the first 32 bytes come from the template donor
                // and it is retyped to schTix; the pointers at +32, +40, +48, +56 and +64 are then
                // set.
                int tN = template(tplDonor, 80, 32);
                W16(x.Payload, tN, (ushort)schTix);
                int sp = x.ArrayOffset + 16;
                // The boxed one-element array holding 3 is referenced from +32; +48 becomes an
                // import built from the channel partition and primary GUIDs.
                int outNameArr = boxedField(3, HashOutputProperties, 488, 65535);
                redirect(tN + 32, outNameArr);
                redirect(tN + 40, sp);
                int impVal = ed.AddImport(FromHex(ChanPartitionHex), FromHex(ChanPrimaryHex));
                ed.SetImport(tN + 48, impVal);
                redirect(tN + 56, sp);
                redirect(tN + 64, sp);
                WI32(x.Payload, tN + 72, 0); x.Payload[tN + 76] = 0; x.Payload[tN + 77] = 0; x.Payload[tN + 78] = 1; x.Payload[tN + 79] = 1;

                (int, uint) dynAcc = (-1, 0);
                // Same chaining as nocards, but with A=B combined by OR, so the result is true
                // when the stadium is any listed dynamic id.
                foreach (int stId in dyn)
                {
                    int cN = cmpIntNode(stId);
                    link(propsHost, cN, FStadiumID, FA);
                    dynAcc = dynAcc.Item1 < 0 ? (cN, FEq) : (orOp(dynAcc.Item1, dynAcc.Item2, cN, FEq), FOut);
                }
                // stadion in de lijst AND IsNoCardsTifo
                int andN = andOp(dynAcc.Item1, dynAcc.Item2, tN, FIsNoCardsTifo);
                // CompareBoolEntityData op het resultaat
                int boolN = template(cmpBoolDonor, 48, -1);
                W32(x.Payload, boolN + 32, 0);
                x.Payload[boolN + 36] = 1; x.Payload[boolN + 37] = 1; x.Payload[boolN + 38] = 0; x.Payload[boolN + 39] = 0; x.Payload[boolN + 40] = 0;
                link(andN, boolN, FOut, FBool);
                // BoolEntityData: of de fankaarten getoond mogen worden
                sN = template(boolDonor, 40, -1);
                W32(x.Payload, sN + 32, 0);
                x.Payload[sN + 36] = 0; x.Payload[sN + 37] = 1;
                // Spawn_Complete: waar -> kaarten verbergen en uitzetten, anders aanzetten
                event_(spawnSrc, boolN, FSpawnComplete, FIn);
                event_(boolN, eventsHost, FOnTrue, FHideCards);
                event_(boolN, sN, FOnTrue, FSetFalse);
                event_(boolN, sN, FOnFalse, FSetTrue);
            }

            // ---- FanCards-verbindingen via AND met de voorwaarde leiden ----
            (int, uint) cond;
            // Picks the condition: with both branches the nocards result is ANDed with the Bool
            // node's Value; otherwise whichever branch exists is used. Build already returned null
            // when both are empty, so one exists.
            if (acc.Item1 >= 0 && sN >= 0) cond = (andOp(acc.Item1, acc.Item2, sN, FValue), FOut);
            else if (acc.Item1 >= 0) cond = acc;
            else cond = (sN, FValue);
            (uint, uint)[] slots = {
                (FUseHomeFanCards, FUseHomeFanCards),
                (FUseAwayFanCards, FUseAwayFanCards),
                (FUseCustomHomeFanCards, FUseCustomCrests)
            };
            int rerouted = 0;
            // For each pair one AND node joins the condition with the original propsHost field,
            // and every matching connection from propsHost is moved to that node's Out.
            for (int k = 0; k < 3; k++)
            {
                uint h = slots[k].Item1, n = slots[k].Item2;
                int newSrc = andOp(cond.Item1, cond.Item2, propsHost, h);
                for (int i = 0; i < props.Count; i++)
                {
                    int s = props.Offset + 32 * i;
                    uint en = U32(x.Payload, s + 20);
                    int host;
                    if (U32(x.Payload, s + 24) == h && en == n && ed.Rel.TryGetValue(s, out host) && host == propsHost)
                    {
                        redirect(s, newSrc);
                        W32(x.Payload, s + 24, FOut);
                        rerouted++;
                    }
                }
            }
            // Fewer than five redirected connections across the three pairs means the file layout
            // is not the one expected, and the build fails.
            if (rerouted < 5) throw new InvalidOperationException(string.Format("crowd_default_swarmsys: slechts {0} FanCard-verbindingen herleid (verwacht >= 5)", rerouted));

            // Same check, rebuild and round-trip comparison as BuildChannel before the bytes are
            // returned.
            ed.Check();
            byte[] result = ed.Done().Build();
            if (!new RiffEbx(result).Build().SequenceEqual(result)) throw new InvalidOperationException("crowd_default_swarmsys: leest niet terug");
            return result;
        }
    }
}
