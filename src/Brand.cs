/*
 * Gathers the launcher's fixed names and the folder paths built from them: the current and
 * previous display names, the executable and app folder names, a root folder on the C: drive, and
 * the previous app-data folder. Only constants and computed properties, with no state.
 */
using System;
using System.IO;

namespace IxdeTor
{
    /// <summary>
    /// Everything that is specific to the ZENDETIA launcher: its name, its folders
    /// and the names it had before.
    /// </summary>
    public static class Brand
    {
        public const string Name = "ZENDETIA Launcher";

        // The project's long name.
        public const string Project = "Polder Soccer Collective";

        // The launcher's executable name.
        public const string ExeName = "ZENDETIA Launcher.exe";

        // The folder with the launcher's own files.
        public const string AppFolder = "ZENDETIA Launcher";

        /// <summary>
        /// Previous name and folder; the Old paths below are built from these, as RootDir is from
        /// Name.
        /// </summary>
        public const string OldName = "BRINEMEX Launcher";
        public const string OldAppFolder = "BRINEMEX Launcher";

        /// <summary>
        /// Read from the system on each access; nothing is cached.
        /// </summary>
        public static string LocalAppData =>
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// The root folder on the C: drive, named after the launcher.
        /// </summary>
        public static string RootDir => @"C:\" + Name;

        /// <summary>
        /// The root folder under the launcher's old name.
        /// </summary>
        public static string OldRootDir => @"C:\" + OldName;

        /// <summary>The old launcher's folder under %LOCALAPPDATA%.</summary>
        public static string OldAppData => Path.Combine(LocalAppData, OldAppFolder);
    }
}
