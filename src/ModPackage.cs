/*
 * What ModPackages.Scan reads from a mod pack: the pack itself, each file in it that matters (a mod
 * with its split parts, a squad file, a Lua script), and the groups the mods are sorted into.
 * Paths inside a pack are relative and use backslashes, whatever the archive itself uses.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxdeTor {
    /// <summary>A mod pack, an archive or a folder, as ModPackages.Scan reads it.</summary>
    internal sealed class ModPackage {
        /// <summary>The full path of the archive or folder.</summary>
        public string Source;
        public bool IsArchive;
        /// <summary>The single root folder that comes off every path, or "" when there is none.</summary>
        public string Root = "";
        public string Name;
        /// <summary>Mods, squad files and Lua scripts, in path order.</summary>
        public List<PackageItem> Items = new List<PackageItem>();
        public List<PackageGroup> Groups = new List<PackageGroup>();
        /// <summary>The pack's squad file: the first one in path order, or null.</summary>
        public PackageItem Squad => Items.FirstOrDefault(i => i.IsSquad);
        /// <summary>The pack's Lua scripts.</summary>
        public List<PackageItem> Scripts => Items.Where(i => i.IsLua).ToList();
    }

    /// <summary>One file of a pack: a mod, a squad file or a Lua script.</summary>
    internal sealed class PackageItem {
        /// <summary>The path inside the pack, without the root folder.</summary>
        public string Rel;
        public bool IsMod, IsSquad, IsLua;
        /// <summary>In bytes; for a split mod, the sum of all its parts.</summary>
        public long Size;
        /// <summary>The split parts after the first file ("x.fifamod.1", ".2", ...).</summary>
        public List<string> Parts = new List<string>();
        /// <summary>The mod's group, "" for the pack's own mods.</summary>
        public string Group = "";
        /// <summary>The file name: "Kits\Home\h.fifamod" gives "h.fifamod".</summary>
        public string Name => Rel.Substring(Rel.LastIndexOf('\\') + 1);
        /// <summary>The file name without its extension, as the pick lists show it.</summary>
        public string Title => System.IO.Path.GetFileNameWithoutExtension(Name);
    }

    /// <summary>Mods from one folder of a pack; One means pick only one of them.</summary>
    internal sealed class PackageGroup {
        /// <summary>The folder, "" for the mods outside any group.</summary>
        public string Name;
        public bool One;
        public List<PackageItem> Items = new List<PackageItem>();
    }
}
