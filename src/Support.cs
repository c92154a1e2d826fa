/*
 * Turns two kinds of log file into classified lines for display, packs a support zip, and keeps
 * Lua scripts and data files in step with the launcher and the enabled mods. LogTail keeps a byte
 * offset between Read calls and returns only complete lines, each parsed with a runtime or
 * launcher pattern and tagged error, warning, ok or info. LogUpload.Build writes info.txt from
 * sections that each catch their own exceptions, then copies logs, settings and mod data, keeping
 * only the tail of large files. LuaScripts restores embedded scripts, mirrors mod scripts under a
 * FET_ prefix and removes ones no mod still has, and rewrites data files only when their content
 * differs. Most file errors are caught and logged or ignored; Run lets them reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxdeTor {

/// <summary>
/// Leest geregeld wat er in een logbestand bij is gekomen. Bij het eerste
/// lezen — en als het bestand opnieuw begint — begin je 384 KB van het eind.
/// Daarna alleen het nieuwste stuk, hooguit 4 MB per keer.
/// </summary>
internal sealed class LogTail {
    public const int StartBytes = 4096 * 96;
    /// <summary>
    /// 4096 * 1024 = 4,194,304 bytes caps one buffer; a larger backlog is drained over several Read
    /// calls, because offset only moves up to the last newline that was read.
    /// </summary>
    const int MaxRead = 4096 * 1024;
    /// <summary>
    /// Group 1 is the time of day without the date or milliseconds; group 2 is the message after
    /// the bracketed tag, with one optional leading space removed.
    /// </summary>
    static readonly Regex RuntimeRx = new Regex(@"^\[\d{4}-\d\d-\d\d (\d\d:\d\d:\d\d)\.\d{3}\] \[[^\]]*\] ?(.*)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Launcher lines are a time of day, exactly two spaces, then the message; anything else counts
    /// as a continuation line in Parse.
    /// </summary>
    static readonly Regex LauncherRx = new Regex(@"^(\d\d:\d\d:\d\d)  (.*)$", RegexOptions.Compiled);
    /// <summary>
    /// The leading (?i) covers every alternative, so "not active" matches as well, and so do Lua
    /// error markers such as "x.lua:12: ", "console:3: " and "stack traceback".
    /// </summary>
    static readonly Regex ErrorRx = new Regex(
        @"(?i)\b(error|errors|fout|failed|mislukt|exception|crash(ed)?|NOT active)\b" +
        @"|\.lua:\d+: |^console:\d+: |stack traceback", RegexOptions.Compiled);
    /// <summary>
    /// Whole words only: "warnings" does not match "warning", because the trailing \b fails before
    /// the "s".
    /// </summary>
    static readonly Regex WarnRx = new Regex(@"(?i)\b(warning|waarschuwing|not found|niet gevonden|" +
        @"ignored|overgeslagen|timeout|time-out)\b", RegexOptions.Compiled);
    // Eerst fout en waarschuwing, daarna deze.
    static readonly Regex OkRx = new Regex(@"(?i)\b(hooks active|ready in|loaded inside|actief|ingeladen)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Called again on every Read, so the file being followed can change; a different result resets
    /// the tail.
    /// </summary>
    readonly Func<string> path;
    /// <summary>
    /// Picks the regex, enables the "lua: " prefix, and turns off "---- " separator lines, which
    /// are only recognised in launcher logs.
    /// </summary>
    readonly bool runtime;
    string current;
    /// <summary>
    /// -1 means not positioned yet; otherwise it is the byte position just after the last newline
    /// consumed.
    /// </summary>
    long offset = -1;
    /// <summary>
    /// Classification of the last timestamped line, which Parse hands on to continuation lines,
    /// including across Read calls.
    /// </summary>
    LogKind lastKind;
    bool lastLua;

    public LogTail(Func<string> path, bool runtime) { this.path = path; this.runtime = runtime; }

    /// <summary>
    /// The path seen on the last Read; it may be null or name a file that does not exist.
    /// </summary>
    public string File => current;
    /// <summary>
    /// Cleared at the start of each Read; set when the path changed or the file became shorter than
    /// the stored offset.
    /// </summary>
    public bool Restarted { get; private set; }

    public List<LogLine> Read() {
        var lines = new List<LogLine>();
        Restarted = false;
        try {
            var p = path();
            // On the first call current is null, so any non-null path counts as a restart; null
            // compared with null does not.
            if (!string.Equals(p, current, StringComparison.OrdinalIgnoreCase)) {
                current = p; offset = -1; Restarted = true;
            }
            // A missing file leaves offset at -1, so when the file appears it is seeded from its
            // tail.
            if (p == null || !System.IO.File.Exists(p)) return lines;
            // ReadWrite and Delete sharing let the writing process keep appending, and rotate or
            // delete the file, while it is open here.
            using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite | FileShare.Delete)) {
                long len = fs.Length;
                bool seeded = false;
                // A length below offset means the file was truncated or replaced. Example: with
                // len 1,000,000, offset becomes 1,000,000 - 393,216 = 606,784 and seeded is true;
                // with len 200,000, offset is 0 and nothing is skipped.
                if (offset < 0 || len < offset) {
                    // A first read after a path change has already set Restarted; this covers a
                    // shrink of the same path.
                    if (offset >= 0) Restarted = true;
                    offset = Math.Max(0, len - StartBytes);
                    seeded = offset > 0;
                }
                if (len <= offset) return lines;
                // The cast cannot overflow because the value is at most MaxRead.
                int want = (int)Math.Min(len - offset, MaxRead);
                var buf = new byte[want];
                fs.Seek(offset, SeekOrigin.Begin);
                int got = 0;
                // FileStream.Read may return fewer bytes than asked, so it loops until the buffer
                // is full or the end is reached.
                while (got < want) {
                    int n = fs.Read(buf, got, want - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (got == 0) return lines;
                // Bytes after the last newline are an unfinished line; they stay before offset and
                // are read again next time.
                int nl = Array.LastIndexOf(buf, (byte)'\n', got - 1);
                if (nl < 0) {
                    // Geen nieuwe regel: nog niet uitgeschreven, of het
                    // beginnetje van een regel van meer dan 4 MB.
                    if (got == MaxRead) offset += got;
                    return lines;
                }
                int from = 0;
                if (seeded) {       // de eerste regel erna is mogelijk half
                    // Searching only up to nl always finds a newline, since nl is one, so from is
                    // at least 1; if nl is the only newline, nothing is parsed but offset still
                    // advances.
                    from = Array.IndexOf(buf, (byte)'\n', 0, nl + 1) + 1;
                }
                // Decoding only whole lines means a UTF-8 character is never split at the buffer's
                // end, even when the 4 MB cap cut the read.
                offset += nl + 1;
                // The text ends with '\n', so Split gives a trailing empty string, which the blank
                // check below drops.
                foreach (var raw in Encoding.UTF8.GetString(buf, from, nl + 1 - from)
                                              .Split('\n')) {
                    // Removes the '\r' of CRLF endings, which Split leaves on each line.
                    var l = raw.TrimEnd('\r');
                    if (l.Trim().Length == 0) continue;
                    lines.Add(Parse(l));
                }
            }
        } catch (Exception) {
            // Logboek weg of op slot: volgende ronde opnieuw.
        }
        return lines;
    }

    /// <summary>
    /// Continuation lines get no Time and More = true, and take the previous kind except that Ok
    /// becomes Info, so only the first line of an ok message stands out.
    /// </summary>
    internal LogLine Parse(string l) {
        if (!runtime && l.StartsWith("---- "))
            return new LogLine { Text = l.Substring(5).Trim(), Kind = LogKind.Separator };
        var m = (runtime ? RuntimeRx : LauncherRx).Match(l);
        if (!m.Success)    // vervolgregel
            return new LogLine { Text = l.TrimEnd(), Kind = lastKind == LogKind.Ok ? LogKind.Info : lastKind,
                                 Lua = lastLua, More = true };
        string msg = m.Groups[2].Value;
        // Only runtime logs carry the "lua: " marker; it is removed from the text and kept as the
        // Lua flag.
        bool lua = runtime && msg.StartsWith("lua: ");
        if (lua) msg = msg.Substring(5);
        // Example: "[<date> 12:00:01.123] [I] lua: a.lua:5: nil value" gives Time "12:00:01", Text
        // "a.lua:5: nil value", Lua true and Kind Error, through the ".lua:\d+: " alternative.
        return new LogLine { Time = m.Groups[1].Value, Text = msg, Kind = lastKind = Classify(msg),
                             Lua = lastLua = lua };
    }

    /// <summary>
    /// The order decides ties: "Mods ready in 3 s, 1 warning" is Warn, not Ok, and "load failed,
    /// file not found" is Error.
    /// </summary>
    internal static LogKind Classify(string text) =>
        ErrorRx.IsMatch(text) ? LogKind.Error :
        WarnRx.IsMatch(text)  ? LogKind.Warn :
        OkRx.IsMatch(text)    ? LogKind.Ok : LogKind.Info;
}

/// <summary>
/// Het logboek inpakken voor iemand anders: een overzicht van de
/// installatie, het logboek uit het scherm, de logbestanden van de launcher
/// van de laatste dagen, brinemex_runtime.log, de instellingen en de
/// modgegevens uit de spelmap.
/// </summary>
public static class LogUpload {
    /// <summary>
    /// 2 &lt;&lt; 20 = 2,097,152 bytes; Copy keeps only the last 2 MB of each runtime log.
    /// </summary>
    const long RuntimeLogMax = 2 << 20;
    /// <summary>
    /// Compared with each launcher log's last write time, not with its name.
    /// </summary>
    const int LogDays = 3;

    /// <summary>
    /// Both texts name the three-day window themselves; they do not read LogDays.
    /// </summary>
    public static string What => T.S(
        "Het logboek van de launcher (laatste 3 dagen), brinemex_runtime.log uit het spel en een overzicht van je installatie: Windows-versie en -gebruikersnaam, mappen, de exe en Core-map van FC 27, je mods en hun volgorde, squad-bestanden, Live Editor en virusscanners. Geen wachtwoorden en geen bestanden van het spel.",
        "The launcher's log (last 3 days), brinemex_runtime.log from the game and an overview of your installation: Windows version and user name, folders, FC 27's exe and Core folder, your mods and their order, squad files, Live Editor and virus scanners. No passwords and no game files.");

    public static byte[] Build(Env env, IEnumerable<string> lines) {
        using (var ms = new MemoryStream()) {
            // leaveOpen true keeps ms usable after the archive is disposed, and disposing is what
            // writes the zip's central directory.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                Text(zip, "info.txt", Info(env));
                // Null lines give an empty logboek_nu.txt instead of failing.
                Text(zip, "logboek_nu.txt", string.Join(Environment.NewLine, lines ?? Enumerable.Empty<string>()));
                try {               // alles wat de laatste drie dagen is bijgekomen
                    // Launcher logs are copied whole (long.MaxValue); a failure listing the folder
                    // drops them all, while Copy catches its own errors per file.
                    if (Directory.Exists(LogFile.Dir))
                        foreach (var f in new DirectoryInfo(LogFile.Dir).GetFiles("launcher_*.log")
                                                 .Where(f => f.LastWriteTime > DateTime.Now.AddDays(-LogDays)))
                            Copy(zip, "logboek/" + f.Name, f.FullName, long.MaxValue);
                } catch (Exception) { }
                var runtimes = LogUpload.RuntimeLogs(env);
                // Where runs before Select, so numbering counts only existing files: if the first
                // candidate is missing, the second one is stored as brinemex_runtime.log.
                foreach (var (p, i) in runtimes.Where(File.Exists).Select((p, i) => (p, i)))
                    Copy(zip, i == 0 ? "brinemex_runtime.log" : $"brinemex_runtime_{i + 1}.log", p, RuntimeLogMax);
                // Limits: 1 << 16 = 65,536 bytes here and for compdata_limits.txt, 1 << 18 =
                // 262,144 for Mods.json and 1 << 20 = 1,048,576 for active.json; larger files keep
                // only their tail.
                Copy(zip, "brinemex_settings.json", BrinemexOptions.File_, 1 << 16);
                Copy(zip, "compdata_limits.txt", Path.Combine(Backend.AppData, "compdata_limits.txt"), 1 << 16);
                if (env?.GameDir != null) {
                    Copy(zip, "ZENDETIAModData_mods.json", Path.Combine(env.GameDir, "ZENDETIAModData", "Mods.json"), 1 << 18);
                    Copy(zip, "ZENDETIAModData_active.json", Path.Combine(env.GameDir, "ZENDETIAModData", "active.json"), 1 << 20);
                }
            }
            // Runs after the inner using has closed the archive, so the bytes form a complete zip.
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Up to three candidates, with the game folder dropped when it is unknown; case-insensitive
    /// Distinct keeps one entry when two of them are the same path, and the order sets the
    /// numbering in Build.
    /// </summary>
    public static List<string> RuntimeLogs(Env env) => new[] {
        Path.Combine(Brand.LocalAppData, "ZENDETIA Launcher", "brinemex_runtime.log"),
        Path.Combine(Backend.AppData, "brinemex_runtime.log"),
        env?.GameDir == null ? null : Path.Combine(env.GameDir, "brinemex_runtime.log"),
    }.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// kv appends "key: value" lines; Section writes a "== title ==" header and runs its body, so a
    /// failing section ends with "(fout: message)" and the next one still runs.
    /// </summary>
    static string Info(Env env) {
        var sb = new StringBuilder();
        void kv(string k, object v) => sb.Append(k).Append(": ").Append(v).AppendLine();
        Section("Launcher", () => {
            kv("Versie", Launcher.Version.ToString(3));
            kv("Tijd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            kv("Launcher-map", Backend.AppData);
            kv("Exe", Process.GetCurrentProcess().MainModule?.FileName);
            kv("Mods uit", BrinemexOptions.ModDisabled);
            kv("Externe Live Editor", BrinemexOptions.ExternalLiveEditor);
        });
        Section("Windows", () => {
            // OpenSubKey returns null when the key is missing; the k?. calls then leave those
            // parts of the line empty.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                kv("Versie", $"{k?.GetValue("ProductName")} {k?.GetValue("DisplayVersion")} " +
                             $"build {k?.GetValue("CurrentBuild")}.{k?.GetValue("UBR")}");
            kv("Gebruiker", Environment.UserName);
            // True only when the current process token holds the Administrators role, which for an
            // unelevated run is false.
            kv("Als administrator", new WindowsPrincipal(WindowsIdentity.GetCurrent())
                                  .IsInRole(WindowsBuiltInRole.Administrator));
            kv("%LOCALAPPDATA%", Environment.GetEnvironmentVariable("LOCALAPPDATA"));
            kv("LocalApplicationData", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            kv("Virusscanners", string.Join(" | ", Antivirus.Products()));
            // Reading MainModule of another process can throw, for example on access denied; such
            // a process is listed by its pid instead.
            kv("Processen Launcher.exe", string.Join(" | ",
                Process.GetProcessesByName("Launcher")
                       .Select(p => { try { return p.MainModule?.FileName; }
                                       catch (Exception) { return "(pid " + p.Id + ")"; } })));
        });
        Section("FC 27", () => {
            kv("Exe", env?.GameExe);
            if (env?.GameExe != null && File.Exists(env.GameExe)) {
                var f = new FileInfo(env.GameExe);
                kv("Exe grootte", f.Length);
                kv("Exe datum", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                kv("Exe versie", FileVersionInfo.GetVersionInfo(env.GameExe).FileVersion);
            }
            kv("Draait", Env.RunningGame());
            // Returning here ends only this section's lambda, so the sections after it are still
            // written.
            if (env?.GameDir == null) return;
            sb.AppendLine("Spelmap (bestanden):");
            // Each line is name, size in bytes and last write time, sorted by name.
            foreach (var f in new DirectoryInfo(env.GameDir).GetFiles().OrderBy(f => f.Name))
                sb.Append("  ").Append(f.Name).Append("  ").Append(f.Length).Append("  ")
                  .AppendLine(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("Spelmap (mappen): " + string.Join(", ",
                new DirectoryInfo(env.GameDir).GetDirectories().Select(d => d.Name).OrderBy(n => n)));
            var core = Path.Combine(env.GameDir, "Core");
            sb.AppendLine("Core:" + (Directory.Exists(core) ? "" : " (ontbreekt)"));
            if (Directory.Exists(core))
                foreach (var f in new DirectoryInfo(core).GetFiles().OrderBy(f => f.Name))
                    sb.Append("  ").Append(f.Name).Append("  ").Append(f.Length).Append("  ")
                      .AppendLine(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
        });
        // Any exception while building or serialising the mod state becomes this section's error
        // line.
        Section("Mods", () => { sb.AppendLine(Json.Write(Remote.State(env, "logs", Env.RunningGame()))); });
        Section("Squads", () => {
            kv("Map", Squads.Folder);
            foreach (var f in Squads.Scan())
                sb.Append("  ").Append(Path.GetFileName(f.Path)).Append("  ").Append(f.Title)
                  .Append("  BRINEMEX=").Append(f.HasBrinemex).Append("  ")
                  .AppendLine(f.Time.ToString("yyyy-MM-dd HH:mm"));
        });
        Section("Live Editor", () => {
            kv("Data Dir", env?.LeDataDir);
            kv("Mods Dir", env?.LeModsDir);
            kv("Install Dir", env?.LeInstallDir);
            kv("Versie", env?.LeVersion);
        });
        Section("brinemex_runtime.log gezocht in", () => {
            // Lists every candidate, found or not, so the archive shows where the runtime log was
            // looked for.
            foreach (var p in LogUpload.RuntimeLogs(env)) kv(p, File.Exists(p) ? "ja" : "nee");
        });
        return sb.ToString();

        // Declared after the return, which C# allows for local functions; it captures sb together
        // with kv.
        void Section(string title, Action a) {
            sb.AppendLine().Append("== ").Append(title).AppendLine(" ==");
            try { a(); } catch (Exception e) { sb.Append("(fout: ").Append(e.Message).AppendLine(")"); }
        }
    }

    /// <summary>
    /// No BOM is written. Disposing the writer closes the entry stream, and Create mode allows only
    /// one open entry at a time.
    /// </summary>
    static void Text(ZipArchive zip, string name, string text) {
        using (var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(),
                                        new UTF8Encoding(false))) w.Write(text);
    }

    // Van een groot bestand alleen het laatste stuk: waar het fout ging staat achteraan.
    static void Copy(ZipArchive zip, string name, string path, long max) {
        try {
            if (!File.Exists(path)) return;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite | FileShare.Delete)) {
                // Example: a 5,242,880-byte log with max 2,097,152 is read from byte 3,145,728, so
                // the entry may start mid-line.
                if (fs.Length > max) fs.Seek(fs.Length - max, SeekOrigin.Begin);
                using (var e = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) fs.CopyTo(e);
            }
        } catch (Exception) { }
    }
}

/// <summary>
/// Lua-scripts in de map lua: autorun, scripts om te draaien en data.
/// </summary>
public static class LuaScripts {
    /// <summary>
    /// File name Run places in Dir, holding only the script name.
    /// </summary>
    const string Request = "run_request.txt";

    /// <summary>Als hij gezet is, de map voor de data in plaats van lua/data.</summary>
    public static string DataDirOverride;

    /// <summary>
    /// When false, WriteDbMeta and WriteLegacyFiles return without touching DataDir.
    /// </summary>
    public static bool WriteData = true;

    public static string Dir => Path.Combine(Brand.RootDir, "lua");

    /// <summary>Autorun: onze scripts en die van mods</summary>
    public static string AutorunDir => Path.Combine(Dir, "autorun");
    /// <summary>Scripts om met Tools &amp; Scripts te draaien</summary>
    public static string ScriptsDir => Path.Combine(Dir, "scripts");

    /// <summary>
    /// Both folders are created first, then the embedded scripts are restored; the first exception
    /// stops the rest and is logged once.
    /// </summary>
    public static void EnsureFolders(Action<string> log = null) {
        try {
            Directory.CreateDirectory(AutorunDir);
            Directory.CreateDirectory(ScriptsDir);
            WriteOurs(log);
        } catch (Exception e) {
            log?.Invoke("Lua: onze scripts konden niet worden gecontroleerd: " + e.Message);
        }
    }

    // Het bestand wordt teruggezet als het er niet (meer) is of anders is
    // dan in de launcher zit.
    static void WriteOurs(Action<string> log) {
        // Each manifest resource under a prefix becomes a file whose name is the rest of the
        // resource name: "lua/autorun/brinemex_x.lua" goes to AutorunDir\brinemex_x.lua.
        var asm = typeof(LuaScripts).Assembly;
        int n = 0, written = 0;
        foreach (var (prefix, dir) in new[] {
                 ("lua/scripts/", ScriptsDir), ("lua/autorun/", AutorunDir) }) {
          foreach (var name in asm.GetManifestResourceNames().Where(r => r.StartsWith(prefix))) {
            byte[] data;
            using (var s = asm.GetManifestResourceStream(name))
                using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            var p = Path.Combine(dir, name.Substring(prefix.Length));
            n++;
            // Existing files are compared byte by byte, so an edited copy is overwritten with the
            // embedded version.
            if (File.Exists(p) && File.ReadAllBytes(p).SequenceEqual(data)) continue;
            File.WriteAllBytes(p, data);
            written++;
            // Substring(4) drops "lua/", which both prefixes start with.
            log?.Invoke("Lua: " + name.Substring(4).Replace('/', '\\') +
                        " ontbrak of was anders: teruggezet");
        }
        }
        // n counts every resource checked in both folders, not just the ones that were rewritten.
        if (written == 0) log?.Invoke($"Lua: onze {n} scripts staan erin");
    }

    /// <summary>
    /// Scripts van mods die aan staan komen er met een FET_-naam in, onze
    /// eigen brinemex_-scripts onder hun eigen naam; FET_-bestanden die geen mod
    /// meer heeft, haalt hij weer weg.
    /// </summary>
    public static void FromMods(IEnumerable<(string mod, string name, byte[] data)> scripts,
                                Action<string> log = null, string dir = null, bool brinemexData = false) {
        dir = dir ?? AutorunDir;
        try {
            Directory.CreateDirectory(dir);
            // Keyed by the target FET_ name without regard to case, so when two mods ship the same
            // script the later one in the sequence wins.
            var want = new Dictionary<string, (string mod, byte[] data)>(StringComparer.OrdinalIgnoreCase);
            var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (mod, name, data) in scripts) {
                if (data == null) continue;
                var n = name ?? "";
                // brinemex_ names go to dir directly and never into want, so the FET_ cleanup below
                // never deletes them.
                if (IsOurs(n)) {   // een mod die onze naam gebruikt vervangt
                    var p = Path.Combine(dir, n);         // hem zonder FET_
                    if (!File.Exists(p) || !File.ReadAllBytes(p).SequenceEqual(data)) {
                        File.WriteAllBytes(p, data);
                        log?.Invoke(T.S("Lua: " + n + " uit " + mod + " in autorun gezet",
                                        "Lua: " + n + " from " + mod + " put in autorun"));
                    }
                    continue;
                }
                // Only the last path segment counts: "sub/FET_x.lua" becomes "FET_x.lua".
                var leaf = Path.GetFileName(n.Replace('/', '\\'));
                // Files that are not .lua are dropped without a log line.
                if (string.IsNullOrEmpty(leaf) || !leaf.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)) continue;
                var skip = Skipped(leaf, brinemexData);
                if (skip.HasValue) {
                    // hetzelfde script kan in meer mods zitten: één melding
                    if (skipped.Add(leaf)) log?.Invoke(
                        T.S("Lua: " + leaf + " uit " + mod + " niet in autorun: " + skip.Value.nl,
                            "Lua: " + leaf + " from " + mod + " not in autorun: " + skip.Value.en));
                    continue;
                }
                // Any existing prefix is normalised instead of doubled: "fet_a.lua" and "a.lua"
                // both become "FET_a.lua".
                var fn = leaf.StartsWith("FET_", StringComparison.OrdinalIgnoreCase)
                    ? "FET_" + leaf.Substring(4) : "FET_" + leaf;
                want[fn] = (mod, data);
            }
            // eerst weghalen wat geen mod meer heeft
            foreach (var f in Directory.GetFiles(dir, "FET_*.lua"))
                if (!want.ContainsKey(Path.GetFileName(f))) {
                    // Blocked scripts never enter want, so a FET_ copy of one left from before is
                    // removed here too.
                    File.Delete(f);
                    log?.Invoke(T.S("Lua: " + Path.GetFileName(f) + " uit autorun (geen mod die aan staat heeft hem)",
                                    "Lua: " + Path.GetFileName(f) + " out of autorun (no mod that is on has it)"));
                }
            int unchanged = 0;
            foreach (var kv in want) {
                var p = Path.Combine(dir, kv.Key);
                // Counts scripts whose bytes already match, so they are reported as one summary
                // line instead of a line each.
                if (File.Exists(p) && File.ReadAllBytes(p).SequenceEqual(kv.Value.data)) { unchanged++; continue; }
                File.WriteAllBytes(p, kv.Value.data);
                log?.Invoke(T.S("Lua: " + kv.Key + " uit " + kv.Value.mod + " in autorun gezet",
                                "Lua: " + kv.Key + " from " + kv.Value.mod + " put in autorun"));
            }
            if (unchanged > 0) log?.Invoke(T.S($"Lua: {unchanged} script(s) van mods staan al in autorun",
                                               $"Lua: {unchanged} mod script(s) already in autorun"));
        } catch (Exception e) {
            // De tool moet blijven draaien, maar de lezer mag niet denken dat
            // hij klaar is terwijl de autoruns zijn blijven staan.
            log?.Invoke("Lua: scripts van mods niet in autorun gezet: " + e.Message);
        }
    }

    /// <summary>Map voor de data van de scripts; DataDirOverride gaat voor.</summary>
    public static string DataDir => DataDirOverride ?? Path.Combine(Dir, "data");

    /// <summary>
    /// Beschrijving van de tabellen en velden uit de meta-XML als
    /// db_meta.tsv; alleen geschreven als hij anders is.
    /// </summary>
    public static void WriteDbMeta(byte[] metaXml, Action<string> log = null) {
        // Returns without a log line when writing is off or no metadata is given.
        if (!WriteData || metaXml == null) return;
        try {
            // GetString keeps a BOM as a U+FEFF character ahead of the XML declaration; it is
            // trimmed so Parse sees the document start.
            var doc = System.Xml.Linq.XDocument.Parse(
                Encoding.UTF8.GetString(metaXml).TrimStart('\uFEFF'));
            var sb = new StringBuilder();
            int tables = 0, fields = 0;
            // Tables missing shortname or name are skipped together with all their fields.
            foreach (var t in doc.Descendants("table")) {
                var sn = (string)t.Attribute("shortname");
                var name = (string)t.Attribute("name");
                if (string.IsNullOrEmpty(sn) || string.IsNullOrEmpty(name)) continue;
                sb.Append("T\t").Append(sn).Append('\t').Append(name).Append('\n');
                tables++;
                foreach (var f in t.Descendants("field")) {
                    // Example: a field with shortname "a", name "b", no depth, rangelow "1" and
                    // type "int" in table "t" gives "F\tt\ta\tb\t0\t1\tint"; a missing shortname
                    // or name leaves an empty column.
                    sb.Append("F\t").Append(sn).Append('\t')
                      .Append((string)f.Attribute("shortname")).Append('\t')
                      .Append((string)f.Attribute("name")).Append('\t')
                      .Append((string)f.Attribute("depth") ?? "0").Append('\t')
                      .Append((string)f.Attribute("rangelow") ?? "0").Append('\t')
                      .Append((string)f.Attribute("type") ?? "").Append('\n');
                    fields++;
                }
            }
            // The message with the counts is logged only when the file content actually changed.
            WriteIfChanged(Path.Combine(DataDir, "db_meta.tsv"), sb.ToString(), log,
                T.S($"Lua: database-beschrijving voor LE.db ({tables} tabellen, {fields} velden)",
                    $"Lua: database description for LE.db ({tables} tables, {fields} fields)"));
        } catch (Exception e) {
            log?.Invoke("Lua: db_meta.tsv niet geschreven: " + e.Message);
        }
    }

    /// <summary>
    /// Lijst van de legacy-paden van de mods als legacy_files.txt: met
    /// schuine strepen, in kleine letters, zonder dubbele en gesorteerd.
    /// </summary>
    public static void WriteLegacyFiles(IEnumerable<string> paths, Action<string> log = null) {
        if (!WriteData) return;
        try {
            // Example: "\Data\UI\X.big" becomes "data/ui/x.big"; ordinal sorting after lowercasing
            // gives a stable order, so an unchanged set leaves the file untouched.
            var list = paths
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p.Replace('\\', '/').TrimStart('/').ToLowerInvariant())
                .Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();
            // An empty list still writes a single "\n".
            WriteIfChanged(Path.Combine(DataDir, "legacy_files.txt"),
                string.Join("\n", list) + "\n", log,
                T.S($"Lua: lijst van {list.Count} legacy-bestanden van de mods",
                    $"Lua: list of {list.Count} legacy files of the mods"));
        } catch (Exception e) {
            log?.Invoke("Lua: legacy_files.txt niet geschreven: " + e.Message);
        }
    }

    /// <summary>
    /// Compares the whole text with the file; the write uses UTF-8 without a BOM and logs what only
    /// when it writes.
    /// </summary>
    static void WriteIfChanged(string path, string text, Action<string> log, string what) {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path) && File.ReadAllText(path) == text) return;
        File.WriteAllText(path, text, new UTF8Encoding(false));
        log?.Invoke(what);
    }

    /// <summary>
    /// Returns the Dutch and English reason for keeping a script out of autorun, or null to allow
    /// it; the squad autoload one is blocked only when brinemexData is set.
    /// </summary>
    static (string nl, string en)? Skipped(string name, bool brinemexData) {
        if (brinemexData && name.Equals("RealismSquadAutoload.lua", StringComparison.OrdinalIgnoreCase))
            return ("laadt het eigen squad-bestand van de mod, en dat haalt de BRINEMEX weg",
                    "loads the mod's own squad file, which removes the BRINEMEX");
        if (name.Equals("MatchDataCollector.lua", StringComparison.OrdinalIgnoreCase))
            return ("stuurt wedstrijdgegevens naar de server van de maker", "sends match data to its maker's server");
        return null;
    }

    /// <summary>Onze scripts zijn brinemex_*.lua, alleen een bestandsnaam zonder
    /// map.</summary>
    public static bool IsOurs(string name) => !string.IsNullOrEmpty(name) && name == Path.GetFileName(name) &&
        name.StartsWith("brinemex_", StringComparison.OrdinalIgnoreCase) &&
        name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names starting with "_" are left out; a missing or unreadable folder gives an empty array.
    /// </summary>
    public static string[] Scripts() {
        try {
            return Directory.GetFiles(ScriptsDir, "*.lua")
                .Select(Path.GetFileName).Where(n => !n.StartsWith("_"))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        } catch (Exception) { return new string[0]; }
    }

    /// <summary>
    /// Vraagt het draaien van een script aan via run_request.txt: eerst een
    /// tijdelijk bestand, dat daarna op zijn plaats wordt gezet.
    /// </summary>
    public static void Run(string name) {
        // Both files are in Dir, so the move is a rename within one folder; exceptions here are
        // not caught.
        var tmp = Path.Combine(Dir, "run_request.tmp");
        var dst = Path.Combine(Dir, Request);
        File.WriteAllText(tmp, name);   // atomair, anders pakt hij een half bestand
        // File.Move throws when the destination exists, so an earlier request that is still there
        // is deleted and replaced.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
    }
}
}
