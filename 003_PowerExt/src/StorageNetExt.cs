/*
 * Connect2DB reads key=value lines from the settings text and turns them into a MySQL or MSSQL
 * connection string. It then creates the storage, an XPO dictionary of all persistent types, a
 * data layer over the project's provider and the shared data context, and finally either updates
 * the schema or just connects. Any exception on the way yields null and the message in error. The
 * partial classes give each reference entity a field for the storage it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using MSSQLDrvDotNet;
using PowerHttpServer;

// ProviderUtil (правила внешних ключей) нужен провайдеру MySQL из SQLDriver2.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SQLDriver2")]

namespace PowerExt
{
    /// <summary>
    /// Подключение к одной базе "Энергоресурсов": хранилище драйвера, слой данных XPO на
    /// провайдере проекта для вида сервера и общий контекст данных.
    /// </summary>
    public class StorageNetExt : StorageNet
    {
        /// <summary>
        /// Private, so instances come only from Connect2DB.
        /// </summary>
        StorageNetExt(ServerTypes type, string connectionString) : base(type, connectionString) { }

        public DBInfo DBInfo { get; private set; }
        public IDataLayer DataLayer { get; private set; }
        public dbPowerExtDataContext StorageContext { get; private set; }

        public bool Connected
        {
            // False until Connect2DB has built the context and it reports a live connection.
            get { return StorageContext != null && StorageContext.IsConnected; }
        }

        /// <summary>
        /// Подключается к базе id: вид сервера — по CLSID драйвера, сервер и база — из текста
        /// настроек (строки "Server=...", "Port=...", "Database=..."; при useLogin == false и
        /// учетная запись: "User=...", "Password=..."). При updateSchema создает/обновляет схему.
        /// Ошибка — null и текст в error.
        /// </summary>
        public static StorageNetExt Connect2DB(out string error, string id, string login, bool useLogin, string password,
            string settings, string clsid, bool updateSchema)
        {
            error = null;
            try
            {
                ServerTypes type = ServerTypeOf(clsid);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Splitting on '\r' and '\n' separately leaves empty pieces for CRLF; they have no
                // '=' and are skipped. Keys are trimmed and case-insensitive, and a later
                // duplicate overwrites an earlier one.
                foreach (string line in (settings ?? "").Split('\r', '\n'))
                {
                    // The limit of 2 keeps any further '=' in the value: "Password=a=b" gives
                    // "a=b".
                    string[] pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length == 2) values[pair[0].Trim()] = pair[1].Trim();
                }
                string value;
                if (!useLogin)
                {
                    // The login and password arguments are replaced here; a missing key gives an
                    // empty string.
                    login = values.TryGetValue("User", out value) ? value : "";
                    password = values.TryGetValue("Password", out value) ? value : "";
                }
                // A missing Server or Database throws KeyNotFoundException, which the catch turns
                // into null and its message.
                string server = values["Server"], database = values["Database"];
                string connectionString;
                // Port applies only to MySQL and defaults to 3306; the MSSQL string has no port.
                if (type == ServerTypes.MySQL)
                    connectionString = string.Format("Server={0};Port={1};Database={2};User ID={3};Password={4};CharSet=utf8mb4",
                        server, values.TryGetValue("Port", out value) ? value : "3306", database, login, password);
                else if (type == ServerTypes.MSSQL)
                    connectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", server, database, login, password);
                else
                    throw new NotSupportedException("Сервер " + type + " не поддерживается");

                var stg = new StorageNetExt(type, connectionString);
                // lastLogin holds the login actually used, which is the settings' User when
                // useLogin is false.
                stg.DBInfo = new DBInfo { id = id, settings = settings, clsid = clsid, lastLogin = login };
                IDbConnection connection = stg.Storage.CreateConnection();
                // Only with updateSchema may the provider create the database and tables;
                // otherwise they must already exist.
                AutoCreateOption option = updateSchema ? AutoCreateOption.DatabaseAndSchema : AutoCreateOption.SchemaAlreadyExists;
                IDataStore provider = type == ServerTypes.MySQL
                    ? new CustomMySqlConnectionProvider(connection, option)
                    : (IDataStore)new CustomMsSqlConnectionProvider(connection, option);
                // The same type array builds the dictionary and is later passed to UpdateSchema,
                // so both see one set of classes.
                Type[] types = ConnectionHelper.GetPersistentTypes();
                var dictionary = new ReflectionDictionary();
                dictionary.GetDataStoreSchema(types);
                stg.DataLayer = dbPowerExtDataContext.UseThreadSafeDAL
                    ? new ThreadSafeDataLayer(dictionary, provider, new Assembly[] { })
                    : (IDataLayer)new SimpleDataLayer(dictionary, provider);
                // The context is created from stg only after DataLayer is assigned.
                stg.StorageContext = new dbPowerExtDataContext(stg);
                if (updateSchema)
                    stg.StorageContext.UpdateSchema(types);
                else
                    stg.StorageContext.Connect();
                return stg;
            }
            catch (Exception e)
            {
                // Only the message is kept; the half-built storage is dropped.
                error = e.Message;
                return null;
            }
        }
    }

    // Хранилище, с которым работает запись справочника (IReference.Storage).
    public partial class okonh { StorageNetExt _storage; }
    public partial class devices { StorageNetExt _storage; }
    public partial class Devices_Type { StorageNetExt _storage; }
    public partial class adapters { StorageNetExt _storage; }
    public partial class contracts { StorageNetExt _storage; }
    public partial class customers { StorageNetExt _storage; }
    public partial class property { StorageNetExt _storage; }
    public partial class streets { StorageNetExt _storage; }
}

namespace PowerExt.References
{
    public partial class AddinsParamsClass { StorageNetExt _storage; }
}
