using System.Collections.Generic;
using System.Xml;

namespace MixForward
{
    /// <summary>
    /// MixForward settings, read from the configuration file by XmlSerializer.
    /// </summary>
    public class MixForwardConfig
    {
        /// <summary>TCP, UDP, RS232, MSMQ or PLUGIN (see PortType)</summary>
        public string PortType;
        public int ServerPort;
        /// <summary>Plugin type of the translator, or of the autonomous plugin for PLUGIN</summary>
        public string ProtocolName;
        public XmlElement PluginSettings;
        public RS232Settings RS232Settings;
        public MSMQSettings MSMQSettings;
        /// <summary>Address and port that translated documents are forwarded to</summary>
        public string ForwardAddress;
        public int ForwardPort;
    }

    public class RS232Settings
    {
        public string PortName;
        public int BaudRate;
        public int DtrEnable;
        public int RtsEnable;
    }

    public class MSMQSettings
    {
        public List<MSMQQueue> Queues = new List<MSMQQueue>();
        public bool NoTimeFilter;
        /// <summary>Seconds</summary>
        public int ReconnectTimeout;
        public bool DeleteMessages;
    }

    public class MSMQQueue
    {
        public string Path;
        public string Terminal;
    }
}
