/*
 * Opens a UDP socket on NTP port 123 and checks whether an NTP server reports that it is
 * synchronized. If the Windows Time service W32Time is running, Init stops it and waits for it to
 * release the port, then opens the socket. Term closes the socket and restarts the service only if
 * this instance stopped it, and Dispose calls Term. TimeInfo carries the leap indicator and the
 * version from a reply, and CheckStartedNtpServer turns a leap indicator of AlarmCondion into
 * 2023.
 */
using System;
using System.ServiceProcess;
using System.Runtime.ExceptionServices;
using Lorvolin.Bus.AdminConsole.AcCommon;
using ComponentModel = System.ComponentModel;
using NetSocket = System.Net.Sockets;


namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class TimeInfo
    {
        /// <summary>
        /// Leap indicator values, 0 to 3, in the order the NTP header encodes them. Only
        /// AlarmCondion (3) changes a result here.
        /// </summary>
        public enum eLIs
        {
            NoWarning = 0,      // No warning
            Last61sec,          // Last minute has 61 seconds
            Last59sec,          // Last minute has 59 seconds
            AlarmCondion,       // Alarm condition (Clock not synchronized, etc.)
        }

        public enum eVNs
        {
            Dummy = 0,
            V3 = 3,
            V4 = 4,
        }

        protected int nLI = 0;
        protected int nVN = 0;
        
        public int LI { get { return this.nLI; } }
        public int VN { get { return this.nVN; } }

        public TimeInfo(int li, int vn)
        {
            nLI = li;
            nVN = vn;
        }
    }
    
    public partial class ProtocolNTP : StdProtocolCommon
    {
        #region Local enums

        public enum ePort
        {
            Dummy = 0,
            /// <summary>
            /// Both directions use 123, the standard NTP port, so receiving binds the same port the
            /// time service uses.
            /// </summary>
            RECV = 123,
            SEND = 123,
        }

        public enum eTimeout
        {
            Dummy = 0,
            /// <summary>
            /// Milliseconds; InitProtocol applies these values.
            /// </summary>
            RECV = 1000,
            SEND = 1000,
        }

        public enum eMaxValue
        {
            Dummy = 0,
            /// <summary>
            /// The receive size that Init passes to InitProtocol.
            /// </summary>
            RECV_SZ = 240,
            TTL = 32,               // NTP Original because
        }

        #endregion Local enums

        #region Local fields

        // Stop the Windows Time service if it is running
        private bool m_bStoppedWin32TimeService = false;
        #endregion Local fields

        #region Method
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nNicNo">NIC number used for UDP transmission</param>
        public ProtocolNTP(int nNicNo)
            : base()
        {
            this.NicNo = nNicNo;
        }

        public ProtocolNTP()
            : base()
        {
            NicNo = SharedInstance.UseNicNo;
        }

        public int Init()
        {
            // Returning early keeps the flag from the first call, so calling Init again does not
            // lose track of a service stop that Term has to undo.
            if (null != m_pSocket)
            {
                // Already initialized.
                return 200;
            }

            m_bStoppedWin32TimeService = false;
            ServiceController winTimeServiceCtrl = new ServiceController();
            // サービス名を設定 = 'Windows Timeサービス'
            winTimeServiceCtrl.ServiceName = "W32Time";
            // 'Windows Time service' status → Run (Stop prohibited) or Stop
            if ((ServiceControllerStatus.Stopped != winTimeServiceCtrl.Status) &&
                (ServiceControllerStatus.StopPending != winTimeServiceCtrl.Status))
            {
                try
                {
                    // If the running service cannot be stopped, Init returns 2024 before it
                    // changes anything.
                    if (false == winTimeServiceCtrl.CanStop)
                    {
                        return 2024;
                    }
                }
                catch (ComponentModel.Win32Exception ex_CompConst)
                {
                    this.m_strLastOsErr = ex_CompConst.Message;
                    return 2024;
                }

                // The flag is set right after Stop and before the wait, so even when the 30-second
                // wait times out and Init returns 2024, Term still tries to restart the service.
                try
                {
                    // Stop the 'Windows Time service' service
                    winTimeServiceCtrl.Stop();
                    // 'Windows Time service' was stopped here
                    m_bStoppedWin32TimeService = true;
                    // Stop is asynchronous: wait until the service has released port 123
                    winTimeServiceCtrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                catch (ComponentModel.Win32Exception ex_CompStop)
                {
                    this.m_strLastOsErr = ex_CompStop.Message;
                    return 2024;
                }
                catch (InvalidOperationException ex_InvalidOpeStop)
                {
                    this.m_strLastOsErr = ex_InvalidOpeStop.Message;
                    return 2024;
                }
                catch (System.ServiceProcess.TimeoutException ex_TimeoutStop)
                {
                    this.m_strLastOsErr = ex_TimeoutStop.Message;
                    return 2024;
                }
            }

            // Binds UDP on port 123 with a 240-byte receive size and broadcast reception off.
            // Through the override below, this call also sets the timeouts and address reuse.
            int result = this.InitProtocol((int)NetSocket.SocketType.Dgram, (int)NetSocket.ProtocolType.Udp, (int)ePort.RECV, (int)eMaxValue.RECV_SZ, false);
            if (200 != result)
            {
                return result;
            }
            return 200;
        }

        public void Term()
        {
            this.TermProtocol();

            // Restarts the service only if this instance stopped it and it is stopped now. Start
            // failures are recorded in m_strLastOsErr and are not reported any other way.
            if( true == m_bStoppedWin32TimeService )
            {
                ServiceController winTimeServiceCtrl = new ServiceController();
                // Set the service name = 'Windows Time Service'
                winTimeServiceCtrl.ServiceName = "W32Time";
                // 'Windows Time Service' status = stop
                if( ServiceControllerStatus.Stopped == winTimeServiceCtrl.Status )
                {
                    try
                    {
                        winTimeServiceCtrl.Start();
                    }
                    catch( ComponentModel.Win32Exception ex_CompStart )
                    {
                        this.m_strLastOsErr = ex_CompStart.Message;
                    }
                    catch( InvalidOperationException ex_InvalidOpeStart )
                    {
                        this.m_strLastOsErr = ex_InvalidOpeStart.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Request time information
        /// </summary>
        /// <param name="strHostName">NTP Server host name</param>
        /// <param name="pTimeInfo">Response Time Information</param>
        /// <returns></returns>
        public int RequestTimeInfo(string strHostName, ref TimeInfo pTimeInfo)
        {
            int targetAddress = GetIPv4AddrByHost(strHostName);
            return RequestTimeInfo(targetAddress, ref pTimeInfo);
        }

        /// <summary>
        /// timeInfo starts as null and is read only after RequestTimeInfo returns 200. A leap
        /// indicator of 3 gives 2023, any other value gives 200, and a failure code from the
        /// request is returned unchanged.
        /// </summary>
        public int CheckStartedNtpServer(string hostName)
        {
            int result;
            TimeInfo timeInfo = null;
            int targetAddress = this.GetIPv4AddrByHost(hostName);
            result = this.RequestTimeInfo(targetAddress, ref timeInfo);
            if (200 == result)
            {
                result = timeInfo.LI != (int)TimeInfo.eLIs.AlarmCondion ? 200 : 2023;
            }
            return result;
        }

        /// <summary>
        /// Same check as the host-name overload, but it skips name resolution.
        /// </summary>
        public int CheckStartedNtpServer(int ntpServerIpAddress)
        {
            int result;
            TimeInfo timeInfo = null;
            result = this.RequestTimeInfo(ntpServerIpAddress, ref timeInfo);
            if (200 != result)
                return result;
            result = timeInfo.LI != (int)TimeInfo.eLIs.AlarmCondion ? 200 : 2023;
            return result;
        }

        protected override int InitProtocol(int nSocketType, int nProtocolType,
            int nRecvPortNo, int nMaxRecvPacketSize, bool bEnableRecvBroadcast )
        {
            // The base socket setup runs first, and any failure code from it is returned
            // unchanged.
            int result = base.InitProtocol(nSocketType, nProtocolType, nRecvPortNo, nMaxRecvPacketSize, bEnableRecvBroadcast );
            if (200 != result)
            {
                return result;
            }
            try
            {
                ProtocolCommon.RecvTimeout = (int)eTimeout.RECV;
                ProtocolCommon.SendTimeout = (int)eTimeout.SEND;
                // Enable reuse of addresses
                m_pSocket.SetSocketOption(NetSocket.SocketOptionLevel.Socket, NetSocket.SocketOptionName.ReuseAddress, true);
            }
            catch (Exception ex)
            {
                // Any exception while setting the timeouts or ReuseAddress returns 2012, with the
                // exception message saved.
                this.m_strLastOsErr = ex.Message;
                return 2012;
            }
            return 200;
        }

        /// <summary>
        /// On explicit disposal, Term runs first and base.Dispose(true) follows in a finally block,
        /// so the base cleanup happens even if Term throws. The finalizer path goes straight to
        /// base.Dispose(false) and does not touch the service.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Term();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        #endregion Method

    }
}
