/*
 * Adapts the XPO Firebird provider so table, column and constraint names are uppercased before the
 * base provider makes them safe, the versions table uses a fixed generator, and foreign keys get
 * referential actions chosen per table pair. CreateForeignKey formats both column lists, asks
 * ProviderUtil.MakeForeignOnAction for the delete and update actions, and fills the extended
 * CreateForeignKeyTemplate with them before running the schema update.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Globalization;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;

namespace PowerExt
{
    public class CustomFirebirdProvider : FirebirdConnectionProvider
    {
        public CustomFirebirdProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
        }

        /// <summary>
        /// Uppercasing with the invariant culture turns acc_groups into ACC_GROUPS under any
        /// locale, which matches how Firebird stores unquoted identifiers.
        /// </summary>
        public override string ComposeSafeTableName(string tableName)
        {
            return base.ComposeSafeTableName(tableName.ToUpper(CultureInfo.InvariantCulture));
        }

        public override string ComposeSafeConstraintName(string constraintName)
        {
            return base.ComposeSafeConstraintName(constraintName.ToUpper(CultureInfo.InvariantCulture));
        }

        public override string ComposeSafeColumnName(string columnName)
        {
            return base.ComposeSafeColumnName(columnName.ToUpper(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Any casing of versions maps to GEN_DB_VERSIONS_ID; every other table keeps the base
        /// sequence name.
        /// </summary>
        protected override string GetSeqName(string tableName)
        {
            if (tableName.ToUpper() == "VERSIONS") return "GEN_DB_VERSIONS_ID";
            return base.GetSeqName(tableName);
        }

        protected override string CreateForeignKeyTemplate
        {
            get
            {
                // CreateForeignKey passes seven format arguments, so {5} receives the delete
                // action and {6} the update action.
                return base.CreateForeignKeyTemplate + " on delete {5} on update {6}";
            }
        }

        public override void CreateForeignKey(DBTable table, DBForeignKey fk)
        {
            StringCollection fkColumnNamesSafe = new StringCollection();
            for (int i = 0; i < fk.Columns.Count; i++)
                fkColumnNamesSafe.Add(FormatColumnSafe(fk.Columns[i]));
            StringCollection pkColumnNamesSafe = new StringCollection();
            for (int i = 0; i < fk.PrimaryKeyTableKeyColumns.Count; i++)
                pkColumnNamesSafe.Add(FormatColumnSafe(fk.PrimaryKeyTableKeyColumns[i]));

            string sOnDelete, sOnUpdate;
            // The actions depend on both table names; for example, a table that references itself
            // gets no action for both.
            ProviderUtil.MakeForeignOnAction(table.Name, fk.PrimaryKeyTable, out sOnDelete, out sOnUpdate);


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
