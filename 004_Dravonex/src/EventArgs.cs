/*
 * Event argument types for the stream: a text message with a request serial, a connection state
 * change, and a byte buffer sent or received with a repeat flag and serial. Every value is set
 * once in the constructor, and the byte array is kept by reference, not copied.
 */
using System;

namespace Dravonex
{
    /// <summary>
    /// Сообщение (ошибка или отладка) с порядковым номером запроса
    /// </summary>
    public class EventMsgArgs : EventArgs
    {
        public string Message { get; private set; }
        public uint Serial { get; private set; }

        public EventMsgArgs(string message, uint serial)
        {
            Message = message;
            Serial = serial;
        }
    }

    /// <summary>
    /// Состояние подключения
    /// </summary>
    public class EventSwitchArgs : EventArgs
    {
        public bool Connected { get; private set; }

        public EventSwitchArgs(bool connected)
        {
            Connected = connected;
        }
    }

    /// <summary>
    /// Переданные или принятые байты
    /// </summary>
    public class EventBufferArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        /// <summary>
        /// Terminal prints a buffer with this flag set behind "&gt;&gt; " instead of "&gt; ".
        /// </summary>
        public bool Repeat { get; private set; }
        public uint Serial { get; private set; }

        public EventBufferArgs(byte[] data, bool repeat, uint serial)
        {
            Data = data;
            Repeat = repeat;
            Serial = serial;
        }
    }
}
