/*
 * Holds the persisted fields of the link between a real device and one of its adapters. The
 * partial class's AdapterType property reads and fills adapter_type_int, using real_device and
 * adapter to search the device type's configurations. Parameters bound to this link are reached
 * through acc_ref_parameters.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    public partial class acc_ref_adapters : XPLiteObject
    {
        /// <summary>
        /// Key(true) makes id_ref_adapters generated by the data store on insert.
        /// </summary>
        int fid_ref_adapters;
        
        [Key(true)]
        public int id_ref_adapters
        {
            get { return fid_ref_adapters; }
            set { SetPropertyValue<int>("id_ref_adapters", ref fid_ref_adapters, value); }
        }
        string fName;
        public string Name
        {
            get { return fName; }
            set { SetPropertyValue<string>("Name", ref fName, value); }
        }
        acc_RealDevice freal_device;
        [Persistent(@"id_real_device")]
        [Association(@"acc_ref_adaptersReferencesacc_RealDevice")]
        public acc_RealDevice real_device
        {
            get { return freal_device; }
            set { SetPropertyValue<acc_RealDevice>("real_device", ref freal_device, value); }
        }
        /// <summary>
        /// Stored in the adapter_type column as a nullable number. Null means the type has not been
        /// resolved yet. AdapterType fills it the first time the type is found in the device
        /// configuration.
        /// </summary>
        int? fadapter_type_int;
        [Persistent(@"adapter_type")]
        public int? adapter_type_int
        {
            get { return fadapter_type_int; }
            set { SetPropertyValue<int?>("adapter_type_int", ref fadapter_type_int, value); }
        }
        string fcode;
        public string code
        {
            get { return fcode; }
            set { SetPropertyValue<string>("code", ref fcode, value); }
        }
        /// <summary>
        /// With no Persistent attribute, the reference column takes its name from the property.
        /// AdapterType matches this adapter's ADAPTER_LOGICAL_ID, not the logical_id field below.
        /// </summary>
        adapters fadapter;
        [Association(@"acc_ref_adaptersReferencesadapters")]
        public adapters adapter
        {
            get { return fadapter; }
            set { SetPropertyValue<adapters>("adapter", ref fadapter, value); }
        }
        int flogical_id;
        public int logical_id
        {
            get { return flogical_id; }
            set { SetPropertyValue<int>("logical_id", ref flogical_id, value); }
        }
        /// <summary>
        /// The inverse of acc_ref_parameter.ref_adapters, listing the parameters whose ref_adapters
        /// is this link.
        /// </summary>
        [Association(@"acc_ref_parameterReferencesacc_ref_adapters")]
        public XPCollection<acc_ref_parameter> acc_ref_parameters
        {
            get { return GetCollection<acc_ref_parameter>("acc_ref_parameters"); }
        }

        /// <summary>
        /// The parameterless constructor binds the object to Session.DefaultSession.
        /// </summary>
        public acc_ref_adapters() : base(Session.DefaultSession) { }
        public acc_ref_adapters(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
