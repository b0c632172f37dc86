/*
 * Works out an adapter link's type from its stored number or from the device's configuration, and
 * converts that enum to and from its stored int. When the link has no stored number, AdapterType
 * walks the link's device, its device type and that type's configurations. It takes the first
 * configured adapter whose logical id equals the linked adapter's ADAPTER_LOGICAL_ID. A found type
 * is written back into adapter_type_int, so later reads take the stored branch. CAdapterType gives
 * XPO the same number-to-enum rules as a value converter.
 */
using System;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace PowerExt
{
    public partial class acc_ref_adapters : XPLiteObject
    {
        public EAdapterType? AdapterType
        {
            get
            {
                // A null adapter_type_int is the only case that starts the configuration search.
                if (adapter_type_int is int == false)
                {
                    // While the object is being saved, the getter returns null without searching,
                    // so it does not change adapter_type_int in the middle of the save.
                    if (IsSaving)
                        return null;
                    EAdapterType? found_ptype = null;
                    var dev = real_device;
                    // Without a device, its type or an adapter there is nothing to search.
                    if (dev == null || dev.DeviceType == null || adapter == null)
                        return null;
                    // Configurations are scanned in order and the first one holding a matching
                    // adapter decides the type. For example, if the first configuration has no
                    // adapter with logical id 3 and the second has one typed X, the result is X.
                    foreach (var pconf in dev.DeviceType.pt_configs)
                    {
                        int logicalID = adapter.ADAPTER_LOGICAL_ID;
                        pt_adapters padapter = null;
                        foreach (var p in pconf.pt_adapterss)
                        {
                            if (p.Logical_Id == logicalID)
                            {
                                padapter = p;
                                break;
                            }
                        }
                        if (padapter == null)
                            continue;
                        found_ptype = padapter.AdapterType;
                        break;
                    }
                    // A result is stored through the persistent property, so the object counts as
                    // changed and the search is not repeated on later reads. A null result is not
                    // stored, so the next read searches again.
                    if (found_ptype.HasValue)
                        this.adapter_type_int = (int)found_ptype.Value;
                    return found_ptype;
                }
                else if (fadapter_type_int.HasValue == false)
                    return null;
                else
                {
                    int v = fadapter_type_int.Value;
                    // Any number at or above the count of EAdapterType members maps to null
                    // instead of an undefined enum value. If the enum had four members, a stored 4
                    // would read as null.
                    if (v >= Enum.GetValues(typeof(EAdapterType)).Length)
                        return null;
                    return (EAdapterType)v;
                }
            }
            set
            {
                // Assigning null clears the stored number, and the next read falls back to the
                // configuration search.
                if (value is EAdapterType)
                    this.adapter_type_int = (int)((EAdapterType)value);
                else
                    this.adapter_type_int = null;
            }
        }
    }

    /// <summary>
    /// Tells XPO to keep EAdapterType values in an int column. It uses the same range rule as the
    /// AdapterType getter.
    /// </summary>
    public class CAdapterType : ValueConverter
    {
        public override object ConvertFromStorageType(object value)
        {     
            // DBNull, null or any non-int storage value reads back as null.
            if (value is int == false)
                return null;
            int v = (int)value;
            // A number at or above the enum's member count reads as null. Lower numbers are cast
            // straight to the enum.
            if (v >= Enum.GetValues(typeof(EAdapterType)).Length)
                return null;
            return (EAdapterType)v;
        }

        public override object ConvertToStorageType(object value)
        {
            // Anything that is not an EAdapterType, null included, is written as null.
            if (value is EAdapterType == false)
                return null;
            return (int)((EAdapterType)value);
        }

        public override Type StorageType
        {
            get { return typeof(int); }
        }
    }
}
