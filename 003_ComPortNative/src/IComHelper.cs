using System;
using System.Runtime.InteropServices;
namespace ComPortNative
{
	public interface IComHelper : IDisposable
	{
		/// <summary>
		/// U1 marshals the bool as one byte, matching a native one-byte bool.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		bool Open();
		void Close();
		
		[return: MarshalAs(UnmanagedType.U1)]
		bool Send(byte[] data);
		string PortName {get;set;}
		
		bool RTS {[return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set;}
		
		bool DTR {[return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set;}
		
		int BaudRate {get;set;}
		/// <summary>
		/// Raised once for each block of received bytes.
		/// </summary>
		event EventHandler<ComHelperDataArgs> OnDataReceived;
	}
}
