// Stands in for DevExpress XPO: the persistent object bases (XPBaseObject, XPLiteObject) and the
// association collection XPCollection<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public abstract class XPBaseObject
    {
        readonly Dictionary<string, object> collections = new Dictionary<string, object>();
        internal bool isLoading;
        bool isSaving;

        protected XPBaseObject() : this(Session.DefaultSession) { }

        protected XPBaseObject(Session session)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            if (session.RegisterConstructed(this)) AfterConstruction();
        }

        public Session Session { get; }

        /// <summary>True while the session writes this object to the database.</summary>
        protected bool IsSaving { get { return isSaving; } }

        internal bool Saving { set { isSaving = value; } }
        internal bool IsSavingNow { get { return isSaving; } }

        /// <summary>Called once for an object created by the program (not for one loaded from the database).</summary>
        public virtual void AfterConstruction() { }

        /// <summary>Called when the object is being deleted, before it leaves the session.</summary>
        protected virtual void OnDeleting() { }

        internal void RaiseDeleting() { OnDeleting(); }

        protected bool SetPropertyValue<T>(string propertyName, ref T propertyValueHolder, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(propertyValueHolder, newValue)) return false;
            // The stub only marks the object modified in its session and raises no change
            // notification, while XPO's SetPropertyValue also calls OnChanged, which raises
            // PropertyChanged so bound controls see the new value.
            propertyValueHolder = newValue;
            if (!isLoading) Session.MarkModified(this);
            return true;
        }

        /// <summary>The objects whose reference of the same Association points to this one.</summary>
        protected XPCollection<T> GetCollection<T>(string propertyName) where T : class
        {
            object c;
            if (!collections.TryGetValue(propertyName, out c))
            {
                c = new XPCollection<T>(Session, this, propertyName);
                collections.Add(propertyName, c);
            }
            return (XPCollection<T>)c;
        }

        /// <summary>Evaluates the PersistentAlias expression of the given member on this object.</summary>
        protected object EvaluateAlias(string memberName)
        {
            PropertyInfo p = GetType().GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var alias = p == null ? null : p.GetCustomAttribute<PersistentAliasAttribute>(true);
            if (alias == null) throw new InvalidOperationException(GetType().Name + "." + memberName + " has no PersistentAlias.");
            // Only member paths, null, = and Iif are parsed in this stub; any other operator or
            // function of the XPO criteria language ends in a FormatException here, while XPO
            // evaluates the full language.
            return AliasCriteria.Evaluate(alias.AliasExpression, this);
        }

        public void Save() { Session.Save(this); }
        public void Delete() { Session.Delete(this); }
        public void Reload() { Session.Reload(this); }
    }

    public abstract class XPLiteObject : XPBaseObject
    {
        protected XPLiteObject() { }
        protected XPLiteObject(Session session) : base(session) { }
    }

    /// <summary>
    /// Collection end of an association: the objects of T whose reference with the same
    /// Association name points to the owner. Rows are read once; later changes in the session
    /// (new, re-pointed or deleted objects) show at once.
    /// </summary>
    public class XPCollection<T> : IEnumerable<T> where T : class
    {
        readonly Session session;
        readonly XPBaseObject owner;
        readonly string propertyName;
        XPColumn reference;

        internal XPCollection(Session session, XPBaseObject owner, string propertyName)
        {
            this.session = session; this.owner = owner; this.propertyName = propertyName;
        }

        List<T> Items()
        {
            if (reference == null)
            {
                XPClassInfo oci = session.GetClassInfo(owner.GetType());
                PropertyInfo p;
                if (!oci.Collections.TryGetValue(propertyName, out p))
                    throw new InvalidOperationException(owner.GetType().Name + "." + propertyName + " is no association collection.");
                string association = p.GetCustomAttribute<AssociationAttribute>(true).Name;
                XPClassInfo ci = session.GetClassInfo(typeof(T));
                XPColumn col = ci.Columns.FirstOrDefault(c => c.RefType != null && c.Association == association && c.RefType.IsInstanceOfType(owner));
                if (col == null)
                    throw new InvalidOperationException(typeof(T).Name + " has no reference of association '" + association + "' to " + owner.GetType().Name + ".");
                session.LoadReferencing(ci, col, owner);
                reference = col;
            }
            return session.ObjectsOf(typeof(T)).Where(o => ReferenceEquals(reference.GetValue(o), owner)).Cast<T>().ToList();
        }

        /// <summary>
        /// Count, the indexer and enumeration are all this stub offers, each of them rebuilding the
        /// list from the session's objects; XPO's XPCollection&lt;T&gt; also has Add, Remove,
        /// criteria and sorting.
        /// </summary>
        public int Count { get { return Items().Count; } }
        public T this[int index] { get { return Items()[index]; } }
        public IEnumerator<T> GetEnumerator() { return Items().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace DevExpress.Data.Filtering
{
    /// <summary>
    /// Evaluates a PersistentAlias expression on one object in memory. Understands what the
    /// persistent classes write: [Member.Path], null, a = b and Iif(condition, then, else).
    /// </summary>
    internal sealed class AliasCriteria
    {
        readonly string text;
        readonly object target;
        int pos;

        AliasCriteria(string text, object target) { this.text = text; this.target = target; }

        internal static object Evaluate(string expression, object target)
        {
            var e = new AliasCriteria(expression, target);
            object v = e.Comparison();
            e.Skip();
            if (e.pos != e.text.Length) throw new FormatException("Unexpected text in alias: " + expression.Substring(e.pos));
            return v;
        }

        void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

        bool Accept(string token)
        {
            Skip();
            if (string.Compare(text, pos, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            pos += token.Length;
            return true;
        }

        void Expect(string token) { if (!Accept(token)) throw new FormatException("'" + token + "' expected in alias: " + text); }

        object Comparison()
        {
            object left = Operand();
            if (!Accept("=")) return left;
            object right = Operand();
            return left == null ? right == null : right != null && Convert.ChangeType(right, left.GetType()).Equals(left);
        }

        object Operand()
        {
            if (Accept("null")) return null;
            if (Accept("iif"))
            {
                Expect("(");
                object condition = Comparison(); Expect(",");
                object whenTrue = Comparison(); Expect(",");
                object whenFalse = Comparison(); Expect(")");
                return condition is bool && (bool)condition ? whenTrue : whenFalse;
            }
            Expect("[");
            int end = text.IndexOf(']', pos);
            if (end < 0) throw new FormatException("']' expected in alias: " + text);
            object value = target;
            foreach (string name in text.Substring(pos, end - pos).Split('.'))
            {
                if (value == null) break;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo p = value.GetType().GetProperty(name.Trim(), flags);
                FieldInfo f = p == null ? value.GetType().GetField(name.Trim(), flags) : null;
                if (p == null && f == null) throw new FormatException("No member '" + name + "' in alias: " + text);
                value = p != null ? p.GetValue(value) : f.GetValue(value);
            }
            pos = end + 1;
            return value;
        }
    }
}
