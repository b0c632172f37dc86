// Stand-in for a SmartOn electricity meter on a TCP line (the device that Dravonex.Devices.SmartOn talks to):
// Bin2 frames on loopback, answers computed from the request and the meter's simulated state.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SmartOnMeter
{
    /// <summary>Bin2 framing: 1B 01|02 stuff(DS SS ID CODE LEN16 DATA CRC16) 1B 00.</summary>
    public static class Bin2Frame
    {
        public static ushort Crc(IList<byte> b, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        public static byte[] Encode(byte ds, byte ss, byte id, byte code, byte[] data)
        {
            var body = new List<byte> { ds, ss, id, code, (byte)data.Length, (byte)(data.Length >> 8) };
            body.AddRange(data);
            ushort crc = Crc(body, body.Count);
            body.Add((byte)crc);
            body.Add((byte)(crc >> 8));
            var frame = new List<byte> { 0x1B, 0x01 };
            for (int i = 0; i < body.Count; i++)
            {
                if (i > 0 && body[i - 1] == 0x1B && (body[i] < 0x03 || body[i] == 0x53))
                    frame.Add(0x53);
                frame.Add(body[i]);
            }
            frame.Add(0x1B);
            frame.Add(0x00);
            return frame.ToArray();
        }

        /// <summary>Unstuffed body (DS..DATA) of a frame without brackets, or null if the length or CRC is wrong.</summary>
        public static byte[] Decode(List<byte> stuffed)
        {
            var b = new List<byte>();
            for (int i = 0; i < stuffed.Count; i++)
                if (!(i > 0 && stuffed[i - 1] == 0x1B && stuffed[i] == 0x53))
                    b.Add(stuffed[i]);
            if (b.Count < 8 || b.Count != 8 + (b[4] | b[5] << 8)) return null;
            if (Crc(b, b.Count - 2) != (b[b.Count - 2] | b[b.Count - 1] << 8)) return null;
            return b.GetRange(0, b.Count - 2).ToArray();
        }
    }

    /// <summary>A SmartOn meter: session with key/code, version, serial, configuration, clock and current readings.</summary>
    public class Meter : IDisposable
    {
        public byte Address = 5;
        public uint Serial = 12345678;
        public string Version = "SmartOn 3.62";
        public uint Revision = 362;
        public bool Kind100A = false;
        public string UserPass = "01010101", AdminPass = "02020202";
        /// <summary>Simulated load: volts, amperes, power factor, hertz.</summary>
        public decimal Voltage = 230.15m, Current = 4.321m, PowerFactor = 0.950m, Frequency = 50.00m;
        /// <summary>The next so many readings requests are answered "busy" (code 5).</summary>
        public int Busy;
        /// <summary>Requests with this code get no answer (-1: every request is answered).</summary>
        public int Silent = -1;
        public int Port { get; private set; }
        public event Action<string> Log;

        readonly TcpListener _listener;
        readonly object _sync = new object();
        TimeSpan _clockOffset = TimeSpan.Zero;
        int? _session;                        // open access level
        DateTime _sessionUntil;
        int _pendingLevel = -1;
        byte[] _key = new byte[4];
        readonly decimal[] _activeWh = new decimal[5], _reactiveWh = new decimal[5];   // [0] total, [1..4] tariffs
        DateTime _lastTick = DateTime.Now;

        public Meter(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public DateTime Clock { get { return DateTime.Now + _clockOffset; } }

        public Meter Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose() { _listener.Stop(); }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }       // listener stopped
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var buf = new List<byte>();
                var chunk = new byte[1024];
                int n;
                try
                {
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++) buf.Add(chunk[i]);
                        byte[] reply;
                        while ((reply = NextReply(buf)) != null)
                            if (reply.Length > 0) stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException) { }   // peer gone
            }
        }

        /// <summary>Takes the first complete frame off buf; returns its reply (empty if none is due), or null if no frame is complete.</summary>
        byte[] NextReply(List<byte> buf)
        {
            int start = -1;
            for (int i = 1; i < buf.Count; i++)
                if (buf[i - 1] == 0x1B && (buf[i] == 0x01 || buf[i] == 0x02)) { start = i - 1; break; }
            if (start < 0) { if (buf.Count > 1) buf.RemoveRange(0, buf.Count - 1); return null; }
            int end = -1;
            for (int i = start + 3; i < buf.Count; i++)
                if (buf[i - 1] == 0x1B && buf[i] == 0x00) { end = i; break; }
            if (end < 0) return null;
            bool noAnswer = buf[start + 1] == 0x02;
            byte[] req = Bin2Frame.Decode(buf.GetRange(start + 2, end - start - 3));
            buf.RemoveRange(0, end + 1);
            if (req == null) { Say("кадр отброшен: неверная длина или CRC"); return new byte[0]; }
            if (req[0] != Address && req[0] != 0xFF) return new byte[0];
            byte code = req[3];
            var data = new byte[req.Length - 6];
            Array.Copy(req, 6, data, 0, data.Length);
            byte result;
            byte[] answer;
            lock (_sync) answer = Execute(code, data, out result);
            Say(string.Format("запрос {0:X2} [{1}] -> код {2}, {3} байт", code, BitConverter.ToString(data), result, answer.Length));
            if (noAnswer || code == Silent) return new byte[0];
            return Bin2Frame.Encode(req[1], Address, (byte)(0x40 | (req[2] & 0x3F)), result, answer);
        }

        void Say(string text) { var log = Log; if (log != null) log(text); }

        byte[] Execute(byte code, byte[] data, out byte result)
        {
            result = 0;
            if (_session.HasValue && DateTime.Now > _sessionUntil) _session = null;
            if (_session.HasValue) _sessionUntil = DateTime.Now.AddSeconds(60);
            switch (code)
            {
                case 0x0A:   // version text, or the revision with {01}
                    return data.Length > 0 && data[0] == 1 ? BitConverter.GetBytes(Revision) : Encoding.ASCII.GetBytes(Version);
                case 0x03:   // serial number
                    return BitConverter.GetBytes(Serial);
                case 0x04:   // secondary address {net, 0x32, serial}: taken if the serial is this meter's
                    if (data.Length == 6 && BitConverter.ToUInt32(data, 2) == Serial) Address = data[0];
                    else if (data.Length != 0) result = 2;
                    return new byte[0];
                case 0x05:   // network address kept for secondary addressing: none
                    return new byte[] { 0 };
                case 0x44:   // configuration: bit 3 = 100 A
                    return new byte[] { (byte)(Kind100A ? 0x08 : 0x00) };
                case 0xA1:
                    return OpenSession(data, ref result);
                case 0x02:   // set the clock, BCD YY MM DD hh mm ss
                    if (!_session.HasValue) { result = 8; return new byte[0]; }
                    if (data.Length != 6) { result = 2; return new byte[0]; }
                    var d = new int[6];
                    for (int i = 0; i < 6; i++) d[i] = (data[i] >> 4) * 10 + (data[i] & 0x0F);
                    try { _clockOffset = new DateTime(2000 + d[0], d[1], d[2], d[3], d[4], d[5]) - DateTime.Now; }
                    catch (ArgumentOutOfRangeException) { result = 2; }
                    return new byte[0];
                case 0xC2:
                    if (Busy > 0) { Busy--; result = 5; return new byte[0]; }
                    return Readings(data);
                default:
                    result = 7;
                    return new byte[0];
            }
        }

        byte[] OpenSession(byte[] data, ref byte result)
        {
            if (data.Length == 1)
            {
                if (data[0] > 1) { result = 2; return new byte[0]; }
                bool open = _session.HasValue && _session.Value >= data[0];
                _pendingLevel = open ? -1 : data[0];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(_key);
                return new byte[] { (byte)(open ? 1 : 0), _key[0], _key[1], _key[2], _key[3] };
            }
            if (data.Length != 4 || _pendingLevel < 0) { result = 2; return new byte[0]; }
            byte[] expected = AccessCode(_key, _pendingLevel == 1 ? AdminPass : UserPass);
            for (int i = 0; i < 4; i++)
                if (data[i] != expected[i]) { result = 8; _pendingLevel = -1; return new byte[0]; }
            _session = _pendingLevel;
            _sessionUntil = DateTime.Now.AddSeconds(60);
            _pendingLevel = -1;
            return new byte[0];
        }

        /// <summary>x = b + rotl(x, 9) over k0..k3 and the password bytes p3..p0; sent low byte first.</summary>
        static byte[] AccessCode(byte[] key, string pass)
        {
            var p = new byte[4];
            for (int i = 0; i < 4; i++) p[i] = Convert.ToByte(pass.Substring(i * 2, 2), 16);
            uint x = 0;
            foreach (byte b in new[] { key[0], key[1], key[2], key[3], p[3], p[2], p[1], p[0] })
                x = b + (x << 9 | x >> 23);
            return new[] { (byte)x, (byte)(x >> 8), (byte)(x >> 16), (byte)(x >> 24) };
        }

        /// <summary>Tariff 1 from 07:00 to 23:00, tariff 2 at night.</summary>
        int Tariff(DateTime t) { return t.Hour >= 7 && t.Hour < 23 ? 1 : 2; }

        /// <summary>
        /// Reply to 0xC2: clock (6 BCD bytes), mask length, mask, then the requested values in index order:
        /// 0..20 four bytes (energies in Wh), 21..28 two bytes, 29..32 one byte.
        /// </summary>
        byte[] Readings(byte[] mask)
        {
            decimal s = Voltage * Current;                      // VA
            decimal p = s * PowerFactor;                        // W
            decimal q = s * (decimal)Math.Sqrt((double)(1 - PowerFactor * PowerFactor));
            DateTime now = Clock;
            decimal hours = (decimal)(DateTime.Now - _lastTick).TotalHours;
            _lastTick = DateTime.Now;
            int tariff = Tariff(now);
            _activeWh[0] += p * hours; _activeWh[tariff] += p * hours;
            _reactiveWh[0] += q * hours; _reactiveWh[tariff] += q * hours;

            var reply = new List<byte>();
            foreach (int v in new[] { now.Year - 2000, now.Month, now.Day, now.Hour, now.Minute, now.Second })
                reply.Add((byte)(v / 10 << 4 | v % 10));
            reply.Add((byte)mask.Length);
            reply.AddRange(mask);
            for (int i = 0; i < mask.Length * 8 && i <= 32; i++)
            {
                if ((mask[i / 8] & (1 << (i % 8))) == 0) continue;
                if (i < 21)
                {
                    decimal wh = i == 0 ? 0 : i <= 5 ? _activeWh[i - 1] : i <= 10 ? 0 : i <= 15 ? _reactiveWh[i - 11] : 0;
                    reply.AddRange(BitConverter.GetBytes((uint)Math.Round(wh)));   // [0] status word: no faults
                }
                else if (i < 29)
                {
                    decimal iScale = Kind100A ? 0.002m : 0.001m;
                    decimal[] v = { Voltage / 0.01m, Current / iScale, Current / iScale, Frequency / 0.01m, p / 1000 / 0.001m, q / 1000 / 0.001m, s / 1000 / 0.001m, PowerFactor / 0.001m };
                    reply.AddRange(BitConverter.GetBytes((ushort)(int)Math.Round(v[i - 21])));   // I0 = I: no leakage
                }
                else
                    reply.Add((byte)(i == 29 ? (now.Month >= 4 && now.Month <= 10 ? 1 : 0)
                                   : i == 30 ? (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday ? 1 : 0)
                                   : i == 31 ? tariff : (_session.HasValue ? 1 : 0)));
            }
            return reply.ToArray();
        }
    }
}
