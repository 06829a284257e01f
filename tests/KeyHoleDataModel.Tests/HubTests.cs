/*
 * Drives KeyHoleStreamHub instances against a shared test server through a stream's life. A table
 * is published, a listener asks for access and waits for the owner's approval, live updates arrive
 * with their formats, and the listener goes stale when the publisher stops. Other tests cover a
 * change of signed-in account, the owner listening by channel name, unknown names, two hubs of one
 * account contending for a channel, and the sharing, search, rename and delete calls. SocketTests
 * checks KeyHoleWebSocketManager and KeyHoleWebSocket directly. Results show up asynchronously, so
 * state is reached by polling with TestServer.Until.
 */
namespace KeyHoleDataModel.Tests;

public class HubTests : IClassFixture<TestServer>
{
    private readonly TestServer _server;
    public HubTests(TestServer server) => _server = server;

    /// <summary>
    /// Column 1 gets two decimals, which is the price column in the test tables.
    /// </summary>
    static readonly List<CellFormat> PriceFormat = new() { new CellFormat { c = 1, f = "0.00" } };

    [Fact]
    public async Task AListenerWaitsForApprovalThenFollowsThePublisherUntilItLeaves()
    {
        using var ann = await _server.HubAsync("ann");
        using var bob = await _server.HubAsync("bob");
        ann.Publish("prices", new object[,] { { "tea", 1.5 }, { "cake", 2.0 } }, PriceFormat);
        // Waits for the publishing status before reading the id, because .Value needs an id to
        // have been assigned.
        await TestServer.Until(() => ann.PublisherStatus("prices").StartsWith("Publishing 'prices'"), "the publisher");
        var id = ann.PublishedStreamId("prices").Value;

        object shown = null;
        // The callback receives what the listener would show: a status string while it waits, then
        // the table as object[,].
        using var subscription = bob.Subscribe(id.ToString(), value => shown = value);
        await TestServer.Until(() => bob.ListenerState(id.ToString()) == "Waiting for the owner's approval", "the access request");
        // The text passed to the callback is worded differently from the state returned by
        // ListenerState.
        Assert.Equal("Waiting for the stream's owner to approve access", shown);
        // PendingRequests is filled by RefreshStatusAsync, so it is refreshed before the request
        // is looked up by stream id.
        await ann.RefreshStatusAsync();
        var request = Assert.Single(ann.PendingRequests, r => r.stream_id == id);
        Assert.Equal(("bob@example.org", "prices"), (request.email, request.channel_name));
        Assert.True((await ann.ApproveAsync(request)).success);

        // The listener is told to retry after the approval, and only then is the table awaited.
        bob.RetryNow();
        await TestServer.Until(() => shown is object[,], "the table");
        Assert.Equal(new object[,] { { "tea", 1.5 }, { "cake", 2.0 } }, shown);
        Assert.Equal("0.00", Assert.Single(bob.ListenerFormats(id.ToString())).f);
        Assert.StartsWith("Live - updated", bob.ListenerState(id.ToString()));

        // Only cell (0,1) differs from the first publish, so the wait below watches that one
        // value.
        ann.Publish("prices", new object[,] { { "tea", 1.75 }, { "cake", 2.0 } });
        await TestServer.Until(() => Equals(((object[,])shown)[0, 1], 1.75), "the change");
        await ann.RefreshStatusAsync();
        // LiveListeners counts the one approved listener that is now receiving.
        Assert.Equal(1, ann.LiveListeners);

        await ann.StopPublishingAsync("prices");
        // Once the publisher leaves, ListenerIsStale agrees with the stale state text.
        await TestServer.Until(() => bob.ListenerState(id.ToString()).StartsWith("Stale - publisher offline"), "the publisher to leave");
        Assert.True(bob.ListenerIsStale(id.ToString()));
    }

