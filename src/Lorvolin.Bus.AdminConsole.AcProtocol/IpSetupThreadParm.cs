/*
 * Carries the ChangeIpInfo request handed to an IP setup thread. Both constructors store only that
 * request, and it can only be read back through ReqChgIpInfo.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
   

    public class IpSetupThreadParm
    {
        private ChangeIpInfo m_pReqChgIpInfo;




        public ChangeIpInfo ReqChgIpInfo
        {
            get { return (m_pReqChgIpInfo); }
        }


        public IpSetupThreadParm(ChangeIpInfo pReqChgIpInf, DetectedDeviceInfoCamera detectedDeviceInfoCamera)
        {
            m_pReqChgIpInfo = (pReqChgIpInf);
        }


        public IpSetupThreadParm(ChangeIpInfo pReqChgIpInf)
        {
            m_pReqChgIpInfo = (pReqChgIpInf);
        }
    }
}
