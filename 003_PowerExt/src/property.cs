/*
 * Represents one node of a property tree, where each node is either a group or an item and points
 * to its parent group through the nullable GroupID. IReference is built on the mapped fields: Id,
 * Is_Group, Group_ID and set_GroupId convert to and from them, Parent looks up the group node, and
 * IsParent walks that chain. Edit shows an FReference dialog whose OK result leads to Save, which
 * saves through XPO and then submits the Storage context.
 */
using System;
using System.Linq;
using DevExpress.Xpo;
using PowerExt.References;
using PowerExt.References.Forms;
namespace PowerExt {
	public partial class property : XPLiteObject, IReference  {
		int fPropertyID;
		string fCode;
		string fName;
		bool fisGroup;
		int? fGroupID;
		public property(Session session) : base(session) { }
		public property() { }

		public override void AfterConstruction()
		{
			base.AfterConstruction();
		}

		[NonPersistent]
		public string TableName
		{
			get { return "property"; }
		}

		[NonPersistent]
		public string[] FieldNames
		{
			get { return new string[] {"PropertyID","Code","Name","isGroup","Group_ID"}; }
		}

		[NonPersistent]
		public string FullName
		{
			// A null Name reads as an empty string; otherwise surrounding blanks are trimmed.
			get { return Name != null ? Name.Trim() : ""; }
			set { Name = value.Trim(); }
		}

		[NonPersistent]
		public StorageNetExt Storage
		{
			get { return _storage; }
			set { _storage = value; }
		}

		public uint Group_ID()
		{
			// A null GroupID yields 0, so a node without a group reports group 0.
			return (uint)GroupID.GetValueOrDefault();
		}

		public void set_GroupId(uint id)
		{
			GroupID = (int)id;
		}

		[NonPersistent]
		public uint Id
		{
			get { return (uint)PropertyID; }
		}

		[NonPersistent]
		public bool Is_Group
		{
			get { return isGroup; }
			set { isGroup = value; }
		}

		public bool Edit(System.Windows.Forms.Form Owner)
		{
			System.Windows.Forms.Form frm = new FReference(this);
			frm.Owner = Owner;
			frm.Text = "";
			frm.ShowDialog();
			if (frm.DialogResult == System.Windows.Forms.DialogResult.OK)
				return Id < 0 ? true : Save();
			return false;
		}

		public bool IsParent(IReference parent)
		{
			IReference up = Parent;
			if (parent == null || up == null)
				return false;
			// Compares this node's group with parent by Id and recurses up the group chain; a node
			// without a group returns false.
			return up.Id == parent.Id || up.IsParent(parent);
		}

		/// <summary>
		/// Submits the pending changes of the Storage context without the XPO Save that Save below
		/// performs first.
		/// </summary>
		public void Update()
		{
			_storage.StorageContext.SubmitChanges();
		}

		public bool Save()
		{
			try
			{
				// The XPO save runs before the context submit; if either throws, Reload restores
				// the persisted field values and the method returns false instead of passing the
				// exception on.
				base.Save();
				_storage.StorageContext.SubmitChanges();
			}
			catch (Exception)
			{
				Reload();
				return false;
			}

			return true;
		}

		public IReference Parent
		{
			// A null GroupID is looked up as Id 0; FirstOrDefault returns null when no node
			// matches, which IsParent treats as having no parent.
			get { return (Session as dbPowerExtDataContext).property.FirstOrDefault(p => (long) p.Id == (long) (this.GroupID ?? 0)); }
		}

		[Key(true)]
		[Persistent("PROPERTYID")]
		public int PropertyID
		{
			get { return fPropertyID; }
			set { SetPropertyValue<int>("PropertyID", ref fPropertyID, value); }
		}
		[Size(10)]
		[Persistent("CODE")]
		public string Code
		{
			get { return fCode; }
			set { SetPropertyValue<string>("Code", ref fCode, value); }
		}
		[Size(250)]
		[Persistent("NAME")]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		[Persistent("ISGROUP")]
		public bool isGroup
		{
			get { return fisGroup; }
			set { SetPropertyValue<bool>("isGroup", ref fisGroup, value); }
		}
		[Persistent("GROUPID")]
		public int? GroupID
		{
			get { return fGroupID; }
			set { SetPropertyValue<int?>("GroupID", ref fGroupID, value); }
		}

		[Association(@"customersReferencesproperty")]
		public DevExpress.Xpo.XPCollection<customers> customersCollection { get { return GetCollection<customers>("customersCollection"); } }
	}
}
