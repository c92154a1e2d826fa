using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The competition engine of a career save: bringing its tables to the limits a conversion asks
// for, and which of its objects belong to the save's tree.
public class SaveEngineTests
{
    static byte[] Object(Fce f, int id, int kind, int parent, string name) =>
        f.Pack("COMPOBJECTS", 0, id, kind, parent, System.Text.Encoding.ASCII.GetBytes(name), new byte[0], 1);

    [Fact]
    public void FitLimitsGrowsAndCutsTablesButNeverARowInUse()
    {
        var fce = new Fce(SaveFile.Engine());
        fce.T["COMPOBJECTS"][2] = Object(fce, 7, 3, -1, "NED1");
        var want = SaveLimits.Limits.BuiltIn();
        want.Max[0x0008] = 60; want.Max[0x0080] = 50;

        SaveAddLeague.FitLimits(fce, want, null);

        Assert.Equal(60, fce.Limit("COMPOBJECTS"));
        Assert.Equal(50, fce.Limit("SCRIPTFUNCS"));
        Assert.Equal(0, SaveLimits.InfoOf(new Fce(fce.Build())).Limits.Differ(want).Count);
        want.Max[0x0008] = 2;
        Assert.Throws<InvalidDataException>(() => SaveAddLeague.FitLimits(fce, want, null));
        Assert.Equal(60, fce.Limit("COMPOBJECTS"));
    }

    [Fact]
    public void OwnObjectsAreThoseWhoseOwnersReachARoot()
    {
        var fce = new Fce(SaveFile.Engine());
        var rows = fce.T["COMPOBJECTS"];
        rows[0] = Object(fce, 1, 0, -1, "WORLD");
        rows[1] = Object(fce, 2, 2, 1, "NED");
        rows[2] = Object(fce, 3, 3, 2, "NED1");
        rows[3] = Object(fce, 4, 3, 99, "LOST");
        rows[4] = Object(fce, 5, 4, 6, "LOOP");
        rows[5] = Object(fce, 6, 4, 5, "LOOP");

        Assert.Equal(new[] { 1, 2, 3 }, SaveAddLeague.OwnObjects(fce).OrderBy(i => i));
    }
}
