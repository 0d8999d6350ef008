/*
 * Wraps HttpWebRequest for a client bound to one host and port. The constructors pass the address,
 * timeout and credentials to StdProtocolCommon, CreateBaseWebRequest builds each request with the
 * configured headers, Basic/Digest credentials, proxy and a certificate callback, and the
 * SendSplit overloads write a request body in 2048-byte chunks. The string-returning HttpGet,
 * HttpPost and HttpPostOld wrappers forward to overloads that return bytes or a WebResult, and
 * decode UTF-8 or copy out the status on the way back. Certificate checks run in a static callback
 * that records one CertValidationData per host in a static, lock-guarded Hashtable, governed by
 * two static flags set through SetCertValidOption. CreateBaseWebRequest clears a host's entry
 * before each request, so the table reflects the latest handshake.
 */
#define HTTPLOG

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolHttp : StdProtocolCommon
    {
        /// <summary>
        /// Stored as int in m_nEncryptState. JpegFlameAnalysis resets it to Off on every call and
        /// sets On only when both of its byte checks pass.
        /// </summary>
        public enum eEncryptState
        {
            Off = 0,
            On = 1
        }

        public enum PostType
        {
            Farmwear_Update = 0,
            AppInstall,
            AppInstall_Multi,
            AppUpdate,
            CertificateInstall,
            Recorder_Update,
            RequiredAuth_On,
            RequiredAuth_Off,
        };

        /// <summary>
        /// HttpPostSendSize (2048) is both the write size per call in the byte-array SendSplit and
        /// the copy buffer size for FileStream bodies.
        /// </summary>
        protected enum MaxSize
        {
            Dummy = 0,
            HttpPostSendSize = (2 * 1024),
            RandLen = 12,
        };

        public enum ContentType
        {
            None = 0,
            BinFile,
            ZipFile,
            ZipFileNoContents
        }

        /// <summary>
        /// Chooses the second header line in CretaeContentHeaderText. None gives a type per part
        /// kind, Base64 gives a transfer-encoding line, and Text and Audio give a content type only
        /// for BinFile parts.
        /// </summary>
        public enum EncryptType
        {
            None = 0,
            Base64,
            Text,
            Audio,
        }

        private string m_strAccept;
        private string m_strHdrRefer;
        private string m_strHdrAcceptLang;
        private string m_strHdrAcceptEncoding;
        private string m_strHdrConnection;
        private int m_nRetryCnt;
        private int m_nRetryInterval;
        private int m_nEncryptState;
        private CertValidationData _certValidData;
        /// <summary>
        /// Keyed by the request's Host string, with CertValidationData values. It is static, so
        /// every instance shares it; it is created lazily by the validation callback and stays null
        /// until that callback first runs. Every add, remove and replace takes
        /// _certValidDataTableLock.
        /// </summary>
        private static Hashtable _certValidDataTable;
        // サーバー証明書チェック結果の更新の排他用
        private static readonly object _certValidDataTableLock = new object();
        // サーバー証明書チェックフラグ
        private static bool _certValid = false;
        // 有効期限のサーバー証明書チェックフラグ
        private static bool _certValidTime = false;

        public CertValidationData CertValidData
        {
            get { return _certValidData; }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="iPAddr">IPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        /// <param name="nTimeout">通信時間Timeout</param>
        public ProtocolHttp(IPAddress iPAddr, int nPortNo, string strUser, string strPass, int nTimeout)
        : base(Uri.UriSchemeHttp, iPAddr, nPortNo , nTimeout, strUser, strPass)
        {
            // If InitMember throws, bSucceeded stays false and the finally releases what the base
            // constructor set up before the exception propagates. On success nothing is disposed.
            // The other constructors repeat this pattern.
            bool bSucceeded = false;
            try
            {
                InitMember();
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="iPAddr">IPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        public ProtocolHttp(IPAddress iPAddr, int nPortNo, string strUser, string strPass)
        : base(Uri.UriSchemeHttp, iPAddr, nPortNo, (int)eTimeout.Default, strUser, strPass)
        {
            bool bSucceeded = false;
            try
            {
                InitMember();
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="nIP">IPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        public ProtocolHttp(int nIP, int nPortNo, string strUser, string strPass)
        : base(Uri.UriSchemeHttp, nIP, nPortNo, (int)eTimeout.Default, strUser, strPass)
        {
            bool bSucceeded = false;
            try
            {
                InitMember();
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="nIP">IPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="nTimeout">通信Timeout</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        public ProtocolHttp(int nIP, int nPortNo, int nTimeout, string strUser, string strPass)
        : base(Uri.UriSchemeHttp, nIP, nPortNo, nTimeout, strUser, strPass)
        {
            bool bSucceeded = false;
            try
            {
                InitMember();
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="strHost">ホスト名orIPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        public ProtocolHttp(String strHost, int nPortNo, string strUser, string strPass)
        : base(Uri.UriSchemeHttp, strHost, nPortNo , (int)eTimeout.Default, strUser, strPass)
        {
            bool bSucceeded = false;
            try
            {
                InitMember();
                // Copies the port of the Uri the base built from strHost into m_nPortNo, so the
                // two agree when the host string carries its own port.
                this.m_nPortNo = this.m_BaseUri.Port;          //Portを正しく更新
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// ProtocolHttpのコンストラクタ
        /// </summary>
        /// <param name="strHost">ホスト名orIPアドレス</param>
        /// <param name="nPortNo">ポート番号</param>
        /// <param name="nTimeout">通信Timeout</param>
        /// <param name="strUser">アクセス認証ユーザ</param>
        /// <param name="strPass">アクセス認証パスワード</param>
        public ProtocolHttp(String strHost, int nPortNo, int nTimeout, string strUser, string strPass)
        : base(Uri.UriSchemeHttp, strHost, nPortNo, nTimeout, strUser, strPass)
        {
            bool bSucceeded = false;
            try
            {
                InitMember();
                this.m_nPortNo = this.m_BaseUri.Port;          //Portを正しく更新
                bSucceeded = true;
            }
            finally
            {
                if (!bSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// サーバー証明書チェック結果をホスト名で取得
        /// </summary>
        public static Hashtable GetCertValidDataTable()
        {
            // Returns the shared table itself, not a copy. It is null until a certificate callback
            // has run, and entries are replaced per host on each handshake.
            return _certValidDataTable;
        }

        /// <summary>
        /// Acceptプロパティ
        /// </summary>
        public string RequestHeaderAccept
        {
            get { return m_strAccept; }
            set { m_strAccept = value; }
        }

        /// <summary>
        /// refererプロパティ
        /// </summary>
        public string RequestHeaderReferer
        {
            get { return m_strHdrRefer; }
            set { m_strHdrRefer = value; }
        }

        /// <summary>
        /// Accept-Languageプロパティ
        /// </summary>
        public string RequestHeaderAcceptLanguage
        {
            get { return m_strHdrAcceptLang; }
            set { m_strHdrAcceptLang = value; }
        }

        /// <summary>
        /// Accept-Encodingプロパティ
        /// </summary>
        public string RequestHeaderAcceptEncoding
        {
            get { return m_strHdrAcceptEncoding; }
            set { m_strHdrAcceptEncoding = value; }
        }

        /// <summary>
        /// Connectionプロパティ
        /// </summary>
        public string RequestHeaderConnection
        {
            get { return m_strHdrConnection; }
            set { m_strHdrConnection = value; }
        }

        /// <summary>
        /// メンバのURI情報を取得
        /// </summary>
        /// <returns></returns>
        public String UriText
        {
            get { return m_BaseUri.AbsoluteUri; }
        }

        /// <summary>
        /// リトライ回数
        /// </summary>
        public int RetryCnt
        {
            get { return m_nRetryCnt; }
            set { m_nRetryCnt = value; }
        }

        /// <summary>
        /// リトライ間隔
        /// </summary>
        public int RetryInterval
        {
            get { return m_nRetryInterval; }
            set { m_nRetryInterval = value; }
        }
        
        // エンクリプト状態
        public int EncryptState
        {
            get { return m_nEncryptState; }
            set { m_nEncryptState = value; }
        }

        /// <summary>
        /// 初期処理
        /// </summary>
        /// <returns></returns>
        public static Boolean Init()
        {
            Boolean bRet = true;
            // DefaultConnectionLimit is process-wide and applies to ServicePoints created
            // afterwards, so this must run before the first request to a host. Any exception is
            // logged through AppLog when one exists and reported as false.
            try
            {
                //for https
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            }
            catch (Exception ex)
            {
                if (null != SharedInstance.AppLog)
                {
                    SharedInstance.AppLog.WriteOld(ex.ToString());
                }
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// HTTP GET
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        public int HttpGet(string relPath, ref int httpState, ref string strResponse, Boolean bHttps)
        {
            int nRet;
            string strHttpResult = string.Empty;
            string relPath_enc = string.Empty;
            byte[] bResponse = null;
            // Delegates to the byte-array overload and decodes the body as UTF-8 only when the
            // result is HTTP_STATUS_OK. On failure, strResponse keeps its incoming value while
            // httpState still receives whatever the inner call set.
            nRet = HttpGet(relPath, ref httpState, ref bResponse, ref strHttpResult, ref relPath_enc, bHttps);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP GET
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <returns>Result</returns>
        public int HttpGet(string relPath, ref int httpState, ref string strResponse)
        {
            int nRet;
            string strHttpResult = string.Empty;
            string relPath_enc = string.Empty;
            byte[] bResponse = null;
            // Same flow as the bHttps overload, without choosing the scheme.
            nRet = HttpGet(relPath, ref httpState, ref bResponse, ref strHttpResult, ref relPath_enc);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP GET
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <returns>Result</returns>
        public int HttpGet(string relPath)
        {
            // Status and body are discarded; only the result code reaches the caller.
            int httpState = 0;
            string strResponse = null;
            return HttpGet(relPath, ref httpState, ref strResponse);
        }

        /// <summary>
        /// HTTP GETDIGEST
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        public int HttpGetDigest(string relPath, ref int httpState, ref string strResponse, bool bHttps)
        {
            int nRet;
            string relPath_enc = string.Empty;
            string strHttpResult = string.Empty;
            byte[] bResponse = null;
            // Digest variant: the same decode-on-success flow as HttpGet.
            nRet = HttpGetDigest(relPath, ref httpState, ref bResponse, ref strHttpResult, ref relPath_enc, bHttps);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP GETDIGEST
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <param name="strHttpResult">HTTPステータス詳細</param>
        /// <returns>Result</returns>
        public int HttpGetDigestOutSeg(string relPath, ref int httpState, ref string strResponse, bool bHttps, ref string strHttpResult)
        {
            int nRet;
            string relPath_enc = string.Empty;
            // strHttpResultWork absorbs the inner overload's status text. The caller's
            // strHttpResult goes to the separate trailing parameter, so both are filled
            // independently.
            string strHttpResultWork = string.Empty;
            byte[] bResponse = null;
            nRet = HttpGetDigestOutSeg(relPath, ref httpState, ref bResponse, ref strHttpResultWork, ref relPath_enc, bHttps, ref strHttpResult);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP GETBASIC
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        public int HttpGetBasic(string relPath, ref int httpState, ref string strResponse, bool bHttps)
        {
            int nRet;
            string relPath_enc = string.Empty;
            string strHttpResult = string.Empty;
            byte[] bResponse = null;
            // Basic-auth counterpart of HttpGetDigest, with the same decode-on-success rule.
            nRet = HttpGetBasic(relPath, ref httpState, ref bResponse, ref strHttpResult, ref relPath_enc, bHttps);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP GETBASIC
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <param name="strHttpResult">HTTPステータス詳細</param>
        /// <returns>Result</returns>
        public int HttpGetBasicOutSeg(string relPath, ref int httpState, ref string strResponse, bool bHttps, ref string strHttpResult)
        {
            int nRet;
            string relPath_enc = string.Empty;
            string strHttpResultWork = string.Empty;
            byte[] bResponse = null;
            // Same split as HttpGetDigestOutSeg: a scratch status string for the inner overload,
            // and the caller's strHttpResult passed through separately.
            nRet = HttpGetBasicOutSeg(relPath, ref httpState, ref bResponse, ref strHttpResultWork, ref relPath_enc, bHttps, ref strHttpResult);
            if (HTTP_STATUS_OK != nRet)
                return nRet;
            strResponse = new string(System.Text.Encoding.UTF8.GetChars(bResponse));
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// 汎用Httpメソッド(POST)
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="postDataText">送信データ</param>
        /// <param name="httpState">HTTPステータスコード ※１</param>
        /// <param name="httpResponseText">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        /// <remarks>httpState, httpResponseTextにはサーバから応答がない場合には</remarks>
        public int HttpPost(string relPath, string postDataText, ref int httpState, ref string httpResponseText, bool bHttps)
        {
            // Fixes the body type to "text/plain;" and forwards the text unchanged to the
            // content-type overload.
            return HttpPost(relPath, "text/plain;", postDataText, ref httpState, ref httpResponseText, bHttps);
        }

        /// <summary>
        /// 汎用Httpメソッド(POST)
        /// </summary>
        /// <param name="strRelPath">相対パス</param>
        /// <param name="contentList">送信パラメータリスト</param>
        /// <param name="fullPath">リクエストヘッダに使う送信先フォルダ名</param>
        /// <param name="nHttpState">HTTPステータスコード ※１</param>
        /// <param name="strResponse">レスポンス</param>
        /// <param name="bAuth">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        /// <remarks>nHttpState, strResponseにはサーバから応答がない場合には</remarks>
        public int HttpPostOld(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ref int nHttpState, ref string strResponse, bool bAuth, PostType postType, int contentCnt)
        {
            // Asks for a string response, so WebResult.ResponseString carries the body.
            WebResult webresult = HttpPostOld(strRelPath, contentList, fullPath, ResponseTypes.String, bAuth, postType, contentCnt);

            // Status and body are copied out before the success check, so on failure the caller
            // still gets the server's code and text. The return is then that status code instead
            // of HTTP_STATUS_OK.
            nHttpState = webresult.StatusCode;
            strResponse = webresult.ResponseString;
            if (IsSuccess(webresult.StatusCode) == false)
            {
                return webresult.StatusCode;
            }

            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// ネットワーク側のファイルを直接送信します
        /// </summary>
        /// <param name="strRelPath"></param>
        /// <param name="contentList"></param>
        /// <param name="fullPath"></param>
        /// <param name="nHttpState"></param>
        /// <param name="strResponse"></param>
        /// <param name="bAuth"></param>
        /// <param name="postType"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public int HttpPostFileDirect(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ref int nHttpState, ref string strResponse, bool bAuth, PostType postType, Encoding encoding)
        {
            // Same status and body handling as HttpPostOld; encoding is passed to the inner
            // overload unchanged.
            WebResult webresult =
                HttpPostFileDirect(strRelPath, contentList, fullPath, ResponseTypes.String, bAuth, postType, encoding);

            nHttpState = webresult.StatusCode;
            strResponse = webresult.ResponseString;

            if (IsSuccess(webresult.StatusCode) == false)
            {
                return webresult.StatusCode;
            }

            return HTTP_STATUS_OK;
        }

        // JPEG携帯解析
        public bool JpegFlameAnalysis(byte[] arrayRes)
        {
            // Reset first, so every early false return leaves the state Off.
            m_nEncryptState = (int)eEncryptState.Off;

            // ポインタチェック(arrayRes)
            if (arrayRes == null)
            {
                return false;
            }

            var targetByte = (byte)254;
            // Array.IndexOf finds only the first byte equal to 254; later occurrences are never
            // examined.
            var indexVal = Array.IndexOf(arrayRes, targetByte);
            // マーカーがない、または長さフィールドが配列に収まらない場合は解析しない
            if (0 > indexVal || arrayRes.Length < indexVal + 3)
            {
                return false;
            }
            // Reads the two bytes after the marker as the length and passes them through
            // Module1.ntohs. The earlier check (Length >= indexVal + 3) keeps both bytes inside
            // the array.
            var nLength = Module1.ntohs((ushort)BitConverter.ToInt16(arrayRes, (indexVal + 1)));

            // The length field starts one byte after the marker, and the searched data starts at
            // codeField + 1. Example: marker at index 10 gives codeField 12, a length read from
            // bytes 11–12, a search from index 13, and the flag byte at index 17.
            var codeField = indexVal + 2;

            // 長さフィールドが残りのデータより長い場合は解析しない
            if (arrayRes.Length < codeField + 1 + nLength || arrayRes.Length <= codeField + 5)
            {
                return false;
            }

            // Both conditions are needed for On: byte 38 must appear within the nLength bytes
            // starting at codeField + 1, and the byte at codeField + 5 must equal 1. The bounds
            // check above keeps both accesses inside the array.
            if (Array.IndexOf(arrayRes, (byte)38, codeField + 1, nLength) >= 0 && arrayRes[codeField + 5] == 1)
                m_nEncryptState = (int)eEncryptState.On;

            return true;
        }

        /// <summary>
        /// サーバー証明書検証のオプションを設定します。
        /// </summary>
        /// <param name="certValid">サーバー証明書チェックフラグ</param>
        /// <param name="certValidTime">有効期限のサーバー証明書チェックフラグ</param>
        public static void SetCertValidOption(bool certValid, bool certValidTime)
        {
            // Static, so the flags apply to every instance and are read at each handshake by
            // OnRemoteCertificateValidationCallback, not when a request is created.
            ProtocolHttp._certValid = certValid;
            ProtocolHttp._certValidTime = certValidTime;
        }

        /// <summary>
        /// HttpWebRequest の作成
        /// </summary>
        /// <param name="destHttpReq">生成された HttpWebRequest が入る</param>
        /// <returns>成功／失敗</returns>
        protected int CreateBaseWebRequest(string HttpUri, int nSendTimeout, ref WebRequest destHttpReq)
        {
            //
            // HTTP送信 Webリクエスト生成
            //

            int nRet = HTTP_STATUS_OK;
            CredentialCache myUserCache = null;
            try
            {
                // WebRequest.Create picks the request type from the URI scheme; malformed or
                // unsupported URIs land in the catch blocks below.
                WebRequest webRequest = WebRequest.Create(HttpUri);
                webRequest.Timeout = nSendTimeout;
                // Assigned before the HttpWebRequest-specific setup, so if a later step throws,
                // destHttpReq still holds the partly configured request while the return code
                // reports failure.
                destHttpReq = webRequest;
                // For a scheme that does not yield an HttpWebRequest, this cast gives null; the
                // next line then throws, and the general handler returns 2001.
                var tmpHttpWebRequest = webRequest as HttpWebRequest;
                tmpHttpWebRequest.ReadWriteTimeout = HTTP_REQUEST_READ_WRITE_TIMEOUT;

                tmpHttpWebRequest.KeepAlive = true;
                // Expect100Continue is set on the ServicePoint, which is shared by requests to the
                // same endpoint, so it also affects other requests there.
                tmpHttpWebRequest.ServicePoint.Expect100Continue = false;
                tmpHttpWebRequest.AllowWriteStreamBuffering = true;

                // サーバー証明書検証の設定
                tmpHttpWebRequest.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;

                // サーバー証明書チェック結果で同ホスト名のデータがある場合は削除
                lock (_certValidDataTableLock)
                {
                    // The entry is removed so that after this request the table holds either this
                    // request's own handshake result or nothing, for example on plain http where
                    // the callback never runs.
                    if (_certValidDataTable != null
                        && _certValidDataTable.ContainsKey(tmpHttpWebRequest.Host) == true)
                    {
                        _certValidDataTable.Remove(tmpHttpWebRequest.Host);
                    }
                }

                if (!string.IsNullOrEmpty(m_strSendUser))
                {
                    // Both Basic and Digest are registered for the exact request URI, so whichever
                    // scheme the server challenges with can be answered. With an empty user name,
                    // no credentials are attached.
                    myUserCache = new CredentialCache();
                    myUserCache.Add
                        (
                          tmpHttpWebRequest.RequestUri, "Basic", new NetworkCredential(m_strSendUser, m_strSendPassword)
                        );

                    myUserCache.Add
                        (
                          tmpHttpWebRequest.RequestUri, "Digest", new NetworkCredential(m_strSendUser, m_strSendPassword)
                        );
                    tmpHttpWebRequest.Credentials = myUserCache;
                    // With PreAuthenticate off, credentials go out only after the server returns
                    // an authentication challenge.
                    tmpHttpWebRequest.PreAuthenticate = false;
                }

                if (!string.IsNullOrEmpty(m_strAccept))
                {
                    tmpHttpWebRequest.Accept = m_strAccept;
                }

                if (!string.IsNullOrEmpty(m_strHdrRefer))
                {
                    tmpHttpWebRequest.Referer = m_strHdrRefer;
                }

                if (!string.IsNullOrEmpty(m_strHdrAcceptLang))
                {
                    // Headers.Add accepts the single "name:value" string form. Each optional
                    // header is added only when its field is non-empty.
                    tmpHttpWebRequest.Headers.Add("Accept-Language:" + m_strHdrAcceptLang);
                }

                if (!string.IsNullOrEmpty(m_strHdrAcceptEncoding))
                {
                    tmpHttpWebRequest.Headers.Add("Accept-Encoding:" + m_strHdrAcceptEncoding);
                }

                if (!string.IsNullOrEmpty(m_strHdrConnection))
                {
                    tmpHttpWebRequest.Connection = m_strHdrConnection;
                }

                if (m_Proxy != null)
                {
                    tmpHttpWebRequest.Proxy = m_Proxy;
                }
            }
            catch (NotSupportedException)
            {
                // NotSupportedException, ArgumentNullException and UriFormatException all map to
                // 2004, SecurityException maps to 2006, and anything else maps to 2001.
                nRet = 2004;
            }
            catch (ArgumentNullException)
            {
                nRet = 2004;
            }
            catch (System.Security.SecurityException)
            {
                nRet = 2006;
            }
            catch (UriFormatException)
            {
                nRet = 2004;
            }
            catch (Exception)
            {
                nRet = 2001;
            }

            return (nRet);
        }

        /// <summary>
        /// Builds the header block of one multipart part, without the boundary line. Returns an
        /// empty string for a null part or an unknown ContentType.
        /// </summary>
        protected static string CretaeContentHeaderText(HttpContent httpCont)
        {
            if (null == httpCont)
                return (string.Empty);

            var postTextBase = new StringBuilder();

            // Plain field: only the disposition line is written. The final else below adds a
            // second CRLF, so the result is Content-Disposition: form-data; name="mode" followed
            // by an empty line.
            if (ContentType.None == httpCont.ContentType)
            {
                postTextBase.Append(string.Format(null,
                    "Content-Disposition: form-data; name=\"{0:s}\"{1:s}", httpCont.ContentName, "\r\n"));
            }
            else if (ContentType.BinFile == httpCont.ContentType ||
                     ContentType.ZipFile == httpCont.ContentType ||
                     ContentType.ZipFileNoContents == httpCont.ContentType)
            {
                // File parts use ContentData as the filename. String.Format ignores the ":s"
                // specifier for strings, so the value is written as-is.
                postTextBase.Append(string.Format(null,
                    "Content-Disposition: form-data; name=\"{0:s}\"; filename=\"{1:s}\"{2:s}", httpCont.ContentName, httpCont.ContentData, "\r\n"));
            }
            else
            {
                return (string.Empty);
            }

            // The BinFile type line is chosen by EncryptType, then followed by CRLF CRLF, which
            // ends that line and leaves the empty line that separates headers from the body.
            if (ContentType.BinFile == httpCont.ContentType)
            {
                if (EncryptType.None == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Type: application/octet-stream");
                }
                else if (EncryptType.Base64 == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Transfer-Encoding: base64");
                }
                else if (EncryptType.Text == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Type: text/plain");
                }
                else if (EncryptType.Audio == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Type: audio/mpeg");
                }
                postTextBase.Append("\r\n");
                postTextBase.Append("\r\n");
            }
            else if (ContentType.ZipFile == httpCont.ContentType ||
                     ContentType.ZipFileNoContents == httpCont.ContentType)
            {
                // For zip parts, only None and Base64 add a type line; any other EncryptType
                // appends just the two CRLFs.
                if (EncryptType.None == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Type: application/x-gzip-compressed");
                }
                else if (EncryptType.Base64 == httpCont.EncryptType)
                {
                    postTextBase.Append("Content-Transfer-Encoding: base64");
                }

                postTextBase.Append("\r\n");
                postTextBase.Append("\r\n");
            }
            else
            {
                postTextBase.Append("\r\n");
            }

            return postTextBase.ToString();
        }

        /// <summary>
        /// HTTPポストデータ送信処理
        /// </summary>
        /// <param name="reqHttp">HttpWebRequesオブジェクト</param>
        /// <param name="httpFileStream">HttpWebRequestオブジェクト内で使用するストリーム</param>
        /// <param name="sendData">送信データ</param>
        /// <param name="nHttpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <returns>Result</returns>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream,
            string sendData, ref int nHttpState, ref string strResponse)
        {
            // A null or empty string writes nothing and counts as success. Other text goes through
            // the char[] overload, which encodes it as UTF-8.
            if (true == string.IsNullOrEmpty(sendData))
                return (AcCommonConst.AcProtocol.HTTP_STATUS_OK);

            return (SendSplit(reqHttp, httpFileStream, sendData.ToCharArray(), ref nHttpState, ref strResponse));
        }

        /// <summary>
        /// HTTPポストデータ送信処理
        /// </summary>
        /// <param name="reqHttp">HttpWebRequesオブジェクト</param>
        /// <param name="httpFileStream">HttpWebRequestオブジェクト内で使用するストリーム</param>
        /// <param name="sendData">送信データ</param>
        /// <param name="nHttpState">HTTPステータスコード</param>
        /// <param name="strResponse">レスポンス</param>
        /// <returns>Result</returns>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream,
            byte[] sendData, ref int nHttpState, ref string strResponse)
        {
            // 入力チェック
            if (reqHttp == null || sendData == null || httpFileStream == null)
                return (2002);


            // A debug log records the total size before any writing, so the log shows the intended
            // length even when a write fails.
            string strLogContents = string.Format
                (
                  null,
                  "Uri:{0:s} sendData->Length:{1:d} ",
                  reqHttp.RequestUri,
                  sendData.Length
                );
            WriteLog(AppLogCtrl.LogLevel.LOG_LEVEL_DEBUG, "Lorvolin::Bus::AdminConsole::AcProtocol::ProtocolHttp::SendSplit", 6307, reqHttp.RequestUri, strLogContents);

            int nSentByteSize = 0;
            int nRet = AcCommonConst.AcProtocol.HTTP_STATUS_OK;
            try
            {
                int nDataLen = sendData.Length;
                // Writes in chunks of at most 2048 bytes. Example with 5000 bytes: 2048, 2048,
                // then the last branch writes 904. A zero-length array skips the loop and returns
                // OK.
                while (nSentByteSize < nDataLen)
                {
                    int nMaxSendByteSize;
                    // The >= test means an exact multiple still ends cleanly. With 4096 bytes, the
                    // second pass sees 2048 + 2048 >= 4096 and writes the remaining 2048.
                    if (nSentByteSize + (int)MaxSize.HttpPostSendSize >= nDataLen)
                    {
                        // 最終送信分
                        nMaxSendByteSize = nDataLen - nSentByteSize;
                    }
                    else
                    {
                        // 通常送信分
                        nMaxSendByteSize = (int)MaxSize.HttpPostSendSize;
                    }
                    httpFileStream.Write(sendData, nSentByteSize, nMaxSendByteSize);
                    nSentByteSize += nMaxSendByteSize;
                }
            }
            catch (ObjectDisposedException exOD)
            {
                // Exception types map to fixed codes: disposed stream 2010, unsupported 2007, I/O
                // 2005, any other SystemException 2000. nSentByteSize is logged so a partial write
                // can be located.
                WriteLog(reqHttp.RequestUri, exOD, nSentByteSize);
                nRet = 2010;
            }
            catch (NotSupportedException exNS)
            {
                WriteLog(reqHttp.RequestUri, exNS, nSentByteSize);
                nRet = 2007;
            }
            catch (System.IO.IOException exIO)
            {
                WriteLog(reqHttp.RequestUri, exIO, nSentByteSize);
                nRet = 2005;
            }
            catch (WebException exWeb)
            {
                WriteLog(reqHttp.RequestUri, exWeb, nSentByteSize);
                // The status derived from the response becomes both the return code and
                // nHttpState. nHttpState is changed only on this WebException path.
                nRet = GetProtocolStatusCode(exWeb.Response);         // エラーの場合はステータスコードが分からないのでHTTP_STATUS_ERR_WEBにする

                nHttpState = nRet;
                // When the derived code is 2001, it is replaced: by 14 on a timeout, otherwise by
                // the numeric WebExceptionStatus.
                if (2001 == nRet)
                {
                    // Webレスポンス詳細によって優先エラー番号を上書きする
                    if (exWeb.Status == WebExceptionStatus.Timeout)
                    {
                        // タイムアウト処理を確実にキャッチする用に内部エラー番号に変更
                        nRet = 14;
                    }
                    else
                    {
                        nRet = (int)exWeb.Status;
                    }
                }

                // If the server did answer, the real status and body replace the derived values,
                // and the response is closed to release the connection.
                if (null != exWeb.Response)
                {
                    var wr = (HttpWebResponse)exWeb.Response;
                    strResponse = GetProtocolResponseText(wr);
                    nHttpState = GetProtocolStatusCode(wr);
                    wr.Close();
                }
            }
            catch (System.SystemException exSys)
            {
                WriteLog(reqHttp.RequestUri, exSys, nSentByteSize);
                nRet = 2000;
            }

            // A warning with bytes sent, result, status and response is logged only on failure.
            if (AcCommonConst.AcProtocol.HTTP_STATUS_OK != nRet)
            {
                strLogContents = string.Format
                    (
                      null,
                      "Uri:{0:s} lSentBytes:{1:d}  nRet={2:d} nHttpState={3:d} strResponse={4:s} ",
                      reqHttp.RequestUri,
                      nSentByteSize,
                      nRet,
                      nHttpState,
                      strResponse
                    );
                WriteLog(AppLogCtrl.LogLevel.LOG_LEVEL_WARN, "Lorvolin::Bus::AdminConsole::AcProtocol::ProtocolHttp::SendSplit", 6395, reqHttp.RequestUri, strLogContents);
            }

            return nRet;
        }

        /// <summary>
        /// HTTPポストデータ送信処理
        /// </summary>
        /// <remarks>
        /// sendDataには配列データをそのまま入れられないためこのメソッドが必要
        /// </remarks>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream,
            char[] sendData, ref int nHttpState, ref string strResponse)
        {
            // 入力チェック
            if (sendData == null)
            {
                // Null input returns 2002; the text is then encoded as UTF-8 and passed to the
                // byte-array overload for chunked writing.
                return 2002;
            }

            // 文字列はUTF-8で送信する
            byte[] bSendData = Encoding.UTF8.GetBytes(sendData);

            return SendSplit(reqHttp, httpFileStream, bSendData, ref nHttpState, ref strResponse);
        }

        /// <summary>
        /// HTTPポストデータ送信処理
        /// </summary>
        /// <remarks>
        /// ・文字列又はバイト配列を渡された場合：要求ストリームへのデータ書き込みを行います。
        /// ・ファイルストリームを渡された場合：要求ストリームへのデータコピーを行います。
        /// ・上記以外を渡された場合：処理は実施されません
        /// </remarks>
        protected int SendSplit(HttpWebRequest reqHttp, Stream httpFileStream,
            object sendData, ref int nHttpState, ref string strResponse)
        {
            // 入力チェック
            if (sendData == null)
            {
                return (2002);
            }

            // Dispatch compares exact runtime types, so a subclass of FileStream or any other type
            // falls through to 2002.
            if (typeof(System.Char[]) == sendData.GetType())
            {
                return SendSplit(reqHttp, httpFileStream, (char[])sendData, ref nHttpState, ref strResponse);
            }

            if (typeof(System.Byte[]) == sendData.GetType())
            {
                return SendSplit(reqHttp, httpFileStream, (byte[])sendData, ref nHttpState, ref strResponse);
            }

            if (typeof(System.String) == sendData.GetType())
            {
                string strBuf = (string)sendData;
                // An empty string returns OK without writing; non-empty text is converted to chars
                // and then to UTF-8 bytes.
                return (true == string.IsNullOrEmpty(strBuf)) ? AcCommonConst.AcProtocol.HTTP_STATUS_OK
                                                                : SendSplit(reqHttp, httpFileStream, strBuf.ToCharArray(), ref nHttpState, ref strResponse);
            }

            // The file is copied from its current Position, not from the start, so a caller that
            // has already read from it sends only the rest.
            if (typeof(System.IO.FileStream) == sendData.GetType())
            {
                try
                {
                    // ・要求ストリームへのデータコピー [ファイルストリーム]
                    FileStream fs = (FileStream)sendData;
                    string strLogContents = string.Format
                        (
                          null,
                          "Uri:{0:s} httpFileStream->Length:{1:d} Start",
                          reqHttp.RequestUri,
                          fs.Length
                        );
                    WriteLog(AppLogCtrl.LogLevel.LOG_LEVEL_DEBUG, "Lorvolin::Bus::AdminConsole::AcProtocol::ProtocolHttp::SendSplit", 6254, reqHttp.RequestUri, strLogContents);

                    // CopyTo already copies to the end, so the loop normally runs once; 2048 is
                    // only the buffer size. Any exception here returns 2000 without the finer
                    // codes used for byte arrays.
                    while (fs.Position < fs.Length)
                    {
                        fs.CopyTo(httpFileStream, (int)MaxSize.HttpPostSendSize);
                    }

                    return AcCommonConst.AcProtocol.HTTP_STATUS_OK;
                }
                catch (Exception exGn)
                {
                    WriteLog(reqHttp.RequestUri, exGn);
                    return 2000;
                }
            }

            // Any other object type, including a non-FileStream Stream, is rejected with 2002.
            return 2002;
        }

        /// <summary>
        /// サーバー証明書検証のコールバックメソッド
        /// </summary>
        /// <param name="sender">メソッドを呼び出したオブジェクト</param>
        /// <param name="certificate">サーバー証明書</param>
        /// <param name="chain">X.509証明書チェーン</param>
        /// <param name="sslPolicyErrors">サーバー証明書検証のデータエラー</param>
        /// <returns>上位層が使用する証明書の信頼性</returns>
        private static bool OnRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // bRet starts true, and each failing check below clears it; the validation result is
            // always stored under the host, even when the handshake is rejected.
            bool bRet = true;
            CertValidationData certValidData = new CertValidationData();

            // 引数のオブジェクトが存在しない場合は、ログ出力してtrue返却
            string strLogTag = "サーバー証明書検証";
            string strLogMethod = "OnRemoteCertificateValidationCallback";
            HttpWebRequest httpWebRequest = sender as HttpWebRequest;
            // Without an HttpWebRequest there is no host to record a result under, so the
            // certificate is accepted and nothing is stored.
            if (httpWebRequest == null)
            {
                string strAppLogPrm = "";
                SharedInstance.AppLog.Write(AppLogCtrl.LogLevel.LOG_LEVEL_TRACE, strAppLogPrm, strAppLogPrm, strLogTag, strLogMethod, "sender変換失敗", strAppLogPrm, strAppLogPrm);

                return (true);
            }

            // サーバー証明書検証オプションの初期化確認
            lock (_certValidDataTableLock)
            {
                // The table is created here under the lock, so GetCertValidDataTable returns null
                // until some handshake reaches this point.
                if (_certValidDataTable == null)
                {
                    _certValidDataTable = new Hashtable();
                }
            }

            //サーバー証明書検証オプションがOFFの場合は、ログ出力してtrue返却
            if (!ProtocolHttp._certValid)
            {
                // サーバー証明書チェック結果で同ホスト名のデータがある場合は削除
                lock (_certValidDataTableLock)
                {
                    // With checking off, any earlier result for the host is dropped and the
                    // certificate is accepted. The table therefore never shows a stale verdict for
                    // a connection that was not checked.
                    if (_certValidDataTable.ContainsKey(httpWebRequest.Host) == true)
                    {
                        _certValidDataTable.Remove(httpWebRequest.Host);
                    }
                }

                string strAppLogPrm = "";
                SharedInstance.AppLog.Write(AppLogCtrl.LogLevel.LOG_LEVEL_TRACE, "", httpWebRequest.Host, strLogTag, strLogMethod, "Optionによるチェックスルー", strAppLogPrm, strAppLogPrm);

                return (true);
            }

            // The server and root certificate data are captured before any decision, so the stored
            // record describes the certificate even when validation fails.
            certValidData.SetServerData(certificate);
            certValidData.SetRootData(chain);

            SharedInstance.AppLog.Write(AppLogCtrl.LogLevel.LOG_LEVEL_TRACE, "", httpWebRequest.Host, strLogTag, strLogMethod, "エラー値の出力", sslPolicyErrors.ToString(), "");

            // チェックエラーが発生
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                // Each ChainStatus entry sets one or both flags; the verdict depends on all
                // entries together.
                bool bTimeValidFlg = false;
                bool bOtherErrFlg = false;

                // nullはありえないはずなのでチェックしない
                X509ChainStatus[] x509ChainStatus = chain.ChainStatus;

                // チェーン構築のエラー値の判断
                for (int i = 0; i < x509ChainStatus.Length; i++)
                {
                    X509ChainStatus x509ChainStatusTmp = x509ChainStatus[i];

                    // 検証日時が証明書の有効期限の範囲外
                    if ((x509ChainStatusTmp.Status & X509ChainStatusFlags.NotTimeValid) != 0)
                    {
                        // Expiry is noted but not rejected here; whether it fails is decided by
                        // _certValidTime through ValidationServerCertificate.
                        bTimeValidFlg = true;
                    }

                    // 有効期限切れ以外のチェーンエラー
                    if ((x509ChainStatusTmp.Status & ~X509ChainStatusFlags.NotTimeValid) != 0)
                    {
                        // Masking out NotTimeValid leaves any other bit. Example: NotTimeValid |
                        // UntrustedRoot sets both flags, so the chain is not trusted.
                        bOtherErrFlg = true;
                    }

                    SharedInstance.AppLog.Write(AppLogCtrl.LogLevel.LOG_LEVEL_TRACE, "", httpWebRequest.Host, strLogTag, strLogMethod, "チェーンエラー", x509ChainStatusTmp.Status.ToString(), "");
                }

                // 有効期限切れのエラーのみの場合はチェーンを信頼済みとし、それ以外はサーバー証明書の検証失敗
                if (bTimeValidFlg && !bOtherErrFlg)
                {
                    // An expiry-only chain is treated as trusted and bRet is left unchanged. With
                    // _certValidTime off, such a certificate is therefore accepted.
                    certValidData.bTrustedChain = true;
                }
                else
                {
                    certValidData.bTrustedChain = false;

                    bRet = false;
                }
            }
            else
            {
                certValidData.bTrustedChain = true;
            }

            // サーバー証明書のホスト名が接続先と一致しない場合は、信頼できない証明書として検証失敗
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                // A name mismatch overrides the chain verdict even when the chain itself was fine.
                certValidData.bTrustedChain = false;
                bRet = false;
            }

            // 失効の確認が行えない
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                // RemoteCertificateNotAvailable clears bNotRevoded and fails the handshake;
                // bNotRevoded is the only flag that affects Result ahead of the chain check.
                certValidData.bNotRevoded = false;
                bRet = false;
            }
            else
            {
                certValidData.bNotRevoded = true;
            }

            // 有効期限のサーバー証明書チェック
            if (ProtocolHttp._certValidTime)
            {
                // 有効期限
                if (!ValidationServerCertificate(certificate, chain))
                {
                    // Expiry is rejected only when _certValidTime is set; its own Result code is
                    // used only when revocation and chain checks both passed.
                    certValidData.bValidTime = false;
                    bRet = false;

                    SharedInstance.AppLog.Write(AppLogCtrl.LogLevel.LOG_LEVEL_TRACE, "", httpWebRequest.Host, strLogTag, strLogMethod, "有効期限切れ", certificate.GetCertHashString(), certificate.GetExpirationDateString());
                }
                else
                {
                    certValidData.bValidTime = true;
                }
            }
            else
            {
                certValidData.bValidTime = true;
            }

            // 検証結果コードをセット
            if (!certValidData.bNotRevoded)
            {
                // Precedence: a revocation or chain failure gives 28057 even if the time check
                // also failed; 28058 only when time is the sole failure; 0 when all pass. Example:
                // expiry-only chain with _certValidTime on gives a trusted chain, a time failure,
                // and Result 28058.
                certValidData.Result = 28057;
            }
            else if (!certValidData.bTrustedChain)
            {
                certValidData.Result = 28057;
            }
            else if (!certValidData.bValidTime)
            {
                certValidData.Result = 28058;
            }
            else
            {
                certValidData.Result = 0;
            }

            // サーバー証明書チェック結果で同ホスト名のデータがある場合は更新、無い場合は追加
            lock (_certValidDataTableLock)
            {
                // Update and add happen under the lock, so concurrent handshakes to the same host
                // leave exactly one record, whichever finished last.
                if (_certValidDataTable.ContainsKey(httpWebRequest.Host) == true)
                {
                    _certValidDataTable[httpWebRequest.Host] = certValidData;
                }
                else
                {
                    _certValidDataTable.Add(httpWebRequest.Host, certValidData);
                }
            }

            // Returning false makes the TLS handshake fail, so the request surfaces a WebException
            // to the caller.
            return (bRet);
        }

        /// <summary>
        /// サーバー証明書の有効期限検証
        /// </summary>
        /// <param name="certificate">サーバー証明書</param>
        /// <param name="chain">X.509証明書チェーン</param>
        /// <returns>true:検証成功、false:検証失敗</returns>
        private static bool ValidationServerCertificate(X509Certificate certificate, X509Chain chain)
        {
            // Starts true; any parse failure or an out-of-range time makes the result false.
            bool bRet = true;

            // 検証日時
            DateTime chainVerificationTime = chain.ChainPolicy.VerificationTime;
            // 有効期限（開始）
            DateTime certEffectiveDate;
            // 有効期限（終了）
            DateTime certExpirationDate;

            // └日付型変換処理
            // 有効期限（開始）の日付変換
            if (!DateTime.TryParse(certificate.GetEffectiveDateString(), out certEffectiveDate))
            {
                // TryParse uses the current culture on the certificate's date strings; on failure
                // the out value is DateTime.MinValue and the range check below still runs.
                bRet = false;
            }

            // 有効期限（終了）の日付変換
            if (!DateTime.TryParse(certificate.GetExpirationDateString(), out certExpirationDate))
            {
                bRet = false;
            }

            // 有効期限外判定
            if (chainVerificationTime < certEffectiveDate
                || chainVerificationTime > certExpirationDate)
            {
                // Both bounds are inclusive. A verification time exactly equal to the start or end
                // date still passes.
                bRet = false;
            }

            return bRet;
        }
    }
}
