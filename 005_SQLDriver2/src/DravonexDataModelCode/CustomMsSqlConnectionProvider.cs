/*
 * Extends the XPO SQL Server provider so string columns can be read from binary values and so the
 * foreign keys it creates carry ON DELETE and ON UPDATE actions. Register files two factory
 * delegates under one type string, and each factory returns a new instance. During schema
 * creation, CreateForeignKey formats CreateForeignKeyTemplate with escaped column lists and with
 * the actions that MakeForeignOnAction picks from the two table names. It then runs the result as
 * a schema update.
 */
namespace SQLDriver2.DravonexDataModelCode
{
    using System;
    using System.Collections.Specialized;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using DevExpress.Xpo;
    using DevExpress.Xpo.DB;
    using DevExpress.Xpo.DB.Exceptions;
    using DevExpress.Xpo.DB.Helpers;
    using System.Globalization;

    public class CustomMsSqlConnectionProvider : DevExpress.Xpo.DB.MSSqlConnectionProvider
    {

        /// <summary>
        /// Key under which Register files both factories, so this exact text is what selects the
        /// provider.
        /// </summary>
        public const string XpoProviderTypeString = "CustomMsSqlConnectionProvider";

        public CustomMsSqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
            
        }

        public static IDataStore CreateProviderFromConnection(IDbConnection connection, AutoCreateOption autoCreateOption)
        {
            return new CustomMsSqlConnectionProvider(connection, autoCreateOption);
        }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            // The connection is created here but not opened. It is handed back in
            // objectsToDisposeOnDisconnect, so the caller owns its disposal when the store
            // disconnects.
            IDbConnection connection = new SqlConnection(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return CreateProviderFromConnection(connection, autoCreateOption);
        }

