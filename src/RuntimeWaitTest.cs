/*
 * Runs a console self-test of the wait that decides when mods are taken out of the game folder,
 * and of the runtime log parsing. Each scenario swaps the static ModSwap hooks for a simulated
 * clock and fake game and process states, then runs WaitForGame and checks how many simulated
 * seconds passed. The original hooks are restored in the finally block. The log checks write
 * timestamped lines to a file under root and query Launcher, and every failed check adds to the
 * shared counter that sets the return code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTor
{
    internal static class RuntimeWaitTest
    {
        /// <summary>
        /// Counts failed checks; it is static, so it keeps adding up across every Run call in the
        /// process.
        /// </summary>
        static int failed;

        static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok)
                failed++;
        }

        /// <summary>
        /// Returns the simulated seconds that pass before WaitForGame finishes. fc27 says whether
        /// the game is running, pidAt gives the runtime pid (0 for none) and alive says whether a
        /// pid is still alive, each at a given second.
        /// </summary>
        static double Run(Func<double, bool> fc27, Func<double, int> pidAt, Func<int, double, bool> alive, double startWait, bool withPid = true)
        {
            var zero = new DateTime(2026, 11, 29, 12, 0, 0, DateTimeKind.Utc);
            double now = 0;
            ModSwap.Clock = () => zero.AddSeconds(now);
            // Instead of sleeping, each wait moves the simulated time forward by ms/1000 seconds,
            // so the whole wait loop finishes at once; a 500 ms wait adds 0.5 s.
            ModSwap.Wait = (ms, token) => { now += ms / 1000.0; return Task.CompletedTask; };
            ModSwap.GameRunning = () => fc27(now);
            ModSwap.ProcessAlive = pid => alive(pid, now);
            // The pid getter is passed only when withPid is set; otherwise null goes in, so the
            // same timeline can be run with and without a runtime pid.
            ModSwap.WaitForGame(TimeSpan.FromSeconds(startWait), CancellationToken.None, null,
                withPid ? (Func<int>)(() => pidAt(now)) : null).Wait();
            return now;
        }

        public static int Run(string root)
        {
            // Keeps the real hooks so that the finally block can put them back after the fakes
            // have been installed.
            var g0 = ModSwap.GameRunning;
            var a0 = ModSwap.ProcessAlive;
            var c0 = ModSwap.Clock;
            var w0 = ModSwap.Wait;
            try
            {
                // FC27.exe draait al toen de mods eruit gingen
                Func<double, bool> oudSpel = s => s < 2 || (s >= 25 && s < 60);
                // The old game runs for the first 2 s, and a new one runs from 25 s to 60 s with
                // pid 100. With a pid the wait must end between 60 and 85 s; without one it is
                // expected to end before 25 s.
                Func<double, int> pid = s => s >= 25 ? 100 : 0;
                Func<int, double, bool> oudeLevend = (p, s) => p == 100 && s >= 25 && s < 60;

                // zoals in 4.0.1: zonder PID
                double zonder = Run(oudSpel, pid, oudeLevend, 300, withPid: false);
                Check(zonder < 25, string.Format("zonder runtime-PID (zoals 4.0.1): mods eruit na {0:0} s, vóór het echte spel (25 s) — de fout", zonder));

                // nu: het script ziet aan het PID in het logbestand dat er een nieuw spel is gestart
                double met = Run(oudSpel, pid, oudeLevend, 300);
                Check(met >= 60 && met <= 85, string.Format("met runtime-PID: mods eruit na {0:0} s, na het spel (60 s) en 20 s voor een herstart", met));

                // langere startvertraging dan de standaard
                Func<double, bool> traagSpel = s => s < 2 || (s >= 150 && s < 170);
                Func<double, int> traagPid = s => s >= 150 ? 200 : 0;
                Func<int, double, bool> traagLevend = (p, s) => p == 200 && s >= 150 && s < 170;
                // Start delay of 150 s, within the 300 s start wait; the game closes at 170 s, so
                // the result must be between 170 and 195.
                double traag = Run(traagSpel, traagPid, traagLevend, 300);
                Check(traag >= 170 && traag <= 195, string.Format("start van 2,5 minuut: mods eruit na {0:0} s, na het spel (170 s)", traag));

                // FC27.exe sluit na de runtime
                Func<double, bool> kortSpel = s => s < 20 || (s >= 30 && s < 50);
                // Pid 300 lives from 5 s to 20 s, then a restart brings pid 301 from 30 s to 50 s;
                // the wait must outlast the second process and end between 50 and 75 s.
                Func<double, int> kortPid = s => s >= 30 ? 301 : (s >= 5 ? 300 : 0);
                Func<int, double, bool> kortLevend = (p, s) =>
                    (p == 300 && s >= 5 && s < 20) || (p == 301 && s >= 30 && s < 50);
                double kort = Run(kortSpel, kortPid, kortLevend, 300);
                Check(kort >= 50 && kort <= 75, string.Format("herstart na de runtime: mods eruit na {0:0} s, na het tweede spel (50 s)", kort));

                // start niet geschreven (geen runtime-mod): het oude plan blijft
                Func<double, bool> startToStrikt = s => s < 100;
                Func<double, int> geenPid = s => 0;
                Func<int, double, bool> geenLevend = (p, s) => false;
                // With no pid ever reported, the wait follows the running flag alone, which stays
                // true until 100 s, so the result must be between 100 and 130.
                double oud = Run(startToStrikt, geenPid, geenLevend, 60);
                Check(oud >= 100 && oud < 130, string.Format("geen runtime: zoals vroeger op FC27.exe, mods eruit na {0:0} s (spel tot 100 s)", oud));

                // The game never runs, so the wait is expected to end once the 60 s start wait is
                // used up, before 90 s.
                double laat = Run(s => false, geenPid, geenLevend, 60);
                Check(laat >= 60 && laat < 90, string.Format("spel start nooit: mods eruit na {0:0} s", laat));

                // het meldpunt in het logbestand: PID van de nieuwe start en BRINEMEX-data geladen
                Directory.CreateDirectory(root);
                var log = Path.Combine(root, "brinemex_runtime.log");
                // Log lines stamped before this cutoff must be ignored; the first two lines are
                // ten minutes old, so both queries should find nothing.
                var vanaf = DateTime.Now.AddMinutes(-1);
                File.WriteAllText(log,
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [BRINEMEX periods] BRINEMEXRuntime loaded inside FC27.exe (PID 11), cmdLine=FC27.exe\n", DateTime.Now.AddMinutes(-10)) +
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [BRINEMEX periods] overlay: BRINEMEX-mod ingeladen (league 3300 found in T3DB)\n", DateTime.Now.AddMinutes(-10)));
                Check(Launcher.RuntimePid(new[] { log }, vanaf) == 0, "oude start in het log telt niet");
                Check(Launcher.BrinemexDataLoaded(log, vanaf) == null, "oude datacontrole telt niet");

                File.AppendAllText(log,
                    "[" + Datum(0) + "] [BRINEMEX periods] BRINEMEXRuntime loaded inside FC27.exe (PID 4800), cmdLine=FC27.exe\n" +
                    "[" + Datum(1) + "] [BRINEMEX periods] BRINEMEXRuntime hooks active\n");
                Check(Launcher.RuntimePid(new[] { log }, vanaf) == 4800, "PID van de nieuwe start: 4800");
                Check(Launcher.BrinemexDataLoaded(log, vanaf) == null, "nog geen datacontrole");

                File.AppendAllText(log,
                    "[" + Datum(5) + "] [BRINEMEX periods] overlay: BRINEMEX-data niet gevonden (league 3300 missing in T3DB)\n");
                Check(Launcher.BrinemexDataLoaded(log, vanaf) == false, "datacontrole: BRINEMEX-data niet geladen");

                File.AppendAllText(log,
                    "[" + Datum(9) + "] [BRINEMEX periods] BRINEMEXRuntime loaded inside FC27.exe (PID 5000), cmdLine=FC27.exe\n" +
                    "[" + Datum(12) + "] [BRINEMEX periods] overlay: BRINEMEX-mod ingeladen (league 3300 found in T3DB)\n");
                // Later entries are expected to win: the new pid 5000 replaces 4800, and the found
                // line at +12 s replaces the missing line at +5 s.
                Check(Launcher.RuntimePid(new[] { log }, vanaf) == 5000 && Launcher.BrinemexDataLoaded(log, vanaf) == true,
                    "volgende start: PID 5000, BRINEMEX-data geladen");

                Check(Launcher.BrinemexDataMissingMessage(false).Contains("al uit de spelmap"), "melding noemt mods die al uit de spelmap waren");
            }
            finally
            {
                // Puts the real hooks back even when a check throws.
                ModSwap.GameRunning = g0;
                ModSwap.ProcessAlive = a0;
                ModSwap.Clock = c0;
                ModSwap.Wait = w0;
            }
            // Local function that formats the current local time plus sec seconds in the same
            // stamp format the log lines use.
            string Datum(int sec) => DateTime.Now.AddSeconds(sec).ToString("yyyy-MM-dd HH:mm:ss.fff");
            Console.WriteLine(failed == 0 ? "OK" : failed + " FAILED");
            // Exit code 0 only when no check failed, 1 otherwise.
            return failed == 0 ? 0 : 1;
        }
    }
}
