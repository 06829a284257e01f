// Stand-in for the KeyHole server: its state, held in memory - accounts, signed-in sessions,
// streams with their readers, access requests, invitations, tables and open sockets.
using System.Net.WebSockets;
using System.Security.Cryptography;
using KeyHoleDataModel;

namespace KeyHoleServer;

public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>One sign-in: an access token until it expires, and a refresh token good for one use.</summary>
public sealed record SignIn(Account Account, string AccessToken, string RefreshToken, DateTimeOffset Expires);

/// <summary>An open stream socket: the publisher's or a listener's.</summary>
public sealed class Connection
{
    public Connection(WebSocket socket, Account account) { Socket = socket; Account = account; }
    public WebSocket Socket { get; }
    public Account Account { get; }
    public long Sequence;
    private Task _sending = Task.CompletedTask;

    /// <summary>Queues a text message; messages go out in the order they were queued.</summary>
    public void Post(string text) => Then(() => Socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));

    /// <summary>Queues the close, after the messages queued before it.</summary>
    public void Close(WebSocketCloseStatus code, string reason) => Then(() => Socket.CloseOutputAsync(code, reason, CancellationToken.None));

    /// <summary>Completes once everything queued so far has gone.</summary>
    public Task Sent { get { lock (this) return _sending; } }

    private void Then(Func<Task> send)
    {
        // A socket that has gone is skipped, so one failure never stops the queue.
        lock (this) _sending = _sending.ContinueWith(async _ => { try { await send(); } catch (Exception) { } }).Unwrap();
    }
}

public sealed class Stream
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Account Owner { get; init; }
    public required string Channel { get; set; }
    public HashSet<string> Readers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Pending { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Invited { get; } = new(StringComparer.OrdinalIgnoreCase);
    public LiveTable Table { get; } = new();
    public Connection? Publisher { get; set; }
    public List<Connection> Listeners { get; } = new();

    public bool MayListen(Account account) => account == Owner || Readers.Contains(account.Email);
}

public sealed class ServerState
{
    private readonly List<Account> _accounts;
    private readonly TimeSpan _tokenLifetime;
    private readonly Dictionary<string, SignIn> _byAccess = new();
    private readonly Dictionary<string, SignIn> _byRefresh = new();
    public List<Stream> Streams { get; } = new();

    /// <summary>Everything here is changed under this lock.</summary>
    public object Lock { get; } = new();

    public ServerState(IEnumerable<Account> accounts, TimeSpan tokenLifetime)
    {
        _accounts = accounts.ToList();
        _tokenLifetime = tokenLifetime;
    }

    public Account? FindAccount(string emailOrUsername) => _accounts.FirstOrDefault(a =>
        string.Equals(a.Email, emailOrUsername, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Username, emailOrUsername, StringComparison.OrdinalIgnoreCase));

    public SignIn? SignIn(string emailOrUsername, string password)
    {
        var account = FindAccount(emailOrUsername.Trim());
        return account == null || account.Password != password ? null : Issue(account);
    }

    /// <summary>Rotates the tokens; a refresh token that is unknown, used or signed out gives null.</summary>
    public SignIn? Refresh(string refreshToken)
    {
        lock (Lock)
        {
            if (!_byRefresh.Remove(refreshToken, out var old)) return null;
            return Issue(old.Account);
        }
    }

    public SignIn? Authenticate(string? accessToken)
    {
        lock (Lock)
            return accessToken != null && _byAccess.TryGetValue(accessToken, out var signIn) && signIn.Expires > DateTimeOffset.UtcNow ? signIn : null;
    }

    public void SignOut(SignIn signIn)
    {
        lock (Lock)
        {
            _byAccess.Remove(signIn.AccessToken);
            _byRefresh.Remove(signIn.RefreshToken);
        }
    }

    private SignIn Issue(Account account)
    {
        var signIn = new SignIn(account, NewToken(), NewToken(), DateTimeOffset.UtcNow + _tokenLifetime);
        lock (Lock)
        {
            _byAccess[signIn.AccessToken] = signIn;
            _byRefresh[signIn.RefreshToken] = signIn;
        }
        return signIn;
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public Stream? Find(Guid id) => Streams.FirstOrDefault(s => s.Id == id);

    public Stream? Find(Account owner, string channel) =>
        Streams.FirstOrDefault(s => s.Owner == owner && string.Equals(s.Channel, channel.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The owner's stream of that channel, made on first use: one stream per owner and channel.</summary>
    public Stream StreamFor(Account owner, string channel)
    {
        var stream = Find(owner, channel);
        if (stream == null) Streams.Add(stream = new Stream { Owner = owner, Channel = channel.Trim() });
        return stream;
    }

    /// <summary>Makes someone a reader: a known account at once, anyone else by invitation (true).</summary>
    public bool Share(Stream stream, string email)
    {
        stream.Pending.Remove(email);
        var account = FindAccount(email);
        if (account != null) stream.Readers.Add(account.Email);
        else stream.Invited.Add(email);
        return account == null;
    }
}
