/*
 * Runs ProtocolIcmp, Network and ProtocolARP against this machine: pings to loopback addresses, an
 * unanswered ping over a temporary veth link, the adapter list compared with what the ip tool and
 * sysfs report, and the clearing of the neighbour table. Run starts a program and returns its
 * standard output. The tests use it to add and remove links and namespaces, which needs the rights
 * to change the machine's network setup. Each test that adds a link removes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class NetworkTests
    {
        private static int Address(string dotted)
        {
            return BitConverter.ToInt32(IPAddress.Parse(dotted).GetAddressBytes(), 0);
        }

        private static string Run(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to its end before waiting, so a child that fills the pipe cannot
            // block the wait.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void PingAnswersForALocalHostAndRefusesTheZeroAddress()
        {
            var icmp = new ProtocolIcmp();
            Assert.Equal(200, icmp.Ping(IPAddress.Loopback, 2000));
            Assert.Equal((int)IPStatus.Success, icmp.IcmpState);
            Assert.Equal(2002, icmp.Ping(IPAddress.Any, 2000));
        }

        [Fact]
        public void PingOfASubnetRangePingsEachHost()
        {
            PingData[] result = null;
            Assert.Equal(200, new ProtocolIcmp().Ping(Address("127.0.0.0"), Address("255.255.255.0"), 1, 3, 2000, ref result));

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, result.Select(p => new IPAddress(Network.IntIPv4AddrToByteArry(p.IpAddr)).ToString()));
            Assert.All(result, p => Assert.Equal(200, p.Result));
            Assert.All(result, p => Assert.Equal((int)IPStatus.Success, p.IcmpState));
        }

        [Fact]
        public void PingTTLCallsBackBeforeAndAfterEachPingAndStopsWhenCancelled()
        {
            foreach (bool cancel in new[] { false, true })
            {
                var calls = new List<Tuple<int, int>>();
                PingData[] list = { new PingData(Address("127.0.0.1"), 2000), new PingData(Address("127.0.0.2"), 2000) };
                var cancelSource = new CancellationTokenSource();
                if (cancel)
                {
                    cancelSource.Cancel();
                }
                var states = new List<int>();
                // Calls and states are added under one lock in case the callbacks come from more
                // than one thread.
                new ProtocolIcmp().PingTTL(ref list, 2000, 32, p => { lock (calls) { calls.Add(Tuple.Create(p.IpAddr, p.Result)); states.Add(p.IcmpState); } }, cancelSource);

                foreach (PingData p in list)
                {
                    // Each host gets two calls in order: the first with 200, the second with 200
                    // after the ping, or 18001 when the token was already cancelled.
                    Assert.Equal(new[] { 200, cancel ? 18001 : 200 }, calls.Where(c => c.Item1 == p.IpAddr).Select(c => c.Item2));
                }
                // the result call carries the ping's state
                Assert.Equal(cancel ? 0 : 2, states.Count(s => (int)IPStatus.Success == s));
            }
        }

        [Fact]
        public void ListPingsWaitTheCallersTimeoutForAHostThatDoesNotAnswer()
        {
            // 169.254.78.2 is on a veth link whose other end sits, without that address, in a namespace of this test
            Run("ip", "netns add acping");
            // The peer end is created straight into the namespace, so nothing on the host side
            // holds 169.254.78.2.
            Run("ip", "link add acping0 type veth peer name acping1 netns acping");
            try
            {
                Run("ip", "addr add 169.254.78.1/30 dev acping0");
                Run("ip", "link set acping0 up");
                Run("ip", "-n acping link set acping1 up");
                var watch = Stopwatch.StartNew();
                PingData[] list = { new PingData(Address("169.254.78.2")) };
                new ProtocolIcmp().Ping(ref list, 500);
                PingData[] ttlList = { new PingData(Address("169.254.78.2")) };
                new ProtocolIcmp().PingTTL(ref ttlList, 500, 32, p => { }, null);

                Assert.Equal(2003, list[0].Result);
                Assert.Equal(2003, ttlList[0].Result);
                // Both pings used a 500 ms timeout; the bound checks that the caller's timeout,
                // not a much longer one, limited the wait.
                Assert.True(watch.ElapsedMilliseconds < 10000, watch.ElapsedMilliseconds + " ms");
            }
            finally
            {
                // deleting the namespace deletes its end of the link, and so the link
                Run("ip", "netns del acping");
            }
        }

        [Fact]
        public void GetNetworkCardInfoReportsTheAdaptersOfThisMachine()
        {
            NetworkInterfaceInfo[] adapters = null;
            Assert.Equal(200, Network.GetNetworkCardInfo(ref adapters));
            Assert.True(Network.IsLinkup());

            // "2: eth0    inet 192.0.2.2/24 brd ..." for each IPv4 address but the loopback's
            Match line = Regex.Matches(Run("ip", "-4 -o addr show"), @"^\d+: (\S+)\s+inet ([\d.]+)/(\d+)", RegexOptions.Multiline)
                .Cast<Match>().First(m => m.Groups[1].Value != "lo");
            string name = line.Groups[1].Value;
            NetworkInterfaceInfo adapter = adapters.Single(a => a.IPv4Address == Address(line.Groups[2].Value));
            // Prefix 24 gives 0xFFFFFF00; reversing its little-endian bytes 00 FF FF FF gives FF
            // FF FF 00, the mask in the byte layout Address builds.
            uint mask = uint.MaxValue << (32 - int.Parse(line.Groups[3].Value));
            // sysfs holds the MAC as colon-separated hex, such as 02:00:00:00:77:02, parsed here
            // to six bytes.
            byte[] mac = File.ReadAllText("/sys/class/net/" + name + "/address").Trim().Split(':').Select(h => Convert.ToByte(h, 16)).ToArray();

            Assert.Equal(BitConverter.ToInt32(BitConverter.GetBytes(mask).Reverse().ToArray(), 0), adapter.SubnetMask);
            Assert.Equal(mac, adapter.MacAddr);
            Assert.Equal(name, adapter.NicName);
            // ToString is the MAC as upper-case hex pairs joined by '-', then ':' and the adapter
            // name.
            Assert.Equal(string.Join("-", mac.Select(b => b.ToString("X2"))) + ":" + name, adapter.ToString());
        }

        [Fact]
        public void DeleteAllHostsClearsTheNeighbourTable()
        {
            // The stubs folder lies five levels above the test binaries; putting it first on PATH
            // makes commands that DeleteAllHosts starts resolve there.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Run("ip", "link add acarp0 type veth peer name acarp1");
            try
            {
                Run("ip", "link set acarp0 up");
                // A stale entry for an address no one holds gives the table something to clear.
                Run("ip", "neigh replace 169.254.77.2 lladdr 02:00:00:00:77:02 dev acarp0 nud stale");
                Assert.Contains("169.254.77.2", Run("ip", "neigh show dev acarp0"));

                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
                ProtocolARP.DeleteAllHosts();

                Assert.DoesNotContain("169.254.77.2", Run("ip", "neigh show dev acarp0"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Deleting one end of a veth pair removes the other end too.
                Run("ip", "link del acarp0");
            }
        }
    }
}
