/*
 * Holds what is known about one detected camera and the static lookup data used to name camera
 * models. The raw packet constructor first splits the packet into code blocks with
 * CreateCodeBlock, which also sets the operation code. It then runs AnalyzeDeviceInfo on those
 * blocks, but only when a block list was produced. The static Initialize must succeed before the
 * model name table or AdjustDetectedModelNameArry is used, because both start out null. The UTF8_
 * helpers classify a byte by the lead-byte ranges of UTF-8.
 */
namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using global::Lorvolin.Bus.AdminConsole.AcCommon;
    using global::Lorvolin.Bus.AdminConsole.AcFileIO;

    public partial class DetectedDeviceInfoCamera : BootpInfoDevice
    {
        /// <summary>
        /// Model codes. Every member gets a display name in Initialize. All 60 values are distinct,
        /// which matters because Initialize keys a Dictionary on them with Add: two members sharing
        /// a value would make Add throw, and Initialize would then return false. A member added
        /// here without a matching Add has no name in the table.
        /// </summary>
        protected enum CameraModels
        {
            BL_C10 = 0x00,
            BL_C10A = 0x01,
            BL_C10CE = 0x2,
            BL_C30 = 0x10,
            BL_C30A = 0x11,
            BL_C30CE = 0x12,
            BL_C30C = 0x13,
            BL_C30CN = 0x14,
            BL_C20 = 0x28,
            BL_C20A = 0x29,
            BL_C20CE = 0x2A,
            BL_C1 = 0x80,
            BL_C1A = 0x81,
            BL_C1CE = 0x82,
            BL_C1CN = 0x84,
            BL_C15 = 0xA0,
            BL_C15A = 0xA1,
            BL_C15CE = 0xA2,
            BL_C11 = 0xB0,
            BL_C11A = 0xB1,
            BL_C11CE = 0xB2,
            BL_C31 = 0xC0,
            BL_C31A = 0xC1,
            BL_C31CE = 0xC2,
            BB_HCS301 = 0x18,
            BB_HCS301A = 0x19,
            BB_HCS301CE = 0x1A,
            BB_HCM311 = 0x20,
            BB_HCM311A = 0x21,
            BB_HCM311CE = 0x22,
            BB_HCM311CN = 0x24,
            BB_HCM331 = 0x30,
            BB_HCM331A = 0x31,
            BB_HCM331CE = 0x32,
            BB_HCM331CN = 0x34,
            BB_HCE481 = 0x38,
            BB_HCE481A = 0x39,
            BB_HCE481CE = 0x3A,
            BB_HCM351 = 0x40,
            BB_HCM351A = 0x41,
            BB_HCM403 = 0x48,
            BB_HCM403A = 0x49,
            BB_HCM403CE = 0x4A,
            BB_HCM371 = 0x50,
            BB_HCM371A = 0x51,
            BB_HCM381 = 0x60,
            BB_HCM381A = 0x61,
            BB_HCM381CE = 0x62,
            BB_HCM381CN = 0x64,
            BB_HCM110 = 0x70,
            BB_HCM110A = 0x71,
            BB_HCM110CE = 0x72,
            BB_HCM100 = 0xE0,
            BB_HCM100A = 0xE1,
            BB_HCM100CE = 0xE2,
            KX_HCM171A = 0x09,
            KX_HCM280A = 0x91,
            KX_CM70 = 0xD0,
            KX_CM70A = 0xD1,
            KX_CM70CE = 0xD2
        };

        /// <summary>
        /// Values are sparse, so a cast from a raw number can give an unnamed value. C# allows
        /// that, and such a value matches none of the members here.
        /// </summary>
        public enum eErrorInformation
        {
            NoError = 0x0000,
            InvalidStatusOfPcSetup = 0x0001,
            RunningFirmwareVersionUp = 0x0002,
            ConnectionLinkTimeout = 0x0100,
            NotDetectTheDHCPServer = 0x8000
        };

        /// <summary>
        /// As with eErrorInformation, only these exact values have names. Any other number cast
        /// into this type is kept as it is.
        /// </summary>
        public enum eCondition
        {
            None = 0x0000,
            NonConnectionLink = 0x0100,
            SettingStaticeMode = 0x0300,
            RunningDHCPProtocol = 0x0401,
            RunningPCSetupProtocol = 0x0F01,
            CompleteNetworkConfiguration = 0x8D00
        };

        /// <summary>
        /// ワードIDの列挙子
        /// </summary>
        protected enum WordID
        {
            /// <summary>
            /// Numbering is grouped by name prefix: BL models use 110003xxx, BB models 110004xxx
            /// and KX models 110005xxx. The order inside each group differs from CameraModels
            /// (BL_C30C is 110003018 here but sits right after BL_C30CE among the codes), so no
            /// value here can be computed from a CameraModels value.
            /// </summary>
            BL_C10 = 110003000,
            BL_C10A = 110003001,
            BL_C10CE = 110003002,
            BL_C30 = 110003003,
            BL_C30A = 110003004,
            BL_C30CE = 110003005,
            BL_C1 = 110003006,
            BL_C1A = 110003007,
            BL_C1CE = 110003008,
            BL_C15 = 110003009,
            BL_C15A = 110003010,
            BL_C15CE = 110003011,
            BL_C11 = 110003012,
            BL_C11A = 110003013,
            BL_C11CE = 110003014,
            BL_C31 = 110003015,
            BL_C31A = 110003016,
            BL_C31CE = 110003017,
            BL_C30C = 110003018,
            BL_C30CN = 110003019,
            BL_C20 = 110003020,
            BL_C20A = 110003021,
            BL_C20CE = 110003022,
            BL_C1CN = 110003023,
            BB_HCM311 = 110004000,
            BB_HCM311A = 110004001,
            BB_HCM311CE = 110004002,
            BB_HCM331 = 110004003,
            BB_HCM331A = 110004004,
            BB_HCM331CE = 110004005,
            BB_HCM351 = 110004006,
            BB_HCM351A = 110004007,
            BB_HCM371 = 110004008,
            BB_HCM371A = 110004009,
            BB_HCM381 = 110004010,
            BB_HCM381A = 110004011,
            BB_HCM381CE = 110004012,
            BB_HCM110 = 110004013,
            BB_HCM110A = 110004014,
            BB_HCM110CE = 110004015,
            BB_HCS301 = 110004016,
            BB_HCS301A = 110004017,
            BB_HCS301CE = 110004018,
            BB_HCM311CN = 110004019,
            BB_HCM331CN = 110004020,
            BB_HCE481 = 110004021,
            BB_HCE481A = 110004022,
            BB_HCE481CE = 110004023,
            BB_HCM403 = 110004024,
            BB_HCM403A = 110004025,
            BB_HCM403CE = 110004026,
            BB_HCM381CN = 110004027,
            BB_HCM100  = 110004028,
            BB_HCM100A = 110004029,            
            BB_HCM100CE = 110004030,
            KX_HCM280A = 110005000,
            KX_CM70 = 110005001,
            KX_CM70A = 110005002,
            KX_CM70CE = 110005003,
            KX_HCM171A = 110005004                        
        };


        /// <summary>
        /// Filled by CreateCodeBlock in the packet constructor. A null value means no blocks were
        /// produced, and in that case AnalyzeDeviceInfo is never called. The copy constructor
        /// shares this same list object rather than cloning it.
        /// </summary>
        protected ArrayList m_pCodeBlocks;

        /// <summary>
        /// Shared by all instances. It is created and filled once, by the first Initialize call
        /// that finds it null.
        /// </summary>
        static Dictionary<CameraModels, string> m_wordModelNameTable = null;

        /// <summary>
        /// Built from the comma-separated keyword list in the admin console config file. It stays
        /// null until an Initialize call loads that file and reads the node successfully.
        /// </summary>
        static string[] m_adjustDetectedModelNameArry = null;



        private eCondition m_Condition;
        
        private eErrorInformation m_ErrorInformation;

        /// <summary>
        /// Passed by ref into CreateCodeBlock, so it is set while the packet is being parsed, not
        /// afterwards.
        /// </summary>
        private ushort m_OperationCode;

        private bool m_RetValue = false;


        public ArrayList CodeBlocks
        {
            get { return (m_pCodeBlocks); }
            set { m_pCodeBlocks = (value); }
        }


        public eCondition Condition
        {
            get { return (m_Condition); }
            set { m_Condition = (value); }
        }

        public eErrorInformation ErrorInformation
        {
            get { return (m_ErrorInformation); }
            set { m_ErrorInformation = (value); }
        }

        public ushort OperationCode
        {
            get { return (m_OperationCode); }
            set { m_OperationCode = value; }
        }


        /// <summary>
        /// The MarshalAs attributes make this bool cross an interop boundary as a single byte in
        /// both directions.
        /// </summary>
        public bool RetValue
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (m_RetValue); }
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_RetValue = (value); }
        }



        /// <summary>
        /// Returns the shared static array itself, not a copy. A caller that writes into it changes
        /// the list for every instance. The value is null if Initialize has not yet loaded the
        /// config.
        /// </summary>
        public string[] AdjustDetectedModelNameArry
        {
            get { return m_adjustDetectedModelNameArry; }
        }

        /// <summary>
        /// Base fields are copied by the base copy constructor. The code block list is shared by
        /// reference, so changes to its contents show in both objects.
        /// </summary>
        public DetectedDeviceInfoCamera(DetectedDeviceInfoCamera src)
            : base(src)
        {
            this.m_pCodeBlocks = src.m_pCodeBlocks;
            this.m_Condition = src.m_Condition;
            this.m_ErrorInformation = src.m_ErrorInformation;
            this.m_OperationCode = src.m_OperationCode;
            this.m_RetValue = src.m_RetValue;

            return;
        }


        /// <summary>
        /// Parsing must come before analysis because AnalyzeDeviceInfo reads the blocks. If
        /// CreateCodeBlock leaves the list null, the object keeps default condition, error and
        /// return values.
        /// </summary>
        unsafe public DetectedDeviceInfoCamera(byte* pMacAddr, byte* pPacketBuf)
        {
            this.CreateCodeBlock(pPacketBuf, ref this.m_OperationCode, ref this.m_pCodeBlocks);
            if (null != this.m_pCodeBlocks)
            {
                this.AnalyzeDeviceInfo(pMacAddr, this.m_pCodeBlocks);
            }
            return;
        }
        /// <summary>
        /// Leaves every field at its default. DetectedDeviceInfoDecoder relies on this constructor
        /// and then sets the base properties itself.
        /// </summary>
        public DetectedDeviceInfoCamera()
        {

        }


        /// <summary>
        /// 初期化
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static public bool Initialize()
        {
            string strWork = null;
            XmlDoc xmlDoc = null;

            try
            {
                // The null check makes table building happen once. Later calls skip straight to
                // the config step.
                if (null == m_wordModelNameTable)
                {
                    m_wordModelNameTable = new Dictionary<CameraModels, string>();
                    m_wordModelNameTable.Add(CameraModels.BL_C10, "BL-C10");
                    m_wordModelNameTable.Add(CameraModels.BL_C10A, "BL-C10A");
                    m_wordModelNameTable.Add(CameraModels.BL_C10CE, "BL-C10CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C30, "BL-C30");
                    m_wordModelNameTable.Add(CameraModels.BL_C30A, "BL-C30A");
                    m_wordModelNameTable.Add(CameraModels.BL_C30CE, "BL-C30CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C30C, "BL-C30C");
                    m_wordModelNameTable.Add(CameraModels.BL_C30CN, "BL-C30CN");
                    m_wordModelNameTable.Add(CameraModels.BL_C20, "BL-C20");
                    m_wordModelNameTable.Add(CameraModels.BL_C20A, "BL-C20A");
                    m_wordModelNameTable.Add(CameraModels.BL_C20CE, "BL-C20CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C1, "BL-C1");
                    m_wordModelNameTable.Add(CameraModels.BL_C1A, "BL-C1A");
                    m_wordModelNameTable.Add(CameraModels.BL_C1CE, "BL-C1CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C1CN, "BL-C1CN");
                    m_wordModelNameTable.Add(CameraModels.BL_C15, "BL-C15");
                    m_wordModelNameTable.Add(CameraModels.BL_C15A, "BL-C15A");
                    m_wordModelNameTable.Add(CameraModels.BL_C15CE, "BL-C15CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C11, "BL-C11");
                    m_wordModelNameTable.Add(CameraModels.BL_C11A, "BL-C11A");
                    m_wordModelNameTable.Add(CameraModels.BL_C11CE, "BL-C11CE");
                    m_wordModelNameTable.Add(CameraModels.BL_C31, "BL-C31");
                    m_wordModelNameTable.Add(CameraModels.BL_C31A, "BL-C31A");
                    m_wordModelNameTable.Add(CameraModels.BL_C31CE, "BL-C31CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301, "BB-HCS301");
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301A, "BB-HCS301A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCS301CE, "BB-HCS301CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311, "BB-HCM311");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311A, "BB-HCM311A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311CE, "BB-HCM311CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM311CN, "BB-HCM311CN");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331, "BB-HCM331");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331A, "BB-HCM331A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331CE, "BB-HCM331CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM331CN, "BB-HCM331CN");
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481, "BB-HCE481");
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481A, "BB-HCE481A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCE481CE, "BB-HCE481CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM351, "BB-HCM351");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM351A, "BB-HCM351A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403, "BB-HCM403");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403A, "BB-HCM403A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM403CE, "BB-HCM403CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM371, "BB-HCM371");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM371A, "BB-HCM371A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381, "BB-HCM381");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381A, "BB-HCM381A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381CE, "BB-HCM381CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM381CN, "BB-HCM381CN");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110, "BB-HCM110");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110A, "BB-HCM110A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM110CE, "BB-HCM110CE");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100, "BB-HCM100");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100A, "BB-HCM100A");
                    m_wordModelNameTable.Add(CameraModels.BB_HCM100CE, "BB-HCM100CE");
                    m_wordModelNameTable.Add(CameraModels.KX_HCM171A, "KX-HCM171A");
                    m_wordModelNameTable.Add(CameraModels.KX_HCM280A, "KX-HCM280A");
                    m_wordModelNameTable.Add(CameraModels.KX_CM70, "KX-CM70");
                    m_wordModelNameTable.Add(CameraModels.KX_CM70A, "KX-CM70A");
                    m_wordModelNameTable.Add(CameraModels.KX_CM70CE, "KX-CM70CE");
                }
                // The config is read only while the array is still null. Each failure path returns
                // false and leaves it null, so a later call retries the load. A name table that
                // was already built is kept.
                if (null == m_adjustDetectedModelNameArry)
                {
                    xmlDoc = new XmlDoc();
                    // The file path is the shared data folder combined with the admin console
                    // config file name.
                    if (false == xmlDoc.Load(System.IO.Path.Combine(AcCommon.SharedInstance.DataPath, AcCommon.SharedInstance.FileNameAdminConsoleConfig)))
                    {
                        return (false);
                    }
                    strWork = string.Empty;
                    // Reads the text of the IPEasy/AdjustModelName node. If the node is missing,
                    // Initialize returns false.
                    if (false == xmlDoc.GetText(@"IPEasy/AdjustModelName", ref strWork))
                    {
                        xmlDoc.Dispose();
                        return (false);
                    }
                    // Takes the part of the text that follows "Keywords=", then strips quotes and
                    // spaces before splitting on commas. If that part is "BB-HCM311", "BB-HCM331",
                    // the result is { "BB-HCM311", "BB-HCM331" }. An empty part yields an array
                    // holding one empty string, and a trailing comma adds an empty last element.
                    strWork = xmlDoc.GetKeywordString("Keywords=", strWork);
                    strWork = strWork.Replace("\"", string.Empty);
                    strWork = strWork.Replace(" ", string.Empty);
                    m_adjustDetectedModelNameArry = strWork.Split(new char[] { ',' });
                }
                return (true);
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a false return, so callers never see it
                // thrown.
                AcCommon.SharedInstance.AppLog.WriteOld(ex.ToString());
                return (false);
            }
        }



        /// <summary>
        /// Returns true for 0xC2 and above, the bytes that start a UTF-8 sequence of two or more
        /// bytes. 0xC0 and 0xC1 return false. Only a lower bound is checked, so 0xF5 through 0xFF
        /// also return true. Example: 0xC3 gives true, 0x7F gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UTF8_LeadByteMulti2Over(byte bByte)
        {
            if (0xC2U <= bByte)
            {
                return (true);
            }
            return (false);
        }


        /// <summary>
        /// True for 0xE0 and above, the bytes that start a sequence of three or more bytes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UTF8_LeadByteMulti3Over(byte bByte)
        {
            if (0xE0U <= bByte)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// True for 0xF0 and above. Any byte that passes this test also passes the two wider tests,
        /// so code sorting bytes by sequence length has to test this one first.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UTF8_LeadByteMulti4Over(byte bByte)
        {
            if (0xF0U <= bByte)
            {
                return (true);
            }
            return (false);
        }
    }
}
