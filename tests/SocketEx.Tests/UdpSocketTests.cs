/*
 * xUnit tests for UdpSocket: receiving with the sender's endpoint, rebinding with OpenUdp, sending
 * by address or endpoint, argument checks in Connect, and silence after closing. Open builds a
 * UdpSocket on a free port and collects each received datagram as text with its sender in a queue,
 * and Wait.Take reads from it with a timeout. Invalid sends are checked by what does not arrive:
 * the next valid datagram must be the first one received.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SocketEx.Udp;
using Xunit;

namespace SocketEx.Tests;

public class UdpSocketTests
{
    /// <summary>
    /// Stays open and bound, so its port stays busy until the socket is disposed.
    /// </summary>
    private static Socket Throwaway()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Any, 0));
        return s;
    }

    private static int FreePort()
    {
        // The socket is disposed on return, so the port is free again, ready for OpenUdp.
        using var s = Throwaway();
        return ((IPEndPoint)s.LocalEndPoint).Port;
    }

    private static (UdpSocket Udp, BlockingCollection<(string Text, IPEndPoint From)> Got, int Port) Open()
    {
        var udp = new UdpSocket();
        var got = new BlockingCollection<(string, IPEndPoint)>();
        // The handler is attached before OpenUdp, so no datagram arrives without it.
        udp.Receive += (d, from) => got.Add((Encoding.UTF8.GetString(d), from));
        var port = FreePort();
        udp.OpenUdp(port);
        return (udp, got, port);
    }

    private static void Send(UdpSocket from, string text, int port) => from.Send(Encoding.UTF8.GetBytes(text), "127.0.0.1", port);

    [Fact]
    public void OpenUdp_ReceivesWithSender_KeepsPortWhenBusy_MovesOtherwise()
    {
        var (a, got, port) = Open();
        var (b, _, portB) = Open();
        using (a)
        using (b)
        using (var busy = Throwaway())
        {
            Send(b, "x", port);
            var first = Wait.Take(got);
            Assert.Equal("x", first.Text);
            // The sender's port is the port that b bound.
            Assert.Equal(portB, first.From.Port);

            // A failed OpenUdp on a busy port throws, and the old binding must keep receiving on
            // the old port.
            Assert.ThrowsAny<SocketException>(() => a.OpenUdp(((IPEndPoint)busy.LocalEndPoint).Port));
            Send(b, "still", port);
            Assert.Equal("still", Wait.Take(got).Text);

            var moved = FreePort();
            a.OpenUdp(moved);
            Send(b, "moved", moved);
            Assert.Equal("moved", Wait.Take(got).Text);
            // 旧端口已释放
            using var old = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Bind would throw if the old port were still held, which would fail the test.
            old.Bind(new IPEndPoint(IPAddress.Any, port));
        }
    }

    [Fact]
    public void Send_DeliversToAddressOrEndPoint_DropsInvalid()
    {
        var (a, got, port) = Open();
        var (b, _, _) = Open();
        using (a)
        using (b)
        {
            b.Send(Encoding.UTF8.GetBytes("ep"), new IPEndPoint(IPAddress.Loopback, port));
            Assert.Equal("ep", Wait.Take(got).Text);

            // Port 0, an unparsable address and an empty payload must not throw; "good" must be
            // the first thing received.
            Send(b, "bad", 0);
            b.Send(Encoding.UTF8.GetBytes("bad"), "not an address", port);
            b.Send(new byte[0], "127.0.0.1", port);
            Send(b, "good", port);
            Assert.Equal("good", Wait.Take(got).Text);
        }
    }

    [Fact]
    public void Connect_ChecksArguments_ThenReceivesOnlyFromPeer()
    {
        using var closed = new UdpSocket();
        // Connect before OpenUdp throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => closed.Connect("127.0.0.1", 1));

        var (a, got, port) = Open();
        var (peer, _, peerPort) = Open();
        var (other, _, _) = Open();
        using (a)
        using (peer)
        using (other)
        {
            Assert.Throws<ArgumentException>(() => a.Connect("", peerPort));
            Assert.Throws<ArgumentException>(() => a.Connect("127.0.0.1", 0));
            // Valid ports run from 1 to 65535, so both 0 and 65536 are rejected.
            Assert.Throws<ArgumentException>(() => a.Connect("127.0.0.1", 65536));
            a.Connect("127.0.0.1", peerPort);
            // other sends first, so if peer's datagram is still taken first, datagrams from other
            // were filtered out after Connect.
            Send(other, "other", port);
            Send(peer, "peer", port);
            var first = Wait.Take(got);
            Assert.Equal(("peer", peerPort), (first.Text, first.From.Port));
        }
    }

    [Fact]
    public void CloseUdpAndDispose_RaiseNoFurtherReceive()
    {
        var (a, gotA, portA) = Open();
        var (b, gotB, portB) = Open();
        // 两端各收到一个数据，确认接收线程已在等待
        Send(a, "to b", portB);
        Send(b, "to a", portA);
        Wait.Take(gotA);
        Wait.Take(gotB);

        a.CloseUdp();
        b.Dispose();
        // Nothing is sent after closing, so this checks that no stray Receive fires within one
        // second.
        Assert.False(gotA.TryTake(out _, 1000));
        Assert.False(gotB.TryTake(out _, 1000));
    }
}
