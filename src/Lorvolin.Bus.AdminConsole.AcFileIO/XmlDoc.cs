/*
 * Loads an XML file and answers path queries made relative to its root element. GetText finds
 * nothing until Load has succeeded. A failed Load logs a warning through SharedInstance.AppLog and
 * returns false. Dispose drops the document, so later GetText calls fail.
 */
using System;
using System.Xml;
using Lorvolin.Bus.AdminConsole.AcCommon;

namespace Lorvolin.Bus.AdminConsole.AcFileIO
{
    /// <summary>
    /// XMLファイルの読み込み
    /// </summary>
    public class XmlDoc : IDisposable
    {
        /// <summary>読み込んだXMLドキュメント</summary>
        private XmlDocument m_XmlDocument = null;

        /// <summary>XMLファイルを読み込む</summary>
        /// <param name="strPath">ファイルパス</param>
        /// <returns>true:成功、false:失敗</returns>
        public bool Load(string strPath)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(strPath);
                // The document is stored only after a successful parse, so a failed Load keeps the
                // previous document.
                m_XmlDocument = xmlDocument;
            }
            catch (Exception ex)
            {
                SharedInstance.AppLog.WriteOld("XmlDoc.Load " + strPath + " errText:=" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>ルート要素からのパスで指定した要素のテキストを取得する</summary>
        /// <param name="strXPath">ルート要素からのパス</param>
        /// <param name="strText">テキスト</param>
        /// <returns>true:成功、false:要素がない</returns>
        public bool GetText(string strXPath, ref string strText)
        {
            // The path is relative to the root element, so "Server/Address" matches
            // <Root><Server><Address>. If no document is loaded, the method returns false.
            XmlNode node = (null == m_XmlDocument) ? null : m_XmlDocument.DocumentElement.SelectSingleNode(strXPath);
            if (null == node)
            {
                return false;
            }
            // InnerText joins the text of all descendants; strText is left unchanged when the
            // method returns false.
            strText = node.InnerText;
            return true;
        }

        /// <summary>キーワードの後に続く文字列を取得する</summary>
        /// <param name="strKeyword">キーワード</param>
        /// <param name="strText">テキスト</param>
        /// <returns>キーワードの後の文字列（キーワードがなければ空文字列）</returns>
        public string GetKeywordString(string strKeyword, string strText)
        {
            int nIndex = strText.IndexOf(strKeyword, StringComparison.Ordinal);
            return (0 > nIndex) ? string.Empty : strText.Substring(nIndex + strKeyword.Length).Trim();
        }

        /// <summary>読み込んだドキュメントを解放する</summary>
        public void Dispose()
        {
            m_XmlDocument = null;
        }
    }
}
