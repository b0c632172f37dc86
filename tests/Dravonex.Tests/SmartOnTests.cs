/*
 * Runs the SmartOn driver against the fake SmartOnMeter over loopback TCP. It covers a full
 * session, a refused password, retries while the meter reports busy, queries left unanswered, and
 * an init by secondary address. Driver builds a driver whose NetAdress 7 matches the meter's
 * Address used in most tests.
 */
using System;
using System.Threading.Tasks;
using Dravonex.Devices.SmartOn;
using SmartOnMeter;
using Xunit;

namespace Dravonex.Tests
{
    public class SmartOnTests
    {
        /// <summary>
        /// pass defaults to the password the meter accepts; the wrong-password test passes another
        /// one.
        /// </summary>
        static SmartOn Driver(string pass = "01010101")
        {
            return new SmartOn { NetAdress = 7, DefPass = pass, AccType = SmartOn.AccessType.Пользователь };
        }

        [Fact]
        public void SmartOn_Session_ReadsVersionSerialReadingsAndSetsClock()
        {
            using (var meter = new Meter { Address = 7, Serial = 87654321, Kind100A = true, Current = 12.346m }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 2000);
                var driver = Driver();

                string msg;
                Assert.True(driver.OpenConnect(io, out msg), msg);
                Assert.True(driver.InitMeter(io));
                var readings = driver.ActualReadings(io, ActualReadings.U, ActualReadings.I, ActualReadings.F, ActualReadings.kS);
                DateTime? set = driver.SetDateTime(io);

                io.Close();
                Assert.Equal("SmartOn 3.62", driver.Version);
                Assert.Equal(362u, driver.Revision);
                Assert.Equal(87654321u, driver.Serial);
                Assert.Equal(SmartOn.DeviceKind.variant_100A, driver.Kind);
                // Readings come back as decimals at the meter's precision; for example, the
                // current 12.346 set on the meter is read back exactly.
                Assert.Equal(230.15m, readings[ActualReadings.U]);
                Assert.Equal(12.346m, readings[ActualReadings.I]);
                Assert.Equal(50.00m, readings[ActualReadings.F]);
                Assert.Equal(0.950m, readings[ActualReadings.kS]);
                Assert.True(set.HasValue);
                // SetDateTime returns the time it wrote, and the meter's clock must be within 2 s
                // of it.
                Assert.InRange((meter.Clock - set.Value).TotalSeconds, -2, 2);
            }
        }

        [Fact]
        public void SmartOn_WrongPassword_SessionIsRefused()
        {
            using (var meter = new Meter { Address = 7 }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 2000);
                var driver = Driver("01010102");

                string msg;
                bool opened = driver.OpenConnect(io, out msg);

                io.Close();
                Assert.False(opened);
                Assert.False(driver.OpenExchange);
                Assert.Equal("Соединение не установлено. Пароль неверный.", msg);
            }
        }

        [Fact]
        public void SmartOn_ReadingsWhileBusy_AreRetriedUpToThreeTimes()
        {
            using (var meter = new Meter { Address = 7 }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 2000);
                var driver = Driver();

                // Busy counts the busy answers the meter still gives. With 3, the fourth attempt
                // succeeds. With 4, all four attempts (one plus three retries) are busy and the
                // result is null. Busy ending at 0 shows the second call made exactly four
                // attempts.
                meter.Busy = 3;
                var afterThree = driver.ActualReadings(io, ActualReadings.U);
                meter.Busy = 4;
                var afterFour = driver.ActualReadings(io, ActualReadings.U);

                io.Close();
                Assert.Equal(230.15m, afterThree[ActualReadings.U]);
                Assert.Null(afterFour);
                Assert.Equal(0, meter.Busy);
            }
        }

        [Fact]
        public void SmartOn_QueryWithoutAnswer_GivesNoResultAfterOneReopen()
        {
            using (var meter = new Meter { Address = 7, Silent = 0xC2 }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 500);
                var driver = Driver();

                // The calls run on a task, so a hang fails at the 60 s Wait instead of blocking
                // the run. With Silent set, the readings query gets no answer. Silent then moves
                // to another code, so GetCalibration and SetVerification also meet silence and
                // fail.
                var calls = Task.Run(() =>
                {
                    var readings = driver.ActualReadings(io, ActualReadings.U);
                    meter.Silent = 0x42;
                    return Tuple.Create(readings, driver.GetCalibration(io), driver.SetVerification(io, SmartOn.CalibrType.Active));
                });
                bool ended = calls.Wait(60000);

                io.Close();
                Assert.True(ended);
                Assert.Null(calls.Result.Item1);
                Assert.Null(calls.Result.Item2);
                Assert.False(calls.Result.Item3);
            }
        }

        [Fact]
        public void SmartOn_SecondaryAddressWithoutVersionAnswer_InitFails()
        {
            // The driver targets NetAdress 250 with the meter's serial, while the meter sits at 7
            // and leaves command 0x0A unanswered. Afterwards the meter's Address is 250, so the
            // exchange moved it, yet InitMeter still returns false.
            using (var meter = new Meter { Address = 7, Serial = 87654321, Silent = 0x0A }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 500);
                var driver = new SmartOn { NetAdress = 250, Serial = 87654321, DefPass = "01010101", AccType = SmartOn.AccessType.Пользователь };

                var init = Task.Run(() => driver.InitMeter(io));
                bool ended = init.Wait(30000);

                io.Close();
                Assert.True(ended);
                Assert.False(init.Result);
                Assert.Equal(250, meter.Address);
            }
        }
    }
}
