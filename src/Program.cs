using System.IO;
using System.Runtime.CompilerServices;

namespace IxdeTor;

/// <summary>
/// The start. A first argument that names a command-line mode runs that mode and returns its exit
/// code; without one the launcher window opens. The modes never touch a WPF type here, so they
/// run without the desktop runtime (the save crests mode draws its crests through WPF itself).
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Remote.IsCommand(args))
            return Remote.TryForward(args, out int answered) ? answered : Remote.RunHere(args);
        if (args.Length > 0 && Mode(args[0]) is { } mode)
            try { return mode(args); }
            catch (Exception e) { Console.WriteLine(e.Message); return 1; }
#if ZENDETIA_WINDOW
        return Window();
#else
        Console.WriteLine("the launcher window is not in this build; give a mode (see README.md)");
        return 2;
#endif
    }

    /// <summary>The command-line mode that a flag names, or null.</summary>
    static Func<string[], int>? Mode(string flag) => flag.ToLowerInvariant() switch
    {
        "--db-limits" or "--db-limits-save" => a => DbLimits.Cli(a, Console.WriteLine),
        "--save-limits" => a => SaveLimits.Cli(a, Console.WriteLine),
        "--save-labels" => a => SaveLabels.Cli(a, Console.WriteLine),
        "--save-crests" => a => SaveCrests.Cli(a, Console.WriteLine),
        "--save-places" => a => SavePlaces.Cli(a, Console.WriteLine),
        "--save-own-places" => a => SaveOwnPlaces.Cli(a, Console.WriteLine),
        "--test-security" => _ => SecurityTest.Run(),
        "--test-save-add-league" => a => SaveAddLeagueTest.Run(a, Console.WriteLine),
        "--test-save-remove-league" => a => SaveAddLeagueTest.RunRemove(a, Console.WriteLine),
        "--test-lands" => a => LandsTest.Run(Folder(a)),
        "--test-league-parts" => a => LeaguePartsTest.Run(Folder(a)),
        "--test-zendetia-parts" => a => ZendetiaPartsTest.Run(Folder(a)),
        "--test-runtime-wait" => a => RuntimeWaitTest.Run(Folder(a)),
        "--test-stray-patch-toc" => a => StrayPatchTocTest.Run(Folder(a)),
        "--test-own-part-file" => a => OwnPartFileTest.Run(Folder(a)),
        "--test-db-bundle-ids" => a => a.Length > 2 ? DbBundleIdsTest.Run(a[1], a[2]) : Usage("--test-db-bundle-ids <fifa_ng_db.db> <fifa_ng_db-meta.xml>"),
        _ => null,
    };

    /// <summary>The work folder of a self-check: the one named after the flag, else a new one under the temp folder.</summary>
    static string Folder(string[] args) =>
        args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("zendetia-" + args[0].TrimStart('-') + "-").FullName;

    static int Usage(string text)
    {
        Console.WriteLine(text);
        return 2;
    }

#if ZENDETIA_WINDOW
    /// <summary>Kept apart from Main, so that the command-line modes load no WPF type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Window() => new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new ZendetiaWindow());
#endif
}
