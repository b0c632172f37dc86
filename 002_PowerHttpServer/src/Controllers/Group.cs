/*
 * Serializable node of a device tree keyed by postal address: each node carries coordinates,
 * nested child groups and a device list, and callers bump count once for each device they add.
 */
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PowerHttpServer.Controllers
{
    [DataContract]
    public class Group
    {
        [DataMember]
        public string name;
        [DataMember]
        public string type;
        [DataMember]
        public string devaddr;

        [DataMember]
        public int address_id;
        [DataMember]
        public double latitude;
        [DataMember]
        public double longitude;
        [DataMember]
        public int count;
        [DataMember]
        public List<Group> groups = new List<Group>();
        [DataMember]
        public List<object> devices = new List<object>();

        public Group() { }

        /// <summary>
        /// Copies an address record into an "address" node; a missing latitude or longitude becomes
        /// 0.
        /// </summary>
        public Group(PowerExt.acc_PostAdress adr)
        {
            address_id = adr.Id_PostAdress;
            name = adr.Name;
            type = "address";
            latitude = adr.Latitude.GetValueOrDefault();
            longitude = adr.Longitude.GetValueOrDefault();
            devaddr = adr.Code;
        }
    }
}
