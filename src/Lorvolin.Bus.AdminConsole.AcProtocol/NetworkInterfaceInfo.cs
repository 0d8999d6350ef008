/*
 * Describes one network adapter as recorded by Network.GetNetworkCardInfo. It stores the adapter
 * number, its description, the MAC bytes and a wired flag. It also stores the IPv4 address, mask
 * and gateway, each packed into an int with the first octet in the lowest byte. The three-argument
 * constructor is for adapters with no IPv4 address: it leaves the address fields at 0 and the
 * wired flag false. The MAC array reference is stored and returned as it is, without copying. All
 * values can only be read after construction.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using global::Lorvolin.Bus.AdminConsole.AcCommon;
    using System.Runtime.InteropServices;

    public class NetworkInterfaceInfo
    {
        private string m_NicName;

        private byte[] m_pMacAddr;

        private int m_nNicNo;

        private int m_nIPv4Address;

        private int m_nSubnetMask;

        private int m_nGatewayAddr;

        private bool m_bWiredNicFlg = false;



        public int NicNo
        {
            get { return (m_nNicNo); }
        }

        public string NicName
        {
            get { return (m_NicName); }
        }

        public int IPv4Address
        {
            get { return (m_nIPv4Address); }
        }

        public int SubnetMask
        {
            get { return (m_nSubnetMask); }
        }

        public int GatewayAddress
        {
            get { return (m_nGatewayAddr); }
        }

        public byte[] MacAddr
        {
            get { return (m_pMacAddr); }
        }

        public bool WiredNicFlg
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (m_bWiredNicFlg);
            }
        }



        public NetworkInterfaceInfo(int nicNo, string description, byte[] macAddress, int ipV4Address
            ,int subnetMask, int gatewayAddress, [MarshalAs(UnmanagedType.U1)]bool wiredNicFlg)
        {
            this.m_nNicNo = nicNo;
            this.m_NicName = description;
            this.m_pMacAddr = macAddress;
            this.m_nIPv4Address = ipV4Address;
            this.m_nSubnetMask = subnetMask;
            this.m_nGatewayAddr = gatewayAddress;
            this.m_bWiredNicFlg = wiredNicFlg;
            return;
        }
        public NetworkInterfaceInfo(int nicNo, string description, byte[] macAddress)
        {
            this.m_nNicNo = nicNo;
            this.m_NicName = description;
            this.m_pMacAddr = macAddress;
            return;
        }


        /// <summary>
        /// Formats the value as the MAC address with "-" as separator, then a colon, then the
        /// adapter description.
        /// </summary>
        public override string ToString()
        {
            return (AcCommon.ConvertMAC.ToString(this.m_pMacAddr, "-") + @":" + this.m_NicName);
        }
    }
}
