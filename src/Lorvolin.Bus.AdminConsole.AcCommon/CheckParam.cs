namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// パラメータチェック
    /// </summary>
    public static class CheckParam
    {
        /// <summary>IPアドレス（下位バイトが第1オクテット）がユニキャストのホストアドレスとして使えるかどうか</summary>
        /// <param name="nIpAddr">IPアドレス</param>
        /// <param name="nSubnetMask">サブネットマスク（本チェックでは見ない）</param>
        /// <param name="nGatewayAddr">デフォルトゲートウェイ（本チェックでは見ない）</param>
        /// <param name="nCheckKind">チェック種別（本チェックでは見ない）</param>
        /// <returns>0:使用可、2002:0.0.0.0、224.0.0.0以上（マルチキャスト、予約、ブロードキャスト）</returns>
        public static int IpValid(int nIpAddr, int nSubnetMask, int nGatewayAddr, int nCheckKind)
        {
            if ((0 == nIpAddr) || (224 <= (nIpAddr & 0xFF)))
            {
                return 2002;
            }
            return 0;
        }
    }
}
