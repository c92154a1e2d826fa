/*
 * Defines the launcher's name, executable and folder names, and builds its install paths from
 * them, keeping the previous name's paths alongside the current ones.
 */
using System;
using System.IO;

namespace IxdeTor
{
    // Naam en mappen.
    public static class Brand
    {
        public const string Name = "ZENDETIA Launcher";
        public const string Project = "ZalleTia";
        public const string ExeName = Name + ".exe";
        public const string AppFolder = Name;
        // Old name.
        public const string OldName = "BRINEMEX Launcher";
        public const string OldAppFolder = OldName;
        // One root for the whole installation: C:\ZENDETIA Launcher.
        public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Fixed at drive C, while the old app-data path below sits under the user's local app-data
        /// folder.
        /// </summary>
        public static string RootDir => "C:\\" + AppFolder;
        public static string OldRootDir => "C:\\" + OldAppFolder;
        public static string OldAppData => Path.Combine(LocalAppData, OldAppFolder);
    }
}
