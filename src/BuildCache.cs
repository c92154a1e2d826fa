/*
 * Caches the output of slow build steps on disk. A key hashes the assembly's module id, the step,
 * the file and whatever inputs the caller adds. Get finds an entry by step, file and key, restores
 * its data and log lines and writes its side files back. Put stores an entry and keeps only the
 * newest few per step and file. Every failure is swallowed, so a broken or missing cache only
 * costs a rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxdeTor {

// Een stap bewaart het resultaat onder een sleutel uit de gebruikte bestanden, samen met
// de bestanden die hij daarbuiten geschreven heeft. De map is weg te denken zonder gevolgen behalve tijd.
internal static class BuildCache {

    /// <summary>
    /// Get renews the .bin write time, so entries that are read stay among the four kept.
    /// </summary>
    private const int KeepPerFile = 4;        // per bestand en stap, de nieuwste bewaren

    public static string Dir =>
        OutDir ?? Path.Combine(Backend.AppData, "build_cache");
    /// <summary>
    /// Only the exact value 0 turns caching off; an unset variable leaves it on.
    /// </summary>
    public static bool Enabled = Environment.GetEnvironmentVariable("BRINEMEX_BUILD_CACHE") != "0";

    // het resultaat, de regels en de bijgeschreven bestanden
    public sealed class Entry {
        public byte[] Data;
        public List<string> Lines = new List<string>();
        public List<(string path, string text)> Side = new List<(string, string)>();
    }

    /// <summary>
    /// Changes with the compiled assembly, so keys from another build do not match.
    /// </summary>
    private static readonly string BuildId =
        typeof(BuildCache).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    public sealed class KeyBuilder {
        private readonly SHA256 sha = SHA256.Create();
        private readonly byte[] len = new byte[8];

        public KeyBuilder(string step, string file) {
            Add(BuildId); Add(step); Add(file ?? "");
        }
        // lengte voor elk stuk en elke lijst, zodat elke splitsing een andere sleutel geeft
        public KeyBuilder Add(byte[] data) {
            // Null is written as length -1, so null and empty differ; a null string is hashed the
            // same way.
            if (data == null) { Write(BitConverter.GetBytes(-1L)); return this; }
            Write(BitConverter.GetBytes((long)data.Length));
            sha.TransformBlock(data, 0, data.Length, null, 0);
            return this;
        }
        public KeyBuilder Add(string s) => Add(s == null ? null : Encoding.UTF8.GetBytes(s));
        public KeyBuilder Add(IEnumerable<string> items) {
            // A null list hashes like an empty one.
            var list = items != null ? items.ToList() : new List<string>();
            Write(BitConverter.GetBytes((long)list.Count));
            foreach (string x in list) Add(x);
            return this;
        }
        private void Write(byte[] b) => sha.TransformBlock(b, 0, b.Length, null, 0);
        /// <summary>
        /// Disposes the hash, so each builder gives one key only.
        /// </summary>
        public string Done() {
            sha.TransformFinalBlock(new byte[0], 0, 0);
            string k = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            sha.Dispose();
            return k;
        }
    }

    /// <summary>
    /// The key must have at least 40 characters; the file name is its first 40.
    /// </summary>
    private static string Base(string step, string file, string key) =>
        Path.Combine(Dir, Safe(step + "_" + file), key.Substring(0, 40));

    /// <summary>
    /// Different step and file pairs can map to one folder, for example a/b and a_b, and then share
    /// its pruning count.
    /// </summary>
    private static string Safe(string s) => new string(s.Select(c =>
        char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());

    public static Entry Get(string step, string file, string key) {
        if (!Enabled) return null;
        try {
            string b = Base(step, file, key);
            // Both files are needed; Put writes .bin before .txt, so a .bin alone is a miss.
            if (!File.Exists(b + ".bin") || !File.Exists(b + ".txt")) return null;
            var e = new Entry { Data = File.ReadAllBytes(b + ".bin") };
            string sidePath = null; var sideText = new StringBuilder();
            // Lines are L lines until the first S line. From there on, every line belongs to the
            // current side file, with one leading | removed, until the next S line.
            foreach (string line in File.ReadAllLines(b + ".txt", Encoding.UTF8)) {
                if (line.StartsWith("S\t", StringComparison.Ordinal)) {
                    if (sidePath != null) e.Side.Add((sidePath, sideText.ToString()));
                    sidePath = line.Substring(2); sideText.Clear();
                } else if (sidePath != null) sideText.Append(
                    line.StartsWith("|", StringComparison.Ordinal) ? line.Substring(1) : line).Append('\n');
                else if (line.StartsWith("L\t", StringComparison.Ordinal)) e.Lines.Add(line.Substring(2));
            }
            if (sidePath != null) e.Side.Add((sidePath, sideText.ToString()));
            // Side files are written as UTF-8 without a BOM; a file that cannot be written is
            // skipped and the hit still counts.
            foreach (var (path, text) in e.Side) try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text, new UTF8Encoding(false));
            } catch (Exception) { }
            File.SetLastWriteTimeUtc(b + ".bin", DateTime.UtcNow);
            return e;
        } catch (Exception) { return null; }
    }

    public static void Put(string step, string file, string key, Entry e) {
        if (!Enabled || e?.Data == null) return;
        try {
            string b = Base(step, file, key);
            Directory.CreateDirectory(Path.GetDirectoryName(b));
            var meta = new StringBuilder();
            // Line breaks inside a log line become spaces, so each stays one line.
            foreach (string l in e.Lines) meta.Append("L\t").Append(l.Replace("\r", " ").Replace("\n", " ")).Append('\n');
            foreach (var (path, text) in e.Side) {
                meta.Append("S\t").Append(path).Append('\n');
                // Each line gets a leading |, so text starting with S cannot pass for a new side
                // file. CRLF becomes LF and trailing newlines are cut, so Get returns the text
                // ending in a single newline.
                foreach (string line in text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
                    meta.Append('|').Append(line).Append('\n');
            }
            // The data goes to .tmp first and replaces the old .bin once fully written, since
            // File.Move does not overwrite.
            File.WriteAllBytes(b + ".bin.tmp", e.Data);
            if (File.Exists(b + ".bin")) File.Delete(b + ".bin");
            File.Move(b + ".bin.tmp", b + ".bin");
            File.WriteAllText(b + ".txt", meta.ToString(), new UTF8Encoding(false));
            Prune(Path.GetDirectoryName(b));
        } catch (Exception) { }
    }

    /// <summary>
    /// Entries beyond the newest four by .bin write time are deleted, .txt first.
    /// </summary>
    private static void Prune(string dir) {
        foreach (var old in new DirectoryInfo(dir).GetFiles("*.bin")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepPerFile)) {
            try {
                File.Delete(old.FullName.Substring(0, old.FullName.Length - 4) + ".txt");
                old.Delete();
            } catch (Exception) { }
        }
    }

    public static (string path, string text)? Side(string path) {
        try { return File.Exists(path) ? (path, File.ReadAllText(path, Encoding.UTF8)) : ((string, string)?)null; }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Half the processors, kept within 1..4: 12 give 4, 3 give 1.
    /// </summary>
    public static int Parallel => Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
    /// <summary>
    /// Dir reads it on every call, so setting it redirects later cache calls.
    /// </summary>
    public static string OutDir = Environment.GetEnvironmentVariable("BRINEMEX_BUILD_CACHE_DIR");
}

}
