/*
 * XPO persistent class for a template record: a name, a flag for including resources, an optional
 * level, a link to a Devices_Type and a collection of template_configuration records. The
 * parameterless constructor attaches the object to Session.DefaultSession, while the other takes
 * the session to use. Each setter goes through SetPropertyValue so the session tracks changes, and
 * both links are defined by association names that must match the attribute on the other class.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    public class template : XPLiteObject
    {
        private int fid_template;

        private string ftemplate_name;

        /// <summary>
        /// Reference to the device type, stored as its key.
        /// </summary>
        private Devices_Type fparent_device_type;

        private bool finclude_resources;

        /// <summary>
        /// Null when no level is set.
        /// </summary>
        private int? ftemplate_level;
        public template()
            : base(Session.DefaultSession) { }

        public template(Session session)
            : base(session)
        {
        }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        [Key(true)]
        public int id_template
        {
            get
            {
                return fid_template;
            }
            set
            {
                SetPropertyValue<int>("id_template", ref fid_template, value);
            }
        }
 
        public string template_name
        {
            get
            {
                return ftemplate_name;
            }
            set
            {
                SetPropertyValue<string>("template_name", ref ftemplate_name, value);
            }
        }

        /// <summary>
        /// This association name pairs the reference with the collection on the Devices_Type side;
        /// renaming only one end breaks the pairing.
        /// </summary>
        [Association("templateReferencesDevices_Type")]
        public Devices_Type parent_device_type
        {
            get
            {
                return fparent_device_type;
            }
            set
            {
                SetPropertyValue<Devices_Type>("parent_device_type", ref fparent_device_type, value);
            }
        }

        public bool include_resources
        {
            get
            {
                return finclude_resources;
            }
            set
            {
                SetPropertyValue<bool>("include_resources", ref finclude_resources, value);
            }
        }
        public int? template_level
        {
            get
            {
                return ftemplate_level;
            }
            set
            {
                SetPropertyValue<int?>("template_level", ref ftemplate_level, value);
            }
        }
        /// <summary>
        /// Built on first access from template_configuration records whose reference points to this
        /// template.
        /// </summary>
        [Association("template_configurationReferencestemplate")]
        public XPCollection<template_configuration> template_configurations
        {
            get
            {
                return GetCollection<template_configuration>("template_configurations");
            }
        }
    }
}
