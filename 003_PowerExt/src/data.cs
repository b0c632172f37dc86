/*
 * Maps one measured value that is keyed by the pair of a records row and an adapter_parameters
 * row. The key is a struct holding both references, and the uint properties read or set them by
 * numeric ID.
 */
namespace PowerExt
{
    using DevExpress.Xpo;


    public class data : XPLiteObject
    {
        double fPARAM_VALUE;

        double fMEASURE_VALUE;


        /// <summary>
        /// A struct used with Key makes a composite primary key made up of the ID_RECORD and
        /// ID_PARAMETER columns.
        /// </summary>
        [Persistent]
        [Key]
        public KeyIDsStruct KeyIDs;


        public data(Session session)
            : base(session)
        {
        }


        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }


        [NonPersistent]
        public uint ID_RECORD
        {
            // Reads through the referenced records object, so KeyIDs.records must already be set.
            get { return (uint)KeyIDs.records.ID_RECORD; }
            // GetObjectByKey loads the records row with this ID through the current Session and
            // stores it in the key struct.
            set { KeyIDs.records = this.Session.GetObjectByKey<records>(value); }
        }


        [NonPersistent]
        public uint ID_PARAMETER
        {
            get { return (uint)KeyIDs.adapter_parameters.ID_PARAMETER; }
            set { KeyIDs.adapter_parameters = this.Session.GetObjectByKey<adapter_parameters>(value); }
        }


        public double PARAM_VALUE
        {
            get { return this.fPARAM_VALUE; }
            set { SetPropertyValue<double>("PARAM_VALUE", ref this.fPARAM_VALUE, value); }
        }


        public double MEASURE_VALUE
        {
            get { return this.fMEASURE_VALUE; }
            set { SetPropertyValue<double>("MEASURE_VALUE", ref this.fMEASURE_VALUE, value); }
        }


        public struct KeyIDsStruct
        {
            [Association(@"dataReferencesrecords")]
            [Persistent("ID_RECORD")]
            public records records;

            [Association(@"dataReferencesadapter_parameters")]
            [NoForeignKey]
            [Persistent("ID_PARAMETER")]
            public adapter_parameters adapter_parameters;
        }

    }

}
