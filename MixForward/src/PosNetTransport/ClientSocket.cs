/*
 * Keeps a TCP client connection to one IPv4 endpoint alive on a background thread. AsynConnect
 * creates the socket and starts ThreadMethod, which loops until Close sets the exit flag. While
 * disconnected, the loop replaces the socket and connects, waiting m_nSleep ms after a failure;
 * while connected, it sends a heartbeat whenever no Send has signalled m_hSendEvent within the
 * ping interval. Send and the socket swap both lock this, so a write never meets a half-replaced
 * socket. Close sets the flag, shuts the socket under that lock, wakes both waits and joins the
 * thread.
 */
namespace PosNetTransport
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// 作为异步的TCP客户端，用于连接异步TCP服务端
	/// 通过事件通知连接状态，接收数据
	/// </summary>
	/// <remarks>
	/// <para>
	/// 此类中使用到的回调函数，都是无线程、无锁回调函数，需注意回调函数的阻塞
	/// </para>
	/// </remarks>
	internal class ClientSocket
	{
		/// <summary>
		/// Milliseconds between failed connect attempts; Close cuts the wait short through
		/// m_hExitEvent.
		/// </summary>
		private int m_nSleep = 5000;				// 重连间隔

		private int m_nPingTime = 10000;			// 心跳时间
		private System.Net.Sockets.Socket m_sock;	// TCP客户端
		private Thread m_ConnectThread;				// 监控线程
		/// <summary>
		/// Written with Interlocked and read by the loop; any nonzero value stops it.
		/// </summary>
		private long m_ExitThread = 0;				// 线程退出标志
		private IPAddress m_ipAddress;				// IP地址
		private int m_nport;						// Port
		private AutoResetEvent m_hExitEvent =		// 退出事件
			new AutoResetEvent(false);
		/// <summary>
		/// Set after each complete Send, so any outgoing data restarts the heartbeat timer.
		/// </summary>
		private AutoResetEvent m_hSendEvent =		// 有数据在发送
			new AutoResetEvent(false);

		public int PingTime
		{
			// Takes seconds and stores milliseconds, e.g. 30 becomes 30000; used from the next
			// heartbeat wait on.
			set { m_nPingTime = value * 1000; }
		}

		public string IpAddress
		{
			// Valid only after AsynConnect has parsed the address.
			get { return m_ipAddress.ToString(); }
		}

		public int Port
		{
			get {return m_nport; }
		}

		/// <summary>
		/// 检查是否已和服务端连接
		/// </summary>
		public bool IsConnected
		{
			get
			{
				bool bRet = false;
				lock(this)
				{
				   // The lock keeps this read consistent with the loop's socket replacement.
				   bRet = m_sock != null && m_sock.Connected;
				}
				return bRet;
			}
		}

		/// <summary>
		/// 发送数据到服务器端（同步）
		/// </summary>
		/// <param name="buffer">数据</param>
		/// <returns>
		/// true: 发送成功
		/// false: 发送失败
		/// </returns>
		public bool Send(byte[] buffer)
		{
			lock(this)
			{
				if( m_sock == null )
				{
					return false;
				}

				// A socket Send may write fewer bytes than asked, so the offset advances; e.g.
				// 1000 bytes with 600 written first sends the remaining 400 from offset 600.
				int nTotal = buffer.Length;	// 要发送数据的总长度
				int nDone = 0;				// 已发送数据长度

				// 确保数据能被全部发送
				do
				{
					try 
					{
						// 同步发送数据
						nDone += m_sock.Send(buffer, nDone, nTotal - nDone, SocketFlags.None);
					}
					catch (ObjectDisposedException) 
					{
						System.Diagnostics.Debugger.Log(0, "1", "\n Send: Socket has been closed\n");
						return false;
					}
					catch(SocketException ex)
					{
						// WSAEWOULDBLOCK 数据没有全部发送出去
						if (ex.SocketErrorCode == SocketError.WouldBlock ||
							ex.SocketErrorCode == SocketError.IOPending 
							||
							ex.SocketErrorCode == SocketError.NoBufferSpaceAvailable ) 
						{
							// Transient errors are retried after 30 ms while still holding the
							// lock, so other senders and the reconnect step wait.
							Thread.Sleep(30);
						}
						else 
						{
							// socket error, probably remote host has closed the socket
							if( OnDisconnected != null)
							{
								// Raised on the sending thread with the lock held; this is the
								// only place OnDisconnected fires.
								OnDisconnected(m_sock, m_ipAddress.ToString(), m_nport, ex);
							}
							return false;
						}
					}
				}while (nDone < nTotal);				

				m_hSendEvent.Set();

				// 所有数据都已发送完毕
				return true;
			}
		}

		/// <summary>
		/// 发送数据到服务器端
		/// </summary>
		/// <param name="value">要发送的字符串</param>
		/// <returns>
		/// true: 发送成功
		/// false: 发送失败
		/// </returns>
		public bool Send(string value)
		{
			// Uses the system's default encoding, so the server must decode with the same one.
			byte[] buffer = System.Text.Encoding.Default.GetBytes(value);
			return Send(buffer);
		}
		
		/// <summary>
		/// 关闭和服务器端的连接及监控线程
		/// </summary>
		public void Close()
		{
			if( m_ConnectThread != null )
			{
				// Set before taking the lock so the loop's reconnect step, which checks it under
				// the same lock, creates no new socket.
				System.Threading.Interlocked.Exchange(ref m_ExitThread, 1);

				lock(this)
				{
					if( m_sock != null)
					{
						if( m_sock.Connected)
						{
							// 关闭接收和发送数据
							m_sock.Shutdown(SocketShutdown.Both);
						}
						
						// 关闭Socket，并释放Socket占用的资源
						m_sock.Close();
					}
				}

				// 退出所有线程并等线程结束
				m_hSendEvent.Set();
				// Both waits are woken so the loop returns at once from whichever one it is in.
				m_hExitEvent.Set();
				
				m_ConnectThread.Join();
				m_ConnectThread = null;
			}
		}
		
		/// <summary>
		/// 连接到服务端
		/// </summary>
		/// <param name="ip">服务端IP地址</param>
		/// <param name="port">服务端Port</param>
		public void AsynConnect(string ip, int port)
		{
			// A call while the thread runs is ignored, even with a different address.
			if(m_ConnectThread == null)
			{
				System.Threading.Interlocked.Exchange(ref m_ExitThread, 0);
				
				// 创建socket对象
				m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// A malformed address throws here, before the thread starts.
				m_ipAddress = IPAddress.Parse(ip);
				m_nport = port;

				m_ConnectThread = new Thread(new ThreadStart(this.ThreadMethod));
				m_ConnectThread.Name = string.Format("Thread #{0}:{1}", ip, port);
				m_ConnectThread.Start();
			}
		}

		#region 轮循线程（调度ClientSocket各部分工作的线程）

		/// <summary>
		/// 轮循线程
		/// </summary>
		private void ThreadMethod()
		{
			IPEndPoint ep = new IPEndPoint(m_ipAddress, m_nport);
			// {0:s} gives a sortable date-time and {1:D3} pads milliseconds to three digits, e.g.
			// 7 ms gives ".007".
			string strPing = "<TransactionBlock>\n<FunctionNumber>77777</FunctionNumber>\n<DateTime>{0:s}.{1:D3}</DateTime>\n</TransactionBlock>\n";

			while( m_ExitThread == 0 )
			{
				// The socket from AsynConnect starts unconnected, so the first pass connects.
				if (!m_sock.Connected)
				{	// 如果没有Tcp可用连接，则重连
					try
					{
						if( OnBeginConnect != null )
						{
							OnBeginConnect(m_sock, m_ipAddress.ToString(), m_nport);
						}

						lock(this)
						{
							// Close may have run since the loop's check; after it no new socket is made.
							if( m_ExitThread != 0 )
							{
								break;
							}
						    try 
						    {
								// Close errors are only logged, so a fresh socket is still created
								// for each attempt.
								m_sock.Close();
								m_sock = null;
						    }
						    catch(Exception ex) 
						    {
						      System.Diagnostics.Debugger.Log(0, "1", ex.Message);
						    }
						    
						    m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); // 创建套接口
						}

						// 连接服务器端
						m_sock.Connect(ep);
				
						if( OnConnected != null )
						{
							// Raised on the loop thread; a blocking handler delays the heartbeat.
							OnConnected(m_sock, m_ipAddress.ToString(), m_nport);
						}
					}
					catch(Exception ex)
					{
						if( OnConnectError != null )
						{
							// m_sock here may be the new socket whose Connect failed.
							OnConnectError(m_sock, m_ipAddress.ToString(), m_nport, ex);
						}
						
						// 等待指定的毫秒数，期间如果退出事件被触发，则退出线程
						m_hExitEvent.WaitOne(m_nSleep, false);
					}
				}
				else
				{	// 发送心跳数据
					// A timeout means nothing was sent within m_nPingTime; the heartbeat goes
					// through Send, which sets the event itself, so Reset clears that self-signal
					// before continue re-checks the connection.
					if (!m_hSendEvent.WaitOne(m_nPingTime, false))
					{
						DateTime now = System.DateTime.Now;
						Send( string.Format(strPing, now, now.Millisecond) );
						m_hSendEvent.Reset();
						continue;
					}

					// 连接上时，间隔100毫秒去检查一次退出事件
					m_hExitEvent.WaitOne(100, false);
				}
			}
		}
		#endregion

		#region 客户端Socket事件部分
		/// <summary>
		/// 开始连接事件
		/// </summary>
		public delegate void OnBeginConnectHandler(Socket soc, string ip, int port);
		public event  OnBeginConnectHandler OnBeginConnect;

		/// <summary>
		/// 连接错误事件
		/// </summary>
		public delegate void OnConnectErrorHandler(Socket soc, string ip, int port, Exception e);
		public event  OnConnectErrorHandler OnConnectError;
		
		/// <summary>
		/// 已连接事件
		/// </summary>
		public delegate void OnConnectedHandler(Socket soc, string ip, int port);
		public event  OnConnectedHandler OnConnected;

		/// <summary>
		/// 连接断开事件
		/// </summary>
		public delegate void OnDisconnectedHandler(Socket soc, string ip, int port, Exception e);
		public event  OnDisconnectedHandler OnDisconnected;
		#endregion
	}
}
