/*
 * Resolves the host given on the command line to its first IPv4 address and then runs three checks
 * in order: an ICMP ping with a 5000 ms timeout, an unauthenticated plain-http GET of "/", and an
 * NTP server check. It prints each check's result code. The static ProtocolHttp.Init is called
 * before the HTTP instance is built. The NTP check only runs when ProtocolNTP.Init returns 200.
 * The exit code reflects only argument and address problems, not check results.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorvolin.Bus.AdminConsole.AcProtocol;

namespace Lorvolin.Bus.AdminConsole.AcProtocolSample
{
    /// <summary>
    /// AcProtocolの使用例：指定したホストにPing、HTTP GET、NTPサーバーチェックを行い、結果コードを表示する
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // Both the host and the HTTP port are required; extra arguments are ignored.
            if (2 > args.Length)
            {
                Console.WriteLine("usage: AcProtocolSample.exe <host> <http port>");
                return 1;
            }
            string strHost = args[0];
            int nPortNo = int.Parse(args[1]);
            // Dns.GetHostAddresses also accepts a literal address. IPv6 results are skipped
            // because the protocol classes here work with IPv4 only.
            IPAddress ipAddress = Dns.GetHostAddresses(strHost).FirstOrDefault(a => AddressFamily.InterNetwork == a.AddressFamily);
            if (null == ipAddress)
            {
                Console.WriteLine("{0}: no IPv4 address", strHost);
                return 1;
            }

            // Ping
            ProtocolIcmp icmp = new ProtocolIcmp();
            Console.WriteLine("Ping {0}: {1}", ipAddress, icmp.Ping(ipAddress, 5000));

            // HTTP GET "/"
            ProtocolHttp.Init();
            ProtocolHttp http = new ProtocolHttp(ipAddress, nPortNo, string.Empty, string.Empty);
            int httpState = 0;
            byte[] response = null;
            string strHttpResult = string.Empty;
            string relPath_enc = string.Empty;
            // On failure response stays null and strHttpResult carries the error text, so the
            // print below guards the length.
            int nRet = http.HttpGet("/", ref httpState, ref response, ref strHttpResult, ref relPath_enc);
            Console.WriteLine("HTTP GET /: {0} (HTTP status {1}, {2} bytes) {3}",
                nRet, httpState, (null == response) ? 0 : response.Length, strHttpResult);

            // NTP server check (stops the Windows Time service meanwhile)
            using (ProtocolNTP ntp = new ProtocolNTP())
            {
                nRet = ntp.Init();
                // When Init fails, its own code is printed in place of the check result.
                if (200 == nRet)
                {
                    nRet = ntp.CheckStartedNtpServer(strHost);
                }
                Console.WriteLine("NTP {0}: {1}", strHost, nRet);
            }
            // Reached even when every check failed.
            return 0;
        }
    }
}
