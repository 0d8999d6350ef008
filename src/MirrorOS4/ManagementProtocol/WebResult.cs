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

        /// <summary>Webレスポンス（応答がない場合はnull）</summary>
        public WebResponse Response { get; private set; }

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
            ResponseString = string.Empty;
        }

        /// <summary>byte型配列のレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, byte[] byData)
            : this(nStatusCode)
        {
            Response = webResponse;
            ResponseBytes = byData;
        }

        /// <summary>Imageのレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, Image image)
            : this(nStatusCode)
        {
            Response = webResponse;
            ResponseImage = image;
        }

        /// <summary>文字列のレスポンスのコンストラクタ</summary>
        public WebResult(int nStatusCode, WebResponse webResponse, string strData)
            : this(nStatusCode)
        {
            Response = webResponse;
            ResponseString = strData;
        }
    }
}
