/*
 * A window that logs a stream's sent bytes, received bytes and errors as timestamped lines and
 * sends bytes typed in hex. It subscribes to the stream's Writed, Readed and Error events on
 * construction and unsubscribes when closed, saving its position to settings. Events may arrive on
 * other threads, so every log line goes through AddLine, which moves the write onto the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Dravonex.Properties;

namespace Dravonex
{
    /// <summary>
    /// Терминал потока: журнал передачи, приёма и ошибок, ручная отправка байт (HEX)
    /// </summary>
    internal class Terminal : Form
    {
        private readonly IOStream _io;
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
        private readonly TextBox _send = new TextBox { Dock = DockStyle.Fill };
        private readonly Button _btnSend = new Button { Text = "Отправить", Dock = DockStyle.Right };

        public Terminal(IOStream io)
        {
            _io = io;
            Text = "Терминал - " + io.PortName_IP + ":" + io.SpeedPort;
            StartPosition = FormStartPosition.Manual;
            Location = Settings.Default.TermLoc;
            Size = new Size(600, 400);
            // WinForms docks controls in reverse order of adding, so the bottom panel and the
            // button, added last, take their edges first and the Fill controls take what remains.
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bottom.Controls.Add(_send);
            bottom.Controls.Add(_btnSend);
            Controls.Add(_log);
            Controls.Add(bottom);
            // Pressing Enter in the send box clicks the send button.
            AcceptButton = _btnSend;
            _btnSend.Click += (s, e) => Send();
            _io.Writed += io_Writed;
            _io.Readed += io_Readed;
            _io.Error += io_Error;
            // Unsubscribing stops the stream from calling into a closed form and from keeping it
            // referenced.
            FormClosed += (s, e) =>
            {
                _io.Writed -= io_Writed;
                _io.Readed -= io_Readed;
                _io.Error -= io_Error;
                Settings.Default.TermLoc = Location;
                Settings.Default.Save();
            };
        }

        void io_Writed(object sender, EventBufferArgs e) { AddLine((e.Repeat ? ">> " : "> ") + Utils.BytesToHexString(e.Data, ' ')); }
        void io_Readed(object sender, EventBufferArgs e) { AddLine("< " + Utils.BytesToHexString(e.Data, ' ')); }
        void io_Error(object sender, EventMsgArgs e) { AddLine("! " + e.Message); }

        private void AddLine(string text)
        {
            // Drops lines before the handle exists or after disposal, since BeginInvoke needs a
            // live handle.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke queues the call to the UI thread without blocking the stream's thread,
            // then re-enters AddLine there.
            if (InvokeRequired) { BeginInvoke(new Action<string>(AddLine), text); return; }
            // Produces lines such as "14:03:07.125 < 01 02".
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
        }

        private void Send()
        {
            // Spaces are removed first, so "01 A0" reaches the helper as "01A0".
            byte[] data = Utils.HexStringToBytes(_send.Text.Replace(" ", ""));
            // Nothing is sent when the text yields no bytes.
            if (data.Length == 0) return;
            _io.SendBytes(data);
            AddLine("> " + Utils.BytesToHexString(data, ' '));
        }
    }
}
