/*
 * Builds a window with a read-only log box and an About button, and on load listens at
 * CoreObjectPort on the loopback address. A background thread accepts each core connection and
 * starts a reader thread for it. Each non-blank line is parsed as a Msg and queued to the window
 * thread, where dispatch finds or creates the client for the message's source type and id and
 * calls the subclass's abstract hooks. Messages back to the core go through one shared writer
 * under _coreLock, replaced by each new connection. Closing the window stops the listener and the
 * current writer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DRAREREX.Clients.Interface;
using DRAREREX.Logger;
using DRAREREX.Misc;

namespace DRAREREX.GUI
{
    /// <summary>
    /// Main window of a module: its log, and its link to the core. The core connects to
    /// 127.0.0.1:CoreObjectPort and sends one message per line (see Msg); messages are dispatched on the
    /// window's thread to the module's clients, one per (type, id).
    /// </summary>
    public abstract class BaseMainForm : Form, ILoggerEvents
    {
        /// <summary>
        /// Actions that dispatch handles itself; any other action for a known client reaches
        /// OnProcessMessage.
        /// </summary>
        private const string SETUP = "SETUP";
        private const string DELETE = "DELETE";

        protected NotifyIcon notifyIcon;
        private readonly TextBox _log;
        private readonly Button _aboutButton;
        /// <summary>
        /// Keyed by source type and id joined with a newline; dispatch uses it only on the window
        /// thread, so it needs no lock.
        /// </summary>
        private readonly Dictionary<string, IITVClient> _clients = new Dictionary<string, IITVClient>();
        /// <summary>
        /// Guards _core, which reader threads set and clear while any thread may be sending.
        /// </summary>
        private readonly object _coreLock = new object();
        private TcpListener _listener;
        private StreamWriter _core;

        protected BaseMainForm()
        {
            _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            _aboutButton = new Button { Text = "About", Dock = DockStyle.Bottom };
            // About shows the window title in a message box.
            _aboutButton.Click += (s, e) => MessageBox.Show(this, Text, _aboutButton.Text);
            Controls.Add(_log);
            Controls.Add(_aboutButton);
            ClientSize = new Size(640, 400);
            notifyIcon = new NotifyIcon { Icon = SystemIcons.Application };
        }

        /// <summary>Port on 127.0.0.1 that the core connects to.</summary>
        protected virtual int CoreObjectPort
        {
            // Subclasses override this to listen on a different port.
            get { return 2245; }
        }

        public bool HasAboutButton
        {
            get { return _aboutButton.Visible; }
            set { _aboutButton.Visible = value; }
        }

        protected abstract IITVClient CreateClient(Msg msg);
        protected abstract void SetupClient(IITVClient client, Msg msg);
        protected abstract void OnDeleteClient(IITVClient client);
        protected abstract void OnProcessMessage(IITVClient client, Msg msg);

        /// <summary>Adds a line to the window's log; callable from any thread.</summary>
        public void WriteLine(string message)
        {
            string line = string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message);
            Console.WriteLine(line);
            // Controls may only be touched on the thread that made them, so other threads queue
            // the append with BeginInvoke and do not wait for it.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => appendLine(line)));
            }
            else
            {
                appendLine(line);
            }
        }

        /// <summary>Sends a message to the core; callable from any thread.</summary>
        protected void SendMsgToCore(Msg msg)
        {
            // The message is formatted outside the lock, so only the write itself is serialised.
            string line = msg.ToString();
            lock (_coreLock)
            {
                try
                {
                    // A write that throws IOException falls through to the dropped-message line
                    // like a missing core; the writer stays set until its reader sees the
                    // connection end.
                    if (_core != null)
                    {
                        _core.WriteLine(line);
                        return;
                    }
                }
                catch (IOException)
                {
                }
            }
            WriteLine(string.Format("No core connected, message dropped: {0}", line));
        }

        protected void UnknownEvent(Msg msg)
        {
            WriteLine(string.Format("{0} {1}", GuiRes.UnknownEventString, msg));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Start throws if the port is already taken, which fails the load.
            _listener = new TcpListener(IPAddress.Loopback, CoreObjectPort);
            _listener.Start();
            WriteLine(string.Format("Waiting for the core on {0}", _listener.LocalEndpoint));
            // Accepting runs on its own background thread so the window thread never blocks on it.
            new Thread(acceptCore) { IsBackground = true, Name = "Core link" }.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
            // acceptCore.
            _listener.Stop();
            lock (_coreLock)
            {
                if (_core != null)
                {
                    // Disposing the writer also closes the network stream under it.
                    _core.Dispose();
                }
            }
            notifyIcon.Dispose();
            base.OnFormClosed(e);
        }

        private void appendLine(string line)
        {
            _log.AppendText(line + Environment.NewLine);
        }

        private void acceptCore()
        {
            try
            {
                while (true)
                {
                    TcpClient core = _listener.AcceptTcpClient();
                    // One reader thread per connection, so several cores may be connected at once,
                    // all feeding the same clients.
                    new Thread(() => readCore(core)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>The last core to connect is the one messages are sent to.</summary>
        private void readCore(TcpClient core)
        {
            WriteLine(string.Format("Core connected from {0}", core.Client.RemoteEndPoint));
            // UTF-8 without a byte-order mark, so the first line sent starts directly with the
            // message.
            Encoding utf8 = new UTF8Encoding(false);
            // Lines end in a bare line feed, and AutoFlush sends each message as soon as it is
            // written.
            StreamWriter writer = new StreamWriter(core.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" };
            lock (_coreLock)
            {
                _core = writer;
            }
            try
            {
                using (StreamReader reader = new StreamReader(core.GetStream(), utf8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines are skipped; any other line must hold one XML element.
                        if (line.Trim().Length == 0)
                        {
                            continue;
                        }
                        try
                        {
                            Msg msg = Msg.Parse(line);
                            // The message is queued rather than run, so this reader goes on to the
                            // next line while messages keep their order on the window thread.
                            BeginInvoke(new Action(() => dispatch(msg)));
                        }
                        catch (System.Xml.XmlException ex)
                        {
                            // Only XML errors are caught here; the bad line is logged and reading
                            // goes on.
                            WriteLine(string.Format("Bad message from the core: {0}", ex.Message));
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (_coreLock)
            {
                // Cleared only if no newer core has replaced it meanwhile, so an old core
                // disconnecting late does not cut off the current one.
                if (_core == writer)
                {
                    _core = null;
                }
            }
            core.Close();
            WriteLine("Core disconnected");
        }

        private void dispatch(Msg msg)
        {
            // The newline keeps pairs apart: type "ab" with id "c" gives "ab\nc", while type "a"
            // with id "bc" gives "a\nbc".
            string key = msg.SourceType + "\n" + msg.SourceId;
            IITVClient client;
            bool known = _clients.TryGetValue(key, out client);
            try
            {
                if (msg.Action == SETUP)
                {
                    // SETUP both creates an unknown client and reconfigures a known one; the
                    // client is stored before SetupClient, so a setup that throws still leaves it
                    // registered.
                    if (!known)
                    {
                        client = CreateClient(msg);
                        _clients[key] = client;
                    }
                    SetupClient(client, msg);
                }
                else if (!known)
                {
                    // Any other action for an unknown source, DELETE included, is only logged.
                    UnknownEvent(msg);
                }
                else if (msg.Action == DELETE)
                {
                    // The entry is removed before OnDeleteClient runs, so a hook that throws still
                    // leaves the client out of the map.
                    _clients.Remove(key);
                    OnDeleteClient(client);
                }
                else
                {
                    OnProcessMessage(client, msg);
                }
            }
            catch (Exception ex)
            {
                // A failing hook is logged and does not stop later messages.
                WriteLine(string.Format("{0} failed: {1}", msg, ex.Message));
            }
        }
    }
}
