/*
 * Tests MSMQServer as ServerFactory builds it from a MixForwardConfig whose only queue path is a
 * temporary folder, with every file dropped there read as one message. The helpers create and drop
 * build the server and write message files. Each delivery is recorded as "terminal:text". The
 * tests cover delivery exactly once with the file deleted afterwards, and a time filter that skips
 * messages older than Start. They also cover peek mode, where files stay but are not delivered
 * again, and a missing queue that raises OnError and is retried until the folder appears.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using MixForward;
using Xunit;

namespace Tests
{
    /// <summary>MSMQServer as ServerFactory creates it, on the folder-backed queue stand-in.</summary>
    public class MSMQServerTests
    {
        static string newFolder()
        {
            // The GUID in "N" form is 32 hex digits without hyphens, so each test gets its own
            // folder and never sees another test's files.
            return Path.Combine(Path.GetTempPath(), "queue" + Guid.NewGuid().ToString("N"));
        }

        static IServer create(string folder, bool delete, bool noTimeFilter, BlockingCollection<string> received,
            BlockingCollection<Exception> errors = null)
        {
            // ReconnectTimeout is kept at 1 so the server's restarts and retries fall well inside
            // the tests' 5-second waits.
            var config = new MixForwardConfig
            {
                MSMQSettings = new MSMQSettings { DeleteMessages = delete, NoTimeFilter = noTimeFilter, ReconnectTimeout = 1 }
            };
            config.MSMQSettings.Queues.Add(new MSMQQueue { Path = folder, Terminal = "T1" });
            string portType = PortType.MSMQ;
            // The port type goes by ref, so the factory can write a different type back into the
            // variable.
            IServer server = ServerFactory.CreateServer(config, ref portType);
            // Terminal comes from the queue entry above, so a file containing "first" is recorded
            // as "T1:first".
            server.OnDataReceived += (s, e) => received.Add(e.Info.Terminal + ":" + Encoding.ASCII.GetString(e.Data));
            if (errors != null)
                server.OnError += (s, e) => errors.Add(e.Value);
            return server;
        }

        static void drop(string folder, string name, string text, DateTime? time = null)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, text);
            // Setting the write time is optional, which lets a test backdate a file to before the
            // server starts.
            if (time.HasValue)
                File.SetLastWriteTime(file, time.Value);
        }

        [Fact]
        public void Receive_DeliversDroppedMessageOnceWithTerminal()
        {
            string folder = newFolder();
            Directory.CreateDirectory(folder);
            var received = new BlockingCollection<string>();
            using (IServer server = create(folder, true, false, received))
            {
                Assert.True(server.Start());
                drop(folder, "m1", "first");
                string got;
                Assert.True(received.TryTake(out got, 5000));
                Assert.Equal("T1:first", got);
                // With DeleteMessages set, a second delivery of m1 must not come within 1.5
                // seconds, and the file must be gone.
                Assert.False(received.TryTake(out got, 1500));
                Assert.False(File.Exists(Path.Combine(folder, "m1")));
            }
        }

        [Fact]
        public void Rules_TimeFilterAndPeekWithoutRepeats()
        {
            string folder = newFolder();
            Directory.CreateDirectory(folder);
            // Two minutes back puts this file outside the one-minute window the first server
            // applies.
            drop(folder, "old", "old", DateTime.Now.AddMinutes(-2));
            var received = new BlockingCollection<string>();
            string got;

            // A message that arrived more than a minute before Start is skipped...
            using (IServer server = create(folder, false, false, received))
            {
                Assert.True(server.Start());
                drop(folder, "new", "new");
                Assert.True(received.TryTake(out got, 5000));
                Assert.Equal("T1:new", got);
                // ...and in peek mode nothing is delivered twice, across the restarts every second.
                Assert.False(received.TryTake(out got, 3000));
                // DeleteMessages is false here, so the delivered file stays on disk.
                Assert.True(File.Exists(Path.Combine(folder, "new")));
            }

            // ...unless NoTimeFilter.
            using (IServer server = create(folder, true, true, received))
            {
                Assert.True(server.Start());
                Assert.True(received.TryTake(out got, 5000));
                Assert.Equal("T1:old", got);
                Assert.True(received.TryTake(out got, 5000));
                Assert.Equal("T1:new", got);
            }
        }

        [Fact]
        public void MissingQueue_ReportsErrorAndIsRetried()
        {
            // The folder is never created before Start, yet Start still returns true and the
            // failure comes through OnError with the path in its message.
            string folder = newFolder();
            var received = new BlockingCollection<string>();
            var errors = new BlockingCollection<Exception>();
            using (IServer server = create(folder, true, false, received, errors))
            {
                Assert.True(server.Start());
                Exception error;
                Assert.True(errors.TryTake(out error, 5000));
                Assert.Contains(folder, error.Message);

                // Creating the folder after the error lets the next retry find the queue and
                // deliver the late file.
                Directory.CreateDirectory(folder);
                drop(folder, "m1", "late");
                string got;
                Assert.True(received.TryTake(out got, 5000));
                Assert.Equal("T1:late", got);
            }
        }
    }
}
