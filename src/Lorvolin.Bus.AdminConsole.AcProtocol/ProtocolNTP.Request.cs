using System;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolNTP
    {
        /// <summary>
        /// Request time information
        /// </summary>
        /// <param name="nIpAddr">NTP Server address</param>
        /// <param name="pTimeInfo">Response Time Information</param>
        /// <returns></returns>
        public int RequestTimeInfo(int nIpAddr, ref TimeInfo pTimeInfo)
        {
            throw new NotImplementedException();
        }
    }
}
