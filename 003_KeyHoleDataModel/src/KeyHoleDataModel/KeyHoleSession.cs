using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace KeyHoleDataModel;

/// <summary>Authentication failure carrying the server's (or the transport's) error code.</summary>
public class KeyHoleAuthException : Exception
{
    public string Code { get; }
    public KeyHoleAuthException(string code, string message) : base(message) => Code = code;
}

/// <summary>
/// One signed-in session.
///
/// Login exchanges the credentials for an access token and a refresh token. Access tokens
/// are refreshed shortly before expiry by re-presenting the refresh token; when a refresh
/// is refused the session is cleared and <see cref="Ended"/> fires so the UI can prompt
/// for credentials again.
/// </summary>
public class KeyHoleSession
{
    /// <summary>
    /// The name this application introduces itself with; defaults to the entry assembly's
    /// name and version. Set at startup to override; a blank value restores the default.
    /// </summary>
    public static string ClientName
    {
        get => _clientName;
        set => _clientName = string.IsNullOrWhiteSpace(value) ? DefaultClientName() : value.Trim();
    }

    /// <summary>User-Agent text: client name, this library's version, .NET and OS version.</summary>
    public static string UserAgent =>
        $"{ClientName} KeyHoleDataModel/{VersionOf(typeof(KeyHoleSession).Assembly)} " +
        $"(.NET {Environment.Version}; {Environment.OSVersion.VersionString})";

    /// <summary>
    /// Shares the REST handler and does not dispose it; the 30 s timeout covers the whole request,
    /// including the per-address connect tries.
    /// </summary>
    internal static readonly HttpClient Http = new(KeyHoleNetwork.RestHandler, false) { Timeout = TimeSpan.FromSeconds(30) };

    private static string DefaultClientName()
    {
        var entry = System.Reflection.Assembly.GetEntryAssembly();
        return entry is null ? "EvlaRen-Client" : entry.GetName().Name + "/" + VersionOf(entry);
    }

    private static string VersionOf(System.Reflection.Assembly assembly) =>
        assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Set once here from the entry assembly; the ClientName setter replaces it, and a blank value
    /// restores this default.
    /// </summary>
    private static string _clientName = DefaultClientName();
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string _refreshToken = string.Empty;
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    public string BaseURL { get; }
    public string Email { get; private set; } = string.Empty;

    /// <summary>The account's username, as reported by the server.</summary>
    public string? Username { get; private set; }
    public string AccessToken { get; private set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; private set; } = DateTimeOffset.MinValue;
    public bool SignedIn => AccessToken.Length > 0;

    /// <summary>Fires whenever the tokens are stored or cleared (sign-in persistence hook).</summary>
    public event Action<KeyHoleSession>? TokensChanged;

    /// <summary>
    /// Fires with the server's code and message when a refresh is refused and the session
    /// has been cleared, so the UI can prompt again.
    /// </summary>
    public event Action<KeyHoleSession, string, string>? Ended;

    private KeyHoleSession(string baseUrl) => BaseURL = baseUrl;

    /// <summary>The refresh token, for persisting a signed-in session (NEVER the password).</summary>
    public string? ExportRefreshToken() => _refreshToken;

    /// <summary>
    /// Resumes a persisted session without the password, from an exported refresh token.
    /// On failure no session is returned, and the reply carries the server's (or the
    /// transport's) code and message to show at the password prompt.
    /// </summary>
    public static async Task<(KeyHoleSession? Session, LoginMessage Reply)> ResumeAsync(string baseUrl, string refreshToken)
    {
        var (reply, error) = await KeyHoleWebSocketUtilities.SendAsync<LoginMessage>(
            HttpMethod.Post, baseUrl, KeyHoleWebSocketUtilities.REFRESH_PATH,
            new RefreshRequest { refresh_token = refreshToken });
        if (reply == null)
            return (null, new LoginMessage { email = string.Empty, success = false, code = error.Code, message = error.Message });

        if (!reply.success || string.IsNullOrEmpty(reply.oauth2_token))
            return (null, reply);

        var session = new KeyHoleSession(baseUrl) { Email = reply.email, Username = reply.username };
        session.Store(reply);
        return (session, reply);
    }

