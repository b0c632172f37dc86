/*
 * Drives IOStream over loopback TCP. Against the fake SmartOnMeter it checks a matched reply, and
 * a timeout with its error state and message. Against a hand-written peer it checks that a late
 * reply keeps the link and that a closing peer ends a long wait. Tests run one at a time because
 * each opens sockets and measures elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dravonex.Protocols;
using SmartOnMeter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravonex.Tests
{
    public class IOStreamTests
    {
        [Fact]
        public void IOStream_OverTcp_SendsQueryAndReturnsMatchingReply()
        {
            using (var meter = new Meter { Serial = 0x01020304 }.Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 2000);
                var written = new List<byte[]>();
                var read = new List<byte[]>();
                // Writed and Readed record the traffic. One write per query is expected, while
                // reads may come in several pieces, so only non-emptiness is asserted.
                io.Writed += (s, e) => written.Add(e.Data);
                io.Readed += (s, e) => read.Add(e.Data);
                var query = new Bin2 { DS = 5, Code = 0x03 };

                var answer = (Bin2)io.Query_Execution(query);

                io.Close();
                Assert.NotNull(answer);
                Assert.Equal(0, answer.Code);
                Assert.Equal(5, answer.SS);
                // The four data bytes are read back as the meter's serial with BitConverter, in
                // machine byte order.
                Assert.Equal(0x01020304u, BitConverter.ToUInt32(answer.Data, 0));
                Assert.Single(written);
                Assert.NotEmpty(read);
            }
        }

        [Fact]
        public void IOStream_NoReply_TimesOutWithError()
        {
            using (var meter = new Meter().Start())
            {
                var io = new IOStream(ConnectionType.Socket, "127.0.0.1", meter.Port, 500);
                var watch = Stopwatch.StartNew();

                var answer = io.Query_Execution(new Bin2 { DS = 9, Code = 0x03 });

                Assert.Null(answer);
                Assert.True(io.IsError);
                Assert.Equal("Закончилось время ожидания ответа.", io.ErrorMessage);
                // With a 500 ms timeout, the 400–3000 ms bound leaves room for scheduling yet
                // fails if the call returns at once or hangs.
                Assert.InRange(watch.ElapsedMilliseconds, 400, 3000);
                io.Close();
            }
        }

        [Fact]
        public void IOStream_LinkCheck_KeepsLinkWithLateBytesAndEndsWaitWhenPeerCloses()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    var request = new byte[64];
                    peer.GetStream().Read(request, 0, 64);
                    // The 800 ms sleep outlasts the 300 ms timeout, so the reply arrives only
                    // after the first query has failed. The reply echoes the request's transaction
                    // from byte 4 with the 0x40 flag.
                    Thread.Sleep(800);
                    byte[] late = Bin2Frame.Encode(0, 5, (byte)(0x40 | (request[4] & 0x3F)), 0, new byte[0]);
                    peer.GetStream().Write(late, 0, late.Length);
                    peer.GetStream().Read(request, 0, 64);
                }
            }) { IsBackground = true }.Start();
            var io = new IOStream(ConnectionType.Socket, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 300);

            var first = io.Query_Execution(new Bin2 { DS = 5, Code = 0x03 });
            // This wait lets the late bytes land, and IsConnected then shows they did not drop the
            // link. The second query has a 30 s timeout, so ending under 10 s proves that the
            // peer's close after its second Read cuts the wait short.
            Thread.Sleep(2500);
            bool keptLink = io.IsConnected;
            io.ReadTimeout = 30000;
            var watch = Stopwatch.StartNew();
            var second = io.Query_Execution(new Bin2 { DS = 5, Code = 0x03 });

            listener.Stop();
            Assert.Null(first);
            Assert.True(keptLink);
            Assert.Null(second);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
        }
    }
}
