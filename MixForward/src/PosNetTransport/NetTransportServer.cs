/*
 * Wraps one socket bound to every local IPv4 address. For TCP, each accepted client gets a
 * Connection with its own buffer and a chain of BeginReceive calls, each completion starting the
 * next, and it stays in m_clients until it disconnects. For UDP the listener itself gets one
 * Connection and a chain of BeginReceiveFrom calls. Events are raised on the threads that complete
 * the asynchronous calls, and m_clients also serves as the lock for m_listener. Stop closes the
 * sockets, and the pending callbacks end through the ObjectDisposedException they then meet.
 */
namespace PosNetTransport
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// Asynchronous server: over TCP it accepts clients and reports their connects, every chunk
	/// received and their disconnects; over UDP it reports every datagram with its sender.
	/// </summary>
	internal class NetTransportServer
	{
		/// <summary>
		/// Size of each connection's receive buffer and so the most bytes one receive delivers.
		/// </summary>
		private const int BUFFER_SIZE = 8192;

		private Socket m_listener;
		private readonly List<Socket> m_clients = new List<Socket>();

		/// <summary>
		/// Starts listening on every local address at the given port.
		/// </summary>
		/// <returns>true if it listens</returns>
		public bool Listen(int port, ProtocolType protocolType)
		{
			// Stopping first lets a second Listen replace the previous listener and drop its
			// clients.
			Stop();
			try
			{
				lock (m_clients)
				{
					if (protocolType == ProtocolType.Tcp)
					{
						m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						m_listener.Bind(new IPEndPoint(IPAddress.Any, port));
						m_listener.Listen(100);
						// The listener is passed as state, so onAccept keeps using this socket
						// even if m_listener is replaced.
						m_listener.BeginAccept(onAccept, m_listener);
					}
					else
					{
						m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
						m_listener.Bind(new IPEndPoint(IPAddress.Any, port));
						beginReceiveFrom(new Connection(m_listener));
					}
				}
				return true;
			}
			catch (SocketException ex)
			{
				// A failed bind or listen closes the half-made socket and raises the error; the
				// caller gets false.
				Stop();
				raiseError(ex);
			}
			return false;
		}

		/// <summary>
		/// Closes the listener and every client.
		/// </summary>
		public void Stop()
		{
			List<Socket> clients;
			lock (m_clients)
			{
				if (m_listener != null)
				{
					m_listener.Close();
					m_listener = null;
				}
				// Clients are copied under the lock and closed outside it, since closing makes
				// pending receives complete and call disconnect, which takes the same lock and
				// removes the socket from m_clients.
				clients = new List<Socket>(m_clients);
			}
			foreach (Socket client in clients)
			{
				client.Close();
			}
		}

		private class Connection
		{
			public Connection(Socket socket)
			{
				Socket = socket;
				// Only a connected TCP socket has a remote end point; for UDP the sender of each
				// datagram is kept in From instead.
				EndPoint = socket.SocketType == SocketType.Stream ? (IPEndPoint)socket.RemoteEndPoint : null;
			}

			public readonly Socket Socket;
			public IPEndPoint EndPoint;
			/// <summary>
			/// Starts as any address, port 0, and each ReceiveFrom overwrites it with the
			/// datagram's sender.
			/// </summary>
			public EndPoint From = new IPEndPoint(IPAddress.Any, 0);
			public readonly byte[] Buffer = new byte[BUFFER_SIZE];
		}

		private void onAccept(IAsyncResult result)
		{
			Socket listener = (Socket)result.AsyncState;
			Connection connection;
			try
			{
				connection = new Connection(listener.EndAccept(result));
				// The next accept starts before this client is handled, so slow subscribers do not
				// hold up new connections.
				listener.BeginAccept(onAccept, listener);
			}
			catch (ObjectDisposedException)
			{
				// The listener was closed by Stop, so the accept chain ends quietly.
				return;
			}
			catch (SocketException ex)
			{
				// Other accept errors also end the chain: no more clients are accepted until
				// Listen runs again.
				raiseError(ex);
				return;
			}

			lock (m_clients)
			{
				m_clients.Add(connection.Socket);
			}
			if (OnClientConnected != null)
			{
				OnClientConnected(connection.Socket, connection.EndPoint);
			}
			beginReceive(connection);
		}

		private void beginReceive(Connection connection)
		{
			try
			{
				connection.Socket.BeginReceive(connection.Buffer, 0, BUFFER_SIZE, SocketFlags.None, onReceive, connection);
			}
			catch (ObjectDisposedException)
			{
				disconnect(connection);
			}
			catch (SocketException ex)
			{
				raiseError(ex);
				disconnect(connection);
			}
		}

		private void onReceive(IAsyncResult result)
		{
			Connection connection = (Connection)result.AsyncState;
			int length;
			try
			{
				// EndReceive returns 0 when the peer shut the connection down in order.
				length = connection.Socket.EndReceive(result);
			}
			catch (ObjectDisposedException)
			{
				length = 0;
			}
			catch (SocketException ex)
			{
				// A reset by the peer counts as a normal disconnect and is not reported as an
				// error.
				if (ex.SocketErrorCode != SocketError.ConnectionReset)
				{
					raiseError(ex);
				}
				length = 0;
			}

			if (length == 0)
			{
				disconnect(connection);
				return;
			}
			if (OnRawDataReceived != null)
			{
				// Handlers get the connection's own buffer and a length; the receive started below
				// overwrites it, so the bytes must be used or copied before the handler returns.
				OnRawDataReceived(connection.Socket, connection.Buffer, length, connection.EndPoint);
			}
			beginReceive(connection);
		}

		private void disconnect(Connection connection)
		{
			lock (m_clients)
			{
				// Remove succeeds once per socket, so a connection that reaches disconnect twice
				// is closed and reported once.
				if (!m_clients.Remove(connection.Socket))
				{
					return;
				}
			}
			connection.Socket.Close();
			if (OnClientDisconnected != null)
			{
				// Handlers get the socket already closed; EndPoint was captured at connect time
				// and is still available.
				OnClientDisconnected(connection.Socket, connection.EndPoint);
			}
		}

		private void beginReceiveFrom(Connection connection)
		{
			connection.Socket.BeginReceiveFrom(connection.Buffer, 0, BUFFER_SIZE, SocketFlags.None, ref connection.From, onReceiveFrom, connection);
		}

		private void onReceiveFrom(IAsyncResult result)
		{
			Connection connection = (Connection)result.AsyncState;
			try
			{
				int length = connection.Socket.EndReceiveFrom(result, ref connection.From);
				if (OnRawDataReceived != null)
				{
					OnRawDataReceived(connection.Socket, connection.Buffer, length, (IPEndPoint)connection.From);
				}
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (SocketException ex)
			{
				// A failed datagram receive is reported, and the loop still goes on to the next
				// datagram.
				raiseError(ex);
			}

			try
			{
				// After Stop the restart meets a closed socket and the chain ends.
				beginReceiveFrom(connection);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		private void raiseError(SocketException ex)
		{
			if (OnTransportError != null)
			{
				OnTransportError(ex);
			}
		}

		#region Server events
		public delegate void OnClientHandler(Socket socket, IPEndPoint endPoint);
		public event OnClientHandler OnClientConnected;
		public event OnClientHandler OnClientDisconnected;

		public delegate void OnRawDataReceivedHandler(Socket socket, byte[] buffer, int length, IPEndPoint endPoint);
		public event OnRawDataReceivedHandler OnRawDataReceived;

		public delegate void OnTransportErrorHandler(SocketException e);
		public event OnTransportErrorHandler OnTransportError;
		#endregion
	}
}
