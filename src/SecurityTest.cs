/*
 * Runs the installer's checks on good and bad input and counts how many go wrong. Run calls each
 * group in a fixed order. Every group hands its results to Check, which prints one PASS or FAIL
 * line and adds to the shared failed count. Run then turns that count into 0 when all passed, or 1
 * otherwise. Split lets Windows itself read back a quoted start-up line, Refused runs an action on
 * its own thread with a time limit, and EbxWithChunk builds a small damaged file for the EBX
 * reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxdeTor {

    /// <summary>A safety run of the code the installer uses against what the server and the disk give it:
    /// names, addresses, catalogues, hashes, files written back and the start-up line.</summary>
    static partial class SecurityTest {
        /// <summary>
        /// How many checks have failed so far; every group adds to it through Check, and Run reads
        /// it at the end.
        /// </summary>
        static int failed;
        /// <summary>
        /// Windows' parser for a start-up line; it gives back one block of string pointers, which
        /// must be freed with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmd, out int count);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr mem);
        /// <summary>
        /// A failed check does not stop the run, so one bad case still lets all the others print.
        /// </summary>
        static void Check(bool ok, string what) {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) failed++;
        }
        /// <summary>Windows' own way of undoing a command line: what comes back is what went in.</summary>
        static string[] Split(string commandLine) {
            int n;
            // On failure Windows gives back no block, so there is nothing to free and the answer
            // is no arguments.
            IntPtr argv = CommandLineToArgvW(commandLine, out n);
            if (argv == IntPtr.Zero) return new string[0];
            // Each slot in the block is a pointer IntPtr.Size bytes wide, so argument i sits at i
            // * IntPtr.Size; the finally frees the block even if reading one slot fails.
            try { return Enumerable.Range(0, n)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size))).ToArray(); }
            finally { LocalFree(argv); }
        }
        /// <summary>
        /// The groups run one after another and share one count; the exit code is 0 only when no
        /// check at all failed.
        /// </summary>
        public static int Run() {
            FileNames();
            Links();
            JsonParser();
            CatalogNames();
            Hashes();
            UninstallManifest();
            Quoting();
            DamagedFiles();
            Console.WriteLine(failed == 0 ? "all passed" : failed + " FAILED");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Names a download may be saved under: plain ones with spaces, capitals or brackets pass,
        /// and anything that could leave the folder or trick Windows is refused.
        /// </summary>
        static void FileNames() {
            foreach (string din in new[] { "BRINEMEX27-data-1.0.fifamod", "BRINEMEX-assets-1.5-rc2.fifamod",
                "BRINEMEX27-Goaltunes-1.1.FIFAMOD", "Mijn mod (v2).fifamod" })
                Check(Backend.SafeFileName(din), "file name ok: " + din);
            // Among these are a trailing dot or space, a colon for a hidden stream, a drive, a
            // share, control characters, and a name of over 200 characters.
            foreach (string dout in new string[] {
                    null, "", "..\\x.fifamod", "../x.fifamod", "..\\..\\Startup\\x.cmd", "a\\b.fifamod", "a/b.fifamod",
                    "C:\\x.fifamod", "C:x.fifamod", "\\\\server\\share\\x.fifamod", "x.fifamod:stream",
                    "x.cmd", "x.fifamod.exe", "x.fifamod ", "x.fifamod.", " x.fifamod", ".fifamod.", "x\0.fifamod",
                    "x\n.fifamod", "x|y.fifamod", "x*.fifamod", "x?.fifamod", "x<.fifamod", "x\".fifamod",
                    new string('a', 200) + ".fifamod" })
                Check(!Backend.SafeFileName(dout), "file name refused: " + (dout == null ? "(null)" : dout.Replace("\0", "\\0").Replace("\n", "\\n")));
            // A made-up Mods folder under the temp folder; nothing is written there, it is only
            // joined with names.
            string folder = Path.Combine(Path.GetTempPath(), "zendetia-sec", "Mods");
            // Read as "refused, or else it stays inside": Path.Combine with a full path such as
            // C:\Windows\x.fifamod gives back that path alone, so such a name must be refused.
            foreach (string din in new[] { "BRINEMEX27-data-1.0.fifamod", "..\\..\\x.fifamod", "C:\\Windows\\x.fifamod", "sub\\x.fifamod" })
                Check(!Backend.SafeFileName(din) || Setup.IsUnder(Path.Combine(folder, din), folder), "a name that passes stays in the Mods folder: " + din);
            // folder + "2" starts with the same letters as the folder but is not inside it, so a
            // plain comparison of the text would wrongly pass it.
            Check(Setup.IsUnder(folder + "\\a.fifamod", folder) && !Setup.IsUnder(folder + "2\\a.fifamod", folder)
                  && !Setup.IsUnder(folder + "\\..\\a.fifamod", folder) && !Setup.IsUnder(null, folder) && !Setup.IsUnder(folder, null),
                "IsUnder: a folder with the same start, .. and null are not under it");
        }

        /// <summary>
        /// Links that may be opened in a browser pass when they are http or https with a host, in
        /// any case; a file, a bare name, a share, a script or another scheme is refused.
        /// </summary>
        static void Links() {
            foreach (string url in new[] { "https://www.patreon.com/posts/x-1", "http://127.0.0.1:8787/x", "HTTPS://zennorex.com" })
                Check(Backend.WebUrl(url), "link ok: " + url);
            foreach (string url in new[] { null, "", "file:///C:/Windows/System32/calc.exe", "C:\\Windows\\System32\\calc.exe",
                "\\\\server\\share\\x.exe", "calc.exe", "ms-msdt:/id x", "javascript:alert(1)", "ftp://x/y", "search-ms:query=x", "//evil.example/x", "www.patreon.com" })
                Check(!Backend.WebUrl(url), "link refused: " + (url ?? "(null)"));
            // a launcher update goes over https, and only from the same place the stamp came from
            Check(Backend.DownloadUrlOk("https://zennorex.com/file/launcher/x.exe?exp=1&sig=2", "https://zennorex.com"), "launcher over https: ok");
            // The tests' local backend runs on plain http, so plain http passes only when the
            // stamp came from that same address and port.
            Check(Backend.DownloadUrlOk("http://127.0.0.1:8787/file/launcher/x.exe", "http://127.0.0.1:8787"), "launcher from the tests' own backend: ok");
            Check(!Backend.DownloadUrlOk("http://zennorex.com/file/launcher/x.exe", "https://zennorex.com"), "launcher over plain http: refused");
            Check(!Backend.DownloadUrlOk("http://127.0.0.1:9999/x.exe", "http://127.0.0.1:8787"), "launcher from another port: refused");
            Check(!Backend.DownloadUrlOk("http://evil.example/x.exe", "http://127.0.0.1:8787"), "launcher from another host over http: refused");
            Check(!Backend.DownloadUrlOk("file:///C:/x.exe", "http://127.0.0.1:8787") && !Backend.DownloadUrlOk("\\\\server\\x.exe", "http://127.0.0.1:8787")
                  && !Backend.DownloadUrlOk(null, "http://127.0.0.1:8787"), "launcher from a file, a share or nothing: refused");
        }

        /// <summary>
        /// The JSON reader and writer are tried on normal input, on writing back, on very deep
        /// nesting and on broken text.
        /// </summary>
        static void JsonParser() {
            /* ordinary ones read back */
            JObject file = Json.Parse("\uFEFF{ \"a\": [1, 2.5e3, true, null, \"x\\n\\u00e9\\\"\"], \"b\": { \"c\": \"d\" } }") as JObject;
            // The input starts with a byte order mark that must not stop it, and a number comes
            // back as a JNumber that keeps its text, so 1 reads back as "1".
            List<object> list = file == null ? null : file["a"] as List<object>;
            Check(list != null && list.Count == 5 && (list[0] as JNumber) != null && (list[0] as JNumber).Text == "1"
                  && list[2] is bool && list[3] == null && (string)list[4] == "x\né\"" && file["b"] is JObject && ((JObject)file["b"])["c"] as string == "d",
                "JSON: an ordinary file reads");
            // Written, read and written again; the two texts are compared, not the objects.
            JObject back = Json.Parse(Json.Write(file)) as JObject;
            Check(back != null && Json.Write(back) == Json.Write(file), "JSON: written and read again is the same");
            // deeper than anything real is one that does not read, without making the
            // computer run out of room for its thoughts; a file that asks that deep is as
            // likely a mistake as a hostile one
            foreach (int depth in new[] { 1000, 200000 }) {
                // A thousand and two hundred thousand levels must both fail with a
                // FormatException, while 128 levels still read, so the reader's limit lies between
                // those.
                Check(Throws<FormatException>(delegate { Json.Parse(new string('[', depth)); }),
                      "JSON: " + depth + " lists deep is an error, no crash");
                Check(Throws<FormatException>(delegate { Json.Parse(string.Concat(Enumerable.Repeat("{\"a\":", depth))); }),
                      "JSON: " + depth + " objects deep is an error, no crash");
            }
            // 128 opening brackets, a 1, then 128 closing ones.
            Check(Json.Parse(new string('[', 128) + "1" + new string(']', 128)) is List<object>, "JSON: as deep as a real file may be still reads");
            // and one that ends too soon, or neither way
            foreach (string cut in new[] { "", " ", "{", "[", "[1,", "{\"a\"", "{\"a\":", "\"abc", "\"abc\\",
                    "\"\\u12", "\"\\uZZZZ\"", "[1 2]", "{a:1}", "tru", "[1]x", "\\" })
                Check(Throws<FormatException>(delegate { Json.Parse(cut); }), "JSON: cut off or wrong is a FormatException: " + cut);
        }

        /// <summary>
        /// A catalogue with one part holding four versions, a second part with no id, and a group
        /// that names a missing part and a null.
        /// </summary>
        static void CatalogNames() {
            // Builds one version; Json.Write turns the name into a quoted JSON string, so
            // backslashes and quotes come out escaped, and Trim drops any space around it.
            string file(string name) { return "{\"version\":\"1.0\",\"can_have\":true,\"file\":{\"name\":" + Json.Write(name).Trim() + ",\"size\":10,\"sha256\":\"ab\"}}"; }
            string doc = "{\"api\":2,\"parts\":[{\"id\":\"data\",\"versions\":[" + file("BRINEMEX27-data-1.0.fifamod") + ","
                + file("..\\..\\..\\Startup\\x.cmd") + "," + file("C:\\Windows\\x.fifamod") + "," + file("sub/x.fifamod")
                + "]},{\"versions\":[" + file("BRINEMEX27-assets-1.0.fifamod") + "]}],\"groups\":[{\"id\":\"brinemex\",\"parts\":[\"data\",null,\"nothing\"]}]}";
            // Set inside the delegate, so it stays null if Parse throws.
            Catalog c = null;
            Check(!Throws<Exception>(delegate { c = Catalog.Parse(Json.Parse(doc) as JObject, "https://zennorex.com"); }) && c != null,
                  "catalogue: a part without an id and odd names do not stop it");
            // If parsing failed, an empty list keeps the later checks from throwing and lets them
            // simply fail.
            List<PartVersion> all = c == null ? new List<PartVersion>() : c.Parts.SelectMany(p => p.Versions).ToList();
            // Four is the first part alone: the part with no id must be dropped with its version,
            // which would make five.
            Check(all.Count == 4, "catalogue: the part's versions are there");
            // Of the four names only the plain one keeps a file; the other three stay as versions
            // but have no file to download.
            Check(all.Count(v => v.File != null) == 1 && all.All(v => v.File == null || v.File.Name == "BRINEMEX27-data-1.0.fifamod"),
                  "catalogue: only the plain file name is a file to download");
            // The link is built from the base given to Parse followed by /v2/file/, not taken from
            // the catalogue.
            Check(all.All(v => v.File == null || (Backend.SafeFileName(v.File.Name) && v.File.Url.StartsWith("https://zennorex.com/v2/file/"))),
                  "catalogue: a file's link is the backend's own");
        }

        /// <summary>
        /// Hashes are compared without regard to case or space around them, so an upper-case copy,
        /// or one with a space and a newline, matches.
        /// </summary>
        static void Hashes() {
            Check(Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", "9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1")
                  && Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", "9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1".ToUpperInvariant())
                  && Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", " 9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1\n"),
                  "hash: the same in capitals or with a space is the same");
            // A missing or empty hash, one a letter short, or one with a changed digit never
            // matches.
            Check(!Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", null)
                  && !Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", "")
                  && !Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", "9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1".Substring(1))
                  && !Backend.SameHash("9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1", "9f84aad3a864aa2b6bf4cdcc25776323b5d1f4acc19b4b6c9a7049a1854e6eb1".Replace('9', '8')),
                  "hash: none from the server, or another one, is never the same");
        }

        /// <summary>
        /// ManifestPathOk takes a path, its backup, the Live Editor folder and its mods folder, and
        /// says whether uninstall may touch them.
        /// </summary>
        static void UninstallManifest() {
            Check(Setup.ManifestPathOk("C:\\FC 27 Live Editor\\lua\\x.lua", null, "C:\\FC 27 Live Editor", "D:\\LE mods"),
                  "uninstall: a file in Live Editor's data folder is ours");
            // The backup here is the same path with .brinemex-backup added, lying beside the file.
            Check(Setup.ManifestPathOk("D:\\LE mods\\legacy\\x.png", "D:\\LE mods\\legacy\\x.png.brinemex-backup", "C:\\FC 27 Live Editor", "D:\\LE mods"),
                  "uninstall: a file in its mods folder with its backup beside it is ours");
            Check(!Setup.ManifestPathOk("C:\\Users\\x\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup\\x.cmd", "C:\\FC 27 Live Editor\\x", "C:\\FC 27 Live Editor", "D:\\LE mods"),
                  "uninstall: a path elsewhere (the Startup folder) is left alone");
            // The text starts with the Live Editor folder, but after .. is worked out it lies
            // outside it.
            Check(!Setup.ManifestPathOk("C:\\FC 27 Live Editor\\..\\Windows\\x.dll", null, "C:\\FC 27 Live Editor", "D:\\LE mods"), "uninstall: .. out of the folder is left alone");
            Check(!Setup.ManifestPathOk("C:\\FC 27 Live Editor\\lua\\x.lua", "C:\\Users\\x\\Documents\\secret.txt", "C:\\FC 27 Live Editor", "D:\\LE mods"),
                  "uninstall: a backup that is another file is left alone");
            // With no Live Editor folder known, nothing is under it, so nothing may be undone.
            Check(!Setup.ManifestPathOk(null, null, "C:\\FC 27 Live Editor", "D:\\LE mods") && !Setup.ManifestPathOk("", null, "C:\\FC 27 Live Editor", "D:\\LE mods")
                  && !Setup.ManifestPathOk("C:\\FC 27 Live Editor\\x", null, null, null), "uninstall: no path, or no Live Editor folder, is nothing to undo");
        }

        /// <summary>True when an action refuses a damaged file instead of hanging or running out of room.</summary>
        static bool Refused(Action act) {
            // Set by the worker thread and read only after Join has returned true.
            Exception error = null;
            // The action runs on its own thread so that an endless loop can be given up on.
            Thread t = new Thread(delegate () { try { act(); } catch (Exception e) { error = e; } });
            // A background thread does not keep the program alive, so one left hanging does not
            // stop the exit.
            t.IsBackground = true; t.Start();
            // True only when the action ends within five seconds and threw; ending with no error
            // also counts as not refused.
            return t.Join(5000) && error != null;
        }
        /// <summary>True when the action throws an exception of type E.</summary>
        static bool Throws<E>(Action act) where E : Exception {
            try { act(); return false; } catch (E) { return true; } catch (Exception) { return false; }
        }
        /// <summary>A journal never reaches outside Live Editor's own folder, whatever the file says,
        /// and damaged game files are refused.</summary>
        static void DamagedFiles() {
            // Journal paths must stay relative and inside: either slash is fine, but no .., drive,
            // share, leading backslash, leading .\ or stream colon.
            foreach (string rel in new[] { "Data\\Win32\\x.cas", "Patch/layout.toc", "CryptBase.dll" })
                Check(ModSwap.RelOk(rel), "journal path ok: " + rel);
            foreach (string rel in new[] { null, "", " ", "..\\x.dll", "Data\\..\\..\\x", "C:\\Windows\\x.dll", "C:x", "\\Windows\\x", "\\\\server\\share\\x", "Data/../../x", ".\\x", "x:stream" })
                Check(!ModSwap.RelOk(rel), "journal path refused: " + (rel == null ? "(null)" : rel));
            // an EBX chunk whose own length points back at itself or off to the end of the file
            foreach (int size in new[] { -8, -9, -1, int.MaxValue, 100000 })
                Check(Refused(delegate { new RiffEbx(EbxWithChunk(size)); }),
                    "EBX: a chunk of " + size + " bytes is refused, no endless loop");
            // a Huffman tree that points in a circle; decoding a bit would never end
            Check(Refused(delegate { new EaHuffman(new byte[] { 1, 0, 1, 0, 1, 0, 1, 0 }); }),
                "DB: a Huffman tree with a loop is refused");
            // a file that says one of its parts is longer than the file is
            using (BigEndianReader r = new BigEndianReader(new MemoryStream(new byte[16]), false)) {
                // The reader holds 16 bytes; a length back or past the end throws and leaves the
                // position at 0.
                Check(Throws<InvalidDataException>(delegate { r.Skip(-8); }) && Throws<InvalidDataException>(delegate { r.Skip(17); }) && r.Position == 0,
                    "fifamod: a length back or past the end is refused");
                // Skipping exactly to the end is allowed, and one more byte after that then
                // throws.
                r.Skip(16);
                Check(r.Position == 16 && Throws<InvalidDataException>(delegate { r.Skip(1); }),
                    "fifamod: a length that fits is skipped");
            }
        }

        /// <summary>The one place a folder the user gives becomes the program's own line to read back.</summary>
        static void Quoting() {
            // Among these are a trailing backslash that could swallow the closing quote, an empty
            // string, a lone quote, and a folder made to look like extra switches.
            foreach (string dir in new[] { "--list", "C:\\mods\\a.fifamod", "C:\\my mods\\a.fifamod", "C:\\my mods\\",
                "C:\\mods\\", "C:\\my mods\\\\", "a\"b", "a\\\"b", "a b\\\"c d\\", "", " ", "\ttab", "\"", "\\", "a\\\\b c", "x\" --remove \"y" }) {
                // Each part is quoted and Windows splits the line; launcher.exe, --local, the
                // folder, --out and the out path must give exactly five parts.
                string[] back = Split("launcher.exe --local " + Migration.Quote(dir) + " --out " + Migration.Quote("C:\\out dir\\r.json"));
                // On failure the label shows what came back from the third part on, joined by |.
                Check(back.Length == 5 && back[2] == dir && back[3] == "--out" && back[4] == "C:\\out dir\\r.json",
                      "argument stays one argument: [" + dir + "]" + (back.Length == 5 && back[2] == dir ? "" : " -> [" + string.Join("|", back.Skip(2)) + "]"));
            }
        }

        /// <summary>
        /// Builds an 84-byte file: RIFF, the number 64, EBX\0, then an EBXD chunk whose length is
        /// the given size, then 64 zero bytes.
        /// </summary>
        internal static byte[] EbxWithChunk(int size) {
            List<byte> b = new List<byte>(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // BitConverter writes in the machine's own byte order, which on Windows is low byte
            // first.
            b.AddRange(BitConverter.GetBytes(64));
            b.AddRange(System.Text.Encoding.ASCII.GetBytes("EBX\0"));
            b.AddRange(System.Text.Encoding.ASCII.GetBytes("EBXD"));
            // Only this length changes from case to case.
            b.AddRange(BitConverter.GetBytes(size));
            b.AddRange(new byte[64]);
            return b.ToArray();
        }
    }
}
