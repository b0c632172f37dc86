/*
 * Wraps a us_resource_param link that ties a resource to a daily and an hourly acc_ref_parameter,
 * and exposes it for an admin tree view. TreeParameterItem turns real devices, adapters and
 * parameters into flat nodes whose packed ID and ParentID values form a device, adapter, parameter
 * tree. Callers fill ParametersDataset with these nodes so that Daily and Hourly can map the
 * stored parameters back to nodes. Setting Daily or Hourly keeps both parameters on one real
 * device, updates the cached RealDevice and submits at once through the resource's data context.
 */
using PowerExt;
using System.Collections.Generic;
using System.Linq;

namespace PowerHttpServer.Admin
{
    class LinkedDeviceParameter
    {
        /// <summary>
        /// Device of the currently linked parameters, held only in memory and never written to the
        /// link.
        /// </summary>
        private acc_RealDevice _rdevice = null;
        private List<TreeParameterItem> _parametersList = new List<TreeParameterItem>();

        private us_resource_param _link;
        private acc_Devices _ldevice;
        private acc_AP_Resurs _resurs;
        private user_accounts _user;

        public TreeParameterItem Daily
        {
            get
            {
                if (_link.ParameterDaily == null)
                    return null;
                // Matches on the raw parameter id, which equals a parameter node's ID because
                // parameter nodes carry no level bits; returns null if that node is not in
                // ParametersDataset.
                return _parametersList.FirstOrDefault(p => p.ID == _link.ParameterDaily.id);
            }

            set
            {
                if (value == null)
                {
                    _link.ParameterDaily = null;
                    ((dbPowerExtDataContext)_resurs.Session).SubmitChanges();
                    return;
                }
                var acc = value.ObjectDB as acc_ref_parameter;
                // A daily parameter on another real device drops the hourly one so the pair stays
                // on one device; for example, hourly on device 3 and new daily on device 7 clears
                // hourly.
                if (acc != null && (_link.ParameterHourly != null && _link.ParameterHourly.ref_adapters.real_device.Id_RealDevice != acc.ref_adapters.real_device.Id_RealDevice))
                {
                    _link.ParameterHourly = null;
                }
                // A device or adapter node casts to null here, so choosing one clears the daily
                // link instead of throwing.
                _link.ParameterDaily = value.ObjectDB as acc_ref_parameter;
                // RealDevice is re-pointed only when it differs, so RealDeviceStr follows the
                // chosen parameter.
                if ((_link.ParameterDaily != null) && (_rdevice == null || !(_link.ParameterDaily.ref_adapters.real_device.Id_RealDevice == _rdevice.Id_RealDevice)))
                    this.RealDevice = _link.ParameterDaily.ref_adapters.real_device;
                ((dbPowerExtDataContext)_resurs.Session).SubmitChanges();
            }
        }

        public TreeParameterItem Hourly
        {            
            get
            {
                if(_link.ParameterHourly == null) return null;
                return _parametersList.FirstOrDefault(p => p.ID == _link.ParameterHourly.id);
            }

            set
            {
                if (value == null)
                {
                    _link.ParameterHourly = null;
                    ((dbPowerExtDataContext)_resurs.Session).SubmitChanges();
                    return;
                }
                var acc = value.ObjectDB as acc_ref_parameter;
                // Mirror of the Daily setter: an hourly parameter on another device drops the
                // daily one.
                if (acc!=null && _link.ParameterDaily !=null && _link.ParameterDaily.ref_adapters.real_device.Id_RealDevice != acc.ref_adapters.real_device.Id_RealDevice)
                {
                    _link.ParameterDaily = null;
                }
                _link.ParameterHourly = value.ObjectDB as acc_ref_parameter;
                if ((this._link.ParameterHourly != null) && (this._rdevice == null || this._link.ParameterHourly.ref_adapters.real_device.Id_RealDevice != this._rdevice.Id_RealDevice))
                    this.RealDevice = this._link.ParameterHourly.ref_adapters.real_device;
                ((dbPowerExtDataContext)this._resurs.Session).SubmitChanges();
            }
        }

        public acc_RealDevice RealDevice
        {
            get
            {
                return _rdevice;
            }
            set
            {
                _rdevice = value;
            }
        }

        public string RealDeviceStr
        {
            get
            {
                // Empty string rather than null when no device is known, so display code needs no
                // null check.
                return RealDevice == null ? "" : RealDevice.Name;
            }
        }

        public string DailyStr
        {
            get
            {
                // Builds a device/adapter/parameter path for display, empty when nothing is
                // linked.
                if (_link.ParameterDaily == null)
                    return "";
                else
                    return this._link.ParameterDaily.adapter_parameters.ADAPTER.devices.DEVICE_NAME + "/" + this._link.ParameterDaily.adapter_parameters.ADAPTER.ADAPTER_NAME + "/" + this._link.ParameterDaily.adapter_parameters.PARAMETER_NAME;
            }
        }

