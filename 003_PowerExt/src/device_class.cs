using DevExpress.Xpo;
using DevExpress.Data.Filtering;

namespace PowerExt
{
   public class device_class : XPLiteObject
   {
      int fid;
      [Key(true)]
      public int id
      {
         get { return fid; }
         set { SetPropertyValue<int>("id", ref fid, value); }
      }
      string fdevice_class_name;
      public string device_class_name
      {
         get { return fdevice_class_name; }
         set { SetPropertyValue<string>("device_class_name", ref fdevice_class_name, value); }
      }
      /// <summary>
      /// The association name must match the one on Devices_Type.device_class_id.
      /// </summary>
      [Association("Devices_TypeReferencesdevice_class")]
      public XPCollection<Devices_Type> Devices_Types { get { return GetCollection<Devices_Type>("Devices_Types"); } }

      [Association("device_user_field_definitionReferencesdevice_class")]
        public XPCollection<device_user_field_definition> device_user_field_definitions { get { return GetCollection<device_user_field_definition>("device_user_field_definitions"); } }

        /// <summary>
        /// The parameterless constructor binds the object to XPO's Session.DefaultSession; the
        /// other uses the given session.
        /// </summary>
        public device_class() : base(Session.DefaultSession) { }
      public device_class(DevExpress.Xpo.Session session) : base(session) { }

      public override void AfterConstruction() {
         base.AfterConstruction();
      }

   }

}
