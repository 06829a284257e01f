/*
 * Checks KeyHoleNetwork's connection logic and how sign-in reports an unreachable server.
 * ConnectOrder puts IPv4 addresses ahead of IPv6 ones, keeping the order within each family.
 * ConnectToAnyAsync tries addresses in turn. When all given addresses fail, it throws an
 * HttpRequestException naming them; for an empty list it throws SocketException. A port freed
 * right after binding refuses connections, so sign-in to it returns a network_error reply instead
 * of throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace KeyHoleDataModel.Tests;

public class NetworkTests
{
    [Fact]
    public void IPv4AddressesAreTriedFirstInTheirOwnOrder()
    {
        var v6a = IPAddress.Parse("2001:db8::1");
        var v4a = IPAddress.Parse("192.0.2.1");
        var v6b = IPAddress.Parse("2001:db8::2");
        var v4b = IPAddress.Parse("192.0.2.2");
        // Input v6a, v4a, v6b, v4b comes out as v4a, v4b, v6a, v6b.
        Assert.Equal(new[] { v4a, v4b, v6a, v6b }, KeyHoleNetwork.ConnectOrder(new[] { v6a, v4a, v6b, v4b }));
    }

    [Fact]
    public async Task ARefusedAddressFallsThroughToTheNext()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var refused = IPAddress.Parse("127.0.0.2");
            using var stream = await KeyHoleNetwork.ConnectToAnyAsync(new[] { refused, IPAddress.Loopback }, port, "test", CancellationToken.None);
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint)stream.Socket.RemoteEndPoint).Address);

            var failed = await Assert.ThrowsAsync<HttpRequestException>(
                () => KeyHoleNetwork.ConnectToAnyAsync(new[] { refused }, port, "test", CancellationToken.None));
            Assert.Contains("127.0.0.2", failed.Message);
            await Assert.ThrowsAsync<SocketException>(
                () => KeyHoleNetwork.ConnectToAnyAsync(Array.Empty<IPAddress>(), port, "test", CancellationToken.None));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task AnUnreachableServerAnswersANetworkError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port, so a connect to it is refused.
        listener.Stop();
        var (session, reply) = await KeyHoleSession.SignInAsync($"http://127.0.0.1:{port}/api", "ann@x", "pw");
        Assert.Null(session);
        Assert.False(reply.success);
        Assert.Equal("network_error", reply.code);
        // The failed reply still echoes the email given.
        Assert.Equal("ann@x", reply.email);
    }
}
