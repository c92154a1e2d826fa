/*
 * Moves prebuilt mod files from ZENDETIAModData into the game's Data and Patch folders and back
 * again. A journal, active.json, records each placed file so the change can be undone. In sets
 * replaced EA files aside in _original and writes the journal before moving anything. OutLocked
 * compares file identities to decide, per entry, whether to move the mod back, restore the
 * original or accept a file an updater renewed. A lock file opened with FileShare.None and
 * DeleteOnClose keeps launchers apart, and the Lock objects of this process are tracked in Mine so
 * a later session can take over one whose game wait is still pending.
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
using Microsoft.Win32.SafeHandles;

namespace IxdeTor
{
    public static class ModSwap
    {
        public const string FolderName = "ZENDETIAModData";
        private const string ActiveName = "active.json";
        private const string OriginalsName = "_original";
        private const string ModsJsonName = "Mods.json";

        /// <summary>
        /// Called with flags 0 in Move, so a move never overwrites its target and never falls back
        /// to copying across volumes.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string existing, string target, uint flags);

        /// <summary>
        /// Used only by FileId to read the volume serial, file index and size of an open file.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out ByHandleFileInformation info);

        public static string Dir(string gameDir) => Path.Combine(gameDir, FolderName);

        /// <summary>
        /// The lock file sits in the game folder beside ZENDETIAModData, not inside it.
        /// </summary>
        private static string LockPath(string gameDir) => Path.Combine(gameDir, "ZENDETIAModData.lock");

        private static string ActivePath(string gameDir) => Path.Combine(Dir(gameDir), ActiveName);

        private static string OriginalsDir(string gameDir) => Path.Combine(Dir(gameDir), OriginalsName);

        /// <summary>
        /// Mods.json marks a finished build; OutLocked deletes it when the build must be made
        /// again.
        /// </summary>
        public static bool IsBuilt(string gameDir)
            => !string.IsNullOrEmpty(gameDir) && File.Exists(Path.Combine(Dir(gameDir), ModsJsonName));

        /// <summary>
        /// The journal exists only while mods are in the game folder, so its presence is the "mods
        /// are in" state.
        /// </summary>
        public static bool IsIn(string gameDir)
            => !string.IsNullOrEmpty(gameDir) && File.Exists(ActivePath(gameDir));

        /// <summary>
        /// Takes the lock, throwing the Busy message after LockWait, and then swaps the mods in.
        /// Session is set only after a successful swap, so TakeOverSession only finds locks of real
        /// sessions. On any failure the lock is released before the exception goes on.
        /// </summary>
        public static Lock In(string gameDir, Action<string> log)
        {
            Lock held = TakeLock(gameDir, log);
            try
            {
                InLocked(gameDir, log);
                held.Session = new CancellationTokenSource();
                return held;
            }
            catch (Exception)
            {
                held.Dispose();
                throw;
            }
        }

        private static void InLocked(string gameDir, Action<string> log)
        {
            // A journal left by an earlier session is undone first; if that cannot happen, nothing
            // in the game folder is touched.
            if (IsIn(gameDir))
            {
                if (!OutLocked(gameDir, log))
                    throw new InvalidOperationException(T.S(
                        "De mods van de vorige keer staan nog in de spelmap en konden er niet uit.",
                        "The mods of last time are still in the game folder and could not be taken out."));
            }
            if (GameRunning())
                throw new InvalidOperationException(T.S("FC 27 draait al.", "FC 27 is running already."));
            string mods = Dir(gameDir);
            if (!File.Exists(Path.Combine(mods, ModsJsonName)))
                throw new InvalidOperationException(T.S("De mods zijn nog niet gebouwd.",
                                                        "The mods have not been built yet."));

            Journal j = new Journal { Started = DateTime.Now.ToString("s") };
            foreach (string file in OurFiles(gameDir))
            {
                // With mods "G\ZENDETIAModData", the file "G\ZENDETIAModData\Data\a.bin" gives rel
                // "Data\a.bin", the same path under the game folder.
                string rel = file.Substring(mods.Length + 1);
                string dest = Path.Combine(gameDir, rel);
                Entry e = new Entry { Rel = rel, Ours = FileId(file) };
                // For a new file, each missing parent is recorded for later removal. With rel
                // "Data\x\y\a.bin" and only "Data" existing, "Data\x\y" and then "Data\x" are
                // added.
                if (File.Exists(dest))            { e.Replaces = true; e.Original = FileId(dest); }
                else
                    for (string p = Path.GetDirectoryName(rel); !string.IsNullOrEmpty(p) &&
                         !Directory.Exists(Path.Combine(gameDir, p));
                         p = Path.GetDirectoryName(p))
                        if (!j.Dirs.Contains(p, StringComparer.OrdinalIgnoreCase)) j.Dirs.Add(p);
                j.Files.Add(e);
            }
            // A parent path is always shorter than its child, so this order lets OutLocked walk it
            // in reverse and delete the deepest folders first.
            j.Dirs = j.Dirs.OrderBy(d => d.Length).ToList();
            // The journal is written before any move, so a crash midway still leaves active.json
            // for OutLocked to undo.
            WriteJournal(gameDir, j);

            try
            {
                foreach (string d in j.Dirs)
                    Directory.CreateDirectory(Path.Combine(gameDir, d));
                foreach (Entry e in j.Files)
                {
                    string dest = Path.Combine(gameDir, e.Rel);
                    if (e.Replaces)
                    {
                        string saved = Path.Combine(OriginalsDir(gameDir), e.Rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));
                        // The EA file keeps its relative path under _original; Move fails if a
                        // file is already saved there.
                        Move(dest, saved);
                    }
                    // The mod file is moved, not copied, so ZENDETIAModData no longer holds it
                    // until OutLocked moves it back.
                    Move(Path.Combine(mods, e.Rel), dest);
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(T.S("Mods in de spelmap zetten mislukt, alles gaat terug: ",
                                "Putting the mods into the game folder failed, everything goes back: ") + ex.Message);
                // Entries not yet reached are left alone by the rollback: their placed file is not
                // ours and their mod file still sits in ZENDETIAModData.
                OutLocked(gameDir, log);
                throw;
            }
            log?.Invoke(T.S(
                $"Mods in de spelmap gezet ({j.Files.Count(e => e.Replaces)} bestanden van EA opzij, " +
                $"{j.Files.Count(e => !e.Replaces)} erbij).",
                $"Mods put into the game folder ({j.Files.Count(e => e.Replaces)} EA files aside, " +
                $"{j.Files.Count(e => !e.Replaces)} added)."));
        }

        /// <summary>
        /// Returns at once when no journal exists. Within this process, TryLock may take over a
        /// pending session's lock instead of waiting; on timeout it logs Busy and reports false.
        /// </summary>
        public static bool Out(string gameDir, Action<string> log)
        {
            if (!IsIn(gameDir)) return true;
            using (Lock held = TryLock(gameDir, LockWait, log))
            {
                if (held == null) { log?.Invoke(Busy(gameDir)); return false; }
                return OutLocked(gameDir, log);
            }
        }

        /// <summary>
        /// For a caller that already holds the lock, such as a session that ends before its game
        /// starts.
        /// </summary>
        public static bool Out(Lock held, Action<string> log)
        {
            return OutLocked(held.GameDir, log);
        }

        /// <summary>
        /// Returns true only when every entry is back, the journal is deleted and IsIn turns false.
        /// It returns false while the game runs or when any entry failed, and the journal then
        /// stays for a retry.
        /// </summary>
        private static bool OutLocked(string gameDir, Action<string> log)
        {
            if (!IsIn(gameDir)) return true;
            if (GameRunning())
            {
                log?.Invoke(T.S("Het spel draait nog: de mods gaan uit de spelmap zodra het is afgesloten.",
                                "The game is still running: the mods leave the game folder once it has closed."));
                return false;
            }
            Journal j = ReadJournal(gameDir);
            string mods = Dir(gameDir);
            bool leftHand = false, lost = false;
            int renewed = 0;
            List<string> _lostEa = new List<string>();
            List<string> stale = new List<string>();
            foreach (Entry e in j.Files)
            {
                try
                {
                    string placed = Path.Combine(gameDir, e.Rel);
                    string back = Path.Combine(mods, e.Rel);
                    string saved = Path.Combine(OriginalsDir(gameDir), e.Rel);
                    // FileId combines volume, file index and size, so a file keeps its id across a
                    // move on the same volume. A file rewritten by an updater gets a new id.
                    string id = File.Exists(placed) ? FileId(placed) : null;

                    // Only the exact file moved in goes back. If placed is gone or changed and no
                    // mod copy is at back, leftHand is set, because the build is then incomplete.
                    if (id != null && id == e.Ours)   // nog wat er erin kwam
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(back));
                        // Move cannot overwrite, so a file at back is deleted first, unless its id
                        // equals the recorded original.
                        if (File.Exists(back) && FileId(back) != e.Original) File.Delete(back);
                        Move(placed, back);
                        // Clearing id sends a replacing entry into the restore branch below.
                        id = null;
                    }
                    else if (!File.Exists(back)) leftHand = true;

                    if (!e.Replaces) continue;
                    // Placed is empty now, either just vacated or already gone, so the saved EA
                    // file is moved back. If none is saved, the EA file is counted as lost.
                    if (id == null)               // EA's file komt terug
                    {
                        if (File.Exists(saved)) Move(saved, placed);
                        else { lost = true; _lostEa.Add(e.Rel); log?.Invoke(T.S(
                               e.Rel + " van EA ontbreekt: niet in de spelmap en niet in ZENDETIAModData\\_original.",
                               "EA's " + e.Rel + " is missing: not in the game folder and not in ZENDETIAModData\\_original.")); }
                    }
                    else if (id != e.Original)    // Steam of de EA-app heeft het bestand vernieuwd
                    {
                        // Placed holds a file that is neither ours nor the original. It stays
                        // where it is, the saved original becomes stale, and leftHand forces a
                        // rebuild.
                        renewed++; leftHand = true;
                        if (File.Exists(saved)) stale.Add(saved);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on one entry is logged, and the loop goes on with the rest.
                    lost = true;
                    log?.Invoke(T.S("Kon " + e.Rel + " niet terugzetten: " + ex.Message,
                                    "Could not put " + e.Rel + " back: " + ex.Message));
                }
            }
            if (lost)
            {
                // When EA files are missing, only the Steam hint is shown; for other failures, the
                // retry note comes before it.
                log?.Invoke(_lostEa.Count > 0 ? SteamHint : T.S(
                    "Niet alles kon terug; de launcher probeert het bij de volgende start opnieuw. Blijft dit zo: ",
                    "Not everything could go back; the launcher tries again at the next start. If it stays like this: ")
                    + SteamHint);
                // Returning before active.json is deleted keeps IsIn true, so the next Out or In
                // retries the whole journal.
                return false;
            }

            // Reversing the length-sorted list visits child folders before their parents. Only
            // empty folders are removed, and errors leave the folder in place.
            foreach (string d in j.Dirs.AsEnumerable().Reverse())   // diepste map eerst, alleen lege
            {
                string p = Path.Combine(gameDir, d);
                try { if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p); }
                catch (Exception) { }
            }
            // These are originals of files an updater renewed; the game folder now holds the newer
            // ones.
            foreach (string b in stale)
                try { File.Delete(b); } catch (Exception) { }
            string originals = OriginalsDir(gameDir);
            try
            {
                if (Directory.Exists(originals))
                {
                    // Files from other sessions keep _original alive; when it holds no files, the
                    // recursive delete also removes its empty subfolders.
                    int left = Directory.EnumerateFiles(originals, "*", SearchOption.AllDirectories).Count();
                    if (left == 0) Directory.Delete(originals, true);
                    else log?.Invoke(T.S(
                        $"In {FolderName}\\{OriginalsName} staan nog {left} bestanden die niet bij deze sessie horen; " +
                        "die blijven bewaard.",
                        $"{FolderName}\\{OriginalsName} still holds {left} files that are not of this session; " +
                        "they are kept."));
                }
            }
            catch (Exception) { }
            if (leftHand)
            {
                // Without Mods.json, IsBuilt is false and In refuses until the mods are built
                // again.
                try { File.Delete(Path.Combine(mods, ModsJsonName)); } catch (Exception) { }
                if (renewed > 0) log?.Invoke(T.S(
                    $"{renewed} spelbestanden zijn intussen door Steam of de EA-app vernieuwd; de mods worden opnieuw gebouwd.",
                    $"{renewed} game files were renewed by Steam or the EA app in the meantime; the mods will be built again."));
            }
            // Deleting the journal last ends the session; every earlier step may fail without
            // losing the record.
            File.Delete(ActivePath(gameDir));
            log?.Invoke(T.S("Mods uit de spelmap gehaald: de spelmap is weer die van EA.",
                            "Mods taken out of the game folder: the game folder is EA's again."));
            return true;
        }

        /// <summary>De bestanden die bij de mods horen, uit de Data-map en de Patch-map.</summary>
        private static IEnumerable<string> OurFiles(string gameDir)
        {
            string mods = Dir(gameDir);
            // Only these two subtrees are placed, so Mods.json, active.json and _original never
            // leave ZENDETIAModData.
            foreach (string top in new[] { "Data", "Patch" })
            {
                string root = Path.Combine(mods, top);
                if (!Directory.Exists(root)) continue;
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    yield return file;
            }
        }

        /// <summary>
        /// Runs after a session starts the game. It waits for the game to start and close, then
        /// takes the mods out under the session's lock and releases it. The wait is cut short when
        /// another In of this process takes the session over, which cancels its token.
        /// </summary>
        public static async Task OutAfterGame(Lock session, Action<string> log, TimeSpan? startWait = null)
        {
            CancellationToken token = session.Session?.Token ?? CancellationToken.None;
            // A cancelled or failed wait still falls through to the Held check below.
            try { await WaitForGame(startWait, token); } catch (OperationCanceledException) { }
            catch (Exception e) { log?.Invoke("OutAfterGame: " + e.Message); }
            lock (session.Sync)
            {
                // Held is false after HandOver or Dispose; the new owner of the lock file does the
                // take-out.
                if (!session.Held)
                {
                    log?.Invoke(T.S("Nieuwe sessie gestart: die haalt de mods van de vorige uit de spelmap.",
                                    "New session started: it takes the mods of the last one out of the game folder."));
                    return;
                }
                // Holding Sync keeps HandOver from taking the lock between the Held check and the
                // take-out.
                try { OutLocked(session.GameDir, log); }
                catch (Exception e) { log?.Invoke(T.S("Mods uit de spelmap halen mislukt: ",
                                                      "Taking the mods out of the game folder failed: ") + e.Message); }
                // Closing the stream releases the lock, and DeleteOnClose removes the lock file.
                session.Dispose();
            }
        }

        /// <summary>
        /// Waits up to startWait, 5 minutes by default, for the game to appear, then until it is
        /// gone. It then demands 20 one-second checks in a row without the game. If the game closes
        /// and is back after 8 seconds, busy turns true at i = 7 and the wait starts over. If the
        /// game never starts, this still takes at least 20 seconds.
        /// </summary>
        private static async Task WaitForGame(TimeSpan? startWait, CancellationToken token)
        {
            DateTime started = DateTime.UtcNow;
            while (!GameRunning() && DateTime.UtcNow - started < (startWait ?? TimeSpan.FromMinutes(5)))
                await Task.Delay(1000, token);
            bool busy;
            do
            {
                while (GameRunning()) await Task.Delay(2000, token);
                busy = false;
                for (int i = 0; i < 20 && !busy; i++)
                {
                    await Task.Delay(1000, token);
                    busy = GameRunning();
                }
            } while (busy);
        }

        public static string BusyMessage => T.S(
            "Een andere ZENDETIA Launcher is bezig met de spelmap (mods erin of eruit, of een spel dat hij gestart heeft). " +
            "Sluit die launcher of wacht tot zijn spel is afgesloten, en probeer het dan opnieuw.",
            "Another ZENDETIA Launcher is busy with the game folder (mods in or out, or a game it started). " +
            "Close that launcher or wait until its game has closed, then try again.");

        private static string OwnGameMessage => T.S(
            "FC 27 draait nog met de mods van deze launcher; ze gaan uit de spelmap zodra het spel is afgesloten.",
            "FC 27 is still running with this launcher's mods; they leave the game folder once the game has closed.");

        private static string OwnBusyMessage => T.S(
            "De launcher is nog bezig met de spelmap; probeer het over een paar seconden opnieuw.",
            "The launcher is still busy with the game folder; try again in a few seconds.");

        /// <summary>
        /// If a lock of this process covers the same folder, the text names this launcher,
        /// depending on whether the game runs; otherwise another launcher is busy.
        /// </summary>
        public static string Busy(string gameDir)
        {
            bool ours;
            lock (Mine) ours = Mine.Any(l => SameDir(l.GameDir, gameDir));
            if (ours)
                return GameRunning() ? OwnGameMessage : OwnBusyMessage;
            return BusyMessage;
        }

        /// <summary>
        /// Compares against the texts in the current language; Contains also catches the failure
        /// message that ends with SteamHint.
        /// </summary>
        public static bool IsWarning(string msg)
            => msg != null && (msg == BusyMessage || msg == OwnGameMessage || msg == OwnBusyMessage ||
                               msg.Contains(SteamHint));

        public static string SteamHint => T.S(
            "De spelmap van FC 27 klopt niet meer: er ontbreken bestanden van EA of er staan andere. " +
            "Verifieer de bestanden in Steam (Bibliotheek, rechtsklik FC 27 > Eigenschappen > Geïnstalleerde bestanden > " +
            "Integriteit van spelbestanden verifiëren; EA app: Beheren > Herstellen) en start daarna de launcher opnieuw.",
            "The FC 27 game folder is no longer right: EA files are missing or others are in their place. " +
            "Verify the files in Steam (Library, right-click FC 27 > Properties > Installed Files > " +
            "Verify integrity of game files; EA app: Manage > Repair), then start the launcher again.");

        /// <summary>
        /// Full paths without trailing separators are compared case-insensitively; if a path cannot
        /// be resolved, the raw strings are compared.
        /// </summary>
        private static bool SameDir(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                       Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Lets a new In of this process reuse a pending session's lock file, leaving no gap for
        /// another launcher. It refuses while the game runs, because that session still has to take
        /// its mods out. The stream is taken under the candidate's Sync, and then its wait is
        /// cancelled so OutAfterGame sees Held false.
        /// </summary>
        private static Lock TakeOverSession(string gameDir)
        {
            Lock candidate;
            List<Lock> locks = Mine;
            lock (locks) candidate = Mine.FirstOrDefault(l => l.Session != null && SameDir(l.GameDir, gameDir));
            if (candidate == null || GameRunning()) return null;
            FileStream fs;
            lock (candidate.Sync)
            {
                if (!candidate.Held) return null;
                fs = candidate.HandOver();
            }
            try { candidate.Session.Cancel(); } catch (ObjectDisposedException) { }
            return new Lock(gameDir, fs);
        }

        /// <summary>
        /// Polls every 200 ms until wait runs out and then returns null. FileShare.None makes any
        /// second open fail, and DeleteOnClose removes the file when its holder closes it.
        /// </summary>
        public static Lock TryLock(string gameDir, TimeSpan wait, Action<string> log = null)
        {
            Lock over = TakeOverSession(gameDir);
            if (over != null) return over;
            Stopwatch sw = Stopwatch.StartNew();
            bool announced = false;
            while (true)
            {
                try
                {
                    FileStream fs = new FileStream(LockPath(gameDir), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                                   FileShare.None, 4096, FileOptions.DeleteOnClose);
                    try
                    {
                        Process me = Process.GetCurrentProcess();
                        // The process id, executable path and time are only information; the open
                        // handle itself is the lock, so write errors are ignored.
                        byte[] text = Encoding.UTF8.GetBytes($"{me.Id} {me.MainModule?.FileName} {DateTime.Now:s}\r\n");
                        fs.Write(text, 0, text.Length); fs.Flush();
                    }
                    catch (Exception) { }
                    return new Lock(gameDir, fs);
                }
                catch (IOException ex) when (IsSharingViolation(ex)) { }
                catch (UnauthorizedAccessException) when (File.Exists(LockPath(gameDir))) { }
                if (sw.Elapsed >= wait) return null;
                // Announced once, after one second, and only when no lock of this process is on
                // the folder, because Busy covers that case.
                if (!announced && sw.Elapsed > TimeSpan.FromSeconds(1))
                {
                    announced = true;
                    bool weHaveSession;
                    lock (Mine) weHaveSession = Mine.Any(l => SameDir(l.GameDir, gameDir));
                    if (!weHaveSession)
                        log?.Invoke(T.S("Wacht op een andere ZENDETIA Launcher die nog met de spelmap bezig is...",
                                        "Waiting for another ZENDETIA Launcher that is still busy with the game folder..."));
                }
                Thread.Sleep(200);
            }
        }

        public static Lock TakeLock(string gameDir, Action<string> log = null)
            => TryLock(gameDir, LockWait, log) ?? throw new InvalidOperationException(Busy(gameDir));

        private static bool IsSharingViolation(IOException ex)
        {
            // The low 16 bits of HResult hold the Win32 code: 32 is a sharing violation and 33 a
            // lock violation.
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        public static bool IsGameFile(string gameDir, string path)
        {
            if (string.IsNullOrEmpty(gameDir) || string.IsNullOrEmpty(path)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                foreach (string top in new[] { "Data", "Patch" })
                {
                    // The trailing separator keeps a path under "DataX" from matching "Data". Any
                    // path error makes the result false.
                    string root = Path.GetFullPath(Path.Combine(gameDir, top)) + Path.DirectorySeparatorChar;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Flags 0 means the move fails when the target exists or lies on another volume; the Win32
        /// error code goes into the exception.
        /// </summary>
        private static void Move(string from, string to)
        {
            if (!MoveFileExW(from, to, 0))
                throw new IOException($"{from} -> {to}: Win32 {Marshal.GetLastWin32Error()}");
        }

        private static string FileId(string path)
        {
            // Sharing ReadWrite and Delete lets the id be read while others have the file open.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete))
            {
                if (!GetFileInformationByHandle(fs.SafeFileHandle, out ByHandleFileInformation info))
                    throw new IOException($"{path}: Win32 {Marshal.GetLastWin32Error()}");
                // Volume 1a2b3c4d, index high 0, index low 1234 and size 5000 give
                // "1a2b3c4d-0000000000001234-5000".
                return $"{info.VolumeSerial:x8}-{info.IndexHigh:x8}{info.IndexLow:x8}-"
                     + $"{((ulong)info.SizeHigh << 32) | info.SizeLow}";
            }
        }

        private static void WriteJournal(string gameDir, Journal j)
        {
            JObject o = new JObject();
            o["started"] = j.Started;
            o["dirs"] = j.Dirs.Cast<object>().ToList();
            o["files"] = j.Files.Select(e => (object)new JObject
            {
                ["rel"] = e.Rel, ["replaces"] = e.Replaces, ["ours"] = e.Ours, ["original"] = e.Original
            }).ToList();
            Directory.CreateDirectory(Dir(gameDir));
            string path = ActivePath(gameDir);
            string tmp = path + ".tmp";
            // The journal is written fully to the .tmp file first, so active.json is only replaced
            // by a complete file.
            File.WriteAllText(tmp, Json.Write(o), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static Journal ReadJournal(string gameDir)
        {
            // A missing "dirs" or "files" list becomes empty, and "replaces" counts as false
            // unless it is a true bool.
            JObject o = (JObject)Json.Parse(File.ReadAllText(ActivePath(gameDir), Encoding.UTF8));
            Journal j = new Journal { Started = o["started"] as string };
            j.Dirs = ((o["dirs"] as List<object>) ?? new List<object>()).Cast<string>().ToList();
            foreach (JObject e in (o["files"] as List<object>) ?? new List<object>())
                j.Files.Add(new Entry
                {
                    Rel = (string)e["rel"], Replaces = e["replaces"] is bool b && b,
                    Ours = e["ours"] as string, Original = e["original"] as string
                });
            return j;
        }

        public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Every game check in this class goes through this settable delegate.
        /// </summary>
        public static Func<bool> GameRunning = () => Env.RunningGame();

        /// <summary>
        /// Every live Lock of this process; the list object itself guards access.
        /// </summary>
        private static readonly List<Lock> Mine = new List<Lock>();

        /// <summary>
        /// Rel is relative to both the game folder and ZENDETIAModData. Ours is the mod file's
        /// FileId, and Original is the EA file's FileId, or null when nothing was replaced.
        /// </summary>
        public class Entry
        {
            public string Rel;
            public bool Replaces;
            public string Ours;
            public string Original;
        }

        /// <summary>
        /// Dirs holds created folders relative to the game folder, sorted by length when written.
        /// </summary>
        public class Journal
        {
            public string Started;
            public List<Entry> Files = new List<Entry>();
            public List<string> Dirs = new List<string>();
        }

        /// <summary>
        /// Owns the lock-file stream. HandOver moves the stream to another Lock and Dispose closes
        /// it; both leave Held false and remove the Lock from Mine.
        /// </summary>
        public sealed class Lock : IDisposable
        {
            private FileStream fs;
            internal CancellationTokenSource Session;
            public string GameDir { get; }
            internal readonly object Sync = new object();

            internal Lock(string gameDir, FileStream fs)
            {
                GameDir = gameDir;
                this.fs = fs;
                lock (Mine) Mine.Add(this);
            }

            internal bool Held
            {
                get { lock (Sync) return fs != null; }
            }

            /// <summary>
            /// Returns the open stream without closing it, so the lock file stays held by whoever
            /// takes it.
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
            /// Safe to call more than once, because the stream is cleared after its first close.
            /// </summary>
            public void Dispose()
            {
                lock (Sync)
                {
                    fs?.Dispose();
                    fs = null;
                }
                lock (Mine) Mine.Remove(this);
            }
        }

        /// <summary>
        /// Field order follows BY_HANDLE_FILE_INFORMATION, which GetFileInformationByHandle fills
        /// in; FileId reads only the serial, index and size.
        /// </summary>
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
    }
}
