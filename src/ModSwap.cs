/*
 * Moves the built mod files from the ZENDETIAModData subfolder into the game folder by same-volume
 * renames, sets aside each game file they replace under ZENDETIAModData\_original, and later
 * reverses every move. Before any file moves, In writes a journal (active.json) with each relative
 * path, whether it replaces a file, and file identities built from volume, file index and size.
 * OutLocked reads that journal back to decide, per file, whether to move ours back, restore the
 * original, or leave a file that changed in the meantime. A lock file opened with FileShare.None
 * keeps instances apart, and a static list of Lock objects lets this process recognise its own
 * locks and hand over a session's lock. The usual order is: In takes the lock and swaps;
 * OutAfterGame waits for the game to start and close; then, under that lock, it takes the mods out
 * and releases the lock, unless a newer session took the lock over first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTor
{
    /// <summary>
    /// Zet de gebouwde mods uit ZENDETIAModData in de spelmap en haalt ze er weer uit.
    ///
    ///   erin  = alles van ZENDETIAModData naar de spelmap, met dezelfde naam, en de EA-bestanden
    ///           die daar staan naar ZENDETIAModData\_original. Ze blijven op dezelfde disk, dus
    ///           ieder bestand is een rename, geen kopie.
    ///   eruit = precies omgekeerd.
    ///
    /// Of de mods erin staan, staat in <c>active.json</c>.
    /// </summary>
    public static class ModSwap
    {
        /// <summary>
        /// The name of the mod folder directly under the game folder; the lock file name is also
        /// built from it.
        /// </summary>
        public const string FolderName = "ZENDETIAModData";

        const string ActiveName = "active.json";
        const string OriginalsName = "_original";
        const string ModsJsonName = "Mods.json";

        // MoveFileEx zonder vlaggen: nooit overschrijven, alleen hernoemen op hetzelfde volume.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileExW(string existing, string target, uint flags);

        /// <summary>
        /// Sequential layout so the marshaller fills the fields in the order of the Win32
        /// BY_HANDLE_FILE_INFORMATION structure; FileId reads only the volume serial, the file
        /// index and the size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint VolumeSerial;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }
        /// <summary>
        /// Fills the structure above for an open handle; FileId is the only caller.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(
            Microsoft.Win32.SafeHandles.SafeFileHandle h, out ByHandleFileInformation info);

        /// <summary>
        /// For gameDir "G" this gives "G\ZENDETIAModData"; every other path helper builds on it.
        /// </summary>
        public static string Dir(string gameDir)
        {
            return Path.Combine(gameDir, FolderName);
        }

        // Het slot staat naast de ZENDETIAModData-map, niet erin.
        static string LockPath(string gameDir)
        {
            // For gameDir "G" the lock file is "G\ZENDETIAModData.lock".
            return Path.Combine(gameDir, FolderName + ".lock");
        }

        static string ActivePath(string gameDir)
        {
            // active.json inside the mod folder; its mere existence is what IsIn reports as "mods
            // are in".
            return Path.Combine(Dir(gameDir), ActiveName);
        }

        static string OriginalsDir(string gameDir)
        {
            return Path.Combine(Dir(gameDir), OriginalsName);
        }

        /// <summary>Staat Mods.json in ZENDETIAModData (zijn de mods gebouwd)?</summary>
        public static bool IsBuilt(string gameDir)
        {
            // A null or empty gameDir counts as not built, so nothing is resolved against the
            // current directory.
            return !string.IsNullOrEmpty(gameDir) && File.Exists(Path.Combine(Dir(gameDir), ModsJsonName));
        }

        public static bool IsIn(string gameDir)
        {
            // True from the moment In writes the journal until OutLocked deletes it as its last
            // step, so a swap that stopped halfway still reports as in.
            return !string.IsNullOrEmpty(gameDir) && File.Exists(ActivePath(gameDir));
        }

        /// <summary>
        /// Zet de mods van ZENDETIAModData in de spelmap en geeft het slot op de spelmap terug,
        /// met een nieuwe sessie erop.
        /// </summary>
        public static Lock In(string gameDir, Action<string> log)
        {
            // Throws the Busy message if no lock is obtained within LockWait (30 s).
            var locked = TakeLock(gameDir, log);
            try
            {
                InLocked(gameDir, log);
                // Setting Session turns this lock into a session: TakeOverSession only looks at
                // locks that have one, and OutAfterGame waits on its token, so cancelling it ends
                // that wait. SessionStarted starts the FirstStartWait clock.
                locked.Session = new System.Threading.CancellationTokenSource();
                locked.SessionStarted = DateTime.UtcNow;
                return locked;
            }
            catch (Exception)
            {
                // Mislukt: het slot meteen weer vrijgeven.
                locked.Dispose();
                // The lock file is already closed by Dispose; the original exception goes on to
                // the caller.
                throw;
            }
        }

        private static void InLocked(string gameDir, Action<string> log)
        {
            // A journal left from an earlier run still describes files in the game folder. It must
            // be cleared first, because WriteJournal below would replace it and that record would
            // be lost.
            if (IsIn(gameDir))
            {
                // Een vorige keer is ergens mislukt; dat eerst goed opruimen.
                if (!OutLocked(gameDir, log))
                    throw new InvalidOperationException(T.S(
                        "De mods van de vorige keer staan nog in de spelmap en konden er niet uit.",
                        "The mods of last time are still in the game folder and could not be taken out."));
            }
            // Checked after the cleanup; OutLocked itself also does nothing while the game runs.
            if (GameRunning()) throw new InvalidOperationException(T.S(
                "FC 27 draait al.", "FC 27 is running already."));

            var mods = Dir(gameDir);
            // Mods.json is the marker IsBuilt checks; OutLocked deletes it when the mods must be
            // rebuilt.
            if (!File.Exists(Path.Combine(mods, ModsJsonName)))
                throw new InvalidOperationException(T.S(
                    "De mods zijn nog niet gebouwd.", "The mods have not been built yet."));

            // The whole journal is built before any file moves, so every planned move is on disk
            // and OutLocked can undo a swap that stops partway.
            var j = new Journal { Started = DateTime.Now.ToString("s") };
            foreach (string src in OurFiles(gameDir))
            {
                // Strips the mod folder and its separator. Example: mods "G\ZENDETIAModData", src
                // "G\ZENDETIAModData\Data\x.big" gives rel "Data\x.big" and dest "G\Data\x.big".
                string rel = src.Substring(mods.Length + 1);
                string dest = Path.Combine(gameDir, rel);
                // A rename on the same volume keeps the volume, index and size, so after the move
                // this same id is found at dest; that is how OutLocked recognises our file.
                var e = new Entry { Rel = rel, Ours = FileId(src) };

                if (File.Exists(dest))
                {
                    e.Replaces = true;
                    // Identity of the game file before it is moved aside; OutLocked compares
                    // against it to detect a file replaced by an update.
                    e.Original = FileId(dest);
                }
                else
                {
                    // Alleen de mappen die nog niet in de spelmap bestaan; bij het uit zetten
                    // halen we dus nooit een map weg die er al was.
                    for (string m = Path.GetDirectoryName(rel);
                         !string.IsNullOrEmpty(m) && !Directory.Exists(Path.Combine(gameDir, m));
                         m = Path.GetDirectoryName(m))
                    {
                        // Walks up from the file's parent until an existing folder is reached. For
                        // rel "Data\a\b\f" where only "Data" exists, this adds "Data\a\b" and then
                        // "Data\a". The case-insensitive Contains stops files in the same new
                        // folder from adding it twice.
                        if (!j.Dirs.Contains(m, StringComparer.OrdinalIgnoreCase)) j.Dirs.Add(m);
                    }
                }
                j.Files.Add(e);
            }
            // A parent path is always shorter than its children, so parents come first; OutLocked
            // walks the list backwards to remove the deepest folders first.
            j.Dirs = j.Dirs.OrderBy(d => d.Length).ToList();
            // Written before the first move, so a crash from here on leaves IsIn true and the next
            // run cleans up.
            WriteJournal(gameDir, j);

            try
            {
                foreach (string d in j.Dirs) Directory.CreateDirectory(Path.Combine(gameDir, d));
                foreach (Entry e in j.Files)
                {
                    string dest = Path.Combine(gameDir, e.Rel);
                    // The game file must go aside first, because Move never overwrites and the mod
                    // file could not land on dest otherwise.
                    if (e.Replaces)
                    {
                        string orig = Path.Combine(OriginalsDir(gameDir), e.Rel);
                        // _original mirrors the game folder layout, e.g. "Data\x.big" goes to
                        // "ZENDETIAModData\_original\Data\x.big".
                        Directory.CreateDirectory(Path.GetDirectoryName(orig));
                        Move(dest, orig);
                    }
                    Move(Path.Combine(mods, e.Rel), dest);
                }
            }
            catch (Exception ex)
            {
                if (log != null) log(T.S(
                    "Mods in de spelmap zetten mislukt, alles gaat terug: ", "Putting the mods into the game folder failed, everything goes back: ") + ex.Message);
                // Entries not yet moved still hold their original at dest and are left alone by
                // OutLocked; moved ones go back. Its result is not checked: if it returns false,
                // active.json stays and the next In cleans up first.
                OutLocked(gameDir, log);
                throw;
            }
            // Replacing entries count as files set aside; the rest count as added.
            if (log != null) log(T.S(
                string.Format("Mods in de spelmap gezet ({0} bestanden van EA opzij, {1} erbij).",
                    j.Files.Count(e => e.Replaces), j.Files.Count(e => !e.Replaces)),
                string.Format("Mods put into the game folder ({0} EA files aside, {1} added).",
                    j.Files.Count(e => e.Replaces), j.Files.Count(e => !e.Replaces))));
        }

        /// <summary>
        /// Haalt de mods uit de spelmap en zet de opzijgezette EA-bestanden terug. <c>true</c> als er
        /// niets meer in staat. Een bestand dat in de tussentijd door een spelupdate veranderd is,
        /// blijft staan.
        /// </summary>
        public static bool Out(string gameDir, Action<string> log)
        {
            // Returns true without taking the lock when there is no journal.
            if (!IsIn(gameDir)) return true;
            // Waits up to LockWait; the using block releases the lock file again after the out.
            using (var l = TryLock(gameDir, LockWait, log))
            {
                if (l == null)
                {
                    // Nobody obtained the lock in time; the Busy text tells the user whether this
                    // launcher or another one holds it.
                    if (log != null) log(Busy(gameDir));
                    return false;
                }
                return OutLocked(gameDir, log);
            }
        }

        /// <summary>Uit zetten als de aanroeper het slot al houdt.</summary>
        public static bool Out(Lock held, Action<string> log)
        {
            // The caller keeps owning the lock; it is not disposed here.
            return OutLocked(held.GameDir, log);
        }

        private static bool OutLocked(string gameDir, Action<string> log)
        {
            if (!IsIn(gameDir)) return true;
            // Nothing is moved while the game runs; returning false keeps active.json so a later
            // call retries.
            if (GameRunning())
            {
                if (log != null) log(T.S(
                    "Het spel draait nog: de mods gaan uit de spelmap zodra het is afgesloten.",
                    "The game is still running: the mods leave the game folder once it has closed."));
                return false;
            }

            // Entries whose rel fails RelOk are dropped while reading and never touched.
            Journal j = ReadJournal(gameDir);
            string mods = Dir(gameDir);
            // newer: the mod folder no longer matches a clean build, so Mods.json is deleted at
            // the end. incomplete: some entry could not be restored, so the journal is kept.
            bool newer = false;
            bool incomplete = false;
            int updated = 0;
            var notInEa = new List<string>();
            var renew = new List<string>();

            foreach (Entry e in j.Files)
            {
                try
                {
                    string dest = Path.Combine(gameDir, e.Rel);
                    string back = Path.Combine(mods, e.Rel);
                    string orig = Path.Combine(OriginalsDir(gameDir), e.Rel);
                    // Identity of whatever now sits at dest, or null when nothing does.
                    string now = File.Exists(dest) ? FileId(dest) : null;

                    // Our file is still in place: it goes back to the mod folder, and setting now
                    // to null marks dest as free for the original.
                    if (now != null && now == e.Ours)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(back));
                        // Move does not overwrite, so a file already at back whose id differs from
                        // the recorded original is deleted first.
                        if (File.Exists(back) && FileId(back) != e.Original) File.Delete(back);
                        Move(dest, back);
                        now = null;
                    }
                    else if (!File.Exists(back))
                    {
                        // Our file is not at dest and not in the mod folder either, so the mods
                        // are rebuilt.
                        newer = true;
                    }

                    // An added file has no original to restore.
                    if (!e.Replaces) continue;

                    if (now == null)
                    {
                        // dest is free: the set-aside original goes back. If it is gone too, the
                        // entry counts as incomplete and the Steam hint is logged.
                        if (File.Exists(orig)) Move(orig, dest);
                        else
                        {
                            incomplete = true;
                            notInEa.Add(e.Rel);
                            if (log != null) log(T.S(
                                e.Rel + " van EA ontbreekt: niet in de spelmap en niet in ZENDETIAModData\\_original.",
                                "EA's " + e.Rel + " is missing: not in the game folder and not in ZENDETIAModData\\_original."));
                        }
                    }
                    else if (now != e.Original)
                    {
                        updated++;
                        newer = true;
                        // Het oude EA-bestand in _original is achterhaald en gaat straks weg.
                        if (File.Exists(orig)) renew.Add(orig);
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry does not stop the loop; the remaining entries are still
                    // restored.
                    incomplete = true;
                    if (log != null) log(T.S(
                        "Kon " + e.Rel + " niet terugzetten: " + ex.Message,
                        "Could not put " + e.Rel + " back: " + ex.Message));
                }
            }

            // Returns before folders, _original and active.json are removed, so the journal stays
            // for a retry. A missing original logs only SteamHint; other failures log a general
            // message with SteamHint appended.
            if (incomplete)
            {
                if (log != null) log(notInEa.Count > 0 ? SteamHint : T.S(
                    "Niet alles kon terug; de launcher probeert het bij de volgende start opnieuw. Blijft dit zo: ",
                    "Not everything could go back; the launcher tries again at the next start. If it stays like this: ") +
                    SteamHint);
                return false;
            }

            // Van de diepste map naar boven: dan is elke map leeg als hij aan de beurt is.
            foreach (string d in j.Dirs.Reverse<string>())
            {
                // Only folders the journal says In created, and only when empty; failures are
                // ignored and do not change the result.
                string p = Path.Combine(gameDir, d);
                try
                {
                    if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any())
                        Directory.Delete(p);
                }
                catch (Exception) { }
            }
            foreach (string orig in renew)
            {
                // Deletes the outdated originals queued above, now that all entries are known to
                // be fine.
                try { File.Delete(orig); } catch (Exception) { }
            }
            string origDir = OriginalsDir(gameDir);
            try
            {
                if (Directory.Exists(origDir))
                {
                    // Counts files in all subfolders; the recursive delete then removes only empty
                    // subfolders along with _original itself.
                    int left = Directory.EnumerateFiles(origDir, "*", SearchOption.AllDirectories).Count();
                    if (left == 0) Directory.Delete(origDir, recursive: true);
                    else if (log != null) log(T.S(
                        string.Format("In {0}\\{1} staan nog {2} bestanden die niet bij deze sessie horen; die blijven bewaard.", FolderName, OriginalsName, left),
                        string.Format("{0}\\{1} still holds {2} files that are not of this session; they are kept.", FolderName, OriginalsName, left)));
                }
            }
            catch (Exception) { }
            // Er is iets veranderd: zonder Mods.json worden de mods opnieuw gebouwd.
            if (newer)
            {
                // Without Mods.json, IsBuilt reports false.
                try { File.Delete(Path.Combine(mods, ModsJsonName)); } catch (Exception) { }
                if (updated > 0 && log != null) log(T.S(
                    updated + " spelbestanden zijn intussen door Steam of de EA-app vernieuwd; de mods worden opnieuw gebouwd.",
                    updated + " game files were renewed by Steam or the EA app in the meantime; the mods will be built again."));
            }
            // Deleted last, after everything is back, so IsIn stays true until the out is really
            // complete.
            File.Delete(ActivePath(gameDir));
            if (log != null) log(T.S(
                "Mods uit de spelmap gehaald: de spelmap is weer die van EA.",
                "Mods taken out of the game folder: the game folder is EA's again."));
            return true;
        }

        /// <summary>
        /// Only files under Data and Patch in the mod folder are swapped; Mods.json, active.json
        /// and _original sit outside those roots and are never listed. In enumerates it to the end
        /// before the first move.
        /// </summary>
        static IEnumerable<string> OurFiles(string gameDir)
        {
            string mods = Dir(gameDir);
            foreach (string sub in new[] {"Data", "Patch"}) // Data en Patch zijn de enige overschrijvingsmappen
            {
                string root = Path.Combine(mods, sub);
                if (!Directory.Exists(root)) continue;
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) yield return f;
            }
        }

        /// <summary>
        /// Wacht tot het spel van deze sessie is afgesloten en haalt dan de mods uit de spelmap,
        /// tenzij een nieuwe sessie het slot al heeft overgenomen.
        /// </summary>
        public static async System.Threading.Tasks.Task OutAfterGame(Lock session, Action<string> log,
            TimeSpan? startWait = null, Func<int> gamePid = null)
        {
            // Without a session the wait cannot be cancelled.
            CancellationToken token = session.Session?.Token ?? CancellationToken.None;
            try
            {
                // Cancellation means TakeOverSession took the lock and is silently accepted; any
                // other error is logged and the out is still attempted.
                await WaitForGame(startWait, token, session, gamePid);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (log != null) log("OutAfterGame: " + ex.Message);
            }

            // Holding Sync prevents a takeover between the Held check and OutLocked; if the lock
            // was already taken, the new owner does the out.
            lock (session.Sync)
            {
                if (!session.Held)
                {
                    if (log != null) log(T.S(
                        "Nieuwe sessie gestart: die haalt de mods van de vorige uit de spelmap.",
                        "New session started: it takes the mods of the last one out of the game folder."));
                    return;
                }
                try
                {
                    OutLocked(session.GameDir, log);
                }
                catch (Exception ex)
                {
                    if (log != null) log(T.S(
                        "Mods uit de spelmap halen mislukt: ", "Taking the mods out of the game folder failed: ") + ex.Message);
                }
                // Closing the lock file deletes it (DeleteOnClose) and removes this lock from
                // Mine.
                session.Dispose();
            }
        }

        /// <summary>
        /// Wacht tot het spel gestart is, en daarna tot het is afgesloten. Met een <paramref name="gamePid"/>
        /// wordt dat proces gevolgd, ook als het spel zich onder een nieuwe pid opnieuw start.
        /// </summary>
        internal static async System.Threading.Tasks.Task WaitForGame(TimeSpan? startWait, CancellationToken token, Lock session = null,
            Func<int> gamePid = null)
        {
            // Clock and Wait can be replaced in tests. The start of the game is awaited for at
            // most limit, 5 minutes by default.
            DateTime start = Clock();
            TimeSpan limit = startWait ?? TimeSpan.FromMinutes(5);
            if (gamePid != null)
            {
                int followedPid;
                // Polls once a second until the pid delegate reports a process or the limit
                // passes; GameSeen is also set if the game is detected by GameRunning in the
                // meantime.
                while ((followedPid = gamePid()) == 0 && Clock() - start < limit)
                {
                    if (session != null && GameRunning()) session.GameSeen = true;
                    await Wait(1000, token);
                }

                // Follows one pid until it exits, then gives a relaunch 20 one-second checks to
                // show up under a different live pid. Example: the game restarts with a new pid
                // after 8 s, and that pid is followed next. With no new pid, the wait is over.
                if (followedPid != 0)
                {
                    if (session != null) session.GameSeen = true;

                    while (true)
                    {
                        while (ProcessAlive(followedPid)) await Wait(2000, token);
                        int next = 0;
                        for (int i = 0; i < 20 && next == 0; i++)
                        {
                            await Wait(1000, token);
                            int seen = gamePid();
                            if (seen != 0 && seen != followedPid && ProcessAlive(seen)) next = seen;
                        }
                        if (next == 0) return;
                        followedPid = next;
                    }
                }
            }
            while (!GameRunning() && Clock() - start < limit) await Wait(1000, token);
            if (session != null && GameRunning()) session.GameSeen = true;
            // After each close, 20 s of one-second checks catch a restart; if the game never
            // started at all, this returns after those 20 s.
            while (true)
            {
                while (GameRunning()) await Wait(2000, token);
                bool resumed = false;
                for (int i = 0; i < 20 && !resumed; i++)
                {
                    await Wait(1000, token);
                    resumed = GameRunning();
                }
                if (!resumed) return;
            }
        }

        /// <summary>
        /// How long Out and TakeLock wait for the lock file.
        /// </summary>
        public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Hoe lang <see cref="TakeOverSession"/> een sessie met rust laat waarvan het spel nog niet gezien is.
        /// </summary>
        public static TimeSpan FirstStartWait = TimeSpan.FromMinutes(2);

        // Vervangbaar in tests: draait het spel, wachten, leeft een proces, de klok.
        public static Func<bool> GameRunning = delegate { return Env.RunningGame(); };

        internal static Func<int, CancellationToken, System.Threading.Tasks.Task> Wait = delegate(int ms, CancellationToken t)
        {
            return System.Threading.Tasks.Task.Delay(ms, t);
        };

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id. A failing HasExited
        /// (e.g. no access to the process) counts as alive, so the wait does not end early. The
        /// Process object is always disposed.
        /// </summary>
        public static Func<int, bool> ProcessAlive = delegate(int pid)
        {
            Process p;
            try { p = Process.GetProcessById(pid); }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            using (p)
            {
                try { return !p.HasExited; }
                catch (Exception) { return true; }
            }
        };
        /// <summary>
        /// UTC, so the wait limits do not jump with daylight-saving changes.
        /// </summary>
        internal static Func<DateTime> Clock = delegate() { return DateTime.UtcNow; };

        // De sloten die deze launcher op een spelmap houdt.
        private static readonly List<Lock> Mine = new List<Lock>();

        /// <summary>
        /// Replaceable; TryLock calls it at most once when access to the lock file is denied.
        /// </summary>
        internal static Action<string, Action<string>> AskWriteAccess = ModExecutor.EnsureGameDirWritable;

        public static string BusyMessage
        {
            get { return T.S(
                "Een andere ZENDETIA Launcher is bezig met de spelmap (mods erin of eruit, of een spel dat hij gestart heeft). Sluit die launcher of wacht tot zijn spel is afgesloten, en probeer het dan opnieuw.",
                "Another ZENDETIA Launcher is busy with the game folder (mods in or out, or a game it started). Close that launcher or wait until its game has closed, then try again."); }
        }

        private static string OwnGameMessage
        {
            get { return T.S(
                "FC 27 draait nog met de mods van deze launcher; ze gaan uit de spelmap zodra het spel is afgesloten.",
                "FC 27 is still running with this launcher's mods; they leave the game folder once the game has closed."); }
        }

        private static string OwnBusyMessage
        {
            get { return T.S(
                "De launcher is nog bezig met de spelmap; probeer het over een paar seconden opnieuw.",
                "The launcher is still busy with the game folder; try again in a few seconds."); }
        }

        /// <summary>
        /// If this process holds a lock on the same folder, the message depends on whether the game
        /// runs; otherwise another launcher is meant.
        /// </summary>
        public static string Busy(string gameDir)
        {
            lock (Mine)
            {
                if (Mine.Any(l => SameDir(l.GameDir, gameDir)))
                    return GameRunning() ? OwnGameMessage : OwnBusyMessage;
            }
            return BusyMessage;
        }

        public static bool IsWarning(string msg)
        {
            // Compares against the current texts. SteamHint is matched with Contains because
            // OutLocked logs it appended to another sentence.
            return msg != null && (msg == BusyMessage || msg == OwnGameMessage || msg == OwnBusyMessage
                || msg.Contains(SteamHint));
        }

        public static string SteamHint
        {
            get { return T.S(
                "De spelmap van FC 27 klopt niet meer: er ontbreken bestanden van EA of er staan andere. Verifieer de bestanden in Steam (Bibliotheek, rechtsklik FC 27 > Eigenschappen > Geïnstalleerde bestanden > Integriteit van spelbestanden verifiëren; EA app: Beheren > Herstellen) en start daarna de launcher opnieuw.",
                "The FC 27 game folder is no longer right: EA files are missing or others are in their place. Verify the files in Steam (Library, right-click FC 27 > Properties > Installed Files > Verify integrity of game files; EA app: Manage > Repair), then start the launcher again."); }
        }

        /// <summary>
        /// Compares full paths case-insensitively with trailing separators removed, so "C:\G\"
        /// equals "c:\g"; if GetFullPath throws, the raw strings are compared instead.
        /// </summary>
        static bool SameDir(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        // Neemt het slot over van een eigen sessie op deze spelmap als het spel niet draait en de
        // sessie het spel al gezien heeft of langer dan FirstStartWait op een start wacht.
        private static Lock TakeOverSession(string gameDir)
        {
            // Takes the first of this process's session locks on the folder. It returns null while
            // the game runs, or while the game was never seen and the session is younger than
            // FirstStartWait (2 minutes by default).
            Lock session;
            lock (Mine)
            {
                session = Mine.FirstOrDefault(l => l.Session != null && SameDir(l.GameDir, gameDir));
            }
            if (session == null || GameRunning()) return null;
            if (!session.GameSeen && DateTime.UtcNow - session.SessionStarted < FirstStartWait) return null;

            FileStream handOver;
            // Rechecks under Sync that the session still holds the file. HandOver moves the open
            // stream without closing it, so the lock file is never released between owners.
            lock (session.Sync)
            {
                if (!session.Held) return null;
                handOver = session.HandOver();
            }
            // Wakes OutAfterGame, which then finds Held false and leaves the out to the new owner.
            try { session.Session.Cancel(); }
            catch (ObjectDisposedException) { }
            // The new Lock has no Session until In gives it one.
            return new Lock(gameDir, handOver);
        }

        // Probeert het slot op de spelmap te krijgen; null als dat binnen <paramref name="wait"/> niet lukt.
        public static Lock TryLock(string gameDir, TimeSpan wait, Action<string> log = null)
        {
            Lock taken = TakeOverSession(gameDir);
            if (taken != null) return taken;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool shown = false, askedToWrite = false;
            while (true)
            {
                try
                {
                    // FileShare.None makes any second open fail with a sharing violation while
                    // this handle is open. DeleteOnClose removes the file when the handle closes,
                    // including when the process ends and Windows closes it.
                    var fs = new FileStream(LockPath(gameDir), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None, 4096, FileOptions.DeleteOnClose);
                    // The note is informational: the lock is held by the open handle, so a failed
                    // write is ignored.
                    try // pid, pad en tijd van de houder in het slotbestand
                    {
                        var self = System.Diagnostics.Process.GetCurrentProcess();
                        byte[] note = Encoding.UTF8.GetBytes(
                            self.Id + " " + (self.MainModule?.FileName) + " " + DateTime.Now.ToString("s") + "\r\n");
                        fs.Write(note, 0, note.Length);
                        fs.Flush();
                    }
                    catch (Exception) { }

                    return new Lock(gameDir, fs);
                }
                catch (IOException ex) when (IsSharingViolation(ex)) { }
                catch (UnauthorizedAccessException) when (File.Exists(LockPath(gameDir))) { }
                catch (UnauthorizedAccessException ex)
                {
                    if (askedToWrite)
                        throw new UnauthorizedAccessException(T.S(
                            "De ZENDETIA Launcher mag niet schrijven in de spelmap (" + gameDir + "). Sta de Windows-vraag om toestemming toe, of start de ZENDETIA Launcher als administrator.",
                            "ZENDETIA Launcher may not write to the game folder (" + gameDir + "). Allow the Windows permission prompt, or run ZENDETIA Launcher as administrator."), ex);
                    askedToWrite = true;
                    AskWriteAccess(gameDir, log);
                    continue;
                }
                if (sw.Elapsed >= wait) return null;
                // Logged once, after one second, and only if this process holds no lock on the
                // folder itself, since then the wait is for this launcher and not another one.
                if (!shown && sw.Elapsed > TimeSpan.FromSeconds(1))
                {
                    shown = true;
                    bool mine;
                    lock (Mine) mine = Mine.Any(l => SameDir(l.GameDir, gameDir));
                    if (!mine && log != null) log(T.S(
                        "Wacht op een andere ZENDETIA Launcher die nog met de spelmap bezig is...",
                        "Waiting for another ZENDETIA Launcher that is still busy with the game folder..."));
                }
                // Polls every 200 ms, blocking the calling thread for up to the full wait.
                System.Threading.Thread.Sleep(200);
            }
        }

        public static Lock TakeLock(string gameDir, Action<string> log = null)
        {
            return TryLock(gameDir, LockWait, log)
                ?? throw new InvalidOperationException(Busy(gameDir));
        }

        // ERROR_SHARING_VIOLATION (32) of ERROR_LOCK_VIOLATION (33).
        static bool IsSharingViolation(IOException ex)
        {
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        // True als path onder Data\ of Patch\ in de game-map ligt.
        public static bool IsGameFile(string gameDir, string path)
        {
            if (string.IsNullOrEmpty(gameDir) || string.IsNullOrEmpty(path)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                foreach (string sub in new[] { "Data", "Patch" })
                {
                    string root = Path.GetFullPath(Path.Combine(gameDir, sub)) + Path.DirectorySeparatorChar;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        // Hernoemen zonder overschrijven: een bestand dat al op het doel staat, raken we nooit kwijt.
        private static void Move(string from, string to)
        {
            // With flags 0 the rename fails if the target exists or lies on another volume; the
            // IOException with the Win32 code lands in the callers' catch blocks.
            if (!MoveFileExW(from, to, 0))
                throw new IOException(from + " -> " + to + ": Win32 " + Marshal.GetLastWin32Error());
        }

        // Volume, bestandsindex en grootte: verandert als het bestand door een ander vervangen wordt.
        private static string FileId(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                ByHandleFileInformation info;
                if (!GetFileInformationByHandle(f.SafeFileHandle, out info))
                    throw new IOException(path + ": Win32 " + Marshal.GetLastWin32Error());
                return string.Format("{0:x8}-{1:x8}{2:x8}-{3}", info.VolumeSerial,
                    info.IndexHigh, info.IndexLow, ((ulong)info.SizeHigh << 32) | info.SizeLow);
            }
        }

        /// <summary>
        /// Writes to active.json.tmp first, then replaces active.json with it. The mod folder is
        /// created in case it does not exist yet.
        /// </summary>
        static void WriteJournal(string gameDir, Journal j)
        {
            var o = new JObject();
            o["started"] = j.Started;
            o["dirs"] = j.Dirs.Cast<object>().ToList();
            o["files"] = j.Files.Select(e => (object)new JObject {
                ["rel"] = e.Rel, ["replaces"] = e.Replaces, ["ours"] = e.Ours, ["original"] = e.Original
            }).ToList();
            Directory.CreateDirectory(Dir(gameDir));
            string p = ActivePath(gameDir);
            string tmp = p + ".tmp";
            File.WriteAllText(tmp, Json.Write(o), Encoding.UTF8);
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
        }

        /// <summary>
        /// Missing "dirs" or "files" lists give empty lists; a "replaces" value that is not a bool
        /// counts as false.
        /// </summary>
        static Journal ReadJournal(string gameDir)
        {
            var o = (JObject)Json.Parse(File.ReadAllText(ActivePath(gameDir), Encoding.UTF8));
            var j = new Journal();
            j.Started = o["started"] as string;
            j.Dirs = (o["dirs"] as List<object> ?? new List<object>()).Cast<string>().ToList();
            foreach (JObject d in (o["files"] as List<object> ?? new List<object>()).OfType<JObject>())
            {
                if (!RelOk(d["rel"] as string)) continue;
                j.Files.Add(new Entry {
                    Rel = (string)d["rel"],
                    Replaces = d["replaces"] is bool && (bool)d["replaces"],
                    Ours = d["ours"] as string, Original = d["original"] as string
                });
            }
            return j;
        }

        // Een rel uit active.json komt via Path.Combine(gameDir, rel) bij een verplaatsing terecht: een
        // beschadigde active.json mag zo niet buiten de spelmap wijzen.
        internal static bool RelOk(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return false;
            if (rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || rel.IndexOf(':') >= 0) return false;
            if (Path.IsPathRooted(rel)) return false;
            return !rel.Split(new[] { '\\', '/' }).Any(p => p == ".." || p == ".");
        }

        /// <summary>
        /// One line of the journal: a single file that was moved in.
        /// </summary>
        public class Entry
        {
            public string Rel;        // pad relatief aan de spelmap
            public bool Replaces;
            public string Ours;       // FileId van ons bestand
            public string Original;   // FileId van het EA-bestand, als <see cref="Replaces"/>
        }

        /// <summary>
        /// Started is local time in sortable format; Dirs holds only folders In created, shortest
        /// first.
        /// </summary>
        public class Journal
        {
            public string Started;
            public List<Entry> Files = new List<Entry>();
            public List<string> Dirs = new List<string>();
        }

        // Het slot op de spelmap; een nieuwe sessie kan het via <see cref="TakeOverSession"/> overnemen.
        public sealed class Lock : IDisposable
        {
            /// <summary>
            /// Null once the lock is released or handed over.
            /// </summary>
            private FileStream fs;
            public string GameDir { get; }
            internal System.Threading.CancellationTokenSource Session;
            internal DateTime SessionStarted;
            /// <summary>
            /// Volatile because WaitForGame sets it on one thread while TakeOverSession reads it on
            /// another.
            /// </summary>
            internal volatile bool GameSeen;

            /// <summary>
            /// Guards fs; code that also needs Mine always takes Sync first, never the other way
            /// round.
            /// </summary>
            internal readonly object Sync = new object();
            internal Lock(string gameDir, FileStream fs)
            {
                GameDir = gameDir;
                this.fs = fs;
                lock (Mine) Mine.Add(this);
            }

            internal bool Held { get { lock (Sync) return fs != null; } }

            /// <summary>
            /// Clears fs without closing it and leaves Mine, so the caller becomes the only owner
            /// of the open stream.
            /// </summary>
            internal FileStream HandOver()
            {
                lock (Sync)
                {
                    FileStream taken = fs;
                    fs = null;
                    lock (Mine) Mine.Remove(this);
                    return taken;
                }
            }

            /// <summary>
            /// Safe to call twice; closing the stream deletes the lock file through DeleteOnClose.
            /// </summary>
            public void Dispose()
            {
                lock (Sync)
                {
                    if (fs != null) fs.Dispose();
                    fs = null;
                }
                lock (Mine) Mine.Remove(this);
            }
        }
    }
}