    public static async Task<(KeyHoleSession? Session, LoginMessage Reply)> SignInAsync(string baseUrl, string emailOrUsername, string password)
    {
        var request = new LoginRequest { email = emailOrUsername, password = password };

        // Never retried: each surface owns retry policy, and a retried login on a transport
        // glitch would count as repeated attempts against the server's email lockout.
        var (reply, error) = await KeyHoleWebSocketUtilities.SendAsync<LoginMessage>(
            HttpMethod.Post, baseUrl, KeyHoleWebSocketUtilities.LOGIN_PATH, request);

        if (reply == null)
            return (null, new LoginMessage { email = emailOrUsername, success = false, code = error.Code, message = error.Message });

        if (!reply.success || string.IsNullOrEmpty(reply.oauth2_token))
            return (null, reply);

        var session = new KeyHoleSession(baseUrl) { Email = reply.email, Username = reply.username };
        session.Store(reply);
        return (session, reply);
    }

    /// <summary>
    /// Returns a valid access token, refreshing in place when close to expiry.
    /// Throws <see cref="KeyHoleAuthException"/> when no usable session exists.
    /// </summary>
    public async Task<string> GetAccessTokenAsync()
    {
        if (!SignedIn)
            throw new KeyHoleAuthException("not_authenticated", "Please sign in.");

        // Tokens are refreshed from two minutes before ExpiresAt: one expiring at 12:00 is
        // refreshed by calls from 11:58 on. The margin is added to now, as ExpiresAt is the
        // minimum date once the session is cleared.
        if (DateTimeOffset.UtcNow + RefreshMargin < ExpiresAt)
            return AccessToken;

        // One refresh at a time per session, so concurrent callers do not each spend the refresh
        // token.
        await _refreshLock.WaitAsync();
        try
        {
            // Another caller may have refreshed, or a refused refresh or a sign-out cleared the
            // session, while we waited.
            if (!SignedIn)
                throw new KeyHoleAuthException("not_authenticated", "Please sign in.");
            if (DateTimeOffset.UtcNow + RefreshMargin < ExpiresAt)
                return AccessToken;

            var (reply, error) = await KeyHoleWebSocketUtilities.SendAsync<LoginMessage>(
                HttpMethod.Post, BaseURL, KeyHoleWebSocketUtilities.REFRESH_PATH,
                new RefreshRequest { refresh_token = _refreshToken });

            // A transport failure leaves the session intact, so a later call can retry once the
            // network returns.
            if (reply == null && error.Code == "network_error")
                throw new KeyHoleAuthException(error.Code, error.Message);

            if (reply == null || !reply.success || string.IsNullOrEmpty(reply.oauth2_token))
            {
                var code = reply?.code ?? error.Code;
                var message = reply?.message ?? error.Message;
                // Any refusal clears the tokens before Ended fires, so handlers see SignedIn as
                // false.
                Clear();
                // A throwing handler must not replace the auth exception thrown below.
                try { Ended?.Invoke(this, code, message); } catch { }
                throw new KeyHoleAuthException(code, message);
            }

            Store(reply);
            return AccessToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task SignOutAsync()
    {
        if (SignedIn)
            await KeyHoleWebSocketUtilities.SendAsync<JObject>(HttpMethod.Post, BaseURL, KeyHoleWebSocketUtilities.LOGOUT_PATH, null, AccessToken);
        Clear();
    }

    private void Store(LoginMessage reply)
    {
        AccessToken = reply.oauth2_token ?? string.Empty;
        _refreshToken = reply.refresh_token ?? string.Empty;
        // With no expiry from the server, 55 minutes is assumed; expiry is Unix seconds.
        ExpiresAt = reply.expiry.HasValue
            ? DateTimeOffset.FromUnixTimeSeconds(reply.expiry.Value)
            : DateTimeOffset.UtcNow.AddMinutes(55);
        // Fires on every store, including refreshes, so a persisted refresh token stays current.
        TokensChanged?.Invoke(this);
    }

    private void Clear()
    {
        AccessToken = string.Empty;
        _refreshToken = string.Empty;
        ExpiresAt = DateTimeOffset.MinValue;
        TokensChanged?.Invoke(this);
    }
}
