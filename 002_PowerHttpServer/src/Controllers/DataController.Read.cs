using System;
using System.Collections.Generic;
using System.Linq;
using PowerExt;
using PowerHttpServer.Models;

namespace PowerHttpServer.Controllers {
    public partial class DataController {
        /// <summary>
        /// Параметры прибора из адаптеров вида архива type; если таких адаптеров нет - из
        /// ближайшего более мелкого архива (AdapsTypes).
        /// </summary>
        private List<acc_ref_parameter> DeviceParameters(acc_RealDevice real, EAdapterType type, out EAdapterType found) {
            found = type;
            foreach(var t in AdapsTypes(type)) {
                var pars = real.acc_ref_adapterss.Where(a => a.AdapterType == t)
                    .SelectMany(a => a.acc_ref_parameters).Where(p => p.adapter_parameters != null).ToList();
                if(pars.Count > 0) {
                    found = t;
                    return pars;
                }
            }
            return new List<acc_ref_parameter>();
        }

        /// <summary>
        /// Значения параметра за [begdate, enddate) по отчетным датам key: показания (последнее за
        /// дату) или, при readings = false, приращения (сумма разностей соседних показаний, первое -
        /// от последнего показания до начала периода).
        /// </summary>
        private static List<ValuesData> ParamValues(adapter_parameters par, DateTime begdate, DateTime enddate, bool readings, Func<DateTime, DateTime> key) {
            var rows = par.data.Where(d => d.KeyIDs.records != null && d.KeyIDs.records.RECORD_TIME < enddate)
                .Select(d => new { time = d.KeyIDs.records.RECORD_TIME, value = d.PARAM_VALUE }).OrderBy(r => r.time).ToList();
            var increments = !readings;
            var result = new List<ValuesData>();
            double? prev = rows.LastOrDefault(r => r.time < begdate)?.value;
            foreach(var r in rows.Where(r => r.time >= begdate)) {
                bool baseline = prev == null;
                double value = r.value - (prev ?? r.value);
                prev = r.value;
                if(increments && baseline)
                    continue;
                var date = key(r.time);
                var v = result.FirstOrDefault(d => d.report_date == date);
                if(v == null) {
                    v = new ValuesData() { report_date = date, value_type = par.VALUE_TYPE };
                    result.Add(v);
                }
                v.real_date = r.time;
                v.value = increments ? v.value + value : r.value;
            }
            return result;
        }

        private static acc_ResursType ParamResurs(acc_ref_parameter p) {
            return p.id_resource_type ?? p.ResursType();
        }

        /// <summary>
        /// Данные прибора точки учета по видам архива: одна модель на параметр.
        /// </summary>
        /// <param name="readings">показания (true) или приращения (false)</param>
        /// <param name="dateOnly">отчетная дата без времени (суточный и месячный архив)</param>
        private IEnumerable<CustomerDataModel> ReadDeviceData(acc_AP_Resurs resurs, acc_Devices device, EAdapterType archiveType, DateTime begdate, DateTime enddate, bool readings, bool dateOnly) {
            var real = device.real_device;
            if(real == null || resurs.Id_ResursType == null)
                yield break;
            EAdapterType found;
            foreach(var p in DeviceParameters(real, archiveType, out found))
                yield return NewCustomerData(resurs, real, p, ParamValues(p.adapter_parameters, begdate, enddate, readings, t => dateOnly ? t.Date : t));
        }

        /// <summary>
        /// Показания прибора на начало и конец периода по суточному архиву: первое показание не
        /// раньше begdate и последнее до enddate.
        /// </summary>
        private IEnumerable<CustomerDataModel> ReadDeviceData(acc_AP_Resurs resurs, acc_Devices device, DateTime begdate, DateTime enddate) {
            var real = device.real_device;
            if(real == null || resurs.Id_ResursType == null)
                yield break;
            EAdapterType found;
            foreach(var p in DeviceParameters(real, EAdapterType.Суточный, out found)) {
                var values = ParamValues(p.adapter_parameters, begdate, enddate, true, t => t);
                yield return NewCustomerData(resurs, real, p, values.Count < 2 ? values : new List<ValuesData> { values.First(), values.Last() });
            }
        }

        private static CustomerDataModel NewCustomerData(acc_AP_Resurs resurs, acc_RealDevice real, acc_ref_parameter p, List<ValuesData> values) {
            var point = resurs.Id_acc_Point;
            return new CustomerDataModel(resurs, ParamResurs(p)) {
                customer_id = point?.Id_cusromer?.CustomerID ?? -1,
                contract = resurs.contract?.Name ?? "",
                device_id = real.Id_RealDevice,
                device_name = real.Name,
                address_id = point?.Id_Adress?.Id_PostAdress ?? -1,
                current = values
            };
        }

        /// <summary>
        /// Данные приборов за период: по каждому параметру прибора значения за интервал
        /// archiveType (начало суток/месяца сдвинуто на stime), при current - только последнее
        /// показание периода.
        /// </summary>
        private object CurrentData(List<acc_RealDevice> devices, DateTime begdate, DateTime enddate, bool increments, EAdapterType archiveType, TimeSpan stime, bool current) {
            var data = new DataModel(begdate, enddate) { increments_data = increments };
            var list = new List<DeviceDataModel>();
            Func<DateTime, DateTime> key = t => {
                var d = TimeInteral(t, stime, archiveType == EAdapterType.Месячный ? EAdapterType.Суточный : archiveType);
                return archiveType == EAdapterType.Месячный ? new DateTime(d.Year, d.Month, 1) : archiveType == EAdapterType.Часовой ? d.Date.AddHours(d.Hour) : d;
            };
            foreach(var real in devices) {
                EAdapterType found;
                foreach(var p in DeviceParameters(real, archiveType, out found)) {
                    var resurs = ParamResurs(p);
                    if(resurs == null)
                        continue;
                    var values = ParamValues(p.adapter_parameters, begdate, enddate, !increments || current, current ? (t => t) : key);
                    var model = new DeviceDataModel(resurs, p.adapter_parameters.PARAMETER_NAME, real) { address_id = real.Post_Address?.Id_PostAdress ?? -1 };
                    model.current = current ? values.Skip(values.Count - 1).ToList() : values;
                    list.Add(model);
                }
            }
            data.data = list;
            return data;
        }
    }
}
