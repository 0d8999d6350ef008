/*
 * Carries the outcome of one web call: a result code, the HTTP status, and the response as bytes,
 * an Image or a string. The public code-only constructor is for calls with no response. Each typed
 * constructor chains through the private one, which replaces HttpStatus with the real status when
 * the response is HTTP. Only the one response field a constructor takes is set: ResponseString
 * defaults to empty, and the others stay null.
 */
using System.Drawing;
using System.Net;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// Web通信結果
    /// </summary>
    public class WebResult
    {
        /// <summary>ステータスコード（通信結果のエラー情報）</summary>
        public int StatusCode { get; private set; }

        /// <summary>HTTPステータスコード（HTTPの応答がない場合はステータスコードと同じ）</summary>
        public int HttpStatus { get; private set; }

        /// <summary>レスポンス（byte型配列）</summary>
        public byte[] ResponseBytes { get; private set; }

        /// <summary>レスポンス（Image）</summary>
        public Image ResponseImage { get; private set; }

        /// <summary>レスポンス（文字列）</summary>
        public string ResponseString { get; private set; }

        /// <summary>応答がない場合のコンストラクタ</summary>
        /// <param name="nStatusCode">ステータスコード</param>
        public WebResult(int nStatusCode)
        {
            StatusCode = nStatusCode;
            // HttpStatus copies the code so callers always read a value, even with no HTTP
            // response.
            HttpStatus = nStatusCode;
            ResponseString = string.Empty;
        }

        /// <summary>Webレスポンスを受信した場合のコンストラクタ</summary>
        private WebResult(int nStatusCode, WebResponse webResponse)
            : this(nStatusCode)
        {
            // A response that is not an HttpWebResponse keeps HttpStatus equal to the code.
            HttpWebResponse httpResponse = webResponse as HttpWebResponse;
            if (null != httpResponse)
            {
                HttpStatus = (int)httpResponse.StatusCode;
            }
        }

        /// <summary>byte型配列のレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, byte[] byData)
            : this(nStatusCode, webResponse)
        {
            // ResponseImage stays null and ResponseString stays empty for byte responses.
            ResponseBytes = byData;
        }

        /// <summary>Imageのレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, Image image)
            : this(nStatusCode, webResponse)
        {
            ResponseImage = image;
        }

        /// <summary>文字列のレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, string strData)
            : this(nStatusCode, webResponse)
        {
            ResponseString = strData;
        }
    }
}
