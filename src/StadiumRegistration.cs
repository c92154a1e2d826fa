/*
 * Adds stadium worlds that the mod's data has and the game's lacks to a current copy of three
 * kinds of game data, chosen by KindOf from the file name. For the world list, Apply merges the
 * missing world GUIDs into the single sorted GUID array. For the other kinds, each new name under
 * the stadium prefix gets a donor, the game world of the same club found by DonorOf, whose entry
 * in current is cloned through EbxEditor and pointed at the new name, with the key or flags taken
 * from the mod's own entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    // Registratie van de extra stadionwerelden uit de mod in de bestanden van de game:
    //     1 worldlistreport        – de GUIDs in BuiltWorlds.
    //     2 StadiumCollectionSLM*  – een SubLevelDef-item per wereld.
    //     3 StadiumLoader*         – een subworld-referentie per wereld.
    // Een nieuwe wereld wordt gekopieerd van de bijbehorende wereld uit de game (donor).
    internal static class StadiumRegistration
    {
        /// <summary>
        /// Apply has no separate branch for None or Loader: any kind other than WorldList and
        /// SubLevelMap takes the subworld path.
        /// </summary>
        public const int None = 0, WorldList = 1, SubLevelMap = 2, Loader = 3;

        const int SublevelDefItem = 0x018;
        /// <summary>
        /// Also serves as the GUID size in the world list, where elements are 16 bytes each, so
        /// changing it changes both layouts.
        /// </summary>
        const int SublevelKeyId = 0x10;
        const int SubworldSize = 0x100;
        const int SubworldFlags = 0x018, SubworldBundle = 0x0C0, SubworldParents = 0x0C8;
        const int SharedBundleReference = 0x018, PropertyConnection = 0x20, ArrayOfPointers = 0x68;

        // Welke soort registratie bij een bestandsnaam hoort.
        public static int KindOf(string name)
        {
            if (name == null) return None;
            if (string.Equals(name, "worldlistreport", StringComparison.OrdinalIgnoreCase)) return WorldList;
            if (string.Equals(name, "content/common/Logic/DSub/StadiumCollectionSLM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "content/common/Logic/dsub/StadiumCollectionSLM_Layer1", StringComparison.OrdinalIgnoreCase)) return SubLevelMap;
            if (string.Equals(name, "content/common/Logic/DSub/StadiumLoader", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "content/common/Logic/dsub/StadiumLoader_Layer1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "content/common/Logic/dsub/StadiumLoader_Layer2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "fc/fcgame/fcgame_contentmanager_genprefab", StringComparison.OrdinalIgnoreCase)) return Loader;
            return None;
        }

        // De stadionwerelden die de mod heeft en de game niet, toevoegen aan current.
        // De toegevoegde werelden komen in added.
        public static byte[] Apply(int kind, byte[] current, byte[] game, byte[] mod, List<string> added)
        {
            if (kind == WorldList)
            {
                // GUIDs are compared as hyphenated hex text; only mod GUIDs absent from the game
                // are tried.
                var have = new HashSet<string>(BuiltWorlds(new RiffEbx(game)).Select(b => BitConverter.ToString(b)));
                foreach (byte[] guid in BuiltWorlds(new RiffEbx(mod)))
                    if (!have.Contains(BitConverter.ToString(guid)))
                    {
                        var before = current;
                        current = AddBuiltWorld(current, guid);
                        // AddBuiltWorld returns the same array when current already holds the
                        // GUID, so the reference check records only real additions.
                        if (!ReferenceEquals(current, before)) added.Add(new Guid(guid).ToString());
                    }
                return current;
            }

            var gameStrings = new HashSet<string>(new RiffEbx(game).Strings().Values);
            var modEbx = new RiffEbx(mod);
            var modStrings = modEbx.Strings();
            var modEd = new EbxEditor(modEbx);
            foreach (var kv in modStrings)
            {
                string world = kv.Value;
                // kv.Key is the name's offset in the mod's string table; below it is matched
                // against relocation targets.
                if (gameStrings.Contains(world)) continue;       // staat al in de game
                if (!world.StartsWith("content/worlds/stadiums/", StringComparison.Ordinal)) continue;  // alleen stadionwerelden
                // Throws when the world has no unique donor, which aborts the whole Apply.
                string donor = DonorOf(world, gameStrings);
                // Parsed again each time because the previous iteration replaced current with
                // rebuilt bytes.
                var cur = new RiffEbx(current);
                var curStrings = cur.Strings();
                // Skipped when current lacks the donor's name or already holds the new one.
                if (!curStrings.ContainsValue(donor) || curStrings.ContainsValue(world)) continue;
                if (kind == SubLevelMap)
                {
                    // Walks every element start of every mod array at the SubLevelDef stride and
                    // takes the first whose relocation points to the new name; First throws if
                    // there is none. The key at +0x10 of that mod item is reused in current.
                    int donorEntry = modEd.Arrays.SelectMany(a => Enumerable.Range(0, a.Count).Select(i => a.Offset + i * SublevelDefItem))
                        .First(f => modEd.Rel.TryGetValue(f, out int r) && r == kv.Key);
                    int key = BitConverter.ToInt32(modEbx.Payload, donorEntry + SublevelKeyId);
                    current = AddSublevelItem(cur, donor, world, key).Build();
                }
                else
                {
                    // The mod's subworld instance whose bundle field points at the new name
                    // supplies the flags, so AddSubworldReference never computes them when called
                    // from here.
                    int donorEntry = modEbx.InstanceOffsets.First(o => modEd.Rel.TryGetValue(o + SubworldBundle, out int r) && r == kv.Key);
                    uint flags = BitConverter.ToUInt32(modEbx.Payload, donorEntry + SubworldFlags);
                    current = AddSubworldReference(cur, donor, world, flags).Build();
                }
                added.Add(world);
            }
            return current;
        }

        // De donor: de enige gamewereld met dezelfde clubnaam,
        // content/worlds/stadiums/<club>_<n>/<club>_<n>.
        static string DonorOf(string world, HashSet<string> gameStrings)
        {
            // For "content/worlds/stadiums/abc_2/abc_2" the club is "abc". The donor must repeat
            // one number, as in "abc_1/abc_1"; zero or several donors throw.
            var m = Regex.Match(world, @"^content/worlds/stadiums/(.+)_\d+/(.+)_\d+$");
            if (!m.Success || m.Groups[1].Value != m.Groups[2].Value) throw new InvalidOperationException("geen stadionwereld: " + world);
            string club = Regex.Escape(m.Groups[1].Value);
            var donors = gameStrings.Where(s => Regex.IsMatch(s, "^content/worlds/stadiums/" + club + @"_(\d+)/" + club + @"_\1$")).ToList();
            if (donors.Count != 1) throw new InvalidOperationException($"{donors.Count} donorwerelden voor {world}");
            return donors[0];
        }

        // De GUIDs (16 B) in het enige array van worldlistreport.
        static List<byte[]> BuiltWorlds(RiffEbx e)
        {
            var ed = new EbxEditor(e);
            // Any other array count throws rather than guessing which array holds the GUIDs.
            if (ed.Arrays.Count != 1) throw new InvalidOperationException($"worldlistreport: {ed.Arrays.Count} arrays, verwacht alleen BuiltWorlds");
            var arr = ed.Arrays[0];
            return Enumerable.Range(0, arr.Count).Select(
                i => e.Payload.Skip(arr.Offset + SublevelKeyId * i).Take(SublevelKeyId).ToArray()).ToList();
        }

        // Een GUID aan BuiltWorlds toevoegen; het array blijft gesorteerd.
        public static byte[] AddBuiltWorld(byte[] data, byte[] guid)
        {
            var e = new RiffEbx(data);
            var have = BuiltWorlds(e);
            if (have.Any(h => h.SequenceEqual(guid))) return data;
            var ed = new EbxEditor(e);
            var arr = ed.Arrays[0];
            // A 16-byte slot goes at the array end, the count in the 4 bytes just before the data
            // is raised, and every slot is then rewritten in byte order, so where the slot went
            // does not matter.
            int insert = arr.Offset + SublevelKeyId * arr.Count;
            ed.Insert(insert, SublevelKeyId);
            arr.Count++;
            RiffEbx.WriteI32(e.Payload, arr.Offset - 4, arr.Count);
            have.Add(guid); have.Sort(CompareBytes);
            for (int i = 0; i < have.Count; i++)
                Buffer.BlockCopy(have[i], 0, e.Payload, arr.Offset + SublevelKeyId * i, SublevelKeyId);
            return ed.Done().Build();
        }

        static System.Collections.Generic.Dictionary<string, int> StringOffsets(RiffEbx e)
        {
            var map = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var kv in e.Strings()) map[kv.Value] = kv.Key;
            return map;
        }

        // Een kopie van het SubLevelDef-item van de donorwereld, met de nieuwe naam en sleutel.
        public static RiffEbx AddSublevelItem(RiffEbx e, string donorWorld, string newWorld, int key)
        {
            var ed = new EbxEditor(e);
            int strTarget = StringOffsets(e)[donorWorld];
            foreach (var a in ed.Arrays)
            {
                int item = -1;
                for (int i = 0; i < a.Count; i++)
                    if (ed.Rel.TryGetValue(a.Offset + i * SublevelDefItem, out int t) && t == strTarget) { item = i; break; }
                if (item < 0) continue;
                int f = a.Offset + a.Count * SublevelDefItem;
                ed.AppendElement(a, item, SublevelDefItem);
                ed.Rel[f] = ed.AddString(newWorld);
                RiffEbx.WriteI32(e.Payload, f + SublevelKeyId, key);
                ed.Check();
                return ed.Done();
            }
            throw new InvalidOperationException("geen SubLevelDefItem voor " + donorWorld);
        }

        // Een kopie van de subworld-instance van de donorbundle, ook in elk array dat ernaar
        // verwijst. Zonder flags: de bovenste byte van de donor + CRC32 van de nieuwe naam.
        public static RiffEbx AddSubworldReference(RiffEbx e, string donorBundle, string newBundle, uint? flags = null)
        {
            var ed = new EbxEditor(e);
            int target = StringOffsets(e)[donorBundle];
            // First throws when no instance's bundle field refers to the donor name.
            int subworld = e.InstanceOffsets.First(o => ed.Rel.TryGetValue(o + SubworldBundle, out int r) && r == target);
            var points = new List<(EbxArray a, int i, int w)>();
            foreach (var ar in ed.Arrays)
            {
                // Pointer arrays use an 8-byte stride; any other array takes PropertyConnection
                // from its first matching field. A reference at array offset + 0x48 with stride
                // 0x20 lands in element 2; fields past Count times the stride are ignored.
                int slot = ar.Flags == ArrayOfPointers ? 0x8 : 0x0;
                foreach (int f in ed.FieldOrder)
                    if (ed.Rel[f] == subworld && f >= ar.Offset)
                    {
                        if (slot == 0) slot = PropertyConnection;
                        if (f < ar.Offset + ar.Count * slot) points.Add((ar, (f - ar.Offset) / slot, slot));
                    }
            }
            if (flags == null)
            {
                uint parent = BitConverter.ToUInt32(e.Payload, subworld + SubworldFlags);
                // Donor flags 0xAB123456 keep 0xAB000000 and take their low 24 bits from the
                // CRC-32 of the new name's UTF-8 bytes.
                flags = (parent & 0xFF000000) | (Crc32(System.Text.Encoding.UTF8.GetBytes(newBundle)) & 0xFFFFFF);
            }
            int el = ed.AddInstance(subworld, SubworldSize);
            RiffEbx.WriteU32(e.Payload, el + SubworldFlags, flags.Value);
            // Each element that referred to the donor is copied with that reference remapped to
            // the new instance.
            foreach (var (a, i, w) in points) ed.AppendElement(a, i, w, new Dictionary<int, int> { [subworld] = el });
            // The new instance gets its own copy of the donor's parents array instead of sharing
            // it.
            var parents = ed.CopyArray(ed.ArrayAt(ed.Rel[el + SubworldParents]), SharedBundleReference);
            ed.Rel[el + SubworldParents] = parents.Offset;
            ed.Rel[el + SubworldBundle] = ed.AddString(newBundle);
            ed.Check();
            return ed.Done();
        }

        static int CompareBytes(byte[] a, byte[] b)
        {
            // Unsigned bytes compared in order; when one array is a prefix of the other, the
            // shorter sorts first.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }

        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc32(byte[] data)
        {
            // Standard CRC-32 with all-ones start and final inversion; the ASCII bytes "123456789"
            // give 0xCBF43926.
            uint c = 0xFFFFFFFFu;
            foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
