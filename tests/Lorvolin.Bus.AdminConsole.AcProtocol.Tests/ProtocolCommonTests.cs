using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The protocol classes share one static socket and receive list: run the tests one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class ProtocolCommonTests
    {
        /// <summary>A UDP protocol as a derived protocol class builds one on ProtocolCommon.</summary>
        private class UdpProtocol : ProtocolCommon
        {
            /// <summary>
            /// InitProtocol binds the UDP port. A second Init on the same port needs the earlier
            /// socket closed.
            /// </summary>
            public int Init(int nPortNo)
            {
                return InitProtocol((int)SocketType.Dgram, (int)ProtocolType.Udp, nPortNo, 64);
            }

            public void Term()
            {
                TermProtocol();
            }

            /// <summary>
            /// Polls every 20 ms until a packet arrives or nTimeout passes. Returns null if the
            /// receive list stays empty.
            /// </summary>
            public byte[] WaitHeadRecvPacket(int nTimeout)
            {
                DateTime end = DateTime.Now.AddMilliseconds(nTimeout);
                byte[] packet = GetHeadRecvPacket();
                while (null == packet && DateTime.Now < end)
                {
                    Thread.Sleep(20);
                    packet = GetHeadRecvPacket();
                }
                return packet;
            }
        }

        [Fact]
        public unsafe void SentPacketArrivesInReceiveListAndTermEndsReceiveThread()
        {
            var udp = new UdpProtocol();
            // The receive list is static, so packets left by another test are cleared first.
            udp.pubClearRecvPacket();

            // Term with nothing sent closes the socket too, so the port can be bound again
            Assert.Equal(200, udp.Init(47123));
            udp.Term();
            Assert.Null(udp.SocketObj);
            Assert.Equal(200, udp.Init(47123));

            byte[] data = { 0x11, 0x22, 0x33 };
            fixed (byte* p = data)
            {
                // The packet goes to the socket's own port on loopback, so the socket receives its
                // own datagram.
                Assert.Equal(200, udp.SendPacket(p, (uint)data.Length, new IPEndPoint(IPAddress.Loopback, 47123)));
            }
            byte[] packet = udp.WaitHeadRecvPacket(5000);

            Assert.Equal(data, packet);
            // Term runs on its own thread so a hang fails the 5 s Join instead of blocking the
            // test run.
            var term = new Thread(udp.Term);
            term.Start();
            Assert.True(term.Join(5000), "TermProtocol did not end the receive thread");
            Assert.Null(udp.SocketObj);
        }
    }
}
