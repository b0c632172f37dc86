/*
 * Persists the definition of one adapter parameter: its owning adapter, name, value and parameter
 * type codes, logical id, order, a multiplier, a status, an overload value, a measure and a
 * parameter type reference. The collections list the rows of other tables that refer to this
 * definition. That includes the acc_ref_parameter rows that bind it to a device's adapter link.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace PowerExt
{
    public partial class adapter_parameters : XPLiteObject
    {
        int fID_PARAMETER;
        /// <summary>
        /// ID_PARAMETER is generated by the data store on insert.
        /// </summary>
        [Key(true)]
        public int ID_PARAMETER
        {
            get { return fID_PARAMETER; }
            set { SetPropertyValue<int>("ID_PARAMETER", ref fID_PARAMETER, value); }
        }
        /// <summary>
        /// Stored in ID_ADAPTER and paired with adapters.adapter_parameters, so setting it adds
        /// this parameter to that adapter's collection.
        /// </summary>
        adapters fADAPTER;
        [Persistent(@"ID_ADAPTER")]
        [Association(@"adapter_parametersReferencesadapters")]
        public adapters ADAPTER
        {
            get { return fADAPTER; }
            set { SetPropertyValue<adapters>("ADAPTER", ref fADAPTER, value); }
        }
        string fPARAMETER_NAME;
        /// <summary>
        /// PARAMETER_NAME is limited to 99 characters.
        /// </summary>
        [Size(99)]
        public string PARAMETER_NAME
        {
            get { return fPARAMETER_NAME; }
            set { SetPropertyValue<string>("PARAMETER_NAME", ref fPARAMETER_NAME, value); }
        }
        int fVALUE_TYPE;
        public int VALUE_TYPE
        {
            get { return fVALUE_TYPE; }
            set { SetPropertyValue<int>("VALUE_TYPE", ref fVALUE_TYPE, value); }
        }
        int fPARAM_TYPE;
        public int PARAM_TYPE
        {
            get { return fPARAM_TYPE; }
            set { SetPropertyValue<int>("PARAM_TYPE", ref fPARAM_TYPE, value); }
        }
        /// <summary>
        /// acc_ref_parameter.ResursType compares this value with the configured parameters'
        /// Logical_id to pick a resource type.
        /// </summary>
        short fLOGICAL_ID;
        public short LOGICAL_ID
        {
            get { return fLOGICAL_ID; }
            set { SetPropertyValue<short>("LOGICAL_ID", ref fLOGICAL_ID, value); }
        }
        short fPARAMETER_ORDER;
        public short PARAMETER_ORDER
        {
            get { return fPARAMETER_ORDER; }
            set { SetPropertyValue<short>("PARAMETER_ORDER", ref fPARAMETER_ORDER, value); }
        }
        double fMUL_KOEFF;
        public double MUL_KOEFF
        {
            get { return fMUL_KOEFF; }
            set { SetPropertyValue<double>("MUL_KOEFF", ref fMUL_KOEFF, value); }
        }
        int fSTATUS_PARAM;
        public int STATUS_PARAM
        {
            get { return fSTATUS_PARAM; }
            set { SetPropertyValue<int>("STATUS_PARAM", ref fSTATUS_PARAM, value); }
        }
        /// <summary>
        /// NoForeignKey stops XPO from creating a foreign-key constraint for this column, so the
        /// data store does not check that the referenced measure row exists.
        /// </summary>
        param_measures fID_MEASURE;
        [Association(@"adapter_parametersReferencesparam_measures")]
        [NoForeignKey]
        public param_measures ID_MEASURE
        {
            get { return fID_MEASURE; }
            set { SetPropertyValue<param_measures>("ID_MEASURE", ref fID_MEASURE, value); }
        }
        double fOVERLOAD_VALUE;
        public double OVERLOAD_VALUE
        {
            get { return fOVERLOAD_VALUE; }
            set { SetPropertyValue<double>("OVERLOAD_VALUE", ref fOVERLOAD_VALUE, value); }
        }
        /// <summary>
        /// type_parameter is stored in the type_parameter_id column.
        /// </summary>
        type_parameters ftype_parameter;
        [Persistent(@"type_parameter_id")]
        [Association(@"adapter_parametersReferencestype_parameters")]
        public type_parameters type_parameter
        {
            get { return ftype_parameter; }
            set { SetPropertyValue<type_parameters>("type_parameter", ref ftype_parameter, value); }
        }
        [Association(@"code_relationsReferencesadapter_parameters")]
        public XPCollection<code_relations> code_relationss
        {
            get { return GetCollection<code_relations>("code_relationss"); }
        }
        [Association(@"dataReferencesadapter_parameters")]
        public XPCollection<data> data
        {
            get { return GetCollection<data>("data"); }
        }
        [Association(@"param_associationReferencesadapter_parameters")]
        public XPCollection<param_association> param_associations
        {
            get { return GetCollection<param_association>("param_associations"); }
        }
        /// <summary>
        /// Lists the device-level parameter bindings that use this definition.
        /// </summary>
        [Association(@"acc_ref_parameterReferencesadapter_parameters")]
        public XPCollection<acc_ref_parameter> acc_ref_parameters
        {
            get { return GetCollection<acc_ref_parameter>("acc_ref_parameters"); }
        }


        /// <summary>
        /// The session-taking constructor binds the object to the caller's session. The
        /// parameterless one leaves the choice of session to XPLiteObject's own constructor.
        /// </summary>
        public adapter_parameters(Session session) : base(session) { }
        public adapter_parameters() : base() { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
