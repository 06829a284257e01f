using Microsoft.AspNetCore.Builder;

namespace KeyHoleDataModel.Tests;

/// <summary>The server stand-in, started in this process on a free loopback port, with three accounts.</summary>
public sealed class TestServer : IAsyncLifetime
{
    public const string Password = "secret-password";
    private WebApplication _app;

    /// <summary>How long an access token lasts.</summary>
    public int TokenSeconds { get; init; } = 3600;

    public KeyHoleServerEndpoint Endpoint { get; private set; }

    public async Task InitializeAsync()
    {
        var args = new List<string> { "--urls", "http://127.0.0.1:0", "--TokenSeconds", TokenSeconds.ToString() };
        var names = new[] { "ann", "bob", "carol" };
        for (var i = 0; i < names.Length; i++)
            args.AddRange(new[] { $"--Accounts:{i}:Email", names[i] + "@example.org", $"--Accounts:{i}:Username", names[i], $"--Accounts:{i}:Password", Password });
        _app = KeyHoleServer.ServerApp.Create(args.ToArray());
        await _app.StartAsync();
        Endpoint = KeyHoleServerEndpoint.Parse(_app.Urls.First() + "/api");
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A hub signed in as one of the accounts.</summary>
    public async Task<KeyHoleStreamHub> HubAsync(string user)
    {
        var hub = new KeyHoleStreamHub(new KeyHoleWebSocketManager(Endpoint));
        Assert.True((await hub.Manager.SignInAsync(user, Password)).success);
        return hub;
    }

    /// <summary>Waits for a condition that the background work makes true.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Waited in vain for " + what);
            await Task.Delay(50);
        }
    }
}
