// Stands in for DevExpress XPO: class/member mapping (DevExpress.Xpo.Metadata) and the schema
// description handed to the providers (DevExpress.Xpo.DB: DBTable, DBColumn, DBForeignKey ...).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo.Metadata
{
    /// <summary>Converts a member value to the type stored in its column and back.</summary>
    public abstract class ValueConverter
    {
        public abstract Type StorageType { get; }
        public abstract object ConvertToStorageType(object value);
        public abstract object ConvertFromStorageType(object value);
    }

    /// <summary>Holds the mapping of each persistent class the program touches.</summary>
    public class XPDictionary
    {
        readonly Dictionary<Type, XPClassInfo> classes = new Dictionary<Type, XPClassInfo>();

        /// <summary>
        /// Internal here and returning the stub's own XPClassInfo, whereas XPO's
        /// XPDictionary.GetClassInfo is public and returns the public XPClassInfo metadata type.
        /// </summary>
        internal XPClassInfo GetClassInfo(Type type)
        {
            lock (classes)
            {
                XPClassInfo ci;
                if (!classes.TryGetValue(type, out ci))
                {
                    ci = new XPClassInfo(type);
                    classes.Add(type, ci);
                    try { ci.Init(this); }
                    catch { classes.Remove(type); throw; }
                }
                return ci;
            }
        }

        /// <summary>Maps the given classes and returns their tables.</summary>
        public DBTable[] GetDataStoreSchema(params Type[] types)
        {
            return types.Select(t => GetClassInfo(t).Table).ToArray();
        }
    }

    /// <summary>
    /// In XPO, XPDictionary is abstract and ReflectionDictionary is the implementation that reads
    /// classes by reflection. In this stub, XPDictionary does all the mapping itself and
    /// ReflectionDictionary adds nothing.
    /// </summary>
    public class ReflectionDictionary : XPDictionary { }

    /// <summary>One persistent class: its table, its columns and its collections.</summary>
    internal sealed class XPClassInfo
    {
        internal readonly Type Type;
        internal readonly DBTable Table;
        internal readonly List<XPColumn> Columns = new List<XPColumn>();
        internal XPColumn[] KeyColumns;
        internal readonly Dictionary<string, PropertyInfo> Collections = new Dictionary<string, PropertyInfo>();

        internal XPClassInfo(Type type)
        {
            Type = type;
            var pa = type.GetCustomAttribute<PersistentAttribute>(false);
            Table = new DBTable(pa != null && pa.MapTo != null ? pa.MapTo : type.Name);
        }

        internal void Init(XPDictionary dictionary)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var candidates = new List<Tuple<MemberInfo, FieldInfo, Type, string, KeyAttribute>>();
            for (Type t = Type; t != null && t != typeof(XPLiteObject) && t != typeof(XPBaseObject); t = t.BaseType)
            {
                foreach (MemberInfo m in t.GetMembers(flags | BindingFlags.DeclaredOnly))
                {
                    var p = m as PropertyInfo; var f = m as FieldInfo;
                    if (p == null && f == null || m.IsDefined(typeof(NonPersistentAttribute), true)) continue;
                    if (p != null && p.GetIndexParameters().Length > 0) continue;
                    Type mt = p != null ? p.PropertyType : f.FieldType;
                    if (mt.IsGenericType && mt.GetGenericTypeDefinition() == typeof(XPCollection<>))
                    {
                        if (m.IsDefined(typeof(AssociationAttribute), true)) Collections[m.Name] = p;
                        continue;
                    }
                    bool isPublic = p != null ? p.GetGetMethod() != null && p.GetSetMethod() != null : f.IsPublic && !f.IsInitOnly;
                    if (!isPublic && !m.IsDefined(typeof(PersistentAttribute), true) || m.IsDefined(typeof(PersistentAliasAttribute), true)) continue;
                    if (p != null && (p.GetGetMethod(true) == null || p.GetSetMethod(true) == null) || f != null && f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) continue;
                    var key = m.GetCustomAttribute<KeyAttribute>(true);
                    if (key != null && mt.IsValueType && Type.GetTypeCode(mt) == TypeCode.Object && !mt.IsEnum
                        && mt != typeof(Guid) && mt != typeof(TimeSpan) && Nullable.GetUnderlyingType(mt) == null)
                    {
                        // Composite key: every field of the struct is a column of its own.
                        foreach (FieldInfo sf in mt.GetFields(BindingFlags.Instance | BindingFlags.Public))
                            candidates.Add(Tuple.Create(m, sf, sf.FieldType, m.Name + sf.Name, key));
                    }
                    else
                        candidates.Add(Tuple.Create(m, (FieldInfo)null, mt, m.Name, key));
                }
            }
            // Keys first: a class that refers back to this one needs its key while this one is mapped.
            foreach (var k in candidates.OrderBy(x => x.Item5 == null))
            {
                if (k.Item5 == null && KeyColumns == null)
                {
                    KeyColumns = Columns.ToArray();
                    if (KeyColumns.Length == 0) throw new InvalidOperationException("Persistent class " + Type.FullName + " has no Key member.");
                }
                var col = XPColumn.Create(dictionary, k.Item1, k.Item2, k.Item3, k.Item4);
                if (col == null)
                {
                    if (k.Item5 != null) throw new InvalidOperationException("Key member " + Type.Name + "." + k.Item4 + " has no storable type.");
                    continue;
                }
                if (k.Item5 != null) { col.IsKey = true; col.AutoGenerate = k.Item5.AutoGenerate && k.Item2 == null; }
                Columns.Add(col);
            }
            KeyColumns = Columns.Where(c => c.IsKey).ToArray();
            // A class without any Key member throws a plain InvalidOperationException in this
            // stub, where XPO throws its own KeyPropertyAbsentException.
            if (KeyColumns.Length == 0) throw new InvalidOperationException("Persistent class " + Type.FullName + " has no Key member.");
            foreach (var c in Columns)
            {
                var dc = new DBColumn(c.Name, c.IsKey, c.DbTypeName ?? "", c.DbType == DBColumnType.String ? c.Size : 0, c.DbType);
                dc.IsIdentity = c.IsKey && c.AutoGenerate && KeyColumns.Length == 1 && c.DbType >= DBColumnType.Int32 && c.DbType <= DBColumnType.UInt64;
                c.DBColumn = dc;
                Table.Columns.Add(dc);
                if (c.Indexed != null)
                    Table.Indexes.Add(new DBIndex(c.Indexed.Name, new StringCollection { c.Name }, c.Indexed.Unique));
                if (c.RefType != null && !c.NoForeignKey)
                {
                    var rt = dictionary.GetClassInfo(c.RefType);
                    var fk = new DBForeignKey(new StringCollection { c.Name }, rt.Table.Name, new StringCollection { rt.KeyColumns[0].Name });
                    Table.ForeignKeys.Add(fk);
                }
            }
            Table.PrimaryKey = new DBPrimaryKey(new StringCollection());
            foreach (var k in KeyColumns) Table.PrimaryKey.Columns.Add(k.Name);
        }

        internal XPColumn Find(string memberName)
        {
            return Columns.FirstOrDefault(c => c.SubField == null && c.Member.Name == memberName);
        }

        internal IEnumerable<Type> ReferencedTypes { get { return Columns.Where(c => c.RefType != null).Select(c => c.RefType); } }
    }

    /// <summary>One column: a member (or a field of a struct key member) and how its value is stored.</summary>
    internal sealed class XPColumn
    {
        internal MemberInfo Member;
        internal FieldInfo SubField;
        internal Type ValueType;
        internal Type StorageType;
        internal Type RefType;
        internal ValueConverter Converter;
        internal string Name, DbTypeName, Association;
        internal int Size;
        internal DBColumnType DbType;
        internal bool IsKey, AutoGenerate, NoForeignKey, Aggregated;
        internal IndexedAttribute Indexed;
        internal DBColumn DBColumn;

        internal static XPColumn Create(XPDictionary dictionary, MemberInfo member, FieldInfo subField, Type type, string defaultName)
        {
            MemberInfo attrs = (MemberInfo)subField ?? member;
            var c = new XPColumn { Member = member, SubField = subField, ValueType = type };
            var conv = attrs.GetCustomAttribute<ValueConverterAttribute>(true);
            if (conv != null)
            {
                c.Converter = (ValueConverter)Activator.CreateInstance(conv.ConverterType);
                c.StorageType = c.Converter.StorageType;
            }
            else if (typeof(XPBaseObject).IsAssignableFrom(type))
            {
                c.RefType = type;
                XPClassInfo rc = dictionary.GetClassInfo(type);
                if (rc.KeyColumns.Length != 1) throw new NotSupportedException("Reference to " + type.Name + " with a composite key.");
                c.StorageType = rc.KeyColumns[0].StorageType;
            }
            else
            {
                Type u = Nullable.GetUnderlyingType(type) ?? type;
                c.StorageType = u.IsEnum ? Enum.GetUnderlyingType(u) : u;
            }
            c.DbType = DBColumn.GetColumnType(c.StorageType);
            if (c.DbType == DBColumnType.Unknown) return null;
            var pa = attrs.GetCustomAttribute<PersistentAttribute>(true);
            c.Name = pa != null && pa.MapTo != null ? pa.MapTo : defaultName;
            var size = attrs.GetCustomAttribute<SizeAttribute>(true);
            c.Size = size != null ? size.Size : SizeAttribute.DefaultStringMappingFieldSize;
            c.DbTypeName = attrs.GetCustomAttribute<DbTypeAttribute>(true)?.DbColumnTypeName;
            c.Association = attrs.GetCustomAttribute<AssociationAttribute>(true)?.Name;
            c.NoForeignKey = attrs.IsDefined(typeof(NoForeignKeyAttribute), true);
            c.Aggregated = attrs.IsDefined(typeof(AggregatedAttribute), true);
            c.Indexed = attrs.GetCustomAttribute<IndexedAttribute>(true);
            return c;
        }

        object MemberValue(object obj)
        {
            return Member is PropertyInfo p ? p.GetValue(obj) : ((FieldInfo)Member).GetValue(obj);
        }

        internal object GetValue(object obj)
        {
            object v = MemberValue(obj);
            return SubField == null ? v : SubField.GetValue(v);
        }

        /// <summary>Sets the member; a field of a struct key is set on a copy that is then stored back.</summary>
        internal void SetValue(object obj, object value)
        {
            if (SubField != null)
            {
                object s = MemberValue(obj);
                SubField.SetValue(s, value);
                value = s;
            }
            if (Member is PropertyInfo p) p.SetValue(obj, value); else ((FieldInfo)Member).SetValue(obj, value);
        }
    }
}

