using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using KeyHoleDataModel;

namespace KeyHole3;

/// <summary>
/// The add-in's shared state - the single hub and the saved-session file - used by the ribbon view too.
/// </summary>
internal static class EvlaRen
{
    public static KeyHoleStreamHub Hub { get; private set; } = null!;
    public static readonly SessionStore Store = new();

    /// <summary>Additional entropy for protecting the cache with DPAPI. Defence-in-depth, not a secret.</summary>
    private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("EvlaRen.KeyHole.cache.v1");

    private const int MaxLogLines = 500;

    private static readonly ConcurrentQueue<string> _log = new();
    private static int _logCount;
    private static System.Threading.Timer? _uiTimer;
    private static string _lastUiSnapshot = "";

    public static void Start()
    {
        var settings = Store.LoadSettings();
        try
        {
            // An unknown level name keeps the logger's current level; the try also swallows any
            // exception thrown while applying it.
            if (!string.IsNullOrWhiteSpace(settings.LoggingLevel) &&
                Enum.TryParse<LogLevel>(settings.LoggingLevel, out var level))
            {
                Logger.SetLevel(level);
            }
        }
        catch { }

        // Values outside 100 to 60000 ms, or no value at all, leave Excel's own RTD throttle
        // interval untouched.
        if (settings.UpdateIntervalMs is int updateMs && updateMs is >= 100 and <= 60000)
        {
            // Ask Excel to apply it; the RTD manager property only takes effect when called from Excel.
            ExcelAsyncUtil.QueueAsMacro(() => ExcelOps.SetRtdThrottleInterval(updateMs));
        }

        KeyHoleServerEndpoint server;
        try
        {
            // An absent or unrecognised server setting falls back to the default
            // rather than stopping the add-in from starting.
            server = string.IsNullOrWhiteSpace(settings.Server)
                ? KeyHoleServerEndpoint.Default
                : KeyHoleServerEndpoint.Parse(settings.Server);
        }
        catch (ArgumentException)
        {
            server = KeyHoleServerEndpoint.Default;
        }

        // Hub is assigned before any handler below is wired, so CheckUi, WatchSession and
        // ResumeAsync can all dereference it.
        Hub = new KeyHoleStreamHub(new KeyHoleWebSocketManager(server))
        {
            Cache = new FileStreamCache(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen", "cache"),
                protect: b => ProtectedData.Protect(b, CacheEntropy, DataProtectionScope.CurrentUser),
                unprotect: b => ProtectedData.Unprotect(b, CacheEntropy, DataProtectionScope.CurrentUser)),
            CacheUser = settings.Email
        };
        // The saved-session lookup below is keyed by this server, so a token saved for a different
        // base URL is not offered here.
        Hub.Log += AddLog;
        Hub.LocalLockFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRen", "locks");
        Hub.PublishingStopped += SignInPrompts.PublishingStopped;
        Logger.MessageLogged += (lvl, msg) => AddLog($"[{lvl}] {msg}");
        // Refresh the ribbon when the session, server or connection changes
        Hub.StatusChanged += CheckUi;
        Logger.LogFileStatusChanged += CheckUi;
        // The UI events below only fire when something changes; the 2-second timer also catches
        // state that changes without an event, such as byte counts.
        Hub.Manager.SessionChanged += CheckUi;
        _uiTimer = new System.Threading.Timer(_ => CheckUi(), null, 2000, 2000);

        // Keep an encrypted copy of the session and offer to restore it.
        Hub.Manager.SessionChanged += WatchSession;
        // A token is only returned when the saved base URL matches this server exactly, so
        // switching servers in settings drops the resume.
        var storedToken = Store.LoadRefreshToken(server);
        if (storedToken != null)
        {
            AddLog($"{DateTime.Now:HH:mm:ss} Resuming your saved session on {server}...");
            TaskHelpers.SafeFireAndForget(ResumeAsync(server, storedToken, _stopping.Token),
                $"Resume saved session on {server}");
        }
        else if (!settings.Welcomed && string.IsNullOrWhiteSpace(settings.Email))
        {
            SignInPrompts.FirstUse();
        }
        else
        {
            AddLog($"{DateTime.Now:HH:mm:ss} Not signed in - use Sign In on the EvlaRen ribbon tab");
        }
    }

    public static void Stop()
    {
        // Cancelling first wakes any resume wait in Task.Delay, so it stops before the hub it uses
        // is disposed.
        _stopping.Cancel();
        _uiTimer?.Dispose();
        Hub?.Dispose();
    }

    private static volatile bool _resuming;

    /// <summary>True while a saved session is being restored.</summary>
    public static bool Resuming => _resuming;

