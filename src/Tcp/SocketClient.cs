/*
 * Wraps one TCP connection and runs a background receive thread that raises Receive for each chunk
 * it reads. The connection either comes from a server through BindSocket or is opened outbound by
 * Connect. Connect and ReceiveTimeoutConnect start a thread that calls OnConnect, which creates
 * the socket, waits up to ConnectTimeout for CallBackMethod, and then starts receiving. Send
 * writes through SendAll under sendLock. SendWaitReturn sets WaitReturn so the next received chunk
 * is handed back to the caller instead of raised as an event. State, IsDispose and the Socket
 * field are shared by the caller, connect, receive and watcher threads, which recheck them before
 * acting; when ReceiveTimeout is positive the watcher closes a silent link and tries to reconnect
 * to IP and Port five seconds later.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

namespace SocketEx.Tcp
{
    /// <summary>
    /// Socket 客户端类
    /// </summary>
    public class SocketClient : IDisposable
    {
        /// <summary>
        /// Socket 对象
        /// </summary>
        private Socket Socket;
        /// <summary>
        /// 目标地址
        /// </summary>
        public string IP { get; private set; }

        /// <summary>
        /// 目标端口
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// 连接时间
        /// </summary>
        public DateTime BuildConnectTime { get; set; }

        /// <summary>
        /// 自定义标记
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// 本机地址
        /// </summary>
        public EndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// 目标地址
        /// </summary>
        public string RemoteEndPoint { get; set; }

        #region 连接操作

        /// <summary>
        /// 判定连接是否可用的标志
        /// </summary>
        private bool IsConnectionSuccessful = false;

        /// <summary>
        /// 阻塞判定销毁异步结果
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);

        /// <summary>
        /// 连接超时时间
        /// </summary>
        public int ConnectTimeout { get; set; } = 5 * 1000;

        /// <summary>
        /// 多久时间内无数据则服务器发送心跳数据，为0表示不发送心跳
        /// </summary>
        public int KeepAliveTimeout { get; set; } = 60 * 1000;

        /// <summary>
        /// 强制多久时间无数据则断开，为0表示不检测
        /// </summary>
        public int ReceiveTimeout { get; set; } = 0;

        /// <summary>
        /// 发送缓冲区大小
        /// </summary>
        public int SendBufferSize { get; set; } = 65535 * 10;

        /// <summary>
        /// 接收缓冲区大小
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 65535 * 10;

        /// <summary>
        /// 发送超时时间，为0表示不限制
        /// </summary>
        public int SendTimeout { get; set; } = 0;

        /// <summary>
        /// 等待返回标志
        /// </summary>
        private volatile bool WaitReturn = false;

        /// <summary>
        /// 等待返回时同步发送返回值
        /// </summary>
        private byte[] SendReslut = new byte[0];

        /// <summary>
        /// 等待返回超时时间
        /// </summary>
        public int WaitReturnTimeout { get; set; } = 5 * 1000;

        /// <summary>
        /// 连接状态
        /// </summary>
        public SocketState State { get; private set; } = SocketState.Dispose;
        /// <summary>
        /// 接收最后时间
        /// </summary>
        private DateTime LastReceiveTime;

        /// <summary>
        /// 阻塞测试连接是否正常的对象
        /// </summary>
        private readonly ManualResetEvent TimeoutObject = new ManualResetEvent(false);

        /// <summary>
        /// 强迫接收数据超时线程
        /// </summary>
        private Thread ThreadReceiveTimeout;
        /// <summary>
        /// 接收数据线程
        /// </summary>
        private Thread ThreadReceive;
        /// <summary>
        /// 等待返回时锁
        /// </summary>
        private readonly object waitResultLock = new object();
        /// <summary>
        /// 通讯线程互斥锁
        /// </summary>
        private readonly object receiveThreadLock = new object();
        /// <summary>
        /// 发送时锁
        /// </summary>
        private object sendLock = new object();
        /// <summary>
        /// 超时判断时锁
        /// </summary>
        private readonly object timeoutLock = new object();
        public SocketClient()
        {
        }

        /// <summary>
        /// 绑定Socket对象
        /// </summary>
        /// <param name="s">Socket</param>
        /// <returns>绑定成功返回true，失败返回false</returns>
        public bool BindSocket(Socket s)
        {
            // Only one socket can be bound: a second call returns false and leaves s open, so the
            // caller still owns it.
            if (Socket != null)
                return false;

            Socket = s;
            try
            {
                RemoteEndPoint = Socket.RemoteEndPoint.ToString();
                LocalEndPoint = Socket.LocalEndPoint;
                Socket.SendBufferSize = SendBufferSize;
                Socket.ReceiveBufferSize = ReceiveBufferSize;
                Socket.NoDelay = true;
                // A socket SendTimeout of 0 means no limit, so non-positive settings are mapped to
                // 0; for example -1 becomes 0 and 3000 stays 3000 ms.
                Socket.SendTimeout = SendTimeout > 0 ? SendTimeout : 0;
                SetKeepAlive(Socket);
                State = SocketState.Connect;
                BuildConnectTime = DateTime.Now;
                // State is set to Connect first because OnConnectChanged starts the receive
                // watcher only in that state, and subscribers such as the server read State to
                // decide whether to register the client. BindSocket does not start reading; the
                // caller has to call SocketReceive afterwards.
                OnConnectChanged();
                return true;
            }
            catch
            {
                // Reaching here means a step above threw, for example because s has no remote end
                // point and ToString is called on null; the field is cleared and s closed, so a
                // failed bind leaves the client unbound.
                Socket = null;
                try { s.Close(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <param name="ip">目标地址</param>
        /// <param name="port">目标端口</param>
        public void Connect(string ip, int port)
        {
            // IsDispose is cleared because CloseSocket sets it, and both the receive loop and Send
            // stop while it is true; a client that already holds a socket is left as it is.
            IsDispose = false;
            if (Socket != null) return;

            IP = ip;
            Port = port;

            // The connect runs on a background thread, so Connect returns at once and the outcome
            // is reported only through ConnectChanged, with State Connect or Failure.
            Thread td = new Thread(() =>
           {
               try
               {
                   if (!OnConnect())
                   {
                       State = SocketState.Failure;
                       OnConnectChanged();
                   }
                   else
                   {
                       OnConnectChanged();
                       // Called after the event, so handlers see the connection before any data
                       // arrives; SocketReceive starts its own thread, and this one then ends.
                       SocketReceive();
                   }
               }
               catch { }
           })
            {
                IsBackground = true
            };
            td.Start();
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <returns></returns>
        private bool OnConnect()
        {
            try
            {
                if (!CreateSocket())
                    return false;
                try
                {
                    //TimeoutObject 置空
                    TimeoutObject.Reset();
                    //开始异步连接
                    Socket.BeginConnect(IP, Port, new AsyncCallback(CallBackMethod), Socket);
                    //等待 ConnectTimeout 后,如果还没有链接成功,则直接终断并返回错误信息
                    if (TimeoutObject.WaitOne(ConnectTimeout, false))
                    {
                        // WaitOne returning true only means CallBackMethod ran;
                        // IsConnectionSuccessful tells whether EndConnect succeeded. On a timeout
                        // the socket is discarded, and a callback that fires later no longer
                        // matches the field and is ignored.
                        if (!IsConnectionSuccessful)
                            DiscardSocket();
                    }
                    else
                    {
                        DiscardSocket();    //关闭连接
                    }
                }
                catch
                {
                    DiscardSocket();
                    return false;
                }
                // DiscardSocket sets the field to null, so null here covers a refused connection
                // and a timeout alike.
                if (Socket == null)     //Socket已关闭
                {
                    return false;
                }

                State = SocketState.Connect;
                BuildConnectTime = DateTime.Now;
                try
                {
                    RemoteEndPoint = Socket.RemoteEndPoint.ToString();
                }
                catch
                {
                    // Falls back to an empty string so that ToString does not report the address
                    // of an earlier connection.
                    RemoteEndPoint = "";
                }
                LocalEndPoint = Socket.LocalEndPoint;
                return true;
            }
            catch
            {
                DiscardSocket();
                return false;
            }
        }

        /// <summary>
        /// 创建Socket连接
        /// </summary>
        /// <returns></returns>
        private bool CreateSocket()
        {
            // Refusing to replace an existing socket makes OnConnect fail instead of abandoning a
            // live one. The new socket is IPv4 only and gets the same buffer, delay and keep-alive
            // settings as a bound one.
            if (Socket != null)
                return false;
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Socket.SendBufferSize = SendBufferSize;
            Socket.ReceiveBufferSize = ReceiveBufferSize;
            Socket.NoDelay = true;
            Socket.SendTimeout = SendTimeout > 0 ? SendTimeout : 0;
            SetKeepAlive(Socket);
            return true;
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        private void OnSocketReceive()
        {
            // The thread reads only from this captured socket. Comparing it with the field later
            // tells the loop whether a close or reconnect has replaced its connection.
            Socket capturedSocket = Socket;
            if (capturedSocket == null) return;

            // 缓冲区大小无效时使用默认值
            var receiveBufferSize = ReceiveBufferSize > 0 ? ReceiveBufferSize : 8192;
            // One buffer is reused for every read, and each chunk is copied out below so handlers
            // can keep their array. With the default ReceiveBufferSize of 655350, one read returns
            // at most that many bytes, and the chunks carry no message boundaries.
            byte[] buffer = new byte[receiveBufferSize];
            // CloseSocket, Close and Dispose all set IsDispose, so any of them ends this loop once
            // the current Receive returns.
            while (!IsDispose)
            {
                // 必须先确认仍是本 Socket 且已连接, 否则旧线程会影响新连接
                if (!ReferenceEquals(capturedSocket, Socket)) return;
                if (State != SocketState.Connect) return;

                int l;
                try
                {
                    // Receive blocks until data arrives, the peer closes or the socket fails. No
                    // receive timeout is set on the socket, so silence is handled by the watcher
                    // thread instead.
                    l = capturedSocket.Receive(buffer, receiveBufferSize, SocketFlags.None);
                }
                catch
                {
                    // 旧连接的接收异常不代表新连接, 仅当本 Socket 仍是当前连接时才判定掉线
                    if (ReferenceEquals(capturedSocket, Socket))
                    {
                        AbnormalClose();
                    }
                    return;
                }
                // A zero-byte read means the peer closed the connection normally.
                if (l < 1)
                {
                    if (ReferenceEquals(capturedSocket, Socket))
                    {
                        AbnormalClose();
                    }
                    return;
                }
                byte[] data = new byte[l];
                Array.Copy(buffer, 0, data, 0, l);
                // While SendWaitReturn is waiting, the first chunk to arrive goes to it instead of
                // Receive, and later chunks go to Receive again. The result is stored before
                // WaitReturn is cleared and mre is set, so the waiter reads the new array when it
                // wakes. LastReceiveTime is updated here because OnReceive is skipped.
                if (WaitReturn)
                {
                    try
                    {
                        lock (waitResultLock)
                        {
                            SendReslut = data;
                        }
                        LastReceiveTime = DateTime.Now;
                        WaitReturn = false;
                        mre.Set();
                    }
                    catch
                    {
                        // Set throws once Dispose has closed mre, and the thread then ends without
                        // touching the connection.
                        return;
                    }
                }
                else
                {
                    OnReceive(data);
                }
            }
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        public void SocketReceive()
        {
            // The lock stops two callers from both finding no live thread and each starting one.
            lock (receiveThreadLock)
            {
                // 接收线程仍存活则不重复启动(自动重连快于旧线程退出时可防止两个线程争抢同一条连接)
                Thread old = ThreadReceive;
                if (old != null && old.IsAlive) return;
                // 使用新线程执行接收操作
                ThreadReceive = new Thread(OnSocketReceive)
                {
                    IsBackground = true
                };
                ThreadReceive.Start();
            }
        }

        /// <summary>
        /// 强制多久时间无数据则断开
        /// </summary>
        protected void ReceiveTimeoutClose()
        {
            // Runs on the watcher thread. Under timeoutLock it marks the link Abnormal and closes
            // it without raising ConnectChanged; if the link is already closed or disposed, the
            // state checks make it do nothing.
            lock (timeoutLock)
            {
                if (IsDispose) return;
                if (State != SocketState.Connect) return;
                try
                {
                    State = SocketState.Abnormal;
                    CloseSocket();
                }
                catch { }
            }
            // The five-second pause is taken outside the lock. A Close during the pause sets State
            // to Dispose and cancels the reconnect.
            Thread.Sleep(5000);
            if (State == SocketState.Dispose) return;
            ReceiveTimeoutConnect();
        }

        /// <summary>
        /// 断开后连接并监听
        /// </summary>
        public void ReceiveTimeoutConnect()
        {
            // Uses the same connect path as Connect, but on success it starts the watcher and the
            // receive thread directly and raises no ConnectChanged; only a failure is reported.
            IsDispose = false;
            if (Socket != null) return;
            Thread td = new Thread(() =>
            {
                try
                {
                    if (!OnConnect())
                    {
                        State = SocketState.Failure;
                        OnConnectChanged();
                    }
                    else
                    {
                        StertReceiveTimeout();
                        SocketReceive();
                    }
                }
                catch { }
            })
            {
                IsBackground = true
            };
            td.Start();
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        protected void AbnormalClose()
        {
            // Called from both the receive thread and SendAll. Once State has left Connect a later
            // call returns here, so normally only the first failure closes the socket and raises
            // ConnectChanged with State Abnormal.
            if (IsDispose) return;
            if (State != SocketState.Connect) return;
            try
            {
                State = SocketState.Abnormal;
                CloseSocket();
                OnConnectChanged();
            }
            catch { }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">数据</param>
        public bool Send(byte[] data)
        {
            // Empty data returns true without sending. False means the client is closed, the
            // link is down or the send failed.
            if (data == null || data.Length == 0)
                return true;
            // sendLock keeps the chunks of two concurrent sends from interleaving on the stream,
            // and SendWaitReturn holds the same lock for its whole exchange.
            if (IsDispose) return false;
            lock (sendLock)
            {
                return SendAll(data);
            }
        }

        /// <summary>
        /// 发送全部数据
        /// </summary>
        private bool SendAll(byte[] data)
        {
            // Send 可能只发送部分数据就返回, 必须循环直到发完, 否则数据会被截断、协议失步
            int sended = 0;
            // Data goes out in slices no larger than the send buffer size. For example, 1,000,000
            // bytes with the default 655350 take at least two calls, 655350 bytes and then 344650,
            // and more if the socket accepts less.
            var sendBufferSize = SendBufferSize > 0 ? SendBufferSize : 8192;
            while (sended < data.Length)
            {
                // State and Socket are read again on every pass, so a close from another thread
                // stops the loop part way through and returns false.
                if (State != SocketState.Connect)
                    return false;
                var socket = Socket;
                if (socket == null) return false;
                int n;
                try
                {
                    n = socket.Send(data, sended, Math.Min(data.Length - sended, sendBufferSize), SocketFlags.None);
                }
                catch
                {
                    // A send exception counts as a broken link and closes the client; a
                    // non-positive count only returns false, without closing.
                    AbnormalClose();
                    return false;
                }
                if (n <= 0)
                    return false;
                sended += n;
            }
            return true;
        }

        /// <summary>
        /// 发送数据并等待返回结果
        /// </summary>
        public byte[] SendWaitReturn(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new byte[0];
            if (IsDispose)
                return new byte[0];
            // The lock stays held while waiting, so any other Send or SendWaitReturn on this
            // client blocks for up to WaitReturnTimeout, 5000 ms by default.
            lock (sendLock)
            {
                if (State != SocketState.Connect || Socket == null)
                    return new byte[0];

                byte[] result = new byte[0];
                try
                {
                    lock (waitResultLock)
                    {
                        SendReslut = new byte[0];
                    }
                    mre.Reset();
                    // The old result is cleared, mre reset and WaitReturn set before anything is
                    // sent, so a reply that arrives at once is captured instead of raised through
                    // Receive.
                    WaitReturn = true;
                    if (!SendAll(data))
                    {
                        return new byte[0];
                    }
                    // On a timeout the result stays empty. An empty array also comes back when the
                    // client is not connected, when sending fails or on an exception, and
                    // WaitReturn is cleared in every case so a late reply goes to Receive.
                    if (mre.WaitOne(WaitReturnTimeout))
                    {
                        lock (waitResultLock)
                        {
                            result = SendReslut;
                        }
                    }
                    return result;
                }
                catch { return new byte[0]; }
                finally { WaitReturn = false; }
            }
        }

        #endregion 发送操作

        #region 接收操作

        /// <summary>
        /// 接收数据事件
        /// </summary>
        public event SocketEvent.SocketReceiveEventHandler Receive;

        /// <summary>
        /// 接收数据事件触发
        /// </summary>
        /// <param name="data">数据</param>
        protected void OnReceive(byte[] data)
        {
            // Updated before the handlers run, so the watcher counts this chunk even if a handler
            // throws. Handler exceptions are swallowed, and since handlers run on the receive
            // thread, a slow one delays the next read.
            LastReceiveTime = DateTime.Now;
            try
            {
                Receive?.Invoke(this, data);
            }
            catch { }
        }

        /// <summary>
        /// 强迫接收数据超时重启等操作
        /// </summary>
        private void StertReceiveTimeout()
        {
            // Resetting the timestamp makes the silence count start at the connect, not at the
            // last data of an earlier link. Nothing starts when ReceiveTimeout is 0 or less, or
            // while a watcher is still alive.
            LastReceiveTime = DateTime.Now;
            if (ReceiveTimeout > 0)
            {
                lock (timeoutLock)
                {
                    // 检查现有线程是否活跃
                    Thread currentThread = ThreadReceiveTimeout;
                    if (currentThread != null && currentThread.IsAlive) return;

                    // 使用新线程执行超时检测
                    ThreadReceiveTimeout = new Thread(OnReceiveTimeout)
                    {
                        IsBackground = true
                    };
                    ThreadReceiveTimeout.Start();
                }
            }
        }

        /// <summary>
        /// 检测接收数据是否超时
        /// </summary>
        private void OnReceiveTimeout()
        {
            while (!IsDispose)
            {
                if (ReceiveTimeout <= 0) return;
                // Checked once per second, so with ReceiveTimeout 30000 a silent link is closed
                // between 30 and about 31 s after its last chunk. Only received data resets the
                // timer. After one close the thread returns, and a successful reconnect starts a
                // new one.
                if (DateTime.Now.Subtract(LastReceiveTime).TotalMilliseconds >= ReceiveTimeout)
                {
                    ReceiveTimeoutClose();
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        #endregion

        #region 连接状态改变

        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        public event SocketEvent.SocketConnectChangedEventHandler ConnectChanged;

        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        protected void OnConnectChanged()
        {
            // A change to Connect starts the watcher before subscribers run. Handler exceptions
            // are swallowed so they cannot break the thread that changed the state.
            if (State == SocketState.Connect)
            {
                StertReceiveTimeout();
            }
            try
            {
                ConnectChanged?.Invoke(this);    //事件触发监听
            }
            catch { }
        }

        #endregion

        #region 关闭操作

        /// <summary>
        /// 关闭（正常重置）Socket
        /// </summary>
        private void CloseSocket()
        {
            // IsDispose is set even for a close that may reconnect. It stops the receive and
            // watcher loops and makes Send return false until Connect or ReceiveTimeoutConnect
            // clears it. Shutdown and Disconnect errors are ignored so Close still runs.
            IsDispose = true;
            if (Socket == null)
                return;
            try
            {
                Socket.Shutdown(SocketShutdown.Both);
                Socket.Disconnect(false);
            }
            catch { }
            try { Socket?.Close(); } catch { }
            Socket = null;
        }

        /// <summary>
        /// Socket 未建立接收线程前用于释放的简易关闭
        /// </summary>
        private void DiscardSocket()
        {
            // The field is cleared before closing, so CallBackMethod and the null check in
            // OnConnect see the socket as gone. No state change or event is raised because no
            // receive thread owns this socket yet.
            var socket = Socket;
            Socket = null;
            if (socket != null)
            {
                try { socket.Close(); } catch { }
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // A repeated Close returns here. Setting State to Dispose before closing also cancels
            // a reconnect pending in ReceiveTimeoutClose, and the event that follows lets the
            // server remove the client from its list.
            if (State == SocketState.Dispose && Socket == null)
                return;
            State = SocketState.Dispose;
            CloseSocket();
            OnConnectChanged();
        }

        /// <summary>
        /// 获取远端地址
        /// </summary>
        /// <returns>远端地址</returns>
        public override string ToString()
        {
            // Null until a socket has been bound or connected.
            return RemoteEndPoint;
        }

        /// <summary>
        /// 获取连接结果
        /// </summary>
        /// <param name="asyncresult"></param>
        private void CallBackMethod(IAsyncResult asyncresult)
        {
            // A callback for a socket that OnConnect has already discarded no longer matches the
            // field, so it leaves the flag and TimeoutObject untouched.
            if (!ReferenceEquals(asyncresult.AsyncState, Socket)) return;
            try
            {
                IsConnectionSuccessful = false;
                if (asyncresult.AsyncState is Socket socket)
                {
                    socket.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;
                }
            }
            catch
            {
                IsConnectionSuccessful = false;
            }
            finally
            {
                try
                {
                    // Set in finally so that OnConnect stops waiting whether EndConnect succeeded
                    // or threw.
                    TimeoutObject.Set();
                }
                catch { }
            }
        }

        /// <summary>
        /// 释放资源，关闭连接
        /// </summary>
        public void Dispose()
        {
            // IsDispose is set first so the running loops stop; the two wait handles are closed
            // only after the socket has been closed.
            IsDispose = true;
            Close();
            try
            {
                mre.Close();
            }
            catch { }
            try
            {
                TimeoutObject.Close();
            }
            catch { }
        }

        #endregion 关闭操作

        #region 连接保持

        /// <summary>
        /// 是否被释放
        /// </summary>
        private volatile bool IsDispose;

        /// <summary>
        /// 设置保活
        /// </summary>
        /// <param name="socket">Socket</param>
        private void SetKeepAlive(Socket socket)
        {
            if (KeepAliveTimeout == 0)
            {
                return; // 保持默认 TCP 心跳（~2小时）
            }

            uint dummy = 0;
            // The option value is three 4-byte unsigned integers, 12 bytes in all. With the
            // default KeepAliveTimeout of 60000, probes start after 60 s without traffic and then
            // repeat every 1000 ms.
            byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];
            BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);     //是否启用Keep-Alive
            BitConverter.GetBytes((uint)KeepAliveTimeout).CopyTo(inOptionValues, Marshal.SizeOf(dummy));  //多长时间没有数据开始发送心跳包
            BitConverter.GetBytes((uint)1000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);   //每次心跳间隔时间
            try
            {
                // A failing IOControl is ignored, so the socket is still used without these
                // values.
                socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
            }
            catch { }
        }

        #endregion 连接保持
    }

    /// <summary>
    /// Socket 事件类
    /// </summary>
    public class SocketEvent
    {

        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        /// <param name="client">客户端</param>
        public delegate void SocketConnectChangedEventHandler(SocketClient client);

        /// <summary>
        /// 接收数据事件
        /// </summary>
        /// <param name="client">客户端</param>
        /// <param name="data">数据</param>
        public delegate void SocketReceiveEventHandler(SocketClient client, byte[] data);
    }

}
