namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// 共通定数
    /// </summary>
    public static class AcCommonConst
    {
        /// <summary>プロトコル関連の定数</summary>
        public static class AcProtocol
        {
            /// <summary>HTTP正常終了</summary>
            public const int HTTP_STATUS_OK = 200;
        }
    }
}
