/*
 * Moves career saves that would not load with the current mods out of the saves folder while the
 * game runs, and moves them back afterwards. Park checks each save with WhyNot and moves the
 * failing ones into ParkFolder, and PutBack moves every save in ParkFolder back. Both do nothing
 * while the game process runs, share one lock so they never run at the same time, never overwrite
 * a file of the same name, and report per-file errors without stopping. Each returns how many
 * files it moved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    // Sets aside the career saves that do not load with the current mods while the game runs, in
    // "ZENDETIA - laden niet met deze mods", and puts them back when the game has closed.
    internal static class SaveParking
    {
        public const string ParkName = "ZENDETIA - laden niet met deze mods";

        static readonly object sync = new object();

        public static string ParkFolder => Path.Combine(SaveLimits.SavesFolder, ParkName);

        /// <summary>
        /// A missing folder gives no files instead of an exception.
        /// </summary>
        static IEnumerable<string> Saves(string dir)
            => Directory.Exists(dir) ? SaveLimits.CareerFiles(dir) : Enumerable.Empty<string>();

        // Why a save does not load with the current limits and competitions; null if it does.
        internal static string WhyNot(byte[] data, SaveLimits.Limits want, ICollection<string> codes)
        {
            var fce = new CareerSave(data).Fce();
            var info = SaveLimits.InfoOf(fce);
            // Any single differing limit is enough to set the save aside.
            if (info.Limits.Differ(want).Count > 0) return $"limits {info} (now {want})";
            if (info.MissingAvgs.Count > 0) return "a competition without its COMPAVGS row";
            if (codes != null && !SaveLabels.SameCompetitions(fce, codes)) return "other competitions";
            return null;
        }

        public static int Park(SaveLimits.Limits want, Action<Level, string> report)
        {
            lock (sync)
            {
                int moved = 0;
                try
                {
                    var codes = LegacyMergeLimits.Codes();
                    // With no competition codes known, or while the game runs, nothing is moved.
                    if (codes == null || codes.Count == 0 || Env.RunningGame()) return 0;
                    var movedNames = new List<string>();
                    // The list is taken first so that moving files does not disturb the
                    // enumeration.
                    foreach (string file in Saves(SaveLimits.SavesFolder).ToList())
                    {
                        string name = Path.GetFileName(file);
                        try
                        {
                            byte[] data = File.ReadAllBytes(file);
                            if (WhyNot(data, want, codes) == null) continue;
                            Directory.CreateDirectory(ParkFolder);
                            string target = Path.Combine(ParkFolder, name);
                            if (File.Exists(target))
                            {
                                report(Level.Info, T.S($"Save {name} niet opzij gezet: er staat al een save met die naam in \"{ParkName}\".",
                                                       $"Save {name} not set aside: \"{ParkName}\" already has a save of that name."));
                                continue;
                            }
                            File.Move(file, target);
                            // The title comes from the bytes already read, since the file has been
                            // moved.
                            movedNames.Add(new CareerSave(data).Title);
                            moved++;
                        }
                        catch (Exception ex)
                        {
                            report(Level.Info, T.S($"Save {name} niet opzij gezet: {ex.Message}",
                                                   $"Save {name} not set aside: {ex.Message}"));
                        }
                    }
                    if (moved > 0)
                    {
                        // At most six titles are listed; with nine saves, six are named, followed
                        // by "(+3)".
                        string titles = string.Join(", ", movedNames.Take(6).Select(t => "\"" + t + "\""))
                                      + (movedNames.Count > 6 ? $" (+{movedNames.Count - 6})" : "");
                        report(Level.Info, T.S($"{moved} carrière(s) die niet laden met je mods van nu, staan tijdens het spelen opzij in \"{ParkName}\" ({titles}); als het spel dicht is, komen ze terug.",
                                               $"{moved} career(s) that do not load with your mods of now are set aside in \"{ParkName}\" while you play ({titles}); they come back when the game has closed."));
                    }
                }
                catch (Exception ex)
                {
                    report(Level.Info, T.S("Saves opzij zetten mislukt: " + ex.Message,
                                           "Setting saves aside failed: " + ex.Message));
                }
                // After an error, the count still includes the saves moved before it.
                return moved;
            }
        }

        public static int PutBack(Action<Level, string> report)
        {
            lock (sync)
            {
                int back = 0;
                try
                {
                    // Moving saves back while the game runs could put saves it cannot load in its
                    // list, so this waits until it has closed.
                    if (!Directory.Exists(ParkFolder) || Env.RunningGame()) return 0;
                    foreach (string file in Saves(ParkFolder).ToList())
                    {
                        string name = Path.GetFileName(file), target = Path.Combine(SaveLimits.SavesFolder, name);
                        try
                        {
                            // A save of the same name made while the game ran wins; the parked one
                            // stays and a warning is given.
                            if (File.Exists(target))
                            {
                                report(Level.Warn, T.S($"Save {name} blijft in \"{ParkName}\": er staat weer een save met die naam in de savemap.",
                                                       $"Save {name} stays in \"{ParkName}\": the saves folder has a save of that name again."));
                                continue;
                            }
                            File.Move(file, target);
                            back++;
                        }
                        catch (Exception ex)
                        {
                            report(Level.Warn, T.S($"Save {name} niet teruggezet uit \"{ParkName}\": {ex.Message}",
                                                   $"Save {name} not put back from \"{ParkName}\": {ex.Message}"));
                        }
                    }
                    if (back > 0) report(Level.Info, T.S($"{back} opzij gezette carrière(s) terug in de savemap.",
                                                         $"{back} career(s) set aside are back in the saves folder."));
                    try
                    {
                        // The folder is removed only when it is entirely empty, and a failure here
                        // is ignored.
                        if (!Saves(ParkFolder).Any() && !Directory.EnumerateFileSystemEntries(ParkFolder).Any())
                            Directory.Delete(ParkFolder);
                    }
                    catch (Exception) { }
                }
                catch (Exception ex)
                {
                    report(Level.Warn, T.S("Opzij gezette saves terugzetten mislukt: " + ex.Message,
                                           "Putting saves back failed: " + ex.Message));
                }
                return back;
            }
        }
    }
}
