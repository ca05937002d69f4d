/*
 * Exercises DNGModules the way the loader's Upgrade does, but with no connection. Camera feeds it
 * one string of printenv answers and, when given, an FPGA version answer, and HeaderBytes builds
 * the package header. Each test then parses that header and checks the new modules chosen, the
 * command lists built, the CRC check over payload bytes and the delays. Payloads come from Bytes,
 * so expected CRCs are computed with Crc32 rather than written out.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using Xunit;

namespace DNGLoader.Tests
{
    public class DNGModulesTests
    {
        /// <summary>
        /// Four payloads of 40, 60, 30 and 50 bytes, whose different seeds give them different
        /// contents.
        /// </summary>
        static readonly byte[] aucKernel = Bytes(40, 1), aucFS = Bytes(60, 2), aucGroup3 = Bytes(30, 3), aucGroup5 = Bytes(50, 4);

        /// <summary>
        /// Byte i is i * 7 + seed, cut to a byte, so seed 1 gives 1, 8, 15, 22 and so on.
        /// </summary>
        static byte[] Bytes(int nLen, byte ucSeed)
        {
            return Enumerable.Range(0, nLen).Select(i => (byte) (i * 7 + ucSeed)).ToArray();
        }

        static string Env(int nModule, string pcVer, int nSize, byte[] aucCRCOf)
        {
            return "file_ver" + nModule + "=" + pcVer + "\r\nfile_size" + nModule + "=" + string.Format("{0:X8}", nSize) +
                   "\r\nfile_crc" + nModule + "=" + string.Format("{0:X8}", Crc32.HashToUInt32(aucCRCOf)) + "\r\n";
        }

        // A camera as the loader reads it: the printenv answers, then the FPGA version answer if any
        static DNGModules Camera(string pcEnv, string pcFPGAAnswer = null)
        {
            DNGModules modules = new DNGModules();
            modules.MODULE_Init();
            // The query is built but not sent, keeping Upgrade's order of query, saved answers,
            // then parse.
            modules.MODULE_MakeHeaderQueryCmd();
            modules.MODULE_SaveTargetHeader(pcEnv, (uint) pcEnv.Length);
            modules.MODULE_ParseTargetHeader();
            if (pcFPGAAnswer != null) {
                modules.MODULE_MakeFPGAVerQueryCmd(false);
                modules.MODULE_SaveFPGAVerStr(pcFPGAAnswer, (uint) pcFPGAAnswer.Length);
                modules.MODULE_ParseFPGAVerStr();
            }
            return modules;
        }

        static int[] NewModules(DNGModules modules)
        {
            return Enumerable.Range(0, modules.MODULE_GetNewModuleCnt()).Select(modules.MODULE_GetNewModuleIdx).ToArray();
        }

        /// <summary>
        /// MODULE_GetCmd reads the list of the last Make call, so nCnt must be that call's result,
        /// as every test passes it.
        /// </summary>
        static string[] Cmds(DNGModules modules, int nCnt)
        {
            return Enumerable.Range(0, nCnt).Select(modules.MODULE_GetCmd).ToArray();
        }

        [Fact]
        public void CameraHeader_IsQueriedAndParsed()
        {
            DNGModules modules = new DNGModules();
            modules.MODULE_Init();

            string[] pcQuery = Cmds(modules, modules.MODULE_MakeHeaderQueryCmd());
            // One query per entry, from header_ver to file_group5.
            Assert.Equal(34, pcQuery.Length);
            Assert.Equal(new[] { "printenv header_ver", "printenv vendor", "printenv product", "printenv model", "printenv file_ver0" }, pcQuery.Take(5));
            Assert.Equal("printenv file_group5", pcQuery.Last());

            // Answers may end in "\r\n", "\n", "\r" or a NUL, and an undefined entry answers with
            // an error line; the parse still picks out file_ver3.
            foreach (string pcAnswer in new[] { "header_ver=2\r\n\0", "## Error: \"file_ver2\" not defined\n", "file_ver3=1.2.3.4\r", "\0" }) {
                modules.MODULE_SaveTargetHeader(pcAnswer, (uint) pcAnswer.Length);
            }
            modules.MODULE_ParseTargetHeader();

            Assert.Equal(0x01020304u, modules.MODULE_GetTargetVersion());
        }

        [Theory]
        [InlineData("3345\r\n", 5)]     // D16 form, 0x03220500: at or above FPGA_GROUPED_VER, the group is in the version
        [InlineData("310\r\n", 18)]     // A7S form, 0x030A0000: below it, the group comes from the version table
        public void FPGAVersionAnswer_GivesTheCameraGroup(string pcAnswer, byte ucGroup)
        {
            DNGModules modules = Camera("file_ver1=1.0.3.2\r\n", pcAnswer);
            // No plain module, only two group payloads for module 4, groups 3 and ucGroup; module
            // 4 is taken, and the group written back is ucGroup.
            byte[] aucHeader = new HeaderBytes(2, 0).EndModules(2)
                .Group(4, 3, 0x03240300, aucGroup3)
                .Group(4, ucGroup, 0x03240500, aucGroup5).ToArray();

            Assert.Equal(0, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));

            Assert.Equal(new[] { 4 }, NewModules(modules));
            // The group is written in eight hex digits, so 18 becomes 00000012.
            Assert.Contains("setenv file_group4 " + string.Format("{0:X8}", ucGroup), Cmds(modules, modules.MODULE_MakeHeaderWriteCmd(false, 4)));
        }

        [Fact]
        public void PackageV1_ChoosesModulesThatDiffer()
        {
            // Each Env entry holds the kernel payload's CRC. Module 1 records 41 bytes against a
            // 40-byte payload, and module 3 records 60 bytes, which fits aucFS in size but not in
            // CRC.
            string pcEnv = "file_ver1=1.0.3.2\r\n" + Env(0, "1.0.0.1", 40, aucKernel) + Env(1, "1.0.3.2", 41, aucKernel) +
                           Env(2, "1.0.0.1", 40, aucKernel) + Env(3, "1.0.0.1", 60, aucKernel) + Env(5, "1.0.0.1", 40, aucKernel);
            byte[] aucHeader = new HeaderBytes(1, 5)
                .Module(0, 0x01000001, aucKernel)       // equal
                .Module(1, 0x01000302, aucKernel)       // size differs
                .Module(2, 0x01000001, aucKernel)       // equal
                .Module(3, 0x01000001, aucFS)           // CRC differs
                .Module(5, 0x01000002, aucKernel)       // version differs
                .EndModules().ToArray();
            DNGModules modules = Camera(pcEnv);

            Assert.Equal(0, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));
            Assert.Equal(new[] { 1, 3, 5 }, NewModules(modules));

            // bAllowSameVer takes the equal ones too, but never a loader
            Assert.Equal(0, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, true, false));
            Assert.Equal(new[] { 1, 2, 3, 5 }, NewModules(modules));
        }

        [Fact]
        public void PackageHeader_ThatDoesNotFitIsRefused()
        {
            byte[] aucOtherVendor = new HeaderBytes(1, 1, usVendor: 1).Module(2, 1, aucKernel).EndModules().ToArray();
            byte[] aucTooManyModules = new HeaderBytes(1, 7).ToArray();
            // The command length is declared as 500 while only the five bytes of "reset" follow,
            // so it runs past the end of the header.
            byte[] aucCmdPastHeader = new HeaderBytes(1, 1).Module(2, 1, aucKernel, "reset", 500).EndModules().ToArray();

            foreach (byte[] aucHeader in new[] { aucOtherVendor, aucTooManyModules, aucCmdPastHeader }) {
                DNGModules modules = Camera("vendor=0\r\n");
                Assert.Equal(-1, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));
                // A refused header leaves no module chosen.
                Assert.Equal(0, modules.MODULE_GetNewModuleCnt());
            }
        }

        [Fact]
        public void PackageV2_GroupBlockPicksThePayloadThatIsChecked()
        {
            DNGModules modules = Camera("file_ver1=1.0.3.2\r\nfile_ver4=3.34.5.0\r\nfile_group4=00000005\r\n");
            byte[] aucHeader = new HeaderBytes(2, 1).Module(2, 0x01000100, aucKernel).EndModules(2)
                .Group(4, 3, 0x03240300, aucGroup3)
                .Group(4, 5, 0x03240500, aucGroup5).ToArray();

            Assert.Equal(0, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));
            Assert.Equal(new[] { 2, 4 }, NewModules(modules));
            // The 30 bytes of group 3 come before group 5's payload.
            Assert.Equal((uint) aucGroup3.Length, modules.MODULE_GetFileOffsetInFile(4));
            Assert.Contains("setenv file_ver4 3.36.5.0", Cmds(modules, modules.MODULE_MakeHeaderWriteCmd(false, 4)));

            byte[] aucPayloads = aucKernel.Concat(aucGroup3).Concat(aucGroup5).ToArray();
            // MODULE_CRCCheck reads the payloads in file order and returns true on a mismatch.
            Assert.False(modules.MODULE_CRCCheck(new BinaryReader(new MemoryStream(aucPayloads))));
            aucPayloads[aucKernel.Length + 1] ^= 0xFF;      // in the skipped group: still fine
            Assert.False(modules.MODULE_CRCCheck(new BinaryReader(new MemoryStream(aucPayloads))));
            aucPayloads[aucPayloads.Length - 1] ^= 0xFF;    // in the group that is loaded
            Assert.True(modules.MODULE_CRCCheck(new BinaryReader(new MemoryStream(aucPayloads))));
        }

        [Fact]
        public void SecondLoader_GoesFirstAndTheCameraPowersOffOtherwise()
        {
            byte[] aucHeader = new HeaderBytes(1, 3)
                .Module(1, 0x01000302, aucKernel).Module(2, 0x01000100, aucKernel).Module(4, 0x03240500, aucFS)
                .EndModules().ToArray();

            DNGModules oldLoader = Camera("file_ver1=1.0.0.1\r\nfile_ver4=3.34.5.0\r\n");
            Assert.Equal(0, oldLoader.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));
            Assert.Equal(new[] { 1 }, NewModules(oldLoader));
            string[] pcOff = Cmds(oldLoader, oldLoader.MODULE_MakeTargetOffCmd(false));
            Assert.Equal(new[] { "reset" }, pcOff);
            // SendCmd reads no answer after a reset command.
            Assert.True(oldLoader.MODULE_IsResetCmd(pcOff[0]));

            // A new loader: no loader goes first, and an FPGA too old to be upgraded is skipped
            DNGModules oldFPGA = Camera(Env(1, "1.0.3.2", 40, aucKernel) + "file_ver4=3.0.0.0\r\n");
            Assert.Equal(0, oldFPGA.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));
            Assert.Equal(new[] { 2 }, NewModules(oldFPGA));
            pcOff = Cmds(oldFPGA, oldFPGA.MODULE_MakeTargetOffCmd(false));
            // Only "pbloader exit" counts as the last command, so SendCmd still waits for the
            // prompt after "pbloader start".
            Assert.Equal(new[] { "pbloader start", "pbloader exit" }, pcOff);
            Assert.False(oldFPGA.MODULE_IsLastCmd(pcOff[0]));
            Assert.True(oldFPGA.MODULE_IsLastCmd(pcOff[1]));
        }

        [Fact]
        public void Module_UpgradeCommands()
        {
            // The module's own commands, separated by Environment.NewLine, become its post-load
            // list.
            string pcCmds = "nand scrub 0x006C0000 0x04000000" + Environment.NewLine + "nand write 0x81000000 0x006C0000 0x04000000" + Environment.NewLine;
            byte[] aucFS2047 = Bytes(2047, 5);
            byte[] aucHeader = new HeaderBytes(1, 1).Module(3, 0x01020304, aucFS2047, pcCmds).EndModules().ToArray();
            DNGModules modules = Camera("header_ver=1\r\nvendor=0\r\nproduct=0\r\nmodel=0\r\n");
            Assert.Equal(0, modules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false));

            Assert.Equal(new[] { "mw.b 0x81000000 0xFF 0x04000000" }, Cmds(modules, modules.MODULE_MakePreLoadCmd(false, 3)));
            Assert.Equal(new[] { "nand scrub 0x006C0000 0x04000000", "nand write 0x81000000 0x006C0000 0x04000000" },
                         Cmds(modules, modules.MODULE_MakePostLoadCmd(3)));
            // The entries are the version in dotted form, the header's create date as 16 hex
            // digits, the size 2047 as 000007FF, the CRC and group 0, then saveenv.
            Assert.Equal(new[] { "setenv file_ver3 1.2.3.4", "setenv file_date3 01DC000000000000", "setenv file_size3 000007FF",
                                 "setenv file_crc3 " + string.Format("{0:X8}", Crc32.HashToUInt32(aucFS2047)), "setenv file_group3 00000000", "saveenv" },
                         Cmds(modules, modules.MODULE_MakeHeaderWriteCmd(false, 3)));
            Assert.Equal(0, modules.MODULE_MakeHeaderWriteCmd(false, 2));   // not a new module
            // The common entries: what the camera lacks or holds otherwise, nothing when it holds them all
            Assert.Equal(0, modules.MODULE_MakeHeaderWriteCmd(false, -1));
            // The vendor matches, so header_ver, product and model, which this camera lacks, are
            // written, followed by saveenv.
            DNGModules bareCamera = Camera("vendor=0\r\n");
            bareCamera.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, false);
            Assert.Equal(new[] { "setenv header_ver 1", "setenv product 0", "setenv model 0", "saveenv" },
                         Cmds(bareCamera, bareCamera.MODULE_MakeHeaderWriteCmd(false, -1)));

            // A scrub needs two confirm strings; a write needs none.
            Assert.Equal(2, modules.MODULE_MakeScrubCtrlCmd("nand scrub 0x006C0000 0x04000000"));
            Assert.Equal(new[] { "y", "\r" }, new[] { modules.MODULE_GetCtrl(0), modules.MODULE_GetCtrl(1) });
            Assert.Equal(0, modules.MODULE_MakeScrubCtrlCmd("nand write 0x81000000 0x006C0000 0x04000000"));

            // Slow commands return a delay index and others return -1; index 3 gives 21000 ms.
            Assert.Equal(3, modules.MODULE_IsDelayNeedCmd("nand scrub 0x006C0000 0x04000000"));
            Assert.Equal(4, modules.MODULE_IsDelayNeedCmd("fpgaupgrade Program"));
            Assert.Equal(-1, modules.MODULE_IsDelayNeedCmd("nand write 0x81000000 0x006C0000 0x04000000"));
            Assert.Equal(21000u, modules.MODULE_GetDelayCnt(3));

            // 2047 bytes are three blocks of 1023, loaded two a millisecond, plus the delay of the file system
            Assert.Equal(2u + 21000u, modules.MODULE_GetDownloadTimeInMSec());
        }
    }
}
