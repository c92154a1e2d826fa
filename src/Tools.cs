using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace IxdeTor
{
    /// <summary>
    /// The community tools the installer unpacks for the user: FIFA Mod
    /// Manager, recognised in a downloaded release zip and unpacked to
    /// <see cref="FmmFolder"/>.
    /// </summary>
    public static class Tools
    {
        /// <summary>Tools live under C:\BRINEMEX Mod unless BRINEMEX_TOOLS_ROOT names
        /// another folder.</summary>
        public static string Root
        {
            get
            {
                // GetEnvironmentVariable returns null when the variable is unset, so the default
                // applies; the root is re-read on every access.
                return Environment.GetEnvironmentVariable("BRINEMEX_TOOLS_ROOT")
                    ?? @"C:\BRINEMEX Mod";
            }
        }

        public static string FmmFolder
        {
            get { return Path.Combine(Root, "FIFA Mod Manager"); }
        }

        /// <summary>
        /// What a downloaded GitHub release is, or null when it is not a tool
        /// we know. Keys off the executable inside, not the repository - a
        /// repository can republish under another owner, and the exe name is
        /// the stable fact.
        /// </summary>
        public static ToolZip Identify(string zip)
        {
            using (var z = ZipFile.OpenRead(zip))
            {
                // Entry names are normalised to forward slashes because some archivers store
                // backslashes.
                var names = z.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                // Matches the exe at the archive root or under any folder depth.
                bool Has(string file)
                {
                    return names.Any(n =>
                        n.Equals(file, StringComparison.OrdinalIgnoreCase)
                        || n.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase));
                }

                if (Has("FIFA Mod Manager.exe"))
                    return new ToolZip { Path = zip, Kind = "fmm",
                                         Version = FmmZipVersion(z) };
                return null;
            }
        }

        /// <summary>
        /// The FIFA Mod Manager build a release zip carries - the ProductVersion
        /// string compiled into the exe inside it, through the same parser the
        /// installed copy is read with. Null when it cannot be read.
        /// </summary>
        private static Version FmmZipVersion(ZipArchive z)
        {
            var entry = z.Entries.FirstOrDefault(e => e.Name.Equals(
                "FIFA Mod Manager.exe", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return null;

            try
            {
                using (var s = entry.Open())
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    // GetBuffer hands over the stream's internal array without a copy; it can be
                    // longer than the bytes written, with the extra left zero.
                    return Env.ParseVersion(ProductVersion(m.GetBuffer()));
                }
            }
            catch (Exception)
            {
                // The parser indexes the image without checking every read, so a truncated or odd
                // exe can throw; here that becomes a null version, while Identify still reports
                // the zip as fmm.
                return null;
            }
        }

        /// <summary>
        /// The ProductVersion string out of a PE image, read from its
        /// resource section without loading the image - a neighbour's exe
        /// does not get to run inside the installer. Only what the probe
        /// needs: the resource directory, its entry under RT_VERSION, and the
        /// VS_VERSION_INFO strings inside it.
        /// </summary>
        public static string ProductVersion(byte[] b)
        {
            Func<int, int> U16 = p => BitConverter.ToUInt16(b, p);
            Func<int, int> I32 = q => BitConverter.ToInt32(b, q);

            // 64 bytes covers the DOS header up to e_lfanew at offset 60.
            if (b.Length < 64 || U16(0) != 0x5A4D)                 // "MZ"
                return null;

            int pe = I32(60);
            // The 24 bytes are the four-byte PE signature plus the 20-byte file header.
            if (pe <= 0 || pe + 24 > b.Length || I32(pe) != 0x00004550)
                return null;

            // NumberOfSections at pe+6 and SizeOfOptionalHeader at pe+20; section headers follow
            // the optional header.
            int sections = U16(pe + 6);
            int optSize = U16(pe + 20);
            int opt = pe + 24;
            // PE32+ widens the fields ahead of the data directories, moving them from 96 to 112
            // bytes into the optional header.
            bool pe32plus = U16(opt) == 0x20B;                     // PE32+

            // The file offset of a relative virtual address.
            Func<int, int> Offset = rva =>
            {
                // Each section header is 40 bytes: VirtualSize at +8, VirtualAddress at +12,
                // SizeOfRawData at +16, PointerToRawData at +20.
                for (int s = 0; s < sections; s++)
                {
                    int sec = opt + optSize + s * 40;
                    int vaddr = I32(sec + 12);
                    // The larger of the two sizes is taken because either field can be zero or
                    // smaller than the mapped range.
                    int vsize = Math.Max(I32(sec + 8), I32(sec + 16));
                    int raw = I32(sec + 20);
                    if (rva >= vaddr && rva < vaddr + vsize)
                        return rva - vaddr + raw;
                }
                return -1;
            };

            int dirs = opt + (pe32plus ? 112 : 96);
            // The resource directory is the third data directory, each being eight bytes, hence
            // +16.
            int rsrcRva = I32(dirs + 16);                          // IMAGE_DIRECTORY_ENTRY_RESOURCE
            if (rsrcRva == 0)
                return null;

            int root = Offset(rsrcRva);
            if (root < 0)
                return null;

            // The first directory level is keyed by type; below it the
            // first name and the first language are taken.
            Func<int, int, int> Child = (dir, id) =>
            {
                // Named entries come first, then ID entries, each eight bytes from +16; an id of
                // -1 takes the first of either.
                int count = U16(dir + 12) + U16(dir + 14);
                for (int i = 0; i < count; i++)
                {
                    int e = dir + 16 + i * 8;
                    // The high bit flags a subdirectory; the rest is an offset from the resource
                    // root, hence root + t1 below.
                    if (id < 0 || I32(e) == id)
                        return I32(e + 4) & 0x7FFFFFFF;
                }
                return -1;
            };

            int t1 = Child(root, 16);                              // RT_VERSION
            if (t1 < 0) return null;
            int t2 = Child(root + t1, -1);
            if (t2 < 0) return null;
            int t3 = Child(root + t2, -1);
            if (t3 < 0) return null;

            // A leaf's first field is an RVA, not a resource-relative offset, so it goes through
            // Offset.
            int d = root + t3;                                     // a data entry: RVA, size, codepage, reserved
            int data = Offset(I32(d));
            int size = I32(d + 4);
            if (data < 0 || data + size > b.Length)
                return null;

            // A VS_VERSIONINFO holds its children as consecutive structures
            // with no offset to index members by, so the block is scanned
            // for the key.
            var key = Encoding.Unicode.GetBytes("ProductVersion\0");
            // Keys are UTF-16, so the scan steps two bytes from the block start.
            for (int p = data; p + key.Length < data + size; p += 2)
            {
                int i = 0;
                while (i < key.Length && b[p + i] == key[i])
                    i++;
                if (i < key.Length)
                    continue;

                int v = p + key.Length;
                // Padding is measured from the block start: 46 bytes in gives (4 - 2) % 4 = 2,
                // landing on 48; an aligned offset adds 0.
                v += (4 - (v - data) % 4) % 4;                     // the value starts on a 32-bit boundary
                int end = v;
                // The value ends at a UTF-16 NUL or at the end of the block, whichever comes
                // first.
                while (end + 1 < data + size && (b[end] != 0 || b[end + 1] != 0))
                    end += 2;
                return Encoding.Unicode.GetString(b, v, end - v);
            }
            return null;
        }

        /// <summary>
        /// Unpack a tool release to its fixed folder and return that folder.
        ///
        /// A single root folder shared by every file is stripped, entries
        /// that would land outside the folder are skipped, and the
        /// download's Zone.Identifier mark is copied onto each extracted
        /// .exe and .dll.
        /// </summary>
        public static string Unpack(ToolZip zip)
        {
            string destination = FmmFolder;
            Directory.CreateDirectory(destination);

            // Read before extraction; null when the zip carries no mark stream, such as a file
            // that was not downloaded.
            string mark = ReadStream(zip.Path, "Zone.Identifier");

            using (var z = ZipFile.OpenRead(zip.Path))
            {
                // Directory entries have an empty name.
                var files = z.Entries.Where(e => e.Name.Length > 0).ToList();

                // A wrapping root folder - GitHub's name-version, say - is
                // stripped, but only when every file shares it. Without the
                // strip the launcher would look for
                // <folder>\FIFA Mod Manager\FIFA Mod Manager.exe.
                string strip = null;
                // Only the first file proposes a root folder; a first file at the archive root
                // means nothing is stripped.
                string first = files.Select(e => e.FullName.Replace('\\', '/')).FirstOrDefault();
                if (first != null && first.Contains("/"))
                {
                    // The trailing slash is kept so "fmm/" does not also match "fmm2/".
                    string top = first.Substring(0, first.IndexOf('/') + 1);
                    if (files.All(e => e.FullName.Replace('\\', '/').StartsWith(
                            top, StringComparison.OrdinalIgnoreCase)))
                        strip = top;
                }

                // The trailing separator stops a sibling such as "...\FIFA Mod Manager2" from
                // passing the prefix test.
                string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
                foreach (var entry in files)
                {
                    string relative = entry.FullName.Replace('\\', '/');
                    if (strip != null)
                        relative = relative.Substring(strip.Length);

                    // GetFullPath resolves '..' segments, and Path.Combine returns a rooted entry
                    // name as is, so the check below sees the real target.
                    string target = Path.GetFullPath(
                        Path.Combine(destination, relative.Replace('/', '\\')));

                    // '..' escapes out of the folder are skipped.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is on so unpacking a newer release replaces the files already
                    // there.
                    entry.ExtractToFile(target, true);

                    string ext = Path.GetExtension(target).ToLowerInvariant();
                    if (mark != null && (ext == ".exe" || ext == ".dll"))
                        WriteStream(target, "Zone.Identifier", mark);
                }
            }

            return destination;
        }

        private static string ReadStream(string file, string stream)
        {
            // GENERIC_READ, FILE_SHARE_READ and OPEN_EXISTING: a missing stream gives an invalid
            // handle and null rather than an exception.
            using (var h = CreateFile(file + ":" + stream, 0x80000000,
                                      1, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid)
                    return null;
                using (var s = new FileStream(h, FileAccess.Read))
                using (var r = new StreamReader(s))
                    return r.ReadToEnd();
            }
        }

        private static void WriteStream(string file, string stream, string text)
        {
            // GENERIC_WRITE with no sharing and CREATE_ALWAYS, so an existing mark on the target
            // is replaced.
            using (var h = CreateFile(file + ":" + stream, 0x40000000,
                                      0, IntPtr.Zero, 2, 0, IntPtr.Zero))
            {
                if (h.IsInvalid)
                    return;
                using (var s = new FileStream(h, FileAccess.Write))
                using (var w = new StreamWriter(s))
                    w.Write(text);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);
    }
}
