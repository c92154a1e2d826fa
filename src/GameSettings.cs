using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Algemene spelinstellingen in fcsetup.ini.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>
        /// When BRINEMEX_FCSETUP is set, it replaces the default path.
        /// </summary>
        public static string File_ => Environment.GetEnvironmentVariable("BRINEMEX_FCSETUP")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "EA SPORTS FC 27", "fcsetup.ini");

        /// <summary>key = value per regel. Latere regels winnen.</summary>
        public static Dictionary<string, string> Read()
        {
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing or unreadable file gives an empty dictionary.
                foreach (var line in System.IO.File.ReadAllLines(File_))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=', or starting with it, are skipped. The value may itself
                    // contain '='.
                    if (eq > 0)
                        v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception) { }
            return v;
        }

        /// <summary>Volledig scherm zonder borderless.</summary>
        public static bool Exclusive(Dictionary<string, string> v)
        {
            string fs, wb;
            // Only exactly "1" counts. An absent WINDOWED_BORDERLESS means not borderless.
            return v.TryGetValue("FULLSCREEN", out fs) && fs == "1"
                && (!v.TryGetValue("WINDOWED_BORDERLESS", out wb) || wb != "1");
        }

        /// <summary>Een kopie vóór de eerste wijziging, nooit overschreven.</summary>
        public static void MakeBorderless()
        {
            var path = File_;
            // If the file is missing this throws, and nothing is backed up.
            var raw = System.IO.File.ReadAllText(path);
            var backup = path + ".brinemex-backup";
            // The backup is made only when none exists, so it keeps the first state seen.
            if (!System.IO.File.Exists(backup)) System.IO.File.Copy(path, backup);

            // Alleen deze regel; de rest blijft letterlijk staan.
            // Het bestand houdt zijn regeleinde en zijn afsluitende lege regel.
            var nl = raw.Contains("\r\n") ? "\r\n" : "\n";
            var lines = raw.Split(new[] { nl }, StringSplitOptions.None).ToList();
            bool tail = lines.Count > 0 && lines[lines.Count - 1] == "";
            if (tail) lines.RemoveAt(lines.Count - 1);
            int idx = lines.FindIndex(l => l.Split('=')[0].Trim()
                .Equals("WINDOWED_BORDERLESS", StringComparison.OrdinalIgnoreCase));
            // Only the first matching key is replaced.
            if (idx >= 0) lines[idx] = "WINDOWED_BORDERLESS = 1";
            else lines.Add("WINDOWED_BORDERLESS = 1");
            System.IO.File.WriteAllText(path, string.Join(nl, lines) + (tail ? nl : ""),
                new UTF8Encoding(false));
        }
    }
}
