/*
 * Shapes database records into serializable models for a user, a utility supply with its devices,
 * and supply-type groups. UserModel holds the user's identity and an address tree and can walk the
 * parent chain between the addresses of two points. UtilityModel reads a supply record with its
 * point, address and customer and wraps each linked device. SupplyType collects UtilityModel items
 * and also acts as an equality comparer keyed on the type id.
 */
using Newtonsoft.Json.Linq;
using PowerExt;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;
using static PowerHttpServer.DravonexPowerHttpServer;

namespace PowerHttpServer.Models
{
    [DataContract]
    public partial class UserModel
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Role { get; set; }
        [DataMember]
        public string customer { get; set; }
        [DataMember]
        public string Email { get; set; }
        [NonSerialized]
        public List<acc_Point> Points; //сохранение объектов acc_Point чтобы каждый раз не создавать

        /// <summary>
        /// Serialized view of the tree: only the children of Addresses_Points, or null when no tree
        /// is set. The root node itself is not output.
        /// </summary>
        [DataMember]
        public List<ObjectsTree> Addresses
        {
            get { return Addresses_Points == null ? null : Addresses_Points.childrens; }
        }

        public ObjectsTree Addresses_Points{ get; set; }

        //построение дерева по точкее
        public List<acc_PostAdress> TreeToPoint(acc_Point from, acc_Point to)
        {
            // Climbs from to's address toward the root until the parent is from's address,
            // comparing by Id_PostAdress. For C under B under A with from at A: push C, push B,
            // stop because B's parent is A, then push A.
            Stack<acc_PostAdress> p = new Stack<acc_PostAdress>();
            acc_PostAdress adress_from = from.Id_Adress;
            acc_PostAdress adress_to = to.Id_Adress;
            p.Push(adress_to);
            while (adress_to.Parent_Id != null && adress_to.Parent_Id.Id_PostAdress != adress_from.Id_PostAdress)
            {
                adress_to = adress_to.Parent_Id;
                p.Push(adress_to);
            }
            // Reaching a node with no parent means from's address was not above to's address, so
            // an empty list is returned.
            if (adress_to.Parent_Id == null)
                return new List<acc_PostAdress>();
            p.Push(adress_from);
            // A stack enumerates last-in first-out, so the list starts at from's address and ends
            // at to's, for example A, B, C.
            return p.ToList();
        }

        private List<acc_Point> GetChildPoints(acc_Point pnt)
        {
            List<acc_Point> temp = new List<acc_Point>();
            acc_PostAdress adress = pnt.Id_Adress;

            // Delegates to the acc_PostAdress overload for the point's address.
            temp.AddRange(GetChildPoints(adress));

            return temp;
        }
    }

    

    public class UtilityModel
    {
        public int SupplyId { get; private set; }
        public string SupplyName { get; private set; }
        public int SupplyTypeId { get; private set; }
        public int address_id { get; set; }
        public string Address { get; private set; }
        public int customer_id { get; set; }
        public string Customer { get; private set; }
        public List<UtilityDeviceModel> Devices { get; private set; }

        /// <summary>
        /// A missing resource type, point, address or customer falls back to -1 for ids and to an
        /// empty string for text.
        /// </summary>
        public UtilityModel(acc_AP_Resurs utility, dbPowerExtDataContext db)
        {
            var point = utility.Id_acc_Point;
            SupplyId = utility.Id_AP_Resurs;
            SupplyName = utility.Id_ResursType?.Name ?? "";
            SupplyTypeId = utility.Id_ResursType?.Id_Resurs ?? -1;
            address_id = point?.Id_Adress?.Id_PostAdress ?? -1;
            Address = point?.Id_Adress?.ToFullString() ?? "";
            customer_id = point?.Id_cusromer?.CustomerID ?? -1;
            Customer = point?.Id_cusromer?.FullName ?? "";
            // Only devices linked to a real device are kept. Each one is fetched again from db by
            // Id_RealDevice and wrapped together with the supply record.
            Devices = utility.acc_Devicess.Where(d => d.real_device != null)
                .Select(d => new UtilityDeviceModel(db.GetObjectByKey<acc_RealDevice>(d.real_device.Id_RealDevice), utility)).ToList();
        }
    }

    public class UtilityDeviceModel : DeviceModel
    {
        public string DeviceName { get; private set; }
        /// <summary>
        /// The base DeviceModel receives the supply's point, so every device of one supply shares
        /// it.
        /// </summary>
        public UtilityDeviceModel(PowerExt.acc_RealDevice dev_par, acc_AP_Resurs utility)
            : base(dev_par, utility.Id_acc_Point)
        {
            DeviceName = dev_par.Name;
        }
    }
    [DataContract]
    public class SupplyType : IEqualityComparer<SupplyType>
    {
        [DataMember]
        public int supply_type { get; private set; }
        [DataMember]
        public string supply_name { get; private set; }
        [DataMember]
        public List<UtilityModel> supplies { get; private set; }
        public SupplyType(int id, string name)
        {
            this.supply_type = id;
            this.supply_name = name;
            this.supplies = new List<UtilityModel>();
        }
        /// <summary>
        /// Two supply types are equal when their ids match, whatever their names or lists. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public bool Equals(SupplyType x, SupplyType y)
        {
            return x.supply_type == y.supply_type;
        }

        /// <summary>
        /// The hash uses the id alone, so it agrees with Equals.
        /// </summary>
        public int GetHashCode(SupplyType obj)
        {
            return obj.supply_type.GetHashCode();
        }
    }
}
