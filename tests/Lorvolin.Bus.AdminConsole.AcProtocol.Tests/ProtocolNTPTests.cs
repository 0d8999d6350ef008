using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class ProtocolNTPTests
    {
        private static readonly IPAddress ServerAddress = IPAddress.Parse("127.0.0.2");
        /// <summary>
        /// Packs the four address bytes into an int, keeping their network order in memory; the
        /// integer overloads of ProtocolNTP take this value.
        /// </summary>
        private static readonly int ServerAddressInt = BitConverter.ToInt32(ServerAddress.GetAddressBytes(), 0);

        /// <summary>An NTP responder on 127.0.0.2:123 that answers one request with the given LI and VN.</summary>
        private static Thread StartResponder(int li, int vn)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Lets each new responder bind port 123 again right after the previous one closed its
            // socket.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(ServerAddress, 123));
            // ReceiveFrom gives up after five seconds instead of blocking the thread, and with it
            // the Join in Answered, forever.
            socket.ReceiveTimeout = 5000;
            var thread = new Thread(() =>
            {
                using (socket)
                {
                    var request = new byte[48];
                    EndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    socket.ReceiveFrom(request, ref client);
                    var reply = new byte[48];
                    // First byte of the 48-byte NTP header: leap indicator in the top two bits,
                    // version in the next three, mode 4 (server) in the low three; for li 3 and vn
                    // 4 this is 192 + 32 + 4 = 228. Every other byte stays zero.
                    reply[0] = (byte)((li << 6) | (vn << 3) | 4);
                    socket.SendTo(reply, client);
                }
            });
            thread.Start();
            return thread;
        }

        /// <summary>Runs a request while a responder answers it with the given LI and VN.</summary>
        private static int Answered(int li, int vn, Func<int> request)
        {
            // The socket is bound inside StartResponder, before the request runs, so the request
            // never reaches an unbound port.
            Thread responder = StartResponder(li, vn);
            try
            {
                return request();
            }
            finally
            {
                // Waits until the responder has closed its socket before the next call binds the
                // same port.
                responder.Join();
            }
        }

        [Fact]
        public void CheckStartedNtpServerReadsTheReplyBetweenInitAndTermTwice()
        {
            var w32Time = new ServiceController { ServiceName = "W32Time" };
            // Two rounds check that Init works again after Term.
            for (int i = 0; i < 2; i++)
            {
                var ntp = new ProtocolNTP(-1);
                Assert.Equal(200, ntp.Init());
                Assert.Equal(ServiceControllerStatus.Stopped, w32Time.Status);

                Assert.Equal(200, Answered(0, 3, () => ntp.CheckStartedNtpServer(ServerAddressInt)));
                // A reply with leap indicator 3 must give 2023, not 200.
                Assert.Equal(2023, Answered(3, 4, () => ntp.CheckStartedNtpServer(ServerAddressInt)));
                TimeInfo timeInfo = null;
                Assert.Equal(200, Answered(1, 3, () => ntp.RequestTimeInfo(ServerAddressInt, ref timeInfo)));
                Assert.Equal(1, timeInfo.LI);
                Assert.Equal(3, timeInfo.VN);

                ntp.Term();
                Assert.Equal(ServiceControllerStatus.Running, w32Time.Status);
            }
        }

        [Fact]
        public void CheckStartedNtpServerByHostNameOnAdapter0()
        {
            using (var ntp = new ProtocolNTP(0))
            {
                Assert.Equal(200, ntp.Init());
                Assert.Equal(200, Answered(0, 4, () => ntp.CheckStartedNtpServer("127.0.0.2")));
            }
        }

        [Fact]
        public void CheckStartedNtpServerWithoutReplyFailsWithinSeconds()
        {
            var ntp = new ProtocolNTP(-1);
            Assert.Equal(200, ntp.Init());
            var watch = Stopwatch.StartNew();
            // No responder is running, so this request never gets a reply.
            int result = ntp.CheckStartedNtpServer(ServerAddressInt);
            watch.Stop();
            ntp.Term();

            Assert.NotEqual(200, result);
            Assert.True(watch.ElapsedMilliseconds < 3000, "took " + watch.ElapsedMilliseconds + " ms");
        }
    }
}
