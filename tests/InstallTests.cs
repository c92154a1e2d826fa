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
        var work = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(work, "data"));
        var mgr = Path.Combine(work, "FMM");
        Directory.CreateDirectory(Path.Combine(work, "Game"));
        File.WriteAllBytes(Path.Combine(work, "Game", "FC27.exe"), []);
        AllOffTest.WriteFmmConfig(mgr, []);
        var release = new Release { PostId = "p1", Version = "1" };
        foreach (var name in new[] { "BRINEMEX27-data-1.6.fifamod", "BRINEMEX27-assets-1.5.fifamod" })
        {
            release.Files.Add(new ReleaseFile { Name = name, WantedBy = () => true });
            AllOffTest.FakeMod(Path.Combine(Launcher.Staged(release), Env.ModsFolder, name), Env.Game);
        }
        var launcher = new Launcher { IgnoreRunning = true };
        launcher.Settings.FmmDir = mgr;
        launcher.Settings.GameExe = Path.Combine(work, "Game", "FC27.exe");

        var ok = launcher.Install(release, null, null, CancellationToken.None, [release.Files[1].Kind]).GetAwaiter().GetResult();

        var on = Setup.Enabled(launcher.Env());
        Assert.True(ok);
        Assert.Contains("BRINEMEX27-data-1.6.fifamod", on);
        Assert.DoesNotContain("BRINEMEX27-assets-1.5.fifamod", on);
    }
}
