/*
 * Event arguments shared by the servers: a client id and name, plus the received bytes and
 * optional plugin info for data events.
 */
using System;
using ForwardContracts;

namespace MixForward
{
    internal class ServerEventArgs : EventArgs
    {
        public ServerEventArgs(string clientId, string clientName)
        {
            ClientId = clientId;
            ClientName = clientName;
        }

        public string ClientId { get; private set; }
        public string ClientName { get; private set; }
    }

    internal class ServerDataEventArgs : ServerEventArgs
    {
        /// <summary>
        /// Info defaults to null. The message-queue server fills it with the queue's terminal.
        /// </summary>
        public ServerDataEventArgs(string clientId, string clientName, byte[] data, PluginAdditionalInfo info = null) : base(clientId, clientName)
        {
            Data = data;
            Info = info;
        }

        public byte[] Data { get; private set; }
        public PluginAdditionalInfo Info { get; private set; }
    }
}
