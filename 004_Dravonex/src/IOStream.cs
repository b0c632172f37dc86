/*
 * Wraps either a serial port or a TCP client behind one request/response channel. Open, SendBytes
 * and Query_Execution create the connection on demand through SwitchConnection and CreatePort, and
 * CreatePort also starts a background worker. That worker copies incoming bytes into the shared
 * _buffer while ConstantlyListen or answerWait is set, and clears the buffer otherwise.
 * Query_Execution writes a request, arms a one-shot timer, then polls _buffer until the protocol
 * object recognises an answer or until the timer or an error clears answerWait. Closing, whether
 * requested or signalled by the reader's Closed event, goes through Dispose, which tears
 * everything down so the next call rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Dravonex.Protocols;
using System.ComponentModel;

namespace Dravonex
{
    public class IOStream : IDisposable
    {
        private ConnectionType _CType;
        /// <summary>
        /// Shared between the read worker, which appends to it, and Query_Execution and Scavenger,
        /// which inspect, trim and clear it; every change to it happens under lock(_buffer).
        /// </summary>
        private List<byte> _buffer = new List<byte>();
        private SerialPort _ComPort = null;
        private TcpClient _tcpClient = null;
        private int _speed_port = 0;
        private string _name;
        private int _ReadTimeout = 2000;
        private int _WriteTimeout = 1000;
        private string _format = "8N1";
        private PortsReader _reader = null;
        private BinaryWriter _writer = null;
        /// <summary>
        /// One-shot answer timer that calls DoneReadTimeout; Dispose disposes it and CreatePort
        /// makes a new one on each open.
        /// </summary>
        private Timer _timer;
        private BackgroundWorker threadRead;
        public event EventHandler<EventSwitchArgs> StateConnectionChange;
        public event EventHandler<EventBufferArgs> Writed;
        public event EventHandler<EventBufferArgs> Readed;
        public event EventHandler<EventMsgArgs> Error;
        /// <summary>
        /// True while a reply is awaited. StartReadTimout sets it, and StopReadTimout,
        /// DoneReadTimeout, OnError and Dispose clear it; clearing it ends the wait loops in
        /// Query_Execution.
        /// </summary>
        bool answerWait = false;
        bool _error = false;
        string _errormsg = "";
        Terminal _terminal = null;

        public uint Serial = 0;//порядковый номер запроса к прибору
        public uint ScavengerPeriod = 50000;//периодичность очистки буфера приема (в милисекундах)

        protected virtual void OnSwitchConnection(EventSwitchArgs e)
        {
            if (StateConnectionChange != null)
                StateConnectionChange(this, e);
        }

        protected virtual void OnWrited(EventBufferArgs e)
        {
            if (Writed != null)
                Writed(this, e);
        }
        protected virtual void OnReaded(EventBufferArgs e)
        {
            if (Readed != null)
                Readed(this, e);
        }

        public string PortName_IP
        {
            get
            {
                return _name;
            }
            set
            {
                // A new name on an open connection closes it; the next Open, SendBytes or
                // Query_Execution reopens with the new name.
                if ((_name != value) && IsConnected)
                    SwitchConnection(false);
                _name = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Every read of this property raises StateConnectionChange with the current state,
                // so each caller that checks it also produces an event.
                switch (CType)
                {
                    case ConnectionType.COMPort:
                        if ((_ComPort == null) || (!_ComPort.IsOpen))
                        {
                            OnSwitchConnection(new EventSwitchArgs(false));
                            return false;
                        }
                        else
                        {
                            OnSwitchConnection(new EventSwitchArgs(true));
                            return true;
                        }
                    case ConnectionType.Socket:
                        if ((_tcpClient != null) && (_tcpClient.Connected))
                        {
                            OnSwitchConnection(new EventSwitchArgs(true));
                            return true;
                        }
                        else
                        {
                            OnSwitchConnection(new EventSwitchArgs(false));
                            return false;
                        }
                    // Pipe is reported as connected without checking anything.
                    case ConnectionType.Pipe:
                        OnSwitchConnection(new EventSwitchArgs(true));
                        return true;
                    default:
                        OnSwitchConnection(new EventSwitchArgs(false));
                        return false;
                }

            }
        }

        public bool ConstantlyListen { get; set; }//постоянное прослушивание порта

        public bool IsError
        {
            get
            {
                return _error;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errormsg;
            }
        }

        public ConnectionType CType
        {
            get { return _CType; }
            set { _CType = value; }
        }

        public int ReadTimeout
        {
            get
            {
                return _ReadTimeout;
            }
            set
            {
                _ReadTimeout = value;
            }
        }

        public int WriteTimeout
        {
            get
            {
                return _WriteTimeout;
            }
            set
            {
                _WriteTimeout = value;
            }
        }

        public int SpeedPort
        {
            get
            {
                return _speed_port;
            }
            set
            {
                // For a Socket connection this value is the TCP port passed to TcpClient in
                // CreatePort; changing it on an open connection closes it.
                if ((SpeedPort != value) && IsConnected)
                    SwitchConnection(false);
                _speed_port = value;
            }
        }
        /// <summary>
        /// Without a live SerialPort, the getter reports None and the setter does nothing. The
        /// value from the format string only takes effect when CreatePort runs. A different value
        /// on an open port closes it (as DataBitPort does); the next open builds the port anew.
        /// </summary>
        public Parity ParityPort
        {
            get
            {
                if (_ComPort != null)
                    return _ComPort.Parity;
                else
                    return Parity.None;
            }
            set
            {
                if (_ComPort != null)
                {
                    if ((ParityPort != value) && IsConnected)
                        SwitchConnection(false);
                    else
                        _ComPort.Parity = value;
                }
            }
        }
        /// <summary>
        /// Reports 8 when no SerialPort exists; the setter follows the same close-or-apply rule as
        /// ParityPort.
        /// </summary>
        public int DataBitPort
        {
            get
            {
                if (_ComPort != null)
                    return _ComPort.DataBits;
                else
                    return 8;
            }
            set
            {
                if (_ComPort != null)
                {
                    if ((DataBitPort != value) && IsConnected)
                        SwitchConnection(false);
                    else
                        _ComPort.DataBits = value;
                }
            }
        }

        /// <summary>
        /// Shorthand for a serial connection with the default 8N1 format.
        /// </summary>
        public IOStream(string name, int speed_port, int readTimeout, int writeTimeout = 1000) :
            this(ConnectionType.COMPort, name, speed_port, readTimeout, writeTimeout)
        { }
        public IOStream(ConnectionType type, string name, int speed_port, int readTimeout, int writeTimeout = 1000, string Format = "8N1")
        {
            _CType = type;
            _name = name;
            _speed_port = speed_port;
            _ReadTimeout = readTimeout;
            _WriteTimeout = writeTimeout;
            _format = Format;
            ConstantlyListen = false;

            // Created without a due time, so it does not fire until StartReadTimout schedules it.
            _timer = new Timer(DoneReadTimeout);
        }

        public bool Open()
        {
            return SwitchConnection(true);
        }
        public void Close()
        {
            SwitchConnection(false);
        }

        /// <summary>
        /// SwitchConnection(false) also uses this as its close path, so it must leave the object
        /// reopenable. Fields are nulled, and answerWait is cleared so a pending Query_Execution
        /// loop ends. The worker is only asked to cancel and stops at its next check of
        /// CancellationPending.
        /// </summary>
        public void Dispose()
        {
            if (threadRead != null)
            {
                threadRead.CancelAsync();
                threadRead.Dispose();
            }
            if (_reader != null)
                _reader.Close();
            if (_writer != null)
                _writer.Close();
            if (_ComPort != null)
                _ComPort.Close();
            if (_tcpClient != null)
                _tcpClient.Close();
            _reader = null;
            _writer = null;
            _ComPort = null;
            _tcpClient = null;
            answerWait = false;
            _timer.Dispose();
            GC.Collect();
        }

        /// <summary>
        /// Builds the transport, its reader and writer, and starts the read worker. On failure it
        /// reports through OnError, nulls the transport and returns false without starting the
        /// worker.
        /// </summary>
        private bool CreatePort()
        {
            if (_CType == ConnectionType.COMPort)
            {
                try
                {
                    _ComPort = new SerialPort(_name, _speed_port);
                    _ComPort.DtrEnable = true;
                    _ComPort.RtsEnable = true;
                    _ComPort.Open();
                    _ComPort.WriteTimeout = WriteTimeout;
                    // Only the parity part of the format is used: "8O1" gives Odd, "8E1" gives
                    // Even, and any other string gives None. Data bits and stop bits stay at the
                    // SerialPort defaults.
                    switch (_format)
                    {
                        case "8O1": _ComPort.Parity = Parity.Odd; break;
                        case "8E1": _ComPort.Parity = Parity.Even; break;
                        default: _ComPort.Parity = Parity.None; break;
                    }
                    _reader = new PortsReader(_ComPort, _ComPort.BaseStream, Encoding.ASCII);
                    _writer = new BinaryWriter(_ComPort.BaseStream, Encoding.ASCII);
                    // A closure detected by the reader is routed to _reader_Closed, which tears
                    // this object down.
                    _reader.Closed += new EventHandler<EventArgs>(_reader_Closed);
                    // Dispose disposes the previous timer, so each open needs a fresh one.
                    _timer = new Timer(DoneReadTimeout);
                }
                catch (Exception ex_port)
                {
                    OnError(new EventMsgArgs(ex_port.Message, 0));
                    _ComPort = null;
                    return false;
                }
            }
            else
                try
                {
                    // SpeedPort serves as the TCP port number here.
                    _tcpClient = new TcpClient(_name, SpeedPort);
                    _tcpClient.SendTimeout = WriteTimeout;
                    _reader = new PortsReader(_tcpClient, _tcpClient.GetStream(), Encoding.ASCII);
                    _writer = new BinaryWriter(_tcpClient.GetStream(), Encoding.ASCII);
                    _reader.Closed += new EventHandler<EventArgs>(_reader_Closed);
                    _timer = new Timer(DoneReadTimeout);
                }
                catch (Exception ex_conn)
                {
                    OnError(new EventMsgArgs(ex_conn.Message, 0));
                    _tcpClient = null;
                    return false;
                }
            
            threadRead = new BackgroundWorker();
            threadRead.WorkerSupportsCancellation = true;
            threadRead.DoWork += new DoWorkEventHandler(threadRead_DoWork);
            threadRead.RunWorkerAsync();
            return true;
        }

        /// <summary>
        /// Runs on the reader's timer thread, or on the worker when Available throws; closes
        /// everything and then raises PortClosed.
        /// </summary>
        void _reader_Closed(object sender, EventArgs e)
        {
            SwitchConnection(false);
            OnPortClosed();
        }

        void threadRead_DoWork(object sender, DoWorkEventArgs e)
        {
            DateTime scavengerDate = DateTime.Now;
            // The loop runs continuously while the connection is open; Utils.DoEvents pumps the UI
            // loop, or yields 1 ms when this thread has none.
            while (!threadRead.CancellationPending)
            {
                if (ConstantlyListen || answerWait)
                {
                    scavengerDate = DateTime.Now;
                    // Bytes are read only while listening or awaiting an answer; otherwise serial
                    // input is discarded further down.
                    if (_reader.Available > 0)
                        lock (_buffer)
                        {
                            byte[] newData = new byte[0];
                            try
                            {
                                // A failed read is reported and adds no bytes, so _buffer only
                                // grows by what was actually read.
                                newData = _reader.ReadBytes(_reader.Available);
                                OnReaded(new EventBufferArgs(newData, false, Serial));
                            }
                            catch (Exception ex_read)
                            {
                                OnError(new EventMsgArgs(ex_read.Message, Serial));
                                newData = new byte[0];
                            }

                            _buffer.AddRange(newData);
                        }
                }
                else
                    if (_reader.Available > 0)
                        _reader.DiscardBuffer();
                Scavenger(ref scavengerDate);
                Utils.DoEvents();
            }
        }

        /// <summary>
        /// While listening, the caller resets scavengerDate on each pass, so the elapsed-time test
        /// can only be met when a single pass takes longer than ScavengerPeriod. Once neither flag
        /// is set, the buffer is cleared on every pass.
        /// </summary>
        private void Scavenger(ref DateTime scavengerDate)
        {
            if (((DateTime.Now - scavengerDate).TotalMilliseconds > ScavengerPeriod) ||
                (!ConstantlyListen && !answerWait))
                lock (_buffer)
                {
                    _buffer.Clear();
                    scavengerDate = DateTime.Now;
                }
        }

        /// <summary>
        /// Opening when already connected returns true and raises no event. Any other call clears
        /// the error state, then either opens via CreatePort (returning false if that fails) or
        /// closes via Dispose, and raises StateConnectionChange with the requested state. Closing
        /// an already closed stream still runs Dispose and raises the event.
        /// </summary>
        private bool SwitchConnection(bool value)
        {
            if (value && IsConnected)
                return true;
            else
            {
                _error = false;
                _errormsg = "";

                if (value)
                {
                    if (!CreatePort()) return false;
                }
                else
                {
                    Dispose();
                }
                OnSwitchConnection(new EventSwitchArgs(value));
                return true;
            }
        }

        /// <summary>
        /// A period of -1 makes DoneReadTimeout run once: with a ReadTimeout of 2000 it fires 2 s
        /// after arming unless StopReadTimout cancels it first.
        /// </summary>
        private void StartReadTimout(int timeout)
        {
            _timer.Change(timeout, -1);
            answerWait = true;
        }

        private void StopReadTimout()
        {
            answerWait = false;
            _timer.Change(-1, -1);
        }

        /// <summary>
        /// Runs on a thread-pool thread; clearing answerWait lets the wait loop in Query_Execution
        /// exit without a match.
        /// </summary>
        private void DoneReadTimeout(object state)
        {
            answerWait = false;
            OnError(new EventMsgArgs("Закончилось время ожидания ответа.", 0));
        }

        /// <summary>
        /// Writes raw bytes with no answer wait and no Writed event, opening the connection first
        /// if needed; failures surface only through Error and IsError.
        /// </summary>
        public void SendBytes(byte[] data)
        {
            _error = false;
            _errormsg = "";
            if (!IsConnected)
                if (!SwitchConnection(true))
                    return;
            try
            {
                _writer.Write(data);
            }
            catch (Exception ex_send)
            {
                OnError(new EventMsgArgs(ex_send.Message, 0));
            }
        }

        /// <summary>
        /// Serialises queries by waiting until any previous answer wait ends, then opens the
        /// connection if needed and writes the request. When wait_answer is set, it polls _buffer
        /// until Query.CheckAnswer accepts a frame or answerWait is cleared by timeout or error.
        /// Returns null when opening or writing fails or when no answer is wanted.
        /// </summary>
        public IDravonexProtocol Query_Execution(IDravonexProtocol Query, bool wait_answer = true, bool anotherNet = false, int destAdr = -1, bool repeat = false)
        {
            while (answerWait)
                Utils.DoEvents();

            IDravonexProtocol answer = null;
            _error = false;
            _errormsg = "";

            if (!IsConnected)
                if (!SwitchConnection(true))
                    return null;

            // For a Bin2 request sent without waiting, the Bin2-specific overload of GetBytes4Send
            // is used; every other case calls the common one.
            byte[] sendData = (Query is Bin2) && (!wait_answer) ? ((Bin2)Query).GetBytes4Send(true, 0, true) : Query.GetBytes4Send(true);
            try
            {
                // The timer is armed before the write, so the timeout also covers the write
                // itself.
                if (wait_answer) StartReadTimout(ReadTimeout);
                _writer.Write(sendData);
                
                OnWrited(new EventBufferArgs(sendData, repeat, Serial));
            }
            catch (Exception ex_send)
            {
                OnError(new EventMsgArgs(ex_send.Message, 0));
                return null;
            }
            // Catches any error raised through OnError since the flags were cleared, including one
            // reported by the read worker in the meantime.
            if (IsError) return null;

            if (!wait_answer)
            {
                answerWait = false;
                return null;
            }
            int start = 0, len = 0;
            int cnt = 0;
            bool flag = false;
            int repeater = 0;
            while (answerWait)
            {
                // CheckAnswer reruns only when the buffer has grown since the last check. It gets
                // a snapshot taken under the lock and reports the matched frame's start and
                // length.
                if (_buffer.Count > cnt)
                {
                    lock (_buffer)
                    {
                        cnt = _buffer.Count;
                        flag = Query.CheckAnswer(_buffer.ToArray(), out start, out len, out answer, anotherNet, destAdr);
                    }
                }
                if (flag)
                    break;
                Thread.Sleep(50);
                Utils.DoEvents();
                repeater++;
            }
            if (flag)
            {
                StopReadTimout();
                // Only the matched bytes are removed, so data around them stays for later queries.
                // For example, with 12 buffered bytes, start 2 and len 8, indices 2 to 9 go and 4
                // bytes remain. The count check skips removal if Scavenger has shrunk the buffer
                // meanwhile.
                lock (_buffer)
                {
                    if (_buffer.Count >= (start + len))
                        _buffer.RemoveRange(start, len);
                }
            }
            return answer;
        }

        public event EventHandler PortClosed;

        protected virtual void OnPortClosed()
        {
            if (PortClosed != null)
                PortClosed(this, EventArgs.Empty);
        }
        /// <summary>
        /// Records the message for IsError and ErrorMessage and clears answerWait, so any wait in
        /// Query_Execution ends, before raising Error.
        /// </summary>
        protected virtual void OnError(EventMsgArgs e)
        {
            _error = true;
            _errormsg = e.Message;
            answerWait = false;
            if (Error != null)
                Error(this, e);
        }
        /// <summary>
        /// Reuses the terminal window if one is still open; otherwise creates a new one bound to
        /// this stream.
        /// </summary>
        public void ShowTerminal()
        {
            if ((_terminal != null) && (!_terminal.IsDisposed))
            {
                _terminal.Show();
                _terminal.Activate();
            }
            else
            {
                _terminal = new Terminal(this);
                _terminal.Show();
            }
        }
        public void CloseTerminal()
        {
            if ((_terminal != null) && (!_terminal.IsDisposed))
                _terminal.Close();
            _terminal = null;
        }
    }
}
