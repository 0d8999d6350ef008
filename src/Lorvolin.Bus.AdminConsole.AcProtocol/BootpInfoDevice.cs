/*
 * Holds one device found by BootP as plain settable properties; its addresses are packed ints with
 * the first octet in the low byte. A copy constructor clones an entry field by field.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// BootPで検出した機器の情報（アドレスは下位バイトが第1オクテット）
    /// </summary>
    public class BootpInfoDevice
    {
        public int DeviceState { get; set; }

        public bool EnableDhcp { get; set; }

        public bool EnableIPv6 { get; set; }

        public int GatewayIpAddr { get; set; }

        public int HttpPortNo { get; set; }

        public int IpAddr { get; set; }

        public string IPv6Address { get; set; }

        public bool IPv6SetupAuto { get; set; }

        public byte[] MacAddr { get; set; }

        public string ModelName { get; set; }

        public int ResultChangeIPAddress { get; set; }

        public int SubnetIpAddr { get; set; }

        /// <summary>
        /// Leaves ints at 0, bools false, and MacAddr and the strings null.
        /// </summary>
        public BootpInfoDevice()
        {
        }

        /// <summary>コピーコンストラクタ</summary>
        public BootpInfoDevice(BootpInfoDevice src)
        {
            DeviceState = src.DeviceState;
            EnableDhcp = src.EnableDhcp;
            EnableIPv6 = src.EnableIPv6;
            GatewayIpAddr = src.GatewayIpAddr;
            HttpPortNo = src.HttpPortNo;
            IpAddr = src.IpAddr;
            IPv6Address = src.IPv6Address;
            IPv6SetupAuto = src.IPv6SetupAuto;
            // The array reference is shared, not cloned, so changing MAC bytes through the copy
            // also changes the source.
            MacAddr = src.MacAddr;
            ModelName = src.ModelName;
            ResultChangeIPAddress = src.ResultChangeIPAddress;
            SubnetIpAddr = src.SubnetIpAddr;
        }
    }
}
