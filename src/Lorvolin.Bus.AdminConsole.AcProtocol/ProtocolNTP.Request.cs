using System;
using System.Net;
using System.Threading;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolNTP
    {
        /// <summary>
        /// NTP packet size / client request header (LI 0, VN 4, Mode 3: client)
        /// </summary>
        private const int NTP_PACKET_SIZE = 48;
        private const byte NTP_CLIENT_REQUEST = (0 << 6) | (4 << 3) | 3;
        private const int NTP_MODE_SERVER = 4;

        /// <summary>
        /// Request time information
        /// </summary>
        /// <param name="nIpAddr">NTP Server IP address</param>
        /// <param name="pTimeInfo">Response Time Information</param>
        /// <returns>200: success, 2003: no reply within the receive timeout, 2013: not initialized (SendPacket)</returns>
        public unsafe int RequestTimeInfo(int nIpAddr, ref TimeInfo pTimeInfo)
        {
            // Send a client request to the NTP server
            byte[] request = new byte[NTP_PACKET_SIZE];
            request[0] = NTP_CLIENT_REQUEST;
            IPEndPoint serverEndPoint = new IPEndPoint(new IPAddress(Network.IntIPv4AddrToByteArry(nIpAddr)), (int)ePort.SEND);
            this.pubClearRecvPacket();
            int result;
            fixed (byte* pRequest = request)
            {
                result = this.SendPacket(pRequest, (uint)request.Length, serverEndPoint);
            }
            if (200 != result)
            {
                return result;
            }

            // Wait for the server reply (Mode 4) that the receive thread puts in the receive list
            DateTime timeLimit = DateTime.Now.AddMilliseconds((int)eTimeout.RECV);
            byte[] reply = this.GetHeadRecvPacket();
            while ((null == reply) || (NTP_MODE_SERVER != (reply[0] & 0x07)))
            {
                if (DateTime.Now >= timeLimit)
                {
                    return 2003;
                }
                Thread.Sleep(10);
                reply = this.GetHeadRecvPacket();
            }

            // LI (bit 7-6), VN (bit 5-3)
            pTimeInfo = new TimeInfo(reply[0] >> 6, (reply[0] >> 3) & 0x07);
            return 200;
        }
    }
}
