using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        /// <summary>The assets that the mods add to one bundle, by name; a later mod's entry replaces an earlier one.</summary>
        internal sealed class AddedBundleAssets
        {
            public Dictionary<string, ModEbxEntry> Ebx = new Dictionary<string, ModEbxEntry>();
            public Dictionary<string, ModResEntry> Res = new Dictionary<string, ModResEntry>();
            public Dictionary<Guid, ModChunkEntry> Chunks = new Dictionary<Guid, ModChunkEntry>();
        }

        /// <summary>
        /// True when the mod data in the game folder was built for exactly these mods: its Mods.json
        /// is the manifest that a build of them would write now.
        /// </summary>
        public static bool IsUpToDate(string gameDir, IList<string> modPaths)
        {
            string built = Path.Combine(ModSwap.Dir(gameDir), "Mods.json");
            if (!File.Exists(built)) return false;
            var fs = new FrostbiteFileSystem(gameDir, DetectGameProfile(gameDir, modPaths.ToList()));
            return File.ReadAllText(built) == BuildModsManifestJsonFromHeaders(fs, modPaths.Select(FifamodFile.ReadHeader).ToList());
        }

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
