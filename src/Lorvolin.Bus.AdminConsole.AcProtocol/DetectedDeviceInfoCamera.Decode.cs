namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;

    public partial class DetectedDeviceInfoCamera
    {
        /// <summary>
        /// コードブロックのコード
        /// </summary>
        protected enum eBlockCode
        {
            ModelCode = 0x01,           // 機種コード 1byte（CameraModels）
            IpAddress = 0x02,           // IPv4アドレス 4byte（ネットワークバイトオーダー）
            SubnetMask = 0x03,          // サブネットマスク 4byte
            DefaultGateway = 0x04,      // デフォルトゲートウェイ 4byte
            HttpPortNo = 0x05,          // HTTPポート番号 2byte（ビッグエンディアン）
            Dhcp = 0x06,                // DHCP 1byte（0:OFF、1:ON）
            Condition = 0x07,           // 状態 2byte（eCondition）
            ErrorInformation = 0x08,    // エラー情報 2byte（eErrorInformation）
            End = 0xFF,                 // 終了コード
        }

        /// <summary>
        /// 検出応答パケットをコードブロックに分割する
        /// </summary>
        /// <remarks>
        /// パケット：オペレーションコード（2byte、ビッグエンディアン）、コードブロック…、終了コード 0xFF
        /// コードブロック：コード（1byte）、長さ（1byte）、データ（長さbyte）
        /// codeBlocksには各コードブロックを（コード、長さ、データ）のbyte[]として格納する
        /// </remarks>
        /// <param name="pPacketBuf">受信パケット</param>
        /// <param name="operationCode">オペレーションコード</param>
        /// <param name="codeBlocks">コードブロックのリスト</param>
        unsafe protected void CreateCodeBlock(byte* pPacketBuf, ref ushort operationCode, ref ArrayList codeBlocks)
        {
            // The operation code is big-endian: bytes 0x12 0x34 give 0x1234.
            operationCode = (ushort)((pPacketBuf[0] << 8) | pPacketBuf[1]);
            codeBlocks = new ArrayList();
            int nOffset = 2;
            // Block codes start after the 2-byte operation code. The loop ends only on a 0xFF
            // found where a code byte is expected, so the buffer must carry it at a block
            // boundary.
            while ((byte)eBlockCode.End != pPacketBuf[nOffset])
            {
                // Block size is the 2-byte header plus the length byte. Code 0x05 with length 2
                // makes a 4-byte block, and a length of 0 still advances by 2.
                byte[] codeBlock = new byte[2 + pPacketBuf[nOffset + 1]];
                Marshal.Copy((IntPtr)(pPacketBuf + nOffset), codeBlock, 0, codeBlock.Length);
                codeBlocks.Add(codeBlock);
                nOffset += codeBlock.Length;
            }
        }

        /// <summary>
        /// コードブロックから機器情報を設定する（未知のコードは読み飛ばす）
        /// </summary>
        /// <param name="pMacAddr">MACアドレス（6byte）</param>
        /// <param name="codeBlocks">コードブロックのリスト</param>
        unsafe protected void AnalyzeDeviceInfo(byte* pMacAddr, ArrayList codeBlocks)
        {
            // The MAC comes from a separate buffer, not the packet, and exactly 6 bytes are read.
            byte[] macAddr = new byte[6];
            Marshal.Copy((IntPtr)pMacAddr, macAddr, 0, macAddr.Length);
            this.MacAddr = macAddr;

            // Blocks are applied in order, so a repeated code overwrites the earlier value. Codes
            // not listed in eBlockCode are ignored.
            foreach (byte[] codeBlock in codeBlocks)
            {
                switch ((eBlockCode)codeBlock[0])
                {
                    case eBlockCode.ModelCode:
                        string strModelName;
                        // An unknown model code, or a table that Initialize has not built yet,
                        // leaves ModelName unchanged.
                        if ((null != m_wordModelNameTable) && m_wordModelNameTable.TryGetValue((CameraModels)codeBlock[2], out strModelName))
                        {
                            this.ModelName = strModelName;
                        }
                        break;
                    case eBlockCode.IpAddress:
                        // The 4 bytes are read in machine order. On little-endian hosts, network
                        // bytes 192,168,0,1 give 0x0100A8C0, the first-octet-low form used by
                        // BootpInfoDevice.
                        this.IpAddr = BitConverter.ToInt32(codeBlock, 2);
                        break;
                    case eBlockCode.SubnetMask:
                        this.SubnetIpAddr = BitConverter.ToInt32(codeBlock, 2);
                        break;
                    case eBlockCode.DefaultGateway:
                        this.GatewayIpAddr = BitConverter.ToInt32(codeBlock, 2);
                        break;
                    case eBlockCode.HttpPortNo:
                        // The port is big-endian: 0x1F 0x90 gives 8080.
                        this.HttpPortNo = (codeBlock[2] << 8) | codeBlock[3];
                        break;
                    case eBlockCode.Dhcp:
                        // Only 1 means ON; any other byte gives false.
                        this.EnableDhcp = (1 == codeBlock[2]);
                        break;
                    case eBlockCode.Condition:
                        this.Condition = (eCondition)((codeBlock[2] << 8) | codeBlock[3]);
                        break;
                    case eBlockCode.ErrorInformation:
                        this.ErrorInformation = (eErrorInformation)((codeBlock[2] << 8) | codeBlock[3]);
                        break;
                    default:
                        break;
                }
            }
            // This is set whenever the scan finishes, regardless of which codes were present.
            this.RetValue = true;
        }
    }
}
