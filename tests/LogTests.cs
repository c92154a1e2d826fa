using System.IO.Compression;
using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Sending logs: the zip holds the session's lines and the launcher's own log; the upload needs a
// sign-in.
[Collection("launcher data")]
public class LogTests
{
    [Fact]
    public void TheLogZipHoldsTheSessionAndTheUploadNeedsASignIn()
    {
        var (_, launcher) = GameFolder.Make();
        LogFile.Write("a line in the launcher's log");

        var zip = new ZipArchive(new MemoryStream(LogUpload.Build(launcher.Env(), ["Warn: a line of this session"])));

        Assert.Equal("Warn: a line of this session", new StreamReader(zip.GetEntry("logboek_nu.txt")!.Open()).ReadToEnd());
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logboek/launcher_"));
        Assert.NotNull(zip.GetEntry("info.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => launcher.Backend.UploadLogs([1], CancellationToken.None).GetAwaiter().GetResult());
    }
}
