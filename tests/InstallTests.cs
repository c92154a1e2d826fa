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

    // The parts a catalog offers, downloaded from the service and put in the list: the service is
    // a listener on this machine, which BRINEMEX_BACKEND points the launcher at.
    [Fact]
    public void CatalogPartsDownloadFromTheServiceIntoTheList()
    {
        var (work, launcher) = GameFolder.Make();
        var name = "BRINEMEX27-data-1.6.fifamod";
        AllOffTest.FakeMod(Path.Combine(work, name), Env.Game);
        var bytes = File.ReadAllBytes(Path.Combine(work, name));
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var catalog = "{\"groups\":[{\"id\":\"g\",\"parts\":[\"p\"]}],\"parts\":[{\"id\":\"p\",\"versions\":[{\"version\":\"1.6\",\"can_have\":true,"
                    + "\"file\":{\"name\":\"" + name + "\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + "}}]}]}";
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        using var service = new HttpListener();
        service.Prefixes.Add(url);
        service.Start();
        _ = Task.Run(async () =>
        {
            while (service.IsListening)
            {
                var c = await service.GetContextAsync();
                var body = c.Request.Url!.AbsolutePath.StartsWith("/v2/catalog") ? System.Text.Encoding.UTF8.GetBytes(catalog)
                         : c.Request.Url.AbsolutePath == "/v2/file/" + name ? bytes : null;
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", url);
        launcher = new Launcher { IgnoreRunning = true, Settings = { FmmDir = launcher.Settings.FmmDir, GameExe = launcher.Settings.GameExe } };

        var cat = Catalog.Current = Catalog.Load(launcher.Backend, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Single(cat.Changes(launcher.Env()));
        Assert.True(launcher.Install(cat.AsRelease(), null, null, CancellationToken.None).GetAwaiter().GetResult());

        Assert.Contains(name, Setup.Enabled(launcher.Env()));
        Assert.Empty(cat.Changes(launcher.Env()));
        Environment.SetEnvironmentVariable("BRINEMEX_BACKEND", null);
    }
}
