/*
 * Gives protocol subclasses a shared UDP-style layer: sending datagrams, a background receive
 * loop, a queue of received packets, name and NIC address lookups, and composing and testing
 * integer return codes. The socket, the packet queue, the lock objects, the receive event, the
 * receive mutex and the parallelism semaphore are static, so every instance in the process shares
 * them. ReceivePacketThread posts one BeginReceiveFrom at a time and blocks on the manual-reset
 * event. AsyncRecvCallback copies the received bytes into the queue through AddRecvPacket and then
 * sets the event so the loop posts the next receive. Consumers drain the queue with
 * GetHeadRecvPacket, and TermProtocol stops the loop and closes the socket.
 */
using Lorvolin.Bus.AdminConsole.AcCommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// BootPプロトコル、または他プロトコルが継承する共通プロトコルクラス
    /// </summary>
    public abstract partial class ProtocolCommon : IDisposable
    {
        /// <summary>
        /// 自端末のネットワーク情報（IPアドレス／MACアドレス）を格納する変数
        /// </summary>
        protected readonly MyNetworkInfo m_MyNetworkInfo;

        /// <summary>最後にエラーが発生したOSのエラー文字列を取得する</summary>
        /// <value>最後にエラーが発生したOSのエラー文字列</value>
        public string LastOsErrorText
        {
            // SendPacket, GetIPv4AddrByHost, GetMacAddr, TermProtocol and the receive loop store
            // caught exception messages here; the value stays until the next failure overwrites
            // it, and the constructor resets it to empty.
            get { return m_strLastOsErr; }
            protected set { m_strLastOsErr = value; }
        }

        /// <summary>最後にエラーが発生したOSのエラー文字列</summary>
        private string m_strLastOsErr = string.Empty;

        /// <summary>ソケット</summary>
        protected static Socket m_pSocket = null;

        /// <summary>NICのNo
        /// NICが複数ある場合、指定したNICでPacketの送受信を行うように指定する場合に使用する
        /// ※CPCP-45対応で追加（RN/OOT/AC販協プロトコル共通で使用する）
        /// </summary>
        private int m_nNicNo;

        /// <summary>受信時のタイムアウト値</summary>
        private int m_nTimeoutRecv;

        /// <summary>送信時のタイムアウト値</summary>
        private int m_nTimeoutSend;

        /// <summary>受信データ格納のリスト</summary>
        protected static List<byte[]> m_RecvPacketList = null;

        /// <summary>受信スレッドに渡すパラメータ</summary>
        private ThreadParmRecvRes m_pRecvPacketThreadParm;

        /// <summary>受信スレッドオブジェクト</summary>
        private Thread m_pRecvPacketThread;

        /// <summary>
        /// Disposed by Dispose(bool) when it is not null; nothing in this class assigns it.
        /// </summary>
        private System.ComponentModel.Container components;

        /// <summary>受信データサイズ</summary>
        private int m_nRecvPacketSize;

        /// <summary>受信データ格納先</summary>
        private byte[] m_pRecvPacketData;

        /// <summary>排他オブジェクト</summary>
        private static object[] m_LockObject = null;

        /// <summary>排他オブジェクトの種類</summary>
        protected enum LockKinds
        {
            /// <summary>
            /// Each member indexes one entry of the static m_LockObject array, so Max must stay
            /// last: the constructor allocates Max objects and Lock indexes the array by the enum
            /// value.
            /// </summary>
            BootP,				// BootPのバッファ排他用
            Recv,				// Receiveバッファ排他用
            RecvData,			// RecvDataへのアクセス排他用
            ChangeIPAddress,	// Directly syncからのIP設定時の排他用
            MemberVariable,		// メンバ変数への排他用
            Send,               // Send処理のアクセス排他用
            Max,				// 排他用オブジェクト数
        };

        /// <summary>並列動作数の最大値列挙値</summary>
        protected enum eMaxValue
        {
            Dummy = 0,

            /// <summary>並列動作数</summary>
            ExecutiveParallelCount = 16,

            /// <summary>既定の並列動作数</summary>
            DefaultExecutiveParallelCount = 5
        };

        /// <summary>並列動作数の最小値列挙値</summary>
        protected enum eMinValue
        {
            Dummy = 0,

            /// <summary>並列動作数</summary>
            ExecutiveParallelCount = 1
        };

        /// <summary>並列動作数</summary>
        protected static int m_ExecutiveParallelCount = (int)eMaxValue.DefaultExecutiveParallelCount;

        /// <summary>通信のスロットル機能（並列動作数）</summary>
        protected static Semaphore m_ExecParallelSemaphore = null;

        /// <summary>非同期受信のイベント</summary>
        static ManualResetEvent m_AsyncRecvEventLock = null;

        /// <summary>受信データのアクセス管理用MUTEX</summary>
        static Mutex m_RecvDataLock = null;

        /// <summary>リクエスト再実行情報を返す</summary>
        /// <value>リクエスト再実行情報への参照</value>
        public RequestRetryInfo RequestRetryInto
        {
            get { return m_RequestRetryInfo; }
        }

        /// <summary>リクエスト再実行情報への参照</summary>
        private RequestRetryInfo m_RequestRetryInfo;

        /// <summary>ソケットオブジェクトへの参照</summary>
        /// <value>ソケットオブジェクトへの参照</value>
        public Socket SocketObj
        {
            // The socket field is static, so getting or setting it through any instance affects
            // all instances in the process, and TermProtocol nulls it for all of them.
            get { return ProtocolCommon.m_pSocket; }
            set { ProtocolCommon.m_pSocket = value; }
        }

        /// <summary>受信のタイムアウト時間[ms]
        /// 
        /// </summary>
        /// <value>受信のタイムアウト時間[ms]</value>
        public int TimeoutRecv
        {
            // The constructor sets both timeouts to 5000 ms; this class stores them and does not
            // apply them to the socket.
            get { return m_nTimeoutRecv; }
            set { m_nTimeoutRecv = value; }
        }

        /// <summary>送信のタイムアウト時間[ms]
        /// 
        /// </summary>
        /// <value>送信のタイムアウト時間[ms]</value>
        public int TimeoutSend
        {
            get { return m_nTimeoutSend; }
            set { m_nTimeoutSend = value; }
        }

        /// <summary>スロットル機能（並列動作数）の並列動作数を設定・取得する</summary>
        /// <value>並列動作数</value>
        public static int ExecutiveParallelCount
        {
            get
            {
                return ProtocolCommon.m_ExecutiveParallelCount;
            }
            set
            {
                // Accepts only 1 through 16; for example 0 or 17 throws ArgumentException and
                // leaves the count and semaphore unchanged.
                if (((int)eMinValue.ExecutiveParallelCount <= value) && ((int)eMaxValue.ExecutiveParallelCount >= value))
                {
                    ProtocolCommon.m_ExecutiveParallelCount = value;
                    //並列実行用Semaphoreの生成
                    ProtocolCommon.m_ExecParallelSemaphore = new Semaphore(0, value);
                    ProtocolCommon.m_ExecParallelSemaphore.Release(value);
                }
                else
                {
                    throw (new ArgumentException("ProtocolCommon::ExecutiveParallelCount::set ERROR"));
                }
            }
        }

        /// <summary>NICのNo
        /// NICが複数ある場合、指定したNICでPacketの送受信を行うように指定する場合に使用する
        /// ※CPCP-45対応で追加（RN/OOT/AC販協プロトコル共通で使用する）
        /// </summary>
        protected int NicNo
        {
            // -1, set by the constructor, means no NIC was chosen; GetIPv4AddrByHost then uses the
            // first resolved address.
            get { return m_nNicNo; }
            set { m_nNicNo = value; }
        }

        /// <summary>パケットを送信する</summary>
        /// <param name="pbyPacketData">送信データ</param>
        /// <param name="dwPacketLen">送信データの長さ</param>
        /// <param name="pSendAddress">送信先</param>
        /// <returns>戻り値：エラーコード</returns>
        public virtual unsafe int SendPacket(byte* pbyPacketData, uint dwPacketLen, IPEndPoint pSendAddress)
        {
            // Returns 2013 before taking the Send lock when no socket exists.
            if (null == m_pSocket)
            {
                return 2013;
            }

            try
            {
                // The lock objects are static, so this serializes sends from every instance that
                // shares the socket.
                Lock(LockKinds.Send, true);
                // Copies exactly dwPacketLen bytes from the pointer, so the caller must supply at
                // least that many readable bytes.
                byte[] pSendData = new byte[dwPacketLen];
                for (uint i = 0; i < dwPacketLen; i++)
                {
                    pSendData[i] = pbyPacketData[i];
                }

                int nSendLen = m_pSocket.SendTo(pSendData, pSendAddress);
                // SendTo reports the number of bytes sent; a count of zero or less is returned as
                // 2016.
                if (0 >= nSendLen)
                {
                    // This return still runs the finally block, so the Send lock is released on
                    // every path, including the exception path.
                    return 2016;
                }
            }
            catch (Exception ex)
            {
                m_strLastOsErr = ex.Message;
                return 2016;
            }
            finally
            {
                Lock(LockKinds.Send, false);
            }
            return 200;
        }

        /// <summary>ホスト名からIPv4アドレスを取得する</summary>
        /// <param name="strHostName">ホスト名</param>
        /// <returns>戻り値：エラーコード</returns>
        public int GetIPv4AddrByHost(string strHostName)
        {
            // Starts at 2002 so that a failed DNS lookup returns 2002 with the exception message
            // kept in LastOsErrorText.
            int nRet = 2002;
            IPHostEntry pHostEntry = null;
            try
            {
                pHostEntry = Dns.GetHostEntry(strHostName);
                nRet = 200;
            }
            catch (Exception ex)
            {
                m_strLastOsErr = ex.Message;
            }

            if (200 != nRet)
            {
                return nRet;
            }

            // A name that resolves to no addresses returns 2014.
            if (0 >= pHostEntry.AddressList.Length)
            {
                return 2014;
            }

            // NIC指定なし（-1）の場合は先頭のアドレス
            int nAddrIndex = (0 <= m_nNicNo) ? m_nNicNo : 0;
            // m_nNicNo is used as an index into the resolved address list; an index at or past its
            // length returns 2014.
            if (nAddrIndex < pHostEntry.AddressList.Length)
            {
                return BitConverter.ToInt32(pHostEntry.AddressList[nAddrIndex].GetAddressBytes(), 0);
            }
            return 2014;
        }

        /// <summary>戻り値の分類と詳細から戻り値を作成する</summary>
        /// <param name="nRetClass">分類</param>
        /// <param name="nRetDetail">詳細</param>
        /// <returns>戻り値</returns>
        public virtual int MakeDllRetCode(int nRetClass, int nRetDetail)
        {
            // Packs the detail into the upper 16 bits and the class into the lower 16; class 2016
            // (0x07E0) with detail 5 gives 0x000507E0. The class must fit in 16 bits to survive
            // the round trip.
            return (nRetDetail << 16) | nRetClass;
        }

        /// <summary>戻り値から分類を取得する</summary>
        /// <param name="nRetCode">戻り値</param>
        /// <returns>分類</returns>
        public static int GetDllErrClass(int nRetCode)
        {
            // Masks the lower 16 bits, so 0x000507E0 yields 2016.
            return nRetCode & 0xFFFF;
        }

        /// <summary>戻り値から詳細を取得する</summary>
        /// <param name="nRetCode">戻り値</param>
        /// <returns>詳細</returns>
        public static int GetDllErrDetail(int nRetCode)
        {
            // The cast to uint makes the shift logical, so a detail with its top bit set is not
            // sign-extended; 0x000507E0 yields 5.
            return (int)((uint)nRetCode >> 16);
        }

        /// <summary>戻り値が成功かどうか</summary>
        /// <param name="nRetCode">戻り値</param>
        /// <returns>true:成功、false:失敗</returns>
        public virtual bool IsSuccess(int nRetCode)
        {
            if (200 == nRetCode)
            {
                return true;
            }
            // Integer division accepts every code from 200 to 299; for example 250 / 100 is 2 and
            // 2016 / 100 is 20.
            return (2 == nRetCode / 100);
        }

        /// <summary>コンストラクタ</summary>
        protected ProtocolCommon()
        {
            // Each instance gets its own network info and retry info, while the lock array is
            // shared.
            m_MyNetworkInfo = new MyNetworkInfo();

            // The lock array is built only on the first construction, with one plain object per
            // LockKinds entry before Max.
            if (null == ProtocolCommon.m_LockObject)
            {
                //Staticな排他オブジェクトの生成
                ProtocolCommon.m_LockObject = new object[(int)LockKinds.Max];
                for (int i = 0; i < ((int)LockKinds.Max); i++)
                {
                    ProtocolCommon.m_LockObject[i] = new object();
                }
            }

            m_strLastOsErr = String.Empty;

            m_nTimeoutRecv = 5000;

            m_nTimeoutSend = 5000;

            m_MyNetworkInfo.Reset();

            m_nNicNo = -1; // NICのNoは初期値：-1（指定なし）

            m_pRecvPacketThreadParm = null;

            m_pRecvPacketThread = null;

            // Default length for each receive; m_pRecvPacketData stays null here and must hold at
            // least this many bytes before ReceivePacketThread runs, because both are passed to
            // BeginReceiveFrom.
            m_nRecvPacketSize = 1024;

            m_pRecvPacketData = null;

            m_RequestRetryInfo = new RequestRetryInfo();
        }

        /// <summary>プロトコル通信クラスの初期化を行う関数</summary>
        /// <param name="nSocketType">ソケットタイプ</param>
        /// <param name="nProtocolType">プロトコルの種類</param>
        /// <param name="nRecvPortNo">受信用ポート番号</param>
        /// <param name="nMaxRecvPacketSize">受信パケット最大サイズ</param>
        /// <returns>戻り値：通信エラー保留-AC17_88、エラーコード</returns>
        protected virtual int InitProtocol(int nSocketType, int nProtocolType,
                                           int nRecvPortNo, int nMaxRecvPacketSize)
        {
            // Forwards to the five-argument overload with true as the last argument.
            return InitProtocol(nSocketType, nProtocolType,
                                     nRecvPortNo, nMaxRecvPacketSize, true);
        }

        /// <summary>プロトコル通信クラスの後始末を行う関数</summary>
        protected virtual void TermProtocol()
        {
            // The order matters: set the end flag, then set the event so the thread's
            // PacketRecvLock(true) wait returns, then Join; without setting the event, Join could
            // block forever.
            if (null != m_pRecvPacketThread)
            {
                m_pRecvPacketThreadParm._bEndRequestFlag = true;
                PacketRecvLock(false);
                m_pRecvPacketThread.Join();
            }

            if (null != m_pSocket)
            {
                try
                {
                    m_pSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException ex)
                {
                    // 未接続のデータグラムソケットはShutdownできないが、Closeは行う
                    m_strLastOsErr = ex.Message;
                }
                // Close and Dispose run even when Shutdown threw, so the socket handle is released
                // either way.
                m_pSocket.Close();
                m_pSocket.Dispose();
            }

            // Clears the shared socket field so SendPacket returns 2013 afterward.
            m_pSocket = null;
            m_pRecvPacketThread = null;
            m_pRecvPacketThreadParm = null;
        }

        /// <summary>パケット受信機能の影響を止めるかどうか</summary>
        /// <param name="bLock">true：止めたい、false：再確定場合</param>
        public void PacketRecvLock(bool bLock)
        {
            if (true == bLock)
            {
                // Blocks until the event is set; ReceivePacketThread resets it before each
                // receive, so this waits for the callback or for a stop request.
                m_AsyncRecvEventLock.WaitOne();
            }
            else
            {
                // The event is manual-reset, so it stays signaled until the next Reset, and a
                // later wait returns at once.
                m_AsyncRecvEventLock.Set();
            }
        }

        /// <summary>MACアドレスが一致するかどうか</summary>
        /// <param name="pMac1">MACアドレス1</param>
        /// <param name="pMac2">MACアドレス2</param>
        /// <returns>true:一致する、false:一致しない</returns>
        public static bool IsMatchMacAddr(byte[] pMac1, byte[] pMac2)
        {
            // A null array on either side counts as no match, even when both are null.
            if ((null == pMac1) || (null == pMac2))
            {
                return false;
            }

            // Arrays of different lengths never match, so the loop below can index both safely.
            if (pMac1.Length != pMac2.Length)
            {
                return false;
            }

            try
            {
                for (int i = 0; i < pMac1.Length; i++)
                {
                    if (pMac1[i] != pMac2[i])
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "IsMatchMacAddr. errText:=" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>受信データの全消去を行う</summary>
        public void pubClearRecvPacket()
        {
            try
            {
                // Lets external callers empty the shared queue; exceptions are logged instead of
                // thrown.
                ClearRecvPacket();
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "ClearRecvPacket errText:=" + e.Message);
            }
        }

        /// <summary>受信データにアクセスするメソッド排他用</summary>
        /// <param name="bLock">true:Lock、false:unLock</param>
        protected void RecvDataLock(bool bLock)
        {
            if (true == bLock)
            {
                // The mutex is static, so every instance's queue access is serialized, and the
                // thread that waits here must be the one that calls ReleaseMutex.
                m_RecvDataLock.WaitOne();
            }
            else
            {
                m_RecvDataLock.ReleaseMutex();
            }
        }

        /// <summary>非同期受信のコールバック</summary>
        /// <param name="ar"></param>
        protected static void AsyncRecvCallback(IAsyncResult ar)
        {
            AsyncRecvParm pPrm = null;		// 非同期受信用のパラメータ
            int nRecvDataLen = 0;	// 受信データテータ

            IPEndPoint pRecvEndPoint = null;
            EndPoint pRecvEp = null;

            // Returns without setting the event, so a null result leaves the receive loop waiting.
            if (null == ar)
            {
                if (true == SharedInstance.EnableLog)
                {
                    SharedInstance.AppLog.WriteOldDebug("AsyncRecvCallback. receiveResult is null.");
                }
                return;
            }
            // 受信を完了
            try
            {
                pPrm = (AsyncRecvParm)ar.AsyncState;

                // After a stop request it returns without reading; the stopping side (TermProtocol
                // or DoStop) has already set the event.
                if (true == pPrm.ThisPtr.m_pRecvPacketThreadParm._bEndRequestFlag)
                {
                    return; // Recvterminateをしていたので終了
                }
                Socket aSocket = pPrm.RecvSocket;
                // EndReceiveFrom fills this endpoint with the sender's address; the value is not
                // used after the call.
                pRecvEndPoint = new IPEndPoint(IPAddress.Any, pPrm.PortNo);
                pRecvEp = pRecvEndPoint;

                nRecvDataLen = aSocket.EndReceiveFrom(ar, ref pRecvEp);

                // A zero-length read adds nothing; Take copies only the received bytes, so the
                // shared buffer can be overwritten by the next receive.
                if (0 < nRecvDataLen)
                {
                    // 受信した長さだけを格納する
                    pPrm.ThisPtr.AddRecvPacket(pPrm.RecvBuf.Take(nRecvDataLen).ToArray());
                }
            }
            catch (NullReferenceException ex)
            {
                SharedInstance.AppLog.WriteOldDebug(ex.ToString());
            }
            catch (Exception ex)
            {
                SharedInstance.AppLog.WriteOld(ex.ToString());
            }
            // Runs after the caught exceptions too, so the loop wakes and posts the next receive
            // even after a failed read.
            pPrm.ThisPtr.PacketRecvLock(false);
        }

        // 戻り値 ：エラーコード
        /// <summary>NICのアドレスを取得する</summary>
        /// <param name="nNicNo">利用するNIC No</param>
        /// <param name="ppIpAddr">IPアドレス</param>
        /// <param name="ppMacAddr">MACアドレス</param>
        /// <returns>戻り値：エラーコード</returns>
        protected unsafe static int GetNicAddress(int nNicNo, ref byte[] ppIpAddr, ref byte[] ppMacAddr)
        {
            NetworkInterfaceInfo[] pNetworkInterfaceInfoArray = null;
            
            // A negative index (such as the -1 "no NIC" default) returns 2015 without a lookup.
            if (0 > nNicNo)
            {
                return 2015;
            }

            try 
            {
                pNetworkInterfaceInfoArray = null;
               
                // Any non-200 result from the card query is returned unchanged.
                int nRes = Network.GetNetworkCardInfo(ref pNetworkInterfaceInfoArray);
                if (200 != nRes)
                {
                    return nRes;
                }

                // An index at or past the card count returns 2014.
                if (pNetworkInterfaceInfoArray.Length <= nNicNo)
                {
                    return  2014;
                }

                ppIpAddr = new byte[4];
                // Splits the integer lowest byte first; 0x0100A8C0 gives bytes C0 A8 00 01, that
                // is 192.168.0.1.
                ppIpAddr[0] = (byte)(pNetworkInterfaceInfoArray[nNicNo].IPv4Address);
                ppIpAddr[1] = (byte)(pNetworkInterfaceInfoArray[nNicNo].IPv4Address >> 8);
                ppIpAddr[2] = (byte)(pNetworkInterfaceInfoArray[nNicNo].IPv4Address >> 16);
                ppIpAddr[3] = (byte)(pNetworkInterfaceInfoArray[nNicNo].IPv4Address >> 24);
                // The MAC array is taken directly from the card info.
                ppMacAddr = pNetworkInterfaceInfoArray[nNicNo].MacAddr;
            } 
            catch (Exception ex) 
            {
                SharedInstance.AppLog.WriteOld("Err could not get NIC info. errText:=" + ex.Message);
                // Any exception during the query or copy is logged and returned as 2021.
                return 2021;
            }
            return 200;
        }

        /// <summary>MACアドレスを取得する</summary>
        /// <param name="nNicNo">利用するNIC No</param>
        /// <param name="ppMacAddr">MACアドレス</param>
        /// <returns>戻り値：エラーコード</returns>
        protected unsafe int GetMacAddr(int nNicNo, ref byte[] ppMacAddr)
        {
            // Negative indexes return 2015 before any interface query.
            if (0 > nNicNo)
            {
                return 2015;
            }

            NetworkInterface[] ipNetworkInterface = null;
            
            try
            {
                ipNetworkInterface = null;

                // システムで認識している全ネットワークインターフェイス情報を取得
                ipNetworkInterface = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                // The index follows the order of the framework's interface list, which includes
                // every interface the system reports; an index past the count returns 2002, and an
                // empty list returns 2014.
                if (null != ipNetworkInterface)
                {
                    int nInterfaceCnt = ipNetworkInterface.Length;
                    if (1 <= nInterfaceCnt)
                    {
                        if (nNicNo >= nInterfaceCnt)
                        {
                            return 2002;
                        }
                        else
                        {
                            System.Net.NetworkInformation.PhysicalAddress pPhysicalAddress = (ipNetworkInterface[nNicNo]).GetPhysicalAddress();
                            // Only the MAC output is written; on every error path ppMacAddr keeps
                            // the caller's value.
                            ppMacAddr = pPhysicalAddress.GetAddressBytes();
                        }
                    }
                    else
                    {
                        return 2014;
                    }
                }
                else
                {
                    return 2014;
                }
            }
            catch (NetworkInformationException ex)
            {
                // Only NetworkInformationException is caught and mapped to 2021; other exceptions
                // reach the caller.
                m_strLastOsErr = ex.Message;
                return 2021;
                
            }

            return 200;
        }

        /// <summary>受信データ用メソッド
        /// 再送時などに、指定された時間に達していなくても
        /// 次の動作を行うための待ち処理用
        /// </summary>
        /// <param name="waitTime">次の送信用待ち時間（ミリ秒）</param>
        protected static void WaitTime(int waitTime)
        {
            // One tick is 100 ns, so milliseconds × 10000 gives ticks; the int product fits only
            // up to 214748 ms.
            System.TimeSpan ts = new System.TimeSpan(waitTime * 10000);
            System.DateTime dt = System.DateTime.Now + ts;

            System.DateTime cur = System.DateTime.Now;

            // Zero or negative waits return at once.
            if (dt > cur)
            {
                // Polls in 100 ms steps, so the wait can run up to about 100 ms past the deadline;
                // 250 ms takes three sleeps, about 300 ms.
                do
                {
                    //  CPU負荷を下げるため、少し待つ
                    System.Threading.Thread.Sleep(100);
                    cur = System.DateTime.Now;
                }
                while (dt > cur);
            }
        }

        /// <summary>受信スレッドが呼び出すメソッド
        /// </summary>
        /// <param name="pParm">継承クラスが指定したパラメータ</param>
        protected void ReceivePacketThread(Object pParm)
        {
            if (true == SharedInstance.EnableLog)
            {
                SharedInstance.AppLog.WriteOldDebug("Start Recv thread.");
            }

            // The parameter must be a ThreadParmRecvRes, because its socket, port and end flag are
            // read with no null check.
            var aParm = pParm as ThreadParmRecvRes;

            AsyncCallback pCallback;
            AsyncRecvParm pPrm;
            // Serves only as the initial endpoint value that BeginReceiveFrom requires; the
            // sender's address is filled in by the callback.
            IPEndPoint pRecvEndPoint = new IPEndPoint(IPAddress.Broadcast, aParm._nPortNo);

            pPrm = new AsyncRecvParm();
            pPrm.RecvSocket = aParm._Socket;
            pPrm.PortNo = aParm._nPortNo;
            // pPrm is built once and reused for every receive; RecvBuf is the same array passed to
            // BeginReceiveFrom, so the callback reads the bytes just received.
            pPrm.RecvBuf = m_pRecvPacketData;
            pPrm.MaxRecvBufSize = m_nRecvPacketSize;
            pPrm.ThisPtr = this;
            pCallback = new AsyncCallback(AsyncRecvCallback);

            while (!aParm._bEndRequestFlag)
            {
                try
                {
                    // Reset must come before BeginReceiveFrom so that the callback's Set, if it
                    // finishes quickly, is not lost and the wait below still returns.
                    m_AsyncRecvEventLock.Reset();
                    // Resetの前に終了が通知されていた場合は、受信を待たずに終了する
                    if (aParm._bEndRequestFlag)
                    {
                        break;
                    }

                    EndPoint point = pRecvEndPoint;

                    // 受信開始
                    aParm._Socket.BeginReceiveFrom(m_pRecvPacketData, 0,
                        m_nRecvPacketSize, SocketFlags.Partial, ref point, pCallback, pPrm);

                    // Blocks until the callback or a stop request sets the event, so only one
                    // receive is outstanding at a time.
                    PacketRecvLock(true);
                    //  次のフローに進んだときに排他状態（Lock）にしておくため
                }
                catch (ArgumentNullException argNullEx)
                {
                    // On any exception the message is kept and the loop goes straight to the next
                    // iteration, without waiting on the event.
                    m_strLastOsErr = argNullEx.Message;
                }
                catch (SocketException socEx)
                {
                    m_strLastOsErr = socEx.Message;
                }
                catch (ObjectDisposedException objDisEx)
                {
                    m_strLastOsErr = objDisEx.Message;
                }
                catch (System.Security.SecurityException secEx)
                {
                    m_strLastOsErr = secEx.Message;
                }
                catch (Exception ex)
                {
                    m_strLastOsErr = ex.Message;
                }
            }

            if (true == SharedInstance.EnableLog)
            {
                SharedInstance.AppLog.WriteOldDebug("End of Recv thread.");
            }
        }

        /// <summary>受信用のパケットが存在するかどうか</summary>
        /// <returns>true:受信用のパケットが存在する、false:存在しない</returns>
        protected bool IsExistRecvPacket()
        {
            // Returns false when the queue is empty or when any exception occurs.
            bool bRet = false;
            try
            {
                RecvDataLock(true);
                bRet = (0 < m_RecvPacketList.Count);
                RecvDataLock(false);
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "IsExistRecvPacket errText:=" + e.Message);
            }
            return (bRet);
        }

        /// <summary>受信データに対して、パケットの追加を行う</summary>
        /// <param name="pReceiveBuffer">受信データへの参照</param>
        /// <param name="receiveBufferLength">受信データの長さ</param>
        unsafe protected void AddRecvPacket(byte* pReceiveBuffer,
                                      int receiveBufferLength)
        {
            // A null pointer is logged and ignored; a non-null one must reference
            // receiveBufferLength readable bytes.
            if (null == pReceiveBuffer)
            {
                SharedInstance.AppLog.WriteOldDebug("AddTailRecvPacket. param is null.");
                return;
            }

            int i;
            byte[] pBufArry = new byte[receiveBufferLength];
            for (i = 0; i < receiveBufferLength; i++)
            {
                pBufArry[i] = pReceiveBuffer[i];
            }
            // The bytes are copied here, and the array overload clones them again before queueing.
            AddRecvPacket(pBufArry);
        }

        /// <summary>受信データにパケットの追加を行う
        /// 本メソッド内でのプロトコル判定を止め、上位の命令判定を行う際にプロトコルを判定するようにした</summary>
        /// <param name="pBufArry">受信データへの参照</param>
        protected void AddRecvPacket(byte[] pBufArry)
        {
            // Null arrays are logged and dropped without changing the queue.
            if (null == pBufArry)
            {
                SharedInstance.AppLog.WriteOld("AddRecvPacket. param is null.");
                return;
            }
            try
            {
                RecvDataLock(true);
                // Cloning keeps the queued packet independent of the caller's array, which may be
                // reused.
                m_RecvPacketList.Add((byte[])pBufArry.Clone());
                RecvDataLock(false);
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "AddRecvPacket errText:=" + e.Message);
            }
        }

        /// <summary>受信データから先頭のデータを返す
        /// 本メソッド内でのプロトコル判定を止め、上位の命令判定を行う際にプロトコルを判定するようにした</summary>
        /// <returns>受信データ</returns>
        protected byte[] GetHeadRecvPacket()
        {
            byte[] pRet = null;
            try
            {
                RecvDataLock(true);
                // An empty queue returns null; this return still passes through the finally block,
                // so the mutex is released.
                if (0 >= m_RecvPacketList.Count)
                {
                    return (null);
                }
                // Packets come out in arrival order: the oldest is removed and returned.
                pRet = m_RecvPacketList[0];
                m_RecvPacketList.RemoveAt(0);
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "GetHeadRecvPacket errText:=" + e.Message);
            }
            finally
            {
                // Releases the mutex on every path, including the empty-queue return and caught
                // exceptions.
                RecvDataLock(false);
            }
            return (pRet);
        }

        /// <summary>受信データに対して、受信データの全消去を行う</summary>
        protected void ClearRecvPacket()
        {
            try
            {
                RecvDataLock(true);
                // Removes every queued packet for all instances, because the list is static.
                m_RecvPacketList.Clear();
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "ClearRecvPacket errText:=" + e.Message);
            }
            finally
            {
                RecvDataLock(false);
            }
        }

        /// <summary>MACアドレス配列(byte* -> byte[])の変換</summary>
        /// <param name="pbyMac">MACアドレス配列</param>
        /// <returns>byte型配列</returns>
        unsafe protected static byte[] ConvertMacByte2Arry(byte* pbyMac)
        {
            // A null pointer gives null; any other pointer must reference at least six bytes,
            // since exactly six are copied.
            if (null == pbyMac)
            {
                SharedInstance.AppLog.WriteOldDebug("ConvertMacByte2Arry. param is null.");
                return (null);
            }

            int i;
            byte[] pRet = null;
            try
            {
                pRet = new byte[6];
                for (i = 0; i < 6; i++)
                {
                    pRet[i] = pbyMac[i];
                }
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "ConvertMacByte2Arry. errText:=" + e.Message);
                return (null);
            }
            return (pRet);
        }

        /// <summary>MACアドレス配列(byte[] -> byte*)の変換</summary>
        /// <param name="orgByteArray">MACアドレス配列</param>
        /// <returns>byte*の値</returns>
        unsafe protected byte* ConvertToBytePtr(byte[] orgByteArray)
        {
            // A null array yields a null pointer rather than an allocation.
            if (null == orgByteArray)
            {
                return ((byte*)0);
            }

            int i;
            byte* pRet = (byte*)0;
            try
            {
                int nWork = orgByteArray.Length;
                // The memory comes from AllocHGlobal and is not freed here; the caller owns it and
                // must release it with Marshal.FreeHGlobal.
                pRet = (byte*)Marshal.AllocHGlobal(nWork).ToPointer();
                for (i = 0; i < nWork; i++)
                {
                    pRet[i] = orgByteArray[i];
                }
            }
            catch (Exception e)
            {
                SharedInstance.AppLog.WriteOld(
                    "GetHeadRecvPacket. errText:=" + e.Message);
                // Returns a null pointer when the copy fails; the log text names
                // GetHeadRecvPacket.
                return (byte*)0;
            }
            return (pRet);
        }

        /// <summary>ロック機能。lockKindで指定したロック変数をロックする。</summary>
        /// <param name="lockKind">ロックの種類（enumで指定）</param>
        /// <param name="bLock">ロック（Lock=true,Unlock=false）</param>
        protected void Lock(LockKinds lockKind, bool bLock)
        {
            //引数のチェック
            if (null == m_LockObject)
            {
                //Lockしない
                return;
            }

            // Monitor is reentrant and thread-affine, so each Lock(kind, true) must be paired with
            // Lock(kind, false) on the same thread; SendPacket does this in finally.
            try
            {
                //Lock指示
                if (true == bLock)
                {
                    //Lock可能か確認し、できないなら可能となるまで待つ
                    Monitor.Enter(m_LockObject[(int)lockKind]);
                }
                else	//Unlock指示
                {
                    // Monitor.Exit throws if this thread does not hold the object; that exception
                    // is caught and written only to debug output.
                    Monitor.Exit(m_LockObject[(int)lockKind]);
                }
            }
            catch (Exception e)
            {
                // Errors are reported only through Debug output and never reach the caller.
                Debug.WriteLine("排他オブジェクトの操作でエラーが発生です。ご確認を！" + e.ToString());
            }
        }

        #region IDisposable メンバー

        /// <summary>「使用中」のリソースをすべてアンマネージ リソースに解放する</summary>
        /// <param name="disposing">マネージ/アンマネージの各リソースが解放される場合は true</param>
        protected virtual void Dispose(bool disposing)
        {
            // Releases only the components container; the socket and receive thread are released
            // by TermProtocol.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
        }

        /// <summary>「使用中」のリソースをすべてアンマネージ リソースに解放する</summary>
        public void Dispose()
        {
            // Suppresses finalization; this class declares no finalizer of its own.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>受信スレッドに渡すパラメータ</summary>
    class ThreadParmRecvRes
    {
        /// <summary>SOCKET</summary>
        public Socket _Socket;

        /// <summary>ポート番号</summary>
        public int _nPortNo;

        /// <summary>受信タイムアウト</summary>
        public int _nTimeout;

        /// <summary>処理を終了する事をthreadへ通達</summary>
        public bool _bEndRequestFlag;

        /// <summary>受信スレッドを破棄する</summary>
        public void DoStop(ProtocolCommon ownerPtr)
        {
            // Same stop sequence as TermProtocol: set the flag first, then set the event so the
            // waiting loop sees the flag; this method does not join the thread.
            _bEndRequestFlag = true;
            ownerPtr.PacketRecvLock(false);
        }

        /// <summary>コンストラクタ</summary>
        /// <param name="socket">ソケット</param>
        /// <param name="portNo">受信用のポート番号</param>
        /// <param name="maxpacketsize">最大パケットサイズ</param>
        /// <param name="timeout">受信タイムアウト値</param>
        public ThreadParmRecvRes(Socket socket, int portNo, int maxpacketsize, int timeout)
        {
            // The maxpacketsize argument is not stored.
            _Socket = socket;
            _nPortNo = portNo;
            _nTimeout = timeout;
        }

        /// <summary>
        /// Gives a second name for _Socket; both read and write the same field.
        /// </summary>
        public Socket RecvSocket
        {
            get { return _Socket; }
            set { _Socket = value; }
        }
    }

    /// <summary>非同期受信用のパラメータ</summary>
    class AsyncRecvParm
    {
        /// <summary>ソケット</summary>
        private Socket m_pSocket;

        /// <summary>受信バッファ</summary>
        private byte[] m_pRecvBuf;

        /// <summary>受信バッファの最大サイズ</summary>
        private int m_nMaxRecvBufSize;

        /// <summary>ポート番号</summary>
        private int m_nPortNo;

        /// <summary>ProtocolCommonの参照</summary>
        private ProtocolCommon m_pThis;

        /// <summary>ソケットを返す</summary>
        /// <value>ソケットを返す</value>
        public Socket RecvSocket
        {
            // The object is passed as AsyncState to BeginReceiveFrom, and AsyncRecvCallback reads
            // its socket, port, buffer and owner back from it.
            get { return m_pSocket; }
            set { m_pSocket = value; }
        }

        /// <summary>受信バッファを返す</summary>
        /// <value>受信バッファを返す</value>
        public byte[] RecvBuf
        {
            get { return m_pRecvBuf; }
            set { m_pRecvBuf = value; }
        }

        /// <summary>受信バッファの最大サイズを返す</summary>
        /// <value>受信バッファの最大サイズ</value>
        public int MaxRecvBufSize
        {
            get { return m_nMaxRecvBufSize; }
            set { m_nMaxRecvBufSize = value; }
        }

        /// <summary>ポート番号を返す</summary>
        /// <value>ポート番号</value>
        public int PortNo
        {
            get { return m_nPortNo; }
            set { m_nPortNo = value; }
        }

        /// <summary>ProtocolCommonの参照を返す</summary>
        /// <value>ProtocolCommonの参照</value>
        public ProtocolCommon ThisPtr
        {
            get { return m_pThis; }
            set { m_pThis = value; }
        }
    }
}
