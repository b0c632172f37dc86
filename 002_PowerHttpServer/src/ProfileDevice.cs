/*
 * Binds a LoRa device profile (a LoraProfiles value) to its device type row, resource type and
 * installed device objects, and reads raw frames for that profile. A ProfileDevice is built from a
 * profile and a class-id string. Init then attaches a data context: it loads the matching
 * Devices_Type row, infers the profile from that row's GUID when it starts as nothing, and finds
 * or creates the resource type. NewDevice depends on that state and returns null until Init has
 * run and found a row. GetData and Analize work only on byte arrays: the first cuts a payload and
 * status byte out of a frame, the second picks a profile from a frame's first two bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerExt;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using PowerCommon;

namespace PowerHttpServer
{
    public partial class ProfileDevice
    {
        /// <summary>
        /// Nested ActiveX host whose only member hands a class-id string to the AxHost base
        /// constructor, which takes the class id of the control to host.
        /// </summary>
        private class axSetting : System.Windows.Forms.AxHost
        {
            public axSetting(string clsid) : base(clsid) { }
        }

        /// <summary>
        /// Class-id string of the device type. Lookups upper-case it before comparing, and
        /// NewDevice parses it as a Guid for the COM-created profiles. Init may replace it with the
        /// stored GUID of a pulse counter row.
        /// </summary>
        public string clsid;
        /// <summary>
        /// Devices_Type row matched in Init. It is null before Init and when no row matches, and
        /// NewDevice returns null while it is null.
        /// </summary>
        public Devices_Type devtype;
        /// <summary>
        /// Starts as the constructor argument. Init may replace nothing through SetProfile, and it
        /// selects the branch in every switch below.
        /// </summary>
        public LoraProfiles profile { get; set; }
        /// <summary>
        /// Holds the fixed hex text set by the constructor for five profiles, or an empty string.
        /// It is the only state the copy constructor carries over.
        /// </summary>
        public string DefaultGroupDevAddr { get; set; }
        /// <summary>
        /// Set by Init for the profiles that have a resource type. Otherwise it keeps the null from
        /// the constructor.
        /// </summary>
        public acc_ResursType Resurs { get; set; }

        /// <summary>
        /// Context given to Init. While it is null, NewDevice returns null at its first check.
        /// </summary>
        private dbPowerExtDataContext _db;

        /// <summary>
        /// The two-byte hardware/software code for each profile, as a new array on every read. It
        /// is null for profiles without a code, such as ixlavia_cml, bs or wristband.
        /// </summary>
        public byte[] HWSW
        {
            // Each read allocates a new array, so a caller may change the returned bytes without
            // affecting later reads or other callers.
            get
            {
                switch (profile)
                {
                    case LoraProfiles.ixlavia_nema:
                        return new byte[] { 7, 8 };
                    case LoraProfiles.ixlavia_nema_v2:
                        return new byte[] { 7, 10 };
                    case LoraProfiles.uart_comm_ee1:
                        return new byte[] { 5, 6 };
                    case LoraProfiles.pulse_counter:
                        return new byte[] { 6, 2 };
                    case LoraProfiles.uart_comm_ttr:
                        return new byte[] { 5, 7 };
                    case LoraProfiles.uart_comm_elf:
                        return new byte[] { 6, 3 };
                    case LoraProfiles.uart_comm_neva:
                        return new byte[] { 5, 9 };
                    case LoraProfiles.mfca:
                        return new byte[] { 8, 12 };
                    case LoraProfiles.smart_socket:
                        return new byte[] { 11, 15 };
                    case LoraProfiles.pulse_stk:
                        return new byte[] { 8, 14 };
                    case LoraProfiles.pulse_tub4:
                        return new byte[] { 3, 1 };
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Sets only what needs no database. devtype and Resurs stay null until Init runs against a
        /// context.
        /// </summary>
        public ProfileDevice(LoraProfiles prof, string guid)
        {
            profile = prof;
            clsid = guid;
            devtype = null;
            Resurs = null;
            DefaultGroupDevAddr = string.Empty;
            // ixlavia_cml, ixlavia_nema, ixlavia_nema_v2, wristband and smart_socket get the fixed
            // group address. Every other profile keeps the empty string set just above.
            switch(prof)
            {
                case LoraProfiles.ixlavia_cml:
                case LoraProfiles.ixlavia_nema:
                case LoraProfiles.ixlavia_nema_v2:
                case LoraProfiles.wristband:
                case LoraProfiles.smart_socket:
                    {
                        DefaultGroupDevAddr = "010ED67F";
                        break;
                    }
            }
        }

        /// <summary>
        /// Re-runs the main constructor with the old profile and clsid, then overwrites the
        /// computed DefaultGroupDevAddr with the old instance's value, so a value a caller changed
        /// survives the copy. devtype, Resurs and the context are not copied, so the copy needs its
        /// own Init before NewDevice.
        /// </summary>
        public ProfileDevice(ProfileDevice old):this(old.profile,old.clsid)
        {
            DefaultGroupDevAddr = old.DefaultGroupDevAddr;
        }

        /// <summary>
        /// Must run before NewDevice. It stores the context, resolves devtype and possibly profile
        /// and clsid, and then fills Resurs from the final profile. Resolving the profile first
        /// matters, because the resource switch reads the profile that SetProfile may have just
        /// set.
        /// </summary>
        public void Init(dbPowerExtDataContext db)
        {
            _db = db;
            // Pulse counters try an exact case-insensitive GUID match first, then a suffix match,
            // so a stored GUID that differs only in its first three characters is still found.
            if(profile == LoraProfiles.pulse_counter)
            {
                devtype = _db.Devices_Type.FirstOrDefault(d => d.Type_Guid.ToUpper() == clsid.ToUpper());
                if (devtype == null)
                {
                    // Drops the first three characters. For example, "{ABCDEF" becomes "CDEF", and
                    // any Type_Guid ending in that tail matches. clsid must have at least three
                    // characters here, or Substring throws. str is not upper-cased while Type_Guid
                    // is, so the tail of clsid must already be upper case to match.
                    string str = clsid.Substring(3);
                    devtype = _db.Devices_Type.FirstOrDefault(d => d.Type_Guid.ToUpper().EndsWith(str));
                    // Adopts the stored GUID, upper-cased, so the CLSID that NewDevice writes
                    // matches the database row rather than the caller's string.
                    if (devtype != null) clsid = devtype.Type_Guid.ToUpper();
                }
            }
            else
            {
                // Exact match that ignores letter case on both sides. A miss leaves devtype null,
                // and NewDevice then returns null.
                devtype = _db.Devices_Type.FirstOrDefault(d => d.Type_Guid.ToUpper() == clsid.ToUpper());
                // SetProfile reads devtype.Type_Guid, so it runs only when the lookup above found
                // a row. A GUID without a row, or an unrecognised one, leaves the profile at nothing.
                if (profile == LoraProfiles.nothing && devtype != null) SetProfile();
            }

            // Chooses a resource type by profile. The same find-or-create pattern repeats with
            // three different names.
            switch (profile)
            {
                case LoraProfiles.ixlavia_nema:
                case LoraProfiles.ixlavia_cml:
                case LoraProfiles.ixlavia_nema_v2:
                case LoraProfiles.bs:
                case LoraProfiles.smart_socket:
                case LoraProfiles.wristband:
                    {
                        // The name comparison ignores surrounding spaces and letter case, so a
                        // stored " статистика " also matches.
                        acc_ResursType rt = _db.qit_acc_ResursType.FirstOrDefault(r => r.Name.Trim().ToUpper() == "СТАТИСТИКА");
                        if (rt == null)
                        {
                            // No row was found, so a new object is built with the context and
                            // named. The check at the end of the method saves it.
                            rt = new acc_ResursType(_db);
                            rt.Name = "Статистика";
                        }
                        Resurs = rt;
                        break;
                    }
                case LoraProfiles.uart_comm_neva:
                case LoraProfiles.uart_comm_ee1:
                    {
                        acc_ResursType rt = _db.qit_acc_ResursType.FirstOrDefault(r => r.Name.Trim().ToUpper() == "ЭЛЕКТРОЭНЕРГИЯ");
                        if (rt == null)
                        {
                            rt = new acc_ResursType(_db);
                            rt.Name = "Электроэнергия";
                        }
                        Resurs = rt;
                        break;
                    }
                // pulse_counter and mfca leave Resurs as it was, which is null unless a caller set
                // it. Any profile not listed does the same.
                case LoraProfiles.pulse_counter:
                    {
                        break;
                    }
                case LoraProfiles.pulse_stk:
                case LoraProfiles.uart_comm_ttr:
                case LoraProfiles.uart_comm_elf:
                case LoraProfiles.uart_comm_vte:
                    {
                        acc_ResursType rt = _db.qit_acc_ResursType.FirstOrDefault(r => r.Name.Trim().ToUpper() == "ТЕПЛО");
                        if (rt == null)
                        {
                            rt = new acc_ResursType(_db);
                            rt.Name = "Тепло";
                        }
                        Resurs = rt;
                        break;
                    }
                case LoraProfiles.mfca: break;
            }
            // Only a newly built resource type triggers SubmitChanges. An existing row found by
            // the query causes no save here.
            if(Resurs!=null)
                if (_db.IsNewObject(Resurs))_db.SubmitChanges();
        }

        /// <summary>
        /// Maps the device type GUID to a profile. It is called only when devtype is non-null and
        /// the profile is still nothing.
        /// </summary>
        private void SetProfile()
        {
            // The case labels are upper case, so upper-casing the stored GUID makes the match
            // ignore case. An unmatched GUID leaves the profile at nothing.
            switch (devtype.Type_Guid.ToUpper())
            {
                case "{00B09D69-DF63-4BED-933B-06BCA43B6D43}":
                    profile = LoraProfiles.uart_comm_ee1;
                    break;
                case "{A5F9CF14-035A-457E-9C4D-2EC0D5D16C33}":
                    profile = LoraProfiles.uart_comm_neva;
                    break;
                case "{8264D043-5F1F-4881-88E8-16B762D82E92}":
                    profile = LoraProfiles.uart_comm_ttr;
                    break;
                case "{FD49E6A8-A4A0-4677-876D-3FEA99BA8EDB}":
                    profile = LoraProfiles.uart_comm_elf;
                    break;
                case "{000F1790-6068-4294-B32E-06FC9550CA11}":
                    profile = LoraProfiles.pulse_counter;
                    break;
                case "{0F020AA0-8292-4DEE-9C4E-F148EC1DCD87}":
                    profile = LoraProfiles.bs;
                    break;
                case "{199149C1-09AE-4D68-B72C-C3929B08E3BF}":
                    profile = LoraProfiles.ixlavia_nema_v2;
                    break;
                case "{69015AAB-D6FC-49B1-9136-322F30C7CD63}":
                    profile = LoraProfiles.mfca;
                    break;
                case "{04058D73-AACD-4912-B726-1B9436534C7D}":
                    profile = LoraProfiles.smart_socket;
                    break;
                case "{2023666B-9529-46E5-949B-EA884A0EEF50}":
                    profile = LoraProfiles.pulse_stk;
                    break;
                case "{F5EF0E2E-ADE1-4217-8B77-70CEC7F4E6C3}":
                    profile = LoraProfiles.pulse_tub4;
                    break;
                case "{0341FD43-5FB0-44AF-905A-BD736CF17F50}":
                    profile = LoraProfiles.wristband;
                    break;
                case "{B74E2AA4-3237-49A3-949F-FB99C9155A55}":
                    profile = LoraProfiles.lartech_counter;
                    break;
                case "{BF56CAB0-9867-4CB4-AF0A-3A22A2A45DFA}":
                    profile = LoraProfiles.ixlavia_cml;
                    break;
            }
        }

        /// <summary>
        /// Creates and installs a device of this profile named after the real device.
        /// </summary>
        internal devices NewDevice(acc_RealDevice real, int cnt = 1)
        {
            return NewDevice(real.Name, cnt);
        }

        /// <summary>
        /// Creates a storage device under a lock, installs the driver object for the profile, and
        /// returns the matching devices row. It returns null when Init has not run, when no device
        /// type was found, when storage creation fails, when the profile has no driver, or when
        /// smart_socket, pulse_tub4 or lartech_counter report a failed Init or Install.
        /// </summary>
        internal devices NewDevice(string name, int cnt=1)
        {
            IDevice idev;
            IDeviceObject device=null;
            if (_db == null) return null;
            int devid = 0;
            if(devtype!=null)
            {
                // Device creation runs under a lock on _db.Storage, so callers locking the same
                // object create devices one at a time. A null from CreateDevice ends the method
                // with null.
                lock (_db.Storage)
                {
                    if ((idev = _db.Storage.Devices.CreateDevice()) == null) return null;
                    // The CLSID is stored upper case. Update must come before ID is read, because
                    // the ID is taken from the object after it has been saved.
                    idev.CLSID = clsid.ToUpper();
                    idev.DeviceType = devtype.Name;
                    ((IPowerDataObject)idev).Name = name;
                    ((IPowerDataObject)idev).Update();
                    devid = ((IPowerDataObject)idev).ID;
                }
 
            }
            else return null;
            
            // Each branch builds the driver object for the profile, calls Init with the storage
            // device and then Install. Some branches add their own parameter groups after that.
            switch(profile)
            {
                case LoraProfiles.ixlavia_nema:
                case LoraProfiles.ixlavia_nema_v2:
                    {
                        device = new PowerDeviceNet.Devices.IXLAVIA_LoRa_WAN();
                        device.Init(idev);
                        device.Install();
                        // Adds cnt lamp groups. For example, cnt = 2 gives groups with identifiers
                        // 0 and 1, named "Светильник 1" and "Светильник 2", with 28 parameters in
                        // all. A cnt of zero or less adds none.
                        for (int i = 0; i < cnt; i++)
                        {
                            IParameterGroup gr = idev.ParameterGroups.CreateParameterGroup();
                            // Group order and identifier both equal the loop index.
                            gr.Order=gr.Identifier = 0 + i;
                            ((IPowerDataObject)gr).Name = "Светильник " + (i + 1).ToString();
                            ((IPowerDataObject)gr).Update();
                            // Each group gets fourteen locked parameters with identifiers 0 to 13
                            // and multiplier 1. Dates sit at 2 and 7, a bit mask at 13, and
                            // integers everywhere else. Every Update call saves a parameter before
                            // the next one is created.
                            IParameter p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 0;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "% яркости";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 1;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Температура";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtDate;
                            p.Order = p.Identifier = 2;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Дата/Время ответа светильника";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 3;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Неисправность RTC";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 4;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Неисправность EEPROM";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 5;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Аппаратная ошибка";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 6;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Неисправность светильника";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtDate;
                            p.Order = p.Identifier = 7;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Дата/Время прошивки светильника";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 8;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Минимальная яркость";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 9;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Автоматический режим";
                            ((IPowerDataObject)p).Update();


                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 10;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Корректность конфигурации";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 11;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Количество событий";
                            ((IPowerDataObject)p).Update();

                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtInteger;
                            p.Order = p.Identifier = 12;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Флаг получения времени";
                            ((IPowerDataObject)p).Update();

                            // The last parameter, identifier 13, is the only bit-mask value in the
                            // group.
                            p = gr.Parameters.CreateParameter();
                            p.ParamType = PowerCommon.TParamType.ptNone;
                            p.ValueType = PowerCommon.TValueType.vtBitMask;
                            p.Order = p.Identifier = 13;
                            p.MulKoeff = 1;
                            p.Status = 0;
                            p.IsLocked = true;
                            ((IPowerDataObject)p).Name = "Код изделия/прошивки";
                            ((IPowerDataObject)p).Update();
                        }
                        break;
                    }
                // cml, ee1, pulse_counter, mfca and wristband install a fixed driver class and add
                // nothing after Install.
                case LoraProfiles.ixlavia_cml:
                    {
                        device = new PowerDeviceNet.Devices.mur1001_9CML();
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                case LoraProfiles.uart_comm_ee1:
                    {
                        device = new PowerDeviceNet.Devices.SmartOnLora();
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                case LoraProfiles.uart_comm_ttr:
                case LoraProfiles.uart_comm_neva:
                    {
                        // The driver is created through COM from the class id. new Guid throws if
                        // clsid does not parse, and the created object must implement
                        // IDeviceObject for the cast to give a usable driver.
                        Type t = Type.GetTypeFromCLSID(new Guid(clsid));
                        device = Activator.CreateInstance(t) as IDeviceObject;
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                case LoraProfiles.uart_comm_elf:
                    {
                        Type t = Type.GetTypeFromCLSID(new Guid(clsid));
                        device = Activator.CreateInstance(t) as IDeviceObject;
                        device.Init(idev);
                        device.Install();
                        // After the COM driver's own Install, elf devices get one extra group with
                        // identifiers 0 and 0.
                        IParameterGroup gr = idev.ParameterGroups.CreateParameterGroup();
                        gr.Order = 0;
                        gr.Identifier = 0;
                        ((IPowerDataObject)gr).Name = "Мгновенные значения";
                        ((IPowerDataObject)gr).Update();
                        List<PowerDeviceNet.Parameter> mlist = new List<PowerDeviceNet.Parameter>();
                        // The list order fixes the identifiers: the first entry gets 0 and the
                        // last of the fourteen gets 13.
                        mlist.Add(new PowerDeviceNet.Parameter("Суммарная тепловая энергия ГКал", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Energy, 7, 0.0000001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Суммарный объем теплоносителя м.куб", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Volume, 0, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Дополнительный расходомер 1 м.куб", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Volume, 0, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Дополнительный расходомер 2 м.куб", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Volume, 0, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Дополнительный расходомер 3 м.куб", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Volume, 0, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Дополнительный расходомер 4 м.куб", PowerCommon.TParamType.ptIntegral, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Volume, 0, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Объемный расход м.куб./час", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Discharge, 1, 0.001, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Мощность Ватт", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Power, 0, 100d, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Температура теплоносителя в подающей трубе °C", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Temperature, 0, 0.1d, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Температура теплоносителя в обратной трубе °C", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Temperature, 0, 0.1d, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Наработка Ч.", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Time, 2, 1d, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Код ошибки", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.None, -1, 1, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Время работы с ошибкой Ч.", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.Time, 2, 1, true));
                        mlist.Add(new PowerDeviceNet.Parameter("Метрологический тест", PowerCommon.TParamType.ptCurrent, PowerCommon.TValueType.vtFloat, PowerDeviceNet.MeasuresNames.mgType.None, -1, 1, true));
                        int order = 0;
                        foreach (PowerDeviceNet.Parameter p in mlist)
                        {
                            IParameter pr = gr.Parameters.CreateParameter();
                            IPowerDataObject ipr = (IPowerDataObject)pr;
                            // Names are cut to at most 99 characters. For example, a 120-character
                            // name keeps its first 99 characters, and a 40-character name is kept
                            // whole.
                            ipr.Name = p.Name.Substring(0, Math.Min(99, p.Name.Length)); ;
                            pr.ParamType = p.ParamType;
                            pr.ValueType = p.ValueType;
                            // The post-increment gives the first parameter 0 and then counts up in
                            // list order.
                            pr.Order = pr.Identifier = order++;
                            pr.MulKoeff = p.MultK;
                            pr.Status = 0;
                            pr.IsLocked = p.IsLocked;
                            ipr.Update();
                        }

                        ((IPowerObject)gr).Refresh();
                        break;
                    }
                case LoraProfiles.pulse_counter:
                    {
                        device = new PowerDeviceNet.Devices.MUR1001_5_ADN_Lora();
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                // The light sensor is held in a local variable. device stays null, which nothing
                // after the switch reads.
                case LoraProfiles.bs:
                    {
                        PowerDeviceNet.Devices.LightSensor sensor = new PowerDeviceNet.Devices.LightSensor();
                        sensor.Init(idev);
                        sensor.Install();
                        break;
                    }
                case LoraProfiles.mfca:
                    {
                        device = new PowerDeviceNet.Devices.MFCALora();
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                case LoraProfiles.wristband:
                    {
                        device = new PowerDeviceNet.Devices.Wristband();
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                // These branches check the bool results of Init and Install and return null on
                // false. The storage device created above is left in place.
                case LoraProfiles.smart_socket:
                    {
                        device = new PowerDeviceNet.Devices.SmartSocketLora();
                        if (!device.Init(idev)) return null;
                        if (!device.Install()) return null;
                        break;
                    }
                case LoraProfiles.pulse_stk:
                    {
                        Type t = Type.GetTypeFromCLSID(new Guid(clsid));
                        device = Activator.CreateInstance(t) as IDeviceObject;
                        device.Init(idev);
                        device.Install();
                        break;
                    }
                case LoraProfiles.pulse_tub4:
                    {
                        device = new PowerDeviceNet.Devices.TUB4Lora();
                        if (!device.Init(idev)) return null;
                        if (!device.Install()) return null;
                        break;
                    }
                case LoraProfiles.lartech_counter:
                    {
                        device = new PowerDeviceNet.Devices.LartechLoRa();
                        if (!device.Init(idev)) return null;
                        if (!device.Install()) return null;
                        break;
                    }
                // Profiles without a branch, such as nothing, uart_comm_vte or modbus_lora, return
                // null after the storage device has been created.
                default: return null;
            }
            // Looks up the devices row by the new storage ID. It yields null if the context finds
            // no such row.
            return _db.devices.FirstOrDefault(d => d.DEVICE_ID == ((IPowerDataObject)idev).ID);
        }

        /// <summary>
        /// Cuts the payload and status byte out of a frame. The header length, the status index and
        /// the two-byte tail differ by profile. Profiles whose case only breaks, and profiles not
        /// listed, return an empty array with status 0.
        /// </summary>
        internal byte[] GetData(byte[] dataarray, out byte status)
        {
            List<byte> plist = new List<byte>();
            status = 0;
            // Default length check, equal to the frame length minus 6. For example, a 14-byte
            // frame gives 8. The pulse_counter and uart_comm_elf cases use this value unchanged.
            int mlen = dataarray.Length - 2-2-1 - 1;
            switch(profile)
            {
                case LoraProfiles.ixlavia_nema:
                    {
                        break;
                    }
                case LoraProfiles.uart_comm_neva:
                    {
                        // neva keeps bytes 7 up to the third-last, with status 0. For example, a
                        // 12-byte frame gives mlen 3 and payload bytes 7, 8 and 9. Frames of 9
                        // bytes or fewer give an empty payload.
                        mlen = dataarray.Length - 9;
                        if(mlen>0)
                        {
                            status = 0;
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 6));
                        }

                        break;
                    }
                case LoraProfiles.ixlavia_cml:
                    {
                        // cml reads status at index 5 and keeps bytes 6 up to the third-last. For
                        // example, a 10-byte frame gives mlen 2 and payload bytes 6 and 7.
                        mlen = dataarray.Length - 2 - 2 - 2 - 1 - 1;
                        if (mlen > 0)
                        {
                            status = dataarray[5];
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 5));
                        }
                        break;
                    }
                case LoraProfiles.uart_comm_ee1:
                    {
                        // ee1 reads status at index 3 and keeps bytes 4 up to the third-last. For
                        // example, an 8-byte frame gives mlen 2 and payload bytes 4 and 5.
                        mlen = dataarray.Length - 2 - 2 - 2;
                        if(mlen>0)
                        {
                            status = dataarray[3];
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 3));
                        }
                        break;
                    }
                case LoraProfiles.pulse_counter:
                    {
                        // For example, a 15-byte frame whose first byte is 1 gives mlen 9, and 9 %
                        // 4 = 1, so status comes from index 5 and the payload is bytes 6 to 12. A
                        // 14-byte frame gives mlen 8, a multiple of 4, so status comes from index
                        // 3 and the payload is bytes 4 to 11. A first byte of 0xA always takes the
                        // second form.
                        if (mlen % 4 > 0 && dataarray[0]!=0xA)
                        {
                            status = dataarray[5];
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 5));
                        }
                        else
                        {
                            status = dataarray[3];
                            // In both inner branches the payload starts at index 4 and stops
                            // before the last two bytes.
                            if (dataarray[0] == 0xA)    
                                plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 3));
                            else
                                plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 3));
                        }

                        break;
                    }
                case LoraProfiles.uart_comm_ttr:
                    {
                        break;
                    }
                case LoraProfiles.uart_comm_elf:
                    {
                        // The status is read before the length check, so the frame needs at least
                        // four bytes. The payload, bytes 4 up to the third-last, is taken only
                        // when the frame is longer than 6 bytes.
                        status = dataarray[3];
                        if (mlen > 0)
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 3));
                        break;
                    }
                case LoraProfiles.uart_comm_vte:
                    {
                        break;
                    }
                case LoraProfiles.ixlavia_nema_v2:
                    {
                        break;
                    }
                case LoraProfiles.bs:
                    {
                        break;
                    }
                case LoraProfiles.modbus_lora:
                    {
                        break;
                    }
                case LoraProfiles.mfca:
                    {
                        // mfca keeps everything from index 4 to the end, including the last two
                        // bytes. For example, an 8-byte frame gives bytes 4 to 7.
                        mlen = dataarray.Length - 2 - 2;
                        if (mlen>0)
                            plist.AddRange(dataarray.AsEnumerable().Where<byte>((byte b, int i) => i > 3));
                        break;
                    }
                case LoraProfiles.pulse_stk:
                case LoraProfiles.wristband:
                    {
                        // Payload is bytes 4 up to the third-last. For example, a 10-byte frame
                        // gives bytes 4 to 7, while a 6-byte frame passes the mlen check but
                        // yields an empty payload.
                        mlen = dataarray.Length - 2 - 2;
                        if (mlen > 0)
                            plist.AddRange(dataarray.Take(dataarray.Length - 2).Where<byte>((byte b, int i) => i > 3));
                        break;
                    }
                case LoraProfiles.nothing:
                    {
                        break;
                    }
                case LoraProfiles.smart_socket:
                    {
                        break;
                    }
                case LoraProfiles.pulse_tub4:
                    {
                        break;
                    }
                case LoraProfiles.pulse_lr_as:
                    {
                        break;
                    }
            }
            return plist.ToArray();
        }

        /// <summary>
        /// Infers a profile from the first two bytes of a frame. Frames shorter than two bytes, and
        /// byte pairs that match no test, give nothing.
        /// </summary>
        internal LoraProfiles Analize(byte[] data)
        {
            LoraProfiles prof = LoraProfiles.nothing;
            if (data.Length >= 2)
            {
                // The top bit of the first byte is masked off, so 0x87 0x08 is read as 7,8 and
                // gives ixlavia_nema.
                byte[] hw = new byte[] { (byte)(data[0]&0x7F), data[1] };
                // The tests run in order and the first match wins, so their order decides
                // overlapping pairs.
                if (hw[0] == 0x05 && hw[1] == 0x09)
                {
                    prof = LoraProfiles.ixlavia_cml;
                }
                else if (hw[0] == 7 && hw[1] == 8)
                {
                    prof = LoraProfiles.ixlavia_nema;
                }
                else if (hw[0] == 7 && hw[1] == 10)
                {
                    prof = LoraProfiles.ixlavia_nema_v2;
                }
                else if (hw[0] == 5 && hw[1] == 6)
                {
                    prof = LoraProfiles.uart_comm_ee1;
                }
                else if (hw[0] == 5 && hw[1] == 7)
                {
                    prof = LoraProfiles.uart_comm_ttr;
                }
                else if ((hw[0] == 1 || hw[0] == 3 || hw[0] == 5 || hw[0] == 6) && hw[1] == 3)
                {
                    prof = LoraProfiles.uart_comm_elf;
                }
                else if ((hw[0] == 1 || hw[0] == 2 || hw[0] == 3 || hw[0] == 5 || hw[0] == 6) && (hw[1] == 1 || hw[1] == 2))
                {
                    prof = LoraProfiles.pulse_counter;
                }
                else if (hw[0] == 8 && hw[1] == 14)
                {
                    prof = LoraProfiles.pulse_stk;
                }
            }
            return prof;
        }
    }
}
