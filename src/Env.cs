/*
 * Works out where the game, the mod manager and the editor sit on this PC, and which bundled mods
 * ship beside the program, and keeps the result in one Env object. Detect is the entry point. It
 * first reads the .fifamod files from the package folder. It then resolves each location in order
 * of precedence: saved Settings first, then registry keys, then fixed paths. Each candidate is
 * checked for known files inside it. Environment variables can switch off the editor registry
 * lookup, force LeFindsGame false or replace the disk-search roots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace IxdeTor;

public sealed class Env
{
    /// <summary>
    /// Lowest accepted versions. LeTooOld and FmmTooOld compare against these, and PickLiveEditor
    /// refuses an older editor folder.
    /// </summary>
    public static readonly Version MinLiveEditor = new Version(27, 1, 5);
    public static readonly Version MinFmm = new Version(2, 1, 2);
    public const string ModsFolder = "1_FIFA Mod Manager";
    public const string LeFolder = "2_Live Editor";
    public const string FmmExe = "FIFA Mod Manager.exe";
    public const string FmmConfig = "FIFA Mod Manager.json";
    public const string FmmGameConfig = "FIFA Mod Manager FC27.json";
    public const string Game = "FC27";
    public const string FmmDownload = "https://www.fifaeditortool.com/download";

    /// <summary>
    /// Package folder without a trailing backslash; ModsSrc and LeSrc are built from it.
    /// </summary>
    public string PackageDir;
    /// <summary>
    /// Bundled mods in the order given by ModOrder; files that fail to parse are left out.
    /// </summary>
    public List<ModFile> Mods = new List<ModFile>();

    public string FmmDir;                 // map met Mods\FC27 en FMM config
    public string GameExe;                // …\ea games\ea sports fc 27\FC27.exe
    public string GameDir => string.IsNullOrEmpty(GameExe) ? null : Path.GetDirectoryName(GameExe);
    public string LeDataDir, LeModsDir;   // waar de Live Editor de mods leest
    public string LeInstallDir;           // map met Launcher.exe, de Live Editor zelf
    public bool HasExplicitFmm;           // FMM-map gegeven en daarin staat FIFA Mod Manager.exe
    public bool IsSandboxTest;            // FMM-map gegeven zonder spel-exe
    /// <summary>
    /// Copy of LeInstallDir taken before Detect checks the folder's contents, so it keeps a path
    /// that later fails IsLiveEditor.
    /// </summary>
    public string LeInstallDirRaw = null; // gevonden via config, nog niet gecheckt op inhoud
    public bool LeFindsGame;              // registry wijst naar een map MET FC27.exe
    public Version LeVersion, FmmVersion;

    /// <summary>
    /// Both stay false when the version is unknown (null), so an undetected version is never
    /// reported as too old.
    /// </summary>
    public bool LeTooOld => LeVersion != null && LeVersion < MinLiveEditor;
    public bool FmmTooOld => FmmVersion != null && FmmVersion < MinFmm;

    public FrostbiteGameProfile Profile => FrostbiteGameProfile.FC27;
    public string GameProcessName => Game;
    public string GameDisplayName => "EA SPORTS FC 27";
    public string GameShortName => "FC 27";

    public string ModsSrc => Path.Combine(PackageDir, ModsFolder);
    public string LeSrc => Path.Combine(PackageDir, LeFolder);
    /// <summary>
    /// Path.Combine throws on a null FmmDir; Detect always assigns one.
    /// </summary>
    public string FmmModsDir => Path.Combine(FmmDir, "Mods", Game);
    public string LauncherExe => LeInstallDir == null ? null : Path.Combine(LeInstallDir, "Launcher.exe");

    /// <summary>
    /// True only for an existing file named FC27.exe, in any letter case.
    /// </summary>
    static bool IsFc27Exe(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return string.Equals(Path.GetFileName(path), "FC27.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
    }

    /// <summary>
    /// Builds an Env from the saved settings and what is on the machine. Most probes swallow their
    /// own errors, so a missing folder or key leaves a field null instead of throwing.
    /// </summary>
    public static Env Detect(Settings settings, string packageDir = null)
    {
        // True when folder j holds FC27.exe; a malformed path counts as false.
        bool HasGame(string j)
        {
            try { return !string.IsNullOrEmpty(j) && File.Exists(Path.Combine(j, "FC27.exe")); }
            catch { return false; }
        }

        // Falls back to the program's own folder when no package folder is passed.
        var e = new Env { PackageDir = (packageDir ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\') };

        // Mods whose name contains -data- are read first; a file that fails to parse is skipped.
        if (Directory.Exists(e.ModsSrc))
            foreach (var f in Directory.GetFiles(e.ModsSrc, "*.fifamod").OrderBy(ModOrder))
                try { e.Mods.Add(ModFile.Read(f)); } catch { }

        // A saved mod-manager folder is used when it exists. HasExplicitFmm also needs the exe
        // inside it, and IsSandboxTest is set when that folder comes with no saved game exe.
        bool wantsFmm = !string.IsNullOrEmpty(settings.FmmDir)
                        && (IsFmm(settings.FmmDir) || Directory.Exists(settings.FmmDir));
        e.HasExplicitFmm = wantsFmm && IsFmm(settings.FmmDir);
        e.IsSandboxTest = wantsFmm && string.IsNullOrEmpty(settings.GameExe);
        // Without a usable saved folder, mods go to a mods folder under Backend.AppData.
        e.FmmDir = wantsFmm ? settings.FmmDir : Path.Combine(Backend.AppData, "mods");
        // The version is read only from a confirmed exe; otherwise FmmVersion stays null and
        // FmmTooOld stays false.
        e.FmmVersion = e.HasExplicitFmm ? FmmVersionOf(Path.Combine(e.FmmDir, FmmExe)) : null;
        // A saved path wins only if it names an existing FC27.exe. FindGame gets the mod-manager
        // folder, and so consults its config, only when that folder was confirmed.
        e.GameExe = IsFc27Exe(settings.GameExe) ? settings.GameExe : FindGame(e.HasExplicitFmm ? e.FmmDir : null);

        // De Live Editor schrijft ZELF waar hij kijkt in de registry.
        string leGame = null;
        // BRINEMEX_IGNORE_LE_REGISTRY=1 skips this key and also the fixed C:\ fallback below.
        using (var le = Environment.GetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY") == "1" ? null : Hklm(@"SOFTWARE\Live Editor\FC 27"))
        {
            // A missing key or value leaves these null; the later steps fill the gaps.
            leGame = le?.GetValue("Game Dir") as string;
            e.LeDataDir = le?.GetValue("Data Dir") as string;
            e.LeModsDir = le?.GetValue("Mods Dir") as string;
        }
        // Not checked yet; it is validated after the other paths are resolved.
        e.LeInstallDir = string.IsNullOrEmpty(settings.LeDir) ? null : settings.LeDir;
        // A saved data folder overrides the registry if it exists and does not mention FC 26. Its
        // mods folder is then always data\mods, replacing the registry's Mods Dir.
        if (!string.IsNullOrEmpty(settings.LeDataDir) && Directory.Exists(settings.LeDataDir)
            && settings.LeDataDir.IndexOf("FC 26", StringComparison.OrdinalIgnoreCase) < 0)
        {
            e.LeDataDir = settings.LeDataDir;
            e.LeModsDir = Path.Combine(settings.LeDataDir, "mods");
        }
        // Last resort for the data folder, skipped under the same environment variable that skips
        // the registry key.
        if (string.IsNullOrEmpty(e.LeDataDir) && Environment.GetEnvironmentVariable("BRINEMEX_IGNORE_LE_REGISTRY") != "1"
            && Directory.Exists(@"C:\FC 27 Live Editor"))
            e.LeDataDir = @"C:\FC 27 Live Editor";
        // Derived only when neither the registry nor a saved data folder supplied a mods folder.
        if (string.IsNullOrEmpty(e.LeModsDir) && !string.IsNullOrEmpty(e.LeDataDir))
            e.LeModsDir = Path.Combine(e.LeDataDir, "mods");

        // The game's own install key is a second source for LeFindsGame, next to the editor's Game
        // Dir.
        string leRegGame = null;
        using (var f = Hklm(@"SOFTWARE\EA Sports\EA SPORTS FC 27"))
            leRegGame = f?.GetValue("Install Dir") as string;
        // Either the Live Editor's Game Dir or the game's own Install Dir must contain FC27.exe.
        // BRINEMEX_LE_NO_GAME=1 forces false.
        e.LeFindsGame = (HasGame(leGame) || HasGame(leRegGame))
            && Environment.GetEnvironmentVariable("BRINEMEX_LE_NO_GAME") != "1";

        // Keeps the unchecked folder so it survives the validation below.
        e.LeInstallDirRaw = e.LeInstallDir;
        // A folder without the editor's two files is discarded, and then no version is read.
        if (e.LeInstallDir != null && !IsLiveEditor(e.LeInstallDir)) e.LeInstallDir = null;
        e.LeVersion = e.LeInstallDir == null ? null : LiveEditorVersion(e.LeInstallDir);
        return e;
    }

    /// <summary>
    /// Sort key: the lower-cased name prefixed with 0 for -data- files and 1 otherwise. For
    /// example, Foo-Data-1.fifamod gives 0foo-data-1.fifamod, which sorts before 1bar.fifamod from
    /// Bar.fifamod.
    /// </summary>
    public static string ModOrder(string path)
    {
        var n = Path.GetFileName(path).ToLowerInvariant();
        return (n.Contains("-data-") ? "0" : "1") + n;
    }

    /// <summary>
    /// Case-insensitive match on either prefix plus the .fifamod extension; it expects a bare file
    /// name, so a name with a folder in front does not match.
    /// </summary>
    public static bool IsBrinemexMod(string fileName)
        => (fileName.StartsWith("BRINEMEX-", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("BRINEMEX27-", StringComparison.OrdinalIgnoreCase))
           && fileName.EndsWith(".fifamod", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mods die de installer beheert: BRINEMEX én LeagueMods.</summary>
    public static bool IsOurMod(string fileName) => IsBrinemexMod(fileName) || LeagueMods.Is(fileName);

    public static bool IsFmm(string dir)
        => !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, FmmExe));

    /// <summary>Opent een HKLM-sleutel (eerst 64-, dan 32-bits); null als dat niet lukt.</summary>
    public static RegistryKey Hklm(string path)
    {
        // The 64-bit view is tried first, so a key present in both views is read from there.
        // Errors in either view are ignored, and the caller disposes the returned key.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            try { var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path); if (k != null) return k; }
            catch { }
        return null;
    }

    public static Version LiveEditorVersion(string dir)
    {
        try
        {
            // Uses the first matching line among the first 20. For example, "v27.1.5 fixes" gives
            // 27.1.5 and "v27.1" gives 27.1; no match or an unreadable file gives null.
            foreach (var line in File.ReadLines(Path.Combine(dir, "changelog.txt")).Take(20))
            {
                var m = Regex.Match(line.Trim(), @"^v(\d+\.\d+(?:\.\d+)?)");
                if (m.Success) return Version.Parse(m.Groups[1].Value);
            }
        }
        catch { }
        return null;
    }

    public static Version FmmVersionOf(string exe)
    {
        // Any failure reading the file's version info gives null.
        try { return ParseVersion(FileVersionInfo.GetVersionInfo(exe).ProductVersion); }
        catch { return null; }
    }

    /// <summary>"2.1.2" of "2.1.2.0" als Version (zonder zo'n getal: null).</summary>
    public static Version ParseVersion(string s)
    {
        // Takes two to four leading numeric parts, so "2.1.2 beta" gives 2.1.2, while "2" or null
        // gives null.
        var m = Regex.Match((s ?? "").Trim(), @"^\d+(\.\d+){1,3}");
        return m.Success ? Version.Parse(m.Value) : null;
    }

    /// <summary>
    /// Requires both Launcher.exe and FCLiveEditor.DLL in the folder.
    /// </summary>
    public static bool IsLiveEditor(string dir)
        => !string.IsNullOrEmpty(dir)
           && File.Exists(Path.Combine(dir, "Launcher.exe"))
           && File.Exists(Path.Combine(dir, "FCLiveEditor.DLL"));

    /// <summary>Blijft false bij afbreken; laat bij te oude versie (<see cref="MinLiveEditor"/>) weten waarom.</summary>
    public static bool PickLiveEditor(Window owner, Settings settings)
    {
        // Opens at the saved folder, or at the dialog's default when none is saved.
        using var d = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = T.S("Kies de map van de FC 27 Live Editor (met Launcher.exe)", "Pick FC 27 Live Editor's folder (with Launcher.exe)"),
            SelectedPath = settings.LeDir ?? "",
        };
        if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
        if (!IsLiveEditor(d.SelectedPath))
        {
            MessageBox.Show(owner, T.S("In die map staat geen Live Editor (Launcher.exe en FCLiveEditor.DLL).",
                "That folder has no Live Editor (Launcher.exe and FCLiveEditor.DLL)."), owner.Title);
            return false;
        }
        // A folder whose version cannot be read is accepted; only a known version below
        // MinLiveEditor is refused.
        var v = LiveEditorVersion(d.SelectedPath);
        if (v != null && v < MinLiveEditor)
        {
            MessageBox.Show(owner, T.S($"Deze Live Editor is versie {v}: minimaal {MinLiveEditor} nodig.",
                $"This Live Editor is version {v}: {MinLiveEditor} or newer needed."), owner.Title);
            return false;
        }
        // Settings changes only on success and is not saved here; the caller must call Save.
        settings.LeDir = d.SelectedPath;
        return true;
    }

    // ── zoeken op pc's waar niks herkenbaars staat ──

    static string FindFmm() => FindUnpacked(IsFmm, FmmExe);

    /// <summary>Zoek een uitgepakte map op schijf; bij meerdere wint die met
    /// de laatst geschreven exe.</summary>
    static string FindUnpacked(Func<string, bool> isTool, string exe = "Launcher.exe")
        => FindAll(isTool).OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, exe)))
                          .FirstOrDefault();

    /// <summary>
    /// Collects every matching folder under the search roots: the tools root, the user's Downloads,
    /// Desktop and Documents, both program-files folders, and the root and Games folder of each
    /// ready fixed drive.
    /// </summary>
    static List<string> FindAll(Func<string, bool> isTool)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new List<string>
        {
            Tools.Root,
            Path.Combine(profile, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        foreach (var d in DriveInfo.GetDrives())
        {
            // A drive that disappears while being queried is skipped.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) { roots.Add(d.RootDirectory.FullName); roots.Add(Path.Combine(d.RootDirectory.FullName, "Games")); } }
            catch { } // schijf die net weg is
        }

        // A semicolon-separated list in this variable replaces all the default roots.
        var injected = Environment.GetEnvironmentVariable("BRINEMEX_SEARCH_ROOTS");
        if (!string.IsNullOrEmpty(injected))
            roots = injected.Split(';').ToList();
        var found = new List<string>();
        // Empty roots are dropped and duplicates removed case-insensitively before each remaining
        // root is searched two levels deep.
        foreach (var r in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            Search(r, 2, found, isTool);
        return found;
    }

    /// <summary>
    /// Depth-first walk: a folder that passes isTool is recorded and not entered. With depth 2 the
    /// root and folders up to two levels below it are tested, e.g. C:\Games\Tool but not
    /// C:\Games\Tool\x.
    /// </summary>
    static void Search(string dir, int depth, List<string> found, Func<string, bool> isTool)
    {
        if (isTool(dir)) { found.Add(dir); return; }
        if (depth == 0) return;
        string[] subs;
        // An unreadable folder ends this branch silently.
        try { subs = Directory.GetDirectories(dir); }
        catch { return; }
        foreach (var s in subs)
        {
            var name = Path.GetFileName(s);
            // Skips names starting with $ and any folder named Windows.
            if (!name.StartsWith("$") && !name.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                Search(s, depth - 1, found, isTool);
        }
    }

    /// <summary>Zoekt FC27.exe: eerst in de FMM-config, dan in het register,
    /// dan op vaste plekken op elke schijf.</summary>
    static string FindGame(string fmmDir)
    {
        // 1. het pad dat FMM zelf al kent
        try
        {
            // Takes the first entry of GamesConfig.ExecutablePaths that names an existing
            // FC27.exe. A missing or malformed config falls through to the registry.
            if (IsFmm(fmmDir) && Json.Parse(File.ReadAllText(Path.Combine(fmmDir, FmmConfig))) is JObject c
                && c["GamesConfig"] is JObject gc && gc["ExecutablePaths"] is List<object> paths)
                foreach (var p in paths.OfType<string>())
                    if (IsFc27Exe(p)) return p;
        }
        catch { }

        // 2. het spel-register
        using (var k = Hklm(@"SOFTWARE\EA Sports\EA SPORTS FC 27"))
        {
            // Used only when FC27.exe actually exists in that folder.
            var p = k?.GetValue("install dir") as string;
            if (p != null) { var exe = Path.Combine(p, "FC27.exe"); if (File.Exists(exe)) return exe; }
        }
            // Fixed install locations, tried on each ready fixed drive in drive order. The first
            // existing FC27.exe wins, and null means none was found.
            var tailPaths = new[]
            {
                @"SteamLibrary\steamapps\common\FC 27", @"SteamLibrary\steamapps\common\EA SPORTS FC 27",
                @"Program Files (x86)\Steam\steamapps\common\FC 27", @"Program Files (x86)\Steam\steamapps\common\EA SPORTS FC 27",
                @"Program Files\EA Games\EA SPORTS FC 27",
            };
            foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                var root = d.RootDirectory.FullName;
                foreach (var tail in tailPaths)
                {
                    var exe = Path.Combine(root, tail, "FC27.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>Derde getal van de productversie van de exe (0 als dat er niet is).</summary>
    public static uint GameChangelist(string exe)
    {
        try
        {
            // For example, product version 1.0.123456.0 gives 123456. Fewer than three parts, a
            // non-numeric part or an unreadable file gives 0.
            var v = (FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "").Split('.');
            return v.Length >= 3 && uint.TryParse(v[2], out var cl) ? cl : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Takes a process name without .exe; RunningGame passes FC27.
    /// </summary>
    public static bool Running(string process) => Process.GetProcessesByName(process).Length > 0;
    public static bool RunningGame() => Running(Game);
}
