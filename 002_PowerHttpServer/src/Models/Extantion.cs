/*
 * Extension methods over a tree of Group nodes keyed by postal address id, where each node's
 * groups list holds its children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Formatting;
using System.Net.Http;
using PowerExt;
using PowerHttpServer.Controllers;

namespace PowerHttpServer.Models
{
    public static class Extantion
    {
        /// <summary>
        /// Ensures a group path exists for every ancestor of adr, root first, reusing nodes with a
        /// matching address_id and adding any that are missing; adr itself gets no node. For a
        /// house under a street under a city, the list gains city, and the city node gains street.
        /// </summary>
        public static void GetParentTreeByAddress(this List<Group> groups, acc_PostAdress adr)
        {
            if (adr == null) return;
            var a = adr;
            List<acc_PostAdress> adrses = new List<acc_PostAdress>();
            while (a.Parent_Id != null)
            {
                a = a.Parent_Id;
                adrses.Insert(0, a);
            }
            var l = groups;
            for (int i=0;i<adrses.Count;i++)
            {
                var f = l.FirstOrDefault(g => g.address_id == adrses[i].Id_PostAdress);
                if (f == null)
                {
                    f = new Group(adrses[i]);
                    l.Add(f);
                }
                l = f.groups;
            }
        }

        /// <summary>
        /// Searches depth-first: it checks the current level, then each child subtree in order, and
        /// returns the first match or null. adr must not be null.
        /// </summary>
        public static Group FindByAddress(this List<Group> groups, acc_PostAdress adr)
        {
            var found = groups.FirstOrDefault(g => g.address_id == adr.Id_PostAdress);
            if (found == null)
            {
                foreach(var ch in groups)
                {
                    found = FindByAddress(ch.groups, adr);
                    if (found != null) return found;
                }
            }
            else return found;
            return null;
        }

    }

}
