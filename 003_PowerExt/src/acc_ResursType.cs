/*
 * Persists a self-referencing tree of resource types, each with a unique name and an optional
 * parent. Parent and acc_ResursTypeCollection share one association name, so XPO treats the
 * collection as the children whose Parent points at this object. The other collections list the
 * rows of other tables that refer to a resource type.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    public class acc_ResursType : XPLiteObject
    {
        int fId_Resurs;
        [Key(true)]
        public int Id_Resurs
        {
            get { return fId_Resurs; }
            set { SetPropertyValue<int>("Id_Resurs", ref fId_Resurs, value); }
        }
        string fName;
        /// <summary>
        /// The unique index makes the data store reject a second resource type with the same Name.
        /// </summary>
        [Indexed(Name = "acc_ResursType_uq", Unique = true)]
        public string Name
        {
            get { return fName; }
            set { SetPropertyValue<string>("Name", ref fName, value); }
        }
        acc_ResursType fParent;
        [Persistent(@"parent_id")]
        [Association(@"acc_ResursTypeReferencesacc_ResursType")]
        public acc_ResursType Parent
        {
            get { return fParent; }
            set { SetPropertyValue<acc_ResursType>("Parent", ref fParent, value); }
        }
        /// <summary>
        /// ParentID is computed through EvaluateAlias from the alias expression. It is null for a
        /// root type and otherwise the parent's Id_Resurs, for example 5 when Parent has Id_Resurs
        /// 5.
        /// </summary>
        [PersistentAlias("Iif([Parent] = null, null, [Parent.Id_Resurs])")]
        public int? ParentID { get { return (int?)EvaluateAlias("ParentID"); } }
        [Association(@"acc_AP_ResursReferencesacc_ResursType")]
        public XPCollection<acc_AP_Resurs> acc_AP_Resurss
        {
            get { return GetCollection<acc_AP_Resurs>("acc_AP_Resurss"); }
        }
        [Association(@"reportsReferencesacc_ResursType")]
        public XPCollection<reports> reportsCollection
        {
            get { return GetCollection<reports>("reportsCollection"); }
        }
        /// <summary>
        /// This is the inverse side of Parent: setting a child's Parent to this object puts the
        /// child in this collection.
        /// </summary>
        [Association(@"acc_ResursTypeReferencesacc_ResursType")]
        public XPCollection<acc_ResursType> acc_ResursTypeCollection
        {
            get { return GetCollection<acc_ResursType>("acc_ResursTypeCollection"); }
        }
        [Association(@"acc_ref_parameterReferencesacc_ResursType")]
        public XPCollection<acc_ref_parameter> acc_ref_parameters
        {
            get { return GetCollection<acc_ref_parameter>("acc_ref_parameters"); }
        }

        /// <summary>
        /// Without an explicit session, the object is bound to Session.DefaultSession.
        /// </summary>
        public acc_ResursType() : base(Session.DefaultSession) { }
        public acc_ResursType(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
