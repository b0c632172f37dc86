/*
 * Flattens a device entity and its point into a serializable DeviceModel, with empty strings,
 * DateTime.MinValue and -1 standing for missing values. The constructor takes the device and
 * optionally the point. The connected list and parent only receive their initial values here, and
 * Child entries summarise devices for that list. type_id and resurs_id are internal, so they are
 * never written out and start at -1.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public partial class DeviceModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int id { get; private set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string serial { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string code { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string type { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime produce_date { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime check_date { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime next_check_date { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string producer { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int address_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string address { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public double latitude { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public double longitude { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int customer_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string customer { get; set; }

        public DeviceModel(acc_RealDevice dev_par, acc_Point pnt)
        {
            // These match the field initializers; a null dev_par returns right after them, leaving
            // id 0 and every string member null.
            type_id = -1;
            resurs_id = -1;
            connected = new List<Child>();
            parent = null;

            if (dev_par == null) return;
            // Reload is called on the device's Session before any of the reads below, so
            // dev_par.Session must be set.
            dev_par.Session.Reload(dev_par, true);
            id = dev_par.Id_RealDevice;
            name = (dev_par.Name ?? "").Trim();
            serial = (dev_par.SERIAL_NUM ?? "").Trim();
            code = (dev_par.code ?? "").Trim();
            type = dev_par.DeviceType == null ? "" : dev_par.DeviceType.Name.Trim();
            produce_date = dev_par.PRODUCT_DATE ?? DateTime.MinValue;
            check_date = dev_par.CHECK_DATE ?? DateTime.MinValue;
            // The next check is CHECK_DATE plus CHECK_PERIOD months, with the period cast to int.
            // A period of 12 moves the date one year on, while a null period adds 0 and leaves it
            // unchanged. With no check date the result is MinValue.
            next_check_date = dev_par.CHECK_DATE == null ? DateTime.MinValue : dev_par.CHECK_DATE.Value.AddMonths((int)dev_par.CHECK_PERIOD.GetValueOrDefault());
            producer = dev_par.PRODUCER == null ? "" : dev_par.PRODUCER.FullName.Trim();
            if (dev_par.Post_Address != null)
            {
                address_id = dev_par.Post_Address.Id_PostAdress;
                address = dev_par.Post_Address.ToFullString();
            }
            else
            {
                address_id = -1;
                address = "";
            }
            // A missing point or customer gives id -1 and an empty name.
            customer_id = pnt?.Id_cusromer == null ? -1 : pnt.Id_cusromer.CustomerID;
            customer = pnt?.Id_cusromer == null ? "" : pnt.Id_cusromer.FullName;
        }
        /// <summary>
        /// These are internal and not data members, so they never appear in the output.
        /// </summary>
        internal int type_id = -1;
        internal int resurs_id = -1;
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<Child> connected = new List<Child>();
        [System.Runtime.Serialization.DataMemberAttribute]
        public DeviceModel parent = null;

        /// <summary>
        /// Leaves every member at its field default, including an empty connected list and a null
        /// parent.
        /// </summary>
        public DeviceModel()
        {
        }

        /// <summary>
        /// Summary of one device as held in the connected list.
        /// </summary>
        public class Child
        {
            [System.Runtime.Serialization.DataMemberAttribute]
            public int id = -1;
            [System.Runtime.Serialization.DataMemberAttribute]
            public int type_id = -1;
            [System.Runtime.Serialization.DataMemberAttribute]
            public string type = string.Empty;
            [System.Runtime.Serialization.DataMemberAttribute]
            public int? address_id = null;
            [System.Runtime.Serialization.DataMemberAttribute]
            public string address = string.Empty;
            [System.Runtime.Serialization.DataMemberAttribute]
            public float start_value = 0;
            [System.Runtime.Serialization.DataMemberAttribute]
            public string serial = string.Empty;

            /// <summary>
            /// dev must not be null. A missing type gives -1 and "", and a missing address sets
            /// address_id to -1 rather than the null default, with empty address text.
            /// </summary>
            public Child(acc_RealDevice dev)
            {
                id = dev.Id_RealDevice;
                type_id = dev.DeviceType?.ID ?? -1;
                type = dev.DeviceType?.Name ?? string.Empty;
                address_id = dev.Post_Address?.Id_PostAdress ?? -1;
                address = dev.Post_Address?.FullStringAddress ?? string.Empty;
                serial = dev.SERIAL_NUM ?? string.Empty;
            }
        }
    }
}
