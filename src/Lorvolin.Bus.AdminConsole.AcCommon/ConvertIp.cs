/*
 * Turns an IPv4 address packed into an int, first octet in the low byte, into dotted text.
 */
namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// IPアドレス変換
    /// </summary>
    public static class ConvertIp
    {
        /// <summary>IPアドレス（下位バイトが第1オクテット）をドット表記にする</summary>
        /// <param name="nIpAddr">IPアドレス</param>
        /// <returns>ドット表記の文字列</returns>
        public static string ToString(int nIpAddr)
        {
            return string.Format("{0}.{1}.{2}.{3}",
                nIpAddr & 0xFF, (nIpAddr >> 8) & 0xFF, (nIpAddr >> 16) & 0xFF, (nIpAddr >> 24) & 0xFF);
        }
    }
}
