/*
 * Builds each log entry as one tab-separated line of timestamp, level name and text, and appends
 * it to AcProtocol.log under SharedInstance.DataPath. Every public overload passes through the
 * private Write. That method holds a static lock during the append, so calls from any instance are
 * serialized and lines never interleave.
 */
using System;
using System.IO;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// アプリケーションログ：1回の出力でDataPathのログファイルに1行追記する
    /// </summary>
    public class AppLogCtrl
    {
        /// <summary>ログレベル</summary>
        public enum LogLevel
        {
            LOG_LEVEL_TRACE = 0,
            LOG_LEVEL_DEBUG = 1,
            LOG_LEVEL_WARN = 2,
            LOG_LV_DEBUG = LOG_LEVEL_DEBUG,
            LOG_LV_WARN = LOG_LEVEL_WARN,
        }

        /// <summary>ログファイル名</summary>
        public const string LOG_FILE_NAME = "AcProtocol.log";

        /// <summary>排他オブジェクト</summary>
        private static readonly object m_LockObject = new object();

        /// <summary>ログ出力（警告）</summary>
        public void WriteOld(string strText)
        {
            Write(LogLevel.LOG_LEVEL_WARN, strText);
        }

        /// <summary>ログ出力（デバッグ）</summary>
        public void WriteOldDebug(string strText)
        {
            Write(LogLevel.LOG_LEVEL_DEBUG, strText);
        }

        /// <summary>ログ出力</summary>
        public void Write(LogLevel level, string strTitle, string strCategory, string strMethod,
            string strText1, string strText2, string strText3, string strText4)
        {
            // A null argument becomes an empty field, so the line always has seven columns after
            // the level.
            Write(level, string.Join("\t", strTitle, strCategory, strMethod, strText1, strText2, strText3, strText4));
        }

        /// <summary>時刻、レベル、テキストを1行としてログファイルに追記する</summary>
        private void Write(LogLevel level, string strText)
        {
            // {1} prints the enum member's name rather than its number; values 1 and 2 also have
            // alias names, and either name may be printed.
            string strLine = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff}\t{1}\t{2}", DateTime.Now, level, strText);
            lock (m_LockObject)
            {
                // The file is opened and closed on every call, and any I/O exception reaches the
                // caller.
                File.AppendAllText(Path.Combine(SharedInstance.DataPath, LOG_FILE_NAME), strLine + Environment.NewLine);
            }
        }
    }
}
