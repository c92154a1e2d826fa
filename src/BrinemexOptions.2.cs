using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// Json leest en schrijft JSON; dit is alleen het deel dat onze instellingen nodig
    /// hebben. Object, tekst, getal, waar/fals en nul — geen aanvullingen.
    /// </summary>
    public sealed class JObject
    {
        /// <summary>
        /// A list keeps key order through a load and save. Parsed duplicate keys are kept, but the
        /// indexer sees only the first.
        /// </summary>
        public readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Keys compare ordinally and case-sensitively. A missing key and an explicit null both
        /// read as null. Setting an existing key keeps its position.
        /// </summary>
        public object this[string key]
        {
            get { foreach (var kv in Items) if (kv.Key == key) return kv.Value; return null; }
            set
            {
                for (int i = 0; i < Items.Count; i++)
                    if (Items[i].Key == key) { Items[i] = new KeyValuePair<string, object>(key, value); return; }
                Items.Add(new KeyValuePair<string, object>(key, value));
            }
        }
    }

    /// <summary>Getallen bewaren we letterlijk. double en int zouden 0.25 tot 0.2499999…
    /// maken en gehele getallen met een punt erin.</summary>
    public sealed class JNumber
    {
        public readonly string Text;
        public JNumber(string text) { Text = text; }
        public override string ToString() { return Text; }
    }

    public static class Json
    {
        public static object Parse(string s)
        {
            int i = 0;
            if (s.Length > 0 && s[0] == '\uFEFF') i = 1; // een BOM hoort niet bij de tekst
            var v = Value(s, ref i);
            Ws(s, ref i);
            // Only whitespace may follow the value.
            if (i != s.Length)
                throw new FormatException("JSON: text after the value at " + i);
            return v;
        }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static void Expect(string s, ref int i, char c)
        {
            Ws(s, ref i);
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' expected at " + i);
            i++;
        }

        /// <summary>Deeper than any real file; a text that nests further does not read (SecurityTest).</summary>
        const int MaxDepth = 512;

        static object Value(string s, ref int i, int depth = 0)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: unexpected end");
            if (depth > MaxDepth) throw new FormatException("JSON: nested deeper than " + MaxDepth + " at " + i);
            char c = s[i];
            if (c == '{')
            {
                i++;
                var o = new JObject();
                Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Ws(s, ref i);
                    var key = Str(s, ref i);
                    Expect(s, ref i, ':');
                    // This adds rather than going through the indexer, so repeated keys stay as
                    // separate entries.
                    o.Items.Add(new KeyValuePair<string, object>(key, Value(s, ref i, depth + 1)));
                    Ws(s, ref i);
                    // When a comma is followed by '}', Str fails, so trailing commas are rejected.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                Expect(s, ref i, '}');
                return o;
            }
            if (c == '[')
            {
                i++;
                var list = new List<object>();
                Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref i, depth + 1));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                Expect(s, ref i, ']');
                return list;
            }
            if (c == '"') return Str(s, ref i);
            // Literals match by prefix: "truex" yields true here, and the leftover text fails
            // later.
            if (s.Length >= i + 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length >= i + 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length >= i + 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start) throw new FormatException("JSON: unexpected '" + c + "' at " + i);
            return new JNumber(s.Substring(start, i - start));
        }

        static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("JSON: string expected at " + i);
            i++;
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON: unterminated string");
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\')
                {
                    if (i >= s.Length) throw new FormatException("JSON: unterminated string");
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw new FormatException("JSON: unterminated string");
                            sb.Append((char)int.Parse(s.Substring(i, 4),
                                NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // An unknown escape keeps the escaped character and drops the backslash.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Write(object v)
        {
            var sb = new StringBuilder();
            Write(sb, v, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Only these types can be written, and a double throws, which is why speeds are stored as
        /// JNumber. Non-empty objects and lists go one item per line, with CRLF and two spaces per
        /// depth.
        /// </summary>
        static void Write(StringBuilder sb, object v, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            var num = v as JNumber;
            if (num != null) { sb.Append(num.Text); return; }
            if (v is int) { sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is long) { sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); return; }
            var text = v as string;
            if (text != null) { Quote(sb, text); return; }
            var o = v as JObject;
            if (o != null)
            {
                if (o.Items.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                for (int i = 0; i < o.Items.Count; i++)
                {
                    sb.Append(i == 0 ? "\r\n" : ",\r\n").Append(' ', 2 * (depth + 1));
                    Quote(sb, o.Items[i].Key);
                    sb.Append(": ");
                    Write(sb, o.Items[i].Value, depth + 1);
                }
                sb.Append("\r\n").Append(' ', 2 * depth).Append('}');
                return;
            }
            var list = v as List<object>;
            if (list != null)
            {
                if (list.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    sb.Append(i == 0 ? "\r\n" : ",\r\n").Append(' ', 2 * (depth + 1));
                    Write(sb, list[i], depth + 1);
                }
                sb.Append("\r\n").Append(' ', 2 * depth).Append(']');
                return;
            }
            throw new ArgumentException("JSON: cannot write " + v.GetType());
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

#if OLDER_BRINEMEX_OPTIONS // an older copy of BrinemexOptions; BrinemexOptions.cs is built (README)
    public static class BrinemexOptions
    {
        public static readonly double[] Speeds =
            { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2, 3, 4, 5, 6, 8, 10 };

        static JObject values;

        public static string File_ => Path.Combine(Backend.AppData, OptionsFile);
        const string OptionsFile = "brinemex_settings.json";
        const string PreLeague = "league_";

        static JObject Values
        {
            get
            {
                if (values != null) return values;
                // A missing file, bad JSON or a root that is not an object all start from an empty
                // object. The result is kept for the whole process, so the next Save replaces an
                // unreadable file with just these values.
                try { values = Json.Parse(System.IO.File.ReadAllText(File_)) as JObject; }
                // A file that exists but cannot be read right now is not cached, so it is tried again.
                catch (IOException) when (System.IO.File.Exists(File_)) { return new JObject(); }
                catch (Exception) { }
                return values ?? (values = new JObject());
            }
        }

        /// <summary>Aan tenzij de sleutel uitdrukkelijk false is.</summary>
        static bool Get(string key)
        {
            object v = Values[key];
            // Absent, null, text and numbers all count as on. Only a literal false turns it off.
            return !(v is bool) || (bool)v;
        }

        /// <summary>Alleen aan als de sleutel uitdrukkelijk true is.</summary>
        static bool On(string key)
        {
            object v = Values[key];
            return v is bool && (bool)v;
        }

        static void Set(string key, bool on)
        {
            Values[key] = on;
            Save();
        }

        static void Save()
        {
            // Failures are swallowed, so a change may exist only in memory.
            if (values == null) return;
            try
            {
                Directory.CreateDirectory(Backend.AppData);
                System.IO.File.WriteAllText(File_, Json.Write(Values));
            }
            catch (Exception) { }
        }

        /// <summary>nl of en; het eerste gebruik vraagt het en onthoudt dat.</summary>
        public static string Language
        {
            get
            {
                var v = Values["language"] as string;
                // Any other stored value reads as unanswered, so the question is asked again.
                return v == "nl" || v == "en" ? v : null;
            }
            set
            {
                // Null removes the key rather than storing null.
                if (value == null) Values.Items.RemoveAll(kv => kv.Key == "language");
                else Values["language"] = value;
                Save();
            }
        }

        /// <summary>Of een optie voor een inzending aan staat.</summary>
        public static bool LeagueOption(string prefix, string option)
        { return On(LeagueKey(prefix, option)); }

        /// <summary>Zet een optie voor een inzending aan of uit.</summary>
        public static void SetLeagueOption(string prefix, string option, bool on)
        {
            Set(LeagueKey(prefix, option), on);
        }

        static string LeagueKey(string prefix, string option)
        {
            // Both parts are lower-cased, so ("EPL", "Kits") gives "league_epl_kits".
            return PreLeague + prefix.ToLowerInvariant() + "_" + option.ToLowerInvariant();
        }

        /// <summary>Wat aan staat, gesorteerd op naam.</summary>
        public static string LeagueOptionsOn
        {
            get
            {
                // Keys lose the prefix, so "league_epl_kits" becomes "epl_kits". Only a literal
                // true counts, and when nothing is on the result is an empty string.
                return string.Join(",", Values.Items
                    .Where(kv => kv.Key.StartsWith(PreLeague, StringComparison.Ordinal)
                        && (kv.Value is bool && (bool)kv.Value))
                    .Select(kv => kv.Key.Substring(PreLeague.Length))
                    .OrderBy(k => k, StringComparer.Ordinal));
            }
        }

        /// <summary>Meldingen in het overleg tijdens het spel; standaard aan.</summary>
        public static bool OverlayMessages
        {
            get { return Get("overlay"); }
            set { Set("overlay", value); }
        }

        /// <summary>Het overleg wordt alleen getoond als de live-editor niet los draait.</summary>
        public static bool OverlayShown
        {
            get { return OverlayMessages && !ExternalLiveEditor; }
        }

        /// <summary>Zonder antwoord blijft het uit.</summary>
        public static bool AutoUpdate
        {
            get { return On("auto_update"); }
            set { Set("auto_update", value); }
        }
        public static bool AutoUpdateChosen
        {
            // This tells an unanswered question apart from an explicit false.
            get { return Values["auto_update"] is bool; }
        }

        public static bool ModsCompact
        {
            get { return On("mods_compact"); }
            set { Set("mods_compact", value); }
        }
        /// <summary>Start de live-editor los van het spel.</summary>
        public static bool ExternalLiveEditor
        {
            get { return On("external_le"); }
            set { Set("external_le", value); }
        }
        /// <summary>Geen verbinding; standaard aan.</summary>
        public static bool NoConnect
        {
            // This follows the same default-on rule as Get.
            get { bool present = Values["no_connect"] is bool; return !present || (bool)Values["no_connect"]; }
            set { Set("no_connect", value); }
        }
        /// <summary>Versnelt het spel met de gekozen <see cref="Speed"/>.</summary>
        public static bool Speedhack
        {
            get { return On("speedhack"); }
            set { Set("speedhack", value); }
        }

        public static double Speed
        {
            get { return GetSpeed("speedhack_speed"); }
            set { SetSpeed("speedhack_speed", value); }
        }
        /// <summary>Één schuif-stap in richting <paramref name="dir"/>, op een
        /// gemeenschappelijke trede.</summary>
        public static double StepSpeed(double speed, int dir)
        {
            // The 1e-9 tolerance means a value already on a rung moves to the next rung. An
            // off-rung value goes to the nearest rung in that direction: 2.6 steps up to 3 and
            // down to 2. A dir of zero steps down.
            foreach (double s in (dir > 0 ? Speeds : Speeds.Reverse()))
                if (dir > 0 ? s > speed + 1e-9 : s < speed - 1e-9)
                    return s;
            // Past the end, stepping up gives 10 and stepping down gives 0.25, even from outside
            // the range, so stepping up from 12 gives 10.
            return dir <= 0 ? Speeds[0] : Speeds[Speeds.Length - 1];
        }

        /// <summary>De snelheid als tekst, met een x erachter.</summary>
        public static string SpeedText(double speed)
        {
            // 1.5 shows as "1,5x" with T.Dutch and as "1.5x" otherwise. 1 shows as "1x".
            return speed.ToString("0.##", T.Dutch
                ? new System.Globalization.CultureInfo("nl-NL")
                : System.Globalization.CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>Geldig zijn alleen 0,1 t/m 10; erbuiten valt het terug op 1x.</summary>
        static double GetSpeed(string key)
        {
            var n = Values[key] as JNumber; double s;
            // The value is parsed invariantly, so "1,5" is rejected. Anything from 0.1 to 10
            // inclusive is accepted, which is below the lowest rung. Anything else gives 1.
            return n != null && double.TryParse(n.Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out s) && s >= 0.1 && s <= 10 ? s : 1;
        }

        static void SetSpeed(string key, double speed)
        {
            // The value is always written with a point and at least one decimal, so 1 becomes
            // "1.0" and 0.333 becomes "0.33". There is no range check here.
            Values[key] = new JNumber(speed.ToString("0.0#", CultureInfo.InvariantCulture));
            Save();
        }

        public static bool ModDisabled
        {
            get { return On("mod_disabled"); }
            set { Set("mod_disabled", value); }
        }
    }
#endif
}
