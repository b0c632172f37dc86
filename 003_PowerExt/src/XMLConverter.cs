/*
 * Holds XPO value converters that translate member values to and from the types stored in the
 * database, plus ProviderUtil, the shared table of foreign key actions used by the Firebird, SQL
 * Server and Oracle providers. Each converter pairs ConvertToStorageType with
 * ConvertFromStorageType and reports its column type through StorageType. The only shared state is
 * the static ServerType of ArrayByteConverter, which switches that converter's behavior for every
 * instance at once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using System.Data.OracleClient;
using System.Linq;
using System.Xml.Linq;

namespace PowerExt
{
    #region XMLConverter
    public class UIntToInt : DevExpress.Xpo.Metadata.ValueConverter
    {
        /// <summary>
        /// The casts are unchecked, so bits are reinterpreted: an int of -1 comes back as uint
        /// 4294967295, and a short of -2 as ushort 65534; any other type, including null, gives
        /// null.
        /// </summary>
        public override object ConvertFromStorageType(object value)
        {
            if (value is short)
                 return unchecked((ushort)(short)(value));
            else
                if (value is int)
                    return unchecked((uint)(int)(value));
                else
                    if (value is long)
                        return unchecked((ulong)(long)(value));
            return null ;
        }

        public override object ConvertToStorageType(object value)
        {
            // Each unsigned value widens into the next larger signed type, so uint 3000000000 is
            // stored as long 3000000000 without overflow; any other input gives null.
            if (value is ushort)
                 return unchecked((int)(ushort)(value)) ;
            else
                if (value is uint)
                    return unchecked((long)(uint)(value));
            return null;
        }

        public override System.Type StorageType
        { get { return typeof(uint); } }

    }
    public class XMLConverter : DevExpress.Xpo.Metadata.ValueConverter
    {
        public override object ConvertFromStorageType(object value)
        {
            // A null, non-string or empty value gives a null element, and text that fails to parse
            // also yields null instead of throwing.
            string val = value as string;
            XElement converted = null;
            if (string.IsNullOrEmpty(val))
                return converted;
            try
            {
                converted = XElement.Parse(val, LoadOptions.None);
            }
            catch (System.Exception)
            {
                return converted;
            }
            return converted;
        }

        public override object ConvertToStorageType(object value)
        {
            var val = value as XElement;
            // A null element is stored as an empty string, which ConvertFromStorageType reads back
            // as null; other elements are written on one line without indentation.
            if (val == null)
                return "";
            return val.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Модуль конвертии типа XELEMENT
        /// </summary>
        public override System.Type StorageType
        { get { return typeof(string); } }
    }

    /// <summary>
    /// Class for conversion a boolean value for the Informix IFX_BOOL data type
    /// </summary>
    public class BoolConverter : DevExpress.Xpo.Metadata.ValueConverter
    {
        /// <summary>
        /// Converting from the IFX_BOOL type to the boolean 
        /// </summary>
        /// <param name="value">
        /// Value of the IFX_BOOL type
        /// </param>
        /// <returns>
        /// Value of the boolean type
        /// </returns>
        public override object ConvertFromStorageType(object value)
        {
            // A null storage value reads as false, and any byte above zero, such as 2, reads as
            // true.
            return value == null ? false : (byte)value > 0;
        }

        /// <summary>
        /// Converting the boolean value to the IFX_BOOL type
        /// </summary>
        /// <param name="value">
        /// Value of the boolean type
        /// </param>
        /// <returns>
        /// Value of the IFX_BOOL type
        /// </returns>
        public override object ConvertToStorageType(object value)
        {
            // Null and false both store 0; true stores 1.
            return (byte)(((value == null) || !(bool)value) ? 0 : 1);
        }

        /// <summary>
        /// Property for a storage type.
        /// </summary>
        public override System.Type StorageType
        { get { return typeof(byte); } }
    }

    public class StringConverter : DevExpress.Xpo.Metadata.ValueConverter
    {
        public override object ConvertToStorageType(object value)
        {
            return value;
        }

        public override object ConvertFromStorageType(object value)
        {
            // A string passes through and a char[] becomes a string; any other value, including
            // null, reads as null.
            if (value is string)
                return value;
            char[] value_as_array = value as char[];
            if (value_as_array != null)
                return new string(value_as_array);
            return null;
        }

        public override System.Type StorageType
        {
            get { return typeof(string); }
        }
    }

    public class ArrayByteConverter : DevExpress.Xpo.Metadata.ValueConverter
    {

        /// <summary>
        /// Static, so assigning it changes StorageType and the conversions of every instance; the
        /// code branches only on 810 and 830, and any other value behaves like 830.
        /// </summary>
        public static MSSQLDrvDotNet.ServerTypes ServerType = (MSSQLDrvDotNet.ServerTypes)810;

        // Convert the object obtained from database to the first argument 
        // type of the constructor of your platform-specific class.
        public override object ConvertToStorageType(object value)
        {
            // With 810, a string becomes bytes through Encoding.Default, so n characters become n
            // bytes under a single-byte code page; with 830 the string is kept as is, and
            // non-string values pass through under either setting.
            if ((value is string) && ((int)ServerType == 810))
                return System.Text.Encoding.Default.GetBytes((string)value);
            else if ((value is string) && ((int)ServerType == 830))
                return (string)value;
            return value;
        }
        // Convert the object from the second argument type 
        // of the constructor of your platform-specific class to the object obtained from database.
        public override object ConvertFromStorageType(object value)
        {
            // Strings and char arrays read back as strings, and byte[] is decoded with
            // Encoding.Default; unlike StringConverter, any other value, null included, is
            // returned unchanged.
            if (value is string)
                return value;

            char[] value_as_array = value as char[];

            if (value_as_array != null)
                return new string(value_as_array);

            byte[] val = value as byte[];
            if (val != null)
                return System.Text.Encoding.Default.GetString(val);

            return value;
        }

        public override System.Type StorageType
        {
            get
            {
                return ((int)ServerType == 810) ? typeof(byte[]) :
                       ((int)ServerType == 830) ? typeof(string) : typeof(string);
            }
        }
    }

    public class OracleArrayByteConverter : DevExpress.Xpo.Metadata.ValueConverter
    {
        public override object ConvertToStorageType(object value)
        {
            // Strings always become bytes through Encoding.Default, matching the fixed byte[]
            // storage type; other values pass through unchanged.
            if (value is string)
                return System.Text.Encoding.Default.GetBytes((string)value);
            return value;
        }
        // Convert the object from the second argument type 
        // of the constructor of your platform-specific class to the object obtained from database.
        public override object ConvertFromStorageType(object value)
        {
            // A byte[] is decoded with the same encoding, so a stored string reads back equal when
            // every character exists in that code page; strings and char arrays come back as
            // strings, and anything else reads as null.
            if (value is byte[])
                return System.Text.Encoding.Default.GetString((byte[])value);
            else if (value is string)
                return value;
            else if (value is char[])
                return new string((char[])value);
            else
                return null;
        }

        public override System.Type StorageType
        {
            get
            {
                return typeof(byte[]);
            }
        }
    }

    internal class ProviderUtil
    {
        /// <summary>
        /// Returns the referential actions for a foreign key from tableName, the referencing table,
        /// to pkTableName, the referenced one. Both names are lowercased first, so matching ignores
        /// case. Both actions start as cascade and stay cascade for any referenced table not listed
        /// below.
        /// </summary>
        internal static void MakeForeignOnAction(string tableName, string pkTableName, out string onDelete, out string onUpdate)
        {
            onDelete = "cascade";
            onUpdate = "cascade";

            string tableName_ = tableName.ToLower();
            string pkTableName_ = pkTableName.ToLower();

            // A self-reference, such as acc_groups pointing at acc_groups, gets no action for both
            // before the switch is reached.
            if (pkTableName_ == tableName_)
            {
                onDelete = "no action";
                onUpdate = "no action";
                return;
            }

            switch (pkTableName_)
            { //  pkTable name
                // A reference to any of these tables gets no action for both delete and update.
                case "property":
                // Task6683
                case "streets":
                case "devices":
                case "addresses":
                case "pt_config":
                case "devices_parameters":
                case "acc_leveltype":
                case "acc_eventtype":
                case "acc_ap_resurs":
                case "type_adapters":
                case "param_measures":
                case "acc_resurstype":
                case "user_account":
                case "devices_type":
                case "user_field_enum_values":
                // Task5488 In MsSQL can't set onDelete=cascade & onUpdate=cascade for 2 tables for 1 field
                case "template_configuration":
                case "okonh":
                case "param_types":
                case "user_field_enum_definition":
                case "type_parameters":
                case "acc_groups":
                    onDelete = "no action";
                    onUpdate = "no action";
                    break;

                case "customers":
                    // The default branch changes only onDelete, so a reference to customers from
                    // any table not named here gets set null on delete while onUpdate stays
                    // cascade.
                    switch (tableName_)
                    { //  table name
                        case "customers":
                        case "code_relations":
                        case "contracts":
                            onDelete = "no action";
                            onUpdate = "no action";
                            break;

                        default:
                            onDelete = "set null";
                            break;
                    }
                    break;

                // For the remaining parents, the listed child tables get no action for both, and
                // every other child gets set null on delete with no action on update; for example,
                // acc_devices referencing acc_realdevice gets no action, while exp_operations
                // referencing acc_realdevice gets set null.
                case "acc_ref_parameters":
                    if (tableName_ == "acc_devices_parameters" || tableName_ == "us_resource_param")
                    {
                        onDelete = "no action";
                        onUpdate = "no action";
                    }
                    else
                    {
                        onDelete = "set null";
                        onUpdate = "no action";
                    }
                    break;

                case "acc_realdevice":
                    if (tableName_ == "acc_realdevice" || tableName_ == "acc_devices" || tableName_ == "device_user_field_values" || tableName_ == "acc_groups")
                    {
                        onDelete = "no action";
                        onUpdate = "no action";
                    }
                    else
                    {
                        onDelete = "set null";
                        onUpdate = "no action";
                    }
                    break;

                case "acc_postadress":
                    if (tableName_ == "customers" || tableName_ == "acc_postadress")
                    {
                        onDelete = "no action";
                        onUpdate = "no action";
                    }
                    else
                    {
                        onDelete = "set null";
                        onUpdate = "no action";
                    }
                    break;

                case "adapters":
                case "adapter_parameters":
                    if (tableName_ == "acc_ref_adapters" || tableName_ == "exp_operations" || tableName_ == "code_relations")
                    {
                        onDelete = "no action";
                        onUpdate = "no action";
                    }
                    else
                    {
                        onDelete = "set null";
                        onUpdate = "no action";
                    }
                    break;
            }
        }
    }
    #endregion

}
