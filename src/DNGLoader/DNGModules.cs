/********************************************************************
    DNGModules.cs
    - DNG Loader with MTD Command
*********************************************************************/

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Deployment.Application;

using DNGPacking.Class;

namespace DNGLoader
{
    /// <summary>
    /// Drives a firmware upgrade through the device's loader command shell. It builds text command
    /// lists for the device, collects the device's printed environment and FPGA version replies,
    /// parses a binary package header, and decides which of six modules need flashing. The shared
    /// state forces an order: MODULE_Init, the header query with MODULE_SaveTargetHeader and
    /// MODULE_ParseTargetHeader, optionally the FPGA version query/save/parse trio, then
    /// MODULE_ParseFileHeader before the CRC check and the load, header-write and power-off
    /// builders. tTargetHeader is indexed by module id, tFileHeader by package order, and
    /// tNewModule lists the selected module ids. Commands and control answers are staged in fixed
    /// buffers that callers read back by index.
    /// </summary>
    class DNGModules
    {
        #region - Variables & Macro
        //
        // Macro
        //
        #region Macros
        private const byte HEADERVER_INVALID        = 0xFF;

        /// <summary>
        /// Sentinel for an empty module entry, also returned by MODULE_GetModulePosInFileHeader for
        /// an absent module; it cannot clash with a real slot position because positions run 0 to
        /// 5.
        /// </summary>
        private const byte MODULE_INVALID           = 0xFF;

        /// <summary>
        /// Reset value for a module's group, so an unreported device group never equals a real
        /// group id.
        /// </summary>
        private const byte GROUP_INVALID            = 0xFF;
        /// <summary>
        /// Group given to every non-FPGA module from the package's main records, so the group
        /// comparison in MODULE_ParseFileHeader passes for them whatever the device reports.
        /// </summary>
        private const byte GROUP_ALL                = 0x00;

        private const ushort VENDOR_DBOLEX           = 0x0000;
        private const ushort VENDOR_MITATRA           = 0x0001;
        /// <summary>
        /// 0xFFFF means the device has not reported the field; such a field is left out of the
        /// package compatibility check and is written to the device by MODULE_MakeHeaderWriteCmd.
        /// </summary>
        private const ushort VENDOR_UNDEFINED       = 0xFFFF;

        private const ushort PRODUCT_CAMERA         = 0x0000;
        private const ushort PRODUCT_UNDEFINED      = 0xFFFF;

        private const ushort MODEL_D16              = 0x0000;
        private const ushort MODEL_UNDEFINED        = 0xFFFF;

        /// <summary>
        /// Lowest packed second-loader version that can answer the FPGA version query; it gates
        /// MODULE_CanQueryFPGAVer, MODULE_NeedToUpgradeLoaderFirst and FPGA selection in
        /// MODULE_ParseFileHeader.
        /// </summary>
        private const uint   BOOT_CAN_FPGA_VER_QUERY= 0x01000302;
        /// <summary>
        /// Lowest FPGA version already on the device for which the package's FPGA image may be
        /// selected.
        /// </summary>
        private const uint   FPGA_CAN_DO_UPGRADE    = 0x03010500;

        public uint INVALID_U32                     = 0xFFFFFFFF;

        /// <summary>
        /// Module ids double as indexes into tTargetHeader.tModules and the per-module tables
        /// below; MODULE_MAX (6) sizes every such array.
        /// </summary>
        const int MODULE_1ST_LOADER                 = 0;
        const int MODULE_2ND_LOADER	                = 1;
        const int MODULE_KERNEL		                = 2;
        const int MODULE_FILESYSTEM	                = 3;
        const int MODULE_FPGA		                = 4;
        const int MODULE_AT168PA	                = 5;
        const int MODULE_MAX		                = 6;

        /// <summary>
        /// FPGA versions at or above this take their group from mRules.GetGroupFromDefaultVer;
        /// lower ones go through the mGroupVer table.
        /// </summary>
        private const uint FPGA_GROUPED_VER         = 0x03220000; 

        /// <summary>
        /// Version that GetFPGAGroupFromVersion maps to GROUP_3 after its table scan.
        /// </summary>
        private const uint FPGA_GROUP3              = 0x031E0800;
        #endregion

