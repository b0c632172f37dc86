/*
 * Extends the XPO SQL Server provider and registers it with XPO under its own provider type
 * string, so a connection string naming that type builds this class. On top of the base behavior
 * it decodes byte arrays read into string members, seeds the type_adapters table right after
 * creating it, and adds delete and update actions to foreign keys. Foreign key creation formats
 * the column lists, takes the actions from ProviderUtil.MakeForeignOnAction and fills the extended
 * template, the same path the Firebird and Oracle providers follow.
 */
using System;
using System.Resources;
using System.Data;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Globalization;
using DevExpress.Data.Filtering;

namespace PowerExt
{
    public class CustomMsSqlConnectionProvider : MSSqlConnectionProvider
    {
        /// <summary>
        /// Hides the base constant, so Register keys both factory delegates by this name rather
        /// than by the stock provider's name.
        /// </summary>
        public new const string XpoProviderTypeString = "CustomMsSqlConnectionProvider";

        public CustomMsSqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
        }

        public static IDataStore CreateProviderFromConnection(IDbConnection connection, AutoCreateOption autoCreateOption)
        {
            return new CustomMsSqlConnectionProvider(connection, autoCreateOption);
        }

        /// <summary>
        /// The SqlConnection is created here and is not opened, so it is handed back in
        /// objectsToDisposeOnDisconnect for XPO to dispose when the data store disconnects.
        /// </summary>
        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            IDbConnection connection = new SqlConnection(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return CreateProviderFromConnection(connection, autoCreateOption);
        }

        /// <summary>
        /// Must run before XPO builds a data store for this provider type; the connection overload
        /// and the connection-string overload are both registered under the same key.
        /// </summary>
        public static void Register()
        {
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromConnectionDelegate(CreateProviderFromConnection));
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromStringDelegate(CreateProviderFromString));
        }

        protected override object ReformatReadValue(object value, ReformatReadValueArgs args)
        {
            // Without arguments there is no target type to decide on, so null is returned and the
            // base is never asked.
            if (args == null) return null;

            if (args.TargetType == typeof(string))
            {
                if (value is string)
                    return value;
                // A byte[] read for a string member is decoded with Encoding.Default, so three
                // bytes become three characters under a single-byte code page; other target types
                // and value kinds go to the base.
                if (value is byte[])
                    return System.Text.Encoding.Default.GetString((byte[])value);
            }

            return base.ReformatReadValue(value, args);
        }

        public override void CreateTable(DBTable table)
        {
            base.CreateTable(table);
            // Only the exact lowercase name type_adapters triggers the seed rows, which run
            // immediately after the base has created the table.
            if (table.Name == "type_adapters")
            {
                // IDENTITY_INSERT lets the explicit id 0 be written into the identity column; this
                // row carries a NULL code.
                ExecSql(new Query("SET IDENTITY_INSERT type_adapters ON;\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (0,NULL,'Не определено');\r\n"));
                // Ids 1 to 6 are inserted explicitly under IDENTITY_INSERT, which is switched off
                // at the end of the batch so later inserts get generated ids again.
                ExecSql(new Query("SET IDENTITY_INSERT type_adapters ON;\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (1,'1.0.98.1.0.255','Месячный архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (2,'1.0.98.2.0.255','Суточный архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (3,'1/24','Часовой архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (4,'1/48','Архив получасовок');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (5,'1/x','Архив интервальный');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (6,'1','Архив мгновенных значений');\r\nSET IDENTITY_INSERT type_adapters OFF;\r\n"));
            }

        }

        protected override string CreateForeignKeyTemplate
        {
            get
            {
                // CreateForeignKey supplies seven format arguments in this order: table,
                // constraint name, key columns, referenced table, referenced columns, delete
                // action, update action; {5} and {6} take the last two.
                string ret = base.CreateForeignKeyTemplate + " on delete {5} on update {6}";
                // T-SQL expects NOT FOR REPLICATION after the ON DELETE and ON UPDATE clauses, so
                // if the base template carries that phrase it is removed rather than left in front
                // of the appended clauses.
                return ret.Replace(" NOT FOR REPLICATION", "");// new handling of MSSql
            }
        }

        internal static void MakeForeignOnAction(string tableName, string pkTableName, out string onDelete, out string onUpdate)
        {
            onDelete = "cascade";
            onUpdate = "cascade";

            string tableName_ = tableName.ToLower();
            string pkTableName_ = pkTableName.ToLower();

            if (pkTableName_ == tableName_)
            {
                onDelete = "no action";
                onUpdate = "no action";
                return;
            }

            switch (pkTableName_)
            { //  pkTable name
                case "okonh":
                case "streets":
                case "param_types":
                case "user_field_enum_definition":
                case "property":
                case "addresses":
                case "devices_parameters":
                case "acc_leveltype":
                case "acc_eventtype":
                case "acc_ap_resurs":
                case "user_account":
                case "user_field_enum_values":
                case "param_measures":
                    onDelete = "set null";
                    onUpdate = "no action";
                    break;

                case "acc_groups":
                case "pt_config":
                case "devices_type":
                case "template_configuration":
                case "acc_resurstype":
                    onDelete = "no action";
                    onUpdate = "no action";
                    break;

                case "customers":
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

        /// <summary>
        /// Each key column passes through FormatColumnSafe, and the results are joined with commas,
        /// once for the referencing columns and once for the referenced ones.
        /// </summary>
        public override void CreateForeignKey(DBTable table, DBForeignKey fk)
        {
            StringCollection fkColumnNamesSafe = new StringCollection();
            for (int i = 0; i < fk.Columns.Count; i++)
                fkColumnNamesSafe.Add(FormatColumnSafe(fk.Columns[i]));
            StringCollection pkColumnNamesSafe = new StringCollection();
            for (int i = 0; i < fk.PrimaryKeyTableKeyColumns.Count; i++)
                pkColumnNamesSafe.Add(FormatColumnSafe(fk.PrimaryKeyTableKeyColumns[i]));

            string sOnDelete, sOnUpdate;
            // The actions come from the shared ProviderUtil table, keyed on the referencing table
            // and fk.PrimaryKeyTable; for example, contracts referencing customers yields no
            // action for both.
            ProviderUtil.MakeForeignOnAction(table.Name, fk.PrimaryKeyTable, out sOnDelete, out sOnUpdate);


            // The name from GetForeignKeyName goes to ExecuteSqlSchemaUpdate as the object name
            // and is also formatted into the statement; the referenced table is built from its
            // composed schema name and its safe table name.
            ExecuteSqlSchemaUpdate("ForeignKey", GetForeignKeyName(fk, table), table.Name,
                    string.Format(CultureInfo.InvariantCulture, CreateForeignKeyTemplate, FormatTableSafe(table),
                        FormatConstraintSafe(GetForeignKeyName(fk, table)),
                        StringListHelper.DelimitedText(fkColumnNamesSafe, ","), FormatTable(
                        ComposeSafeSchemaName(fk.PrimaryKeyTable), ComposeSafeTableName(fk.PrimaryKeyTable)),
                        StringListHelper.DelimitedText(pkColumnNamesSafe, ","),
                            sOnDelete, sOnUpdate));
        }




    }
}
