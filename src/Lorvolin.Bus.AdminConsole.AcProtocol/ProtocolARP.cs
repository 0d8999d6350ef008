/*
 * Clears the local ARP cache by running the system arp command with -d. The command runs hidden,
 * without the shell, and the method blocks until the command exits.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using System;
    using System.Diagnostics;
    using global::Lorvolin.Bus.AdminConsole.AcCommon;

    public class ProtocolARP : StdProtocolCommon
    {
        /// <summary>
        /// ARPテーブルの消去
        /// </summary>
        public static void DeleteAllHosts()
        {
            // Any exception, such as arp failing to start, is logged and swallowed. The exit code
            // is not checked, so the caller cannot tell whether the cache was cleared.
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = @"arp";
                process.StartInfo.Arguments = @"-d";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                if (process.Start())
                {
                    process.WaitForExit();
                    process.Refresh();
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.WriteOld(ex.ToString());
                return;
            }
            return;
        }
    }
}
