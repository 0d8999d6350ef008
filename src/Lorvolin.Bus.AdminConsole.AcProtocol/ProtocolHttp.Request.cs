/*
 * Builds and sends HTTP requests to the host and port this instance was created for. Every GET
 * variant funnels into HttpGetRequest, which escapes the path, builds the URI, picks the
 * credentials for the auth type, and resends up to m_nRetryCnt more times. The plain POST and both
 * multipart POSTs funnel into HttpPostRequest. It takes a callback that writes the body into the
 * open request stream and only then reads the response. GET and HttpPost return 200 on success or
 * the failing code. The multipart calls return a WebResult.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolHttp
    {
        /// <summary>HTTP正常終了</summary>
        protected const int HTTP_STATUS_OK = 200;

        /// <summary>HttpWebRequestの読み書きタイムアウト[ms]（.NETの既定値）</summary>
        protected const int HTTP_REQUEST_READ_WRITE_TIMEOUT = 300 * 1000;

        /// <summary>GETの認証方式</summary>
        private enum eAuthType
        {
            /// <summary>
            /// Digest only fills m_strSendUser/m_strSendPassword. Basic leaves them empty and
            /// writes the Authorization header itself on each attempt.
            /// </summary>
            None = 0,
            Digest,
            Basic,
        }

        /// <summary>送信する認証ユーザ（空の場合は認証情報を送らない）</summary>
        private string m_strSendUser;

        /// <summary>送信する認証パスワード</summary>
        private string m_strSendPassword;

        /// <summary>
        /// メンバの初期化
        /// </summary>
        private void InitMember()
        {
            // Defaults: no retries, so a GET is tried once; a 1000 ms retry interval; encryption
            // off; empty credentials.
            m_strAccept = string.Empty;
            m_strHdrRefer = string.Empty;
            m_strHdrAcceptLang = string.Empty;
            m_strHdrAcceptEncoding = string.Empty;
            m_strHdrConnection = string.Empty;
            m_nRetryCnt = 0;
            m_nRetryInterval = 1000;
            m_nEncryptState = (int)eEncryptState.Off;
            _certValidData = new CertValidationData();
            m_strSendUser = string.Empty;
            m_strSendPassword = string.Empty;
        }

        /// <summary>
        /// HTTP GET（認証なし、http通信）
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="response">レスポンス</param>
        /// <param name="strHttpResult">失敗時のエラー文字列</param>
        /// <param name="relPath_enc">エスケープした相対パス</param>
        /// <returns>Result</returns>
        public int HttpGet(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc)
        {
            // Same as the six-argument overload with bHttps false.
            return HttpGet(relPath, ref httpState, ref response, ref strHttpResult, ref relPath_enc, false);
        }

        /// <summary>
        /// HTTP GET（認証なし）
        /// </summary>
        public int HttpGet(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            // The non-OutSeg path never writes strOutSeg; the local just fills the ref parameter.
            string strOutSeg = null;
            return HttpGetRequest(relPath, bHttps, eAuthType.None, false, ref httpState, ref response, ref strHttpResult, ref relPath_enc, ref strOutSeg);
        }

        /// <summary>
        /// HTTP GET（Digest認証）
        /// </summary>
        public int HttpGetDigest(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            string strOutSeg = null;
            return HttpGetRequest(relPath, bHttps, eAuthType.Digest, false, ref httpState, ref response, ref strHttpResult, ref relPath_enc, ref strOutSeg);
        }

        /// <summary>
        /// HTTP GET（Digest認証、HTTPステータス詳細付き）
        /// </summary>
        public int HttpGetDigestOutSeg(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps, ref string strHttpResultOutSeg)
        {
            // Only the OutSeg variants pass the caller's string on to SendRequestOutSeg.
            return HttpGetRequest(relPath, bHttps, eAuthType.Digest, true, ref httpState, ref response, ref strHttpResult, ref relPath_enc, ref strHttpResultOutSeg);
        }

        /// <summary>
        /// HTTP GET（Basic認証）
        /// </summary>
        public int HttpGetBasic(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            string strOutSeg = null;
            return HttpGetRequest(relPath, bHttps, eAuthType.Basic, false, ref httpState, ref response, ref strHttpResult, ref relPath_enc, ref strOutSeg);
        }

        /// <summary>
        /// HTTP GET（Basic認証、HTTPステータス詳細付き）
        /// </summary>
        public int HttpGetBasicOutSeg(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps, ref string strHttpResultOutSeg)
        {
            return HttpGetRequest(relPath, bHttps, eAuthType.Basic, true, ref httpState, ref response, ref strHttpResult, ref relPath_enc, ref strHttpResultOutSeg);
        }

        /// <summary>
        /// 汎用Httpメソッド(POST)
        /// </summary>
        /// <param name="relPath">相対パス</param>
        /// <param name="contentType">Content-Type</param>
        /// <param name="postDataText">送信データ</param>
        /// <param name="httpState">HTTPステータスコード</param>
        /// <param name="httpResponseText">レスポンス</param>
        /// <param name="bHttps">https通信の場合はTrue、http通信の場合はFalse</param>
        /// <returns>Result</returns>
        public int HttpPost(string relPath, string contentType, string postDataText, ref int httpState, ref string httpResponseText, bool bHttps)
        {
            // HttpPost always sends credentials (bAuth true). The lambda's local status and
            // response text are thrown away; only its return code counts.
            WebResult webresult = HttpPostRequest(CreateHttpUri(bHttps, Uri.EscapeUriString(relPath)), contentType, true, ResponseTypes.String,
                (reqHttp, httpStream) =>
                {
                    int nHttpState = 0;
                    string strResponse = null;
                    return SendSplit(reqHttp, httpStream, postDataText, ref nHttpState, ref strResponse);
                });

            // These are written even on failure. With no HTTP response, HttpStatus equals the
            // error code.
            httpState = webresult.HttpStatus;
            httpResponseText = webresult.ResponseString;
            if (IsSuccess(webresult.StatusCode) == false)
            {
                // On failure the underlying code is returned; any success is reported as 200.
                return webresult.StatusCode;
            }
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// multipart/form-dataのPOST（先頭からcontentCnt個のコンテンツを送信、文字列はSendSplitの文字列送信）
        /// </summary>
        /// <param name="strRelPath">相対パス</param>
        /// <param name="contentList">送信パラメータリスト</param>
        /// <param name="fullPath">送信するファイルのフォルダ</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="bAuth">認証情報を送る場合はTrue</param>
        /// <param name="postType">POST種別</param>
        /// <param name="contentCnt">送信するコンテンツ数</param>
        /// <returns>WebResult</returns>
        public WebResult HttpPostOld(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ResponseTypes resType, bool bAuth, PostType postType, int contentCnt)
        {
            // postType is not used here or in HttpPostFileDirect; only the first contentCnt
            // entries of contentList are sent.
            return HttpPostMultipart(strRelPath, contentList, contentCnt, fullPath, resType, bAuth, null);
        }

        /// <summary>
        /// multipart/form-dataのPOST（ファイルはディスクから直接送信、文字列は指定したEncodingで送信）
        /// </summary>
        /// <param name="strRelPath">相対パス</param>
        /// <param name="contentList">送信パラメータリスト</param>
        /// <param name="fullPath">送信するファイルのフォルダ</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="bAuth">認証情報を送る場合はTrue</param>
        /// <param name="postType">POST種別</param>
        /// <param name="encoding">文字列のEncoding</param>
        /// <returns>WebResult</returns>
        public WebResult HttpPostFileDirect(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ResponseTypes resType, bool bAuth, PostType postType, Encoding encoding)
        {
            // Sends every entry in contentList, and a non-null encoding turns on direct file
            // streaming.
            return HttpPostMultipart(strRelPath, contentList, contentList.Count, fullPath, resType, bAuth, encoding);
        }

        /// <summary>
        /// 送信先URIを作成する
        /// </summary>
        private string CreateHttpUri(bool bHttps, string relPath_enc)
        {
            // Only the host of m_BaseUri is used; the scheme comes from bHttps and the port from
            // m_nPortNo.
            string strScheme = bHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return strScheme + Uri.SchemeDelimiter + m_BaseUri.Host + ":" + m_nPortNo + "/" + relPath_enc.TrimStart('/');
        }

        /// <summary>
        /// HTTP GET共通処理（失敗時はRetryCnt回までRetryInterval間隔で再送する）
        /// </summary>
        private int HttpGetRequest(string relPath, bool bHttps, eAuthType authType, bool bOutSeg, ref int httpState,
            ref byte[] response, ref string strHttpResult, ref string relPath_enc, ref string strHttpResultOutSeg)
        {
            // The escaped path is returned to the caller even when the request fails.
            relPath_enc = Uri.EscapeUriString(relPath);
            string strUri = CreateHttpUri(bHttps, relPath_enc);
            // Set before each request so that credentials from an earlier Digest call don't carry
            // over to Basic or unauthenticated calls.
            m_strSendUser = (eAuthType.Digest == authType) ? UserName : string.Empty;
            m_strSendPassword = (eAuthType.Digest == authType) ? Password : string.Empty;

            int nRet;
            WebRequest webReq = null;
            WebResult webresult = null;
            // Attempts total m_nRetryCnt + 1. With m_nRetryCnt 2, a failing GET is sent three
            // times with two waits. A fresh WebRequest is built each time because a sent one
            // cannot be reused.
            for (int nRetry = 0; ; nRetry++)
            {
                nRet = CreateBaseWebRequest(strUri, TimeoutSend, ref webReq);
                if (HTTP_STATUS_OK != nRet)
                {
                    // A failure to build the request returns at once without retrying.
                    return nRet;
                }
                if (eAuthType.Basic == authType)
                {
                    webReq.Headers[HttpRequestHeader.Authorization] =
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
                }

                // Cleared so a result left from a failed attempt is not reported.
                webresult = null;
                nRet = bOutSeg ? SendRequestOutSeg(webReq, ResponseTypes.ByteArray, ref webresult, ref strHttpResultOutSeg)
                               : SendRequest(webReq, ResponseTypes.ByteArray, ref webresult);
                if (IsSuccess(nRet) || (nRetry >= m_nRetryCnt))
                {
                    break;
                }
                // The wait happens only between attempts, never after the last one.
                WaitTime(m_nRetryInterval);
            }

            // サーバー証明書チェック結果
            string strHost = ((HttpWebRequest)webReq).Host;
            // _certValidData is replaced only for https and only if the table has an entry for
            // this host; otherwise it keeps its earlier value.
            if (bHttps && (null != _certValidDataTable) && _certValidDataTable.ContainsKey(strHost))
            {
                _certValidData = (CertValidationData)_certValidDataTable[strHost];
            }

            // When no WebResult came back, the caller sees the error code as the HTTP state.
            httpState = (null == webresult) ? nRet : webresult.HttpStatus;
            if (false == IsSuccess(nRet))
            {
                // On failure response is left as the caller passed it and only the error text is
                // set.
                strHttpResult = LastOsError;
                return nRet;
            }
            response = webresult.ResponseBytes;
            return HTTP_STATUS_OK;
        }

        /// <summary>
        /// HTTP POST共通処理：リクエストを作成し、送信データを書き込み、応答を受信する
        /// </summary>
        /// <param name="strUri">送信先URI</param>
        /// <param name="strContentType">Content-Type</param>
        /// <param name="bAuth">認証情報を送る場合はTrue</param>
        /// <param name="resType">レスポンスタイプ</param>
        /// <param name="writeBody">要求ストリームへ送信データを書き込む処理（戻り値：Result）</param>
        /// <returns>WebResult</returns>
        private WebResult HttpPostRequest(string strUri, string strContentType, bool bAuth, ResponseTypes resType,
            Func<HttpWebRequest, Stream, int> writeBody)
        {
            // Credentials are reset on every call, so a POST without bAuth never sends those left
            // by an earlier call.
            m_strSendUser = bAuth ? UserName : string.Empty;
            m_strSendPassword = bAuth ? Password : string.Empty;

            WebRequest webReq = null;
            int nRet = CreateBaseWebRequest(strUri, TimeoutSend, ref webReq);
            if (HTTP_STATUS_OK != nRet)
            {
                // A WebResult built from a code alone has that code as both StatusCode and
                // HttpStatus, with an empty ResponseString.
                return new WebResult(nRet);
            }
            HttpWebRequest reqHttp = (HttpWebRequest)webReq;
            reqHttp.Method = WebRequestMethods.Http.Post;
            reqHttp.ContentType = strContentType;

            try
            {
                // The stream is disposed before SendRequest, so the whole body is written before
                // the response is read.
                using (Stream httpStream = reqHttp.GetRequestStream())
                {
                    // Exceptions from the callback, including file read errors, land in the
                    // catches below.
                    nRet = writeBody(reqHttp, httpStream);
                }
            }
            catch (WebException exWeb)
            {
                WriteLog(reqHttp.RequestUri, exWeb);
                // The WebExceptionStatus value becomes the result code.
                nRet = (int)exWeb.Status;
            }
            catch (Exception exGn)
            {
                WriteLog(reqHttp.RequestUri, exGn);
                // Any other exception is reported as 2000.
                nRet = 2000;
            }
            // A failed body write stops here; no response is read.
            if (HTTP_STATUS_OK != nRet)
            {
                return new WebResult(nRet);
            }

            WebResult webresult = null;
            nRet = SendRequest(reqHttp, resType, ref webresult);
            // Falls back to a code-only result when SendRequest produced no WebResult.
            return webresult ?? new WebResult(nRet);
        }

        /// <summary>
        /// multipart/form-dataのPOST共通処理
        /// </summary>
        /// <param name="encoding">nullの場合：文字列はSendSplitの文字列送信、ファイルは読み込んで送信
        /// 指定した場合：文字列はそのEncodingで送信、ファイルはディスクから直接送信</param>
        private WebResult HttpPostMultipart(string strRelPath, ReadOnlyCollection<HttpContent> contentList, int contentCnt,
            string fullPath, ResponseTypes resType, bool bAuth, Encoding encoding)
        {
            // A random string of MaxSize.RandLen characters serves as the multipart boundary.
            string strBoundary = CreateRandString((int)MaxSize.RandLen);
            // The scheme follows m_BaseUri, since these calls take no bHttps argument.
            bool bHttps = (Uri.UriSchemeHttps == m_BaseUri.Scheme);

            return HttpPostRequest(CreateHttpUri(bHttps, Uri.EscapeUriString(strRelPath)), "multipart/form-data; boundary=" + strBoundary, bAuth, resType,
                (reqHttp, httpStream) =>
                {
                    int nHttpState = 0;
                    string strResponse = null;
                    // With no encoding, text goes through SendSplit's string overload; otherwise
                    // it is encoded to bytes first.
                    Func<string, int> sendText = strText => (null == encoding)
                        ? SendSplit(reqHttp, httpStream, strText, ref nHttpState, ref strResponse)
                        : SendSplit(reqHttp, httpStream, encoding.GetBytes(strText), ref nHttpState, ref strResponse);

                    int nRet = HTTP_STATUS_OK;
                    // Stops at the first failed write. Two parts give
                    // "--B\r\n<hdr1><data1>\r\n--B\r\n<hdr2><data2>\r\n--B--\r\n".
                    for (int i = 0; (i < contentCnt) && (HTTP_STATUS_OK == nRet); i++)
                    {
                        HttpContent httpCont = contentList[i];
                        nRet = sendText("--" + strBoundary + "\r\n" + CretaeContentHeaderText(httpCont));
                        // ContentType.None sends ContentData as text. ZipFileNoContents sends only
                        // its header. Every other type treats ContentData as a file name under
                        // fullPath.
                        if ((HTTP_STATUS_OK == nRet) && (ContentType.None == httpCont.ContentType))
                        {
                            nRet = sendText(Convert.ToString(httpCont.ContentData));
                        }
                        else if ((HTTP_STATUS_OK == nRet) && (ContentType.ZipFileNoContents != httpCont.ContentType))
                        {
                            string strFilePath = Path.Combine(fullPath, Convert.ToString(httpCont.ContentData));
                            if (EncryptType.Base64 == httpCont.EncryptType)
                            {
                                // Base64 parts read the whole file into memory and send it as
                                // text, whatever the encoding.
                                nRet = sendText(Convert.ToBase64String(File.ReadAllBytes(strFilePath)));
                            }
                            else if (null == encoding)
                            {
                                // With no encoding, the whole file is read into memory before
                                // sending.
                                nRet = SendSplit(reqHttp, httpStream, File.ReadAllBytes(strFilePath), ref nHttpState, ref strResponse);
                            }
                            else
                            {
                                using (FileStream fs = File.OpenRead(strFilePath))
                                {
                                    // With an encoding set, the file is streamed from disk; the
                                    // object cast picks SendSplit's stream overload.
                                    nRet = SendSplit(reqHttp, httpStream, (object)fs, ref nHttpState, ref strResponse);
                                }
                            }
                        }
                        if (HTTP_STATUS_OK == nRet)
                        {
                            nRet = sendText("\r\n");
                        }
                    }
                    // The closing boundary is written only if every part succeeded.
                    return (HTTP_STATUS_OK == nRet) ? sendText("--" + strBoundary + "--\r\n") : nRet;
                });
        }
    }
}
