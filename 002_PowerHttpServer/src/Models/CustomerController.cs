/*
 * Shapes customer and supply data for DataContract serialization: only members marked DataMember
 * are written, so the entity references kept in the private fields stay out of the output.
 * CustomerModel is a plain holder, while SupplyModel copies one acc_AP_Resurs at construction,
 * replacing a missing address with an empty string and id -1, and a missing contract with a fixed
 * label.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public partial class CustomerModel
    {
        [System.NonSerialized]
        private customers _customer;
        [System.Runtime.Serialization.DataMemberAttribute]
        public int customer_id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string type { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string contacts { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<SupplyModel> supplies { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SupplyModel
    {
        [System.NonSerialized]
        private acc_AP_Resurs _supply;

        [System.Runtime.Serialization.DataMemberAttribute]
        public int id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string contract { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string address { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int address_id { get; set; }
        public SupplyModel(acc_AP_Resurs resurs)
        {
            _supply = resurs;

            id = _supply.Id_AP_Resurs;
            // With no resource type, name is left null rather than an empty string.
            if (_supply.Id_ResursType != null) name = _supply.Id_ResursType.Name;
            // Id_acc_Point must be non-null, because only its Id_Adress is checked; an absent
            // address gives "" here and -1 below.
            address = _supply.Id_acc_Point.Id_Adress?.ToFullString() ?? "";
            address_id = _supply.Id_acc_Point.Id_Adress?.Id_PostAdress ?? -1;
            // A contract date equal to DateTime.MinValue counts as unset, so only the contract
            // name is kept; otherwise " от " and the date in the culture's short pattern follow
            // the name.
            contract = _supply.contract == null ? "Без договора" : _supply.contract.Name + (_supply.contract.ContractDate == DateTime.MinValue ? "" : " от " + _supply.contract.ContractDate.ToString("d"));
        }
    }
}
