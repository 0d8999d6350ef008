/*
 * Converts a 16-bit value from network (big-endian) byte order to host byte order.
 */
using System.Net;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// 共通関数
    /// </summary>
    public static class Module1
    {
        /// <summary>ネットワークバイトオーダーからホストバイトオーダーに変換する</summary>
        public static ushort ntohs(ushort nValue)
        {
            // The casts keep the bits unchanged; on a little-endian host, 0x0102 becomes 0x0201.
            return (ushort)IPAddress.NetworkToHostOrder((short)nValue);
        }
    }
}
