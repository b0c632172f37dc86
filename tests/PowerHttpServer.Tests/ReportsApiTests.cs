/*
 * Tests the report endpoints end to end: it seeds a report, its resource type, a device and a
 * binding owned by Admin, then checks the listing. It runs the report through the generator built
 * under stubs, and then through a shell wrapper that yields two files. It checks that each
 * produced file downloads once, and only by its owner. The generator path is a static on the
 * server class that other tests in the collection also see, so the finally block restores it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class ReportsApiTests
    {
        readonly ServerFixture f;
        public ReportsApiTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Wraps attributes as {"data":{"attributes":...}}, the body shape that the run and
        /// download endpoints read.
        /// </summary>
        static JObject Attrs(JObject a) { return new JObject { ["data"] = new JObject { ["attributes"] = a } }; }

        [Fact]
        public void RunAndDownload_OwnerGetsTheFileOnce()
        {
            // u makes the names unique, so the listing assertion finds this run's report among
            // rows left by earlier runs. old keeps the generator path so it can be restored.
            string u = Api.Uid(), old = DravonexPowerHttpServer.SmartReporterPath, script = Path.Combine(Path.GetTempPath(), "report-" + u + ".sh");
            int report;
            Guid binding = Guid.NewGuid();
            using (var db = Api.Db())
            {
                var rep = new reports(db) { REPORT_NAME = "Отчет " + u, REPORT_LAYOUT = "<report page=\"A4\" path=\"c:\\\\r\" />", ID_RESOURCETYPE = new acc_ResursType(db) { Name = "Тепло" }, DATE_CREATED = DateTime.Now, DATE_MODIFIED = DateTime.Now };
                var parent = new acc_RealDevice(db) { Name = "Узел " + u };
                // Binds the device to the Admin account. This is why the later run and download
                // requests made with Root's token are expected to be refused.
                new device_binding(db) { ID = binding, ID_DEVICE_USER = db.QueryInTransaction<user_accounts>().First(a => a.Login == "Admin").id, ID_REALDEVICE = parent };
                db.CommitChanges();
                // The key is read after the commit, once the row has been saved.
                report = rep.ID_REPORT;
            }
            string admin = f.AdminToken, root = f.RootToken;
            // The listing uses short keys: a is the report id, b its name and c the resource type
            // name.
            Assert.Contains(f.Send(HttpMethod.Get, "api/reports", admin).Json(), x => (int) x["a"] == report && (string) x["b"] == "Отчет " + u && (string) x["c"] == "Тепло");
            // The period bounds are sent as objects that carry DateTime ticks.
            var run = Attrs(new JObject
            {
                ["Id"] = report, ["Id_device_bind"] = binding.ToString(),
                ["EntryTime"] = new JObject { ["Ticks"] = new DateTime(2025, 11, 1).Ticks }, ["EndTime"] = new JObject { ["Ticks"] = new DateTime(2025, 12, 1).Ticks }
            });
            try
            {
                // The path climbs four levels from the test output folder into the stubs tree.
                DravonexPowerHttpServer.SmartReporterPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "../../../../stubs/SmartReporter/bin/Debug/ReportingConsole.exe"));
                // Fails at once with a clear cause if the generator has not been built.
                Assert.True(File.Exists(DravonexPowerHttpServer.SmartReporterPath));
                // The reply carries the run id in data.id and the produced file ids in
                // data.attributes.files. Single() also asserts that exactly one file was produced.
                JToken files = f.Send(HttpMethod.Post, "api/reports/run", admin, run).Json()["data"];
                var download = Attrs(new JObject { ["id"] = files["id"], ["file_id"] = files["attributes"]["files"].Single() });

                // Root is refused with Conflict on a file from Admin's run, and Root's attempt
                // does not use up the file for Admin.
                Assert.Equal(HttpStatusCode.Conflict, f.Send(HttpMethod.Post, "api/reports/download", root, download).StatusCode);
                HttpResponseMessage file = f.Send(HttpMethod.Post, "api/reports/download", admin, download);
                Assert.Equal(HttpStatusCode.OK, file.StatusCode);
                // The file name is the report name plus ".xml", with the quotes of the header
                // value trimmed.
                Assert.Equal("Отчет " + u + ".xml", file.Content.Headers.ContentDisposition.FileName.Trim('"'));
                Assert.Contains("Отчет " + u, file.Content.ReadAsStringAsync().Result);
                // A second download by the same owner gets Conflict, so each file is handed out
                // once.
                Assert.Equal(HttpStatusCode.Conflict, f.Send(HttpMethod.Post, "api/reports/download", admin, download).StatusCode);

                // a generator that writes two files: each is downloaded once
                File.WriteAllText(script, "#!/bin/sh\nf=$(mono '" + DravonexPowerHttpServer.SmartReporterPath + "' \"$1\") && cp \"$f\" \"${f%.xml} 2.xml\"\n");
                // Makes the script executable so the server can start it as the generator. The
                // script runs the real generator under mono on the first argument, takes the path
                // it prints, and copies that file to "<name> 2.xml".
                System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
                DravonexPowerHttpServer.SmartReporterPath = script;
                files = f.Send(HttpMethod.Post, "api/reports/run", admin, run).Json()["data"];
                Assert.Equal(2, files["attributes"]["files"].Count());
                foreach (JToken id in files["attributes"]["files"])
                {
                    download = Attrs(new JObject { ["id"] = files["id"], ["file_id"] = id });
                    Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Post, "api/reports/download", admin, download).StatusCode);
                }
                // After the loop, download still holds the last file id, which has already been
                // taken.
                Assert.Equal(HttpStatusCode.Conflict, f.Send(HttpMethod.Post, "api/reports/download", admin, download).StatusCode);

                // An unknown report id gives NotFound. Restoring the id and using Root's token
                // also gives NotFound, and a body without attributes gives BadRequest.
                run["data"]["attributes"]["Id"] = 999999;
                Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Post, "api/reports/run", admin, run).StatusCode);
                run["data"]["attributes"]["Id"] = report;
                Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Post, "api/reports/run", root, run).StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/reports/run", admin, new JObject { ["data"] = new JObject() }).StatusCode);
            }
            finally
            {
                // Runs even when an assertion fails, so no later test starts the shell script.
                DravonexPowerHttpServer.SmartReporterPath = old;
                File.Delete(script);
            }
        }
    }
}
