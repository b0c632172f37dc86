/*
 * A BinaryReader over a serial or TCP stream that also asks the underlying SerialPort or TcpClient
 * how many bytes are waiting and whether it is open, and watches for closure. A timer started in
 * the constructor checks every 2 seconds, raises Closed and then disposes itself. Available also
 * raises Closed when querying the transport throws.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Net.Sockets;

namespace Dravonex
{
    class PortsReader : BinaryReader
    {
        ConnectionType type;
        SerialPort serial = null;
        TcpClient tcp = null;
        Timer timer;

        public event EventHandler<EventArgs> Closed;

        /// <summary>
        /// Port decides the mode. Any object other than SerialPort or TcpClient leaves both fields
        /// null, so Connected reports false, Available reports 0 and the close check does nothing.
        /// </summary>
        public PortsReader(object Port, Stream input)
            : base(input)
        {
            if (Port is SerialPort)
            {
                type = ConnectionType.COMPort;
                serial = (SerialPort)Port;
            }
            else if (Port is TcpClient)
            {
                type = ConnectionType.Socket;
                tcp = (TcpClient)Port;
            }
            timer = new Timer(TestOnClose);
            timer.Change(2000, 2000);
        }
        public PortsReader(object Port, Stream input, Encoding encoding)
            : base(input, encoding)
        {
            if (Port is SerialPort)
            {
                type = ConnectionType.COMPort;
                serial = (SerialPort)Port;
            }
            else if (Port is TcpClient)
            {
                type = ConnectionType.Socket;
                tcp = (TcpClient)Port;
            }
            timer = new Timer(TestOnClose);
            timer.Change(2000, 2000);
        }
        /// <summary>
        /// Stops the close check before closing the base reader and its stream.
        /// </summary>
        public override void Close()
        {
            timer.Dispose();
            base.Close();
        }

        private void TestOnClose(object state)
        {
            // After raising Closed the timer is disposed, so this check reports a given closure
            // only once.
            if (type == ConnectionType.COMPort && serial != null)
            {
                if (!serial.IsOpen)
                {
                    timer.Dispose();
                    OnClosed();
                }
            }
            if (type == ConnectionType.Socket && tcp != null)
            {
                // Readable with no data pending means the peer has closed.
                if (tcp.Client.Poll(1000, SelectMode.SelectRead) && tcp.Client.Available == 0)
                {
                    timer.Dispose();
                    OnClosed();
                }
            }
        }

        public bool Connected
        {
            get
            {
                if (type == ConnectionType.COMPort && serial != null)
                    return serial.IsOpen;
                else if
                    (type == ConnectionType.Socket && tcp != null)
                    return tcp.Connected;
                else
                    return false;
            }
        }

        /// <summary>
        /// An exception from the transport is treated as closure: Closed is raised and 0 is
        /// returned, so the read loop sees no data.
        /// </summary>
        public int Available
        {
            get
            {
                try
                {
                    if (type == ConnectionType.COMPort && serial != null)
                        return serial.BytesToRead;
                    if (type == ConnectionType.Socket && tcp != null)
                        return tcp.Available;
                }
                catch
                {
                    OnClosed();
                    return 0;
                }
                return 0;
            }
        }

        protected virtual void OnClosed()
        {
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only a serial port has an input buffer to clear; for TCP this does nothing.
        /// </summary>
        public void DiscardBuffer()
        {
            if (type == ConnectionType.COMPort && serial != null && serial.IsOpen)
                serial.DiscardInBuffer();
        }
    }
}
