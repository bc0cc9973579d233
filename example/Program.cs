/*
 * Runs a TCP echo round trip and then a UDP echo round trip over loopback, using the command-line
 * words as payloads. The server sends each received chunk back to the same client, and the client
 * counts the echoed bytes before making one request/reply call. For UDP, b sends every datagram
 * back to its sender and a counts one datagram per word. Each wait has a 5-second limit; only a
 * failed listen or connect returns 1.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketEx.Tcp;
using SocketEx.Udp;

// 用法: dotnet run --project example -- hello world
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <words>");
    return 1;
}

// TCP: 回显服务器与客户端
var server = new SocketServer();
// Set once the server reports the client in a non-Connect state, so that shutdown can wait for the
// disconnect to be seen.
var dropped = new ManualResetEventSlim();
server.ConnectChanged += c =>
{
    Console.WriteLine($"server: client {c.RemoteEndPoint} {c.State}");
    if (c.State != SocketState.Connect) dropped.Set();
};
server.Receive += (c, data) => c.Send(data);
// Port 0 lets the OS choose a port; server.Port reports the one it chose.
if (!server.Listen("127.0.0.1", 0))
{
    Console.WriteLine("listen failed");
    return 1;
}
Console.WriteLine($"server: listening on 127.0.0.1:{server.Port}");

var connected = new ManualResetEventSlim();
// Counts bytes rather than messages because TCP may split or merge the sends; for example, "hello
// world" gives 10 bytes, and each received chunk signals its own length.
var echoed = new CountdownEvent(Encoding.UTF8.GetByteCount(string.Concat(args)));
var client = new SocketClient();
client.ConnectChanged += c =>
{
    Console.WriteLine($"client: {c.State}");
    if (c.State == SocketState.Connect) connected.Set();
};
client.Receive += (c, data) =>
{
    Console.WriteLine($"tcp echo: {Encoding.UTF8.GetString(data)}");
    echoed.Signal(data.Length);
};
client.Connect("127.0.0.1", server.Port);
if (!connected.Wait(5000))
{
    Console.WriteLine("connect failed");
    return 1;
}
foreach (var word in args)
{
    client.Send(Encoding.UTF8.GetBytes(word));
}
// The result is ignored, so the program goes on after a timeout.
echoed.Wait(5000);
// Sends the first word again and blocks until the reply comes back.
var reply = client.SendWaitReturn(Encoding.UTF8.GetBytes(args[0]));
Console.WriteLine($"tcp reply: {Encoding.UTF8.GetString(reply)}");

// UDP: a 发给 b, b 原样发回
int FreeUdpPort()
{
    // Binds to port 0 only to learn a free port, which is released when the probe is disposed so
    // OpenUdp can bind it.
    using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
    return ((IPEndPoint)probe.LocalEndPoint!).Port;
}
var a = new UdpSocket();
var b = new UdpSocket();
// UDP keeps message boundaries, so each word arrives as one datagram and gives one signal.
var udpEchoed = new CountdownEvent(args.Length);
b.Receive += (data, from) => b.Send(data, from);
a.Receive += (data, from) =>
{
    Console.WriteLine($"udp echo from {from}: {Encoding.UTF8.GetString(data)}");
    udpEchoed.Signal();
};
a.OpenUdp(FreeUdpPort());
var portB = FreeUdpPort();
b.OpenUdp(portB);
foreach (var word in args)
{
    a.Send(Encoding.UTF8.GetBytes(word), "127.0.0.1", portB);
}
udpEchoed.Wait(5000);

// The client closes first so the server can see the drop before it is closed itself.
client.Close();
dropped.Wait(5000);
server.Close();
a.Dispose();
b.Dispose();
return 0;