        /// <summary>
        /// Inclusive version ranges per FPGA group, scanned in order by GetFPGAGroupFromVersion
        /// with the first hit winning. For example, 0x031E0200 falls in 0x031E0000..0x031E0400 and
        /// yields GROUP_4. The current ranges do not overlap, so order matters only if an
        /// overlapping range is added.
        /// </summary>
        private readonly IList<GroupVer> mGroupVer = new ReadOnlyCollection<GroupVer>(
                                                new GroupVer[]
                                                {
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_1, 0x03200300, 0x03200400),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_2, 0x03200500, 0x03200600),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_3, 0x031E0800, 0x031FFF00),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_4, 0x031E0000, 0x031E0400),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_5, 0x031D0A00, 0x031D0A00),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_6, 0x031D0100, 0x031D0100),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_7, 0x031C0000, 0x031C0000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_8, 0x031B0000, 0x031B0000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_9, 0x03190000, 0x031A0000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_10, 0x03180000, 0x03180000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_11, 0x03170000, 0x03170000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_12, 0x03160000, 0x03160000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_13, 0x03130000, 0x03150000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_14, 0x03120000, 0x03120000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_15, 0x03110000, 0x03110000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_16, 0x030F0000, 0x03100000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_17, 0x030E0000, 0x030E0000),
                                                    new GroupVer(DNGPacking.Class.eGroups.GROUP_18, 0x03000000, 0x030DFFFF),
                                                });

        /// <summary>
        /// Device environment names for the common header fields. MODULE_ParseTargetHeader matches
        /// them as line prefixes and reads the value after one separator character.
        /// </summary>
        readonly string[] pacCommonEnv              = new string [4] { "header_ver", "vendor",      "product",  "model" };
        /// <summary>
        /// Per-module environment names. The module id is appended as one digit (file_ver2), so the
        /// parser reads exactly one index character and then skips it plus a separator.
        /// </summary>
        readonly string[] pacModuleEnv              = new string [5] { "file_ver",   "file_date",   "file_size","file_crc", "file_group" };
        /// <summary>
        /// Maximum image size per module id. It is used only as the fill length in
        /// MODULE_MakePreLoadCmd; for example, the kernel entry 3*1024*1024 becomes 0x00300000.
        /// </summary>
        readonly int[]    anMaxFileSize             = new int [MODULE_MAX] {128*1024, 384*1024, 3*1024*1024, 64*1024*1024, 9*1024*1024, 64*1024};
        /// <summary>
        /// Power-off pair queued by MODULE_MakeTargetOffCmd; its second entry is what
        /// MODULE_IsLastCmd recognises.
        /// </summary>
        readonly string[] pcPowerOff                = new string [POWER_OFF_CMD] { "pbloader start", "pbloader exit" };
        /// <summary>
        /// Command prefixes, one per module id, that MODULE_IsDelayNeedCmd matches
        /// case-insensitively; they pair by index with auDelayCnt.
        /// </summary>
        readonly string[] pacDelayCmd               = new string [MODULE_MAX] { "nand erase 0x0 0x20000", "nand erase 0x20000", "nand erase 0x00280000", "nand erase 0x006C0000", "fpgaupgrade Program", "pbloader trans" };
        /// <summary>
        /// Extra time per module id, returned by MODULE_GetDelayCnt and added in
        /// MODULE_GetModuleDownloadTimeInMSec; the two loaders add none.
        /// </summary>
        readonly uint[]   auDelayCnt                = new uint [MODULE_MAX] { 0, 0, 1000, 21000, 275000, 20000 };

        /// <summary>
        /// Immutable entry of mGroupVer: a group id with its inclusive lowest and highest FPGA
        /// version.
        /// </summary>
        struct GroupVer {
            public readonly eGroups meId;
            public readonly UInt32  muMinVer;
            public readonly UInt32  muMaxVer;

            public GroupVer(eGroups id, UInt32 uMin, UInt32 uMax)
            {
                meId        = id;
                muMinVer    = uMin;
                muMaxVer    = uMax;
            }
        }

        /// <summary>
        /// Header fields for one side, either the device or the package. Because this is a struct
        /// holding an array, a copy still shares the same tModules array.
        /// </summary>
        struct tHeader {
            public byte     ucHeaderVer;
            public UInt16   usVendor;
            public UInt16   usProduct;
            public UInt16   usModel;
            public tModule[] tModules;

            /// <summary>
            /// Sets the common fields to their invalid markers, but module entries keep the
            /// runtime's zero values (ucModule 0), so they read as module 0 until MODULE_InitHeader
            /// marks them empty.
            /// </summary>
            public tHeader(int nModuleCnt)
            {
                ucHeaderVer = HEADERVER_INVALID;
                usVendor    = VENDOR_UNDEFINED;
                usProduct   = PRODUCT_UNDEFINED;
                usModel     = MODEL_UNDEFINED;
                tModules    = new tModule[nModuleCnt];
            }
        }

        struct tModule {
            public byte     ucModule;
            //Decide the group to upgrade, this is a powerful tool to decide whether to upgrade FPGA rarely-changeable, FPGA frequently-changeable
            public byte     ucGroup;
            public UInt32   uVersion;
            public Int64    lCreateDate;
            public UInt32   uFileSize;
            public UInt32   uCmdLength;
            public string   pcCmdList;
            public UInt32   uCRC;
            public UInt32   uBinOffset; //< It is only for file header. Pointer offset for Binary data in Binary file. added in version 2
        }

        /// <summary>
        /// Upgrade selection: the first nCnt entries of aucModule are module ids chosen by
        /// MODULE_ParseFileHeader, in package order.
        /// </summary>
        struct tFileModule {
            public int     nCnt;
            public byte[]  aucModule;

            public tFileModule(int nModuleCnt)
            {
                nCnt        = 0;
                aucModule   = new byte[nModuleCnt];
            }
        }
        #endregion
        /// <summary>
        /// Command buffer capacity. The header query alone fills 4 + 6*5 = 34 entries, and
        /// appending a 45th entry throws IndexOutOfRangeException.
        /// </summary>
        private const int CMD_BUF_COUNT = 44;
        /// <summary>
        /// Control answer capacity; MODULE_MakeScrubCtrlCmd fills two entries.
        /// </summary>
        private const int CTRL_BUF_COUNT = 3;
        /// <summary>
        /// Device side, indexed by module id: MODULE_ParseTargetHeader writes tModules[id]
        /// directly.
        /// </summary>
        private tHeader             tTargetHeader           = new tHeader(MODULE_MAX);
        /// <summary>
        /// Package side, indexed by position in the package, so lookups by module id go through
        /// MODULE_GetModulePosInFileHeader.
        /// </summary>
        private tHeader             tFileHeader             = new tHeader(MODULE_MAX);
        private tFileModule         tNewModule              = new tFileModule(MODULE_MAX);

        private string[]            acCmdList               = new string[CMD_BUF_COUNT];
        private string[]            acCtrlList              = new string[CTRL_BUF_COUNT];
        /// <summary>
        /// Number of valid entries; builders append at this index, and MODULE_GetCmd refuses
        /// positions at or past it.
        /// </summary>
        private int nCmdCnt = 0;
        private int nCtrlCnt = 0;

        private const string pcNandScrub = "nand scrub";
        private const int POWER_OFF_CMD = 2;
        private const string pcReset = "reset";

        /// <summary>
        /// Accumulated device reply text, normalised to Environment.NewLine. Both Save methods fill
        /// it and both Parse methods read it. MODULE_InitHeader clears it for either header, and so
        /// does MODULE_MakeFPGAVerQueryCmd.
        /// </summary>
        string                      aucHeaderStrBuf         = string.Empty;
        uint                        uHeaderLen              = 0;
        private const string pcFPGAVerQuery = "fpgaupgrade Version";

        DispMsg                     mMsg                    = new DispMsg();
        Rules                       mRules                  = new Rules();

        #region DEBUG
        private void DEBUG_PrintCmdStr(string pcTitle)
        {

        }

        private void DEBUG_PrintCtrlStr(string pcTitle)
        {

        }

        private void DEBUG_PrintHeader(string pcTitle, tHeader pHeader)
        {

        }

        private void DEBUG_PrintNewModule()
        {

        }
        #endregion DEBUG

        #region File utility

        /// <summary>
        /// These helpers read through BitConverter in the machine's byte order and throw if the
        /// value would run past the end of the array.
        /// </summary>
        private ushort read_short (byte[] pValue, int nPos)
            {
            return System.BitConverter.ToUInt16 (pValue, nPos);
            }

        private UInt32 read_int (byte[] pValue, int nPos)
            {
            return System.BitConverter.ToUInt32 (pValue, nPos);
            }

        private Int64 read_long (byte[] pValue, int nPos)
            {
            return System.BitConverter.ToInt64 (pValue, nPos);
            }
        #endregion

        /// <summary>
        /// Maps an FPGA version below FPGA_GROUPED_VER to its group via mGroupVer; for example,
        /// 0x03050000 lands in 0x03000000..0x030DFFFF and yields GROUP_18. An unmatched version
        /// such as 0x03200700 prints an error and returns GROUP_1, which looks the same to the
        /// caller as a real GROUP_1 hit.
        /// </summary>
        private eGroups GetFPGAGroupFromVersion (UInt32 uVer)
        {
            for (int groupIdx = 0; groupIdx < mGroupVer.Count; ++groupIdx)
            {
                if (uVer >= mGroupVer[groupIdx].muMinVer &&
                    uVer <= mGroupVer[groupIdx].muMaxVer)
                {
                    return mGroupVer[groupIdx].meId;
                }
            }
            //< as no version info in the xml for group 3, add for group 3 in special.
            if (uVer == FPGA_GROUP3)
            {
                return DNGPacking.Class.eGroups.GROUP_3;
            }

            mMsg.Printf("ERROR!! : Can't decide group by FPGA Version (0x" +
                string.Format("{0:X8}", uVer)+")");
            //< can't detect group by version, set to group 1 as default
            return DNGPacking.Class.eGroups.GROUP_1;
        }

        #region MODULE.. functions

        /// <summary>
        /// Empties the command buffer and its count; builders call this unless bAttach asks them to
        /// append to what is already queued.
        /// </summary>
        private void    MODULE_ClearCmdList()
        {
            nCmdCnt         = 0;
            for (int i = 0; i < CMD_BUF_COUNT; ++i)
            {
                acCmdList[i] = string.Empty;
            }
        }

        /// <summary>
        /// Empties the control answer buffer and its count.
        /// </summary>
        private void MODULE_ClearCtrlList()
        {
            nCtrlCnt = 0;
            for (int i = 0; i < CTRL_BUF_COUNT; ++i)
            {
                acCtrlList[i] = string.Empty;
            }
        }

        /// <summary>
        /// Resets a header to its invalid markers and marks all six module entries empty. It also
        /// discards the shared reply text whichever header is passed, so resetting tFileHeader
        /// inside MODULE_ParseFileHeader drops any device reply not yet parsed.
        /// </summary>
        private void MODULE_InitHeader(ref tHeader pHeader)
        {
            aucHeaderStrBuf = string.Empty;
            uHeaderLen      = 0;

            pHeader.ucHeaderVer = HEADERVER_INVALID;
            pHeader.usVendor    = VENDOR_UNDEFINED;
            pHeader.usProduct   = PRODUCT_UNDEFINED;
            pHeader.usModel     = MODEL_UNDEFINED;

            for (int i = 0; i < MODULE_MAX; i++) {
                pHeader.tModules[i].ucModule     = MODULE_INVALID;
                pHeader.tModules[i].ucGroup      = GROUP_INVALID;
                pHeader.tModules[i].uVersion     = 0;
                pHeader.tModules[i].lCreateDate  = 0;
                pHeader.tModules[i].uFileSize    = 0;
                pHeader.tModules[i].uCmdLength   = 0;
                pHeader.tModules[i].pcCmdList    = string.Empty;
                pHeader.tModules[i].uCRC         = 0;
                pHeader.tModules[i].uBinOffset   = 0;
            }
        }

        /// <summary>
        /// Forgets the upgrade selection; entries are set to MODULE_INVALID, although only the
        /// first nCnt are ever read.
        /// </summary>
        private void    MODULE_InitNewModule()
        {
            tNewModule.nCnt = 0;
            for (int i = 0; i < MODULE_MAX; i++) {
                tNewModule.aucModule[i] = MODULE_INVALID;
            }
        }

        private void    MODULE_ClearHeader(ref tHeader pHeader)
        {
            MODULE_InitHeader(ref pHeader);
        }

        /// <summary>
        /// Translates a module id into its position in tFileHeader, which follows package order
        /// rather than id order. For example, a package listing the FPGA and then the kernel puts
        /// module 4 at position 0. Returns MODULE_INVALID when the package does not carry the
        /// module.
        /// </summary>
        private byte    MODULE_GetModulePosInFileHeader(int nModule)
        {
            for (byte i = 0; i < MODULE_MAX; i++) {
                if (tFileHeader.tModules[i].ucModule == nModule) {
                    return i;
                }
            }
            return MODULE_INVALID;
        }
        #endregion

        #region  Public Functions

        /// <summary>
        /// Must run before the other calls: until then module entries read as module 0 instead of
        /// empty, so position lookups, counts and the CRC check would treat zeroed entries as real
        /// modules.
        /// </summary>
        public void     MODULE_Init()
        {
            MODULE_ClearCmdList();
            MODULE_ClearCtrlList();
            MODULE_InitHeader(ref tTargetHeader);
            MODULE_InitHeader(ref tFileHeader);
            MODULE_InitNewModule();
        }

        /// <summary>
        /// Resets both headers, both buffers, the reply text and the upgrade selection, with the
        /// same end state as MODULE_Init.
        /// </summary>
        public void     MODULE_Clear()
        {
            MODULE_ClearHeader(ref tTargetHeader);
            MODULE_ClearHeader(ref tFileHeader);
            MODULE_Init();
        }

        /// <summary>
        /// Resets only the device side and the shared reply text, keeping the parsed package and
        /// the upgrade selection so a fresh device header can be read.
        /// </summary>
        public void     MODULE_ClearTargetHeader()
        {
            MODULE_ClearHeader(ref tTargetHeader);
        }

        /// <summary>
        /// Replaces the command buffer with one printenv per header variable: the four common
        /// names, then the five per-module names for each id 0..5 with the id appended (printenv
        /// file_ver0 ... printenv file_group5). That makes 34 commands, and the count is returned.
        /// The reply text is not cleared here.
        /// </summary>
        public int      MODULE_MakeHeaderQueryCmd()
        {
            int i;

            MODULE_ClearCmdList();

            // Print Header Common Env.
            for (i = 0; i < 4; i++) {
                acCmdList[nCmdCnt++]    = "printenv " + pacCommonEnv[i];
            }
            //
            // Print Header Per Module Env
            for (i = 0; i < MODULE_MAX; i++) {
                // Appending i produces a single digit, which is what MODULE_ParseHeaderModuleIdx
                // expects back.
                acCmdList[nCmdCnt++]    = "printenv " + pacModuleEnv[0] + i;
                acCmdList[nCmdCnt++]    = "printenv " + pacModuleEnv[1] + i;
                acCmdList[nCmdCnt++]    = "printenv " + pacModuleEnv[2] + i;
                acCmdList[nCmdCnt++]    = "printenv " + pacModuleEnv[3] + i;
                acCmdList[nCmdCnt++]    = "printenv " + pacModuleEnv[4] + i;
            }

            DEBUG_PrintCmdStr("Header Query");

            return nCmdCnt;
        }

        /// <summary>
        /// Appends five setenv commands with the package's values for one module, but only if that
        /// module is in the upgrade selection. Returns -1 and adds nothing when the module was not
        /// selected or is missing from tFileHeader; otherwise returns 0.
        /// </summary>
        private int     MODULE_MakeHeaderWriteCmdPerModule(int nModule)
        {
            int i;

            for (i = 0; i < tNewModule.nCnt; i++) {
                if (tNewModule.aucModule[i] == nModule) {
                    break;
                }
            }

            if (i == tNewModule.nCnt) {
                string pcTemp = "Module (" + nModule + ") is not new module. Don't make header write command for this module";
                mMsg.DebugMessage("Header Write Cmd", pcTemp);
                DEBUG_PrintNewModule();
                return -1;
            }

            for (i = 0; i < MODULE_MAX; i++) {
                if (tFileHeader.tModules[i].ucModule == nModule) {
                    acCmdList[nCmdCnt++]    = "setenv " + pacModuleEnv[0] + tFileHeader.tModules[i].ucModule + " " + ((tFileHeader.tModules[i].uVersion >> 24) & 0xFF) + "." + ((tFileHeader.tModules[i].uVersion >> 16) & 0xFF) + "." + ((tFileHeader.tModules[i].uVersion >> 8) & 0xFF) + "." + (tFileHeader.tModules[i].uVersion & 0xFF);
                    // Date, size, CRC and group are written as zero-padded hex, 16 digits for the
                    // date and 8 for the others (group 3 becomes 00000003), matching the HexNumber
                    // parsing in MODULE_ParseTargetHeader.
                    acCmdList[nCmdCnt++]    = "setenv " + pacModuleEnv[1] + tFileHeader.tModules[i].ucModule + " " + string.Format("{0:X16}", tFileHeader.tModules[i].lCreateDate);
                    acCmdList[nCmdCnt++]    = "setenv " + pacModuleEnv[2] + tFileHeader.tModules[i].ucModule + " " + string.Format("{0:X8}", tFileHeader.tModules[i].uFileSize);
                    acCmdList[nCmdCnt++]    = "setenv " + pacModuleEnv[3] + tFileHeader.tModules[i].ucModule + " " + string.Format("{0:X8}", tFileHeader.tModules[i].uCRC);
                    acCmdList[nCmdCnt++]    = "setenv " + pacModuleEnv[4] + tFileHeader.tModules[i].ucModule + " " + string.Format("{0:X8}", tFileHeader.tModules[i].ucGroup);

                    break;
                }
            }

            // i reaches MODULE_MAX only if the loop found no match, because a match breaks out
            // early.
            if (i == MODULE_MAX) {
                string pcTemp = "Fail to find Module(" + nModule + ") information from File Header";
                mMsg.DebugMessage("Header Write Cmd", pcTemp);
                DEBUG_PrintHeader("File", tFileHeader);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// With a module id 0..5, queues that module's setenv commands; with any other value,
        /// queues the common fields instead. header_ver is rewritten when the device's value is
        /// unset or differs from the package's, while vendor, product and model are written only
        /// when the device reports them undefined. saveenv follows only if a setenv was added, and
        /// the return value is the total queued count, including attached entries.
        /// </summary>
        public int      MODULE_MakeHeaderWriteCmd(bool bAttach, int nModule)
        {
            int nWrite = -1;

            if (bAttach == false) {
                MODULE_ClearCmdList();
            }

            if (nModule >= 0 && nModule < MODULE_MAX) {
                nWrite = MODULE_MakeHeaderWriteCmdPerModule(nModule);
            } else {
                if (tTargetHeader.ucHeaderVer == HEADERVER_INVALID ||
                  (tTargetHeader.ucHeaderVer != tFileHeader.ucHeaderVer)) {
                    acCmdList[nCmdCnt++] = "setenv " + pacCommonEnv[0] + " " + tFileHeader.ucHeaderVer;
                    nWrite = 0;
                }

                if (tTargetHeader.usVendor == VENDOR_UNDEFINED) {
                    acCmdList[nCmdCnt++] = "setenv " + pacCommonEnv[1] + " " + tFileHeader.usVendor;
                    nWrite = 0;
                }

                if (tTargetHeader.usProduct == PRODUCT_UNDEFINED) {
                    acCmdList[nCmdCnt++] = "setenv " + pacCommonEnv[2] + " " + tFileHeader.usProduct;
                    nWrite = 0;
                }

                if (tTargetHeader.usModel == MODEL_UNDEFINED) {
                    acCmdList[nCmdCnt++] = "setenv " + pacCommonEnv[3] + " " + tFileHeader.usModel;
                    nWrite = 0;
                }
            }

            if (nWrite == 0) {
                acCmdList[nCmdCnt++] = "saveenv";
            }

            DEBUG_PrintCmdStr("Header Write");

            return nCmdCnt;
        }

        /// <summary>
        /// Queues one mw.b command from address 0x81000000 with byte 0xFF and the module's maximum
        /// size as the hex count; module 4, for example, gives 0x00900000. ucModule must be below
        /// MODULE_MAX or the table lookup throws.
        /// </summary>
        public int      MODULE_MakePreLoadCmd(bool bAttach, byte ucModule)
        {
            if (bAttach == false) {
                MODULE_ClearCmdList();
            }

            acCmdList[nCmdCnt++]    = "mw.b 0x81000000 0xFF 0x" + string.Format("{0:X8}", anMaxFileSize[ucModule]);

            DEBUG_PrintCmdStr("Pre Load");

            return nCmdCnt;
        }

        /// <summary>
        /// Replaces the command buffer with the module's own command list from the package, one
        /// command per non-empty line; only Environment.NewLine splits lines, so text separated by
        /// a lone line feed stays as one command. When the module is absent, it logs, returns 0 and
        /// leaves the buffer as it was.
        /// </summary>
        public int      MODULE_MakePostLoadCmd(byte ucModule)
        {
            byte ucPos;

            ucPos = MODULE_GetModulePosInFileHeader(ucModule);

            if (ucPos == MODULE_INVALID) {
                string pcTemp = "Can't find Module (" + ucModule + ") from File Header";
                mMsg.DebugMessage("Post Load Cmd", pcTemp);
                return 0;
            }

            MODULE_ClearCmdList();

            string[] pacList   = tFileHeader.tModules[ucPos].pcCmdList.Split(new string [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            int      nTotalCnt = pacList.Count();
            for (int i = 0; i < nTotalCnt; i++) {
                acCmdList[nCmdCnt++]    = pacList[i];
            }

            DEBUG_PrintCmdStr("Post Load");

            return nCmdCnt;
        }

        /// <summary>
        /// When the second loader must be upgraded first, only reset is queued instead of the
        /// power-off pair; otherwise both power-off commands are queued.
        /// </summary>
        public int      MODULE_MakeTargetOffCmd(bool bAttach)
        {
            if (bAttach == false) {
                MODULE_ClearCmdList();
            }

            if(MODULE_NeedToUpgradeLoaderFirst())
            {
                acCmdList[nCmdCnt++]    = pcReset;
                DEBUG_PrintCmdStr("Power Off");
                return nCmdCnt;
            }

            for (int i = 0; i < POWER_OFF_CMD; i++) {
                acCmdList[nCmdCnt++]    = pcPowerOff[i];
            }

            DEBUG_PrintCmdStr("Power Off");

            return nCmdCnt;
        }

        /// <summary>
        /// For a command starting with "nand scrub", compared case-sensitively here, queues the
        /// answers "y" and a carriage return. Any other command leaves the control buffer empty and
        /// returns 0.
        /// </summary>
        public int      MODULE_MakeScrubCtrlCmd(string pCmd)
        {
            MODULE_ClearCtrlList();

            if (string.Compare(pCmd, 0, pcNandScrub, 0, pcNandScrub.Length) == 0) {
                acCtrlList[nCtrlCnt++]    = "y";
                acCtrlList[nCtrlCnt++]    = "\r";

                DEBUG_PrintCtrlStr("Scrub");
            }

            return nCtrlCnt;
        }

        /// <summary>
        /// Prefix match against the second power-off command; a string shorter than that command
        /// never matches because the compared lengths differ.
        /// </summary>
        public Boolean  MODULE_IsLastCmd(string pcStr)
        {
            if (string.Compare(pcStr, 0, pcPowerOff[1], 0, pcPowerOff[1].Length) == 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the queued command at nPos, or an empty string with a debug message when nPos is
        /// at or past the count.
        /// </summary>
        public string   MODULE_GetCmd(int nPos)
        {
            if (nPos >= nCmdCnt) {
                string pcTemp = "Can't get " + nPos + "th Command. Max Cmd (" + (nCmdCnt - 1) + ")";
                mMsg.DebugMessage("Get Cmd", pcTemp);
                return string.Empty;
            }

            return acCmdList[nPos];
        }

        public string   MODULE_GetCtrl(int nPos)
        {
            if (nPos >= nCtrlCnt) {
                string pcTemp = "Can't get " + nPos + "th Control. Max Ctrl (" + (nCtrlCnt - 1) + ")";
                mMsg.DebugMessage("Get Ctrl", pcTemp);
                return string.Empty;
            }

            return acCtrlList[nPos];
        }

        public int     MODULE_GetNewModuleCnt()
        {
            return tNewModule.nCnt;
        }

        /// <summary>
        /// A position at or past the count is logged and returns MODULE_MAX - 1 (5), which is
        /// itself a real module id.
        /// </summary>
        public int     MODULE_GetNewModuleIdx(int nPos)
        {
            if (nPos >= tNewModule.nCnt) {
                string pcTemp = "Can't get "+ nPos + "th Module Idx. Max Cnt (" + (tNewModule.nCnt - 1) + ")";
                mMsg.DebugMessage("New Module Idx", pcTemp);
                return (MODULE_MAX - 1);
            }

            return tNewModule.aucModule[nPos];
        }

        /// <summary>
        /// Appends one chunk of device reply. A lone \n or lone \r becomes Environment.NewLine
        /// while existing \r\n pairs are kept, and NUL characters are dropped, so "a\nb\r\n"
        /// becomes two lines. Chunks are concatenated before any split, so a line broken across
        /// chunks is rejoined.
        /// </summary>
        public void     MODULE_SaveTargetHeader(string pucStr, uint uLen)
        {
            Regex       regex   = new Regex("(?<!\r)\n|\r(?!\n)");
            pucStr              = regex.Replace(pucStr, Environment.NewLine);
            pucStr              = pucStr.Replace("\0", string.Empty);

            aucHeaderStrBuf     = aucHeaderStrBuf + pucStr;
            uHeaderLen          = uHeaderLen + (uint)pucStr.Length;
        }

        /// <summary>
        /// Reads the single character right after the variable name as the module id, so
        /// "file_crc3..." gives 3. Int32.Parse throws if that character is not a digit, and digits
        /// 6 to 9 are logged and clamped to 5.
        /// </summary>
        private int MODULE_ParseHeaderModuleIdx(string pcName, int nEnv)
        {
            int nIdx = Int32.Parse(pcName.Substring(pacModuleEnv[nEnv].Length, 1));
            if (nIdx >= MODULE_MAX) {
                string pcTemp = "Something wrong. Index (" + nIdx + ") is bigger than Max Count (" + MODULE_MAX + ")";
                mMsg.DebugMessage("Parse Header Module Idx", pcTemp);
                nIdx    = MODULE_MAX - 1;
            }

            return nIdx;
        }

        /// <summary>
        /// Splits the reply text into lines and fills tTargetHeader by matching each line's prefix
        /// against the environment names. Lines matching no name, including any echoed printenv
        /// command, are ignored. A matching line with a malformed number makes the Parse calls
        /// throw.
        /// </summary>
        public void     MODULE_ParseTargetHeader()
        {
            int nIdx;

            if (string.IsNullOrEmpty(aucHeaderStrBuf) == false) {
                string[] pacList    =aucHeaderStrBuf.Split(new string [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                int nTotalCnt       =pacList.Count();
                for (int i = 0; i < nTotalCnt; i++) {
                    if (string.Compare(pacList[i], 0, pacCommonEnv[0], 0, pacCommonEnv[0].Length) == 0) {
                        // Substring(Length + 1) skips one separator character and parses the rest
                        // as decimal, so a line "vendor=1" yields 1.
                        tTargetHeader.ucHeaderVer = Byte.Parse (pacList[i].Substring(pacCommonEnv[0].Length + 1));
                    } else if (string.Compare(pacList[i], 0, pacCommonEnv[1], 0, pacCommonEnv[1].Length) == 0) {
                        tTargetHeader.usVendor = UInt16.Parse (pacList[i].Substring(pacCommonEnv[1].Length + 1));
                    } else if (string.Compare(pacList[i], 0, pacCommonEnv[2], 0, pacCommonEnv[2].Length) == 0) {
                        tTargetHeader.usProduct = UInt16.Parse (pacList[i].Substring(pacCommonEnv[2].Length + 1));
                    } else if (string.Compare(pacList[i], 0, pacCommonEnv[3], 0, pacCommonEnv[3].Length) == 0) {
                        tTargetHeader.usModel = UInt16.Parse (pacList[i].Substring(pacCommonEnv[3].Length + 1));
                    } else if (string.Compare(pacList[i], 0, pacModuleEnv[0], 0, pacModuleEnv[0].Length) == 0) {
                        byte ucTempValue;
                        int      i1, i2, i3;

                        nIdx    = MODULE_ParseHeaderModuleIdx(pacList[i], 0);
                        string pcTemp = pacList[i].Substring (pacModuleEnv[0].Length + 2);

                        // Ex) 1.2.3.4 => getVer(byte(1)) << 24 | getVer(byte(2)) << 16 | getVer(byte(3)) << 8 | getVer(byte(4))
                        i3 = i2 = i1 = 0;
                        tTargetHeader.tModules[nIdx].uVersion   = 0x00000000;
                        while(i1 < pcTemp.Length && i2 > -1)
                            {
                            i2 = pcTemp.IndexOf('.', i1);
                            if(i2 == -1)
                                { i2 = pcTemp.Length; }
                            if(byte.TryParse(pcTemp.Substring(i1, i2-i1), out ucTempValue))
                            	{ tTargetHeader.tModules[nIdx].uVersion   = tTargetHeader.tModules[nIdx].uVersion | (uint) ucTempValue << (8*(3-i3));    }
                            i1 = i2 +1;
                            if(++i3 >=4)
                                { break; }
                            }
                        // Each per-module line also marks the entry as present by storing its
                        // index as the module id.
                        tTargetHeader.tModules[nIdx].ucModule   = (byte) nIdx;
                    } else if (string.Compare(pacList[i], 0, pacModuleEnv[1], 0, pacModuleEnv[1].Length) == 0) {
                        nIdx                                    = MODULE_ParseHeaderModuleIdx(pacList[i], 1);
                        string                          pcTemp  = pacList[i].Substring(pacModuleEnv[1].Length + 2);
                        tTargetHeader.tModules[nIdx].lCreateDate= Int64.Parse (pcTemp, NumberStyles.HexNumber);
                        tTargetHeader.tModules[nIdx].ucModule   = (byte) nIdx;
                    } else if (string.Compare(pacList[i], 0, pacModuleEnv[2], 0, pacModuleEnv[2].Length) == 0) {
                        nIdx                                    = MODULE_ParseHeaderModuleIdx(pacList[i], 2);
                        string                          pcTemp  = pacList[i].Substring(pacModuleEnv[2].Length + 2);
                        tTargetHeader.tModules[nIdx].uFileSize  = UInt32.Parse(pcTemp, NumberStyles.HexNumber);
                        tTargetHeader.tModules[nIdx].ucModule   = (byte) nIdx;
                    } else if (string.Compare(pacList[i], 0, pacModuleEnv[3], 0, pacModuleEnv[3].Length) == 0) {
                        nIdx                                    = MODULE_ParseHeaderModuleIdx(pacList[i], 3);
                        string                          pcTemp  = pacList[i].Substring(pacModuleEnv[3].Length + 2);
                        tTargetHeader.tModules[nIdx].uCRC       = UInt32.Parse(pcTemp, NumberStyles.HexNumber);
                        tTargetHeader.tModules[nIdx].ucModule   = (byte) nIdx;
                    } else if (string.Compare(pacList[i], 0, pacModuleEnv[4], 0, pacModuleEnv[4].Length) == 0) {
                        nIdx                                    = MODULE_ParseHeaderModuleIdx(pacList[i], 4);
                        string                          pcTemp  = pacList[i].Substring(pacModuleEnv[4].Length + 2);
                        // This device group is what the package's group records and grouped FPGA
                        // images are matched against in MODULE_ParseFileHeader.
                        tTargetHeader.tModules[nIdx].ucGroup    = Byte.Parse(pcTemp, NumberStyles.HexNumber);
                        tTargetHeader.tModules[nIdx].ucModule   = (byte) nIdx;
                    }
                }
            }
            DEBUG_PrintHeader("Target", tTargetHeader);
        }

        /// <summary>
        /// Parses the package header, checks it against the already parsed device header and
        /// rebuilds tNewModule. It returns -1 and clears tFileHeader on an id mismatch, a module
        /// count over six, a command length past the buffer end, or a group record with a module id
        /// of six or more. If every slot is taken by other modules, it returns 0 early. The device
        /// header and any FPGA version must be parsed first.
        /// </summary>
        public int  MODULE_ParseFileHeader(byte [] pHeader, int nLen, Boolean bAllowSameVer, Boolean bWithMsg)
        {
            int     nPos    = 0;

            MODULE_ClearHeader (ref tFileHeader);
            MODULE_InitNewModule ();

            // The header starts with a version byte and three 16-bit ids (7 bytes), followed by an
            // 8-byte creation time in FILETIME form, a module count byte and the module records.
            tFileHeader.ucHeaderVer = pHeader[nPos++];
            tFileHeader.usVendor    = read_short (pHeader, nPos); nPos+=2;
            tFileHeader.usProduct   = read_short (pHeader, nPos); nPos+=2;
            tFileHeader.usModel     = read_short (pHeader, nPos); nPos+=2;

            // Each id is compared only when the device reported it (not 0xFFFF). Since && binds
            // tighter than ||, any single id that is both defined and different rejects the
            // package.
            if(tTargetHeader.usVendor != VENDOR_UNDEFINED && tTargetHeader.usVendor != tFileHeader.usVendor   ||
               tTargetHeader.usProduct!= PRODUCT_UNDEFINED&& tTargetHeader.usProduct!= tFileHeader.usProduct  ||
               tTargetHeader.usModel  != MODEL_UNDEFINED  && tTargetHeader.usModel  != tFileHeader.usModel )
                {
                mMsg.DebugMessage("Parse File Header", "Vendor(0x" + string.Format("{0:X4}", tTargetHeader.usVendor)  + ":0x" + string.Format("{0:X4}", tFileHeader.usVendor) +
                    ") or Product(0x" + string.Format("{0:X4}", tTargetHeader.usProduct) + ":0x" + string.Format("{0:X4}", tFileHeader.usProduct) +
                    ") or Model(0x"   + string.Format("{0:X4}", tTargetHeader.usModel)   + ":0x" + string.Format("{0:X4}", tFileHeader.usModel)   + ") information is mismatch!!");
                MODULE_ClearHeader (ref tFileHeader);
                return -1;
                }

            System.DateTime createTime = System.DateTime.FromFileTimeUtc (System.BitConverter.ToInt64 (pHeader, nPos)); nPos+=8;

            byte ucModuleCnt = pHeader[nPos++];
            // More than six records would overflow the six-entry module array.
            if(ucModuleCnt > MODULE_MAX)
                {
                mMsg.DebugMessage("Parse File Header", "Module Count (" + ucModuleCnt + ") is bigger than MAX Value (" + MODULE_MAX + ")");
                MODULE_ClearHeader (ref tFileHeader);
                return -1;
                }
            
            // Records fill positions 0..count-1 in package order. Each holds the module id byte,
            // version, date, size and command length (21 bytes), then the ASCII command text, then
            // a 4-byte CRC.
            for(int i=0; i<ucModuleCnt; i++)
            	{
            	tFileHeader.tModules[i].ucModule     = pHeader[nPos++];
                tFileHeader.tModules[i].uVersion     = read_int (pHeader, nPos);    nPos+=4;
                tFileHeader.tModules[i].lCreateDate  = read_long(pHeader, nPos);    nPos+=8;
                tFileHeader.tModules[i].uFileSize    = read_int (pHeader, nPos);    nPos+=4;
                tFileHeader.tModules[i].uCmdLength   = read_int (pHeader, nPos);    nPos+=4;
                // A length past the end of pHeader rejects the package here instead of throwing in
                // GetString.
                if (tFileHeader.tModules[i].uCmdLength > (uint)(pHeader.Length - nPos)) {
                    mMsg.DebugMessage("Parse File Header", "Command Length (" + tFileHeader.tModules[i].uCmdLength + ") is bigger than remaining header size (" + (pHeader.Length - nPos) + ")");
                    MODULE_ClearHeader (ref tFileHeader);
                    return -1;
                }
                if (tFileHeader.tModules[i].uCmdLength > 0) {
                    tFileHeader.tModules[i].pcCmdList = Encoding.ASCII.GetString(pHeader, nPos, (int) tFileHeader.tModules[i].uCmdLength);
                }
                nPos+=(int)tFileHeader.tModules[i].uCmdLength;

                tFileHeader.tModules[i].uCRC         = read_int (pHeader, nPos);    nPos+=4;

                //Get the group information if this module is fpga
                if(tFileHeader.tModules[i].ucModule == MODULE_FPGA)
                    {
                    // For header version 1, the minor and build nibbles merge into a two-digit
                    // minor and the low byte moves up: 0x03010500 has minor 1 and build 5, so it
                    // becomes minor 15 and 0x030F0000, inside GROUP_16's range.
                    if(tFileHeader.ucHeaderVer == 0x01) //Reconstruct the FPGA Version (double digit for Minor version) from FW V1.0 to V1.0.xxxx
                      {
                      UInt32 u32NewMinorVer = ((tFileHeader.tModules[i].uVersion >> 16) & 0x0F) * 10 + ((tFileHeader.tModules[i].uVersion >> 8) & 0x0F);
                      tFileHeader.tModules[i].uVersion = (tFileHeader.tModules[i].uVersion & 0xFF000000) | ((u32NewMinorVer & 0xFF) << 16)
                                                    | (tFileHeader.tModules[i].uVersion & 0xFF) << 8;
                      }

                    if(tFileHeader.tModules[i].uVersion >= FPGA_GROUPED_VER )
                      {
                      tFileHeader.tModules[i].ucGroup = (byte) mRules.GetGroupFromDefaultVer(tFileHeader.tModules[i].uVersion);
                      }
                      //find out group by the version table
                    else
                      {
                      tFileHeader.tModules[i].ucGroup = (byte) GetFPGAGroupFromVersion(tFileHeader.tModules[i].uVersion);
                      }
                    }
                else
                    {
                    //Update those modules group as mode group(All Camera Group), use it to bypass the fpga group check
                    tFileHeader.tModules[i].ucGroup = GROUP_ALL;
                    }

                // for File Header Version 2
                tFileHeader.tModules[i].uBinOffset   = 0;
            }

            // After the records come a 32-bit message length and the ASCII message; a length that
            // casts to zero or less counts as no message.
            int nMsgLen = (int) read_int (pHeader, nPos);    nPos+=4;
            string pcMessage    = string.Empty;
            if (nMsgLen > 0) {
                pcMessage  = Encoding.ASCII.GetString(pHeader, nPos, nMsgLen);
                nPos        = nPos + nMsgLen;
            }

            // for File Header Version 2
            UInt32 u32CurrentVersion;
            UInt32 u32MsgDispMaxVersion;
            
            // Header version 2 and later carry the highest application version that should still
            // show the message; version 1 uses 0x10000000.
            if (tFileHeader.ucHeaderVer > 1) {
                u32MsgDispMaxVersion = read_int(pHeader, nPos);    nPos+=4;
            } else {
                u32MsgDispMaxVersion = 0x10000000;
            }

            // ApplicationDeployment.CurrentDeployment throws when the application was not
            // network-deployed. The catch then uses 0x10000000, which is not above version 1's
            // default limit, so in that case version 1 packages show their message.
            try {
                //This is not work in debug environment, so need to patch
                ApplicationDeployment deployment = ApplicationDeployment.CurrentDeployment;
                u32CurrentVersion = (UInt32) (((deployment.CurrentVersion.Major & 0xFF) << 24) |
                                            ((deployment.CurrentVersion.Minor & 0xFF) << 16) |
                                            ((deployment.CurrentVersion.Build & 0xFF) <<  8) |
                                            ((deployment.CurrentVersion.Revision & 0xFF)));
            } catch {
                //Shall lead the message to display
                u32CurrentVersion = 0x10000000;
            }

            // The notice appears only when requested, non-empty, and the running version does not
            // exceed the package's limit.
            if (bWithMsg && (nMsgLen > 0) && (u32CurrentVersion <= u32MsgDispMaxVersion)) {
                mMsg.DisplayMessage("Notice", pcMessage);
            }

            //Use Group to Validation the module to upgrade, add new block of loaders for group
            // File Header Version > 1
            if (tFileHeader.ucHeaderVer > 1) {
                // Set Target New Module by Group Data
                byte ucGroupCnt = pHeader[nPos++];
                mMsg.Printf("Header Version=" + tFileHeader.ucHeaderVer + ", Group Count=" + ucGroupCnt + "\n");
                // Each group record is a module id byte and a group id byte, followed by a module
                // record in the main layout without its id byte. The first record whose group
                // matches the device's group for that module overwrites that module's entry and
                // ends the scan, so later records are not read; non-matching records are stepped
                // over.
                for (int i = 0; i < ucGroupCnt; i++) {
                    byte ucModule, ucGroupID;
                    UInt32  uBinSize;

                    ucModule = pHeader[nPos++];
                    ucGroupID= pHeader[nPos++];

                    if (ucModule >= MODULE_MAX) {
                        mMsg.DebugMessage("Parse File Header", "Module (" + ucModule + ") is bigger than Max Value (" + (MODULE_MAX - 1) + ")");
                        MODULE_ClearHeader (ref tFileHeader);
                        return -1;
                    }

                    int j;
                    // Look Up Slot in File Header for Module(ucModule)
                    for (j = 0; j < MODULE_MAX; j++) {
                        // Takes the entry already holding this module, or else the first empty
                        // entry, so a module that appears only in group records still gets a
                        // place.
                        if (tFileHeader.tModules[j].ucModule == ucModule || tFileHeader.tModules[j].ucModule == MODULE_INVALID) {
                            break;
                        }
                    }
                    // With all six entries taken by other modules, parsing stops here and returns
                    // 0 while the upgrade selection is still empty.
                    if (j >= MODULE_MAX) {
                        mMsg.Printf("ERROR!! Can't find module(" + ucModule + ") slot for FileHeader.");
                        return 0;
                    }

                    // Found Correct Group, Replace File Header from Target
                    if (tTargetHeader.tModules[ucModule].ucGroup != MODULE_INVALID &&
                        tTargetHeader.tModules[ucModule].ucGroup == ucGroupID) {
                        // The device's group comes from its file_group variable or, for the FPGA,
                        // from MODULE_ParseFPGAVerStr; an unreported group (0xFF) never matches.
                        tFileHeader.tModules[j].ucModule = ucModule;
                        tFileHeader.tModules[j].uVersion = read_int (pHeader, nPos); nPos+=4;
                        tFileHeader.tModules[j].lCreateDate = read_long(pHeader, nPos); nPos+=8;
                        tFileHeader.tModules[j].uFileSize = read_int (pHeader, nPos); nPos+=4;
                        tFileHeader.tModules[j].uCmdLength = read_int (pHeader, nPos); nPos+=4;
                        if (tFileHeader.tModules[j].uCmdLength > (uint)(pHeader.Length - nPos)) {
                            mMsg.DebugMessage("Parse File Header", "Command Length (" + tFileHeader.tModules[j].uCmdLength + ") is bigger than remaining header size (" + (pHeader.Length - nPos) + ")");
                            MODULE_ClearHeader (ref tFileHeader);
                            return -1;
                        }
                        if (tFileHeader.tModules[j].uCmdLength > 0) {
                            tFileHeader.tModules[j].pcCmdList = Encoding.ASCII.GetString(pHeader, nPos, (int) tFileHeader.tModules[j].uCmdLength);
                        }
                        nPos+=(int)tFileHeader.tModules[j].uCmdLength;
                        tFileHeader.tModules[j].uCRC = read_int (pHeader, nPos); nPos+=4;

                        // We want to use the human readable value
                        tFileHeader.tModules[j].ucGroup = ucGroupID;
                        break;
                    } else {
                        // There is no mismatch to upgrade, skip it.
                        nPos+=12;   //move pos to uBinOffset
                        // Skipping a record: the 12 bytes passed cover version and date. The value
                        // added to uBinOffset sits where a record's file size is, and uBinSize
                        // sits where its command length is. The final jump passes the command text
                        // and the 4-byte CRC. The entry's uBinOffset therefore totals the image
                        // sizes of skipped groups, which MODULE_CRCCheck steps over in the
                        // payload.
                        tFileHeader.tModules[j].uBinOffset = tFileHeader.tModules[j].uBinOffset + read_int (pHeader, nPos); nPos+=4; //increase binary offset by new group size
                        uBinSize  = read_int (pHeader, nPos);  nPos+=4;
                        nPos = (int) (nPos + uBinSize + 4);
                    }
                }
            }

            // new module cnt based on the 'bAllowSameVer'
            for (int i = 0; i < MODULE_MAX; i++) {
                // Selection walks entries in package order and appends a module id to tNewModule
                // unless one of the skips below applies.
                byte ucModule = tFileHeader.tModules[i].ucModule;

                if (ucModule == MODULE_INVALID || ucModule >= MODULE_MAX) {
                    continue;
                }

                // check also loader version, when the loader has to be upgraded first only the loaders go
                if(MODULE_NeedToUpgradeLoaderFirst ())
                {
                    // While the second loader must be upgraded first, only module ids 0 and 1 can
                    // be selected.
                    if(ucModule > MODULE_2ND_LOADER)
                        { continue; }
                }

                if(tFileHeader.tModules[i].ucModule == MODULE_FPGA)
                {
                    //Skip the FPGA upgrade when the target FPGA or loader is too old for it
                    if (tTargetHeader.tModules[MODULE_FPGA].uVersion < FPGA_CAN_DO_UPGRADE ||
                        tTargetHeader.tModules[MODULE_2ND_LOADER].uVersion < BOOT_CAN_FPGA_VER_QUERY)
                    {
                        mMsg.DebugMessage(
                            "Parse File Header",
                            "FPGA Version (0x" +
                                string.Format("{0:X8}", tTargetHeader.tModules[MODULE_FPGA].uVersion) +
                                "), Loader Version (0x" +
                                string.Format("{0:X8}",tTargetHeader.tModules[MODULE_2ND_LOADER].uVersion) +
                                ") is not support upgrade. Skip it"
                            );
                        continue;
                    }
                }

                //check group validation
                if (tFileHeader.tModules[i].ucGroup != GROUP_ALL &&
                    tTargetHeader.tModules[ucModule].ucGroup != tFileHeader.tModules[i].ucGroup)
                {
                    // Reached when the image's group differs from the device's, so a device module
                    // whose group was never reported rejects every grouped image.
                    continue;
                }

                // For modules other than the loaders
                // Always upgrade if caller chose option
                // For all
                // Case 1) Have different CRC value
                // Case 2) Have different Version value
                // Case 3) Have different file size
                if ((bAllowSameVer && ucModule != MODULE_1ST_LOADER && ucModule != MODULE_2ND_LOADER) ||
                    (tTargetHeader.tModules[ucModule].uCRC != tFileHeader.tModules[i].uCRC ||
                     tTargetHeader.tModules[ucModule].uVersion != tFileHeader.tModules[i].uVersion ||
                     tTargetHeader.tModules[ucModule].uFileSize != tFileHeader.tModules[i].uFileSize)) {
                    // With bAllowSameVer, modules 2 to 5 are selected even when identical, while
                    // the loaders are selected only if CRC, version or size differ. For example, a
                    // kernel with the same CRC and size but version 0x03010500 against the
                    // device's 0x03010400 is selected.
                    tNewModule.aucModule[tNewModule.nCnt++] = tFileHeader.tModules[i].ucModule;
                }
            }
            DEBUG_PrintHeader("File", tFileHeader);
            DEBUG_PrintNewModule();

            return 0;
        }

        /// <summary>
        /// Reads each occupied entry's payload from br in package order, first skipping that
        /// entry's uBinOffset bytes, and compares its CRC32 with the header value. Returns true at
        /// the first mismatch and false only when every payload matches. br must be positioned at
        /// the first payload; at end of stream ReadBytes returns fewer bytes, and their CRC is
        /// compared as is.
        /// </summary>
        public Boolean MODULE_CRCCheck(BinaryReader br)
        {
            int nLen;

            CRC32 crcCalculator = new CRC32();

            for(int i=0; i<MODULE_MAX; i++) {
                if (tFileHeader.tModules[i].ucModule != MODULE_INVALID) {
                    nLen    = (int) tFileHeader.tModules[i].uFileSize ;
                    // for File Header version 2
                    if (tFileHeader.tModules[i].uBinOffset > 0) {
                        br.ReadBytes ( (int) tFileHeader.tModules[i].uBinOffset);
                    }

                    byte[] aucPayload = br.ReadBytes(nLen);
                    UInt32 uVal = crcCalculator.GetCRC32(aucPayload, aucPayload.Length);
                    if(uVal != tFileHeader.tModules[i].uCRC)
                      {
                        mMsg.DebugMessage("Check CRC", "CRC Mismatch (0x" + string.Format("{0:X8}", uVal) + ":0x" + string.Format("{0:X8}", tFileHeader.tModules[i].uCRC) + "). Module (" + tFileHeader.tModules[i].ucModule + ")");
                        return true;
                      }
                }
            }

            return false;
        }

        /// <summary>
        /// The filesystem module's version serves as the device version; it is 0 if never read.
        /// </summary>
        public uint     MODULE_GetTargetVersion()
        {
            return tTargetHeader.tModules[MODULE_FILESYSTEM].uVersion;
        }

        /// <summary>
        /// Package counterpart of MODULE_GetTargetVersion; returns INVALID_U32 when the package has
        /// no filesystem module.
        /// </summary>
        public uint     MODULE_GetFileVersion()
        {
            byte ucPos;

            ucPos = MODULE_GetModulePosInFileHeader(MODULE_FILESYSTEM);

            if (ucPos != MODULE_INVALID) {
                return tFileHeader.tModules[ucPos].uVersion;
            }

            return INVALID_U32;
        }

        /// <summary>
        /// Counts occupied entries, which includes modules added only through group records.
        /// </summary>
        public int      MODULE_GetModuleCntInFile()
        {
            int nCnt = 0;

            for (int i = 0; i < MODULE_MAX; i++) {
                if (tFileHeader.tModules[i].ucModule != MODULE_INVALID) {
                    nCnt++;
                }
            }

            return nCnt;
        }

        /// <summary>
        /// nPos is a position 0..5, not a module id; an empty position returns 255.
        /// </summary>
        public int      MODULE_GetModuleIdxInFile(int nPos)
        {
            return tFileHeader.tModules[nPos].ucModule;
        }

        public uint     MODULE_GetFileSizeInFile(int nModule)
        {
            byte ucPos;

            ucPos = MODULE_GetModulePosInFileHeader(nModule);

            if (ucPos != MODULE_INVALID) {
                return tFileHeader.tModules[ucPos].uFileSize;
            }

            return INVALID_U32;
        }

        /// <summary>
        /// Bytes of skipped group images that precede this module's payload; 0 when none were
        /// skipped or the module is absent.
        /// </summary>
        public uint     MODULE_GetFileOffsetInFile(int nModule)
        {
            byte ucPos;

            ucPos = MODULE_GetModulePosInFileHeader(nModule);

            if (ucPos != MODULE_INVALID) {
                return tFileHeader.tModules[ucPos].uBinOffset;
            }

            return 0;
        }

        /// <summary>
        /// Per-module extra time from auDelayCnt; ids of MODULE_MAX and above log and return 0.
        /// </summary>
        public uint     MODULE_GetDelayCnt(int nModule)
        {
            if (nModule < MODULE_MAX) {
                return auDelayCnt[nModule];
            }

            mMsg.DebugMessage("Get Delay Cnt", "Unknown module (" + nModule + "). Max (" + (MODULE_MAX -1) + ")");
            return 0;
        }

        /// <summary>
        /// Maps a command to the module whose delay applies, by case-insensitive prefix. "nand
        /// scrub" counts as the filesystem (3); otherwise pacDelayCmd is tried in id order, so
        /// "fpgaupgrade Program x" returns 4. Returns -1 when nothing matches.
        /// </summary>
        public int     MODULE_IsDelayNeedCmd(string pcCmd)
        {
            if (string.Compare(pcCmd, 0, pcNandScrub, 0, pcNandScrub.Length, true) == 0) {
                return MODULE_FILESYSTEM;
            }

            for (int i = 0; i < MODULE_MAX; i++) {
                if (string.Compare(pcCmd, 0, pacDelayCmd[i], 0, pacDelayCmd[i].Length, true) == 0) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Estimates the module's time as its size in 1023-byte blocks rounded up, halved and
        /// rounded up again, plus its delay. A 4096-byte kernel gives 4 blocks with remainder 4, so
        /// 5 blocks, 3 after halving, plus 1000 for 1003. A module not in the package yields 0.
        /// </summary>
        public uint     MODULE_GetModuleDownloadTimeInMSec(int nModule)
        {
            uint uTime = 0;

            uint uBlockSize;

            uBlockSize = 1024 - 1;
            {
                uint uBlockCnt;
                for (int i = 0; i < MODULE_MAX; ++i) {
                    if (nModule == tFileHeader.tModules[i].ucModule) {
                        uint uSize = tFileHeader.tModules[i].uFileSize;

                        // Blocks, rounded up
                        uBlockCnt = uSize / uBlockSize + (uint)(uSize % uBlockSize == 0 ? 0 : 1);
                        // Half of the block count, rounded up
                        uTime = uBlockCnt / 2 + (uint)(uBlockCnt % 2 == 0 ? 0 : 1);

                        // Add Delay: Extra Delay
                        uTime += MODULE_GetDelayCnt(nModule);
                        break;
                    }
                }
            }

            return uTime;
        }

        /// <summary>
        /// Sums the estimates of the selected modules only.
        /// </summary>
        public uint     MODULE_GetDownloadTimeInMSec()
        {
            uint uTime = 0;

            for (int i = 0; i < tNewModule.nCnt; i++) {
                uTime += MODULE_GetModuleDownloadTimeInMSec(tNewModule.aucModule[i]);
            }

            return uTime;
        }

        // Check if the 2nd Loader has to be upgraded first, as an older loader can't query the FPGA version
        public Boolean MODULE_NeedToUpgradeLoaderFirst()
        {
            // True only when the package carries a second loader at or above
            // BOOT_CAN_FPGA_VER_QUERY while the device's loader is below it; an unread device
            // loader counts as 0. MODULE_ParseFileHeader and MODULE_MakeTargetOffCmd both depend
            // on this, so both headers must be parsed first.
            byte ucPos;

            ucPos = MODULE_GetModulePosInFileHeader(MODULE_2ND_LOADER);
            if (ucPos == MODULE_INVALID) { return false; }

            if (tTargetHeader.tModules[MODULE_2ND_LOADER].uVersion    <  BOOT_CAN_FPGA_VER_QUERY  &&
                tFileHeader.tModules[ucPos].uVersion >= BOOT_CAN_FPGA_VER_QUERY )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads only the device header; with nothing parsed, the version is 0 and the result is
        /// false.
        /// </summary>
        public Boolean      MODULE_CanQueryFPGAVer()
        {
            if(tTargetHeader.tModules[MODULE_2ND_LOADER].uVersion >= BOOT_CAN_FPGA_VER_QUERY )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prefix match against "reset", the command queued by MODULE_MakeTargetOffCmd when the
        /// loader goes first.
        /// </summary>
        public Boolean      MODULE_IsResetCmd(string pcStr)
        {
            if (string.Compare(pcStr, 0, pcReset, 0, pcReset.Length) == 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues the FPGA version command and empties the shared reply text, so
        /// MODULE_ParseTargetHeader must already have consumed the device header text.
        /// </summary>
        public int     MODULE_MakeFPGAVerQueryCmd(bool bAttach)
        {
            if (bAttach == false) {
                MODULE_ClearCmdList();
            }

            aucHeaderStrBuf = string.Empty;
            uHeaderLen = 0;
            //
            acCmdList[nCmdCnt++] = pcFPGAVerQuery;

            DEBUG_PrintCmdStr("FPGA Ver Query");

            return nCmdCnt;
        }

        /// <summary>
        /// Same normalisation and appending as MODULE_SaveTargetHeader, into the same buffer.
        /// </summary>
        public void MODULE_SaveFPGAVerStr(string pucStr, uint uLen)
        {
            Regex regex = new Regex("(?<!\r)\n|\r(?!\n)");
            pucStr = regex.Replace(pucStr, Environment.NewLine);
            pucStr = pucStr.Replace("\0", string.Empty);

            aucHeaderStrBuf = aucHeaderStrBuf + pucStr;
            uHeaderLen = uHeaderLen + (uint)pucStr.Length;
        }

        /// <summary>
        /// Every line that parses wholly as an int is taken as the FPGA version, with the last one
        /// winning. Below 1000, the hundreds become the major and the rest the minor, so 101 gives
        /// 0x01010000. Otherwise, thousands are the major, the next two digits the minor and the
        /// last digit the build, so 3205 gives 0x03140500.
        /// </summary>
        public void MODULE_ParseFPGAVerStr()
        {
            int nTempVer;
            uint u32FpgaVer;

            if (string.IsNullOrEmpty(aucHeaderStrBuf) == false) {
                string[] pacList = aucHeaderStrBuf.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                int nTotalCnt = pacList.Count();
                for (int i = 0; i < nTotalCnt; i++)
                {
                    if (int.TryParse(pacList[i], out nTempVer))
                    {
                        mMsg.Printf ("===== FPGA Ver : " + pacList[i] + " ======\n");
                        //A7S format 101
                        if (nTempVer / 1000 == 0) {
                            u32FpgaVer = (uint) ((nTempVer / 100) << 24 | (nTempVer % 100) << 16);
                        }
                        else    //D16
                        {
                            u32FpgaVer = (uint) ((nTempVer / 1000) << 24 | ((nTempVer % 1000) / 10) << 16 | (nTempVer % 10) << 8);
                        }

                        tTargetHeader.tModules[MODULE_FPGA].uVersion = u32FpgaVer;
                    }
                    
                }

                // The group is recomputed from whatever version is stored, even if no line parsed;
                // a version still at 0 falls through the table and gets GROUP_1.
                if (tTargetHeader.tModules[MODULE_FPGA].uVersion >= FPGA_GROUPED_VER)
                {
                    tTargetHeader.tModules[MODULE_FPGA].ucGroup = (byte)mRules.GetGroupFromDefaultVer(tTargetHeader.tModules[MODULE_FPGA].uVersion); 
                }
                //find out group by the version table
                else
                {
                    tTargetHeader.tModules[MODULE_FPGA].ucGroup = (byte)GetFPGAGroupFromVersion(tTargetHeader.tModules[MODULE_FPGA].uVersion);
                }

                DEBUG_PrintHeader("Target[After update FPGA Ver]", tTargetHeader);
            }
        }
        #endregion

    }
}
