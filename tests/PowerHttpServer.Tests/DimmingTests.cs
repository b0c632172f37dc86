using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using PowerHttpServer.Models;
using Xunit;
using MeterSchedule = PowerHttpServer.Controllers.Schedule;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class DimmingTests
    {
        readonly ServerFixture f;
        public DimmingTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void DimmingTimer_SendsBandOfSensorAverageThroughQueue()
        {
            string dev = LoraHelp.NewAddr();
            DateTime from = DravonexPowerHttpServer.TimeQueueFrom, to = DravonexPowerHttpServer.TimeQueueTo;
            bool use = DravonexPowerHttpServer.UseLightness;
            LightnessDimming[] bands = DravonexPowerHttpServer.SetLightnessDimming;
            var seen = new List<ActivityEventArgs>();
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            f.Server.OnActivityChange += h;
            try
            {
                // Night: the queue window opened an hour ago and closed two hours before that.
                DravonexPowerHttpServer.TimeQueueFrom = DateTime.Now.AddHours(-1);
                DravonexPowerHttpServer.TimeQueueTo = DateTime.Now.AddHours(-3);
                DravonexPowerHttpServer.SetLightnessDimming = new[] { new LightnessDimming(100, 0, 30), new LightnessDimming(60, 30, 50) };
                DravonexPowerHttpServer.LightnessWork.Start(DravonexPowerHttpServer.LightnessWait);
                DravonexPowerHttpServer.LightnessWork.Controllers.Add(new LightnessItem(DateTime.Now, dev, new List<float> { 40, 42, 41, 39 }));
                DravonexPowerHttpServer.UseLightness = true;
                f.Server.StartDimming();
                Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
                Assert.StartsWith("070A033C", (string)LoraHelp.Downlinks(f, dev)[0]["body"]["data"]);
                Assert.Equal(2, (int)LoraHelp.Downlinks(f, dev)[0]["body"]["port"]);
                Assert.Contains(f.Lora.MulticastChannels, c => (string)c["devaddr"] == dev);
                lock (seen)
                    Assert.Contains(seen, e => e.DevAddr == dev && e.Data.StartsWith("Рассчитанная сред. освещ"));
            }
            finally
            {
                DravonexPowerHttpServer.UseLightness = use;
                f.Server.StartDimming();
                DravonexPowerHttpServer.TimeQueueFrom = from;
                DravonexPowerHttpServer.TimeQueueTo = to;
                DravonexPowerHttpServer.SetLightnessDimming = bands;
                f.Server.OnActivityChange -= h;
            }
        }

        [Fact]
        public void MotionSens_StartAction_SendsManualModeAndFullDimmThroughQueue()
        {
            string dev = LoraHelp.NewAddr();
            IDictionary<string, object> lamp = new ExpandoObject();
            lamp["mac"] = dev;
            lamp["wait"] = 30;
            MotionSens.StartAction("MS" + dev, new List<dynamic> { lamp });
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 2));
            string[] data = LoraHelp.Downlinks(f, dev).Select(d => (string)d["body"]["data"]).ToArray();
            Assert.Contains(data, d => d.StartsWith("070A0500"));
            Assert.Contains(data, d => d.StartsWith("070A0364"));
        }

        [Fact]
        public void MeterSchedule_PadsMonthsWithLastEvent_SendsOnlyChangedMonths()
        {
            var lines = new List<string>();
            for (DateTime d = new DateTime(1980, 1, 1); d.Year == 1980; d = d.AddDays(1))
            {
                lines.Add(d.ToString("yyyy-MM-dd") + ";18:30;вкл;75%");
                lines.Add(d.ToString("yyyy-MM-dd") + ";06:15;выкл;0%");
            }
            var s = new MeterSchedule(lines.ToArray());
            Assert.False(s.hasError, s.Error);
            Assert.Equal(2, s.events_on_day);
            // January: 31 days of 6 bytes; February: 29 days, then two slots of its last event (minutes, hours, dimm/10).
            Assert.Equal(new byte[] { 15, 6, 0, 15, 6, 0 }, s.ConvertToArray().Skip(186 + 29 * 6).Take(6).ToArray());
            ushort[] crcs = (ushort[])s.month_crc.Clone();
            crcs[0]++;
            var items = s.PrepareMessages("0A000001", crcs).ToArray();
            Assert.Equal(7, items.Length);
            Assert.Contains("\"data\":\"070A3002", items[0].RequestData);
            Assert.Contains("\"data\":\"070A32E101", items[1].RequestData);
            Assert.Contains("\"data\":\"070A32E11D", items[5].RequestData);
            Assert.Equal(3, items[6].Port);
            Assert.Contains("\"data\":\"070A31", items[6].RequestData);
            Assert.Contains("10 строк", new MeterSchedule(lines.Take(10).ToArray()).Error);
        }

        [Fact]
        public void Tub4_ReadParamsGoesThroughQueue_AnswerCompletesIt()
        {
            string dev = LoraHelp.NewAddr();
            Assert.True(Tub4Model.SendCommand(dev, ETub4_Command.Read_params, 0));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            Assert.StartsWith("030101000700", (string)LoraHelp.Downlinks(f, dev)[0]["body"]["data"]);
            f.Lora.PostUplink(dev, 3, "0301070000");
            Assert.True(LoraHelp.WaitFor(() => !DravonexPowerHttpServer.CurrentQueue.ToArray().Any(q => q.DevAddr == dev)));
        }
    }
}
