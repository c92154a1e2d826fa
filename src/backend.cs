using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace IxdeTor;

/// <summary>
/// Talks to the mod's web service. It handles the Patreon login, the releases a member may download,
/// tester codes, log uploads and the file downloads themselves. Every download is checked against
/// the sha256 the service publishes.
/// </summary>
public sealed class Backend
{
    public const string DefaultUrl = "https://mods.example";
    public const string PatreonUrl = "https://www.patreon.com/example";
    public readonly string Url;
    private static readonly HttpClient http;
    private static bool askedFresh;
    /// <summary>kind → (title, group) published alongside the releases.</summary>
    public static volatile Dictionary<string, (string Title, string Group)> Objects =
        new(StringComparer.OrdinalIgnoreCase);

    static Backend()
    {
        // Added to the enabled protocols rather than replacing them, so .NET Framework can reach
        // HTTPS services that require TLS 1.2.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // No client timeout: large downloads can run long, so requests end only through their
        // cancellation token.
        http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BRINEMEX-Launcher/" + typeof(Backend).Assembly.GetName().Version);
    }

    public Backend()
    {
        // The trailing slash is trimmed because every path below is appended with a leading "/".
        Url = (Environment.GetEnvironmentVariable("BRINEMEX_BACKEND") ?? DefaultUrl).TrimEnd('/');
    }

    /// <summary>
    /// False while the address still contains the placeholder "REPLACE".
    /// </summary>
    public bool Configured => !Url.Contains("REPLACE");

    /// <summary>The launcher's data folder, unless BRINEMEX_LAUNCHER_DATA points elsewhere.</summary>
    public static string AppData =>
        Environment.GetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA")
        ?? Path.Combine(Brand.LocalAppData, "ZENDETIA Launcher");

    private static string SessionFile => Path.Combine(AppData, "session.bin");

