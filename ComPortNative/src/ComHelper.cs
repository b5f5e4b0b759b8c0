/*
 * Wraps a native serial port: it stores the port name, RTS, DTR and baud rate settings, forwards
 * received byte arrays to OnDataReceived subscribers, turns zero native results into
 * ComHelperException with the port's last error code, and closes the port on disposal.
 */
using System;
namespace ComPortNative
{
	public class ComHelperDataArgs: EventArgs
	{
		byte[] _data;
		public ComHelperDataArgs(byte[] data)
		{
			_data = data;
		}
		public byte[] Data {get { return _data; }}
	}
	
	partial class ComHelper : IComHelper
	{
		public virtual event EventHandler<ComHelperDataArgs> OnDataReceived;

		unsafe SerialPortImpl* m_Serial;

		string _portName;
		bool _RTS;
		bool _DTR;
		int _baudRate;

        void ExecRTSDTRBaudRateChanges()
        {
            Close();
        }

		public void ProcessData(byte[] data)
		{
			// forward data to OnDataReceived event handler
			raiseDataReceived(this, new ComHelperDataArgs(data));
		}

		public virtual string PortName
		{
			get { return _portName; }
			set { _portName = value; }
		}

		public virtual bool RTS
		{
			get { return _RTS; }
			set { _RTS = value; }
		}
		
		public virtual bool DTR
		{
			get { return _DTR; }
			set { _DTR = value; }
		}
		
		public virtual int BaudRate
		{
			get { return _baudRate; }
			set { _baudRate = value; }
		}

		protected virtual void raiseDataReceived(object sender, ComHelperDataArgs e)
		{
			// Copying the delegate first means a handler that unsubscribes between the null check
			// and the call cannot cause a null reference.
			EventHandler<ComHelperDataArgs> handler = OnDataReceived;
			if (handler != null)
				handler(sender, e);
		}

		unsafe void checkError(int value)
		{
			// Zero means failure; when no native port is allocated, failures pass silently.
			if (value == 0 && m_Serial != null)
				throw new ComHelperException((*m_Serial)._lastErrorCode);
		}
		
		/// <summary>
		/// Finalization and explicit disposal release the native port the same way.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
			Close();
		}

		public void Dispose()
		{	
			Dispose(true);
			// Close has already run, so finalization is skipped.
			GC.SuppressFinalize (this);
		}
	}
}