    [Fact]
    public async Task AnotherAccountSigningInNoLongerShowsThePreviousAccountsTable()
    {
        using var hub = await _server.HubAsync("ann");
        hub.Publish("ledger", new object[,] { { "ann's", 1.0 } });
        await TestServer.Until(() => hub.PublishedStreamId("ledger").HasValue, "the stream id");
        var id = hub.PublishedStreamId("ledger").Value.ToString();
        object shown = null;
        using var subscription = hub.Subscribe(id, value => shown = value);
        await TestServer.Until(() => shown is object[,], "the table");

        // Signing the same hub's manager in as another account makes the existing subscription ask
        // for access as that account, and the previous account's table gives way to the waiting
        // message.
        await hub.Manager.SignInAsync("bob", TestServer.Password);
        await TestServer.Until(() => hub.ListenerState(id) == "Waiting for the owner's approval", "bob's access request");
        Assert.Equal("Waiting for the stream's owner to approve access", shown);
    }

    [Fact]
    public async Task TheOwnerListensToItsOwnStreamByChannelName()
    {
        using var ann = await _server.HubAsync("ann");
        ann.Publish("own", new object[,] { { "x", 1.0 } });
        await TestServer.Until(() => ann.PublishedStreamId("own").HasValue, "the stream id");
        await ann.RefreshStatusAsync();

        object shown = null;
        // The owner can subscribe by channel name instead of stream id, and the name matches in
        // any case.
        using var subscription = ann.Subscribe("OWN", value => shown = value);
        await TestServer.Until(() => shown is object[,], "the table");
        Assert.Equal(new object[,] { { "x", 1.0 } }, shown);
        // ListeningCount counts this one subscription.
        Assert.Equal(1, ann.ListeningCount);
    }

    [Fact]
    public async Task AnUnknownChannelNameIsReported()
    {
        using var ann = await _server.HubAsync("ann");
        object shown = null;
        using var subscription = ann.Subscribe("no-such-channel", value => shown = value);
        // A name that matches no stream yields an error string through the callback instead of a
        // table.
        await TestServer.Until(() => shown is string s && s.StartsWith("Error: Unknown stream"), "the error");
    }

    [Fact]
    public async Task ASecondPublisherStopsTheFirstUntilItTakesTheChannelBack()
    {
        // Two hubs signed in as the same account contend for one channel name.
        using var here = await _server.HubAsync("carol");
        using var there = await _server.HubAsync("carol");
        var stopped = new List<(string, string)>();
        here.PublishingStopped += (channel, reason) => { lock (stopped) stopped.Add((channel, reason)); };
        there.PublishingStopped += (channel, reason) => { lock (stopped) stopped.Add((channel + "@there", reason)); };

        here.Publish("board", new object[,] { { 1.0 } });
        await TestServer.Until(() => here.PublishingCount == 1, "the first publisher");
        there.Publish("board", new object[,] { { 2.0 } });
        await TestServer.Until(() => stopped.Count == 1, "the first publisher to stop");
        // When the second hub publishes, the first hub raises PublishingStopped with
        // ReplacedReason, and its status shows the stop.
        Assert.Equal(("board", KeyHoleStreamHub.ReplacedReason), stopped[0]);
        Assert.StartsWith("Stopped: " + KeyHoleStreamHub.ReplacedReason, here.PublisherStatus("board"));

        // TakeOverPublishing reclaims the channel, so the other hub is stopped with the same
        // reason and this hub publishes again.
        here.TakeOverPublishing("board");
        await TestServer.Until(() => stopped.Count == 2, "the second publisher to stop");
        Assert.Equal(("board@there", KeyHoleStreamHub.ReplacedReason), stopped[1]);
        await TestServer.Until(() => here.PublishingCount == 1, "the first publisher back");
    }

