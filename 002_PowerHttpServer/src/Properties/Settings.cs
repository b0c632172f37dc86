/*
 * Typed per-user settings built on ApplicationSettingsBase. Each property reads and writes a named
 * entry through the base indexer. When nothing has been saved, the property falls back to its
 * DefaultSettingValue string converted to the property type. One synchronized instance is exposed
 * through Default, and assignments stay in memory until Save() is called on it.
 */
namespace PowerHttpServer.Properties
{
    /// <summary>
    /// Настройки сервера (пользовательская область, сохраняются Save()).
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads goes through one
        /// lock. That matters because the instance is static and shared by the whole process.
        /// </summary>
        private static Settings defaultInstance =
            ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// All readers and writers should use this instance, because a separately created Settings
        /// object would keep its own in-memory values.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// A user-scoped setting can be assigned at run time and is saved per Windows user. Each
        /// getter unboxes to the exact property type, so the stored object must already have that
        /// type.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http")]
        public string Url
        {
            get { return ((string)(this["Url"])); }
            set { this["Url"] = value; }
        }

        /// <summary>
        /// ushort matches the 0–65535 range of a TCP port. The default string "8088" is converted
        /// to ushort when no saved value exists.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8088")]
        public ushort Port
        {
            get { return ((ushort)(this["Port"])); }
            set { this["Port"] = value; }
        }

        /// <summary>
        /// The default is a fixed GUID string in braces. It stays a string here, so nothing in this
        /// class checks its format.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{6F1B2C3D-4E5F-4A6B-9C8D-0E1F2A3B4C5D}")]
        public string DBId
        {
            get { return ((string)(this["DBId"])); }
            set { this["DBId"] = value; }
        }

        /// <summary>
        /// The login and password defaults share one string value. Both are plain strings with no
        /// conversion.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("power")]
        public string DBLogin
        {
            get { return ((string)(this["DBLogin"])); }
            set { this["DBLogin"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("power")]
        public string DBPass
        {
            get { return ((string)(this["DBPass"])); }
            set { this["DBPass"] = value; }
        }

        /// <summary>
        /// A byte, the same underlying type as LoraWanProtokol. The default 0 equals
        /// LoraWanProtokol.None, and values 1 to 3 match the other members.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public byte WanProtokol
        {
            get { return ((byte)(this["WanProtokol"])); }
            set { this["WanProtokol"] = value; }
        }

        /// <summary>
        /// The three Wan strings default to empty strings rather than null, so callers can test
        /// them with a plain comparison to "".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WanLogin
        {
            get { return ((string)(this["WanLogin"])); }
            set { this["WanLogin"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WanPass
        {
            get { return ((string)(this["WanPass"])); }
            set { this["WanPass"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WanConnect
        {
            get { return ((string)(this["WanConnect"])); }
            set { this["WanConnect"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MqttTopic
        {
            get { return ((string)(this["MqttTopic"])); }
            set { this["MqttTopic"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SmartReporter
        {
            get { return ((string)(this["SmartReporter"])); }
            set { this["SmartReporter"] = value; }
        }

        /// <summary>
        /// An int rather than an unsigned type, so the default of -1 can be stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int DefinitionStartValueId
        {
            get { return ((int)(this["DefinitionStartValueId"])); }
            set { this["DefinitionStartValueId"] = value; }
        }

        /// <summary>
        /// The default text "False" is parsed into a bool when no saved value exists.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool NoCrc
        {
            get { return ((bool)(this["NoCrc"])); }
            set { this["NoCrc"] = value; }
        }

        /// <summary>
        /// This and the other free-text settings below default to an empty string. Any inner format
        /// is left to the code that reads them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TwitchGroups
        {
            get { return ((string)(this["TwitchGroups"])); }
            set { this["TwitchGroups"] = value; }
        }

        /// <summary>
        /// Defaults to 18:00, and TimeQueueTo defaults to 06:00, so with the defaults From is later
        /// in the day than To.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01T18:00:00")]
        public global::System.DateTime TimeQueueFrom
        {
            get { return ((global::System.DateTime)(this["TimeQueueFrom"])); }
            set { this["TimeQueueFrom"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01T06:00:00")]
        public global::System.DateTime TimeQueueTo
        {
            get { return ((global::System.DateTime)(this["TimeQueueTo"])); }
            set { this["TimeQueueTo"] = value; }
        }

        /// <summary>
        /// Defaults to 30. As a ushort it cannot be negative and tops out at 65535.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public ushort WaitResponce
        {
            get { return ((ushort)(this["WaitResponce"])); }
            set { this["WaitResponce"] = value; }
        }

        /// <summary>
        /// Defaults to 3, also a ushort.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public ushort WanCounts
        {
            get { return ((ushort)(this["WanCounts"])); }
            set { this["WanCounts"] = value; }
        }

        /// <summary>
        /// The Use* switches all default to False, so the matching features start turned off.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseLightness
        {
            get { return ((bool)(this["UseLightness"])); }
            set { this["UseLightness"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseMulticastDevice
        {
            get { return ((bool)(this["UseMulticastDevice"])); }
            set { this["UseMulticastDevice"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseMulticastLightness
        {
            get { return ((bool)(this["UseMulticastLightness"])); }
            set { this["UseMulticastLightness"] = value; }
        }

        /// <summary>
        /// LightnessInterval and LightnessWait are short, not ushort, so negative values are
        /// accepted. Both default to 15.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public short LightnessInterval
        {
            get { return ((short)(this["LightnessInterval"])); }
            set { this["LightnessInterval"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public short LightnessWait
        {
            get { return ((short)(this["LightnessWait"])); }
            set { this["LightnessWait"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LightnessTwice
        {
            get { return ((bool)(this["LightnessTwice"])); }
            set { this["LightnessTwice"] = value; }
        }

        /// <summary>
        /// The IgnoreProfiles, LightnessDimming and Multicast* strings default to empty. This class
        /// neither parses nor validates them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IgnoreProfiles
        {
            get { return ((string)(this["IgnoreProfiles"])); }
            set { this["IgnoreProfiles"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LightnessDimming
        {
            get { return ((string)(this["LightnessDimming"])); }
            set { this["LightnessDimming"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MulticastControllers
        {
            get { return ((string)(this["MulticastControllers"])); }
            set { this["MulticastControllers"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MulticastDefaults
        {
            get { return ((string)(this["MulticastDefaults"])); }
            set { this["MulticastDefaults"] = value; }
        }

        /// <summary>
        /// Defaults to "Administrator" until a different value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Administrator")]
        public string UsersAdmin_Login
        {
            get { return ((string)(this["UsersAdmin_Login"])); }
            set { this["UsersAdmin_Login"] = value; }
        }
    }
}
