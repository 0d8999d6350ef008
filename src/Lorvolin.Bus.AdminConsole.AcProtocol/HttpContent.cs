/*
 * Holds one part of a multipart form post as read-only values: the constructor fixes the part's
 * kind, name, data and encoding, and ProtocolHttp reads these to build the part's header text. For
 * file-type parts, ContentData is written into the filename attribute.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol {
    /// <summary>
    /// HTTPコンテンツクラス
    /// </summary>
    public class HttpContent {
        private ProtocolHttp.ContentType m_contentType;
        private string m_strContentName;
        /// <summary>
        /// Stored as object. For BinFile, ZipFile and ZipFileNoContents parts, the header builder
        /// formats this value into the filename attribute, so it must render as the file name.
        /// </summary>
        private object m_ContentData;
        /// <summary>
        /// Picks the line written after the Content-Disposition line, either a Content-Type or a
        /// Content-Transfer-Encoding line.
        /// </summary>
        private ProtocolHttp.EncryptType m_EncryptType;

        /// <summary>
        /// HTTPコンテンツタイプ
        /// </summary>
        public ProtocolHttp.ContentType ContentType {
            get { return m_contentType; }
        }

        /// <summary>
        /// コンテンツ名
        /// </summary>
        public string ContentName {
            get { return m_strContentName; }
        }

        /// <summary>
        /// コンテンツデータ
        /// </summary>
        /// <remarks>
        /// ContentTypeが.BinFileを指定する時は、コンテンツ名
        /// </remarks>
        public object ContentData {
            get { return m_ContentData; }
        }

        /// <summary>
        /// 暗号化タイプ
        /// </summary>
        public ProtocolHttp.EncryptType EncryptType {
            get { return m_EncryptType; }
        }

        /// <summary>
        /// HTTPコンテンツクラスコンストラクタ
        /// </summary>
        /// <param name="contentType">HTTPコンテンツタイプ</param>
        /// <param name="strContentName">コンテンツ名等</param>
        /// <param name="contentData">コンテンツデータ</param>
        public HttpContent(ProtocolHttp.ContentType contentType, string strContentName, object contentData, ProtocolHttp.EncryptType encryptType) {
            // Nothing is validated, so null names or data are carried through as given.
            this.m_contentType = contentType;
            this.m_strContentName = strContentName;
            this.m_ContentData = contentData;
            this.m_EncryptType = encryptType;
        }
    }
}
