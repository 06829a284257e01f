using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace KeyHoleDataModel
{
    /// <summary>
    /// Everything the spreadsheet needs, without any knowledge of
    /// Excel: publishers, listeners, reconnection, the cache and the
    /// control operations.
    ///
    /// The UI calls the methods below and reads whatever they
    /// return; the sockets are opened and closed by a background
    /// loop.
    /// </summary>
    public sealed class KeyHoleStreamHub : IDisposable
    {
        private const int MaxCellsPerMessage = 5000;

        public event Action<string, string> PublishingStopped;

        public event Action StatusChanged;

        public event Action<string> FormatsChanged;

        public event Action<string> Log;

        public KeyHoleWebSocketManager Manager { get; }

        public IStreamCache Cache { get; set; }

        /// <summary>
        /// The cache folder is the signed-in user's, so that one
        /// computer never shows one user the stream of another.
        /// This value is the owner used while no one is signed in.
        /// </summary>
        public string CacheUser { get; set; }

        private string CurrentCacheUser => Manager.Session?.Email ?? CacheUser;

        // The account whose tables the listeners hold: the last one signed in, or CacheUser
        // before anyone has.
        private string _dataUser;

        public UserStatus LastStatus { get; private set; }

        /// <summary>
        /// Folder for the lock files that keep two Excel processes on
        /// this computer from publishing the same channel.  Null
        /// turns the check off.
        /// </summary>
        public string LocalLockFolder { get; set; }

        /// <summary>
        /// How often a publisher's table is looked at for changes
        /// and sent upstream when it changed.
        /// </summary>
        public TimeSpan PublishInterval { get; set; } = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// A listener's cache is written to disk at most this often.
        /// </summary>
        public TimeSpan CacheSaveInterval { get; set; } = TimeSpan.FromSeconds(10);
        public string LastError { get; private set; } = string.Empty;

        private readonly object _lock = new object();
        private readonly Dictionary<string, Publisher> _publishers = new Dictionary<string, Publisher>();
        private readonly Dictionary<string, Listener> _listeners = new Dictionary<string, Listener>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _loop;
        private DateTime _nextStatus = DateTime.MinValue;
        private List<AccessRequest> _requests = new List<AccessRequest>();
        private Dictionary<Guid, int> _liveByStream = new Dictionary<Guid, int>();

        private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ApprovalRetry = TimeSpan.FromSeconds(20);

        public const string ReplacedReason = "this channel is now published from another Excel window or computer";

        public const string SamePcReason = "this channel is already published by another Excel on this computer";

        private sealed class Publisher
        {
            public string Channel = "";
            public KeyHoleWebSocket Socket;
            public Guid? StreamId;
            public StreamState State = StreamState.Idle;
            public DateTime RetryAt = DateTime.MinValue;
            public object[,] Latest;
            public object[,] Sent;
            public List<CellFormat> LatestFormats;
            public List<CellFormat> SentFormats;
            public bool Dirty;
            public DateTime LastSent = DateTime.MinValue;
            public string Message = "";
            public bool Busy;

            /// <summary>
            /// Set when the server says the channel moved to
            /// another computer or another Excel window, or when
            /// another Excel on this computer already publishes it
            /// - see TakeOverPublishing.  Null while this publisher
            /// is still the live one.
            /// </summary>
            public string StoppedReason;

            /// <summary>
            /// Set when publishing resumes after a stop: the next
            /// connect skips the local lock check.  Reset once
            /// connected.
            /// </summary>
            public bool TakeOver;

            /// <summary>
            /// Kept open for as long as this Excel publishes the
            /// channel (a file that deletes itself when closed).
            /// Another Excel on this computer trying to publish
            /// the same channel finds it locked and does not start.
            /// </summary>
            public System.IO.FileStream LocalLock;
        }

        private sealed class Listener
        {
            public string Ref = "";
            public Guid? StreamId;
            public KeyHoleWebSocket Socket;
            public readonly LiveTable Table = new LiveTable();
            public readonly List<Action<object>> Subscribers = new List<Action<object>>();
            public StreamState State = StreamState.Idle;
            public DateTime RetryAt = DateTime.MinValue;
            public bool HasData;
            public string Message = "Connecting...";
            public bool Busy;

            /// <summary>
            /// Local time of the last value.
            /// </summary>
            public DateTime? AsOf;

            /// <summary>
            /// What the server says about the publisher: null until
            /// it has said anything this session.
            /// </summary>
            public bool? PublisherOnline;

            public DateTime? OfflineSince;

            public bool Cached;

            public bool CacheDirty;

            public DateTime CacheSavedAt = DateTime.MinValue;
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action _action;

            public Unsubscriber(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                // The action is swapped for null atomically, so it runs at most once even if
                // Dispose is called concurrently.
                Interlocked.Exchange(ref _action, null)?.Invoke();
            }
        }

        public KeyHoleStreamHub(KeyHoleWebSocketManager manager)
        {
            Manager = manager;
            Manager.SessionChanged += OnSessionChanged;
            _loop = Task.Run(LoopAsync);
        }

        public bool SignedIn => Manager.SignedIn;

        public int LiveListeners
        {
            get
            {
                lock (_lock)
                {
                    return _publishers.Values
                        .Where(p => p.StreamId.HasValue)
                        .Sum(p => _liveByStream.TryGetValue(p.StreamId.Value, out var n) ? n : 0);
                }
            }
        }

        public long BytesSent
        {
            get
            {
                lock (_lock)
                    return _closedBytesSent + _publishers.Values.Sum(p => p.Socket?.BytesSent ?? 0);
            }
        }

        public long BytesReceived
        {
            get
            {
                lock (_lock)
                    return _closedBytesReceived + _listeners.Values.Sum(l => l.Socket?.BytesReceived ?? 0);
            }
        }

        public int PublishingCount { get { lock (_lock) return _publishers.Values.Count(p => p.State == StreamState.Open); } }
        public int ListeningCount { get { lock (_lock) return _listeners.Values.Count(l => l.State == StreamState.Open); } }

        public IReadOnlyList<AccessRequest> PendingRequests { get { lock (_lock) return _requests.ToList(); } }

        public string StatusText
        {
            get
            {
                if (!SignedIn) return "Not signed in";
                int waiting = PendingRequests.Count;
                return $"{Manager.Session.Email} on {Manager.Server.Name}: publishing {PublishingCount}, listening {ListeningCount}, {LiveListeners} live listener(s), {FormatBytes(BytesSent)} sent" +
                       (waiting > 0 ? $", {waiting} access request(s) waiting" : "");
            }
        }

        /// <summary>
        /// For example, 1536 bytes formats as "1.5 KB", and 1023 bytes as "1023 B".
        /// </summary>
        public static string FormatBytes(long bytes) =>
            bytes < 1024 ? bytes + " B" :
            bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0.#") + " KB" :
            bytes < 1024 * 1024 * 1024 ? (bytes / (1024.0 * 1024)).ToString("0.#") + " MB" :
            (bytes / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";

        private long _closedBytesSent;
        private long _closedBytesReceived;

        // ------------------------------------------------------------------
        // Another Excel on this PC.
        // ------------------------------------------------------------------

        /// <summary>
        /// The publisher was stopped - another Excel took the
        /// channel.  Start publishing again labelled as a take-over.
        /// </summary>
        public void TakeOverPublishing(string channel)
        {
            lock (_lock)
            {
                if (!_publishers.TryGetValue(channel.Trim(), out var p) || p.StoppedReason == null) return;
                ResumeStopped(p);
            }
            Write("Publishing '" + channel.Trim() + "' from here again (taking over)");
            RaiseStatusChanged();
        }

        // Begin publishing again after a stop: the takeover flag
        // makes the next connect skip the local lock check.
        static void ResumeStopped(Publisher p)
        {
            p.StoppedReason = null;
            p.TakeOver = true;
            p.State = StreamState.Idle;
            p.RetryAt = DateTime.MinValue;
            p.Message = "";
        }

        static void ReleaseLocalLock(Publisher p)
        {
            try { p.LocalLock?.Dispose(); } catch { }
            p.LocalLock = null;
        }

        private bool TryLocalLock(Publisher p)
        {
            var folder = LocalLockFolder;
            // Returns true (go ahead) when the check is turned off, when this publisher already
            // holds the lock, or when this is a take-over that was asked for explicitly.
            if (folder == null || p.LocalLock != null || p.TakeOver) return true;
            // The lock is per server, user (case-folded) and channel. The same channel name under
            // another account or server does not collide.
            var key = $"{Manager.Server.BaseURL}|{(Manager.Session?.Email ?? "").ToLowerInvariant()}|{p.Channel}";
            // The key is hashed to 32 hex characters, so any channel text becomes a valid file
            // name of fixed length.
            var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).Substring(0, 32) + ".lock";
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                // FileShare.None makes a second open from another process fail with an
                // IOException. DeleteOnClose removes the file once the holder disposes it or its
                // process ends.
                p.LocalLock = new System.IO.FileStream(System.IO.Path.Combine(folder, name),
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None, 1, System.IO.FileOptions.DeleteOnClose);
                return true;
            }
            catch (System.IO.IOException)
            {
                // An IOException here means another process holds the file, so this publisher must
                // not start.
                return false;
            }
            catch (Exception ex)
            {
                Write("Could not check whether another Excel publishes '" + p.Channel + "': " + ex.Message);
                // Any other failure, such as an unwritable folder, does not block publishing. The
                // check is skipped and only logged.
                return true;
            }
        }

        /// <summary>
        /// Hand the values the workbook currently shows for a
        /// channel to its publisher, and make sure one is going.
        /// The publisher sends changes upstream in the background;
        /// any number of listeners pick them up.  Returns the
        /// publisher's status, or a short message saying why it
        /// could not start.
        /// </summary>
        public string Publish(string channel, object[,] values)
        {
            return Publish(channel, values, null);
        }

        public string Publish(string channel, object[,] values, List<CellFormat> formats)
        {
            channel = (channel ?? string.Empty).Trim();
            if (channel.Length == 0 || channel.Length > 64)
                return "Error: the channel name must be 1-64 characters";
            // Checks the bounds before taking the lock. A null values array throws here rather
            // than being stored.
            if (values.GetLength(0) > KeyHoleTableCodec.MaxRows || values.GetLength(1) > KeyHoleTableCodec.MaxColumns)
                return "Error: at most 1000 rows x 100 columns can be published";
            lock (_lock)
            {
                if (!_publishers.TryGetValue(channel, out var p))
                {
                    // A publisher created while signed out waits in SignedOut, and the loop moves
                    // it to Idle after sign-in.
                    p = new Publisher { Channel = channel, State = SignedIn ? StreamState.Idle : StreamState.SignedOut };
                    _publishers[channel] = p;
                }
                // The clone keeps later edits by the caller to its array out of the published
                // data, and keeps Sent from changing underneath the diff.
                p.Latest = (object[,])values.Clone();
                if (formats != null) p.LatestFormats = formats.ToList();
                p.Dirty = true;
            }
            return PublisherStatus(channel);
        }

        public void SetFormats(string channel, List<CellFormat> formats)
        {
            lock (_lock)
                if (_publishers.TryGetValue(channel.Trim(), out var p) && !KeyHoleTableCodec.SameFormats(p.LatestFormats, formats))
                {
                    p.LatestFormats = formats.ToList();
                    p.Dirty = true;
                }
        }

        /// <summary>
        /// Stop publishing a channel: the spreadsheet deleted the
        /// range it was published from.  Waits for the close to
        /// complete so the channel slot is free again when the
        /// caller publishes the same channel somewhere else.
        /// </summary>
        public async Task StopPublishingAsync(string channel)
        {
            Publisher p;
            lock (_lock)
            {
                // The entry is removed under the lock, so the background loop and the connect task
                // stop treating this publisher as registered before its socket is closed.
                if (!_publishers.Remove(channel.Trim(), out p)) return;
                // Bytes of a socket that is closing are added to the running totals, so BytesSent
                // does not drop when a publisher goes away.
                _closedBytesSent += p.Socket?.BytesSent ?? 0;
                ReleaseLocalLock(p);
            }
            if (p.Socket != null)
                await p.Socket.CloseConnection(2000);
            RaiseStatusChanged();
        }

        public IReadOnlyList<string> PublishedChannels { get { lock (_lock) return _publishers.Keys.ToList(); } }

        /// <summary>
        /// One-line state for a publisher's window.
        /// </summary>
        public string PublisherStatus(string channel)
        {
            lock (_lock)
            {
                if (!_publishers.TryGetValue(channel.Trim(), out var p)) return "Not publishing";
                if (p.State == StreamState.SignedOut) return "Sign in to EvlaRen to publish";
                // StoppedReason is shown only while the publisher is Idle. Once a take-over is
                // connecting, the normal connect status is shown instead.
                if (p.State == StreamState.Idle && p.StoppedReason != null)
                    return "Stopped: " + p.StoppedReason + ". Click Retry Now on the EvlaRen tab to publish from here.";
                if (p.State == StreamState.Open)
                {
                    int n = p.StreamId.HasValue && _liveByStream.TryGetValue(p.StreamId.Value, out var x) ? x : 0;
                    // An error left by SendChanges overrides the listener count while the socket
                    // is still open.
                    return p.Message.StartsWith("Error") ? p.Message : $"Publishing '{p.Channel}' - {n} listening";
                }
                if (p.State == StreamState.Failed) return "Error: " + p.Message + " (retrying)";
                return "Connecting '" + p.Channel + "'...";
            }
        }

        public Guid? PublishedStreamId(string channel)
        {
            lock (_lock)
                return _publishers.TryGetValue(channel.Trim(), out var p) ? p.StreamId : null;
        }

        // ------------------------------------------------------------------
        // Listening
        // ------------------------------------------------------------------

        /// <summary>
        /// Subscribe to a stream (a stream id, or a channel name
        /// when it is unambiguous on the server).  The callback is
        /// called outside the hub's lock with the publisher's table,
        /// or with a status message while there is nothing to show.
        /// Dispose the result to unsubscribe.
        /// </summary>
        public IDisposable Subscribe(string streamRef, Action<object> onValue)
        {
            string key = (streamRef ?? string.Empty).Trim();
            Listener l;
            lock (_lock)
            {
                if (!_listeners.TryGetValue(key, out l))
                {
                    l = new Listener { Ref = key, State = SignedIn ? StreamState.Idle : StreamState.SignedOut };
                    l.Message = SignedIn ? "Connecting..." : "Sign in to EvlaRen to listen";
                    var user = CurrentCacheUser;
                    // The offline copy is loaded only for the current owner, the signed-in email
                    // or CacheUser when no one is signed in. A null owner loads nothing.
                    var cache = Cache != null && user != null ? Cache.Load(Manager.Server.BaseURL, user, key) : null;
                    if (cache != null)
                    {
                        l.Table.LoadCache(cache);
                        l.HasData = true;
                        l.Cached = true;
                        l.AsOf = cache.AsOf;
                    }
                    _listeners[key] = l;
                }
                // Several subscribers for the same reference (compared ignoring case) share one
                // listener and one socket.
                l.Subscribers.Add(onValue);
            }
            // A new subscriber gets the current table or message at once, outside the lock,
            // instead of waiting for the next change.
            SafeCall(onValue, CurrentValue(l));
            // The returned object unsubscribes only once. Unsubscriber swaps its action out
            // atomically, so disposing twice or from two threads does nothing extra.
            return new Unsubscriber(() => Unsubscribe(key, onValue));
        }

        /// <summary>
        /// Removing the last subscriber saves the cache and closes
        /// the connection.
        /// </summary>
        private void Unsubscribe(string key, Action<object> onValue)
        {
            KeyHoleWebSocket close = null;
            lock (_lock)
            {
                if (_listeners.TryGetValue(key, out var l))
                {
                    l.Subscribers.Remove(onValue);
                    // The last subscriber leaving saves the cache before the listener is removed,
                    // while its table is still reachable. The socket is closed outside the lock.
                    if (l.Subscribers.Count == 0)
                    {
                        SaveCache(l);
                        _listeners.Remove(key);
                        _closedBytesReceived += l.Socket?.BytesReceived ?? 0;
                        close = l.Socket;
                    }
                }
            }
            if (close != null) TaskHelpers.SafeFireAndForget(close.CloseConnection(2000), "CloseConnection Unsubscribe " + key);
        }

        // What a subscriber currently has to show: the table, or
        // the status message while there is no data.  An offline
        // copy of an earlier session counts as data.
        private object CurrentValue(Listener l)
        {
            lock (_lock) return l.HasData ? (object)l.Table.ToArray() : l.Message;
        }

        /// <summary>
        /// The listener window's status line.
        /// </summary>
        public string ListenerState(string streamRef)
        {
            string key = streamRef.Trim();
            lock (_lock)
            {
                if (!_listeners.TryGetValue(key, out var l)) return "Not listening";
                // Times from today show only the clock time. Older times also show day and month.
                string age = l.AsOf.HasValue ? (l.AsOf.Value.Date == DateTime.Today ? l.AsOf.Value.ToString("HH:mm:ss") : l.AsOf.Value.ToString("d MMM HH:mm")) : "";
                switch (l.State)
                {
                    case StreamState.SignedOut:
                        return l.Cached ? "Cached - last received " + age + " (sign in for live data)"
                            : (l.HasData ? "Stale - signed out (data from " + age + ")" : "Signed out");
                    case StreamState.WaitingForApproval: return "Waiting for the owner's approval";
                    case StreamState.Failed: return l.HasData ? $"Stale - {l.Message} (data from {age})" : l.Message;
                    case StreamState.Open:
                        // Cached data is checked before the publisher being offline, so an offline
                        // copy is never reported as live or as fresh stale data.
                        if (l.Cached) return "Cached - last received " + age + (l.PublisherOnline == false ? " (publisher offline)" : " (waiting for live data)");
                        if (l.PublisherOnline == false) return $"Stale - publisher offline since {l.OfflineSince:HH:mm:ss}" + (age.Length > 0 ? " (data from " + age + ")" : "");
                        return l.AsOf.HasValue ? "Live - updated " + age : "Live - no data yet";
                    default:
                        if (l.Cached) return "Cached - last received " + age + " (connecting...)";
                        return l.HasData ? "Stale - reconnecting (data from " + age + ")" : "Connecting...";
                }
            }
        }

        public List<CellFormat> ListenerFormats(string streamRef)
        {
            lock (_lock)
                return _listeners.TryGetValue(streamRef.Trim(), out var l) ? l.Table.Formats : new List<CellFormat>();
        }

        /// <summary>
        /// When the listener's data was last received, local time.
        /// </summary>
        public DateTime? ListenerAsOf(string streamRef)
        {
            lock (_lock)
                return _listeners.TryGetValue(streamRef.Trim(), out var l) ? l.AsOf : null;
        }

        /// <summary>
        /// A listener shows live data only while it is connected,
        /// the publisher is not known to be offline, and the data
        /// is not an offline copy of an earlier session; everything
        /// else counts as stale.
        /// </summary>
        public bool ListenerIsStale(string streamRef)
        {
            lock (_lock)
                return !_listeners.TryGetValue(streamRef.Trim(), out var l) ||
                    l.State != StreamState.Open || l.PublisherOnline == false || l.Cached;
        }

        // ------------------------------------------------------------------
        // Control operations
        // ------------------------------------------------------------------

        public Task<ReaderChangeResponse> ApproveAsync(AccessRequest request) => ChangeReaderAsync(request, true);
        public Task<ReaderChangeResponse> DeclineAsync(AccessRequest request) => ChangeReaderAsync(request, false);

        private async Task<ReaderChangeResponse> ChangeReaderAsync(AccessRequest request, bool approve)
        {
            var session = Manager.Session;
            if (session == null || !session.SignedIn)
                return new ReaderChangeResponse { success = false, message = "Not signed in", stream_id = request.stream_id, reader_email = request.email };
            var token = await session.GetAccessTokenAsync();
            var result = approve
                ? await KeyHoleWebSocket.AddReader(request.email, request.stream_id, token, Manager.Server.BaseURL)
                : await KeyHoleWebSocket.RemoveReader(request.email, request.stream_id, token, Manager.Server.BaseURL);
            Write($"{(approve ? "Approve" : "Decline")} {request.email} on '{request.channel_name}': {result.message}");
            await RefreshStatusAsync();
            return result;
        }

        /// <summary>
        /// Retry everything that dropped out or stopped, without
        /// waiting for its backoff to elapse.
        /// </summary>
        public void RetryNow()
        {
            lock (_lock)
            {
                foreach (var p in _publishers.Values)
                {
                    p.RetryAt = DateTime.MinValue;
                    // RetryNow also resumes publishers that were stopped by a replacement or by
                    // the same-PC lock, as a take-over.
                    if (p.StoppedReason != null) ResumeStopped(p);
                }
                foreach (var l in _listeners.Values) l.RetryAt = DateTime.MinValue;
            }
            // Forces a status pass on the next loop iteration.
            _nextStatus = DateTime.MinValue;
        }

        // ------------------------------------------------------------------
        // Shared streams
        // ------------------------------------------------------------------

        /// <summary>
        /// All the streams this user owns or has been shared with.
        /// Returns an empty list on failure - always non-null so the
        /// caller can iterate what came back.
        /// </summary>
        public async Task<List<StreamSummary>> StreamsAsync()
        {
            var (result, error) = await CallAsync<StreamList>(HttpMethod.Get, "streams", null);
            if (result == null) Write("Could not list streams: " + error);
            return result?.streams ?? new List<StreamSummary>();
        }

        /// <summary>
        /// Add a grantee to a stream this user owns.
        /// </summary>
        public async Task<ShareResponse> ShareAsync(Guid streamId, string email)
        {
            var (result, error) = await CallAsync<ShareResponse>(
                HttpMethod.Post, $"streams/{streamId}/share", new ShareRequest { email = email.Trim() });
            var outcome = result ?? new ShareResponse { success = false, message = error, stream_id = streamId, email = email };
            Write(outcome.success
                ? $"Shared stream {streamId} with {email}"
                : $"Share with {email} failed: {outcome.message}");
            return outcome;
        }


        /// <summary>
        /// Who currently has access to a stream this user owns - see
        /// the server's GET streams/{stream_id}/readers.
        /// </summary>
        public async Task<StreamReaders> ReadersAsync(Guid streamId)
        {
            var (result, error) = await CallAsync<StreamReaders>(HttpMethod.Get, $"streams/{streamId}/readers");
            if (result == null) LastError = error;
            return result;
        }

        /// <summary>
        /// Revoke someone's access to a stream this user owns.  The
        /// outcome has the same shape as declining an AccessRequest.
        /// </summary>
        public async Task<ReaderChangeResponse> RemoveReaderAsync(Guid streamId, string email)
        {
            // Removing a reader uses the decline path. The empty channel name only affects the log
            // line.
            return await DeclineAsync(new AccessRequest { stream_id = streamId, email = email, channel_name = "" });
        }

        public async Task<(bool success, string message)> RenameStreamAsync(Guid streamId, string newName)
        {
            var (result, error) = await CallAsync<JObject>(
                HttpMethod.Put, $"streams/{streamId}", new RenameRequest { channel_name = newName.Trim() });
            if (result == null) return (false, error);
            lock (_lock)
            {
                var publisher = _publishers.Values.FirstOrDefault(x => x.StreamId == streamId);
                // The publisher is re-keyed under its new name only if it is still stored under
                // the old one. The dictionary key and Channel must always agree.
                if (publisher != null && _publishers.Remove(publisher.Channel))
                {
                    publisher.Channel = newName.Trim();
                    _publishers[publisher.Channel] = publisher;
                }
            }
            Write($"Stream {streamId} renamed to '{newName.Trim()}'");
            RaiseStatusChanged();
            return (true, $"Renamed to '{newName.Trim()}'");
        }

        public async Task<(bool success, string message)> DeleteStreamAsync(Guid streamId)
        {
            string channel;
            lock (_lock)
                channel = _publishers.Values.FirstOrDefault(x => x.StreamId == streamId)?.Channel;
            // The local publisher is stopped before the server deletes the stream, so it does not
            // reconnect and publish the stream again.
            if (channel != null) await StopPublishingAsync(channel);
            var (result, error) = await CallAsync<JObject>(HttpMethod.Delete, $"streams/{streamId}");
            if (result == null) return (false, error);
            Write($"Stream {streamId} deleted");
            await RefreshStatusAsync();
            return (true, "Deleted");
        }

        /// <summary>
        /// Find streams by owner and channel name - see the server's
        /// GET streams/find.
        /// </summary>
        public async Task<StreamFindResult> FindStreamsAsync(string username, string channel)
        {
            var path = $"streams/find?username={Uri.EscapeDataString(username.Trim())}&channel={Uri.EscapeDataString(channel.Trim())}";
            var (result, error) = await CallAsync<StreamFindResult>(HttpMethod.Get, path);
            if (result == null)
            {
                Write("Find stream failed: " + error);
                return new StreamFindResult { username = username, channel = channel, matches = new List<StreamMatch>(), message = error };
            }
            result.matches ??= new List<StreamMatch>();
            Write($"Find stream '{channel}' of {username}: {result.matches.Count} match(es)");
            return result;
        }

        /// <summary>
        /// Ask for access by the owner's username and a channel name -
        /// see the server's POST streams/request_access.
        /// </summary>
        public async Task<StreamAccessByNameResponse> RequestAccessByNameAsync(string username, string channelName)
        {
            var (result, error) = await CallAsync<StreamAccessByNameResponse>(
                HttpMethod.Post, "streams/request_access",
                new StreamAccessByNameRequest { username = username.Trim(), channel_name = channelName.Trim() });
            var outcome = result ?? new StreamAccessByNameResponse
            {
                success = false,
                state = "error",
                channel_name = channelName,
                message = error
            };
            Write(outcome.success
                ? $"Access to '{outcome.channel_name}' of {username}: {outcome.state}"
                : $"Access request for '{channelName}' of {username} failed: {outcome.message}");
            // Already a member: refresh the status on the next pass.
            if (outcome.success && outcome.state == "member") _nextStatus = DateTime.MinValue;
            return outcome;
        }

        private async Task<(T, string)> CallAsync<T>(HttpMethod method, string path, object body = null) where T : class
        {
            var session = Manager.Session;
            if (session == null || !session.SignedIn) return (null, "Not signed in");
            try
            {
                var token = await session.GetAccessTokenAsync();
                var (value, detail) = await KeyHoleWebSocketUtilities.SendAsync<T>(method, Manager.Server.BaseURL, path, body, token);
                // A null value means the call failed, and the detail carries the message. The empty
                // string marks success.
                return (value, value == null ? detail.Message : "");
            }
            catch (KeyHoleAuthException ex)
            {
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Pick up a sign-in, sign-out or account switch: the
        /// streams of the old user are closed (and the new user's
        /// publishers and listeners come up on their own), and the
        /// next status is asked for straight away.
        /// </summary>
        private void OnSessionChanged()
        {
            // Old sockets are collected under the lock but closed after it is released, so slow
            // closes never hold up the hub.
            var old = new List<KeyHoleWebSocket>();
            var cleared = new List<Action<object>>();
            lock (_lock)
            {
                var user = Manager.Session?.Email;
                bool switched = user != null && !string.Equals(user, _dataUser ?? CacheUser, StringComparison.OrdinalIgnoreCase);
                if (user != null) _dataUser = user;
                foreach (var p in _publishers.Values)
                {
                    if (p.Socket != null) { _closedBytesSent += p.Socket.BytesSent; old.Add(p.Socket); }
                    ReleaseLocalLock(p);
                    // The stream ids and the record of what was sent belong to the old user's
                    // connection. Clearing them makes the new user's first connect send the whole
                    // latest table.
                    p.Socket = null; p.StreamId = null; p.Sent = null; p.SentFormats = null;
                    p.Dirty = p.Latest != null;
                    p.State = SignedIn ? StreamState.Idle : StreamState.SignedOut;
                    p.RetryAt = DateTime.MinValue;
                }
                foreach (var l in _listeners.Values)
                {
                    if (l.Socket != null) { _closedBytesReceived += l.Socket.BytesReceived; old.Add(l.Socket); }
                    l.Socket = null; l.StreamId = null;
                    l.State = SignedIn ? StreamState.Idle : StreamState.SignedOut;
                    l.RetryAt = DateTime.MinValue;
                    // Another account signing in neither sees nor caches the previous one's
                    // tables: they are dropped, and the subscribers are told so.
                    if (switched && l.HasData)
                    {
                        l.Table.Clear();
                        l.HasData = l.Cached = l.CacheDirty = false;
                        l.AsOf = null;
                        l.Message = "Connecting...";
                        cleared.AddRange(l.Subscribers);
                    }
                }
                // Access requests and live counts belong to the old account and must not show
                // under the new one.
                _requests = new List<AccessRequest>();
                _liveByStream = new Dictionary<Guid, int>();
                LastStatus = null;
            }
            foreach (var s in old) TaskHelpers.SafeFireAndForget(s.CloseConnection(1000), "CloseConnection on session change");
            foreach (var callback in cleared) SafeCall(callback, "Connecting...");
            _nextStatus = DateTime.MinValue;
            Write(SignedIn ? $"Signed in as {Manager.Session!.Email} on {Manager.Server}" : "Signed out");
            RaiseStatusChanged();
        }

        /// <summary>
        /// One status pass: live-listener counts and access
        /// requests - refreshed even while no connection is open
        /// (at startup, or while retrying).  Convenient to await
        /// after any of the operations above.
        /// </summary>
        public async Task RefreshStatusAsync()
        {
            var session = Manager.Session;
            if (session == null || !session.SignedIn)
            {
                // A status pass while signed out clears the same per-user data that a session
                // change clears.
                lock (_lock) { _requests = new List<AccessRequest>(); _liveByStream = new Dictionary<Guid, int>(); LastStatus = null; }
                RaiseStatusChanged();
                return;
            }
            string token;
            try
            {
                token = await session.GetAccessTokenAsync();
            }
            catch (KeyHoleAuthException ex)
            {
                // Signed out, or a refresh that really failed - stop
                // here: calling the server without a token only
                // buries the sign-in message behind "invalid token".
                Write("Your session has ended (" + ex.Message + ") - please sign in again");
                RaiseStatusChanged();
                return;
            }
            // The status and access-request calls share one token fetched above, so one auth
            // failure ends the whole pass.
            var status = await KeyHoleWebSocketUtilities.Status(token, Manager.Server.BaseURL);
            var sentRequests = await KeyHoleWebSocketUtilities.SendAsync<AccessRequestList>(HttpMethod.Get, Manager.Server.BaseURL, KeyHoleWebSocketUtilities.ACCESS_REQUESTS, null, token);
            lock (_lock)
            {
                if (!status.error)
                {
                    LastStatus = status;
                    // The server can report one stream more than once. The highest live-listener
                    // count is kept per stream id.
                    _liveByStream = status.statuses
                        .GroupBy(s => s.stream_id)
                        .ToDictionary(g => g.Key, g => g.Max(s => s.live_listeners));
                }
                // Access requests are replaced only on success. A failed call leaves the last
                // known list in place.
                if (sentRequests.result != null) _requests = sentRequests.result.requests;
            }
            RaiseStatusChanged();
        }

        // ------------------------------------------------------------------
        // The background loop.  Everything above only records intent under
        // the lock; the sockets are opened and closed here, outside it.
        // ------------------------------------------------------------------

        private async Task LoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    Tick();
                    // The status schedule is set before awaiting, so a slow or failed refresh is
                    // still spaced StatusInterval apart.
                    if (DateTime.UtcNow >= _nextStatus)
                    {
                        _nextStatus = DateTime.UtcNow + StatusInterval;
                        await RefreshStatusAsync();
                    }
                }
                catch (Exception exc)
                {
                    // A bad server answer can throw inside the pump - the
                    // loop must keep going either way (one thrown iteration
                    // would otherwise silently kill every publisher and
                    // listener until the session ends).  The message also
                    // lands in LastError so it surfaces as status text.
                    LastError = exc.Message;
                    Write($"Internal error: {exc}");
                    try { Logger.Log(LogLevel.Error, $"Hub background loop failure: {exc}"); } catch { }
                    try { RaiseStatusChanged(); } catch { }
                }
                // Cancellation during the delay simply ends the wait. The while check then exits
                // the loop.
                try { await Task.Delay(PumpInterval, _stop.Token); } catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// One pass over the publishers and listeners: connect what
        /// is idle, send what changed and deliver what arrived.
        /// </summary>
        private void Tick()
        {
            bool signedIn = SignedIn;
            bool changed = false;
            var formatChanges = new List<string>();

            // ------------------------------------------------------------------
            // Publishers
            // ------------------------------------------------------------------
            List<Publisher> publishers;
            List<Listener> listeners;
            var stopped = new List<(string, string)>();
            lock (_lock)
            {
                // Both collections are copied under the lock so that Publish, Subscribe and the
                // connect tasks can add or remove entries while this pass walks the copies. Each
                // entry is then locked again one at a time.
                publishers = _publishers.Values.ToList();
                listeners = _listeners.Values.ToList();
            }
            var now = DateTime.UtcNow;

            foreach (var p in publishers)
            {
                lock (_lock)
                {
                    // Busy means a connect is already running for this publisher, so it is left
                    // alone. A publisher with a StoppedReason stays down until TakeOverPublishing
                    // or RetryNow clears that reason.
                    if (p.Busy || p.StoppedReason != null) continue;
                    if (!signedIn)
                    {
                        changed |= p.State != StreamState.SignedOut;
                        p.State = StreamState.SignedOut;
                        continue;
                    }
                    if (p.State == StreamState.SignedOut) { p.State = StreamState.Idle; changed = true; }
                    // Close code 4009 is the server's sign that the channel was taken elsewhere.
                    // It is checked before the plain lost-connection branch below, because that
                    // branch would reconnect and take the channel straight back.
                    if (p.State == StreamState.Open && p.Socket != null && !p.Socket.Connected && p.Socket.CloseCode == KeyHoleWebSocket.PublisherReplacedCode)
                    {
                        // The server replaced this publisher: the
                        // channel now lives on another computer or in
                        // another Excel window.  Reopening it here
                        // would just replace the other one back, so
                        // this publisher stops until it is taken over
                        // again (TakeOverPublishing or Retry Now).
                        Write("Publisher '" + p.Channel + "' stopped: " + ReplacedReason);
                        _closedBytesSent += p.Socket.BytesSent;
                        p.Socket = null;
                        p.Sent = null;
                        p.SentFormats = null;
                        p.State = StreamState.Idle;
                        p.StoppedReason = ReplacedReason;
                        // TakeOver is cleared so that a later resume goes through ResumeStopped,
                        // which sets it again on purpose.
                        p.TakeOver = false;
                        ReleaseLocalLock(p);
                        stopped.Add((p.Channel, ReplacedReason));
                        changed = true;
                        continue;
                    }
                    if (p.State == StreamState.Open && p.Socket != null && !p.Socket.Connected)
                    {
                        Write($"Publisher '{p.Channel}' lost its connection: {p.Socket.LastError} - reconnecting");
                        _closedBytesSent += p.Socket.BytesSent;
                        p.Socket = null;
                        p.State = StreamState.Idle;
                        p.Sent = null;
                        p.SentFormats = null;
                        p.Dirty = p.Latest != null;
                        p.RetryAt = now + ReconnectDelay;
                        changed = true;
                    }
                    if ((p.State == StreamState.Idle || p.State == StreamState.Failed) && now >= p.RetryAt)
                    {
                        // Busy is set under the lock before the connect starts, so the next pass
                        // cannot start a second connect for the same publisher.
                        // ConnectPublisherAsync always clears it again.
                        p.Busy = true;
                        p.State = StreamState.Connecting;
                        changed = true;
                        TaskHelpers.SafeFireAndForget(ConnectPublisherAsync(p), "ConnectPublisher " + p.Channel);
                        continue;
                    }
                    if (p.State == StreamState.Open && p.Socket != null)
                    {
                        foreach (var entry in p.Socket.DequeueRecv(-1))
                            if (entry.payload is ServiceInformation info && info.Action == ServiceAction.OtherServiceAction && info.Message.Length > 0)
                                Write($"Publisher '{p.Channel}': {info.Message}");
                        foreach (var error in p.Socket.TakeErrors())
                            Write($"Publisher '{p.Channel}': {error}");
                        if (p.Dirty && p.Latest != null && now - p.LastSent >= PublishInterval)
                        {
                            SendChanges(p);
                            p.LastSent = now;
                        }
                    }
                }
            }

            // ------------------------------------------------------------------
            // Listeners
            // ------------------------------------------------------------------
            foreach (var l in listeners)
            {
                var callbacks = new List<Action<object>>();
                object value = null;
                lock (_lock)
                {
                    if (l.Busy) continue;
                    if (!signedIn)
                    {
                        if (l.State != StreamState.SignedOut)
                        {
                            l.State = StreamState.SignedOut;
                            l.Message = "Sign in to EvlaRen to listen";
                            // While signed out, a subscriber that already has data keeps its
                            // table, and only one with nothing to show gets the message.
                            if (!l.HasData) { value = l.Message; callbacks.AddRange(l.Subscribers); }
                            changed = true;
                        }
                    }
                    else
                    {
                        // After sign-in the listener reconnects on this same pass instead of
                        // waiting out an old backoff.
                        if (l.State == StreamState.SignedOut) { l.State = StreamState.Idle; l.RetryAt = now; }
                        if (l.State == StreamState.Open && l.Socket != null)
                        {
                            bool sent = false;
                            foreach (var entry in l.Socket.DequeueRecv(-1))
                            {
                                if (entry.type == PayloadType.TableDataType && entry.payload is TableData data)
                                {
                                    // The first live message replaces the offline copy entirely.
                                    // Cached data is not merged with live diffs.
                                    if (l.Cached) { l.Table.Clear(); l.Cached = false; }
                                    long before = l.Table.FormatVersion;
                                    l.Table.Apply(data);
                                    if (l.Table.FormatVersion != before) formatChanges.Add(l.Ref);
                                    l.HasData = true;
                                    l.CacheDirty = true;
                                    sent = true;
                                    var asOf = DateTimeOffset.FromUnixTimeSeconds(entry.send_time).LocalDateTime;
                                    // Responses can arrive out of order, so AsOf only ever moves
                                    // forward. An older message applied later does not make the
                                    // data look older.
                                    if (l.AsOf == null || asOf > l.AsOf) l.AsOf = asOf;   // responses are not in order
                                }
                                else if (entry.payload is ServiceInformation info)
                                {
                                    if (info.Action == ServiceAction.PublisherDisconnected)
                                    {
                                        // OfflineSince keeps the time of the first disconnect
                                        // notice. Repeated notices do not move it forward.
                                        if (l.PublisherOnline != false) { l.OfflineSince = DateTime.Now; changed = true; }
                                        l.PublisherOnline = false;
                                    }
                                    else if (info.Action == ServiceAction.CheckOnline || info.Action == ServiceAction.NewPublisherConnected)
                                    {
                                        if (l.PublisherOnline != true) changed = true;
                                        l.PublisherOnline = true;
                                        l.OfflineSince = null;
                                    }
                                }
                            }
                            foreach (var error in l.Socket.TakeErrors())
                                Write($"Listener '{l.Ref}': {error}");
                            if (sent && l.Subscribers.Count > 0)
                            {
                                value = l.Table.ToArray();
                                callbacks.AddRange(l.Subscribers);
                            }
                            if (l.CacheDirty && now - l.CacheSavedAt >= CacheSaveInterval) SaveCache(l);
                            // The messages already queued are drained and delivered above before a
                            // dropped connection is handled, so data that arrived just before the
                            // drop is not lost.
                            if (!l.Socket.Connected)
                            {
                                Write($"Listener '{l.Ref}' lost its connection - reconnecting");
                                _closedBytesReceived += l.Socket.BytesReceived;
                                l.Socket = null;
                                l.State = StreamState.Idle;
                                l.RetryAt = now + ReconnectDelay;
                                changed = true;
                            }
                        }
                        // WaitingForApproval also retries, every ApprovalRetry, until the owner
                        // approves and the listen succeeds.
                        if ((l.State == StreamState.Idle || l.State == StreamState.Failed || l.State == StreamState.WaitingForApproval) && now >= l.RetryAt)
                        {
                            l.Busy = true;
                            l.State = StreamState.Connecting;
                            changed = true;
                            TaskHelpers.SafeFireAndForget(ConnectListenerAsync(l), "ConnectListener " + l.Ref);
                        }
                    }
                }
                // Subscribers are called after the lock is released, so a callback that calls back
                // into the hub cannot deadlock.
                foreach (var callback in callbacks) SafeCall(callback, value);
            }

            // Raised outside the lock.
            foreach (var channel in formatChanges)
                try { FormatsChanged?.Invoke(channel); } catch (Exception exc) { Write($"FormatsChanged handler failed: {exc}"); }
            foreach (var (channel, reason) in stopped) RaiseStopped(channel, reason);
            if (changed) RaiseStatusChanged();
        }

        // Fires outside the lock, like every other event here.
        private void RaiseStopped(string channel, string reason)
        {
            try { PublishingStopped?.Invoke(channel, reason); }
            catch (Exception exc) { Write($"PublishingStopped handler failed: {exc}"); }
        }

        private void SendChanges(Publisher p)
        {
            List<TableElement> diff;
            try
            {
                // Diffing against a null Sent sends the whole table. An ArgumentException rejects
                // this table until the next Publish marks it dirty again.
                diff = KeyHoleTableCodec.Diff(p.Sent, p.Latest);
            }
            catch (ArgumentException ex)
            {
                p.Message = "Error: " + ex.Message;
                p.Dirty = false;
                return;
            }
            p.Message = "";
            bool formatsChanged = p.LatestFormats != null && !KeyHoleTableCodec.SameFormats(p.SentFormats, p.LatestFormats);
            var shape = new List<int> { p.Latest.GetLength(0), p.Latest.GetLength(1) };
            // The shape travels with every message; a change of
            // shape alone is worth a message too.
            bool shapeChanged = p.Sent == null || p.Sent.GetLength(0) != shape[0] || p.Sent.GetLength(1) != shape[1];
            if (diff.Count == 0 && !formatsChanged && !shapeChanged)
            {
                p.Dirty = false;
                return;
            }
            // One message beyond the payload limit would fail the
            // whole publish - send in sized pieces instead.
            for (int start = 0; start == 0 || start < diff.Count; start += MaxCellsPerMessage)
            {
                var data = new TableData
                {
                    nm = p.Channel,
                    els = diff.Skip(start).Take(MaxCellsPerMessage).ToList(),
                    shape = shape
                };
                // Formats ride only on the first piece, so a listener receives them once per
                // change however many pieces follow.
                if (start == 0 && formatsChanged) data.fmt = p.LatestFormats;
                p.Socket.EnqueueWrite(data);
            }
            // Sent holds the same array as Latest. This is sound because Publish always stores a
            // fresh clone in Latest, so a later Publish never changes what was sent.
            p.Sent = p.Latest;
            if (formatsChanged) p.SentFormats = p.LatestFormats;
            p.Dirty = false;
        }

        private async Task ConnectPublisherAsync(Publisher p)
        {
            // The local lock is tried before any network work. If another Excel here holds the
            // file, the publisher stops with SamePcReason and does not retry on its own.
            if (!TryLocalLock(p))
            {
                lock (_lock)
                {
                    p.Busy = false;
                    p.State = StreamState.Idle;
                    p.StoppedReason = SamePcReason;
                }
                Write("Publisher '" + p.Channel + "' not started: " + SamePcReason);
                RaiseStopped(p.Channel, SamePcReason);
                RaiseStatusChanged();
                return;
            }
            string failure = "";
            KeyHoleWebSocket socket = null;
            var session = Manager.Session;
            try
            {
                if (session == null || !session.SignedIn)
                {
                    failure = "Not signed in";
                }
                else
                {
                    socket = new KeyHoleWebSocket(session, Manager.Server, false);
                    var opened = await socket.Publish(p.Channel);
                    if (!opened)
                    {
                        failure = string.Join("; ", socket.TakeErrors());
                        socket = null;
                    }
                }
            }
            catch (Exception exc)
            {
                failure = exc.Message;
                socket = null;
                Write($"ConnectPublisherAsync exception for '{p.Channel}': {exc}");
            }

            lock (_lock)
            {
                p.Busy = false;
                // The socket is adopted only if this same Publisher object is still registered
                // under its channel, and its session is still the current one. StopPublishingAsync,
                // a rename or Dispose may have removed or replaced it, and a sign-out or account
                // switch replaced the session, while the connect was awaiting.
                if (socket != null && _publishers.TryGetValue(p.Channel, out var control) && ReferenceEquals(control, p) && session == Manager.Session)
                {
                    p.Socket = socket;
                    p.StreamId = socket.StreamId;
                    p.State = StreamState.Open;
                    // A new connection starts the server side empty, so the whole table and its
                    // formats are sent again.
                    p.Sent = null;                 // resend the whole table
                    p.SentFormats = null;
                    p.Dirty = p.Latest != null;
                    p.Message = "";
                    p.TakeOver = false;
                    Write($"Publishing '{p.Channel}' (stream {p.StreamId})");
                }
                else if (socket != null)
                {
                    // Stopped, or signed out, while connecting: close the newly
                    // opened socket so the old publisher generation cannot linger.
                    ReleaseLocalLock(p);
                    TaskHelpers.SafeFireAndForget(socket.CloseConnection(1000), "CloseConnection while connecting publisher " + p.Channel);
                }
                else
                {
                    p.State = StreamState.Failed;
                    p.Message = failure.Length > 0 ? failure : "could not connect";
                    p.RetryAt = DateTime.UtcNow + RetryDelay;
                    LastError = p.Message;
                    if (p.Socket != null) try { TaskHelpers.SafeFireAndForget(p.Socket.CloseConnection(1000), "Close stale publisher socket " + p.Channel); } catch {}
                    p.Socket = null;
                    p.StreamId = null;
                    // The lock file is released only when this publisher is no longer registered.
                    // A registered publisher that is retrying keeps its lock so that another Excel
                    // cannot take the channel between attempts.
                    if (!_publishers.TryGetValue(p.Channel, out var current) || !ReferenceEquals(current, p))
                        ReleaseLocalLock(p);
                    Write("Publisher '" + p.Channel + "' failed: " + p.Message);
                }
            }
            // Asks for a status pass on the next loop, so the listener count for the new stream id
            // shows up quickly.
            _nextStatus = DateTime.UtcNow;
            RaiseStatusChanged();
        }

        private async Task ConnectListenerAsync(Listener l)
        {
            string message = "";
            StreamState state = StreamState.Failed;
            KeyHoleWebSocket socket = null;
            Guid? streamId = l.StreamId;
            var session = Manager.Session;
            try
            {
                if (session == null || !session.SignedIn)
                {
                    message = "Sign in to EvlaRen to listen";
                    state = StreamState.SignedOut;
                }
                else
                {
                    // A stream id that was resolved once is kept, so later reconnects skip the
                    // name lookup.
                    if (!streamId.HasValue) streamId = await ResolveStreamAsync(l.Ref);
                    if (!streamId.HasValue)
                    {
                        message = "Unknown stream '" + l.Ref + "' - use the stream id the publisher gave you";
                    }
                    else
                    {
                        socket = new KeyHoleWebSocket(session, Manager.Server, false);
                        if (await socket.Listen(streamId.Value))
                        {
                            state = StreamState.Open;
                        }
                        else
                        {
                            state = socket.AccessPending ? StreamState.WaitingForApproval : StreamState.Failed;
                            message = socket.AccessPending ? "Waiting for the stream's owner to approve access" : string.Join("; ", socket.TakeErrors());
                            socket = null;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                message = exc.Message;
                socket = null;
                Write($"ConnectListenerAsync exception for '{l.Ref}': {exc}");
            }

            List<Action<object>> callbacks = new List<Action<object>>();
            object value = null;
            lock (_lock)
            {
                l.Busy = false;
                // A stream id resolved under an old session stays cleared.
                if (session == Manager.Session) l.StreamId = streamId;
                // The listener may have been unsubscribed, or replaced by a new one for the same
                // reference, or its session replaced by a sign-out or account switch, during the
                // await. A socket opened for a listener that is no longer registered, or with an
                // old session, is closed instead of kept.
                if (!_listeners.TryGetValue(l.Ref, out var current) || !ReferenceEquals(current, l) || session != Manager.Session)
                {
                    // The listener was removed, or the session changed, while connecting.
                    if (socket != null) TaskHelpers.SafeFireAndForget(socket.CloseConnection(1000), "CloseConnection listener not wanted " + l.Ref);
                }
                else if (state == StreamState.Open)
                {
                    l.Socket = socket;
                    l.State = StreamState.Open;
                    // An offline copy stays on screen until the first live table arrives. The Tick
                    // loop clears it at that point.
                    if (!l.Cached) l.Table.Clear();              // a cache keeps showing until the server speaks
                    Write("Listening to '" + l.Ref + "'");
                }
                else
                {
                    l.State = state;
                    l.Message = state == StreamState.Failed ? "Error: " + (message.Length > 0 ? message : "could not connect") : message;
                    // A listener waiting for approval polls every 20 seconds. Other failures back
                    // off 15 seconds.
                    l.RetryAt = DateTime.UtcNow + (state == StreamState.WaitingForApproval ? ApprovalRetry : RetryDelay);
                    if (l.Socket != null) try { TaskHelpers.SafeFireAndForget(l.Socket.CloseConnection(1000), "Close stale listener socket " + l.Ref); } catch {}
                    l.Socket = null;
                    if (state == StreamState.Failed) { LastError = l.Message; Write("Listener '" + l.Ref + "': " + l.Message); }
                    // Failure messages go to subscribers only when there is no data. A stale
                    // table, or an offline copy, keeps showing.
                    if (!l.HasData) { value = l.Message; callbacks.AddRange(l.Subscribers); }
                }
            }
            foreach (var callback in callbacks) SafeCall(callback, value);
            RaiseStatusChanged();
        }

        private async Task<Guid?> ResolveStreamAsync(string reference)
        {
            // A reference that parses as a Guid is used as the stream id directly. Otherwise it is
            // matched by channel name, ignoring case.
            if (Guid.TryParse(reference, out var id)) return id;
            if (LastStatus == null) await RefreshStatusAsync();
            var matches = LastStatus?.available_streams
                .Where(g => string.Equals(g.channel_name, reference, StringComparison.OrdinalIgnoreCase))
                .Select(g => g.stream_id).Distinct().ToList();
            // A name matching no stream, or more than one distinct stream, resolves to null. The
            // caller then reports it as unknown and retries later.
            return matches != null && matches.Count == 1 ? matches[0] : null;
        }

        // ------------------------------------------------------------------
        // Cache
        // ------------------------------------------------------------------

        private void SaveCache(Listener l)
        {
            string user = Manager.Session?.Email;
            // Nothing is saved while signed out, when there is nothing new, or while the table is
            // itself the unchanged offline copy.
            if (Cache == null || user == null || !l.HasData || l.Cached || !l.CacheDirty) return;
            var cache = l.Table.ToCache(l.AsOf);
            var server = Manager.Server.BaseURL;
            var key = l.Ref;
            // The dirty flag and timestamp are reset before the write, under the caller's lock. A
            // failed background write is therefore not retried until new data arrives.
            l.CacheDirty = false;
            l.CacheSavedAt = DateTime.UtcNow;

            var cc = Cache;
            // The cache file is written on the thread pool so the disk write does not run under
            // the hub's lock. The values it needs are captured first.
            TaskHelpers.SafeFireAndForget(Task.Run(() =>
            {
                try { cc.Save(server, user, key, cache); } catch (Exception exc) { Write($"Could not save the offline copy of '{key}': {exc}"); }
            }), "SaveCache " + key);
        }

        /// <summary>
        /// Save a listener's cache right away, for a host about to
        /// exit.  Runs under the lock where SaveCache defers the
        /// write.
        /// </summary>
        private void SaveCacheNow(Listener l)
        {
            string user = Manager.Session?.Email;
            if (Cache == null || user == null || !l.HasData || l.Cached || !l.CacheDirty) return;
            try
            {
                Cache.Save(Manager.Server.BaseURL, user, l.Ref, l.Table.ToCache(l.AsOf));
                l.CacheDirty = false;
            }
            catch (Exception exc) { Write($"SaveCacheNow failed for '{l.Ref}': {exc}"); }
        }

        /// <summary>
        /// Remove the cache of every stream for one user on this
        /// computer.
        /// </summary>
        public void ClearCache(string user)
        {
            try { Cache?.Clear(Manager.Server.BaseURL, user); }
            catch (Exception exc) { Write($"ClearCache failed for '{user}': {exc}"); }
        }

        // ------------------------------------------------------------------
        // Plumbing
        // ------------------------------------------------------------------


        private void RaiseStatusChanged()
        {
            try { StatusChanged?.Invoke(); } catch (Exception exc) { Write($"StatusChanged handler failed: {exc}"); }
        }

        private void Write(string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss} {message}";
            // A throwing log handler must never break the caller, which is often the background
            // loop.
            try { Log?.Invoke(line); }
            catch (Exception exc)
            {
                // Last-resort sink so handler faults aren't silently lost.
                try { Logger.Log(LogLevel.Warning, $"Log handler threw: {exc}"); } catch { }
            }
            try { Logger.Log(LogLevel.Info, line); } catch { }
        }

        private void SafeCall(Action<object> cb, object value)
        {
            try { cb(value); } catch (Exception exc) { Write($"Subscriber failed: {exc}"); }
        }

        public void Dispose()
        {
            Manager.SessionChanged -= OnSessionChanged;
            // The loop is cancelled first so that it stops starting new connects while the
            // collections are emptied below.
            _stop.Cancel();
            List<KeyHoleWebSocket> sockets;
            lock (_lock)
            {
                // Caches are written synchronously here because the host may exit before a
                // background save would finish.
                foreach (var l in _listeners.Values) SaveCacheNow(l);
                foreach (var p in _publishers.Values) ReleaseLocalLock(p);
                sockets = _publishers.Values.Select(p => p.Socket).Concat(_listeners.Values.Select(l => l.Socket)).Where(s => s != null).ToList();
                _publishers.Clear();
                _listeners.Clear();
            }
            foreach (var s in sockets) TaskHelpers.SafeFireAndForget(s.CloseConnection(1500), "Dispose CloseConnection");
            // Only observes the loop task's completion, so a fault in it is logged instead of
            // going unobserved.
            TaskHelpers.SafeFireAndForget(_loop, "Loop completion on Dispose");
        }
    }
}