namespace DevExpress.Xpo.DB
{
    public enum DBColumnType { Unknown, Boolean, Byte, SByte, Char, Decimal, Double, Single, Int32, UInt32, Int16, UInt16, Int64, UInt64, String, DateTime, Guid, TimeSpan, ByteArray }

    public class DBColumn
    {
        public DBColumn(string name, bool isKey, string dbTypeName, int size, DBColumnType type)
        {
            Name = name; IsKey = isKey; DBTypeName = dbTypeName; Size = size; ColumnType = type;
        }
        public string Name;
        public bool IsKey;
        public bool IsIdentity;
        public int Size;
        public DBColumnType ColumnType;
        /// <summary>Column type text used as is by the DDL when not empty.</summary>
        public string DBTypeName;

        public static DBColumnType GetColumnType(Type type)
        {
            if (type == typeof(byte[])) return DBColumnType.ByteArray;
            if (type == typeof(Guid)) return DBColumnType.Guid;
            if (type == typeof(TimeSpan)) return DBColumnType.TimeSpan;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return DBColumnType.Boolean;
                case TypeCode.Byte: return DBColumnType.Byte;
                case TypeCode.SByte: return DBColumnType.SByte;
                case TypeCode.Char: return DBColumnType.Char;
                case TypeCode.Decimal: return DBColumnType.Decimal;
                case TypeCode.Double: return DBColumnType.Double;
                case TypeCode.Single: return DBColumnType.Single;
                case TypeCode.Int32: return DBColumnType.Int32;
                case TypeCode.UInt32: return DBColumnType.UInt32;
                case TypeCode.Int16: return DBColumnType.Int16;
                case TypeCode.UInt16: return DBColumnType.UInt16;
                case TypeCode.Int64: return DBColumnType.Int64;
                case TypeCode.UInt64: return DBColumnType.UInt64;
                case TypeCode.String: return DBColumnType.String;
                case TypeCode.DateTime: return DBColumnType.DateTime;
                default: return DBColumnType.Unknown;
            }
        }
    }

    public class DBPrimaryKey
    {
        public DBPrimaryKey(StringCollection columns) { Columns = columns; }
        public StringCollection Columns;
    }

    public class DBIndex
    {
        public DBIndex(string name, StringCollection columns, bool isUnique) { Name = name; Columns = columns; IsUnique = isUnique; }
        public string Name;
        public StringCollection Columns;
        public bool IsUnique;
    }

    public class DBForeignKey
    {
        public DBForeignKey(StringCollection columns, string primaryKeyTable, StringCollection primaryKeyTableKeyColumns)
        {
            Columns = columns; PrimaryKeyTable = primaryKeyTable; PrimaryKeyTableKeyColumns = primaryKeyTableKeyColumns;
        }
        public StringCollection Columns;
        public string PrimaryKeyTable;
        public StringCollection PrimaryKeyTableKeyColumns;
    }

    public class DBTable
    {
        public DBTable(string name) { Name = name; }
        public string Name;
        public List<DBColumn> Columns = new List<DBColumn>();
        public DBPrimaryKey PrimaryKey;
        public List<DBIndex> Indexes = new List<DBIndex>();
        public List<DBForeignKey> ForeignKeys = new List<DBForeignKey>();

        public DBColumn GetColumn(string columnName) { return Columns.FirstOrDefault(c => c.Name == columnName); }
    }
}
