// Stand-in for MqttLib.Packets (the packets of the MqttLib MQTT client library, not served):
// writing and reading the MQTT 3.1.1 control packets the client uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MqttLib.Packets
{
    public enum PacketType : byte
    {
        Connect = 1,
        ConnAck = 2,
        Publish = 3,
        PubAck = 4,
        Disconnect = 14
    }

    /// <summary>A control packet: its type, the flags of the fixed header and its body.</summary>
    public class MqttPacket
    {
        public PacketType Type { get; private set; }
        public byte Flags { get; private set; }
        public byte[] Body { get; private set; }

        public MqttPacket(PacketType type, byte flags, byte[] body)
        {
            Type = type;
            Flags = flags;
            Body = body;
        }

        public static MqttPacket Connect(string clientId, bool cleanStart, ushort keepAliveSeconds)
        {
            var body = new List<byte>();
            AddString(body, "MQTT");
            body.Add(4);                                  // protocol level 3.1.1
            body.Add((byte)(cleanStart ? 0x02 : 0x00));   // connect flags: no will, user or password
            body.Add((byte)(keepAliveSeconds >> 8));
            body.Add((byte)keepAliveSeconds);
            AddString(body, clientId);
            return new MqttPacket(PacketType.Connect, 0, body.ToArray());
        }

        public static MqttPacket Publish(string topic, byte[] payload, int qos, bool retained, ushort packetId)
        {
            var body = new List<byte>();
            AddString(body, topic);
            if (qos > 0)
            {
                body.Add((byte)(packetId >> 8));
                body.Add((byte)packetId);
            }
            body.AddRange(payload);
            return new MqttPacket(PacketType.Publish, (byte)((qos << 1) | (retained ? 1 : 0)), body.ToArray());
        }

        public static MqttPacket Disconnect()
        {
            return new MqttPacket(PacketType.Disconnect, 0, new byte[0]);
        }

        /// <summary>Packet id of a PUBACK.</summary>
        public ushort PacketId
        {
            get { return (ushort)((Body[0] << 8) | Body[1]); }
        }

        public void WriteTo(Stream stream)
        {
            var bytes = new List<byte> { (byte)(((byte)Type << 4) | Flags) };
            int length = Body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                bytes.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            bytes.AddRange(Body);
            stream.Write(bytes.ToArray(), 0, bytes.Count);
            stream.Flush();
        }

        public static MqttPacket ReadFrom(Stream stream)
        {
            byte first = ReadByte(stream);
            int length = 0, shift = 0;
            byte digit;
            do
            {
                if (shift > 21) throw new IOException("Неверная длина пакета MQTT");
                digit = ReadByte(stream);
                length |= (digit & 0x7F) << shift;
                shift += 7;
            } while ((digit & 0x80) != 0);
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new EndOfStreamException("Соединение с брокером MQTT закрыто");
                read += n;
            }
            return new MqttPacket((PacketType)(first >> 4), (byte)(first & 0x0F), body);
        }

        private static byte ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException("Соединение с брокером MQTT закрыто");
            return (byte)b;
        }

        private static void AddString(List<byte> body, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            if (bytes.Length > ushort.MaxValue) throw new ArgumentException("Строка длиннее 65535 байт");
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }
    }
}
