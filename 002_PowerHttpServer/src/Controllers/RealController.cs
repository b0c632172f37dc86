/*
 * Holds a metering device record, possibly with child devices, and checks it before use, filling
 * in defaults along the way. FullDataControl matches the device type to a loaded LoRa profile and
 * sets a default profile name. It then tests the serial number, code and key fields and checks
 * each child's resource type, giving a water-counter device type to children that lack one.
 * EventsController accepts a POST body parsed as a JSON string map and answers OK.
 */
using DevExpress.Xpo;
using Newtonsoft.Json;
using PowerCommon;
using PowerExt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace PowerHttpServer.Controllers
{
    class realStru
    {
        internal string appkey;
        internal string appskey;
        internal string nwkskey;
        internal string profile;
        public string Name { get; set; }
        public string code { get; set; }
        public string SERIAL_NUM { get; set; }
        public PowerExt.Devices_Type DeviceType { get; set; }
        public PowerExt.acc_ResursType ResursType { get; set; }
        public PowerExt.acc_PostAdress Post_Address { get; set; }

        public string Flat { get; set; }

        public DateTime? PRODUCT_DATE { get; set; }

        public DateTime? CHECK_DATE { get; set; }
  
 
        public float Value { get; set; }
        public List<realStru> Children { get; set; }


        /// <summary>
        /// Children starts as an empty list, so FullDataControl can loop over it without a null
        /// check.
        /// </summary>
        internal realStru()
        {
            Children = new List<realStru>();
            PRODUCT_DATE = null;
            CHECK_DATE = null;
        }

        /// <summary>
        /// Returns false at the first failed check, so later defaults are set only for records that
        /// got that far.
        /// </summary>
        internal bool FullDataControl()
        {
            if ((string.IsNullOrEmpty(SERIAL_NUM) && string.IsNullOrEmpty(code)) ||
                DeviceType == null)
                return false;
            // Compares clsid and Type_Guid in upper case, so GUIDs that differ only by letter case
            // still match.
            var s = DravonexPowerHttpServer.profiles.FirstOrDefault(p => p.clsid.ToUpper() == DeviceType.Type_Guid.ToUpper());
            if (s == null)
                return false;
            s.Init((dbPowerExtDataContext)DeviceType.Session);
            if (string.IsNullOrEmpty(profile))
            {
                // Only an empty profile is replaced: lartech_counter gives "wc_itelma", any other
                // profile gives "modbus_lora".
                profile = (s.profile == LoraProfiles.lartech_counter) ? "wc_itelma" : "modbus_lora";
            }
            if ((!string.IsNullOrEmpty(SERIAL_NUM) && string.IsNullOrEmpty(appkey))&&
                !Utils.IsHex(SERIAL_NUM) &&
                SERIAL_NUM.Length != 16 && (appkey == null || !Utils.IsHex(appkey) && appkey.Length != 32))
                return false;
            if(!string .IsNullOrEmpty(code) && !(Utils.IsHex(code)) &&code.Length!= 8 && 
                (string.IsNullOrEmpty(appskey) || string.IsNullOrEmpty ( nwkskey))&&
                (appskey == null || !Utils.IsHex (appskey) && appskey.Length!= 32)&&
                (nwkskey == null || !Utils.IsHex(nwkskey) && nwkskey.Length != 32))
                    return false;

            // Null children are skipped, but a child with no resource type, or one other than
            // "ХВС" or "ГВС", rejects the whole record.
            foreach (var v in Children)
            {
                if (v != null)
                {
                    if (v.ResursType == null)
                        return false;
                    if (v.ResursType .Name!="ХВС" && v .ResursType .Name !="ГВС")
                        return false;
                    if (v.DeviceType == null)
                    {
                        if (profile == "wc_itelma" || profile == "pulse_counter")
                        {
                            var sx = (dbPowerExtDataContext)DeviceType.Session;
                            // Reuses a "Водосчетчик" type that has an empty Type_Guid from the
                            // parent's session, or creates one in that session if none is found.
                            var ss = sx.Devices_Type.FirstOrDefault(
                                t => t.Name == "Водосчетчик" && string.IsNullOrEmpty(t.Type_Guid));
                            if (ss == null)
                            {
                                ss = new Devices_Type(sx);
                                ss.Name = "Водосчетчик";
                            }
                            v.DeviceType = ss;
                        }
                    }
                       
                }
            }
            return true;
        }
    }
    public class EventsController : ApiController
    {
        /// <summary>
        /// Blocks on .Result to read the body and returns 200 OK whatever the parsed content is.
        /// </summary>
        public object Post()
        {
            var d=Request.Content.ReadAsStringAsync().Result;
            var dd = JsonConvert.DeserializeObject<Dictionary<string, string>>(d);
            return Ok();
        }
    }
}
