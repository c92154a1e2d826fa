/*
 * Holds the catalog as groups of parts, each part with a list of versions, along with test builds,
 * code previews and price tiers. Text properties pick the Dutch or English field through
 * Catalog.InLanguage. Which version is newest, targeted or locked follows only from list order and
 * CanHave. League, country, needed group and short name come from the raw catalog entry when it
 * has them, otherwise from built-in maps or rules keyed by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    /// <summary>The catalog of parts that the service publishes.</summary>
    public sealed class Catalog
    {
        /// <summary>The Dutch or the English text, as the launcher's language is; an empty one falls back to the other.</summary>
        public static string InLanguage(string nl, string en) =>
            T.Dutch ? (string.IsNullOrEmpty(nl) ? en : nl) : (string.IsNullOrEmpty(en) ? nl : en);
    }

    /// <summary>One version of one part as the catalog lists it.</summary>
    public sealed class PartVersion
    {
        public string Version, Date, NotesNl, NotesEn, Type, Opens, OutFor, Label;
        public bool NewCareer, CanHave;
        public Dictionary<string, string> Needs = new Dictionary<string, string>();
        public List<string> Tests = new List<string>();
        public ReleaseFile File;

        /// <summary>The notes in the chosen language.</summary>
        public string Notes => Catalog.InLanguage(NotesNl, NotesEn);
        public bool IsTest => Tests.Count > 0;
        /// <summary>The first non-empty note line; Points lists all of them as bullets.</summary>
        public string FirstPoint => (Notes ?? "").Split('\n').Select(l => l.Trim().TrimStart('-', '*', '•').Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        /// <summary>
        /// Lines are filtered before the leading marker is stripped, so a line holding only "-"
        /// still becomes a bare "• " bullet.
        /// </summary>
        public string Points => string.Join("\n", (Notes ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => "• " + l.TrimStart('-', '*', '•').Trim()));
        /// <summary>
        /// Gives "" when Date is missing or doesn't parse.
        /// </summary>
        public string DateText => DateTime.TryParse(Date, out var d) ? d.ToString("d MMM", T.Culture) : "";
        /// <summary>The local date the version opens on, or null when it has none.</summary>
        public string OpensText => DateTimeOffset.TryParse(Opens, out var o) ? o.LocalDateTime.ToString("d MMM", T.Culture) : null;
        /// <summary>
        /// Any Type other than "new" or "data", including null, shows as an update.
        /// </summary>
        public string TypeText => Type == "new" ? T.S("Nieuw", "New") : Type == "data" ? T.S("Data-update", "Data update") : T.S("Update", "Update");
    }

    /// <summary>One part within a group, with its version history from the catalog.</summary>
    public sealed class Part
    {
        public string Id, Group, TitleNl, TitleEn, AboutNl, AboutEn;
        public bool Optional, Toggle;
        public int Order;
        public JObject Raw;
        public List<PartVersion> Versions = new List<PartVersion>();

        public string Title => Catalog.InLanguage(TitleNl, TitleEn);
        public string About => Catalog.InLanguage(AboutNl, AboutEn);
        /// <summary>
        /// Target is the first version in list order that CanHave, or null if none can be had.
        /// </summary>
        public PartVersion Target => Versions.FirstOrDefault(v => v.CanHave);
        /// <summary>
        /// Newest is simply the list's first entry, null on an empty list.
        /// </summary>
        public PartVersion Newest => Versions.FirstOrDefault();
        /// <summary>The first version ahead of the target that can't be had.</summary>
        public PartVersion Locked => Versions.TakeWhile(v => !ReferenceEquals(v, Target)).FirstOrDefault(v => !v.CanHave);
        public bool Switchable => Optional || Toggle;
        /// <summary>Leagues for parts whose catalog entry doesn't name one, by part id.</summary>
        static readonly Dictionary<string, string> KnownLeague = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["kasteel"] = "Eredivisie", ["galgenwaard"] = "Eredivisie", ["rat-verlegh-stadion-nac"] = "Eredivisie",
            ["dordrecht"] = "keuken-kampioen-divisie", ["parkstad"] = "keuken-kampioen-divisie",
            ["gelredome-vitesse"] = "keuken-kampioen-divisie", ["de-vliert-fc-den-bosch"] = "keuken-kampioen-divisie",
        };
        /// <summary>
        /// The catalog value wins, then the map by id, then ""; the result is always trimmed.
        /// </summary>
        public string League => (Raw?["league"] as string
            ?? (KnownLeague.TryGetValue(Id ?? "", out var k) ? k : "")).Trim();
        /// <summary>Splits a title like "Name (Club)" at its last bracket into name and club; a
        /// club the catalog names itself takes precedence.</summary>
        public (string Name, string Club) NameAndClub
        {
            get
            {
                string title = Title ?? Id ?? "";
                string club = Raw?["club"] as string, name = title;
                // Example: "Stadion Noord (FC Noord)" splits into name "Stadion Noord" and club
                // "FC Noord". A title without a closing bracket, or starting with " (", is kept
                // whole.
                int open = title.LastIndexOf(" ("), close = title.EndsWith(")") ? title.Length - 1 : -1;
                if (open > 0 && close > open)
                { name = title.Substring(0, open).Trim(); club = club ?? title.Substring(open + 2, close - open - 2).Trim(); }
                return (name, club ?? "");
            }
        }
    }

    public sealed class PartGroup
    {
        public string Id, TitleNl, TitleEn, AboutNl, AboutEn;
        public int Order;
        public JObject Raw;
        public List<Part> Parts = new List<Part>();

        public string Title => Catalog.InLanguage(TitleNl, TitleEn);
        public string About => Catalog.InLanguage(AboutNl, AboutEn);
        /// <summary>The group's country code; catalogs without the field fall back to this map
        /// by group id.</summary>
        static readonly Dictionary<string, string> KnownLand = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["keuken-kampioen-divisie"] = "NL", ["brinemex"] = "NL", ["tweede-divisie"] = "NL", ["eredivisie"] = "NL", ["cpl"] = "BE",
        };
        /// <summary>
        /// Returns "" when neither the catalog nor the map gives a country; otherwise the code is
        /// trimmed and upper-cased.
        /// </summary>
        public string Land => (Raw?["land"] as string ?? (KnownLand.TryGetValue(Id ?? "", out var k) ? k : "")).Trim().ToUpperInvariant();

        /// <summary>The group this one builds on. Reads the catalog field when present; without it,
        /// tweede-divisie needs the keuken kampioen divisie and other groups need none.</summary>
        public string NeedsGroup => ((Raw?["needs_group"] as string)
            ?? (Id == "tweede-divisie" ? "keuken-kampioen-divisie" : "")).Trim();

        /// <summary>The group's short name; without one in the catalog, "BRINEMEX" for the keuken
        /// kampioen divisie and the title for the rest.</summary>
        public string Short => (Raw?["short"] as string)?.Length > 0 ? (string)Raw["short"] : (Id == "keuken-kampioen-divisie" || Id == "brinemex") ? "BRINEMEX" : Title;
        public bool IsStadiums => Id == "stadions" || string.Equals(Raw?["view"] as string, "stadions", StringComparison.OrdinalIgnoreCase);
    }
    public sealed class TestBuild
    {
        public string Id, Title, AboutNl, AboutEn;
        public string About => Catalog.InLanguage(AboutNl, AboutEn);
        public List<string> Files = new List<string>();
    }
    /// <summary>A code preview: its code, title, description, test id and what it contains.</summary>
    public sealed class CodePreview
    {
        public string Code, Title, AboutNl, AboutEn, TestId;
        public bool Joined;
        public string About => Catalog.InLanguage(AboutNl, AboutEn);
        /// <summary>Each contained item: its name, where it comes from, and its size.</summary>
        public List<(string Name, string From, string Size)> Contents = new List<(string, string, string)>();
    }
    /// <summary>One price level.</summary>
    public sealed class Tier
    {
        public string Id, Title;
        public int Cents;
        /// <summary>
        /// Example: 1250 cents gives "€12.50" and 500 gives "€5"; the decimal separator follows the
        /// current culture. Zero or negative shows the free text.
        /// </summary>
        public string Price => Cents > 0 ? "€" + (Cents % 100 == 0 ? (Cents / 100).ToString() : (Cents / 100.0).ToString("0.00")) : T.S("gratis", "free");
    }
}
