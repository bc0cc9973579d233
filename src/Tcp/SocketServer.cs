/*
 * Accepts TCP connections on one listening socket and wraps each one in a SocketClient, keeping a
 * list of the clients that are connected. A background thread blocks in Accept, configures and
 * binds each client, and starts its receive thread. The client's ConnectChanged then adds it to or
 * removes it from the list and hooks or unhooks its Receive, which is forwarded through the
 * server's own Receive event. All list access goes through objLock, and BroadCast and CloseClient
 * work on a copy so clients can drop out while they run. Close disposes the listed clients and
 * then closes the listening socket, which ends the accept thread. SocketState, used by both
 * classes, is defined here.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketEx.Tcp
{
    /// <summary>
    /// Socket 服务器类
    /// </summary>
    public class SocketServer : IDisposable
    {
        /// <summary>
        /// 服务器连接对象
        /// </summary>
        private readonly List<SocketClient> ClientList = new List<SocketClient>();
        /// <summary>
        /// 监听字Socket
        /// </summary>
        private Socket ListenSocket;

        /// <summary>
        /// 服务器端点
        /// </summary>
        private IPEndPoint IPE;

        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// 客户端状态变化事件
        /// </summary>
        public event SocketEvent.SocketConnectChangedEventHandler ConnectChanged;

        /// <summary>
        /// 接收事件
        /// </summary>
        public event SocketEvent.SocketReceiveEventHandler Receive;

        /// <summary>
        /// 客户端数量
        /// </summary>
        public int ClientCount
        {
            get
            {
                // Counts the clients whose last ConnectChanged reported Connect.
                lock (objLock)
                {
                    return ClientList.Count;
                }
            }
        }

        /// <summary>
        /// 发送缓存大小
        /// </summary>
        public int SendBufferSize { get; set; } = 65535 * 10;

        /// <summary>
        /// 接收缓冲大小
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 65535 * 10;
        private readonly object objLock = new object();

        /// <summary>
        /// 创建一个监听服务器
        /// </summary>
        public SocketServer()
        {
        }

        #region 监听新的客户端

        /// <summary>
        /// 监听数据
        /// </summary>
        /// <param name="port">监听端口</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool Listen(int port)
        {
            // IPAddress.Any listens on every IPv4 interface.
            return Listen(IPAddress.Any.ToString(), port);
        }

        /// <summary>
        /// 监听数据
        /// </summary>
        /// <param name="addr">监听地址</param>
        /// <param name="port">监听端口</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool Listen(string addr, int port)
        {
            try
            {
                // Text that is not an address makes Parse throw, so Listen returns false and the
                // current listening socket is left alone.
                IPE = new IPEndPoint(IPAddress.Parse(addr), port);
            }
            catch
            {
                return false;
            }
            return Bind();
        }

        /// <summary>
        /// 绑定地址
        /// </summary>
        /// <returns>成功返回true，失败返回false</returns>
        private bool Bind()
        {
            try
            {
                // Calling Listen again replaces the listening socket. A live accept thread is
                // kept, because it reads the field on every loop and picks up the new socket.
                if (ListenSocket != null)
                {
                    try { ListenSocket.Close(); } catch { }
                }
                ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ListenSocket.Bind(IPE);
                // Port is read back from the bound socket, so Listen(0) lets the system choose a
                // free port and Port reports the one it chose.
                Port = ((IPEndPoint)ListenSocket.LocalEndPoint).Port;
                ListenSocket.Listen(10000);
                if (ThreadAccept == null || !ThreadAccept.IsAlive)
                {
                    ThreadAccept = new Thread(SocketAccept)
                    {
                        IsBackground = true
                    };
                    ThreadAccept.Start();
                }
                return true;
            }
            catch
            {
                if (ListenSocket != null)
                {
                    try { ListenSocket.Close(); } catch { }
                }
                ListenSocket = null;
                return false;
            }
        }

        private Thread ThreadAccept;

        /// <summary>
        /// 接收新连接
        /// </summary>
        private void SocketAccept()
        {
            while (true) //阻塞监听新客户端连接
            {
                Socket s = null;
                try
                {
                    s = ListenSocket.Accept();
                    SocketClient client = new SocketClient();
                    // The sizes are copied before BindSocket because BindSocket applies them. The
                    // handler is attached first so the Connect event raised inside BindSocket
                    // reaches the server and registers the client.
                    client.SendBufferSize = SendBufferSize;
                    client.ReceiveBufferSize = ReceiveBufferSize;
                    client.ConnectChanged += Client_ConnectChanged;
                    // On failure BindSocket closes s itself, and the client is never added to the
                    // list.
                    if (client.BindSocket(s))
                    {
                        client.SocketReceive();
                    }
                }
                catch
                {
                    // 侦听套接字已被关闭时退出线程
                    if (ListenSocket == null) return;
                    // Any other accept error causes a 100 ms pause and a retry.
                    Thread.Sleep(100);
                }
            }
        }

        #endregion 监听新的客户端

        #region 客户端操作

        /// <summary>
        /// 客户端状态改变事件
        /// </summary>
        /// <param name="client"></param>
        private void Client_ConnectChanged(SocketClient client)
        {
            // Connect subscribes to Receive and adds the client; any other state unsubscribes and
            // removes it, and removing a client that is not listed does nothing. The server event
            // is raised outside the lock, on the thread that changed the client's state.
            if (client.State == SocketState.Connect)
            {
                client.Receive += Client_Receive;
                lock (objLock)
                {
                    ClientList.Add(client);
                }
            }
            else
            {
                client.Receive -= Client_Receive;
                lock (objLock)
                {
                    ClientList.Remove(client);
                }
            }
            ConnectChanged?.Invoke(client);
        }

        /// <summary>
        /// 客户端接收数据
        /// </summary>
        /// <param name="client"></param>
        /// <param name="data"></param>
        private void Client_Receive(SocketClient client, byte[] data)
        {
            Receive?.Invoke(client, data);
        }

        /// <summary>
        /// 全体发送
        /// </summary>
        /// <param name="data">数据</param>
        public void BroadCast(byte[] data)
        {
            SocketClient[] clients;
            lock (objLock)
            {
                clients = ClientList.ToArray();
            }
            foreach (var t in clients)
            {
                // Each result is ignored, so one failed client does not stop the rest; the sends
                // run one after another, so a slow client delays the ones after it.
                t.Send(data);
            }
        }

        /// <summary>
        /// 关闭全部客户端
        /// </summary>
        public void CloseClient()
        {
            SocketClient[] clients;
            lock (objLock)
            {
                clients = ClientList.ToArray();
            }
            foreach (var t in clients)
            {
                // Dispose raises ConnectChanged with State Dispose, and the handler removes the
                // client from ClientList; iterating the copy keeps that removal from disturbing
                // this loop.
                t.Dispose();
            }
        }

        /// <summary>
        /// 关闭服务端
        /// </summary>
        public void Close()
        {
            CloseClient();
            if (ListenSocket == null) return;
            try
            {
                ListenSocket.Shutdown(SocketShutdown.Both);
                ListenSocket.Disconnect(false);
            }
            catch { }
            try
            {
                ListenSocket.Close();
            }
            catch { }
            ListenSocket = null;
        }

        /// <summary>
        /// 释放服务器
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion 客户端操作
    }

    #region 枚举

    /// <summary>
    /// Socket 状态枚举
    /// </summary>
    public enum SocketState
    {
        /// <summary>
        /// 未使用
        /// </summary>
        Dispose = 0x00,
        /// <summary>
        /// 连接中
        /// </summary>
        Connect = 0x01,
        /// <summary>
        /// 连接失败
        /// </summary>
        Failure = 0x02,
        /// <summary>
        /// 连接异常
        /// </summary>
        Abnormal = 0x03
    }

    #endregion 枚举
}
