/*
 * Serializable pair of a device id and a date. The date travels as a short date string, and text
 * that does not parse sets Date to DateTime.MinValue.
 */
using DevExpress.Xpo.DB;
using PowerExt;
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace PowerHttpServer.Controllers
{
    [DataContract]
    public struct DeviceOnDate
    {
        [DataMember]
        public int id { readonly get; set; }
        public DateTime Date;
        [DataMember]
        public string date { get { return Date.ToShortDateString(); } set { if (!DateTime.TryParse(value, out Date)) Date = DateTime.MinValue; } }
    }
}
