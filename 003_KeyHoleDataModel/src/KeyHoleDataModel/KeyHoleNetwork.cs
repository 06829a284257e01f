using System.Net;
using System.Net.Sockets;

namespace KeyHoleDataModel;

/// <summary>Connection helpers shared by the HTTP and WebSocket transports.</summary>
public static class KeyHoleNetwork
{
    /// <summary>
    /// Orders resolved addresses so IPv4 comes first. Order within each family is preserved.
    /// </summary>
    public static IPAddress[] ConnectOrder(IEnumerable<IPAddress> addresses)
        => addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

    /// <summary>
    /// Handler for every connection this model opens (REST requests and the chat WebSocket):
    /// resolves the host, then tries its addresses one after another, IPv4 first, each with
    /// its own timeout.
    /// </summary>
    /// <remarks>
    /// Pooled connections are recycled every five minutes so a changed address is picked up.
    /// </remarks>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        ConnectCallback = ConnectAsync,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// How long a single address may stay unanswered before the next one is tried,
    /// when there is more than one address to try.
    /// </summary>
    public static TimeSpan PerAddressTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Each handler keeps its own connection pool; the WebSocket invoker does not dispose its
    /// handler, so both live for the process.
    /// </summary>
    internal static readonly SocketsHttpHandler RestHandler = CreateHandler();
    internal static readonly HttpMessageInvoker WebSocketInvoker = new(CreateHandler(), false);

    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var target = context.DnsEndPoint;
        IPAddress[] addresses = IPAddress.TryParse(target.Host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(target.Host, cancellationToken).ConfigureAwait(false);
        return await ConnectToAnyAsync(addresses, target.Port, target.Host, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects to the first of several addresses that answers, trying them one after
    /// another (IPv4 first unless <paramref name="reorder"/> is false). Throws when none answers.
    /// </summary>
    public static async Task<NetworkStream> ConnectToAnyAsync(IReadOnlyList<IPAddress> addresses,
                                                              int port, string hostForErrors,
                                                              CancellationToken cancellationToken,
                                                              bool reorder = true)
    {
        // With reorder, [v6a, v4a, v6b, v4b] becomes [v4a, v4b, v6a, v6b]; the sort is stable, so
        // order within each family holds.
        IPAddress[] ordered = reorder ? ConnectOrder(addresses) : addresses.ToArray();
        // An empty list would otherwise fall through to the generic "could not connect" error with
        // no failures listed.
        if (ordered.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        var failures = new List<string>();
        foreach (var address in ordered)
        {
            // A new socket per address, since the address family can differ between attempts.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };
            // Cancels this attempt only, leaving the caller's token intact.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A candidate that never answers must not eat the caller's whole budget;
            // only applies when a fallback exists.
            if (ordered.Length > 1)
                attempt.CancelAfter(PerAddressTimeout);
            try
            {
                // With two or more addresses, each attempt gets PerAddressTimeout (3 s by
                // default), so three silent addresses cost about 9 s before the error.
                await socket.ConnectAsync(new IPEndPoint(address, port),
                                          attempt.Token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Refused / unreachable / attempt timed out: let the next address lead.
                socket.Dispose();
                // A per-attempt timeout surfaces as OperationCanceledException and is recorded as
                // "no answer" rather than its message.
                failures.Add($"{address}: {(ex is OperationCanceledException ? "no answer" : ex.Message)}");
            }
            catch
            {
                // Reached when the caller's own token was cancelled: the socket is released and
                // the cancellation is not swallowed as an address failure.
                socket.Dispose();
                throw;
            }
        }
        throw new HttpRequestException(
            $"Could not connect to {hostForErrors}:{port} ({string.Join("; ", failures)})");
    }
}
