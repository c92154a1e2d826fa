/*
 * Persists launcher preferences as one JSON object in a settings file under the app data folder,
 * read lazily on first access and then cached in a static field for the rest of the process. Every
 * setter changes the cached object and then rewrites the whole file. Read and write failures are
 * swallowed, so a missing or broken file behaves like an empty set of settings. Boolean options
 * differ in default: some read as on unless a false is stored, others as off unless a true is
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor {

   // ---- Optional enhancements (persisted) --------------------------------
   // Stored in brinemex_settings.json.
   public static class BrinemexOptions {
      public static string File_ {
         get { return Path.Combine(Backend.AppData, "brinemex_settings.json"); }
      }

      /// <summary>
      /// Null until the file has been read (or found missing or unparsable); after that it is never
      /// null again, and the file is not re-read, so outside edits during a session are not seen.
      /// </summary>
      static JObject values;
      static JObject Values {
         get {
            if (values != null) return values;
            try {
               if (File.Exists(File_)) {
                  // If the file parses to something other than an object, such as an array, the
                  // cast yields null and the empty object below is used instead.
                  values = Json.Parse(File.ReadAllText(File_)) as JObject;
               }
            }
            // A file that exists but cannot be read right now is not cached, so it is tried again.
            catch (IOException) when (File.Exists(File_)) { return new JObject(); }
            catch (Exception) { }
            return values ?? (values = new JObject());
         }
      }

      static bool Get(string key) {
         // Default-on reading: an absent key or a non-bool value gives true, and only a stored
         // false turns the option off.
         return !(Values[key] is bool) || (bool) Values[key];
      }

      static void Set(string key, bool on) {
         Values[key] = on;
         Save();
      }

      static void Save() {
         if (values == null) return;
         try {
            Directory.CreateDirectory(Backend.AppData);
            // On a failed write the change stays in memory for this session but is lost on
            // restart.
            File.WriteAllText(File_, Json.Write(Values));
         } catch (Exception) { }
      }

      // Language: null = follow the OS, otherwise "nl" or "en".
      public static string Language {
         get {
            string v = Values["language"] as string;
            // Any other stored text, such as "de", is treated like no choice and falls back to the
            // OS language.
            return v == "nl" || v == "en" ? v : null;
         }
         set {
            // Null removes the key rather than storing a null value, so the file has no language
            // entry at all.
            if (value == null) Values.Items.RemoveAll(kv => kv.Key == "language");
            else Values["language"] = value;
            Save();
         }
      }

      // League detail options, per install kind.
      public static bool LeagueOption(string prefix, string option) {
         // Unlike Get, this is default-off: only a stored true counts.
         return ((Values[LeagueKey(prefix, option)] is bool) && ((bool) Values[LeagueKey(prefix, option)]));
      }

      public static void SetLeagueOption(string prefix, string option, bool on) {
         Set(LeagueKey(prefix, option), on);
      }

      static string LeagueKey(string prefix, string option) {
         // Both parts are lowercased, so prefix "Full" and option "Tables" give
         // "league_full_tables" whatever their case.
         return "league_" + prefix.ToLowerInvariant() + "_" + option.ToLowerInvariant();
      }

      public static string LeagueOptionsOn {
         // Yields the enabled league keys without the prefix, ordinally sorted and comma-joined,
         // e.g. "full_tables,lite_news"; an empty string when none are on.
         get { return string.Join(",", Values.Items.Where(kv =>
            kv.Key.StartsWith("league_", StringComparison.Ordinal) &&
            kv.Value is bool && (bool) kv.Value)
            .Select(kv => kv.Key.Substring("league_".Length)).OrderBy(k => k,
               StringComparer.Ordinal)); }
      }

      public static bool OverlayMessages {
         get { return Get("overlay"); }
         set { Set("overlay", value); }
      }

      // With the external editor on, the game-window overlay stays hidden.
      public static bool OverlayShown {
         get { return OverlayMessages && !ExternalLiveEditor; }
      }

      // Self-updating. Default off.
      public static bool AutoUpdate {
         get {
            return Values["auto_update"] is bool && ((bool) Values["auto_update"]);
         }
         set { Set("auto_update", value); }
      }

      // True once the user has answered the offer either way.
      public static bool AutoUpdateChosen {
         // Lets callers tell "never answered" (no bool stored) from an explicit off, which
         // AutoUpdate alone reads the same way.
         get { return Values["auto_update"] is bool; }
      }

      // Mods manager: mods the user took out of their group.
      public static bool Ungrouped(string name) {
         List<object> u = Values["mods_ungrouped"] as List<object>;
         // Non-string list entries are skipped, and names match case-insensitively.
         return u != null && u.OfType<string>().Any(x =>
            string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
      }

      // The player's own group name for a mod, if any.
      public static string ModGroup(string name) {
         JObject g = Values["mods_groups"] as JObject;
         // Keys differing only in case can all match; the first non-blank value wins, and null
         // means no custom group.
         return g == null ? null
            : g.Items.Where(kv => string.Equals(kv.Key, name,
                 StringComparison.OrdinalIgnoreCase))
              .Select(kv => kv.Value as string)
              .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
      }

      public static void SetModGroup(string name, string group) {
         JObject g = Values["mods_groups"] as JObject ?? new JObject();
         // Every case variant of the name is removed first, so the object keeps at most one entry
         // for it, and a blank group just clears it.
         g.Items.RemoveAll(kv => string.Equals(kv.Key, name,
            StringComparison.OrdinalIgnoreCase));
         if (!string.IsNullOrWhiteSpace(group)) g[name] = group.Trim();
         Values["mods_groups"] = g;
         Save();
      }

      public static void SetUngrouped(string name, bool on) {
         // The list is rebuilt without any case variant of the name and re-added only when on, so
         // repeated calls never create duplicates.
         List<string> u = (Values["mods_ungrouped"] as List<object>)?.OfType<string>()
            .Where(x => !string.Equals(x, name, StringComparison.OrdinalIgnoreCase))
            .ToList() ?? new List<string>();
         if (on) u.Add(name);
         // Stored back as a list of objects, the shape Ungrouped expects to read.
         Values["mods_ungrouped"] = u.Cast<object>().ToList();
         Save();
      }

      // Mods manager: compact list instead of the full view.
      public static bool ModsCompact {
         get {
            return Values["mods_compact"] is bool && ((bool) Values["mods_compact"]);
         }
         set { Set("mods_compact", value); }
      }

      // The live editor in its own window instead of the game window.
      public static bool ExternalLiveEditor {
         get {
            return Values["external_le"] is bool && ((bool) Values["external_le"]);
         }
         set { Set("external_le", value); }
      }

      public static bool LeLimits {
         // Default-on, like Get: only a stored false disables it.
         get { return !(Values["le_limits"] is bool) || (bool) Values["le_limits"]; }
         set { Set("le_limits", value); }
      }

      public static bool NoConnect {
         // Also default-on.
         get { return !(Values["no_connect"] is bool) || (bool) Values["no_connect"]; }
         set { Set("no_connect", value); }
      }

      public static bool Speedhack {
         get {
            return Values["speedhack"] is bool && ((bool) Values["speedhack"]);
         }
         set { Set("speedhack", value); }
      }

      public static bool CameraHud {
         get {
            return Values["camera_hud"] is bool && ((bool) Values["camera_hud"]);
         }
         set { Set("camera_hud", value); }
      }

      public static double Speed {
         get { return GetSpeed("speedhack_speed"); }
         set { SetSpeed("speedhack_speed", value); }
      }

      /// <summary>
      /// Must stay in ascending order, because StepSpeed walks it forwards to step up and reversed
      /// to step down.
      /// </summary>
      public static readonly double[] Speeds =
         { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4, 5, 6, 8, 10 };

      public static double StepSpeed(double speed, int dir) {
         foreach (double s in dir > 0 ? Speeds : Speeds.Reverse())
            if (dir > 0 ? s > speed + 1e-9 : s < speed - 1e-9) return s;
         // Past either end the speed clamps: 10 up stays 10, 0.25 down stays 0.25.
         return dir > 0 ? Speeds[Speeds.Length - 1] : Speeds[0];
      }

      public static string SpeedText(double speed) {
         // "0.##" drops trailing zeros, so 1.5 shows as "1,5x" when T.Dutch is set and "1.5x"
         // otherwise.
         return speed.ToString("0.##",
            T.Dutch ? new System.Globalization.CultureInfo("nl-NL")
                    : System.Globalization.CultureInfo.InvariantCulture) + "x";
      }

      static double GetSpeed(string key) {
         JNumber n = Values[key] as JNumber;
         double v;
         // A missing, unparsable or out-of-range value (below 0.1 or above 10) reads as 1.0; the
         // lower bound still allows values below the smallest table entry.
         return n != null && double.TryParse(n.Text,
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out v) &&
                v >= 0.1 && v <= 10
                   ? v : 1.0;
      }

      static void SetSpeed(string key, double speed) {
         // Saved as invariant text with "0.0#", so 1 becomes "1.0" and 0.125 rounds to "0.13";
         // nothing is clamped here, and out-of-range values read back as 1.0.
         Values[key] = new JNumber(speed.ToString("0.0#",
            System.Globalization.CultureInfo.InvariantCulture));
         Save();
      }

      public static bool ModDisabled {
         get {
            return Values["mod_disabled"] is bool && ((bool) Values["mod_disabled"]);
         }
         set { Set("mod_disabled", value); }
      }
   }
}
