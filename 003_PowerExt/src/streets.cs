/*
 * Persistent XPO record for one entry of a hierarchical address directory, where each entry points
 * to its containing group through GroupID and isGroup marks entries that may hold others. It also
 * implements IReference, so directory code can read Id, Name, FullName and Parent, open the entry
 * in an FReference dialog through Edit, and store it through Save. FullName and Parent find the
 * parent by casting the object's Session to dbPowerExtDataContext and searching its streets
 * directory, so the object must live in that kind of session. Save and Update push changes with
 * SubmitChanges on the same context.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Linq;
using System.Linq.Expressions;

using DevExpress.Xpo;

using PowerExt.References;
using PowerExt.References.Forms;


namespace PowerExt
{
    public partial class streets : XPLiteObject, IReference
    {
        private int fStreetID;
        private string fCode;
        private string fName;
        private bool fisGroup;
        /// <summary>
        /// Null means no parent; Group_ID and Parent both read that as key 0.
        /// </summary>
        private int? fGroupID;
        private short? fType;

        /// <summary>
        /// Levels of the address hierarchy, numbered from 4 down to 0.
        /// </summary>
        public enum EStreetType : int {Регион = 4, Район = 3, Город = 2, НаселенныйПункт = 1, Улица = 0, };

        /// <summary>
        /// Used when XPO loads or creates the record inside a given session.
        /// </summary>
        public streets(Session session)
            : base(session)
        { 
        }
        public streets()
            : base()
        { 
        }
        public override void AfterConstruction()
        {
            base.AfterConstruction();

        }

#region XPlite staff
        /// <summary>
        /// NonPersistent keeps these interface members out of the mapped columns.
        /// </summary>
        [NonPersistent]        
        public string TableName
        {
            get
            {
                return "streets";
            }
        }
        
        [NonPersistent]
        public string[] FieldNames
        {
            get
            {
                // A new array is built on each read, so a caller may change it without affecting
                // later reads.
                return new string[] { "StreetID", "Code", "Name", "isGroup", "Group_ID" };
            }            
        }
        
        [NonPersistent]
        public StorageNetExt Storage
        {
            get
            {
                return _storage;
            }
            set
            {
                _storage = value;
            }
        }

#endregion //XP lite methods

        /// <summary>
        /// Parent key as unsigned, with a null GroupID read as 0, the no-parent value that the
        /// FullName loop stops on.
        /// </summary>
        public uint Group_ID()
        {
            return (uint)GroupID.GetValueOrDefault();
        }
        /// <summary>
        /// Stores the key as a nullable int, so 0 is written as 0, not as null.
        /// </summary>
        public void set_GroupId(uint id)
        {
            GroupID = (int)id;
        }

        /// <summary>
        /// StreetID cast to unsigned for the IReference Id.
        /// </summary>
        [NonPersistent]
        public uint Id 
        { 
            get 
            { 
                return (uint)StreetID; 
            }
        }
        [NonPersistent]
        public string FullName
        {
            get
            {
                // A null Name yields an empty string without walking the ancestors.
                if (Name == null) return "";
                StringBuilder F = new StringBuilder();
                streets S = this;
                List<streets> Clist = new List<streets>();
                // Climbs one level per pass, collecting ancestors nearest first; it ends at an
                // entry with no group or when a group key finds no entry.
                while (S.Group_ID() != 0)
                {
                    // Each ancestor is fetched by key from the context's streets directory.
                    S = (this.Session as dbPowerExtDataContext).streets.GetReference(S.Group_ID()) as streets;
                    if (S == null)
                    {
                        break;
                    }
                    Clist.Add(S);
                }
                // Reversing puts the topmost ancestor first: for C under B under A the list
                // becomes A, B and the result "A, B, C".
                Clist.Reverse();
                foreach (streets st in Clist)
                {
                    if (F.Length > 0) F.Append(", "); 
                    F.Append(st.Name);
                }
                // The separator is added only after at least one ancestor name, so an entry
                // without a group yields just its Name.
                if(F.Length > 0) F.Append(", ");
                F.Append(Name);

                return F.ToString();
            }
            set
            {
                // Writing sets only the trimmed Name; an ancestor prefix in the value stays in the
                // text and is not split off.
                Name = value.Trim();
            }
        }

        /// <summary>
        /// Unmapped alias of isGroup, so writes go through its tracked setter.
        /// </summary>
        [NonPersistent]
        public bool Is_Group
        {
            get
            {
                return isGroup;
            }
            set
            {
                this.isGroup = value;
            }
        }

        /// <summary>
        /// Shows the entry in a modal FReference form owned by Owner; on OK the result of Save is
        /// returned, and any other dialog result returns false without saving.
        /// </summary>
        public bool Edit(System.Windows.Forms.Form Owner)
        {
            System.Windows.Forms.Form f = new FReference(this);
            f.Owner = Owner;
            f.Text = "";
            f.ShowDialog();
            if (f.DialogResult == System.Windows.Forms.DialogResult.OK)
                if (Id >= 0)
                    return this.Save();
                else
                    return true;
            else return false;
        }
        /// <summary>
        /// True when parent is this entry's group or one of that group's groups, compared by Id.
        /// </summary>
        public bool IsParent(IReference parent)
        {
            // A null candidate is never a parent.
            if (parent == null) return false;

            IReference pp;
            pp = Parent;
            // Recurses up the chain: true when the direct parent has the same Id, otherwise the
            // parent checks its own parents; false once an entry's Parent is null.
            return pp != null && (pp.Id == parent.Id || pp.IsParent(parent));
        }

        /// <summary>
        /// Submits all pending changes of the context without calling the object's own Save first.
        /// </summary>
        public void Update()
        {
             (this.Session as dbPowerExtDataContext).SubmitChanges();
        }
        public bool Save()
        {
            try
            {
                // The object is saved in its session first, then the context submits.
                base.Save();
                (this.Session as dbPowerExtDataContext).SubmitChanges();
            }
            catch (Exception)
            {
                // On any failure the object is reloaded from storage, dropping its unsaved edits,
                // and false is returned in place of the exception.
                this.Reload();
                return false;
            }
            return true;
        }

        public IReference Parent
        {
            get
            {
                // A null GroupID is searched as StreetID 0; FirstOrDefault gives null when no row
                // matches.
                return (from s in ((dbPowerExtDataContext)this.Session).streets where s.StreetID == (this.GroupID ?? 0) select s).FirstOrDefault();
            }
        }

        [Key(true)]
        [Persistent("STREETID")]
        public int StreetID
        {
            get
            {
                return fStreetID;
            }
            set
            {
                // SetPropertyValue records the change so the session writes it; every setter below
                // follows the same pattern.
                SetPropertyValue<int>("StreetID", ref fStreetID, value);
            }
        }

        /// <summary>
        /// Code is limited to 10 characters, Name below to 255.
        /// </summary>
        [Size(10)]
        [Persistent("CODE")]
        public string Code
        {
            get
            {
                return fCode;
            }
            set
            {
                SetPropertyValue<string>("Code", ref fCode, value);
            }
        }

        [Size(255)]
        [Persistent("NAME")]
        public string Name
        {
            get
            {
                return fName;
            }
            set
            {
                SetPropertyValue<string>("Name", ref fName, value);
            }
        }

        [Persistent("ISGROUP")]
        public bool isGroup
        {
            get
            {
                return fisGroup;
            }
            set
            {
                SetPropertyValue<bool>("isGroup", ref fisGroup, value);
            }
        }

        [Persistent("GROUPID")]
        public int? GroupID
        {
            get
            {
                return fGroupID;
            }
            set
            {
                SetPropertyValue<int?>("GroupID", ref fGroupID, value);
            }
        }

        [Persistent("TYPE")]
        public short? Type
        {
            get
            {
                return fType;
            }
            set
            {
                SetPropertyValue<short?>("Type", ref fType, value);
            }
        }
    }
}
