using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>The game's database and its meta file, as legacy files (the paths DbLimits names).</summary>
        private const string DbLegacyPath = DbLimits.DbPath, DbMetaLegacyPath = DbLimits.MetaPath;

        /// <summary>The folder of the BRINEMEX's database patches among a mod's legacy files.</summary>
        private const string BrinemexDbPatchFolder = "data/db/brinemex_patch/";

        /// <summary>Compares byte arrays (SHA-1 keys) by content, so equal hashes are one key.</summary>
        internal sealed class ByteArrayHashComparer : IEqualityComparer<byte[]>
        {
            public static readonly ByteArrayHashComparer Instance = new ByteArrayHashComparer();

            public bool Equals(byte[] x, byte[] y) => ReferenceEquals(x, y) || (x != null && y != null && x.AsSpan().SequenceEqual(y));

            public int GetHashCode(byte[] b)
            {
                var h = new HashCode();
                h.AddBytes(b);
                return h.ToHashCode();
            }
        }

        /// <summary>Reads exactly count bytes; a stream that ends first throws EndOfStreamException.</summary>
        private static void ReadExact(Stream s, byte[] buffer, int offset, int count) => s.ReadExactly(buffer, offset, count);

        /// <summary>Reads length bytes of a cas file from offset; the game may hold the file open.</summary>
        private static byte[] ReadCasSlice(string casPath, long offset, int length)
        {
            using var s = new FileStream(casPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            s.Position = offset;
            var bytes = new byte[length];
            ReadExact(s, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Reads a compressed payload of size bytes from a cas file and decompresses it. Without
        /// an original size (0) the length comes from the block headers (FrostbiteStreamSize).
        /// </summary>
        private static byte[] ReadAndDecompressFromCas(string casPath, long offset, int size, int originalSize = 0)
        {
            var comp = ReadCasSlice(casPath, offset, size);
            return OodleCompression.DecompressFrostbiteBytes(comp, originalSize > 0 ? originalSize : FrostbiteStreamSize(comp));
        }

        /// <summary>The compressed bytes of a mod's payload: Length bytes at FileOffset of the mod file that SourceId opened.</summary>
        private static byte[] ReadModPayload(FileStream[] sourceStreams, CommonAssetIndex common)
        {
            var s = sourceStreams[common.SourceId];
            var bytes = new byte[common.Length];
            s.Position = common.FileOffset;
            ReadExact(s, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>Collector lookups by install, game version and name: found, and where.</summary>
        private static readonly Dictionary<string, (bool, (Guid, bool, uint))> liveCollectors = new Dictionary<string, (bool, (Guid, bool, uint))>();

        /// <summary>
        /// Runs a build; when the game's index (the modding cache) turns out stale, the cache file
        /// is deleted and the build runs once more on a new index.
        /// </summary>
        private static void AgainOnStaleIndex(string gameDir, IReadOnlyList<string> fifamodPaths, Action<string> log, Action run)
        {
            try { run(); }
            catch (ModdingCache.StaleIndexException ex)
            {
                log?.Invoke(ex.Message + T.S(" De index wordt opnieuw gemaakt.", " The index is made again."));
                var profile = DetectGameProfile(gameDir, fifamodPaths);
                File.Delete(Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache"));
                run();
            }
        }

        /// <summary>Orders GUIDs by their 16 raw bytes (Guid.ToByteArray), byte by byte.</summary>
        private static int CompareGuidByRawBytes(Guid a, Guid b) => a.ToByteArray().AsSpan().SequenceCompareTo(b.ToByteArray());

        /// <summary>
        /// The first cas number that no cas_NN.cas of the game's Patch/Win32/&lt;catalog&gt; folder
        /// uses: one above the highest, or 1 when there is none.
        /// </summary>
        private static int GetNextCasFileNumber(string gameDir, string catalogName)
        {
            var dir = Path.Combine(gameDir, "Patch", "Win32", catalogName.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return 1;
            return Directory.GetFiles(dir, "cas_*.cas")
                .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(4), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>The assets that the mods add to one bundle, by name; a later mod's entry replaces an earlier one.</summary>
        internal sealed class AddedBundleAssets
        {
            public Dictionary<string, ModEbxEntry> Ebx = new Dictionary<string, ModEbxEntry>();
            public Dictionary<string, ModResEntry> Res = new Dictionary<string, ModResEntry>();
            public Dictionary<Guid, ModChunkEntry> Chunks = new Dictionary<Guid, ModChunkEntry>();
        }

        /// <summary>Told the fraction done (0 to 1) while a build runs; ProgressNote says what runs now.</summary>
        public static Action<double> Progress;
        public static string ProgressNote;

        private static void ReportProgress(double fraction) => Progress?.Invoke(Math.Max(0, Math.Min(1, fraction)));

        /// <summary>
        /// Where each phase of a build starts, as a fraction of the whole: reading the mods
        /// (PCache), collecting and merging legacy files (PCollect to PLegacy), merging assets
        /// (to PMerge), preparing the mod data folder (to PLink), writing the catalogs (to
        /// PCatalogs) and the layout at the end. ProgressPlan moves them once the legacy merge's
        /// length is known.
        /// </summary>
        private static double PCache = 0, PCollect = 0.1, PLegacy = 0.1, PMerge = 0.4, PLink = 0.45, PCatalogs = 0.95;

        /// <summary>The seconds that a build takes besides the legacy merge, against which its estimate is weighed.</summary>
        private const double BuildSecondsBesidesLegacy = 20;

        /// <summary>
        /// Gives the legacy merge its share of the progress after PCollect by its estimated
        /// seconds (LegacyMerge.EstimateSeconds); the phases after it keep their proportions
        /// in what is left.
        /// </summary>
        private static void ProgressPlan(double legacySeconds)
        {
            double share = Math.Max(0, legacySeconds) / (Math.Max(0, legacySeconds) + BuildSecondsBesidesLegacy);
            PLegacy = PCollect + (1 - PCollect) * share;
            double rest = 1 - PLegacy;
            PMerge = PLegacy + rest * 0.3;
            PLink = PLegacy + rest * 0.35;
            PCatalogs = PLegacy + rest * 0.95;
        }

        /// <summary>True while the mod data is swapped into the game folder.</summary>
        public static bool IsGameModded(string gameDir) => ModSwap.IsIn(gameDir);

        /// <summary>Swaps the mod data out, so the game folder holds the game's own files again.</summary>
        public static bool RestoreVanillaGame(string gameDir, Action<string> log) => ModSwap.Out(gameDir, log);

        /// <summary>Reads the game's file index into the modding cache ahead of the first build.</summary>
        public static void WarmupCache(string gameDir)
        {
            try
            {
                var profile = DetectGameProfile(gameDir);
                OodleCompression.EnsureInitialized(gameDir);
                ModdingCache.LoadOrCreate(new FrostbiteFileSystem(gameDir, profile), Path.Combine(Backend.AppData, "cache", profile.GameCode.ToLowerInvariant() + ".cache"), null);
            }
            catch (Exception) { } // the build itself reads the index again and reports what fails
        }

        /// <summary>
        /// True when the mod data in the game folder was built for exactly these mods: its Mods.json
        /// is the manifest that a build of them would write now.
        /// </summary>
        public static bool IsUpToDate(string gameDir, IList<string> modPaths)
        {
            string built = Path.Combine(ModSwap.Dir(gameDir), "Mods.json");
            if (!File.Exists(built)) return false;
            var paths = WithBuiltIns(gameDir, modPaths.ToList());
            var fs = new FrostbiteFileSystem(gameDir, DetectGameProfile(gameDir, paths));
            return File.ReadAllText(built) == BuildModsManifestJsonFromHeaders(fs, paths.Select(FifamodFile.ReadHeader).ToList());
        }

        /// <summary>The mods with the launcher's built-in ones (the patch carrier and the menu flow) that go with them.</summary>
        static IReadOnlyList<string> WithBuiltIns(string gameDir, IReadOnlyList<string> paths) => MenuFlow.With(gameDir, PatchCarrier.With(gameDir, paths));

        /// <summary>
        /// Builds the mods, with the built-in ones, into the game's mod data folder (ModSwap.Dir),
        /// which ModSwap.In puts into the game when it starts.
        /// </summary>
        public static void BuildModData(string gameDir, IReadOnlyList<string> modPaths, Action<string> log) =>
            BuildInto(gameDir, WithBuiltIns(gameDir, modPaths), ModSwap.Dir(gameDir), log);

        /// <summary>
        /// Asks Windows, through its permission prompt, to let the users of this machine change the
        /// game folder; ModSwap calls it once when writing there is refused.
        /// </summary>
        public static void EnsureGameDirWritable(string gameDir, Action<string> log)
        {
            log?.Invoke(T.S("Toestemming vragen om in de spelmap te schrijven...", "Asking permission to write to the game folder..."));
            var start = new ProcessStartInfo("icacls", "\"" + gameDir.TrimEnd('\\') + "\" /grant *S-1-5-32-545:(OI)(CI)M") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            try { using (var p = Process.Start(start)) p?.WaitForExit(); }
            catch (System.ComponentModel.Win32Exception) { } // the prompt was declined; the caller's next try reports it
        }
    }
}
