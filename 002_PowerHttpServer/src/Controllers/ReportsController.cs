/*
 * Lists the stored report definitions, builds report files for a user's device binding, and hands
 * those files out one at a time. run builds a SmartReport and registers it under a new in-memory
 * number with the caller's user id, then returns that number with the ids of its files. download
 * checks the number and the owner, serves one file, and drops the run once every file has been
 * served. The registry lives in static collections shared by every request and guarded by a lock
 * on reports, so it lasts only while the process runs. Each data action first rejects sessions
 * without authority.
 */
using Newtonsoft.Json;
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web.Http;
using System.Web.Http.Description;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    [SessionFilter()]
    public class ReportsController : ApiController, ISession
    {
        public SessionClass Session { get; set; }

        /// <summary>
        /// The injected session must be a SessionClass, or the explicit cast throws
        /// InvalidCastException.
        /// </summary>
        public ReportsController(ISessionClass session)
        {
            Session = (SessionClass)session;
        }
        /// <summary>
        /// Preflight answer for get, allowing GET.
        /// </summary>
        [HttpOptions, ResponseType(typeof(void))]
        public dynamic get()
        {

            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }
        
        [HttpOptions, ResponseType(typeof(void))]
        public dynamic run()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }
        /// <summary>
        /// Preflight answer for download.
        /// </summary>
        [HttpOptions, ResponseType(typeof(void))]
        public dynamic download()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }

        [HttpGet]
        public dynamic Get()
        {
            // The expired check comes first, so a session that is neither authorized nor expired
            // gets the invalid-token reply below.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен")); //Unauthorized 401

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен")); //Unauthorized 401
            
            using (dbPowerExtDataContext context = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                try
                {
                    // Each report row becomes a triple of id, name and resource type name. Any
                    // failure in the query returns 400 with the exception message.
                    var r = context.QueryInTransaction<reports>();
                    var list = r.Select(rep => new ae<int,string,string>(rep.ID_REPORT,rep.REPORT_NAME,rep.ID_RESOURCETYPE.Name)) .ToList();
                    return list;
                }
                catch (Exception exc)
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError(exc.Message));
                }
            }

        }
        
        /// <summary>
        /// Maps a run number to its built report. run adds the entry, and download removes it after
        /// the last file is served.
        /// </summary>
        static Dictionary<int, SmartReport> reports = new Dictionary<int, SmartReport>();
        /// <summary>
        /// Maps a run number to the id of the user who started it, stored boxed, and download
        /// compares it with Equals.
        /// </summary>
        static Dictionary<int, object> reportOwners = new Dictionary<int, object>();
        /// <summary>
        /// Ids of the files already handed out, kept until their run is removed.
        /// </summary>
        static HashSet<Guid> downloaded = new HashSet<Guid>();
        /// <summary>
        /// Next run number. It starts at 1, only grows while the process runs, and is read and
        /// increased under the lock.
        /// </summary>
        static int rep_idmax = 1;
        [HttpPost]
        public dynamic run([FromBody] JRequestModel content)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен")); //Unauthorized 401

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен")); //Unauthorized 401
            if (!content.Data.data.ContainsKey("attributes"))
                return Request.CreateResponse(HttpStatusCode.BadRequest,
                  ServerErrorsModel.NewBadRequestError("Нет атрибутов"));
            // Converts the attributes into RunReportModel, which supplies the report id, the
            // binding GUID and the tick values used below.
            var rm= content.Data.data["attributes"].ToObject<RunReportModel>();
            
            using (dbPowerExtDataContext context = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                try
                {
                    var rep = context.GetObjectByKey<reports>(rm.Id);
                    if (rep == null)
                        return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel
                            .NewError("report_id", "Не найден отчет", "Не найден отчет по id = " + rm.Id + " ", HttpStatusCode.NotFound));


                    // The binding id must be a GUID string, or the constructor throws and the
                    // catch returns 400. A binding that belongs to another user gets the same
                    // reply as a missing one.
                    var bins = context.GetObjectByKey<device_binding>(new Guid(rm.Id_device_bind));
                    if (bins == null || bins.ID_DEVICE_USER != Session.SessParam.User.id)
                        return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel
                            .NewError("id_device_bind", "Не найдена привязка", "Не найдена привязка по id = " + rm.Id_device_bind + " ", HttpStatusCode.NotFound));
                    // Takes the real devices whose parent is the binding's real device, and keeps
                    // each id with its entity.
                    var real = context.QueryInTransaction<acc_RealDevice>().
                        Where(r => r.Id_Parent == bins.ID_REALDEVICE.Id_RealDevice).Select(rd => new { dev = rd.Id, real = rd }).ToList();
                    
                    // Joins those ids with acc_Devices so that only ids with a device row remain.
                    // For example, children 5, 6 and 7 with rows for 5 and 7 leave 5 and 7.
                    var l = real.Select(a1=>a1.dev).
                            Join(context.QueryInTransaction<acc_Devices>(), devid => devid, dev1 => dev1.Id_acc_devices, (a, accdev) => new { dev=a,accdev })
                            .Select(accdevice=>accdevice.accdev.Id_acc_devices).ToList();

                    var real1 = real.Where(a => l.Contains(a.dev) ) .Select(a=>a.real);
                    // The period bounds are built from raw tick counts. A missing tick value makes
                    // Value throw, and the catch turns that into 400.
                    var smartrep = SmartReport.CreateReport(context, rep, real1, bins, new DateTime(rm.EntryTime.Ticks.Value), new DateTime(rm.EndTime.Ticks.Value));
                    int id;
                    // The number and both inserts are taken under one lock, so concurrent runs get
                    // distinct numbers and both dictionaries stay in step. For example, with
                    // rep_idmax at 4 this run gets 4 and the next gets 5.
                    lock (reports)
                    {
                        id = rep_idmax;
                        rep_idmax++;
                        reports.Add(id, smartrep);
                        reportOwners.Add(id, Session.SessParam.User.id);
                    }
                    // The reply lists every file id as a string, and the client sends one of them
                    // with the run number to download.
                    return Ok(new JReportFiles(id, smartrep.Select(s => s.FileInfo.Id.ToString()).ToList()));
                }
                catch (Exception exc)
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError(exc.Message));
                }
            }

        }
        /// <summary>
        /// Data-contract holder for a report id, which download fills from the served run's report.
        /// </summary>
        [DataContract]
        struct strctId
        {
            [DataMember]
            public int download_id;
        }
        [HttpPost]
        public dynamic download([FromBody] JRequestModel content)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен")); //Unauthorized 401

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен")); //Unauthorized 401
            if (!content.Data.data.ContainsKey("attributes"))
                return Request.CreateResponse(HttpStatusCode.BadRequest,
                  ServerErrorsModel.NewBadRequestError("Нет атрибутов"));
            // DownloadId carries the run number in id and the wanted file GUID in file_id.
            var dimf = content.Data.data["attributes"].ToObject<DownloadId>();
            
            SmartReport smart;
            var a = new strctId();
            try
            {
                lock (reports)
                {
                    // Lookup, owner check and removal share one lock, so two requests cannot both
                    // take the same file.
                    int repId = Convert.ToInt32(dimf.id);
                    // An id that Convert.ToInt32 cannot convert throws, and like every failure in
                    // this method it comes back as 409.
                    object owner;
                    // Unknown run numbers and runs owned by another user fail in the same way.
                    if (!reportOwners.TryGetValue(repId, out owner) || !Equals(owner, Session.SessParam.User.id))
                        throw new KeyNotFoundException();
                    // Each file of the run is handed out once; the run is removed with its last
                    // file.
                    smart = reports[repId];
                    var fileId = new Guid(dimf.file_id);
                    // HashSet.Add returns false for a file already served, so a second request for
                    // it fails.
                    if (smart.Find(fileId) == null || !downloaded.Add(fileId))
                        throw new KeyNotFoundException();
                    // For example, take a run with files A and B. Serving A keeps the run. Serving
                    // B completes it, so the run, its owner and both ids are dropped, and a later
                    // request for A fails at the owner lookup.
                    if (smart.All(s => downloaded.Contains(s.FileInfo.Id)))
                    {
                        reports.Remove(repId);
                        reportOwners.Remove(repId);
                        downloaded.ExceptWith(smart.Select(s => s.FileInfo.Id));
                    }
                    a.download_id = smart.Report.ID_REPORT;
                }
                // The file is read after the lock is released, through the local smart reference,
                // which stays usable even if the run was just removed.
                var id = new Guid(dimf.file_id);
                var di = smart.Find(id);
                if(di!=null)
                if (di.FileInfo.FileName.EndsWith(".xml"))
                    File.SetAttributes(di.FileInfo.FullName, FileAttributes.Normal);
                var response = Request.CreateResponse(HttpStatusCode.OK);

                // The stream from GetFile becomes the body, sent as an octet-stream attachment
                // named after the file.
                var memoryStream = smart.GetFile(id);

                response.Content = new StreamContent(memoryStream);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");//запись в тело
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = smart.GetFileInfo(id).Name
                };

                
                return response;
            }
            catch(Exception exc)
            {
                // Every failure here, including an unknown, foreign or repeated file, is answered
                // with 409 and the exception message.
                return Request.CreateResponse(HttpStatusCode.Conflict,ServerErrorsModel.NewError(exc.Message));//409
            }
        }
    }
}
