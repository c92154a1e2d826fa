/*
 * Reads a mod pack, either an archive or a folder, into a ModPackage of mods, squad files and Lua
 * scripts. It then sorts the mods into groups and marks the groups from which only one mod should
 * be picked. Scan lists relative paths with sizes, drops a single shared root folder, joins split
 * mod parts and calls Group. Install takes a Choice, which Default can seed. For an archive it
 * unpacks into a staging folder and moves the files into place, while a folder pack is used where
 * it lies. It then copies scripts and records the pack in a tab-separated list, which All,
 * SquadsFor and Stamp read back to find the squad files of packs with enabled mods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IxdeTor {
    /// <summary>Mod packages: reading archives or folders of mods, grouping them and installing a choice</summary>
    internal static class ModPackages {
        /// <summary>
        /// a group with more mods than this usually means "one at a time", even without a sign
        /// </summary>
        public const int OneAbove = 24;

        /// <summary>next to the mods folder</summary>
        public const string FolderName = "ZENDETIA-pakketten";

        // --------------------------------------------------------------- reading

        public static bool IsArchive(string path) {
            // The extension is lowercased before it is matched against Archives. A folder named
            // like "x.zip" fails File.Exists, so it is not an archive.
            return File.Exists(path) && Archives.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>an archive, or a folder with a squad file anywhere or mods in a subfolder</summary>
        public static bool IsPackage(string path) {
            // Archives count at once. A folder counts if it holds a real squad file at any depth,
            // or if any direct subfolder holds a .fifamod at any depth. Mods lying loose in the
            // folder itself don't count, and an enumeration error such as denied access gives
            // false.
            if (IsArchive(path)) return true;
            if (!Directory.Exists(path)) return false;
            try {
                if (Directory.EnumerateFiles(path, "Squads*", SearchOption.AllDirectories).Any(IsSquadFile)) return true;
                return Directory.EnumerateDirectories(path)
                    .Any(d => Directory.EnumerateFiles(d, "*.fifamod", SearchOption.AllDirectories).Any());
            } catch (Exception) { return false; }
        }

        /// <summary>Squads without an extension, or with one that holds a digit</summary>
        private static bool IsSquadName(string name) {
            if (!name.StartsWith("Squads", StringComparison.OrdinalIgnoreCase)) return false;
            string ext = Path.GetExtension(name);
            // For example, "Squads" and "Squads.22" pass, while "Squads.bak" fails because its
            // extension has no digit.
            return ext.Length == 0 || ext.Any(char.IsDigit);
        }

        /// <summary>a squad name with the FBCHUNKS header</summary>
        private static bool IsSquadFile(string path) {
            if (!IsSquadName(Path.GetFileName(path))) return false;
            try {
                using (var fs = File.OpenRead(path)) {
                    var magic = new byte[8];
                    // A single Read is trusted, so a file shorter than 8 bytes gives false.
                    return fs.Read(magic, 0, 8) == 8 && System.Text.Encoding.ASCII.GetString(magic) == "FBCHUNKS";
                }
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// ListFolder and ListArchive can throw IOException, and Scan lets it propagate.
        /// </summary>
        public static ModPackage Scan(string path) {
            var p = new ModPackage { Source = Path.GetFullPath(path), IsArchive = IsArchive(path) };
            var files = p.IsArchive ? ListArchive(p.Source) : ListFolder(p.Source);

            // a single root folder comes off
            var tops = files.Select(e => e.Rel.Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With entries "Pack\a.fifamod" and "Pack\Squads", Root becomes "Pack". If even one
            // file lies at the top level, nothing is stripped.
            if (tops.Count == 1 && files.All(e => e.Rel.Contains('\\'))) p.Root = tops[0];
            // Strip removes Root plus its backslash. The pack is named after Root, or else after
            // the source file or folder without its extension.
            string Strip(string e) => p.Root.Length > 0 ? e.Substring(p.Root.Length + 1) : e;
            p.Name = p.Root.Length > 0 ? p.Root : Path.GetFileNameWithoutExtension(p.Source);

            // Keys are the stripped paths, compared without case. Two entries differing only in
            // case make ToDictionary throw ArgumentException.
            var sizeOf = files.ToDictionary(e => Strip(e.Rel), e => e.Size, StringComparer.OrdinalIgnoreCase);
            // Walking in path order keeps Items sorted, so later grouping and listing stay stable.
            foreach (var f in sizeOf.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) {
                string rel = f.Key, name = Path.GetFileName(rel);
                if (name.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase)) {
                    var it = new PackageItem { Rel = rel, IsMod = true, Size = f.Value };
                    // Split parts are "x.fifamod.1", ".2" and so on, taken consecutively until the
                    // first gap. For example, 100 + 50 + 50 bytes gives one item of 200 bytes with
                    // two parts. The part files themselves match no branch below, so they never
                    // become items.
                    for (int i = 1; sizeOf.TryGetValue(rel + "." + i, out long s); i++) {
                        it.Parts.Add(rel + "." + i);
                        it.Size += s;
                    }
                    p.Items.Add(it);
                } else if (IsSquadName(name))
                    p.Items.Add(new PackageItem { Rel = rel, IsSquad = true, Size = f.Value });
                else if (name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
                    p.Items.Add(new PackageItem { Rel = rel, IsLua = true, Size = f.Value });
            }
            Group(p);
            return p;
        }

        /// <summary>
        /// Fills p.Groups from the mods' folders in two passes. First it folds single-mod folders
        /// into their parent, then it merges signed one-at-a-time groups under their top signed
        /// folder.
        /// </summary>
        private static void Group(ModPackage p) {
            var mods = p.Items.Where(i => i.IsMod).ToList();
            string Dir(PackageItem i) => DirOf(i.Rel);
            // count maps each folder that directly holds mods to how many it holds.
            var count = mods.GroupBy(Dir, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // a folder with a single mod, in a folder without mods = that folder is one thing
            string GroupOf(PackageItem i) {
                // For "Kits\Home\h.fifamod" and "Kits\Away\a.fifamod", Kits holds no mods and
                // every mod folder directly under it holds one mod, so both mods get the group
                // "Kits". If Away held two mods, Home would stay "Kits\Home". Mods at the root
                // keep the group "".
                string d = Dir(i), parent = DirOf(d);
                if (d.Length > 0 && count[d] == 1 && !count.ContainsKey(parent)
                    && count.Where(kv => string.Equals(DirOf(kv.Key), parent, StringComparison.OrdinalIgnoreCase)).All(kv => kv.Value == 1))
                    return parent;
                return d;
            }
            foreach (var i in mods) i.Group = GroupOf(i);
            // Every non-empty key gets the same "~" prefix, so the ungrouped "" group comes first
            // and the rest follow by name.
            foreach (var g in mods.GroupBy(i => i.Group, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key.Length == 0 ? "" : "~" + g.Key, StringComparer.OrdinalIgnoreCase)) {
                // for one at a time: the sign in any folder of the group name
                bool sign = g.Key.Split('\\').Any(s => s.IndexOf("one at a time", StringComparison.OrdinalIgnoreCase) >= 0
                                                     || s.IndexOf("only use one", StringComparison.OrdinalIgnoreCase) >= 0);
                // The root group is never one-at-a-time. Any other group is one-at-a-time with a
                // sign, or with more than OneAbove mods: 25 mods qualify and 24 do not.
                p.Groups.Add(new PackageGroup { Name = g.Key, One = g.Key.Length > 0 && (sign || g.Count() > OneAbove), Items = g.ToList() });
            }

            // one-at-a-time groups under the same signed folder are one choice - merge them under the folder whose name says it
            foreach (var top in p.Groups.Where(g => g.One).Select(g => TopOne(g.Name)).Where(t => t != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList()) {
                // under holds the top folder's own group and every group beneath it. Fewer than
                // two means there is nothing to merge.
                var under = p.Groups.Where(g => g.Name.Equals(top, StringComparison.OrdinalIgnoreCase)
                                             || g.Name.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
                if (under.Count < 2) continue;
                var merged = new PackageGroup { Name = top, One = true, Items = under.SelectMany(g => g.Items).ToList() };
                // under keeps the list's order, so under[0] comes first. Every group removed after
                // it sits at or after that index, so at still points to the right place, and
                // Math.Min guards the end.
                int at = p.Groups.IndexOf(under[0]);
                foreach (var g in under) p.Groups.Remove(g);
                p.Groups.Insert(Math.Min(at, p.Groups.Count), merged);
            }
        }

        /// <summary>the top folder with the "one at a time" sign</summary>
        private static string TopOne(string group) {
            // Returns the outermost signed folder. For example, "A\B one at a time\C" gives "A\B
            // one at a time", and a group without a sign gives null.
            var parts = group.Split('\\');
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].IndexOf("one at a time", StringComparison.OrdinalIgnoreCase) >= 0
                    || parts[i].IndexOf("only use one", StringComparison.OrdinalIgnoreCase) >= 0)
                    return string.Join("\\", parts.Take(i + 1));
            return null;
        }

        // ---------------------------------------------------------------- files

        private static List<(string Rel, long Size)> ListFolder(string dir) {
            var list = new List<(string, long)>();
            // Paths are taken relative to the folder's parent, so they all start with the folder's
            // own name. Scan then strips that as Root and names the pack after the folder.
            string parent = Path.GetDirectoryName(dir.TrimEnd('\\'));
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                list.Add((f.Substring(parent.Length).TrimStart('\\'), new FileInfo(f).Length));
            return list;
        }

        /// <summary>Program Files, where extractors put themselves no matter the Windows language</summary>
        private static string ProgramFile(params string[] rels) {
            // ProgramW6432 comes first, so the 64-bit Program Files is found even from a 32-bit
            // process. The roots are tried in order, and within each root every name, returning
            // the first file that exists.
            foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) {
                foreach (var rel in rels) {
                    if (!string.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, rel)))
                        return Path.Combine(root, rel);
                }
            }
            return null;
        }

        /// <summary>
        /// These properties probe the disk on every read, so a tool installed while the program
        /// runs is picked up.
        /// </summary>
        private static string WinRar => ProgramFile(@"WinRAR\Rar.exe", @"WinRAR\UnRAR.exe");
        private static string SevenZip => ProgramFile(@"7-Zip\7z.exe");
        private static string Tar => File.Exists(Path.Combine(Environment.SystemDirectory, "tar.exe"))
                                  ? Path.Combine(Environment.SystemDirectory, "tar.exe") : null;

        /// <summary>archive types taken as packages</summary>
        private static readonly string[] Archives = { ".rar", ".7z", ".zip" };

        /// <summary>the program that unpacks an archive, for the report</summary>
        public static string ToolFor(string archive) {
            string ext = Path.GetExtension(archive).ToLowerInvariant();
            // Follows the same order as ListArchive and Extract. A zip is always handled
            // in-process, WinRAR is used only for .rar, and other types fall to 7-Zip, then tar,
            // then null.
            return ext == ".zip" ? ".NET" : ext == ".rar" && WinRar != null ? "WinRAR"
                 : SevenZip != null ? "7-Zip" : Tar != null ? "Windows tar" : null;
        }

        /// <summary>
        /// Both streams default to UTF-8. Stdout is returned followed by stderr, so callers parse
        /// them as one text.
        /// </summary>
        private static (int Code, string Out) Run(string exe, string args, System.Text.Encoding enc = null) {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = enc ?? System.Text.Encoding.UTF8,
                StandardErrorEncoding = enc ?? System.Text.Encoding.UTF8 };
            using (var p = System.Diagnostics.Process.Start(psi)) {
                // Stderr is read in the background while stdout is read here, so neither pipe
                // fills and stalls the child. err.Result is taken only after exit.
                var err = p.StandardError.ReadToEndAsync(); // a pipe that fills up blocks the program
                string outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, outp + err.Result);
            }
        }
        private static string Q(string s) => "\"" + s + "\"";

        private static List<(string Rel, long Size)> ListArchive(string archive) {
            var list = new List<(string, long)>();
            string ext = Path.GetExtension(archive).ToLowerInvariant();
            if (ext == ".zip") {
                using (var z = System.IO.Compression.ZipFile.OpenRead(archive))
                    foreach (var e in z.Entries.Where(e => e.Name.Length > 0))
                        list.Add((e.FullName.Replace('/', '\\'), e.Length));
            } else if (ext == ".rar" && WinRar != null) {
                var (code, rar) = Run(WinRar, "lt -scf " + Q(archive));
                // A non-zero exit code is treated as an unreadable archive.
                if (code != 0) throw new IOException(T.S("WinRAR kan " + Path.GetFileName(archive) + " niet lezen", "WinRAR cannot read " + Path.GetFileName(archive)));
                string name = null, type = null;
                // The technical listing comes in blocks of "Name:", "Type:" and "Size:". Only
                // blocks with type "File" are kept, and name is reset after each so one size can't
                // be reused.
                foreach (var line in rar.Split('\n')) {
                    string l = line.Trim();
                    if (l.StartsWith("Name: ")) { name = l.Substring(6); type = null; }
                    else if (l.StartsWith("Type: ")) type = l.Substring(6);
                    else if (l.StartsWith("Size: ") && name != null && type == "File"
                             && long.TryParse(l.Substring(6).Trim(), out long size)) { list.Add((name, size)); name = null; }
                }
            } else if (SevenZip != null) {
                // The -slt listing comes in key = value blocks separated by blank lines.
                var (code, l7) = Run(SevenZip, "l -slt -ba -sccUTF-8 " + Q(archive));
                if (code != 0) throw new IOException(T.S("7-Zip kan " + Path.GetFileName(archive) + " niet lezen", "7-Zip cannot read " + Path.GetFileName(archive)));
                string name = null; long size = 0; bool dir = false;
                // The two extra newlines give a final blank line, so the last block is also
                // flushed.
                foreach (var raw in (l7 + "\n\n").Split('\n')) {
                    string l = raw.TrimEnd('\r');
                    if (l.StartsWith("Path = ")) name = l.Substring(7);
                    else if (l.StartsWith("Size = ")) long.TryParse(l.Substring(7), out size);
                    else if (l.StartsWith("Folder = +") || (l.StartsWith("Attributes = ") && l.Contains("D"))) dir = true;
                    else if (l.Length == 0 && name != null) { if (!dir) list.Add((name.Replace('/', '\\'), size)); name = null; size = 0; dir = false; }
                }
            } else if (Tar != null) {
                // bsdtar, in Windows 10+
                var (_, tvf) = Run(Tar, "-tvf " + Q(archive));
                // The exit code is not checked here, so an empty result is what counts as failure
                // below.
                foreach (var raw in tvf.Split('\n')) {
                    string l = raw.TrimEnd('\r');
                    if (l.Length < 10 || l[0] == 'd') continue;
                    // Only lines starting with '-' (a file) or 'l' (a link) are kept.
                    if (l[0] != '-' && l[0] != 'l') continue;
                    // Splitting into at most 9 fields keeps a name with spaces whole in f[8], with
                    // the size in f[4].
                    var f = l.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 9 && long.TryParse(f[4], out long sz)) list.Add((f[8].Replace('/', '\\'), sz));
                }
                if (list.Count == 0) throw new IOException(T.S("Windows kan " + Path.GetFileName(archive) + " niet lezen; installeer WinRAR of 7-Zip, of pak het zelf uit en voeg de map toe", "Windows cannot read " + Path.GetFileName(archive) + "; install WinRAR or 7-Zip, or unpack it yourself and add the folder"));
            } else throw new IOException(T.S("Geen programma om dit archief uit te pakken: installeer WinRAR of 7-Zip, of pak het zelf uit en voeg de map toe", "No program to unpack this archive: install WinRAR or 7-Zip, or unpack it yourself and add the folder"));
            return list;
        }

        /// <summary>progress 0..1 by the bytes unpacked</summary>
        private static void Extract(ModPackage p, List<string> archivePaths, long bytes, string dest, Action<double> progress) {
            // archivePaths are paths as they stand inside the archive, Root included. bytes is
            // their expected total, used for progress.
            string ext = Path.GetExtension(p.Source).ToLowerInvariant();
            Directory.CreateDirectory(dest);
            if (ext == ".zip") {
                long done = 0;
                using (var z = System.IO.Compression.ZipFile.OpenRead(p.Source)) {
                    foreach (var e in z.Entries) {
                        string rel = e.FullName.Replace('/', '\\');
                        // Only requested entries are written, each through Under so no entry can
                        // land outside dest. With bytes at 0, progress jumps to 1.
                        if (!archivePaths.Contains(rel, StringComparer.OrdinalIgnoreCase)) continue;
                        string target = Under(dest, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                        done += e.Length;
                        progress?.Invoke(bytes > 0 ? (double)done / bytes : 1);
                    }
                }
                return;
            }
            // The tools take their file list from this temporary file, which has a unique name and
            // is deleted in the finally block.
            string listFile = Path.Combine(Path.GetTempPath(), "zendetia_pakket_" + Guid.NewGuid().ToString("N") + ".txt");
            string exe, args;
            if (ext == ".rar" && WinRar != null) {
                File.WriteAllText(listFile, string.Join("\r\n", archivePaths), new System.Text.UTF8Encoding(false));
                exe = WinRar;
                args = "x -o+ -y -idq -scfl " + Q(p.Source) + " @" + Q(listFile) + " " + Q(dest.TrimEnd('\\') + "\\");
            } else if (SevenZip != null) {
                File.WriteAllText(listFile, string.Join("\r\n", archivePaths), new System.Text.UTF8Encoding(false));
                exe = SevenZip;
                args = "x -y -scsUTF-8 -o" + Q(dest) + " " + Q(p.Source) + " @" + Q(listFile);
            } else if (Tar != null) {
                // tar gets forward slashes and LF line ends. The other two tools get backslashes
                // and CRLF.
                File.WriteAllText(listFile, string.Join("\n", archivePaths.Select(a => a.Replace('\\', '/'))), new System.Text.UTF8Encoding(false));
                exe = Tar;
                args = "-xf " + Q(p.Source) + " -C " + Q(dest) + " -T " + Q(listFile);
            } else
                throw new IOException(T.S("Geen programma om dit archief uit te pakken: installeer WinRAR of 7-Zip", "No program to unpack this archive: install WinRAR or 7-Zip"));
            try {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                using (var proc = System.Diagnostics.Process.Start(psi)) {
                    var so = proc.StandardOutput.ReadToEndAsync();
                    var se = proc.StandardError.ReadToEndAsync(); // read while waiting, a pipe that fills up blocks the program
                    // Polls every 500 ms and reports the bytes already on disk, capped at 0.99 so
                    // that 1 comes only after the check below.
                    while (!proc.WaitForExit(500))
                        progress?.Invoke(bytes > 0 ? Math.Min(0.99, (double)OnDisk(dest, archivePaths) / bytes) : 0);
                    // The parameterless WaitForExit also waits for the redirected output to close,
                    // so so.Result and se.Result are complete.
                    proc.WaitForExit();
                    // files can still be missing when the program is done
                    var gone = archivePaths.Where(a => !File.Exists(Path.Combine(dest, a))).ToList();
                    if (gone.Count > 0) throw new IOException(T.S(gone.Count + " bestand(en) niet uitgepakt (" + Path.GetFileName(exe) + ", code " + proc.ExitCode
                        + "), bijvoorbeeld " + gone[0] + ": " + (so.Result + se.Result).Trim().Split('\n').LastOrDefault(),
                        gone.Count + " file(s) not unpacked (" + Path.GetFileName(exe) + ", code " + proc.ExitCode
                                  + "), for example " + gone[0] + ": " + (so.Result + se.Result).Trim().Split('\n').LastOrDefault()));
                }
                // Reached only when every requested file exists.
                progress?.Invoke(1);
            } finally { try { File.Delete(listFile); } catch (Exception) { } }
        }

        /// <summary>a relative path from an archive, as a full path that stays inside dir</summary>
        private static string Under(string dir, string rel) {
            // The trailing backslash keeps "C:\Pother" from matching root "C:\P". For example,
            // "..\x" under "C:\P" resolves to "C:\x" and throws.
            string root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException(T.S("Ongeldig pad in het archief: " + rel, "Invalid path in the archive: " + rel));
            return full;
        }

        /// <summary>
        /// Partly written files count toward the sum, and files that can't be read are skipped.
        /// </summary>
        private static long OnDisk(string dest, List<string> paths) {
            long sum = 0;
            foreach (var rel in paths) {
                try { var fi = new FileInfo(Path.Combine(dest, rel)); if (fi.Exists) sum += fi.Length; } catch (Exception) { }
            }
            return sum;
        }

        // --------------------------------------------------------------- install

        /// <summary>the packages folder next to the mods folder</summary>
        public static string PackagesDir(Env env) {
            // For a mods folder "...\Mods" this gives "...\ZENDETIA-pakketten". Without a parent it
            // falls back to the mods folder itself.
            string dir = env.FmmModsDir.TrimEnd('\\');
            return Path.Combine(Path.GetDirectoryName(dir) ?? env.FmmModsDir, FolderName);
        }

        /// <summary>
        /// Every character invalid in a file name becomes '_' and the ends are trimmed, so "A:B"
        /// becomes "A_B".
        /// </summary>
        private static string Safe(string name) =>
            new string(name.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray()).Trim();

        /// <summary>the starting choice: the mods outside any group</summary>
        public static Choice Default(ModPackage p) {
            var c = new Choice();
            // Only mods in the root group "" start out chosen. Grouped mods wait for the user's
            // pick.
            foreach (var m in p.Items.Where(i => i.IsMod && i.Group.Length == 0)) c.Mods.Add(m.Rel);
            return c;
        }

        /// <summary>what the choice takes when unpacked from an archive; a folder needs nothing</summary>
        public static long Needed(ModPackage p, Choice c) =>
            p.IsArchive ? p.Items.Where(i => (i.IsMod && c.Mods.Contains(i.Rel)) || (i.IsSquad && c.Squad && i == p.Squad) || (i.IsLua && c.Scripts)).Sum(i => i.Size) : 0;

        /// <returns>the installed mod files</returns>
        public static List<string> Install(ModPackage p, Choice c, Env env, Action<Level, string> report,
                                           Action<double> progress = null) {
            // what goes with it: the chosen mods, the package's squad and the scripts only when on
            var items = p.Items.Where(i => (i.IsMod && c.Mods.Contains(i.Rel)) || (i.IsSquad && c.Squad && i == p.Squad) || (i.IsLua && c.Scripts)).ToList();

            // items holds the chosen mods, the pack's own squad only when the squad is on, and all
            // scripts only when scripts are on.
            string folder;
            if (p.IsArchive) {
                folder = Path.Combine(PackagesDir(env), Safe(p.Name));
                long need = Needed(p, c);
                var room = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));
                // Requires the needed bytes plus 512 MiB (536,870,912 bytes) free on the target
                // drive.
                if (room.AvailableFreeSpace < need + (512L << 20))
                    throw new IOException(T.S("Te weinig ruimte op " + room.Name + ": nodig " + Gb(need) + ", vrij " + Gb(room.AvailableFreeSpace), "Not enough room on " + room.Name + ": needed " + Gb(need) + ", free " + Gb(room.AvailableFreeSpace)));
                // Each item expands to its main file and its parts. A file already on disk with
                // the right size is skipped, but parts aren't items, so Same never matches them
                // and they are always unpacked.
                var todo = items.SelectMany(i => new[] { i.Rel }.Concat(i.Parts)).Where(rel => !Same(Path.Combine(folder, rel), p, rel)).ToList();
                report(Level.Info, T.S(p.Name + ": " + items.Count(i => i.IsMod) + " mod(s) uitpakken met "
                            + ToolFor(p.Source) + " (" + Gb(need) + ") naar " + folder, p.Name + ": unpacking " + items.Count(i => i.IsMod) + " mod(s) with "
                            + ToolFor(p.Source) + " (" + Gb(need) + ") to " + folder));
                if (todo.Count > 0) {
                    string u = folder + ".uitpakken";
                    Extract(p, todo.Select(a => p.Root.Length > 0 ? p.Root + "\\" + a : a).ToList(),
                            p.Items.Where(i => todo.Contains(i.Rel) || i.Parts.Any(todo.Contains)).Sum(i => i.Size),
                            u, progress);
                    // Moving file by file lets files already in place stay where they are.
                    // File.Move does not overwrite, so an existing target is deleted first.
                    foreach (var rel in todo) {
                        string src = Under(u, p.Root.Length > 0 ? p.Root + "\\" + rel : rel), dst = Under(folder, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                    // A staging folder that can't be removed is left behind without an error.
                    try { Directory.Delete(u, true); } catch (Exception) { }
                }
            } else
                folder = p.Source;

            // For a folder pack, folder is the source itself, so mods, squad and scripts are used
            // in place.
            string Of(PackageItem i) => Path.Combine(folder, i.Rel);

            if (c.Scripts)
                foreach (var i in items.Where(i => i.IsLua)) {
                    // Scripts are copied flat into the scripts folder under each item's Name,
                    // overwriting any earlier copy.
                    Directory.CreateDirectory(LuaScripts.ScriptsDir);
                    File.Copy(Of(i), Path.Combine(LuaScripts.ScriptsDir, i.Name), true);
                    report(Level.Info, T.S("Lua: " + i.Name + " in het F9-menu gezet", "Lua: " + i.Name + " put in the F9 menu"));
                }
            var mods = items.Where(i => i.IsMod).ToList();
            // Folder is kept only for archives. Squad is stored as a full path only when it was
            // chosen and the pack has one.
            Register(new Registered {
                Name = p.Name,
                Folder = p.IsArchive ? folder : null,
                Squad = c.Squad && p.Squad != null ? Of(p.Squad) : null,
                Mods = mods.Select(i => i.Name).ToList()
            });
            if (c.Squad && p.Squad != null)
                report(Level.Info, T.S(p.Name + ": het squad-bestand komt bij Spelen in de database, onder de BRINEMEX (niet als squad in het spel geladen)", p.Name + ": the squad file goes into the database at Play, under the BRINEMEX (not loaded as a squad in the game)"));
            // Returns the full paths of the chosen mods in their final folder.
            return mods.Select(Of).ToList();
        }

        /// <summary>already unpacked: a single-part item of the same size on disk</summary>
        private static bool Same(string onDisk, ModPackage p, string rel) {
            // Only single-part items can match. A file lying at onDisk that isn't an item gives
            // false.
            var item = p.Items.FirstOrDefault(x => x.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase));
            var fi = new FileInfo(onDisk);
            return item != null && item.Parts.Count == 0 && fi.Exists && fi.Length == item.Size;
        }

        /// <summary>
        /// For example, 1610612736 bytes gives "1.5 GB". The decimal separator follows the current
        /// culture.
        /// </summary>
        private static string Gb(long b) => (b / 1073741824.0).ToString("0.0") + " GB";

        private static void Register(Registered r) {
            // A pack installed again under the same name keeps its earlier mods and adds the new
            // ones, with no duplicates ignoring case.
            Registered keep = All().FirstOrDefault(x => x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));
            if (keep != null) r.Mods = keep.Mods.Where(m => !r.Mods.Contains(m, StringComparer.OrdinalIgnoreCase))
                                                .Concat(r.Mods).ToList();
            // The whole list is rewritten with every other pack plus this one, so each name
            // appears once. The header starts with '#' so All skips it.
            var packs = All().Where(x => !x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            packs.Add(r);
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath));
            File.WriteAllLines(RegistryPath, new[] { "# ZENDETIA Launcher: mod-pakketten (ModPackages.cs): naam, map, squad-bestand, mods" }
                .Concat(packs.Select(x => string.Join("\t", x.Name, x.Folder ?? "", x.Squad ?? "", string.Join("|", x.Mods)))),
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Squad and scripts start on. Mods holds relative paths compared without case.
        /// </summary>
        public sealed class Choice {
            public HashSet<string> Mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public bool Squad = true;
            public bool Scripts = true;
        }

        /// <summary>an installed pack: name, folder (archives only), squad file, mods</summary>
        public sealed class Registered {
            /// <summary>
            /// Folder is null for folder packs and Squad is null when none was chosen.
            /// </summary>
            public string Name, Folder, Squad;
            public List<string> Mods = new List<string>();
        }

        /// <summary>
        /// Each line is tab-separated name, folder, squad and mods joined by '|'. An empty field
        /// becomes null or no mod.
        /// </summary>
        public static List<Registered> All() {
            var list = new List<Registered>();
            try {
                if (!File.Exists(RegistryPath)) return list;
                foreach (var line in File.ReadAllLines(RegistryPath, System.Text.Encoding.UTF8)) {
                    var f = line.Split('\t');
                    // Lines with fewer than four fields, and '#' lines, are skipped.
                    if (f.Length >= 4 && !line.StartsWith("#"))
                        list.Add(new Registered { Name = f[0], Folder = f[1].Length > 0 ? f[1] : null,
                            Squad = f[2].Length > 0 ? f[2] : null,
                            Mods = f[3].Split('|').Where(m => m.Length > 0).ToList() });
                }
            } catch (Exception) { }
            // On a read error, the entries read so far are returned.
            return list;
        }

        private static string RegistryPath => Path.Combine(Backend.AppData, "pakketten.tsv");

        /// <summary>the folder part of a relative path</summary>
        internal static string DirOf(string rel) {
            // For example, "a\b\c.fifamod" gives "a\b", and a bare name gives "".
            int i = rel.LastIndexOf('\\');
            return i < 0 ? "" : rel.Substring(0, i);
        }

        /// <summary>the registered squads of packs with an enabled mod</summary>
        public static List<(string Name, string File, List<string> Mods)> SquadsFor(IEnumerable<string> enabledModFiles) {
            // Matching is by file name only, so an enabled mod matches wherever it lies. A pack is
            // listed only if its squad file still exists.
            var on = new HashSet<string>(enabledModFiles.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            return All().Where(r => r.Squad != null && File.Exists(r.Squad) && r.Mods.Any(on.Contains))
                        .Select(r => (r.Name, r.Squad, r.Mods)).ToList();
        }

        /// <summary>what the Play stamp watches: the squad files of the enabled mods' packs</summary>
        public static string Stamp(IEnumerable<string> enabledModFiles) => string.Join(";", SquadsFor(enabledModFiles).Select(s => {
            // Each squad contributes name:length:write-ticks, joined by ';'. The stamp changes
            // when a squad file changes size or write time, or when the set of packs changes, and
            // it is empty when there are none.
            var fi = new FileInfo(s.File);
            return fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
        }));
    }
}
