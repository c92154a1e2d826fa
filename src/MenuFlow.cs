/*
 * The built-in mod that changes the game's menu files so that the menus do not connect to EA.
 * Like PatchCarrier, it ships as a resource of the launcher and is written to the builtin folder
 * under Backend.AppData; With puts it in an FC 27 mod list, and a launcher without the resource
 * leaves the list as it is. Files lists each menu file with the text change it gets, and Apply
 * runs one change over a file's bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// The built-in fifamod whose menu files skip connecting to EA. It ships as a resource of the launcher.
    /// </summary>
    internal static class MenuFlow
    {
        public const string FileName = "ZENDETIA27-menuflow.fifamod";
        private const string Resource = "menuflow/menuflow.fifamod";
        public static string BuiltInPath { get { return Path.Combine(Backend.AppData, "builtin", FileName); } }

        /// <summary>
        /// The menu files by their legacy path, each with the change of its text; a change gives null
        /// when the text is not the one it was written for. The changes come with the built-in mod's
        /// release; this build holds none.
        /// </summary>
        public static readonly List<(string Path, Func<string, string> Transform)> Files = new List<(string, Func<string, string>)>();

        /// <summary>Whether a mod path is the built-in menu mod, by its file name.</summary>
        public static bool IsBuiltIn(string path)
        {
            return string.Equals(Path.GetFileName(path ?? ""), FileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The list with the built-in menu mod behind it, for FC 27, a launcher that holds the mod and
        /// the setting on (BrinemexOptions.NoConnect); else the list as it is.
        /// </summary>
        public static IReadOnlyList<string> With(string gameDir, IReadOnlyList<string> paths)
        {
            try
            {
                if (paths == null || paths.Any(IsBuiltIn) || !BrinemexOptions.NoConnect) return paths;
                if (string.IsNullOrEmpty(gameDir) || !File.Exists(Path.Combine(gameDir, "FC27.exe"))) return paths;
                if (PatchCarrier.Ensure(Resource, BuiltInPath) == null) return paths;
                return paths.Concat(new[] { BuiltInPath }).ToList();
            }
            catch
            {
                return paths;
            }
        }

        /// <summary>One change over a file's UTF-8 text; null when there is no file or the change does not fit it.</summary>
        public static byte[] Apply(Func<string, string> transform, byte[] file)
        {
            if (file == null) return null;
            string changed = transform(Encoding.UTF8.GetString(file));
            return changed == null ? null : Encoding.UTF8.GetBytes(changed);
        }
    }
}
