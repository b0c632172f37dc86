/*
 * Extends the XPO MySQL provider with binary-to-string reads, foreign keys that carry ON DELETE
 * and ON UPDATE actions, lower-cased identifiers and fixed column types for chosen table and
 * column pairs. Register files two factory delegates under one type string, and each delegate
 * returns a new instance. During schema creation, names pass through the lower-casing overrides
 * before the base escaping. GetSqlCreateColumnFullAttributes rewrites selected column types before
 * the base builds their definitions, and CreateForeignKey formats CreateForeignKeyTemplate with
 * actions from ProviderUtil.MakeForeignOnAction.
 */
namespace SQLDriver2.DravonexDataModelCode
{
    using System;
    using System.Collections.Specialized;
    using System.Data;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Text;
    using DevExpress.Xpo;
    using DevExpress.Xpo.DB;
    using DevExpress.Xpo.DB.Helpers;
    using PowerExt;

    public class CustomMySqlConnectionProvider : DevExpress.Xpo.DB.MySqlConnectionProvider
    {

        private string _createForeignKeyTemplate;

        /// <summary>
        /// Registration key. It differs from the SQL Server provider's key, so the two register
        /// under separate names.
        /// </summary>
        public const string XpoProviderTypeString = "CustomMySqlConnectionProvider";

        public CustomMySqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
        }

        public static IDataStore CreateProviderFromConnection(IDbConnection connection, AutoCreateOption autoCreateOption)
        {
            return new CustomMySqlConnectionProvider(connection, autoCreateOption);
        }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            // Uses the base provider's connection factory instead of a concrete connection class.
            // The connection is returned through objectsToDisposeOnDisconnect, so the caller owns
            // its disposal.
            IDbConnection connection = MySqlConnectionProvider.CreateConnection(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return CreateProviderFromConnection(connection, autoCreateOption);
        }

