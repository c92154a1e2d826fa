/*
 * Finds career saves whose COMPAVGS and STAGEADVANCE tables do not match the current limits and
 * rewrites them. Current reads the limits, Mismatched turns each save into a Candidate, and
 * Convert backs each chosen save up before replacing it; Cli does the same for a single file from
 * the command line. Save decompresses the zstd frame and locates both tables in the last section.
 * It resizes them, recompresses the data and patches the header fields and the CRC32. Zstd binds a
 * bundled libzstd at run time and is loaded on first use.
 */
namespace IxdeTor;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Career saves remember the competition and stage limits they were started with: COMPAVGS (the remembered
/// averages of the competitions) and STAGEADVANCE (one row for every competition). This rebuilds both tables to
/// the current limits, keeps the rows each save has and adds the ones it lacks. The saves are zstd-compressed
/// FBCHUNKS files, so the end offset, the free space and the checksum in the header are realigned.
/// </summary>
public static class SaveLimits {
  /// <summary>
  /// Lookup table for Crc32, built on its first call and reused after that.
  /// </summary>
  static uint[] crcTable;
  /// <summary>
  /// Header position of a 32-bit count that Convert lowers by the number of bytes the data grew.
  /// </summary>
  const int FreePos = 158;
  /// Read the competition and stage limits; a value in the test file overrides the regular one.
  public static (int comp, int stage) Current() {
    // Defaults used when neither file sets a key. The test file is read second, so any value it
    // sets replaces the one from the regular file.
    int comp = 116, stage = 125;
    foreach (var n in new[] { "compdata_limits.txt", "compdata_limits_test.txt" }) {
      string file = Path.Combine(Backend.AppData, n);
      if (!File.Exists(file))
        continue;
      foreach (string line in File.ReadAllLines(file)) {
        // A line such as "0004 = 118" splits on spaces, tabs and '=' into ["0004", "118"]. Lines
        // with fewer than two tokens, or with a second token that is not an integer, are ignored.
        string[] t = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length >= 2 && int.TryParse(t[1], out int v)) {
          if (t[0].Equals("0004", StringComparison.OrdinalIgnoreCase))
            comp = v;
          else if (t[0].Equals("0200", StringComparison.OrdinalIgnoreCase))
            stage = v;
        }
      }
    }
    return (comp, stage);
  }

  /// <summary>
  /// The environment variable, when set, replaces the default settings folder under local
  /// application data.
  /// </summary>
  public static string SavesFolder =>
      Environment.GetEnvironmentVariable("BRINEMEX_SAVES_DIR") ??
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EA SPORTS FC 27", "settings");

  public static string BackupFolder => Path.Combine(Backend.AppData, "save_backups");


  /// <summary>
  /// Returns the saves that need converting, newest first. One unreadable save is reported at Info
  /// level and skipped, while a failure to list the folder is reported as a warning and returns
  /// whatever was found.
  /// </summary>
  public static List<Candidate> Mismatched((int comp, int stage) want, Action<Level, string> report) {
    var found = new List<Candidate>();
    // May be null; SameCompetitions is then left null and Fits is false.
    List<int> idsNow = LegacyMergeLimits.Ids();
    try {
      if (!Directory.Exists(SavesFolder))
        return found;
      // .zendetia-tmp files are the temporaries Convert writes and are not saves.
      foreach (string f in Directory.GetFiles(SavesFolder, "CmMgrC*").Where(p => !p.EndsWith(".zendetia-tmp"))) {
        try {
          byte[] data = File.ReadAllBytes(f);
          var save = new Save(data);
          Info info = save.Info();
          // A save already at the wanted sizes with an averages row for every competition needs
          // nothing and is left out.
          if (info.CompAvgs == want.comp && info.StageAdvance == want.stage && info.MissingAvgs.Count == 0)
            continue;
          bool? same = idsNow == null ? (bool?)null : save.CompetitionIds().SequenceEqual(idsNow);
          // Fits requires the same competition list as today and a competition count that is no
          // larger than either limit. Those are the conditions under which Save.Resize will not
          // reject the table.
          found.Add(new Candidate {
            Path = f,
            Name = Path.GetFileName(f),
            Title = TitleOf(data),
            Saved = File.GetLastWriteTime(f),
            Info = info,
            SameCompetitions = same,
            Fits = same == true && info.Competitions <= want.comp && info.Competitions <= want.stage
          });
        } catch (Exception ex) {
          report(Level.Info, T.S("Carrièresave " + Path.GetFileName(f) + " niet nagekeken: " + ex.Message,
                                 "Career save " + Path.GetFileName(f) + " not checked: " + ex.Message));
        }
      }
    } catch (Exception ex) {
      report(Level.Warn, T.S("Carrièresaves niet nagekeken: " + ex.Message, "Career saves not checked: " + ex.Message));
    }
    return found.OrderByDescending(c => c.Saved).ToList();
  }

  /// <summary>
  /// The title is read as UTF-8 from offset 18 up to the first zero byte within the next 64 bytes.
  /// If there is none, all 64 bytes are used, since (82 - 18) = 64.
  /// </summary>
  static string TitleOf(byte[] d) {
    int end = Array.IndexOf(d, (byte)0, 18, 64);
    return Encoding.UTF8.GetString(d, 18, (end < 0 ? 82 : end) - 18);
  }

  /// <summary>
  /// Each save is handled on its own, so a failure is reported and the loop moves on to the next
  /// one.
  /// </summary>
  public static void Convert(IEnumerable<Candidate> chosen, (int comp, int stage) want, Action<Level, string> report) {
    foreach (Candidate c in chosen) {
      try {
        byte[] data = File.ReadAllBytes(c.Path);
        var save = new Save(data);
        Info was = save.Info();
        Directory.CreateDirectory(BackupFolder);
        string backup = Path.Combine(BackupFolder, c.Name + "_" + was.CompAvgs + "_" + was.StageAdvance + "_" +
                  DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // The backup name carries the old sizes and a timestamp. overwrite: false makes the copy
        // throw rather than replace an existing backup, and that throw aborts this save before it
        // is changed.
        File.Copy(c.Path, backup, overwrite: false);
        byte[] converted = save.Convert(want.comp, want.stage);
        // The converted bytes are parsed again and checked, so a result that does not read back
        // with the wanted sizes is never written over the save.
        Info now = new Save(converted).Info();
        if (now.CompAvgs != want.comp || now.StageAdvance != want.stage || now.MissingAvgs.Count > 0)
          throw new InvalidDataException("read back " + now);
        // The result goes to a temporary file first and is then copied over the save. Mismatched
        // skips this temporary name.
        string tmp = c.Path + ".zendetia-tmp";
        File.WriteAllBytes(tmp, converted);
        File.Copy(tmp, c.Path, overwrite: true);
        File.Delete(tmp);
        report(Level.Ok, T.S("Save \"" + c.Title + "\" aangepast aan de competitielimieten van nu (" + was + " → " + want.comp +
                "/" + want.stage + ")" + (was.MissingAvgs.Count > 0 ? ", " + was.MissingAvgs.Count + " ontbrekende competitie(s) erbij" : "") +
                ". Het origineel staat in " + backup + ".",
                "Save \"" + c.Title + "\" adjusted to today's competition limits (" + was + " → " + want.comp + "/" +
                want.stage + "). The original is in " + backup + "."));
      } catch (Exception ex) {
        report(Level.Warn, T.S("Save \"" + c.Title + "\" niet aangepast: " + ex.Message, "Save \"" + c.Title + "\" not adjusted: " + ex.Message));
      }
    }
  }

  /// Command line: dump a save, or write it converted.
  public static int Cli(string[] args, Action<string> log) {
    // args[1] is the save path. A missing path or file prints the usage line and returns 2.
    string file = args.Length > 1 ? args[1] : null;
    if (file == null || !File.Exists(file)) {
      log("--save-limits <save> [--to 118,127] [--out file]");
      return 2;
    }

    var save = new Save(File.ReadAllBytes(file));
    Info i = save.Info();
    log(Path.GetFileName(file) + ": COMPAVGS " + i.CompAvgs + ", STAGEADVANCE " + i.StageAdvance + ", " + i.Competitions +
        " competitions" + (i.MissingAvgs.Count > 0 ? ", COMPAVGS lacks " + string.Join(", ", i.MissingAvgs) : ""));
    // Without "--to" followed by a value, the run only reports. With it, "118,127" becomes
    // COMPAVGS 118 and STAGEADVANCE 127; int.Parse throws on a non-number.
    int at = Array.IndexOf(args, "--to");
    if (at < 0 || at + 1 >= args.Length)
      return 0;
    int[] want = args[at + 1].Split(',').Select(int.Parse).ToArray();
    int o = Array.IndexOf(args, "--out");
    // Without "--out", the result is written next to the input with ".converted" appended.
    string outFile = o >= 0 && o + 1 < args.Length ? args[o + 1] : file + ".converted";
    File.WriteAllBytes(outFile, save.Convert(want[0], want[1]));
    log("written " + outFile + ": " + new Save(File.ReadAllBytes(outFile)).Info());
    return 0;
  }

  /// <summary>
  /// Table-driven reflected CRC-32, the kind used by zlib. The register starts at all ones and is
  /// inverted at the end.
  /// </summary>
  static uint Crc32(byte[] d, int at, int len) {
    if (crcTable == null) {
      crcTable = new uint[256];
      for (uint n = 0; n < 256; n++) {
        uint c = n;
        for (int k = 0; k < 8; k++)
          c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        crcTable[n] = c;
      }
    }

    uint x = 0xFFFFFFFF;
    for (int i = at; i < at + len; i++)
      x = crcTable[(x ^ d[i]) & 0xFF] ^ (x >> 8);
    return x ^ 0xFFFFFFFF;
  }

  /// <summary>
  /// One parsed save. The raw field holds the decompressed data and is replaced as Convert resizes
  /// tables, so a Save should be converted only once.
  /// </summary>
  internal sealed class Save {
    /// <summary>
    /// The zstd frame magic number, as it appears in the file.
    /// </summary>
    static readonly byte[] Magic = { 0x28, 0xB5, 0x2F, 0xFD };
    readonly byte[] data;
    readonly int frame;
    readonly long rawSize, compSize;
    byte[] raw;
    int endPos, endOff, lastSection;

    public Save(byte[] d) {
      data = d;
      // Files shorter than 4096 bytes, or without the FBCHUNKS signature at the start, are
      // rejected.
      if (d.Length < 4096 || Encoding.ASCII.GetString(d, 0, 8) != "FBCHUNKS")
        throw new InvalidDataException("not an FC career save");
      frame = IndexOf(d, Magic, 0);
      if (frame < 16)
        throw new InvalidDataException("no zstd frame");
      // The two 64-bit sizes stored just before the frame. Decompressed sizes above 64 MiB, or
      // frames that run past the file with their 8-byte trailer, are rejected.
      rawSize = BitConverter.ToInt64(d, frame - 16);
      compSize = BitConverter.ToInt64(d, frame - 8);
      if (rawSize <= 0 || rawSize > 64 << 20 || compSize <= 0 || frame + compSize + 8 > d.Length)
        throw new InvalidDataException("sizes");
      // The trailer after the frame must begin with 00 01 00. Convert copies all 8 of its bytes
      // unchanged.
      if (d[frame + compSize] != 0 || d[frame + compSize + 1] != 1 || d[frame + compSize + 2] != 0)
        throw new InvalidDataException("unknown trailer");
      raw = Zstd.Decompress(d, frame, (int)compSize, (int)rawSize);
      Sections();
    }

    /// The index of (offset, id) records, right below the frame, whose offsets rise in order; the record
    /// after the last one holds the end offset of the data.
    void Sections() {
      List<(int pos, int off)> sections = new List<(int pos, int off)>();
      // Scans in 4-byte steps. A record is an int32 offset followed by a lowercase ASCII letter
      // and three bytes that are each a lowercase letter or zero; its offset must lie inside the
      // data and exceed the previous record's offset.
      for (int p = 1024; p < frame - 8; p += 4) {
        int off = BitConverter.ToInt32(data, p);
        if (data[p + 4] >= 97 && data[p + 4] <= 122 &&
            Enumerable.Range(5, 3).All(k => data[p + k] == 0 || (data[p + k] >= 97 && data[p + k] <= 122)) &&
            off > 0 && off < rawSize && (sections.Count == 0 || off > sections[sections.Count - 1].off)) {
          // Records must follow each other every 8 bytes. At a gap, a run of 10 or more is kept
          // and the scan ends; a shorter run is dropped and a new run starts.
          if (sections.Count > 0 && p != sections[sections.Count - 1].pos + 8) {
            if (sections.Count >= 10)
              break;
            sections.Clear();
          }
          sections.Add((p, off));
        }
      }
      if (sections.Count < 10)
        throw new InvalidDataException("section table not found");
      // The int32 right after the last record is the end offset of the data. Table searches only
      // below it, and Convert moves it by the growth.
      endPos = sections[sections.Count - 1].pos + 8;
      endOff = BitConverter.ToInt32(data, endPos);
      lastSection = sections[sections.Count - 1].off;
      if (endOff <= lastSection)
        throw new InvalidDataException("no end offset");
    }

    /// <summary>
    /// An empty row is all zeros except for a final 01. For example, Empty(9) is eight zero bytes
    /// followed by 01.
    /// </summary>
    static byte[] Empty(int size) {
      var e = new byte[size];
      e[size - 1] = 1;
      return e;
    }

    /// The largest table of rows of the given size in the last section, each ending in FF 01 and starting
    /// with a rising u16 id from 1, followed by its empty rows.
    (int at, List<int> ids, int empty) Table(int size) {
      byte[] row0 = Empty(size);
      var best = (at: -1, ids: (List<int>)null, empty: 0);
      // Each FF 01 pair from the last section onward is taken as the end of a table's first row.
      // With size 9, an FF 01 at 1007 puts that row's start at 1000.
      int from = Find(raw, 0xFF, 0x01, lastSection);
      while (from >= 0 && from < endOff) {
        int start = from - (size - 2);
        var ids = new List<int>();
        int i = 0, prev = -1;
        // Rows are counted while each ends in FF 01 and its little-endian u16 id is higher than
        // the one before. A repeated or falling id ends the run.
        while (start + size * (i + 1) <= raw.Length && raw[start + size * i + size - 2] == 0xFF && raw[start + size * i + size - 1] == 0x01) {
          int id = raw[start + size * i] | raw[start + size * i + 1] << 8;
          if (id <= prev)
            break;
          prev = id;
          ids.Add(id);
          i++;
        }
        int empty = 0;
        // Empty rows must follow the last used row directly. They count toward the table size but
        // not toward its ids.
        while (start + size * (i + empty + 1) <= raw.Length && Same(raw, start + size * (i + empty), row0))
          empty++;
        // Only runs of at least 50 rows that start at id 1 qualify, and the longest one wins. A
        // tie keeps the run found first.
        if (i >= 50 && ids[0] == 1 && (best.ids == null || i > best.ids.Count))
          best = (start, ids, empty);
        // The search resumes past the whole run. Math.Max makes it advance by at least one row
        // when no row matched.
        from = Find(raw, 0xFF, 0x01, start + size * Math.Max(i + empty, 1));
      }
      if (best.ids == null)
        throw new InvalidDataException((size == 9 ? "COMPAVGS" : "STAGEADVANCE") + " not found");
      return best;
    }

    /// <summary>
    /// The competition list is read from STAGEADVANCE, the 15-byte table.
    /// </summary>
    public List<int> CompetitionIds() => Table(15).ids;

    /// <summary>
    /// Each size is the used rows plus the empty rows after them. MissingAvgs lists the
    /// competitions that appear in STAGEADVANCE but not in COMPAVGS, in ascending order.
    /// </summary>
    public Info Info() {
      var avgs = Table(9);
      var stages = Table(15);
      return new Info {
        CompAvgs = avgs.ids.Count + avgs.empty,
        StageAdvance = stages.ids.Count + stages.empty,
        Competitions = stages.ids.Count,
        MissingAvgs = stages.ids.Except(avgs.ids).OrderBy(x => x).ToList()
      };
    }

    /// <summary>
    /// Returns a new file image of the same length as the input. It also replaces raw, so this Save
    /// no longer matches the original data.
    /// </summary>
    public byte[] Convert(int compAvgs, int stageAdvance) {
      var avgs = Table(9);
      var stages = Table(15);
      // COMPAVGS must come first. STAGEADVANCE is resized first because a change later in the
      // buffer leaves avgs.at valid, whereas resizing COMPAVGS first would shift stages.at.
      if (avgs.at > stages.at)
        throw new InvalidDataException("tables in another order");

      // the table that has grown moves everything after it
      int delta = Resize(stages.at, 15, stages.ids.Count, stages.empty, stageAdvance, null);

      // preserve the remembered averages; competitions that lack a row get an empty one
      var rows = new List<byte[]>();
      // Existing averages rows are kept byte for byte.
      for (int i = 0; i < avgs.ids.Count; i++)
        rows.Add(raw.Skip(avgs.at + 9 * i).Take(9).ToArray());
      foreach (int id in stages.ids.Except(avgs.ids))
        rows.Add(new byte[] { (byte)id, (byte)(id >> 8), 0, 0, 0, 0, 0, 0xFF, 0x01 });
      // Rows are sorted by id so the rebuilt table keeps rising ids and is found again by Table.
      rows = rows.OrderBy(r => r[0] | r[1] << 8).ToList();
      delta += Resize(avgs.at, 9, avgs.ids.Count, avgs.empty, compAvgs, rows);

      byte[] nr = new byte[rawSize];
      // The buffer is cut back to rawSize, so growth pushes the same number of bytes off the end.
      // Those bytes must all be zero. If the data shrank, the new array pads the end with zeros
      // instead.
      if (delta > 0)
        for (int i = raw.Length - delta; i < raw.Length; i++)
          if (raw[i] != 0)
            throw new InvalidDataException("no room at the end of the save's data");
      Buffer.BlockCopy(raw, 0, nr, 0, (int)Math.Min(rawSize, raw.Length));
      raw = nr;
      byte[] compressed = Zstd.Compress(raw);
      // The output keeps the input file's length and the header bytes before the frame. If the
      // recompressed frame and its trailer do not fit, the conversion fails.
      byte[] outData = new byte[data.Length];
      if (frame + compressed.Length + 8 > outData.Length)
        throw new InvalidDataException("does not fit in the file");
      Buffer.BlockCopy(data, 0, outData, 0, frame);
      // The end offset moves by the growth and the count at FreePos drops by the same amount. The
      // decompressed size is left alone because the data was kept at rawSize.
      BitConverter.GetBytes(endOff + delta).CopyTo(outData, endPos);
      BitConverter.GetBytes(BitConverter.ToInt32(data, FreePos) - delta).CopyTo(outData, FreePos);
      BitConverter.GetBytes((long)compressed.Length).CopyTo(outData, frame - 8);
      Buffer.BlockCopy(compressed, 0, outData, frame, compressed.Length);
      // The 8 trailer bytes follow the new frame, and any bytes after them stay zero.
      Buffer.BlockCopy(data, frame + (int)compSize, outData, frame + compressed.Length, 8);
      // Finds the second "BNRY" marker. It is searched in the output but read at the same position
      // in the input.
      int bnry = IndexOf(outData, Encoding.ASCII.GetBytes("BNRY"), IndexOf(outData, Encoding.ASCII.GetBytes("BNRY"), 0) + 4);
      // The stored checksum is first checked against the CRC32 of the input from the marker to the
      // end. This makes sure the field 32 bytes before the marker really holds that checksum
      // before it is overwritten with the output's CRC32.
      if (BitConverter.ToUInt32(data, bnry - 32) != Crc32(data, bnry, data.Length - bnry))
        throw new InvalidDataException("CRC32 not where expected");
      BitConverter.GetBytes(Crc32(outData, bnry, outData.Length - bnry)).CopyTo(outData, bnry - 32);
      return outData;
    }

    /// Replace a table of `size`-byte rows with one of `want` rows: the given rows (or the existing ones),
    /// then empty rows. Returns how much the data grew.
    int Resize(int start, int size, int used, int empty, int want, List<byte[]> rows) {
      // Rows beyond want throw rather than being dropped.
      int have = rows == null ? used : rows.Count;
      if (have > want)
        throw new InvalidDataException(have + " competitions do not fit in " + want + " rows");
      // Without given rows, the first used rows are copied from raw. In both cases, the rows from
      // have up to want are filled with Empty rows.
      byte[] grown = new byte[size * want];
      if (rows == null)
        Buffer.BlockCopy(raw, start, grown, 0, size * used);
      else
        for (int i = 0; i < rows.Count; i++)
          Buffer.BlockCopy(rows[i], 0, grown, size * i, size);
      byte[] e = Empty(size);
      for (int i = have; i < want; i++)
        Buffer.BlockCopy(e, 0, grown, size * i, size);
      // The old table spans its used and empty rows. Bytes after it are moved to follow the new
      // table.
      int at = size * (used + empty);
      byte[] next = new byte[raw.Length - at + grown.Length];
      Buffer.BlockCopy(raw, 0, next, 0, start);
      Buffer.BlockCopy(grown, 0, next, start, grown.Length);
      Buffer.BlockCopy(raw, start + at, next, start + grown.Length, raw.Length - start - at);
      raw = next;
      // For example, size 15, used 116, empty 0 and want 125 give 1875 - 1740 = 135 bytes of
      // growth. A negative result means the table shrank.
      return grown.Length - at;
    }

    static bool Same(byte[] a, int at, byte[] b) {
      for (int i = 0; i < b.Length; i++)
        if (a[at + i] != b[i])
          return false;
      return true;
    }

    /// <summary>
    /// Returns the first position at or after from where x is immediately followed by y, or -1. A
    /// negative from is treated as 0.
    /// </summary>
    static int Find(byte[] a, byte x, byte y, int from) {
      for (int i = Math.Max(from, 0); i + 1 < a.Length; i++)
        if (a[i] == x && a[i + 1] == y)
          return i;
      return -1;
    }

    /// <summary>
    /// Plain forward search for a byte pattern; returns -1 when it is not found.
    /// </summary>
    static int IndexOf(byte[] a, byte[] pat, int from) {
      for (int i = from; i <= a.Length - pat.Length; i++) {
        int k = 0;
        while (k < pat.Length && a[i + k] == pat[k])
          k++;
        if (k == pat.Length)
          return i;
      }
      return -1;
    }
  }

  /// <summary>
  /// Sizes of both tables as found in a save. ToString shows them as COMPAVGS/STAGEADVANCE.
  /// </summary>
  public sealed class Info {
    public int CompAvgs, StageAdvance, Competitions;
    public List<int> MissingAvgs = new List<int>();
    public override string ToString() => CompAvgs + "/" + StageAdvance;
  }

  /// <summary>
  /// A save offered for conversion, with its title, last write time and parsed sizes.
  /// </summary>
  public sealed class Candidate {
    public string Path, Name, Title;
    public DateTime Saved;
    public Info Info;
    public bool Fits;
    /// false when its competitions differ from today's list, null when that list is unknown
    public bool? SameCompetitions;
  }

  /// libzstd, unpacked from the launcher's resources and called directly.
  static class Zstd {
    /// <summary>
    /// Delegates bound once by Load and shared by all calls.
    /// </summary>
    static DecompressF decompress;
    static IsErrorF isError;
    static GetErrorNameF errorName;
    static CreateCCtxF createCCtx;
    static FreeCCtxF freeCCtx;
    static SetParameterF setParameter;
    static Compress2F compress2;
    static BoundF bound;

    [ DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode) ]
    static extern IntPtr LoadLibrary(string f);

    [ DllImport("kernel32.dll", CharSet = CharSet.Ansi) ]
    static extern IntPtr GetProcAddress(IntPtr m, string n);

    [ StructLayout(LayoutKind.Auto) ]
    internal struct Library {
      /// <summary>
      /// Handle returned by LoadLibrary. Function reads it to look up exports.
      /// </summary>
      public IntPtr Module;
    }

    /// <summary>
    /// decompress is bound last, so if any lookup throws, the next call runs Load again.
    /// </summary>
    static void Load() {
      if (decompress != null)
        return;
      string dir = Path.Combine(Backend.AppData, "bin");
      string f = Path.Combine(dir, "libzstd-1.5.6.dll");
      if (!File.Exists(f)) {
        Directory.CreateDirectory(dir);
        // The DLL resource is written to a ".part" file and then moved into place, so a copy that
        // stops halfway never appears under the final name.
        string part = f + ".part";
        using (Stream s = typeof(SaveLimits).Assembly.GetManifestResourceStream("zstd/libzstd.dll"))
        using (FileStream o = File.Create(part)) {
          if (s == null)
            throw new FileNotFoundException("libzstd.dll is not in the launcher");
          s.CopyTo(o);
        }
        File.Move(part, f, true);
      }

      var lib = new Library();
      lib.Module = LoadLibrary(f);
      if (lib.Module == IntPtr.Zero)
        throw new InvalidOperationException("libzstd could not be loaded");
      isError = Function<IsErrorF>("ZSTD_isError", ref lib);
      errorName = Function<GetErrorNameF>("ZSTD_getErrorName", ref lib);
      createCCtx = Function<CreateCCtxF>("ZSTD_createCCtx", ref lib);
      freeCCtx = Function<FreeCCtxF>("ZSTD_freeCCtx", ref lib);
      setParameter = Function<SetParameterF>("ZSTD_CCtx_setParameter", ref lib);
      compress2 = Function<Compress2F>("ZSTD_compress2", ref lib);
      bound = Function<BoundF>("ZSTD_compressBound", ref lib);
      decompress = Function<DecompressF>("ZSTD_decompress", ref lib);
    }

    /// <summary>
    /// Resolves an export by name and wraps it as a delegate. A missing export throws.
    /// </summary>
    internal static T Function<T>(string n, ref Library a) where T : Delegate {
      IntPtr p = GetProcAddress(a.Module, n);
      if (p == IntPtr.Zero)
        throw new InvalidOperationException("libzstd: no " + n);
      return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Every zstd result is passed through this check; an error code becomes an exception carrying
    /// the library's error name.
    /// </summary>
    static void Check(nuint r) {
      if (isError(r) != 0)
        throw new InvalidDataException("zstd: " + Marshal.PtrToStringAnsi(errorName(r)));
    }

    public static byte[] Decompress(byte[] src, int at, int len, int rawSize) {
      Load();
      byte[] outp = new byte[rawSize];
      // The source is pinned so that a pointer offset by at can be passed to the library. The
      // decompressed size must equal rawSize exactly.
      var h = GCHandle.Alloc(src, GCHandleType.Pinned);
      try {
        nuint r = decompress(outp, (nuint)rawSize, h.AddrOfPinnedObject() + at, (nuint)len);
        Check(r);
        if ((ulong)(long)r != (ulong)rawSize)
          throw new InvalidDataException("zstd: size");
      } finally {
        h.Free();
      }

      return outp;
    }

    /// <summary>
    /// A fresh compression context is made per call and always freed.
    /// </summary>
    public static byte[] Compress(byte[] src) {
      Load();
      IntPtr cx = createCCtx();
      try {
        // Four parameters are set on the context before compressing; each call's result goes
        // through Check.
        Check(setParameter(cx, 100, 3));
        Check(setParameter(cx, 101, 19));
        Check(setParameter(cx, 200, 1));
        Check(setParameter(cx, 201, 0));
        // The buffer is sized by the library's worst-case bound and then trimmed to the bytes
        // actually written.
        byte[] outp = new byte[(long)bound((nuint)src.Length)];
        nuint r = compress2(cx, outp, (nuint)outp.Length, src, (nuint)src.Length);
        Check(r);
        Array.Resize(ref outp, (int)r);
        return outp;
      } finally {
        freeCCtx(cx);
      }
    }

    /// <summary>
    /// All exports are declared with the Cdecl calling convention, and size_t maps to nuint.
    /// </summary>
    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate nuint DecompressF(byte[] dst, nuint cap, IntPtr src, nuint size);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate uint IsErrorF(nuint code);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate IntPtr GetErrorNameF(nuint code);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate IntPtr CreateCCtxF();

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate nuint FreeCCtxF(IntPtr c);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate nuint SetParameterF(IntPtr c, int param, int value);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate nuint Compress2F(IntPtr c, byte[] dst, nuint cap, byte[] src, nuint size);

    [ UnmanagedFunctionPointer(CallingConvention.Cdecl) ]
    delegate nuint BoundF(nuint size);
  }
}
