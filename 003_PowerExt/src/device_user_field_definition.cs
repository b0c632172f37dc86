using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace PowerExt
{
   public class device_user_field_definition : XPLiteObject
   {
      int fID;
      [Key(true)]
      public int ID
      {
         get { return fID; }
         set { SetPropertyValue<int>("ID", ref fID, value); }
      }
      device_class fDEVICE_CLASS_ID;
      /// <summary>
      /// Reference side of the association whose collection is
      /// device_class.device_user_field_definitions. Both attributes must carry the same name.
      /// </summary>
      [Association("device_user_field_definitionReferencesdevice_class")]
      public device_class DEVICE_CLASS_ID
      {
         get { return fDEVICE_CLASS_ID; }
         set { SetPropertyValue<device_class>("DEVICE_CLASS_ID", ref fDEVICE_CLASS_ID, value); }
      }
      string fFIELD_NAME;
      [Size(200)]
      public string FIELD_NAME
      {
         get { return fFIELD_NAME; }
         set { SetPropertyValue<string>("FIELD_NAME", ref fFIELD_NAME, value); }
      }
      string fFIELD_TYPE;
      [Size(45)]
      public string FIELD_TYPE
      {
         get { return fFIELD_TYPE; }
         set { SetPropertyValue<string>("FIELD_TYPE", ref fFIELD_TYPE, value); }
      }
       user_field_enum_definition fID_ENUM;
        /// <summary>
        /// Holds a user_field_enum_definition object, not a number, and pairs with that class
        /// through the named association.
        /// </summary>
        [Association("device_user_field_definitionReferencesuser_field_enum_definition")]
        public user_field_enum_definition ID_ENUM
        {
            get { return fID_ENUM; }
            set { SetPropertyValue<user_field_enum_definition>("ID_ENUM", ref fID_ENUM, value); }
        }

      /// <summary>
      /// Many side of the association with device_user_field_values. Its name must match the
      /// attribute on that class.
      /// </summary>
      [Association("device_user_field_valuesReferencesdevice_user_field_definition")]
        public XPCollection<device_user_field_values> device_user_field_valuess { get { return GetCollection<device_user_field_values>("device_user_field_valuess"); } }

        /// <summary>
        /// The parameterless constructor uses Session.DefaultSession; pass a session to keep the
        /// object in a specific one.
        /// </summary>
        public device_user_field_definition() : base(Session.DefaultSession) { }
      public device_user_field_definition(DevExpress.Xpo.Session session) : base(session) { }

      public override void AfterConstruction() {
         base.AfterConstruction();
      }

   }

}
