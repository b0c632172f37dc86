using System.Runtime.Serialization;
using PowerExt;

namespace PowerHttpServer.Models
{
    /// <summary>
    /// Lamp setup as sent to clients; lamp_count and lamp_power are unsigned, so they cannot be
    /// negative.
    /// </summary>
    [DataContract]
    public class SetupModel
    {
        [DataMember]
        public uint id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string producer { get; set; }
        [DataMember]
        public uint lamp_count { get; set; }
        [DataMember]
        public uint lamp_power { get; set; }
        [DataMember]
        public string type { get; set; }
    }
}
