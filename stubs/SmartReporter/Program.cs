// Stand-in for the report generator that the program starts by the path in the setting SmartReporterPath
// (SmartReport.Run/CreateReport; the settings dialog offers ReportingConsole.exe): it takes the job JSON
// (report_id, report_name, layout, params, binding, device_id, devices[], begin, end, output) as its argument
// and writes the report file into the folder "output". Errors go to stderr with a non-zero exit code.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartReporter
{
    static class Program
    {
        /// <summary>ReportingConsole.exe "{job JSON}"</summary>
        static int Main(string[] args)
        {
            JObject job;
            try
            {
                // SmartReport passes the JSON as one quoted argument; should it arrive split, the parts are joined back.
                job = JsonConvert.DeserializeObject<JObject>(string.Join(" ", args),
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException e)
            {
                Console.Error.WriteLine("Неверное задание отчета: " + e.Message);
                return 1;
            }
            string output = (string)job?["output"];
            if (string.IsNullOrEmpty(output))
            {
                Console.Error.WriteLine("В задании отчета нет папки вывода (output)");
                return 2;
            }
            Directory.CreateDirectory(output);
            string name = (string)job["report_name"];
            if (string.IsNullOrWhiteSpace(name))
                name = "report_" + job["report_id"];
            string file = Path.Combine(output, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".xml");
            var devices = job["devices"] as JArray ?? new JArray();
            new XDocument(new XElement("report",
                Attr("id", job["report_id"]), Attr("name", job["report_name"]), Attr("params", job["params"]),
                Attr("binding", job["binding"]), Attr("device_id", job["device_id"]),
                Attr("begin", job["begin"]), Attr("end", job["end"]), Attr("created", DateTime.Now.ToString("s")),
                devices.OfType<JObject>().Select(d => new XElement("device",
                    Attr("id", d["id"]), Attr("name", d["name"]), Attr("serial", d["serial"]), Attr("code", d["code"])))))
                .Save(file);
            Console.WriteLine(file);
            return 0;
        }

        static XAttribute Attr(string name, JToken value)
        {
            return value == null || value.Type == JTokenType.Null ? null : new XAttribute(name, (string)value);
        }
    }
}