        public static void Register()
        {
            // Both delegates share one key, so XPO can build this provider from an existing
            // connection or from a connection string. This has to run before XPO is asked for a
            // store of this type.
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromConnectionDelegate(CreateProviderFromConnection));
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromStringDelegate(CreateProviderFromString));
        }


        protected override object ReformatReadValue(object value, ConnectionProviderSql.ReformatReadValueArgs args)
        {
            // A null args yields null whatever the value, before any type check.
            if ((null == args))
            {
                return null;
            }
            // For string targets, strings pass through unchanged and byte arrays are decoded with
            // Encoding.Default, e.g. bytes 0x41 0x42 become "AB". Any other value, or any other
            // target type, falls through to the base conversion.
            if ((args.TargetType == typeof(string)))
            {
                if ((value is string))
                {
                    return value;
                }
                if ((value is byte[]))
                {
                    return System.Text.Encoding.Default.GetString(((byte[])(value)));
                }
            }
            return base.ReformatReadValue(value, args);
        }


        protected override string CreateForeignKeyTemplate
        {
            get
            {
                // Appends placeholders {5} and {6}, which CreateForeignKey fills with the delete
                // and update actions after supplying the five earlier arguments.
                string res = (base.CreateForeignKeyTemplate + " on delete {5} on update {6}");
                // T-SQL puts NOT FOR REPLICATION after the ON DELETE and ON UPDATE clauses, so
                // this exact, case-sensitive text is removed if present instead of being left
                // ahead of the appended actions.
                return res.Replace(" NOT FOR REPLICATION", "");                
            }
        }

        /// <summary>
        /// Chooses referential actions for a key from tableName, the referencing table, to
        /// pkTableName, the referenced one, by comparing lower-cased names; a null name throws.
        /// Referenced tables that are not listed keep cascade for both actions. A self-reference
        /// gets no action for both and is checked before the switch, so customers referencing
        /// customers never reaches the customers case.
        /// </summary>
        internal static void MakeForeignOnAction(string tableName, string pkTableName, out string onDelete, out string onUpdate)
        {
            onDelete = "cascade";
            onUpdate = "cascade";
            var name = tableName.ToLower();
            var pkName = pkTableName.ToLower();
            if (pkName == name)
            {
                onDelete = "no action";
                onUpdate = "no action";
            }
            else switch (pkName)
                {
                    // Referencing any of these tables clears the child's key when the parent row
                    // is deleted and leaves key updates as no action. For example, a table orders
                    // with a key to Property gets set null and no action.
                    case "property":
                    case "okonh":
                    case "streets":
                    case "addresses":
                    case "devices_parameters":
                    case "param_types":
                    case "acc_leveltype":
                    case "acc_eventtype":
                    case "acc_ap_resurs":
                    case "user_account":
                    case "user_field_enum_definition":
                    case "user_field_enum_values":
                    case "param_measures":
                        onDelete = "set null";
                        onUpdate = "no action";
                        break;

                    // Referenced rows in these tables can be neither deleted nor re-keyed through
                    // cascading.
                    case "template_configuration":
                    case "acc_resurstype":
                    case "acc_groups":
                    case "pt_config":
                    case "devices_type":
                        onDelete = "no action";
                        onUpdate = "no action";
                        break;

                    // The default branch changes only onDelete, so a table such as invoices that
                    // references customers gets set null on delete but keeps cascade on update.
                    case "customers":
                        switch (name)
                        {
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

                    // This case and the acc_realdevice, acc_postadress and adapter cases share one
                    // shape. The listed referencing tables get no action for both, and every other
                    // table gets set null on delete and no action on update.
                    case "acc_ref_parameters":
                        if (name == "acc_devices_parameters" || name == "us_resource_param")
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
                        if (name == "acc_realdevice"
                            || name == "acc_devices"
                            || name == "device_user_field_values")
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
                        if (name == "customers"
                            || name == "acc_postadress")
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

                    // adapter_parameters and adapters share one rule, e.g. exp_operations
                    // referencing adapters gets no action for both.
                    case "adapter_parameters":
                    case "adapters":
                        if (name == "acc_ref_adapters"
                            || name == "exp_operations"
                            || name == "code_relations")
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


        /// <summary>
        /// Builds escaped, comma-joined column lists for both sides and picks the actions. It then
        /// formats the template with seven arguments whose positions must match the placeholders:
        /// table, constraint, child columns, referenced table, parent columns, delete action,
        /// update action. Formatting uses the invariant culture.
        /// </summary>
        public override void CreateForeignKey(DevExpress.Xpo.DB.DBTable table, DevExpress.Xpo.DB.DBForeignKey fk)
        {
            StringCollection foreignColumns = new StringCollection();
            for (int i = 0; (i < fk.Columns.Count); i = (i + 1))
            {
                foreignColumns.Add(base.FormatColumnSafe(fk.Columns[i]));
            }
            StringCollection primaryKeyColumns = new StringCollection();
            for (int i = 0; (i < fk.PrimaryKeyTableKeyColumns.Count); i = (i + 1))
            {
                primaryKeyColumns.Add(base.FormatColumnSafe(fk.PrimaryKeyTableKeyColumns[i]));
            }
            string onDelete, onUpdate;
            // Passes the raw table names, not the composed safe ones; MakeForeignOnAction
            // lower-cases them itself.
            MakeForeignOnAction(table.Name, fk.PrimaryKeyTable, out onDelete, out onUpdate);
            // The name from GetForeignKeyName both labels the schema update and is escaped into
            // the statement as the constraint.
            this.ExecuteSqlSchemaUpdate("ForeignKey", this.GetForeignKeyName(fk, table)
                        , table.Name, string.Format(System.Globalization.CultureInfo.InvariantCulture
                                                    , this.CreateForeignKeyTemplate, new object[]
                                                    {
                                                        this.FormatTableSafe(table)
                            , this.FormatConstraintSafe(this.GetForeignKeyName(fk, table))
                            , StringListHelper.DelimitedText(foreignColumns, ",")
                            , this.FormatTable(this.ComposeSafeSchemaName(fk.PrimaryKeyTable), this.ComposeSafeTableName(fk.PrimaryKeyTable))
                            , StringListHelper.DelimitedText(primaryKeyColumns, ",")
                            , onDelete
                            , onUpdate
                                                    }));
        }

    }

}
