/*
 * Exposes an autonomous plugin, chosen by protocol name from the plugin loader, as a server. Its
 * connect, disconnect and error events are passed on as the server's own. The plugin does its own
 * data handling: this server never raises data events, and CreatePlugin hands the same plugin out
 * wrapped as an IPosPlugin2.
 */
using ForwardContracts;
using System;
using DRAREREX.Misc;

namespace MixForward
{
    internal class PluginServer : IServer
    {
        public PluginServer(MixForwardConfig config)
        {
            // The as-cast gives null when the translator for this protocol is not autonomous, and
            // the constructor then throws.
            _plugin = PluginLoader.Instance.GetPosTranslator(config.ProtocolName) as IAutonomousPosPlugin;
            if (_plugin == null)
            {
                throw new Exception(string.Format("Cannot create server. Autonomous plugin type: {0}", config.ProtocolName));
            }

            _plugin.OnConnected += onConnected;
            _plugin.OnDisconnected += onDisconnected;
            _plugin.OnPosError += onError;

            if (config.PluginSettings != null)
            {
                // Setup is skipped when there are no plugin settings, and the plugin gets the
                // settings node as its outer XML text.
                _plugin.Setup(config.PluginSettings.OuterXml);
            }
        }

        public string Name { get { return string.Format("{0} server", _plugin.GetPluginType()); } }

        public override string ToString()
        {
            return Name;
        }

        public bool Start()
        {
            return _plugin.Start();
        }

        public void Stop()
        {
            _plugin.Stop();
        }

        public bool Send(string clientId, byte[] data)
        {
            onError(new NotImplementedException("Send operation is not implemented"));
            return false;
        }

        public event EventHandler<ServerEventArgs> OnClientConnected;

        public event EventHandler<ServerEventArgs> OnClientDisconnected;

        /// <summary>
        /// The accessors throw subscribers away, so no handler is ever called from here.
        /// </summary>
        public event EventHandler<ServerDataEventArgs> OnDataReceived
        {
            add { }
            remove { }
        }

        public void Dispose()
        {
            _plugin.Dispose();
        }

        public event ContainingEventHandler<Exception> OnError;

        public IPosPlugin2 CreatePlugin()
        {
            return new AutonomousPluginWrapper(_plugin);
        }

        private void onConnected(object sender, EventArgs e)
        {
            // The plugin type serves as both client id and client name.
            CSU.Call(this, OnClientConnected, new ServerEventArgs(_plugin.GetPluginType(), _plugin.GetPluginType()));
        }

        private void onDisconnected(object sender, EventArgs e)
        {
            CSU.Call(this, OnClientDisconnected, new ServerEventArgs(_plugin.GetPluginType(), _plugin.GetPluginType()));
        }

        private void onError(object sender, PosErrorEventArgs e)
        {
            onError(e.Data);
        }

        private void onError(Exception ex)
        {
            CSU.Call(this, OnError, ex);
        }


        private IAutonomousPosPlugin _plugin;
    }
}
