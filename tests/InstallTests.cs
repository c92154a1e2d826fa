using System.Net;
using System.Security.Cryptography;
using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Installing a release into FIFA Mod Manager's list, from files already in its staging folder.
[Collection("launcher data")]
public class InstallTests
{
    [Fact]
    public void InstallPutsTheWantedFilesInTheListAndKeepsTheHeldKinds()
    {
        var (_, launcher) = GameFolder.Make();
        var release = new Release { PostId = "p1", Version = "1" };
        foreach (var name in new[] { "BRINEMEX27-data-1.6.fifamod", "BRINEMEX27-assets-1.5.fifamod" })
        {
            release.Files.Add(new ReleaseFile { Name = name, WantedBy = () => true });
            AllOffTest.FakeMod(Path.Combine(Launcher.Staged(release), Env.ModsFolder, name), Env.Game);
        }

        var ok = launcher.Install(release, null, null, CancellationToken.None, [release.Files[1].Kind]).GetAwaiter().GetResult();

        var on = Setup.Enabled(launcher.Env());
        Assert.True(ok);
        Assert.Contains("BRINEMEX27-data-1.6.fifamod", on);
        Assert.DoesNotContain("BRINEMEX27-assets-1.5.fifamod", on);
    }

    [Fact]
    public void AnUpdateTakesTheOlderReleaseOfItsKindOut()
    {
        var (work, launcher) = GameFolder.Make("BRINEMEX27-data-1.5.fifamod");
        var release = new Release { PostId = "p2", Version = "1" };
        release.Files.Add(new ReleaseFile { Name = "BRINEMEX27-data-1.6.fifamod", WantedBy = () => true });
        AllOffTest.FakeMod(Path.Combine(Launcher.Staged(release), Env.ModsFolder, "BRINEMEX27-data-1.6.fifamod"), Env.Game);

        Assert.True(launcher.Install(release, null, null, CancellationToken.None).GetAwaiter().GetResult());

        Assert.Equal(["BRINEMEX27-data-1.6.fifamod"], Setup.GetConfiguredMods(launcher.Env()).Select(m => m.name));
        Assert.False(File.Exists(Path.Combine(work, "FMM", "Mods", Env.Game, "BRINEMEX27-data-1.5.fifamod")));
    }

