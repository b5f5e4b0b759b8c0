/*
 * Builds the server for a configured port type by looking the type up in a table of creator
 * functions keyed by PortType strings. RS232, UDP, MSMQ and PLUGIN each map to their own server.
 * TCP and every other unmatched type fall back to the TCP net server, and the ref argument is
 * rewritten to TCP so the caller learns which type was used.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MixForward
{
    internal class ServerFactory
    {
        public static IServer CreateServer(MixForwardConfig config, ref string portType)
        {
            Dictionary<string, Func<MixForwardConfig, IServer>> creators = new Dictionary<string, Func<MixForwardConfig, IServer>>();
            creators[PortType.RS232] = createComServer;
            creators[PortType.UDP] = createNetServerUdp;
            creators[PortType.MSMQ] = createMSMQServer;
            creators[PortType.PLUGIN] = createPluginServer;

            Func<MixForwardConfig, IServer> creator;
            // The lookup is case-sensitive, so "udp" matches no key and selects TCP.
            if (!creators.TryGetValue(portType, out creator))
            {
                portType = PortType.TCPIP;
                creator = createNetServerTCP;
            }
            return creator(config);
        }

        static IServer createNetServerTCP(MixForwardConfig config)
        {
            return new NetServer(config.ServerPort, ProtocolType.Tcp);
        }
        static IServer createNetServerUdp(MixForwardConfig config)
        {
            return new NetServer(config.ServerPort, ProtocolType.Udp);
        }
        static IServer createComServer(MixForwardConfig config)
        {
            RS232Settings settings = config.RS232Settings;
            // Only positive values enable a line: DtrEnable 1 gives true, while 0 or -1 gives
            // false.
            return new SerialPortServer(settings.PortName, settings.BaudRate, settings.DtrEnable > 0, settings.RtsEnable > 0);
        }
        static IServer createMSMQServer(MixForwardConfig config)
        {
            return new MSMQServer(config.MSMQSettings);
        }
        static IServer createPluginServer(MixForwardConfig config)
        {
            return new PluginServer(config);
        }
    }
}
