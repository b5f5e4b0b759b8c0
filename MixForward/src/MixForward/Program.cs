/*
 * Reads the XML configuration named on the command line, builds a server for the configured port
 * type and a translator plugin, and starts a TCP connection to the forward address. Data from any
 * client goes through onDataReceived into the plugin. The plugin's responses go back to the client
 * recorded last, and each finished document is sent on the forward socket. Main waits for Enter or
 * Ctrl+C, then Dispose stops the server and closes the forward socket.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using ForwardContracts;
using DRAREREX.Misc;
using PosNetTransport;

namespace MixForward
{
    /// <summary>
    /// Console start: receives data through the configured server, translates it through the
    /// plugin and forwards every document over TCP.
    /// </summary>
    internal class Program : IDisposable
    {
        static int Main(string[] args)
        {
            // Exit code 1 for a wrong argument count, a failed start or any exception; 0 after a
            // normal stop.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: MixForward.exe CONFIG.xml");
                return 1;
            }

            try
            {
                MixForwardConfig config;
                using (FileStream stream = File.OpenRead(args[0]))
                {
                    // XmlSerializer fills the public fields of MixForwardConfig; elements missing
                    // from the file leave them null or 0.
                    config = (MixForwardConfig)new XmlSerializer(typeof(MixForwardConfig)).Deserialize(stream);
                }

                using (Program program = new Program(config))
                {
                    if (!program.Start())
                    {
                        return 1;
                    }
                    waitForExit();
                }
                return 0;
            }
            catch (Exception ex)
            {
                log("Error: {0}", ex.Message);
                return 1;
            }
        }

        private Program(MixForwardConfig config)
        {
            // portType goes in by ref, and a value that differs afterwards is logged with the
            // file's value as unknown; a missing PortType is passed as empty, and since empty
            // differs from null it is always logged that way.
            string portType = config.PortType ?? string.Empty;
            _server = ServerFactory.CreateServer(config, ref portType);
            log(portType == config.PortType ? "Port type {0}: {1}" : "Port type {0} (unknown port type '{2}'): {1}", portType, _server, config.PortType);
            _server.OnClientConnected += (s, e) => log("Connected: {0}", e.ClientName);
            _server.OnClientDisconnected += (s, e) => log("Disconnected: {0}", e.ClientName);
            _server.OnError += (s, e) => log("Server error: {0}", e.Value.Message);

            // The plugin is made after _server because createPlugin checks the server's type.
            _plugin = createPlugin(config);
            log("Plugin: {0}", _plugin.GetFullDescription());
            _server.OnDataReceived += onDataReceived;
            // Responses go to _client, which holds the id of the client whose data the plugin
            // processed last.
            _plugin.OnResponse += (s, e) => _server.Send(_client, e.Data);
            _plugin.OnDataReady += onDataReady;
            _plugin.OnPosError += (s, e) => log("Plugin error: {0}", e.Data != null ? e.Data.Message : null);

            _forward.OnConnected += (soc, ip, port) => log("Forward connected to {0}:{1}", ip, port);
            _forward.OnConnectError += (soc, ip, port, ex) => log("Forward to {0}:{1} failed: {2}", ip, port, ex.Message);
            _forward.OnDisconnected += (soc, ip, port, ex) => log("Forward to {0}:{1} lost: {2}", ip, port, ex.Message);
            // Starts connecting without waiting; the result arrives only through the logging
            // handlers above.
            _forward.AsynConnect(config.ForwardAddress, config.ForwardPort);
        }

        private IPosPlugin2 createPlugin(MixForwardConfig config)
        {
            // ServerFactory makes a PluginServer for PortType PLUGIN only.
            PluginServer pluginServer = _server as PluginServer;
            if (pluginServer != null)
            {
                return pluginServer.CreatePlugin();
            }

            IBasePosPlugin plugin = PluginLoader.Instance.GetPosTranslator(config.ProtocolName);
            // An older IPosPlugin is wrapped; a null result from GetPosTranslator matches neither
            // test and ends in the exception.
            if (plugin is IPosPlugin)
            {
                return new PosPluginWrapper((IPosPlugin)plugin);
            }
            if (plugin is IPosPlugin2)
            {
                return (IPosPlugin2)plugin;
            }
            throw new Exception(string.Format("Unknown plugin type: {0}", config.ProtocolName));
        }

        private bool Start()
        {
            if (!_server.Start())
            {
                log("Cannot start {0}", _server);
                return false;
            }
            log("Started {0}. Press Enter or Ctrl+C to stop.", _server);
            return true;
        }

        public void Dispose()
        {
            // The server is stopped first, so no new data arrives while the forward link closes.
            _server.Stop();
            _server.Dispose();
            _forward.Close();
            log("Stopped");
        }

        private void onDataReceived(object sender, ServerDataEventArgs e)
        {
            // One plugin serves every client, so data is processed one piece at a time.
            lock (_plugin)
            {
                // _client is set inside the lock just before processing, so responses raised
                // during ProcessData go to this client.
                _client = e.ClientId;
                _plugin.ProcessData(e.Data, e.Info);
            }
        }

        private void onDataReady(object sender, DataReadyEventArgs e)
        {
            // A document given as XML is sent as its outer XML text; otherwise its Text is sent.
            string text = e.XML != null ? e.XML.OuterXml : e.Text;
            if (_forward.Send(text))
            {
                log("Forwarded document {0}", e.Key);
            }
            else
            {
                log("Document {0} not sent", e.Key);
            }
        }

        private static void waitForExit()
        {
            ManualResetEvent exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the termination keeps the process alive, so Main leaves its using
                // block and Dispose runs.
                e.Cancel = true;
                exit.Set();
            };
            // Enter stops the program; at the end of input only Ctrl+C does.
            new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    exit.Set();
                }
            }) { IsBackground = true }.Start();
            exit.WaitOne();
        }

        private static void log(string format, params object[] args)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, string.Format(format, args));
        }

        private readonly IServer _server;
        private readonly IPosPlugin2 _plugin;
        private readonly ClientSocket _forward = new ClientSocket();
        private string _client;
    }
}
