/*
 * Recognises the mod files of a league and of the ZENDETIA27 parts by name, and derives from each
 * name an Info with its prefix, kind, version and the kinds it requires. Of is the entry point,
 * and KindKey, SameSlot, OrderKey and Missing all parse through it. For ZENDETIA27 files, Of asks
 * the current catalog for the part's title and requirements through PartTitle and RequiresOf. That
 * lookup matches a part by the kind of its target or newest file, so results change whenever
 * Catalog.Current is replaced. NeedsMessage and NeedsBrinemex turn missing requirements into Dutch and
 * English warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeTor
{
    /// <summary>
    /// The leagues' mods that ride along on the community's release, kind for kind: how a league's file is named, what kind
    /// it has, whose part it is.
    /// </summary>
    public static class LeagueMods
    {
        /// <summary>
        /// What Of reads from one file name; the other members are computed from these fields on
        /// each call.
        /// </summary>
        public sealed class Info
        {
            public string Prefix;    // TweedeDivisie27 or ZENDETIA27, as the mod's name
            public string League;
            public string Kind;      // the mod's part: data, assets
            public string Version;
            public string Short;
            public bool Zendetia;
            public string[] Requires;// the kinds this one is no good without
            /// <summary>
            /// True for a build such as test12, false for a release such as 0.1 or 1.5-rc2.
            /// </summary>
            public bool Test => Version.StartsWith("test", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// For example "tweede-data" for TweedeDivisie27-data-0.1.fifamod.
            /// </summary>
            public string ListKind => Short + "-" + Kind;
            public string Title => League + " · " + Kind + " · " + Version;
            /// <summary>
            /// All kinds of a league share one family, such as "TweedeDivisie27", while each
            /// ZENDETIA27 part gets its own, such as "ZENDETIA27-kits".
            /// </summary>
            public string Family => Zendetia ? Prefix + "-" + Kind : Prefix;  // one slot in the load order
        }
        /// <summary>
        /// A switchable league setting shown on a page, with a Dutch and an English title and note.
        /// </summary>
        public sealed class Option
        {
            public string Prefix;
            public string Name;
            public string TitleNl, TitleEn;
            public string NoteNl, NoteEn;  // for the page, what switching it does, when it takes effect
        }
        /// <summary>
        /// Files with this prefix belong to no league; their kind names a catalog part instead.
        /// </summary>
        public const string ZendetiaPrefix = "ZENDETIA27";   // named ZENDETIA27-<part>-<version>.fifamod
        public const string ZendetiaShort = "zendetia";
        /// <summary>
        /// Splits "&lt;prefix&gt;-&lt;kind&gt;-&lt;version&gt;.fifamod", where the version is
        /// dotted digits with an optional -rcN, or testN. "TweedeDivisie27-data-0.1.fifamod" gives
        /// prefix TweedeDivisie27, kind data and version 0.1. IgnoreCase also lets the kind group
        /// match capitals, so callers lower-case it.
        /// </summary>
        private static readonly Regex Name = new Regex(
            @"^(?<prefix>[A-Za-z0-9]+)-(?<kind>[a-z]+)-(?<ver>\d+(?:\.\d+)*(?:-rc\d+)?|test\d+)\.fifamod$",
            RegexOptions.IgnoreCase);
        // prefix, the league behind it and its short name.
        private static readonly (string Prefix, string League, string Short)[] Leagues = {
            ("TweedeDivisie27", "Tweede Divisie", "tweede")
        };
        /// <summary>The built-in league options.</summary>
        public static readonly Option[] Options =
            {
                new Option { Prefix = "TweedeDivisie27", Name = "promotie",
                    TitleNl = "Tweede Divisie: promotie en degradatie", TitleEn = "Tweede Divisie: promotion and relegation",
                    NoteNl = "De nummers 1 en 2 van de Tweede Divisie promoveren naar de BRINEMEX, de nummers 19 en 20 van de BRINEMEX " +
                        "degraderen. Uit: zoals in het echt, zonder. Geldt voor een nieuwe carrière.",
                    NoteEn = "The top two of the Tweede Divisie go up to the BRINEMEX, the BRINEMEX's 19th and 20th go down. Off: as in " +
                        "reality, without. Applies to a new career." },
            };
        // A part's title from the catalog, else its name with a capital.
        public static Func<string, string, string> PartTitle = (key, part) =>
            PartOfKind(key)?.Title
            ?? (part.Length > 0 ? char.ToUpperInvariant(part[0]) + part.Substring(1) : part);
        // The kinds a mod of this part needs installed alongside it, from the catalog's "requires" field (one kind, or a list).
        public static Func<string, string[]> RequiresOf = kindKey =>
        {
            // A null Raw, or a part missing from the catalog, leaves r null and so gives no
            // required kinds.
            object r = PartOfKind(kindKey)?.Raw?["requires"];
            var kinds = r is string s ? new[] { s }
                : r is List<object> l ? l.OfType<string>().ToArray() : new string[0];
            // Entries are trimmed, lower-cased, stripped of blanks and de-duplicated, so [" Data
            // ", "data", ""] becomes ["data"].
            return kinds.Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).Distinct().ToArray();
        };
        // Where a part sits in the list, the catalog's order.
        public static Func<string, int> PartOrder = kindKey =>
            PartOfKind(kindKey)?.Order ?? 9999;
        // The catalog's part whose current file is a release of this kind.
        private static Part PartOfKind(string key) { var c = Catalog.Current; return c == null ? null : c.Parts.FirstOrDefault(p => string.Equals(PlainKind((p.Target ?? p.Newest)?.File?.Name), key, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// An ZENDETIA27 release maps to "zendetia"+kind, for example "zendetiakits". An ZENDETIA27
        /// test build maps to its whole lower-cased file name, so it never matches a release's
        /// kind. Any other name is passed to ReleaseFile.Kind.
        /// </summary>
        private static string PlainKind(string fileName) { var m = Name.Match(fileName ?? ""); if (m.Success && string.Equals(m.Groups["prefix"].Value, ZendetiaPrefix, StringComparison.OrdinalIgnoreCase)) return m.Groups["ver"].Value.StartsWith("test", StringComparison.OrdinalIgnoreCase) ? fileName.ToLowerInvariant() : ZendetiaShort + m.Groups["kind"].Value.ToLowerInvariant(); return fileName == null ? null : new ReleaseFile { Name = fileName }.Kind; }

        /// <summary>The prefix of a league, looked up by prefix, name or short name.</summary>
        public static string PrefixOf(string league) =>
            Leagues.Where(l => string.Equals(l.Prefix, league, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(l.League, league, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(l.Short, league, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Prefix).FirstOrDefault();

        /// <summary>
        /// Returns null for any name the pattern rejects or whose prefix is not a known league, so
        /// every caller treats null as "not one of these mods".
        /// </summary>
        public static Info Of(string fileName)
        {
            // Null is matched as an empty string, which fails the pattern.
            var m = Name.Match(fileName ?? "");
            if (!m.Success) return null;
            // ZENDETIA27-<part>-<version>.fifamod: the part is the file's kind, no league behind it.
            if (string.Equals(m.Groups["prefix"].Value, ZendetiaPrefix, StringComparison.OrdinalIgnoreCase))
            { var bk = m.Groups["kind"].Value.ToLowerInvariant(); return new Info { Prefix = ZendetiaPrefix, Short = ZendetiaShort, Kind = bk, Version = m.Groups["ver"].Value,
                Zendetia = true, League = PartTitle(ZendetiaShort + bk, bk), Requires = RequiresOf(ZendetiaShort + bk) ?? new string[0] }; }
            // Leagues holds value tuples, so no match yields the default tuple, whose Prefix is
            // null; that is the test in the next line.
            var l = Leagues.FirstOrDefault(x => string.Equals(x.Prefix, m.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase));
            return l.Prefix == null ? null
                : new Info { Prefix = l.Prefix, League = l.League, Short = l.Short, Kind = m.Groups["kind"].Value.ToLowerInvariant(), Version = m.Groups["ver"].Value, Requires = new[] { "data" } };  // a league's mod rides along with the BRINEMEX's data
        }
        /// <summary>
        /// True only when Of recognises the name.
        /// </summary>
        public static bool Is(string fileName) => Of(fileName) != null;

        /// <summary>The kind key of a league's mod file ("&lt;short&gt;&lt;kind&gt;"); test builds only when the caller allows them.</summary>
        public static string KindKey(string fileName, bool releaseOnly)
        { var i = Of(fileName); return i != null && !(releaseOnly && i.Test) ? i.Short + i.Kind : null; }
        /// <summary>Same slot in the load order: two files of the same league's prefix and kind.</summary>
        public static bool SameSlot(string a, string b) { var x = Of(a); var y = Of(b); return x != null && y != null && x.Prefix.Equals(y.Prefix, StringComparison.OrdinalIgnoreCase) && x.Kind == y.Kind; }

        /// <summary>Sort key: the leagues' mods first (data before the other kinds), then the parts in the catalog's order, the rest last.</summary>
        public static string OrderKey(string fileName)
        {
            // Keys start with "0|" for leagues, "1|" for ZENDETIA27 parts and "~" for everything
            // else, so an ordinal sort puts them in that order ('~' comes after the digits).
            var i = Of(fileName);
            if (i == null) return "~" + fileName;
            // A part at catalog order 3 gives "1|0003|zendetia27-kits-1.0.fifamod". A part not in
            // the catalog gets 9999 and sorts after the listed ones.
            if (i.Zendetia) return string.Format("1|{0:D4}|{1}", PartOrder(i.Short + i.Kind), fileName.ToLowerInvariant());
            // "TweedeDivisie27-data-0.1.fifamod" gives "0|tweededivisie27|0data|…". Its assets
            // file gives "…|1assets|…", so the data file loads first within the league.
            return "0|" + i.Prefix.ToLowerInvariant() + "|" + (i.Kind == "data" ? "0" : "1") + i.Kind + "|" + fileName.ToLowerInvariant();
        }
        /// <summary>The required kinds of this file that are not on.</summary>
        public static string[] Missing(string fileName, ICollection<string> kindsOn)
        {
            // Contains uses kindsOn's own comparer. A file Of rejects has no requirements.
            var i = Of(fileName);
            return i != null ? i.Requires.Where(k => !kindsOn.Contains(k)).ToArray() : new string[0];
        }

        // What a kind is called in a message: the BRINEMEX's data, a part by its catalog title, else by its kind.
        private static string KindName(string kind) { if (kind == "data") return "BRINEMEX27-data (" + T.S("Spelers, clubs en competities", "Players, clubs and competitions") + ")"; var t = PartOfKind(kind)?.Title; if (t == null) { if (!kind.StartsWith(ZendetiaShort) || kind.Length <= ZendetiaShort.Length) return kind; t = PartTitle(kind, kind.Substring(ZendetiaShort.Length)); } return t; }
        /// <summary>
        /// Builds the warning shown when a mod is switched on while the kinds in missing are off.
        /// </summary>
        public static string NeedsMessage(Info i, string[] missing)
        {
            // A league's mod, or any mod missing only "data", gets the fixed BRINEMEX message. Other
            // cases name each missing kind through KindName, joined with "en" or "and".
            if (!i.Zendetia || (missing.Length == 1 && missing[0] == "data"))
                return NeedsBrinemex(i);
            var names = string.Join(T.S(" en ", " and "), missing.Select(KindName));
            return T.S(i.League + " kan alleen aan als " + names + " aan staat: zet dat eerst aan.", i.League + " can only be on while " + names + " is: switch that on first.");
        }
        public static string NeedsBrinemex(Info i) =>
            T.S(i.League + " kan alleen aan als de BRINEMEX aan staat: zet eerst BRINEMEX27-data (Spelers, clubs en competities) aan.",
                i.League + " can only be on while the BRINEMEX is: switch BRINEMEX27-data (Players, clubs and competitions) on first.");
    }
}
