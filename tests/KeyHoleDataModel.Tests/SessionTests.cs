/*
 * Checks KeyHoleSession sign-in, token refresh and sign-out. IAsyncLifetime gives each test its
 * own server with short-lived tokens. A session comes from SignInAsync with an email or username,
 * or from ResumeAsync with an exported refresh token. GetAccessTokenAsync rotates both tokens and
 * raises TokensChanged. A refresh token spent by another session ends this one through Ended and
 * KeyHoleAuthException.
 */
namespace KeyHoleDataModel.Tests;

/// <summary>Sessions against a server whose access tokens last a minute, so every use refreshes them.</summary>
public class SessionTests : IAsyncLifetime
{
    private readonly TestServer _server = new() { TokenSeconds = 60 };
    private string Base => _server.Endpoint.BaseURL;

    public Task InitializeAsync() => _server.InitializeAsync();
    public Task DisposeAsync() => _server.DisposeAsync();

    [Fact]
    public async Task SignInByEmailOrUsernameAndAWrongPasswordIsRefused()
    {
        // A failed sign-in returns a null session with the code in the reply instead of throwing.
        var (none, refused) = await KeyHoleSession.SignInAsync(Base, "ann", "wrong");
        Assert.Null(none);
        Assert.Equal((false, "invalid_credentials"), (refused.success, refused.code));

        // The email matches in any case and comes back lower-cased, with the username filled in.
        var (session, reply) = await KeyHoleSession.SignInAsync(Base, "ANN@example.org", TestServer.Password);
        Assert.True(reply.success);
        Assert.Equal(("ann@example.org", "ann", true), (session.Email, session.Username, session.SignedIn));
    }

    [Fact]
    public async Task TokensRotateNearExpiryAndAUsedRefreshTokenEndsTheSession()
    {
        var (session, _) = await KeyHoleSession.SignInAsync(Base, "bob", TestServer.Password);
        var changes = 0;
        session.TokensChanged += _ => changes++;
        var (firstAccess, firstRefresh) = (session.AccessToken, session.ExportRefreshToken());

        // One call rotates both the access and refresh tokens and fires TokensChanged exactly
        // once.
        var access = await session.GetAccessTokenAsync();
        Assert.NotEqual(firstAccess, access);
        Assert.NotEqual(firstRefresh, session.ExportRefreshToken());
        Assert.Equal(1, changes);

        // The rotation spent the first refresh token, so resuming with it is refused as
        // invalid_token.
        var (stale, staleReply) = await KeyHoleSession.ResumeAsync(Base, firstRefresh);
        Assert.Null(stale);
        Assert.Equal("invalid_token", staleReply.code);

        // Resuming elsewhere spends the session's current refresh token.
        var (resumed, _) = await KeyHoleSession.ResumeAsync(Base, session.ExportRefreshToken());
        Assert.Equal("bob@example.org", resumed.Email);
        string endedWith = null;
        session.Ended += (_, code, _) => endedWith = code;
        // A second caller waiting behind the refused refresh finds the session cleared.
        var refused = session.GetAccessTokenAsync();
        var waiting = session.GetAccessTokenAsync();
        // The refused refresh surfaces the server's code, fires Ended with the same code and signs
        // the session out, while the session resumed elsewhere stays signed in.
        var ended = await Assert.ThrowsAsync<KeyHoleAuthException>(() => refused);
        Assert.Equal(("invalid_token", "invalid_token", false), (ended.Code, endedWith, session.SignedIn));
        Assert.Equal("not_authenticated", (await Assert.ThrowsAsync<KeyHoleAuthException>(() => waiting)).Code);
        Assert.True(resumed.SignedIn);
    }

    [Fact]
    public async Task SigningOutStopsTheTokens()
    {
        var (session, _) = await KeyHoleSession.SignInAsync(Base, "carol", TestServer.Password);
        var (access, refresh) = (session.AccessToken, session.ExportRefreshToken());
        // The access token is checked directly against the server's status call, before and after
        // sign-out.
        Assert.False((await KeyHoleWebSocketUtilities.Status(access, Base)).error);

        await session.SignOutAsync();
        Assert.False(session.SignedIn);
        Assert.True((await KeyHoleWebSocketUtilities.Status(access, Base)).error);
        // Sign-out also stops the refresh token, so it can no longer resume a session.
        Assert.Null((await KeyHoleSession.ResumeAsync(Base, refresh)).Session);
        await Assert.ThrowsAsync<KeyHoleAuthException>(session.GetAccessTokenAsync);
    }
}
