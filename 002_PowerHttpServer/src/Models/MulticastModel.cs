/*
 * Copies a multicast group's id, name, devaddr and the two key strings into a serializable model.
 * The group's nwskey becomes nwkskey here, and crc is 0 after construction because nothing in this
 * class sets it otherwise.
 */
using System;
using PowerExt;
using System.Net.Http.Formatting;
using System.Runtime.Serialization;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class MulticastModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int id;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string devaddr;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string nwkskey;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string appskey;
        [System.Runtime.Serialization.DataMemberAttribute]
        public UInt16 crc;
        public MulticastModel(acc_groups group)
        {
            id = group.id;
            name = group.Name;
            devaddr = group.devaddr;
            nwkskey = group.nwskey;
            appskey = group.appskey;
            crc = 0;
        }
    }
}
