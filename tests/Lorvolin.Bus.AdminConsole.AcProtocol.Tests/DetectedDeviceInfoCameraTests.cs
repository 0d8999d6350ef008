/*
 * Checks that a camera's reply to device detection decodes into model name, addresses, HTTP port,
 * DHCP flag and status values. Decode pins the fixed MAC and a reply packet and passes their
 * pointers to the DetectedDeviceInfoCamera constructor. The first test also needs Initialize to
 * read its configuration from SharedInstance.DataPath, which fills the model name table. Each
 * reply is a two-byte operation code, then blocks of tag, length and value, closed by 0xFF.
 */
using System;
using System.IO;
using Lorvolin.Bus.AdminConsole.AcCommon;
using Xunit;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class DetectedDeviceInfoCameraTests
    {
        private static readonly byte[] Mac = { 0x00, 0x80, 0x45, 0x12, 0x34, 0x56 };

        /// <summary>
        /// Both arrays are pinned only while the constructor runs; the pointers are not valid once
        /// the fixed block ends.
        /// </summary>
        private static unsafe DetectedDeviceInfoCamera Decode(byte[] packet)
        {
            fixed (byte* pMac = Mac)
            fixed (byte* pPacket = packet)
            {
                return new DetectedDeviceInfoCamera(pMac, pPacket);
            }
        }

        /// <summary>
        /// Lays the octets into the int's bytes in the order given, so Address(192, 168, 0, 10)
        /// matches an address taken from the four value bytes of an address block.
        /// </summary>
        private static int Address(params byte[] octets)
        {
            return BitConverter.ToInt32(octets, 0);
        }

        [Fact]
        public void InitializeLoadsTheConfigAndAReplyDecodesIntoTheCameraAndItsCopies()
        {
            // Saved so the finally can put it back: with DataPath on the temp folder Initialize
            // returns false, and the call after the restore must succeed and fill the model table.
            string dataPath = SharedInstance.DataPath;
            try
            {
                SharedInstance.DataPath = Path.GetTempPath();
                Assert.False(DetectedDeviceInfoCamera.Initialize());
            }
            finally
            {
                SharedInstance.DataPath = dataPath;
            }
            Assert.True(DetectedDeviceInfoCamera.Initialize());

            byte[] reply =
            {
                0x00, 0x21,                         // operation code
                0x01, 0x01, 0x20,                   // model BB-HCM311
                0x02, 0x04, 192, 168, 0, 10,        // address
                0x03, 0x04, 255, 255, 255, 0,       // subnet mask
                0x04, 0x04, 192, 168, 0, 1,         // gateway
                0x05, 0x02, 0x1F, 0x90,             // HTTP port 8080
                0x06, 0x01, 0x01,                   // DHCP on
                0x07, 0x02, 0x8D, 0x00,             // condition
                0x08, 0x02, 0x80, 0x00,             // error information
                0xFF,
            };
            DetectedDeviceInfoCamera camera = Decode(reply);

            Assert.Equal(new[] { "BB-HCM311", "BB-HCM331", "BB-HCM381", "BL-C10" }, camera.AdjustDetectedModelNameArry);
            Assert.True(camera.RetValue);
            Assert.Equal(0x0021, camera.OperationCode);
            // The eight tag blocks are counted but not the 0xFF end mark; index 4 is the HTTP port
            // block, kept whole with its tag and length bytes.
            Assert.Equal(8, camera.CodeBlocks.Count);
            Assert.Equal(new byte[] { 0x05, 0x02, 0x1F, 0x90 }, (byte[])camera.CodeBlocks[4]);
            // The copy constructor and DetectedDeviceInfoDecoder, both built from the decoded
            // camera, must report the same values.
            foreach (DetectedDeviceInfoCamera info in new[] { camera, new DetectedDeviceInfoCamera(camera), new DetectedDeviceInfoDecoder(camera) })
            {
                Assert.Equal("BB-HCM311", info.ModelName);
                Assert.Equal(Address(192, 168, 0, 10), info.IpAddr);
                Assert.Equal(Address(255, 255, 255, 0), info.SubnetIpAddr);
                Assert.Equal(Address(192, 168, 0, 1), info.GatewayIpAddr);
                Assert.Equal(8080, info.HttpPortNo);
                Assert.True(info.EnableDhcp);
                Assert.Equal(Mac, info.MacAddr);
            }
            Assert.Equal(DetectedDeviceInfoCamera.eCondition.CompleteNetworkConfiguration, camera.Condition);
            Assert.Equal(DetectedDeviceInfoCamera.eErrorInformation.NotDetectTheDHCPServer, camera.ErrorInformation);
            // The copy shares the decoded block list rather than holding its own.
            Assert.Same(camera.CodeBlocks, new DetectedDeviceInfoCamera(camera).CodeBlocks);
        }

        [Fact]
        public void UnknownModelCodeAndUnknownBlockDoNotStopTheDecoding()
        {
            byte[] reply =
            {
                0x00, 0x21,
                0x01, 0x01, 0xEE,                   // model code not in the table
                0x7A, 0x03, 0x01, 0x02, 0x03,       // unknown block
                0x05, 0x02, 0x00, 0x50,             // HTTP port 80
                0xFF,
            };
            DetectedDeviceInfoCamera camera = Decode(reply);

            // Tag 0x7A is skipped by its length byte, 3, so the port block after it is still read
            // (0x0050 is 80), and the unknown block still counts among the three CodeBlocks.
            Assert.True(camera.RetValue);
            Assert.Null(camera.ModelName);
            Assert.Equal(80, camera.HttpPortNo);
            Assert.Equal(3, camera.CodeBlocks.Count);
        }
    }
}
