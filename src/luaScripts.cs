/*
 * Manages the lua folder under the launcher's root directory. EnsureFolders creates the scripts
 * and autorun folders and then restores the launcher's own embedded scripts wherever a file is
 * missing or its bytes differ. Scripts lists the .lua files available to run. Run hands a script
 * name on by placing a request file in the lua folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxdeTor
{
    // De lua-map in de launcher-map: scripts staan in lua/scripts/, wat vanzelf start in lua/autorun/.
    // Een script starten gaat via een verzoekbestand in de lua-map.
    public static class LuaScripts
    {
        public static string AutorunDir => Path.Combine(Dir, "autorun");
        public static string ScriptsDir => Path.Combine(Dir, "scripts");
        public static string Dir => Path.Combine(Brand.RootDir, "lua");

        public static void EnsureFolders(Action<string> log = null)
        {
            try { Directory.CreateDirectory(AutorunDir); Directory.CreateDirectory(ScriptsDir); WriteOurs(log); }
            catch (Exception ex) { log?.Invoke("Lua: onze scripts konden niet worden gecontroleerd: " + ex.Message); }
        }

        // Onze eigen scripts, als aparte EmbeddedResources (lua/scripts/*, lua/autorun/*): wat ontbreekt of anders is terugzetten
        private static void WriteOurs(Action<string> log)
        {
            var asm = typeof(LuaScripts).Assembly;
            int wrote = 0, total = 0;
            foreach (var kind in new[] { ("lua/scripts/", ScriptsDir), ("lua/autorun/", AutorunDir) })
                foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith(kind.Item1)))
                {
                    // The resource is read fully into memory so it can be compared byte for byte
                    // with the file on disk.
                    byte[] b; using (var s = asm.GetManifestResourceStream(name)) using (var m = new MemoryStream()) { s.CopyTo(m); b = m.ToArray(); }
                    // The part of the resource name after the prefix becomes the file name in the
                    // matching folder.
                    string path = Path.Combine(kind.Item2, name.Substring(kind.Item1.Length));
                    total++;
                    // An identical file is left untouched; only missing or changed files are
                    // rewritten.
                    if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(b)) continue;
                    // Substring(4) drops the leading "lua/" so the log shows the path relative to
                    // the lua folder.
                    File.WriteAllBytes(path, b); wrote++; log?.Invoke("Lua: " + name.Substring(4).Replace('/', '\\') + " ontbrak of was anders: teruggezet");
                }
            // The summary line appears only when nothing had to be rewritten.
            if (wrote == 0) log?.Invoke($"Lua: onze {total} scripts staan erin");
        }

        public static string[] Scripts()
        {
            // Returns file names only, sorted case-insensitively, and an empty array if the folder
            // cannot be read.
            try { return Directory.GetFiles(ScriptsDir, "*.lua").Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(); }
            catch (Exception) { return new string[0]; }
        }

        private const string Request = "run_request.txt";

        public static void Run(string name)
        {
            // The name is written to a temporary file first and then moved into place, so the
            // request file never appears half-written.
            string tmp = Path.Combine(Dir, "run_request.tmp"), req = Path.Combine(Dir, Request);
            File.WriteAllText(tmp, name);
            // File.Move throws when the destination already exists, so an earlier request that was
            // not picked up is removed first and replaced.
            if (File.Exists(req)) File.Delete(req);
            File.Move(tmp, req);
        }
    }
}
