/*
 * Keeps a patch-carrier fifamod built into the assembly and writes it to a builtin folder under
 * Backend.AppData. With puts that file's path at the head of an FC 27 mod list, and any failure
 * leaves the list unchanged. Prune then trims the carrier's database, meta and language entries
 * that no other mod or user patch needs. IsBuiltIn recognises the carrier by file name alone, both
 * for With and for Prune.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// The built-in fifamod that carries the database patches of a ZENDETIA install. It ships as a resource of the launcher.
    /// It is written to the launcher's data folder whenever the copy there differs from the resource.
    /// </summary>
    internal static class PatchCarrier
    {
        public const string FileName = "ZENDETIA27-patch-drager.fifamod";
        private const string Resource = "patchcarrier/drager.fifamod";
        /// <summary>
        /// The file name without its extension, "ZENDETIA27-patch-drager".
        /// </summary>
        public static string ModName { get { return Path.GetFileNameWithoutExtension(FileName); } }
        public static string BuiltInPath { get { return Path.Combine(Backend.AppData, "builtin", FileName); } }

        // The game's database and its meta file.
        public const string Db = "data/db/fifa_ng_db.db";
        public const string Meta = "data/db/fifa_ng_db-meta.xml";

        /// <summary>
        /// Drops the carrier's database, meta and language files when nothing else in the list needs them.
        /// </summary>
        internal static void Prune(IList<FifamodFile> mods, Func<ModChunkEntry, bool> isDbPatch)
        {
            // The carrier is found by its header path's file name. A list without it is left
            // alone.
            var carrier = mods.FirstOrDefault(m => IsBuiltIn(m.Header?.Path));
            if (carrier == null) return;
            var rest = mods.Where(m => m != carrier).ToList();
            // The database is kept when there are user patches, or when any other mod has an entry
            // that isDbPatch accepts.
            var db = DbBundle.UserPatches().Count > 0 || rest.Any(m => m.ChunkEntries.Any(isDbPatch));
            var loc = rest.Any(m => m.ChunkEntries.Any(c => BrinemexPatch.IsLoc(c.LegacyFileName)));
            // The meta file is needed with the database, or when another mod ships the database
            // file itself. For example, with no patches but one mod carrying
            // data/db/fifa_ng_db.db, db is false and meta is true: the carrier loses its database
            // but keeps its meta.
            var meta = db || rest.Any(m => m.ChunkEntries.Any(c => string.Equals(c.LegacyFileName, Db, StringComparison.OrdinalIgnoreCase)));
            // Edits the carrier's own entry list in place, so the caller's mod list is trimmed
            // directly. Name matches ignore case.
            carrier.ChunkEntries.RemoveAll(c =>
                (!db && string.Equals(c.LegacyFileName, Db, StringComparison.OrdinalIgnoreCase)) ||
                (!meta && string.Equals(c.LegacyFileName, Meta, StringComparison.OrdinalIgnoreCase)) ||
                (!loc && LanguageDbs.Any(l => string.Equals(c.LegacyFileName, l, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>The language databases the carrier holds.</summary>
        public static readonly string[] LanguageDbs = new[] { "data/loc/dut_nl.db", "data/loc/eng_us.db" };

        public static bool IsBuiltIn(string path)
        {
            // A null path becomes an empty name and never matches. The folder part is ignored, so
            // the carrier counts wherever it lies.
            return string.Equals(Path.GetFileName(path ?? ""), FileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Puts the patch carrier at the head of an FC 27 setup's mod list. Some lists stay as they are: a list that already
        /// holds the carrier, a game without FC27.exe, and a launcher without the carrier resource.
        /// </summary>
        public static IReadOnlyList<string> With(string gameDir, IReadOnlyList<string> paths)
        {
            // Any exception, such as a failed write of the carrier file, returns the list
            // unchanged rather than failing the caller.
            try
            {
                if (paths == null || paths.Count == 0 || paths.Any(IsBuiltIn)) return paths;
                if (string.IsNullOrEmpty(gameDir) || !File.Exists(Path.Combine(gameDir, "FC27.exe"))) return paths;
                var file = Ensure(Resource, BuiltInPath);
                if (file == null) return paths;
                // The carrier comes first. For example, ["a.fifamod", "b.fifamod"] becomes
                // [BuiltInPath, "a.fifamod", "b.fifamod"].
                var result = new List<string>(paths.Count + 1) { file };
                result.AddRange(paths);
                return result;
            }
            catch
            {
                return paths;
            }
        }

        /// <summary>Writes a resource of the launcher to path unless the file there already holds it; the path, or null without the resource.</summary>
        internal static string Ensure(string resource, string path)
        {
            using (var stream = typeof(PatchCarrier).Assembly.GetManifestResourceStream(resource))
            {
                // A null stream means the resource is missing, and With then leaves the list
                // alone.
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                // Read may return fewer bytes than asked for, so it loops until the buffer is full
                // or the stream ends.
                for (var got = 0; got < bytes.Length;)
                {
                    var n = stream.Read(bytes, got, bytes.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // Lengths are compared first, so a file of another size is never read. The file is
                // written only when it is missing or differs from the resource.
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length ||
                    !File.ReadAllBytes(path).SequenceEqual(bytes))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, bytes);
                }
                // The path is returned whether or not the file was just written.
                return path;
            }
        }
    }
}
