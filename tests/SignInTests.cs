using System.Text.RegularExpressions;
using IxdeTor;
using Xunit;

namespace ZendetiaLauncher.Tests;

// Signing in: the browser comes back to a port on this machine with the token and the nonce the
// login address carried. Only that nonce ends the sign-in; a callback with another one gets the
// failure page and the launcher keeps waiting, and its own nonce without a token signs nobody in.
// (Storing a token goes through Windows' DPAPI and is not run here.)
[Collection("launcher data")]
public class SignInTests
{
    [Fact]
    public void OnlyTheLoginsOwnNonceEndsTheSignIn()
    {
        var (_, launcher) = GameFolder.Make();
        string opened = "";
        var login = launcher.Backend.Login(url => opened = url, CancellationToken.None);
        var m = Regex.Match(opened, @"/login\?port=(\d+)&nonce=(\w+)$");
        using var browser = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + m.Groups[1].Value) };
        string Get(string path) => browser.GetAsync(path).GetAwaiter().GetResult() is var r && r.IsSuccessStatusCode ? r.Content.ReadAsStringAsync().GetAwaiter().GetResult() : ((int)r.StatusCode).ToString();

        Assert.Equal("404", Get("/favicon.ico"));
        Assert.Equal(Backend.LoginPage(false), Get("/done?token=stolen&nonce=other"));
        Assert.False(login.IsCompleted);
        Assert.Equal(Backend.LoginPage(false), Get("/done?nonce=" + m.Groups[2].Value));

        Assert.False(login.GetAwaiter().GetResult());
        Assert.Null(launcher.Backend.Token);
    }
}
