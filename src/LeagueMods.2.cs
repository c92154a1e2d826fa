namespace IxdeTor
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// A league's own packages beside the BRINEMEX's; the first one is the Tweede Divisie.
    /// There is one prefix per league, with a data package and an assets package:
    /// "<Prefix>-data-<version>.fifamod" and "<Prefix>-assets-<version>.fifamod".
    /// A league can only be on while the BRINEMEX is on.
    public static class LeagueMods
    {
        public sealed class Option
        {
            public string Prefix, Name, TitleNl, TitleEn, NoteNl, NoteEn;
        }

        public static readonly Option[] Options =
        {
            new Option
            {
                Prefix = "TweedeDivisie27",
                Name = "promotie",
                TitleNl = "Tweede Divisie: promotie en degradatie",
                TitleEn = "Tweede Divisie: promotion and relegation",
                NoteNl = "De nummers 1 en 2 van de Tweede Divisie promoveren naar de BRINEMEX, de nummers 19 en 20 van de BRINEMEX degraderen. Uit: zoals in het echt, zonder. Geldt voor een nieuwe carrière.",
                NoteEn = "The top two of the Tweede Divisie go up to the BRINEMEX, the BRINEMEX's 19th and 20th go down. Off: as in reality, without. Applies to a new career.",
            },
        };

        // Id prefix, release name, short kind name for file lists.
        static readonly (string Prefix, string League, string Short)[] Leagues =
        {
            ("TweedeDivisie27", "Tweede Divisie", "tweede"),
        };

        public sealed class Info
        {
            public string Prefix, League, Kind, Version, Short;
            /// <summary>
            /// "test12" is a test build; "0.1-rc2" is not.
            /// </summary>
            public bool Test => Version.StartsWith("test", StringComparison.OrdinalIgnoreCase);
            public string ListKind => Short + "-" + Kind;
            public string Title => League + " · " + Kind + " · " + Version;
        }

        /// <summary>
        /// The prefix allows no hyphen, so "BRINEMEX27-data-1.5.fifamod" still matches here and is
        /// turned away only by the table lookup in Of. The version is dotted digits with an
        /// optional "-rc&lt;n&gt;", or "test&lt;n&gt;"; IgnoreCase also lets the kind be upper
        /// case.
        /// </summary>
        static readonly Regex Name = new Regex(@"^(?<prefix>[A-Za-z0-9]+)-(?<kind>[a-z]+)-(?<ver>\d+(?:\.\d+)*(?:-rc\d+)?|test\d+)\.fifamod$", RegexOptions.IgnoreCase);

        public static string PrefixOf(string league)
            => Leagues.Where(l => string.Equals(l.Prefix, league, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(l.League, league, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(l.Short, league, StringComparison.OrdinalIgnoreCase))
                      .Select(l => l.Prefix).FirstOrDefault();

        public static Info Of(string fileName)
        {
            var m = Name.Match(fileName ?? "");
            if (!m.Success) return null;
            var l = Leagues.FirstOrDefault(x => string.Equals(x.Prefix, m.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase));
            // Leagues holds value tuples, so FirstOrDefault gives a tuple with a null Prefix when
            // no row matches.
            if (l.Prefix == null) return null;
            // Kind is lowered so the ordinal Kind == comparisons hold; Prefix is taken from the
            // table, whatever the file's casing.
            return new Info { Prefix = l.Prefix, League = l.League, Short = l.Short, Kind = m.Groups["kind"].Value.ToLowerInvariant(), Version = m.Groups["ver"].Value };
        }

        public static bool Is(string fileName) => Of(fileName) != null;

        /// Same league and kind ("tweededata") for replacing by kind, whatever the
        /// versions; null when it is not a league's own file (or is a test build and
        /// only releases count: releaseOnly).
        public static string KindKey(string fileName, bool releaseOnly)
        {
            var i = Of(fileName);
            return i != null && (!releaseOnly || !i.Test) ? i.Short + i.Kind : null;
        }

        public static bool SameSlot(string a, string b)
        {
            var x = Of(a); var y = Of(b);
            // Versions play no part: data 0.1 and data 0.2 share a slot.
            return x != null && y != null && x.Prefix.Equals(y.Prefix, StringComparison.OrdinalIgnoreCase) && x.Kind == y.Kind;
        }

        /// <summary>Sorting key: per league, data ahead of assets, then the file name;
        /// any other file sorts behind ("~").</summary>
        public static string OrderKey(string fileName)
        {
            var i = Of(fileName);
            // Example: "TweedeDivisie27-data-0.2.fifamod" gives
            // "tweededivisie27|0data|tweededivisie27-data-0.2.fifamod", and its assets get
            // "|1assets|". In an ordinal sort "~" comes after letters and digits.
            return i != null
                ? i.Prefix.ToLowerInvariant() + "|" + (i.Kind == "data" ? "0" : "1") + i.Kind + "|" + fileName.ToLowerInvariant()
                : "~" + fileName;
        }

        public static string NeedsBrinemex(Info i) => T.S(i.League + " kan alleen aan als de BRINEMEX aan staat: zet eerst BRINEMEX27-data (Spelers, clubs en competities) aan.",
            i.League + " can only be on while the BRINEMEX is: switch BRINEMEX27-data (Players, clubs and competitions) on first.");
    }
}