    /// <summary>The Patreon login, encrypted to this Windows account. Null when signed out.</summary>
    public string? Token
    {
        // Any failure reads as signed out. That includes a missing file and data protected for
        // another Windows account.
        get
        {
            try
            {
                var cipher = File.ReadAllBytes(SessionFile);
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception) { return null; }
        }
        set
        {
            // Null signs out by removing the file. A failed delete is ignored.
            if (value == null)
            {
                try { File.Delete(SessionFile); } catch (Exception) { }
                return;
            }
            Directory.CreateDirectory(AppData);
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SessionFile, cipher);
        }
    }

    /// <summary>Opens the browser and waits for the token to come back; true once signed in.</summary>
    public async Task<bool> Login(Action<string> openUrl, System.Threading.CancellationToken cancel)
    {
        // Port 0 lets Windows pick a free port on loopback only. The chosen port is then passed to
        // the service in the login address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            string nonce = Nonce();
            openUrl($"{Url}/login?port={port}&nonce={nonce}");
            // Disposed before the finally runs, so cancelling after the return does not stop the
            // listener twice through this hook.
            using var stop = cancel.Register(() => listener.Stop());

            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (cancel.IsCancellationRequested) { return false; }

                using (client)
                {
                    var stream = client.GetStream();
                    var request = ReadRequestLine(stream);   // GET /done?token=..&nonce=.. HTTP/1.1
                    var parts = request.Split(' ');
                    if (parts.Length < 2 || !parts[1].StartsWith("/done"))
                    {
                        Respond(stream, 404, "");            // the browser's own favicon, etc.
                        continue;
                    }
                    var query = Query(parts[1]);
                    query.TryGetValue("token", out var token);
                    query.TryGetValue("nonce", out var gotNonce);
                    bool ok = token != null && gotNonce == nonce;
                    Respond(stream, 200, Page(ok));
                    // A callback carrying another nonce still gets the failure page, and the loop
                    // keeps listening. Only our nonce ends the sign-in. It returns false when that
                    // callback has no token.
                    if (gotNonce != nonce) continue;         // not ours, keep waiting
                    if (ok) Token = token;
                    return ok;
                }
            }
        }
        finally { listener.Stop(); }
    }

    private static string Nonce()
    {
        var bytes = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Array.ConvertAll(bytes, b => chars[b % chars.Length]));
    }

    /// <summary>The first line of an HTTP request. Reading stops at CRLFCRLF, and a read timeout
    /// keeps a slow or empty connection from hanging the sign-in.</summary>
    private static string ReadRequestLine(Stream s)
    {
        var one = new byte[1];
        var sb = new StringBuilder();
        s.ReadTimeout = 5000;
        try
        {
            // Reading one byte at a time takes nothing past the headers. The 16384 cap bounds what
            // a client can make us buffer.
            while (sb.Length < 16384 && s.Read(one, 0, 1) == 1)
            {
                sb.Append((char)one[0]);
                if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") break;
            }
        }
        catch (IOException) { /* timeout: return whatever arrived */ }
        var all = sb.ToString();
        // Only the request line is wanted: everything from the first CR on is dropped.
        int end = all.IndexOf('\r');
        return end < 0 ? all : all.Substring(0, end);
    }

    private static Dictionary<string, string> Query(string target)
    {
        var q = new Dictionary<string, string>();
        int i = target.IndexOf('?');
        if (i < 0) return q;
        foreach (var pair in target.Substring(i + 1).Split('&'))
        {
            int eq = pair.IndexOf('=');
            // Pairs with no "=" or an empty name are skipped. A repeated name keeps its last
            // value. The '+' is read as a space in values only.
            if (eq > 0) q[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        return q;
    }

    private static void Respond(Stream s, int status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        s.Write(head, 0, head.Length);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    private static string Page(bool ok)
    {
        string headline = ok ? T.S("Je bent ingelogd", "You are logged in") : T.S("Inloggen is niet gelukt", "Logging in did not work");
        string sub = ok ? T.S("Ga terug naar de BRINEMEX Launcher. Dit tabblad mag je sluiten.", "Go back to the BRINEMEX Launcher. You can close this tab.")
                        : T.S("Probeer het opnieuw vanuit de BRINEMEX Launcher.", "Try again from the BRINEMEX Launcher.");
        string mark = ok ? "&#10003;" : "!";
        string colour = ok ? "#2bd47d" : "#db0c23";
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>BRINEMEX Launcher</title>"
             + "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#0e0e10;font-family:'Segoe UI Variable Text','Segoe UI',sans-serif;color:#ededf0}"
             + ".card{background:#17171a;border:1px solid #2a2a30;border-radius:18px;padding:40px 48px;max-width:420px;text-align:center;box-shadow:0 20px 60px #0008}"
             + ".brand{font-size:12px;font-weight:700;letter-spacing:.12em;color:#ff4d5e;margin-bottom:22px}"
             + ".mark{width:64px;height:64px;border-radius:50%;margin:0 auto 20px;background:" + colour + ";color:#0e0e10;font-size:34px;font-weight:700;line-height:64px}"
             + "h1{font-size:24px;font-weight:600;margin:0 0 10px}p{color:#9a9aa5;margin:0;line-height:1.5}"
             + ".bar{height:4px;border-radius:2px;background:#db0c23;width:56px;margin:26px auto 0}</style></head><body>"
             + "<div class=\"card\"><div class=\"brand\">KEUKEN KAMPIOEN DIVISIE</div>"
             + $"<div class=\"mark\">{mark}</div><h1>{headline}</h1><p>{sub}</p><div class=\"bar\"></div></div></body></html>";
    }

    internal static string LoginPage(bool ok) => Page(ok);

    private async Task<JObject?> Get(string path, System.Threading.CancellationToken cancel)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, Url + path);
        var t = Token;
        if (t != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        using var r = await http.SendAsync(req, cancel);
        // A 401 returns null, which callers take as not signed in. Any other failure status
        // throws.
        if (r.StatusCode == HttpStatusCode.Unauthorized) return null;
        r.EnsureSuccessStatusCode();
        return Json.Parse(await r.Content.ReadAsStringAsync()) as JObject;
    }

    private static string? S(JObject? o, string k) => o?[k] as string;

    internal static Member? ToMember(JObject? m) => m == null
        ? null
        : new Member { Name = S(m, "name"), Access = S(m, "access"), Tier = S(m, "tier") };

    /// <summary>Posts a status report to the worker. The response is not looked at.</summary>
    public async Task Ping(JObject body, System.Threading.CancellationToken cancel)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/ping")
        {
            Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json")
        };
        var t = Token;
        if (t != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        // The response is disposed unread, and its status is ignored.
        using var r = await http.SendAsync(req, cancel);
    }

    /// <summary>Uploads a zip of logs and returns the short code the worker hands back.
    /// Needs a Patreon login.</summary>
    public async Task<string> UploadLogs(byte[] zip, System.Threading.CancellationToken cancel)
    {
        string t = Token ?? throw new UnauthorizedAccessException(T.S("Log eerst in met Patreon.", "Log in with Patreon first."));
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/logs") { Content = new ByteArrayContent(zip) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        using var r = await http.SendAsync(req, cancel);
        JObject? body = null;
        // The body is parsed before the status check so the service's own error text can be shown.
        // A body that is not JSON leaves it null.
        try { body = Json.Parse(await r.Content.ReadAsStringAsync()) as JObject; } catch (Exception) { }
        if (r.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException(T.S("Je Patreon-login is verlopen: log opnieuw in.", "Your Patreon login expired: log in again."));
        // Success also requires a "code" in the body. Without one it is reported as a failure.
        if (!r.IsSuccessStatusCode || S(body, "code") == null)
            throw new InvalidOperationException(S(body, "error") ?? $"HTTP {(int)r.StatusCode}");
        return S(body, "code")!;
    }

    /// <summary>Joins a test with a code and returns the test's title.</summary>
    public async Task<string> RedeemCode(string code, System.Threading.CancellationToken cancel)
    {
        var body = new JObject { ["code"] = code ?? "" };
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/v2/code");
        req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
        var json = await CodeRequest(req, cancel);
        return S((JObject)json["test"]!, "title") ?? "";
    }

    /// <summary>What a code stands for, without joining the test.</summary>
    public async Task<CodePreview> PreviewCode(string code, System.Threading.CancellationToken cancel)
    {
        var json = await CodeRequest(new HttpRequestMessage(HttpMethod.Get, Url + "/v2/code?code=" + Uri.EscapeDataString(code ?? "")), cancel);
        var t = (JObject)json["test"]!;
        var preview = new CodePreview
        {
            Code = code,
            Joined = json["joined"] is bool j && j,
            Title = S(t, "title") ?? "",
            AboutNl = S(t, "about") ?? "",
            AboutEn = S(t, "about_en"),
        };
        foreach (var c in (t["contents"] as List<object>) ?? new List<object>())
            if (c is JObject o) preview.Contents.Add(
                (Catalog.InLanguage(S(o, "group") ?? "", S(o, "group_en")),
                 Catalog.InLanguage(S(o, "part") ?? "", S(o, "part_en")),
                 S(o, "version") ?? ""));
        return preview;
    }

    private async Task<JObject> CodeRequest(HttpRequestMessage req, System.Threading.CancellationToken cancel)
    {
        string t = Token ?? throw new UnauthorizedAccessException(T.S("Log eerst in met Patreon.", "Log in with Patreon first."));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        using var r = await http.SendAsync(req, cancel);
        JObject? body = null;
        try { body = Json.Parse(await r.Content.ReadAsStringAsync()) as JObject; } catch (Exception) { }
        if (r.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException(T.S("Je Patreon-login is verlopen: log opnieuw in.", "Your Patreon login expired: log in again."));
        // Success requires a "test" object. RedeemCode and PreviewCode cast json["test"] on that
        // basis.
        if (r.IsSuccessStatusCode && body?["test"] is JObject) return body;
        string? why = S(body, "error");
        switch (why)
        {
            case "unknown":
                throw new InvalidOperationException(T.S("Deze code bestaat niet (meer). Kijk of je hem goed hebt overgenomen.", "This code doesn't exist (any more). Check that you copied it right."));
            case "expired":
                throw new InvalidOperationException(T.S("Deze code is verlopen.", "This code has expired."));
            case "full":
                throw new InvalidOperationException(T.S("Deze code is al door het maximale aantal testers gebruikt.", "This code was already used by the maximum number of testers."));
            case "member":
                throw new InvalidOperationException(T.S("Meedoen kan alleen als lid van ZENDETIA op Patreon. Word (gratis) lid en probeer het dan opnieuw.", "Joining is for members of ZENDETIA on Patreon only. Join (for free) and try again."));
            default:
                // For an unlisted error the service's message is shown, and failing that the HTTP
                // status.
                throw new InvalidOperationException(S(body, "message") ?? $"HTTP {(int)r.StatusCode}");
        }
    }


    /// <summary>Who is signed in, or null when nobody is.</summary>
    public async Task<Member?> Me(System.Threading.CancellationToken cancel)
    {
        if (Token == null) return null;
        return ToMember(await Get("/me", cancel));
    }

    /// <summary>The signed-in member and the releases on offer, folded into one page. Both are
    /// null when nobody is signed in or the login was refused.</summary>
    public async Task<(Member? member, List<Release> releases)> Releases(System.Threading.CancellationToken cancel)
    {
        // No stored login returns nulls without contacting the service.
        if (Token == null) return (null, null);
        // ?fresh=1 on the first request of a run only.
        bool fresh = !askedFresh;
        var json = await Get("/releases?game=FC27&extras=1" + (fresh ? "&fresh=1" : ""), cancel);
        // This is set only after Get returns, including when it returns null. If the request
        // throws, the next call asks fresh again.
        if (fresh) askedFresh = true;
        if (json == null) return (null, null);

        // What each kind is, published alongside the releases.
        var names = new Dictionary<string, (string Title, string Group)>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in (json["objects"] as List<object>) ?? new List<object>())
            if (o is JObject obj && !string.IsNullOrEmpty(S(obj, "kind")))
                names[S(obj, "kind")!] = (S(obj, "title") ?? "", S(obj, "group") ?? "");
        // The dictionary is built first and swapped in whole, so readers of the volatile field see
        // either the old map or the new one, never a partly filled one.
        Objects = names;

        var all = new List<Release>();
        foreach (var r in (json["releases"] as List<object>) ?? new List<object>())
        {
            if (!(r is JObject o)) continue;
            var w = new Release
            {
                PostId = S(o, "post"), Version = S(o, "version"), Title = S(o, "title"),
                Badge = S(o, "label") ?? "",
                Url = S(o, "url"), Notes = S(o, "notes") ?? "", Published = S(o, "published"),
                Opens = S(o, "opens") ?? "", OutFor = S(o, "out_for") ?? "",
                CanView = o["can_view"] is bool v && v,
                NewCareer = o["new_career"] is bool nc && nc,
                Build = int.TryParse((o["build"] as JNumber)?.Text, out int bn) ? bn : 0,
                Extra = o["extra"] is bool ex && ex
            };
            foreach (var f in (o["files"] as List<object>) ?? new List<object>())
                if (f is JObject fo) w.Files.Add(new ReleaseFile
                {
                    Name = S(fo, "name"), Sha256 = S(fo, "sha256"),
                    Size = long.Parse((fo["size"] as JNumber)?.Text ?? "0"),
                    Optional = fo["optional"] is bool op && op
                });
            all.Add(w);
        }
        return (ToMember(json["member"] as JObject), Flatten(all));
    }

    /// <summary>Folds all releases into one page. The first viewable base build counts, along with
    /// the viewable extras. For each file kind the page shows the newest file the viewer can get,
    /// with any newer one still to come noted. A kind the viewer cannot get yet is listed as not
    /// yet available.</summary>
    private static List<Release> Flatten(List<Release> all)
    {
        var baseBuild = all.FirstOrDefault(r => !r.Extra && r.CanView);

        var mine = all.Where(r => r.CanView && (r.Extra || r == baseBuild)).ToList();
        // An unviewable release counts as still to come if it is an extra, if no base build is
        // viewable, or if it sits earlier in the list than the viewable base build. For example,
        // with [A base hidden, B base viewable, C extra viewable], baseBuild is B, mine is [B, C]
        // and next is [A].
        var next = all.Where(r => !r.CanView && (r.Extra || baseBuild == null || all.IndexOf(r) < all.IndexOf(baseBuild))).ToList();

        var merged = new Release { PostId = "brinemex", Title = T.S("BRINEMEX-mod", "BRINEMEX mod"), Version = "", Badge = "", Notes = "", Opens = "", OutFor = "", Url = "" };

        // One line per FILE KIND, not per file.
        var kinds = new List<string>();
        foreach (var r in Enumerable.Concat(mine, next))
            foreach (var f in r.Files)
                if (!kinds.Contains(f.Kind)) kinds.Add(f.Kind);

        Release? freshest = null;
        foreach (var kind in kinds)
        {
            static (ReleaseFile? f, Release? from) Newest(IEnumerable<Release> from, string kind)
            {
                (ReleaseFile? f, Release? from) best = (null, null);
                foreach (var r in from)
                    foreach (var f in r.Files.Where(x => x.Kind == kind))
                        if (best.f == null || Newer(f.Name, best.f.Name))
                            best = (f, r);
                return best;
            }

            var (have, from) = Newest(mine, kind);
            var (coming, soon) = Newest(next, kind);

            if (have != null)
            {
                var file = new ReleaseFile
                {
                    Name = have.Name, Sha256 = have.Sha256, Size = have.Size, Optional = have.Optional,
                    // which release this file is served from
                    From = from!.PostId,
                    ExtraLabel = string.IsNullOrEmpty(from!.Badge) ? null : from.Badge,
                    NewCareer = from.NewCareer
                };
                if (coming != null && Newer(coming.Name, have.Name))
                {
                    // A newer file is on its way.
                    file.Coming = coming.Name;
                    // soon is set whenever coming is, because both come from the same Newest call.
                    file.OutFor = soon!.OutFor;
                    file.Opens = soon.OpensDate ?? "";
                }
                merged.Files.Add(file);

                // The page takes its details from the release earliest in the list among those
                // the files come from.
                if (freshest == null || all.IndexOf(from!) < all.IndexOf(freshest)) freshest = from;
            }
            else
            {
                // Not available yet: listed under the release it will come with.
                merged.Files.Add(new ReleaseFile
                {
                    Name = coming!.Name, Sha256 = coming.Sha256, Size = coming.Size,
                    From = soon!.PostId,
                    ExtraLabel = string.IsNullOrEmpty(soon.Badge) ? null : soon.Badge,
                    NotYet = true, OutFor = soon.OutFor, Opens = soon.OpensDate ?? ""
                });
            }
        }
        // No kinds at all gives an empty list, not a page with no files.
        if (merged.Files.Count == 0) return new List<Release>();

        merged.CanView = freshest != null;
        // next.First() only runs when freshest is null. Files is non-empty here, so every file
        // came from next, and next has at least one release.
        var source = freshest ?? next.First();
        merged.Notes = source.Notes ?? "";
        merged.Url = source.Url ?? "";
        merged.Published = source.Published;
        if (!merged.CanView)
        {
            // Nothing available yet: the page names the release to come.
            merged.Opens = source.Opens;
            merged.OutFor = source.OutFor;
            merged.Badge = source.Badge ?? "";
            merged.Title = source.Title;
        }

        return new List<Release> { merged };
    }

    /// <summary>Orders file names such as "...-14.4.fifamod" and "...-14.4-rc2.fifamod" by
    /// version. A release candidate comes before the release of the same version. A name that does
    /// not match counts as version 0.</summary>
    internal static bool Newer(string? a, string? b)
    {
        (Version V, int Rc) Parse(string? n)
        {
            var m = System.Text.RegularExpressions.Regex.Match(n ?? "",
                @"-(\d+(?:\.\d+)*)(?:-rc(\d+))?\.fifamod$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A name that does not match ranks as 0.0 with rc 0, so any matching name is newer
            // than it.
            if (!m.Success) return (new Version(0, 0), 0);
            var v = m.Groups[1].Value;
            // A name with no rc suffix gets int.MaxValue, so it ranks after every rc of the same
            // version. For example, "x-14.4-rc2.fifamod" against "x-14.4.fifamod" compares 2 with
            // MaxValue, so the plain release is newer. A lone "14" becomes "14.0" because
            // Version.Parse needs at least two parts.
            return (Version.Parse(v.Contains(".") ? v : v + ".0"), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : int.MaxValue);
        }
        var (va, ra) = Parse(a);
        var (vb, rb) = Parse(b);
        return va != vb ? va > vb : ra > rb;
    }

    /// <summary>Downloads a release file from the release it is served from.</summary>
    public Task DownloadRelease(Release r, ReleaseFile f, string dest, Action<long> progress, System.Threading.CancellationToken cancel)
    {
        return Download(new RemoteFile
        {
            // The file's own address if it has one; otherwise the release named in its `from`,
            // with `r` as the fallback.
            Url = f.Url ?? Url + "/release/" + (f.From ?? r.PostId) + "/" + Uri.EscapeDataString(f.Name) + "?game=FC27",
            Sha256 = f.Sha256,
            Size = f.Size
        }, dest, progress, cancel, Token);
    }

    /// <summary>The newest launcher version on offer and its file, or nulls if there is none.</summary>
    public async Task<(Version? version, RemoteFile? file)> LauncherUpdate(System.Threading.CancellationToken cancel)
    {
        var json = await Get("/launcher?game=FC27", cancel);
        // A refused login, a missing version or one Version cannot parse all give nulls.
        if (json is { } j && j["version"] as string is { } v && Version.TryParse(v, out var latest))
            return (latest, new RemoteFile { Url = S(j, "url"), Sha256 = S(j, "sha256"),
                Size = long.Parse((j["size"] as JNumber)?.Text ?? "0") });
        return (null, null);
    }

    /// <summary>Streams a file to disk and checks it, so a truncated or substituted download never reaches the mods folder.</summary>
    public static async Task Download(RemoteFile f, string dest, Action<long> progress, System.Threading.CancellationToken cancel, string? token = null)
    {
        // An existing file whose hash already matches is kept, and progress jumps straight to the
        // full size. The comparison is ordinal, so the published sha256 must be lowercase hex to
        // match.
        if (File.Exists(dest) && Sha256(dest) == f.Sha256) { progress(f.Size); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Bytes go to a ".part" file and replace dest only after the hash matches. So dest only
        // ever holds a checked file. File.Create overwrites a ".part" left by a cancelled run.
        var part = dest + ".part";
        var req = new HttpRequestMessage(HttpMethod.Get, f.Url);
        if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // ResponseHeadersRead lets the body stream in 1 MB chunks instead of being buffered whole
        // in memory.
        using var r = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (r.StatusCode == HttpStatusCode.Unauthorized || r.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(T.S("Geen toegang tot deze release met je Patreon-account.", "Your Patreon account has no access to this release."));
        r.EnsureSuccessStatusCode();
        using (var src = await r.Content.ReadAsStreamAsync())
        using (var dst = File.Create(part))
        {
            var buf = new byte[1 << 20];
            long done = 0; int n;                       // 1 MB chunks
            while ((n = await src.ReadAsync(buf, 0, buf.Length, cancel)) > 0)
            {
                await dst.WriteAsync(buf, 0, n, cancel);
                done += n; progress(done);
            }
        }
        // A hash mismatch removes the part file, and any earlier dest stays untouched.
        if (Sha256(part) != f.Sha256)
        {
            File.Delete(part);
            throw new InvalidDataException(T.S("Download beschadigd: ", "Download damaged: ") + Path.GetFileName(dest));
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
    }

    /// <summary>Lowercase hex.</summary>
    public static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // "x2" gives two lowercase hex digits per byte, 64 characters for a SHA-256.
        return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
    }

    /// <summary>Opens a page in the default browser. Failures are ignored.</summary>
    public static void Open(string url)
    {
        // An address starting with "/" is taken as one on patreon.com; a full address is used as it is.
        if (!string.IsNullOrEmpty(url) && url.StartsWith("/")) url = "https://www.patreon.com" + url;
        // UseShellExecute hands the address to the default browser, not to a program start.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>A link that may be opened in a browser: http or https with a host.</summary>
    public static bool WebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && u.Host.Length > 0;

    /// <summary>A launcher download comes from the host and port its stamp came from, over https, or over
    /// plain http only when the stamp itself came over plain http.</summary>
    public static bool DownloadUrlOk(string? url, string? stampFrom) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && Uri.TryCreate(stampFrom, UriKind.Absolute, out var s)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && s.Scheme == Uri.UriSchemeHttp)
        && string.Equals(u.Host, s.Host, StringComparison.OrdinalIgnoreCase) && u.Port == s.Port;

    /// <summary>A mod file name to save in the Mods folder: a plain .fifamod name of at most 200
    /// characters, with no folder, drive, stream, control or wildcard character, and no space or
    /// dot at its ends.</summary>
    public static bool SafeFileName(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 200 && name == name.Trim() && !name.EndsWith(".")
        && name.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase)
        && name.All(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0);

    /// <summary>Two sha256 texts are the same regardless of case and of space around them.</summary>
    public static bool SameHash(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The signed-in member as /me and /releases return it.</summary>
public sealed class Member
{
    public string? Name, Access, Tier;
}

/// <summary>A file to download and the sha256 and size it must have.</summary>
public sealed class RemoteFile
{
    public string? Url, Sha256;
    public long Size;
}
