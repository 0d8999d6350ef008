/*
 * Creates the socket shared by all ProtocolCommon instances and starts its receive thread. The
 * static constructor builds the receive list, the async-receive event and the receive mutex once
 * per process, before any instance exists. The timeout properties hold static values: set before
 * InitProtocol, they are applied when the socket is created; set afterwards, they are also pushed
 * to the live socket at once. InitProtocol binds to a chosen NIC's address or to all interfaces.
 * Only after a successful bind does it publish the socket and hand it to a background
 * ReceivePacketThread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// 共通プロトコルクラス：共有ソケットの生成と受信スレッドの開始
    /// </summary>
    public abstract partial class ProtocolCommon
    {
        /// <summary>自端末のネットワーク情報（IPアドレス／MACアドレス）</summary>
        public class MyNetworkInfo
        {
            /// <summary>IPv4アドレス</summary>
            public byte[] IpAddr { get; set; }

            /// <summary>MACアドレス</summary>
            public byte[] MacAddr { get; set; }

            /// <summary>情報を消去する</summary>
            public void Reset()
            {
                // After a reset, both addresses are null until InitProtocol fills them again for a
                // chosen NIC.
                IpAddr = null;
                MacAddr = null;
            }
        }

        /// <summary>リクエスト再実行情報</summary>
        public class RequestRetryInfo
        {
        }

        /// <summary>共有ソケットの受信タイムアウト値[ms]</summary>
        private static int m_nSocketRecvTimeout = 0;

        /// <summary>共有ソケットの送信タイムアウト値[ms]</summary>
        private static int m_nSocketSendTimeout = 0;

        /// <summary>受信リスト、非同期受信のイベント、受信データのMUTEXを生成する</summary>
        static ProtocolCommon()
        {
            m_RecvPacketList = new List<byte[]>();
            m_AsyncRecvEventLock = new ManualResetEvent(false);
            m_RecvDataLock = new Mutex();
        }

        /// <summary>共有ソケットの受信タイムアウト値[ms]</summary>
        public static int RecvTimeout
        {
            get { return m_nSocketRecvTimeout; }
            set
            {
                m_nSocketRecvTimeout = value;
                if (null != m_pSocket)
                {
                    // The live socket takes the new value at once, not only at the next
                    // InitProtocol.
                    m_pSocket.ReceiveTimeout = value;
                }
            }
        }

        /// <summary>共有ソケットの送信タイムアウト値[ms]</summary>
        public static int SendTimeout
        {
            get { return m_nSocketSendTimeout; }
            set
            {
                m_nSocketSendTimeout = value;
                if (null != m_pSocket)
                {
                    m_pSocket.SendTimeout = value;
                }
            }
        }

        /// <summary>プロトコル通信クラスの初期化を行う関数</summary>
        /// <param name="nSocketType">ソケットタイプ</param>
        /// <param name="nProtocolType">プロトコルの種類</param>
        /// <param name="nRecvPortNo">受信用ポート番号</param>
        /// <param name="nMaxRecvPacketSize">受信パケット最大サイズ</param>
        /// <param name="bEnableRecvBroadcast">ブロードキャストを許可するかどうか</param>
        /// <returns>戻り値：200 成功、2012 ソケットの生成またはバインドに失敗</returns>
        protected virtual int InitProtocol(int nSocketType, int nProtocolType,
                                           int nRecvPortNo, int nMaxRecvPacketSize, bool bEnableRecvBroadcast)
        {
            IPAddress bindAddress = IPAddress.Any;
            // A negative NIC number binds to every interface and leaves m_MyNetworkInfo untouched.
            if (0 <= m_nNicNo)
            {
                byte[] ipAddr = null;
                byte[] macAddr = null;
                // If the NIC's address can't be read, the call fails with the same 2012 as a
                // socket error, before any socket exists.
                if (200 != GetNicAddress(m_nNicNo, ref ipAddr, ref macAddr))
                {
                    return 2012;
                }
                m_MyNetworkInfo.IpAddr = ipAddr;
                m_MyNetworkInfo.MacAddr = macAddr;
                bindAddress = new IPAddress(ipAddr);
            }

            Socket socket = null;
            try
            {
                // The int arguments are cast straight to SocketType and ProtocolType, so callers
                // pass those enums' values.
                socket = new Socket(AddressFamily.InterNetwork, (SocketType)nSocketType, (ProtocolType)nProtocolType);
                socket.EnableBroadcast = bEnableRecvBroadcast;
                socket.ReceiveTimeout = m_nSocketRecvTimeout;
                socket.SendTimeout = m_nSocketSendTimeout;
                // Bind is last in the try, so a bind failure still closes the new socket below.
                socket.Bind(new IPEndPoint(bindAddress, nRecvPortNo));
            }
            catch (Exception ex)
            {
                // The message is kept so callers can report why the socket failed.
                m_strLastOsErr = ex.Message;
                if (null != socket)
                {
                    socket.Close();
                }
                return 2012;
            }

            // The shared fields change only after a successful bind; a failed call leaves them as
            // they were.
            m_pSocket = socket;
            m_nRecvPacketSize = nMaxRecvPacketSize;
            // The receive buffer and the thread parameter both use nMaxRecvPacketSize as the
            // largest packet.
            m_pRecvPacketData = new byte[nMaxRecvPacketSize];
            m_pRecvPacketThreadParm = new ThreadParmRecvRes(socket, nRecvPortNo, nMaxRecvPacketSize, m_nTimeoutRecv);
            m_pRecvPacketThread = new Thread(ReceivePacketThread);
            // A background thread doesn't keep the process alive after Main returns.
            m_pRecvPacketThread.IsBackground = true;
            m_pRecvPacketThread.Start(m_pRecvPacketThreadParm);
            return 200;
        }
    }
}
