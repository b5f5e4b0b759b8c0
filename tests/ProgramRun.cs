/*
 * ProgramRun starts a built executable from the test assembly's folder under mono, with standard
 * input, output and error redirected. It gathers output and error lines into one list that
 * WaitLine waits on through Monitor. Dispose sends an empty line to standard input and kills the
 * process if it is not meant to stop on Enter or does not exit in time. It then deletes any
 * temporary config file. The static helpers serialize a MixForwardConfig to such a file and pick a
 * free loopback port. ForwardReceiver accepts any number of TCP connections and appends everything
 * they send to one text buffer that WaitFor polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using MixForward;

namespace Tests
{
    /// <summary>A built program of the suite, started under mono; its output lines are collected.</summary>
    public sealed class ProgramRun : IDisposable
    {
        readonly Process _process;
        readonly List<string> _lines = new List<string>();
        readonly string _tempFile;
        readonly bool _stopsOnEnter;

        public ProgramRun(string exe, string args = "", string tempFile = null, bool stopsOnEnter = true)
        {
            _tempFile = tempFile;
            _stopsOnEnter = stopsOnEnter;
            // The executable is resolved next to the test assembly, so the tests find it wherever
            // the build output is placed.
            exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location), exe);
            _process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // A null Data marks the end of a stream and is skipped. PulseAll wakes any WaitLine
            // blocked on the list, whichever stream the line came from.
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.OutputDataReceived += collect;
            _process.ErrorDataReceived += collect;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>MixForward.exe with the given config.</summary>
        public static ProgramRun MixForward(MixForwardConfig config)
        {
            string file = Path.GetTempFileName();
            using (var stream = File.Create(file))
                new XmlSerializer(typeof(MixForwardConfig)).Serialize(stream, config);
            // The temp file path is kept so Dispose can delete it after the process ends.
            return new ProgramRun("MixForward.exe", "\"" + file + "\"", file);
        }

        public static MixForwardConfig Config(string portType, int forwardPort)
        {
            // Only the listening port is chosen here; the forward port is left to the caller, who
            // may point it at a ForwardReceiver or at a port nobody listens on.
            return new MixForwardConfig
            {
                PortType = portType, ServerPort = FreePort(), ProtocolName = "SplitterPlugin",
                ForwardAddress = "127.0.0.1", ForwardPort = forwardPort
            };
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, and stopping the listener releases it for
            // the program under test.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Waits for an output line holding text; returns whether one came.</summary>
        public bool WaitLine(string text, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_lines)
            {
                // Every line since the start is searched, so a line printed before the call still
                // counts. Each wait is bounded by the time left, clamped to zero, and false is
                // returned only once a wait times out after the deadline.
                while (!_lines.Exists(l => l.Contains(text)))
                    if (!Monitor.Wait(_lines, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)) && DateTime.Now >= end)
                        return false;
                return true;
            }
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public int WaitExit()
        {
            // The test fails if the process runs past 20 seconds. The untimed WaitForExit then
            // waits until the redirected output has been read to its end, so Output is complete.
            Xunit.Assert.True(_process.WaitForExit(20000));
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            try
            {
                // An empty line stops programs that exit on Enter. Writing to or killing a process
                // that has already exited can throw, and those exceptions are ignored.
                _process.StandardInput.WriteLine();
                if (!_stopsOnEnter || !_process.WaitForExit(10000)) _process.Kill();
            }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            if (_tempFile != null) File.Delete(_tempFile);
        }
    }

    /// <summary>The forward's receiver: collects everything sent to its port, over any number of connections.</summary>
    public sealed class ForwardReceiver : IDisposable
    {
        readonly TcpListener _listener;
        readonly StringBuilder _text = new StringBuilder();
        public readonly int Port;

        public ForwardReceiver(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress lets a receiver bind a port that was opened and closed just before, as
            // with a port taken from FreePort.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(accept) { IsBackground = true }.Start();
        }

        void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        var buffer = new byte[4096];
                        int n;
                        try
                        {
                            // Each connection is read on its own thread until the peer closes it.
                            // Its bytes are decoded as UTF-8 and appended under the same lock
                            // WaitFor uses.
                            while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                                lock (_text) { _text.Append(Encoding.UTF8.GetString(buffer, 0, n)); Monitor.PulseAll(_text); }
                        }
                        catch (IOException) { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Waits until the text received holds every part; returns all received.</summary>
        public string WaitFor(params string[] parts)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            lock (_text)
            {
                // Rechecks every 200 ms or on a pulse for up to 15 seconds. The text is returned
                // even if some parts never came, so callers' assertions can show what did arrive.
                while (!Array.TrueForAll(parts, p => _text.ToString().Contains(p)) && DateTime.Now < end)
                    Monitor.Wait(_text, 200);
                return _text.ToString();
            }
        }

        public void Dispose() { _listener.Stop(); }
    }
}
