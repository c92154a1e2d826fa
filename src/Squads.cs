/*
 * Finds the game's squad files in a settings folder and tells apart the ones that hold a team
 * whose league field has the BRINEMEX value. Scan reads each file whose name passes IsSquadName,
 * takes the title from the header and counts matching team records by walking a table directory,
 * field descriptors and bit-packed records. CleanUp and PutBack move files into and back out of a
 * backup subfolder of that folder, and Follow picks one from the mod state and turns any exception
 * into a single warning through the report callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    // De squad-bestanden van de game. Bestanden zonder BRINEMEX-team worden bij start met de mod
    // opzij gezet en bij start zonder mod teruggezet.
    public sealed class SquadFile { public string Path, Title; public DateTime Time; public bool HasBrinemex; }

    public static class Squads
    {
        // Tabel- en veldnaam zoals ze in het squad-bestand staan.
        const string Table = "qdZF", LeagueField = "aQrQ";
        /// <summary>
        /// The league is stored with an offset: a raw field value of 3301 plus RangeLow (-1) gives
        /// 3300 and counts as a BRINEMEX team.
        /// </summary>
        const int BrinemexLeague = 3300, RangeLow = -1;
        public const string BackupFolder = "BRINEMEX - oude squads";
        static readonly string[] Kinds = {
            "Squads", "MatchDay"
        };
        /// <summary>
        /// "Squads1…" passes; "Squads" alone or "SquadsA" fails, since a digit must follow the
        /// prefix. The prefix case is ignored.
        /// </summary>
        static bool IsSquadName(string name) => Kinds.Any(k =>
            name.Length > k.Length && name.StartsWith(k, StringComparison.OrdinalIgnoreCase)
            && char.IsDigit(name[k.Length]));

        /// <summary>
        /// Read on every access, so the BRINEMEX_SQUADS_DIR variable, when set, overrides the
        /// default folder on the next call.
        /// </summary>
        public static string Folder =>
            Environment.GetEnvironmentVariable("BRINEMEX_SQUADS_DIR") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "EA SPORTS FC 27", "settings");

        // De squad-bestanden met titel en schrijftijd, nieuwste eerst.
        public static List<SquadFile> Scan()
        {
            var result = new List<SquadFile>();
            if (!Directory.Exists(Folder)) return result;
            foreach (string path in Directory.GetFiles(Folder))
            {
                if (!IsSquadName(Path.GetFileName(path))) continue;
                // Any read or parse error, including an index past the end of a malformed file,
                // drops only that file.
                try
                {
                    byte[] d = File.ReadAllBytes(path);
                    string title = Title(d);
                    if (title == null) continue;                 // geen FBCHUNKS-bestand
                    if (title.Length == 0) title = Path.GetFileName(path);   // geen titel, dan de bestandsnaam
                    result.Add(new SquadFile {
                        Path = path, Title = title, Time = File.GetLastWriteTime(path),
                        HasBrinemex = BrinemexTeams(d) > 0 });
                }
                catch (Exception) { }
            }
            return result.OrderByDescending(s => s.Time).ToList();
        }

        // Squad-bestanden beginnen met "FBCHUNKS"; de titel loopt vanaf byte 18 tot de eerste nul.
        static string Title(byte[] d)
        {
            // Files under 64 bytes or without the magic give null, which Scan treats as "not a
            // squad file".
            if (d.Length < 64 || Encoding.ASCII.GetString(d, 0, 8) != "FBCHUNKS") return null;
            int end = Array.IndexOf(d, (byte)0, 18);
            // No zero after byte 18, or a zero right at 18, both give an empty title, which Scan
            // replaces by the file name.
            return end <= 18 ? "" : Encoding.UTF8.GetString(d, 18, end - 18);
        }

        // Het aantal records in de teamtabel waarvan het competitieveld de BRINEMEX (3300) is.
        public static int BrinemexTeams(byte[] d)
        {
            int ei = IndexOf(d, new byte[] { 0x44, 0x42, 0, 8, 0, 0, 0, 0 });    // "DB"
            if (ei < 0) return 0;
            int count = BitConverter.ToInt32(d, ei + 16);
            // After the marker: entry count at +16, 8-byte entries from +24 (4-byte table name,
            // 4-byte offset), then 4 more bytes before the area the offsets count from. With 3
            // entries that area starts at ei+52.
            int strs = ei + 24 + 8 * count + 4;
            for (int e = 0; e < count; e++)
            {
                int entry = ei + 24 + 8 * e;
                if (Encoding.ASCII.GetString(d, entry, 4) != Table) continue;
                int ts = strs + BitConverter.ToInt32(d, entry + 4);
                int recSize = BitConverter.ToInt32(d, ts + 4);
                // The table holds its record size at +4, a 16-bit record count at +16 and a
                // one-byte field count at +24.
                int recs = BitConverter.ToUInt16(d, ts + 16), fields = d[ts + 24];
                int bit = -1, bits = 0;
                for (int f = 0; f < fields; f++)
                {
                    // Field descriptors are 16 bytes each from +36: bit offset at +4, name at +8,
                    // bit width at +12. If the name occurs twice, the last one wins.
                    int fd = ts + 36 + 16 * f;
                    if (Encoding.ASCII.GetString(d, fd + 8, 4) != LeagueField) continue;
                    bit = BitConverter.ToInt32(d, fd + 4);
                    bits = BitConverter.ToInt32(d, fd + 12);
                }
                // A missing league field or a width outside 1..32 ends the whole count with 0, not
                // just this table.
                if (bit < 0 || bits <= 0 || bits > 32) return 0;
                // Records start right after the descriptors. Only the first table named Table is
                // ever counted.
                int base_ = ts + 36 + 16 * fields;
                int n = 0;
                for (int rec = 0; rec < recs; rec++)
                    if (Field(d, base_ + rec * recSize, recSize, bit, bits) + RangeLow == BrinemexLeague) n++;
                return n;
            }
            return 0;
        }

        static long Field(byte[] d, int rec, int size, int bit, int bits)
        {
            ulong v = 0;
            // Gathers up to 8 little-endian bytes from byte bit/8, never past the record size,
            // then shifts and masks. For bit 13 and bits 12: start at byte 1, shift by 5, mask
            // 0xFFF.
            for (int b = bit / 8, i = 0; i < 8 && b + i < size; i++) v |= (ulong)d[rec + b + i] << (8 * i);
            return (long)(v >> (bit % 8) & ((1UL << bits) - 1));
        }

        static int IndexOf(byte[] d, byte[] pattern)
        {
            for (int i = 0; i <= d.Length - pattern.Length; i++)
            {
                int j = 0; while (j < pattern.Length && d[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // Squad-bestanden zonder BRINEMEX-team naar BackupFolder verplaatsen; een bestaand
        // exemplaar daar wordt overschreven.
        public static int CleanUp(IEnumerable<SquadFile> old)
        {
            string backup = Path.Combine(Folder, BackupFolder);
            int moved = 0;
            foreach (SquadFile s in old.Where(s => !s.HasBrinemex))
            {
                // Created inside the loop, so the backup folder only appears once a file is
                // actually moved.
                Directory.CreateDirectory(backup);
                string to = Path.Combine(backup, Path.GetFileName(s.Path));
                if (File.Exists(to)) File.Delete(to);
                // An IO error here propagates to the caller; files already moved stay in the
                // backup folder.
                File.Move(s.Path, to); moved++;
            }
            return moved;
        }

        public static int SetAside() => CleanUp(Scan());

        public static List<string> SetAsideFiles()
        {
            string backup = Path.Combine(Folder, BackupFolder);
            return Directory.Exists(backup)
                ? Directory.GetFiles(backup).Where(p => IsSquadName(Path.GetFileName(p))).ToList()
                : new List<string>();
        }

        // Opzijgezette bestanden terugzetten, tenzij er al een gelijknamig bestand staat.
        public static int PutBack()
        {
            int moved = 0;
            foreach (string p in SetAsideFiles())
            {
                string to = Path.Combine(Folder, Path.GetFileName(p));
                // A file whose name is already taken stays behind, which also keeps the backup
                // folder from being deleted below.
                if (!File.Exists(to)) { File.Move(p, to); moved++; }
            }
            // Een lege backupmap wordt verwijderd.
            string backup = Path.Combine(Folder, BackupFolder);
            // Removed only when fully empty; a failure here is ignored so the count is still
            // returned.
            try { if (Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup); }
            catch (Exception) { }
            return moved;
        }

        // Met de mod de bestanden zonder BRINEMEX-team opzij zetten, zonder de mod ze terugzetten.
        public static void Follow(bool modOn, Action<Level, string> report)
        {
            try
            {
                if (modOn)
                {
                    int n = SetAside();
                    if (n > 0) report(Level.Ok, T.S(
                        $"{n} squad-bestand(en) zonder de mod opzij gezet in \"{BackupFolder}\" (terug bij Start zonder mod)",
                        $"{n} squad file(s) without the mod set aside in \"{BackupFolder}\" (back with Start without mod)"));
                }
                else
                {
                    int n = PutBack();
                    if (n > 0) report(Level.Ok, T.S(
                        $"{n} squad-bestand(en) teruggezet uit \"{BackupFolder}\"",
                        $"{n} squad file(s) put back from \"{BackupFolder}\""));
                }
            }
            catch (Exception ex)
            {
                report(Level.Warn, T.S("Squad-bestanden verplaatsen lukte niet: ",
                                       "Moving the squad files failed: ") + ex.Message);
            }
        }
    }
}
