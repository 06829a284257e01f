using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace KeyHoleDataModel
{
    public class KeyHoleWebSocket
    {
        public static TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(15);
        public static TimeSpan DeadAfter { get; set; } = TimeSpan.FromSeconds(45);
        static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(15);
        static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
        static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);
        private const int MaxMessageBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Close code the server sends when another publisher takes over this stream.
        /// </summary>
        public const int PublisherReplacedCode = 4009;
        /// <summary>
        /// True for servers speaking data model version 1.3 or later, which answer heartbeats.
        /// Older servers never send heartbeats, so silence from them is not taken for a dead connection.
        /// </summary>
        public bool ServerAnswersHeartbeats
            => ModelAtLeast(Assets.model_version, 1, 3);

        private static bool ModelAtLeast(string version, int major, int minor)
        {
            // A null version yields one part and fails the Length check, so an unknown model
            // counts as older than 1.3.
            var parts = (version ?? "").Split('.');
            return parts.Length >= 2
                && int.TryParse(parts[0], out var m)
                && int.TryParse(parts[1], out var n)
                && (m > major || (m == major && n >= minor));
        }
        private readonly bool _forceSignOutOnAnyTransportFailure;

        // Written by the connection task (RunConnectionAsync), read by Send/EnqueueSend.
        private volatile bool _connected;

        // The direction of the current attempt: CloseConnection asks it to finish.
        private CancellationTokenSource? _closeRequest;
        private Task? _connectionTask;
        private int _forceLoginRequired; // 0/1
        private int _connecting; // 0/1

        /// <summary>
        /// The close code of the current (or most recent) connection - set once the server or
        /// the network sent one (see <see cref="PublisherReplacedCode"/>).
        /// Null for a WebSocket that ended without a close frame, e.g. a network dropout.
        /// </summary>
        public int? CloseCode { get; private set; }

        public List<string> TakeErrors() => Drain(_errors);

        public List<string> TakeMessages() => Drain(_messages);

        public int ClearErrors()
        {
            int count = _errors.Count;
            _errors.Clear();
            return count;
        }

        protected void ReportError(string error)
        {
            LastError = error;
            _errors.Enqueue(error);
            try { Logger.Log(LogLevel.Error, AddNote + " websocket error: " + error); }
            catch { }   // If Logger is horked we don't care.
        }

        /// <summary>
        /// Bring connection state back to something usable after an unexpected runtime failure.
        /// Sets Connected=false, clears the connection attempt, and clears queued data if requested.
        /// </summary>
        private void RecoverConnectionState(string userMessage, Exception? ex = null, bool resetStream = false, bool clearQueues = false, bool logAsError = true)
        {
            try
            {
                // A normal close is a message, not an error.
                if (!string.IsNullOrWhiteSpace(userMessage)) { if (logAsError) ReportError(userMessage); else ReportMessage(userMessage); }
                if (logAsError)
                {
                    if (ex is not null) Logger.Log(LogLevel.Error, $"{AddNote} websocket recovery: {userMessage}. Exception: {ex}");
                    else Logger.Log(LogLevel.Error, AddNote + " websocket recovery: " + userMessage);
                }
            }
            catch { }

            // Connection task and close request are cleared even if the task is still running; a
            // later CloseConnection then sees no attempt.
            _connected = false;
            _closeRequest = null;
            _connectionTask = null;
            AccessPending = false;   // no longer waiting for anyone - the next request starts fresh

            if (resetStream) StreamId = default;
            if (clearQueues) ClearQueues();
        }

        protected void ReportMessage(string message) => _messages.Enqueue(message);

        private static List<string> Drain(ConcurrentQueue<string> queue)
        {
            var results = new List<string>();
            while (queue.TryDequeue(out var item))
            {
                results.Add(item);
            }
            return results;
        }

        private void OnTextReceived(byte[] messageBuffer, int messageLength)
        {
            // Any received text, even one that fails to parse, counts as a sign of life for the
            // watchdog.
            Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
            BytesReceived += messageLength;   // out-of-the-box bandwidth counter
            try
            {
                var data = KeyHoleWebSocketUtilities.Parse(messageBuffer, messageLength);
                if (HandleReceivedMessage(data))
                    _RecvQueue.Enqueue(data);
            }
            catch (Exception ex)
            {
                ReportError("Could not read a message from the server: " + ex.Message);
            }
        }

        #region Keeping the websocket open

        /// <summary>
        /// One connection attempt: Listen / Publish open it; CloseConnection asks it to close
        /// and waits; the outcome is reported through the error and message queues.
        /// </summary>
        private async Task RunConnectionAsync(WebSocketConnectionRequest signon, TaskCompletionSource<bool> opened, CancellationToken close)
        {
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = KeepAlive;
            ws.Options.SetRequestHeader("User-Agent", KeyHoleSession.UserAgent);
            using var stopReceiving = new CancellationTokenSource();   // ends ReceiveLoopAsync
            using var stopSending = CancellationTokenSource.CreateLinkedTokenSource(close);   // ends SendLoopAsync
            Task? receiving = null;
            Task? sending = null;
            CloseCode = null;

            try
            {
                // The connect has its own budget.
                var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(close);
                try
                {
                    connectTimeout.CancelAfter(OpenTimeout);
                    await ws.ConnectAsync(new Uri(KeyHoleWebSocketUtilities.MakeURLWS(BaseWSURL, KeyHoleWebSocketUtilities.STREAM_PATH)), KeyHoleNetwork.WebSocketInvoker, connectTimeout.Token);
                    // Sign-on is part of opening the connection - make it inside the budget.
                    await SendTextAsync(ws, JsonConvert.SerializeObject(signon), connectTimeout.Token);
                }
                finally
                {
                    connectTimeout.Dispose();
                }

                ReportMessage("Sent sign-on");
                _connected = true;
                opened.TrySetResult(true);

                receiving = ReceiveLoopAsync(ws, stopReceiving.Token);
                sending = SendLoopAsync(ws, stopSending.Token);
                // Reset the silence clock just before the watchdog starts, so time spent
                // connecting and signing on is not counted; a stale value would trip DeadAfter on
                // the first check.
                Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
                var watchdog = ServerAnswersHeartbeats
                    ? WatchdogAsync(ws, stopSending.Token)
                    : Task.Delay(Timeout.Infinite, stopSending.Token);

                // Runs until the server closes the connection, the network drops, or
                // CloseConnection cancels 'close'.
                await Task.WhenAny(receiving, sending, watchdog);
                // Stop sending before the close handshake so no data frame goes out after
                // CloseOutputAsync; the receive loop keeps running so it can read the server's
                // close frame.
                stopSending.Cancel();
                await IgnoreErrors(sending);

                // CloseOutputAsync is only valid while the socket is Open or has received a close;
                // after an abort or a finished handshake it would throw.
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                {
                    // Bound the close handshake so an already-dead peer can't wedge this task.
                    var closeBudget = new CancellationTokenSource(CloseTimeout);
                    try
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client closing", closeBudget.Token); }
                        catch (Exception e) { ReportError($"CloseOutputAsync failed: {e}"); }
                        // Wait briefly for the receive loop to finish reading the close frame the server sends back.
                        await Task.WhenAny(receiving, Task.Delay(CloseTimeout));
                    }
                    finally
                    {
                        closeBudget.Dispose();
                    }
                }
            }
            catch (OperationCanceledException) when (close.IsCancellationRequested)
            {
                RecoverConnectionState("Connection closed by request", null, resetStream: false, clearQueues: false, logAsError: false);
            }
            catch (OperationCanceledException)
            {
                RecoverConnectionState($"Timed out after {OpenTimeout.TotalSeconds:0} s connecting to {BaseWSURL}", null, resetStream: true, clearQueues: true);
            }
            catch (Exception ex) when (IsSocketDisposedFailure(ex))
            {
                await ForceDisconnectAndRequireLoginAsync(
                  "Connection dropped because the local socket was disposed. Disconnected from service; please sign in again.",
                  ex);
            }
            catch (WebSocketException ex) when (_forceSignOutOnAnyTransportFailure)
            {
                await ForceDisconnectAndRequireLoginAsync(
                  "Connection dropped due to a transport error. Disconnected from service; please sign in again.",
                  ex);
            }
            catch (Exception ex)
            {
                // The inner message is added only when it says something the outer one does not,
                // to avoid printing the same text twice.
                var inner = ex.InnerException != null && ex.InnerException.Message != ex.Message ? " (" + ex.InnerException.Message + ")" : "";
                var target = _connected ? "" : " connecting to " + KeyHoleWebSocketUtilities.MakeURLWS(BaseWSURL, KeyHoleWebSocketUtilities.STREAM_PATH);
                // Just reporting here without recovery leaves a half-initialized state (not connected but maybe "in progress"). Recover and give clear signal.
                RecoverConnectionState($"Websocket failed{target}: {ex.Message}{inner}", ex, resetStream: true, clearQueues: true);
            }
            finally
            {
                // The receive loop has its own token, not linked to close, so it survives the
                // close handshake above; it must be stopped here on every path or the awaits below
                // could hang.
                stopReceiving.Cancel();   // tell ReceiveLoopAsync to exit in any path, even if only sending failed
                await IgnoreErrors(receiving);
                await IgnoreErrors(sending);
                // CloseStatus is set only when a close frame arrived; an abort or network drop
                // leaves CloseCode null, as its summary says.
                if (ws.CloseStatus.HasValue)
                    CloseCode = (int)ws.CloseStatus.Value;
                _connected = false;
                // If the connect or sign-on failed, this tells RequestAndConnect the attempt is
                // over instead of leaving it to its own timeout.
                opened.TrySetResult(false);  // no-op once the connection is up - the waiter already has its answer then
                _closeRequest = null;
                _connectionTask = null;
                if (ws.CloseStatus.HasValue)
                    ReportMessage($"Websocket closed (Code: {(int)ws.CloseStatus.Value}, Reason: {ws.CloseStatusDescription})");
            }
        }

        // Sends a heartbeat every HeartbeatInterval and drops the connection after DeadAfter of silence.
        private async Task WatchdogAsync(ClientWebSocket ws, CancellationToken stop)
        {
            try
            {
                while (!stop.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Wait first, then check: the first check comes one HeartbeatInterval after
                    // start. With 15 s and DeadAfter 45 s, a dead link is noticed 45 to 60 s after
                    // the last message.
                    await Task.Delay(HeartbeatInterval, stop);
                    var silence = DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastReceivedTicks), DateTimeKind.Utc);
                    if (silence >= DeadAfter)
                    {
                        ReportError($"No answer from the server for {silence.TotalSeconds:0} s - the connection looks dead, dropping it so it can reconnect");
                        // Abort, not a close handshake: a dead peer would not answer one.
                        ws.Abort();   // forces ReceiveAsync to throw, so ReceiveLoopAsync finishes
                        return;
                    }
                    // Heartbeats travel through the send queue like any other message, so they
                    // keep its order and its single writer.
                    EnqueueSend(MakeHeartBeat());
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ReportError("Heartbeat watchdog stopped: " + ex.Message); }
        }

        private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken stop)
        {
            try
            {
                // Only this loop writes to the socket; ClientWebSocket allows one SendAsync at a
                // time, which is why callers enqueue instead of sending.
                while (!stop.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    if (_SendQueue.TryDequeue(out var item))
                    {
                        string message = JsonConvert.SerializeObject(item);
                        await SendTextAsync(ws, message, stop);
                        BytesSent += Encoding.UTF8.GetByteCount(message);
                    }
                    else
                    {
                        // The semaphore holds at most one token, so a message enqueued between
                        // TryDequeue and this wait still leaves a token and the loop does not
                        // sleep past it.
                        await _sendSignal.WaitAsync(stop);   // woken by EnqueueSend
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
                ReportError("Send failed, connection lost: " + ex.Message);
            }
            catch (Exception ex)
            {
                RecoverConnectionState("Unexpected send loop failure; connection reset", ex, resetStream: false, clearQueues: false, logAsError: true);
            }
        }
        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken stop)
        {
            // Both buffers come from ArrayPool; messageBuffer grows when a message spans more than it holds.
            byte[] receiveBuffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
            byte[] messageBuffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
            int messageLength = 0;
            try
            {
                // CloseSent is allowed so the loop can still read the server's reply after
                // CloseOutputAsync.
                while (!stop.IsCancellationRequested && (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent))
                {
                    var msg = await ws.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), stop);
                    if (msg.MessageType == WebSocketMessageType.Close) return;
                    // Checked before growing, so the buffer never exceeds 16 MB worth of message;
                    // the partial message is dropped and the loop ends, which ends the connection.
                    if (messageLength + msg.Count > MaxMessageBytes)
                    {
                        ReportError($"Message from the server is larger than {MaxMessageBytes / (1024 * 1024)} MB - closing the connection");
                        return;
                    }
                    // Grow as a power of two, not to exactly what this message needs - a stream of slightly-bigger messages would otherwise re-rent every time.
                    if (messageLength + msg.Count > messageBuffer.Length)
                    {
                        // E.g. a 16 KB buffer holding 12 KB receiving another 16 KB part needs 28
                        // KB and doubles to 32 KB. Rent may return a larger array, which is fine
                        // since messageLength tracks the used part.
                        int needed = messageLength + msg.Count;
                        int size = messageBuffer.Length;
                        while (size < needed)
                        {
                            size *= 2;
                        }
                        byte[] bigger = ArrayPool<byte>.Shared.Rent(size);
                        // Only the bytes of the message so far are copied; the old buffer goes
                        // back to the pool right away and is not touched again.
                        Buffer.BlockCopy(messageBuffer, 0, bigger, 0, messageLength);
                        ArrayPool<byte>.Shared.Return(messageBuffer);
                        messageBuffer = bigger;
                    }
                    Buffer.BlockCopy(receiveBuffer, 0, messageBuffer, messageLength, msg.Count);
                    messageLength += msg.Count;
                    if (msg.EndOfMessage)
                    {
                        // Binary messages are assembled and counted against the limit but
                        // otherwise dropped.
                        if (msg.MessageType == WebSocketMessageType.Text)
                        {
                            // The buffer is lent only for this call; OnTextReceived must finish
                            // reading it before return, since the next message overwrites it and
                            // the pool reclaims it.
                            OnTextReceived(messageBuffer, messageLength);
                        }
                        messageLength = 0;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
                // A failure after stop was requested is part of the shutdown the connection task
                // started, not a lost connection.
                if (stop.IsCancellationRequested) return;

                if (_forceSignOutOnAnyTransportFailure && ex is WebSocketException)
                {
                    await ForceDisconnectAndRequireLoginAsync(
                      "Connection dropped due to a transport error. Disconnected from service; please sign in again.",
                      ex);
                    return;
                }

                if (IsSocketDisposedFailure(ex))
                {
                    await ForceDisconnectAndRequireLoginAsync(
                      "Connection dropped because the local socket was disposed. Disconnected from service; please sign in again.",
                      ex);
                    return;
                }

                ReportError("Connection lost: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Unexpected protocol/fault path - reset state instead of ReportError-only ("still working").
                if (!stop.IsCancellationRequested)
                    RecoverConnectionState("Unexpected receive loop failure; connection reset", ex, resetStream: false, clearQueues: false, logAsError: true);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(receiveBuffer);
                ArrayPool<byte>.Shared.Return(messageBuffer);
            }
        }

        // One place to hand a frame to the underlying WebSocket: encode once, hand Encoding.GetBytes' array to ArraySegment<byte> directly.
        private static Task SendTextAsync(ClientWebSocket ws, string text, CancellationToken token) => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, token);

        private static async Task IgnoreErrors(Task? task)
        {
            // Null means the loop was never started, e.g. the connect failed first.
            if (task is null) return;
            try { await task; }
            catch (Exception ex)
            {
                // Swallowing (could be an OperationCanceledException) - never let even the log line re-throw and stop this.
                try { Logger.Log(LogLevel.Warning, $"Ignored task exception: {ex}"); }
                catch { }
            }
        }
        #endregion //keeping the websocket open

        private long _lastReceivedTicks = DateTime.UtcNow.Ticks;
        private readonly ConcurrentQueue<string> _errors = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<WebSocketData> _RecvQueue = new ConcurrentQueue<WebSocketData>();
        private readonly ConcurrentQueue<WebSocketData> _SendQueue = new ConcurrentQueue<WebSocketData>();
        private readonly SemaphoreSlim _sendSignal = new SemaphoreSlim(0, 1);

        public KeyHoleServerEndpoint Server { get; }
        public string BaseURL => Server.BaseURL;
        public string BaseWSURL => Server.BaseWSURL;   // and the root for websocket URLs
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Not empty - last error. WebSocket methods return false or an empty list if an error occurred.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;
        public AssetList Assets { get; set; } = new AssetList(); // If asset list was not retrieved no error and cname and url list will be empty

        /// <summary>
        /// Prefix for this object's log lines.
        /// </summary>
        public string AddNote { get; set; } = "";

        /// <summary>
        /// Let me know what model this server is using and if it is newer than what this client software understands.
        /// </summary>
        public string ServerModelVersion => Assets.model_version;   // E.g., 1.3
        public KeyHoleSession? Session { get; private set; }        // My current access token and its members
        public Guid? StreamId { get; set; }                         // (Publish call sets) my StreamId for read and/or write
        public bool ClientOutOfDate => KeyHoleModel.IsServerNewer(Assets.model_version);
        public UserStatus? status { get; set; }                     // Status owned by me: top datarate, datarate limits (soft and hard), project id, project admin or not

        /// <summary>
        /// True once a <see cref="Listen"/> or <see cref="Publish"/> request was queued on the server,
        /// until the next request is answered.
        /// </summary>
        public bool AccessPending { get; private set; }

        public bool ForceSignOutOnAnyTransportFailure { get { return _forceSignOutOnAnyTransportFailure; } }

        public KeyHoleWebSocket(string username, string password, KeyHoleServerEndpoint server, bool forceSignOutOnAnyTransportFailure = false)
        {
            Server = server;
            Username = username;
            Password = password;
            StreamId = default;
            _forceSignOutOnAnyTransportFailure = forceSignOutOnAnyTransportFailure;
        }

        public KeyHoleWebSocket(KeyHoleSession session, KeyHoleWebSocket sameServerAs)
          : this(session, sameServerAs.Server, sameServerAs.ForceSignOutOnAnyTransportFailure) { }

        public KeyHoleWebSocket(KeyHoleSession session, KeyHoleWebSocket sameServerAs, bool forceSignOutOnAnyTransportFailure)
          : this(session, sameServerAs.Server, forceSignOutOnAnyTransportFailure) { }

        public KeyHoleWebSocket(KeyHoleSession session, KeyHoleServerEndpoint server, bool forceSignOutOnAnyTransportFailure = false)
        {
            if (session.BaseURL != server.BaseURL)
                throw new ArgumentException("The session is for " + session.BaseURL + ", not " + server.BaseURL);
            Server = server;
            Username = session.Email;
            Password = string.Empty;   // Login() works through the session
            Session = session;
            StreamId = default;
            _forceSignOutOnAnyTransportFailure = forceSignOutOnAnyTransportFailure;
        }

        public bool Connected => _connected;

        // The most recent HeartBeat this client made
        public HeartBeat? MyHeartBeat { get; set; }
        // Holds the most recent HeartBeat we got from server
        public HeartBeat? YourHeartBeat { get; set; }
        // Sequence numbers
        public int MySeqNumber { get; set; }
        // Bytes sent and received - out of the box bandwidth use tracking for KeyHole; count as sent / as received
        public int BytesSent { get; set; }
        public int BytesReceived { get; set; }

        /// <summary>
        /// Did my request-stream method succeed such that this websocket could be a publisher?
        /// </summary>
        public bool AmPublisher() => StreamId is not null;

        public int ClearQueues()
        {
            int count = _RecvQueue.Count + _SendQueue.Count;
            _RecvQueue.Clear();
            _SendQueue.Clear();
            return count;
        }

        /// <summary>
        /// Ask the current connection - the one started by Listen / Publish - to close, and
        /// report whether it has finished. No attempt => quietly true. Never throws.
        /// </summary>
        /// <param name="wait_until_closed">Milliseconds to wait for the close; then report the
        /// state as it stands - false while the connection is still going down.</param>
        public async Task<bool> CloseConnection(int wait_until_closed = 0)
        {
            try
            {
                // Cancel is a request only; the connection task may still be closing the socket
                // when this returns.
                _closeRequest?.Cancel();   // ask the connection task to wind down
                var running = _connectionTask;
                if (running is null)
                {
                    RecoverConnectionState("Closed", null, resetStream: false, clearQueues: false, logAsError: false);
                    return true;
                }
                if (wait_until_closed > 0)
                {
                    await Task.WhenAny(running, Task.Delay(wait_until_closed));
                }
                // After a wait of 0 this is true only if the task had already finished.
                bool closed = running.IsCompleted;
                if (closed)
                {
                    RecoverConnectionState("Connection closed", null, resetStream: false, clearQueues: false, logAsError: false);
                }
                return closed;
            }
            catch (Exception ex)
            {
                RecoverConnectionState("CloseConnection failed and state was recovered", ex, resetStream: false, clearQueues: true, logAsError: true);
                // State was recovered, so the caller is told the connection is closed even though
                // the task may still run.
                return true;
            }
        }
        public List<WebSocketData> DequeueRecv(int max = -1)
        {
            // -1 means everything present now; items arriving during the drain wait for the next
            // call. Zero or any other negative max returns an empty list.
            if (max == -1)
            {
                max = _RecvQueue.Count;
            }
            var results = new List<WebSocketData>(Math.Max(max, 0));
            while (results.Count < max && _RecvQueue.TryDequeue(out var item))
            {
                results.Add(item);
            }
            return results;
        }

        /// <returns> Number in the transmit queue </returns>
        public int EnqueueSend(WebSocketData wsdata)
        {
            _SendQueue.Enqueue(wsdata);
            // Wake the send loop - control and video messages need to go out immediately.
            // The semaphore holds at most one pending token, so a burst of enqueues costs
            // one wakeup and one drain pass.
            if (_sendSignal.CurrentCount == 0)
            {
                try { _sendSignal.Release(); }
                catch (SemaphoreFullException) { }   // a concurrent enqueue's release already landed - same effect
            }
            // The count is read after the enqueue and may already include or miss items other
            // threads touched.
            return _SendQueue.Count;
        }
        /// <param name="sg">Stream Group to send</param>
        /// <returns> Number in the transmit queue </returns>
        public int EnqueueSend(StreamGroup sg) => EnqueueSend(KeyHoleWebSocketUtilities.MakeWebSocketData<StreamGroup>(sg));

        /// <param name="sn">Stream Group Name to send</param>
        /// <returns> Number in the transmit queue </returns>
        public int EnqueueSend(StreamGroupMember sn) => EnqueueSend(KeyHoleWebSocketUtilities.MakeWebSocketData<StreamGroupMember>(sn));

        /// <param name="hb">HeartBeat to send</param>
        /// <returns> Number in the transmit queue </returns>
        public int EnqueueSend(HeartBeat hb) => EnqueueSend(KeyHoleWebSocketUtilities.MakeWebSocketData<HeartBeat>(hb));

        /// <param name="td">Table (Row / Row1 / Row2 / InfoRow) to send</param>
        /// <returns> Number in the transmit queue </returns>
        public int EnqueueWrite(TableData td) => EnqueueSend(KeyHoleWebSocketUtilities.MakeWebSocketData<TableData>(td));

        /// <summary>
        /// Let a reader see the stream<para/>
        /// Use this to add more readers
        /// </summary>
        public static async Task<ReaderChangeResponse> AddReader(string reader_email, Guid stream_id, string accessToken, string BaseURL)
          => await ChangeReader(KeyHoleWebSocketUtilities.ADD_READER, reader_email, stream_id, accessToken, BaseURL);

        /// <summary>
        /// Prevent the stream from showing to the listener/reader
        /// </summary>
        public static async Task<ReaderChangeResponse> RemoveReader(string reader_email, Guid stream_id, string accessToken, string BaseURL)
          => await ChangeReader(KeyHoleWebSocketUtilities.REMOVE_READER, reader_email, stream_id, accessToken, BaseURL);

        private static async Task<ReaderChangeResponse> ChangeReader(string path, string reader_email, Guid stream_id, string accessToken, string BaseURL)
        {
            if (accessToken == null)
            {
                throw new ArgumentNullException("accessToken");
            }
            var reader = new ReaderChangeRequest { reader_email = reader_email, stream_id = stream_id };
            var (response, error) = await KeyHoleWebSocketUtilities.SendAsync<ReaderChangeResponse>(HttpMethod.Put, BaseURL, path, reader, accessToken);
            // With no response the error text from the request is returned as a failed result
            // instead of throwing.
            return response ?? new ReaderChangeResponse
            {
                success = false,
                message = error.Message,
                stream_id = stream_id,
                reader_email = reader_email
            };
        }

        /// <summary>
        /// Access requests aimed at me - publishers, for my own streams, and readers, for other people's streams or my own.
        /// </summary>
        public async Task<List<AccessRequest>> PendingAccessRequests()
        {
            string? accessToken = await TokenOrReport();
            if (accessToken is null)
            {
                return new List<AccessRequest>();
            }
            var (result, error) = await KeyHoleWebSocketUtilities.SendAsync<AccessRequestList>(HttpMethod.Get, BaseURL, KeyHoleWebSocketUtilities.ACCESS_REQUESTS, null, accessToken);
            if (result is null)
            {
                ReportError(error.Message);
                return new List<AccessRequest>();
            }
            return result.requests;
        }

        /// <summary>
        /// <para>Signs in to the BaseURL server (unless the session is still signed in)</para>
        /// <para>Finds the latest asset list</para>
        /// <para>To use a different server (or to write your own test) create another one of these</para>
        /// </summary>
        /// <returns>
        /// <para/>True if I connected with the username and password
        /// <para/>False if I could not login (username / password not authenticated)
        /// </returns>
        public async Task<bool> Login()
        {
            if (Connected)
            {
                ReportError("Already connected, can't connect again");
                return false;
            }
            // A session still signed in is reused without the password; otherwise the password is
            // needed once and cleared after sign-in.
            if (Session is null || !Session.SignedIn)
            {
                if (string.IsNullOrEmpty(Password))
                {
                    ReportError("Please sign in again (no password or session)");
                    return false;
                }
                var (session, response) = await KeyHoleSession.SignInAsync(BaseURL, Username, Password);
                if (session is null)
                {
                    ReportError("Sign-in failed: " + response.message);
                    return false;
                }
                Session = session;
                Username = session.Email;
                Password = string.Empty;   // The session holds the sign-in from here on
            }
            string? accessToken = await TokenOrReport();
            if (accessToken is null)
            {
                return false;
            }
            Assets = await KeyHoleWebSocketUtilities.AssetList(accessToken, BaseURL);
            // An asset list with no entries just reports nothing here.
            foreach (var item in Assets.assets)
            {
                ReportMessage($"Asset:cname {item.cname} host {item.host} port {item.port} desc {item.description}");
            }
            // If the server is on a newer data model this client is not compatible reporting here informs users to update their client before reporting bugs
            if (ClientOutOfDate)
            {
                ReportError($"The server uses data model version {Assets.model_version}, newer than this program understands (1.4). Please update EvlaRen - some features may not work.");
            }
            status = await KeyHoleWebSocketUtilities.Status(accessToken, BaseURL);
            if (status.error)
            {
                ReportError(status.message);
                return false;
            }
            // A successful login rearms ForceDisconnectAndRequireLoginAsync so the next transport
            // failure signs out again.
            _forceLoginRequired = 0;
            return true;
        }
        // ----- helpers for a dropped connection -----

        private static bool IsSocketDisposedFailure(Exception ex)
        {
            for (var cur = ex; cur is not null; cur = cur.InnerException)
            {
                if (cur is ObjectDisposedException ode)
                {
                    // A disposed object without a name is counted as a socket too, so an unnamed
                    // disposal also forces sign-in.
                    if (string.IsNullOrWhiteSpace(ode.ObjectName) ||
                        string.Equals(ode.ObjectName, "System.Net.Sockets.Socket", StringComparison.Ordinal) ||
                        ode.ObjectName.EndsWith("Socket", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private async Task ForceDisconnectAndRequireLoginAsync(string userMessage, Exception? ex)
        {
            // The exchange makes the sign-out run at most once per login, even when the receive
            // loop and the connection task both reach this on the same failure.
            var already = Interlocked.Exchange(ref _forceLoginRequired, 1);
            if (already == 1)
            {
                // Something already ran this path - do at most local recovery; no recursive sign-out.
                RecoverConnectionState(userMessage, ex, resetStream: true, clearQueues: true, logAsError: true);
                return;
            }

            try
            {
                // Invalidate server presence first.
                var ct = _closeRequest;
                // Cancelling close lets the connection task leave its loops; it is not awaited
                // here because this may run on that task itself.
                try { ct?.Cancel(); } catch { }
                if (Session is not null)
                {
                    try { await Session.SignOutAsync(); }
                    catch (Exception signOutEx) { try { Logger.Log(LogLevel.Error, $"{AddNote} websocket sign-out after disposal failed: {signOutEx}"); } catch { } }
                    Session = null;
                }
                Password = string.Empty;

                // Make local state usable immediately.
                RecoverConnectionState(userMessage, ex, resetStream: true, clearQueues: true, logAsError: true);
            }
            catch (Exception e)
            {
                // Last-ditch safety: never let recovery itself crash the caller thread.
                try { Logger.Log(LogLevel.Error, $"{AddNote} ForceDisconnectAndRequireLoginAsync failed: {e}"); } catch { }
            }
        }

        /// <summary>
        /// <para/>Manually sign out of the session this websocket uses
        /// </summary>
        public async Task SignOut()
        {
            if (Session is not null)
            {
                await Session.SignOutAsync();
            }
        }
        /// <summary>
        /// The status of the signed-in user: project, admin rights and the datarates allowed by the project and plan.
        /// </summary>
        /// <returns>
        /// Null when not signed in; a status with error set when the session could not supply a token.
        /// </returns>
        public async Task<UserStatus?> Status()
        {
            if (Session is null)
            {
                return null;
            }
            try { return await KeyHoleWebSocketUtilities.Status(await Session.GetAccessTokenAsync(), BaseURL); }
            catch (KeyHoleAuthException ke) { return new UserStatus { error = true, message = ke.Message }; }
        }

        /// <summary>
        /// The current access token from the session. Session gone => reported and null; a network outage => reported and null,
        /// for the next attempt to try again; the session ended => the session is dropped, state recovered, and null.
        /// </summary>
        private async Task<string?> TokenOrReport()
        {
            if (Session is null)
            {
                ReportError("Not signed in - call Login() first");
                return null;
            }
            try
            {
                return await Session.GetAccessTokenAsync();
            }
            catch (KeyHoleAuthException ae) when (ae.Code == "network_error")
            {
                ReportError("Could not renew the session - the server can't be reached right now (" + ae.Message + "). Will try again.");
                return null;
            }
            catch (KeyHoleAuthException ae)
            {
                // Marks the sign-out as done so ForceDisconnectAndRequireLoginAsync does only
                // local recovery until the next Login.
                _forceLoginRequired = 1;
                Session = null;
                Password = string.Empty;
                RecoverConnectionState("Session ended (" + ae.Code + "). Disconnected from service; please sign in again.", ae, resetStream: true, clearQueues: true, logAsError: true);
                return null;
            }
        }
        /// <summary>
        /// <para/>Call this after <see cref="Login()"/> - you can make some number of these but you must close each (call <see cref="CloseConnection(int)"/> before making a new connection)
        /// </summary>
        /// <param name="StreamId">The stream you want to see</param>
        /// <returns></returns>
        public async Task<bool> Listen(Guid StreamId)
        {
            HeartBeat myInitial = MakeHeartBeat();
            // Heartbeat is first message
            var sendWScr = new WebSocketConnectionRequest
            {
                CurrentDateTime = myInitial.MyCurrentDateTime,
                MyHeartBeat = myInitial,
                Action = StreamAction.Listen,
                StreamId = StreamId
            };
            return await RequestAndConnect(sendWScr);
        }
        /// <summary>
        /// Call this after <see cref="Login"/> - this is an "Active" (streaming) KeyHoleWebSockets - only one allowed
        /// </summary>
        /// <param name="stream_name">A name for your stream</param>
        /// <returns>
        /// <para/> True if connection was successful - KeyHoleWebSocket is in progress
        /// <para/> False if not - <see cref="LastError"/>
        /// </returns>
        public async Task<bool> Publish(string stream_name)
        {
            if (stream_name == null)
            {
                ReportError("Publish called with a null stream name");
                return false;
            }
            HeartBeat myInitial = MakeHeartBeat();
            // Heartbeat is first message
            var sendWScr = new WebSocketConnectionRequest
            {
                CurrentDateTime = myInitial.MyCurrentDateTime,
                MyHeartBeat = myInitial,
                Action = StreamAction.Create,
                StreamId = default,      // Not relevant in this context 
                ChannelName = stream_name
            };
            return await RequestAndConnect(sendWScr);
        }

        // Gets the stream id from the server and actually starts the service
        private async Task<bool> RequestAndConnect(WebSocketConnectionRequest wcr)
        {
            // One attempt at a time.
            if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
            {
                ReportError("Already connecting - wait for the first Listen / Publish to finish");
                return false;
            }
            try
            {
            if (Connected || (_connectionTask is not null && !_connectionTask.IsCompleted))
            {
                ReportError("Already connected - close the connection first");
                return false;
            }
            string? accessToken = await TokenOrReport();
            if (accessToken is null)
            {
                return false;
            }
            WebSocketConnectionResponse wcresponse = await KeyHoleWebSocketUtilities.RequestStream(wcr, BaseURL, accessToken);
            // A waiting answer sets AccessPending and returns false without clearing stream state;
            // the message goes to the error queue for the caller.
            if (wcresponse.Wait)
            {
                // Queued on the server - not a failure.
                AccessPending = true;
                ReportError(wcresponse.Message);
                return false;
            }
            AccessPending = false;
            if (!wcresponse.Success)
            {
                ReportError($"Stream request failed: {wcresponse.Message}");
                return false;
            }
            StreamId = wcresponse.StreamId;

            // Continuations run asynchronously so setting the result inside RunConnectionAsync
            // does not run this method's continuation on the connection task.
            var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _closeRequest = new CancellationTokenSource();
            var signon = KeyHoleWebSocketUtilities.MakeSignonRequest(wcresponse, wcr.Action, accessToken);
            // The token is read before the task starts; later the connection task clears
            // _closeRequest, so it cannot be read again inside the lambda.
            var closeToken = _closeRequest.Token;
            _connectionTask = Task.Run(() => RunConnectionAsync(signon, opened, closeToken));

            // Bound the opening the same way RunConnectionAsync bounds its own connect.
            if (await Task.WhenAny(opened.Task, Task.Delay(OpenTimeout)) != opened.Task)
            {
                // The connect has not answered in time - recover state and say so, don't wait it out.
                try { _closeRequest.Cancel(); } catch { }
                RecoverConnectionState(
                  $"Timed out after {OpenTimeout.TotalSeconds:0} s waiting for the websocket to open " +
                  $"({KeyHoleWebSocketUtilities.MakeURLWS(BaseWSURL, KeyHoleWebSocketUtilities.STREAM_PATH)}) - the stream request worked, " +
                  "so something between here and the server is holding the websocket connection (a proxy, or 'localhost' reaching a different address: try 127.0.0.1)",
                  resetStream: true,
                  clearQueues: true,
                  logAsError: true);
                return false;
            }
            bool open;
            try
            {
                open = await opened.Task;
            }
            catch (Exception ex)
            {
                RecoverConnectionState("Websocket open wait failed", ex, resetStream: true, clearQueues: true, logAsError: true);
                return false;
            }
            // False here means the connection task already ended in its finally block without
            // opening.
            if (!open)
            {
                RecoverConnectionState("Websocket failed to open", null, resetStream: true, clearQueues: true, logAsError: true);
            }
            return open;
            }
            catch (Exception ex)
            {
                RecoverConnectionState("Unexpected exception while requesting/opening websocket", ex, resetStream: true, clearQueues: true, logAsError: true);
                return false;
            }
            finally
            {
                // Cleared on every path, including the early returns inside the try, so a failed
                // attempt never blocks the next one.
                Interlocked.Exchange(ref _connecting, 0);
            }
        }

        private bool HandleReceivedMessage(WebSocketData msg)
        {
            switch (msg.type)
            {
                case PayloadType.ServiceInformationType:
                    HandleServiceInformation((ServiceInformation)msg.payload);
                    return true;
                case PayloadType.WebSocketConnectionResponseType:
                    // The signon answer
                    if (!((WebSocketConnectionResponse)msg.payload).Success)
                    {
                        ReportError("Server refused the stream connection: " + ((WebSocketConnectionResponse)msg.payload).Message);
                    }
                    return true;
                case PayloadType.HeartBeatType:
                    // Handle this here - don't let it go to the caller - just record it so we don't report being disconnected
                    YourHeartBeat = (HeartBeat)msg.payload;
                    // Instead of adding to the queue
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// <para>Kept as a structure in case we can use this to notify the client of "unusual" events</para>
        /// <para>Currently no action is taken</para>
        /// </summary>
        private bool HandleServiceInformation(ServiceInformation msg)
        {
            switch (msg.Action)
            {
                default: break;
            }
            return false;
        }

        public HeartBeat MakeHeartBeat()
        {
            MyHeartBeat = new()
            {
                MyCurrentDateTime = KeyHoleWebSocketUtilities.UnixEpochTimeStamp(),
                // The interval this client sends heartbeats at.
                IntervalSeconds = (int)Math.Max(1, HeartbeatInterval.TotalSeconds),
                BytesSent = this.BytesSent,
                BytesReceived = this.BytesReceived,
                MySeqNumber = this.MySeqNumber,
                // The server's own number and time, from the newest heartbeat it sent.
                YourSeqNumber = YourHeartBeat?.MySeqNumber ?? 0,
                YourCurrentDateTime = YourHeartBeat?.MyCurrentDateTime ?? 0
            };
            // Incremented after the copy, so the heartbeat carries the number before this call;
            // the first one carries 0.
            MySeqNumber++;
            return MyHeartBeat;
        }
    }
}