    /// <summary>
    /// Restores a saved session, retrying on connectivity problems with a capped wait between attempts
    /// until it succeeds or the add-in stops.
    /// </summary>
    private static async Task ResumeAsync(KeyHoleServerEndpoint server, string token, CancellationToken stop)
    {
        // Wait in seconds before each retry; attempt 4 and later all wait 60 s, so the sequence
        // runs 5, 10, 20, 30, 60, 60...
        int[] waits = [5, 10, 20, 30, 60];
        _resuming = true;
        CheckUi();
        try
        {
            for (var attempt = 0; !stop.IsCancellationRequested; attempt++)
            {
                // A manual sign-in or a different server may have won the race
                if (Hub.SignedIn || Hub.Manager.Server.BaseURL != server.BaseURL)
                {
                    return;
                }
                var result = await Hub.Manager.ResumeAsync(token);
                if (result.success)
                {
                    // Persisting rewrites the file with the rotated token and hooks later
                    // rotations, since the token just used may no longer be valid.
                    Persist(Hub.Manager.Session!);
                    Hub.CacheUser = Hub.Manager.Session!.Email;
                    AddLog($"{DateTime.Now:HH:mm:ss} Signed in as {Hub.Manager.Session!.Email}");
                    return;
                }
                if (!LoginHelp.IsTemporary(result.code))
                {
                    // Revoked, reused or no permission - this token cannot recover, so keeping it only invites retries.
                    Store.ClearSession();
                    AddLog($"{DateTime.Now:HH:mm:ss} Saved sign-in not accepted ({result.code}: {result.message}) - please sign in again");
                    // Reset before the prompt so the ribbon no longer shows a resume in progress
                    // while the user deals with it.
                    _resuming = false;
                    SignInPrompts.SessionProblem(result.code!, result.message!, clearedStoredSession: true);
                    return;
                }
                var s = waits[Math.Min(attempt, waits.Length - 1)];
                AddLog($"{DateTime.Now:HH:mm:ss} Can't reach {server} yet ({result.message}) - trying again in {s} s");
                // A cancelled delay throws OperationCanceledException, which ends the loop quietly
                // through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(s), stop);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _resuming = false;
            CheckUi();
        }
    }

    /// <summary>
    /// When the current session ends the stored refresh token is no longer usable, so clear it and say why.
    /// </summary>
    private static KeyHoleSession? _watched;
    private static void WatchSession()
    {
        var session = Hub.Manager.Session;
        // Only the first change to a given session object subscribes, so repeated SessionChanged
        // events do not stack Ended handlers.
        if (session == null || session == _watched) { return; }
        _watched = session;
        session.Ended += (ended, code, message) =>
        {
            // Ended may fire for an old session after a new one has replaced it; clearing the
            // store then would delete the new session's token.
            if (ended != Hub.Manager.Session) { return; }  // a session we have already moved past
            Store.ClearSession();
            AddLog($"{DateTime.Now:HH:mm:ss} Your session has ended ({code}: {message})");
            SignInPrompts.SessionProblem(code, message, clearedStoredSession: true);
            CheckUi();
        };
    }

    /// <summary>Records that the user has been welcomed.</summary>
    public static void MarkWelcomed()
    {
        var s = Store.LoadSettings();
        if (!s.Welcomed) { s.Welcomed = true; Store.SaveSettings(s); }
    }

    /// <summary>
    /// Re-checks the ribbon-relevant state and raises UiChanged if it has changed.
    /// </summary>
    public static void RefreshUi() => CheckUi();

    /// <summary>
    /// Signs in with the hub, switching managers first if the server has changed.
    /// </summary>
    public static async Task<LoginMessage> SignInAsync(
        KeyHoleServerEndpoint server, string email, string password, bool keepSignedIn)
    {
        // Changing server replaces the connection, so no explicit sign-out is needed on that
        // branch.
        if (server.BaseURL != Hub.Manager.Server.BaseURL)
        {
            await Hub.Manager.ChangeServerAsync(server);
        }
        else if (Hub.Manager.SignedIn)
        {
            await Hub.Manager.SignOutAsync();
        }
        var result = await Hub.Manager.SignInAsync(email, password);
        if (result.success)
        {
            Hub.CacheUser = Hub.Manager.Session!.Email;
        }

        // Settings are saved regardless - the server equally has to hold through a failed
        // sign-in so that the next attempt reaches the right place.
        var s = Store.LoadSettings();
        s.Server = server.ToSetting();
        s.Email = email;
        s.KeepSignedIn = keepSignedIn;
        s.Welcomed = true;
        Store.SaveSettings(s);
        // Anything but a successful sign-in with keep-signed-in deletes the session file, so an
        // old token never outlives a new sign-in attempt.
        if (result.success && keepSignedIn) { Persist(Hub.Manager.Session!); }
        else { Store.ClearSession(); }
        return result;
    }

    /// <summary>
    /// Signs out, removes the saved session and drops the account from the cache
    /// - without waiting for another sign-in, which may never come.
    /// </summary>
    public static async Task SignOutAsync()
    {
        // Cleared first so a token rotation raised during sign-out cannot write the session file
        // back after it is deleted.
        _persisted = null;
        Store.ClearSession();
        // The email is read before sign-out, since the session is gone afterwards and the cache is
        // keyed by it.
        var email = Hub.Manager.Session?.Email;
        await Hub.Manager.SignOutAsync();
        if (email != null)
        {
            Hub.ClearCache(email);
            Hub.CacheUser = null;
        }
    }

    /// <summary>
    /// Keeps the encrypted session file in step with the live session: the current tokens now,
    /// and every rotation for as long as this session is the persisted one. A session which
    /// no longer holds a refresh token clears the saved copy.
    /// </summary>
    private static KeyHoleSession? _persisted;
    private static void Persist(KeyHoleSession session)
    {
        _persisted = session;
        Store.SaveRefreshToken(Hub.Manager.Server, session.ExportRefreshToken());
        // The handler stays attached for the session's life; the _persisted check makes it inert
        // once another session is persisted.
        session.TokensChanged += s =>
        {
            if (_persisted != s) { return; }  // a session we have already moved past 
            var token = s.ExportRefreshToken();
            // An empty token means the session can no longer refresh, so the saved copy is removed
            // instead of storing an unusable token.
            if (token.Length > 0) { Store.SaveRefreshToken(Hub.Manager.Server, token); }
            else { Store.ClearSession(); }
        };
    }

    public static long LogVersion => Interlocked.Read(ref _logVersion);
    private static long _logVersion;
    public static event Action? UiChanged;
    /// <summary>Raised when the log changes, on the thread that changed it.</summary>
    public static event Action? LogChanged;

    public static void AddLog(string line)
    {
        // The version is bumped before the enqueue, so a reader that sees the new version rebuilds
        // at the latest on its next tick.
        Interlocked.Increment(ref _logVersion);
        _log.Enqueue(line);
        Interlocked.Increment(ref _logCount);
        // The trim keeps about MaxLogLines lines; under concurrent adds the count may briefly
        // exceed 500 before a later add trims it.
        while (Interlocked.CompareExchange(ref _logCount, 0, 0) > MaxLogLines && _log.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _logCount);
        }
        // A failing subscriber must not break logging, because AddLog is called from the error
        // paths themselves.
        try { LogChanged?.Invoke(); } catch { }
    }

