/*
 * Wraps a native serial port helper as a server. Port name, baud rate and DTR/RTS lines are set up
 * front, and bytes received are forwarded as data events. Open and send failures are reported
 * through OnError, and the method returns false instead of throwing.
 */
using System;
using ComPortNative;
using DRAREREX.Misc;

namespace MixForward
{
    internal class SerialPortServer : IServer
    {
        public SerialPortServer(string portName, int baudRate, bool DTR, bool RTS)
        {
            _serialPort.PortName = portName;
            _serialPort.BaudRate = baudRate;
            _serialPort.DTR = DTR;
            _serialPort.RTS = RTS;
            _serialPort.OnDataReceived += onDataReceived;
        }

        public string Name { get { return string.Format("Server at RS232 port {0}", _serialPort.PortName); } }

        public bool Start()
        {
            try
            {
                return _serialPort.Open();
            }
            catch (Exception ex)
            {
                CSU.Call(this, OnError, ex);
            }

            return false;
        }

        public void Stop()
        {
            // The disconnect event is raised before Close and on every Stop, including from
            // Dispose, whether or not the port was open.
            CSU.Call(this, OnClientDisconnected, new ServerEventArgs(RS232, RS232));
            _serialPort.Close();
        }

        public bool Send(string clientId, byte[] data)
        {
            try
            {
                // clientId is ignored because a serial port has a single peer.
                return _serialPort.Send(data);
            }
            catch (Exception ex)
            {
                CSU.Call(this, OnError, ex);
            }

            return false;
        }

        /// <summary>
        /// The accessors discard handlers, so this server raises no connect events.
        /// </summary>
        public event EventHandler<ServerEventArgs> OnClientConnected { add { } remove { } }

        public event EventHandler<ServerEventArgs> OnClientDisconnected;

        public event EventHandler<ServerDataEventArgs> OnDataReceived;

        public void Dispose()
        {
            Stop();
        }

        public event ContainingEventHandler<Exception> OnError;

        public override string ToString()
        {
            return string.Format("{0}, {1}, DTR({2}), RTS({3})", Name, _serialPort.BaudRate, _serialPort.DTR, _serialPort.RTS);
        }


        private void onDataReceived(object sender, ComHelperDataArgs e)
        {
            // No additional info is attached for serial data.
            CSU.Call(this, OnDataReceived, new ServerDataEventArgs(RS232, RS232, e.Data));
        }


        private IComHelper _serialPort = ComHelperFactory.GetComHelper();

        private const string RS232 = "RS232";
    }
}
