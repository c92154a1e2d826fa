/*
 * Works out which game profile a mod folder targets and builds the JSON manifest of the mods being
 * installed. DetectGameProfile checks for known executables in the game directory first, then the
 * headers of the given mod files, and finally falls back to the directory string.
 * BuildModsManifestJson reduces loaded mods to their headers and hands them to the header-based
 * builder. That builder writes file system versions, DbBundle state, a squads stamp, one entry per
 * mod and league options into a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        // ------------------------------------------------------------------
        // game profile detection
        // ------------------------------------------------------------------

        /// <summary>
        /// Work out which game a ModData folder targets. The game's own executable
        /// wins; a selected .fifamod's header Game byte is the next signal; the
        /// game directory itself is the fallback.
        /// </summary>
        public static FrostbiteGameProfile DetectGameProfile(
            string gameDir, IReadOnlyList<string> fifamodPaths = null)
        {
            if (!string.IsNullOrEmpty(gameDir))
            {
                // FC27 is tested before FC26, so a directory holding executables for both resolves
                // to FC27.
                if (File.Exists(Path.Combine(gameDir, "FC27.exe")) ||
                    File.Exists(Path.Combine(gameDir, "FC27_Trial.exe")))
                    return FrostbiteGameProfile.FC27;
                if (File.Exists(Path.Combine(gameDir, "FC26.exe")) ||
                    File.Exists(Path.Combine(gameDir, "FC26_Trial.exe")))
                    return FrostbiteGameProfile.FC26;
            }

            if (fifamodPaths != null)
                foreach (string path in fifamodPaths)
                {
                    if (!File.Exists(path)) continue;
                    // The first existing file whose header reads and maps without throwing decides
                    // the profile; any exception moves on to the next path.
                    try { return FrostbiteGameProfile.ForGame(FifamodFile.ReadHeader(path).Game); }
                    catch { /* unreadable header — keep looking */ }
                }

            // Reached when gameDir is null or empty or has no known executable, and no header gave
            // an answer; ForGame then receives the directory string itself.
            return FrostbiteGameProfile.ForGame(gameDir);
        }

        // ------------------------------------------------------------------
        // mods manifest
        // ------------------------------------------------------------------

        // A JSON manifest with a "Mods" array.
        private static string BuildModsManifestJson(FrostbiteFileSystem fs, List<FifamodFile> mods)
        {
            return BuildModsManifestJsonFromHeaders(fs,
                mods.Select(m => m.Header).ToList());
        }

        private static string BuildModsManifestJsonFromHeaders(
            FrostbiteFileSystem fs, List<FifamodHeader> headers)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"FsHead\":").Append(fs.HeadVersion);
            sb.Append(",\"ExeChangelist\":").Append(fs.ExeChangelist);
            sb.Append(",\"ModExecutorVersion\":").Append(19);
            // Backslashes become forward slashes and double quotes become single quotes, so the
            // stamp fits inside a JSON string without escaping.
            sb.Append(",\"DbBundle\":\"")
                .Append(DbBundle.Enabled
                    ? "1:" + DbBundle.UserPatchStamp().Replace("\\", "/").Replace("\"", "'")
                    : "off")
                .Append('"');

            // squads starts empty, so a failing stamp simply leaves the "Squads" key out.
            string squads = "";
            try { squads = ModPackages.Stamp(headers.Select(h => h.Path)); }
            catch (Exception) { /* best-effort */ }
            if (squads.Length > 0)
                sb.Append(",\"Squads\":\"").Append(squads.Replace("\\", "/").Replace("\"", "'")).Append('"');

            sb.Append(",\"Mods\":[");
            for (int i = 0; i < headers.Count; i++)
            {
                if (i > 0) sb.Append(",");
                FifamodHeader h = headers[i];
                FileInfo fi = new FileInfo(h.Path);
                // Backslashes are escaped before quotes; in the other order, the backslash added
                // for each quote would be doubled. For example, a"b becomes a\"b.
                string name = (h.Title ?? Path.GetFileNameWithoutExtension(h.Path))
                    .Replace("\\", "\\\\").Replace("\"", "\\\"");
                string ver = (h.ModVersion ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                sb.Append("{\"Name\":\"").Append(name).Append("\"");
                sb.Append(",\"Version\":\"").Append(ver).Append("\"");
                // A missing file records 0 for both length and write time instead of throwing; the
                // write time is in UTC ticks.
                sb.Append(",\"FileLength\":").Append(fi.Exists ? fi.Length : 0L);
                sb.Append(",\"FileLastWriteTime\":").Append(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0L);
                sb.Append("}");
            }
            sb.Append("]");
            string lo = BrinemexOptions.LeagueOptionsOn;
            // The key is omitted when the options string is empty, and the value is appended as it
            // stands.
            if (lo.Length > 0) sb.Append(",\"LeagueOptions\":\"").Append(lo).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }
    }
}
