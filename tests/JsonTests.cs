using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// The JSON reader behind the settings, the catalogue and the remote verbs: a text that nests too
// deep or stops inside a string is a FormatException, never a crash.
public class JsonTests
{
    [Fact]
    public void DeepOrCutOffTextIsAFormatError()
    {
        Assert.IsType<List<object>>(Json.Parse(new string('[', 128) + "1" + new string(']', 128)));
        Assert.Throws<FormatException>(() => Json.Parse(new string('[', 200000)));
        Assert.Throws<FormatException>(() => Json.Parse(string.Concat(Enumerable.Repeat("{\"a\":", 200000))));
        Assert.Throws<FormatException>(() => Json.Parse("\"abc\\"));
        Assert.Throws<FormatException>(() => Json.Parse("\"\\u12"));
    }
}
