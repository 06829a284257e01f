// Stand-in for the KeyHole server: the REST calls the client makes, on ASP.NET Core, answered with
// the data model's own wire types. A failure answers {"code", "detail"} with a non-2xx status.
using KeyHoleDataModel;
using Newtonsoft.Json;

namespace KeyHoleServer;

public static class ServerApp
{
    /// <summary>
    /// Settings: Accounts (Email, Username, Password), from --accounts FILE or arguments;
    /// TokenSeconds (access token lifetime, 3600); --urls as ASP.NET Core reads it.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["accounts"] is { } file) builder.Configuration.AddJsonFile(Path.GetFullPath(file), optional: false);
        builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
        var state = new ServerState(builder.Configuration.GetSection("Accounts").Get<List<Account>>() ?? new(),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenSeconds", 3600)));
        var app = builder.Build();
        app.UseWebSockets();

        var api = app.MapGroup("/api");
        api.MapPost("login_api", async (HttpRequest request) =>
        {
            var login = await Body<LoginRequest>(request);
            var signIn = state.SignIn(login.email, login.password);
            return signIn == null ? Fail(401, "invalid_credentials", "Wrong email or password") : Json(Reply(signIn));
        });
        api.MapPost("refresh_token", async (HttpRequest request) =>
        {
            var signIn = state.Refresh((await Body<RefreshRequest>(request)).refresh_token);
            return signIn == null ? Fail(401, "invalid_token", "This sign-in is no longer valid (used, signed out or unknown)") : Json(Reply(signIn));
        });
        api.Map("stream", (HttpContext context) => StreamSockets.RunAsync(context, state));

        var user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var signIn = state.Authenticate(header.StartsWith("Bearer ") ? header[7..] : null);
            if (signIn == null) return Fail(401, "invalid_token", "The access token is unknown, expired or signed out");
            context.HttpContext.Items[nameof(SignIn)] = signIn;
            return await next(context);
        });
        static SignIn Me(HttpContext context) => (SignIn)context.Items[nameof(SignIn)]!;

        user.MapPost("logout", (HttpContext context) => { state.SignOut(Me(context)); return Json(new { }); });
        user.MapGet("assets", () => Json(new AssetList()));
        user.MapGet("status", (HttpContext context) =>
        {
            var me = Me(context).Account;
            lock (state.Lock)
                return Json(new UserStatus
                {
                    statuses = state.Streams.Where(s => s.Owner == me).Select(s => new StreamSummary { stream_id = s.Id, live_listeners = s.Listeners.Count }).ToList(),
                    available_streams = state.Streams.Where(s => s.MayListen(me)).Select(s => new StreamGroup { stream_id = s.Id, channel_name = s.Channel }).ToList(),
                });
        });
        user.MapPost("request_stream", async (HttpContext context) =>
        {
            var me = Me(context).Account;
            var request = await Body<WebSocketConnectionRequest>(context.Request);
            lock (state.Lock)
            {
                if (request.Action == StreamAction.Create)
                    return string.IsNullOrWhiteSpace(request.ChannelName)
                        ? Json(new WebSocketConnectionResponse { Message = "A channel name is needed" })
                        : Json(new WebSocketConnectionResponse { Success = true, StreamId = state.StreamFor(me, request.ChannelName).Id });
                var stream = state.Find(request.StreamId);
                if (stream == null) return Json(new WebSocketConnectionResponse { Message = "Unknown stream " + request.StreamId });
                if (stream.MayListen(me)) return Json(new WebSocketConnectionResponse { Success = true, StreamId = stream.Id });
                stream.Pending.Add(me.Email);
                return Json(new WebSocketConnectionResponse { Wait = true, StreamId = stream.Id, Message = $"Access to '{stream.Channel}' requested - waiting for the owner's approval" });
            }
        });
        user.MapPut("add_reader", (Delegate)((HttpContext context) => ChangeReader(context, add: true)));
        user.MapPut("remove_reader", (Delegate)((HttpContext context) => ChangeReader(context, add: false)));
        async Task<IResult> ChangeReader(HttpContext context, bool add)
        {
            var change = await Body<ReaderChangeRequest>(context.Request);
            lock (state.Lock)
            {
                if (Owned(change.stream_id, context) is not { } stream) return NotOwner();
                var done = true;
                if (add) state.Share(stream, change.reader_email);
                else done = stream.Readers.Remove(change.reader_email) | stream.Pending.Remove(change.reader_email) | stream.Invited.Remove(change.reader_email);
                return Json(new ReaderChangeResponse
                {
                    success = done, stream_id = stream.Id, reader_email = change.reader_email,
                    message = !done ? change.reader_email + " has no access to this stream" : add ? change.reader_email + " can listen now" : change.reader_email + " removed",
                });
            }
        }
        user.MapGet("access_requests", (HttpContext context) =>
        {
            var me = Me(context).Account;
            lock (state.Lock)
                return Json(new AccessRequestList
                {
                    requests = state.Streams.Where(s => s.Owner == me).SelectMany(s => s.Pending.Select(email => new AccessRequest
                    {
                        channel_name = s.Channel, stream_id = s.Id, email = email, userid = state.FindAccount(email)?.Id ?? Guid.Empty,
                    })).ToList(),
                });
        });
        user.MapGet("streams", (HttpContext context) =>
        {
            var me = Me(context).Account;
            lock (state.Lock)
                return Json(new StreamList
                {
                    streams = state.Streams.Where(s => s.MayListen(me)).Select(s => new StreamSummary
                    {
                        stream_id = s.Id, channel_name = s.Channel, mine = s.Owner == me, readers = s.Readers.Count, live_listeners = s.Listeners.Count,
                    }).ToList(),
                });
        });
        user.MapPost("streams/{id:guid}/share", async (Guid id, HttpContext context) =>
        {
            var email = (await Body<ShareRequest>(context.Request)).email.Trim();
            lock (state.Lock)
            {
                if (Owned(id, context) is not { } stream) return NotOwner();
                if (email.Length == 0) return Json(new ShareResponse { stream_id = id, message = "Give an email address" });
                var invited = state.Share(stream, email);
                return Json(new ShareResponse
                {
                    success = true, stream_id = id, email = email,
                    message = invited ? email + " has no account yet and is invited to make one" : email + " can listen now",
                });
            }
        });
        user.MapGet("streams/{id:guid}/readers", (Guid id, HttpContext context) =>
        {
            lock (state.Lock)
            {
                if (Owned(id, context) is not { } stream) return NotOwner();
                List<LiveListener> People(IEnumerable<string> emails) => emails.Select(e => new LiveListener
                {
                    email = e, connections = stream.Listeners.Count(l => l.Account.Email == e), userid = state.FindAccount(e)?.Id ?? Guid.Empty,
                }).ToList();
                return Json(new StreamReaders { readers = People(stream.Readers), pending = People(stream.Pending), invited = People(stream.Invited) });
            }
        });
        user.MapPut("streams/{id:guid}", async (Guid id, HttpContext context) =>
        {
            var name = (await Body<RenameRequest>(context.Request)).channel_name.Trim();
            lock (state.Lock)
            {
                if (Owned(id, context) is not { } stream) return NotOwner();
                if (name.Length == 0 || name.Length > 64) return Fail(400, "invalid_name", "The channel name must be 1-64 characters");
                if (state.Find(stream.Owner, name) is { } other && other != stream) return Fail(409, "channel_exists", $"You already have a stream called '{name}'");
                stream.Channel = name;
                return Json(new { });
            }
        });
        user.MapDelete("streams/{id:guid}", (Guid id, HttpContext context) =>
        {
            lock (state.Lock)
            {
                if (Owned(id, context) is not { } stream) return NotOwner();
                state.Streams.Remove(stream);
                StreamSockets.Close(stream);
                return Json(new { });
            }
        });
        user.MapGet("streams/find", (string? username, string? channel, HttpContext context) =>
        {
            var me = Me(context).Account;
            var wanted = (channel ?? "").Trim();
            lock (state.Lock)
            {
                var owner = state.FindAccount((username ?? "").Trim());
                var matches = owner == null ? new List<StreamMatch>() : state.Streams.Where(s => s.Owner == owner)
                    .Select(s => new StreamMatch
                    {
                        channel_name = s.Channel,
                        score = string.Equals(s.Channel, wanted, StringComparison.OrdinalIgnoreCase) ? 100
                            : s.Channel.Contains(wanted, StringComparison.OrdinalIgnoreCase) ? 100 * wanted.Length / s.Channel.Length : 0,
                        state = s.MayListen(me) ? "member" : s.Pending.Contains(me.Email) ? "pending" : "available",
                    })
                    .Where(m => m.score > 0 || wanted.Length == 0).OrderByDescending(m => m.score).ToList();
                return Json(new StreamFindResult
                {
                    username = username ?? "", channel = wanted, matches = matches,
                    message = owner == null ? $"No one is called '{username}'" : matches.Count == 0 ? $"{owner.Username} has no stream called '{wanted}'" : "",
                });
            }
        });
        user.MapPost("streams/request_access", async (HttpContext context) =>
        {
            var me = Me(context).Account;
            var request = await Body<StreamAccessByNameRequest>(context.Request);
            lock (state.Lock)
            {
                var owner = state.FindAccount(request.username.Trim());
                if ((owner == null ? null : state.Find(owner, request.channel_name)) is not { } stream)
                    return Fail(404, "not_found", $"{request.username} has no stream called '{request.channel_name}'");
                if (stream.MayListen(me))
                    return Json(new StreamAccessByNameResponse { success = true, state = "member", channel_name = stream.Channel, stream_id = stream.Id, message = "You can listen already" });
                stream.Pending.Add(me.Email);
                return Json(new StreamAccessByNameResponse { success = true, state = "pending", channel_name = stream.Channel, message = "Requested - the owner has to approve it" });
            }
        });

        Stream? Owned(Guid id, HttpContext context) => state.Find(id) is { } s && s.Owner == Me(context).Account ? s : null;
        return app;
    }

    private static IResult NotOwner() => Fail(403, "forbidden", "Only the stream's owner can do that");

    private static LoginMessage Reply(SignIn signIn) => new()
    {
        success = true, email = signIn.Account.Email, username = signIn.Account.Username,
        oauth2_token = signIn.AccessToken, refresh_token = signIn.RefreshToken, expiry = signIn.Expires.ToUnixTimeSeconds(),
    };

    public static IResult Json(object value, int status = 200) =>
        Results.Content(JsonConvert.SerializeObject(value), "application/json", statusCode: status);

    private static IResult Fail(int status, string code, string detail) => Json(new { code, detail }, status);

    private static async Task<T> Body<T>(HttpRequest request) =>
        JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync()) ?? throw new BadHttpRequestException("A body is needed");
}
