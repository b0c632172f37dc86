// Stands in for DevExpress XPO: data stores (DevExpress.Xpo.DB), the SQL connection providers on one
// ConnectionProviderSql base, their registration (DevExpress.Xpo.DB.Helpers) and the result types.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.DB.Helpers;

namespace DevExpress.Xpo.DB
{
    public enum AutoCreateOption { DatabaseAndSchema, SchemaOnly, None, SchemaAlreadyExists }

    /// <summary>
    /// XPO's IDataStore also declares SelectData and ModifyData, and its UpdateSchema takes a
    /// dontCreateIfFirstTableNotExist flag and returns an UpdateSchemaResult. This stub's interface
    /// keeps only AutoCreateOption and a schema update with no flag and no result.
    /// </summary>
    public interface IDataStore
    {
        AutoCreateOption AutoCreateOption { get; }
        /// <summary>Creates or completes the tables (columns, keys, indexes, foreign keys) as AutoCreateOption allows.</summary>
        void UpdateSchema(params DBTable[] tables);
    }

    public class SprocParameter
    {
        public SprocParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
        public string ParameterName;
        public object Value;
    }

    public class SelectStatementResultRow
    {
        public SelectStatementResultRow(object[] values) { Values = values; }
        public object[] Values;
    }

    public class SelectStatementResult
    {
        public SelectStatementResult(SelectStatementResultRow[] rows) { Rows = rows; }
        public SelectStatementResultRow[] Rows;
    }

    public class SelectedData
    {
        public SelectedData(params SelectStatementResult[] resultSet) { ResultSet = resultSet; }
        public SelectStatementResult[] ResultSet;
    }

    public abstract class DataStoreBase : IDataStore
    {
        static readonly Dictionary<string, DataStoreCreationFromStringDelegate> fromString = new Dictionary<string, DataStoreCreationFromStringDelegate>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DataStoreCreationFromConnectionDelegate> fromConnection = new Dictionary<string, DataStoreCreationFromConnectionDelegate>(StringComparer.OrdinalIgnoreCase);
        public const string XpoProviderTypeParameterName = "XpoProvider";

        static DataStoreBase()
        {
            // Only the MySql and MSSqlServer keys are registered in this stub, because the
            // Firebird and Oracle providers below have no XpoProviderTypeString or
            // CreateProviderFromString. XPO's Firebird and Oracle providers have both and can be
            // named through XpoProvider in a connection string. Here, such a string ends in the
            // "No data store provider is registered" exception.
            RegisterDataStoreProvider(MySqlConnectionProvider.XpoProviderTypeString, new DataStoreCreationFromStringDelegate(MySqlConnectionProvider.CreateProviderFromString));
            RegisterDataStoreProvider(MSSqlConnectionProvider.XpoProviderTypeString, new DataStoreCreationFromStringDelegate(MSSqlConnectionProvider.CreateProviderFromString));
        }

        protected DataStoreBase(AutoCreateOption autoCreateOption) { AutoCreateOption = autoCreateOption; }

        public AutoCreateOption AutoCreateOption { get; }

        public abstract void UpdateSchema(params DBTable[] tables);

        public static void RegisterDataStoreProvider(string providerKey, DataStoreCreationFromStringDelegate createFromStringDelegate)
        {
            lock (fromString) fromString[providerKey] = createFromStringDelegate;
        }

        public static void RegisterDataStoreProvider(string connectionTypeShortName, DataStoreCreationFromConnectionDelegate createFromConnectionDelegate)
        {
            lock (fromConnection) fromConnection[connectionTypeShortName] = createFromConnectionDelegate;
        }

