using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IxdeTor
{
    /// <summary>
    /// Where the Downloads folder is - the known folder, which a user is
    /// allowed to have moved, not a path guessed under %USERPROFILE%.
    /// </summary>
    public static class Downloads
    {
        public static string Folder
        {
            get
            {
                // An empty value counts as unset and falls through to the known folder.
                string o = Environment.GetEnvironmentVariable("BRINEMEX_DOWNLOADS");
                if (!string.IsNullOrEmpty(o))
                    return o;

                try
                {
                    string path;
                    // FOLDERID_Downloads
                    var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                    // Zero is S_OK; any other HRESULT falls back to the profile path.
                    if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out path) == 0)
                        return path;
                }
                catch (Exception) { }

                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id,
            uint flags, IntPtr token, out string path);
    }
}
