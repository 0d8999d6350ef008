/*
 * Derives from the camera record without adding any state of its own. Its constructor copies the
 * network settings, MAC address, model name and device state from an existing camera record.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    public class DetectedDeviceInfoDecoder : DetectedDeviceInfoCamera
    {
        /// <summary>
        /// Only the listed base properties are copied. Code blocks, condition, error information,
        /// operation code and RetValue keep the defaults set by the parameterless base constructor.
        /// </summary>
        public DetectedDeviceInfoDecoder(DetectedDeviceInfoCamera camInfo)
        {
            this.DeviceState = camInfo.DeviceState;
            this.EnableDhcp = camInfo.EnableDhcp;
            this.EnableIPv6 = camInfo.EnableIPv6;
            this.GatewayIpAddr = camInfo.GatewayIpAddr;
            this.HttpPortNo = camInfo.HttpPortNo;
            this.IpAddr = camInfo.IpAddr;
            this.IPv6Address = camInfo.IPv6Address;
            this.IPv6SetupAuto = camInfo.IPv6SetupAuto;
            this.MacAddr = camInfo.MacAddr;
            this.ModelName = camInfo.ModelName;
            this.ResultChangeIPAddress = camInfo.ResultChangeIPAddress;
            this.SubnetIpAddr = camInfo.SubnetIpAddr;
        }


        public DetectedDeviceInfoDecoder()
        {
        }
    }
}
