/*
 * Contract for a client of a Lora server. Init takes a host and credentials, then callers read and
 * change devices, multicast groups and profiles, send queue items and set device locations. Error
 * exposes a failure text.
 */
using PowerExt;
using PowerHttpServer.Queue;

namespace PowerHttpServer
{
    /// <summary>
    ///     Клиент Lora-сервера (DravonexLoraWAN, ERTelecom, DravonexApi)
    /// </summary>
    public interface IDigestAuthFixer
    {
        string Error { get; set; }

        bool Init(string host, string user, string password);

        string GrabResponse(string dir, string Method = "GET", string data = null, bool multicast = false);

        bool SetMulticast(Multicast multicast);

        bool DeleteMulticast(string devaddr);

        Multicast[] GetMulticasts(string devaddr = null);

        Device[] GetDevices(string devaddr);

        bool SetDevice(Device device);

        LoraProfiles GetLoraProfiles(string devaddr);

        bool SendMessage(QueueItem item);

        void SetLocation(acc_RealDevice real);
    }
}
