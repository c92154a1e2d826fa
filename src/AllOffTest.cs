using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>The folders that the self-checks make: stand-in mod files and FIFA Mod Manager's list.</summary>
    internal static class AllOffTest
    {
        /// <summary>
        /// An empty .fifamod for the game: the container header with the file's name as its title,
        /// then only zero counts, so FifamodFile reads it as a mod that changes nothing.
        /// </summary>
        public static void FakeMod(string path, string game)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new BigEndianWriter(File.Create(path)))
            {
                w.WriteBytes(Encoding.ASCII.GetBytes("FETM"));
                w.WriteByte(1);
                Text(w, game);
                w.WriteEmpty(3);                                            // head
                Text(w, Path.GetFileNameWithoutExtension(path));            // title
                w.WriteEmpty(1 + 2 + 4);                                    // author, icon size, category, one skipped, version, description
                w.WriteEmpty(256);                                          // every later count is zero
            }
        }

        static void Text(BigEndianWriter w, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            w.Write7BitEncodedInt(b.Length);
            w.WriteBytes(b);
        }

        /// <summary>FIFA Mod Manager's list in fmmDir: these mods, in this order, all switched on.</summary>
        public static void WriteFmmConfig(string fmmDir, IEnumerable<string> modNames)
        {
            var profile = new JObject();
            profile["AppliedMods"] = modNames.Select(n => { var m = new JObject(); m["ModFilePath"] = n; m["IsEnabled"] = true; return (object)m; }).ToList();
            var profiles = new JObject();
            profiles[Env.Game] = new List<object> { profile };
            var root = new JObject();
            root["Profiles"] = profiles;
            Directory.CreateDirectory(fmmDir);
            File.WriteAllText(Path.Combine(fmmDir, Env.FmmConfig), Json.Write(root));
        }
    }
}
