using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The program's own self-checks that run on plain .NET, each in a new work folder, as the
// --test-lands, --test-stray-patch-toc, --test-own-part-file and --test-runtime-wait modes run
// them.
[Collection("launcher data")]
public class SelfCheckTests
{
    static string Work()
    {
        var w = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BRINEMEX_LAUNCHER_DATA", Path.Combine(w, "data"));
        return Path.Combine(w, "work");
    }

    [Fact]
    public void LandsPass() => Assert.Equal(0, LandsTest.Run(Work()));

    [Fact]
    public void StrayPatchTocPass() => Assert.Equal(0, StrayPatchTocTest.Run(Work()));

    [Fact]
    public void OwnPartFilePass() => Assert.Equal(0, OwnPartFileTest.Run(Work()));

    // Its checks read the launcher's Dutch texts.
    [Fact]
    public void RuntimeWaitPass()
    {
        var work = Work();
        BrinemexOptions.Language = "nl";
        Assert.Equal(0, RuntimeWaitTest.Run(work));
    }
}
