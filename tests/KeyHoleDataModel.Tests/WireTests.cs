/*
 * Checks the wire format of the KeyHole messages. It covers how enums map to and from their wire
 * names, and how MakeWebSocketData tags a payload with its type. It also covers how Parse reads a
 * message back from text or from a byte buffer, how a heartbeat answers the server, and how a
 * server model version is compared with the client's.
 */
using System.Text;
using Newtonsoft.Json;

namespace KeyHoleDataModel.Tests;

public class WireTests
{
    [Fact]
    public void EnumsTravelAsTheirWireNames()
    {
        // A value can travel as a short code such as "ud" or as its member name, and Parse accepts
        // both; it also accepts a numeric string like "1", but an unknown code or a number the
        // test expects to match no member, "42", throws ArgumentException.
        Assert.Equal("ud", KeyHoleEnum.ToWire(PayloadType.TableDataType));
        Assert.Equal("CheckOnline", KeyHoleEnum.ToWire(ServiceAction.CheckOnline));
        Assert.Equal(PayloadType.TableDataType, KeyHoleEnum.Parse<PayloadType>("ud"));
        Assert.Equal(PayloadType.HeartBeatType, KeyHoleEnum.Parse<PayloadType>("HeartBeatType"));
        Assert.Equal(StreamAction.Listen, KeyHoleEnum.Parse(typeof(StreamAction), "1"));
        Assert.Throws<ArgumentException>(() => KeyHoleEnum.Parse<PayloadType>("zz"));
        Assert.Throws<ArgumentException>(() => KeyHoleEnum.Parse<PayloadType>("42"));

        var json = JsonConvert.SerializeObject(new ServiceInformation { Action = ServiceAction.NewPublisherConnected, Message = "hi" });
        Assert.Contains("\"Action\":\"NewPublisherConnected\"", json);
        Assert.Equal(ServiceAction.NewPublisherConnected, JsonConvert.DeserializeObject<ServiceInformation>(json).Action);
        // Create is what a null Action deserializes to, so a request that carries no action reads
        // as a create request instead of failing.
        Assert.Equal(StreamAction.Create, JsonConvert.DeserializeObject<WebSocketConnectionRequest>("{\"Action\":null}").Action);
    }

    [Fact]
    public void AMessageParsesBackToItsPayload()
    {
        var table = new TableData { nm = "prices", els = new() { KeyHoleTableCodec.Cell(1, 2, 3.5) }, shape = new() { 2, 3 } };
        // MakeWebSocketData picks the "ud" tag from the payload's class, and the null fmt is left
        // out of the JSON entirely, so the parsed copy sees fmt as null again.
        var json = JsonConvert.SerializeObject(KeyHoleWebSocketUtilities.MakeWebSocketData(table));
        Assert.Contains("\"type\":\"ud\"", json);
        Assert.DoesNotContain("fmt", json);

        // Parse takes a byte count and must stop there, because the trailing text would make the
        // JSON invalid if it read the whole buffer.
        var bytes = Encoding.UTF8.GetBytes(json + "garbage past the end");
        var data = KeyHoleWebSocketUtilities.Parse(bytes, Encoding.UTF8.GetByteCount(json));
        Assert.Equal(PayloadType.TableDataType, data.type);
        var back = Assert.IsType<TableData>(data.payload);
        Assert.Equal(("prices", 3.5, 3), (back.nm, KeyHoleTableCodec.Value(back.els[0]), back.shape[1]));
        Assert.Null(back.fmt);
    }

    [Fact]
    public void FieldsMayComeInAnyOrderAndUnknownOnesAreSkipped()
    {
        // payload comes before type here, so Parse must keep the payload until it knows which
        // class to build. The unknown "extra" object is skipped, and its own "type" field must not
        // be taken for the message's. send_time is accepted as a quoted string.
        var data = KeyHoleWebSocketUtilities.Parse(
            "{\"payload\":{\"Action\":\"PublisherDisconnected\",\"Message\":\"gone\"},\"extra\":{\"type\":\"ud\"},\"send_time\":\"1700000000\",\"type\":\"si\"}");
        Assert.Equal(1700000000, data.send_time);
        var info = Assert.IsType<ServiceInformation>(data.payload);
        Assert.Equal((ServiceAction.PublisherDisconnected, "gone"), (info.Action, info.Message));
    }

    /// <summary>
    /// Each case lacks something: the first has no type, the second no payload, and the third has a
    /// send_time that is not a whole number.
    /// </summary>
    [Theory]
    [InlineData("{\"payload\":{}}")]
    [InlineData("{\"type\":\"hb\"}")]
    [InlineData("{\"type\":\"hb\",\"send_time\":1.5,\"payload\":{}}")]
    public void IncompleteMessagesAreRejected(string json)
    {
        Assert.ThrowsAny<JsonException>(() => KeyHoleWebSocketUtilities.Parse(json));
    }

    [Fact]
    public void OnlyKnownPayloadsCanBeSent()
    {
        // StreamGroup has no payload type, and the call throws exactly System.Exception, not a
        // subclass.
        Assert.Throws<Exception>(() => KeyHoleWebSocketUtilities.MakeWebSocketData(new StreamGroup()));
        Assert.Equal(PayloadType.HeartBeatType, KeyHoleWebSocketUtilities.MakeWebSocketData(new HeartBeat()).type);
    }

    [Fact]
    public void AHeartbeatEchoesTheServersNumberAndTime()
    {
        // MakeHeartBeat copies the server's own number and time from YourHeartBeat into its Your
        // fields, so 7 and 1700000000 come back, while the received Your values 2 and 1600000000
        // are not echoed.
        var socket = new KeyHoleWebSocket("ann", "pw", KeyHoleServerEndpoint.Dev);
        socket.YourHeartBeat = new HeartBeat { MySeqNumber = 7, MyCurrentDateTime = 1700000000, YourSeqNumber = 2, YourCurrentDateTime = 1600000000 };
        var beat = socket.MakeHeartBeat();
        Assert.Equal((7L, 1700000000L), (beat.YourSeqNumber, beat.YourCurrentDateTime));
    }

    /// <summary>
    /// Versions compare by number per part, not as text: as text "1.10" would sort before "1.4".
    /// The client's model lies between the two, and an unparsable version never counts as newer.
    /// </summary>
    [Theory]
    [InlineData("1.4", false)]
    [InlineData("1.10", true)]
    [InlineData("soon", false)]
    public void OnlyANewerServerModelMakesTheClientOutOfDate(string version, bool newer)
    {
        Assert.Equal(newer, KeyHoleModel.IsServerNewer(version));
    }
}
