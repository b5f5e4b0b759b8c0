/*
 * Creates two linked pseudo-terminals by running socat and exposes their symlink paths as PortA
 * and PortB. The constructor starts socat and then waits for both links to appear, OpenB opens the
 * B end as a stream, and Dispose stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>A pseudo-terminal pair from socat, standing in for a serial line.</summary>
    public sealed class SocatPair : IDisposable
    {
        readonly Process _socat;
        public readonly string PortA, PortB;

        public SocatPair()
        {
            // An 8-hex-digit GUID prefix under the temp directory keeps parallel instances from
            // sharing link paths.
            string prefix = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N").Substring(0, 8));
            PortA = prefix + "A";
            PortB = prefix + "B";
            _socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", PortA, PortB)) { UseShellExecute = false });
            // Polls at most 100 times at 50 ms, about 5 seconds, and returns without error even if
            // the links never appear.
            for (int i = 0; i < 100 && !(File.Exists(PortA) && File.Exists(PortB)); i++)
                Thread.Sleep(50);
        }

        public FileStream OpenB()
        {
            // A buffer size of 1 disables FileStream buffering, so each write reaches the
            // pseudo-terminal at once.
            return new FileStream(PortB, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited;
            // swallowing it lets Dispose run more than once.
            try { _socat.Kill(); _socat.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}
