/*
 * Extends the XPO MySQL provider so that the schema it creates, and the values it reads, fit this
 * database. Register adds the provider to XPO under XpoProviderTypeString, and the two factory
 * methods then build it from a connection or from a connection string. When XPO creates tables,
 * CreateTable seeds type_adapters, and the three name methods lower-case table, column and
 * constraint names. GetSqlCreateColumnFullAttributes forces unsigned integer types on chosen key
 * columns, and CreateForeignKey fills an extended template that adds ON DELETE and ON UPDATE
 * actions. ReformatReadValue hands byte arrays read into string properties back as text.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.DB.Helpers;

namespace PowerExt
{
    public class CustomMySqlConnectionProvider : DevExpress.Xpo.DB.MySqlConnectionProvider
    {
        private string _createForeignKeyTemplate = null;

        /// <summary>
        /// Name the provider is registered under. An XPO connection string must name this type for
        /// XPO to use the factories below.
        /// </summary>
        public const string XpoProviderTypeString = "CustomMySqlConnectionProvider";

        public CustomMySqlConnectionProvider(System.Data.IDbConnection connection, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
        }

        /// <summary>
        /// Factory matching XPO's creation-from-connection delegate. Unlike
        /// CreateProviderFromString, it reports nothing to dispose, so the connection passed in
        /// stays the caller's to close.
        /// </summary>
        public static DevExpress.Xpo.DB.IDataStore CreateProviderFromConnection(System.Data.IDbConnection connection, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption)
        {
            return new CustomMySqlConnectionProvider(connection, autoCreateOption);
        }

        /// <summary>
        /// Builds a MySQL connection through the base provider's CreateConnection. It lists that
        /// connection in objectsToDisposeOnDisconnect so XPO disposes it on disconnect.
        /// </summary>
        public static DevExpress.Xpo.DB.IDataStore CreateProviderFromString(string connectionString, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption, out System.IDisposable[] objectsToDisposeOnDisconnect)
        {
            System.Data.IDbConnection connection = MySqlConnectionProvider.CreateConnection(connectionString);
            objectsToDisposeOnDisconnect = new System.IDisposable[] { connection };
            return CreateProviderFromConnection(connection, autoCreateOption);
        }

        /// <summary>
        /// Registers both factories under the same type name. Call this before XPO builds a data
        /// layer from a connection string that names this provider.
        /// </summary>
        public static void Register()
        {
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DevExpress.Xpo.DB.Helpers.DataStoreCreationFromConnectionDelegate(CreateProviderFromConnection));
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DevExpress.Xpo.DB.Helpers.DataStoreCreationFromStringDelegate(CreateProviderFromString));
        }

        /// <summary>
        /// Runs the base CREATE TABLE first, because the seed rows below need the table to exist.
        /// </summary>
        public override void CreateTable(DBTable table)
        {
            base.CreateTable(table);
            // Exact, case-sensitive comparison with the table name as XPO passes it.
            if (table.Name == "type_adapters")
            {
                // предопределенные типы адаптеров
                ExecSql(new DevExpress.Xpo.DB.Helpers.Query("INSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (0,NULL,'Не определено');\r\n"));
                // The row for id 0 is inserted first. If the column assigns a new id to an
                // inserted 0, as a MySQL auto-increment column does by default, that row lands at
                // 1 in the new empty table. This statement moves it back to 0 before ids 1 to 6
                // are inserted.
                ExecSql(new DevExpress.Xpo.DB.Helpers.Query("UPDATE type_adapters SET type_adapters_id = 0 WHERE type_adapters_id = 1"));
                // Seeds ids 1 to 6 in one query of several INSERT statements. These ids must not
                // clash with the row moved to 0 above.
                ExecSql(new DevExpress.Xpo.DB.Helpers.Query("INSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (1,'1.0.98.1.0.255','Месячный архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (2,'1.0.98.2.0.255','Суточный архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (3,'1/24','Часовой архив');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (4,'1/48','Архив получасовок');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (5,'1/x','Архив интервальный');\r\nINSERT INTO type_adapters(type_adapters_id,type_adapters_code,type_adapters_name) VALUES (6,'1','Архив мгновенных значений');\r\n"));
            }
        }

        /// <summary>
        /// A null args returns null without consulting the base.
        /// </summary>
        protected override object ReformatReadValue(object value, ReformatReadValueArgs args)
        {
            if (args == null)
                return null;
            // For string targets, strings pass through unchanged and byte arrays are decoded with
            // Encoding.Default, so a binary column mapped to a string property reads as text.
            // Every other case goes to the base.
            if (args.TargetTypeCode == TypeCode.String)
            {
                if (value is string)
                    return value;
                if (value is byte[])
                    return System.Text.Encoding.Default.GetString((byte[])value);
            }
            return base.ReformatReadValue(value, args);
        }
        /// <summary>
        /// Plain pass-through to the base conversion.
        /// </summary>
        protected override object ConvertToDbParameter(object clientValue, TypeCode clientValueTypeCode)
        {

            return base.ConvertToDbParameter(clientValue, clientValueTypeCode);
        }
        /// <summary>
        /// Appends two placeholders to the base template: {5} takes the delete action and {6} the
        /// update action that CreateForeignKey supplies.
        /// </summary>
        protected override string CreateForeignKeyTemplate
        {
            get
            {
                return base.CreateForeignKeyTemplate + " on delete {5} on update {6}";
            }
        }
        /// <summary>
        /// Lower-cases the name with the invariant culture before the base makes it safe, so
        /// mixed-case class and member names map to lower-case MySQL identifiers.
        /// </summary>
        public override string ComposeSafeTableName(string tableName)
        {
            return base.ComposeSafeTableName(tableName.ToLower(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Same invariant lower-casing as for table names, applied to column names.
        /// </summary>
        public override string ComposeSafeColumnName(string columnName)
        {
            return base.ComposeSafeColumnName(columnName.ToLower(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Same invariant lower-casing, applied to constraint names.
        /// </summary>
        public override string ComposeSafeConstraintName(string constraintName)
        {
            return base.ComposeSafeConstraintName(constraintName.ToLower(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Builds the foreign key statement here rather than in the base, so the two actions can be
        /// passed to the extended template.
        /// </summary>
        public override void CreateForeignKey(DBTable table, DBForeignKey fk)
        {
            // Formats each referencing column safely. With columns a and b, placeholder {2}
            // becomes both formatted names joined by a comma. The pkeys list below does the same
            // for the referenced side in {4}.
            StringCollection keys = new StringCollection();
            for (int i = 0; i < fk.Columns.Count; i++)
                keys.Add(FormatColumnSafe(fk.Columns[i]));
            StringCollection pkeys = new StringCollection();
            for (int i = 0; i < fk.PrimaryKeyTableKeyColumns.Count; i++)
                pkeys.Add(FormatColumnSafe(fk.PrimaryKeyTableKeyColumns[i]));
            string onDeleteAction; string onUpdateAction;
            // ProviderUtil decides the ON DELETE and ON UPDATE actions from the referencing table
            // name and the referenced table name.
            ProviderUtil.MakeForeignOnAction(table.Name, fk.PrimaryKeyTable,
                out onDeleteAction, out onUpdateAction);
            // Placeholders filled in order: {0} referencing table, {1} constraint name, {2} its
            // columns, {3} referenced table with schema, {4} referenced columns, and {5} and {6}
            // the two actions. GetForeignKeyName is called twice: once to name the schema update
            // and once for the constraint in the SQL text.
            ExecuteSqlSchemaUpdate("ForeignKey", GetForeignKeyName(fk, table), table.Name,
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    CreateForeignKeyTemplate,
                    FormatTableSafe(table),
                    FormatConstraintSafe(GetForeignKeyName(fk, table)),
                    StringListHelper.DelimitedText(keys, ","),
                    FormatTable(ComposeSafeSchemaName(fk.PrimaryKeyTable), ComposeSafeTableName(fk.PrimaryKeyTable)),
                    StringListHelper.DelimitedText(pkeys, ","),
                    onDeleteAction,
                    onUpdateAction
                )
            );
        }

        /// <summary>
        /// Sets column.DBTypeName for listed table and column pairs before the base writes the
        /// column definition, so the base emits that type. The widths go by column name: id_device
        /// is smallint(6) unsigned; id_adapter, adapter and id_measure are mediumint(9) unsigned;
        /// id_parameter, id_adapter_parameter and id_adapter_param are int(11) unsigned. Any other
        /// table or column keeps the type XPO maps for it.
        /// </summary>
        public override string GetSqlCreateColumnFullAttributes(DBTable table, DBColumn column)
        {
            string aRetVal;
            // Lower-cases the table name, and each case below lower-cases the column name, so the
            // matches hold however the mapped classes are cased.
            string ss = table.Name.ToLower();
            switch (ss)
            {
                case "contracts":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_device":
                                {
                                    // The DBColumn is changed in place, so the forced type stays
                                    // on the column object after this call returns.
                                    column.DBTypeName = "smallint(6) unsigned";
                                    break;
                                }
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "code_relations":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_device":
                                {
                                    column.DBTypeName = "smallint(6) unsigned";
                                    break;
                                }
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                            case "id_parameter":
                                {
                                    column.DBTypeName = "int(11) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "param_association":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_adapter_parameter":
                                {
                                    column.DBTypeName = "int(11) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "acc_ref_adapters":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "acc_ref_parameters":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_adapter_parameter":
                                {
                                    column.DBTypeName = "int(11) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "acc_realdevice":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_measure":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "acc_device_adapter":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "devices_parameters":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_device":
                                {
                                    column.DBTypeName = "smallint(6) unsigned";
                                    break;
                                }
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                            case "id_adapter_param":
                                {
                                    column.DBTypeName = "int(11) unsigned";
                                    break;
                                }
                            case "id_measure":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                case "pt_adapters":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_device":
                                {
                                    column.DBTypeName = "smallint(6) unsigned";
                                    break;
                                }
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                            case "id_parameter":
                                {
                                    column.DBTypeName = "int(11) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
                // A schema created from the classes: the keys the columns above point to, and the
                // other columns that point to them, get the same types, or MySQL refuses the keys.
                case "adapters":
                case "records":
                    // Shared by adapters and records, which fall through to one rule: only
                    // id_adapter changes.
                    if (column.Name.ToLower() == "id_adapter") column.DBTypeName = "mediumint(9) unsigned";
                    break;
                case "adapter_parameters":
                    // Two independent checks, because this table holds both an adapter key and a
                    // parameter key.
                    if (column.Name.ToLower() == "id_adapter") column.DBTypeName = "mediumint(9) unsigned";
                    if (column.Name.ToLower() == "id_parameter") column.DBTypeName = "int(11) unsigned";
                    break;
                case "param_measures":
                    if (column.Name.ToLower() == "id_measure") column.DBTypeName = "mediumint(9) unsigned";
                    break;
                case "exp_operations":
                    {
                        switch (column.Name.ToLower())
                        {
                            case "id_device":
                                {
                                    column.DBTypeName = "smallint(6) unsigned";
                                    break;
                                }
                            case "id_adapter":
                                {
                                    column.DBTypeName = "mediumint(9) unsigned";
                                    break;
                                }
                        }
                        break;
                    }
            }

            // The base builds the full attribute text from the column, which now includes any
            // DBTypeName set above.
            aRetVal = base.GetSqlCreateColumnFullAttributes(table, column);

            return aRetVal;
        }

    }
}
