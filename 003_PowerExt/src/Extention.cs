/*
 * Lazily yields every descendant of an address, but not the address itself, in depth-first
 * pre-order by recursing through each child collection.
 */
using System.Collections.Generic;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;
namespace PowerExt
{
    public static class Extention
    {
        public static System.Collections.Generic.IEnumerable<PowerExt.acc_PostAdress> GetChildAddresses(this PowerExt.acc_PostAdress adr)
        {
            foreach (acc_PostAdress acc in adr.acc_PostAdressCollection)
            {
                yield return acc;
                // Each recursion level adds one nested iterator.
                foreach (var item in GetChildAddresses(acc))
                    yield return item;
            }
        }

    }
}
