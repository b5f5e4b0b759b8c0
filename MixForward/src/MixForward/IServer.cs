using System;

using DRAREREX.Misc;

namespace MixForward
{
    /// <summary>
    /// Server interface
    /// </summary>
    internal interface IServer : IDisposable, IErrorReporter
    {
        /// <summary>
        /// Server name
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Start server
        /// </summary>
        /// <returns>True if successfully started</returns>
        bool Start();
        /// <summary>
        /// Stop server
        /// </summary>
        void Stop();
        /// <summary>
        /// Send data to a client
        /// </summary>
        /// <param name="clientId">Client Id</param>
        /// <param name="data">Data</param>
        /// <returns>True if successfully sent</returns>
        bool Send(string clientId, byte[] data);
        /// <summary>
        /// On client connected
        /// </summary>
        event EventHandler<ServerEventArgs> OnClientConnected;
        /// <summary>
        /// On client disconnected
        /// </summary>
        event EventHandler<ServerEventArgs> OnClientDisconnected;
        /// <summary>
        /// On client sent data
        /// </summary>
        event EventHandler<ServerDataEventArgs> OnDataReceived;
    }
}
