// Stand-in autonomous plugin (IAutonomousPosPlugin) for MixForward's PortType PLUGIN; real ones come from
// their makers. It gathers its data by itself from a folder: each file that appears there is raised once
// through OnDataReady (key = the file's name, text = its content) and deleted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using ForwardContracts;

namespace FolderPlugin
{
    public class FolderPlugin : IAutonomousPosPlugin
    {
        private const string PLUGIN_TYPE = "FolderPlugin";
        private const int POLL_INTERVAL = 200;

        private string _folder;
        private Timer _timer;
        private readonly HashSet<string> _failed = new HashSet<string>();

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<PosErrorEventArgs> OnPosError;

        public string GetPluginType()
        {
            return PLUGIN_TYPE;
        }

        public string GetFullDescription()
        {
            return string.Format("Stand-in autonomous plugin reading the files dropped into {0}", _folder);
        }

        /// <summary>settings: the config's PluginSettings, e.g. &lt;PluginSettings&gt;&lt;Folder&gt;/tmp/in&lt;/Folder&gt;&lt;/PluginSettings&gt;</summary>
        public void Setup(string settings)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(settings);
            XmlNode folder = doc.SelectSingleNode("//Folder");
            if (folder == null)
            {
                throw new ArgumentException("PluginSettings hold no Folder");
            }
            _folder = folder.InnerText;
        }

        public bool Start()
        {
            Directory.CreateDirectory(_folder);
            raise(OnConnected);
            lock (_failed)
            {
                _timer = new Timer(poll, null, 0, POLL_INTERVAL);
            }
            return true;
        }

        public void Stop()
        {
            lock (_failed)
            {
                if (_timer == null)
                {
                    return;
                }
                _timer.Dispose();
                _timer = null;
            }
            raise(OnDisconnected);
        }

        public void Dispose()
        {
            Stop();
        }

        private void poll(object state)
        {
            lock (_failed)
            {
                if (_timer == null)
                {
                    return;
                }
                foreach (FileInfo file in new DirectoryInfo(_folder).GetFiles().OrderBy(f => f.LastWriteTime))
                {
                    DataReadyEventArgs data;
                    try
                    {
                        data = new DataReadyEventArgs(file.Name, File.ReadAllText(file.FullName));
                        File.Delete(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        // Reported once for each file.
                        if (_failed.Add(file.Name) && OnPosError != null)
                        {
                            OnPosError(this, new PosErrorEventArgs(ex));
                        }
                        continue;
                    }
                    _failed.Remove(file.Name);
                    if (OnDataReady != null)
                    {
                        OnDataReady(this, data);
                    }
                }
            }
        }

        private void raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
