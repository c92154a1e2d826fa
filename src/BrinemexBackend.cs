/*
 * Describes release files and releases, and keeps two per-user option lists (kinds switched off
 * and kinds already seen) in options.json under Backend.AppData. It also runs the command-line
 * verbs. Remote.TryForward sends a verb with its items over a named pipe to a launcher that is
 * already serving through Remote.Serve. When no launcher answers, RunHere runs the same Execute in
 * this process. Execute applies the verb, records messages, and returns the State JSON with "ok"
 * and "messages" put first. Output writes that JSON to an optional file and to the console, and
 * turns "ok" into the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    // Een bestand van een uitgave, met de keuze of het meekomt.
    public sealed class ReleaseFile
    {
        public string Name;
        public string Sha256;
        public long Size;
        public bool Optional;
        public string From;
        public string ExtraLabel;
        public bool NotYet;

        /// <summary>
        /// When set, this delegate alone decides Wanted, and NotYet, Optional and the off list are
        /// ignored.
        /// </summary>
        public System.Func<bool> WantedBy;

        public string OutFor;
        public string Opens;
        public string Coming;
        // De soort, uit de bestandsnaam: BRINEMEX-<soort>-<versie>.fifamod (en BRINEMEX27-).
        public string Kind
        {
            get
            {
                var m = System.Text.RegularExpressions.Regex.Match(Name ?? "", @"^BRINEMEX(?:27)?-(.+?)-\d+(?:\.\d+)*(?:-rc\d+)?\.fifamod$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Example: "BRINEMEX27-data-1.2.fifamod" gives "data", and
                // "BRINEMEX-kits-2.0-rc1.fifamod" gives "kits". A name that does not match falls
                // back to KindKey, then the name itself. The result is always lowercase.
                return (m.Success ? m.Groups[1].Value : LeagueMods.KindKey(Name, true) ?? Name ?? "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// A non-optional file is wanted unless NotYet. Example: an optional
        /// "BRINEMEX-kits-2.0.fifamod" with "kits" in the off list gives false.
        /// </summary>
        public bool Wanted => WantedBy != null ? WantedBy() : !NotYet && (!Optional || !Options.IsOff(Kind));
        public bool NewCareer;
        public string Url;
    }

    public static class Options
    {
        /// <summary>
        /// Lazily filled cache of switched-off kinds. It is null until Off is first read.
        /// </summary>
        static HashSet<string> off;
        /// <summary>
        /// Stays null while options.json has no "seen" list, which makes Seen return its fallback.
        /// </summary>
        static HashSet<string> seen;
        static string File_ => Path.Combine(Backend.AppData, "options.json");
        /// <summary>
        /// Reads the file once per process. A missing, unreadable or malformed file leaves an empty
        /// set, so nothing counts as off.
        /// </summary>
        static HashSet<string> Off
        {
            get
            {
                if (off != null) return off;
                off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var doc = Json.Parse(System.IO.File.ReadAllText(File_)) as JObject;
                    var list = doc?["off"] as List<object>;
                    // Non-string entries in the list are skipped.
                    if (list != null) foreach (var o in list) if (o is string s) off.Add(s);
                }
                catch (Exception) { }
                return off;
            }
        }

        public static bool IsOff(string kind) => Off.Contains(kind);

        /// <summary>
        /// Changes the cached set and then rewrites the whole file at once.
        /// </summary>
        public static void Set(string kind, bool on)
        {
            if (on) Off.Remove(kind); else Off.Add(kind);
            Save();
        }

        // De soorten die de gebruiker al gezien heeft. Zonder opgeslagen lijst geldt
        // de fallback.
        public static bool Seen(string kind, bool fallback)
        {
            // If the file has no "seen" list, seen stays null, so the file is read again on the
            // next call.
            if (seen == null)
            {
                try
                {
                    var doc = Json.Parse(File.ReadAllText(File_)) as JObject;
                    var list = doc?["seen"] as List<object>;
                    if (list != null)
                    {
                        seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var o in list) if (o is string s) seen.Add(s);
                    }
                }
                catch (Exception) { }
            }
            return seen != null ? seen.Contains(kind) : fallback;
        }

        public static void MarkSeen(IEnumerable<string> kinds)
        {
            Seen("", false); // laden als het nog niet gebeurd is
            // After this, every kind not in the set counts as unseen, and the fallback no longer
            // applies.
            if (seen == null) seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in kinds) seen.Add(k);
            Save();
        }

        /// <summary>
        /// Writes "off" always and "seen" only once it has been loaded or marked. A failed write is
        /// swallowed, so the change then lives only in memory.
        /// </summary>
        static void Save()
        {
            try
            {
                var doc = new JObject();
                doc["off"] = new List<object>(Off);
                if (seen != null) doc["seen"] = new List<object>(seen);
                // The AppData folder may not exist before the first save.
                Directory.CreateDirectory(Backend.AppData);
                File.WriteAllText(File_, Json.Write(doc));
            }
            catch (Exception) { }
        }
    }

    public sealed class Release
    {
        public string PostId;
        public string Version;
        public string Title;
        public string Url;
        public string Published;   // ISO
        public string Notes;
        public string Opens;
        public string OutFor;
        public bool NewCareer;
        public int Build;
        public bool Extra;
        public string Badge;
        public bool CanView;

        /// <summary>
        /// Returns day and short month in the UI culture, or null when Opens does not parse.
        /// </summary>
        public string OpensDate
        {
            get
            {
                DateTimeOffset o;
                if (DateTimeOffset.TryParse(Opens, out o))
                    return o.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentUICulture);
                return null;
            }
        }

        public string Date
        {
            get
            {
                var c = System.Globalization.CultureInfo.CurrentUICulture;
                DateTimeOffset d;
                // An empty or unparseable Published value means the release has no publication
                // date.
                if (!DateTimeOffset.TryParse(Published, out d)) return T.S("Concept of gepland", "Draft or scheduled");
                // Nog niet gepubliceerd: de geplande tijd tonen.
                if (d > DateTimeOffset.Now) return T.S("Gepland: ", "Scheduled: ") + d.LocalDateTime.ToString("d MMM yyyy HH:mm", c);
                return d.LocalDateTime.ToString("d MMM yyyy", c);
            }
        }

        public List<ReleaseFile> Files = new List<ReleaseFile>();
        // Wat deze kaart levert
        public List<ReleaseFile> Wanted
        {
            // Each file's Wanted is evaluated at call time, so option changes show up on the next
            // read.
            get { return Files.FindAll(delegate (ReleaseFile f) { return f.Wanted; }); }
        }
    }

    public static class Remote
    {
        // Een programma zonder venster naar de console van de aanroeper laten schrijven.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        // Per Windows-gebruiker een eigen naam
        static readonly string PipeName = @"BRINEMEXLauncher-" + Environment.UserName
            + (Environment.GetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA") is string d
               ? "-test-" + (uint)d.ToLowerInvariant().GetHashCode() : "");

        /// <summary>
        /// When this environment variable equals "1", TryForward returns false without touching the
        /// pipe, and the caller can run the verb in-process.
        /// </summary>
        public const string NoForward = "BRINEMEX_NO_FORWARD";
        /// <summary>
        /// IsCommand checks only the first argument against these.
        /// </summary>
        static readonly string[] Verbs = { "--local", "--remove", "--enable", "--disable", "--option", "--list" };

        public static bool IsCommand(string[] args)
        {
            return args.Length > 0 && Verbs.Contains(args[0], StringComparer.OrdinalIgnoreCase);
        }

        // De paden uit --local worden volledig gemaakt. Een map geeft alle .fifamod's
        // erin, gesorteerd.
        static (string verb, List<string> items, string outFile) Parse(string[] args)
        {
            // Strips leading dashes and lowercases, so "--Local" becomes "local".
            var verb = args[0].TrimStart('-').ToLowerInvariant();
            var items = new List<string>();
            string outFile = null;
            for (int i = 1; i < args.Length; i++)
            {
                // "--out" takes the next argument as the output file. As the last argument it has
                // no value and is handled like any other item.
                if (args[i].Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    outFile = Path.GetFullPath(args[++i]);
                else if (verb == "local" && Directory.Exists(args[i]))
                    items.AddRange(Directory.GetFiles(Path.GetFullPath(args[i]), "*.fifamod").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                else if (verb == "local") items.Add(Path.GetFullPath(args[i]));
                else items.Add(args[i]);
            }

            return (verb, items, outFile);
        }

        // Stuurt de opdracht naar een al draaiende launcher.
        // Handgeschreven pijp-protocol: geen .net-bibliotheek vereist.
        public static bool TryForward(string[] args, out int exitCode)
        {
            exitCode = 0;
            // Returning false tells the caller no launcher handled the command.
            if (Environment.GetEnvironmentVariable(NoForward) == "1") return false;
            var (verb, items, outFile) = Parse(args);

            string answer;
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.InOut))
                {
                    // Waits at most 300 ms. A timeout or pipe error returns false instead of
                    // failing the command.
                    pipe.Connect(300);
                    var req = new JObject();
                    req["verb"] = verb;
                    req["items"] = new List<object>(items.Cast<object>());
                    // Only verb and items are sent. The output file is written by this process in
                    // Output.
                    WriteFrame(pipe, Json.Write(req));
                    answer = ReadFrame(pipe);
                }
            }
            catch (TimeoutException) { return false; }
            catch (System.IO.IOException) { return false; }
            // Output's exit code is handed back, and true means a launcher did answer.
            exitCode = Output(answer, outFile);
            return true;
        }

        public static int RunHere(string[] args)
        {
            var (verb, items, outFile) = Parse(args);
            // Runs the verb against a fresh Launcher environment, with no report callback, using
            // the mode string shown in State.
            return Output(Json.Write(Execute(new Launcher().Env(), verb, items, null, "geen venster")), outFile);
        }

        internal static int Output(string answer, string outFile)
        {
            // Written as UTF-8 without a byte order mark. An error writing this file is not caught
            // here.
            if (outFile != null) File.WriteAllText(outFile, answer, new UTF8Encoding(false));
            // -1 attaches to the console of the parent process. A failure is ignored (off Windows
            // the call itself throws), and so is a failing write.
            try
            {
                AttachConsole(-1);
                var o = Console.OpenStandardOutput();
                var bytes = new UTF8Encoding(false).GetBytes(answer + "\r\n");
                o.Write(bytes, 0, bytes.Length);
                o.Flush();
            }
            catch (Exception) { }

            // Exit code 0 only when the answer parses to an object whose "ok" is the boolean true.
            // Anything else, including unparseable text, gives 1.
            bool ok = false;
            try { var d = Json.Parse(answer) as JObject; ok = (d?["ok"] is bool b && b); } catch (Exception) { }
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Serves one client at a time on a background thread, with a new server pipe for each
        /// connection. The handler's task is awaited by blocking on Result.
        /// </summary>
        public static void Serve(Func<string, List<string>, System.Threading.Tasks.Task<JObject>> handle)
        {
            new System.Threading.Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        using (var pipe = new System.IO.Pipes.NamedPipeServerStream(PipeName,
                            System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                            System.IO.Pipes.PipeOptions.None))
                        {
                            pipe.WaitForConnection();
                            // A malformed frame throws IOException, which drops this connection
                            // and pauses 500 ms before listening again.
                            var req = Json.Parse(ReadFrame(pipe)) as JObject;
                            var verb = req?["verb"] as string ?? "";
                            var items = (req?["items"] as List<object> ?? new List<object>()).OfType<string>().ToList();
                            JObject result;
                            try { result = handle(verb, items).Result; }
                            catch (Exception ex) { result = Failure((ex as AggregateException)?.InnerException?.Message ?? ex.Message); }
                            WriteFrame(pipe, Json.Write(result));
                            // Waits until the client has read the reply before the pipe is
                            // disposed.
                            pipe.WaitForPipeDrain();
                        }
                    }
                    catch (System.IO.IOException) { System.Threading.Thread.Sleep(500); }
                    catch (Exception) { System.Threading.Thread.Sleep(500); }
                }
            })
            { IsBackground = true, Name = "BRINEMEX remote" }.Start();
        }

        /// <summary>
        /// Frame layout: a 4-byte length from BitConverter, in host byte order, then the UTF-8
        /// bytes. Example: "{}" is sent as length 2 followed by 2 bytes. ReadFrame reads the same
        /// layout.
        /// </summary>
        static void WriteFrame(System.IO.Stream s, string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            s.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        static string ReadFrame(System.IO.Stream s)
        {
            var lenb = ReadExact(s, 4);
            var len = BitConverter.ToInt32(lenb, 0);
            // Rejects negative lengths and anything above 16 << 20 = 16,777,216 bytes before
            // allocating the buffer.
            if (len < 0 || len > 16 << 20) throw new System.IO.IOException("bad frame");
            return System.Text.Encoding.UTF8.GetString(ReadExact(s, len));
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. A return of 0 means the other side
        /// closed, which is an error here.
        /// </summary>
        static byte[] ReadExact(System.IO.Stream s, int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw new System.IO.IOException("pipe closed");
                got += n;
            }
            return buf;
        }

        /// <summary>
        /// Same "ok" and "messages" shape as Execute's result, but without the state fields.
        /// </summary>
        public static JObject Failure(string message)
        {
            var r = new JObject();
            r["ok"] = false;
            r["messages"] = new List<object> { Message(Level.Error, message) };
            return r;
        }

        static JObject Message(Level level, string text)
        {
            var m = new JObject();
            // The enum name in lowercase, for example Level.Error gives "error".
            m["level"] = level.ToString().ToLowerInvariant();
            m["text"] = text;
            return m;
        }

        // ------------------------------------------------------------------ de verbs

        static string FindMod(Env env, string name)
        {
            // Matches on file name only, ignoring case. "foo" and "dir\foo.fifamod" both look for
            // "foo.fifamod". The configured spelling is returned, or null.
            var mods = Setup.GetConfiguredMods(env);
            var want = name.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) ? name : name + ".fifamod";
            return mods.Select(m => m.Item1).FirstOrDefault(n => string.Equals(n, Path.GetFileName(want), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every message goes through say. Any Error message sets ok to false, and each message is
        /// also passed on to report when one is given.
        /// </summary>
        public static JObject Execute(Env env, string verb, List<string> items, Action<Level, string> report, string mode)
        {
            bool ok = true;
            var messages = new List<object>();
            Action<Level, string> say = delegate (Level level, string text)
            {
                if (level == Level.Error) ok = false;
                messages.Add(Message(level, text));
                if (report != null) report(level, text);
            };

            // Every verb except list needs the mod manager folder, and without it the only result
            // is an error plus the state.
            if ((env == null || env.FmmDir == null) && verb != "list")
            {
                say(Level.Error, T.S("FIFA Mod Manager niet gevonden: de lijst met mods is er nog niet.", "FIFA Mod Manager not found: there is no mod list yet."));
            }
            else switch (verb)
            {
                case "local":
                    if (items.Count == 0)
                    {
                        say(Level.Error, T.S("Geen .fifamod-bestanden opgegeven.", "No .fifamod files given."));
                        break;
                    }
                    // Each missing path is reported as an error, but the existing paths in the
                    // same command are still added.
                    foreach (var p in items.Where(p => !File.Exists(p))) say(Level.Error, T.S("Niet gevonden: " + p, "Not found: " + p));
                    var mods = items.Where(File.Exists).ToList();
                    // Wat eerst aan stond, om daarna te melden wat vervangen of uitgezet is
                    if (mods.Count > 0)
                    {
                        // Names that were enabled before adding. Item1 is the name and Item3 the
                        // enabled flag.
                        var oud = new HashSet<string>(Setup.GetConfiguredMods(env).Where(m => m.Item3).Select(m => m.Item1), StringComparer.OrdinalIgnoreCase);
                        new Setup(env, say).AddCustomMods(mods);
                        var nieuw = Setup.GetConfiguredMods(env);
                        // Reports each name enabled before and not enabled after the add.
                        foreach (var n in oud.Where(n => !nieuw.Any(m => m.Item3 && string.Equals(m.Item1, n, StringComparison.OrdinalIgnoreCase))))
                            say(Level.Info, T.S("Vervangen of uit: " + n, "Replaced or switched off: " + n));
                    }
                    break;
                case "remove":
                case "enable":
                case "disable":
                    // Each item is handled on its own, so one unknown name does not stop the rest.
                    if (items.Count == 0) { say(Level.Error, T.S("Geen mod opgegeven.", "No mod given.")); break; }
                    foreach (var item in items)
                    {
                        var name = FindMod(env, item);
                        if (name == null) { say(Level.Error, T.S("Niet in de lijst: " + item, "Not in the list: " + item)); continue; }
                        if (verb == "remove")
                        {
                            Setup.RemoveSingleMod(env, name);
                            say(Level.Ok, T.S("Verwijderd: " + name, "Removed: " + name));
                        }
                        else
                        {
                            // SetModEnabled returns a success flag and an optional message. On
                            // success that message is shown as Info, on failure as the error.
                            var (okZ, fout) = Setup.SetModEnabled(env, name, verb == "enable");
                            if (!okZ) say(Level.Error, fout ?? T.S("Niet gelukt: " + name, "Failed: " + name));
                            else
                            {
                                say(Level.Ok, verb == "enable" ? T.S("Aan: " + name, "On: " + name) : T.S("Uit: " + name, "Off: " + name));
                                if (fout != null) say(Level.Info, fout);
                            }
                        }
                    }
                    break;
                case "option":
                    // Exactly three items are required: league, option name and on or off.
                    // Example: items "tweede", "promotie", "on" look up the prefix of "tweede" and
                    // the option named "promotie".
                    var prefix = items.Count == 3 ? LeagueMods.PrefixOf(items[0]) : null;
                    var opt = LeagueMods.Options.FirstOrDefault(o => o.Prefix == prefix
                        && string.Equals(o.Name, items.Count == 3 ? items[1] : null, StringComparison.OrdinalIgnoreCase));
                    var state = items.Count == 3 ? items[2].ToLowerInvariant() : null;
                    // A wrong count, unknown option or state other than on or off gives the usage
                    // text, which lists every known option as "prefix name".
                    if (opt == null || (state != "on" && state != "off"))
                        say(Level.Error, T.S("Gebruik: --option <competitie> <optie> on|off, bijvoorbeeld --option tweede promotie on. Opties: ",
                                             "Use: --option <league> <option> on|off, for example --option tweede promotie on. Options: ")
                            + string.Join(", ", LeagueMods.Options.Select(o => o.Prefix + " " + o.Name)));
                    else
                    {
                        BrinemexOptions.SetLeagueOption(opt.Prefix, opt.Name, state == "on");
                        say(Level.Ok, T.S(opt.TitleNl + ": " + (state == "on" ? "aan" : "uit"), opt.TitleEn + ": " + state));
                    }
                    break;
                case "list":
                    break;
                default:
                    // Unknown verbs reach this error.
                    say(Level.Error, "Onbekende opdracht: " + verb);
                    break;
            }

            // The game check runs after the change. The warning is added only for a successful,
            // changing verb.
            bool gameRunning = Env.RunningGame();
            if (verb != "list" && ok && gameRunning)
                say(Level.Warn, T.S(env.GameShortName + " draait: de wijziging geldt bij de volgende start van het spel.", env.GameShortName + " is running: the change takes effect the next time the game starts."));

            var result = State(env, mode, gameRunning);
            // The JSON items are ordered, so inserting at 0 and 1 puts "ok" and "messages" ahead
            // of the state fields.
            result.Items.Insert(0, new KeyValuePair<string, object>("ok", ok));
            result.Items.Insert(1, new KeyValuePair<string, object>("messages", messages));
            return result;
        }

        // De stand van de lijst, zoals de gui die krijgt en zoals verbs hem teruggeven
        internal static JObject State(Env env, string mode, bool gameRunning)
        {
            var data = new JObject();
            data["launcher"] = Launcher.Version.ToString(3);
            data["mode"] = mode;
            data["game"] = env?.GameShortName;
            data["game_exe"] = env?.GameExe;
            data["game_running"] = gameRunning;
            data["mods_folder"] = env?.FmmModsDir;
            data["league_options"] = new List<object>(
                LeagueMods.Options.Where(x => BrinemexOptions.LeagueOption(x.Prefix, x.Name)).Select(x => x.Prefix + " " + x.Name));
            var active = env == null || env.FmmDir == null ? new List<string>() : Setup.GetActiveModPaths(env);
            var liStijl = new List<object>();
            var overrides = env == null || env.FmmDir == null ? null : Catalog.Current?.OverridesOn(env);
            foreach (var m in env == null || env.FmmDir == null ? new List<(string, string, bool, bool)>() : Setup.GetConfiguredMods(env))
            {
                var item = new JObject();
                item["name"] = m.Item1;
                // With no match, FirstOrDefault gives a default pair whose Key is null, which the
                // next line turns into null.
                var toelichting = overrides?.FirstOrDefault(kv => string.Equals(kv.Value, m.Item1, StringComparison.OrdinalIgnoreCase)).Key;
                item["overrides"] = string.IsNullOrEmpty(toelichting) ? null : toelichting;
                ModFile bron = null;
                // An unreadable mod file leaves title and version null and does not stop the
                // listing.
                try { bron = ModFile.Read(m.Item2); } catch (Exception) { }
                item["title"] = bron != null ? bron.Title : null;
                item["version"] = bron != null ? bron.Version : null;
                var srtLigue = LeagueMods.Of(m.Item1);
                // Kind is taken from the BRINEMEX name first, then the league list kind, then
                // "custom".
                item["kind"] = Setup.BrinemexKindOf(m.Item1) ?? srtLigue?.ListKind ?? "custom";
                // League mods also get their league and the data mod they need.
                if (srtLigue != null) { item["league"] = srtLigue.League; item["needs"] = "BRINEMEX27-data"; }
                item["enabled"] = m.Item3;
                int volgorde = active.FindIndex(p => string.Equals(p, m.Item2, StringComparison.OrdinalIgnoreCase));
                // Position in the active paths, counted from 1. Example: the third active path
                // gives 3, and an inactive mod gives null.
                item["apply_order"] = volgorde >= 0 ? (object)(volgorde + 1) : null;
                item["path"] = m.Item2;
                liStijl.Add(item);
            }
            data["mods"] = liStijl;
            bool nu = false;
            // True only with a known game folder, at least one active mod, mods not disabled, and
            // IsUpToDate confirming. Any exception leaves it false.
            try { nu = env?.GameDir != null && active.Count > 0 && !BrinemexOptions.ModDisabled && ModExecutor.IsUpToDate(env.GameDir, active); } catch (Exception) { }
            data["mods_off"] = BrinemexOptions.ModDisabled;
            data["in_game"] = nu;
            // The note follows in_game: built mods are already in place, or they go in at the next
            // Play.
            data["note"] = nu ? T.S("De mods zijn voor deze lijst gebouwd (ZENDETIAModData); bij Spelen gaan ze in de spelmap.", "The mods are built for this list (ZENDETIAModData); at Play they go into the game folder.")
                              : T.S("De mods gaan bij de volgende Spelen in het spel.", "The mods go into the game at the next Play.");
            return data;
        }
    }
}
