/*
 * Keeps one signed-in session against a chosen server endpoint, plus a keyed set of websocket
 * connections opened from that session. Sign-in, resume, sign-out and server changes replace or
 * clear the session and raise SessionChanged. Sign-out closes every keyed socket before the
 * session itself signs out, and new sockets can only be created while signed in. The static
 * helpers wrap payloads into WebSocketData envelopes by their runtime type and parse envelopes
 * back from text or UTF-8 bytes. They also send JSON HTTP requests that report failures as (code,
 * message) pairs instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace KeyHoleDataModel
{
    public class KeyHoleWebSocketManager
    {

        /// <summary>
        /// Falls back to KeyHoleServerEndpoint.Default, so a manager built this way talks to that
        /// endpoint until ChangeServerAsync is called.
        /// </summary>
        public KeyHoleWebSocketManager() : this(KeyHoleServerEndpoint.Default)
        {

        }

        /// <summary>
        /// Holds one socket per caller-chosen key; entries leave only through Teardown, which
        /// SignOutAsync calls for every key.
        /// </summary>
        private readonly Dictionary<string, KeyHoleWebSocket> _websockets = new Dictionary<string, KeyHoleWebSocket>();

        public KeyHoleWebSocketManager(KeyHoleServerEndpoint server)
        {
            Server = server;
        }

        /// <summary>
        /// Changes after construction only through ChangeServerAsync, which signs out first so
        /// nothing stays tied to the old endpoint.
        /// </summary>
        public KeyHoleServerEndpoint Server { get; private set; }

        public KeyHoleSession? Session { get; private set; }
        /// <summary>
        /// False both when there is no session and when the session reports it is not signed in.
        /// </summary>
        public bool SignedIn => Session?.SignedIn == true;

        /// <summary>
        /// Raised after the session is replaced or cleared, or after the server changes; a failed
        /// sign-in or resume does not raise it.
        /// </summary>
        public event Action? SessionChanged;

        /// <summary>
        /// The session is replaced only when one comes back, so a failed attempt leaves any earlier
        /// session and its sockets untouched; the login message is returned either way for the
        /// caller to inspect.
        /// </summary>
        public async Task<LoginMessage?> SignInAsync(string emailOrUsername, string password)
        {
            var (session, login) = await KeyHoleSession.SignInAsync(Server.BaseURL ,emailOrUsername, password);
            if (session is not null)
            {
                Session = session;
                SessionChanged?.Invoke();
            }
            return login;
        }

        /// <summary>
        /// Same flow as SignInAsync, but the session is rebuilt from a refresh token instead of
        /// credentials.
        /// </summary>
        public async Task<LoginMessage?> ResumeAsync(string refreshToken)
        {
            var (session, login) = await KeyHoleSession.ResumeAsync(Server.BaseURL, refreshToken);
            if (session is not null)
            {
                Session = session;
                SessionChanged?.Invoke();
            }
            return login;
        }

        public async Task SignOutAsync()
        {
            // The keys are copied first because Teardown removes entries, and removing from a
            // Dictionary while enumerating it would throw.
            foreach (var key in _websockets.Keys.ToList())
            {
                await Teardown(key);
            }
            // With no session, only the sockets are closed and no event is raised.
            if (Session is not null)
            {
                await Session.SignOutAsync();
                Session = null;
                SessionChanged?.Invoke();
            }
        }

        /// <summary>
        /// SessionChanged can fire twice here: once inside SignOutAsync when a session existed, and
        /// again after the server is swapped.
        /// </summary>
        public async Task ChangeServerAsync(KeyHoleServerEndpoint server)
        {
            await SignOutAsync();
            Server = server;
            SessionChanged?.Invoke();
        }

        public bool LoadStreams()
        {
            return false;
        }

        public bool Has(string key)
        {
            return _websockets.ContainsKey(key);
        }

        /// <summary>
        /// An existing socket for the key is returned without checking sign-in again. A new socket
        /// is added to the dictionary before Login is awaited, so a second call with the same key
        /// during login gets the same instance. If Login throws, the entry stays until Teardown.
        /// </summary>
        public async Task<KeyHoleWebSocket> CreateAsync(string key)
        {
            if (_websockets.TryGetValue(key, out KeyHoleWebSocket? ws))
            {
                return ws;
            }
            if (Session is null || !Session.SignedIn)
            {
                throw new InvalidOperationException("Not signed in - call SignInAsync first");
            }

            var socket = new KeyHoleWebSocket(Session, Server, false);
            _websockets.Add(key, socket);
            await socket.Login();
            return socket;
        }

        /// <summary>
        /// The entry is removed before the close is awaited, so Has reports false at once; an
        /// unknown key does nothing.
        /// </summary>
        public async Task Teardown(string key)
        {
            if (this._websockets.Remove(key, out var ws))
            {
                await ws.CloseConnection(2000);
            }
        }
    }

    public static class KeyHoleWebSocketUtilities
    {
        /// <summary>
        /// Relative paths that MakeURL joins onto the server's base URL.
        /// </summary>
        public const string LOGIN_PATH = "login_api";
        public const string ASSET_PATH = "assets";
        public const string REQUEST_STREAM_PATH = "request_stream"; // WebSocketConnectionRequest -> WebSocketConnectionResponse POST
        public const string STREAM_PATH = "stream";
        public const string MAKE_USER = "make_user";
        public const string STATUS = "status";
        public const string ADD_READER = "add_reader";
        public const string REMOVE_READER = "remove_reader";
        public const string REFRESH_PATH = "refresh_token"; 
        public const string LOGOUT_PATH = "logout";
        public const string ACCESS_REQUESTS = "access_requests";
        /// <summary>
        /// Stamps the envelope with the current Unix seconds and picks its PayloadType from the
        /// payload's runtime type. Types not listed here, and a null payload, reach the default
        /// branch and throw.
        /// </summary>
        public static WebSocketData MakeWebSocketData<T>(T payload)
        {
            WebSocketData data = new();
            data.send_time = KeyHoleWebSocketUtilities.UnixEpochTimeStamp();

            switch (payload)
            {
                case StreamMembers lst:
                    data.type = PayloadType.StreamMembersType;
                    data.payload = lst;
                    break;
                case ServiceInformation serinf:
                    data.type = PayloadType.ServiceInformationType;
                    data.payload = serinf;
                    break;
                case TableData tableData:
                    data.type = PayloadType.TableDataType;
                    data.payload = tableData;
                    break;
                case LoginRequest lr:
                    data.type = PayloadType.LoginRequestType;
                    data.payload = lr;
                    break; 
                case WebSocketConnectionResponse wcr:
                    data.type = PayloadType.WebSocketConnectionResponseType;
                    data.payload = wcr;
                    break;
                case HeartBeat hb:
                    data.type = PayloadType.HeartBeatType;
                    data.payload = hb;
                    break;
                case StreamGroupMember gm:
                    data.type = PayloadType.GroupMemberType;
                    data.payload = gm;
                    break;
                case AssetList al:
                    data.type = PayloadType.AssetListType;
                    data.payload = al;
                    break;
                case UserStatus us:
                    data.type = PayloadType.UserStatusType;
                    data.payload = us;
                    break;
                default:
                    throw new Exception("Unknown Payload type");
            }
            return data;
        }

        /// <summary>
        /// Text entry point; both overloads share ParseCore so they accept exactly the same
        /// envelopes.
        /// </summary>
        public static WebSocketData Parse(string data)
        {
            using var sr = new StringReader(data);
            using var reader = new JsonTextReader(sr);
            return ParseCore(reader);
        }

        public static WebSocketData Parse(byte[] utf8Data, int length)
        {
            // Only the first length bytes are read, so a larger, reused receive buffer can be
            // passed directly.
            using var ms = new MemoryStream(utf8Data, 0, length, writable: false, publiclyVisible: true);
            using var sr = new StreamReader(ms, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: false);
            using var reader = new JsonTextReader(sr);
            return ParseCore(reader);
        }

        /// <summary>
        /// Fields may arrive in any order, and a repeated field overwrites the earlier value. A
        /// missing send_time stays 0, while a missing type or payload throws. Only top-level names
        /// are matched in practice, because payload values are consumed whole by ReadFrom and other
        /// values by Skip.
        /// </summary>
        private static WebSocketData ParseCore(JsonTextReader reader)
        {
            string? typeStr = null;
            long sendTime = 0;
            JToken? payloadToken = null;

            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.PropertyName)
                {
                    continue;
                }
                string name = reader.Value?.ToString() ?? "";
                // If the value is absent, the loop ends with whatever was already read, and the
                // checks below decide whether that is enough.
                if (!reader.Read())
                {
                    break; // truncated message
                }
                switch (name)
                {
                    case "type":
                        typeStr = reader.Value?.ToString();
                        break;
                    case "send_time":
                        // Accepts a JSON integer (42) or a numeric string ("42"). A float, boolean
                        // or null throws, and a non-numeric string makes long.Parse throw.
                        sendTime = reader.TokenType switch
                        {
                            JsonToken.Integer => Convert.ToInt64(reader.Value),
                            JsonToken.String => long.Parse(reader.Value?.ToString() ?? "0"),
                            _ => throw new JsonException("Invalid send_time format")
                        };
                        break;
                    case "payload":
                        // JToken.ReadFrom leaves the reader positioned on the value's last token,
                        // so the outer reader.Read() advances past the whole value.
                        payloadToken = JToken.ReadFrom(reader);
                        break;
                    default:
                        // On an object or array this moves to its closing token; on a primitive it
                        // does nothing, and the next Read moves on.
                        reader.Skip();
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(typeStr))
            {
                throw new JsonException("Message is missing type");
            }
            // A JSON null payload is a non-null JValue, so it passes here and is rejected later in
            // ParsePayload, when ToObject returns null.
            if (payloadToken is null)
            {
                throw new JsonException("Message is missing payload");
            }

            var ptype = KeyHoleEnum.Parse<PayloadType>(typeStr);
            return new WebSocketData
            {
                type = ptype,
                send_time = sendTime,
                payload = ParsePayload(ptype, payloadToken)
            };
        }

        /// <summary>
        /// Maps the envelope type to its concrete class. A payload that converts to null throws
        /// JsonException, and an unmapped type throws a plain Exception.
        /// </summary>
        private static object ParsePayload(PayloadType ptype, JToken payloadToken)
        {
            var serializer = JsonSerializer.CreateDefault();
            return ptype switch
            {
                PayloadType.ServiceInformationType   => payloadToken.ToObject<ServiceInformation>(serializer) ?? throw new JsonException("Invalid ServiceInformation payload"),
                PayloadType.TableDataType            => payloadToken.ToObject<TableData>(serializer) ?? throw new JsonException("Invalid TableData payload"),
                PayloadType.LoginRequestType         => payloadToken.ToObject<LoginRequest>(serializer) ?? throw new JsonException("Invalid LoginRequest payload"),
                PayloadType.LoginMessageType         => payloadToken.ToObject<LoginMessage>(serializer) ?? throw new JsonException("Invalid LoginMessage payload"),
                PayloadType.WebSocketConnectionResponseType => payloadToken.ToObject<WebSocketConnectionResponse>(serializer) ?? throw new JsonException("Invalid WebSocketConnectionResponse payload"),
                PayloadType.HeartBeatType            => payloadToken.ToObject<HeartBeat>(serializer) ?? throw new JsonException("Invalid HeartBeat payload"),
                PayloadType.GroupMemberType          => payloadToken.ToObject<StreamGroupMember>(serializer) ?? throw new JsonException("Invalid StreamGroupMember payload"),
                PayloadType.AssetListType            => payloadToken.ToObject<AssetList>(serializer) ?? throw new JsonException("Invalid AssetList payload"),
                PayloadType.UserStatusType           => payloadToken.ToObject<UserStatus>(serializer) ?? throw new JsonException("Invalid UserStatus payload"),
                PayloadType.StreamMembersType        => payloadToken.ToObject<StreamMembers>(serializer) ?? throw new JsonException("Invalid StreamMembers payload"),
                _ => throw new Exception("Unknown Payload type")
            };
        }

        /// <summary>
        /// Whole seconds in UTC, so two messages sent within the same second carry the same
        /// send_time.
        /// </summary>
        public static long UnixEpochTimeStamp()
        {
            //https://stackoverflow.com/questions/16209611/how-to-convert-datetime-now-to-an-integer-number-of-minutes-in-c-sharp
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// The result is in the machine's local zone, so ts = 0 yields the epoch shifted by the
        /// local offset, not midnight.
        /// </summary>
        public static DateTime UnixEpochToDateTime(long ts)
        {
            return DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
        }

        // Sends a request and returns (result, (code, message)). result is the deserialized response on success; code is
        // "ok" on success or an error code otherwise, where the code and message mirror the server's {"code","detail"} body when one is present.
        public static async Task<(T? result, (string Code, string Message) error)> SendAsync<T>(HttpMethod method, string baseURL, string path, object? body, string? accessToken = null) where T : class
        {
            try
            {
                using var request = new HttpRequestMessage(method, MakeURL(baseURL, path));
                // TryAddWithoutValidation sends the user-agent string as is, without header format
                // checks throwing.
                request.Headers.TryAddWithoutValidation("User-Agent", KeyHoleSession.UserAgent);
                // A null or empty token sends no Authorization header, as Login does.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                }
                // With no body the request carries no content, which is how the GET helpers call
                // it.
                if (body is not null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                }
                using var response = await KeyHoleSession.Http.SendAsync(request);
                // The body is read before the status check so that error responses can supply
                // their own code and message.
                string responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // A 404 "Not Found" with a non-JSON body gives ("http_404", "Server returned
                    // 404 Not Found"); a body of {"code":"bad","detail":"x"} gives ("bad", "x").
                    // detail wins over message when both exist, and a JSON array body throws
                    // inside the try and keeps the status text.
                    string code = $"http_{(int)response.StatusCode}";
                    string message = $"Server returned {(int)response.StatusCode} {response.ReasonPhrase}";
                    try
                    {
                        var err = JObject.Parse(responseText);
                        code = err["code"]?.ToString() ?? code;
                        message = err["detail"]?.ToString() ?? err["message"]?.ToString() ?? message;
                    }
                    catch (JsonException)
                    {
                        // Keep the status-derived error when the body isn't JSON
                    }
                    return (null, (code, message));
                }
                // A success body of JSON null deserializes to a null result still paired with code
                // "ok", and the helpers below then build their fallback objects from that empty
                // message.
                return (JsonConvert.DeserializeObject<T>(responseText), ("ok", ""));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Network failures (TaskCanceledException here is a timeout) and unparseable responses
                // become a structured error rather than an exception. Callers unpack result and error.
                return (null, ("network_error", "Could not reach the server: " + ex.Message));
            }
        }

        /// <summary>
        /// Never returns null: a failure becomes a LoginMessage with success false, the caller's
        /// email and the error's code and message.
        /// </summary>
        public static async Task<LoginMessage> Login(LoginRequest loginRequest, string BaseURL)
        {
            var (result, error) = await SendAsync<LoginMessage>(HttpMethod.Post, BaseURL, LOGIN_PATH, loginRequest, null);
            return result ?? new LoginMessage{email = loginRequest.email, success = false, code = error.Code, message = error.Message};
        }
        /// <summary>
        /// The error is discarded, so a failed request and an empty asset list look the same to the
        /// caller.
        /// </summary>
        public static async Task<AssetList> AssetList(string accessToken, string BaseURL)
        {
            var (result, _) = await SendAsync<AssetList>(HttpMethod.Get, BaseURL, ASSET_PATH, null, accessToken);
            return result ?? new AssetList();
        }

        public static async Task<UserStatus> Status(string accessToken, string BaseURL)
        {
            // Returns without any network call when there is no token.
            if (string.IsNullOrEmpty(accessToken))
            {
                return new UserStatus { error = true, message = "Not signed in" };
            }
            var (result, error) = await SendAsync<UserStatus>(HttpMethod.Get, BaseURL, STATUS, null, accessToken);
            return result ?? new UserStatus { error = true, message = error.Message };
        }

        /// <summary>
        /// A failure becomes an unsuccessful response carrying only the error message; the error
        /// code is dropped.
        /// </summary>
        public static async Task<WebSocketConnectionResponse> RequestStream(WebSocketConnectionRequest req, string BaseURL, string accessToken)
        {
            var (result, error) = await SendAsync<WebSocketConnectionResponse>(HttpMethod.Post, BaseURL, REQUEST_STREAM_PATH, req, accessToken);
            return result ?? new WebSocketConnectionResponse { Success = false, Message = error.Message };
        }

        /// <summary>
        /// Plain concatenation with one slash: base "api" and path "status" give "api/status",
        /// while "api/" would give "api//status".
        /// </summary>
        public static string MakeURL(string BaseURL, string path)
        {
            return $"{BaseURL}/{path}";
        }

        /// <summary>
        /// Same joining rule as MakeURL, applied to the websocket base address.
        /// </summary>
        public static string MakeURLWS(string BaseWSURL, string path)
        {
            return $"{BaseWSURL}/{path}";
        }

        /// <summary>
        /// Only StreamId is taken from the earlier response. The time fields and counters are sent
        /// as 0, with a heartbeat interval of 15 and the caller's access token.
        /// </summary>
        public static WebSocketConnectionRequest MakeSignonRequest(
            WebSocketConnectionResponse wcr_result,
            StreamAction action,
            string accessToken)
        {
            HeartBeat hbAnon = new()
            {
                MyCurrentDateTime = 0,
                IntervalSeconds = 15,
                BytesSent = 0,
                BytesReceived = 0,
                MySeqNumber = 0,
                YourSeqNumber = 0,
                YourCurrentDateTime = 0
            };
            return new WebSocketConnectionRequest
            {
                oauth2_token = accessToken,
                CurrentDateTime = 0,
                MyHeartBeat = hbAnon,
                Action = action,
                StreamId = wcr_result.StreamId
            };
        }
    }
}
