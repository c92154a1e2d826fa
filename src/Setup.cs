/*
 * Reads and edits FIFA Mod Manager's list of mods (the AppliedMods of the game's first profile in
 * "FIFA Mod Manager.json") and works out from it what goes into the game, in which order. Each mod
 * is (name, path, enabled, custom): custom is a mod of the player's own, marked Custom in the list
 * or not a release file of ours. The player's own mods that are not ours load first, in the order
 * of the list; ours follow, the BRINEMEX's parts (data first) before the leagues' and the ZENDETIA27
 * parts (LeagueMods.OrderKey). A mod whose required kinds are not on is left out, and switching a
 * kind off or removing it switches off what needs it. The instance side adds the player's own
 * files to the Mods folder. The parsed list is cached on the config's write time and length, so
 * the window can warm it off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    /// <summary>
    /// De lijst van FIFA Mod Manager: wat aan staat, in welke volgorde het in het spel gaat, en eigen mods erbij.
    /// </summary>
    public sealed class Setup
    {
        readonly Env env;
        readonly Action<Level, string> report;

        /// <summary>Adds even while the game runs (the self-tests).</summary>
        public bool IgnoreRunning;
        /// <summary>Per file: its number, the count, its name, the bytes done and the bytes in all.</summary>
        public Action<int, int, string, long, long> ImportProgress;

        public Setup(Env env, Action<Level, string> report)
        {
            this.env = env;
            this.report = report ?? ((l, t) => { });
        }

        // ------------------------------------------------------------------ names

        /// <summary>
        /// The kind of a release file: "data" for BRINEMEX27-data-1.5.fifamod, "tweededata" for
        /// TweedeDivisie27-data-0.1.fifamod. A test build, or a name that is not ours, has none.
        /// </summary>
        public static string BrinemexKindOf(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            // ReleaseFile.Kind falls back to the whole lower-cased name when it finds no kind.
            var kind = new ReleaseFile { Name = fileName }.Kind;
            return kind == fileName.ToLowerInvariant() ? null : kind;
        }

        // BRINEMEX27-<kind>-…: the kind a test build of ours is named after.
        static readonly Regex BrinemexPrefix = new Regex(@"^BRINEMEX(?:27)?-(?<kind>[a-z0-9]+)-.+\.fifamod$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The part a file is named after, test builds included: "data" for
        /// BRINEMEX27-data-test52.fifamod, "tweededata" for TweedeDivisie27-data-test12.fifamod. Null
        /// for a name that is not ours.
        /// </summary>
        public static string KindPrefixOf(string fileName)
        {
            var league = LeagueMods.KindKey(fileName, false);
            if (league != null) return league;
            var m = BrinemexPrefix.Match(fileName ?? "");
            return m.Success ? m.Groups["kind"].Value.ToLowerInvariant() : null;
        }

        /// <summary>The BRINEMEX's data (a release or a test build of it); a league's data is not.</summary>
        public static bool IsBrinemexData(string fileName)
            => fileName != null && Env.IsBrinemexMod(fileName) && KindPrefixOf(fileName) == "data";

        /// <summary>A release file the launcher put in: ZENDETIA's block, not one of the player's own.</summary>
        public static bool IsZendetiaMod(string fileName) => BrinemexKindOf(fileName) != null;

        /// <summary>
        /// A mod of the player's own that goes into the game ahead of ZENDETIA's block, in the order
        /// of the list; the player can move it.
        /// </summary>
        public static bool LoadsWithZendetia(string fileName, bool custom) => custom && !Env.IsOurMod(fileName);

        /// <summary>
        /// True when the full path lies inside the folder (not the folder itself); .. is worked out
        /// first, and a folder with the same start ("Mods2") does not count.
        /// </summary>
        public static bool IsUnder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            try
            {
                var root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Whether uninstall may touch a manifest's path and its backup: the path lies in the Live
        /// Editor's data or mods folder, and the backup, if any, is that path plus .brinemex-backup.
        /// </summary>
        public static bool ManifestPathOk(string path, string backup, string leDataDir, string leModsDir)
        {
            if (string.IsNullOrEmpty(path) || !(IsUnder(path, leDataDir) || IsUnder(path, leModsDir))) return false;
            if (backup == null) return true;
            try { return string.Equals(Path.GetFullPath(backup), Path.GetFullPath(path + ".brinemex-backup"), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------ the list

        static int uiThread = -1;
        /// <summary>Called by the window on its thread: a list read there that misses the cache is logged.</summary>
        public static void MarkUiThread() { uiThread = Environment.CurrentManagedThreadId; }

        static readonly object cacheLock = new object();
        static string cachePath;
        static DateTime cacheTime;
        static long cacheLength;
        static List<(string name, string path, bool enabled, bool custom)> cached;

        static string ConfigPath(Env env) => Path.Combine(env.FmmDir, Env.FmmConfig);

        static string FullPath(Env env, string modFilePath)
            => Path.IsPathRooted(modFilePath) ? modFilePath : Path.Combine(env.FmmModsDir, modFilePath);

        /// <summary>
        /// The config and its AppliedMods list, made where they are missing. A config that cannot
        /// be read gives an empty list.
        /// </summary>
        static (JObject root, List<object> mods) Load(Env env)
        {
            JObject root = null;
            try { if (File.Exists(ConfigPath(env))) root = Json.Parse(File.ReadAllText(ConfigPath(env))) as JObject; }
            catch (Exception) { }
            root = root ?? new JObject();
            var profiles = root["Profiles"] as JObject;
            if (profiles == null) root["Profiles"] = profiles = new JObject();
            var game = profiles[Env.Game] as List<object>;
            if (game == null) profiles[Env.Game] = game = new List<object>();
            var profile = game.OfType<JObject>().FirstOrDefault();
            if (profile == null) game.Insert(0, profile = new JObject());
            var mods = profile["AppliedMods"] as List<object>;
            if (mods == null) profile["AppliedMods"] = mods = new List<object>();
            return (root, mods);
        }

        static void Save(Env env, JObject root)
        {
            Directory.CreateDirectory(env.FmmDir);
            File.WriteAllText(ConfigPath(env), Json.Write(root));
            lock (cacheLock) cached = null;
        }

        static IEnumerable<JObject> Entries(List<object> mods)
            => mods.OfType<JObject>().Where(o => !string.IsNullOrEmpty(o["ModFilePath"] as string));

        static string NameOf(JObject entry) => Path.GetFileName((string)entry["ModFilePath"]);
        static bool On(JObject entry) => entry["IsEnabled"] is bool b && b;
        static bool CustomOf(JObject entry) => entry["Custom"] is bool c && c || BrinemexKindOf(NameOf(entry)) == null;

        static JObject Find(List<object> mods, string name)
            => Entries(mods).FirstOrDefault(o => string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Every mod in FIFA Mod Manager's list, in the list's order.</summary>
        public static List<(string name, string path, bool enabled, bool custom)> GetConfiguredMods(Env env)
        {
            if (env?.FmmDir == null) return new List<(string name, string path, bool enabled, bool custom)>();
            var file = new FileInfo(ConfigPath(env));
            DateTime time = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue;
            long length = file.Exists ? file.Length : -1;
            lock (cacheLock)
                if (cached != null && cachePath == file.FullName && cacheTime == time && cacheLength == length)
                    return cached.ToList();
            if (Environment.CurrentManagedThreadId == uiThread)
                LogFile.Write("• " + T.S("Lijst van de Mod Manager gelezen op de UI-thread", "Mod Manager's list read on the UI thread"));
            var list = Entries(Load(env).mods)
                .Select(o => (name: NameOf(o), path: FullPath(env, (string)o["ModFilePath"]), enabled: On(o), custom: CustomOf(o)))
                .ToList();
            lock (cacheLock) { cachePath = file.FullName; cacheTime = time; cacheLength = length; cached = list; }
            return list.ToList();
        }

        /// <summary>The names of the mods switched on, case ignored.</summary>
        public static HashSet<string> Enabled(Env env)
            => new HashSet<string>(GetConfiguredMods(env).Where(m => m.enabled).Select(m => m.name), StringComparer.OrdinalIgnoreCase);

        /// <summary>The kinds switched on, test builds standing in for their part.</summary>
        public static HashSet<string> KindsOn(Env env) => KindsOf(Enabled(env));

        static HashSet<string> KindsOf(IEnumerable<string> names)
            => new HashSet<string>(names.Select(KindPrefixOf).Where(k => k != null), StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the BRINEMEX's data is on, which the leagues' mods ride along with.</summary>
        public static bool BrinemexDataOn(Env env) => Enabled(env).Any(IsBrinemexData);

        /// <summary>The files that go into the game, in the order they go in (a later one counts more).</summary>
        public static List<string> GetActiveModPaths(Env env)
            => OrderActive(GetConfiguredMods(env)).Select(m => m.Path).Where(File.Exists).ToList();

        /// <summary>
        /// The mods switched on whose needs are met, in load order: the player's own that are not
        /// ours first as listed, then the BRINEMEX's parts (data first, then the catalog's order, a
        /// test build before the release of its part, so the release wins), then the leagues' and
        /// the ZENDETIA27 parts by LeagueMods.OrderKey.
        /// </summary>
        public static List<(string Name, string Path, bool Enabled, bool Custom)> OrderActive(List<(string Name, string Path, bool Enabled, bool Custom)> mods)
        {
            var on = mods.Where(m => m.Enabled).ToList();
            // A mod left out takes its kind with it, so this repeats until nothing more drops out.
            while (true)
            {
                var kinds = KindsOf(on.Select(m => m.Name));
                var left = on.Where(m => LeagueMods.Missing(m.Name, kinds).Length == 0).ToList();
                if (left.Count == on.Count) break;
                on = left;
            }
            var own = on.Where(m => !Env.IsOurMod(m.Name));
            var ours = on.Where(m => Env.IsOurMod(m.Name))
                .OrderBy(m => Env.IsBrinemexMod(m.Name) ? 0 : 1)
                .ThenBy(m => Env.IsBrinemexMod(m.Name) && KindPrefixOf(m.Name) == "data" ? 0 : 1)
                .ThenBy(m => Env.IsBrinemexMod(m.Name) ? LeagueMods.PartOrder(KindPrefixOf(m.Name) ?? "") : 0)
                .ThenBy(m => Env.IsBrinemexMod(m.Name) ? KindPrefixOf(m.Name) ?? "" : LeagueMods.OrderKey(m.Name), StringComparer.Ordinal)
                .ThenBy(m => BrinemexKindOf(m.Name) == null ? 0 : 1)
                .ThenBy(m => m.Name.ToLowerInvariant(), StringComparer.Ordinal);
            return own.Concat(ours).ToList();
        }

        /// <summary>
        /// Switches each mod off whose required kinds are no longer on, until none is left; gives
        /// the names switched off.
        /// </summary>
        static List<string> OffWhatNeeds(List<object> mods)
        {
            var off = new List<string>();
            while (true)
            {
                var kinds = KindsOf(Entries(mods).Where(On).Select(NameOf));
                var unmet = Entries(mods).FirstOrDefault(o => On(o) && LeagueMods.Missing(NameOf(o), kinds).Length > 0);
                if (unmet == null) return off;
                unmet["IsEnabled"] = false;
                off.Add(NameOf(unmet));
            }
        }

        static string AlsoOff(List<string> off)
            => off.Count == 0 ? null
               : T.S("Ook uit, want ze hebben het nodig: " + string.Join(", ", off), "Also off, as they need it: " + string.Join(", ", off));

        /// <summary>
        /// Switches a mod on or off. On is refused while a kind it needs is off (the message says
        /// which); off also switches off what needs it (the message names those).
        /// </summary>
        public static (bool ok, string msg) SetModEnabled(Env env, string name, bool enabled)
        {
            var (root, mods) = Load(env);
            var entry = Find(mods, name);
            if (entry == null) return (false, T.S("Niet in de lijst: " + name, "Not in the list: " + name));
            var info = LeagueMods.Of(name);
            if (enabled && info != null)
            {
                var missing = LeagueMods.Missing(name, KindsOf(Entries(mods).Where(On).Select(NameOf)));
                if (missing.Length > 0) return (false, LeagueMods.NeedsMessage(info, missing));
            }
            entry["IsEnabled"] = enabled;
            var off = enabled ? new List<string>() : OffWhatNeeds(mods);
            Save(env, root);
            return (true, AlsoOff(off));
        }

        /// <summary>Takes a mod out of the list and its file out of the Mods folder; what needs it goes off.</summary>
        public static void RemoveSingleMod(Env env, string name)
        {
            var (root, mods) = Load(env);
            var entry = Find(mods, name);
            if (entry == null) return;
            var path = FullPath(env, (string)entry["ModFilePath"]);
            // Only a file inside the Mods folder is deleted; a list entry pointing elsewhere just leaves the list.
            if (IsUnder(path, env.FmmModsDir) && File.Exists(path)) File.Delete(path);
            mods.Remove(entry);
            OffWhatNeeds(mods);
            Save(env, root);
        }

        // ------------------------------------------------------------------ moving the player's own mods

        // The movable entries (the player's own that load ahead of ZENDETIA), in list order.
        static List<JObject> Movable(List<object> mods)
            => Entries(mods).Where(o => LoadsWithZendetia(NameOf(o), CustomOf(o))).ToList();

        // Puts the movable entries back into the slots they held, in their new order.
        static bool PutBack(List<object> mods, List<JObject> before, List<JObject> after)
        {
            if (before.SequenceEqual(after)) return false;
            var slots = before.Select(o => mods.IndexOf(o)).ToList();
            for (int i = 0; i < slots.Count; i++) mods[slots[i]] = after[i];
            return true;
        }

        /// <summary>Moves one of the player's own mods one place up (-1) or down (+1) among them.</summary>
        public static void MoveCustomMod(Env env, string name, int direction)
        {
            var (root, mods) = Load(env);
            var movable = Movable(mods);
            int i = movable.FindIndex(o => string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase));
            int j = i + Math.Sign(direction);
            if (i < 0 || j < 0 || j >= movable.Count) return;
            var order = movable.ToList();
            (order[i], order[j]) = (order[j], order[i]);
            if (PutBack(mods, movable, order)) Save(env, root);
        }

        // The movable entries as units: a group's members in a row, or a single mod.
        static List<List<JObject>> Units(Env env, List<JObject> movable, Func<string, string, string> groupKey)
        {
            var units = new List<List<JObject>>();
            var byKey = new Dictionary<string, List<JObject>>();
            foreach (var o in movable)
            {
                var key = groupKey(NameOf(o), FullPath(env, (string)o["ModFilePath"]));
                if (key != null && byKey.TryGetValue(key, out var unit)) { unit.Add(o); continue; }
                unit = new List<JObject> { o };
                if (key != null) byKey[key] = unit;
                units.Add(unit);
            }
            return units;
        }

        /// <summary>
        /// Puts the members of each group right after the group's first member in the list; true
        /// when that changed the list.
        /// </summary>
        public static bool KeepGroupsTogether(Env env, Func<string, string, string> groupKey)
        {
            var (root, mods) = Load(env);
            var movable = Movable(mods);
            if (!PutBack(mods, movable, Units(env, movable, groupKey).SelectMany(u => u).ToList())) return false;
            Save(env, root);
            return true;
        }

        /// <summary>
        /// Moves one of the player's own mods up (-1) or down (+1) with its group kept together:
        /// the whole group past its neighbour, or, for one member, within its group; a mod without
        /// a group passes a neighbouring group whole.
        /// </summary>
        public static void MoveCustomModGrouped(Env env, string name, int direction, Func<string, string, string> groupKey, bool wholeGroup = false)
        {
            var (root, mods) = Load(env);
            var movable = Movable(mods);
            var units = Units(env, movable, groupKey);
            int u = units.FindIndex(x => x.Any(o => string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase)));
            if (u < 0) return;
            int step = Math.Sign(direction);
            if (!wholeGroup && units[u].Count > 1)
            {
                var unit = units[u];
                int i = unit.FindIndex(o => string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase));
                if (i + step < 0 || i + step >= unit.Count) return;
                (unit[i], unit[i + step]) = (unit[i + step], unit[i]);
            }
            else
            {
                if (u + step < 0 || u + step >= units.Count) return;
                (units[u], units[u + step]) = (units[u + step], units[u]);
            }
            if (PutBack(mods, movable, units.SelectMany(x => x).ToList())) Save(env, root);
        }

        // ------------------------------------------------------------------ adding the player's own mods

        /// <summary>
        /// Copies the player's own .fifamod files into FIFA Mod Manager's Mods folder and lists them,
        /// switched on and marked Custom. A file named after one of our parts stands in for that
        /// part: the part's release goes off.
        /// </summary>
        public void AddCustomMods(IEnumerable<string> paths)
        {
            var files = paths.ToList();
            if (env?.FmmDir == null) { report(Level.Error, T.S("De map voor mods is er nog niet.", "There is no mods folder yet.")); return; }
            if (!IgnoreRunning && Env.RunningGame())
            {
                report(Level.Error, T.S(env.GameShortName + " draait: sluit het spel eerst.", env.GameShortName + " is running: close the game first."));
                return;
            }
            Directory.CreateDirectory(env.FmmModsDir);
            var (root, mods) = Load(env);
            long total = files.Sum(p => { try { return new FileInfo(p).Length; } catch (Exception) { return 0L; } }), done = 0;
            for (int n = 0; n < files.Count; n++)
            {
                var name = Path.GetFileName(files[n]);
                var dest = Path.Combine(env.FmmModsDir, name);
                if (!Backend.SafeFileName(name) || !name.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase) || !IsUnder(dest, env.FmmModsDir))
                {
                    report(Level.Error, T.S("Geen bruikbare .fifamod-naam: " + name, "Not a usable .fifamod name: " + name));
                    continue;
                }
                try
                {
                    if (!string.Equals(Path.GetFullPath(files[n]), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                        File.Copy(files[n], dest, true);
                }
                catch (Exception e)
                {
                    report(Level.Error, T.S("Kopiëren lukte niet: " + name + " (" + e.Message + ")", "Copying failed: " + name + " (" + e.Message + ")"));
                    continue;
                }
                var entry = Find(mods, name);
                if (entry == null) mods.Add(entry = new JObject());
                entry["ModFilePath"] = name;
                entry["IsEnabled"] = true;
                // A release file is ZENDETIA's own, not the player's (CustomOf reads the same rule).
                entry["Custom"] = BrinemexKindOf(name) == null;
                var kind = KindPrefixOf(name);
                if (kind != null)
                    foreach (var release in Entries(mods).Where(o => o != entry && On(o) && BrinemexKindOf(NameOf(o)) == kind).ToList())
                    {
                        release["IsEnabled"] = false;
                        report(Level.Info, T.S(name + " vervangt " + NameOf(release) + " (die staat nu uit)", name + " stands in for " + NameOf(release) + " (now off)"));
                    }
                report(Level.Ok, T.S("Toegevoegd: " + name, "Added: " + name));
                try { done += new FileInfo(dest).Length; } catch (Exception) { }
                ImportProgress?.Invoke(n + 1, files.Count, name, done, total);
            }
            Save(env, root);
        }

        // ------------------------------------------------------------------ the game

        /// <summary>Puts the launcher's own Live Editor scripts back in place (LuaScripts).</summary>
        public void InstallBuiltInLiveEditorFiles() => LuaScripts.EnsureFolders(t => report(Level.Info, t));

        /// <summary>Builds the mods that are on for the game (ModExecutor.BuildModData); Play puts them in.</summary>
        public void ApplyModsToGame()
        {
            var paths = GetActiveModPaths(env);
            if (paths.Count == 0) { report(Level.Warn, T.S("Er staan geen mods aan.", "No mods are on.")); return; }
            ModExecutor.BuildModData(env.GameDir, paths, t => report(Level.Info, t));
            BrinemexOptions.ModDisabled = false;
            Squads.Follow(true, report);
            report(Level.Ok, T.S("De mods staan klaar: ze gaan mee als je speelt.", "The mods are ready: they come along when you play."));
        }

        /// <summary>Takes the mods out of the game folder, so FC 27 starts as EA made it, with its AntiCheat.</summary>
        public void DisableModAndRestoreAntiCheat()
        {
            ModExecutor.RestoreVanillaGame(env.GameDir, t => report(Level.Info, t));
            BrinemexOptions.ModDisabled = true;
            Squads.Follow(false, report);
            report(Level.Ok, T.S("FC 27 start weer zonder mods, met EA AntiCheat.", "FC 27 starts without mods again, with EA AntiCheat."));
        }
    }
}