        public static void Register()
        {
            // One key for both delegates, so either a connection or a connection string can create
            // this provider. This must run before XPO resolves this type string.
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromConnectionDelegate(CreateProviderFromConnection));
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, new DataStoreCreationFromStringDelegate(CreateProviderFromString));
        }
        
        protected override object ReformatReadValue(object value, ReformatReadValueArgs args)
        {
            // A null args yields null before any type test.
            if (args == null)
                return null;
            // Tests TargetTypeCode rather than the target Type. Strings pass through, byte arrays
            // are decoded with Encoding.Default (e.g. 0x61 0x62 becomes "ab"), and everything else
            // goes to the base.
            if (args.TargetTypeCode == TypeCode.String)
            {
                
                if (value is string)
                    return value;
                if (value is byte[])
                    return Encoding.Default.GetString((byte[])value);
            }
            return base.ReformatReadValue(value, args);
        }

        protected override object ConvertToDbParameter(object clientValue, TypeCode clientValueTypeCode)
        {            
            // Hands every value straight to the base conversion unchanged.
            return base.ConvertToDbParameter(clientValue, clientValueTypeCode);
        }

        protected override string CreateForeignKeyTemplate
        {
            get
            {
                // CreateForeignKey fills placeholders {5} and {6} with the delete and update
                // actions; nothing is removed from the base text here.
                return (base.CreateForeignKeyTemplate + " on delete {5} on update {6}");
            }
        }

        public override string ComposeSafeTableName(string tableName)
        {
            // Lower-cases with the invariant culture before the base escapes the name, so names
            // that differ only in case map to one identifier. A null name throws here.
            return base.ComposeSafeTableName(tableName.ToLower(CultureInfo.InvariantCulture));
        }

        public override string ComposeSafeColumnName(string columnName)
        {
            // Columns are lower-cased the same way, which keeps them consistent with the table
            // names however the model spells them.
            return base.ComposeSafeColumnName(columnName.ToLower(CultureInfo.InvariantCulture));
        }

        public override string ComposeSafeConstraintName(string constraintName)
        {
            // Constraint names follow the same invariant lower-casing before the base handles
            // them.
            return base.ComposeSafeConstraintName(constraintName.ToLower(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds escaped, comma-joined column lists for both sides. It then formats the template
        /// with seven arguments in placeholder order: table, constraint, child columns, referenced
        /// table, parent columns, delete action, update action.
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
            // The actions come from ProviderUtil, given the raw table names rather than the
            // lower-cased safe ones.
            ProviderUtil.MakeForeignOnAction(table.Name, fk.PrimaryKeyTable, out onDelete, out onUpdate);
            // The referenced table name goes through this class's ComposeSafeTableName, so it is
            // lower-cased like every other table name in the statement.
            this.ExecuteSqlSchemaUpdate("ForeignKey", this.GetForeignKeyName(fk, table)
                        , table.Name, string.Format(CultureInfo.InvariantCulture
                                                    , this.CreateForeignKeyTemplate, new object[]
                    {
                        this.FormatTableSafe(table)
                        , this.FormatConstraintSafe(this.GetForeignKeyName(fk, table))
                        , StringListHelper.DelimitedText(foreignColumns, ",")
                        , this.FormatTable(this.ComposeSafeSchemaName(fk.PrimaryKeyTable), ComposeSafeTableName(fk.PrimaryKeyTable))
                        , StringListHelper.DelimitedText(primaryKeyColumns, ",")
                        , onDelete
                        ,onUpdate
                    }));
        }

        /// <summary>
        /// Before the base builds the column definition, this overwrites column.DBTypeName for
        /// chosen table and column pairs. Both names are matched by lower-casing them with the
        /// current culture, so table PT_Adapters with column Id_Device becomes smallint(6)
        /// unsigned. The change is made on the passed column object and persists after the call;
        /// pairs that are not listed keep their type.
        /// </summary>
        public override string GetSqlCreateColumnFullAttributes(DBTable table, DBColumn column)
        {
            switch (table.Name.ToLower())
            {
                // Across every table here, a given column name always gets the same type.
                // id_device is smallint(6) unsigned, id_adapter and id_measure are mediumint(9)
                // unsigned, and id_parameter, id_adapter_parameter and id_adapter_param are
                // int(11) unsigned.
                case "pt_adapters":
                    switch (column.Name.ToLower())
                    {
                        case "id_device":
                            column.DBTypeName = "smallint(6) unsigned";
                            break;
                        case "id_adapter":
                            column.DBTypeName = "mediumint(9) unsigned";
                            break;
                        case "id_parameter":
                            column.DBTypeName = "int(11) unsigned";
                            break;
                    }
                    break;

                case "code_relations":
                    switch (column.Name.ToLower())
                    {
                        case "id_device":
                            column.DBTypeName = "smallint(6) unsigned";
                            break;
                        case "id_adapter":
                            column.DBTypeName = "mediumint(9) unsigned";
                            break;
                        case "id_parameter":
                            column.DBTypeName = "int(11) unsigned";
                            break;
                    }
                    break;

                case "acc_ref_adapters":
                    switch (column.Name.ToLower())
                    {
                        case "adapter":
                            column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;

                case "acc_ref_parameters":
                    switch (column.Name.ToLower())
                    {
                        case "id_adapter_parameter": column.DBTypeName = "int(11) unsigned";
                            break;
                    }
                    break;

                case "devices_parameters":
                    switch (column.Name.ToLower())
                    {
                        case "id_device": column.DBTypeName = "smallint(6) unsigned";
                            break;
                        case "id_adapter": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                        case "id_adapter_param": column.DBTypeName = "int(11) unsigned";
                            break;
                        case "id_measure": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;

                case "exp_operations":
                    switch (column.Name.ToLower())
                    {
                        case "id_device": column.DBTypeName = "smallint(6) unsigned";
                            break;
                        case "id_adapter": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;

                case "param_association":
                    switch (column.Name.ToLower())
                    {
                        case "id_adapter_parameter": column.DBTypeName = "int(11) unsigned";
                            break;
                    }
                    break;

                case "contracts":
                    switch (column.Name.ToLower())
                    {
                        case "id_device": column.DBTypeName = "smallint(6) unsigned";
                            break;
                        case "id_adapter": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;

                case "acc_device_adapter":
                    switch (column.Name.ToLower()) {
                        case "id_adapter": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;

                case "acc_realdevice":
                    switch (column.Name.ToLower()) {
                        case "id_measure": column.DBTypeName = "mediumint(9) unsigned";
                            break;
                    }
                    break;
            }
            
            // Called only after the switch, so the column handed to the base already carries any
            // rewritten DBTypeName.
            string typeStr = base.GetSqlCreateColumnFullAttributes(table, column);            
            return typeStr;
        }
    }
}
