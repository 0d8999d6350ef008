using System;
using System.Collections.ObjectModel;
using System.Text;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public partial class ProtocolHttp
    {
        /// <summary>HTTP正常終了</summary>
        protected const int HTTP_STATUS_OK = 200;

        /// <summary>HttpWebRequestの読み書きタイムアウト[ms]</summary>
        protected const int HTTP_REQUEST_READ_WRITE_TIMEOUT = 300 * 1000;

        /// <summary>送信する認証ユーザ</summary>
        private string m_strSendUser;

        /// <summary>送信する認証パスワード</summary>
        private string m_strSendPassword;

        private void InitMember()
        {
            throw new NotImplementedException();
        }

        public int HttpGet(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc)
        {
            throw new NotImplementedException();
        }

        public int HttpGet(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            throw new NotImplementedException();
        }

        public int HttpGetDigest(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            throw new NotImplementedException();
        }

        public int HttpGetDigestOutSeg(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps, ref string strHttpResultOutSeg)
        {
            throw new NotImplementedException();
        }

        public int HttpGetBasic(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps)
        {
            throw new NotImplementedException();
        }

        public int HttpGetBasicOutSeg(string relPath, ref int httpState, ref byte[] response, ref string strHttpResult, ref string relPath_enc, bool bHttps, ref string strHttpResultOutSeg)
        {
            throw new NotImplementedException();
        }

        public int HttpPost(string relPath, string contentType, string postDataText, ref int httpState, ref string httpResponseText, bool bHttps)
        {
            throw new NotImplementedException();
        }

        public WebResult HttpPostOld(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ResponseTypes resType, bool bAuth, PostType postType, int contentCnt)
        {
            throw new NotImplementedException();
        }

        public WebResult HttpPostFileDirect(string strRelPath, ReadOnlyCollection<HttpContent> contentList, string fullPath, ResponseTypes resType, bool bAuth, PostType postType, Encoding encoding)
        {
            throw new NotImplementedException();
        }
    }
}
