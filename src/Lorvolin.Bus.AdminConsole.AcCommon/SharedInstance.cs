using System;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// アプリケーション共通の設定（呼び出し側が設定する）
    /// </summary>
    public static class SharedInstance
    {
        /// <summary>アプリケーションログ</summary>
        public static AppLogCtrl AppLog { get; set; } = new AppLogCtrl();

        /// <summary>データフォルダ（既定：アプリケーションのベースディレクトリ）</summary>
        public static string DataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>AdminConsole設定ファイル名</summary>
        public static string FileNameAdminConsoleConfig { get; set; } = "AdminConsoleConfig.xml";

        /// <summary>有線NICのみ対象とするかどうか</summary>
        public static bool LimitedNIC { get; set; }

        /// <summary>デバッグログを出力するかどうか</summary>
        public static bool EnableLog { get; set; }

        /// <summary>通信ログを抑止するかどうか</summary>
        public static bool InhibitLog { get; set; }

        /// <summary>評価フラグ（"1"：指定されたログレベルのまま出力する）</summary>
        public static string EvaluationFlag { get; set; } = string.Empty;

        /// <summary>使用するNICのNo</summary>
        public static int UseNicNo { get; set; }
    }
}
