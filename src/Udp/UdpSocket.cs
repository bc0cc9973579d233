/*
 * Opens a UDP port, raises Receive for each datagram on a background thread, and sends datagrams
 * to given end points. OpenUdp binds the new UdpClient, closes any previous one, increments
 * _generation and starts a receive thread, doing the last three steps under _openLock. The receive
 * thread snapshots the generation and exits once _closing is set or the generation changes, so an
 * old thread does not deliver data after a reopen. CloseUdp sets _closing and closes the client,
 * which ends a pending Receive. Send and Connect read _udpClient once and use that reference, and
 * sends are serialized by _sendLock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketEx.Udp
{
    /// <summary>
    /// UDP Socket 类
    /// </summary>
    public class UdpSocket : IDisposable
    {
        /// <summary>
        /// Socket 接收数据事件句柄
        /// </summary>
        /// <param name="data"></param>
        /// <param name="point"></param>
        public delegate void SocketReceiveEventHandler(byte[] data, IPEndPoint point);

        /// <summary>
        /// Built by OR-ing IocIn, IocVendor and 12, and passed to IOControl when a port is opened.
        /// </summary>
        private readonly int _sioUdpConnreset = unchecked((int)IocIn) | IocVendor | 12;

        private readonly object _sendLock = new object();

        /// <summary>
        /// Socket 对象
        /// </summary>
        private UdpClient _udpClient;
        private readonly object _openLock = new object();
        private const uint IocIn = 0x80000000;
        private const int IocVendor = 0x18000000;

        private volatile bool _closing;
        private volatile int _generation;
        private Thread _receiveThread;

        /// <summary>
        /// 开启UDP端口
        /// </summary>
        /// <param name="port">端口号</param>
        public void OpenUdp(int port)
        {
            var ip = new IPEndPoint(IPAddress.Any, port);
            // The client is bound before the lock, so if the port cannot be bound the constructor
            // throws and any client already open stays open.
            var newClient = new UdpClient(ip);
            try
            {
                // The option value is a single byte of false. A failure is ignored so opening
                // continues.
                newClient.Client.IOControl(_sioUdpConnreset, new[] { Convert.ToByte(false) }, null);
            }
            catch
            {
                // Windows 以外不处理
            }
            lock (_openLock)
            {
                // CloseUdp takes _openLock again, which this thread already holds. Closing the old
                // client and bumping the generation make the previous receive thread exit.
                CloseUdp();
                _closing = false;
                _generation++;
                _udpClient = newClient;
                _receiveThread = new Thread(OnReceiv)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest,
                };
                _receiveThread.Start();
            }
        }

        /// <summary>
        /// 数据接收处理
        /// </summary>
        protected virtual void OnReceiv()
        {
            // 先快照代次, 本循环期间若 Open/Close 让代次变化则立即退出
            // 快照在锁内进行, 且仅限最新 OpenUdp 启动的线程, 否则迟启动的旧线程会取到新代次
            int generation;
            lock (_openLock)
            {
                if (!ReferenceEquals(Thread.CurrentThread, _receiveThread)) return;
                generation = _generation;
            }
            while (!_closing && generation == _generation)
            {
                var client = _udpClient;
                if (client == null || !ReferenceEquals(client, _udpClient)) return;
                try
                {
                    // Receive fills this with the sender's address and port.
                    var endPoint = new IPEndPoint(IPAddress.Any, 0);
                    var buf = client.Receive(ref endPoint);
                    // Closing or reopening can wake Receive with an empty result; that ends the
                    // thread without raising Receive.
                    if (_closing || generation != _generation) return;
                    // Handlers run on the receive thread. An exception a handler throws lands in
                    // the last catch, so the loop pauses 100 ms and keeps receiving.
                    Receive?.Invoke(buf, endPoint);
                }
                catch (ObjectDisposedException)
                {
                    // A Receive on a client that CloseUdp has already disposed throws, which ends
                    // the thread here.
                    return;
                }
                catch (SocketException)
                {
                    if (_closing) return;
                    // UDP 的某些 SocketException(如远端不可达产生的 ICMP 端口不可达)是正常的
                    // 短暂休眠后继续收
                    Thread.Sleep(100);
                }
                catch
                {
                    if (_closing) return;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 关闭Udp
        /// </summary>
        public void CloseUdp()
        {
            lock (_openLock)
            {
                // _closing is set before the client is closed so that the woken receive thread
                // treats the error or empty result as a shutdown.
                _closing = true;
                var client = _udpClient;
                _udpClient = null;
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                        // 忽略.
                    }
                }
            }
        }

        /// <summary>
        /// 将UDP客户端连接到远程地址和端口上
        /// </summary>
        /// <param name="address">远程地址</param>
        /// <param name="port">远程端口</param>
        public void Connect(string address, int port)
        {
            var client = _udpClient;
            if (client == null) throw new InvalidOperationException("UDP通道未开启，请先调用OpenUdp");

            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException("地址不能为空", nameof(address));
            }

            // Only ports 1 to 65535 are accepted.
            if (port < 1 || port > 65535)
            {
                throw new ArgumentException("无效的端口", nameof(port));
            }

            client.Connect(address, port);
        }

        /// <summary>
        /// 向指定远程IP地址发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="address">远程地址</param>
        /// <param name="port">远程端口</param>
        public void Send(byte[] data, string address, int port)
        {
            // An address that does not parse, or a port below 1, is dropped silently; a port above
            // 65535 passes this check, and the IPEndPoint constructor then throws.
            if (!ValidIP(address) || port < 1) return;
            var endPoint = new IPEndPoint(IPAddress.Parse(address), port);
            Send(data, endPoint);
        }

        /// <summary>
        /// 向指定远程IP地址发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="endPoint">结点信息</param>
        public void Send(byte[] data, IPEndPoint endPoint)
        {
            // Null or empty data, a null end point, or a closed port all make the call return
            // without sending.
            if ((data == null || data.Length == 0) || endPoint == null) return;
            var client = _udpClient;
            if (client == null) return;
            lock (_sendLock)
            {
                try
                {
                    // A client that CloseUdp closes during the send throws
                    // ObjectDisposedException, which is swallowed; other send errors reach the
                    // caller.
                    client.Send(data, data.Length, endPoint);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// 验证字符串是否是有效IP地址
        /// </summary>
        /// <param name="ip">字符串</param>
        /// <returns></returns>
        private static bool ValidIP(string ip)
        {
            // Accepts any text that IPAddress.TryParse accepts, IPv6 forms included; null gives
            // false.
            if (!IPAddress.TryParse(ip, out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 数据接收事件
        /// </summary>
        public event SocketReceiveEventHandler Receive;
        /// <summary>
        /// Only closes the port, so OpenUdp can still be called again afterwards.
        /// </summary>
        public void Dispose()
        {
            CloseUdp();
        }
    }
}
