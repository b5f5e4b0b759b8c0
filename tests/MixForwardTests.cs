/*
 * Runs MixForward.exe as a child process with SplitterPlugin and a ForwardReceiver as the forward
 * target. Each test feeds a byte stream over TCP, UDP or a SocatPair serial line. The stream holds
 * two well-formed TransactionBlocks around a malformed one, sent in 9-byte pieces. The receiver
 * must end up with both good blocks and none of the bad one, and the output must report a plugin
 * error. Further tests check the fallback for an unknown port type and the exits for an unknown
 * plugin or an autonomous one used as a server. The last test checks that the forward link
 * reconnects once a receiver appears.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MixForward;
using Xunit;

namespace Tests
{
    public class MixForwardTests
    {
        /// <summary>
        /// Station1 holds non-ASCII text. The stream is encoded in code page 1251 while
        /// ForwardReceiver decodes UTF-8, so finding Station1 intact shows the text was re-encoded
        /// on its way through.
        /// </summary>
        static readonly string Station1 = "<TransactionBlock><StationNumber>1</StationNumber><Item>Молоко</Item></TransactionBlock>";
        static readonly string Station2 = "<TransactionBlock><StationNumber>2</StationNumber></TransactionBlock>";
        /// <summary>
        /// The middle block closes with &lt;/Station&gt; instead of &lt;/StationNumber&gt;, so it
        /// is malformed and must not be forwarded.
        /// </summary>
        static readonly byte[] Stream = Encoding.GetEncoding(1251).GetBytes(
            Station1 + "<TransactionBlock><StationNumber>9</Station></TransactionBlock>" + Station2);

        static void sendChunks(Action<byte[]> send)
        {
            // Chunks of 9 bytes cut the markers in two.
            for (int i = 0; i < Stream.Length; i += 9)
            {
                // Math.Min trims the final chunk to whatever is left, so a stream of 100 bytes
                // ends with a 1-byte chunk. The 5 ms pause below spaces the sends so they are less
                // likely to merge.
                byte[] chunk = new byte[Math.Min(9, Stream.Length - i)];
                Array.Copy(Stream, i, chunk, 0, chunk.Length);
                send(chunk);
                Thread.Sleep(5);
            }
        }

        static void assertForwarded(ProgramRun run, ForwardReceiver receiver)
        {
            // WaitFor gives up after 15 seconds and still returns what it has, so the assertions
            // below report the actual text on failure.
            string received = receiver.WaitFor(Station1, Station2);
            Assert.Contains(Station1, received);
            Assert.Contains(Station2, received);
            Assert.DoesNotContain("<StationNumber>9", received);
            // The malformed block must show up as a plugin error in the output, and the second
            // good block must be reported as forwarded document 2.
            Assert.True(run.WaitLine("Plugin error"), run.Output);
            Assert.True(run.WaitLine("Forwarded document 2"), run.Output);
        }

        [Theory]
        [InlineData("TCP")]
        [InlineData("UDP")]
        public void NetServer_ForwardsOneDocumentPerBlock(string portType)
        {
            using (var receiver = new ForwardReceiver())
            {
                MixForwardConfig config = ProgramRun.Config(portType, receiver.Port);
                using (var run = ProgramRun.MixForward(config))
                {
                    Assert.True(run.WaitLine("Started"), run.Output);
                    // Over TCP all chunks share one connection stream, while over UDP each chunk
                    // goes out as its own datagram.
                    if (portType == "TCP")
                        using (var client = new TcpClient("127.0.0.1", config.ServerPort))
                        {
                            sendChunks(chunk => client.GetStream().Write(chunk, 0, chunk.Length));
                            assertForwarded(run, receiver);
                        }
                    else
                        using (var client = new UdpClient())
                        {
                            sendChunks(chunk => client.Send(chunk, chunk.Length, "127.0.0.1", config.ServerPort));
                            assertForwarded(run, receiver);
                        }
                }
            }
        }

        [Fact]
        public void SerialPortServer_ForwardsOneDocumentPerBlock()
        {
            using (var pair = new SocatPair())
            using (var receiver = new ForwardReceiver())
            {
                MixForwardConfig config = ProgramRun.Config("RS232", receiver.Port);
                // The program opens PortA, and the test writes into the other end of the pair.
                config.RS232Settings = new RS232Settings { PortName = pair.PortA, BaudRate = 9600 };
                using (var run = ProgramRun.MixForward(config))
                using (var far = pair.OpenB())
                {
                    Assert.True(run.WaitLine("Started"), run.Output);
                    // Flushing after each write pushes every 9-byte chunk through the serial line
                    // on its own.
                    sendChunks(chunk => { far.Write(chunk, 0, chunk.Length); far.Flush(); });
                    assertForwarded(run, receiver);
                }
            }
        }

        [Fact]
        public void Start_ReportsUnknownPortTypeAndProtocol()
        {
            // Nothing listens on this forward port. That does not matter here, because only the
            // startup lines are checked.
            MixForwardConfig config = ProgramRun.Config("XYZ", ProgramRun.FreePort());
            using (var run = ProgramRun.MixForward(config))
            {
                // An unknown port type falls back to TCP, and the server still starts on the
                // configured port.
                Assert.True(run.WaitLine("Port type TCP (unknown port type 'XYZ')"), run.Output);
                Assert.True(run.WaitLine("Started 'TCP' server at port " + config.ServerPort), run.Output);
            }

            config = ProgramRun.Config("TCP", ProgramRun.FreePort());
            config.ProtocolName = "NoSuchPlugin";
            using (var run = ProgramRun.MixForward(config))
            {
                // WaitExit asserts an exit within 20 seconds, and an unknown plugin must end with
                // a nonzero code.
                Assert.NotEqual(0, run.WaitExit());
                Assert.Contains("Unknown plugin type: NoSuchPlugin", run.Output);
            }

            // SplitterPlugin is the protocol here too, but the PLUGIN port type asks for an
            // autonomous plugin server, which the program refuses with a nonzero exit.
            config = ProgramRun.Config("PLUGIN", ProgramRun.FreePort());
            using (var run = ProgramRun.MixForward(config))
            {
                Assert.NotEqual(0, run.WaitExit());
                Assert.Contains("Cannot create server. Autonomous plugin type: SplitterPlugin", run.Output);
            }
        }

        [Fact]
        public void Forward_ReconnectsWhenReceiverComesUp()
        {
            // The port is chosen free but nothing listens on it yet, so the first document cannot
            // be forwarded.
            int forwardPort = ProgramRun.FreePort();
            MixForwardConfig config = ProgramRun.Config("TCP", forwardPort);
            using (var run = ProgramRun.MixForward(config))
            using (var client = new TcpClient())
            {
                Assert.True(run.WaitLine("Started"), run.Output);
                client.Connect("127.0.0.1", config.ServerPort);
                byte[] first = Encoding.ASCII.GetBytes(Station2);
                client.GetStream().Write(first, 0, first.Length);
                Assert.True(run.WaitLine("Document 2 not sent"), run.Output);

                // The receiver binds the port the program was already told to use; ReuseAddress on
                // its listener allows the rebind. Up to 15 seconds are then allowed for the
                // reconnect line.
                using (var receiver = new ForwardReceiver(forwardPort))
                {
                    Assert.True(run.WaitLine("Forward connected", 15000), run.Output);
                    byte[] second = Encoding.GetEncoding(1251).GetBytes(Station1);
                    client.GetStream().Write(second, 0, second.Length);
                    Assert.Contains(Station1, receiver.WaitFor(Station1));
                }
            }
        }
    }
}
