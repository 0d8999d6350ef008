/*
 * Collects local network adapter details and interprets integer result codes. The codes follow a
 * 2xx-is-success scheme: 200 means success, 2014 means no usable adapter and 2021 means an
 * exception while enumerating adapters. IsLinkup reuses the full adapter scan and reduces its code
 * to a bool. IPv4 values are packed into an int with the first octet in the lowest byte, and
 * IntIPv4AddrToByteArry reverses that packing.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using global::Lorvolin.Bus.AdminConsole.AcCommon;
    using System;
    using System.Runtime.InteropServices;

    public class Network
    {
        /// <summary>
        /// Set to an empty string by the constructor and exposed read-only through LastOsError.
        /// </summary>
        protected string m_pstrLastOsErr;


        public string LastOsError
        {
            get { return (this.m_pstrLastOsErr); }
        }

        public Network()
        {
            this.m_pstrLastOsErr = string.Empty;

            return;
        }

        /// <summary>
        /// Keeps the low 16 bits of the code. Example: 0x00050190 gives 0x0190 (400).
        /// </summary>
        static public int GetDllErrClass(int nRetCode)
        {
            return (nRetCode & 0x0000FFFF);
        }

        /// <summary>
        /// The shift is done on a uint so the sign bit does not spread. Example: 0xFFFF0001 gives
        /// 65535, not -1, and 0x00050190 gives 5.
        /// </summary>
        static public int GetDllErrDetail(int nRetCode)
        {
            return ((int)(((uint)nRetCode) >> 16));
        }


        /// <summary>
        /// True exactly for 200 through 299; the separate 200 test is already covered by the range.
        /// Example: 2014 / 100 is 20, so 2014 is a failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static public bool IsSuccess(int nRetCode)
        {
            if (200 == nRetCode)
            {
                return (true);
            }
            if (2 == nRetCode / 100)
            {
                return (true);
            }
            return (false);
        }


        /// <summary>
        /// Fills the array only with adapters that have an IPv4 address, mask and gateway
        /// collection, then trims it to that count and returns 200. On the early failure codes the
        /// ref array is left untouched. A 2021 from the second stage leaves a partly filled,
        /// untrimmed array in the caller's variable.
        /// </summary>
        static public int GetNetworkCardInfo(ref NetworkInterfaceInfo[] pInterfaceInfoArry)
        {
            System.Net.NetworkInformation.NetworkInterface[] interfaceArry = null;
            System.Net.NetworkInformation.IPInterfaceProperties interfaceProperties = null;
            System.Net.NetworkInformation.UnicastIPAddressInformationCollection unicastIPAddressInformationCollection = null;
            System.Net.IPAddress ipMask = null;
            System.Net.NetworkInformation.GatewayIPAddressInformationCollection gatewayIpAddressInfoCollection = null;
            byte[] ipAddrBuf = null;
            byte[] ipMaskBuf = null;
            int nCnt = 0;
            int nIpAddr = 0;
            int nIpSubnet = 0;
            int nGatewayAddr = 0;
            int nLocalIpAddr = 0;
            int nIndex = 0;
            bool wiredNicFlg = false;
            try
            {
                interfaceArry = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (null == interfaceArry)
                {
                    return (2014);
                }
                if (0 >= interfaceArry.Length)
                {
                    return (2014);
                }
                // A system whose only adapter is loopback is treated the same as having no
                // adapters.
                if (1 == interfaceArry.Length && System.Net.NetworkInformation.NetworkInterfaceType.Loopback == interfaceArry[0].NetworkInterfaceType)
                {
                    return (2014);
                }
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.WriteOld(ex.ToString());
                return (2021);
            }
            // One slot is allocated per adapter. Skipped adapters leave unused slots, which the
            // final Array.Resize removes.
            pInterfaceInfoArry = new NetworkInterfaceInfo[interfaceArry.Length];
            nCnt = 0;
            try
            {
                ipAddrBuf = null;
                ipMaskBuf = null;
                ipMask = null;
                gatewayIpAddressInfoCollection = null;
                for (nIndex = 0; nIndex < interfaceArry.Length; nIndex++)
                {
                    wiredNicFlg = false;
                    if (System.Net.NetworkInformation.NetworkInterfaceType.Loopback == interfaceArry[nIndex].NetworkInterfaceType)
                    {
                        continue;
                    }
                    // When LimitedNIC is set, only the four Ethernet interface types are
                    // considered.
                    if (true == AcCommon.SharedInstance.LimitedNIC)
                    {
                        if (System.Net.NetworkInformation.NetworkInterfaceType.Ethernet != interfaceArry[nIndex].NetworkInterfaceType
                         && System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit != interfaceArry[nIndex].NetworkInterfaceType
                         && System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx != interfaceArry[nIndex].NetworkInterfaceType
                         && System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT != interfaceArry[nIndex].NetworkInterfaceType)
                        {
                            continue;
                        }
                    }
                    interfaceProperties = interfaceArry[nIndex].GetIPProperties();
                    unicastIPAddressInformationCollection = interfaceProperties.UnicastAddresses;
                    // Stops at the first IPv4 unicast address. If there is none, the index ends up
                    // equal to Count.
                    for (nLocalIpAddr = 0; nLocalIpAddr < unicastIPAddressInformationCollection.Count; nLocalIpAddr++)
                    {
                        if (System.Net.Sockets.AddressFamily.InterNetwork == unicastIPAddressInformationCollection[nLocalIpAddr].Address.AddressFamily)
                        {
                            break;
                        }
                    }
                    // The adapter is written without addresses, but nCnt is not advanced. The
                    // entry is therefore overwritten by the next counted adapter, or cut off by
                    // the final resize if no later adapter is counted.
                    if (nLocalIpAddr >= unicastIPAddressInformationCollection.Count)
                    {
                        pInterfaceInfoArry[nCnt] = new NetworkInterfaceInfo(nCnt, interfaceArry[nIndex].Description, interfaceArry[nIndex].GetPhysicalAddress().GetAddressBytes());
                        continue;
                    }
                    ipAddrBuf = unicastIPAddressInformationCollection[nLocalIpAddr].Address.GetAddressBytes();
                    if (null == ipAddrBuf)
                    {
                        continue;
                    }
                    nIpAddr = (((ipAddrBuf[3] << 8 | ipAddrBuf[2]) << 8 | ipAddrBuf[1]) << 8 | ipAddrBuf[0]);
                    ipMask = unicastIPAddressInformationCollection[nLocalIpAddr].IPv4Mask;
                    if (null == ipMask)
                    {
                        continue;
                    }
                    ipMaskBuf = ipMask.GetAddressBytes();
                    nIpSubnet = (((ipMaskBuf[3] << 8 | ipMaskBuf[2]) << 8 | ipMaskBuf[1]) << 8 | ipMaskBuf[0]);
                    gatewayIpAddressInfoCollection = interfaceProperties.GatewayAddresses;
                    // A null gateway collection skips the whole adapter. An empty collection does
                    // not: it only leaves the gateway as 0.
                    if (null == gatewayIpAddressInfoCollection)
                    {
                        continue;
                    }
                    else
                    {
                        // Reuses the address loop index as the gateway loop index. This is
                        // possible because the chosen unicast address has already been read by
                        // this point.
                        nGatewayAddr = 0;
                        for (nLocalIpAddr = 0; nLocalIpAddr < gatewayIpAddressInfoCollection.Count; nLocalIpAddr++)
                        {
                            if (System.Net.Sockets.AddressFamily.InterNetwork == gatewayIpAddressInfoCollection[nLocalIpAddr].Address.AddressFamily)
                            {
                                ipAddrBuf = gatewayIpAddressInfoCollection[nLocalIpAddr].Address.GetAddressBytes();
                                nGatewayAddr = (((ipAddrBuf[3] << 8 | ipAddrBuf[2]) << 8 | ipAddrBuf[1]) << 8 | ipAddrBuf[0]);
                                break;
                            }
                        }
                    }
                    // Computed for every adapter that is kept, whether or not LimitedNIC is set.
                    wiredNicFlg = (
                        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet == interfaceArry[nIndex].NetworkInterfaceType ||
                        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit == interfaceArry[nIndex].NetworkInterfaceType ||
                        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx == interfaceArry[nIndex].NetworkInterfaceType ||
                        System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT == interfaceArry[nIndex].NetworkInterfaceType);
                    pInterfaceInfoArry[nCnt] = new NetworkInterfaceInfo(nCnt, interfaceArry[nIndex].Description, interfaceArry[nIndex].GetPhysicalAddress().GetAddressBytes(), nIpAddr, nIpSubnet, nGatewayAddr, wiredNicFlg);
                    nCnt = nCnt + 1;
                }
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.WriteOld(ex.ToString());
                return (2021);
            }
            // Reached when every adapter was skipped or recorded only without addresses.
            if (0 >= nCnt)
            {
                return (2014);
            }
            Array.Resize<NetworkInterfaceInfo>(ref pInterfaceInfoArry, nCnt);
            return (200);
        }


        /// <summary>
        /// Returns true only when GetNetworkCardInfo returns 2xx, which in practice means 200. That
        /// happens when at least one adapter with an IPv4 address and mask was found. It does not
        /// test the cable or link state any further. An exception is logged and mapped to 2001,
        /// which gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static public bool IsLinkup()
        {
            int nRet = -1;
            NetworkInterfaceInfo[] ifList = null;
            try
            {
                nRet = Network.GetNetworkCardInfo(ref ifList);
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.WriteOld(ex.ToString());
                nRet = 2001;
            }
            if (200 == nRet)
            {
                return (true);
            }
            return (2 == nRet / 100);
        }


        /// <summary>
        /// Unpacks the lowest byte first. Example: 0x0A00A8C0 gives {192, 168, 0, 10}. The shift on
        /// uint keeps the top byte correct for negative values.
        /// </summary>
        static public byte[] IntIPv4AddrToByteArry(int nValue)
        {
            byte[] working = new byte[4] { 0, 0, 0, 0 };
            working[0] = (byte)nValue;
            working[1] = (byte)(nValue >> 8);
            working[2] = (byte)(nValue >> 16);
            working[3] = (byte)((uint)nValue >> 24);
            return (working);
        }
    }
}
