/*
 * Test helpers that turn the event callbacks of SocketEx into blocking queues, so tests can wait
 * for events with a timeout. Peer wraps a SocketClient and Host wraps a SocketServer listening on
 * a free loopback port. Their handlers append states, changes and data chunks to
 * BlockingCollections. Wait pulls items from these queues and fails the test if nothing arrives in
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using SocketEx.Tcp;
using Xunit;

namespace SocketEx.Tests;

/// <summary>
/// 等待事件的辅助方法
/// </summary>
internal static class Wait
{
    /// <summary>
    /// Milliseconds, so 15 seconds.
    /// </summary>
    public const int Timeout = 15000;

    public static T Take<T>(BlockingCollection<T> items)
    {
        // TryTake returns false when the time runs out, and the assertion then fails the test
        // instead of letting it hang.
        Assert.True(items.TryTake(out var item, Timeout), "no event arrived in time");
        return item;
    }

    /// <summary>
    /// 拼接收到的数据块，直到得到 length 字节
    /// </summary>
    public static byte[] Bytes(BlockingCollection<byte[]> chunks, int length)
    {
        var all = new MemoryStream();
        // TCP can split data into chunks, so chunks are taken until at least length bytes arrive;
        // an oversized last chunk makes the result longer than length.
        while (all.Length < length)
        {
            var chunk = Take(chunks);
            all.Write(chunk, 0, chunk.Length);
        }
        return all.ToArray();
    }

    /// <summary>
    /// Decodes only after joining the chunks, so a multi-byte character split across two chunks
    /// still decodes correctly.
    /// </summary>
    public static string Text(BlockingCollection<byte[]> chunks, int length) => Encoding.UTF8.GetString(Bytes(chunks, length));
}

/// <summary>
/// 记录状态与数据的客户端
/// </summary>
internal sealed class Peer : IDisposable
{
    public readonly SocketClient Client = new SocketClient();
    public readonly BlockingCollection<SocketState> States = new();
    public readonly BlockingCollection<byte[]> Data = new();

    public Peer()
    {
        // The handlers are attached before any Connect, so the first state is not lost.
        Client.ConnectChanged += c => States.Add(c.State);
        Client.Receive += (c, d) => Data.Add(d);
    }

    public Peer Connect(int port)
    {
        Client.Connect("127.0.0.1", port);
        // Consumes the Connect state, so later reads of States see only what comes after it.
        Assert.Equal(SocketState.Connect, Wait.Take(States));
        return this;
    }

    public void Send(string text) => Assert.True(Client.Send(Encoding.UTF8.GetBytes(text)));

    public void Dispose() => Client.Dispose();
}

/// <summary>
/// 记录客户端变化与数据的服务器，监听 127.0.0.1 的空闲端口
/// </summary>
internal sealed class Host : IDisposable
{
    public readonly SocketServer Server = new SocketServer();
    public readonly BlockingCollection<(SocketClient Client, SocketState State)> Changes = new();
    public readonly BlockingCollection<byte[]> Data = new();

    public Host()
    {
        Server.ConnectChanged += c => Changes.Add((c, c.State));
        Server.Receive += (c, d) => Data.Add(d);
        // Port 0 makes the OS choose the port; tests read it back from Server.Port.
        Assert.True(Server.Listen("127.0.0.1", 0));
    }

    /// <summary>
    /// 连接一个客户端，返回它与服务器端的连接对象
    /// </summary>
    public (Peer Peer, SocketClient Remote) Accept()
    {
        var peer = new Peer().Connect(Server.Port);
        // Takes the next change on the server side, so any earlier entries in Changes must already
        // have been consumed.
        var change = Wait.Take(Changes);
        Assert.Equal(SocketState.Connect, change.State);
        return (peer, change.Client);
    }

    public void Dispose() => Server.Dispose();
}
