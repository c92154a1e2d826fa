using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The superbundle toc that installing mods rewrites: what Write puts down, Read gives back.
public class SuperBundleTocTests
{
    [Fact]
    public void WrittenTocReadsBackItsBundlesAndChunks()
    {
        var toc = new MutableSuperBundleToc { Flags = SuperBundleTocFlags.HasBaseBundles | SuperBundleTocFlags.HasBaseChunks };
        toc.Bundles["win32/content/a"] = new MutableSuperBundleToc.Bundle { Name = "win32/content/a", Size = 64, Offset = 4096 };
        // An added bundle: its name goes behind the first one's, and its record points there.
        toc.Bundles["win32/content/b"] = new MutableSuperBundleToc.Bundle { Name = "win32/content/b", Size = 32, Offset = 8192 };
        var id = Guid.NewGuid();
        toc.Chunks[id] = new MutableSuperBundleToc.Chunk { Guid = id, InPatch = true, InstallChunkPersistentIndex = 3, CasFileNumber = 2, Offset = 0x1000, Size = 0x200 };
        var ms = new MemoryStream();
        using (var w = new BigEndianWriter(ms, leaveOpen: true)) toc.Write(w, FrostbiteGameProfile.FC27);

        var back = MutableSuperBundleToc.Read(ms.ToArray(), FrostbiteGameProfile.FC27);

        Assert.Equal(64u, back.Bundles["win32/content/a"].Size);
        Assert.Equal(4096ul, back.Bundles["win32/content/a"].Offset);
        Assert.Equal(8192ul, back.Bundles["win32/content/b"].Offset);
        var c = back.Chunks[id];
        Assert.True(c.InPatch);
        Assert.Equal((3u, (byte)2, 0x1000u, 0x200u), (c.InstallChunkPersistentIndex, c.CasFileNumber, c.Offset, c.Size));
    }
}
