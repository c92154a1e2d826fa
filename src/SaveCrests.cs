/*
 * Finds a crest image for each career save's club and decodes it into a frozen bitmap. Fill and
 * Cli collect team ids and hand them to Load. Load first serves teams from a static cache, which a
 * lock on the dictionary guards and which is cleared whenever the mod list or a mod's write time
 * changes. For the teams still missing, it reads both crest names from the mods in one pass and
 * asks the game's archives only for teams that no mod covers. Decode then turns the first usable
 * file into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Shapes;
namespace IxdeTor;

/// <summary>
/// The crest for <see cref="SaveLimits.Candidate.Team"/> out of the active mods: the mods' legacy files first, then the game's own archives
/// for the teams no mod replaced. The large light crest is tried before the small one; neither → nothing.
/// Decoded just once per team and kept until the mod set changes. none of which stops a save from listing.
/// </summary>
internal static class SaveCrests
{
    // the game archives the crests are read from.
    private static readonly string[] Collectors = SaveAddLeague.Collectors;

    /// <summary>
    /// Team id to decoded crest, shared across calls; entries are frozen, so any thread can use
    /// them.
    /// </summary>
    private static readonly Dictionary<long, BitmapSource> cache = new();
    /// <summary>
    /// Starts null, so the first Load always clears the cache and sets the key, even for an empty
    /// mod list whose key is "".
    /// </summary>
    private static string cacheKey;

    /// <summary>The big light crest of the club's team.</summary>
    private static string Big(long team) => $"data/ui/imgAssets/crest/light/l{team}.dds";
    /// <summary>
    /// The 50x50 crest, used when the big one is absent or fails to decode.
    /// </summary>
    private static string Small(long team) => $"data/ui/imgAssets/crest50x50/light/l{team}.dds";

    /// <summary>The club in the first ACTIVETEAMS row. -1 on a save that cannot show it.</summary>
    internal static long TeamOf(Fce fce)
    {
        try
        {
            var row = fce.Rows("ACTIVETEAMS").FirstOrDefault();
            // A missing row or any failure gives -1, and Load never looks up negative ids.
            return row == null ? -1 : Fce.L(row[1]);
        }
        catch (Exception) { return -1; }
    }

    internal static void Fill(IEnumerable<SaveLimits.Candidate> saves, Env env)
    {
        try
        {
            var cs = saves.ToList();
            // Returns before the active mod paths are worked out at all.
            if (cs.Count == 0) return;
            // Without an Env, only the game directory would be searched, and it is null here, so
            // whether anything is found depends on the mod reader.
            var crests = Load(cs.Select(c => c.Team), env != null ? Setup.GetActiveModPaths(env) : new List<string>(), env?.GameDir);
            foreach (var c in cs)
                if (crests.TryGetValue(c.Team, out var crest)) c.Crest = crest;
        }
        catch (Exception) { }
    }

    /// <summary>One BitmapSource per club. <c>modPaths</c> are read first; <c>gameDir</c> is the
    /// fallback for the teams no mod has a crest for. Returns only the teams that have one, frozen; and kept until the mod set changes.</summary>
    internal static Dictionary<long, BitmapSource> Load(IEnumerable<long> teams, IEnumerable<string> modPaths, string gameDir)
    {
        var result = new Dictionary<long, BitmapSource>();
        try
        {
            var mods = (modPaths ?? Enumerable.Empty<string>()).ToList();
            // For mods a.pak and b.pak the key is "a.pak@<ticks>|b.pak@<ticks>"; editing, adding
            // or reordering a mod changes it, and a missing file contributes 0.
            string key = string.Join("|", mods.Select(p => p + "@" + (File.Exists(p) ? File.GetLastWriteTimeUtc(p).Ticks : 0)));
            lock (cache)
            {
                if (key != cacheKey) { cache.Clear(); cacheKey = key; }
                foreach (var t in teams) if (cache.TryGetValue(t, out var hit)) result[t] = hit;
            }
            // Distinct makes a club shared by several saves load once; -1 and other negative ids
            // are dropped here.
            var missing = teams.Where(t => t >= 0 && !result.ContainsKey(t)).Distinct().ToList();
            if (missing.Count == 0) return result;

            // read every wanted name from the mods in one pass.
            var want = missing.SelectMany(t => new[] { Big(t), Small(t) }).ToList();
            var files = ModExecutor.ReadModLegacyFiles(mods, gameDir, want);
            // A team goes to the game archives only when the mods hold neither name, so a mod's
            // small crest wins over the game's big one.
            var rest = missing.Where(t => !files.ContainsKey(Big(t)) && !files.ContainsKey(Small(t))).ToList();
            if (rest.Count > 0)                           // the game's PAC next, for the teams no mod replaced
                foreach (var kv in ModExecutor.ReadGameLegacyFiles(gameDir, Collectors, rest.SelectMany(t => new[] { Big(t), Small(t) })))
                    files[kv.Key] = kv.Value;
            foreach (var t in missing)
            {
                // If the big file exists but is compressed, Decode returns null and the small file
                // is tried.
                var image = (files.TryGetValue(Big(t), out var big) ? Decode(big) : null)
                    ?? (files.TryGetValue(Small(t), out var small) ? Decode(small) : null);
                // Teams with no decodable crest are not cached, so later calls search for them
                // again.
                if (image == null) continue;
                result[t] = image;
                lock (cache) if (key == cacheKey) cache[t] = image;
            }
        }
        catch (Exception) { }
        // After an exception this still returns the crests gathered so far.
        return result;
    }

    /// <summary>An uncompressed 32-bit DDS crest to BGRA. Returns null for anything else.</summary>
    internal static BitmapSource Decode(byte[] d)
    {
        try
        {
            // 128 bytes is the 4-byte magic plus the 124-byte DDS header; pixel data starts right
            // after it.
            if (d == null || d.Length < 128 || d[0] != 'D' || d[1] != 'D' || d[2] != 'S' || d[3] != ' ') return null;
            int height = BitConverter.ToInt32(d, 12), width = BitConverter.ToInt32(d, 16);
            // 0x40 in the pixel-format flags is the DDS RGB flag, meaning uncompressed.
            uint pfFlags = BitConverter.ToUInt32(d, 80), bits = BitConverter.ToUInt32(d, 88);
            uint rMask = BitConverter.ToUInt32(d, 92), bMask = BitConverter.ToUInt32(d, 100);
            // an uncompressed crest with the channels in either order.
            if ((pfFlags & 0x40) == 0 || bits != 32 || width <= 0 || height <= 0 || width > 4096 || height > 4096) return null;
            int stride = width * 4;
            // Computed in long so a large size cannot overflow; a 4096x4096 crest needs 128 +
            // 67,108,864 bytes.
            if (128L + (long)stride * height > d.Length) return null;
            var px = new byte[stride * height];
            Buffer.BlockCopy(d, 128, px, 0, px.Length);
            // Any other mask pair is copied as is and taken to be BGRA already.
            if (rMask == 0xFF && bMask == 0x00FF0000U)            // 8:8:8:8 with R first: swap to BGRA
                for (int i = 0; i < px.Length; i += 4) { byte r = px[i]; px[i] = px[i + 2]; px[i + 2] = r; }
            var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, px, stride);
            // Freezing lets the bitmap be cached and shown from threads other than the one that
            // decoded it.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception) { return null; }
    }

    /// <summary>SAVE... [--mod DIR]... [--game DIR] [--out DIR]: print each save's summary, its club and the size of its crest
    /// (or that none was found), and write the crests found as PNGs when an output folder is given.</summary>
    public static int Cli(string[] args, Action<string> log)
    {
        var saves = new List<string>(); var mods = new List<string>(); string game = null, to = null;
        // args[0] is not read. A flag without a following value is taken as a save path.
        for (int i = 1; i < args.Length; i++)
            if (args[i] == "--mod" && i + 1 < args.Length) mods.Add(args[++i]);
            else if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else if (args[i] == "--out" && i + 1 < args.Length) to = args[++i];
            else saves.Add(args[i]);

        var byPath = new Dictionary<string, long>();
        foreach (var p in saves)
        {
            try
            {
                // A save that throws gets no entry in byPath, so no crest is looked up for it.
                var s = new CareerSave(File.ReadAllBytes(p)); var fce = s.Fce(); byPath[p] = TeamOf(fce);
                var info = SaveSummary.Of(s, fce);
                log($"{System.IO.Path.GetFileName(p)} \"{s.Title}\": {info}" + (info.Error != null ? " ERROR " + info.Error : ""));
            }
            catch (Exception ex) { log($"{p}: {ex.Message}"); }
        }
        // Detected even when --mod is given, because it also supplies the game directory when
        // --game is absent.
        var env = Env.Detect(Settings.Load(), null);
        if (mods.Count == 0 && env != null) // no mods given: the active mods, as Setup lists them
        {
            mods = Setup.GetActiveModPaths(env);
            log($"the mods that are on: {mods.Count} ({string.Join(", ", mods.Select(System.IO.Path.GetFileNameWithoutExtension))})");
        }
        var found = Load(byPath.Values, mods, game ?? env?.GameDir);
        foreach (var kv in byPath)
        {
            // A club id of -1 is never in the result and always reports not found.
            bool ok = found.TryGetValue(kv.Value, out var c);
            log($"{System.IO.Path.GetFileName(kv.Key)}: club {kv.Value}, crest " + (ok ? $"{c.PixelWidth}x{c.PixelHeight}" : "not found"));
            if (ok && to != null)
            {
                Directory.CreateDirectory(to);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(c));
                // Files are named by club id, so saves sharing a club write the same PNG.
                using var fs = File.Create(System.IO.Path.Combine(to, $"l{kv.Value}.png")); png.Save(fs);
            }
        }
        // Returns 0 even when saves fail to read or no crest is found.
        return 0;
    }
}
