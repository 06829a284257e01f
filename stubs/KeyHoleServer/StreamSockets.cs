// Stand-in for the KeyHole server: the stream socket. The first message signs on; then the
// publisher's table changes go to the stream's table and on to its listeners, heartbeats are
// answered, and listeners hear the publisher come and go.
using System.Net.WebSockets;
using System.Text;
using KeyHoleDataModel;
using Newtonsoft.Json;

namespace KeyHoleServer;

public static class StreamSockets
{
    /// <summary>Close code for a publisher replaced by a newer one on the same stream.</summary>
    public const WebSocketCloseStatus Replaced = (WebSocketCloseStatus)4009;

    public static async Task RunAsync(HttpContext context, ServerState state)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var signOn = JsonConvert.DeserializeObject<WebSocketConnectionRequest>(await ReceiveAsync(socket) ?? "null");
        var account = state.Authenticate(signOn?.oauth2_token)?.Account;
        Connection? me = null;
        Stream? stream = null;
        string refusal;
        lock (state.Lock)
        {
            stream = signOn == null ? null : state.Find(signOn.StreamId);
            var publishing = signOn?.Action == StreamAction.Create;
            refusal = account == null ? "Sign in again: the access token is unknown, expired or signed out"
                : stream == null ? "Unknown stream"
                : publishing ? (stream.Owner == account ? "" : "Only the owner publishes a stream")
                : stream.MayListen(account) ? "" : "Waiting for the owner's approval";
            // Everything a socket is sent is queued under the lock, so it arrives in the order
            // the stream changed: a joining listener's whole table comes before later changes.
            if (refusal.Length == 0)
            {
                me = new Connection(socket, account!);
                me.Post(Message(new WebSocketConnectionResponse { Success = true, StreamId = stream!.Id }));
                if (publishing)
                {
                    stream.Publisher?.Close(Replaced, "Another publisher took this stream");
                    stream.Publisher = me;
                    stream.Table.Clear();
                    Tell(stream.Listeners, ServiceAction.NewPublisherConnected);
                }
                else
                {
                    stream.Listeners.Add(me);
                    if (stream.Table.Rows > 0) me.Post(WholeTable(stream));
                    if (stream.Publisher != null) me.Post(Info(ServiceAction.CheckOnline));
                }
            }
        }
        if (me == null)
        {
            var answer = new WebSocketConnectionResponse { Message = refusal, StreamId = stream?.Id ?? default };
            await socket.SendAsync(Encoding.UTF8.GetBytes(Message(answer)), WebSocketMessageType.Text, true, CancellationToken.None);
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, CancellationToken.None);
            return;
        }
        try
        {
            for (var text = await ReceiveAsync(socket); text != null; text = await ReceiveAsync(socket))
                OnMessage(state, stream!, me, text);
        }
        catch (WebSocketException) { }
        finally
        {
            lock (state.Lock)
            {
                stream!.Listeners.Remove(me);
                if (stream.Publisher == me)
                {
                    stream.Publisher = null;
                    Tell(stream.Listeners, ServiceAction.PublisherDisconnected);
                }
            }
        }
        if (socket.State == WebSocketState.CloseReceived) me.Close(WebSocketCloseStatus.NormalClosure, "");
        await me.Sent;
    }

    private static void OnMessage(ServerState state, Stream stream, Connection me, string text)
    {
        WebSocketData data;
        try { data = KeyHoleWebSocketUtilities.Parse(text); }
        catch (Exception) { return; }
        if (data.payload is HeartBeat beat)
        {
            me.Post(Message(new HeartBeat
            {
                MyCurrentDateTime = KeyHoleWebSocketUtilities.UnixEpochTimeStamp(), IntervalSeconds = beat.IntervalSeconds,
                MySeqNumber = Interlocked.Increment(ref me.Sequence), YourSeqNumber = beat.MySeqNumber, YourCurrentDateTime = beat.MyCurrentDateTime,
            }));
            return;
        }
        if (data.payload is not TableData table) return;
        lock (state.Lock)
        {
            if (stream.Publisher != me) return;
            stream.Table.Apply(table);
            foreach (var listener in stream.Listeners) listener.Post(text);
        }
    }

    /// <summary>A deleted stream: everyone on it is told and let go.</summary>
    public static void Close(Stream stream)
    {
        var everyone = stream.Listeners.Concat(stream.Publisher == null ? [] : [stream.Publisher]).ToList();
        Tell(everyone, ServiceAction.Destroyed);
        foreach (var connection in everyone) connection.Close(WebSocketCloseStatus.NormalClosure, "The stream was deleted");
    }

    private static void Tell(IEnumerable<Connection> connections, ServiceAction action)
    {
        var text = Info(action);
        foreach (var connection in connections) connection.Post(text);
    }

    private static string Info(ServiceAction action) => Message(new ServiceInformation { Action = action });

    private static string WholeTable(Stream stream)
    {
        var copy = stream.Table.ToCache(null);
        return Message(new TableData { nm = stream.Channel, els = copy.Cells, shape = new() { copy.Rows, copy.Cols }, fmt = copy.Formats });
    }

    private static string Message<T>(T payload) => JsonConvert.SerializeObject(KeyHoleWebSocketUtilities.MakeWebSocketData(payload));

    /// <summary>The next whole text message; null once the other side closes.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (part.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, part.Count);
            if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
