/*
 * Holds a numbered scene of timed on/off events and encodes it to bytes: one full array used for
 * the CRC, and a sequence of size-limited packets for LoRa. Each event takes two bytes: the
 * minutes, with the top bit set when the event switches on, followed by the hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpo;

namespace PowerHttpServer
{
    class Scene
    {
        public byte index { get; set; }
        public byte count_events { get { return (byte)events.Count; } }
        public List<Scene_Event> events { get; set; }

        internal Scene(byte ind)
        {
            index = ind;
            events = new List<Scene_Event>();
        }

        public byte[] ConvertToArray()
        {
            List<byte> list = new List<byte>();
            list.Add(this.count_events);
            foreach (var scene_event in this.events)
            {
                // Minutes stay below 60, so bit 7 is free for the on flag. For example, 18:30 on
                // becomes 0x9E (30 | 0x80) followed by 0x12; the days part of the TimeSpan is
                // dropped.
                list.Add((byte)((byte)scene_event.time.Minutes | (scene_event.on ? 0x80 : 0x00)));
                list.Add((byte)scene_event.time.Hours);
            }
            return list.ToArray();
        }

        public byte CalculeteCRC()
        {
            // The CRC is computed over the count byte plus all event bytes.
            Dravonex.Checksums.DallasCRC8 dallas = new Dravonex.Checksums.DallasCRC8(ConvertToArray());
            return dallas.getResult();
        }

        ///<summary>Преобразование сценариев в массив байт для беспроводной передачи Lora в режиме защиты данных</summary> 
        public IEnumerable<byte[]> Lora_message(byte length)
        {
            byte shift = 0;
            // Each packet has three header bytes (scene index, offset of its first event, total
            // event count), and the remaining space holds two-byte events. With length 42 that
            // gives 19 events per packet, so 25 events need 2 packets of 19 and 6. The length must
            // be at least 5, otherwise events_per_packet is 0 and the division throws.
            int events_per_packet = (length-3)/2;
            int packets = (this.count_events) / events_per_packet + ((this.count_events) % events_per_packet > 0 ? 1 : 0);
            for (int i = 0; i < packets; i++)
            {
                List<byte> list = new List<byte>();
                list.Add(this.index);
                list.Add(shift);
                // The last packet carries the remainder; every other packet is full.
                var send_this_packet = (byte)(i==packets-1 ? count_events-shift : events_per_packet);
                list.Add(this.count_events);
                foreach(var scene_event in this.events.Where((e, j)=> j>=shift))
                {
                        list.Add((byte)((byte)scene_event.time.Minutes | (scene_event.on ? 0x80 : 0x00)));
                        list.Add((byte)scene_event.time.Hours);
                        // The offset carries over between packets, so the next packet resumes at
                        // the first event not yet sent, and its offset byte tells the receiver
                        // where that packet's events belong.
                        shift++;
                        if (--send_this_packet == 0) break;
                }
                yield return list.ToArray();
            }
        }

    }

    class Scene_Event
    {
        public TimeSpan time { get; set; }
        public bool on;

        public Scene_Event(TimeSpan time, bool on)
        {
            this.time = time;
            this.on = on;
        }
    }
}
