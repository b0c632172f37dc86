/*
 * Builds a report by running an external generator process and collects the files it writes.
 * CreateReport passes a JSON job naming the report, binding, devices, period and a fresh output
 * folder. It waits for the process to exit, then lists the folder's files under newly generated
 * ids. Callers then enumerate the files or fetch one by id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PowerExt;

namespace PowerHttpServer
{
    /// <summary>
    /// Отчет, построенный генератором SmartReporterPath: файлы отчета в своей папке.
    /// </summary>
    public partial class SmartReport : IEnumerable<SmartReport.ReportFile>
    {
        /// <summary>
        /// The generator process that Run starts; CreateReport waits on it and reads its exit code.
        /// </summary>
        private System.Diagnostics.Process process;
        private readonly List<ReportFile> files = new List<ReportFile>();

        public reports Report { get; private set; }

        public class ReportFileInfo
        {
            public Guid Id { get; set; }
            public string FileName { get; set; }
            public string FullName { get; set; }
        }

        public class ReportFile
        {
            public ReportFileInfo FileInfo { get; set; }
        }

        /// <summary>
        /// Запускает генератор с заданием в JSon (отчет, привязка, приборы, период, папка вывода),
        /// ждет его завершения и собирает файлы из папки вывода.
        /// </summary>
        public static SmartReport CreateReport(dbPowerExtDataContext context, reports report, IEnumerable<acc_RealDevice> devices, device_binding binding, DateTime begin, DateTime end)
        {
            // The generator is checked before any folder is created.
            var smart = new SmartReport { Report = report };
            if (!smart.Connected)
                throw new Exception("Не найден генератор отчетов " + DravonexPowerHttpServer.SmartReporterPath);
            // Each report gets its own folder under the temp directory, so parallel reports do not
            // mix their files.
            var output = Path.Combine(Path.GetTempPath(), "SmartReport", Guid.NewGuid().ToString());
            Directory.CreateDirectory(output);
            var job = new JObject
            {
                { "report_id", report.ID_REPORT },
                { "report_name", report.REPORT_NAME },
                { "layout", report.REPORT_LAYOUT },
                { "params", report.PARAMS },
                { "binding", binding.ID.ToString() },
                { "device_id", binding.ID_REALDEVICE?.Id_RealDevice },
                { "devices", new JArray(devices.Select(d => new JObject { { "id", d.Id_RealDevice }, { "name", d.Name }, { "serial", d.SERIAL_NUM }, { "code", d.code } })) },
                { "begin", begin },
                { "end", end },
                { "output", output }
            };
            // The whole job is passed to Run as one line of JSON.
            smart.Run(job.ToString(Newtonsoft.Json.Formatting.None));
            smart.process.WaitForExit();
            // Only files directly in the output folder are collected, and each gets a new Guid
            // that is valid only within this instance.
            smart.files.AddRange(Directory.GetFiles(output).Select(f => new ReportFile
            {
                FileInfo = new ReportFileInfo { Id = Guid.NewGuid(), FileName = Path.GetFileName(f), FullName = f }
            }));
            // A non-zero exit code or an empty folder both throw, with the generator's error text
            // when it has any.
            if (smart.process.ExitCode != 0 || smart.files.Count == 0)
                throw new Exception(string.IsNullOrEmpty(smart.Error) ? "Отчет не построен" : smart.Error);
            return smart;
        }

        public ReportFile Find(Guid id)
        {
            // Returns null for an unknown id, so GetFileInfo and GetFile throw on such an id.
            return files.FirstOrDefault(f => f.FileInfo.Id == id);
        }

        public FileInfo GetFileInfo(Guid id)
        {
            return new FileInfo(Find(id).FileInfo.FullName);
        }

        public Stream GetFile(Guid id)
        {
            // The whole file is read into memory, so the returned stream does not hold the file
            // open.
            return new MemoryStream(File.ReadAllBytes(Find(id).FileInfo.FullName));
        }

        public IEnumerator<ReportFile> GetEnumerator()
        {
            return files.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
