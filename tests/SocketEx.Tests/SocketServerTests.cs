/*
 * xUnit tests for SocketServer: listening and client counting, refusals of a busy port or a bad
 * address, replies routed to the sending client, broadcast, and dropping clients or stopping the
 * listener. Hosts and Peers from Helpers supply the loopback connections and the waits.
 */
using System.Collections.Concurrent;
using System.Text;
using SocketEx.Tcp;
using Xunit;

namespace SocketEx.Tests;

public class SocketServerTests
{
    [Fact]
    public void Listen_AcceptsAndCountsClients_RefusesBadAddressOrBusyPort()
    {
        using var any = new SocketServer();
        var changes = new BlockingCollection<SocketState>();
        any.ConnectChanged += c => changes.Add(c.State);
        // The overload without an address is used here; port 0 still yields a real assigned port.
        Assert.True(any.Listen(0));
        Assert.NotEqual(0, any.Port);
        var peer = new Peer().Connect(any.Port);
        Assert.Equal(SocketState.Connect, Wait.Take(changes));
        Assert.Equal(1, any.ClientCount);
        peer.Dispose();
        // Waits for the drop to be reported before checking that ClientCount is back to 0.
        Assert.NotEqual(SocketState.Connect, Wait.Take(changes));
        Assert.Equal(0, any.ClientCount);

        // Host 以 Listen("127.0.0.1", 0) 监听
        using var host = new Host();
        using var other = host.Accept().Peer;
        using var busy = new SocketServer();
        // The port is still held by host, so Listen returns false instead of throwing; an
        // unparsable address does the same.
        Assert.False(busy.Listen("127.0.0.1", host.Server.Port));
        Assert.False(busy.Listen("not an address", 0));
    }

    [Fact]
    public void Receive_GivesClientWhoseReplyReachesOnlyIt()
    {
        using var host = new Host();
        // Adds the prefix "re:", so the reply to "one" is 6 bytes long.
        host.Server.Receive += (c, d) => c.Send(Encoding.UTF8.GetBytes("re:" + Encoding.UTF8.GetString(d)));
        using var one = host.Accept().Peer;
        using var two = host.Accept().Peer;

        one.Send("one");
        Assert.Equal("re:one", Wait.Text(one.Data, 6));
        // two 收到的第一个数据是它自己的回复，说明给 one 的回复没有发到 two
        two.Send("two");
        Assert.Equal("re:two", Wait.Text(two.Data, 6));
    }

    [Fact]
    public void BroadCast_ReachesEveryClient()
    {
        using var host = new Host();
        using var one = host.Accept().Peer;
        using var two = host.Accept().Peer;
        host.Server.BroadCast(Encoding.UTF8.GetBytes("all"));
        Assert.Equal("all", Wait.Text(one.Data, 3));
        Assert.Equal("all", Wait.Text(two.Data, 3));
    }

    [Fact]
    public void CloseClient_DropsAll_CloseStopsListening()
    {
        using var host = new Host();
        using var one = host.Accept().Peer;
        using var two = host.Accept().Peer;
        // Every client is expected to see Abnormal, and ClientCount falls to 0 at once.
        host.Server.CloseClient();
        Assert.Equal(0, host.Server.ClientCount);
        Assert.Equal(SocketState.Abnormal, Wait.Take(one.States));
        Assert.Equal(SocketState.Abnormal, Wait.Take(two.States));

        host.Server.Close();
        using var late = new Peer();
        // The port is read after Close; the connection is refused because nothing listens there
        // anymore.
        late.Client.Connect("127.0.0.1", host.Server.Port);
        Assert.Equal(SocketState.Failure, Wait.Take(late.States));
    }
}