    public static string[] LogLines() => _log.ToArray();

    public static void ClearLog()
    {
        while (_log.TryDequeue(out _)) { }
        Interlocked.Exchange(ref _logCount, 0);
        Interlocked.Increment(ref _logVersion);
        try { LogChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Fires UiChanged when the ribbon-relevant state has actually changed. Can be called in quick succession,
    /// so the repeats are dropped.
    /// </summary>
    private static void CheckUi()
    {
        try
        {
            var s = RibbonSnapshot();
            // Comparing the full snapshot string drops repeat calls from the timer and events when
            // nothing the ribbon shows has changed.
            if (s != _lastUiSnapshot)
            {
                _lastUiSnapshot = s;
                UiChanged?.Invoke();
            }
        }
        catch (Exception e) { AddLog($"CheckUi exception: {e}"); }
    }

    /// <summary>
    /// Every mutable field the ribbon reads, so a change in any of them triggers an invalidate.
    /// Missing one would mean the ribbon goes stale until the next unrelated change.
    /// </summary>
    public static string RibbonSnapshot()
    {
        var h = Hub;
        // Before Start assigns Hub the snapshot is empty, so the first real snapshot always counts
        // as a change.
        return h == null ? "" :
            $"{h.SignedIn}|{Resuming}|{Logger.LogFileActive}|{h.Manager.Session?.Email}|{h.Manager.Server.Name}|{h.LiveListeners}|{KeyHoleStreamHub.FormatBytes(h.BytesSent)}|{h.PendingRequests.Count}|{h.PublishingCount}|{h.ListeningCount}";
    }

    /// <summary>Excel's main window, as an owner for the add-in's windows.</summary>
    public static IWin32Window ExcelWindow => new ExcelWindowHandle(ExcelDnaUtil.WindowHandle);
    private sealed class ExcelWindowHandle : IWin32Window
    {
        public ExcelWindowHandle(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }

    /// <summary>Cancelled when the add-in stops.</summary>
    private static readonly CancellationTokenSource _stopping = new();
}
