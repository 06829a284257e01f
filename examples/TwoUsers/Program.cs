// Two users through the server: ann publishes a table, bob asks to listen, ann approves, bob
// receives it. Start the server stand-in first and set KEYHOLE_SERVER=dev (see README.md).
using KeyHoleDataModel;

using var ann = await SignIn("ann@example.org", "ann-password");
using var bob = await SignIn("bob@example.org", "bob-password");

ann.Publish("rates", new object[,] { { "Currency", "Rate" }, { "EUR", 1.08 }, { "GBP", 1.27 } });
await Until(() => ann.PublishedStreamId("rates").HasValue, "ann's stream");
var id = ann.PublishedStreamId("rates")!.Value.ToString();
Console.WriteLine($"ann publishes 'rates' as stream {id}");

object? received = null;
using var listening = bob.Subscribe(id, value => received = value);
await Until(() => received is object[,] || bob.ListenerState(id) == "Waiting for the owner's approval", "bob's request");
Console.WriteLine("bob: " + bob.ListenerState(id));
if (received is not object[,])
{
    await ann.RefreshStatusAsync();
    var request = ann.PendingRequests.Single(r => r.stream_id.ToString() == id);
    Console.WriteLine($"ann approves {request.email} on '{request.channel_name}': {(await ann.ApproveAsync(request)).message}");
    bob.RetryNow();
    await Until(() => received is object[,], "the table");
}
Console.WriteLine("bob: " + bob.ListenerState(id) + ", received:");
var table = (object[,])received!;
for (var row = 0; row < table.GetLength(0); row++)
    Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, table.GetLength(1)).Select(column => $"{table[row, column],-8}")));

// The server keeps its streams while it runs; deleting this one lets the example run the same way again.
Console.WriteLine("ann deletes the stream: " + (await ann.DeleteStreamAsync(Guid.Parse(id))).message);
return 0;

static async Task<KeyHoleStreamHub> SignIn(string email, string password)
{
    var hub = new KeyHoleStreamHub(new KeyHoleWebSocketManager());
    var reply = await hub.Manager.SignInAsync(email, password);
    if (reply?.success != true) throw new InvalidOperationException($"{email} could not sign in to {hub.Manager.Server}: {reply?.message}");
    return hub;
}

static async Task Until(Func<bool> done, string what)
{
    for (var tries = 0; tries < 150 && !done(); tries++) await Task.Delay(200);
    if (!done()) throw new TimeoutException("No " + what + " - is the server running, and KEYHOLE_SERVER set?");
}
