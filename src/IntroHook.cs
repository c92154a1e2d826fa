/*
 * Turns lines from mod manifest files into video entries keyed by kind and stadium, then patches
 * the game's binary scene files so each new earth or daytime drone clip gets a movie track and a
 * route through the intro logic. ReadManifest fills a shared dictionary and Describe summarizes
 * it. Build takes a callback that returns the current bytes of a named game file, and it returns
 * only the files it rewrote. Drone entries go through FreshGate, FlyoverEntry and EarthTrackAdded,
 * and earth entries go through MasterGate and EarthTrackAdded. Each of these edits a parsed copy
 * through an EbxEditor and ends in Finish, which requires the result to read back to the same
 * bytes. New types, instances and connections are copied from existing ones in the same file or in
 * the Princes prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxdeTor
{
    internal static class IntroHook
    {
        /// <summary>
        /// IsManifest accepts only paths under this folder that end in .tsv.
        /// </summary>
        public const string Folder = "data/brinemex_intro/";
        /// <summary>
        /// Legacy manifest with whitespace-separated "kind stadium" lines. ReadManifest recognizes
        /// it by exact, case-insensitive path and builds the asset path and both GUIDs itself.
        /// </summary>
        public const string OldList = Folder + "videos.tsv";

        private const string Mx = "content/cinematic/scenes/matchexperience/";
        public const string IntroMaster = Mx + "f24_mx_intro_master/f24_mx_intro_master_timeline_schematic";
        public const string IntroSublevel = Mx + "f24_mx_intro_master/f24_mx_intro_master_scenecontent_sublevel";

        /// <summary>
        /// These paths, together with the two intro master paths, make up EaFiles. Build reads
        /// Flyover, EarthScene and DayScene and can write every path in EaFiles except NightScene.
        /// </summary>
        public const string Shot1 = "content/cinematic/miscprefabs/logic_prefabs/g5/introprefabs/atmosphere_intro_shot1";
        public const string Flyover = "content/cinematic/miscprefabs/intro_data/flyoverstadiumdata";
        public const string EarthScene = Mx + "f26_11v_int_epl_video_01/f26_11v_int_epl_video_01_01_vfx";
        public const string DayScene = Mx + "f23_mx_siz_video_day/f23_mx_siz_video_day_01_vfx";
        public const string NightScene = Mx + "f23_mx_siz_video_night/f23_mx_siz_video_night_01_vfx";

        /// <summary>
        /// FreshGate and MasterGate copy type descriptors and instance bytes for the switch, data
        /// provider and field-hash info from this prefab.
        /// </summary>
        private const string Princes = "content/cinematic/g5/logic/cinematic_princes_14_exterior_logic_transform";
        /// <summary>
        /// FreshGate locates DayInstance and Exterior by their partition GUIDs, and MasterGate's
        /// Reference locates MgrFocus and EarthSequence the same way.
        /// </summary>
        private const string DayInstance = "content/story/logic/cinematicmanager/scenes/matchexperience/f23_mx_siz_video_day_cinematicinstance";
        private const string Exterior = "content/cinematic/miscprefabs/logic_prefabs/common/cinecondition_exterior";
        private const string MgrFocus = "content/cinematic/miscprefabs/logic_prefabs/g5/introprefabs/f26_11v_int_seq_mgrfocus_01";
        private const string EarthSequence = "content/cinematic/miscprefabs/logic_prefabs/g5/introprefabs/f26_int_seq_epl_video_01";

        /// <summary>
        /// Event and field identifiers in connections are H hashes of their names. Where only a
        /// number is given, it is written as is.
        /// </summary>
        private static readonly uint EvIn = H("In");
        private static readonly uint EvEvaluate = H("Evaluate");
        private static readonly uint EvNoVideo = H("NoVideoSelected");
        private static readonly uint EvTrue = H("OnTrue");
        private static readonly uint EvFalse = H("OnFalse");
        private const uint EvQuery = 554914815u;
        private const uint EvReady = 2875703062u;
        private const uint EvShot = 3512347515u;
        private const uint EvDefault = 3334457356u;
        private const uint EvSelect = 3623747491u;
        private const uint CasesHash = 3984344128u;
        private const uint FieldHashes = 1382996558u;
        private static readonly uint FStadium = H("StadiumId");
        private static readonly uint FDaytime = H("IsDayTime");
        private static readonly uint FInValue = H("InValue");
        private static readonly uint FBool = H("Bool");
        /// <summary>
        /// Fixed GUIDs for the provider and switch added to the intro master. The sublevel imports
        /// them by these values. MasterGate requires every existing exported GUID to sort below
        /// Gate0, so the new instances sort last.
        /// </summary>
        private static readonly byte[] Gate0 = HexConst("ffcc4b4b443230323631313138000001");
        private static readonly byte[] Gate1 = HexConst("ffcc4b4b443230323631313138000002");
        private const ushort CasesFlags = 488;
        private const ushort FieldHashesFlags = 72;
        /// <summary>
        /// Byte offsets in the flyover payload: the list count is at 96 and elements start at 100.
        /// Each element is 12 bytes with the stadium number first.
        /// </summary>
        private const int FlyCount = 96;
        private const int FlyData = 100;
        private const int FlyStride = 12;

        public static readonly string[] EaFiles =
            { IntroMaster, IntroSublevel, Shot1, Flyover, EarthScene, DayScene, NightScene };

        /// <summary>
        /// Keys are the lowercase, dash-free hex of a file's 16-byte type entries. Names maps them
        /// to these names and any other key to "?", so every kind test in this class depends on
        /// this table.
        /// </summary>
        static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            ["ab228daf1386b1a60f3013aaccfe5809"] = "LinkConnection",
            ["0881e88da52c60f1a31f279a729b0d26"] = "PropertyConnection",
            ["ce69bc377af5fe398d5b486d89bb13c4"] = "DataSetProviderData",
            ["c62c5cac9ea931efbc8282d273eac9e3"] = "CompareBoolEntityData",
            ["14f62f19378f5eb077b71eed7a8b4016"] = "DataEntityFieldHashInfo",
            ["7e477bb31cf56bfeb9a41994947a857d"] = "EventConnection",
            ["3c766733a72f7a193f9a74977ad116f2"] = "IntegerSwitchCaseEntityData",
            ["c7bfe90d3da8728da684c3ec2650aa83"] = "LogicPrefabReferenceObjectData",
            ["3fa47a15199b33123d113e33cc304a5f"] = "SwitchEnumEntityData",
            ["21150a531c71808ec89e03fb14463261"] = "AddCinematicSequenceShotEntityData",
            ["0382c26d2847431c27078894b6653452"] = "CinematicSizzleStadiumVideoSelectionEntityData",
            ["598ef82d251383235a802a1a56ab56c9"] = "SelectScene",
            ["f1e19c9673c9dad9299bebd396d89c7f"] = "MovieTrackData",
            ["d3278ae8fc4cfeb4afab38b5204c5ce1"] = "MovieTrackKeyframe",
            ["5a2aedfb10c57acb655573128bc7cd9b"] = "PartitionTrackRootData",
            ["454083368c276891d6e67d241f08f975"] = "TimelineIntTrackCondition",
        };

        /// <summary>
        /// One manifest line. Kind and Stadium form the dictionary key. Partition and Instance are
        /// the GUID pair that EarthTrackAdded imports into the new keyframe.
        /// </summary>
        public sealed class Entry
        {
            public string Kind;
            public string Asset;
            public string Source;
            public int Stadium;
            public byte[] Partition, Instance;
            /// <summary>
            /// Holds tab fields after the fifth, and stays empty for legacy lines.
            /// </summary>
            public string[] Extra = Array.Empty<string>();

            public override string ToString() => Kind + " " + Stadium;
        }

        /// <summary>
        /// True only for a case-insensitive exact match with an EaFiles path. Null gives false.
        /// </summary>
        public static bool IsEaFile(string name) =>
            name != null && EaFiles.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));

        public static bool IsManifest(string legacyName) =>
            legacyName != null && legacyName.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)
            && legacyName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Parses every line of one manifest into the shared dictionary. A malformed line throws
        /// and stops the read, so entries from earlier lines of the same text stay in the
        /// dictionary.
        /// </summary>
        public static void ReadManifest(string legacyName, string text, string source,
            Dictionary<(string Kind, int Stadium), Entry> into)
        {
            // Carriage returns are dropped first so LF and CRLF text split into the same lines.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                // Strips byte-order marks from both ends of every line, not just the first. Blank
                // lines and lines starting with # after leading whitespace are skipped.
                var s = line.Trim('\uFEFF');
                if (s.Trim().Length == 0 || s.TrimStart().StartsWith("#")) continue;
                Entry e;
                if (string.Equals(legacyName, OldList, StringComparison.OrdinalIgnoreCase))
                {
                    // A null separator array splits on any whitespace run. Exactly two fields are
                    // required, and the kind must be earth or drone_day.
                    var f = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length != 2 || f[0] != "earth" && f[0] != "drone_day") throw new FormatException($"{legacyName}: regel '{s}'");
                    // int.Parse throws on a non-numeric stadium.
                    var st = int.Parse(f[1]);
                    e = new Entry
                    {
                        Kind = f[0], Stadium = st, Source = source,
                        Asset = f[0] == "earth"
                            ? "fifa/movies/matchexperience/google_earth/brinemex_earth_" + st
                            : "fifa/movies/matchexperience/prematch_sizzle/brinemex_drone_" + st + "_day",
                        Partition = OldVideoGuid(f[0], 'P', st),
                        Instance = OldVideoGuid(f[0], 'I', st),
                    };
                }
                else
                {
                    // Fields are kind, stadium, asset, partition hex and instance hex, then any
                    // extras. The first five are trimmed; extras are kept as they are.
                    var f = s.Split('\t');
                    if (f.Length < 5) throw new FormatException($"{legacyName}: regel zonder vijf velden: '{s}'");
                    e = new Entry
                    {
                        Kind = f[0].Trim(), Stadium = int.Parse(f[1].Trim()), Asset = f[2].Trim(), Source = source,
                        Partition = Hex(f[3].Trim()), Instance = Hex(f[4].Trim()), Extra = f.Skip(5).ToArray(),
                    };
                }
                into[(e.Kind, e.Stadium)] = e;
            }
        }

        /// <summary>
        /// Builds a GUID from a fixed prefix, a kind byte (69 for earth, 68 otherwise), 'P' or 'I',
        /// five zero bytes and the stadium in big-endian order. Stadium 300 ends in 0, 0, 1, 44.
        /// </summary>
        static byte[] OldVideoGuid(string kind, char which, int stadium) =>
            new byte[] { 255, 255, 75, 75, 68, (byte)(kind == "earth" ? 69 : 68), (byte)which,
                         0, 0, 0, 0, 0, (byte)(stadium >> 24), (byte)(stadium >> 16), (byte)(stadium >> 8), (byte)stadium };

        /// <summary>
        /// Reads 32 hex digits pairwise into 16 bytes in text order, with no dashes and no byte
        /// swapping. Convert.ToByte throws FormatException on a non-hex pair.
        /// </summary>
        static byte[] Hex(string s)
        {
            if (s.Length != 32) throw new FormatException("guid van 32 hex-tekens verwacht: " + s);
            var b = new byte[16];
            for (var i = 0; i < 16; i++) b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }

        /// <summary>
        /// Groups by kind in ordinal order with stadiums ascending. For example, earth 5, drone_day
        /// 9 and earth 2 give "drone_day 9; earth 2, 5".
        /// </summary>
        public static string Describe(IEnumerable<Entry> entries) =>
            string.Join("; ", entries.GroupBy(e => e.Kind).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + " " + string.Join(", ", g.Select(e => e.Stadium).OrderBy(s => s))));

        /// <summary>
        /// Returns replacement bytes keyed case-insensitively by game path. Skipped or unsupported
        /// entries add a note to the list instead of throwing.
        /// </summary>
        public static Dictionary<string, byte[]> Build(Func<string, byte[]> game,
            IEnumerable<Entry> entries, List<string> notes)
        {
            var earth = game(EarthScene);
            var day = game(DayScene);
            var fly = game(Flyover);
            // Stadiums already in the game's flyover list. A drone entry for one of them is
            // skipped.
            var flying = FlyoverList(new RiffEbx(fly));

            var e = new List<Entry>();
            var dr = new List<Entry>();
            // Kind-then-stadium order makes tracks and list elements come out in the same order
            // whatever the manifest order was.
            foreach (var en in entries.OrderBy(x => x.Kind, StringComparer.Ordinal).ThenBy(x => x.Stadium))
            {
                if (en.Kind == "earth")
                {
                    // The test runs against the game's original bytes. A stadium that already has
                    // a track is dropped here, because EarthTrackAdded throws on it.
                    if (HasTrack(new RiffEbx(earth), en.Stadium))
                    {
                        notes.Add($"earth {en.Stadium}: EA heeft daar zelf al een vlucht");
                        continue;
                    }
                    e.Add(en);
                }
                else if (en.Kind == "drone_day")
                {
                    // A drone clip is skipped if the stadium is already in the flyover list or
                    // already has a single-condition day track.
                    if (flying.Contains(en.Stadium) || HasTrack(new RiffEbx(day), en.Stadium))
                    {
                        notes.Add($"drone_day {en.Stadium}: EA heeft daar zelf al een dronevideo");
                        continue;
                    }
                    dr.Add(en);
                }
                else notes.Add($"{en.Kind} {en.Stadium}: deze soort bouwt deze launcher nog niet");
            }

            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (dr.Count > 0)
            {
                var st = dr.Select(x => x.Stadium).ToList();
                // One gate in Shot1 routes all drone stadiums together. The flyover list and day
                // scene are then grown one stadium at a time, each step using the previous step's
                // bytes, with stadium 115's day track as the copy source.
                files[Shot1] = FreshGate(game, st);
                var fo = fly;
                var dy = day;
                foreach (var x in dr) { fo = FlyoverEntry(fo, x.Stadium); dy = EarthTrackAdded(dy, DayScene, x.Stadium, x.Partition, x.Instance, 115); }
                files[Flyover] = fo;
                files[DayScene] = dy;
            }
            if (e.Count > 0)
            {
                var st = e.Select(x => x.Stadium).ToList();
                // Earth entries need edits to both intro master and sublevel. Each new earth track
                // is copied from stadium 156's track.
                var (m, s) = MasterGate(game, st);
                files[IntroMaster] = m;
                files[IntroSublevel] = s;
                var ea = earth;
                foreach (var x in e) ea = EarthTrackAdded(ea, EarthScene, x.Stadium, x.Partition, x.Instance, 156);
                files[EarthScene] = ea;
            }

            return files;
        }

        /// <summary>
        /// Returns one name per type entry, in type order, so a type index from the payload can
        /// index the list directly.
        /// </summary>
        static List<string> Names(RiffEbx x) =>
            x.Types.Select(t => { string n; return TypeNames.TryGetValue(BitConverter.ToString(t).Replace("-", "").ToLowerInvariant(), out n) ? n : "?"; }).ToList();
        /// <summary>
        /// An instance starts with a 16-bit type index. An instance beginning with 3 has kind
        /// tn[3].
        /// </summary>
        static string KindAt(RiffEbx x, List<string> tn, int inst) => tn[BitConverter.ToUInt16(x.Payload, inst)];

        static int I32(byte[] p, int o) => BitConverter.ToInt32(p, o);
        static uint U32(byte[] p, int o) => BitConverter.ToUInt32(p, o);
        static ulong U64(byte[] p, int o) => BitConverter.ToUInt64(p, o);
        static void W32(byte[] p, int o, uint v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 4);
        static void W64(byte[] p, int o, ulong v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, o, 8);

        /// <summary>
        /// Starts at 5381 and, for each UTF-8 byte, multiplies by 33 and XORs the byte in. "In"
        /// gives 5381*33^73 = 177644, then 177644*33^110 = 5862146.
        /// </summary>
        static uint H(string name)
        {
            var h = 5381u;
            foreach (var b in Encoding.UTF8.GetBytes(name)) h = h * 33u ^ b;
            return h;
        }

        /// <summary>
        /// Same pairwise parse as Hex, but without the length check; only the first 32 characters
        /// are read.
        /// </summary>
        static byte[] HexConst(string s) =>
            Enumerable.Range(0, 16).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        /// <summary>
        /// Unsigned lexicographic byte order; on a tie, the shorter array sorts first. {1,2}
        /// against {1,3} gives -1.
        /// </summary>
        static int Compare(byte[] a, byte[] b)
        {
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// False when the first argument is null, which MasterGuid returns for fields that are not
        /// imports from the master partition.
        /// </summary>
        internal static bool SameGuid(byte[] a, byte[] b) => a != null && a.SequenceEqual(b);

        /// <summary>
        /// Type-info words with low bits 2 carry a type index in the upper bits. Indexes at or
        /// above from move up by one to follow a type inserted there. With from 4, (5&lt;&lt;2)|2 =
        /// 22 becomes (6&lt;&lt;2)|2 = 26.
        /// </summary>
        static void ShiftTypeInfo(RiffEbx x, int from)
        {
            foreach (var o in x.TypeInfoOffsets)
            {
                var v = U64(x.Payload, o);
                if ((v & 3) == 2 && v >> 2 >= (ulong)from)
                    W64(x.Payload, o, ((v >> 2) + 1) << 2 | 2);
            }
        }

        /// <summary>
        /// Runs the editor's Check, builds the bytes, then parses and rebuilds them again. Anything
        /// but an identical byte sequence throws, so a patched file that would not read back is
        /// never returned.
        /// </summary>
        static byte[] Finish(RiffEbx x, string what)
        {
            new EbxEditor(x).Check();
            var data = x.Build();
            if (!new RiffEbx(data).Build().SequenceEqual(data))
                throw new InvalidOperationException(what + ": leest niet terug");
            return data;
        }

        /// <summary>
        /// Appends an array at the boxed-data offset: a 16-byte header whose last four bytes hold
        /// the count, then the raw elements in a region of Pad16(stride*count) bytes. It returns
        /// the data offset, which callers store with ed.Set.
        /// </summary>
        static int AddArray(RiffEbx x, EbxEditor ed, int count, int stride, byte[] raw, uint hash, ushort flags, ushort type)
        {
            var start = x.BoxedOffset;
            if (start % 16 != 0) throw new InvalidOperationException($"arraygebied eindigt op {start}");
            ed.Insert(start, 16 + EbxEditor.Pad16(stride * count));
            var data = start + 16;
            RiffEbx.WriteI32(x.Payload, data - 4, count);
            Buffer.BlockCopy(raw, 0, x.Payload, data, raw.Length);
            ed.Arrays.Add(new EbxArray { Offset = data, Count = count, Hash = hash, Flags = flags, Type = type });
            return data;
        }

        /// <summary>
        /// Packs each int into 4 bytes in BitConverter order, so stadiums [5, 9] give 8 bytes.
        /// </summary>
        static byte[] Ints(IList<int> v)
        {
            var b = new byte[4 * v.Count];
            for (var i = 0; i < v.Count; i++) Buffer.BlockCopy(BitConverter.GetBytes(v[i]), 0, b, 4 * i, 4);
            return b;
        }

        static byte[] Slice(byte[] p, int o, int n)
        {
            var b = new byte[n];
            Buffer.BlockCopy(p, o, b, 0, n);
            return b;
        }

        /// <summary>
        /// Rewrites Shot1 so its NoVideoSelected path checks the stadium and the time of day before
        /// falling back to the exterior logic. The type list is grown first, then the new
        /// instances, arrays and connections are added.
        /// </summary>
        static byte[] FreshGate(Func<string, byte[]> game, List<int> stadiums)
        {
            var x = new RiffEbx(game(Shot1));
            var pr = new RiffEbx(game(Princes));
            var prn = Names(pr);
            // Each pass inserts before SelectScene, which therefore ends up last again. If
            // SelectScene starts at index L, the result is Switch L, Provider L+1, HashInfo L+2,
            // SelectScene L+3. Each pass also requires exactly one fewer signature than types.
            foreach (var kind in new[] { "IntegerSwitchCaseEntityData", "DataSetProviderData", "DataEntityFieldHashInfo" })
            {
                var names = Names(x);
                var last = x.Types.Count - 1;
                if (names[last] != "SelectScene" || x.Signatures.Count != last || names.Contains(kind))
                    throw new InvalidOperationException("atmosphere_intro_shot1: onverwachte types voor " + kind);
                var from = prn.IndexOf(kind);
                x.Types.Insert(last, pr.Types[from]);
                x.Signatures.Add(pr.Signatures[from]);
                // Type-info references at or above the insertion index move up by one to follow
                // the shifted types.
                ShiftTypeInfo(x, last);
            }
            var tn = Names(x);
            var tSwitch = tn.IndexOf("IntegerSwitchCaseEntityData");
            var tProvider = tn.IndexOf("DataSetProviderData");
            var tHashInfo = tn.IndexOf("DataEntityFieldHashInfo");
            var tSelect = tn.IndexOf("SelectScene");
            // No existing instance may use an index from firstNew on, since those indexes now name
            // the inserted types.
            var firstNew = tSwitch;
            if (x.InstanceOffsets.Any(o => BitConverter.ToUInt16(x.Payload, o) >= firstNew))
                throw new InvalidOperationException("atmosphere_intro_shot1: een instance van het laatste type");
            var ed = new EbxEditor(x);
            // SelectScene moved up three places, so array type indexes from firstNew on move by
            // three. 0xffff marks an array with no type and stays as it is.
            foreach (var arr in ed.Arrays)
                if (arr.Type != 0xffff && arr.Type >= firstNew) arr.Type += 3;
            var offs = x.InstanceOffsets.OrderBy(o => o).ToList();
            var typ = offs.ToDictionary(o => o, o => KindAt(x, tn, o));
            var sel = offs.First(o => typ[o] == "CinematicSizzleStadiumVideoSelectionEntityData");

            // An instance ends where the next one in offset order begins. The last one ends at the
            // array area.
            int NextInstance(int inst)
            {
                var i = offs.IndexOf(inst);
                return i + 1 >= offs.Count ? x.ArrayOffset : offs[i + 1];
            }
            // Finds the first instance of the given kind that holds, inside its own byte range, an
            // import from the named file's partition. An import word shifted right by one is the
            // import index.
            int Referring(string kindName, string name)
            {
                var part = new RiffEbx(game(name)).Partition;
                return offs.First(o => typ[o] == kindName && x.ImportOffsets.Any(q =>
                    o <= q && q < NextInstance(o) && x.Imports[(int)(U64(x.Payload, q) >> 1)].Item1.SequenceEqual(part)));
            }

            var shot = Referring("AddCinematicSequenceShotEntityData", DayInstance);
            var ext = Referring("LogicPrefabReferenceObjectData", Exterior);
            var compare = offs.First(o => typ[o] == "CompareBoolEntityData");
            // Instance IDs sit at offset 24 of each instance. New ones must avoid all of these.
            var used = new HashSet<uint>(offs.Select(o => U32(x.Payload, o + 24)));
            // The seed depends only on the stadium sum, so stadiums 3 and 5 give seed 8108 and the
            // same list yields the same IDs.
            var rnd = new PyRandom((uint)(8100 + stadiums.Sum()));

            // Draws from RandRange(1048576, 1073741824) until it gets an ID not yet in used.
            void NewId(int pos)
            {
                uint id;
                do id = (uint)rnd.RandRange(1048576, 1073741824); while (!used.Add(id));
                W32(x.Payload, pos + 24, id);
            }
            // Copies the first instance of this kind from Princes into 64 new bytes at the array
            // offset. It sets the type index, clears the reference fields at +32 and +40, and
            // requires instance flags 0xa000. It then registers the offset and gives it a fresh
            // ID.
            int CopyFromPrinces(string kindName, int typeIndex, int size)
            {
                var src = pr.InstanceOffsets.First(o => prn[BitConverter.ToUInt16(pr.Payload, o)] == kindName);
                var dst = x.ArrayOffset;
                ed.Insert(dst, 64);
                Buffer.BlockCopy(pr.Payload, src, x.Payload, dst, size);
                W64(x.Payload, dst, (ulong)typeIndex);
                W64(x.Payload, dst + 32, 0);
                W64(x.Payload, dst + 40, 0);
                if (U32(x.Payload, dst + 20) != 0xa000)
                    throw new InvalidOperationException($"{kindName}: instance flags {U32(x.Payload, dst + 20):x}");
                x.InstanceOffsets.Add(dst);
                NewId(dst);
                return dst;
            }

            // The new condition instance is made from the existing CompareBoolEntityData and gets
            // its own ID.
            var cond = ed.AddInstance(compare, 48, true);
            NewId(cond);
            var provider = CopyFromPrinces("DataSetProviderData", tProvider, 64);
            var prProvider = pr.InstanceOffsets.First(o => prn[BitConverter.ToUInt16(pr.Payload, o)] == "DataSetProviderData");
            var pe = new EbxEditor(pr);
            var fields = pe.ArrayAt(pe.Rel[prProvider + 32]);
            // The provider's field hashes are copied only if the Princes provider has the expected
            // array hash and the string "any".
            if (fields.Hash != FieldHashes || pr.Strings()[pe.Rel[prProvider + 40]] != "any")
                throw new InvalidOperationException("de DataSetProvider van de Princes-prefab is niet zoals verwacht");
            var fieldArray = AddArray(x, ed, fields.Count, 8, Slice(pr.Payload, fields.Offset, 8 * fields.Count), FieldHashes, FieldHashesFlags, (ushort)tHashInfo);
            ed.Set(provider + 32, fieldArray);
            // Same encoding that ShiftTypeInfo reads: the type index shifted left by two, with low
            // bits 2. The offset list is re-sorted after the add.
            W64(x.Payload, provider + 48, (ulong)tSelect << 2 | 2);
            x.TypeInfoOffsets.Add(provider + 48);
            x.TypeInfoOffsets.Sort();
            var sw = CopyFromPrinces("IntegerSwitchCaseEntityData", tSwitch, 56);
            // The switch cases are the stadium numbers in Build's order, stored as an untyped int
            // array.
            var cases = AddArray(x, ed, stadiums.Count, 4, Ints(stadiums), CasesHash, CasesFlags, 0xffff);
            ed.Set(sw + 40, cases);
            ed.Set(provider + 40, ed.AddString("any"));
            var objects = ed.Arrays.First(a => a.Hash == 2797623713u);
            // The three new instances are appended to the file's object list so they become part
            // of the scene.
            foreach (var inst in new[] { cond, provider, sw })
            {
                ed.AppendElement(objects, 0, 8, new Dictionary<int, int>());
                ed.Set(objects.Offset + 8 * (objects.Count - 1), inst);
            }

            // Connections are 32 bytes: source at +0, target at +8, target event at +20 and source
            // event at +24.
            var events = ed.Arrays.First(a => a.Type != 0xffff && tn[a.Type] == "EventConnection");
            var noVideo = Enumerable.Range(0, events.Count).Select(i => events.Offset + 32 * i)
                .Where(e => ed.Rel.TryGetValue(e, out var source) && source == sel && ed.Rel.TryGetValue(e + 8, out var target) && target == ext)
                .ToList();
            // There must be exactly one connection from the selection entity to the exterior
            // reference, and its source event must be NoVideoSelected.
            if (noVideo.Count != 1 || U32(x.Payload, noVideo[0] + 24) != EvNoVideo)
                throw new InvalidOperationException($"atmosphere_intro_shot1: {noVideo.Count} NoVideoSelected-verbindingen");
            // That connection now queries the provider instead of going straight to the exterior
            // logic.
            ed.Set(noVideo[0] + 8, provider);
            W32(x.Payload, noVideo[0] + 20, EvQuery);

            // Appends a connection to the first array of the given kind and writes the field
            // layout described above. The value 2 at +16 is written for every added connection.
            void Connect(string kindName, int src, uint srcField, int tgt, uint tgtField)
            {
                var list = ed.Arrays.First(a => a.Type != 0xffff && tn[a.Type] == kindName);
                ed.AppendElement(list, 0, 32, new Dictionary<int, int>());
                var c = list.Offset + 32 * (list.Count - 1);
                ed.Set(c, src);
                ed.Set(c + 8, tgt);
                W32(x.Payload, c + 16, 2);
                W32(x.Payload, c + 20, tgtField);
                W32(x.Payload, c + 24, srcField);
                W32(x.Payload, c + 28, 0);
            }

            // Resulting route: the provider's ready event feeds the switch and its stadium feeds
            // the switch value. Each listed stadium goes to the day/night comparison, which adds
            // the day shot on true. Default and false both fall back to the exterior logic.
            Connect("EventConnection", provider, EvReady, sw, EvIn);
            Connect("PropertyConnection", provider, FStadium, sw, FInValue);
            foreach (var st in stadiums)
                Connect("EventConnection", sw, H("Case " + st), cond, EvIn);
            Connect("EventConnection", sw, EvDefault, ext, EvEvaluate);
            Connect("EventConnection", cond, EvTrue, shot, EvShot);
            Connect("EventConnection", cond, EvFalse, ext, EvEvaluate);
            Connect("PropertyConnection", provider, FDaytime, cond, FBool);
            return Finish(ed.Done(), "atmosphere_intro_shot1");
        }

        /// <summary>
        /// Reads the count at 96 and takes the first int of each 12-byte element from 100.
        /// </summary>
        static HashSet<int> FlyoverList(RiffEbx x) =>
            new HashSet<int>(Enumerable.Range(0, I32(x.Payload, FlyCount)).Select(i => I32(x.Payload, FlyData + FlyStride * i)));

        /// <summary>
        /// Appends one 12-byte element with the stadium and a fixed 8-byte tail. It then checks
        /// that the stored count grew by exactly one.
        /// </summary>
        static byte[] FlyoverEntry(byte[] data, int stadium)
        {
            var x = new RiffEbx(data);
            var count = I32(x.Payload, FlyCount);
            var ed = new EbxEditor(x);
            ed.AppendElement(ed.ArrayAt(FlyData), 0, FlyStride, new Dictionary<int, int>());
            x = ed.Done();
            // count is the length before the append, so this offset is the new last element.
            var at = FlyData + FlyStride * count;
            RiffEbx.WriteI32(x.Payload, at, stadium);
            Buffer.BlockCopy(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0 }, 0, x.Payload, at + 4, 8);
            if (I32(x.Payload, FlyCount) != count + 1)
                throw new InvalidOperationException("flyoverstadiumdata: de lijst groeide niet");
            return Finish(x, "flyoverstadiumdata");
        }

        /// <summary>
        /// True if some MovieTrackData has a one-element condition array whose condition holds this
        /// stadium at +32.
        /// </summary>
        static bool HasTrack(RiffEbx x, int stadium)
        {
            var tn = Names(x);
            var ed = new EbxEditor(x);
            var arrays = new Dictionary<int, EbxArray>();
            foreach (var a in ed.Arrays) arrays[a.Offset] = a;
            return x.InstanceOffsets.Any(o => KindAt(x, tn, o) == "MovieTrackData" && arrays[ed.Rel[o + 24]].Count == 1
                && I32(x.Payload, ed.Rel[ed.Rel[o + 24]] + 32) == stadium);
        }

        /// <summary>
        /// Clones the track whose single condition matches the stadium given in like. The clone's
        /// condition, keyframe and track get new GUIDs, the new stadium and the caller's video
        /// import, and the track is added to the root's track list.
        /// </summary>
        static byte[] EarthTrackAdded(byte[] data, string scene, int stadium, byte[] partition, byte[] instance, int like)
        {
            var x = new RiffEbx(data);
            var tn = Names(x);
            var ed = new EbxEditor(x);
            var arrays = new Dictionary<int, EbxArray>();
            foreach (var a in ed.Arrays) arrays[a.Offset] = a;
            // Only tracks with exactly one condition count. Their conditions are found by
            // following the array at +24 to its first element.
            var tracks = x.InstanceOffsets.Where(o => KindAt(x, tn, o) == "MovieTrackData" && arrays[ed.Rel[o + 24]].Count == 1).ToList();
            var conds = tracks.Select(o => ed.Rel[ed.Rel[o + 24]]).ToList();
            if (conds.Any(o => I32(x.Payload, o + 32) == stadium))
                throw new InvalidOperationException($"{scene}: stadion {stadium} heeft al een spoor");
            // First throws if the stadium already has a condition. Throws if no condition matches
            // like.
            var srcC = conds.First(o => I32(x.Payload, o + 32) == like);
            var srcT = tracks.First(o => ed.Rel.TryGetValue(ed.Rel[o + 24], out var target) && target == srcC);
            var srcK = ed.Rel[ed.Rel[srcT + 56]];
            if (KindAt(x, tn, srcK) != "MovieTrackKeyframe" || arrays[ed.Rel[srcT + 24]].Count != 1 || arrays[ed.Rel[srcT + 56]].Count != 1)
                throw new InvalidOperationException(scene + ": het donorspoor is niet één conditie en één keyframe");

            // New GUIDs are the first 16 bytes of SHA-1 over scene, stadium and part name, so
            // rerunning gives the same GUIDs.
            var from = new Dictionary<string, byte[]> { ["t"] = ed.Guid16(srcT), ["c"] = ed.Guid16(srcC), ["k"] = ed.Guid16(srcK) };
            var to = new Dictionary<string, byte[]>();
            using (var sha = SHA1.Create())
                foreach (var name in new[] { "t", "c", "k" })
                    to[name] = sha.ComputeHash(Encoding.UTF8.GetBytes($"earth track|{scene}|{stadium}|{name}")).Take(16).ToArray();

            // Finds an instance by the GUID stored in front of it. Offsets shift as data is
            // inserted, so lookups go by GUID instead of saved offsets.
            int At(byte[] guid) => x.InstanceOffsets.First(o => o >= 16 && ed.Guid16(o).SequenceEqual(guid));

            foreach (var (name, size) in new[] { ("c", 40), ("k", 40), ("t", 88) })
                ed.AddExportedInstance(At(from[name]), size, to[name]);

            // CopyArray inserts bytes, so the track offset is looked up again before its condition
            // and keyframe arrays are repointed.
            var track = At(to["t"]);
            var trackConds = ed.CopyArray(ed.ArrayAt(ed.Rel[track + 24]), 8);
            var trackKeys = ed.CopyArray(ed.ArrayAt(ed.Rel[track + 56]), 8);
            track = At(to["t"]);
            var cond = At(to["c"]);
            var key = At(to["k"]);
            // The track gets its own one-element condition and keyframe arrays pointing at the new
            // instances, so the donor track is left unchanged.
            ed.Set(track + 24, trackConds.Offset);
            ed.Set(trackConds.Offset, cond);
            ed.Set(track + 56, trackKeys.Offset);
            ed.Set(trackKeys.Offset, key);
            RiffEbx.WriteI32(x.Payload, cond + 32, stadium);
            ed.SetImport(key + 24, ed.AddImport(partition, instance));

            var root = x.InstanceOffsets.First(o => KindAt(x, tn, o) == "PartitionTrackRootData");
            var list = ed.Arrays.First(a => a.Offset == ed.Rel[root + 32]);
            ed.AppendElement(list, 0, 8, new Dictionary<int, int>());
            ed.Set(list.Offset + 8 * (list.Count - 1), At(to["t"]));
            var result = Finish(ed.Done(), scene.Substring(scene.LastIndexOf('/') + 1));

            var y = new RiffEbx(result);
            // After building, the exported GUIDs after the first must be in ascending order, and
            // every instance must be exported.
            var guids = Enumerable.Range(1, y.Exported - 1).Select(i => Slice(y.Payload, y.InstanceOffsets[i] - 16, 16)).ToList();
            for (var i = 1; i < guids.Count; i++)
                if (Compare(guids[i - 1], guids[i]) > 0)
                    throw new InvalidOperationException(scene + ": exported instances niet op volgorde");
            if (y.InstanceOffsets.Count != y.Exported)
                throw new InvalidOperationException(scene + ": niet-exported instances");
            return result;
        }

        /// <summary>
        /// Adds a stadium switch after the DataSetProvider in the intro master. In the sublevel, it
        /// redirects the SizzleManager-to-MgrFocus selection through that provider and switch.
        /// Listed stadiums select the earth sequence, and all others keep MgrFocus.
        /// </summary>
        static (byte[], byte[]) MasterGate(Func<string, byte[]> game, List<int> stadiums)
        {
            var x = new RiffEbx(game(IntroMaster));
            var pr = new RiffEbx(game(Princes));
            var prn = Names(pr);
            var tn = Names(x);
            // The switch type goes right after the signed types. Existing instances may not use
            // any index from there on.
            var idx = x.Signatures.Count;
            if (tn.Contains("IntegerSwitchCaseEntityData") || x.InstanceOffsets.Any(o => BitConverter.ToUInt16(x.Payload, o) >= idx))
                throw new InvalidOperationException(
                    $"intro master: onverwachte types ({x.Types.Count} types, {x.Signatures.Count} signaturen, switch al aanwezig: {tn.Contains("IntegerSwitchCaseEntityData")})");
            var from = prn.IndexOf("IntegerSwitchCaseEntityData");
            x.Types.Insert(idx, pr.Types[from]);
            x.Signatures.Add(pr.Signatures[from]);
            ShiftTypeInfo(x, idx);
            tn = Names(x);
            var ed = new EbxEditor(x);
            // Arrays and boxed values with type indexes from idx on move up by one.
            foreach (var arr in ed.Arrays.Concat(ed.Boxed))
                if (arr.Type != 0xffff && arr.Type >= idx) arr.Type++;
            var offs = x.InstanceOffsets.ToList();
            var typ = offs.ToDictionary(o => o, o => KindAt(x, tn, o));

            // Requires exactly one prefab reference importing from the named file within 224 bytes
            // of its start, and returns that reference's GUID.
            byte[] Reference(string name)
            {
                var part = new RiffEbx(game(name)).Partition;
                var refs = offs.Where(o => typ[o] == "LogicPrefabReferenceObjectData" && x.ImportOffsets.Any(q =>
                    o <= q && q < o + 224 && x.Imports[(int)(U64(x.Payload, q) >> 1)].Item1.SequenceEqual(part))).ToList();
                if (refs.Count != 1)
                    throw new InvalidOperationException($"intro master: {refs.Count} verwijzingen naar {name}");
                return ed.Guid16(refs[0]);
            }

            var gFrom = Reference(MgrFocus);
            var gEarth = Reference(EarthSequence);
            var gSwitch = ed.Guid16(offs.First(o => typ[o] == "SwitchEnumEntityData"));
            var strings = x.Strings();
            var provider = offs.First(o => typ[o] == "DataSetProviderData" && ed.Rel.TryGetValue(o + 40, out var str)
                && strings.TryGetValue(str, out var text) && text == "any");
            if (offs.Take(x.Exported).Any(o => Compare(ed.Guid16(o), Gate0) >= 0))
                throw new InvalidOperationException("intro master: een guid na de onze");
            // Instance IDs at +24 must stay unique. The seed is 8600 plus the stadium sum.
            var used = new HashSet<uint>(offs.Select(o => U32(x.Payload, o + 24)));
            var rnd = new PyRandom((uint)(8600 + stadiums.Sum()));

            void NewId(int pos)
            {
                uint id;
                do id = (uint)rnd.RandRange(1048576, 1073741824); while (!used.Add(id));
                W32(x.Payload, pos + 24, id);
            }

            // Snapshot of the provider's field array, to check afterwards that copying the
            // provider left it unchanged.
            var fields = ed.ArrayAt(ed.Rel[provider + 32]);
            var before = new EbxArray { Offset = fields.Offset, Count = fields.Count, Hash = fields.Hash, Flags = fields.Flags, Type = fields.Type };
            var newProvider = ed.AddExportedInstance(provider, 64, Gate0);
            NewId(newProvider);
            // The switch starts as a copy of the provider under Gate1. The copy's references and
            // type-info slot are dropped because the Princes switch bytes overwrite them.
            var sw = ed.AddExportedInstance(provider, 56, Gate1);
            ed.Rel.Remove(sw + 32);
            ed.Rel.Remove(sw + 40);
            x.TypeInfoOffsets.RemoveAll(q => q == sw + 48);
            var prSwitch = pr.InstanceOffsets.First(o => prn[BitConverter.ToUInt16(pr.Payload, o)] == "IntegerSwitchCaseEntityData");
            Buffer.BlockCopy(pr.Payload, prSwitch, x.Payload, sw, 56);
            Array.Clear(x.Payload, sw + 56, 8);
            W64(x.Payload, sw, (ulong)idx);
            W32(x.Payload, sw + 20, 0xb100);
            W64(x.Payload, sw + 32, 0);
            W64(x.Payload, sw + 40, 0);
            NewId(sw);
            // The provider and switch must end up as the last two exported instances, matching
            // their GUIDs sorting after all others.
            if (x.InstanceOffsets[x.Exported - 2] != newProvider || x.InstanceOffsets[x.Exported - 1] != sw)
                throw new InvalidOperationException("intro master: de nieuwe instances zijn niet de laatste exported");

            var copied = ed.ArrayAt(ed.Rel[newProvider + 32]);
            if (copied.Count != before.Count || copied.Hash != before.Hash || copied.Flags != before.Flags || copied.Type != before.Type || copied.Hash != FieldHashes)
                throw new InvalidOperationException("intro master: de FieldHashes van de DataSetProvider verschoven vreemd");
            // The new provider gets its own copy of the field hashes, so it does not share the
            // original provider's array.
            var fieldArray = AddArray(x, ed, copied.Count, 8, Slice(x.Payload, copied.Offset, 8 * copied.Count), FieldHashes, copied.Flags, copied.Type);
            ed.Set(newProvider + 32, fieldArray);
            var cases = AddArray(x, ed, stadiums.Count, 4, Ints(stadiums), CasesHash, CasesFlags, 0xffff);
            ed.Set(sw + 40, cases);
            // Both new instances are added to the file's object list.
            var objects = ed.Arrays.First(a => a.Hash == 515573856u);
            foreach (var inst in new[] { newProvider, sw })
            {
                ed.AppendElement(objects, 0, 8, new Dictionary<int, int>());
                ed.Set(objects.Offset + 8 * (objects.Count - 1), inst);
            }
            var master = Finish(ed.Done(), "intro master");
            // The sublevel refers to the new master instances through imports of this partition.
            var masterPart = x.Partition;

            var y = new RiffEbx(game(IntroSublevel));
            var tn2 = Names(y);
            var ey = new EbxEditor(y);
            var events = ey.Arrays.First(a => a.Type != 0xffff && tn2[a.Type] == "EventConnection");
            var props = ey.Arrays.First(a => a.Type != 0xffff && tn2[a.Type] == "PropertyConnection");
            var caseHash = H("IntroSequenceTypes_SizzleManager_01");

            // Returns the GUID of the master instance that an import field points to, or null if
            // the field is not an import or comes from another partition.
            byte[] MasterGuid(int field)
            {
                if (!y.ImportOffsets.Contains(field)) return null;
                var imp = y.Imports[(int)(U64(y.Payload, field) >> 1)];
                return imp.Item1.SequenceEqual(masterPart) ? imp.Item2 : null;
            }

            // The single connection from the enum switch to MgrFocus on the SizzleManager case
            // with the Select event.
            var links = Enumerable.Range(0, events.Count).Select(i => events.Offset + 32 * i)
                .Where(e => SameGuid(MasterGuid(e), gSwitch) && SameGuid(MasterGuid(e + 8), gFrom)
                    && U32(y.Payload, e + 20) == EvSelect && U32(y.Payload, e + 24) == caseHash)
                .ToList();
            if (links.Count != 1)
                throw new InvalidOperationException($"intro sublevel: {links.Count} verbindingen SizzleManager -> MgrFocus");

            int Import(byte[] guid) => ey.AddImport(masterPart, guid);

            var iProvider = Import(Gate0);
            var iSwitch = Import(Gate1);
            var iFrom = Import(gFrom);
            var iEarth = Import(gEarth);
            // That connection now queries the new provider.
            ey.SetImport(links[0] + 8, iProvider);
            W32(y.Payload, links[0] + 20, EvQuery);

            void Connect(EbxArray list, int src, uint srcField, int tgt, uint tgtField)
            {
                ey.AppendElement(list, 0, 32, new Dictionary<int, int>());
                var c = list.Offset + 32 * (list.Count - 1);
                ey.SetImport(c, src);
                ey.SetImport(c + 8, tgt);
                W32(y.Payload, c + 16, 2);
                W32(y.Payload, c + 20, tgtField);
                W32(y.Payload, c + 24, srcField);
                W32(y.Payload, c + 28, 0);
            }

            // The provider's ready event feeds the switch. Each listed stadium selects the earth
            // sequence, and default keeps the former MgrFocus selection.
            Connect(events, iProvider, EvReady, iSwitch, EvIn);
            foreach (var st in stadiums)
                Connect(events, iSwitch, H("Case " + st), iEarth, EvSelect);
            Connect(events, iSwitch, EvDefault, iFrom, EvSelect);
            Connect(props, iProvider, FStadium, iSwitch, FInValue);
            var sublevel = Finish(ey.Done(), "intro sublevel");
            return (master, sublevel);
        }
    }
}
