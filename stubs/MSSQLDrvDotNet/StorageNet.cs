// Stand-in for MSSQLDrvDotNet.StorageNet (another product's storage driver, not served): the
// database drivers the program accepts (one CLSID per server kind), the server kinds, and the
// storage of one database: its connection and its devices.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MySqlConnector;
using PowerCommon;

namespace MSSQLDrvDotNet
{
    /// <summary>Server kinds. PowerExt's ArrayByteConverter stores text as bytes for 810 and as
    /// a string for 830.</summary>
    public enum ServerTypes
    {
        MSSQL = 810,
        MySQL = 820,
        Firebird = 830,
        Oracle = 840
    }

    public class StorageNet
    {
        // The CLSID a Power.ini database entry names for each server kind.
        private static readonly Dictionary<Guid, ServerTypes> drivers = new Dictionary<Guid, ServerTypes>
        {
            { new Guid("{24A63611-B86B-4DFB-85EE-1C86F8F1E6D1}"), ServerTypes.MSSQL },
            { new Guid("{72B8A396-1E8D-4AC4-BA78-FCA88DB3883F}"), ServerTypes.MySQL },
            { new Guid("{6EDE9314-5536-4474-A5F1-8867ADD36FFB}"), ServerTypes.Firebird },
            { new Guid("{999AE4C6-F34F-4F7B-80CA-7D7CFD42BE39}"), ServerTypes.Oracle }
        };

        /// <summary>CLSIDs of the database drivers the program accepts.</summary>
        public static IEnumerable<Guid> ExtDBClsId
        {
            get { return drivers.Keys; }
        }

        /// <summary>Server kind of the driver with that CLSID; ArgumentException for any other CLSID.</summary>
        public static ServerTypes ServerTypeOf(string clsid)
        {
            ServerTypes type;
            if (!drivers.TryGetValue(new Guid(clsid), out type))
                throw new ArgumentException("Неизвестный драйвер базы данных " + clsid, "clsid");
            return type;
        }

        /// <param name="connectionString">ADO.NET connection string for the server kind.</param>
        public StorageNet(ServerTypes type, string connectionString)
        {
            SType = type;
            Storage = new PowerDataStorage(type, connectionString);
        }

        public ServerTypes SType { get; private set; }

        public PowerDataStorage Storage { get; private set; }

        public IDevices Devices
        {
            get { return Storage.Devices; }
        }
    }

    /// <summary>The storage of one database: connections to it and its devices.</summary>
    public class PowerDataStorage : IPowerDataStorage
    {
        public PowerDataStorage(ServerTypes type, string connectionString)
        {
            ServerType = type;
            ConnectionString = connectionString;
            Devices = new DeviceList(this);
        }

        public ServerTypes ServerType { get; private set; }

        public string ConnectionString { get; private set; }

        public IDevices Devices { get; private set; }

        public IDbConnection CreateConnection()
        {
            switch (ServerType)
            {
                case ServerTypes.MySQL:
                    return new MySqlConnection(ConnectionString);
                case ServerTypes.MSSQL:
                    return new SqlConnection(ConnectionString);
                default:
                    throw new NotSupportedException("Нет поставщика данных для сервера " + ServerType);
            }
        }

        /// <summary>Runs the statement with its parameters on an open connection.</summary>
        internal IDbCommand Command(IDbConnection connection, string sql, params object[] nameValues)
        {
            IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                IDbDataParameter p = cmd.CreateParameter();
                p.ParameterName = (string)nameValues[i];
                p.Value = nameValues[i + 1] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Runs an INSERT into a table with an identity key and gives the new key.</summary>
        internal int InsertIdentity(string sql, params object[] nameValues)
        {
            using (IDbConnection connection = CreateConnection())
            {
                connection.Open();
                if (ServerType == ServerTypes.MSSQL)
                    using (IDbCommand cmd = Command(connection, sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", nameValues))
                        return Convert.ToInt32(cmd.ExecuteScalar());
                using (IDbCommand cmd = Command(connection, sql, nameValues))
                    cmd.ExecuteNonQuery();
                using (IDbCommand cmd = Command(connection, "SELECT LAST_INSERT_ID()"))
                    return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>Runs a statement that gives no rows.</summary>
        internal void Execute(string sql, params object[] nameValues)
        {
            using (IDbConnection connection = CreateConnection())
            {
                connection.Open();
                using (IDbCommand cmd = Command(connection, sql, nameValues))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Reads the first row of a query into an array, or null when there is none.</summary>
        internal object[] ReadRow(string sql, params object[] nameValues)
        {
            using (IDbConnection connection = CreateConnection())
            {
                connection.Open();
                using (IDbCommand cmd = Command(connection, sql, nameValues))
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
        }
    }
}
