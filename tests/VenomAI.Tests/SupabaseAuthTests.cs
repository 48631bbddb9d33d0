using System.Net;
using System.Net.Sockets;
using VenomAI.Services;

namespace VenomAI.Tests;

/// <summary>The account client against the auth stand-in (stubs/), started here on a free loopback port.</summary>
public sealed class SupabaseAuthTests : TempHome, IDisposable
{
    private readonly string _url;
    private readonly SupabaseAuthStandIn _server;
    private readonly SupabaseAuthService _auth = new();

    public SupabaseAuthTests()
    {
        // Binding to port 0 lets the OS choose a free port, which is read back and built into the
        // URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server = new SupabaseAuthStandIn(_url);
    }

    void IDisposable.Dispose()
    {
        _server.Dispose();
        Dispose();
    }

    /// <summary>
    /// Every call returns a fresh instance, so any state that carries between calls has to come
    /// from AppSettings.Load() and not from this object.
    /// </summary>
    private AppSettings Settings() => new() { SupabaseUrl = _url, SupabasePublicKey = "stand-in-key" };

    [Fact]
    public async Task SignUpThenSignInKeepsTheEmailAndSessionInTheSettings()
    {
        var signUp = await _auth.SignUpWithPasswordAsync("pilot@example.com", "fly-safe-o7", Settings());
        Assert.False(signUp.EmailConfirmationRequired);
        Assert.Equal("pilot@example.com", signUp.User.Email);
        var afterSignUp = AppSettings.Load();
        Assert.Equal("pilot@example.com", afterSignUp.SupabaseUserEmail);
        Assert.False(string.IsNullOrEmpty(afterSignUp.SupabaseRefreshToken));

        await _auth.SignInWithPasswordAsync("pilot@example.com", "fly-safe-o7", Settings());
        var saved = AppSettings.Load();
        Assert.Equal("pilot@example.com", saved.SupabaseUserEmail);
        Assert.False(string.IsNullOrEmpty(saved.SupabaseAccessToken));
        // Signing in again must replace the refresh token that sign-up saved and not keep it.
        Assert.NotEqual(afterSignUp.SupabaseRefreshToken, saved.SupabaseRefreshToken);
    }

    [Fact]
    public async Task FailuresCarryTheServiceMessageAndStatus()
    {
        await _auth.SignUpWithPasswordAsync("pilot@example.com", "fly-safe-o7", Settings());
        var wrong = await Assert.ThrowsAsync<SupabaseAuthException>(() =>
            _auth.SignInWithPasswordAsync("pilot@example.com", "wrong", Settings()));
        Assert.Equal("Invalid login credentials", wrong.Message);
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);

        var unconfigured = await Assert.ThrowsAsync<SupabaseAuthException>(() =>
            _auth.SignInWithPasswordAsync("pilot@example.com", "fly-safe-o7", new AppSettings()));
        Assert.Contains("not configured", unconfigured.Message);
    }

    [Fact]
    public async Task RenewalRotatesTheSessionAndSignOutEndsIt()
    {
        var settings = Settings();
        // This test reuses one settings instance, so the service's in-place updates show up on the
        // variable directly.
        await _auth.SignUpWithPasswordAsync("pilot@example.com", "fly-safe-o7", settings);
        var first = settings.SupabaseRefreshToken;
        await _auth.RefreshSessionAsync(settings);
        var renewed = AppSettings.Load().SupabaseRefreshToken;
        // The renewed token must equal both the one in memory and the one on disk.
        Assert.Equal(settings.SupabaseRefreshToken, renewed);
        Assert.NotEqual(first, renewed);

        await _auth.SignOutAsync(settings);
        var saved = AppSettings.Load();
        Assert.Null(saved.SupabaseAccessToken);
        Assert.Null(saved.SupabaseRefreshToken);
        // Signing out clears both tokens but keeps the email.
        Assert.Equal("pilot@example.com", saved.SupabaseUserEmail);

        foreach (var old in new[] { first, renewed })
        {
            settings.SupabaseRefreshToken = old;
            var ex = await Assert.ThrowsAsync<SupabaseAuthException>(() => _auth.RefreshSessionAsync(settings));
            Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
        }
    }
}
