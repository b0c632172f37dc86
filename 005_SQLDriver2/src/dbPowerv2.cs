using System;
using System.Data;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using MSSQLDrvDotNet;

namespace SQLDriver2
{
    /// <summary>
    /// Единица работы (UnitOfWork) модели v2 над базой хранилища. Пока она открыта, объекты,
    /// созданные конструктором (bool), попадают в нее (последняя открытая в потоке).
    /// </summary>
    public class dbPowerv2 : UnitOfWork
    {
        /// <summary>
        /// Вид сервера; значения те же, что у MSSQLDrvDotNet.ServerTypes.
        /// </summary>
        public enum ServerTypes
        {
            MSSQL = 810,
            MySQL = 820,
            Firebird = 830,
            Oracle = 840
        }

        [ThreadStatic]
        static dbPowerv2 current;
        readonly IDbConnection connection;

        public dbPowerv2(ServerTypes type, PowerDataStorage storage) : this(storage.CreateConnection(), type) { }

        dbPowerv2(IDbConnection connection, ServerTypes type)
            : base(new SimpleDataLayer(type == ServerTypes.MySQL
                ? new PowerExt.CustomMySqlConnectionProvider(connection, AutoCreateOption.DatabaseAndSchema)
                : (IDataStore)new PowerExt.CustomMsSqlConnectionProvider(connection, AutoCreateOption.DatabaseAndSchema)))
        {
            this.connection = connection;
            current = this;
        }

        internal static dbPowerv2 Current
        {
            get
            {
                if (current == null) throw new InvalidOperationException("Нет открытого dbPowerv2 в этом потоке");
                return current;
            }
        }

        public void commit()
        {
            CommitChanges();
        }

        public override void Dispose()
        {
            if (current == this) current = null;
            base.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>
    /// Запись модели v2. Конструктор (bool exists) создает объект в текущем dbPowerv2; Exists —
    /// записан ли объект (загруженный из базы или после Save).
    /// </summary>
    public abstract class dbPowerv2Object : XPLiteObject
    {
        bool exists;

        protected dbPowerv2Object(Session session) : base(session) { exists = true; }
        protected dbPowerv2Object(bool exists) : base(dbPowerv2.Current) { this.exists = exists; }

        [NonPersistent]
        public bool Exists { get { return exists; } }

        public new void Save()
        {
            base.Save();
            exists = true;
        }

        /// <summary>
        /// Право пользователя на запись (объект, тип, параметр) с ключом id: администратор (authority)
        /// или строка permissions с нужным флагом.
        /// </summary>
        protected bool Allowed(user_accounts user, Type_Permission type, long id, Func<permissions, bool> right)
        {
            if (user.authority ?? false) return true;
            foreach (var p in Session.QueryInTransaction<permissions>())
                if (p.User != null && p.User.id == user.id && p.type_permission == (int)type && p.id == id && right(p)) return true;
            return false;
        }
    }
}
