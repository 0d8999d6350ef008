namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using System;
    using System.Collections;

    public partial class DetectedDeviceInfoCamera
    {
        unsafe protected void CreateCodeBlock(byte* pPacketBuf, ref ushort operationCode, ref ArrayList codeBlocks)
        {
            throw new NotImplementedException();
        }

        unsafe protected void AnalyzeDeviceInfo(byte* pMacAddr, ArrayList codeBlocks)
        {
            throw new NotImplementedException();
        }
    }
}
