/*
 * Merges lists of supply or per-device readings into an accumulator list by adding up values that
 * share a report date. Each outer entry is matched to an inner entry by its key fields. If no
 * inner entry matches, a new model is built from the resource type (and device) loaded through the
 * XPO session, then appended. The outer entry's current values are added to the target's current
 * list, or to its children_sum list when children is true, so one accumulator can keep a node's
 * own readings apart from its children's totals.
 */
namespace PowerHttpServer.Controllers
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using PowerExt;
    using PowerHttpServer.Models;
    using DevExpress.Xpo;
    using DevExpress.Xpo.DB;
    internal static class Extantion
    {
        /// <summary>
        /// Entries are matched on supplytype_id plus param. Example: inner holds an entry whose
        /// current is {d1: 5} and outer's matching entry has current {d1: 3, d2: 2}; after the call
        /// inner's current is {d1: 8, d2: 2}. Only the outer entry's current list is read, whatever
        /// children is.
        /// </summary>
        public static void AddSupply(this List<SupplyDataModel> inner, List<SupplyDataModel> outer, Session session, bool children = false)
        {
            foreach (var supply in outer)
            {

                var supply_data = inner.FirstOrDefault(d => d.supplytype_id == supply.supplytype_id && d.param == supply.param);
                if (supply_data == null)
                {
                    var type = session.GetObjectByKey<acc_ResursType>(supply.supplytype_id);
                    supply_data = new SupplyDataModel(type, supply.param);
                    inner.Add(supply_data);
                }
                foreach (var valdata in supply.current)
                {
                    // The target list is picked per value by children, and a bucket is found by
                    // report_date alone, so outer values with equal dates accumulate into one
                    // bucket.
                    var value = children ? supply_data.children_sum.FirstOrDefault(v => v.report_date == valdata.report_date) : supply_data.current.FirstOrDefault(v => v.report_date == valdata.report_date);
                    if (value == null)
                    {
                        // A new date bucket copies report_date and real_date from the first outer
                        // value seen for that date and starts at zero before the addition below.
                        value = new ValuesData() { report_date = valdata.report_date, real_date = valdata.real_date };
                        if (children)
                            supply_data.children_sum.Add(value);
                        else
                            supply_data.current.Add(value);
                    }
                    value.value += valdata.value;
                }
            }
        }

        /// <summary>
        /// Works like the supply overload, but the key also includes device_id, and new entries
        /// carry the device loaded by that id. Here children has no default.
        /// </summary>
        public static void AddSupply(this List<DeviceDataModel> inner, List<DeviceDataModel> outer, Session session, bool children)
        {
            foreach (var supply in outer)
            {
                var supply_data = inner.FirstOrDefault(d => d.device_id == supply.device_id && d.supplytype_id == supply.supplytype_id && d.param == supply.param);
                if (supply_data == null)
                {
                    var type = session.GetObjectByKey<acc_ResursType>(supply.supplytype_id);
                    var real = session.GetObjectByKey<acc_RealDevice>(supply.device_id);
                    supply_data = new DeviceDataModel(type, supply.param, real);
                    inner.Add(supply_data);
                }
                foreach (var valdata in supply.current)
                {
                    var value = children ? supply_data.children_sum.FirstOrDefault(v => v.report_date == valdata.report_date) : supply_data.current.FirstOrDefault(v => v.report_date == valdata.report_date);
                    if (value == null)
                    {
                        value = new ValuesData() { report_date = valdata.report_date, real_date = valdata.real_date };
                        if (children)
                            supply_data.children_sum.Add(value);
                        else
                            supply_data.current.Add(value);
                    }
                    value.value += valdata.value;
                }
            }
        }
    }
}
