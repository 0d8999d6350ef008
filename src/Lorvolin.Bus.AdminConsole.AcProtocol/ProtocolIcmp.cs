/*
 * Pings many IPv4 addresses in parallel with System.Net.NetworkInformation.Ping. A batch method
 * keeps up to 64 worker threads, and each one is given one PingData. Each worker builds its own
 * ProtocolIcmp while holding a named mutex, pings once, and writes Result and IcmpState back into
 * its PingData; the TTL variant also reports through a callback. A batch call creates the static
 * mutex before it starts any worker and disposes it only after every worker has stopped, so its
 * workers rely on that call still being in progress. The hop limit lives in a static field that
 * all instances share: the batch call sets it and the workers' fresh instances read it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class ProtocolIcmp : StdProtocolCommon
    {
        /// <summary>
        /// Invoked on worker threads, first with Result 200 before the ping and then again with the
        /// outcome.
        /// </summary>
        public delegate void DelegateCallbackPingExecute( PingData pingData );


        #region Local enums
        public enum eMaxValue
        {
            Dummy = 0,              // Dummy
            NO_OF_IP_CNT = 255,     // Number of IP addresses that can be scanned at one time
            PING_CNT = 50,          // Number of Ping transmissions
        }

        /// <summary>
        /// PingTTL Thread パラメタインデックス
        /// </summary>
        public enum eThreadParmPingTTLIProperty
        {
            /// <summary>
            /// Indices into the object[] that the TTL batch method passes to PingTTLThread. Max
            /// gives the array length, so adding an entry before Max grows the array to match.
            /// </summary>
            PingData,           // PingData 
            Callback,           // Callback method
            CancelTokenSrc,     // CancellationTokenSource
            Max,
        }
        #endregion Local enums


        /// <summary>
        /// Set by the constructor, by the Timeout property and by the batch methods. The
        /// single-address Ping and PingTTL take their timeout as a parameter instead.
        /// </summary>
        private Int32 m_nTimeout;
        /// <summary>
        /// Holds the last PingReply.Status cast to int. It is written only when Send returns a
        /// reply, so after an exception or an early return it keeps its earlier value. Workers copy
        /// it into PingData.IcmpState.
        /// </summary>
        private Int32 m_nIcmpState;

        private static Semaphore s_pingSemaphore;
        /// <summary>
        /// Static so that workers running in a static method can reach it. Each batch call assigns
        /// it before its first thread starts and sets it back to null after all of its threads have
        /// stopped.
        /// </summary>
        private static Mutex s_pingPrepareMutex;
        private string m_lastErrorText;

        /// <summary>
        /// Static, so the value set by the TTL batch call is seen by the new ProtocolIcmp instance
        /// each worker creates, and PingTTL uses it as the TTL.
        /// </summary>
        static private int m_segmentHopLimit;


        #region Local method

        /// <summary>
        /// Ping thread function
        /// </summary>
        static void PingThread(Object threadParameter)
        {
            const bool IS_MUTEX_OWNER = true;
            // The thread parameter is the PingData itself, as passed by the batch Ping method.
            PingData pingData = (PingData)(threadParameter);
            ProtocolIcmp protocolIcmp = null;
            IPAddress target = null;
            bool bIsOwner;

            bIsOwner = false;
            try
            {
                //
                // Avoid multiple threads trying to create new ProtocolIcmp instance simultaneously
                //
                bIsOwner = s_pingPrepareMutex.WaitOne();
                // The mutex is held only while the instance is constructed and is released
                // straight away, so the pings themselves run in parallel. bIsOwner is cleared so
                // that the finally block does not release the mutex a second time.
                protocolIcmp = new ProtocolIcmp();

                if (IS_MUTEX_OWNER == bIsOwner)
                {
                    s_pingPrepareMutex.ReleaseMutex();
                    bIsOwner = false;

                }

                // Any exception here or inside Ping is logged and turns into Result 2003.
                target = new IPAddress(Network.IntIPv4AddrToByteArry(pingData.IpAddr));
                int result = protocolIcmp.Ping(target, pingData.Timeout);

                // Every code other than 200 from Ping, including 2002 for an all-zero address, is
                // reported as 2003.
                if (200 != result)
                {
                    pingData.Result = 2003;
                }
                else
                {
                    pingData.Result = 200;
                }

                // Copied after the ping so that callers can tell a timeout from another ICMP
                // failure. It is not copied when an exception is caught.
                pingData.IcmpState = protocolIcmp.m_nIcmpState;

            }
            catch (Exception ex)
            {
                SharedInstance.AppLog.WriteOld(string.Format("Ping Start.{0:s} text:={1:s}", ConvertIp.ToString(pingData.IpAddr), ex.Message));
                pingData.Result = 2003;
            }
            finally
            {
                // Releases the mutex only when an exception happened between WaitOne and the early
                // release, for example inside the constructor.
                if (IS_MUTEX_OWNER == bIsOwner)
                {
                    s_pingPrepareMutex.ReleaseMutex();
                }
            }

            // Disposed after the try block, once the mutex has been handled, on both the normal
            // and the exception path.
            if( null != protocolIcmp ) {
                protocolIcmp.Dispose();
            }
        }

        /// <summary>
        /// PingTTLThread
        /// </summary>
        /// <param name="threadParameter"></param>
        static void PingTTLThread(Object threadParameter)
        {
            const bool IS_MUTEX_OWNER = true;

            PingData pingData;
            ProtocolIcmp protocolIcmp = null;
            ProtocolIcmp.DelegateCallbackPingExecute pingCallback;
            bool bIsOwner;
            object[] objectArry;
            CancellationTokenSource pingTaskCancelSrc;
            IPAddress target = null;

            // Unpacks the three-slot array built by the TTL batch method, using the same enum
            // indices that filled it.
            objectArry = (object[])threadParameter;
            pingData = (PingData)objectArry[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.PingData];
            pingCallback = (ProtocolIcmp.DelegateCallbackPingExecute)objectArry[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.Callback];
            pingTaskCancelSrc = (CancellationTokenSource)objectArry[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.CancelTokenSrc];

            // call delegate (Ping処理前)
            pingData.Result = 200;
            // This first callback reports the start with Result 200 before the cancellation check,
            // so every address gets at least one callback. The call sits outside the try block, so
            // an exception from the callback ends the thread with no result callback.
            pingCallback(pingData);

            // A null token source means no cancellation. When cancellation has been requested, the
            // ping is skipped and 18001 is reported in a second callback, without creating a
            // ProtocolIcmp or touching the mutex.
            if (null != pingTaskCancelSrc)
            {
                if (true == pingTaskCancelSrc.Token.IsCancellationRequested)
                {
                    // キャンセルされていたらスレッド中断
                    pingData.Result = 18001;

                    // call delegate (エラー)
                    pingCallback(pingData);
                    // スレッド中断
                    return;
                }
            }

            bIsOwner = false;

            try
            {
                //
                // Avoid multiple threads trying to create new ProtocolIcmp instance simultaneously
                //
                bIsOwner = s_pingPrepareMutex.WaitOne();
                protocolIcmp = new ProtocolIcmp();

                // The mutex is held only during construction, as in PingThread.
                if (IS_MUTEX_OWNER == bIsOwner)
                {
                    s_pingPrepareMutex.ReleaseMutex();
                    bIsOwner = false;

                }

                target = new IPAddress(Network.IntIPv4AddrToByteArry(pingData.IpAddr));

                // Ping 実行
                int result = protocolIcmp.PingTTL(target, pingData.Timeout);
                // Ping状態は結果のコールバックの前に設定する
                pingData.IcmpState = protocolIcmp.m_nIcmpState;

                // Any non-200 code becomes 2003. Both branches fire the callback a second time, so
                // a normal run produces two callbacks: the start with 200 and then the result.
                if (200 != result)
                {
                    pingData.Result = 2003;
                    // call delegate (Ping処理結果)
                    pingCallback(pingData);

                }
                else
                {
                    pingData.Result = 200;
                    // call delegate (Ping処理結果)
                    pingCallback(pingData);
                }
            }
            catch (Exception ex)
            {
                // This catch also receives exceptions thrown by the result callback; in that case
                // the callback is invoked again with 2003.
                SharedInstance.AppLog.WriteOld(string.Format("Ping Start.{0:s} text:={1:s}", ConvertIp.ToString(pingData.IpAddr), ex.Message));

                pingData.Result = 2003;
                // call delegate (Ping処理結果)
                pingCallback(pingData);

            }
            finally
            {
                if (IS_MUTEX_OWNER == bIsOwner)
                {
                    s_pingPrepareMutex.ReleaseMutex();
                }
            }

            if( null != protocolIcmp ) {
                protocolIcmp.Dispose();
            }
        }
        #endregion Local method


        /// <summary>
        /// Property
        ///   Time-out [m seconds
        /// </summary>
        public int Timeout
        {
            get { return this.m_nTimeout; }
            set { this.m_nTimeout = value; }
        }

        /// <summary>
        /// Error information after Ping execution
        /// </summary>
        public int IcmpState
        {
            get { return this.m_nIcmpState; }
        }

        /// <summary>
        /// Text of the last error
        /// </summary>
        public string LastErrorText
        {
            get { return this.m_lastErrorText; }
        }

        /// <summary>
        /// TTL
        /// </summary>
        public int SegmentHopLimit
        {
            get { return m_segmentHopLimit; }
        }

        // コンストラクタ
        public ProtocolIcmp()
            : base()
        {
            // initialize timeout value to 15 seconds
            m_nTimeout = (int)eTimeout.Default;
        }

        /// <summary>
        /// ICMP Ping
        /// </summary>
        /// <param name="ipV4Address"></param>
        /// <param name="subnetMask"></param>
        /// <param name="nIpHostFrom"></param>
        /// <param name="nIpHostTo"></param>
        /// <param name="pingTimeout"></param>
        /// <param name="pingRes"></param>
        /// <returns></returns>
        public int Ping(int ipV4Address, int subnetMask, int nIpHostFrom, int nIpHostTo, int pingTimeout, ref PingData[] pingRes)
        {
            // The network part of the address; each host number below is ORed into it.
            int nMask = ipV4Address & subnetMask;
            int nIpHost;
            // The range is inclusive, so 1 to 254 gives 254 addresses. A reversed range makes nCnt
            // zero or negative, which leaves the array empty and pings nothing.
            int nCnt = (nIpHostTo - nIpHostFrom) + 1;
            int nIndex = 0, vIndex, vIpAddr;

            PingData[] pingArry = new PingData[Math.Max(nCnt, 0)];

            if (0 < nCnt)
            {
                for (nIpHost = nIpHostFrom, vIndex = nCnt; vIndex > 0; nIpHost++, vIndex--)
                {
                    // Reverses the four bytes of the host number: 5 becomes 0x05000000, and
                    // 0x11223344 becomes 0x44332211. The uint cast stops the top byte from
                    // sign-extending when it is shifted down.
                    vIpAddr = (((nIpHost << 16) | (nIpHost & 0x0000ff00)) << 8) | (int)((uint)nIpHost >> 24) | (nIpHost >> 8) & 0x0000ff00;
                    vIpAddr = vIpAddr | nMask;

                    // A PingData is created only for addresses where CheckParam.IpValid returns 0.
                    // Other addresses are skipped, so pingRes can be shorter than the range.
                    if (0 == CheckParam.IpValid(vIpAddr, 0, 0, 1))
                    {
                        pingArry[nIndex] = new PingData(vIpAddr);
                        nIndex++;
                    }
                }
            }
            // Trims the unused tail left by skipped addresses before the batch ping runs.
            Array.Resize(ref pingArry, nIndex);
            // 
            Ping(ref pingArry, pingTimeout);
            // out Parameter
            pingRes = pingArry;

            // Always returns 200; the outcome for each address is in its PingData.Result.
            return 200;
        }

        public void Ping(ref PingData[] pingDataArry, int pingTimeout)
        {
            // A null or empty array returns at once, without creating the mutex or any thread.
            if ((null != pingDataArry) && (0 < pingDataArry.Length))
            {
                // Initialize Ping transmission class
                m_nTimeout = pingTimeout;
                // open the Ping thread
                Thread[] pingThreads = new Thread[64];

                // To protect the ProtocolIcmp instance that creates a new Ping thread.
                s_pingPrepareMutex = new Mutex(false, "SYSTEMADMIN_PING_PREPARE_MUTEX");

                // Index of the next address to hand out. The loop fills free slots in the
                // 64-thread table, where a slot is free if it is empty or its thread has stopped.
                // It rescans without sleeping until every address has a thread, then polls until
                // every slot is empty or stopped.
                int ipInAddrIx = 0;
                while (true)
                {
                    if (ipInAddrIx < pingDataArry.Length)
                    {
                        for (int index = 0; index < pingThreads.Length; index++)
                        {
                            Thread pingThread = pingThreads[index];
                            if ((null == pingThread) || (pingThread.ThreadState == ThreadState.Stopped))
                            {
                                pingThreads[index] = new Thread(new ParameterizedThreadStart(PingThread));
                                // Each PingData gets this call's timeout, which overrides the
                                // value it was built with.
                                pingDataArry[ipInAddrIx].Timeout = pingTimeout;
                                pingThreads[index].Start(pingDataArry[ipInAddrIx]);

                                ipInAddrIx++;

                                // Leaves the slot scan once the last address has a thread; the
                                // while loop then moves to the waiting branch.
                                if (pingDataArry.Length <= ipInAddrIx)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Wait until all threads are over
                        int stillRunning = 0;
                        for (int index = 0; index < pingThreads.Length; index++)
                        {
                            Thread pingThread = pingThreads[index];
                            if (null != pingThread && pingThread.ThreadState != ThreadState.Stopped)
                            {
                                stillRunning = 1;
                                break;
                            }
                        }
                        if (0 == stillRunning)
                        {
                            break;
                        }
                    }
                }

                // Disposed only after every worker has stopped, because workers wait on this
                // static mutex while they construct their ProtocolIcmp.
                if (null != s_pingPrepareMutex)
                {
                    s_pingPrepareMutex.Dispose();
                }
                s_pingPrepareMutex = null;
            }
        }

        /// <summary>
        /// Ping
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="pingTimeout"></param>
        /// <returns></returns>
        public int Ping(IPAddress ipAddress, Int32 pingTimeout)
        {
            Ping ping = null;
            PingReply pingReply = null;

            #region Local method

            //
            // Subfunction 1
            //
            int PingException(ArgumentNullException exception)
            {
                // Store the error text
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }

            //
            // Subfunction 2
            //
            int PingException2(ArgumentOutOfRangeException exception)
            {
                // An ArgumentOutOfRangeException, such as one from a negative timeout passed to
                // Send, maps to 2002 rather than 2003.
                m_lastErrorText = exception.ToString();
                return 2002;
            }

            //
            // Subfunction 3
            //
            int PingException3(ObjectDisposedException exception)
            {
                m_lastErrorText = exception.ToString();
                return 2003;
            }

            //
            // Subfunction 4
            //
            int PingException4( InvalidOperationException exception )
            {
                // Pingオブジェクトがビジー状態の場合にスロー。
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }

            //
            // Subfunction 5
            //
            int PingException5( SocketException exception )
            {
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }
            #endregion Local method

            //
            // 'Send()' method to test ICMP
            //

            if (null == ipAddress)
            {
                // A null address throws instead of returning a code; worker threads catch the
                // exception and report 2003.
                throw new ArgumentNullException("ipAddress");
            }

            byte[] ipBytes = ipAddress.GetAddressBytes();
            Int32 Total = 0;
            Int32 i = 0, nLen = ipBytes.Length;
            if (0 < nLen)
            {
                do
                {
                    Total = ipBytes[i] + Total;
                    i++;
                }
                while (i < nLen);
            }
            if (0 == Total)
            {
                return 2002;
            }

            // Clear strings to store error text
            m_lastErrorText = string.Empty;

            // The error text is cleared only after the checks above, so an early 2002 leaves the
            // previous text in LastErrorText.
            try
            {
                ping = new Ping();
                pingReply = ping.Send(ipAddress, pingTimeout);

                // Get ping state
                m_nIcmpState = (Int32)pingReply.Status;

                // A reply that arrives but is not Success, such as TimedOut, returns 2003 with
                // m_nIcmpState already set to its status.
                if (IPStatus.Success != pingReply.Status)
                {
                    return 2003;
                }
            }
            catch (ArgumentNullException ex)
            {
                return PingException(ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return PingException2(ex);
            }
            catch (ObjectDisposedException ex)
            {
                return PingException3(ex);
            }
            catch (InvalidOperationException ex)
            {
                return PingException4(ex);
            }
            catch (SocketException ex)
            {
                return PingException5(ex);
            }
            finally
            {
                // This finally block runs on every return from the try block, so the Ping object
                // is disposed whether Send succeeded, failed or threw.
                if (null != ping)
                {
                    ping.Dispose();
                }
            }
            return 200;
        }

        /// <summary>
        /// Uses the default timeout from eTimeout.Default.
        /// </summary>
        public int Ping(IPAddress ipAddress)
        {
            return this.Ping(ipAddress, (int)eTimeout.Default);
        }

        public void PingTTL(ref PingData[] pingDataArry, int pingTimeout, int segmentHopLimit, DelegateCallbackPingExecute callback, CancellationTokenSource cancelTokenSrc)
        {
            if ((null != pingDataArry) && (0 < pingDataArry.Length))
            {
                // Initialize Ping transmission class
                m_nTimeout = pingTimeout;
                // Stored in the static field before any thread starts, so every worker's PingTTL
                // sees this hop limit.
                m_segmentHopLimit = segmentHopLimit;
                // Start ping thread
                Thread[] pingThreads = new Thread[64];

                // To protect the ProtocolIcmp instance that creates a new Ping thread.
                s_pingPrepareMutex = new Mutex(false, "SYSTEMADMIN_PING_PREPARE_MUTEX");

                // Fills and polls the 64 slots the same way as the Ping batch method.
                int ipInAddrIx = 0;
                while (true)
                {
                    if (ipInAddrIx < pingDataArry.Length)
                    {
                        for (int index = 0; index < pingThreads.Length; index++)
                        {
                            Thread pingThread = pingThreads[index];
                            if ((null == pingThread) || (pingThread.ThreadState == ThreadState.Stopped))
                            {
                                pingThreads[index] = new Thread(new ParameterizedThreadStart(PingTTLThread));
                                object[] args = new object[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.Max];
                                pingDataArry[ipInAddrIx].Timeout = pingTimeout;
                                args[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.PingData] = pingDataArry[ipInAddrIx];
                                // Each worker gets its own args array, but all workers share the
                                // same callback and token source, so the callback can run on
                                // several threads at once.
                                args[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.Callback] = callback;
                                args[(int)ProtocolIcmp.eThreadParmPingTTLIProperty.CancelTokenSrc] = cancelTokenSrc;
                                pingThreads[index].Start(args);

                                ipInAddrIx++; // Go to next IP address

                                if (pingDataArry.Length <= ipInAddrIx)
                                {
                                    break; // Terminate thread start
                                }
                            }
                        }
                    }
                    else
                    {
                        // Check if the thread is over
                        int stillRunning = 0;
                        for (int index = 0; index < pingThreads.Length; index++)
                        {
                            Thread pingThread = pingThreads[index];
                            if (null != pingThread && pingThread.ThreadState != ThreadState.Stopped)
                            {
                                stillRunning = 1;
                                break;
                            }
                        }
                        if (0 == stillRunning)
                        {
                            break;      // All threads are over
                        }
                    }

                } // while( loop )

                // Disposed only after every worker has stopped, for the same reason as in the Ping
                // batch method.
                if (null != s_pingPrepareMutex)
                {
                    s_pingPrepareMutex.Dispose();
                }
                s_pingPrepareMutex = null;
            }           
        }

        public int PingTTL(IPAddress ipAddress, Int32 pingTimeout)
        {
            Ping ping = null;
            PingReply pingReply = null;
            byte[] ipBytes;

            #region Local method

            //
            // Subfunction 1
            //
            int PingTTLException(ArgumentNullException exception)
            {
                // Store the error text
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }

            //
            // Subfunction 2
            //
            int PingTTLException2(ArgumentOutOfRangeException exception)
            {
                m_lastErrorText = exception.ToString();
                return 2002;
            }

            //
            // Subfunction 3
            //
            int PingTTLException3(ObjectDisposedException exception)
            {
                m_lastErrorText = exception.ToString();
                return 2003;
            }

            //
            // Subfunction 4
            //
            int PingTTLException4(InvalidOperationException exception)
            {
                // Pingオブジェクトがビジー状態の場合にスロー。
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }

            //
            // Subfunction 5
            //
            int PingTTLException5(SocketException exception)
            {
                m_lastErrorText = exception.ToString();
                // Returns 'host does not exist', as the ping is considered to have failed.
                return 2003;
            }
            #endregion Local method

            //
            // 'Send()' method to test ICMP
            //
            if (null == ipAddress)
            {
                throw new ArgumentNullException("ipAddress");
            }

            ipBytes = ipAddress.GetAddressBytes();
            Int32 Total = 0;
            Int32 i = 0, nLen = ipBytes.Length;
            if (0 < nLen)
            {
                do
                {
                    Total = ipBytes[i] + Total;
                    i++;
                }
                while (i < nLen);
            }
            // Applies the same all-zero-address check as Ping: such an address returns 2002
            // without sending.
            if (0 == Total)
            {
                return 2002;
            }

            // Clear strings to store error text
            m_lastErrorText = string.Empty;

            try
            {
                ping = new Ping();

                // pingデータ
                string data = "abcdefghijklmnopqrstuvwabcdefghi";
                // 32 ASCII bytes are sent as the echo payload.
                byte[] sendByteArry = Encoding.ASCII.GetBytes(data);
                // The TTL comes from the static hop limit, and DontFragment is true. If the hop
                // limit runs out before the packet reaches the target, the reply status is not
                // Success, so the method returns 2003 with that status in m_nIcmpState.
                PingOptions pingOpt = new PingOptions(m_segmentHopLimit, true);

                pingReply = ping.Send(ipAddress, pingTimeout, sendByteArry, pingOpt);

                // Get ping state
                m_nIcmpState = (Int32)pingReply.Status;

                if (IPStatus.Success != pingReply.Status)
                {
                    return 2003;
                }
            }
            catch (ArgumentNullException ex)
            {
                return PingTTLException(ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return PingTTLException2(ex);
            }
            catch (ObjectDisposedException ex)
            {
                return PingTTLException3(ex);
            }
            catch (InvalidOperationException ex)
            {
                return PingTTLException4(ex);
            }
            catch (SocketException ex)
            {
                return PingTTLException5(ex);
            }
            finally
            {
                if (null != ping)
                {
                    ping.Dispose();
                }
            }
            return 200;
        }

    }
}
