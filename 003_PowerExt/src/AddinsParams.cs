using System;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace PowerExt
{
    [Persistent("addinsparams")]
    public partial class AddinsParams : XPLiteObject
    {
        int fID;
        /// <summary>
        /// Key(true) lets the data store generate ID on insert, so new objects need not set it.
        /// </summary>
        [Key(true)]
        public int ID
        {
            get { return fID; }
            set { SetPropertyValue<int>("ID", ref fID, value); }
        }
        string fName;
        [Persistent("NAME")]
        public string Name
        {
            get { return fName; }
            set { SetPropertyValue<string>("Name", ref fName, value); }
        }
        string fType;
        /// <summary>
        /// Size(10) caps the TYPE column at ten characters.
        /// </summary>
        [Size(10)]
        [Persistent("TYPE")]
        public string Type
        {
            get { return fType; }
            set { SetPropertyValue<string>("Type", ref fType, value); }
        }
        short fTableDB;
        [Persistent("TABLEDB")]
        public short TableDB
        {
            get { return fTableDB; }
            set { SetPropertyValue<short>("TableDB", ref fTableDB, value); }
        }

        public AddinsParams(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
