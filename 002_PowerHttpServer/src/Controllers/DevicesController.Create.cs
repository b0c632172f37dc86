/*
 * Builds new metering devices from JSON and writes them to the database. FillDevice turns one JSON
 * object into a realStru tree, recursing into "children" and resolving the device type, resource
 * type and address against the context. CreateDev then finds the profile for the device type and
 * rejects duplicate serials or devaddrs. It creates the parent acc_RealDevice and its profile
 * device, saves, and then adds one child device per channel. NextLevel separately reports the name
 * of the address level below a given address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;

namespace PowerHttpServer.Controllers
{
    public partial class DevicesController
    {
        /// <summary>
        /// Разбор JSon устройства: serial, code|devaddr, name, type (id, guid или имя типа),
        /// address (id или массив id от корня, берется последний найденный), appkey, appskey,
        /// nwkskey, profile, flat, product_date, check_date, resurs_type, value, children[]
        /// </summary>
        private realStru FillDevice(JObject jobj, dbPowerExtDataContext db)
        {
            var real = new realStru();
            if (jobj == null)
                return real;
            // Property names are matched case-insensitively, because the JSON name is lowered and
            // compared with a lowercase key; a missing property gives null.
            Func<string, string> str = n => jobj.Properties().FirstOrDefault(p => p.Name.ToLower() == n)?.Value?.ToString();
            real.SERIAL_NUM = str("serial");
            real.code = str("code") ?? str("devaddr");
            // The name falls back to the serial and then to code, so a device with only a devaddr
            // is named by that devaddr.
            real.Name = str("name") ?? real.SERIAL_NUM ?? real.code;
            real.appkey = str("appkey");
            real.appskey = str("appskey");
            real.nwkskey = str("nwkskey");
            real.profile = str("profile");
            real.Flat = str("flat");
            DateTime date;
            if (DateTime.TryParse(str("product_date"), out date)) real.PRODUCT_DATE = date;
            if (DateTime.TryParse(str("check_date"), out date)) real.CHECK_DATE = date;
            float value;
            if (float.TryParse(str("value"), out value)) real.Value = value;
            var type = str("type");
            if (!string.IsNullOrEmpty(type))
            {
                int typeId;
                // A purely numeric type is looked up by ID only; any other text matches the type
                // GUID or type name, ignoring case.
                bool isId = int.TryParse(type, out typeId);
                real.DeviceType = db.Devices_Type.FirstOrDefault(t => isId ? t.ID == typeId :
                    (t.Type_Guid ?? "").ToUpper() == type.ToUpper() || (t.TYPE_NAME ?? "").ToUpper() == type.ToUpper());
            }
            var resurs = str("resurs_type");
            if (!string.IsNullOrEmpty(resurs))
            {
                int resId;
                bool isId = int.TryParse(resurs, out resId);
                real.ResursType = db.qit_acc_ResursType.FirstOrDefault(r => isId ? r.Id_Resurs == resId : r.Name == resurs);
            }
            var address = jobj.Properties().FirstOrDefault(p => p.Name.ToLower() == "address")?.Value;
            // A scalar address becomes a one-item list, so both forms are handled by the same loop
            // below.
            var adrIds = address is JArray ? address.Select(a => (int?)a).ToList() : new[] { address == null ? null : (int?)address }.ToList();
            // Each id that exists replaces the previous address, and a missing id keeps the last
            // one found; for [1, 5, 99] with 99 absent, the device gets address 5.
            foreach (var adrId in adrIds.Where(a => a.HasValue))
                real.Post_Address = db.GetObjectByKey<acc_PostAdress>(adrId.Value) ?? real.Post_Address;
            var children = jobj.Properties().FirstOrDefault(p => p.Name.ToLower() == "children")?.Value as JArray;
            if (children != null)
                foreach (var child in children.OfType<JObject>())
                {
                    var ch = FillDevice(child, db);
                    // A child without its own address inherits the parent's address as resolved
                    // above.
                    if (ch.Post_Address == null) ch.Post_Address = real.Post_Address;
                    real.Children.Add(ch);
                }
            return real;
        }

        /// <summary>
        /// Записать устройство в БД: acc_RealDevice, устройство STG профиля и его привязки;
        /// дочерние приборы (каналы) - acc_RealDevice с Id_Parent на каналах того же устройства STG.
        /// </summary>
        /// <returns>DeviceModel или ответ с ошибкой</returns>
        private object CreateDev(dbPowerExtDataContext db, realStru real)
        {
            // The profile is matched by the device type's GUID, ignoring case; a type with no GUID
            // matches only a profile whose clsid is empty.
            var profile = DravonexPowerHttpServer.profiles.FirstOrDefault(p => p.clsid.ToUpper() == (real.DeviceType.Type_Guid ?? "").ToUpper());
            if (profile == null)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Неизвестный тип", "Нет профиля для типа устройства", HttpStatusCode.BadRequest));
            // Init runs on a new ProfileDevice built from the shared entry, not on the entry held
            // in the profiles list.
            profile = new ProfileDevice(profile);
            profile.Init(db);
            // Either a matching serial or a matching devaddr rejects the request; empty values are
            // not checked.
            if (!string.IsNullOrEmpty(real.SERIAL_NUM) && db.qit_acc_RealDevice.Any(r => r.SERIAL_NUM == real.SERIAL_NUM) ||
                !string.IsNullOrEmpty(real.code) && db.qit_acc_RealDevice.Any(r => r.code == real.code))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError(real.SERIAL_NUM ?? real.code, "Устройство существует", "Устройство с таким серийным номером или devaddr уже есть", HttpStatusCode.BadRequest));
            var dev = NewReal(db, real, null);
            // At least one channel is requested; with three children, the profile device gets
            // three channels.
            var stg = profile.NewDevice(dev, Math.Max(1, real.Children.Count));
            if (stg != null)
            {
                dev.device = stg;
                // If the parent's links fail, all pending changes are dropped and nothing is
                // saved.
                if (!profile.References(dev, stg, 0, real.Post_Address))
                {
                    db.DropChanges();
                    return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError(real.SERIAL_NUM ?? real.code, "Ошибка создания", "Не созданы привязки устройства", HttpStatusCode.InternalServerError));
                }
            }
            // The parent is saved before the children are created, because NewReal reads the
            // parent's Id_RealDevice for each child's Id_Parent.
            db.SubmitChanges();
            // Children take channels 1, 2 and so on, while the parent took channel 0. Their
            // References results are not checked.
            for (int i = 0; i < real.Children.Count; i++)
            {
                var child = NewReal(db, real.Children[i], dev);
                if (stg != null)
                {
                    child.device = stg;
                    profile.References(child, stg, i + 1, real.Post_Address);
                }
            }
            db.SubmitChanges();
            return new DeviceModel(dev, dev.Post_Address?.acc_Points.FirstOrDefault());
        }

        private static acc_RealDevice NewReal(dbPowerExtDataContext db, realStru real, acc_RealDevice parent)
        {
            return new acc_RealDevice(db)
            {
                Name = real.Name,
                SERIAL_NUM = real.SERIAL_NUM,
                code = real.code,
                DeviceType = real.DeviceType,
                Post_Address = real.Post_Address,
                PRODUCT_DATE = real.PRODUCT_DATE,
                CHECK_DATE = real.CHECK_DATE,
                Id_Parent = parent?.Id_RealDevice
            };
        }

        /// <summary> Уровень адресов, следующий за уровнем адреса (по дочерним адресам или справочнику уровней) </summary>
        private string NextLevel(acc_PostAdress adr)
        {
            // The level is taken from the first child address that has one.
            var level = adr.acc_PostAdressCollection.Select(a => a.LevelType_Id).FirstOrDefault(l => l != null);
            // With no children carrying a level, the level table is searched by this address's own
            // LevelType_Id; otherwise the result is an empty string.
            if (level == null && adr.LevelType_Id != null)
                level = ((dbPowerExtDataContext)adr.Session).qit_acc_LevelType.FirstOrDefault(l => l.LevelType == adr.LevelType_Id);
            return level == null ? "" : level.Name;
        }
    }
}
