using System.Windows.Forms;

namespace Dravonex
{
    /// <summary>
    /// Тип подключения
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Именованный канал
        /// </summary>
        Pipe,

        /// <summary>
        /// COM-порт
        /// </summary>
        COMPort,

        /// <summary>
        /// Сокет
        /// </summary>
        Socket
    }
}
