/*
 * JSON shapes for the HTTP API. Request bodies {"data":{...}} and report-run requests are read by
 * Newtonsoft. Response objects are written through their DataContract members. Two enums name
 * smart-socket and TUB4 commands.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PowerHttpServer.Models
{
    /// <summary> Запрос вида {"data":{"attributes":{...}}} </summary>
    public class JRequestModel
    {
        public JData Data { get; set; }

        public class JData
        {
            /// <summary>
            /// Every property of the "data" object lands here by name. For example,
            /// {"attributes":{...}} gives one entry, "attributes". The initializer keeps the
            /// dictionary non-null even when no properties arrive.
            /// </summary>
            [JsonExtensionData]
            public Dictionary<string, JToken> data { get; set; } = new Dictionary<string, JToken>();
        }
    }

    public class RunReportModel
    {
        public int Id { get; set; }
        public string Id_device_bind { get; set; }
        public JTicks EntryTime { get; set; }
        public JTicks EndTime { get; set; }

        public class JTicks
        {
            /// <summary>
            /// Nullable, so a missing or null value gives null instead of a conversion error.
            /// </summary>
            public long? Ticks { get; set; }
        }
    }

    public class DownloadId
    {
        /// <summary>
        /// Typed as object, so the id can arrive as either a JSON number or a string.
        /// </summary>
        public object id { get; set; }
        public string file_id { get; set; }
    }

    /// <summary> Ответ запуска отчета: id запуска и id файлов для download </summary>
    [DataContract]
    public class JReportFiles
    {
        [DataMember]
        public JReportData data { get; set; }

        public JReportFiles(int runId, List<string> fileIds)
        {
            // Example: new JReportFiles(5, ["a","b"]) produces data with type "report_files", id 5
            // and attributes {"files":["a","b"]}.
            data = new JReportData { id = runId, attributes = new Dictionary<string, object> { { "files", fileIds } } };
        }

        [DataContract]
        public class JReportData
        {
            [DataMember]
            public string type = "report_files";
            [DataMember]
            public int id;
            [DataMember]
            public Dictionary<string, object> attributes;
        }
    }

    /// <summary>
    /// Holds three values of independent types, serialized as members a, b and c in that order of
    /// declaration.
    /// </summary>
    [DataContract]
    public class ae<T1, T2, T3>
    {
        [DataMember]
        public T1 a;
        [DataMember]
        public T2 b;
        [DataMember]
        public T3 c;

        public ae(T1 a, T2 b, T3 c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }

    /// <summary> Ответ вида { ok, data } </summary>
    [DataContract]
    public class w<T>
    {
        /// <summary>
        /// Starts true and the constructor only sets data, so every instance built here reports ok
        /// unless a caller changes it.
        /// </summary>
        [DataMember]
        public bool ok = true;
        [DataMember]
        public T data;

        public w(T data)
        {
            this.data = data;
        }
    }

    public enum ESmart_Command
    {
        Read_status, Read_params, Write_params, Write_one_param, Write_mode, Write_onoff, Read_onwork, Clear_onwork,
        Read_schedule_crc, Write_scene, Write_schedule, Write_multicast
    }

    public enum ETub4_Command
    {
        Read_regs, Read_params
    }
}
