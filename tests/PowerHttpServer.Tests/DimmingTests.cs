/*
 * Drives the street-light dimming logic. Light and motion sensor uplinks posted through the
 * network server fixture turn into lamp downlinks. The lightness worker ramps a lamp towards a set
 * dimming. A meter schedule is packed into bytes and split into messages, and a Tub4 command
 * passes through the send queue. Most tests write the settings file at SavedSettings.Cfg, call
 * LoadSettings, and set static DravonexPowerHttpServer fields such as the queue window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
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
        public void SensorUplinks_LightLevelsDimTheirLampsAtTheNextTick_MotionBoostsItsLamps_UnknownChangesNothing()
        {
            string light1 = LoraHelp.NewAddr("0C"), light2 = LoraHelp.NewAddr("0C"), motion = LoraHelp.NewAddr("0D"), unknown = LoraHelp.NewAddr("0E");
            string lamp1 = LoraHelp.NewAddr(), lamp2 = LoraHelp.NewAddr(), lamp3 = LoraHelp.NewAddr();
            // Every activity event raised during the test is collected; adding and the later read
            // take the same lock.
            var seen = new List<ActivityEventArgs>();
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            f.Server.OnActivityChange += h;
            using (new SavedSettings(f))
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SavedSettings.Cfg));
                    // The light sensors light1 and light2 each control one lamp; the motion sensor
                    // controls lamp3 with a wait of 30.
                    File.WriteAllText(SavedSettings.Cfg, new JObject
                    {
                        ["UseLightnessBS"] = true, ["UseMotionSens"] = true,
                        ["LightnessMAC"] = new JArray(new JObject { ["ls"] = light1, ["macs"] = new JArray(lamp1) }, new JObject { ["ls"] = light2, ["macs"] = new JArray(lamp2) }),
                        ["MotionMAC"] = new JArray(new JObject { ["ls"] = motion, ["macs"] = new JArray(new JObject { ["mac"] = lamp3, ["wait"] = 30 }) })
                    }.ToString());
                    f.Server.LoadSettings();
                    // Both light sensors are registered in the digest with the bs profile. The
                    // unknown sensor is left out, so its uplink must change nothing.
                    foreach (string sensor in new[] { light1, light2 })
                        Assert.True(DravonexPowerHttpServer.digest.SetDevice(new Device { DevAddr = sensor, DevEUI = "EE" + sensor, Profile = LoraProfiles.bs }));
                    // Night: the queue window opened an hour ago and closed two hours before that.
                    DravonexPowerHttpServer.TimeQueueFrom = DateTime.Now.AddHours(-1);
                    DravonexPowerHttpServer.TimeQueueTo = DateTime.Now.AddHours(-3);
                    // a TimeQueueFrom later than the one the queue worker started its day with begins a new day
                    // within its next loop (1 s), which empties the queue: let that pass before anything is queued
                    Thread.Sleep(2500);
                    // Two bands are set. The averages expected below, 20 for light1 and 40 for
                    // light2, lie in different bands, so two different group downlinks are
                    // expected.
                    DravonexPowerHttpServer.SetLightnessDimming = new[] { new LightnessDimming(100, 0, 30), new LightnessDimming(60, 30, 50) };
                    DravonexPowerHttpServer.UseLightness = true;
                    // Dimming is restarted with the new bands, and WaitFor confirms the lightness
                    // worker is running before any uplink is posted.
                    f.Server.StopDimming();
                    f.Server.StartDimming();
                    Assert.True(LoraHelp.WaitFor(() => DravonexPowerHttpServer.LightnessWork.Working));

                    // light1 gets two readings, so its value is an average; the activity events
                    // must report 20 for it.
                    foreach (string data in new[] { "0012", "0016" })
                        Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(light1, 2, data));
                    Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(light2, 2, "0028"));
                    Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(unknown, 2, "0028"));
                    Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(motion, 2, "01"));
                    // The motion uplink alone must yield two downlinks to lamp3, each checked only
                    // by its leading bytes.
                    Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, lamp3).Length == 2));
                    string[] boost = LoraHelp.Downlinks(f, lamp3).Select(d => (string)d["body"]["data"]).ToArray();
                    Assert.Contains(boost, d => d.StartsWith("070A0500"));
                    Assert.Contains(boost, d => d.StartsWith("070A0364"));

                    // the next tick: each sensor's band goes to its lamps through the light-sensor group 010ED67F
                    int sent = LoraHelp.Downlinks(f, "010ED67F").Length;
                    // A second StartDimming is the next tick. Counting the group downlinks
                    // beforehand lets only the new ones be compared, and they are sorted because
                    // the two sensors may be sent in either order.
                    f.Server.StartDimming();
                    Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, "010ED67F").Length == sent + 2));
                    string[] dimms = LoraHelp.Downlinks(f, "010ED67F").Skip(sent).Select(d => ((string)d["body"]["data"]).Substring(0, 8)).ToArray();
                    Assert.Equal(new[] { "070A033C", "070A0364" }, dimms.OrderBy(d => d));
                    lock (seen)
                    {
                        Assert.Contains(seen, e => e.DevAddr == light1 && e.Data.StartsWith("Рассчитанная сред. освещ: " + 20f.ToString("N2")));
                        Assert.Contains(seen, e => e.DevAddr == light2 && e.Data.StartsWith("Рассчитанная сред. освещ: " + 40f.ToString("N2")));
                    }
                    // The unknown sensor never became a controller, and its address got no
                    // downlink.
                    Assert.DoesNotContain(DravonexPowerHttpServer.LightnessWork.Controllers.ToArray(), c => c.Id == unknown);
                    Assert.Empty(LoraHelp.Downlinks(f, unknown));
                }
                finally
                {
                    // Lightness is switched off, StartDimming runs again with it off, and the
                    // event handler is detached, whether or not the asserts passed.
                    DravonexPowerHttpServer.UseLightness = false;
                    f.Server.StartDimming();
                    f.Server.OnActivityChange -= h;
                }
        }

        [Fact]
        public void MotionEnd_TheFirstLampsWaitReturnsAllItsLampsToAutoOnce()
        {
            string motion = LoraHelp.NewAddr("0D"), lamp1 = LoraHelp.NewAddr(), lamp2 = LoraHelp.NewAddr();
            // Counts a lamp's downlinks whose data starts with the prefix that the test name ties
            // to returning to auto.
            Func<string, int> autos = lamp => LoraHelp.Downlinks(f, lamp).Count(d => ((string)d["body"]["data"]).StartsWith("070A0501"));
            using (new SavedSettings(f))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavedSettings.Cfg));
                File.WriteAllText(SavedSettings.Cfg, new JObject
                {
                    ["UseMotionSens"] = true,
                    ["MotionMAC"] = new JArray(new JObject { ["ls"] = motion, ["macs"] = new JArray(
                        new JObject { ["mac"] = lamp1, ["wait"] = 1 }, new JObject { ["mac"] = lamp2, ["wait"] = 2 }) })
                }.ToString());
                f.Server.LoadSettings();
                Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(motion, 2, "01"));
                // lamp1's wait of 1 is enough to return both lamps to auto exactly once, within
                // the 90 given to WaitFor.
                Assert.True(LoraHelp.WaitFor(() => autos(lamp1) == 1 && autos(lamp2) == 1, 90));
                // lamp2's own wait ends a minute later: the motion is over, nothing more is sent
                Thread.Sleep(65000);
                // After lamp2's own wait would also have passed, each count is still 1, so the end
                // of motion is acted on only once.
                Assert.Equal(1, autos(lamp1));
                Assert.Equal(1, autos(lamp2));
            }
        }

        [Fact]
        public void Lightness_EveningRampRisesAfterTimeQueueFrom_ALampWithoutReadingsGetsTheDarkBand()
        {
            string lamp = LoraHelp.NewAddr();
            using (new SavedSettings(f))
            {
                // The queue window opened a minute ago, which is the evening ramp after
                // TimeQueueFrom that the test name refers to.
                DravonexPowerHttpServer.TimeQueueFrom = DateTime.Now.AddMinutes(-1);
                DravonexPowerHttpServer.TimeQueueTo = DateTime.Now.AddHours(-3);
                // the queue worker's new day (see above) passes before the next test queues anything
                Thread.Sleep(2500);
                DravonexPowerHttpServer.LightnessInterval = 30;
                DravonexPowerHttpServer.LightnessWait = 5;
                DravonexPowerHttpServer.UseMulticastLightness = false;
                DravonexPowerHttpServer.SetLightnessDimming = new[] { new LightnessDimming(70, 0, 10) };
                // This is a separate Lightness instance, not the server's worker. Each loop sets
                // 80 for the lamp, records its current dimming, then runs one Start(5) tick.
                var work = new Lightness();
                var ramp = new List<float>();
                work.Start(5);
                for (int i = 0; i < 7; i++)
                {
                    work.SetDimming(80, lamp);
                    ramp.Add(work.Controllers.Single(c => c.Id == lamp).Dimming);
                    work.Start(5);
                }
                // The dimming climbs from 20, first by 6 and then by 13 or 14 per tick, to the set
                // 80, and then holds instead of jumping to 80 at once.
                Assert.Equal(new float[] { 20, 26, 40, 53, 66, 80, 80 }, ramp);
                // With no readings the lamp gets level 0, which falls in the only band, so
                // GetDimming returns that band's 70.
                Assert.Equal(70, work.GetDimming(lamp, out float level));
                Assert.Equal(0, level);
            }
        }

        [Fact]
        public void MeterSchedule_PadsMonthsWithLastEvent_SendsOnlyChangedMonths()
        {
            var lines = new List<string>();
            // 1980 is a leap year, so the schedule covers 366 days, each with the same two events.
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
            // Bumping only January's checksum makes it the single changed month, which yields the
            // seven messages checked here: a first one, five in between, and a last one on port 3.
            crcs[0]++;
            var items = s.PrepareMessages("0A000001", crcs).ToArray();
            Assert.Equal(7, items.Length);
            Assert.Contains("\"data\":\"070A3002", items[0].RequestData);
            Assert.Contains("\"data\":\"070A32E101", items[1].RequestData);
            Assert.Contains("\"data\":\"070A32E11D", items[5].RequestData);
            Assert.Equal(3, items[6].Port);
            Assert.Contains("\"data\":\"070A31", items[6].RequestData);
            // A schedule of only 10 lines is rejected with an error that names that count.
            Assert.Contains("10 строк", new MeterSchedule(lines.Take(10).ToArray()).Error);
        }

        [Fact]
        public void Tub4_ReadParamsGoesThroughQueue_AnswerCompletesIt()
        {
            string dev = LoraHelp.NewAddr();
            // Read_params is queued rather than sent at once; the single downlink shows that it
            // has left the queue.
            Assert.True(Tub4Model.SendCommand(dev, ETub4_Command.Read_params, 0));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            Assert.StartsWith("030101000700", (string)LoraHelp.Downlinks(f, dev)[0]["body"]["data"]);
            // The answer on port 3 must remove the device's entry from CurrentQueue.
            f.Lora.PostUplink(dev, 3, "0301070000");
            Assert.True(LoraHelp.WaitFor(() => !DravonexPowerHttpServer.CurrentQueue.ToArray().Any(q => q.DevAddr == dev)));
        }
    }
}
