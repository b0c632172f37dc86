/*
 * Wraps an XPO UnitOfWork as a data context. SubmitChanges commits and Remove deletes, both inside
 * the unit of work. The Table<T> properties give a fresh queryable over committed rows on each
 * access, while the qit_ properties query in transaction, so they also see objects created or
 * changed in this context but not yet committed. GetType maps an AddinParamsTypes member name to
 * the CLR type of an additional parameter's value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using PowerExt.References;

namespace PowerExt
{
    /// <summary>
    /// Контекст данных одной базы "Энергоресурсов": единица работы (UnitOfWork) на слое данных
    /// хранилища, с наборами таблиц. Наборы qit_* видят и еще не записанные объекты.
    /// </summary>
    public class dbPowerExtDataContext : UnitOfWork
    {
        /// <summary>
        /// Потокобезопасный слой данных для следующих подключений (Connect2DB).
        /// </summary>
        public static bool UseThreadSafeDAL { get; set; }

        /// <summary>
        /// Uses XPO's default data layer; Storage stays null, so code that reads Storage needs the
        /// other constructor.
        /// </summary>
        public dbPowerExtDataContext() : base() { }

        /// <summary>
        /// Binds the unit of work to the storage's data layer and keeps the storage for callers.
        /// </summary>
        public dbPowerExtDataContext(StorageNetExt storage) : base(storage.DataLayer)
        {
            Storage = storage;
        }

        public static dbPowerExtDataContext PowerExt(StorageNetExt storage)
        {
            return new dbPowerExtDataContext(storage);
        }

        /// <summary>
        /// Тип значения дополнительного параметра по имени члена AddinParamsTypes.
        /// </summary>
        public static Type GetType(string typeName)
        {
            // Enum.Parse throws on a name that is not a member or on null, and the match is
            // case-sensitive. Example: "Дата" gives DateTime, and any member other than the four
            // listed falls to string.
            switch ((AddinParamsTypes)Enum.Parse(typeof(AddinParamsTypes), typeName))
            {
                case AddinParamsTypes.Целое: return typeof(int);
                case AddinParamsTypes.Дробное: return typeof(double);
                case AddinParamsTypes.Дата: return typeof(DateTime);
                case AddinParamsTypes.Логическое: return typeof(bool);
                default: return typeof(string);
            }
        }

        public StorageNetExt Storage { get; private set; }

        /// <summary>
        /// Writes every pending change of this unit of work in one commit; nothing reaches the
        /// database before it.
        /// </summary>
        public void SubmitChanges()
        {
            CommitChanges();
        }

        /// <summary>
        /// Marks obj for deletion in this unit of work; the row is removed at the next
        /// SubmitChanges.
        /// </summary>
        public void Remove(object obj)
        {
            Delete(obj);
        }

        /// <summary>
        /// Each access builds a new Table over a new query; these see only committed rows.
        /// </summary>
        public Table<Devices_Type> Devices_Type { get { return new Table<Devices_Type>(this); } }
        public Table<devices> devices { get { return new Table<devices>(this); } }
        public Table<users> users { get { return new Table<users>(this); } }
        public Table<okonh> okonh { get { return new Table<okonh>(this); } }
        public Table<property> property { get { return new Table<property>(this); } }
        public Table<streets> streets { get { return new Table<streets>(this); } }
        public Table<customers> customers { get { return new Table<customers>(this); } }
        public Table<AddinsParams> AddinsParams { get { return new Table<AddinsParams>(this); } }
        public Table<acc_Devices> midera_acc_Devices { get { return new Table<acc_Devices>(this); } }

        /// <summary>
        /// QueryInTransaction also evaluates pending objects of this context, which the Table
        /// queries above ignore.
        /// </summary>
        public IQueryable<acc_LevelType> qit_acc_LevelType { get { return this.QueryInTransaction<acc_LevelType>(); } }
        public IQueryable<acc_PostAdress> qit_acc_PostAdress { get { return this.QueryInTransaction<acc_PostAdress>(); } }
        public IQueryable<acc_ResursType> qit_acc_ResursType { get { return this.QueryInTransaction<acc_ResursType>(); } }
        public IQueryable<acc_RealDevice> qit_acc_RealDevice { get { return this.QueryInTransaction<acc_RealDevice>(); } }
        public IQueryable<acc_Point> qit_acc_Point { get { return this.QueryInTransaction<acc_Point>(); } }
        public IQueryable<acc_groups> qit_acc_groups { get { return this.QueryInTransaction<acc_groups>(); } }
        public IQueryable<acc_EventType> qit_acc_EventType { get { return this.QueryInTransaction<acc_EventType>(); } }
        public IQueryable<modifications> qit_modifications { get { return this.QueryInTransaction<modifications>(); } }
        public IQueryable<api_logging> qit_api_logging { get { return this.QueryInTransaction<api_logging>(); } }
    }

    /// <summary>
    /// Таблица контекста: запрос к записанным строкам; QueryInTransaction() — вместе с
    /// незаписанными объектами контекста, GetReference(id) — запись справочника по Id.
    /// </summary>
    public class Table<T> : IQueryable<T>
    {
        readonly Session session;
        readonly IQueryable<T> query;

        public Table(Session session)
        {
            this.session = session;
            // Query<T> gives XPO's LINQ query; the IQueryable members below forward to it, so LINQ
            // written against a Table is translated by XPO.
            query = session.Query<T>();
        }

        public IQueryable<T> QueryInTransaction()
        {
            return session.QueryInTransaction<T>();
        }

        /// <summary>
        /// Loads every row of the table into memory, keeps those implementing IReference and
        /// returns the first whose Id equals id. It returns null when no row matches or T does not
        /// implement IReference, and its cost grows with table size.
        /// </summary>
        public object GetReference(uint id)
        {
            return query.AsEnumerable().OfType<IReference>().FirstOrDefault(r => r.Id == id);
        }

        public Type ElementType { get { return query.ElementType; } }
        public Expression Expression { get { return query.Expression; } }
        public IQueryProvider Provider { get { return query.Provider; } }
        public IEnumerator<T> GetEnumerator() { return query.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return query.GetEnumerator(); }
    }
}
