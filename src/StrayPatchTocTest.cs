/*
 * Self-test for ModdingCache.BuildSettingAsideStrayPatchTocs, built on throwaway game folders.
 * Each of six scenarios creates Patch and Data toc files under its own subfolder of root. Each
 * passes a builder delegate that throws a mismatch exception naming a toc, or returns a cache. The
 * test then checks which files were renamed with the .zendetia-oud suffix and whether the error
 * reached the caller. Run prints PASS or FAIL for each check and returns 0 only when no check
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal static class StrayPatchTocTest
    {
        /// <summary>
        /// Counts FAIL results; Run turns a nonzero count into exit code 1.
        /// </summary>
        static int failed;

        static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok)
                failed++;
        }

        /// <summary>
        /// Creates missing parent folders and returns the path so a scenario can keep it for later
        /// checks.
        /// </summary>
        static string Touch(string path, string text = "toc")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The toc path passed last is the file the exception blames.
        /// </summary>
        static ModdingCache.GameFilesMismatchException Mismatch(string toc)
            => new ModdingCache.GameFilesMismatchException("passen niet bij elkaar: " + toc,
                new InvalidDataException("test"), toc);

        public static int Run(string root)
        {
            Directory.CreateDirectory(root);
            var log = new List<string>();
            // Keeps log lines so that scenario 1 can check that a set-aside message was written.
            Action<string> L = s => { log.Add(s); Console.WriteLine("  log: " + s); };

            {
                string g = Path.Combine(root, "g1");
                string p1 = Touch(Path.Combine(g, "Patch", "Win32", "cranium_sb.toc"));
                string p = Touch(Path.Combine(g, "Patch", "Win32", "cranium_sb.sb"));
                Touch(Path.Combine(g, "Data", "Win32", "cranium_sb.toc"));
                int calls = 0;
                // The builder blames the Patch toc only while it still exists. The expectation is
                // one failed call, the set-aside, and a second call that succeeds.
                var r = ModdingCache.BuildSettingAsideStrayPatchTocs(g,
                    () =>
                    {
                        calls++;
                        if (File.Exists(p1))
                            throw Mismatch(p1);
                        return new ModdingCache();
                    }, L);
                Check(r != null && calls == 2, "1: index again after setting aside (calls " + calls + ")");
                Check(!File.Exists(p1) && File.Exists(p1 + ".zendetia-oud"), "1: Patch toc renamed to .zendetia-oud");
                Check(!File.Exists(p) && File.Exists(p + ".zendetia-oud"), "1: its .sb too");
                Check(log.Any(s => s.Contains("Opzij gezet") || s.Contains("Set aside")), "1: the log says so");
            }

            {
                string g = Path.Combine(root, "g2");
                string p2 = Touch(Path.Combine(g, "Patch", "Win32", "only_patch.toc"));
                bool threw = false;
                try
                {
                    // With no matching Data toc, the mismatch is expected to reach the caller and
                    // the Patch toc to stay in place.
                    ModdingCache.BuildSettingAsideStrayPatchTocs(g, () => throw Mismatch(p2), L);
                }
                catch (ModdingCache.GameFilesMismatchException)
                {
                    threw = true;
                }
                Check(threw && File.Exists(p2), "2: no Data toc: error, Patch toc stays");
            }

            {
                string g = Path.Combine(root, "g3");
                string pa = Touch(Path.Combine(g, "Patch", "Win32", "ui.toc"));
                string pd = Touch(Path.Combine(g, "Data", "Win32", "ui.toc"));
                bool threw = false;
                try
                {
                    // Here the blamed file is the Data toc, so nothing should be moved.
                    ModdingCache.BuildSettingAsideStrayPatchTocs(g, () => throw Mismatch(pd), L);
                }
                catch (ModdingCache.GameFilesMismatchException)
                {
                    threw = true;
                }
                Check(threw && File.Exists(pa) && File.Exists(pd), "3: Data toc fails: error, nothing moved");
            }

            {
                string g = Path.Combine(root, "g4");
                string p4 = Touch(Path.Combine(g, "Patch", "Win32", "globals.toc"));
                string pd = Touch(Path.Combine(g, "Data", "Win32", "globals.toc"));
                bool threw = false;
                try
                {
                    // The builder first blames the Patch toc and, once it has been set aside, the
                    // Data toc. The Patch toc is expected to be restored without leaving a renamed
                    // copy behind.
                    ModdingCache.BuildSettingAsideStrayPatchTocs(g, () =>
                        throw Mismatch(File.Exists(p4) ? p4 : pd), L);
                }
                catch (ModdingCache.GameFilesMismatchException)
                {
                    threw = true;
                }
                Check(threw && File.Exists(p4) && !File.Exists(p4 + ".zendetia-oud"),
                    "4: Data fails too: Patch toc back, error");
            }

            {
                string g = Path.Combine(root, "g5");
                string ours = Touch(Path.Combine(g, "Patch", "Win32", "cranium_sb.toc"));
                Touch(Path.Combine(g, "Data", "Win32", "cranium_sb.toc"));
                // An active.json under ZENDETIAModData should stop the Patch toc from being set
                // aside.
                Touch(Path.Combine(g, "ZENDETIAModData", "active.json"), "{}");
                bool threw = false;
                try
                {
                    ModdingCache.BuildSettingAsideStrayPatchTocs(g, () => throw Mismatch(ours), L);
                }
                catch (ModdingCache.GameFilesMismatchException)
                {
                    threw = true;
                }
                Check(threw && File.Exists(ours), "5: ours in the game: error, Patch toc stays");
            }

            {
                string g = Path.Combine(root, "g6");
                string p6 = Touch(Path.Combine(g, "Patch", "Win32", "a.toc"));
                string p6b = Touch(Path.Combine(g, "Patch", "Win32", "sub", "b.toc"));
                Touch(Path.Combine(g, "Data", "Win32", "a.toc"));
                Touch(Path.Combine(g, "Data", "Win32", "sub", "b.toc"));
                // The builder reports the stray tocs one at a time, including one in a subfolder,
                // and both are expected to end up set aside.
                var r = ModdingCache.BuildSettingAsideStrayPatchTocs(g, () =>
                {
                    if (File.Exists(p6))
                        throw Mismatch(p6);
                    if (File.Exists(p6b))
                        throw Mismatch(p6b);
                    return new ModdingCache();
                }, L);
                Check(r != null && !File.Exists(p6) && !File.Exists(p6b),
                    "6: two stray Patch tocs, both aside");
            }

            Console.WriteLine(failed == 0 ? "ALL PASS" : failed + " FAILED");
            return failed == 0 ? 0 : 1;
        }
    }
}
