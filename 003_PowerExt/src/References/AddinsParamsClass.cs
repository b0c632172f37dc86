/*
 * Keeps a list of named, typed add-in parameter definitions for one kind of table, and checks
 * which of them are used inside the ADDIN_PARAMS XML held by records of that kind. Every method
 * reads the storage and the table kind fixed by the constructor, and most return early or return
 * empty when the storage is not connected. A definition counts as used when a child element of
 * some record's ADDIN_PARAMS has a first attribute equal to the definition's name. Removal and
 * cleanup both depend on that test: RemoveParam deletes one definition only if it is unused, and
 * Collaps deletes every unused definition at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Xpo;
// ReSharper disable CheckNamespace

namespace PowerExt.References
{
    public partial class AddinsParamsClass
    {
        /// <summary>
        /// Both arguments are kept for the life of the instance, so one instance always works on a
        /// single table kind.
        /// </summary>
        public AddinsParamsClass(StorageNetExt storage, TableDB t)
        {
            _storage = storage;
            _tableDB = t;
        }

        /// <summary>
        /// Selects the AddinsParams rows by their integer TableDB value, and picks which record set
        /// is searched for ADDIN_PARAMS XML.
        /// </summary>
        private TableDB _tableDB;

        public List<AddinParam> GetParameters()
        {
            if (!_storage.Connected) return null;
            // Returns null rather than an empty list when disconnected. Enum.Parse throws if a
            // stored Type string is not a member name of AddinParamsTypes.
            var par =
                _storage.StorageContext.AddinsParams.Where(param => param.TableDB == (int)_tableDB).Select(
                    s =>
                    new AddinParam
                        {
                            Name = s.Name,
                            Type = (AddinParamsTypes)Enum.Parse(typeof(AddinParamsTypes), s.Type),
                            Id = s.ID
                        }).ToList();
            return par;
        }

        public void AddParameter(AddinParam p)
        {
            // When disconnected nothing is saved and p.Id is left as it was.
            if (!_storage.Connected)return;
            // The row is created in the storage context, and its ID is read only after
            // SubmitChanges has saved it. Writing the ID back into p lets ParamRef find this row
            // by key later.
            var par = new AddinsParams(_storage.StorageContext)
                    {
                        Name = p.Name,
                        Type = p.Type.ToString(),
                        TableDB = (short) _tableDB
                    };
            _storage.StorageContext.SubmitChanges();
            p.Id = par.ID;
        }

        /// <summary>
        /// The members have the implicit values 0 to 3, and those numbers are what is stored in
        /// AddinsParams.TableDB. Reordering or inserting members would change which stored rows
        /// belong to which kind.
        /// </summary>
        public enum TableDB
        {
            Customer,DevicesParams,DevicesTypes,acc_Devices
            
        }

        /// <summary>
        /// Returns false when disconnected. A table kind with no branch here, such as
        /// DevicesParams, always returns true. A parameter is matched by name against the first
        /// attribute of each child element of every record.
        /// </summary>
        public bool CanRemove(AddinParam par)
        {
            if (!_storage.Connected) return false;
            if (_tableDB == TableDB.Customer)
            {
                // All matching records' XML is loaded into memory first, and the name test then
                // runs over that list.
                var obj =
                    _storage.StorageContext.customers.Where(param => param.ADDIN_PARAMS != null).Select(
                        param => param.ADDIN_PARAMS).ToList();
                if (obj.Exists(o => o.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name)))
                    return false;
            } else if(_tableDB == TableDB.DevicesTypes)
            {
                var obj =
                    _storage.StorageContext.Devices_Type.Where(param => param.ADDIN_PARAMS != null).Select(
                        param => param.ADDIN_PARAMS).ToList();
                if (obj.Exists(o => o.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name)))
                    return false;
            } else if (_tableDB == TableDB.acc_Devices)
            {
                var obj =
                    _storage.StorageContext.midera_acc_Devices.Where(param => param.ADDIN_PARAMS != null).Select(
                        param => param.ADDIN_PARAMS).ToList();
                if (obj.Exists(o => o.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name)))
                    return false;
            }
            return true;
        }

        public AddinsParams ParamRef(AddinParam par)
        {

            // An Id above 0 finds the row by key. Otherwise, for example with a definition that
            // was never saved, the row is found by name plus the enum name of Type, which is the
            // same string form AddParameter stores.
            return par.Id > 0
                       ? _storage.StorageContext.AddinsParams.FirstOrDefault(p => p.ID == par.Id)
                       : _storage.StorageContext.AddinsParams.FirstOrDefault(
                           p => p.Name == par.Name && p.Type == par.Type.ToString());
        }


        public void RemoveParam(AddinParam par)
        {
            // CanRemove returns false when disconnected, so this guard also stops any delete
            // without a connection.
            if (!CanRemove(par)) return;
            _storage.StorageContext.Delete(ParamRef(par));
            _storage.StorageContext.SubmitChanges();
        }


        public List<object> RefWithParam(AddinParam par)
        {
            // The result is either empty (disconnected, or DevicesParams) or holds exactly one
            // element, which is itself the list of matching records. For example, with 3 matching
            // customers, ret.Count is 1 and ret[0] is a list of 3.
            var ret = new List<object>();
            if(!_storage.Connected)return ret;
            if (_tableDB == TableDB.Customer)
            {
                var q =
                    _storage.StorageContext.customers.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name));
                ret = new List<object> { q.ToList() };
            }
            else if (_tableDB == TableDB.DevicesTypes)
            {
                var q =
                    _storage.StorageContext.Devices_Type.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name));
                ret = new List<object> { q.ToList() };
            }
            else if (_tableDB == TableDB.acc_Devices)
            {
                var q =
                    _storage.StorageContext.midera_acc_Devices.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => p.FirstAttribute.Value == par.Name));
                ret = new List<object> { q.ToList() };
            }
            return ret;
        }

        public List<Object> RefWithParams(List<AddinParam> par)
        {
            var ret = new List<object>();
            if (!_storage.Connected) return ret;
            if (_tableDB == TableDB.Customer)
            {
                // A record matches if any of its child elements names any parameter in par. An
                // empty par therefore matches nothing, and ret[0] is an empty list.
                var q =
                    _storage.StorageContext.customers.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => par.Exists(p1 => p1.Name == p.FirstAttribute.Value)));
                ret = new List<object> { q.ToList() };
            }
            else if (_tableDB == TableDB.DevicesTypes)
            {
                var q =
                    _storage.StorageContext.Devices_Type.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => par.Exists(p1 => p1.Name == p.FirstAttribute.Value)));
                ret = new List<object> { q.ToList() };
            }
            else if (_tableDB == TableDB.acc_Devices)
            {
                var q =
                    _storage.StorageContext.midera_acc_Devices.Where(
                        param => param.ADDIN_PARAMS != null &&
                                 param.ADDIN_PARAMS.Elements().ToList().Exists(p => par.Exists(p1 => p1.Name == p.FirstAttribute.Value)));
                ret = new List<object> { q.ToList() };
            }
            return ret;
        }

        /// <summary>
        /// Deletes the AddinsParams rows of this table kind whose names no record uses. Example:
        /// with definitions [A, B] and records using only A, ind becomes [true, false] and only B's
        /// row is deleted.
        /// </summary>
        public void Collaps()
        {
            if (!_storage.Connected) return;
            List<AddinParam> list = GetParameters();
            // ind runs parallel to list. ind[i] turns true once list[i]'s name is found in some
            // record.
            var ind = new List<bool>(list.Count);
            for (int i = 0; i < list.Count; i++) ind.Add(false);
            if (_tableDB == TableDB.Customer)
            {
                var q =
               _storage.StorageContext.customers.Where(
                   param => param.ADDIN_PARAMS != null).Select(param => param.ADDIN_PARAMS);
                for (int i = 0; i < list.Count; i++)
                {
                    if (ind[i])continue;
                    ind[i] = q.ToList().Exists(p => p.Elements().ToList().Exists(e => e.FirstAttribute.Value == list[i].Name));
                }
            }
            // No branch covers DevicesParams. For that kind every flag stays false, so every
            // definition of that kind is deleted below.
            if (_tableDB == TableDB.DevicesTypes)
            {
                var q =
               _storage.StorageContext.Devices_Type.Where(
                   param => param.ADDIN_PARAMS != null).Select(param => param.ADDIN_PARAMS);
                for (int i = 0; i < list.Count; i++)
                {
                    if (ind[i]) continue;
                    ind[i] = q.ToList().Exists(p => p.Elements().ToList().Exists(e => e.FirstAttribute.Value == list[i].Name));
                }
            }
            if (_tableDB == TableDB.acc_Devices)
            {
                var q =
               _storage.StorageContext.midera_acc_Devices.Where(
                   param => param.ADDIN_PARAMS != null).Select(param => param.ADDIN_PARAMS);
                for (int i = 0; i < list.Count; i++)
                {
                    if (ind[i]) continue;
                    ind[i] = q.ToList().Exists(p => p.Elements().ToList().Exists(e => e.FirstAttribute.Value == list[i].Name));
                }
            }
            // Each unused name is looked up again by name and table kind, and FirstOrDefault
            // removes only the first matching row.
            for (int i = 0; i < ind.Count; i++)
                if (!ind[i])
                    {
                        AddinsParams par =
                    _storage.StorageContext.AddinsParams.FirstOrDefault(
                        b => b.Name == list[i].Name && b.TableDB == (int) _tableDB);
                        if (par != null) _storage.StorageContext.Delete(par);
                    }

            // A single SubmitChanges saves all deletes together, and it is called even when
            // nothing was deleted.
            _storage.StorageContext.SubmitChanges();
        }
    }
}
