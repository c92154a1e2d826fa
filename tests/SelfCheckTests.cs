using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The program's own self-checks that run on plain .NET, each in a new work folder, as the
// --test-lands, --test-stray-patch-toc and --test-own-part-file modes run them.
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
}
