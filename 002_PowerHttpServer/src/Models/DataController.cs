/*
 * Builds the serializable report model for readings over a date range. DataModel holds the range
 * and a data list whose entries are SupplyDataModel subtypes, each carrying two series of
 * ValuesData readings. The DateTime members are not data members; string wrapper properties write
 * them under those names, formatted with the current culture. The constructors keep both reading
 * lists non-null, so entries can be appended without checks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class DataModel
    {
        /// <summary>
        /// Written as begin_date in the current culture's short date pattern; the DateTime property
        /// of that name is the writable source.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "begin_date")]
        public string beg_date
        {
            get
            {
                return begin_date.ToShortDateString();
            }
        }
        public DateTime begin_date { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "end_date")]
        public string enddate
        {
            get
            {
                return end_date.ToShortDateString();
            }
        }
        public DateTime end_date { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool increments_data { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public object data { get; set; }

        /// <summary>
        /// data is typed object but starts as an empty List&lt;CustomerDataModel&gt;;
        /// increments_data stays false until set.
        /// </summary>
        public DataModel(DateTime beg, DateTime end)
        {
            begin_date = beg;
            end_date = end;
            data = new List<CustomerDataModel>();
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class CustomerDataModel : SupplyDataModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int customer_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int supply_id { get; private set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string contract { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int device_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string device_name { get; set; }

        /// <summary>
        /// Leaves ids and names at their defaults, though base() still creates the empty reading
        /// lists.
        /// </summary>
        public CustomerDataModel() : base()
        {
        }

        /// <summary>
        /// supply.Id_ResursType must not be null, since the base constructor and the lines below
        /// both read it. The base sets param to the parameter type's name, and the body then clears
        /// it when that type is the supply's own: a supply of type A asked for A gets param "",
        /// while one asked for B keeps B's name.
        /// </summary>
        public CustomerDataModel(acc_AP_Resurs supply, acc_ResursType paramType) : base(supply.Id_ResursType, paramType == null ? "" : paramType.Name)
        {
            supply_id = supply.Id_AP_Resurs;
            supply_type = supply.Id_ResursType.Name;
            param = (paramType != null && paramType != supply.Id_ResursType) ? paramType.Name : "";
        }
    }

    public class DeviceDataModel : SupplyDataModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int device_id { get; private set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string device_name { get; private set; }

        /// <summary>
        /// device must not be null; only its id and name are copied after the base fills the type
        /// fields.
        /// </summary>
        public DeviceDataModel(acc_ResursType supply, string paramType, acc_RealDevice device) : base(supply,paramType)
        {
            device_id = device.Id_RealDevice;
            device_name = device.Name;
        }
    }


    [System.Runtime.Serialization.DataContractAttribute]
    public class SupplyDataModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int supplytype_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string supply_type { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string param { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int address_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<ValuesData> current { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<ValuesData> children_sum { get; set; }

        public SupplyDataModel()
        {
            current = new List<ValuesData>();
            children_sum = new List<ValuesData>();
        }
        /// <summary>
        /// supplytype_id and supply_type come from the resource type, and a null paramType becomes
        /// "". address_id is not set here and stays 0.
        /// </summary>
        public SupplyDataModel(acc_ResursType supply, string paramType)
        {
            supplytype_id = supply.Id_Resurs;
            supply_type = supply.Name;
            param = paramType == null ? "" : paramType;
            current = new List<ValuesData>();
            children_sum = new List<ValuesData>();
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class ValuesData
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "report_date")]
        public string rep_date
        {
            get
            {
                // A value at exact midnight prints as a short date only; any other time uses the
                // general short date and time pattern.
                return report_date == report_date.Date ? report_date.ToShortDateString() : report_date.ToString("g");
            }
        }

        public DateTime report_date { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "real_date")]
        public string realdate
        {
            get
            {
                // Uses the default DateTime.ToString pattern of the current culture, which
                // includes seconds, unlike report_date.
                return real_date.ToString();
            }
        }
        public DateTime real_date { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int value_type { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public double value { get; set; }
    }
}
