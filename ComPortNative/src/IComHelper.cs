/*
 * Contract for a serial helper: open, close, send bytes, line settings and received-data events.
 */
using System;
namespace ComPortNative
{
	public interface IComHelper : IDisposable
	{
		bool Open();
		void Close();
		
		bool Send(byte[] data);
		string PortName {get;set;}
		
		bool RTS {get;set;}
		
		bool DTR {get;set;}
		
		int BaudRate {get;set;}
		event EventHandler<ComHelperDataArgs> OnDataReceived;
	}
}
