/*
 * Builds a PluginServer for the PLUGIN port type with an autonomous FolderPlugin whose folder
 * comes from PluginSettings XML. Start must raise OnClientConnected with the plugin's name. A file
 * written into the folder must come out of the plugin's OnDataReady as "key=text" and then be
 * removed. Stop must raise OnClientDisconnected.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using ForwardContracts;
using MixForward;
using Xunit;

namespace Tests
{
    public class PluginServerTests
    {
        [Fact]
        public void AutonomousPlugin_ConnectsForwardsDroppedFilesAndDisconnects()
        {
            string folder = Path.Combine(Path.GetTempPath(), "plugin" + Guid.NewGuid().ToString("N"));
            var settings = new XmlDocument();
            // The test never creates this folder itself. The file write after Start succeeds only
            // because the folder exists by then.
            settings.LoadXml(string.Format("<PluginSettings><Folder>{0}</Folder></PluginSettings>", folder));
            var config = new MixForwardConfig { ProtocolName = "FolderPlugin", PluginSettings = settings.DocumentElement };
            string portType = PortType.PLUGIN;
            var events = new BlockingCollection<string>();

            using (IServer server = ServerFactory.CreateServer(config, ref portType))
            {
                // CreatePlugin returns the plugin instance so OnDataReady can be subscribed before
                // Start, and the assertions below depend on that instance being the one that runs.
                IPosPlugin2 plugin = ((PluginServer)server).CreatePlugin();
                server.OnClientConnected += (s, e) => events.Add("connected " + e.ClientName);
                server.OnClientDisconnected += (s, e) => events.Add("disconnected " + e.ClientName);
                plugin.OnDataReady += (s, e) => events.Add(e.Key + "=" + e.Text);
                string got;

                Assert.True(server.Start());
                Assert.True(events.TryTake(out got, 5000));
                Assert.Equal("connected FolderPlugin", got);

                File.WriteAllText(Path.Combine(folder, "doc1"), "<TransactionBlock/>");
                Assert.True(events.TryTake(out got, 5000));
                // The event key is the file name and the text is its content.
                Assert.Equal("doc1=<TransactionBlock/>", got);
                Assert.False(File.Exists(Path.Combine(folder, "doc1")));

                server.Stop();
                Assert.True(events.TryTake(out got, 5000));
                Assert.Equal("disconnected FolderPlugin", got);
            }
        }
    }
}