        /// <summary>Picks the provider named by XpoProvider=... and gives it the rest of the connection string.</summary>
        internal static IDataStore QueryDataStore(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            var rest = new List<string>();
            string provider = null;
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals(XpoProviderTypeParameterName, StringComparison.OrdinalIgnoreCase))
                    provider = part.Substring(eq + 1).Trim();
                else if (part.Trim().Length > 0)
                    rest.Add(part);
            }
            if (provider == null) throw new ArgumentException("The connection string names no " + XpoProviderTypeParameterName + ".");
            DataStoreCreationFromStringDelegate create;
            lock (fromString)
                if (!fromString.TryGetValue(provider, out create))
                    throw new ArgumentException("No data store provider is registered under '" + provider + "'.");
            return create(string.Join(";", rest), autoCreateOption, out objectsToDisposeOnDisconnect);
        }
    }

    /// <summary>
    /// Base of the SQL providers: builds the DDL through virtual members (names, column types,
    /// keys, foreign keys) and runs all SQL on one connection with values as parameters.
    /// </summary>
    public abstract class ConnectionProviderSql : DataStoreBase
    {
        public class ReformatReadValueArgs
        {
            public ReformatReadValueArgs(Type targetType) { TargetType = targetType; TargetTypeCode = Type.GetTypeCode(targetType); }
            public Type TargetType;
            public TypeCode TargetTypeCode;
        }

        IDbTransaction transaction;

        protected ConnectionProviderSql(IDbConnection connection, AutoCreateOption autoCreateOption) : base(autoCreateOption)
        {
            Connection = connection;
        }

        public IDbConnection Connection { get; }

        // ---- names --------------------------------------------------------------------------------

        protected virtual int MaximumNameLength { get { return 64; } }
        protected abstract string OpenQuote { get; }
        protected abstract string CloseQuote { get; }
        protected virtual string GetParameterName(int index) { return "@p" + index.ToString(CultureInfo.InvariantCulture); }

        string MakeSafe(string name)
        {
            if (name.Length <= MaximumNameLength) return name;
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return name.Substring(0, MaximumNameLength - 8) + h.ToString("X8", CultureInfo.InvariantCulture);
        }

        public virtual string ComposeSafeTableName(string tableName)
        {
            int dot = tableName.LastIndexOf('.');
            return MakeSafe(dot < 0 ? tableName : tableName.Substring(dot + 1));
        }

        public virtual string ComposeSafeSchemaName(string tableName)
        {
            int dot = tableName.LastIndexOf('.');
            return dot < 0 ? string.Empty : MakeSafe(tableName.Substring(0, dot));
        }

        public virtual string ComposeSafeColumnName(string columnName) { return MakeSafe(columnName); }
        public virtual string ComposeSafeConstraintName(string constraintName) { return MakeSafe(constraintName); }

        public virtual string FormatTable(string schemaName, string tableName)
        {
            string t = OpenQuote + tableName + CloseQuote;
            return string.IsNullOrEmpty(schemaName) ? t : OpenQuote + schemaName + CloseQuote + "." + t;
        }

        public virtual string FormatColumn(string columnName) { return OpenQuote + columnName + CloseQuote; }
        public virtual string FormatConstraint(string constraintName) { return OpenQuote + constraintName + CloseQuote; }
        public string FormatTableSafe(DBTable table) { return FormatTable(ComposeSafeSchemaName(table.Name), ComposeSafeTableName(table.Name)); }
        public string FormatColumnSafe(string columnName) { return FormatColumn(ComposeSafeColumnName(columnName)); }
        public string FormatConstraintSafe(string constraintName) { return FormatConstraint(ComposeSafeConstraintName(constraintName)); }

        protected string GetForeignKeyName(DBForeignKey cons, DBTable table)
        {
            return ComposeSafeConstraintName("FK_" + ComposeSafeTableName(table.Name) + "_" + StringListHelper.DelimitedText(cons.Columns, "_"));
        }

        protected string GetIndexName(DBIndex index, DBTable table)
        {
            return ComposeSafeConstraintName(index.Name ?? ("i" + StringListHelper.DelimitedText(index.Columns, "_") + "_" + ComposeSafeTableName(table.Name)));
        }

        protected string GetPrimaryKeyName(DBTable table) { return ComposeSafeConstraintName("PK_" + ComposeSafeTableName(table.Name)); }

        protected virtual string GetSeqName(string tableName) { return "sq_" + ComposeSafeTableName(tableName); }

        // ---- DDL ----------------------------------------------------------------------------------

        protected abstract string GetSqlCreateColumnType(DBTable table, DBColumn column);

        protected string GetColumnTypeName(DBTable table, DBColumn column)
        {
            return string.IsNullOrEmpty(column.DBTypeName) ? GetSqlCreateColumnType(table, column) : column.DBTypeName;
        }

        public virtual string GetSqlCreateColumnFullAttributes(DBTable table, DBColumn column)
        {
            return GetColumnTypeName(table, column) + (column.IsKey ? " NOT NULL" : " NULL");
        }

        /// <summary>True when GetSqlCreateColumnFullAttributes already declares the primary key.</summary>
        protected virtual bool PrimaryKeyInline(DBTable table) { return false; }

        public virtual void CreateTable(DBTable table)
        {
            string columns = string.Join(", ", table.Columns.Select(c => FormatColumnSafe(c.Name) + " " + GetSqlCreateColumnFullAttributes(table, c)));
            ExecuteSqlSchemaUpdate("Table", table.Name, string.Empty,
                string.Format(CultureInfo.InvariantCulture, "create table {0} ({1})", FormatTableSafe(table), columns));
        }

        public virtual void CreatePrimaryKey(DBTable table)
        {
            var cols = new StringCollection();
            foreach (string c in table.PrimaryKey.Columns) cols.Add(FormatColumnSafe(c));
            ExecuteSqlSchemaUpdate("PrimaryKey", GetPrimaryKeyName(table), table.Name,
                string.Format(CultureInfo.InvariantCulture, "alter table {0} add constraint {1} primary key ({2})",
                    FormatTableSafe(table), FormatConstraintSafe(GetPrimaryKeyName(table)), StringListHelper.DelimitedText(cols, ",")));
        }

        public virtual void CreateColumn(DBTable table, DBColumn column)
        {
            ExecuteSqlSchemaUpdate("Column", column.Name, table.Name,
                string.Format(CultureInfo.InvariantCulture, "alter table {0} add {1} {2}",
                    FormatTableSafe(table), FormatColumnSafe(column.Name), GetSqlCreateColumnFullAttributes(table, column)));
        }

        public virtual void CreateIndex(DBTable table, DBIndex index)
        {
            var cols = new StringCollection();
            foreach (string c in index.Columns) cols.Add(FormatColumnSafe(c));
            ExecuteSqlSchemaUpdate("Index", GetIndexName(index, table), table.Name,
                string.Format(CultureInfo.InvariantCulture, "create {0}index {1} on {2}({3})", index.IsUnique ? "unique " : "",
                    FormatConstraintSafe(GetIndexName(index, table)), FormatTableSafe(table), StringListHelper.DelimitedText(cols, ",")));
        }

        /// <summary>{0} table, {1} constraint, {2} columns, {3} referenced table, {4} referenced columns.</summary>
        protected virtual string CreateForeignKeyTemplate
        {
            get { return "alter table {0} add constraint {1} foreign key ({2}) references {3}({4})"; }
        }

        public virtual void CreateForeignKey(DBTable table, DBForeignKey fk)
        {
            var cols = new StringCollection();
            foreach (string c in fk.Columns) cols.Add(FormatColumnSafe(c));
            var pcols = new StringCollection();
            foreach (string c in fk.PrimaryKeyTableKeyColumns) pcols.Add(FormatColumnSafe(c));
            ExecuteSqlSchemaUpdate("ForeignKey", GetForeignKeyName(fk, table), table.Name,
                string.Format(CultureInfo.InvariantCulture, CreateForeignKeyTemplate, FormatTableSafe(table),
                    FormatConstraintSafe(GetForeignKeyName(fk, table)), StringListHelper.DelimitedText(cols, ","),
                    FormatTable(ComposeSafeSchemaName(fk.PrimaryKeyTable), ComposeSafeTableName(fk.PrimaryKeyTable)),
                    StringListHelper.DelimitedText(pcols, ",")));
        }

        protected virtual void ExecuteSqlSchemaUpdate(string objectTypeName, string objectName, string parentObjectName, string textSql)
        {
            if (AutoCreateOption != AutoCreateOption.DatabaseAndSchema && AutoCreateOption != AutoCreateOption.SchemaOnly)
                throw new SchemaCorrectionNeededException(textSql);
            ExecSql(new Query(textSql));
        }

        /// <summary>SQL listing the names of one kind ("columns", "indexes", "foreignkeys") of the table given as parameter 0.</summary>
        protected virtual string GetSchemaQuery(string kind)
        {
            switch (kind)
            {
                case "columns": return "select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = " + GetParameterName(0);
                case "indexes": return "select name from sys.indexes where object_id = object_id(" + GetParameterName(0) + ")";
                default: return "select CONSTRAINT_NAME from INFORMATION_SCHEMA.TABLE_CONSTRAINTS where CONSTRAINT_TYPE = 'FOREIGN KEY' and TABLE_NAME = " + GetParameterName(0);
            }
        }

        HashSet<string> GetStorageNames(string kind, DBTable table)
        {
            var q = new Query(GetSchemaQuery(kind), ComposeSafeTableName(table.Name));
            return new HashSet<string>(Select(q).Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
        }

        public override void UpdateSchema(params DBTable[] tables)
        {
            if (AutoCreateOption == AutoCreateOption.SchemaAlreadyExists) return;
            lock (this)
            {
                foreach (DBTable table in tables)
                {
                    HashSet<string> columns = GetStorageNames("columns", table);
                    if (columns.Count == 0)
                    {
                        CreateTable(table);
                        if (!PrimaryKeyInline(table)) CreatePrimaryKey(table);
                    }
                    else
                        foreach (DBColumn c in table.Columns)
                            if (!columns.Contains(ComposeSafeColumnName(c.Name))) CreateColumn(table, c);
                    HashSet<string> indexes = GetStorageNames("indexes", table);
                    foreach (DBIndex i in table.Indexes)
                        if (!indexes.Contains(GetIndexName(i, table))) CreateIndex(table, i);
                }
                foreach (DBTable table in tables)
                {
                    HashSet<string> fks = GetStorageNames("foreignkeys", table);
                    foreach (DBForeignKey fk in table.ForeignKeys)
                        if (!fks.Contains(GetForeignKeyName(fk, table))) CreateForeignKey(table, fk);
                }
            }
        }

        // ---- execution ----------------------------------------------------------------------------

        protected virtual void OpenConnection() { Connection.Open(); }

        internal void EnsureOpen()
        {
            lock (this)
            {
                if (Connection.State == ConnectionState.Open) return;
                if (Connection.State != ConnectionState.Closed) Connection.Close();
                OpenConnection();
            }
        }

        protected virtual object ConvertToDbParameter(object clientValue, TypeCode clientValueTypeCode)
        {
            if (clientValue == null) return DBNull.Value;
            if (clientValue is Enum) return Convert.ChangeType(clientValue, Enum.GetUnderlyingType(clientValue.GetType()), CultureInfo.InvariantCulture);
            if (clientValueTypeCode == TypeCode.Char) return clientValue.ToString();
            if (clientValue is Guid) return clientValue.ToString();
            return clientValue;
        }

        protected virtual object ReformatReadValue(object value, ReformatReadValueArgs args)
        {
            if (value == null || value is DBNull) return null;
            Type t = args.TargetType;
            if (t.IsInstanceOfType(value)) return value;
            if (t == typeof(Guid)) return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
            if (t == typeof(TimeSpan)) return TimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            if (t == typeof(char)) { string s = Convert.ToString(value, CultureInfo.InvariantCulture); return s.Length > 0 ? s[0] : '\0'; }
            if (t == typeof(bool) && value is byte[]) return ((byte[])value).Any(b => b != 0);
            if (t == typeof(byte[]) && value is string) return Encoding.UTF8.GetBytes((string)value);
            if (t == typeof(string) && value is byte[]) return Encoding.UTF8.GetString((byte[])value);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        internal object ReadValue(object value, Type targetType) { return ReformatReadValue(value, new ReformatReadValueArgs(targetType)); }

        IDbCommand CreateCommand(Query query)
        {
            EnsureOpen();
            IDbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = query.Sql;
            cmd.Transaction = transaction;
            for (int i = 0; i < query.Parameters.Count; i++)
            {
                IDbDataParameter p = cmd.CreateParameter();
                p.ParameterName = query.ParametersNames.Count > i ? query.ParametersNames[i] : GetParameterName(i);
                object v = query.Parameters[i];
                p.Value = ConvertToDbParameter(v, v == null ? TypeCode.DBNull : Type.GetTypeCode(v.GetType())) ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        protected int ExecSql(Query query)
        {
            lock (this)
                using (IDbCommand cmd = CreateCommand(query))
                    return cmd.ExecuteNonQuery();
        }

        object ExecScalar(Query query)
        {
            lock (this)
                using (IDbCommand cmd = CreateCommand(query))
                    return cmd.ExecuteScalar();
        }

        /// <summary>Runs the query and returns every result set with raw values (DBNull as null).</summary>
        internal SelectedData SelectData(Query query)
        {
            var sets = new List<SelectStatementResult>();
            lock (this)
                using (IDbCommand cmd = CreateCommand(query))
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        var rows = new List<SelectStatementResultRow>();
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            for (int i = 0; i < values.Length; i++) if (values[i] is DBNull) values[i] = null;
                            rows.Add(new SelectStatementResultRow(values));
                        }
                        sets.Add(new SelectStatementResult(rows.ToArray()));
                    } while (reader.NextResult());
                }
            return new SelectedData(sets.ToArray());
        }

        List<object[]> Select(Query query) { return SelectData(query).ResultSet[0].Rows.Select(r => r.Values).ToList(); }

        string Where(IList<string> columns, int first)
        {
            return string.Join(" and ", columns.Select((c, i) => FormatColumnSafe(c) + " = " + GetParameterName(first + i)));
        }

        internal List<object[]> SelectRows(DBTable table, IList<string> columns, IList<string> whereColumns, IList<object> whereValues)
        {
            string sql = "select " + string.Join(", ", columns.Select(FormatColumnSafe)) + " from " + FormatTableSafe(table)
                + (whereColumns.Count > 0 ? " where " + Where(whereColumns, 0) : "");
            return Select(new Query(sql, whereValues.ToArray()));
        }

        protected virtual string GetIdentitySql(DBTable table) { return "select @@IDENTITY"; }
        protected virtual string GetNextSequenceValueSql(string seqName) { return null; }

        /// <summary>Inserts a row; with an identity column returns the key the server gave it.</summary>
        internal object InsertRow(DBTable table, IList<string> columns, IList<object> values, DBColumn identity)
        {
            lock (this)
            {
                var cols = columns.ToList(); var vals = values.ToList();
                object id = null;
                string seq = identity == null ? null : GetNextSequenceValueSql(FormatConstraint(GetSeqName(table.Name)));
                if (seq != null) { id = ExecScalar(new Query(seq)); cols.Add(identity.Name); vals.Add(id); }
                ExecSql(new Query("insert into " + FormatTableSafe(table) + "(" + string.Join(", ", cols.Select(FormatColumnSafe)) + ") values("
                    + string.Join(", ", cols.Select((c, i) => GetParameterName(i))) + ")", vals.ToArray()));
                if (identity != null && seq == null) id = ExecScalar(new Query(GetIdentitySql(table)));
                return id;
            }
        }

        internal int UpdateRow(DBTable table, IList<string> columns, IList<object> values, IList<string> keyColumns, IList<object> keyValues)
        {
            string sql = "update " + FormatTableSafe(table) + " set " + string.Join(", ", columns.Select((c, i) => FormatColumnSafe(c) + " = " + GetParameterName(i)))
                + " where " + Where(keyColumns, columns.Count);
            return ExecSql(new Query(sql, values.Concat(keyValues).ToArray()));
        }

        internal int DeleteRow(DBTable table, IList<string> keyColumns, IList<object> keyValues)
        {
            return ExecSql(new Query("delete from " + FormatTableSafe(table) + " where " + Where(keyColumns, 0), keyValues.ToArray()));
        }

        protected virtual string GetSprocCallSql(string sprocName, int parameterCount)
        {
            return "call " + FormatTable(ComposeSafeSchemaName(sprocName), ComposeSafeTableName(sprocName)) + "("
                + string.Join(", ", Enumerable.Range(0, parameterCount).Select(GetParameterName)) + ")";
        }

        internal SelectedData ExecuteSproc(string sprocName, SprocParameter[] parameters)
        {
            return SelectData(new Query(GetSprocCallSql(sprocName, parameters.Length), parameters.Select(p => p.Value).ToArray()));
        }

        /// <summary>Runs the action in one database transaction, holding the connection for its whole length.</summary>
        internal void InTransaction(Action action)
        {
            lock (this)
            {
                EnsureOpen();
                transaction = Connection.BeginTransaction();
                try
                {
                    action();
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
                finally
                {
                    transaction.Dispose();
                    transaction = null;
                }
            }
        }
    }

    public class MySqlConnectionProvider : ConnectionProviderSql
    {
        public const string XpoProviderTypeString = "MySql";

        public MySqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        public static IDbConnection CreateConnection(string connectionString) { return new MySqlConnector.MySqlConnection(connectionString); }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            IDbConnection connection = CreateConnection(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return new MySqlConnectionProvider(connection, autoCreateOption);
        }

        protected override string OpenQuote { get { return "`"; } }
        protected override string CloseQuote { get { return "`"; } }

        /// <summary>With DatabaseAndSchema a database that does not exist yet is created.</summary>
        protected override void OpenConnection()
        {
            try
            {
                Connection.Open();
            }
            catch (MySqlConnector.MySqlException ex) when (ex.ErrorCode == MySqlConnector.MySqlErrorCode.UnknownDatabase && AutoCreateOption == AutoCreateOption.DatabaseAndSchema)
            {
                var builder = new MySqlConnector.MySqlConnectionStringBuilder(Connection.ConnectionString);
                string database = builder.Database;
                builder.Database = "";
                using (var server = new MySqlConnector.MySqlConnection(builder.ConnectionString))
                {
                    server.Open();
                    using (var cmd = server.CreateCommand())
                    {
                        cmd.CommandText = "create database " + FormatTable("", database) + " character set utf8mb4";
                        cmd.ExecuteNonQuery();
                    }
                }
                Connection.Open();
            }
        }

        protected override string GetSqlCreateColumnType(DBTable table, DBColumn column)
        {
            switch (column.ColumnType)
            {
                case DBColumnType.Boolean: return "bit";
                case DBColumnType.Byte: return "tinyint unsigned";
                case DBColumnType.SByte: return "tinyint";
                case DBColumnType.Char: return "char(1)";
                case DBColumnType.Decimal: return "decimal(28,8)";
                case DBColumnType.Double: return "double";
                case DBColumnType.Single: return "float";
                case DBColumnType.Int32: return "int";
                case DBColumnType.UInt32: return "int unsigned";
                case DBColumnType.Int16: return "smallint";
                case DBColumnType.UInt16: return "smallint unsigned";
                case DBColumnType.Int64: return "bigint";
                case DBColumnType.UInt64: return "bigint unsigned";
                case DBColumnType.DateTime: return "datetime";
                case DBColumnType.Guid: return "char(36)";
                case DBColumnType.TimeSpan: return "double";
                case DBColumnType.ByteArray: return "longblob";
                default: return column.Size > 0 && column.Size <= 255 ? "varchar(" + column.Size.ToString(CultureInfo.InvariantCulture) + ")" : "longtext";
            }
        }

        public override string GetSqlCreateColumnFullAttributes(DBTable table, DBColumn column)
        {
            string result = base.GetSqlCreateColumnFullAttributes(table, column);
            return column.IsIdentity ? result + " AUTO_INCREMENT PRIMARY KEY" : result;
        }

        protected override bool PrimaryKeyInline(DBTable table) { return table.Columns.Any(c => c.IsIdentity); }

        public override void CreateTable(DBTable table)
        {
            string columns = string.Join(", ", table.Columns.Select(c => FormatColumnSafe(c.Name) + " " + GetSqlCreateColumnFullAttributes(table, c)));
            ExecuteSqlSchemaUpdate("Table", table.Name, string.Empty,
                string.Format(CultureInfo.InvariantCulture, "create table {0} ({1}) ENGINE=InnoDB", FormatTableSafe(table), columns));
        }

        protected override string GetSchemaQuery(string kind)
        {
            switch (kind)
            {
                case "columns": return "select COLUMN_NAME from information_schema.COLUMNS where TABLE_SCHEMA = DATABASE() and TABLE_NAME = @p0";
                case "indexes": return "select INDEX_NAME from information_schema.STATISTICS where TABLE_SCHEMA = DATABASE() and TABLE_NAME = @p0";
                default: return "select CONSTRAINT_NAME from information_schema.TABLE_CONSTRAINTS where TABLE_SCHEMA = DATABASE() and TABLE_NAME = @p0 and CONSTRAINT_TYPE = 'FOREIGN KEY'";
            }
        }

        protected override string GetIdentitySql(DBTable table) { return "select LAST_INSERT_ID()"; }
    }

    public class MSSqlConnectionProvider : ConnectionProviderSql
    {
        public const string XpoProviderTypeString = "MSSqlServer";

        public MSSqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        public static IDbConnection CreateConnection(string connectionString) { return new System.Data.SqlClient.SqlConnection(connectionString); }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            IDbConnection connection = CreateConnection(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return new MSSqlConnectionProvider(connection, autoCreateOption);
        }

        protected override int MaximumNameLength { get { return 128; } }
        protected override string OpenQuote { get { return "["; } }
        protected override string CloseQuote { get { return "]"; } }

        protected override string CreateForeignKeyTemplate { get { return base.CreateForeignKeyTemplate + " NOT FOR REPLICATION"; } }

        protected override string GetSqlCreateColumnType(DBTable table, DBColumn column)
        {
            switch (column.ColumnType)
            {
                case DBColumnType.Boolean: return "bit";
                case DBColumnType.Byte: return "tinyint";
                case DBColumnType.SByte: return "numeric(3,0)";
                case DBColumnType.Char: return "nchar(1)";
                case DBColumnType.Decimal: return "money";
                case DBColumnType.Double: return "double precision";
                case DBColumnType.Single: return "float";
                case DBColumnType.Int32: return "int";
                case DBColumnType.UInt32: return "numeric(10,0)";
                case DBColumnType.Int16: return "smallint";
                case DBColumnType.UInt16: return "numeric(5,0)";
                case DBColumnType.Int64: return "bigint";
                case DBColumnType.UInt64: return "numeric(20,0)";
                case DBColumnType.DateTime: return "datetime";
                case DBColumnType.Guid: return "uniqueidentifier";
                case DBColumnType.TimeSpan: return "double precision";
                case DBColumnType.ByteArray: return "varbinary(max)";
                default: return column.Size > 0 && column.Size <= 4000 ? "nvarchar(" + column.Size.ToString(CultureInfo.InvariantCulture) + ")" : "nvarchar(max)";
            }
        }

        public override string GetSqlCreateColumnFullAttributes(DBTable table, DBColumn column)
        {
            string result = base.GetSqlCreateColumnFullAttributes(table, column);
            return column.IsIdentity ? result + " IDENTITY" : result;
        }

        protected override string GetIdentitySql(DBTable table) { return "select @@IDENTITY"; }

        protected override string GetSprocCallSql(string sprocName, int parameterCount)
        {
            return "exec " + FormatTable(ComposeSafeSchemaName(sprocName), ComposeSafeTableName(sprocName)) + " "
                + string.Join(", ", Enumerable.Range(0, parameterCount).Select(GetParameterName));
        }
    }

    public class FirebirdConnectionProvider : ConnectionProviderSql
    {
        public FirebirdConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        protected override int MaximumNameLength { get { return 31; } }
        protected override string OpenQuote { get { return "\""; } }
        protected override string CloseQuote { get { return "\""; } }

        protected override string GetSqlCreateColumnType(DBTable table, DBColumn column)
        {
            switch (column.ColumnType)
            {
                case DBColumnType.Boolean: return "char(1)";
                case DBColumnType.Byte: case DBColumnType.SByte: case DBColumnType.Int16: return "smallint";
                case DBColumnType.Char: return "char(1)";
                case DBColumnType.Decimal: return "decimal(18,4)";
                case DBColumnType.Double: case DBColumnType.TimeSpan: return "double precision";
                case DBColumnType.Single: return "float";
                case DBColumnType.Int32: case DBColumnType.UInt16: return "integer";
                case DBColumnType.UInt32: case DBColumnType.Int64: case DBColumnType.UInt64: return "bigint";
                case DBColumnType.DateTime: return "timestamp";
                case DBColumnType.Guid: return "char(36)";
                case DBColumnType.ByteArray: return "blob";
                default: return column.Size > 0 && column.Size <= 4000 ? "varchar(" + column.Size.ToString(CultureInfo.InvariantCulture) + ")" : "blob sub_type text";
            }
        }

        /// <summary>Identity keys come from a generator named by GetSeqName, created with the table.</summary>
        public override void CreateTable(DBTable table)
        {
            base.CreateTable(table);
            if (table.Columns.Any(c => c.IsIdentity))
                ExecuteSqlSchemaUpdate("Sequence", GetSeqName(table.Name), table.Name, "create generator " + FormatConstraint(GetSeqName(table.Name)));
        }

        protected override string GetNextSequenceValueSql(string seqName) { return "select gen_id(" + seqName + ", 1) from rdb$database"; }

        protected override string GetSchemaQuery(string kind)
        {
            switch (kind)
            {
                case "columns": return "select trim(RDB$FIELD_NAME) from RDB$RELATION_FIELDS where RDB$RELATION_NAME = @p0";
                case "indexes": return "select trim(RDB$INDEX_NAME) from RDB$INDICES where RDB$RELATION_NAME = @p0";
                default: return "select trim(RDB$CONSTRAINT_NAME) from RDB$RELATION_CONSTRAINTS where RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' and RDB$RELATION_NAME = @p0";
            }
        }

        protected override string GetSprocCallSql(string sprocName, int parameterCount)
        {
            return "select * from " + FormatTable("", ComposeSafeTableName(sprocName)) + "("
                + string.Join(", ", Enumerable.Range(0, parameterCount).Select(GetParameterName)) + ")";
        }
    }

    public class OracleConnectionProvider : ConnectionProviderSql
    {
        public OracleConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        protected override int MaximumNameLength { get { return 30; } }
        protected override string OpenQuote { get { return "\""; } }
        protected override string CloseQuote { get { return "\""; } }
        protected override string GetParameterName(int index) { return ":p" + index.ToString(CultureInfo.InvariantCulture); }

        protected override string GetSqlCreateColumnType(DBTable table, DBColumn column)
        {
            switch (column.ColumnType)
            {
                case DBColumnType.Boolean: return "number(1,0)";
                case DBColumnType.Byte: case DBColumnType.SByte: return "number(3,0)";
                case DBColumnType.Char: return "nchar";
                case DBColumnType.Decimal: return "number(19,5)";
                case DBColumnType.Double: case DBColumnType.TimeSpan: return "double precision";
                case DBColumnType.Single: return "float";
                case DBColumnType.Int16: case DBColumnType.UInt16: return "number(5,0)";
                case DBColumnType.Int32: case DBColumnType.UInt32: return "number(10,0)";
                case DBColumnType.Int64: case DBColumnType.UInt64: return "number(20,0)";
                case DBColumnType.DateTime: return "date";
                case DBColumnType.Guid: return "char(36)";
                case DBColumnType.ByteArray: return "blob";
                default: return column.Size > 0 && column.Size <= 2000 ? "nvarchar2(" + column.Size.ToString(CultureInfo.InvariantCulture) + ")" : "nclob";
            }
        }

        /// <summary>Identity keys come from a sequence named by GetSeqName, created with the table.</summary>
        public override void CreateTable(DBTable table)
        {
            base.CreateTable(table);
            if (table.Columns.Any(c => c.IsIdentity))
                ExecuteSqlSchemaUpdate("Sequence", GetSeqName(table.Name), table.Name, "create sequence " + FormatConstraint(GetSeqName(table.Name)));
        }

        protected override string GetNextSequenceValueSql(string seqName) { return "select " + seqName + ".nextval from dual"; }

        protected override string GetSchemaQuery(string kind)
        {
            switch (kind)
            {
                case "columns": return "select COLUMN_NAME from USER_TAB_COLUMNS where TABLE_NAME = :p0";
                case "indexes": return "select INDEX_NAME from USER_INDEXES where TABLE_NAME = :p0";
                default: return "select CONSTRAINT_NAME from USER_CONSTRAINTS where CONSTRAINT_TYPE = 'R' and TABLE_NAME = :p0";
            }
        }

        protected override string GetSprocCallSql(string sprocName, int parameterCount)
        {
            return "begin " + FormatTable("", ComposeSafeTableName(sprocName)) + "("
                + string.Join(", ", Enumerable.Range(0, parameterCount).Select(GetParameterName)) + "); end;";
        }
    }
}

namespace DevExpress.Xpo.DB.Helpers
{
    public delegate IDataStore DataStoreCreationFromStringDelegate(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect);
    public delegate IDataStore DataStoreCreationFromConnectionDelegate(IDbConnection connection, AutoCreateOption autoCreateOption);

    /// <summary>SQL text with its parameter values; a value without a name gets the provider's @pN name, an empty name binds by position (?).</summary>
    public class Query
    {
        public Query(string sql) : this(sql, new object[0]) { }
        public Query(string sql, params object[] parameters)
        {
            Sql = sql;
            Parameters = new List<object>(parameters);
        }
        public string Sql;
        public List<object> Parameters;
        public List<string> ParametersNames = new List<string>();
    }

    public static class StringListHelper
    {
        public static string DelimitedText(StringCollection list, string delimiter)
        {
            var sb = new StringBuilder();
            foreach (string s in list)
            {
                if (sb.Length > 0) sb.Append(delimiter);
                sb.Append(s);
            }
            return sb.ToString();
        }
    }
}

namespace DevExpress.Xpo.DB.Exceptions
{
    /// <summary>The schema lacks something and AutoCreateOption does not allow changing it.</summary>
    public class SchemaCorrectionNeededException : Exception
    {
        public SchemaCorrectionNeededException(string sql) : base("The database schema needs a change that AutoCreateOption does not allow: " + sql) { }
    }
}
