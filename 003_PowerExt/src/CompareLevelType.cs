/*
 * Treats two acc_LevelType values as equal when their Id_LevelType values match and the shorter
 * Name is contained in the longer one. The hash uses only the id, so equal values share a hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerExt
{
    class CompareLevelType : IEqualityComparer<acc_LevelType>
    {

        public bool Equals(acc_LevelType x, acc_LevelType y)
        {

            // Example: names A and AB with the same Id_LevelType compare equal. A null Name on
            // either side throws when its Length is read.
            if (x.Name.Length > y.Name.Length)
                return (x.Name.Contains(y.Name) && (x.Id_LevelType == y.Id_LevelType));
            else
                return (y.Name.Contains(x.Name) && (x.Id_LevelType == y.Id_LevelType));

        }

        public int GetHashCode(acc_LevelType obj)
        {
            return obj.Id_LevelType.GetHashCode();
        }
    }
}
