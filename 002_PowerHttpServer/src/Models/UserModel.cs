/*
 * Builds API view models from database entities. A user's view expands each entry of the
 * customer's acc_Points through GetChildPoints and removes duplicates. It then adds each distinct
 * non-null Id_Adress of those points to an ObjectsTree. A customer's view maps each resource of
 * its points to a SupplyModel.
 */
using System.Collections.Generic;
using System.Linq;
using PowerExt;

namespace PowerHttpServer.Models
{
    public partial class UserModel
    {
        /// <summary>
        /// Points of the user's customer and every point under their addresses; Addresses_Points
        /// holds the addresses of these points with their ancestors.
        /// </summary>
        public UserModel(user_accounts user)
        {
            Id = user.id;
            Username = user.Login;
            Role = user.User_Type.ToString();
            // A user without a customer gets an empty name and an empty point list instead of a
            // null dereference.
            customer = user.customer == null ? "" : user.customer.FullName;
            Email = user.e_mail;
            // Distinct removes points reached twice through overlapping address subtrees.
            Points = user.customer == null ? new List<acc_Point>() : user.customer.acc_Points.SelectMany(p => GetChildPoints(p)).Distinct().ToList();
            Addresses_Points = new ObjectsTree("");
            foreach (var adr in Points.Where(p => p.Id_Adress != null).Select(p => p.Id_Adress).Distinct())
                Addresses_Points.AddLeaf(adr);
        }

        /// <summary> Точки учета по адресу и всем дочерним адресам </summary>
        private IEnumerable<acc_Point> GetChildPoints(acc_PostAdress adress)
        {
            // A null address yields no points, so the SelectMany in the constructor continues past
            // it.
            if (adress == null)
                return Enumerable.Empty<acc_Point>();
            // Points directly at the address come first, then those of each child address.
            return adress.acc_Points.Concat(adress.GetChildAddresses().SelectMany(a => a.acc_Points));
        }
    }

    public partial class CustomerModel
    {
        public CustomerModel(customers customer)
        {
            _customer = customer;
            customer_id = customer.CustomerID;
            // IsPerson is compared to true, so both null and false give the legal-entity label.
            type = customer.IsPerson == true ? "Физическое лицо" : "Юридическое лицо";
            name = customer.FullName;
            contacts = customer.contacts;
            supplies = customer.acc_Points.SelectMany(p => p.acc_AP_Resurss).Select(r => new SupplyModel(r)).ToList();
        }
    }
}