    [Fact]
    public async Task SharingReadersRenamingDeletingAndFindingByName()
    {
        using var ann = await _server.HubAsync("ann");
        using var carol = await _server.HubAsync("carol");
        ann.Publish("rates", new object[,] { { 1.0 } });
        await TestServer.Until(() => ann.PublishedStreamId("rates").HasValue, "the stream id");
        var id = ann.PublishedStreamId("rates").Value;
        Assert.Contains(await ann.StreamsAsync(), s => s.stream_id == id && s.mine && s.channel_name == "rates");

        // A padded address is still accepted. The second address is only invited, and ReadersAsync
        // lists invitations apart from readers.
        Assert.True((await ann.ShareAsync(id, " bob@example.org ")).success);
        var invited = await ann.ShareAsync(id, "dave@example.org");
        Assert.Contains("invited", invited.message);
        var readers = await ann.ReadersAsync(id);
        Assert.Equal(("bob@example.org", "dave@example.org"), (Assert.Single(readers.readers).email, Assert.Single(readers.invited).email));
        Assert.True((await ann.RemoveReaderAsync(id, "bob@example.org")).success);
        Assert.Empty((await ann.ReadersAsync(id)).readers);
        // A non-owner gets null from ReadersAsync and an error text in LastError.
        Assert.Null(await carol.ReadersAsync(id));
        Assert.NotEmpty(carol.LastError);

        // FindStreamsAsync matches by owner and part of the name; a partial match scores under
        // 100, an exact name in any case scores 100, and an unknown owner gives no matches.
        var found = await carol.FindStreamsAsync("ann", "rat");
        Assert.Equal(("rates", "available"), (found.matches[0].channel_name, found.matches[0].state));
        Assert.True(found.matches[0].score < 100);
        Assert.Equal(100, (await carol.FindStreamsAsync("ann", "Rates")).matches[0].score);
        Assert.Empty((await carol.FindStreamsAsync("nobody", "rates")).matches);

        // Asking by owner and name leaves a pending request that the owner sees on its next
        // refresh, and an unknown name gives state "error".
        var asked = await carol.RequestAccessByNameAsync("ann", "rates");
        Assert.Equal((true, "pending"), (asked.success, asked.state));
        Assert.Equal("error", (await carol.RequestAccessByNameAsync("ann", "missing")).state);
        await ann.RefreshStatusAsync();
        Assert.Contains(ann.PendingRequests, r => r.email == "carol@example.org" && r.stream_id == id);

        // Rename trims the new name and updates the publisher's channel list; the pending request
        // survives and is reported under the new name.
        Assert.Equal((true, "Renamed to 'fx rates'"), await ann.RenameStreamAsync(id, " fx rates "));
        Assert.Equal(new[] { "fx rates" }, ann.PublishedChannels);
        Assert.Equal("pending", (await carol.FindStreamsAsync("ann", "fx rates")).matches[0].state);
        // A non-owner's rename is refused.
        Assert.False((await carol.RenameStreamAsync(id, "mine now")).success);

        // Deleting removes the stream from the hub's published channels and from the server's
        // stream list.
        Assert.Equal((true, "Deleted"), await ann.DeleteStreamAsync(id));
        Assert.Empty(ann.PublishedChannels);
        Assert.DoesNotContain(await ann.StreamsAsync(), s => s.stream_id == id);
    }
}

public class SocketTests : IClassFixture<TestServer>
{
    private readonly TestServer _server;
    public SocketTests(TestServer server) => _server = server;

    [Fact]
    public async Task TheManagerKeepsOneSignedInSocketPerKey()
    {
        var manager = new KeyHoleWebSocketManager(_server.Endpoint);
        // CreateAsync throws until the manager is signed in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateAsync("sheet"));
        await manager.SignInAsync("bob", TestServer.Password);

        var socket = await manager.CreateAsync("sheet");
        // A new socket reports the server's model version and that the client is not out of date.
        Assert.Equal(("1.4", false), (socket.ServerModelVersion, socket.ClientOutOfDate));
        Assert.True(manager.Has("sheet"));
        // Asking again for the same key returns the same socket, and Teardown removes it.
        Assert.Same(socket, await manager.CreateAsync("sheet"));
        await manager.Teardown("sheet");
        Assert.False(manager.Has("sheet"));

        await manager.SignOutAsync();
        Assert.False(manager.SignedIn);
    }

    [Fact]
    public async Task ASocketSignsInByItselfWithAUsernameAndPassword()
    {
        // Given a username, Login replaces it with the account email and clears the stored
        // password once signed in.
        var socket = new KeyHoleWebSocket("carol", TestServer.Password, _server.Endpoint);
        Assert.True(await socket.Login());
        Assert.Equal(("carol@example.org", ""), (socket.Username, socket.Password));
        Assert.False((await socket.Status()).error);

        var refused = new KeyHoleWebSocket("carol", "wrong", _server.Endpoint);
        Assert.False(await refused.Login());
        // A wrong password makes Login return false with an error starting "Sign-in failed", not
        // throw.
        Assert.StartsWith("Sign-in failed", refused.LastError);
    }
}
