/*
 * Turns MAC address bytes into text, for example 00-1A-2B when the separator is "-".
 */
using System;

namespace Lorvolin.Bus.AdminConsole.AcCommon
{
    /// <summary>
    /// MACアドレス変換
    /// </summary>
    public static class ConvertMAC
    {
        /// <summary>MACアドレスを1バイト2桁の16進文字列を区切り文字でつないだ文字列にする</summary>
        /// <param name="pMacAddr">MACアドレス</param>
        /// <param name="strSeparator">区切り文字</param>
        /// <returns>MACアドレス文字列</returns>
        public static string ToString(byte[] pMacAddr, string strSeparator)
        {
            // X2 gives two upper-case hex digits with a leading zero, so 0x0A becomes "0A".
            return string.Join(strSeparator, Array.ConvertAll(pMacAddr, b => b.ToString("X2")));
        }
    }
}
