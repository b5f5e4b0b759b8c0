using System;
using System.Collections.Generic;

using PosNetTransport;
using System.Net.Sockets;
using DRAREREX.Misc;
using System.Net;


namespace MixForward
{
    /// <summary>
    /// Net server for TCP/IP or UDP
    /// </summary>
    class NetServer : IServer, IErrorReporter
    {
        #region Fields

        /// <summary>
        /// Actual port, on wich server listens
        /// </summary>
        private int _port;
        /// <summary>
        /// Protocol type
        /// </summary>
        private ProtocolType _protocolType;
        /// <summary>
        /// Net transport server
        /// </summary>
        private NetTransportServer _server = new NetTransportServer();
        /// <summary>
        /// Dictionary of connected clients [ClientId => Client]
        /// </summary>
        private Dictionary<string, Socket> _sockets = new Dictionary<string, Socket>();
        #endregion

        #region Events

        /// <summary>
        /// On client connected
        /// </summary>
        public event EventHandler<ServerEventArgs> OnClientConnected;
        /// <summary>
        /// On client disconnected
        /// </summary>
        public event EventHandler<ServerEventArgs> OnClientDisconnected;
        /// <summary>
        /// On client sent data
        /// </summary>
        public event EventHandler<ServerDataEventArgs> OnDataReceived;
        /// <summary>
        /// On net server error
        /// </summary>
        public event ContainingEventHandler<Exception> OnError;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="port">Port number</param>
        /// <param name="protocolType">Protocol type</param>
        public NetServer(int port, ProtocolType protocolType)
        {
            _port = port;
            _protocolType = protocolType;
            // Subscribe before Start so that no connect, data or error raised by the transport is
            // missed. Every transport event goes through the handlers below.
            _server.OnClientConnected += onClientConnected;
            _server.OnClientDisconnected += onClientDisconnected;
            _server.OnRawDataReceived += onDataReceived;
            _server.OnTransportError += onError;
        }

        #endregion

        #region IServer members

        /// <summary>
        /// Server name
        /// </summary>
        public string Name
        {
            get
            {
                // Any protocol other than Tcp is shown as UDP. Example: "'TCP' server at port
                // 5000".
                return string.Format("'{0}' server at port {1}", _protocolType == ProtocolType.Tcp ? "TCP" : "UDP", _port);
            }
        }

        /// <summary>
        /// Start server
        /// </summary>
        /// <returns>True if successfully started</returns>
        public bool Start()
        {
            return _server.Listen(_port, _protocolType);
        }

        /// <summary>
        /// Stop server
        /// </summary>
        public void Stop()
        {
            _server.Stop();
        }

        /// <summary>
        /// Send data to a client
        /// </summary>
        /// <param name="clientId">Client Id</param>
        /// <param name="data">Data</param>
        /// <returns>True if successfully sent</returns>
        public bool Send(string clientId, byte[] data)
        {
            try
            {
                Socket s;
                bool connected;
                // The transport's pool threads write the map while Send reads it.
                lock (_sockets)
                {
                    connected = _sockets.TryGetValue(clientId, out s);
                }
                // An id that has never connected, or has already disconnected, returns false
                // without raising OnError.
                if (connected)
                {
                    SocketAsyncEventArgs args = new SocketAsyncEventArgs();
                    // A null data array throws here; the exception is reported through OnError and
                    // the method returns false.
                    args.SetBuffer(data, 0, data.Length);
                    // The args are released when the send completes, at once (false) or later.
                    args.Completed += (o, e) => e.Dispose();
                    // SendAsync returns at once. True means only that the send was handed to the
                    // socket, not that it finished.
                    if (!s.SendAsync(args))
                    {
                        args.Dispose();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }
            return false;
        }

        #endregion

        #region IDisposable members

        /// <summary>
        /// Dispose server
        /// </summary>
        public void Dispose()
        {
            // Disposing only stops the transport; the client map is not cleared.
            Stop();
        }

        #endregion

        public override string ToString()
        {
            return Name;
        }

        #region Event handlers

        /// <summary>
        /// Raise OnClientConnected event
        /// </summary>
        private void onClientConnected(Socket socket, IPEndPoint pt)
        {
            string id = getClientId(pt);
            // The indexer replaces any socket already stored for the same endpoint id. The transport
            // raises connects and disconnects on pool threads, so every use of the map takes its lock.
            lock (_sockets)
            {
                _sockets[id] = socket;
            }
            CSU.Call(this, OnClientConnected, new ServerEventArgs(id, id));
        }

        /// <summary>
        /// Raise OnClientDisconnected event
        /// </summary>
        private void onClientDisconnected(Socket socket, IPEndPoint pt)
        {
            string id = getClientId(pt);
            // Removing an id that is not in the map does nothing.
            lock (_sockets)
            {
                _sockets.Remove(id);
            }
            CSU.Call(this, OnClientDisconnected, new ServerEventArgs(id, id));
        }

        /// <summary>
        /// Raise OnDataReceived event
        /// </summary>
        private void onDataReceived(Socket socket, byte[] buffer, int length, IPEndPoint pt)
        {
            try
            {
                string id = getClientId(pt);
                // Copy exactly length bytes, so subscribers get an array of the received size that
                // does not depend on the transport buffer.
                byte[] data = new byte[length];
                Array.Copy(buffer, data, length);
                CSU.Call(this, OnDataReceived, new ServerDataEventArgs(id, id, data, null));
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }

        /// <summary>
        /// Adapts the transport's SocketException handler. The cast selects the Exception overload,
        /// so this does not call itself.
        /// </summary>
        private void onError(SocketException ex)
        {
            onError((Exception)ex);
        }

        private void onError(Exception ex)
        {
            CSU.Call(this, OnError, ex);
        }

        private string getClientId(IPEndPoint pt)
        {
            if (pt == null)
            {
                // Every client with a null endpoint gets the same empty id and shares one map
                // entry.
                return string.Empty;
            }
            return string.Format("{0}:{1}", pt.Address, pt.Port);
        }

        #endregion
    }
}
