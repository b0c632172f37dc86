/*
 * Exposes the device (entity row) store over Web API to an authorised session. Get passes every
 * distinct row address to Models.Extantion.GetParentTreeByAddress to fill the child groups of a
 * blank root with address_id -1. It then turns each row into a JSON object with its address data
 * and typed params and files it under the group Models.Extantion.FindByAddress returns for the
 * address's parent, or under the root. Delete removes one row by id. Both actions check the
 * session before opening the database.
 */
using PowerExt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using Newtonsoft.Json.Linq;
using Unity.SelfHostWebApiOwin;
using DevExpress.Xpo;

using Newtonsoft.Json;
using PowerHttpServer.Models;

namespace PowerHttpServer.Controllers
{
    [SessionFilter]
    public class LamppostsController : ApiController,ISession
    {
        public SessionClass Session 
        {
          get; set;
        }
        public LamppostsController(SessionClass session)
		{
			Session=session;
		}

        [HttpGet]
        public object Get()
        {
            // An expired token gets its own message, separate from any other failed authority
            // check; both answer 401.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            else if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            else
            {
                JArray ret = new JArray();
                using (var conn = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
                {
                    // Root group: rows without a postal address, or whose address has no parent,
                    // land directly in its devices list.
                    Group first_grp = new Group() { address_id = -1, latitude = 0, longitude = 0 ,name="",type=""};
                    // The group tree is finished before any device is placed, so the lookups in
                    // the second pass search the completed group list.
                    foreach (var adr in conn.QueryInTransaction<new_entities_rows>().Select(r=>r.id_postaddress).Distinct().ToList())
                    {
                        Models.Extantion.GetParentTreeByAddress(first_grp.groups, adr);
                    }
                    foreach (var row in conn.QueryInTransaction<new_entities_rows>())
                    {
                        JObject addr = new JObject {
                                    new JProperty("id",row.id),
                                    new JProperty("name",row.name),
                                    new JProperty("type",row.id_entity_type.name) };
                        var tmp_group = first_grp;
                        // Address fields are added only when the row has an address; a missing
                        // coordinate is written as 0.
                        if (row.id_postaddress != null)
                        {
                            addr.Add(new JProperty("address", row.id_postaddress.FullStringAddress.Trim()));
                            addr.Add(new JProperty("address_id", row.id_postaddress.Id_PostAdress));
                            addr.Add(new JProperty("latitude", row.id_postaddress.Latitude.GetValueOrDefault()));
                            addr.Add(new JProperty("longitude", row.id_postaddress.Longitude.GetValueOrDefault()));
                            if (row.id_postaddress.Parent_Id != null)
                            {
                                tmp_group = Models.Extantion.FindByAddress(first_grp.groups, row.id_postaddress.Parent_Id);
                            }
                            else
                            {
                                tmp_group = first_grp;
                            }
                        }

                        JArray jparams = new JArray();
                        // Each stored value becomes {id, name, type, value}:
                        // addins_params.Utility.GetType maps field_type to a .NET type, whose Name
                        // is emitted and which GetValue also receives.
                        foreach (var n in row.new_entities_valuess)
                        {
                            JObject param = new JObject {
                                                new JProperty("id",n.id_entity_field.id),
                                                new JProperty("name",n.id_entity_field.field_name),
                                                new JProperty("type",addins_params.Utility.GetType(n.id_entity_field.field_type).Name),
                                                new JProperty("value",addins_params.Utility.GetValue(n,addins_params.Utility.GetType(n.id_entity_field.field_type)))
                                            };
                            jparams.Add(param);
                        }
                        addr.Add("params", jparams);
                        
                        tmp_group.devices.Add(addr);
                        // count covers only devices attached directly to this group, not those in
                        // its child groups.
                        tmp_group.count++;
                    }
                    // Round-trips through a JSON string so the DataContract-annotated Group fields
                    // become a JObject, the single element of the returned array.
                    ret.Add(JObject.Parse(JsonConvert.SerializeObject(first_grp)));
                }
                return Ok(ret);
            }
        }

        [HttpDelete]
        public object Delete(int id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            else if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            else
            {
                using (var conn = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
                {
                    // Looks the row up by primary id; when none matches, the answer is 404 and
                    // nothing is removed.
                    var row = conn.QueryInTransaction<new_entities_rows>().Where(p => p.id == id).FirstOrDefault();
                    if (row == null)
                        return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(),"Не найдено","Не найдено заданное устройство",HttpStatusCode.BadRequest));
                    conn.Remove(row);
                    // The removal reaches the database only when SubmitChanges runs, before the
                    // connection is disposed.
                    conn.SubmitChanges();
                }
                return Ok();
            }
        }
    }
}
