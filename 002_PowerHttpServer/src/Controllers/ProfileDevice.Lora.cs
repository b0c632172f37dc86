/*
 * Links devices to the Lora server and to the database for a device profile. PrepareMulticast
 * makes sure a group channel exists for a devaddr and registers one with fresh random keys if none
 * does. FindDevice finds a meter's channel devices by the ID stored in their INI-style
 * DEVICE_DATA. References creates the adapter and parameter link rows between a channel device and
 * a meter; device creation uses it after NewDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerCommon;
using PowerExt;

namespace PowerHttpServer
{
    public partial class ProfileDevice
    {
        /// <summary>
        /// Подготовить групповой (multicast) канал devaddr на Lora-сервере: если его нет - создать
        /// со случайными ключами для профиля устройства.
        /// </summary>
        public bool PrepareMulticast(string devaddr)
        {
            // Without a digest or a devaddr, nothing is created and the call reports failure.
            var digest = DravonexPowerHttpServer.digest;
            if (digest == null || string.IsNullOrEmpty(devaddr))
                return false;
            // An existing channel is reused, so repeated calls do not change its keys.
            if (digest.GetMulticasts(devaddr).Any())
                return true;
            var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
            // Each key is 16 random bytes, sent as 32 hex characters.
            byte[] appskey = new byte[16], nwkskey = new byte[16];
            rng.GetBytes(appskey);
            rng.GetBytes(nwkskey);
            return digest.SetMulticast(new Multicast
            {
                DevAddr = devaddr,
                AppsKey = BitConverter.ToString(appskey).Replace("-", ""),
                NwksKey = BitConverter.ToString(nwkskey).Replace("-", ""),
                Profiles = new[] { profile },
                DevEUI = "02010101" + devaddr
            });
        }

        /// <summary>
        /// Устройства STG каналов прибора real (по DEVICE_DATA [PROPERTIES] ID=серийный-канал),
        /// индекс в массиве - номер канала - 1. null - нет подключения или нет серийного номера.
        /// </summary>
        public devices[] FindDevice(Device loraDev, acc_RealDevice real, dbPowerExtDataContext db)
        {
            if (db == null || !db.IsConnected || real == null || string.IsNullOrEmpty(real.SERIAL_NUM))
                return null;
            // The serial is trimmed, so "A1 " gives the prefix "A1-" and matches IDs such as
            // "A1-1" and "A1-3".
            var prefix = real.SERIAL_NUM.Trim() + "-";
            var found = new Dictionary<int, devices>();
            // Contains is only a coarse filter in the query; the exact ID check is done after
            // loading each device's DEVICE_DATA.
            foreach (var dev in db.devices.Where(d => d.DEVICE_DATA != null && d.DEVICE_DATA.Contains(prefix)).ToList())
            {
                var ini = new IniFile();
                ini.Load(dev.DEVICE_DATA);
                var id = ini.GetSection("PROPERTIES")?.GetKey("ID")?.Value;
                int num;
                // Only positive channel numbers count; if two devices share a number, the later
                // one replaces the earlier one.
                if (id != null && id.StartsWith(prefix) && int.TryParse(id.Substring(prefix.Length), out num) && num > 0)
                    found[num] = dev;
            }
            // The array size is the highest channel number, so gaps stay null; for channels 1 and
            // 3, the result is [dev1, null, dev3].
            var result = new devices[found.Count == 0 ? 0 : found.Keys.Max()];
            foreach (var kv in found)
                result[kv.Key - 1] = kv.Value;
            return result;
        }

        /// <summary>
        /// Привязать адаптеры и параметры устройства STG dev (канал index) к прибору real; адрес tp
        /// ставится прибору без адреса.
        /// </summary>
        public bool References(acc_RealDevice real, devices dev, int index, acc_PostAdress tp)
        {
            if (real == null || dev == null)
                return false;
            var db = real.Session;
            // An address that is already set is never overwritten.
            if (real.Post_Address == null && tp != null)
                real.Post_Address = tp;
            foreach (adapters adapter in dev.adapters)
            {
                // Existing adapter links are reused, so calling this again for the same device
                // adds only what is missing.
                var refAdapter = real.acc_ref_adapterss.FirstOrDefault(a => a.adapter == adapter);
                if (refAdapter == null)
                    refAdapter = new acc_ref_adapters(db)
                    {
                        real_device = real,
                        adapter = adapter,
                        Name = adapter.ADAPTER_NAME,
                        logical_id = adapter.ADAPTER_LOGICAL_ID,
                        code = index.ToString()
                    };
                foreach (adapter_parameters par in adapter.adapter_parameters)
                    if (!refAdapter.acc_ref_parameters.Any(p => p.adapter_parameters == par))
                        new acc_ref_parameter(db)
                        {
                            // The new parameter is not kept in a local; it stays reachable only
                            // through the session it was created with and its ref_adapters link.
                            ref_adapters = refAdapter,
                            adapter_parameters = par,
                            logical_id = par.LOGICAL_ID,
                            id_resource_type = Resurs
                        };
            }
            return true;
        }
    }
}
