/*
 * Extends the XPO Oracle provider: identifiers are uppercased before the base makes them safe, the
 * versions table gets a fixed sequence name, type_adapters receives one row after it is created,
 * and foreign keys get a delete action. Foreign key creation takes its actions from
 * ProviderUtil.MakeForeignOnAction and maps them onto what the Oracle template accepts.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Globalization;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using System.Data.OracleClient;


namespace PowerExt
{
    public class OracleProvider : OracleConnectionProvider
    {
        public OracleProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
            : base(connection, autoCreateOption)
        {
        }
        public override string ComposeSafeTableName(string tableName)
        {
            return base.ComposeSafeTableName(tableName.ToUpper(CultureInfo.InvariantCulture));
        }

        public override string ComposeSafeColumnName(string columnName)
        {
            return base.ComposeSafeColumnName(columnName.ToUpper(CultureInfo.InvariantCulture));
        }
        public override string ComposeSafeConstraintName(string constraintName)
        {
            return base.ComposeSafeConstraintName(constraintName.ToUpper(CultureInfo.InvariantCulture));
        }

        protected override string GetSeqName(string tableName)
        {
            string ss;
            // The match is case-sensitive, so only a lowercase versions maps to
            // VERSIONS_ID_VERSION_SEQ; every other name takes the base sequence name, uppercased.
            if (tableName == "versions")
                ss = "VERSIONS_ID_VERSION_SEQ";
            else
                ss = base.GetSeqName(tableName).ToUpper();
            return ss;
        }
        protected override string CreateForeignKeyTemplate
        {
            get
            {
                // Only a delete action is appended, as {5}; Oracle foreign keys have no ON UPDATE
                // clause, so the update action goes unused here.
                return base.CreateForeignKeyTemplate + " on delete {5}";
            }
        }
        public override void CreateTable(DBTable table)
        {
            base.CreateTable(table);
            if (table.Name == "type_adapters")
            {
                // The User ID from the connection string qualifies the table, so the row lands in
                // that user's schema; the VALUES list is positional and must match the column
                // order the base created.
                OracleConnectionStringBuilder Builder = new OracleConnectionStringBuilder(Connection.ConnectionString);
                ExecSql(new Query("INSERT INTO " + Builder.UserID + ".type_adapters VALUES (0,NULL,'Не определено')"));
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
            ProviderUtil.MakeForeignOnAction(table.Name, fk.PrimaryKeyTable, out sOnDelete, out sOnUpdate);
            // Oracle's ON DELETE accepts only CASCADE or SET NULL, so no action and any other
            // non-cascade value become set null, while cascade passes through unchanged.
            if (sOnDelete != "cascade")
                sOnDelete = "set null";

            try
            {
                string constrai = GetForeignKeyName(fk, table);
                string ss = string.Format(CultureInfo.InvariantCulture, CreateForeignKeyTemplate, FormatTableSafe(table),
                   FormatConstraintSafe(constrai),
                        StringListHelper.DelimitedText(fkColumnNamesSafe, ","),
                        FormatTable(ComposeSafeSchemaName(fk.PrimaryKeyTable), ComposeSafeTableName(fk.PrimaryKeyTable)),
                        StringListHelper.DelimitedText(pkColumnNamesSafe, ","),
                        sOnDelete);
                ExecuteSqlSchemaUpdate("ForeignKey", constrai, table.Name, ss);
            }
            catch (Exception)
            {
            }
        }


    }

}
