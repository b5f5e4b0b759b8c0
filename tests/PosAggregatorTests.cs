/*
 * CoreLink plays the core side of the module's link. It connects over TCP to localhost port 2245,
 * writes message lines and queues every line it receives, parsed as Msg, from a background reader
 * thread. The first test drives the PosAggregator.exe process through SETUP, an unknown action,
 * DELETE and a PULLDATA that arrives after DELETE. The replication test runs a PosAggregatorClient
 * in-process against SqlServerStandIn.exe through setup, pulls, a failure and a restore. Two
 * further tests check Msg parsing and serialization, and the way RemoteSourceStatus schedules runs
 * and backs off after failures.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DRAREREX.Misc;
using PosAggregator;
using Xunit;

namespace Tests
{
    /// <summary>Plays the core: connects to the module's core link, sends and receives message lines.</summary>
    public sealed class CoreLink : IDisposable
    {
        readonly TcpClient _client = new TcpClient();
        readonly StreamWriter _writer;
        /// <summary>
        /// Filled only by the reader thread started in the constructor and drained by Next, so the
        /// test thread never reads the socket itself.
        /// </summary>
        readonly BlockingCollection<Msg> _received = new BlockingCollection<Msg>();

        public CoreLink()
        {
            // The module may not be listening yet, so a refused connect is retried every 200 ms.
            // The exception is rethrown on the 102nd failure, after roughly 20 seconds of retries.
            for (int i = 0; !_client.Connected; i++)
            {
                try { _client.Connect("127.0.0.1", 2245); }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(200); }
            }
            // AutoFlush pushes every Send line onto the socket at once, without waiting for a
            // buffer to fill.
            _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(_client.GetStream());
            // The loop ends at end of stream or with an IOException once Dispose closes the
            // client. IsBackground keeps the thread from holding the test process open.
            new Thread(() =>
            {
                string line;
                try { while ((line = reader.ReadLine()) != null) _received.Add(Msg.Parse(line)); }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
        }

        public void Send(string line) { _writer.WriteLine(line); }

        /// <summary>The next message sent to the core, or null after 15 seconds.</summary>
        public Msg Next()
        {
            Msg msg;
            return _received.TryTake(out msg, 15000) ? msg : null;
        }

        public void Dispose() { _client.Close(); }
    }

    public class PosAggregatorTests
    {
        [Fact]
        public void Module_SetupCreatesClientUnknownActionLoggedDeleteRemoves()
        {
            using (var run = new ProgramRun("PosAggregator.exe", stopsOnEnter: false))
            using (var core = new CoreLink())
            {
                // The connection string "no key value" cannot be parsed. The client therefore
                // announces NOTIFY_START for s1 and then NOTIFY_FAIL with a format error in its
                // status, and timeout 0 leads to the logged next delay.
                core.Send("<msg type=\"POS_AGGREGATOR\" id=\"1\" action=\"SETUP\" name=\"agg\">" +
                    "<SERVER slave=\"s1\" timeout=\"0\" connectionstring=\"no key value\" active=\"1\"/></msg>");
                Msg start = core.Next();
                Assert.Equal("NOTIFY_START", start.Action);
                Assert.Equal("1", start.SourceId);
                Assert.Equal("s1", start.GetParam("server"));
                Msg fail = core.Next();
                Assert.Equal("NOTIFY_FAIL", fail.Action);
                Assert.Contains("Format of the initialization string", fail.GetParam("status"));
                Assert.True(run.WaitLine("Setup"), run.Output);
                Assert.True(run.WaitLine("next delay"), run.Output);

                // An unknown action is only written to the log.
                core.Send("<msg type=\"POS_AGGREGATOR\" id=\"1\" action=\"FOO\"/>");
                Assert.True(run.WaitLine("action=\"FOO\""), run.Output);

                core.Send("<msg type=\"POS_AGGREGATOR\" id=\"1\" action=\"DELETE\"/>");
                Assert.True(run.WaitLine("Delete"), run.Output);
                // After DELETE, the PULLDATA is still logged as received, but no PullData runs for
                // it.
                core.Send("<msg type=\"POS_AGGREGATOR\" id=\"1\" action=\"PULLDATA\" slave=\"s1\"/>");
                Assert.True(run.WaitLine("action=\"PULLDATA\""), run.Output);
                Assert.DoesNotContain("PullData", run.Output);
            }
        }

        /// <summary>
        /// Discards every log line, so the in-process client needs no writer.
        /// </summary>
        class NoLog : ILogWriter
        {
            public void WriteLog(string msg) { }
        }

        [Fact]
        public void Replication_ThroughSpReplicateOnTheStandIn()
        {
            // Mono's settings provider reads the host program's config, not this one's connectionStrings.
            const string name = "PosAggregator.Properties.Settings.posConnectionString";
            PosAggregator.Properties.Settings.Default["posConnectionString"] = ConfigurationManager.ConnectionStrings[name].ConnectionString;
            var events = new BlockingCollection<string>();
            var client = new PosAggregatorClient("POS_AGGREGATOR", "9", "agg", null, new NoLog());
            // Each completion is recorded as the slave, the result's server, source and user,
            // RestoreFromFail, and whether LastTime has a value.
            client.TaskComplete += (s, e) => events.Add(string.Format("complete {0} {1} {2} {3} {4} {5}",
                e.Server.Slave, e.Result.Server, e.Result.Source, e.Result.User, e.RestoreFromFail, e.Result.LastTime.HasValue));
            client.TaskFail += (s, e) => events.Add("fail " + e.Server.Slave + " " + e.Message);
            // A subscriber's error neither fails the run nor stops the client.
            client.TaskComplete += (s, e) => { throw new InvalidOperationException("subscriber"); };
            client.TaskFail += (s, e) => { throw new InvalidOperationException("subscriber"); };
            // Sends one PULLDATA for the slave and returns the next recorded event, or null if
            // none comes within 15 seconds.
            Func<string, string> pull = slave =>
            {
                // A run reports its end just before it marks itself idle.
                Thread.Sleep(200);
                client.PullData(Msg.Parse("<msg type=\"POS_AGGREGATOR\" id=\"9\" action=\"PULLDATA\" slave=\"" + slave + "\"/>"));
                string e;
                return events.TryTake(out e, 15000) ? e : null;
            };
            string got;

            // SqlServerStandIn.exe is started with the arguments "14330 src1" and prints its ready
            // line when it listens.
            using (var sql = new ProgramRun("SqlServerStandIn.exe", "14330 src1", stopsOnEnter: false))
            {
                Assert.True(sql.WaitLine("SQL Server stand-in on"), sql.Output);
                client.Setup(Msg.Parse("<msg type=\"POS_AGGREGATOR\" id=\"9\" action=\"SETUP\">" +
                    "<SERVER slave=\"s1\" timeout=\"600\" active=\"1\" connectionstring=\"Provider=SQLOLEDB;Data Source=src1;Initial Catalog=pos;User ID=u1;Password=p\"/>" +
                    "<SERVER slave=\"s2\" timeout=\"600\" active=\"0\" connectionstring=\"Provider=SQLOLEDB;Data Source=src2;Initial Catalog=pos;User ID=u2;Password=p\"/></msg>"));
                // Setup runs active slave s1 at once, and its first result carries no LastTime.
                // The pull that follows does, while s2, inactive, fails when pulled because src2
                // is unknown there.
                Assert.True(events.TryTake(out got, 15000));
                Assert.Equal("complete s1 s1 src1 u1 False False", got);
                Assert.Equal("complete s1 s1 src1 u1 False True", pull("s1"));
                Assert.StartsWith("fail s2 Could not find server 'src2' in sys.servers.", pull("s2"));
            }

            // Down: the slave fails; up again: a pull completes it, restored from the failure.
            Assert.StartsWith("fail s1", pull("s1"));
            using (var sql = new ProgramRun("SqlServerStandIn.exe", "14330 src1", stopsOnEnter: false))
            {
                Assert.True(sql.WaitLine("SQL Server stand-in on"), sql.Output);
                // Pulls again up to 30 times, one second apart, until a result is no longer a
                // failure. That result must be marked RestoreFromFail and must carry no LastTime.
                for (int i = 0; i < 30 && (got = pull("s1")).StartsWith("fail"); i++)
                    Thread.Sleep(1000);
                Assert.Equal("complete s1 s1 src1 u1 True False", got);
            }
            client.Delete();
        }

        [Fact]
        public void Msg_LineFormBothWaysWithUnion()
        {
            // The first SERVER's attribute holds &quot; entities, and the two children give active
            // as "1" and "true". The line must come back unchanged from ToString, including the
            // space before each "/>".
            string line = "<msg type=\"T\" id=\"7\" action=\"SETUP\" timeout=\"30\" active=\"1\">" +
                "<SERVER slave=\"s1\" connectionstring=\"Data Source=a;User ID=&quot;u&quot;\" />" +
                "<SERVER slave=\"s2\" active=\"true\" /></msg>";
            Msg msg = Msg.Parse(line);
            Assert.Equal("T", msg.SourceType);
            Assert.Equal("SETUP", msg.Action);
            Assert.Equal(30, msg.GetParamAsInt32("timeout"));
            // A missing parameter reads as 0 through GetParamAsInt32 but as null through GetParam,
            // as the last assertion shows.
            Assert.Equal(0, msg.GetParamAsInt32("missing"));
            Assert.True(msg.GetParamAsBool("active"));
            // GetUnion yields the child elements with the given name in document order, and an
            // empty sequence when none match.
            Assert.Equal(new[] { "s1", "s2" }, msg.GetUnion("SERVER").Select(s => s.GetParam("slave")));
            Assert.Equal("Data Source=a;User ID=\"u\"", msg.GetUnion("SERVER").First().GetParam("connectionstring"));
            Assert.True(msg.GetUnion("SERVER").Last().GetParamAsBool("active"));
            Assert.Empty(msg.GetUnion("OTHER"));
            Assert.Equal(line, msg.ToString());

            // Built from values rather than parsed: a null value is written so it reads back as an
            // empty string, and the bool and nullable int survive the round trip.
            var sent = new Msg("T", "7", "NOTIFY_COMPLETE");
            sent.SetParam("LastTime", null);
            sent.SetParam("RestoreFromFail", true);
            sent.SetParam("Count", (int?)3);
            Msg back = Msg.Parse(sent.ToString());
            Assert.Equal("", back.GetParam("LastTime"));
            Assert.True(back.GetParamAsBool("RestoreFromFail"));
            Assert.Equal(3, back.GetParamAsInt32("Count"));
            Assert.Null(back.GetParam("missing"));
        }

        [Fact]
        public void RemoteSourceStatus_NextTimeAndBackoff()
        {
            // With neither success nor failure recorded, NextTime is DateTime.MinValue, so the
            // source is due at once. After a success it is that time plus Timeout seconds, here
            // now plus 30.
            var status = new RemoteSourceStatus { Timeout = 30 };
            Assert.Equal(DateTime.MinValue, status.NextTime);
            DateTime now = DateTime.Now;
            status.LastSuccessTime = now;
            Assert.Equal(now.AddSeconds(30), status.NextTime);

            status.LastSuccessTime = DateTime.MinValue;
            // A failure replaces Timeout with the back-off table. It starts at the first entry,
            // and each IncreaseTimeout steps forward until the last entry, which extra calls do
            // not pass.
            status.LastFailTime = now;
            Assert.Equal(Constants.TIMEOUTS.First(), status.NextTimeout);
            for (int i = 0; i < Constants.TIMEOUTS.Length + 2; i++)
                status.IncreaseTimeout();
            Assert.Equal(Constants.TIMEOUTS.Last(), status.NextTimeout);
            Assert.Equal(now + Constants.TIMEOUTS.Last(), status.NextTime);

            // A success resets the back-off.
            status.LastFailTime = DateTime.MinValue;
            Assert.Equal(TimeSpan.FromSeconds(30), status.NextTimeout);
            status.LastFailTime = now;
            Assert.Equal(Constants.TIMEOUTS.First(), status.NextTimeout);
            // With Timeout 0 and no failure, the default aggregation delay is used instead of zero
            // seconds.
            status.Timeout = 0;
            status.LastFailTime = DateTime.MinValue;
            Assert.Equal(Constants.DEFAULT_AGGREGATION_DELAY, status.NextTimeout);
        }
    }
}