        public string HourlyStr
        {
            get
            {
                if (_link.ParameterHourly == null)
                    return "";
                else
                    return this._link.ParameterHourly.adapter_parameters.ADAPTER.devices.DEVICE_NAME + "/" + this._link.ParameterHourly.adapter_parameters.ADAPTER.ADAPTER_NAME + "/" + this._link.ParameterHourly.adapter_parameters.PARAMETER_NAME;
            }
        }

        public string Name
        {
            get
            {
                return this._link.SubResource;
            }
            set
            {
                this._link.SubResource = value;
            }
        }
        
        public List<TreeParameterItem> ParametersDataset
        {
            get
            {
                return this._parametersList;
            }
        }

        /// <summary>
        /// The device is taken from the daily parameter first, falling back to hourly. _resurs is
        /// only set for a non-null link, and every setter submits through it, so other members need
        /// a non-null link.
        /// </summary>
        public LinkedDeviceParameter(user_accounts user, us_resource_param res_param)
        {
            _user = user;
            _link = res_param;
            if (res_param != null)
            {
                if (_link.ParameterDaily != null && _link.ParameterDaily.ref_adapters != null)
                    this.RealDevice = _link.ParameterDaily.ref_adapters.real_device;
                else if (_link.ParameterHourly != null && _link.ParameterHourly.ref_adapters != null)
                    this.RealDevice = _link.ParameterHourly.ref_adapters.real_device;
                this._resurs = this._link.Resource;
            }
        }

        /// <summary>
        /// Deletes through the link's own Session rather than the resource's, then submits
        /// immediately.
        /// </summary>
        public void Delete()
        {
            _link.Delete();
            ((dbPowerExtDataContext)_link.Session).SubmitChanges();
        }
    }

    class TreeParameterItem
    {
        private const uint level0 = 0xC0000000; //(0b11 << 30);
        private const uint level1 = 0x80000000; //(0b10 << 30);
        //если (level[1:0] & 3) == 3, то это указатель на устройстово
        //если (level[1:0] & 3) == 2, то это указатель на адаптер
        //иначе это указатель на параметр
        //Таким образом, младшие 30 бит это id параметра, устройства или адаптера, старшие 2 бита это level
        public uint ID
        {
            get;
            set;
        }

        /// <summary>
        /// Null for device nodes, which are the roots; otherwise the packed ID of the parent device
        /// or adapter.
        /// </summary>
        public uint? ParentID
        {
            get;
            set;
        }

        public object ObjectDB
        {
            get;
            set;
        }

        public string Name
        {
            get
            {
                // Dispatches on the exact runtime type name, so any other type, including a
                // derived one, falls to the default empty name.
                switch (ObjectDB.GetType().Name)
                {
                    case "acc_RealDevice":
                        // The serial number tells apart devices that share a name.
                        return ((acc_RealDevice)ObjectDB).Name + " № " + ((acc_RealDevice)ObjectDB).SERIAL_NUM;
                    case "acc_ref_adapters":
                        return ((acc_ref_adapters)ObjectDB).Name;
                    case "acc_ref_parameter":
                        return ((acc_ref_parameter)ObjectDB).adapter_parameters.PARAMETER_NAME;
                    default: return "";
                }
            }
        }

        public bool Selected
        {
            get;
            set;
        }

        public TreeParameterItem(object obj)
        {
            ObjectDB = obj;
            // An unrecognised type leaves ID at 0 and ParentID null.
            switch (ObjectDB.GetType().Name)
            {
                case "acc_RealDevice":
                    // Example: device 5 gives ID 0xC0000005; its adapter 12 gives ID 0x8000000C
                    // with ParentID 0xC0000005.
                    ID = (uint)(level0 | ((acc_RealDevice)ObjectDB).Id_RealDevice);
                    ParentID = null;
                    break;
                case "acc_ref_adapters":
                    ID = (uint)(level1 | ((acc_ref_adapters)ObjectDB).id_ref_adapters);
                    ParentID = (uint)(level0 | ((acc_ref_adapters)ObjectDB).real_device.Id_RealDevice);
                    break;
                case "acc_ref_parameter":
                    // Parameter nodes use the bare id, which is what the Daily and Hourly getters
                    // compare against.
                    ID = (uint)(((acc_ref_parameter)ObjectDB).id);
                    ParentID = (uint)(level1 | ((acc_ref_parameter)ObjectDB).ref_adapters.id_ref_adapters);
                    break;
            }
        }
    }
}
