/*
 * Builds and sends WebRequest calls for derived protocol classes and folds every outcome into one
 * int code, telling HTTP and FTP responses apart where it reads status codes. The constructors fix
 * the base URI, port, timeouts and credentials. CreateBaseWebRequest then joins the base URI's
 * scheme and host with a port and a relative path. The SendRequest and SendRequestOutSeg families
 * call GetResponse, map each exception to a code, and convert the body into bytes, a string or an
 * Image wrapped in a WebResult. Failure text is left in m_strLastOsErr, and a WebException's body
 * in m_strErrResponce, so callers read LastOsError and ErrResponce after a failing call.
 */
using System;
using System.Data;
using System.Net;
using System.Text;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Lorvolin.Bus.AdminConsole.AcFileIO;

#region Lorvolin.Bus.AdminConsole.AcProtocol
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// 機能概要：基本Protocol共通クラス
    /// </summary>
    public abstract class StdProtocolCommon : ProtocolCommon
    {
        #region Constructor
        ///<summary>
        ///カスタムのUriSchemeで、指定したホスト名、ポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="strHost">IPアドレスまたは、ホスト名</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, string strHost, int nPortNo, int nTimeout, string strUser, string strPass)
        {
            // Every constructor follows this pattern: bSucceeded becomes true only after the last
            // assignment, and the finally block calls Dispose(true) when any earlier step threw,
            // for example a UriFormatException from a bad scheme or host. There is no catch, so
            // the exception still reaches the caller after that cleanup.
            bool bSucceeded = false;

            try
            {
                // A null or empty host falls back to DEFAULT_HOST, so an empty argument does not
                // leave the Uri below without a host.
                if (true == string.IsNullOrEmpty(strHost))
                {
                    strHost = DEFAULT_HOST;
                }
                // Only the scheme and host go into the base URI, and the explicit port is kept
                // apart in m_nPortNo. CreateBaseWebRequest uses only a URI's scheme and host plus
                // the port it is handed, so a port written into strHost is not used by requests
                // built that way.
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + strHost);
                m_Proxy = null;
                m_nPortNo = nPortNo;
                // One timeout value feeds both directions. TimeoutRecv is what
                // ConvertWebResponseToByteArray applies to stream reads, while the request timeout
                // comes from whatever the caller passes to CreateBaseWebRequest.
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                // Cleared here so that LastOsError reads empty until a request, conversion or
                // logged exception sets it.
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        ///<summary>
        ///カスタムのUriSchemeで、指定したホスト名、URI中のポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///URI中にポート番号特定の変化がある場合のみ使用する
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="strHost">IPアドレスまたは、ホスト名</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, string strHost, int nTimeout, string strUser, string strPass)
        {
            bool bSucceeded = false;

            try
            {
                if (true == string.IsNullOrEmpty(strHost))
                {
                    strHost = DEFAULT_HOST;
                }
                // Here the port comes from the parsed URI. A host such as "dev01:8080" yields
                // 8080, and a host without a port yields what Uri.Port reports for the scheme: 80
                // for http, 443 for https, and -1 for a scheme Uri does not know.
                Uri uri = new Uri(strUriScheme + Uri.SchemeDelimiter + strHost);
                m_BaseUri = uri;
                m_Proxy = null;
                m_nPortNo = uri.Port;
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        ///<summary>
        ///カスタムのUriSchemeで指定したIPv4アドレス、ポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="nIPv4Addr">IPv4アドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, int nIPv4Addr, int nPortNo, int nTimeout, string strUser, string strPass)
        {
            bool bSucceeded = false;

            try
            {
                // The integer is turned into bytes by Network.IntIPv4AddrToByteArry and then into
                // an IPAddress, whose string form becomes the host part of the base URI.
                IPAddress ipAddress = new IPAddress(Network.IntIPv4AddrToByteArry(nIPv4Addr));
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + ipAddress);
                m_Proxy = null;
                m_nPortNo = nPortNo;
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        ///<summary>
        ///カスタムのUriSchemeで指定したIPv4アドレス、URI中のポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///URI中にポート番号特定の変化がある場合のみ使用する
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="nIPv4Addr">IPv4アドレス</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, int nIPv4Addr, int nTimeout, string strUser, string strPass)
        {
            bool bSucceeded = false;

            try
            {
                // Same conversion as the IPv4 constructor above, but the port comes from uri.Port.
                // An IPv4 address string carries no port, so this is always the scheme's default.
                IPAddress ipAddress = new IPAddress(Network.IntIPv4AddrToByteArry(nIPv4Addr));
                Uri uri = new Uri(strUriScheme + Uri.SchemeDelimiter + ipAddress);
                m_BaseUri = uri;
                m_Proxy = null;
                m_nPortNo = uri.Port;
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        ///<summary>
        ///カスタムのUriSchemeで指定したIPアドレス、ポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="iPAddr">IPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, IPAddress iPAddr, int nPortNo, int nTimeout, string strUser, string strPass)
        {
            bool bSucceeded = false;

            try
            {
                m_BaseUri = new Uri(strUriScheme + Uri.SchemeDelimiter + iPAddr);
                m_Proxy = null;
                m_nPortNo = nPortNo;
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        ///<summary>
        ///カスタムのUriSchemeで指定したIPアドレス、URI中のポート番号、
        ///接続タイムアウト、ユーザ名、パスワードを使用して、共通プロトコルクラスの新しいインスタンスを初期化する。
        ///URI中にポート番号特定の変化がある場合のみ使用する
        ///</summary>
        /// <param name="strUriScheme">使用するUriScheme</param>
        /// <param name="iPAddr">IPアドレス</param>
        /// <param name="nTimeout">接続タイムアウトミリ秒</param>
        /// <param name="strUser">ユーザ名</param>
        /// <param name="strPass">パスワード</param>
        protected StdProtocolCommon(string strUriScheme, IPAddress iPAddr, int nTimeout, string strUser, string strPass)
        {
            bool bSucceeded = false;

            try
            {
                // The port again comes from the parsed URI, which is the scheme's default because
                // the address string holds none.
                Uri uri = new Uri(strUriScheme + Uri.SchemeDelimiter + iPAddr);
                m_BaseUri = uri;
                m_Proxy = null;
                m_nPortNo = uri.Port;
                TimeoutSend = nTimeout;
                TimeoutRecv = nTimeout;
                UserName = strUser;
                Password = strPass;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// デフォルトのタイムアウトを使用して、共通プロトコルクラスの新しいインスタンスを初期化します。
        /// </summary>
        protected StdProtocolCommon()
        {
            // This form leaves m_BaseUri null and m_nPortNo at its field default of 0. A derived
            // class must therefore assign HostAddress or HostAddressHttps and PortNo before it
            // builds requests. Both timeouts start at eTimeout.Default, 15000 ms.
            bool bSucceeded = false;

            try
            {
                m_BaseUri = null;
                m_Proxy = null;
                TimeoutSend = (int)eTimeout.Default;
                TimeoutRecv = (int)eTimeout.Default;
                UserName = string.Empty;
                Password = string.Empty;
                m_strLastOsErr = string.Empty;
                bSucceeded = true;
            }
            finally
            {
                if (true != bSucceeded)
                {
                    Dispose(true);
                }
            }
        }
        #endregion Constructor

        /// <summary>
        /// ランダム文字列(16進文字)を作成する。
        /// </summary>
        /// <param name="nRandLen">文字列長</param>
        /// <returns>ランダム文字列</returns>
        public static string CreateRandString(int nRandLen)
        {
            // nRandLen random bytes come from the cryptographic generator. A length of 0 gives an
            // empty string, and a negative length throws OverflowException when the array is
            // created.
            byte[] byRand = new byte[nRandLen];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(byRand);
            }
            StringBuilder sbRand = new StringBuilder();
            const string strChars = "1234567890abcdef";
            int nCharCount = strChars.Length;

            for (int nIdx = 0; nIdx < nRandLen; nIdx++)
            {
                // Each byte picks one character by its value modulo 16. Because 256 is a multiple
                // of 16, each of the 16 characters matches exactly 16 byte values. Example: byte
                // 43 gives 43 % 16 = 11, and strChars[11] is 'b'. The table is not in hex-value
                // order: remainder 0 maps to '1' and remainder 9 to '0'.
                sbRand.Append(strChars[byRand[nIdx] % nCharCount]);
            }
            return sbRand.ToString();
        }

        /// <summary>
        /// ベースURI
        /// </summary>
        protected Uri BaseUri
        {
            // Null after the parameterless constructor until HostAddress or HostAddressHttps is
            // assigned.
            get { return m_BaseUri; }
        }

        /// <summary>
        /// Webリクエスト基本作成
        /// </summary>
        /// <param name="WebUri">Web通信URI</param>
        /// <param name="nPortNo">Web通信ポート番号</param>
        /// <param name="nSendTimeout">Web通信送信タイムアウト</param>
        /// <param name="strRelPath">相対ディレクトリパス</param>
        /// <param name="DestWebReq">Web通信Req出力バッファ</param>
        /// <returns>エラー情報</returns>
        protected virtual int CreateBaseWebRequest(Uri WebUri, int nPortNo, int nSendTimeout, string strRelPath, ref WebRequest DestWebReq)
        {
            // Returns ERR_NORMAL_END on success and an eOperErr code otherwise. DestWebReq is
            // written only after WebRequest.Create succeeds, so when creation fails the caller's
            // reference is unchanged.
            int nErrno = ERR_NORMAL_END;
            string strAddr = null;
            WebRequest webReq = null;

            try
            {
                // A single leading '/' is dropped so the join below does not give a double slash.
                // "/api/x" becomes "api/x", "/" becomes empty, and "" stays empty. Only one slash
                // is removed, so "//x" still yields "/x". A null strRelPath fails on Length and
                // lands in the general catch.
                string strWork = strRelPath;
                if ((0 < strRelPath.Length) && ('/' == strRelPath[0]))
                {
                    if (1 < strRelPath.Length)
                    {
                        strWork = strRelPath.Substring(1);
                    }
                    else
                    {
                        strWork = string.Empty;
                    }
                }
                strAddr = WebUri.Scheme + Uri.SchemeDelimiter + WebUri.Host + ":" + nPortNo + "/" + strWork;
                // WebRequest.Create picks the request type from the scheme. An unregistered scheme
                // raises NotSupportedException and a malformed address raises UriFormatException,
                // each mapped to its own code below.
                webReq = WebRequest.Create(strAddr);
                DestWebReq = webReq;
                // The timeout is set after DestWebReq already holds the request. If this
                // assignment throws, for example for a negative value other than -1, the caller
                // gets an error code but still holds the created request.
                webReq.Timeout = nSendTimeout;
            }
            catch (NotSupportedException webExp)
            {
                nErrno = (int)eOperErr.ErrCreateRequest;
                m_strLastOsErr = webExp.Message;
            }
            catch (ArgumentNullException webExp)
            {
                nErrno = (int)eOperErr.ErrArgNull;
                m_strLastOsErr = webExp.Message;
            }
            catch (System.Security.SecurityException webExp)
            {
                nErrno = (int)eOperErr.ErrSetUriPic;
                m_strLastOsErr = webExp.Message;
            }
            catch (UriFormatException webExp)
            {
                nErrno = (int)eOperErr.ErrUriFmt;
                m_strLastOsErr = webExp.Message;
            }
            catch (Exception webExp)
            {
                // Any other exception is reported as ErrResponsStatusCode (2001), which is the
                // same code GetProtocolStatusCode uses when no status is available. This includes
                // the NullReferenceException from a null strRelPath or WebUri.
                nErrno = (int)eOperErr.ErrResponsStatusCode;
                m_strLastOsErr = webExp.Message;
            }

            return nErrno;
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">WebRequest</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="webRes">WebResult</param>
        /// <param name="arrayRes">byte型配列</param>
        /// <returns>エラー情報</returns>
        protected int SendRequest(WebRequest webReq, ResponseTypes resType, ref WebResult webRes, ref byte[] arrayRes)
        {
            // Sends webReq, converts the body according to resType and wraps the result in webRes.
            // On full success it returns ERR_NORMAL_END. When no response arrived it returns the
            // transport code, and webRes then holds only that code. When reading the body fails it
            // returns the conversion code at once, and webRes keeps whatever the caller passed in.
            int nErrno = ERR_NORMAL_END;
            WebResponse webResponse = null;
            byte[] byData = null;
            byte[] byJpgData = null;
            string strData = null;

            // A null request returns ErrParamIn (2002) before anything else, leaving webRes and
            // arrayRes untouched.
            if (null == webReq)
            {
                return (int)eOperErr.ErrParamIn;
            }

            webResponse = null;  // Webレスポンスデータ消去

            // Webクライアントからリクエストを送信し、サーバから応答を受信するために URI を使用して WebResponse オブジェクトを返します。
            nErrno = SendRequest(webReq, ref webResponse);

            // WebResultにWebReponseを設定
            if (null == webResponse)
            {
                // No response means GetResponse threw. The WebResult then carries only the mapped
                // code, for example 404 from an HTTP error reply or ErrTimeOut (14) for a timeout.
                webRes = new WebResult(nErrno);
            }
            else
            {
                switch (resType)
                {
                    // WebResponseをbyte型に変換
                    case ResponseTypes.ByteArray:
                        byData = null;
                        // The byte conversion reads the whole body in 3072-byte chunks and applies
                        // TimeoutRecv to the stream.
                        nErrno = ConvertWebResponseToByteArray(webResponse, ref byData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            // WebResultにWebReponseを設定
                            webRes = new WebResult(nErrno, webResponse, byData);
                        }
                        break;

                    // WebResponseをImage型に変換
                    case ResponseTypes.Image:
                        byJpgData = null;
                        // The conversion assigns byJpgData only on the path that returns
                        // ERR_NORMAL_END. Otherwise byJpgData stays null, and the null check below
                        // skips decoding.
                        nErrno = ConvertWebResponseToByteArray(webResponse, ref byJpgData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            if (byJpgData != null)
                            {
                                //WebResultにWebReponseを設定（Imageが使う間はストリームを開いたままにする）
                                MemoryStream ms = new MemoryStream(byJpgData);
                                try
                                {
                                    Image img = Image.FromStream(ms);
                                    webRes = new WebResult(nErrno, webResponse, img);
                                }
                                catch (ArgumentException exp1)
                                {
                                    // 画像ではない応答
                                    WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp1, -1);
                                    // Image.FromStream throws ArgumentException for data it cannot
                                    // decode as an image. The code then becomes ErrParamIn (2002)
                                    // and webRes carries only that code, while arrayRes below
                                    // still receives the raw bytes.
                                    nErrno = (int)eOperErr.ErrParamIn;
                                    webRes = new WebResult(nErrno);
                                }
                            }
                        }
                        // Only the Image branch fills arrayRes. ByteArray results travel inside
                        // webRes instead, and the String branch leaves arrayRes as it was.
                        arrayRes = byJpgData;
                        break;

                    case ResponseTypes.String:
                    default:
                        // Any value other than ByteArray or Image, including a number outside the
                        // enum, is read as text.
                        strData = string.Empty;
                        nErrno = ConvertWebResponseToString(webResponse, ref strData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            webRes = new WebResult(nErrno, webResponse, strData);
                        }
                        break;
                }
            }

            // The response is closed even though it was passed to WebResult. Code that reads
            // webRes later should use the converted bytes, string or image rather than the
            // response's stream.
            if (null != webResponse)
            {
                webResponse.Close();  // データストリームを閉じる
            }
            return nErrno;
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">webReq</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="webRes">WebResult</param>
        /// <returns>エラー情報</returns>
        protected int SendRequest(WebRequest webReq, ResponseTypes resType, ref WebResult webRes)
        {
            // Overload that discards the raw image bytes.
            byte[] byJpgData = null;

            return SendRequest(webReq, resType, ref webRes, ref byJpgData);
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">webReq</param>
        /// <param name="webRes">WebResponse</param>
        /// <returns>エラー情報</returns>
        protected int SendRequest(WebRequest webReq, ref WebResponse webRes)
        {
            // Only performs GetResponse and maps its failures; the callers above convert the body.
            // webRes is written only on success, so a caller must set it to null beforehand to
            // detect failure, as the overloads above do.
            int nErrno = ERR_NORMAL_END;

            if (null == webReq)
            {
                return (int)eOperErr.ErrParamIn;
            }
            nErrno = ERR_NORMAL_END;

            // For HttpWebRequest, GetResponse throws WebException for 4xx and 5xx replies, so HTTP
            // error statuses arrive through the WebException branch rather than as a returned
            // response.
            try
            {
                // Webリクエストを送信して返信を受信
                webRes = webReq.GetResponse();
                nErrno = ERR_NORMAL_END;
            }
            catch (IOException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp1, -1);
                m_strLastOsErr = exp1.Message;
                nErrno = (int)eOperErr.ErrResponceData;
            }
            catch (ProtocolViolationException exp2)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp2, -1);
                m_strLastOsErr = exp2.Message;
                nErrno = (int)eOperErr.ErrResRcv;
            }
            catch (NotSupportedException exp3)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp3, -1);
                m_strLastOsErr = exp3.Message;
                nErrno = (int)eOperErr.ErrCreateRequest;
            }
            catch (WebException exp4)
            {
                // WebException is logged at debug level here, but at warning level in
                // SendRequestOutSeg.
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_DEBUG, webReq.RequestUri, exp4, -1);
                m_strLastOsErr = exp4.Message;
                // When a response is attached, such as an HTTP 404 reply, the code is that status
                // number, 404. Without one, GetProtocolStatusCode returns ErrResponsStatusCode
                // (2001) and the exception's status decides instead: Timeout maps to ErrTimeOut
                // (14), ConnectFailure to ErrConnectHrd (2), and anything else to the numeric
                // WebExceptionStatus value.
                nErrno = GetProtocolStatusCode(exp4.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    if (WebExceptionStatus.Timeout == exp4.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOut;
                    }
                    else if (WebExceptionStatus.ConnectFailure == exp4.Status)
                    {
                        nErrno = (int)eOperErr.ErrConnectHrd;
                    }
                    else
                    {
                        nErrno = (int)exp4.Status;
                    }
                }
                // Any error body is stored in m_strErrResponce for the ErrResponce property. The
                // helper's return code is ignored, so it cannot change nErrno. With no response
                // attached, it only clears m_strErrResponce.
                ConvertWebErrResponseToString(exp4.Response); // エラー時のResponseを判別する
            }
            catch (Exception exp5)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp5, -1);
                m_strLastOsErr = exp5.Message;
                nErrno = (int)eOperErr.ErrUnknown;
            }

            return nErrno;
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">WebRequest</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="webRes">WebResult</param>
        /// <param name="arrayRes">byte型配列</param>
        /// <param name="strHttpResult">通信結果文字列</param>
        /// <returns>エラー情報</returns>
        protected int SendRequestOutSeg(WebRequest webReq, ResponseTypes resType, ref WebResult webRes, ref byte[] arrayRes, ref string strHttpResult)
        {
            // Same flow as SendRequest with resType, except that the transport step can also fill
            // strHttpResult with a short text from the inner exception. When that does not happen,
            // strHttpResult is passed through unchanged.
            int nErrno = ERR_NORMAL_END;
            WebResponse webResponse = null;
            byte[] byData = null;
            byte[] byJpgData = null;
            string strData = null;

            if (null == webReq)
            {
                return (int)eOperErr.ErrParamIn;
            }

            webResponse = null;  // Webレスポンスデータ消去

            // Webクライアントからリクエストを送信し、サーバから応答を受信するために URI を使用して WebResponse オブジェクトを返します。
            nErrno = SendRequestOutSeg(webReq, ref webResponse, ref strHttpResult);

            // WebResultにWebReponseを設定
            if (null == webResponse)
            {
                // Without a response the WebResult holds just the transport code. strHttpResult
                // may now hold the first characters of the inner exception's message.
                webRes = new WebResult(nErrno);
            }
            else
            {
                switch (resType)
                {
                    // WebResponseをbyte型に変換
                    case ResponseTypes.ByteArray:
                        byData = null;
                        nErrno = ConvertWebResponseToByteArray(webResponse, ref byData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            // WebResultにWebReponseを設定
                            webRes = new WebResult(nErrno, webResponse, byData);
                        }
                        break;

                    // WebResponseをImage型に変換
                    case ResponseTypes.Image:
                        byJpgData = null;
                        // As in SendRequest, the bytes are read in full before any decoding, so
                        // arrayRes can return them even when decoding fails.
                        nErrno = ConvertWebResponseToByteArray(webResponse, ref byJpgData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            if (byJpgData != null)
                            {
                                //WebResultにWebReponseを設定（Imageが使う間はストリームを開いたままにする）
                                MemoryStream ms = new MemoryStream(byJpgData);
                                try
                                {
                                    Image img = Image.FromStream(ms);
                                    webRes = new WebResult(nErrno, webResponse, img);
                                }
                                catch (ArgumentException exp1)
                                {
                                    // 画像ではない応答
                                    WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp1, -1);
                                    // Data that is not an image becomes ErrParamIn (2002),
                                    // replacing the successful read's code.
                                    nErrno = (int)eOperErr.ErrParamIn;
                                    webRes = new WebResult(nErrno);
                                }
                            }
                        }
                        arrayRes = byJpgData;
                        break;

                    case ResponseTypes.String:
                    default:
                        strData = string.Empty;
                        nErrno = ConvertWebResponseToString(webResponse, ref strData);
                        if (false == IsSuccess(nErrno))
                        {
                            return nErrno;  // プロトコルエラー
                        }
                        else
                        {
                            webRes = new WebResult(nErrno, webResponse, strData);
                        }
                        break;
                }
            }

            // The response is closed here whichever conversion branch built webRes.
            if (null != webResponse)
            {
                webResponse.Close();  // データストリームを閉じる
            }
            return nErrno;
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">webReq</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="webRes">WebResult</param>
        /// <param name="strHttpResult">通信結果文字列</param>
        /// <returns>エラー情報</returns>
        protected int SendRequestOutSeg(WebRequest webReq, ResponseTypes resType, ref WebResult webRes, ref string strHttpResult)
        {
            // Overload that discards the raw image bytes but still passes strHttpResult through.
            byte[] byJpgData = null;

            return SendRequestOutSeg(webReq, resType, ref webRes, ref byJpgData, ref strHttpResult);
        }

        /// <summary>
        /// プロトコル送信リクエスト
        /// </summary>
        /// <param name="webReq">webReq</param>
        /// <param name="webRes">WebResponse</param>
        /// <param name="strHttpResult">通信結果文字列</param>
        /// <returns>エラー情報</returns>
        protected int SendRequestOutSeg(WebRequest webReq, ref WebResponse webRes, ref string strHttpResult)
        {
            // Transport step of the OutSeg family. It maps errors exactly as
            // SendRequest(WebRequest, ref WebResponse) does, apart from logging WebException at
            // warning level and capturing text into strHttpResult.
            int nErrno = ERR_NORMAL_END;

            if (null == webReq)
            {
                return (int)eOperErr.ErrParamIn;
            }
            nErrno = ERR_NORMAL_END;

            try
            {
                // Webリクエストを送信して返信を受信
                webRes = webReq.GetResponse();
                nErrno = ERR_NORMAL_END;
            }
            catch (IOException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp1, -1);
                m_strLastOsErr = exp1.Message;
                nErrno = (int)eOperErr.ErrResponceData;
            }
            catch (ProtocolViolationException exp2)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp2, -1);
                m_strLastOsErr = exp2.Message;
                nErrno = (int)eOperErr.ErrResRcv;
            }
            catch (NotSupportedException exp3)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp3, -1);
                m_strLastOsErr = exp3.Message;
                nErrno = (int)eOperErr.ErrCreateRequest;
            }
            catch (WebException exp4)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp4, -1);
                m_strLastOsErr = exp4.Message;
                nErrno = GetProtocolStatusCode(exp4.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    string strErrMessage = string.Empty;
                    if (WebExceptionStatus.Timeout == exp4.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOut;
                    }
                    else if (WebExceptionStatus.ConnectFailure == exp4.Status)
                    {
                        nErrno = (int)eOperErr.ErrConnectHrd;
                    }
                    else
                    {
                        nErrno = (int)exp4.Status;
                    }
                    // Only when no status code could be read is the inner exception's message
                    // copied into strHttpResult, cut to its first 10 characters. Example: an inner
                    // message "Unable to read data" becomes "Unable to ", while a 9-character
                    // message is kept whole.
                    if (null != exp4.InnerException)
                    {
                        strErrMessage = exp4.InnerException.Message;
                        strHttpResult = strErrMessage;
                        if (10 <= strErrMessage.Length)
                        {
                            strHttpResult = strErrMessage.Substring(0, 10);
                        }
                    }
                }
                ConvertWebErrResponseToString(exp4.Response); // エラー時のResponseを判別する
            }
            catch (Exception exp5)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webReq.RequestUri, exp5, -1);
                m_strLastOsErr = exp5.Message;
                nErrno = (int)eOperErr.ErrUnknown;
            }

            return nErrno;
        }

        /// <summary>
        /// Web応答エラーのステータスコード取得
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <returns>ステータスコード(数値)</returns>
        protected static int GetProtocolStatusCode(WebResponse webRes)
        {
            // Only an exact FtpWebResponse or HttpWebResponse yields a status number, such as HTTP
            // 503 or an FTP reply code. Null and any other type, including subclasses because the
            // check compares exact types, return ErrResponsStatusCode (2001). The callers treat
            // 2001 as meaning no status was available.
            if (default(WebResponse) == webRes)
            {
                return (int)eOperErr.ErrResponsStatusCode;
            }
            if (typeof(FtpWebResponse) == webRes.GetType())
            {
                FtpWebResponse ftpWebRes = (FtpWebResponse)webRes;
                return (int)ftpWebRes.StatusCode;
            }
            if (typeof(HttpWebResponse) == webRes.GetType())
            {
                HttpWebResponse httpWebRes = (HttpWebResponse)webRes;
                return (int)httpWebRes.StatusCode;
            }

            return (int)eOperErr.ErrResponsStatusCode;
        }

        /// <summary>
        /// Web応答の本文取得
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <returns>応答本文</returns>
        protected static string GetProtocolResponseText(WebResponse webRes)
        {
            Stream webStream = null;
            string strResponse = null;

            // Reads an FTP or HTTP response body as UTF-8 text. A null response or any other
            // response type returns an empty string. Any exception while reading is swallowed, and
            // the empty string is returned.
            if (default(WebResponse) == webRes)
            {
                return string.Empty;
            }
            webStream = null;
            strResponse = string.Empty;

            try
            {
                StreamReader webStreamReader = default(StreamReader);
                HttpWebResponse webHtRes = default(HttpWebResponse);
                StreamReader webHtReader = default(StreamReader);
                FtpWebResponse webFtRes = default(FtpWebResponse);

                if (typeof(FtpWebResponse) == webRes.GetType())
                {
                    webFtRes = (FtpWebResponse)webRes;
                    webStream = webFtRes.GetResponseStream();

                    if (null != webStream)
                    {
                        webStreamReader = new StreamReader(webStream, Encoding.UTF8);
                        // Response内容を文字列として読み込む
                        strResponse = webStreamReader.ReadToEnd();
                    }
                }
                else if (typeof(HttpWebResponse) == webRes.GetType())
                {
                    webHtRes = (HttpWebResponse)webRes;
                    webStream = webHtRes.GetResponseStream();

                    if (null != webStream)
                    {
                        webHtReader = new StreamReader(webStream, Encoding.UTF8);
                        // Response内容を文字列として読み込む
                        strResponse = webHtReader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }
            return strResponse;
        }

        /// <summary>
        /// タイムアウト時間
        /// </summary>
        public enum eTimeout
        {
            Dummy = 0,
            /// <summary>
            /// 15000 ms, which is 15 s; the parameterless constructor uses it for both timeouts.
            /// </summary>
            Default = 15000
        }; //< Timeout time [millisecond]

        /// <summary>
        /// サイズ
        /// </summary>
        public enum MaxSize
        {
            Dummy = 0,
            /// <summary>
            /// Size of each Read in ConvertWebResponseToByteArray. The buffer there grows in steps
            /// of 32 chunks, which is 98304 bytes.
            /// </summary>
            ReadBytes = 3072     //< 最大抽出サイズ
        }

        /// <summary>
        /// レスポンスタイプ
        /// </summary>
        public enum ResponseTypes
        {
            /// <summary>
            /// Chooses how SendRequest converts the body; String is also the fallback for any
            /// unknown value.
            /// </summary>
            ByteArray = 0,  //< バイト型配列
            String = 1,     //< 文字列
            Image = 2       //< Image
        };

        /// <summary>
        /// ホスト名またはIPアドレス設定プロパティ:HostAddress
        /// </summary>
        public string HostAddress
        {
            get { return m_BaseUri.AbsoluteUri; }
            // Setting forces the http scheme whatever scheme was used at construction, and it
            // leaves m_nPortNo unchanged. A value such as "dev01:8080" puts the port into the URI
            // but not into PortNo.
            set { m_BaseUri = new Uri(Uri.UriSchemeHttp + Uri.SchemeDelimiter + value); }
        }

        /// <summary>
        /// ホスト名またはIPアドレス設定プロパティ:HostAddress(HTTPS)
        /// </summary>
        public string HostAddressHttps
        {
            get { return m_BaseUri.AbsoluteUri; }
            // Same as HostAddress, but forces the https scheme.
            set { m_BaseUri = new Uri(Uri.UriSchemeHttps + Uri.SchemeDelimiter + value); }
        }

        /// <summary>
        /// 送信タイムアウト時間プロパティ:TimeoutSend
        /// </summary>
        public int TimeoutSend
        {
            // Only stored. In this class the request timeout comes from whatever the caller passes
            // as nSendTimeout to CreateBaseWebRequest.
            get 
            { return m_nTimeoutSend;
            }
            set 
            { m_nTimeoutSend = value;
            }
        }

        /// <summary>
        /// 受信タイムアウト時間プロパティ:TimeoutRecv
        /// </summary>
        public int TimeoutRecv
        {
            // Applied as the response stream's ReadTimeout in ConvertWebResponseToByteArray; the
            // string conversion does not apply it.
            get 
            {
                return m_nTimeoutRecv;
            }
            set 
            {
                m_nTimeoutRecv = value;
            }
        }

        /// <summary>
        /// ポート番号プロパティ：ポート番号
        /// </summary>
        public int PortNo
        {
            // Set at construction from the argument or from the parsed URI's port; neither
            // host-address setter updates it.
            get { return m_nPortNo; }
            set { m_nPortNo = value; }
        }

        /// <summary>
        /// ユーザ名プロパティ：ユーザ名
        /// </summary>
        public string UserName
        {
            get { return m_strUsername; }
            set { m_strUsername = value; }
        }

        /// <summary>
        /// パスワードプロパティ：パスワード
        /// </summary>
        public string Password
        {
            get { return m_strPassword; }
            set { m_strPassword = value; }
        }

        /// <summary>
        /// OS実行情報プロパティ：OS実行情報
        /// </summary>
        public string LastOsError
        {
            // Holds the message of the latest exception caught while creating or sending a
            // request, or passed through WriteLog. Successful calls do not clear it.
            get { return m_strLastOsErr; }
        }

        /// <summary>
        ///　プロキシプロパティ：プロキシ
        /// </summary>
        public WebProxy Proxy
        {
            // Read-only here. SetProxy is the only member of this class that assigns a non-null
            // proxy, and every constructor resets it to null.
            get { return m_Proxy; }
        }

        /// <summary>
        ///　response message when response message include in WebException
        /// </summary>
        public string ErrResponce
        {
            // Reset and refilled by ConvertWebErrResponseToString after each WebException in the
            // send methods, so it reflects only the latest such exception. Successful calls leave
            // it as it was.
            get { return m_strErrResponce; }
            set { m_strErrResponce = value; }
        }

        /// <summary>
        /// プロキシをセットする。
        /// </summary>
        /// <param name="strHost">ホスト名</param>
        /// <param name="nProxyPort">ポート番号</param>
        public void SetProxy(string strHost, int nProxyPort)
        {
            // Replaces any earlier proxy with one built from the given host and port.
            m_Proxy = new WebProxy(strHost, nProxyPort);
        }

        /// <summary>
        /// ホスト未指定時の接続先
        /// </summary>
        private const string DEFAULT_HOST = "127.0.0.1";

        /// <summary>
        /// 正常終了
        /// </summary>
        private const int ERR_NORMAL_END = 200;

        /// <summary>
        /// 操作エラー情報
        /// </summary>
        private enum eOperErr
        {
            /// <summary>
            /// Values from 2000 up mark failures detected in this class, and the small values mark
            /// connect failure and timeouts. ErrTimeOut (14) is used for timeouts in GetResponse
            /// and ErrTimeOutRecv (15) for timeouts while reading the body. These codes share the
            /// int return with ERR_NORMAL_END, with HTTP or FTP status numbers, and with raw
            /// WebExceptionStatus values.
            /// </summary>
            ErrConnectHrd = 2,
            ErrTimeOut = 14,
            ErrTimeOutRecv = 15,
            ErrUnknown = 2000,
            ErrResponsStatusCode = 2001,
            ErrParamIn = 2002,
            ErrUriFmt = 2004,
            ErrResponceData = 2005,
            ErrSetUriPic = 2006,
            ErrCreateRequest = 2007,
            ErrResRcv = 2008,
            ErrArgNull = 2009
        }

        /// <summary>
        /// ベースURI
        /// </summary>
        protected Uri m_BaseUri;

        /// <summary>
        /// WebProxy
        /// </summary>
        protected WebProxy m_Proxy;

        /// <summary>
        /// ポート番号
        /// </summary>
        protected int m_nPortNo;

        /// <summary>
        /// 送信タイムアウト情報
        /// </summary>
        protected int m_nTimeoutSend;

        /// <summary>
        /// 受信タイムアウト情報
        /// </summary>
        protected int m_nTimeoutRecv;

        /// <summary>
        /// ユーザ名
        /// </summary>
        protected string m_strUsername;

        /// <summary>
        /// パスワード
        /// </summary>
        protected string m_strPassword;

        /// <summary>
        /// OS実行情報
        /// </summary>
        protected string m_strLastOsErr;

        /// <summary>
        /// Body text of the latest WebException response, read by ConvertWebErrResponseToString and
        /// exposed as ErrResponce.
        /// </summary>
        protected string m_strErrResponce;

        /// <summary>
        /// WebException response message 取得
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <returns>ステータスコード(数値)</returns>
        private int ConvertWebErrResponseToString(WebResponse webRes)
        {
            // Clears m_strErrResponce before anything else, so a WebException without a response
            // leaves it empty rather than holding an older body. The body is decoded by
            // StreamReader's default UTF-8 with byte-order-mark detection. Closing the reader in
            // finally also closes the response stream.
            int nErrno;
            StreamReader resStream = null;

            m_strErrResponce = string.Empty;

            if (null == webRes)
            {
                return (int)eOperErr.ErrParamIn;
            }
            resStream = null;

            try
            {
                // Response内容を文字列として読み込む
                resStream = new StreamReader(webRes.GetResponseStream());
                m_strErrResponce = resStream.ReadToEnd();
                nErrno = ERR_NORMAL_END;
            }
            catch (IOException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrResponceData;
            }
            catch (WebException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                // A nested WebException while reading maps as in SendRequest, except that a
                // timeout gives ErrTimeOutRecv (15) and ConnectFailure has no case of its own.
                nErrno = GetProtocolStatusCode(exp1.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    if (WebExceptionStatus.Timeout == exp1.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOutRecv;
                    }
                    else
                    {
                        nErrno = (int)exp1.Status;
                    }
                }
            }
            catch (Exception exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrUnknown;
            }
            finally
            {
                if (null != resStream)
                {
                    resStream.Close();
                }
            }

            return nErrno;
        }

        /// <summary>
        /// WebReponse変換・・・byte型
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <param name="resData">resData</param>
        /// <returns>ステータスコード(数値)</returns>
        private int ConvertWebResponseToByteArray(WebResponse webRes, ref byte[] resData)
        {
            // Reads the whole body into a byte array whose final length equals the number of bytes
            // actually read. resData is assigned only on success, so after a failure the caller's
            // array is left as it was.
            int nErrno;
            Stream resStream = null;
            byte[] byData = null;
            int nReadSize;
            int nSize;

            if (null == webRes)
            {
                return (int)eOperErr.ErrParamIn;
            }
            resStream = null;

            try
            {
                // ContentLength is -1 when the server sent none, and 0 for an empty body. Both
                // cases start with a 98304-byte buffer (3072 * 32); otherwise the buffer starts at
                // the announced length.
                if (0L >= webRes.ContentLength)
                {
                    nSize = (int)MaxSize.ReadBytes * 32;
                }
                else
                {
                    nSize = (int)webRes.ContentLength;
                }
                byData = new byte[nSize]; // レスポンスデータサイズをリサイズ
                resStream = webRes.GetResponseStream();  // レスポンスストリームを作成
                // Stream reads use TimeoutRecv. A stream that does not support timeouts throws
                // InvalidOperationException here, which ends in the general catch as ErrUnknown
                // (2000).
                resStream.ReadTimeout = m_nTimeoutRecv;
                nReadSize = (int)MaxSize.ReadBytes;
                nSize = 0;
                while (true)
                {
                    // Before each read, the buffer grows to nSize + 98304 when 3072 or fewer free
                    // bytes remain, so every Read has room for a full chunk. Example:
                    // ContentLength 1000 gives a 1000-byte buffer, which grows to 98304 before the
                    // first read.
                    if ((nSize + (int)MaxSize.ReadBytes) >= byData.Length)
                    {
                        Array.Resize<byte>(ref byData, nSize + ((int)MaxSize.ReadBytes * 32));
                    }
                    nReadSize = resStream.Read(byData, nSize, (int)MaxSize.ReadBytes);
                    nSize += nReadSize;
                    // Read may return fewer than 3072 bytes before the body is finished; only a
                    // return of 0 marks the end. Example: a 5000-byte body read as 3072, then
                    // 1928, then 0 ends with nSize 5000 and the array trimmed to 5000 bytes.
                    if (0 >= nReadSize)
                    {
                        Array.Resize<byte>(ref byData, nSize); // レスポンスデータサイズをリサイズ
                        resData = byData;
                        nErrno = ERR_NORMAL_END;
                        break;
                    }
                }
            }
            catch (IOException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrResponceData;
            }
            catch (ProtocolViolationException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrResRcv;
            }
            catch (NotSupportedException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrCreateRequest;
            }
            catch (WebException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = GetProtocolStatusCode(exp1.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    if (WebExceptionStatus.Timeout == exp1.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOutRecv;
                    }
                    else
                    {
                        nErrno = (int)exp1.Status;
                    }
                }
            }
            catch (Exception exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrUnknown;
            }
            finally
            {
                if (null != resStream)
                {
                    resStream.Close();
                }
            }

            return nErrno;
        }

        /// <summary>
        /// WebReponse変換・・・string型
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <param name="resData">resData</param>
        /// <returns>ステータスコード(数値)</returns>
        private int ConvertWebResponseToString(WebResponse webRes, ref string resData)
        {
            // Reads the body as text with StreamReader's default UTF-8 decoding and
            // byte-order-mark detection, ignoring any charset the response declares. resData is
            // assigned only on success, and TimeoutRecv is not applied here. Closing the reader in
            // finally also closes the response stream.
            int nErrno;
            StreamReader resStream = null;

            if (null == webRes)
            {
                return (int)eOperErr.ErrParamIn;
            }
            resStream = null;

            try
            {
                // Response内容を文字列として読み込む
                resStream = new StreamReader(webRes.GetResponseStream());
                resData = resStream.ReadToEnd();
                nErrno = ERR_NORMAL_END;
            }
            catch (IOException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrResponceData;
            }
            catch (WebException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = GetProtocolStatusCode(exp1.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    if (WebExceptionStatus.Timeout == exp1.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOutRecv;
                    }
                    else
                    {
                        nErrno = (int)exp1.Status;
                    }
                }
            }
            catch (Exception exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrUnknown;
            }
            finally
            {
                if (null != resStream)
                {
                    resStream.Close();
                }
            }

            return nErrno;
        }

        /// <summary>
        /// WebReponse変換・・・Image型
        /// </summary>
        /// <param name="webRes">WebReponse</param>
        /// <param name="resData">resData</param>
        /// <returns>ステータスコード(数値)</returns>
        private int ConvertWebResponseToImage(WebResponse webRes, ref System.Drawing.Image resData)
        {
            int nErrno;
            Stream resStream = null;

            if (null == webRes)
            {
                return (int)eOperErr.ErrParamIn;
            }
            if (typeof(HttpWebResponse) != webRes.GetType())
            {
                return (int)eOperErr.ErrParamIn;
            }
            resStream = null;

            try
            {
                resStream = ((HttpWebResponse)webRes).GetResponseStream();
                resData = Image.FromStream(resStream);
                nErrno = ERR_NORMAL_END;
            }
            catch (WebException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = GetProtocolStatusCode(exp1.Response);
                if ((int)eOperErr.ErrResponsStatusCode == nErrno)
                {
                    if (WebExceptionStatus.Timeout == exp1.Status)
                    {
                        nErrno = (int)eOperErr.ErrTimeOutRecv;
                    }
                    else
                    {
                        nErrno = (int)exp1.Status;
                    }
                }
            }
            catch (ArgumentException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrParamIn;
            }
            catch (SystemException exp1)
            {
                WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, webRes.ResponseUri, exp1, -1);
                nErrno = (int)eOperErr.ErrUnknown;
            }
            finally
            {
                if (null != resStream)
                {
                    resStream.Close();
                }
            }

            return nErrno;
        }
        #region Debug用Logファンクション

        /// <summary>
        /// 通信ログ出力メソッド
        /// </summary>
        /// <param name="requestUri">通信先URI</param>
        /// <param name="err">通信時に発生した例外クラスのオブジェクト</param>
        /// <param name="lSentBytes">送信したデータのバイト数</param>
        protected void WriteLog(Uri requestUri, Exception err, int lSentBytes)
        {
            // Logs at warning level, forwarding the caller's sent byte count.
            WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, requestUri, err, lSentBytes);
        }
        /// <summary>
        /// 通信ログ出力メソッド
        /// </summary>
        /// <param name="requestUri">通信先URI</param>
        /// <param name="err">通信時に発生した例外クラスのオブジェクト</param>
        protected void WriteLog(Uri requestUri, Exception err)
        {
            // Logs at warning level with no byte count, passing -1.
            WriteLog(AppLogCtrl.LogLevel.LOG_LV_WARN, requestUri, err, -1);
        }

        /// <summary>
        /// 通信ログ出力メソッド
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="methodName">メソッド名</param>
        /// <param name="lineNumber">行番号</param>
        /// <param name="requestUri">通信先URI</param>
        /// <param name="str">スタック文字列</param>
        protected void WriteLog(AppLogCtrl.LogLevel level, string methodName, Int32 lineNumber, Uri requestUri, string str)
        {
            // While SharedInstance.InhibitLog is true nothing is logged and no argument is
            // checked.
            if (true != SharedInstance.InhibitLog)
            {
                string strMethod;
                const string strSIMVAL = "1";

                // Unless SharedInstance.EvaluationFlag equals "1", every entry from this overload
                // is demoted to debug level, whatever level the caller asked for.
                if (strSIMVAL != SharedInstance.EvaluationFlag)
                {
                    level = AppLogCtrl.LogLevel.LOG_LV_DEBUG;
                }
                if (null == requestUri)
                {
                    // A null URI throws ArgumentNullException instead of being logged, but only
                    // while logging is enabled.
                    throw (new ArgumentNullException("requestUri"));
                }
                if (null != SharedInstance.AppLog)
                {
                    // Method name and line number are joined as, for example, "Connect(42)". That
                    // text goes to AppLog.Write together with the URI and str, and the remaining
                    // text arguments are empty strings.
                    strMethod = String.Format("{0}({1})", methodName, lineNumber);
                    string strCategory = "";
                    string strMessage = "";
                    string strTitle = "";
                    string strEmptyStr = "";

                    SharedInstance.AppLog.Write(level, strTitle, strCategory
                        , strMethod, requestUri.ToString(), str
                        , strMessage, strEmptyStr);
                }
            }
        }

        /// <summary>
        /// 通信ログ出力メソッド
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="requestUri">通信先URI</param>
        /// <param name="err">通信時に発生した例外クラスのオブジェクト</param>
        /// <param name="lSentBytes">送信したデータのバイト数</param>
        protected void WriteLog(AppLogCtrl.LogLevel level, Uri requestUri, Exception err, int lSentBytes)
        {
            // Unlike the overload above, the level is used as given, with no EvaluationFlag check.
            // A null requestUri or err throws ArgumentNullException only while logging is not
            // inhibited.
            if (true != SharedInstance.InhibitLog)
            {
                if (null == requestUri)
                {
                    throw (new ArgumentNullException("requestUri"));
                }
                if (null == err)
                {
                    throw (new ArgumentNullException("err"));
                }
                if (null != SharedInstance.AppLog)
                {
                    String strBuf;

                    if (typeof(WebException) == err.GetType())
                    {
                        WebException webEx = (WebException)err;
                        if (0 > lSentBytes)
                        {
                            strBuf = string.Format(null, "URL:={0:s} HttpStatus={1:s} err={2:s}",
                                requestUri.ToString(), webEx.Status.ToString(), webEx.ToString());
                        }
                        else
                        {
                            strBuf = string.Format(null, "URL:={0:s} HttpStatus={1:s} err={2:s} lSentBytes={3:d}",
                                requestUri.ToString(), webEx.Status.ToString(), webEx.ToString(), lSentBytes);
                        }
                    }
                    else
                    {
                        if (0 > lSentBytes)
                        {
                            strBuf = string.Format(null, "URL:={0:s} err={1:s}", requestUri.ToString(), err.ToString());
                        }
                        else
                        {
                            strBuf = string.Format(null, "URL:={0:s} err={1:s} lSentBytes={2:d}", requestUri.ToString(),
                                err.ToString(), lSentBytes);
                        }
                    }
                    string strEmptyStr = "";

                    // The whole formatted text goes into a single argument of AppLog.Write, and
                    // the rest are empty strings.
                    SharedInstance.AppLog.Write(level, strEmptyStr, strBuf, strEmptyStr, strEmptyStr, strEmptyStr,
                        strEmptyStr, strEmptyStr);
                    // Logging also records err.Message as the last OS error, so each logged
                    // exception updates LastOsError, including ones from body conversion, which
                    // does not set it directly. With logging inhibited or AppLog null, this update
                    // does not happen.
                    m_strLastOsErr = err.Message;
                }
            }
        }

        /// <summary>
        /// デバッグ用通信ログ出力メソッド
        /// </summary>
        /// <param name="requestUri">通信先URI</param>
        /// <param name="err">通信時に発生した例外クラスのオブジェクト</param>
        protected void WriteLogDebug(Uri requestUri, Exception err)
        {
            // Same output as the warning-level overload, but at debug level and without a byte
            // count.
            WriteLog(AppLogCtrl.LogLevel.LOG_LV_DEBUG, requestUri, err, -1);
        }
        #endregion
    }
}

#endregion