    // A part queued from a Download button is switched on when its turn comes (RunQueueSoon), and
    // the window's Install downloads it from the service and puts it in the list; not chosen
    // before, nothing installs it. The service is a listener on this machine, which
    // BRINEMEX_BACKEND points the launcher at.
    [Fact]
    public void APartQueuedFromADownloadButtonIsSwitchedOnAndDownloadedIntoTheList()
    {
        var (work, launcher) = GameFolder.Make();
        var name = "BRINEMEX27-data-1.6.fifamod";
        AllOffTest.FakeMod(Path.Combine(work, name), Env.Game);
        var bytes = File.ReadAllBytes(Path.Combine(work, name));
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var catalog = "{\"groups\":[{\"id\":\"g\",\"parts\":[\"p\"]}],\"parts\":[{\"id\":\"p\",\"toggle\":true,\"versions\":[{\"version\":\"1.6\",\"can_have\":true,"
                    + "\"file\":{\"name\":\"" + name + "\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + "}}]}]}";
        var (service, url) = Service.Start(path =>
            path.StartsWith("/v2/catalog") ? (200, System.Text.Encoding.UTF8.GetBytes(catalog)) : path == "/v2/file/" + name ? (200, bytes) : (404, null));
        using var _ = service;
        Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", url);
        launcher = new Launcher { IgnoreRunning = true, Settings = { FmmDir = launcher.Settings.FmmDir, GameExe = launcher.Settings.GameExe } };
        var previous = Catalog.Current;
        Part? part = null;
        try
        {
            var cat = Catalog.Current = Catalog.Load(launcher.Backend, CancellationToken.None).GetAwaiter().GetResult();
            part = cat.Parts.Single();
            Assert.Empty(cat.Changes(launcher.Env()));
            Catalog.Choices.SetPart(part, true);
            Assert.True(launcher.Install(cat.AsRelease(), null, null, CancellationToken.None).GetAwaiter().GetResult());

            Assert.Contains(name, Setup.Enabled(launcher.Env()));
            Assert.Empty(cat.Changes(launcher.Env()));
        }
        finally
        {
            if (part != null) Catalog.Choices.SetPart(part, false);
            Catalog.Current = previous;
            Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", null);
        }
    }

    // A part switched off whose installed version is older than its target comes out: the install
    // takes that file out of the list and the Mods folder, and nothing is left to change.
    [Fact]
    public void SwitchingOffAPartTakesItsOlderInstalledVersionOut()
    {
        var (work, launcher) = GameFolder.Make("BRINEMEX27-older-1.5.fifamod");
        var cat = Catalog.Parse(Json.Parse("{\"groups\":[{\"id\":\"g\",\"parts\":[\"older\"]}],\"parts\":[{\"id\":\"older\",\"toggle\":true,\"versions\":["
            + "{\"version\":\"1.6\",\"can_have\":true,\"file\":{\"name\":\"BRINEMEX27-older-1.6.fifamod\"}},"
            + "{\"version\":\"1.5\",\"can_have\":true,\"file\":{\"name\":\"BRINEMEX27-older-1.5.fifamod\"}}]}]}") as JObject, "");
        Catalog.Choices.SetPart(cat.Parts[0], false);
        Assert.Single(cat.Changes(launcher.Env()));

        Assert.True(launcher.Install(cat.AsRelease(), null, null, CancellationToken.None).GetAwaiter().GetResult());

        Assert.Empty(Setup.GetConfiguredMods(launcher.Env()));
        Assert.False(File.Exists(Path.Combine(work, "FMM", "Mods", Env.Game, "BRINEMEX27-older-1.5.fifamod")));
        Assert.Empty(cat.Changes(launcher.Env()));
    }

    // A download whose bytes do not match the published hash is refused and leaves nothing behind,
    // not even over a file that was there; the service refusing the account says so.
    [Fact]
    public void DownloadRefusesADamagedFileAndOneWithoutAccess()
    {
        var (service, url) = Service.Start(path => path == "/locked" ? (403, null) : (200, "damaged"u8.ToArray()));
        using var _ = service;
        var dest = Path.Combine(Directory.CreateTempSubdirectory().FullName, "A.fifamod");
        File.WriteAllText(dest, "older");
        var file = new RemoteFile { Url = url + "file", Sha256 = Convert.ToHexString(SHA256.HashData("whole"u8.ToArray())).ToLowerInvariant(), Size = 5 };

        Assert.ThrowsAsync<InvalidDataException>(() => Backend.Download(file, dest, n => { }, CancellationToken.None)).GetAwaiter().GetResult();
        Assert.Equal("older", File.ReadAllText(dest));
        Assert.False(File.Exists(dest + ".part"));
        file.Url = url + "locked";
        Assert.ThrowsAsync<UnauthorizedAccessException>(() => Backend.Download(file, dest, n => { }, CancellationToken.None)).GetAwaiter().GetResult();
    }

    // The launcher updates itself only to a newer version than its own: the same version, or a
    // service that refuses the login, downloads nothing; a newer one from another host is refused
    // before anything is downloaded; one from the service is downloaded and checked, then put in
    // place of the launcher's exe, which is set aside until the next start's CleanUp. The exe is
    // Brand.ExeName in the folder the launcher runs from, here a temporary one (the runtime's
    // APP_CONTEXT_BASE_DIRECTORY); starting the new one fails here, as nothing can start.
    [Fact]
    public void SelfUpdateTakesOnlyANewerLauncher()
    {
        var (work, launcher) = GameFolder.Make();
        var version = Launcher.Version.ToString(3);
        var refused = false;
        var newer = "newer launcher"u8.ToArray();
        string sha = "00", from = "";
        (HttpListener, string) service = default;
        service = Service.Start(path => path == "/launcher" && !refused
            ? (200, System.Text.Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"" + (from == "" ? service.Item2 : from) + "file\",\"sha256\":\"" + sha + "\",\"size\":" + newer.Length + "}"))
            : path == "/file" ? (200, newer) : (401, null));
        using var _ = service.Item1;
        Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", service.Item2);
        launcher = new Launcher { IgnoreRunning = true };
        var installed = Directory.CreateDirectory(Path.Combine(work, "installed")).FullName;
        var exe = Path.Combine(installed, Brand.ExeName);
        File.WriteAllText(exe, "older launcher");
        var baseDir = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", installed + Path.DirectorySeparatorChar);

        Assert.False(launcher.SelfUpdate(null, CancellationToken.None).GetAwaiter().GetResult());
        refused = true;
        Assert.False(launcher.SelfUpdate(null, CancellationToken.None).GetAwaiter().GetResult());
        (refused, version, from) = (false, "99.0.0", "https://elsewhere.invalid/");
        Assert.Contains("https://elsewhere.invalid/file", Assert.ThrowsAsync<InvalidDataException>(() => launcher.SelfUpdate(null, CancellationToken.None)).GetAwaiter().GetResult().Message);
        Assert.False(Directory.Exists(Path.Combine(Backend.AppData, "update")));
        from = "";
        Assert.ThrowsAsync<InvalidDataException>(() => launcher.SelfUpdate(null, CancellationToken.None)).GetAwaiter().GetResult();
        Assert.Equal("older launcher", File.ReadAllText(exe));
        sha = Convert.ToHexString(SHA256.HashData(newer)).ToLowerInvariant();
        Assert.Throws<System.ComponentModel.Win32Exception>(() => GameFolder.NothingStarts(() => launcher.SelfUpdate(null, CancellationToken.None).GetAwaiter().GetResult()));

        Assert.Equal("newer launcher", File.ReadAllText(exe));
        Assert.Equal("older launcher", File.ReadAllText(exe + ".old"));
        Launcher.CleanUp();
        Assert.Equal([exe], Directory.GetFiles(installed));
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDir);
        Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", null);
    }
}
