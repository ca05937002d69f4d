/********************************************************************
    Program.cs
    - DNG Loader start: upgrades a camera from a package file over
      the camera's text console
*********************************************************************/

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

using DNGPacking.Class;

namespace DNGLoader
{
    /// <summary>
    /// Drives one upgrade over the camera's text console: each command goes out as an ASCII line,
    /// and each answer is read up to the next prompt. The static fields are shared by all methods,
    /// and mStream is set only inside Main's connection block.
    /// </summary>
    static class Program
    {
        private const string pcPrompt = "DNG# ";
        /// <summary>
        /// Upgrade appends the length as eight hex digits, so 2047 bytes give "loadr 0x81000000
        /// 0x000007FF"; the raw bytes follow the line.
        /// </summary>
        private const string pcLoadCmd = "loadr 0x81000000 0x";
        /// <summary>
        /// Read timeout in ms. SendCmd adds a slow command's delay to it: delay index 3 adds 21000,
        /// so the wait is up to 26000 ms.
        /// </summary>
        private const int CMD_WAIT_MSEC = 5000;

        static DispMsg              mMsg;
        /// <summary>
        /// Keeps the run's state between calls: the camera's entries, the parsed package and the
        /// latest command list, which SendCmdList reads by index.
        /// </summary>
        static DNGModules           mModules;
        static NetworkStream        mStream;

        /// <summary>
        /// DNGLoader.exe &lt;camera address&gt; &lt;port&gt; &lt;package file&gt;. Returns 0 when the run got through.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            mMsg        = new DispMsg();
            mModules    = new DNGModules();

            if (args.Length != 3) {
                mMsg.Printf("Usage: DNGLoader.exe <camera address> <port> <package file>\n");
                return 1;
            }

            try {
                // Package: magic code, header length, header, then the module payloads
                byte[] aucFile  = File.ReadAllBytes(args[2]);
                byte[] aucMagic = new Rules().GetMagicCode();
                // The file needs the magic plus the four header-length bytes; otherwise the run
                // ends before any connection is made.
                if (aucFile.Length < aucMagic.Length + 4 || aucFile.Take(aucMagic.Length).SequenceEqual(aucMagic) == false) {
                    mMsg.DisplayErrMessage("DNG Loader", "Not a DNG package: " + args[2]);
                    return 1;
                }
                BinaryReader br = new BinaryReader(new MemoryStream(aucFile));
                br.ReadBytes(aucMagic.Length);
                // The length is read little-endian, and br then stands at the first payload. For a
                // magic of m bytes and a header of h bytes, payloads start at m + 4 + h.
                byte[] aucHeader= br.ReadBytes(br.ReadInt32());
                int nPayloadPos = (int) br.BaseStream.Position;

                using (TcpClient client = new TcpClient(args[0], int.Parse(args[1]))) {
                    mStream = client.GetStream();
                    // Waits for the first prompt and drops the console's text before it.
                    ReadToPrompt(CMD_WAIT_MSEC);
                    return Upgrade(aucFile, aucHeader, br, nPayloadPos);
                }
            } catch (Exception e) {
                mMsg.DisplayException("DNG Loader", e);
                return 1;
            }
        }

        /// <summary>
        /// Runs in order: camera entries, optional FPGA version, package parse, CRC check, each new
        /// module, common entries, switch-off. Returns 0 after the last command, and 1 when the
        /// package is refused or the user declines.
        /// </summary>
        static int Upgrade(byte[] aucFile, byte[] aucHeader, BinaryReader br, int nPayloadPos)
        {
            mModules.MODULE_Init();

            SendCmdList(mModules.MODULE_MakeHeaderQueryCmd(), pcAnswer => mModules.MODULE_SaveTargetHeader(pcAnswer, (uint) pcAnswer.Length));
            mModules.MODULE_ParseTargetHeader();

            if (mModules.MODULE_CanQueryFPGAVer()) {
                SendCmdList(mModules.MODULE_MakeFPGAVerQueryCmd(false), pcAnswer => mModules.MODULE_SaveFPGAVerStr(pcAnswer, (uint) pcAnswer.Length));
                mModules.MODULE_ParseFPGAVerStr();
            }

            // A non-zero result refuses the package, for example another vendor, too many modules
            // or a command length past the header.
            if (mModules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, false, true) != 0) {
                mMsg.DisplayErrMessage("DNG Loader", "The package does not fit this camera.");
                return 1;
            }

            if (mModules.MODULE_GetNewModuleCnt() == 0) {
                if (mMsg.DisplayQuestion("DNG Loader", "The camera already has every module of this package. Upgrade anyway?") != DialogResult.Yes) {
                    return 1;
                }
                // Parses the same header again with equal modules allowed, so they count as new.
                mModules.MODULE_ParseFileHeader(aucHeader, aucHeader.Length, true, false);
            }

