/*
 * Carries one IPv4 address through a ping. A constructor fills in the address, the timeout and the
 * pending states; a worker thread in ProtocolIcmp then writes Result and IcmpState back into the
 * same object, and the caller reads them after the batch call returns.
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class PingData
    {
        private Int32 m_nIpAddr;
        // IP address( 32-bit integer, converted to network byte order )

        private Int32 m_nResult;
        // status code

        private Int32 m_nIcmpState;
        // Ping status

        private Int32 m_nTimeout;

        private object m_parm;

        /// <summary>
        /// IP address
        /// </summary>
        public Int32 IpAddr
        {
            get { return this.m_nIpAddr; }
        }

        /// <summary>
        /// Result
        /// </summary>
        public Int32 Result
        {
            get { return this.m_nResult; }
            set { this.m_nResult = value; }
        }

        /// <summary>
        /// IcmpState
        /// </summary>
        public Int32 IcmpState
        {
            get { return this.m_nIcmpState; }
            set { this.m_nIcmpState = value; }
        }

        /// <summary>
        /// Timeout
        /// </summary>
        public Int32 Timeout
        {
            get { return this.m_nTimeout; }
            set { this.m_nTimeout = value; }
        }

        /// <summary>
        /// Parm
        /// </summary>
        public object Param
        {
            get { return this.m_parm; }
            set { this.m_parm = value; }
        }

        public PingData(Int32 nIpAddr, int nTimeout)
        {
            // 2001 marks a ping that has not finished; a worker replaces it with 200, 2003 or
            // 18001.
            m_nResult = 2001;
            m_nIcmpState = -1;      // スタート前でありエラーでもない判断できる値を入力

            m_nIpAddr = nIpAddr;
            m_nTimeout = nTimeout;

            m_parm = null;

        }

        public PingData(Int32 nIpAddr)
        {
            m_nResult = 2001;
            m_nIcmpState = -1;      // スタート前でありエラーでもない判断できる値を入力
            m_nIpAddr = nIpAddr;

            // The batch ping methods overwrite Timeout with their own value before each thread
            // starts, so this default only matters when the object is used directly.
            m_nTimeout = 15 * 1000;     // Default 15 seconds

            m_parm = null;
        }
    }
}
