/*
 * Builds the diagnostic zip that a user sends, entirely in memory. Build writes info.txt, which
 * Info assembles from the launcher state, the registry, running processes, the game folder, mods,
 * squads and Live Editor paths. After it come the current session's lines, the recent launcher log
 * files, every runtime log that RuntimeLogs finds, and a few settings and mod data files. Copy
 * adds each file only if it exists and keeps just its last max bytes. Each Info section catches
 * its own exception, so one failing section leaves a note and the rest of the report still
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace IxdeTor
{
    // Het logboek en een overzicht van de installatie, samen in één zip-bestand.
    public static class LogUpload
    {
        // Wat erin komt, in de taal waarin het scherm staat
        public static string What => T.S(
            "Het logboek van de launcher (laatste 3 dagen), brinemex_runtime.log uit het spel en een overzicht van je installatie: Windows-versie en -gebruikersnaam, mappen, de exe en Core-map van FC 27, je mods en hun volgorde, squad-bestanden, Live Editor en virusscanners. Geen wachtwoorden en geen bestanden van het spel.",
            "The launcher's log (last 3 days), brinemex_runtime.log from the game and an overview of your installation: Windows version and user name, folders, FC 27's exe and Core folder, your mods and their order, squad files, Live Editor and virus scanners. No passwords and no game files.");
        /// <summary>
        /// For a larger file, Copy seeks to Length minus this and keeps only the tail: a 5 MB log
        /// is copied from the 3 MB offset, so the entry is exactly 2 MB and may start partway
        /// through a line.
        /// </summary>
        private const long RuntimeLogMax = 2097152;       // 2 MB per runtime-log, het laatste deel
        /// <summary>
        /// Build compares each file's last write time with now minus this many days, so a daily log
        /// still written to yesterday is included in full.
        /// </summary>
        private const int LogDays = 3;                    // het logboek van de launcher: de laatste drie dagen, niet alles

        // Het logboek, het runtime-log en een overzicht van de installatie, als zip in het geheugen
        public static byte[] Build(Env env, IEnumerable<string> lines)
        {
            // The bytes are read only after the archive is disposed, because disposing the
            // ZipArchive is what writes its central directory into the stream.
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps the MemoryStream usable after the archive closes, which
                // ms.ToArray below depends on.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Text(zip, "info.txt", Info(env));
                    // A null lines sequence still produces the entry, only empty.
                    Text(zip, "logboek_nu.txt", string.Join(Environment.NewLine, lines ?? Enumerable.Empty<string>()));
                    // The try wraps the whole listing, so an error while enumerating the folder
                    // stops the remaining log files but not the rest of the zip; Copy already
                    // swallows errors per file.
                    try { if (Directory.Exists(LogFile.Dir)) foreach (var f in new DirectoryInfo(LogFile.Dir).GetFiles("launcher_*.log").Where(f => f.LastWriteTime > DateTime.Now.AddDays(-LogDays))) Copy(zip, "logboek/" + f.Name, f.FullName, long.MaxValue); } catch (Exception) { }
                    // The index counts only existing files. The first one found is
                    // brinemex_runtime.log, the next _2, then _3.
                    foreach (var p in RuntimeLogs(env).Where(File.Exists).Select((p, i) => (p, i)))
                        Copy(zip, p.i == 0 ? "brinemex_runtime.log" : $"brinemex_runtime_{p.i + 1}.log", p.p, RuntimeLogMax);
                    // 64 KB is the cap for these small files; like every Copy call, it keeps only
                    // the tail if a file grows larger.
                    Copy(zip, "brinemex_settings.json", BrinemexOptions.File_, 65536);
                    Copy(zip, "compdata_limits.txt", Path.Combine(Backend.AppData, "compdata_limits.txt"), 65536);
                    // Both mod data files live under the game folder, so without a known GameDir
                    // they are left out.
                    if (env?.GameDir != null)
                    {
                        Copy(zip, "ZENDETIAModData_mods.json", Path.Combine(env.GameDir, "ZENDETIAModData", "Mods.json"), 262144);
                        Copy(zip, "ZENDETIAModData_active.json", Path.Combine(env.GameDir, "ZENDETIAModData", "active.json"), 1048576);
                    }
                }
                // Reached after the inner using has disposed the archive, so the array holds a
                // complete zip.
                return ms.ToArray();
            }
        }

        // De plaatsen waar een runtime-log kan staan
        public static List<string> RuntimeLogs(Env env) => new[] {
            Path.Combine(Brand.LocalAppData, "ZENDETIA Launcher", "brinemex_runtime.log"),
            Path.Combine(Backend.AppData, "brinemex_runtime.log"),
            env?.GameDir == null ? null : Path.Combine(env.GameDir, "brinemex_runtime.log"),
        }.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Produces the plain-text report for info.txt as a series of titled sections of key: value
        /// lines.
        /// </summary>
        private static string Info(Env env)
        {
            var sb = new StringBuilder();
            // Writes the header, then runs the section body; if the body throws, lines it already
            // appended stay and an error note with the message follows, so later sections still
            // run.
            void section(string title, Action a) { sb.AppendLine().Append("== ").Append(title).AppendLine(" =="); try { a(); } catch (Exception ex) { sb.Append("(fout: ").Append(ex.Message).AppendLine(")"); } }
            // StringBuilder.Append with a null object appends nothing, so a missing value shows as
            // an empty field after the colon.
            void kv(string k, object v) { sb.Append(k).Append(": ").Append(v).AppendLine(); }

            section("Launcher", () => {
                kv("Versie", Launcher.Version.ToString(3));
                kv("Tijd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                kv("Launcher-map", Backend.AppData);
                kv("Exe", Process.GetCurrentProcess().MainModule?.FileName);
                kv("Mods uit", BrinemexOptions.ModDisabled);
                kv("Externe Live Editor", BrinemexOptions.ExternalLiveEditor);
            });
            section("Windows", () => {
                // If the key cannot be opened, k is null and each ?. yields null, giving a version
                // line with blank parts rather than an error.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    kv("Versie", $"{k?.GetValue("ProductName")} {k?.GetValue("DisplayVersion")} build {k?.GetValue("CurrentBuild")}.{k?.GetValue("UBR")}");
                kv("Gebruiker", Environment.UserName);
                bool admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                kv("Als administrator", admin);
                kv("%LOCALAPPDATA%", Environment.GetEnvironmentVariable("LOCALAPPDATA"));
                kv("LocalApplicationData", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                kv("Virusscanners", string.Join(" | ", Antivirus.Products()));
                // Reading MainModule can throw for a process this one may not inspect; that
                // process is listed by its pid instead.
                kv("Processen Launcher.exe", string.Join(" | ", Process.GetProcessesByName("Launcher").Select(p => { try { return p.MainModule?.FileName; } catch (Exception) { return "(pid " + p.Id + ")"; } })));
            });
            section("FC 27", () => {
                kv("Exe", env?.GameExe);
                if (env?.GameExe != null && File.Exists(env.GameExe))
                {
                    var f = new FileInfo(env.GameExe);
                    kv("Exe grootte", f.Length); kv("Exe datum", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                    kv("Exe versie", FileVersionInfo.GetVersionInfo(env.GameExe).FileVersion);
                }
                kv("Draait", Env.RunningGame());
                // Without a game folder the file listings below are skipped; the exe and running
                // state above are still reported.
                if (env?.GameDir == null) return;
                sb.AppendLine("Spelmap (bestanden):");
                foreach (var f in new DirectoryInfo(env.GameDir).GetFiles().OrderBy(f => f.Name))
                    sb.Append("  ").Append(f.Name).Append("  ").Append(f.Length).Append("  ").AppendLine(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                sb.AppendLine("Spelmap (mappen): " + string.Join(", ", new DirectoryInfo(env.GameDir).GetDirectories().Select(d => d.Name).OrderBy(n => n)));
                string core = Path.Combine(env.GameDir, "Core");
                // The Core line is always written, marked as missing when the folder does not
                // exist, and the files follow only when it does.
                sb.AppendLine("Core:" + (Directory.Exists(core) ? "" : " (ontbreekt)"));
                if (Directory.Exists(core)) foreach (var f in new DirectoryInfo(core).GetFiles().OrderBy(f => f.Name))
                    sb.Append("  ").Append(f.Name).Append("  ").Append(f.Length).Append("  ").AppendLine(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
            });
            section("Mods", () => sb.AppendLine(Json.Write(Remote.State(env, "logs", Env.RunningGame()))));
            section("Squads", () => { kv("Map", Squads.Folder); foreach (var f in Squads.Scan()) sb.Append("  ").Append(Path.GetFileName(f.Path)).Append("  ").Append(f.Title).Append("  BRINEMEX=").Append(f.HasBrinemex).Append("  ").AppendLine(f.Time.ToString("yyyy-MM-dd HH:mm")); });
            section("Live Editor", () => { kv("Data Dir", env?.LeDataDir); kv("Mods Dir", env?.LeModsDir); kv("Install Dir", env?.LeInstallDir); kv("Versie", env?.LeVersion); });
            // Lists the same candidate paths that Build copies from, each marked ja or nee for
            // whether the file exists.
            section("brinemex_runtime.log gezocht in", () => { foreach (var p in RuntimeLogs(env)) kv(p, File.Exists(p) ? "ja" : "nee"); });
            return sb.ToString();
        }

        private static void Text(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes the text without a byte order mark.
            using (var s = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                s.Write(text);
        }

        /// <summary>
        /// Adds the file at path as entry name, keeping at most its last max bytes; a missing or
        /// unreadable file adds no entry at all.
        /// </summary>
        private static void Copy(ZipArchive zip, string name, string path, long max)
        {
            try
            {
                if (!File.Exists(path)) return;
                // Sharing ReadWrite and Delete lets this read a log that another process still has
                // open for writing.
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the tail is kept: the stream is moved to max bytes before the end, and
                    // CopyTo copies from there.
                    if (s.Length > max) s.Seek(s.Length - max, SeekOrigin.Begin);
                    using (var d = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
                        s.CopyTo(d);
                }
            }
            catch (Exception) { }                         // een bestand dat zojuist weg is, doet er niets toe
        }
    }
}
