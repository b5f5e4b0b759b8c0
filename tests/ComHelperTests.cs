/*
 * Checks the native serial helper from ComHelperFactory against a SocatPair, whose PortA the
 * helper opens while the test works the other end through OpenB. Bytes written at the far end must
 * arrive through OnDataReceived. Bytes passed to Send must be readable at the far end. Nothing may
 * arrive after Close. A second test expects opening a nonexistent device to throw
 * ComHelperException carrying a nonzero ErrorCode.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ComPortNative;
using Xunit;

namespace Tests
{
    public class ComHelperTests
    {
        [Fact]
        public void SerialLine_ReceivesSendsAndStopsAfterClose()
        {
            using (var pair = new SocatPair())
            using (IComHelper port = ComHelperFactory.GetComHelper())
            {
                // OnDataReceived may fire on another thread, so chunks are queued here and the
                // test waits on them with a timeout instead of sharing a plain buffer.
                var received = new BlockingCollection<byte[]>();
                port.PortName = pair.PortA;
                port.BaudRate = 9600;
                port.OnDataReceived += (s, e) => received.Add(e.Data);
                Assert.True(port.Open());

                using (FileStream far = pair.OpenB())
                {
                    far.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                    far.Flush();
                    var text = new StringBuilder();
                    byte[] chunk;
                    // One write can come back as several events, for example "hel" then "lo", so
                    // chunks are joined until five characters are in or a 5-second wait finds
                    // nothing.
                    while (text.Length < 5 && received.TryTake(out chunk, 5000))
                        text.Append(Encoding.ASCII.GetString(chunk));
                    Assert.Equal("hello", text.ToString());

                    Assert.True(port.Send(Encoding.ASCII.GetBytes("world")));
                    byte[] back = new byte[5];
                    int got = 0;
                    Task<int> read;
                    // ReadAsync may return fewer bytes than asked, so the offset advances by each
                    // result. A read that does not finish within 5 seconds ends the loop, and the
                    // assertion below fails on the partial buffer.
                    while (got < 5 && (read = far.ReadAsync(back, got, 5 - got)).Wait(5000))
                        got += read.Result;
                    Assert.Equal("world", Encoding.ASCII.GetString(back));

                    port.Close();
                    far.Write(Encoding.ASCII.GetBytes("late"), 0, 4);
                    far.Flush();
                    // After Close, the four bytes written above must raise no event within half a
                    // second.
                    Assert.False(received.TryTake(out chunk, 500));
                }
            }
        }

        [Fact]
        public void Open_MissingDeviceThrowsWithErrorCode()
        {
            using (IComHelper port = ComHelperFactory.GetComHelper())
            {
                port.PortName = "/dev/no-such-tty";
                port.BaudRate = 9600;
                var ex = Assert.Throws<ComHelperException>(() => port.Open());
                Assert.NotEqual(0, ex.ErrorCode);
            }
        }
    }
}
