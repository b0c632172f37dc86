// Stands in for DevExpress XPO: data layers, XpoDefault, Session/UnitOfWork (identity map, loading,
// saving, deleting) and XPQuery<T> (rows loaded by the session, LINQ evaluated in memory).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public interface IDataLayer : IDisposable
    {
        XPDictionary Dictionary { get; }
        IDataStore ConnectionProvider { get; }
    }

    /// <summary>Dictionary plus data store; brings each class's tables up to date before first use.</summary>
    public abstract class BaseDataLayer : IDataLayer
    {
        readonly HashSet<Type> updated = new HashSet<Type>();
        readonly IDisposable[] toDispose;

        /// <summary>
        /// The constructor leaves the dictionary empty and opens no connection. It does no schema
        /// work either. Tables are brought up to date lazily, one class at a time, in UpdateSchema.
        /// </summary>
        protected BaseDataLayer(XPDictionary dictionary, IDataStore provider, params IDisposable[] objectsToDisposeOnDisconnect)
        {
            Dictionary = dictionary;
            ConnectionProvider = provider;
            toDispose = objectsToDisposeOnDisconnect ?? new IDisposable[0];
        }

        public XPDictionary Dictionary { get; }
        public IDataStore ConnectionProvider { get; }

        /// <summary>Updates the schema of the class and of every class it refers to (their tables carry its foreign keys).</summary>
        internal void UpdateSchema(XPClassInfo ci)
        {
            // The provider's own lock: a commit holding it may need this schema check.
            lock (ConnectionProvider)
            {
                if (updated.Contains(ci.Type)) return;
                var todo = new List<XPClassInfo>();
                var stack = new Stack<XPClassInfo>();
                stack.Push(ci);
                while (stack.Count > 0)
                {
                    XPClassInfo c = stack.Pop();
                    if (updated.Contains(c.Type) || todo.Contains(c)) continue;
                    todo.Add(c);
                    foreach (Type t in c.ReferencedTypes) stack.Push(Dictionary.GetClassInfo(t));
                }
                ConnectionProvider.UpdateSchema(todo.Select(c => c.Table).ToArray());
                foreach (var c in todo) updated.Add(c.Type);
            }
        }

        public void Dispose()
        {
            foreach (IDisposable d in toDispose) d.Dispose();
        }
    }

    public class SimpleDataLayer : BaseDataLayer
    {
        public SimpleDataLayer(IDataStore provider) : this(new ReflectionDictionary(), provider) { }
        public SimpleDataLayer(XPDictionary dictionary, IDataStore provider, params IDisposable[] objectsToDisposeOnDisconnect)
            : base(dictionary, provider, objectsToDisposeOnDisconnect) { }
    }

    /// <summary>Same as SimpleDataLayer: every provider call here is already serialised on its connection.</summary>
    public class ThreadSafeDataLayer : BaseDataLayer
    {
        /// <summary>
        /// The persistentObjectsAssemblies argument is ignored in this stub. In XPO,
        /// ThreadSafeDataLayer collects the persistent classes of those assemblies into the
        /// dictionary when it is constructed.
        /// </summary>
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, params Assembly[] persistentObjectsAssemblies)
            : base(dictionary, provider) { }
    }

    public static class XpoDefault
    {
        static Session session;

        public static IDataLayer DataLayer { get; set; }

        /// <summary>The default session; made anew on DataLayer when it was set to null.</summary>
        public static Session Session
        {
            get { return session ?? (session = new Session(DataLayer)); }
            set { session = value; }
        }

        public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption)
        {
            IDisposable[] toDispose;
            return GetConnectionProvider(connectionString, autoCreateOption, out toDispose);
        }

        public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            return DataStoreBase.QueryDataStore(connectionString, autoCreateOption, out objectsToDisposeOnDisconnect);
        }

        public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption)
        {
            IDisposable[] toDispose;
            IDataStore provider = GetConnectionProvider(connectionString, autoCreateOption, out toDispose);
            return new SimpleDataLayer(new ReflectionDictionary(), provider, toDispose);
        }
    }

    /// <summary>
    /// Objects of one data layer with an identity map. Save and Delete write at once; UnitOfWork
    /// keeps them until CommitChanges.
    /// </summary>
    public class Session : IDisposable
    {
        sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        Dictionary<Type, Dictionary<string, XPBaseObject>> identityMap = new Dictionary<Type, Dictionary<string, XPBaseObject>>();
        Dictionary<object, object[]> loadedValues = new Dictionary<object, object[]>(new ByReference());
        internal readonly List<XPBaseObject> NewObjects = new List<XPBaseObject>();
        internal readonly HashSet<object> Modified = new HashSet<object>(new ByReference());
        internal readonly List<XPBaseObject> Deleted = new List<XPBaseObject>();
        readonly HashSet<object> deletedSet = new HashSet<object>(new ByReference());
        IDisposable[] toDispose = new IDisposable[0];
        bool constructingLoaded;

        public Session() : this(XpoDefault.DataLayer) { }

        public Session(IDataLayer layer, params IDisposable[] disposeOnDisconnect)
        {
            DataLayer = layer;
            toDispose = disposeOnDisconnect ?? new IDisposable[0];
        }

        public static Session DefaultSession { get { return XpoDefault.Session; } }

        public IDataLayer DataLayer { get; private set; }

        public bool IsConnected { get { return DataLayer != null; } }

        public void Connect(IDataLayer layer, params IDisposable[] disposeOnDisconnect)
        {
            DataLayer = layer;
            toDispose = disposeOnDisconnect ?? new IDisposable[0];
        }

        /// <summary>Connects to the default data layer when none is set and opens the database connection.</summary>
        public void Connect()
        {
            if (DataLayer == null) DataLayer = XpoDefault.DataLayer;
            Provider.EnsureOpen();
        }

        /// <summary>Creates or completes the tables of the given classes as the data store's AutoCreateOption allows.</summary>
        public void UpdateSchema(params Type[] types)
        {
            foreach (Type t in types) GetClassInfo(t);
        }

        public virtual void Dispose()
        {
            foreach (IDisposable d in toDispose) d.Dispose();
            toDispose = new IDisposable[0];
        }

        // ---- metadata and low level ---------------------------------------------------------------

        ConnectionProviderSql Provider
        {
            get
            {
                if (DataLayer == null) throw new InvalidOperationException("The session is not connected to a data layer.");
                return (ConnectionProviderSql)DataLayer.ConnectionProvider;
            }
        }

        internal XPClassInfo GetClassInfo(Type type)
        {
            if (DataLayer == null) throw new InvalidOperationException("The session is not connected to a data layer.");
            XPClassInfo ci = DataLayer.Dictionary.GetClassInfo(type);
            ((BaseDataLayer)DataLayer).UpdateSchema(ci);
            return ci;
        }

        /// <summary>Registers an object made by the program as new; false while the session builds a loaded one.</summary>
        internal bool RegisterConstructed(XPBaseObject obj)
        {
            if (constructingLoaded) return false;
            if (TracksNewObjects) NewObjects.Add(obj);
            return true;
        }

        /// <summary>A UnitOfWork keeps the objects made in it to write them on commit; a Session writes on Save.</summary>
        internal virtual bool TracksNewObjects { get { return false; } }

        internal bool IsDeleted(object obj) { return deletedSet.Contains(obj); }

        internal void AddDeleted(XPBaseObject obj)
        {
            if (deletedSet.Add(obj)) Deleted.Add(obj);
        }

        internal void ClearDeleted()
        {
            Deleted.Clear();
            deletedSet.Clear();
        }

        internal void MarkModified(XPBaseObject obj)
        {
            if (IsStored(obj)) Modified.Add(obj);
        }

        static string KeyString(XPClassInfo ci, IList<object> keyValues)
        {
            return string.Join("\u0001", keyValues.Select((v, i) => Convert.ToString(
                v == null ? null : Convert.ChangeType(v, ci.KeyColumns[i].StorageType, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)));
        }

        Dictionary<string, XPBaseObject> MapOf(Type type)
        {
            Dictionary<string, XPBaseObject> map;
            if (!identityMap.TryGetValue(type, out map)) identityMap.Add(type, map = new Dictionary<string, XPBaseObject>());
            return map;
        }

        /// <summary>Value a column stores for the object: the key of a referenced object, the converted value, an enum's number.</summary>
        object StorageValue(object obj, XPColumn col)
        {
            object v = col.GetValue(obj);
            if (v == null) return null;
            if (col.RefType != null)
            {
                XPClassInfo rci = DataLayer.Dictionary.GetClassInfo(col.RefType);
                return StorageValue(v, rci.KeyColumns[0]);
            }
            if (col.Converter != null) return col.Converter.ConvertToStorageType(v);
            if (v is Enum) return Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()), CultureInfo.InvariantCulture);
            return v;
        }

        object[] KeyValues(XPClassInfo ci, object obj) { return ci.KeyColumns.Select(c => StorageValue(obj, c)).ToArray(); }

        /// <summary>The key the object's row has in the database (the program may have changed the key member since).</summary>
        object[] StoredKey(XPClassInfo ci, object obj)
        {
            object[] values;
            return loadedValues.TryGetValue(obj, out values) ? values.Take(ci.KeyColumns.Length).ToArray() : KeyValues(ci, obj);
        }

        /// <summary>Sets the object's members from stored values (references are looked up by key).</summary>
        void Apply(XPBaseObject obj, XPClassInfo ci, object[] values)
        {
            obj.isLoading = true;
            try
            {
                for (int i = 0; i < ci.Columns.Count; i++)
                {
                    XPColumn col = ci.Columns[i];
                    object v = values[i];
                    if (col.RefType != null)
                        v = v == null ? null : GetObjectByKey(DataLayer.Dictionary.GetClassInfo(col.RefType), new[] { v });
                    else if (col.Converter != null)
                        v = col.Converter.ConvertFromStorageType(v);
                    else if (v != null)
                    {
                        Type u = Nullable.GetUnderlyingType(col.ValueType) ?? col.ValueType;
                        if (u.IsEnum) v = Enum.ToObject(u, v);
                    }
                    if (v == null && col.ValueType.IsValueType && Nullable.GetUnderlyingType(col.ValueType) == null)
                        v = Activator.CreateInstance(col.ValueType);
                    col.SetValue(obj, v);
                }
            }
            finally { obj.isLoading = false; }
            loadedValues[obj] = values;
            Modified.Remove(obj);
        }

        /// <summary>Turns one row into the session's object: the one in the identity map or a new one.</summary>
        XPBaseObject Load(XPClassInfo ci, object[] row, bool refresh)
        {
            var values = new object[row.Length];
            for (int i = 0; i < row.Length; i++) values[i] = Provider.ReadValue(row[i], ci.Columns[i].StorageType);
            string key = KeyString(ci, values.Take(ci.KeyColumns.Length).ToList());
            Dictionary<string, XPBaseObject> map = MapOf(ci.Type);
            XPBaseObject obj;
            if (map.TryGetValue(key, out obj))
            {
                // Changes the program made in this session win over the stored row.
                if (refresh || !Modified.Contains(obj) && !IsDeleted(obj)) Apply(obj, ci, values);
                return obj;
            }
            constructingLoaded = true;
            try
            {
                obj = (XPBaseObject)Activator.CreateInstance(ci.Type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
            }
            finally { constructingLoaded = false; }
            map.Add(key, obj);
            Apply(obj, ci, values);
            return obj;
        }

        List<object[]> SelectRows(XPClassInfo ci, IList<string> whereColumns, IList<object> whereValues)
        {
            return Provider.SelectRows(ci.Table, ci.Columns.Select(c => c.Name).ToList(), whereColumns, whereValues);
        }

        XPBaseObject GetObjectByKey(XPClassInfo ci, object[] keyValues)
        {
            XPBaseObject obj;
            if (MapOf(ci.Type).TryGetValue(KeyString(ci, keyValues), out obj))
                return IsDeleted(obj) ? null : obj;
            GetClassInfo(ci.Type);
            var row = SelectRows(ci, ci.KeyColumns.Select(c => c.Name).ToList(),
                keyValues.Select((v, i) => Convert.ChangeType(v, ci.KeyColumns[i].StorageType, CultureInfo.InvariantCulture)).ToList()).FirstOrDefault();
            return row == null ? null : Load(ci, row, false);
        }

        /// <summary>Objects of the type the session holds (loaded and new), without deleted ones.</summary>
        internal IEnumerable<XPBaseObject> ObjectsOf(Type type)
        {
            var result = new List<XPBaseObject>();
            foreach (var pair in identityMap)
                if (type.IsAssignableFrom(pair.Key)) result.AddRange(pair.Value.Values);
            result.AddRange(NewObjects.Where(type.IsInstanceOfType));
            return result.Where(o => !IsDeleted(o));
        }

        internal void LoadReferencing(XPClassInfo ci, XPColumn reference, XPBaseObject owner)
        {
            if (IsNewObject(owner)) return;
            foreach (object[] row in SelectRows(ci, new[] { reference.Name }, new[] { KeyOf(owner) }))
                Load(ci, row, false);
        }

        object KeyOf(XPBaseObject obj) { return StorageValue(obj, GetClassInfo(obj.GetType()).KeyColumns[0]); }

        internal List<T> LoadAll<T>()
        {
            XPClassInfo ci = GetClassInfo(typeof(T));
            foreach (object[] row in SelectRows(ci, new string[0], new object[0])) Load(ci, row, false);
            return ObjectsOf(typeof(T)).Cast<T>().ToList();
        }

        // ---- public API ---------------------------------------------------------------------------

        /// <summary>The object with this key (a key of another number type is converted), or null.</summary>
        public T GetObjectByKey<T>(object id)
        {
            XPClassInfo ci = GetClassInfo(typeof(T));
            object[] keyValues;
            if (ci.KeyColumns.Length > 1)
                keyValues = ci.KeyColumns.Select(c =>
                {
                    object v = c.SubField.GetValue(id);
                    return v is XPBaseObject ? KeyOf((XPBaseObject)v) : v;
                }).ToArray();
            else
                keyValues = new[] { id };
            if (keyValues.Any(v => v == null)) return default(T);
            return (T)(object)GetObjectByKey(ci, keyValues);
        }

        /// <summary>
        /// Enumerating this query loads every row of T's table and then filters in memory. The
        /// results also include the session's unsaved new objects. XPO instead translates the LINQ
        /// expression into a database query.
        /// </summary>
        public XPQuery<T> Query<T>() { return new XPQuery<T>(this); }

        /// <summary>
        /// This returns the same query as Query&lt;T&gt; in this stub. In XPO, the in-transaction
        /// variant is the one that takes the session's unsaved changes into account.
        /// </summary>
        public XPQuery<T> QueryInTransaction<T>() { return new XPQuery<T>(this); }

        public bool IsNewObject(object theObject) { return !IsStored(theObject) && !IsDeleted(theObject); }

        public virtual void Save(object theObject) { SaveNow((XPBaseObject)theObject); }

        /// <summary>Writes the object (inserting first the new objects it refers to).</summary>
        internal void SaveNow(XPBaseObject obj)
        {
            if (IsDeleted(obj) || obj.IsSavingNow) return;
            XPClassInfo ci = GetClassInfo(obj.GetType());
            bool isNew = !IsStored(obj);
            if (!isNew && !Modified.Contains(obj)) return;
            obj.Saving = true;
            try
            {
                foreach (XPColumn col in ci.Columns.Where(c => c.RefType != null))
                {
                    var r = col.GetValue(obj) as XPBaseObject;
                    if (r != null && r.Session == this && !IsStored(r)) SaveNow(r);
                }
                if (isNew)
                {
                    XPColumn identity = ci.KeyColumns.FirstOrDefault(c => c.DBColumn.IsIdentity);
                    var cols = ci.Columns.Where(c => c != identity).ToList();
                    object id = Provider.InsertRow(ci.Table, cols.Select(c => c.Name).ToList(), cols.Select(c => StorageValue(obj, c)).ToList(), identity?.DBColumn);
                    if (identity != null)
                    {
                        obj.isLoading = true;
                        try { identity.SetValue(obj, Convert.ChangeType(id, identity.StorageType, CultureInfo.InvariantCulture)); }
                        finally { obj.isLoading = false; }
                    }
                    MapOf(ci.Type)[KeyString(ci, KeyValues(ci, obj))] = obj;
                    NewObjects.Remove(obj);
                }
                else
                {
                    var cols = ci.Columns.Where(c => !c.IsKey).ToList();
                    object[] keys = StoredKey(ci, obj);
                    if (cols.Count > 0)
                        Provider.UpdateRow(ci.Table, cols.Select(c => c.Name).ToList(), cols.Select(c => StorageValue(obj, c)).ToList(),
                            ci.KeyColumns.Select(c => c.Name).ToList(), keys);
                }
                loadedValues[obj] = ci.Columns.Select(c => StorageValue(obj, c)).ToArray();
                Modified.Remove(obj);
            }
            finally { obj.Saving = false; }
        }

        /// <summary>
        /// Deletes the object: OnDeleting runs first, aggregated collection elements go before it
        /// and an aggregated referenced object after it.
        /// </summary>
        public virtual void Delete(object theObject)
        {
            var obj = (XPBaseObject)theObject;
            if (IsDeleted(obj)) return;
            XPClassInfo ci = GetClassInfo(obj.GetType());
            obj.RaiseDeleting();
            foreach (var p in ci.Collections.Values.Where(p => p.IsDefined(typeof(AggregatedAttribute), true)))
                foreach (object element in ((IEnumerable)p.GetValue(obj)).Cast<object>().ToList()) Delete(element);
            if (!IsStored(obj)) { NewObjects.Remove(obj); AddDeleted(obj); }
            else MarkDeleted(obj);
            foreach (XPColumn col in ci.Columns.Where(c => c.Aggregated && c.RefType != null))
            {
                object r = col.GetValue(obj);
                if (r != null) Delete(r);
            }
        }

        internal virtual void MarkDeleted(XPBaseObject obj)
        {
            DeleteNow(obj);
            AddDeleted(obj);
        }

        /// <summary>
        /// This stub always removes the row physically. XPO, for classes with deferred deletion,
        /// which is its default, keeps the row and marks it through its GCRecord column instead.
        /// </summary>
        internal void DeleteNow(XPBaseObject obj)
        {
            XPClassInfo ci = GetClassInfo(obj.GetType());
            object[] keys = StoredKey(ci, obj);
            Provider.DeleteRow(ci.Table, ci.KeyColumns.Select(c => c.Name).ToList(), keys);
            MapOf(ci.Type).Remove(KeyString(ci, keys));
            loadedValues.Remove(obj);
            Modified.Remove(obj);
        }

        public void Reload(object theObject) { Reload(theObject, false); }

        /// <summary>Reads the object's row again, dropping its unsaved changes.</summary>
        public void Reload(object theObject, bool forceAggregatesReload)
        {
            // The forceAggregatesReload argument is ignored here, so aggregated objects are never
            // reloaded. In XPO, passing true reloads them along with the object.
            var obj = (XPBaseObject)theObject;
            if (IsNewObject(obj)) return;
            XPClassInfo ci = GetClassInfo(obj.GetType());
            object[] keys = StoredKey(ci, obj);
            var row = SelectRows(ci, ci.KeyColumns.Select(c => c.Name).ToList(), keys).FirstOrDefault();
            if (row != null) Load(ci, row, true);
        }

        internal void Revert(XPBaseObject obj)
        {
            object[] values;
            if (loadedValues.TryGetValue(obj, out values)) Apply(obj, GetClassInfo(obj.GetType()), values);
        }

        /// <summary>Runs the SQL with the values as positional parameters (?); all result sets, raw values.</summary>
        public SelectedData ExecuteQuery(string sql, params object[] parameterValues)
        {
            var q = new Query(sql, parameterValues ?? new object[0]);
            q.ParametersNames.AddRange(q.Parameters.Select(p => ""));
            return Provider.SelectData(q);
        }

        /// <summary>Calls the stored procedure with the values as parameters; all result sets, raw values.</summary>
        public SelectedData ExecuteSprocParametrized(string sprocName, params SprocParameter[] parameters)
        {
            return Provider.ExecuteSproc(sprocName, parameters ?? new SprocParameter[0]);
        }

        internal bool IsStored(object obj) { return obj != null && loadedValues.ContainsKey(obj); }

        /// <summary>Runs the writes in one database transaction; when it fails the session's bookkeeping goes back too.</summary>
        internal void InTransaction(Action action)
        {
            var map = identityMap.ToDictionary(p => p.Key, p => new Dictionary<string, XPBaseObject>(p.Value));
            var loaded = new Dictionary<object, object[]>(loadedValues, new ByReference());
            var added = NewObjects.ToList();
            var changed = Modified.ToList();
            try { Provider.InTransaction(action); }
            catch
            {
                identityMap = map; loadedValues = loaded;
                NewObjects.Clear(); NewObjects.AddRange(added);
                Modified.Clear(); Modified.UnionWith(changed);
                throw;
            }
        }
    }

    /// <summary>Keeps new, changed and deleted objects until CommitChanges writes them in one transaction.</summary>
    public class UnitOfWork : Session
    {
        public UnitOfWork() { }
        public UnitOfWork(IDataLayer layer, params IDisposable[] disposeOnDisconnect) : base(layer, disposeOnDisconnect) { }

        public override void Save(object theObject)
        {
            var obj = (XPBaseObject)theObject;
            if (!IsNewObject(obj)) Modified.Add(obj);
        }

        internal override bool TracksNewObjects { get { return true; } }

        internal override void MarkDeleted(XPBaseObject obj) { AddDeleted(obj); }

        public void CommitChanges()
        {
            if (NewObjects.Count == 0 && Modified.Count == 0 && Deleted.Count == 0) return;
            InTransaction(() =>
            {
                foreach (XPBaseObject o in NewObjects.ToList()) SaveNow(o);
                foreach (XPBaseObject o in Modified.Cast<XPBaseObject>().ToList()) SaveNow(o);
                foreach (XPBaseObject o in Deleted.ToList())
                    if (IsStored(o)) DeleteNow(o);
            });
            ClearDeleted();
        }

        /// <summary>Forgets new objects and deletions and puts changed objects back to their stored values.</summary>
        public void DropChanges()
        {
            NewObjects.Clear();
            ClearDeleted();
            foreach (XPBaseObject o in Modified.Cast<XPBaseObject>().ToList()) Revert(o);
            Modified.Clear();
        }
    }

    /// <summary>Query root: the session's objects of T (rows loaded when enumerated); LINQ runs in memory.</summary>
    internal interface IXPQueryRoot
    {
        bool IsRoot { get; }
        IQueryable LoadRoot();
    }

    public class XPQuery<T> : IOrderedQueryable<T>, IQueryProvider, IXPQueryRoot
    {
        readonly Session session;

        public XPQuery(Session session) : this(session, null) { }

        XPQuery(Session session, Expression expression)
        {
            this.session = session;
            Expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType { get { return typeof(T); } }
        public Expression Expression { get; }
        public IQueryProvider Provider { get { return this; } }

        bool IXPQueryRoot.IsRoot { get { return Expression is ConstantExpression c && c.Value == this; } }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IXPQueryRoot)this).IsRoot ? session.LoadAll<T>().GetEnumerator() : ((IEnumerable<T>)Execute(Expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) { return new XPQuery<TElement>(session, expression); }

        public IQueryable CreateQuery(Expression expression)
        {
            Type element = expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(XPQuery<>).MakeGenericType(element), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { session, expression }, null);
        }

        public TResult Execute<TResult>(Expression expression) { return (TResult)Execute(expression); }

        public object Execute(Expression expression)
        {
            Expression local = new RootLoader().Visit(expression);
            IQueryProvider inMemory = new T[0].AsQueryable().Provider;
            if (typeof(IQueryable).IsAssignableFrom(local.Type)) return inMemory.CreateQuery(local);
            return inMemory.Execute(local);
        }

        IQueryable IXPQueryRoot.LoadRoot() { return session.LoadAll<T>().AsQueryable(); }

        /// <summary>Replaces each query root with the objects it loads.</summary>
        sealed class RootLoader : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                var root = node.Value as IXPQueryRoot;
                if (root == null || !root.IsRoot) return base.VisitConstant(node);
                IQueryable loaded = root.LoadRoot();
                return Expression.Constant(loaded, typeof(IQueryable<>).MakeGenericType(loaded.ElementType));
            }

            // SQL semantics: a member or instance call on a null reference gives null (default), not an exception.
            protected override Expression VisitMember(MemberExpression node)
            {
                Expression obj = Visit(node.Expression);
                return NullSafe(obj, node.Update(obj));
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                Expression obj = Visit(node.Object);
                return NullSafe(obj, node.Update(obj, Visit(node.Arguments)));
            }

            static Expression NullSafe(Expression obj, Expression access)
            {
                if (obj == null || obj.Type.IsValueType || obj is ConstantExpression) return access;
                return Expression.Condition(Expression.ReferenceEqual(obj, Expression.Constant(null, obj.Type)), Expression.Default(access.Type), access);
            }
        }
    }
}
