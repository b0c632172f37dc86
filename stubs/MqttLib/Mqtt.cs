// Stand-in for MqttLib (an MQTT client library, not served): a small MQTT 3.1.1 client over TCP
// that connects, publishes with QoS 0 or 1 (waiting for the PUBACK) and disconnects.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MqttLib.Packets;

namespace MqttLib
{
    public enum QoS
    {
        BestEfforts = 0,
        AtLeastOnce = 1
    }

    /// <summary>Message body; a string goes as UTF-8.</summary>
    public class MqttPayload
    {
        public MqttPayload(string text) { Data = Encoding.UTF8.GetBytes(text); }

        public byte[] Data { get; private set; }

        public static implicit operator MqttPayload(string text)
        {
            return new MqttPayload(text);
        }
    }

    public interface IMqtt
    {
        /// <summary>Connects to the broker; IsConnected tells whether it accepted.</summary>
        void Connect(bool cleanStart);
        bool IsConnected { get; }
        /// <summary>Publishes a message and gives its packet id (0 for QoS 0).</summary>
        ulong Publish(string topic, MqttPayload payload, QoS qos, bool retained);
        void Disconnect();
    }

    public static class MqttClientFactory
    {
        /// <param name="connString">Broker address "tcp://host:port".</param>
        public static IMqtt CreateClient(string connString, string clientId)
        {
            return new MqttClient(new Uri(connString), clientId);
        }
    }

    internal class MqttClient : IMqtt
    {
        private const ushort KeepAliveSeconds = 60;
        private const int TimeoutMs = 10000;
        private readonly Uri broker;
        private readonly string clientId;
        private TcpClient tcp;
        private NetworkStream stream;
        private ushort lastPacketId;

        internal MqttClient(Uri broker, string clientId)
        {
            if (broker.Scheme != "tcp") throw new ArgumentException("Ожидается адрес tcp://хост:порт", "connString");
            this.broker = broker;
            this.clientId = clientId;
        }

        public bool IsConnected { get; private set; }

        public void Connect(bool cleanStart)
        {
            if (IsConnected) return;
            try
            {
                tcp = new TcpClient();
                tcp.Connect(broker.Host, broker.IsDefaultPort || broker.Port < 0 ? 1883 : broker.Port);
                tcp.ReceiveTimeout = tcp.SendTimeout = TimeoutMs;
                stream = tcp.GetStream();
                MqttPacket.Connect(clientId, cleanStart, KeepAliveSeconds).WriteTo(stream);
                MqttPacket ack = MqttPacket.ReadFrom(stream);
                // CONNACK return code 0: accepted.
                IsConnected = ack.Type == PacketType.ConnAck && ack.Body.Length == 2 && ack.Body[1] == 0;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                // An unreachable or silent broker is a refused connection: the callers read
                // IsConnected.
                IsConnected = false;
            }
            if (!IsConnected) Close();
        }

        public ulong Publish(string topic, MqttPayload payload, QoS qos, bool retained)
        {
            if (!IsConnected) throw new InvalidOperationException("Нет соединения с брокером MQTT");
            ushort id = 0;
            if (qos != QoS.BestEfforts)
            {
                lastPacketId = (ushort)(lastPacketId == ushort.MaxValue ? 1 : lastPacketId + 1);
                id = lastPacketId;
            }
            MqttPacket.Publish(topic, payload.Data, (int)qos, retained, id).WriteTo(stream);
            if (qos == QoS.AtLeastOnce)
            {
                // Wait for the PUBACK of this message; a lost connection or the read timeout throws.
                MqttPacket answer;
                do answer = MqttPacket.ReadFrom(stream);
                while (answer.Type != PacketType.PubAck || answer.PacketId != id);
            }
            return id;
        }

        public void Disconnect()
        {
            if (IsConnected)
                MqttPacket.Disconnect().WriteTo(stream);
            Close();
        }

        private void Close()
        {
            IsConnected = false;
            if (tcp != null) tcp.Close();
            tcp = null;
            stream = null;
        }
    }
}
