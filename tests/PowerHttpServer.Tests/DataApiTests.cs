/*
 * Seeds two daily-archive meters for each test and checks the meter-data endpoints: readings per
 * day or month, the increments between them, the last reading, and the per-day sum of both meters.
 * Each request posts the device ids as a JSON array and reads the "data" array, which holds one
 * model per device in request order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class DataApiTests
    {
        readonly ServerFixture f;
        readonly int dev1, dev2;
        const string Period = "?begin_date=2025-11-30&end_date=2025-12-03";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own two meters and a
        /// resource type with a unique name.
        /// </summary>
        public DataApiTests(ServerFixture f)
        {
            this.f = f;
            f.EnsureStarted();
            using (var db = Api.Db())
            {
                var rt = new acc_ResursType(db) { Name = "Тепло " + Api.Uid() };
                var a = Device(db, rt, 100, 110, 125, 130, 150);
                var b = Device(db, rt, 10, 20, 40, 70, 80);
                db.CommitChanges();
                dev1 = a.Id_RealDevice; dev2 = b.Id_RealDevice;
            }
        }

        /// <summary>A meter with a daily adapter: its readings at noon of 29.11.2025 and the days after</summary>
        static acc_RealDevice Device(dbPowerExtDataContext db, acc_ResursType rt, params double[] readings)
        {
            // Five readings land at noon from 29.11 to 03.12.2025. The test period 30.11–03.12
            // leaves the 29.11 reading as the base that the first increment starts from.
            var real = new acc_RealDevice(db) { Name = "Теплосчетчик " + Api.Uid(), DeviceType = new Devices_Type(db) { TYPE_NAME = "Теплосчетчик", Type_Guid = Guid.NewGuid().ToString("B") } };
            var adapter = new adapters(db) { ADAPTER_NAME = "Суточный архив" };
            var par = new adapter_parameters(db) { ADAPTER = adapter, PARAMETER_NAME = "Энергия" };
            var refAdapter = new acc_ref_adapters(db) { real_device = real, adapter = adapter, AdapterType = EAdapterType.Суточный };
            new acc_ref_parameter(db) { ref_adapters = refAdapter, adapter_parameters = par, id_resource_type = rt };
            for (int i = 0; i < readings.Length; i++)
            {
                var rec = new records(db) { adapters = adapter, RECORD_TIME = new DateTime(2025, 11, 29, 12, 0, 0).AddDays(i) };
                new data(db) { KeyIDs = new data.KeyIDsStruct { records = rec, adapter_parameters = par }, PARAM_VALUE = readings[i] };
            }
            return real;
        }

        JToken Post(string path, JToken body = null)
        {
            // Without a body it posts both meter ids as strings. The admin token is used for every
            // call.
            return f.Send(HttpMethod.Post, path, f.AdminToken, body ?? new JArray(dev1.ToString(), dev2.ToString())).Json()["data"];
        }

        static double[] Values(JToken model) { return model["current"].Select(v => (double) v["value"]).ToArray(); }

        [Fact]
        public void ByDeviceId_TwoDevices_DailyAndMonthly_ReadingsAndIncrements()
        {
            JToken daily = Post("api/data/bydeviceid" + Period + "&interval=daily");
            Assert.Equal(new[] { dev1, dev2 }, daily.Select(d => (int) d["device_id"]));
            // The daily values are the readings from 30.11 to 03.12; the 29.11 reading of 100 lies
            // before begin_date.
            Assert.Equal(new double[] { 110, 125, 130, 150 }, Values(daily[0]));
            Assert.Equal(new double[] { 20, 40, 70, 80 }, Values(daily[1]));
            // Each increment is the difference from the previous day: 110-100, 125-110, 130-125
            // and 150-130.
            Assert.Equal(new double[] { 10, 15, 5, 20 }, Values(Post("api/data/bydeviceid" + Period + "&increments=true")[0]));

            JToken monthly = Post("api/data/bydeviceid" + Period + "&interval=monthly");
            // There is one value per month: the last November reading in the period (30.11, 110)
            // and the last December one (150).
            Assert.Equal(new double[] { 110, 150 }, Values(monthly[0]));
            // For the second meter, November gives 20-10 = 10 and December gives 80-20 = 60.
            Assert.Equal(new double[] { 10, 60 }, Values(Post("api/data/bydeviceid" + Period + "&interval=monthly&increments=true")[1]));
        }

        [Fact]
        public void ByDeviceIdCurrent_LastReading_Sum_BothDevicesPerDay()
        {
            JToken current = Post("api/data/bydeviceid_current" + Period);
            // Only the latest reading in the period, from 03.12, is returned.
            Assert.Equal(new double[] { 150 }, Values(current[0]));
            Assert.Equal(new double[] { 80 }, Values(current[1]));
            JToken sum = Post("api/data/bydeviceid_sum" + Period);
            // A single model holds the sum of both meters for each day: 110+20, 125+40, 130+70 and
            // 150+80.
            Assert.Equal(new double[] { 130, 165, 200, 230 }, Values(sum.Single()));
        }

        [Fact]
        public void ByDeviceId_NoBodyOrNoBeginDate_400_UnknownDeviceGivesNoData_NoEndDateMeansToday()
        {
            string admin = f.AdminToken;
            // Without a body, and then without a begin_date, the request is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/data/bydeviceid" + Period, admin).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/data/bydeviceid?end_date=2025-12-03", admin, new JArray(dev1.ToString())).StatusCode);
            // An id with no meter yields an empty data array rather than an error.
            Assert.Empty(Post("api/data/bydeviceid" + Period, new JArray("999999")));
            // no end_date: up to today
            Assert.Equal(new double[] { 130, 150 }, Values(Post("api/data/bydeviceid?begin_date=2025-12-02")[0]));
            // Without a token, the data endpoint answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Post, "api/data/bydeviceid" + Period, null, new JArray(dev1.ToString())).StatusCode);
        }
    }
}
