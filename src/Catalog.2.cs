/*
 * Data classes for a catalog of parts, part groups, versions, test builds, code previews and price
 * tiers, with read-only properties that get text through Catalog.InLanguage and build display
 * strings. A Part keeps its versions in list order and treats the first one as newest; Target and
 * Locked are both worked out from CanHave along that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTor
{
    // Een versie van een onderdeel.
    public sealed class PartVersion
    {
        /// <summary>
        /// Date and Opens stay raw strings and are parsed again on each read.
        /// </summary>
        public string Version, Date, NotesNl, NotesEn, Type, Opens, OutFor, Label;
        public bool NewCareer, CanHave;
        public ReleaseFile File;
        public Dictionary<string, string> Needs = new Dictionary<string, string>();
        public List<string> Tests = new List<string>();
        public string Notes { get { return Catalog.InLanguage(NotesNl, NotesEn); } }

        public bool IsTest { get { return Tests.Count > 0; } }

        // Eerste punt uit de aantekeningen.
        public string FirstPoint
        {
            get
            {
                // For example, notes "\n - \n* Faster load" give "Faster load": the first line is
                // empty, and the second trims to empty once the "-" is removed.
                var line = (Notes ?? "").Split('\n');
                foreach (var l in line)
                {
                    var t = l.Trim().TrimStart('-', '*', '•').Trim();
                    if (t.Length > 0) return t;
                }
                return "";
            }
        }

        // Alle punten onder elkaar, elk met een opsommingsteken.
        public string Points
        {
            get
            {
                var parts = new List<string>();
                foreach (var l in (Notes ?? "").Split('\n'))
                {
                    var t = l.Trim();
                    // Unlike FirstPoint, a line holding only a bullet sign still yields a lone "•
                    // ".
                    if (t.Length > 0) parts.Add("• " + t.TrimStart('-', '*', '•').Trim());
                }
                return string.Join("\n", parts);
            }
        }

        public string DateText
        {
            get
            {
                DateTime d;
                // Date is parsed with the current culture; a value that will not parse gives "",
                // whereas OpensText gives null.
                return DateTime.TryParse(Date, out d) ? d.ToString("d MMM", T.Culture) : "";
            }
        }

        // Het moment uit Opens, in lokale tijd.
        public string OpensText
        {
            get
            {
                DateTimeOffset at;
                // The offset in the text is kept while parsing, and the moment is then shown in
                // local time.
                return DateTimeOffset.TryParse(Opens, out at) ? at.LocalDateTime.ToString("d MMM", T.Culture) : null;
            }
        }

        /// <summary>
        /// "new" and "data" are matched exactly and case-sensitively; any other value, including
        /// null, gives the third pair.
        /// </summary>
        public string TypeText { get { return Type == "new" ? T.S("Nieuw", "New") : Type == "data" ? T.S("Data-update", "Data update") : T.S("Update", "Update"); } }
    }

    public sealed class Part
    {
        public string Id, Group;
        public string TitleNl, TitleEn, AboutNl, AboutEn;
        public bool Optional, Toggle;
        public int Order;
        public List<PartVersion> Versions = new List<PartVersion>();
        public JObject Raw;

        public string Title { get { return Catalog.InLanguage(TitleNl, TitleEn); } }
        public string About { get { return Catalog.InLanguage(AboutNl, AboutEn); } }

        /// <summary>
        /// Null when no version has CanHave.
        /// </summary>
        public PartVersion Target { get { return Versions.FirstOrDefault(v => v.CanHave); } }
        public PartVersion Newest { get { return Versions.FirstOrDefault(); } }

        // De eerste versie vóór Target die niet gekozen mag worden.
        public PartVersion Locked
        {
            get
            {
                // With versions A (no), B (yes) and C (no), Target is B and Locked is A; if Target
                // is the first version this is null, and if Target is null every version is
                // searched.
                return Versions.TakeWhile(v => v != Target).FirstOrDefault(v => !v.CanHave);
            }
        }

        public bool Switchable { get { return Optional || Toggle; } }
    }

    public sealed class PartGroup
    {
        public string Id;
        public string TitleNl, TitleEn, AboutNl, AboutEn;
        public int Order;
        public List<Part> Parts = new List<Part>();
        public JObject Raw;

        public string Title { get { return Catalog.InLanguage(TitleNl, TitleEn); } }
        public string About { get { return Catalog.InLanguage(AboutNl, AboutEn); } }
    }

    public sealed class TestBuild
    {
        public string Id, Title, AboutNl, AboutEn;
        public List<string> Files = new List<string>();
        public string About { get { return Catalog.InLanguage(AboutNl, AboutEn); } }
    }

    public sealed class CodePreview
    {
        public string Code, Title, AboutNl, AboutEn;
        public bool Joined;
        public List<(string File, string Empty, string Full)> Contents = new List<(string, string, string)>();
        public string About { get { return Catalog.InLanguage(AboutNl, AboutEn); } }
    }

    public sealed class Tier
    {
        public string Id, Title;
        public int Cents;
        /// <summary>
        /// 1200 cents gives "€12" and 1250 gives "€12.50", with the current culture's decimal
        /// separator; zero or a negative amount gives the free pair.
        /// </summary>
        public string Price { get { return Cents > 0 ? "€" + (Cents % 100 == 0 ? (Cents / 100).ToString() : (Cents / 100.0).ToString("0.00")) : T.S("gratis", "free"); } }
    }
}
