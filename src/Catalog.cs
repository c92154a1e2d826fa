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
        /// <summary>The catalog the launcher works with now; null before one is loaded or offline.</summary>
        public static Catalog Current;
        /// <summary>The tier the creator asks to see the launcher as, or null for their own view.</summary>
        public static string ViewAs;
        /// <summary>What the player switched on and off: groups, parts and the automatic adding of new parts.</summary>
        public static readonly Picks Choices = new Picks();

        public List<PartGroup> Groups = new List<PartGroup>();
        public List<TestBuild> Tests = new List<TestBuild>();
        public List<Tier> Tiers = new List<Tier>();
        /// <summary>Who the catalog is for: the signed-in member, or the tier viewed as. Null when signed out.</summary>
        public Member Member;
        /// <summary>The signed-in account itself, also while viewing as another tier.</summary>
        public Member Account;
        /// <summary>The tier the service gave this catalog for while viewing as, or null.</summary>
        public string AsTier;
        /// <summary>The catalog's text as read; equal text gives an equal fingerprint.</summary>
        public string Fingerprint;

        /// <summary>Every part of every group, in group order.</summary>
        public List<Part> Parts => Groups.SelectMany(g => g.Parts).ToList();
        /// <summary>True when the service gave the catalog as another tier sees it.</summary>
        public bool ViewingAs => !string.IsNullOrEmpty(AsTier);

        /// <summary>The Dutch or the English text, as the launcher's language is; an empty one falls back to the other.</summary>
        public static string InLanguage(string nl, string en) =>
            T.Dutch ? (string.IsNullOrEmpty(nl) ? en : nl) : (string.IsNullOrEmpty(en) ? nl : en);

        /// <summary>A tier's name for the view-as texts: its title from the catalog, else the access it stands for.</summary>
        public string ViewAsText(string tier)
        {
            var t = Tiers.FirstOrDefault(x => string.Equals(x.Id, tier, StringComparison.OrdinalIgnoreCase));
            if (t != null) return t.Title;
            return tier == "none" ? T.S("geen lid", "not a member") : string.IsNullOrEmpty(tier) || tier == "free" ? T.S("gratis lid", "free member") : tier;
        }

        /// <summary>
        /// Whether the running launcher is older than a version's needs.launcher. Missing parts count
        /// as 0, so "4.2" is met by 4.2.0 and "5" is not; a need that doesn't read as a version asks nothing.
        /// </summary>
        public static bool LauncherTooOld(string need)
        {
            var parts = (need ?? "").Trim().Split('.');
            if (parts.Length == 0 || parts.Length > 4 || !parts.All(x => int.TryParse(x, out var n) && n >= 0)) return false;
            var n3 = parts.Select(int.Parse).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
            var av = typeof(Catalog).Assembly.GetName().Version;
            var have = new Version(av.Major, av.Minor, Math.Max(av.Build, 0));
            return new Version(n3[0], n3[1], n3[2]) > have;
        }

        // ------------------------------------------------------------------ reading

        static string S(JObject o, string k) => o?[k] as string;
        static bool B(JObject o, string k) => o?[k] is bool b && b;
        static int I(JObject o, string k) => int.TryParse((o?[k] as JNumber)?.Text, out var n) ? n : 0;
        static long L(JObject o, string k) => long.TryParse((o?[k] as JNumber)?.Text, out var n) ? n : 0;
        static IEnumerable<JObject> Objects(JObject o, string k) => (o?[k] as List<object> ?? new List<object>()).OfType<JObject>();
        static IEnumerable<string> Strings(JObject o, string k) => (o?[k] as List<object> ?? new List<object>()).OfType<string>();


        /// <summary>
        /// Reads the catalog the service sends. Groups list their parts by id; a part without an id,
        /// or that no group lists or names, is left out. A file's link is always made from
        /// <paramref name="baseUrl"/>, never taken from the catalog, and only a plain file name is a file.
        /// </summary>
        public static Catalog Parse(JObject doc, string baseUrl)
        {
            var c = new Catalog { Fingerprint = Json.Write(doc) };
            var parts = new List<Part>();
            foreach (var o in Objects(doc, "parts"))
            {
                var id = S(o, "id");
                if (string.IsNullOrEmpty(id) || parts.Any(x => x.Id == id)) continue;
                var p = new Part
                {
                    Id = id, Group = S(o, "group"), TitleNl = S(o, "title"), TitleEn = S(o, "title_en"),
                    AboutNl = S(o, "about"), AboutEn = S(o, "about_en"),
                    Optional = B(o, "optional"), Toggle = B(o, "toggle"), Order = I(o, "order"), Raw = o
                };
                foreach (var vo in Objects(o, "versions"))
                {
                    var v = new PartVersion
                    {
                        Version = S(vo, "version"), Date = S(vo, "date"), NotesNl = S(vo, "notes"), NotesEn = S(vo, "notes_en"),
                        Type = S(vo, "type"), Opens = S(vo, "opens"), OutFor = S(vo, "out_for"), Label = S(vo, "label"),
                        NewCareer = B(vo, "new_career"), CanHave = B(vo, "can_have")
                    };
                    if (vo["needs"] is JObject needs)
                        foreach (var kv in needs.Items) if (kv.Value is string sv) v.Needs[kv.Key] = sv;
                    v.Tests.AddRange(Strings(vo, "tests"));
                    var fo = vo["file"] as JObject;
                    var name = S(fo, "name");
                    if (fo != null && Backend.SafeFileName(name))
                        v.File = new ReleaseFile
                        {
                            Name = name, Sha256 = S(fo, "sha256"), Size = L(fo, "size"), Optional = p.Optional,
                            NewCareer = v.NewCareer, OutFor = v.OutFor, Opens = v.Opens,
                            Url = (baseUrl ?? "").TrimEnd('/') + "/v2/file/" + Uri.EscapeDataString(name)
                        };
                    p.Versions.Add(v);
                }
                parts.Add(p);
            }
            foreach (var o in Objects(doc, "groups"))
            {
                var id = S(o, "id");
                if (string.IsNullOrEmpty(id) || c.Groups.Any(x => x.Id == id)) continue;
                var g = new PartGroup
                {
                    Id = id, TitleNl = S(o, "title"), TitleEn = S(o, "title_en"), AboutNl = S(o, "about"), AboutEn = S(o, "about_en"),
                    Order = I(o, "order"), Raw = o
                };
                // The group's own list sets the order; parts naming the group but missing from its
                // list follow.
                foreach (var pid in Strings(o, "parts"))
                {
                    var p = parts.FirstOrDefault(x => x.Id == pid);
                    if (p == null) continue;
                    parts.Remove(p);
                    p.Group = id;
                    g.Parts.Add(p);
                }
                c.Groups.Add(g);
            }
            foreach (var p in parts.ToList())
            {
                var g = c.Groups.FirstOrDefault(x => x.Id == p.Group);
                if (g != null) g.Parts.Add(p);
            }
            foreach (var o in Objects(doc, "tests"))
            {
                var t = new TestBuild { Id = S(o, "id"), Title = S(o, "title") ?? "", AboutNl = S(o, "about"), AboutEn = S(o, "about_en") };
                t.Files.AddRange(Strings(o, "files"));
                c.Tests.Add(t);
            }
            foreach (var o in Objects(doc, "tiers"))
                c.Tiers.Add(new Tier { Id = S(o, "id"), Title = S(o, "title") ?? "", Cents = I(o, "cents") });
            c.Member = Backend.ToMember(doc?["member"] as JObject);
            c.Account = Backend.ToMember(doc?["account"] as JObject) ?? c.Member;
            c.AsTier = S(doc, "view_as");
            return c;
        }

        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        static string CacheFile => Path.Combine(Backend.AppData, "catalog.json");

        /// <summary>
        /// Fetches the catalog for whoever is signed in (as ViewAs sees it, when set). Your own view is
        /// kept as the cache that Cached shows at the next start.
        /// </summary>
        public static async System.Threading.Tasks.Task<Catalog> Load(Backend backend, System.Threading.CancellationToken cancel)
        {
            var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                backend.Url + "/v2/catalog?game=FC27" + (ViewAs != null ? "&as=" + Uri.EscapeDataString(ViewAs) : ""));
            var token = backend.Token;
            if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            string text;
            using (var r = await http.SendAsync(req, cancel))
            {
                r.EnsureSuccessStatusCode();
                text = await r.Content.ReadAsStringAsync();
            }
            var doc = Json.Parse(text) as JObject ?? throw new FormatException(T.S("De catalogus is geen JSON-object.", "The catalogue is no JSON object."));
            var c = Parse(doc, backend.Url);
            if (ViewAs == null)
                try
                {
                    var cache = new JObject { ["url"] = backend.Url, ["catalog"] = doc };
                    Directory.CreateDirectory(Backend.AppData);
                    File.WriteAllText(CacheFile, Json.Write(cache));
                }
                catch (Exception) { }
            return c;
        }

        /// <summary>The catalog last loaded from this service, or null when there is none or it doesn't read.</summary>
        public static Catalog Cached(string url)
        {
            try
            {
                var cache = Json.Parse(File.ReadAllText(CacheFile)) as JObject;
                if (cache == null || S(cache, "url") != url || !(cache["catalog"] is JObject doc)) return null;
                return Parse(doc, url);
            }
            catch (Exception) { return null; }
        }

        // ------------------------------------------------------------------ on the PC

        /// <summary>The version of the part that is ticked in FIFA Mod Manager and in its Mods folder; null when none the catalog lists is.</summary>
        public static PartVersion Installed(Part p, Env env, HashSet<string> enabled)
        {
            if (env?.FmmDir == null || enabled == null) return null;
            return p.Versions.FirstOrDefault(v => v.File != null && enabled.Contains(v.File.Name)
                && File.Exists(Path.Combine(env.FmmModsDir, v.File.Name)));
        }

        /// <summary>"BRINEMEX27-commentary" for "BRINEMEX27-commentary-1.0.2.fifamod": a release's name without its version.</summary>
        static string Stem(string fileName)
        {
            var m = System.Text.RegularExpressions.Regex.Match(fileName ?? "", @"^(.+?)-\d+(?:\.\d+)*(?:-rc\d+)?\.fifamod$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// The player's own builds of parts that are on: a mod named after a part's file
        /// ("BRINEMEX27-commentary-v4-test1.fifamod" for "BRINEMEX27-commentary-1.0.2.fifamod")
        /// that is no release of it. With the part's release also on, the build is on top; with it
        /// off, the build stands in for the part. Keyed by the kind of the part's file.
        /// </summary>
        List<(Part Part, string Kind, string Own, bool ReleaseOn)> OwnBuilds(Env env)
        {
            var found = new List<(Part, string, string, bool)>();
            if (env?.FmmDir == null) return found;
            var mods = Setup.GetConfiguredMods(env);
            var on = mods.Where(m => m.Item3 && File.Exists(m.Item2)).Select(m => m.Item1).ToList();
            var stems = Parts.Select(p => (p, file: (p.Target ?? p.Newest)?.File ?? p.Versions.Select(v => v.File).FirstOrDefault(f => f != null)))
                .Where(x => x.file != null && Stem(x.file.Name) != null)
                .Select(x => (x.p, x.file.Kind, stem: Stem(x.file.Name))).ToList();
            foreach (var name in on)
            {
                // A release of the part is no own build, listed or not.
                if (Stem(name) != null) continue;
                // The longest stem wins, so "X-data-extra-test1" belongs to X-data-extra, not to X-data.
                var hit = stems.Where(s => name.StartsWith(s.stem + "-", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.stem.Length).FirstOrDefault();
                if (hit.p == null || found.Any(f => f.Item1 == hit.p)) continue;
                bool releaseOn = hit.p.Versions.Any(v => v.File != null && on.Contains(v.File.Name, StringComparer.OrdinalIgnoreCase));
                found.Add((hit.p, hit.Kind, name, releaseOn));
            }
            return found;
        }

        /// <summary>Own builds that stand in for a part whose release is off: the part's kind → the build's file name.</summary>
        public Dictionary<string, string> OverridesOn(Env env) =>
            OwnBuilds(env).Where(o => !o.ReleaseOn).ToDictionary(o => o.Kind, o => o.Own, StringComparer.OrdinalIgnoreCase);

        /// <summary>Own builds that are on beside the part's release: the part's kind → the build's file name.</summary>
        public Dictionary<string, string> OnTop(Env env) =>
            OwnBuilds(env).Where(o => o.ReleaseOn).ToDictionary(o => o.Kind, o => o.Own, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What an install would change: a wanted part to its target version (Had null when none is
        /// on), a part no longer wanted out (Want null). A part an own build stands in for is left
        /// alone, and a version newer than the target is not taken back.
        /// </summary>
        public List<(Part Part, PartVersion Had, PartVersion Want)> Changes(Env env)
        {
            var list = new List<(Part, PartVersion, PartVersion)>();
            if (env?.FmmDir == null) return list;
            var enabled = Setup.Enabled(env);
            var stand = OverridesOn(env);
            foreach (var p in Parts)
            {
                var had = Installed(p, env, enabled);
                var want = p.Target;
                if (!Choices.Wanted(p))
                {
                    if (had != null) list.Add((p, had, null));
                    continue;
                }
                if (want?.File == null || stand.ContainsKey(want.File.Kind)) continue;
                if (had == null || p.Versions.IndexOf(had) > p.Versions.IndexOf(want)) list.Add((p, had, want));
            }
            return list;
        }

        /// <summary>True when a change brings a version, or skips over one, that needs a new career.</summary>
        public static bool NewCareer(IEnumerable<(Part Part, PartVersion Had, PartVersion Want)> changes) =>
            changes.Any(c => c.Want != null && c.Part.Versions
                .Skip(Math.Max(0, c.Part.Versions.IndexOf(c.Want)))
                .TakeWhile(v => !ReferenceEquals(v, c.Had))
                .Where(v => c.Had != null || ReferenceEquals(v, c.Want))
                .Any(v => v.NewCareer || (v.File?.NewCareer ?? false)));

        /// <summary>
        /// The headline and text of the update card: what comes in, what goes out, and which own
        /// builds stay on top of their part.
        /// </summary>
        public static (string, string) UpdateCard(List<(Part Part, PartVersion Had, PartVersion Want)> changes, bool noneWanted, Dictionary<string, string> onTop = null)
        {
            int ins = changes.Count(c => c.Want != null);
            string title = noneWanted ? T.S("Alles staat uit", "Everything is off")
                : ins == 1 && changes.Count == 1 ? T.S("Update: " + changes[0].Part.Title, "Update: " + changes[0].Part.Title)
                : T.S(changes.Count + " wijzigingen klaar", changes.Count + " changes ready");
            var lines = new List<string>();
            foreach (var c in changes)
                lines.Add(c.Want != null
                    ? "• " + c.Part.Title + " v" + c.Want.Version + (c.Had != null ? T.S(" (was v" + c.Had.Version + ")", " (was v" + c.Had.Version + ")") : T.S(" (nieuw)", " (new)"))
                    : "• " + c.Part.Title + T.S(" gaat eruit", " comes out"));
            foreach (var kv in onTop ?? new Dictionary<string, string>())
            {
                var part = changes.FirstOrDefault(c => (c.Want ?? c.Had)?.File != null
                    && string.Equals((c.Want ?? c.Had).File.Kind, kv.Key, StringComparison.OrdinalIgnoreCase)).Part;
                if (part == null) continue;
                var own = Path.GetFileNameWithoutExtension(kv.Value);
                lines.Add(T.S("Je eigen " + own + " blijft erboven staan.", "Your own " + own + " stays on top."));
            }
            if (noneWanted) lines.Insert(0, T.S("Je hebt geen onderdelen gekozen; de launcher haalt ze uit FIFA Mod Manager.",
                "You chose no parts; the launcher takes them out of FIFA Mod Manager."));
            return (title, string.Join("\n", lines));
        }

        /// <summary>Every version of every part, the newest date first; versions without a date last.</summary>
        public IEnumerable<(Part P, PartVersion V)> Updates() =>
            Parts.SelectMany(p => p.Versions.Select(v => (P: p, V: v)))
                .OrderByDescending(x => DateTime.TryParse(x.V.Date, out var d) ? d : DateTime.MinValue);

        /// <summary>Whether the test build holds a version of this part.</summary>
        public static bool TestOf(TestBuild t, Part p) => p.Versions.Any(v => InTest(t, v));

        static bool InTest(TestBuild t, PartVersion v) =>
            (t.Id != null && v.Tests.Contains(t.Id, StringComparer.OrdinalIgnoreCase))
            || (v.File != null && t.Files.Contains(v.File.Name, StringComparer.OrdinalIgnoreCase));

        /// <summary>The parts in a test build, each with the newest of its versions that the build holds.</summary>
        public List<(Part Part, PartVersion Ver)> Contents(TestBuild t) =>
            Parts.Select(p => (Part: p, Ver: p.Versions.FirstOrDefault(v => InTest(t, v)))).Where(x => x.Ver != null).ToList();

        /// <summary>
        /// The catalog as one release to install: every part's target file, wanted while the part is
        /// chosen; the files of parts no longer wanted come along unwanted, so the install takes them out.
        /// </summary>
        public Release AsRelease()
        {
            var r = new Release { PostId = "catalog", Title = T.S("ZENDETIA-onderdelen", "ZENDETIA parts"), Version = "", Notes = "", Opens = "", OutFor = "", Url = "", Badge = "", CanView = true };
            foreach (var p in Parts)
            {
                var f = p.Target?.File;
                if (f == null) continue;
                var part = p;
                r.Files.Add(new ReleaseFile
                {
                    Name = f.Name, Sha256 = f.Sha256, Size = f.Size, Optional = p.Switchable, From = f.From, Url = f.Url,
                    ExtraLabel = f.ExtraLabel, NewCareer = p.Target.NewCareer || f.NewCareer, OutFor = f.OutFor, Opens = f.Opens,
                    WantedBy = () => Choices.Wanted(part)
                });
            }
            return r;
        }

        /// <summary>
        /// The player's switches, kept in choices.json in the launcher's data folder. Groups start
        /// on; parts that must come with their group are always on while it is; a part you can
        /// switch starts off, unless its group adds new parts by itself.
        /// </summary>
        public sealed class Picks
        {
            Dictionary<string, bool> groups, parts, auto;
            static string File_ => Path.Combine(Backend.AppData, "choices.json");

            void Read()
            {
                if (groups != null) return;
                groups = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                parts = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                auto = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var doc = Json.Parse(File.ReadAllText(File_)) as JObject;
                    foreach (var (key, into) in new[] { ("groups", groups), ("parts", parts), ("auto", auto) })
                        if (doc?[key] is JObject o)
                            foreach (var kv in o.Items) if (kv.Value is bool b) into[kv.Key] = b;
                }
                catch (Exception) { }
            }

            void Save()
            {
                try
                {
                    var doc = new JObject();
                    foreach (var (key, from) in new[] { ("groups", groups), ("parts", parts), ("auto", auto) })
                    {
                        var o = new JObject();
                        foreach (var kv in from) o[kv.Key] = kv.Value;
                        doc[key] = o;
                    }
                    Directory.CreateDirectory(Backend.AppData);
                    File.WriteAllText(File_, Json.Write(doc));
                }
                catch (Exception) { }
            }

            /// <summary>The group's own switch; on unless switched off.</summary>
            public bool GroupOn(string id) { Read(); return !groups.TryGetValue(id ?? "", out var on) || on; }

            /// <summary>
            /// The group is on, and so is every group it plays on. The depth stops a catalog whose
            /// groups need each other in a circle.
            /// </summary>
            public bool GroupLive(string id, int depth = 0)
            {
                if (!GroupOn(id)) return false;
                var needs = Current?.Groups.FirstOrDefault(g => g.Id == id)?.NeedsGroup;
                return string.IsNullOrEmpty(needs) || (depth < 8 && GroupLive(needs, depth + 1));
            }

            /// <summary>Whether the group switches on new parts by itself as they come out.</summary>
            public bool AutoOn(string id) { Read(); return auto.TryGetValue(id ?? "", out var on) && on; }

            /// <summary>Whether the part is to be installed.</summary>
            public bool Wanted(Part p)
            {
                if (p == null || !GroupLive(p.Group)) return false;
                if (!p.Switchable) return true;
                Read();
                return parts.TryGetValue(p.Id ?? "", out var on) ? on : AutoOn(p.Group);
            }

            public void SetGroup(string id, bool on) { Read(); groups[id ?? ""] = on; Save(); }
            public void SetPart(Part p, bool on) { Read(); parts[p.Id ?? ""] = on; Save(); }
            public void SetAuto(string id, bool on) { Read(); auto[id ?? ""] = on; Save(); }

            /// <summary>All switches as one line, equal for equal choices.</summary>
            public string State
            {
                get
                {
                    Read();
                    string Line(Dictionary<string, bool> d) => string.Join(",", d.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + "=" + (kv.Value ? 1 : 0)));
                    return Line(groups) + "|" + Line(parts) + "|" + Line(auto);
                }
            }

            /// <summary>
            /// Takes over what is on the PC: a part you can switch that you never switched, yet that
            /// is installed, counts as switched on.
            /// </summary>
            public void Adopt(Catalog catalog, Env env)
            {
                if (catalog == null || env?.FmmDir == null) return;
                Read();
                HashSet<string> enabled;
                try { enabled = Setup.Enabled(env); } catch (Exception) { return; }
                bool changed = false;
                foreach (var p in catalog.Parts.Where(x => x.Switchable && x.Id != null && !parts.ContainsKey(x.Id)))
                    if (Installed(p, env, enabled) != null) { parts[p.Id] = true; changed = true; }
                if (changed) Save();
            }
        }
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
