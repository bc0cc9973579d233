/*
 * xUnit tests for SocketClient: connect results and endpoints, ordered sending, receiving,
 * request/reply, receive-timeout reconnects, close/dispose events and BindSocket refusals. Each
 * test builds its own Host and Peers on loopback and waits through the queues in Helpers.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SocketEx.Tcp;
using Xunit;

namespace SocketEx.Tests;

public class SocketClientTests
{
    [Fact]
    public void Connect_ReportsConnectWithEndPoints_OrFailureWithoutListener()
    {
        using var host = new Host();
        using var peer = new Peer().Connect(host.Server.Port);
        // RemoteEndPoint is compared as an "address:port" string.
        Assert.Equal($"127.0.0.1:{host.Server.Port}", peer.Client.RemoteEndPoint);
        Assert.Equal(IPAddress.Loopback, ((IPEndPoint)peer.Client.LocalEndPoint).Address);

        // 已绑定但未监听的端口拒绝连接
        using var bound = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // The port is bound but not listening, so the connection is refused and Failure is
        // expected.
        bound.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var refused = new Peer();
        refused.Client.Connect("127.0.0.1", ((IPEndPoint)bound.LocalEndPoint).Port);
        Assert.Equal(SocketState.Failure, Wait.Take(refused.States));
    }

    [Fact]
    public void Send_DeliversWholePayloadInOrder()
    {
        using var host = new Host();
        using var peer = new Peer();
        // A 1024-byte send buffer forces the 200000-byte payload through many partial sends.
        peer.Client.SendBufferSize = 1024;
        peer.Connect(host.Server.Port);
        peer.Send("abc");
        Assert.Equal("abc", Wait.Text(host.Data, 3));

        // Byte values cycle from 0 to 250, so a lost, repeated or reordered chunk shows up as a
        // mismatch.
        var big = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();
        Assert.True(peer.Client.Send(big));
        Assert.Equal(big, Wait.Bytes(host.Data, big.Length));

        // An empty payload counts as a success, while sending on a client that never connected
        // returns false.
        Assert.True(peer.Client.Send(new byte[0]));
        Assert.False(new SocketClient().Send(new byte[] { 1 }));
    }

    [Fact]
    public void Receive_RaisedForServerData()
    {
        using var host = new Host();
        var (peer, remote) = host.Accept();
        using (peer)
        {
            Assert.True(remote.Send(Encoding.UTF8.GetBytes("hi")));
            Assert.Equal("hi", Wait.Text(peer.Data, 2));
        }
    }

    [Fact]
    public void SendWaitReturn_ReturnsReplyNotReceive_OrEmptyAfterTimeout()
    {
        using var host = new Host();
        // 以 0 开头的数据不回复
        host.Server.Receive += (c, d) =>
        {
            // Echoes every message except those whose first byte is 0.
            if (d[0] != 0) c.Send(d);
        };
        using var peer = new Peer().Connect(host.Server.Port);
        // A 1-second limit keeps the no-reply case below short.
        peer.Client.WaitReturnTimeout = 1000;

        Assert.Equal("ask", Encoding.UTF8.GetString(peer.Client.SendWaitReturn(Encoding.UTF8.GetBytes("ask"))));
        // When no reply comes before WaitReturnTimeout, an empty array is returned.
        Assert.Empty(peer.Client.SendWaitReturn(new byte[] { 0 }));
        // 回复没有进入 Receive，所以 Receive 收到的第一个数据是这次的回显
        peer.Send("next");
        Assert.Equal("next", Wait.Text(peer.Data, 4));
    }

    [Fact]
    public void ReceiveTimeout_DropsAndReconnects()
    {
        using var host = new Host();
        using var peer = new Peer();
        // The server never sends anything, so the test expects the client to drop after 1 second
        // and connect again.
        peer.Client.ReceiveTimeout = 1000;
        peer.Connect(host.Server.Port);
        var first = Wait.Take(host.Changes);
        Assert.Equal(SocketState.Connect, first.State);

        var gone = Wait.Take(host.Changes);
        // The drop is reported on the same server-side object, while the reconnect gets a new one.
        Assert.Same(first.Client, gone.Client);
        Assert.NotEqual(SocketState.Connect, gone.State);
        var again = Wait.Take(host.Changes);
        Assert.Equal(SocketState.Connect, again.State);
        Assert.NotSame(first.Client, again.Client);
    }

    [Fact]
    public void CloseAndDispose_RaiseDisposeOnce_ServerCloseRaisesAbnormal()
    {
        using var host = new Host();
        var (peer, remote) = host.Accept();
        peer.Client.Close();
        peer.Client.Dispose();
        // Close followed by Dispose is expected to raise a single Dispose state, with nothing
        // after it.
        Assert.Equal(SocketState.Dispose, Wait.Take(peer.States));
        Assert.Empty(peer.States);
        var gone = Wait.Take(host.Changes);
        Assert.Same(remote, gone.Client);
        Assert.NotEqual(SocketState.Connect, gone.State);
        Assert.Equal(0, host.Server.ClientCount);

        var (other, _) = host.Accept();
        using (other)
        {
            host.Server.Close();
            // Closing the server is expected to give Abnormal on the client side.
            Assert.Equal(SocketState.Abnormal, Wait.Take(other.States));
            // 连接已断开，发送失败而不是假装成功
            Assert.False(other.Client.Send(new byte[] { 1 }));
        }
    }

    [Fact]
    public void BindSocket_RefusesUnconnectedOrSecondSocket()
    {
        Assert.False(new SocketClient().BindSocket(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)));

        using var host = new Host();
        var (peer, remote) = host.Accept();
        using (peer)
        {
            // A client that already holds a connected socket refuses to bind another one.
            Assert.False(remote.BindSocket(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)));
        }
    }
}