            // True means a mismatch. The check reads the payloads through br, which then stands
            // past them, so GetPayload works on aucFile instead.
            if (mModules.MODULE_CRCCheck(br)) {
                mMsg.DisplayErrMessage("DNG Loader", "The package is damaged: CRC mismatch.");
                return 1;
            }

            mMsg.Printf("Camera version 0x" + string.Format("{0:X8}", mModules.MODULE_GetTargetVersion()) +
                        ", package version 0x" + string.Format("{0:X8}", mModules.MODULE_GetFileVersion()) +
                        ", download time about " + mModules.MODULE_GetDownloadTimeInMSec() + " ms\n");

            for (int k = 0; k < mModules.MODULE_GetNewModuleCnt(); k++) {
                int nModule = mModules.MODULE_GetNewModuleIdx(k);

                SendCmdList(mModules.MODULE_MakePreLoadCmd(false, (byte) nModule), null);
                byte[] aucPayload = GetPayload(aucFile, nPayloadPos, nModule);
                SendCmd(pcLoadCmd + string.Format("{0:X8}", aucPayload.Length), aucPayload);
                SendCmdList(mModules.MODULE_MakePostLoadCmd((byte) nModule), null);
                SendCmdList(mModules.MODULE_MakeHeaderWriteCmd(false, nModule), null);
            }

            SendCmdList(mModules.MODULE_MakeHeaderWriteCmd(false, -1), null);
            SendCmdList(mModules.MODULE_MakeTargetOffCmd(false), null);

            return 0;
        }

        // Payloads stand in the order of the file header, each after its skipped group bytes, as MODULE_CRCCheck reads them
        static byte[] GetPayload(byte[] aucFile, int nPos, int nModule)
        {
            // Adds each module's offset, then its size, in header order. Take a 40-byte module 2
            // followed by groups of 30 and 50 bytes for module 4, with offset 30: module 2 starts
            // at nPos and module 4 at nPos + 40 + 30.
            for (int i = 0; i < mModules.MODULE_GetModuleCntInFile(); i++) {
                int nIdx    = mModules.MODULE_GetModuleIdxInFile(i);
                nPos        += (int) mModules.MODULE_GetFileOffsetInFile(nIdx);
                int nSize   = (int) mModules.MODULE_GetFileSizeInFile(nIdx);
                if (nIdx == nModule) {
                    byte[] aucPayload = new byte[nSize];
                    Array.Copy(aucFile, nPos, aucPayload, 0, nSize);
                    return aucPayload;
                }
                nPos        += nSize;
            }

            return new byte[0];
        }

        /// <summary>
        /// Sends commands 0 to nCmdCnt - 1 of the last built list and passes each answer to
        /// pSaveAnswer; a null callback drops them.
        /// </summary>
        static void SendCmdList(int nCmdCnt, Action<string> pSaveAnswer)
        {
            for (int i = 0; i < nCmdCnt; i++) {
                string pcAnswer = SendCmd(mModules.MODULE_GetCmd(i), null);
                if (pSaveAnswer != null) {
                    pSaveAnswer(pcAnswer);
                }
            }
        }

        static string SendCmd(string pcCmd, byte[] aucData)
        {
            Write(Encoding.ASCII.GetBytes(pcCmd + "\n"));
            if (aucData != null) {
                Write(aucData);
            }

            // The camera asks to confirm these
            int nCtrlCnt = mModules.MODULE_MakeScrubCtrlCmd(pcCmd);
            // For a scrub these are "y" then "\r", sent without waiting.
            for (int i = 0; i < nCtrlCnt; i++) {
                Write(Encoding.ASCII.GetBytes(mModules.MODULE_GetCtrl(i)));
            }

            // The camera goes away after these
            if (mModules.MODULE_IsLastCmd(pcCmd) || mModules.MODULE_IsResetCmd(pcCmd)) {
                return string.Empty;
            }

            int nDelay = mModules.MODULE_IsDelayNeedCmd(pcCmd);
            return ReadToPrompt(CMD_WAIT_MSEC + (int) (nDelay >= 0 ? mModules.MODULE_GetDelayCnt(nDelay) : 0));
        }

        static void Write(byte[] aucData)
        {
            mStream.Write(aucData, 0, aucData.Length);
        }

        static string ReadToPrompt(int nWaitMSec)
        {
            StringBuilder pcAnswer = new StringBuilder();
            byte[] aucBuf = new byte[1024];

            // The timeout holds for each Read, not for the whole answer. A Read that times out
            // throws IOException, which Main turns into exit code 1.
            mStream.ReadTimeout = nWaitMSec;
            while (pcAnswer.ToString().EndsWith(pcPrompt) == false) {
                int nRead = mStream.Read(aucBuf, 0, aucBuf.Length);
                if (nRead == 0) {
                    throw new IOException("The camera closed the connection.");
                }
                pcAnswer.Append(Encoding.ASCII.GetString(aucBuf, 0, nRead));
            }

            return pcAnswer.ToString(0, pcAnswer.Length - pcPrompt.Length);
        }
    }
}
