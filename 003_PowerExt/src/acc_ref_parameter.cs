/*
 * Persists one parameter bound to a device's adapter link and resolves that parameter's adapter
 * type and resource type from the device configuration. Both lookups start from ref_adapters and
 * go through its real_device, the device type's pt_configs and the configured adapter whose
 * Logical_Id equals the linked adapter's ADAPTER_LOGICAL_ID. GetAdapterType first asks
 * ref_adapters.AdapterType, which may store its result, and only then repeats the search itself.
 * ResursType goes one level deeper, into that configured adapter's parameters.
 */
using PowerExt;
using System.Linq;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace PowerExt
{
    [Persistent(@"acc_ref_parameters")]
    public partial class acc_ref_parameter : XPLiteObject
    {
        int fid;
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        /// <summary>
        /// ref_adapters is stored in id_ref_adapters and is what both lookup methods start from.
        /// </summary>
        acc_ref_adapters fref_adapters;
        [Persistent(@"id_ref_adapters")]
        [Association(@"acc_ref_parameterReferencesacc_ref_adapters")]
        public acc_ref_adapters ref_adapters
        {
            get { return fref_adapters; }
            set { SetPropertyValue<acc_ref_adapters>("ref_adapters", ref fref_adapters, value); }
        }
        /// <summary>
        /// The LOGICAL_ID of this adapter parameter is what ResursType matches against the
        /// configured parameters.
        /// </summary>
        adapter_parameters fadapter_parameters;
        [Persistent(@"id_adapter_parameter")]
        [Association(@"acc_ref_parameterReferencesadapter_parameters")]
        public adapter_parameters adapter_parameters
        {
            get { return fadapter_parameters; }
            set { SetPropertyValue<adapter_parameters>("adapter_parameters", ref fadapter_parameters, value); }
        }
        string fcode;
        public string code
        {
            get { return fcode; }
            set { SetPropertyValue<string>("code", ref fcode, value); }
        }
        param_types fparam_type;
        /// <summary>
        /// The param_type_id column is indexed, which speeds up queries that filter parameters by
        /// type.
        /// </summary>
        [Indexed(Name = @"iparam_type_id_acc_ref_parameters")]
        [Persistent(@"param_type_id")]
        [Association(@"acc_ref_parameterReferencesparam_types")]
        public param_types param_type
        {
            get { return fparam_type; }
            set { SetPropertyValue<param_types>("param_type", ref fparam_type, value); }
        }
        int flogical_id;
        public int logical_id
        {
            get { return flogical_id; }
            set { SetPropertyValue<int>("logical_id", ref flogical_id, value); }
        }
        bool fused_in_child;
        public bool used_in_child
        {
            get { return fused_in_child; }
            set { SetPropertyValue<bool>("used_in_child", ref fused_in_child, value); }
        }
        acc_ResursType fid_resource_type;
        [Association(@"acc_ref_parameterReferencesacc_ResursType")]
        public acc_ResursType id_resource_type
        {
            get { return fid_resource_type; }
            set { SetPropertyValue<acc_ResursType>("id_resource_type", ref fid_resource_type, value); }
        }
        /// <summary>
        /// Two collections of the same type under different association names. Each lists the
        /// us_resource_param rows that point to this parameter through a different reference.
        /// </summary>
        [Association(@"us_resource_paramReferencesacc_ref_parameter")]
        public XPCollection<us_resource_param> us_resource_params
        {
            get { return GetCollection<us_resource_param>("us_resource_params"); }
        }
        [Association(@"us_resource_paramReferencesacc_ref_parameter1")]
        public XPCollection<us_resource_param> us_resource_params1
        {
            get { return GetCollection<us_resource_param>("us_resource_params1"); }
        }
        [Association(@"param_associationReferencesacc_ref_parameter")]
        public XPCollection<param_association> param_associations
        {
            get { return GetCollection<param_association>("param_associations"); }
        }
        [Association(@"acc_Devices_ParametersReferencesacc_ref_parameter")]
        public XPCollection<acc_Devices_Parameters> acc_Devices_Parameterss
        {
            get { return GetCollection<acc_Devices_Parameters>("acc_Devices_Parameterss"); }
        }

        public acc_ref_parameter() : base(Session.DefaultSession) { }
        public acc_ref_parameter(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }


        /// <summary>
        /// Returns the link's adapter type if AdapterType yields one. Otherwise it repeats the
        /// configuration search here without writing the result back. That matters while the link
        /// is being saved, because AdapterType then returns null without searching.
        /// </summary>
        public EAdapterType? GetAdapterType()
        {
            var aaType = ref_adapters.AdapterType;
            if (aaType != null) return aaType;
            var dev = ref_adapters.real_device;
            if (dev.DeviceType == null || ref_adapters.adapter == null || ref_adapters == null)
                return null;
            foreach (var pconf in dev.DeviceType.pt_configs)
            {
                int logicalID = ref_adapters.adapter.ADAPTER_LOGICAL_ID;

                // FirstOrDefault returns null when this configuration has no adapter with the
                // logical id, and the loop then moves on to the next configuration.
                var padapter = pconf.pt_adapterss.FirstOrDefault(a => a.Logical_Id == logicalID);
                if (padapter == null)
                    continue;
                aaType = padapter.AdapterType; // aaType setted in cycle
                break;
            }
            // Still null when no configuration holds the adapter.
            return aaType;
        }

        /// <summary>
        /// Finds the first configuration that holds the linked adapter. In that adapter's
        /// configured parameters, it returns the ParamType of the entry whose Logical_id equals
        /// this parameter's adapter_parameters.LOGICAL_ID. It returns null if there is no match.
        /// </summary>
        public acc_ResursType ResursType()
        {
            var dev = ref_adapters.real_device;
            if (dev.DeviceType == null || ref_adapters.adapter == null || ref_adapters == null)
                return null;
            foreach (var pconf in dev.DeviceType.pt_configs)
            {
                int logicalID = ref_adapters.adapter.ADAPTER_LOGICAL_ID;
                
                var padapter = pconf.pt_adapterss.FirstOrDefault(a => a.Logical_Id == logicalID);
                if (padapter == null)
                    continue;
                foreach (var pparam in padapter.pt_parameters)
                {
                    if (pparam.Logical_id == this.adapter_parameters.LOGICAL_ID)
                        return pparam.ParamType;
                }
                // Only the first configuration holding the adapter is examined. If it holds
                // adapter 3 but no parameter with logical id 7, the result is null even when a
                // later configuration would match.
                break;
            }
            return null;
        }
    }  
}
