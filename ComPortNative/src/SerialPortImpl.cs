/*
 * Drives a serial line through the C library on Linux. Open closes any earlier state, allocates
 * the native SerialPortImpl block, opens the device, switches it to raw mode at _baudRate and
 * raises DTR and RTS when asked. It then starts a background thread that polls the descriptor and
 * passes each chunk read to ProcessData, while Send writes on the same descriptor from the
 * caller's thread. Each failing C call goes through call and fail, which store errno in
 * _lastErrorCode and call checkError with 0; if that throws, the port is closed before the
 * exception leaves. Close stops and joins the reader before it closes the descriptor and frees the
 * block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ComPortNative
{
	/// <summary>
	/// Native port state: the descriptor of the open line and the error code of the last failed call.
	/// </summary>
	struct SerialPortImpl
	{
		/// <summary>
		/// Descriptor returned by open; it is negative when open failed, and Close then skips
		/// closing it.
		/// </summary>
		public int _handle;
		/// <summary>
		/// Set to errno by fail just before checkError runs; reset to 0 on each Open.
		/// </summary>
		public int _lastErrorCode;
	}

	/// <summary>
	/// Native half of ComHelper over the C library (Linux, x86-64 and Arm64).
	/// </summary>
	partial class ComHelper
	{
		const int O_RDWR = 2;
		const int O_NOCTTY = 0x100;
		const int TCSANOW = 0;
		const int TIOCMBIS = 0x5416;
		const int TIOCM_DTR = 0x002;
		const int TIOCM_RTS = 0x004;
		const short POLLIN = 1;
		const int EINTR = 4;
		const int EAGAIN = 11;
		/// <summary>
		/// Milliseconds each poll waits, and the pause after a dead read; together they bound how
		/// long Close waits for the reader to see _stopReading.
		/// </summary>
		const int POLL_TIMEOUT = 100;
		const int READ_BUFFER = 4096;
		// Larger than struct termios on every Linux ABI, so its layout is never needed.
		const int TERMIOS_SIZE = 256;

		/// <summary>
		/// Mirrors the C struct pollfd field for field (an int and two shorts, in this order), so
		/// poll can fill revents in place.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct PollFd
		{
			public int fd;
			public short events;
			public short revents;
		}

		[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
		[DllImport("libc", SetLastError = true)] static extern int close(int fd);
		[DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
		[DllImport("libc", SetLastError = true)] static extern unsafe IntPtr write(int fd, byte* buf, UIntPtr count);
		[DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc", SetLastError = true)] static extern void cfmakeraw(byte[] termios);
		[DllImport("libc", SetLastError = true)] static extern int cfsetspeed(byte[] termios, uint speed);
		[DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
		[DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, UIntPtr request, ref int arg);
		[DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);

		Thread _readThread;
		/// <summary>
		/// Volatile because Close sets it on one thread while readLoop tests it on the reader
		/// thread.
		/// </summary>
		volatile bool _stopReading;

		public unsafe bool Open()
		{
			// Closing first means a second Open releases the previous thread, descriptor and block
			// instead of leaving them behind.
			Close();
			// Unmanaged memory, so the pointer stays valid without pinning; Close is where it is
			// freed.
			m_Serial = (SerialPortImpl*)Marshal.AllocHGlobal(sizeof(SerialPortImpl));
			m_Serial->_handle = open(_portName, O_RDWR | O_NOCTTY);
			m_Serial->_lastErrorCode = 0;
			// A failed open leaves the block allocated with a negative handle; fail records errno,
			// and Close frees the block without calling close on it.
			if (m_Serial->_handle < 0)
			{
				fail();
			}

			// termios is an opaque buffer: tcgetattr fills it, cfmakeraw turns off echo, line
			// editing and character translation, and cfsetspeed sets the speed before tcsetattr
			// applies it at once (TCSANOW).
			byte[] termios = new byte[TERMIOS_SIZE];
			call(tcgetattr(m_Serial->_handle, termios));
			cfmakeraw(termios);
			call(cfsetspeed(termios, (uint)_baudRate));
			call(tcsetattr(m_Serial->_handle, TCSANOW, termios));
			if (_DTR)
			{
				// TIOCMBIS only sets the given bits and leaves the other modem lines as they were.
				setLine(TIOCM_DTR);
			}
			if (_RTS)
			{
				setLine(TIOCM_RTS);
			}

			_stopReading = false;
			// The reader gets the descriptor by value and never touches m_Serial, which Close
			// frees only after the join.
			int handle = m_Serial->_handle;
			_readThread = new Thread(() => readLoop(handle)) { IsBackground = true, Name = _portName };
			_readThread.Start();
			return true;
		}

		public unsafe void Close()
		{
			_stopReading = true;
			if (_readThread != null && _readThread != Thread.CurrentThread)
			{
				// The loop notices the flag within one poll, or one poll plus a sleep, so the
				// descriptor is not closed while read may still use it.
				_readThread.Join();
			}
			_readThread = null;

			// m_Serial is null before the first Open and after each Close, so Close may be called
			// any number of times.
			if (m_Serial != null)
			{
				if (m_Serial->_handle >= 0)
				{
					close(m_Serial->_handle);
				}
				Marshal.FreeHGlobal((IntPtr)m_Serial);
				m_Serial = null;
			}
		}

		public unsafe bool Send(byte[] data)
		{
			if (m_Serial == null)
			{
				return false;
			}

			int done = 0;
			fixed (byte* bytes = data)
			{
				while (done < data.Length)
				{
					// write may accept fewer bytes than asked, so the loop advances by what was
					// written: for 10 bytes written as 6 then 4, done goes 0, 6, 10.
					long written = (long)write(m_Serial->_handle, bytes + done, (UIntPtr)(data.Length - done));
					if (written < 0)
					{
						// An interrupted call wrote nothing and is simply retried.
						if (Marshal.GetLastWin32Error() == EINTR)
						{
							continue;
						}
						fail();
					}
					done += (int)written;
				}
			}
			return true;
		}

		unsafe void setLine(int line)
		{
			call(ioctl(m_Serial->_handle, (UIntPtr)TIOCMBIS, ref line));
		}

		/// <summary>
		/// A C library call returns -1 on failure; checkError expects zero for a failure.
		/// </summary>
		void call(int result)
		{
			if (result < 0)
			{
				fail();
			}
		}

		unsafe void fail()
		{
			// errno is read right after the failing call, before another call can overwrite it.
			m_Serial->_lastErrorCode = Marshal.GetLastWin32Error();
			try
			{
				// If checkError throws, the port is closed and the same exception is rethrown to
				// the caller.
				checkError(0);
			}
			catch
			{
				Close();
				throw;
			}
		}

		void readLoop(int handle)
		{
			byte[] buffer = new byte[READ_BUFFER];
			PollFd pfd = new PollFd { fd = handle, events = POLLIN };
			while (!_stopReading)
			{
				pfd.revents = 0;
				int ready = poll(ref pfd, (UIntPtr)1, POLL_TIMEOUT);
				// A timeout (0) or an error (-1) loops back to test the flag; the flag is tested
				// again after a ready poll so Close is not held up by one more read.
				if (ready <= 0 || _stopReading)
				{
					continue;
				}

				long count = (long)read(handle, buffer, (UIntPtr)buffer.Length);
				// errno is taken only when read failed; a count of 0 means end of file and leads
				// to the sleep below.
				int error = count < 0 ? Marshal.GetLastWin32Error() : 0;
				if (count > 0)
				{
					// Each chunk is copied into its own array of exactly count bytes, so
					// ProcessData may keep it while buffer is reused.
					byte[] data = new byte[count];
					Array.Copy(buffer, data, count);
					ProcessData(data);
				}
				else if (error != EINTR && error != EAGAIN)
				{
					// The line is gone (e.g. the far end of a pseudo-terminal closed): wait for Close.
					Thread.Sleep(POLL_TIMEOUT);
				}
			}
		}
	}

	public partial class ComHelperException
	{
		public ComHelperException(int errorCode)
			: base(string.Format("ComHelper error. Native error code {0}", errorCode))
		{
			_errorCode = errorCode;
		}
	}
}
