using System;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    // De sessie in de map van de launcher: alle stappen en uitkomsten staan er niet alleen in beeld
    // maar ook achteraf nog in logboek/launcher_<datum>.log. Geen bestaande log gaat verloren — een
    // probleem later dezelfde dag zet eronder. Oude bestanden ruimt de launcher zelf op.
    public static class LogFile
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Set on the first write, so old logs are cleaned at most once per process, even if the
        /// cleanup failed.
        /// </summary>
        private static bool cleaned;

        public static string Dir => Path.Combine(Backend.AppData, "logboek");

        /// <summary>Behind an error message: where the user sends the log that holds the details.</summary>
        public static string SendHint => T.S(" (Stuur je logs via Instellingen > Logs versturen.)", " (Send your logs through Settings > Send logs.)");

        /// <summary>An exception with its stack, as one entry.</summary>
        public static void Write(Exception ex) => Write(ex.ToString());

        // start van een sessie (leeg) of een regel met een tijdstempel en de tekst
        public static void Write(string line)
        {
            try
            {
                // Writers from several threads append whole lines in turn.
                lock (Gate)
                {
                    Directory.CreateDirectory(Dir);
                    if (!cleaned)
                    {
                        cleaned = true;
                        // launcher-logs ouder dan 14 dagen
                        foreach (var f in new DirectoryInfo(Dir).GetFiles("launcher_*.log").Where(f => f.LastWriteTime < DateTime.Now.AddDays(-14))) f.Delete();
                    }
                    var stamp = DateTime.Now;
                    // An empty line starts a session: a blank line, then a header with time and
                    // version.
                    var text = line.Length == 0
                        ? Environment.NewLine + "---- " + stamp.ToString("HH:mm:ss") + " (ZENDETIA Launcher " + Launcher.Version.ToString(3) + ")" + Environment.NewLine
                        : stamp.ToString("HH:mm:ss") + "  " + line + Environment.NewLine;
                    // The file name comes from the same stamp as the time, so a session past
                    // midnight continues in the next day's file.
                    File.AppendAllText(Path.Combine(Dir, "launcher_" + stamp.ToString("yyyy-MM-dd") + ".log"), text);
                }
            }
            catch (Exception) { }
        }
    }
}
